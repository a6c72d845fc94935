/*
 * Routes mouse presses on the formboard canvas to the gesture each one starts. In order, it
 * handles: right-click in marquee zoom mode, the release-lock block, two-button or right
 * double-click zoom-to-fit, middle-button panning, and the source-drawing view. After those come
 * the paint tool and the Select tool. For the Select tool, the press walks up the visual tree from
 * the hit element, and the first element whose Tag matches a model or tag type decides the
 * selection change and which item StartDrag receives. Selection lives in per-kind Id sets shared
 * with ClearMultiSelection, RefreshSelection and TotalMultiSelectionCount.
 * TryStartSelectedTableDrag is tried first so a selected table can carry a multi-selection drag.
 */
using IxdeLor.Models;
using IxdeLor.Services;
using Point = IxdeLor.Models.Point2D;
using MediaPoint = System.Windows.Point;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace IxdeLor.Views
{
    public partial class FormboardCanvas
    {
        /// <summary>
        /// Runs as a preview handler, so each branch that sets Handled and returns keeps the press
        /// from reaching the hit element and from every later branch. The order of the checks is
        /// the priority order of the gestures.
        /// </summary>
        private void Canvas_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Right-click while in marquee zoom mode: step back one zoom level
            // and switch to unzooming.
            if (e.ChangedButton == MouseButton.Right && _isMarqueeZoomMode && !_isMarqueeZooming)
            {
                // Leaving marquee zoom this way restores the previous view first. Mouse capture
                // goes to DrawingCanvas so the unzoom state receives the following mouse events
                // even if the pointer leaves the canvas.
                PopZoomHistory();
                ZoomSounds.PlayZoomOut();
                _isMarqueeZoomMode = false;
                _isMarqueeUnzooming = true;
                HideToolIndicator();
                Cursor = Cursors.Arrow;
                DrawingCanvas.CaptureMouse();
                e.Handled = true;
                return;
            }

            // START CLEAN: release lock pin blocks ALL canvas clicks until cleared
            if (BlockedByReleaseLock(e))
            {
                // Checked after the marquee-zoom exit but before everything else, so only that
                // zoom step-back can run while the lock is active.
                e.Handled = true;
                return;
            }

            // Three triggers share one action: right pressed while left is held, left pressed
            // while right is held, or a right double-click (ClickCount 2).
            if ((e.ChangedButton == MouseButton.Right && e.LeftButton == MouseButtonState.Pressed) ||
                (e.ChangedButton == MouseButton.Left && e.RightButton == MouseButtonState.Pressed) ||
                (e.ChangedButton == MouseButton.Right && e.ClickCount == 2))
            {
                // Skipped during a pan, drag or shape draw, so a stray second button cannot reset
                // the view mid-gesture. In that case the press falls through to the checks below.
                if (!_isPanning && !_isDragging && !_isDrawingShape)
                {
                    _isSelecting = false;
                    SelectionRect.Visibility = Visibility.Collapsed;
                    // Any rubber-band selection in progress is abandoned, and the flag is raised
                    // before zooming. The flag is read outside this method.
                    _suppressNextRightUp = true;
                    ZoomToFitWidth();
                    e.Handled = true;
                    return;
                }
            }

            // Panning is checked before the source-drawing and tool checks, so it works with every
            // tool and while the source drawing is shown.
            if (e.ChangedButton == MouseButton.Middle && e.ButtonState == MouseButtonState.Pressed)
            {
                Focus();
                _isPanning = true;
                // The pointer position is taken relative to this control and the pan offset is
                // copied at the start. Later moves can then be applied as deltas from a fixed
                // origin. Capture goes to the control itself, unlike the unzoom capture on
                // DrawingCanvas.
                _lastMousePosition = e.GetPosition(this);
                _panStart = new MediaPoint(PanTransform.X, PanTransform.Y);
                CaptureMouse();
                e.Handled = true;
                return;
            }

            ZukenSourceDrawing zukenOriginal = _viewModel?.Data.ZukenDrawing;
            // While the source drawing is displayed, every remaining press is consumed, so nothing
            // below can select, drag or paint. Zoom and pan above still work.
            if (zukenOriginal != null && zukenOriginal.ShowOriginal)
            {
                e.Handled = true;
                return;
            }

            // Only a left press starts painting. Other buttons with this tool fall through to the
            // Select check, which requires the Select tool and so does nothing.
            if (e.ChangedButton == MouseButton.Left && _currentTool == "PaintAttributes")
            {
                Focus();
                var paintPos = GetCanvasPosition(e);
                _isPaintingStroke = true;
                // The set of painted legs is cleared at the start of each stroke, so a leg touched
                // in an earlier stroke can be painted again.
                _paintedLegs.Clear();
                PaintWireAtPosition(new Point(paintPos.X, paintPos.Y));
                e.Handled = true;
                return;
            }

            // Multi-selection: Ctrl+Click accumulates items
            if (e.LeftButton == MouseButtonState.Pressed && _currentTool == "Select" && !_isMarqueeZoomMode && !_isMarqueeZooming)
            {
            // The gate tests that the left button is down, not which button changed. A right press
            // made while left is held can reach here if a pan, drag or shape draw kept the zoom
            // branch from running.
            try
            {
                var canvasPosition = GetCanvasPosition(e);
                var depObj = e.OriginalSource as DependencyObject;

                if (depObj == null)
                {
                    // Returns without setting Handled, so the press continues to other handlers.
                    return;
                }

                // Modifiers are read from the keyboard at press time, not from the event. Ctrl
                // means toggle, not replace.
                bool isCtrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

                // Dragging an already-selected table moves the whole selection.
                if (e.ChangedButton == MouseButton.Left
                    && TryStartSelectedTableDrag(depObj, canvasPosition, isCtrl, e.ClickCount))
                {
                    // Tried before the tree walk. The hit may be a wire, footer or any other child
                    // of a selected table, and in that case the table drag wins over that child's
                    // own case below.
                    e.Handled = true;
                    return;
                }

                // The walk stops at DrawingCanvas. An element with no Tag, or with a Tag matching
                // no case, leaves the switch and the walk moves on to its parent, so the nearest
                // tagged ancestor handles the press.
                for (DependencyObject current = depObj; current != null && current != DrawingCanvas; current = VisualTreeHelper.GetParent(current))
                {
                    if (current is FrameworkElement element && element.Tag != null)
                    {
                        switch (element.Tag)
                        {
                            case FormboardNode n:
                                // A double-click on the connector image reduces the selection to
                                // this node before opening the library editor. The return then
                                // skips the drag.
                                if (IsConnectorImageDoubleClick(e, n))
                                {
                                    ClearMultiSelection();
                                    _selectedNodes.Add(n.Id);
                                    _viewModel?.SelectNode(n);
                                    e.Handled = true;
                                    EditNodeConnectorInLibrary(n);
                                    return;
                                }
                                // Ctrl toggles only the local Id set and refreshes the highlights.
                                // The view model is not told, and the drag below still starts. The
                                // same pattern repeats for branch nodes, splices, loose ends,
                                // tables, designators, part numbers, manufacturers and
                                // annotations.
                                if (isCtrl)
                                {
                                    // Ctrl+Click: toggle node in selection set
                                    if (_selectedNodes.Contains(n.Id))
                                        _selectedNodes.Remove(n.Id);
                                    else
                                        _selectedNodes.Add(n.Id);
                                    // Example: nodes A and B are selected and the user Ctrl+clicks
                                    // A. A is removed, leaving B, and StartDrag still receives A.
                                    RefreshSelection();
                                }
                                else if (!_selectedNodes.Contains(n.Id) || TotalMultiSelectionCount <= 1)
                                {
                                    // Normal click: clear multi-selection, select single
                                    ClearMultiSelection();
                                    // The plain-click rule: an item outside the selection, or one
                                    // where the whole selection totals one item or fewer, becomes
                                    // the only selection. Clicking B while A, B and C are selected
                                    // (total 3) keeps all three.
                                    _selectedNodes.Add(n.Id);
                                    _viewModel?.SelectNode(n);
                                }
                                // A node already in a multi-selection keeps that
                                // selection, so the whole selection is dragged.
                                StartDrag(element, n, canvasPosition);
                                e.Handled = true;
                                return;
                            case FormboardConnector c:
                                // Connectors have no Id set here. Ctrl only keeps the other
                                // selections instead of toggling, and the view model selection is
                                // always replaced.
                                if (!isCtrl) ClearMultiSelection();
                                _viewModel?.SelectConnector(c);
                                StartDrag(element, c, canvasPosition);
                                e.Handled = true;
                                return;


                            case BranchNode bn:
                                if (isCtrl)
                                {
                                    if (_selectedBranchNodes.Contains(bn.Id))
                                        _selectedBranchNodes.Remove(bn.Id);
                                    else
                                        _selectedBranchNodes.Add(bn.Id);
                                    RefreshSelection();
                                }
                                else if (!_selectedBranchNodes.Contains(bn.Id) || TotalMultiSelectionCount <= 1)
                                {
                                    ClearMultiSelection();
                                    _selectedBranchNodes.Add(bn.Id);
                                    _viewModel?.SelectBranchNode(bn);
                                }
                                // Branch nodes follow the node rule, with their own Id set and
                                // SelectBranchNode for the single-selection case.
                                StartDrag(element, bn, canvasPosition);
                                e.Handled = true;
                                return;

                            case FormboardSplice s:
                                if (isCtrl)
                                {
                                    if (_selectedSplices.Contains(s.Id))
                                        _selectedSplices.Remove(s.Id);
                                    else
                                        _selectedSplices.Add(s.Id);
                                    RefreshSelection();
                                }
                                else if (!_selectedSplices.Contains(s.Id) || TotalMultiSelectionCount <= 1)
                                {
                                    ClearMultiSelection();
                                    _selectedSplices.Add(s.Id);
                                    _viewModel?.SelectSplice(s);
                                }
                                // Splices follow the same rule with _selectedSplices and
                                // SelectSplice.
                                StartDrag(element, s, canvasPosition);
                                e.Handled = true;
                                return;

                            case FormboardLooseEnd le:
                                if (isCtrl)
                                {
                                    if (_selectedLooseEnds.Contains(le.Id))
                                        _selectedLooseEnds.Remove(le.Id);
                                    else
                                        _selectedLooseEnds.Add(le.Id);
                                    RefreshSelection();
                                }
                                else if (!_selectedLooseEnds.Contains(le.Id) || TotalMultiSelectionCount <= 1)
                                {
                                    ClearMultiSelection();
                                    _selectedLooseEnds.Add(le.Id);
                                    _viewModel?.SelectLooseEnd(le);
                                }
                                // Loose ends follow the same rule with _selectedLooseEnds and
                                // SelectLooseEnd.
                                StartDrag(element, le, canvasPosition);
                                e.Handled = true;
                                return;

                            case ConnectionTableFooterTag footerTag:
                                // Only a double-click on the footer opens its editor.
                                if (e.ClickCount == 2)
                                {
                                    OpenTableFooterEditor(footerTag.TableBorder);
                                    e.Handled = true;
                                    return;
                                }
                                else
                                {
                                    // This continue belongs to the enclosing for loop. On a single
                                    // click the walk goes on to the footer's ancestors, so the
                                    // table beneath can handle the press as a table click.
                                    continue;
                                }

                            // Reached for a table when TryStartSelectedTableDrag declined: Ctrl, a
                            // double-click, a selection of fewer than two items, or a table
                            // outside the selection.
                            case ConnectionTable t:
                                if (isCtrl)
                                {
                                    if (_selectedTables.Contains(t.Id))
                                        _selectedTables.Remove(t.Id);
                                    else
                                        _selectedTables.Add(t.Id);
                                    RefreshSelection();
                                }
                                else if (!_selectedTables.Contains(t.Id) || TotalMultiSelectionCount <= 1)
                                {
                                    ClearMultiSelection();
                                    _selectedTables.Add(t.Id);
                                    _viewModel?.SelectTable(t);
                                }
                                StartDrag(element, t, canvasPosition);
                                e.Handled = true;
                                return;

                            case NodeDesignatorTag designatorTag:
                                // Designator selection is keyed by the owning node's Id, in a set
                                // separate from the node set. Selecting a designator never calls
                                // into the view model.
                                if (isCtrl)
                                {
                                    if (_selectedDesignators.Contains(designatorTag.Node.Id))
                                        _selectedDesignators.Remove(designatorTag.Node.Id);
                                    else
                                        _selectedDesignators.Add(designatorTag.Node.Id);
                                    RefreshSelection();
                                }
                                else if (!_selectedDesignators.Contains(designatorTag.Node.Id) || TotalMultiSelectionCount <= 1)
                                {
                                    ClearMultiSelection();
                                    _selectedDesignators.Add(designatorTag.Node.Id);
                                }
                                StartDrag(element, designatorTag, canvasPosition);
                                e.Handled = true;
                                return;

                            // The single-item label tags below always clear the multi-selection
                            // and drag just the hit item, without a view model selection call.
                            case SpliceDesignatorTag spDesTag:
                                ClearMultiSelection();
                                StartDrag(element, spDesTag, canvasPosition);
                                e.Handled = true;
                                return;

                            case BranchNodeLabelTag bnLblTag:
                                ClearMultiSelection();
                                StartDrag(element, bnLblTag, canvasPosition);
                                e.Handled = true;
                                return;

                            case LooseEndLabelTag leLblTag:
                                ClearMultiSelection();
                                StartDrag(element, leLblTag, canvasPosition);
                                e.Handled = true;
                                return;

                            case RevisionFlagTag rfTag:
                                ClearMultiSelection();
                                StartDrag(element, rfTag, canvasPosition);
                                e.Handled = true;
                                return;

                            // Part-number labels use the designator rule, keyed by node Id in
                            // their own set.
                            case NodePartNumberTag pnTag:
                                if (isCtrl)
                                {
                                    if (_selectedPartNumbers.Contains(pnTag.Node.Id))
                                        _selectedPartNumbers.Remove(pnTag.Node.Id);
                                    else
                                        _selectedPartNumbers.Add(pnTag.Node.Id);
                                    RefreshSelection();
                                }
                                else if (!_selectedPartNumbers.Contains(pnTag.Node.Id) || TotalMultiSelectionCount <= 1)
                                {
                                    ClearMultiSelection();
                                    _selectedPartNumbers.Add(pnTag.Node.Id);
                                }
                                StartDrag(element, pnTag, canvasPosition);
                                e.Handled = true;
                                return;

                            // Manufacturer labels use the same rule with _selectedManufacturers.
                            case NodeManufacturerTag mfTag:
                                if (isCtrl)
                                {
                                    if (_selectedManufacturers.Contains(mfTag.Node.Id))
                                        _selectedManufacturers.Remove(mfTag.Node.Id);
                                    else
                                        _selectedManufacturers.Add(mfTag.Node.Id);
                                    RefreshSelection();
                                }
                                else if (!_selectedManufacturers.Contains(mfTag.Node.Id) || TotalMultiSelectionCount <= 1)
                                {
                                    ClearMultiSelection();
                                    _selectedManufacturers.Add(mfTag.Node.Id);
                                }
                                StartDrag(element, mfTag, canvasPosition);
                                e.Handled = true;
                                return;

                            case CoveringHitTag groupHit:
                                // Covering hits get the press point converted to the model point
                                // type and the click count. HandleCoveringPress decides between
                                // selection, drag or edit.
                                HandleCoveringPress(groupHit, new Point(canvasPosition.X, canvasPosition.Y), e.ClickCount);
                                e.Handled = true;
                                return;

                            case PinEndpointTag pinEndpointHit:
                                // A single click on a pin endpoint is still consumed but does
                                // nothing, so it never selects or drags the node underneath.
                                if (e.ClickCount == 2)
                                {
                                    EditNodeConnectorInLibrary(pinEndpointHit.Node, pinEndpointHit.Pin);
                                }
                                e.Handled = true;
                                return;

                            case CoveringLabelTag cvrLblTag:
                                ClearMultiSelection();
                                // The owning wire is found by Id in the view model's wire list. If
                                // no wire matches, the label is still dragged with nothing
                                // selected.
                                var parentWire = _viewModel?.Wires.FirstOrDefault(w => w.Id == cvrLblTag.WireId);
                                if (parentWire != null)
                                    _viewModel?.SelectWire(parentWire);
                                StartDrag(element, cvrLblTag, canvasPosition);
                                e.Handled = true;
                                return;

                            case WireLabelTag wireLblTag:
                                ClearMultiSelection();
                                // For wire labels and both dimension tags, the tag carries its
                                // wire directly, so no lookup is needed.
                                _viewModel?.SelectWire(wireLblTag.Wire);
                                StartDrag(element, wireLblTag, canvasPosition);
                                e.Handled = true;
                                return;

                            case SegmentDimensionTag segDimTag:
                                ClearMultiSelection();
                                _viewModel?.SelectWire(segDimTag.Wire);
                                StartDrag(element, segDimTag, canvasPosition);
                                e.Handled = true;
                                return;

                            case LegDimensionTag legDimTag:
                                ClearMultiSelection();
                                _viewModel?.SelectWire(legDimTag.Wire);
                                StartDrag(element, legDimTag, canvasPosition);
                                e.Handled = true;
                                return;

                            case WireCountLabelTag wireCountLblTag:
                                ClearMultiSelection();
                                // A segment can carry several wire Ids, and the first Id that
                                // resolves to a wire is selected. Example: Ids [7, 9] where 7 is
                                // not in the list selects wire 9. A null view model yields only
                                // nulls, so nothing is selected.
                                var selectedWire = wireCountLblTag.Segment.WireIds
                                    .Select(wid => _viewModel?.Wires.FirstOrDefault(w => w.Id == wid))
                                    .FirstOrDefault(w => w != null);
                                if (selectedWire != null)
                                    _viewModel?.SelectWire(selectedWire);
                                StartDrag(element, wireCountLblTag, canvasPosition);
                                e.Handled = true;
                                return;

                            case LabelBadgeTag lblBadgeTag:
                                ClearMultiSelection();
                                StartDrag(element, lblBadgeTag, canvasPosition);
                                e.Handled = true;
                                return;

                            case ExtraViewTag extraViewHit:
                                // Extra views reuse the connector-image double-click test on their
                                // node, but unlike the node case the selection is left unchanged
                                // before editing.
                                if (IsConnectorImageDoubleClick(e, extraViewHit.Node))
                                {
                                    e.Handled = true;
                                    EditNodeConnectorInLibrary(extraViewHit.Node);
                                    return;
                                }
                                ClearMultiSelection();
                                StartDrag(element, extraViewHit, canvasPosition);
                                e.Handled = true;
                                return;

                            case DiameterLabelTag diaLblTag:
                                ClearMultiSelection();
                                // The same first-resolvable-wire lookup as the wire-count label,
                                // for the segment under the diameter label.
                                var dWire = System.Linq.Enumerable.Select(diaLblTag.Segment.WireIds, wid => _viewModel?.Wires.FirstOrDefault(w => w.Id == wid))
                                    .FirstOrDefault(w => w != null);
                                if (dWire != null)
                                    _viewModel?.SelectWire(dWire);
                                StartDrag(element, diaLblTag, canvasPosition);
                                e.Handled = true;
                                return;

                            case MergedWireSegmentTag mstHit:
                                ClearMultiSelection();
                                _viewModel?.SelectWire(mstHit.PrimaryWire);
                                // Merged segments select their primary wire and remember the
                                // segment, but start no drag.
                                _selectedMergedSegment = mstHit.Segment;
                                e.Handled = true;
                                RefreshSelection();
                                return;

                            case SplineControlPointTag scpTag:
                                // Spline control points neither clear nor change the selection, so
                                // the current wire selection survives while a point is reshaped.
                                StartDrag(element, scpTag, canvasPosition);
                                e.Handled = true;
                                return;

                            case FormboardWireSegment seg:
                                // Segments replace the view model selection without
                                // ClearMultiSelection, so existing Id sets remain.
                                _viewModel?.SelectSegment(seg);
                                StartDrag(element, seg, canvasPosition);
                                e.Handled = true;
                                return;

                            case FormboardWire w:
                                // A wire drawn inside a connection table returns without setting
                                // Handled and also ends the walk. The table ancestor never gets
                                // this press from here, and the press continues to other handlers.
                                if (IsInsideConnectionTable(element))
                                {
                                    return;
                                }
                                ClearMultiSelection();
                                _viewModel?.SelectWire(w);
                                e.Handled = true;
                                RefreshSelection();
                                return;

                            case FormboardAnnotation ann:
                                // The double-click check comes first, so a double-click edits the
                                // annotation without toggling or changing its selection.
                                if (e.ClickCount == 2)
                                {
                                    EditAnnotation(ann);
                                    e.Handled = true;
                                    return;
                                }
                                if (isCtrl)
                                {
                                    if (_selectedAnnotations.Contains(ann.Id))
                                        _selectedAnnotations.Remove(ann.Id);
                                    else
                                        _selectedAnnotations.Add(ann.Id);
                                    RefreshSelection();
                                }
                                else if (!_selectedAnnotations.Contains(ann.Id) || TotalMultiSelectionCount <= 1)
                                {
                                    ClearMultiSelection();
                                    _selectedAnnotations.Add(ann.Id);
                                    _viewModel?.SelectAnnotation(ann);
                                }
                                StartDrag(element, ann, canvasPosition);
                                e.Handled = true;
                                return;

                            case BranchLabel bl:
                                if (e.ClickCount == 2)
                                {
                                    ShowBranchLabelEditor(bl);
                                    e.Handled = true;
                                    return;
                                }
                                ClearMultiSelection();
                                // Branch labels are highlighted through the sidebar highlight Id
                                // instead of an Id set or a view model selection.
                                _sidebarHighlightId = bl.Id;
                                RefreshSelectionHighlights();
                                StartDrag(element, bl, canvasPosition);

                                e.Handled = true;
                                return;

                            case DimensionLabelTag dlt:
                                ClearMultiSelection();
                                // The dimension label's Id is added after the clear, so it ends up
                                // as the only dimension label selected.
                                _selectedDimensionLabels.Add(dlt.Dimension.Id);
                                StartDrag(element, dlt, canvasPosition);
                                e.Handled = true;
                                return;

                            case DimensionAnnotation dim:
                                ClearMultiSelection();
                                RefreshSelection();
                                // The drag is started on the DimensionsLayer child whose Tag
                                // carries the same dimension Id, which can be a different element
                                // from the one hit. If none matches, no drag starts but the press
                                // is still consumed.
                                foreach (UIElement child in DimensionsLayer.Children)
                                {
                                    if (child is not FrameworkElement child2)
                                    {
                                        continue;
                                    }

                                    if (child2.Tag is DimensionAnnotation d && d.Id == dim.Id)
                                    {
                                        StartDrag(child2, dim, canvasPosition);
                                        break;
                                    }
                                }
                                e.Handled = true;
                                return;

                           case ArrowAnnotation arrow:
                                ClearMultiSelection();
                                RefreshSelection();
                                // Arrows use the same layer lookup by Id as dimensions.
                                foreach (UIElement child in DimensionsLayer.Children)
                                {
                                    if (child is not FrameworkElement child2)
                                        continue;
                                    if (child2.Tag is ArrowAnnotation a && a.Id == arrow.Id)
                                    {
                                        StartDrag(child2, arrow, canvasPosition);
                                        break;
                                    }
                                }
                                e.Handled = true;
                                return;

                            case ShapeAnnotation shape:
                                ClearMultiSelection();
                                RefreshSelection();
                                // Shapes use the same layer lookup by Id.
                                foreach (UIElement child in DimensionsLayer.Children)
                                {
                                    if (child is not FrameworkElement child2)
                                        continue;
                                    if (child2.Tag is ShapeAnnotation s && s.Id == shape.Id)
                                    {
                                        StartDrag(child2, shape, canvasPosition);
                                        break;
                                    }
                                }
                                e.Handled = true;
                                return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and swallowed. Handled keeps whatever value it had when the
                // exception was thrown.
                LogService.Error("FormboardCanvas", "Canvas_PreviewMouseDown failed", ex);
            }
            }
        }

        /// <summary>Plain drag (without Ctrl) on an already-selected connection table
        /// while several items are selected, so the whole multi-selection moves as a
        /// unit. Returns true when the press was consumed as a drag start rather than
        /// a normal table click.</summary>
        private bool TryStartSelectedTableDrag(DependencyObject hit, MediaPoint position, bool isCtrl, int clickCount)
        {
            // Example: a table plus one node are selected (total 2) and the table gets a plain
            // single click, so the check passes. With Ctrl, a double-click, or a total of 1, the
            // normal table case handles the press.
            if (isCtrl || clickCount != 1 || TotalMultiSelectionCount < 2)
            {
                return false;
            }

            for (var current = hit; current != null && current != DrawingCanvas; current = VisualTreeHelper.GetParent(current))
            {
                // Elements that are not table-tagged are skipped, so any descendant of a table,
                // such as a row, wire or footer, resolves to that table.
                if (current is not FrameworkElement element || element.Tag is not ConnectionTable table)
                {
                    continue;
                }

                if (_selectedTables.Contains(table.Id) == false)
                {
                    // Only the nearest table ancestor decides. If it is not selected, the method
                    // returns false without looking further up the tree.
                    return false;
                }

                StartDrag(element, table, position);
                // The hit table itself is passed to StartDrag even though the whole
                // multi-selection is meant to move.
                return true;
            }

            return false;
        }
    }
}
