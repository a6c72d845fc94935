/*
 * Prepares the canvas for a drag of one element and its data object. It resets the drag fields,
 * then runs the capture helpers, which must come before the sheet-copy decision because that
 * decision reads what they leave behind. It records where the element and its model started and
 * fills _dragAssociated with visuals that move along with it. It then picks a lightweight
 * multi-drag path, a fast wire-refresh path or neither, and captures the mouse. Any exception is
 * logged and clears _isDragging, so the drag does not start.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    public partial class FormboardCanvas
    {
        #region Drag logic

        // Universal drag initiation: latches the drag state, captures undo snapshots,
        // records the element's start position and label offset, and fills
        // _dragAssociated with the visuals that move along with the dragged element.
        private void StartDrag(UIElement element, object data, Point mousePos)
        {
            // Every step below runs inside this guard, so a failure anywhere leaves _isDragging
            // false rather than latched true.
            try
            {
                Focus();
                _isDragging = true;
                _hasDragMoved = false;
                _dragTarget = element;
                _dragTargetData = data;
                // Zeroed so that no delta left over from an earlier multi-drag counts toward this
                // one.
                _multiDragPrevDeltaX = 0;
                _multiDragPrevDeltaY = 0;
                _dragStart = mousePos;
                // Rebuilt from scratch on each drag, so visuals from an earlier drag never move
                // with this one.
                _dragAssociated.Clear();

                // Stores each visual with its current Canvas position. WPF returns NaN for an
                // unset Left or Top, so that is treated as 0 and later offsets stay numeric.
                void Associate(UIElement visual)
                {
                    double left = Canvas.GetLeft(visual);
                    double top = Canvas.GetTop(visual);
                    if (double.IsNaN(left)) left = 0;
                    if (double.IsNaN(top)) top = 0;
                    _dragAssociated.Add((visual, left, top));
                }

                // STRETCH edit: dragging a node/splice also drags its riding table.
                // Latched here so releasing the modifier mid-drag changes nothing.
                _dragCarriesTable = (data is FormboardNode || data is FormboardSplice) &&
                    Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

                // These four calls must come before the sheet-copy decision, because it reads
                // _nativeCurveDragBefore, _waypointDragBefore and _multiDragUndo.
                CaptureMultiDragUndo();
                CaptureBranchDragPoints();
                CaptureSharedWaypointLocks();
                BeginNativeCurveDrag(data);

                // A full sheet copy is taken only when neither the curve nor the waypoint snapshot
                // exists, and the data is an endpoint-like object or a multi-drag undo is pending.
                // For example, a lone FormboardNote with no multi-drag undo gets null.
                bool needsSheetCopy = _nativeCurveDragBefore == null && _waypointDragBefore == null;
                if (needsSheetCopy)
                {
                    needsSheetCopy = data is FormboardNode || data is FormboardSplice ||
                                     data is BranchNode || data is FormboardLooseEnd ||
                                     _multiDragUndo != null;
                }
                // Stays null when there is no view model, even if a copy was needed.
                _wireDragBefore = needsSheetCopy ? _viewModel?.CopyForSheetEdit() : null;

                // When a native curve drag began, its target items are passed on. Otherwise null
                // is passed.
                CaptureLabelSeats(_nativeCurveDragBefore != null
                    ? _nativeCurveDragTargets.Select(t => t.Item1)
                    : null);
                SnapshotWireShapes();
                RefreshSelectionHighlights();

                // The element's starting Canvas position, with NaN mapped to 0 the same way
                // Associate does.
                _dragInitialLeft = Canvas.GetLeft(element);
                _dragInitialTop = Canvas.GetTop(element);
                if (double.IsNaN(_dragInitialLeft)) _dragInitialLeft = 0;
                if (double.IsNaN(_dragInitialTop)) _dragInitialTop = 0;

                // Only the types listed here get a start position in model space. A
                // ConnectionTable uses its computed center rather than a stored position, and any
                // other data gives null.
                _dragModelStartPosition = data switch
                {
                    FormboardNode n => new Point2D(n.Position.X, n.Position.Y),
                    FormboardSplice s => new Point2D(s.Position.X, s.Position.Y),
                    FormboardLooseEnd le => le.Position,
                    BranchNode bn => new Point2D(bn.Position.X, bn.Position.Y),
                    FormboardAnnotation an => new Point2D(an.Position.X, an.Position.Y),
                    FormboardImage img => new Point2D(img.Position.X, img.Position.Y),
                    FormboardNote note => new Point2D(note.Position.X, note.Position.Y),
                    ConnectionTable table => GetTableCenter(table),
                    _ => (Point2D?)null
                };

                // Labels with no stored offset start from the same defaults used here. Wire count
                // uses (0, -10), diameter uses (0, 8), and segment or leg dimensions use (0, -20).
                // Data that is not a label tag gives null, as does a node label whose node is selected
                // too: that node moves with the group and carries the label, so its offset stays.
                _dragLabelInitialOffset = data switch
                {
                    NodeDesignatorTag t when !_selectedNodes.Contains(t.Node.Id) => t.Node.DesignatorOffset,
                    ExtraViewTag t => t.View.Offset,
                    LabelBadgeTag t => t.Label.BadgeOffset ?? new Size2D(0, 0),
                    NodePartNumberTag t when !_selectedNodes.Contains(t.Node.Id) => t.Node.PartNumberOffset,
                    NodeManufacturerTag t when !_selectedNodes.Contains(t.Node.Id) => t.Node.ManufacturerOffset,
                    SpliceDesignatorTag t => t.Splice.LabelOffset,
                    WireCountLabelTag t =>
                        _viewModel?.Data.WireCountLabelOffsets.TryGetValue(t.OffsetKey, out var countOffset) == true
                            ? countOffset
                            : new Size2D(0, -10),
                    DiameterLabelTag t =>
                        _viewModel?.Data.DiameterLabelOffsets.TryGetValue(t.OffsetKey, out var diameterOffset) == true
                            ? diameterOffset
                            : new Size2D(0, 8),
                    SegmentDimensionTag t =>
                        t.Wire.SegmentLabelOffsets.TryGetValue(t.SegmentIndex, out var segmentOffset)
                            ? segmentOffset
                            : new Size2D(0, -20),
                    LegDimensionTag t =>
                        t.Wire.LegLabelOffsets.TryGetValue(t.LegIndex, out var legOffset)
                            ? legOffset
                            : new Size2D(0, -20),
                    BranchNodeLabelTag t => new Size2D(t.Node.LabelOffset.X, t.Node.LabelOffset.Y),
                    LooseEndLabelTag t => t.LooseEnd.LabelOffset,
                    RevisionFlagTag t => new Size2D(
                        t.Shape.LabelOffset?.X ?? 0,
                        t.Shape.LabelOffset?.Y ?? 0),
                    _ => (Size2D?)null
                };

                // For a dimension, the original endpoints are kept, and each label visual in
                // DimensionsLayer whose tag names this dimension's Id moves with it. The dragged
                // element itself is skipped.
                if (data is DimensionAnnotation dimension)
                {
                    _dragDimensionOrigStart = new Point2D(dimension.Start.X, dimension.Start.Y);
                    _dragDimensionOrigEnd = new Point2D(dimension.End.X, dimension.End.Y);
                    foreach (UIElement child in DimensionsLayer.Children)
                    {
                        if (child != element && child is FrameworkElement fe &&
                            fe.Tag is DimensionLabelTag labelTag && labelTag.Dimension.Id == dimension.Id)
                            Associate(child);
                    }
                }
                else if (data is ArrowAnnotation arrow)
                {
                    // Arrows keep their start, end and a separate array of their waypoints, but no
                    // other visuals are associated with them.
                    _dragDimensionOrigStart = new Point2D(arrow.Start.X, arrow.Start.Y);
                    _dragDimensionOrigEnd = new Point2D(arrow.End.X, arrow.End.Y);
                    _dragArrowOrigWaypoints = arrow.Waypoints.ToArray();
                }
                else if (data is ShapeAnnotation shape)
                {
                    _dragDimensionOrigStart = new Point2D(shape.Start.X, shape.Start.Y);
                    _dragDimensionOrigEnd = new Point2D(shape.End.X, shape.End.Y);
                    // Shape visuals are matched by object reference, not by Id: a revision flag or
                    // print-page corner moves only if its tag holds this exact shape instance.
                    foreach (UIElement child in DimensionsLayer.Children)
                    {
                        if (child is not FrameworkElement fe) continue;
                        bool ownsShape =
                            (fe.Tag is RevisionFlagTag flag && ReferenceEquals(flag.Shape, shape)) ||
                            (fe.Tag is PrintPageCornerTag corner && ReferenceEquals(corner.Page, shape));
                        if (ownsShape)
                            Associate(child);
                    }
                }

                if (data is FormboardNode draggedNode)
                {
                    // The riding table comes along only if Control was held when the drag began
                    // (see _dragCarriesTable).
                    if (_dragCarriesTable)
                        AddRidingTable(AutoTableId(draggedNode.Id), element);

                    // Designator, part-number, manufacturer and extra-view visuals whose node Id
                    // equals the dragged node's Id move with it. The dragged element itself is
                    // skipped.
                    foreach (UIElement visual in ConnectorVisuals())
                    {
                        if (visual == element || visual is not FrameworkElement fe) continue;
                        bool ownLabel = fe.Tag switch
                        {
                            NodeDesignatorTag t => t.Node.Id == draggedNode.Id,
                            NodePartNumberTag t => t.Node.Id == draggedNode.Id,
                            NodeManufacturerTag t => t.Node.Id == draggedNode.Id,
                            ExtraViewTag t => t.Node.Id == draggedNode.Id,
                            _ => false
                        };
                        if (ownLabel)
                            Associate(visual);
                    }
                }

                if (data is FormboardSplice draggedSplice)
                {
                    if (_dragCarriesTable)
                        AddRidingTable(AutoTableId(draggedSplice.Id), element);

                    // Only the splice's designator labels in AnnotationsLayer move with it.
                    foreach (UIElement visual in AnnotationsLayer.Children)
                    {
                        if (visual != element && visual is FrameworkElement fe &&
                            fe.Tag is SpliceDesignatorTag spliceTag && spliceTag.Splice.Id == draggedSplice.Id)
                            Associate(visual);
                    }
                }

                // Selection highlights are found by a string tag of the form "selHighlight:"
                // followed by the item's Id. Data types not listed here have no highlight to
                // carry.
                string highlightTag = data switch
                {
                    FormboardAnnotation an => $"selHighlight:{an.Id}",
                    FormboardImage img => $"selHighlight:{img.Id}",
                    FormboardNote note => $"selHighlight:{note.Id}",
                    BranchLabel label => $"selHighlight:{label.Id}",
                    ConnectionTable table => $"selHighlight:{table.Id}",
                    _ => null
                };
                if (highlightTag != null)
                {
                    // Stops at the first match, so at most one highlight visual is associated for
                    // these types.
                    foreach (UIElement visual in AnnotationsLayer.Children)
                    {
                        if (visual is FrameworkElement fe && fe.Tag as string == highlightTag)
                        {
                            Associate(visual);
                            break;
                        }
                    }
                }

                if (data is FormboardImage draggedImage)
                {
                    // An image's resize handles move with the image, matched by image Id.
                    foreach (UIElement visual in AnnotationsLayer.Children)
                    {
                        if (visual is FrameworkElement fe &&
                            fe.Tag is ImageResizeHandleTag handle && handle.Image.Id == draggedImage.Id)
                            Associate(visual);
                    }
                }

                // The lightweight path applies only when more than one item is selected and no
                // nodes, splices, branch nodes, loose ends, dimensions, arrows or shapes are among
                // them. For example, two notes selected gives lightweight, while one note plus one
                // node does not.
                _multiDragLightweight = false;
                if (TotalMultiSelectionCount > 1 &&
                    _selectedNodes.Count == 0 && _selectedSplices.Count == 0 &&
                    _selectedBranchNodes.Count == 0 && _selectedLooseEnds.Count == 0 &&
                    _selectedDimensions.Count == 0 && _selectedArrows.Count == 0 &&
                    _selectedShapes.Count == 0)
                {
                    _multiDragLightweight = true;
                    CollectLightweightMultiDragVisuals(element);
                }

                // Mouse capture keeps move and release events coming to the canvas even if the
                // pointer leaves it during the drag.
                CaptureMouse();

                bool endpointDrag = data is FormboardNode || data is FormboardSplice || data is BranchNode;
                bool fastCapable = endpointDrag || data is ConnectionTable ||
                                   data is NodeDesignatorTag || data is NodePartNumberTag ||
                                   data is NodeManufacturerTag || data is SpliceDesignatorTag ||
                                   data is ExtraViewTag || data is FormboardAnnotation ||
                                   data is FormboardNote || data is FormboardImage;
                bool noAnnotationSelection = _selectedDimensions.Count == 0 && _selectedArrows.Count == 0 &&
                                             _selectedShapes.Count == 0 && _selectedDimensionLabels.Count == 0 &&
                                             _selectedMarqueeWires.Count == 0;

                // Fast wire refresh is used for a single node, splice or branch-node drag. It is
                // also used for a non-lightweight multi-drag of an allowed type when no dimension,
                // arrow, shape, dimension-label or marquee-wire selection exists. Example: three
                // nodes selected and one dragged qualifies, and its fast visuals are then
                // collected.
                if ((TotalMultiSelectionCount <= 1 && endpointDrag) ||
                    (TotalMultiSelectionCount > 1 && !_multiDragLightweight && fastCapable && noAnnotationSelection))
                {
                    _fastWireRefresh = true;
                    if (TotalMultiSelectionCount > 1)
                        CollectFastDragVisuals(element);

                    // Data types without an arm here give Guid.Empty for draggedId.
                    Guid draggedId = data switch
                    {
                        FormboardNode n => n.Id,
                        FormboardSplice s => s.Id,
                        BranchNode bn => bn.Id,
                        FormboardLooseEnd le => le.Id,
                        _ => Guid.Empty
                    };
                    string ownHighlight = $"selHighlight:{draggedId}";

                    // Unlike the earlier highlight search, this loop does not stop at the first
                    // match, so every visual carrying this tag is associated.
                    foreach (UIElement visual in AnnotationsLayer.Children)
                    {
                        if (visual is FrameworkElement fe && fe.Tag is string tag && tag == ownHighlight)
                            Associate(visual);
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is logged, and clearing the flag keeps later mouse handlers from
                // treating this as a drag in progress.
                LogService.Error("FormboardCanvas", "StartDrag failed", ex);
                _isDragging = false;
            }
        }

        #endregion
    }
}
