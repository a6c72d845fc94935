/*
 * Handles three jobs for the canvas: dragging and managing print-page rectangles, the read-only
 * release lock, and restyling the selection in place instead of redrawing everything. The lock
 * gates mouse buttons, keys, tool choice and context menus, and it draws the release watermark and
 * stamp into the title block layer. Selection restyling reads the shared selection fields
 * (_selectedMergedSegment, _currentMergedSegments, _selectedCoveringId, _highlightedWireId,
 * _workbenchTrace). It compares them with the state recorded as drawn (_drawnSelectedCoveringId,
 * _drawnHighlightedWires) so only changed visuals are rebuilt. RefreshSelection falls back to
 * RefreshCanvas whenever an in-place update is not possible or fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    public partial class FormboardCanvas : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Moves the dragged corner while the opposite corner, _resizingPrintPageAnchor, stays
        /// fixed; corners 0 and 3 are on the left, and 0 and 1 are on the top. Each coordinate is
        /// clamped to stay at least MinimumSide away from the anchor. Example: anchor X = 100, min
        /// = 20, left corner, mouse at X = 95 gives x = Min(95, 80) = 80, a width of 20. Returns
        /// false when no resize is in progress, so the caller can treat the move some other way.
        /// </summary>
        private bool PrintPageResizeMove(Point position)
        {
            ShapeAnnotation page = _resizingPrintPage;
            if (page == null) return false;
            double min = PrintPages.MinimumSide;
            bool left = _resizingPrintPageCorner == 0 || _resizingPrintPageCorner == 3;
            bool top = _resizingPrintPageCorner is 0 or 1;
            double x = left ? Math.Min(position.X, _resizingPrintPageAnchor.X - min)
                            : Math.Max(position.X, _resizingPrintPageAnchor.X + min);
            double y = top ? Math.Min(position.Y, _resizingPrintPageAnchor.Y - min)
                           : Math.Max(position.Y, _resizingPrintPageAnchor.Y + min);
            // The clamp already puts x and y on the correct side of the anchor; Min/Max only
            // orders the two corners so Start is the top-left and End the bottom-right.
            page.Start = new Point2D(Math.Min(x, _resizingPrintPageAnchor.X), Math.Min(y, _resizingPrintPageAnchor.Y));
            page.End = new Point2D(Math.Max(x, _resizingPrintPageAnchor.X), Math.Max(y, _resizingPrintPageAnchor.Y));
            RedrawElement(page);
            return true;
        }

        /// <summary>
        /// Both fields are cleared before the edit is recorded, so a repeated call returns at the
        /// first check and records nothing twice.
        /// </summary>
        private void PrintPageResizeEnd()
        {
            if (_resizingPrintPage == null) return;
            var before = _resizingPrintPageBefore;
            _resizingPrintPage = null;
            _resizingPrintPageBefore = null;
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            // The undo step gets the value held in _resizingPrintPageBefore; if it is null, the
            // resize still stands but no edit is recorded.
            if (_viewModel != null && before != null)
                _viewModel.RecordSheetEdit("Resize Print Page", before);
        }

        /// <summary>
        /// The page number and total are computed once, when the menu is built, so headers and
        /// enabled states reflect the sheet as it was when the menu opened. Without a view model an
        /// empty menu is returned.
        /// </summary>
        private System.Windows.Controls.ContextMenu CreatePrintPageContextMenu(ShapeAnnotation page)
        {
            var menu = new System.Windows.Controls.ContextMenu();
            if (_viewModel == null) return menu;
            int number = PrintPages.Number(page, _viewModel.Shapes);
            int total = PrintPages.Count(_viewModel.Shapes);

            menu.Items.Add(new System.Windows.Controls.MenuItem
            {
                Header = $"Print Page {number} of {total}",
                IsEnabled = false
            });

            var setPage = new System.Windows.Controls.MenuItem { Header = "Set Page Number…" };
            // Renumbering is only offered when there are at least two pages to reorder.
            setPage.IsEnabled = total > 1;
            setPage.Click += (s, e) =>
            {
                var dialog = new InputDialog("Print Page", $"Page number (1 to {total}):", number.ToString())
                {
                    Owner = System.Windows.Window.GetWindow(this)
                };
                if (dialog.ShowDialog() != true || _viewModel == null) return;
                // Input is trimmed; text that is not a number, or the page's current number,
                // leaves the pages untouched and records no edit.
                if (!int.TryParse(dialog.InputText.Trim(), out int wanted) || wanted == number) return;
                // Wrapping the move in RecordSheetEdit makes it one undoable step; the canvas is
                // redrawn afterwards because page labels change.
                _viewModel.RecordSheetEdit("Set Page Number", () =>
                {
                    PrintPages.MoveTo(page, wanted, _viewModel.Data.Shapes);
                    _viewModel.HasUnsavedChanges = true;
                });
                RefreshCanvas();
            };
            menu.Items.Add(setPage);

            var another = new System.Windows.Controls.MenuItem { Header = "Draw Another Page" };
            // Switches to the print-page drawing tool so the user can drag out a new page.
            another.Click += (s, e) => SetTool("ShapePrintPage");
            menu.Items.Add(another);

            var hide = new System.Windows.Controls.MenuItem
            {
                Header = "Hide Print Pages",
                ToolTip = "Bring them back with Shape ▸ Show Print Pages"
            };
            hide.Click += (s, e) => SetPrintPagesVisible(false);
            menu.Items.Add(hide);

            menu.Items.Add(new System.Windows.Controls.Separator());

            var delete = new System.Windows.Controls.MenuItem
            {
                Header = "Delete Page",
                Foreground = System.Windows.Media.Brushes.DarkRed
            };
            delete.Click += (s, e) =>
            {
                _viewModel?.DeleteShape(page);
                RefreshCanvas();
            };
            menu.Items.Add(delete);

            // Only enabled with more than one page; a single page is removed through Delete Page.
            var deleteAll = new System.Windows.Controls.MenuItem
            {
                Header = $"Delete All Print Pages ({total})",
                Foreground = System.Windows.Media.Brushes.DarkRed,
                IsEnabled = total > 1
            };
            deleteAll.Click += (s, e) =>
            {
                if (_viewModel == null) return;
                _viewModel.RecordSheetEdit("Delete Print Pages", () =>
                {
                    // ToList takes a copy first, because removing from Shapes while enumerating it
                    // would break the loop; each page is removed from both Data.Shapes and Shapes
                    // so the two lists stay matched.
                    foreach (var old in _viewModel.Shapes.Where(PrintPages.IsPage).ToList())
                    {
                        _viewModel.Data.Shapes.Remove(old);
                        _viewModel.Shapes.Remove(old);
                    }
                    _viewModel.HasUnsavedChanges = true;
                });
                RefreshCanvas();
            };
            menu.Items.Add(deleteAll);

            return menu;
        }
        public bool IsReleaseLocked => _releaseLocked;

        public event EventHandler? ReopenAsDraftRequested;
        public event EventHandler? ReleaseLockRefused;

        /// <summary>
        /// The context-menu guard is attached once, with handledEventsToo set, so it still sees
        /// ContextMenuOpening after a child has handled it. The banner text falls back to a default
        /// when none is given.
        /// </summary>
        public void SetReleaseLock(bool locked, string? bannerText = null)
        {
            _releaseLocked = locked;
            ReleaseBanner.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
            ReleaseBannerText.Text = bannerText ?? "Released drawing — read only";
            if (!_releaseMenuGuardAttached)
            {
                AddHandler(ContextMenuOpeningEvent,
                    new System.Windows.Controls.ContextMenuEventHandler(ReleaseLock_ContextMenuOpening), true);
                _releaseMenuGuardAttached = true;
            }
            // Unlocking only hides the banner. Locking also forces the Select tool, clears the
            // selection and hides the tool indicator so no edit stays half done.
            if (!locked) return;

            SetTool("Select");
            _viewModel?.ClearSelection();
            HideToolIndicator();
        }

        public void RefreshReleaseMarks()
        {
            DrawFormboardTitleBlock();
        }

        private void ReopenAsDraft_Click(object sender, RoutedEventArgs e)
        {
            ReopenAsDraftRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only left and right clicks inside the drawing are blocked; other buttons and clicks on
        /// surrounding UI pass through.
        /// </summary>
        private bool BlockedByReleaseLock(System.Windows.Input.MouseButtonEventArgs e)
        {
            return _releaseLocked
                && (e.ChangedButton == System.Windows.Input.MouseButton.Left
                    || e.ChangedButton == System.Windows.Input.MouseButton.Right)
                && IsInsideDrawing(e.OriginalSource);
        }

        /// <summary>
        /// ContentElements such as text runs are not Visuals, so the loop climbs the logical tree
        /// until it reaches one; IsAncestorOf needs a Visual. A null or non-visual source yields
        /// false.
        /// </summary>
        private bool IsInsideDrawing(object? source)
        {
            var node = source as DependencyObject;
            while (node is System.Windows.ContentElement ce)
                node = System.Windows.LogicalTreeHelper.GetParent(ce);
            return node is System.Windows.Media.Visual v && CanvasContainer.IsAncestorOf(v);
        }

        private void ReleaseLock_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            if (_releaseLocked && IsInsideDrawing(e.OriginalSource))
                e.Handled = true;
        }

        /// <summary>
        /// Keys are blocked both when release-locked and when the Zuken drawing shows its original;
        /// Escape is always let through.
        /// </summary>
        private bool ReleaseLockBlocksKey(System.Windows.Input.KeyEventArgs e)
        {
            if (!_releaseLocked && _viewModel?.Data.ZukenDrawing?.ShowOriginal != true)
                return false;
            return e.Key != System.Windows.Input.Key.Escape;
        }

        /// Toolbar / menu tool selection while locked → Select, and let the
        /// host explain why (it owns the dialog).
        private bool RefuseToolForReleaseLock(ref string tool)
        {
            // The tool is rewritten through ref so the caller carries on with Select; returns true
            // only when a tool was refused, and choosing Select is never refused.
            if (!_releaseLocked || tool == "Select")
                return false;
            tool = "Select";
            ReleaseLockRefused?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Used by ReleaseSheet when no MainWindow active sheet can be found.
        /// </summary>
        public FormboardSheet? OffscreenSheet { get; set; }

        /// <summary>
        /// Tries the window that hosts this control first, then the application's main window, and
        /// falls back to OffscreenSheet when neither yields an active sheet.
        /// </summary>
        private FormboardSheet? ReleaseSheet()
        {
            var main = System.Windows.Window.GetWindow(this) as MainWindow
                       ?? System.Windows.Application.Current?.MainWindow as MainWindow;
            return main?.GetActiveSheet() ?? OffscreenSheet;
        }

        private void DrawReleaseWatermark(FormboardSheet sheet)
        {
            // The dark variant is chosen only when the FormboardDark resource exists and is the
            // boxed value true.
            bool dark = System.Windows.Application.Current?.TryFindResource("FormboardDark") is true;
            var mark = ReleaseMarkVisuals.Watermark(sheet, DrawingCanvas.Width, DrawingCanvas.Height, dark);
            // Watermark may return null, in which case nothing is added to the layer.
            if (mark != null) TitleBlockLayer.Children.Add(mark);
        }

        private void DrawReleaseStamp(FormboardSheet sheet, double tbX, double tbY, double tbWidth)
        {
            // The stamp is placed from the title block's position and width; a null result adds
            // nothing.
            var stamp = ReleaseMarkVisuals.Stamp(sheet, tbX, tbY, tbWidth);
            if (stamp != null) TitleBlockLayer.Children.Add(stamp);
        }

        /// <summary>
        /// Registers a text block whose colour and weight follow selection. Active records the
        /// state it is currently drawn in, so RestyleSelectionText touches only entries whose state
        /// changed. A null inactiveWeight leaves the font weight alone.
        /// </summary>
        private void RegisterSelectionStyledText(System.Windows.Controls.TextBlock text, Func<bool> isActive,
                                                 System.Windows.FontWeight? inactiveWeight, bool active)
        {
            _selectionStyledText.Add(new SelectionStyledText
            {
                Text = text,
                IsActive = isActive,
                InactiveWeight = inactiveWeight,
                Active = active
            });
        }

        /// <summary>
        /// Union of the workbench trace and the single highlighted wire; Guid.Empty means no single
        /// wire is highlighted and is not added.
        /// </summary>
        private HashSet<Guid> CurrentHighlightedWires()
        {
            var ids = new HashSet<Guid>(_workbenchTrace);
            if (_highlightedWireId != Guid.Empty) ids.Add(_highlightedWireId);
            return ids;
        }

        /// <summary>
        /// Records what the last full draw showed, so later refreshes can compare against it and
        /// rebuild only what changed.
        /// </summary>
        private void RecordDrawnSelectionState()
        {
            _drawnSelectedCoveringId = _selectedCoveringId;
            _drawnHighlightedWires = CurrentHighlightedWires();
        }

        private bool SegmentIsSelected(MergedWireSegment segment)
        {
            return IsClickedSegment(segment) || SelectedLegSegments().Contains(segment);
        }

        /// <summary>
        /// Matches by endpoint coordinates within 1.0 rather than by reference, since a redraw
        /// builds new segment objects. Start is compared with start, so the same segment stored
        /// reversed would not match.
        /// </summary>
        private bool IsClickedSegment(MergedWireSegment segment)
        {
            return _selectedMergedSegment != null
                && Math.Abs(_selectedMergedSegment.Start.X - segment.Start.X) < 1.0
                && Math.Abs(_selectedMergedSegment.Start.Y - segment.Start.Y) < 1.0
                && Math.Abs(_selectedMergedSegment.End.X - segment.End.X) < 1.0
                && Math.Abs(_selectedMergedSegment.End.Y - segment.End.Y) < 1.0;
        }

        /// <summary>
        /// The result is cached by reference identity of both the selected segment and the current
        /// segment list, and is recomputed when either changes. It holds the clicked segment plus
        /// the neighbours that continue it as one leg.
        /// </summary>
        private HashSet<MergedWireSegment> SelectedLegSegments()
        {
            if (ReferenceEquals(_selectedLegFor, _selectedMergedSegment)
                && ReferenceEquals(_selectedLegIn, _currentMergedSegments))
            {
                return _selectedLeg;
            }

            _selectedLegFor = _selectedMergedSegment;
            _selectedLegIn = _currentMergedSegments;
            // NoSegments serves as the empty result when there is no view model, selection or
            // segment list, or when the clicked segment is not in the current list.
            _selectedLeg = NoSegments;
            if (_viewModel == null || _selectedMergedSegment == null || _currentMergedSegments == null)
                return _selectedLeg;

            var start = _currentMergedSegments.FirstOrDefault(IsClickedSegment);
            if (start == null) return _selectedLeg;

            // Reference equality keeps separate segment objects apart even if they compare equal
            // by value.
            _selectedLeg = new HashSet<MergedWireSegment>(ReferenceEqualityComparer.Instance) { start };
            ExtendSelectedLeg(start, start.Start);
            ExtendSelectedLeg(start, start.End);
            return _selectedLeg;
        }

        /// <summary>
        /// Walks from one end along a chain of segments. It stops at a branch node within 1.5, at a
        /// junction where more than one other segment touches the point, when nothing continues,
        /// when the next segment carries a different wire set, or when the next one is already in
        /// the leg, which ends cycles. Example: A (0,0)-(10,0) and B (10,0)-(20,0) with equal
        /// WireIds and no node at (10,0): from A's end, B is added and the walk continues at
        /// (20,0).
        /// </summary>
        private void ExtendSelectedLeg(MergedWireSegment from, Point2D at)
        {
            while (true)
            {
                foreach (var node in _viewModel!.BranchNodes)
                    if (node.Position.DistanceTo(at) < 1.5) return;

                MergedWireSegment? next = null;
                foreach (var other in _currentMergedSegments!)
                {
                    if (ReferenceEquals(other, from)) continue;
                    if (other.Start.DistanceTo(at) >= 1.0 && other.End.DistanceTo(at) >= 1.0) continue;
                    if (next != null) return;
                    next = other;
                }

                if (next == null || !next.WireIds.SetEquals(from.WireIds)
                    || !_selectedLeg.Add(next))
                {
                    return;
                }

                // Continues from whichever end of next lies away from the shared point.
                at = next.Start.DistanceTo(at) < 1.0 ? next.End : next.Start;
                from = next;
            }
        }


        private bool SegmentIsHighlighted(MergedWireSegment segment)
        {
            // The single highlighted wire is checked against SegmentIndices keys, while the
            // workbench trace is checked against WireIds.
            if (_highlightedWireId != Guid.Empty && segment.SegmentIndices.ContainsKey(_highlightedWireId))
                return true;
            return _workbenchTrace.Count > 0 && segment.WireIds.Any(_workbenchTrace.Contains);
        }

        private bool SegmentIsActive(MergedWireSegment segment)
        {
            return SegmentIsSelected(segment) || SegmentIsHighlighted(segment);
        }

        /// <summary>
        /// Selection takes precedence over highlight for the base width. Example: a selected
        /// segment with 5 wires gives 2.75 + Min(3.5, 1.2) = 3.95. The boost reaches its 3.5 cap at
        /// 13 wires (12 × 0.3 = 3.6).
        /// </summary>
        private static double SegmentLineWidth(MergedWireSegment segment, bool isSelected, bool isHighlighted)
        {
            double baseWidth = isSelected ? 2.75 : isHighlighted ? 3.5 : SingleWireLineWidth;
            double wireBoost = Math.Min(3.5, (segment.WireCount - 1) * 0.3);
            return baseWidth + wireBoost;
        }

        private double SegmentLineWidth(MergedWireSegment segment)
        {
            return SegmentLineWidth(segment, SegmentIsSelected(segment), SegmentIsHighlighted(segment));
        }

        private bool LegHasSelectedSegment(List<Point2D> points, int startSegment, int endSegment)
        {
            // Checks the point pairs from startSegment up to endSegment − 1, stopping early if the
            // point list runs out.
            for (int j = startSegment; j < endSegment && j + 1 < points.Count; j++)
            {
                if (IsSegmentSelected(points[j], points[j + 1]))
                    return true;
            }
            return false;
        }

        private System.Windows.Shapes.Shape CreateSegmentGlow(System.Windows.Shapes.Shape wire,
                                                               MergedWireSegment segment, double lineWidth)
        {
            // The glow is 2.5 wider than the wire, in the selection brush at alpha 0x4d, and is
            // tagged as a glow so RestyleWireSegments can find and remove it.
            return CloneSegmentShape(wire, FormboardTheme.SelectionBrush(0x4d),
                                     lineWidth + 2.5, new SegmentDecorTag(segment, true));
        }

        private System.Windows.Shapes.Shape CreateSegmentOutline(System.Windows.Shapes.Shape wire,
                                                                 MergedWireSegment segment, double lineWidth,
                                                                 System.Windows.Media.Brush brush)
        {
            // The outline is 1.5 wider, and its colours are kept out of theme recolouring. It is
            // tagged as non-glow, so restyling keeps it and only updates its width.
            var outline = CloneSegmentShape(wire, brush, lineWidth + 1.5,
                                            new SegmentDecorTag(segment, false));
            FormboardTheme.SetPreserveColors(outline, true);
            return outline;
        }

        private static System.Windows.Shapes.Shape CloneSegmentShape(
            System.Windows.Shapes.Shape wire, System.Windows.Media.Brush stroke,
            double thickness, object tag)
        {
            // Copies the geometry of the wire; Path data is cloned so the decoration does not
            // share a Geometry with the wire. Any other shape type throws.
            System.Windows.Shapes.Shape decoration = wire switch
            {
                System.Windows.Shapes.Path p => new System.Windows.Shapes.Path
                {
                    Data = p.Data.Clone()
                },
                System.Windows.Shapes.Line l => new System.Windows.Shapes.Line
                {
                    X1 = l.X1,
                    Y1 = l.Y1,
                    X2 = l.X2,
                    Y2 = l.Y2,
                    StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeEndLineCap = System.Windows.Media.PenLineCap.Round
                },
                _ => throw new InvalidOperationException("Wire segments are drawn as Path or Line")
            };
            decoration.Stroke = stroke;
            decoration.StrokeThickness = thickness;
            // Not hit-testable, so clicks pass through to the wire underneath.
            decoration.IsHitTestVisible = false;
            decoration.Tag = tag;
            return decoration;
        }

        /// <summary>
        /// Updates selection visuals in place. It falls back to a full redraw when fast wire
        /// refresh is on, when no merged segments exist yet, or while the wire-drag overlay is
        /// shown. Any exception during the steps is logged and also ends in a full redraw.
        /// </summary>
        internal void RefreshSelection()
        {
            if (_viewModel == null) return;

            if (_fastWireRefresh || _currentMergedSegments == null
                || (_wireDragOverlay != null && SegmentsLayer.Children.Contains(_wireDragOverlay)))
            {
                RefreshCanvas();
                return;
            }

            try
            {
                RestyleWireSegments();
                RestyleSelectionText();
                RefreshSplineControlPoints();
                RefreshCoveringSelection();
                RefreshHighlightedTables();
                RefreshSelectionHighlights();
            }
            catch (Exception ex)
            {
                LogService.Error("FormboardCanvas", "Selection refresh failed; redrawing the canvas", ex);
                RefreshCanvas();
            }
        }

        /// <summary>
        /// Old glows are removed back to front so indices stay valid. Widths are recomputed, and
        /// new glows are gathered in a list, because Children cannot change during the foreach.
        /// They are then inserted at indices 0 to n − 1, so they draw beneath every wire.
        /// </summary>
        private void RestyleWireSegments()
        {
            for (int i = SegmentsLayer.Children.Count - 1; i >= 0; i--)
            {
                if (SegmentsLayer.Children[i] is FrameworkElement fe
                    && fe.Tag is SegmentDecorTag decor && decor.IsGlow)
                {
                    SegmentsLayer.Children.RemoveAt(i);
                }
            }

            var glows = new List<System.Windows.Shapes.Shape>();
            foreach (var child in SegmentsLayer.Children)
            {
                if (child is not System.Windows.Shapes.Shape wire) continue;
                if (wire.Tag is MergedWireSegmentTag tag)
                {
                    bool isSelected = SegmentIsSelected(tag.Segment);
                    bool isHighlighted = SegmentIsHighlighted(tag.Segment);
                    double lineWidth = SegmentLineWidth(tag.Segment, isSelected, isHighlighted);
                    wire.StrokeThickness = lineWidth;
                    if (isSelected || isHighlighted)
                        glows.Add(CreateSegmentGlow(wire, tag.Segment, lineWidth));
                }
                else if (wire.Tag is SegmentDecorTag decor)
                {
                    // Keeps an outline 1.5 wider than its segment's current width, matching
                    // CreateSegmentOutline.
                    wire.StrokeThickness = SegmentLineWidth(decor.Segment) + 1.5;
                }
            }
            for (int i = 0; i < glows.Count; i++)
                SegmentsLayer.Children.Insert(i, glows[i]);
        }

        private void RestyleSelectionText()
        {
            foreach (var entry in _selectionStyledText)
            {
                bool isActive = entry.IsActive();
                if (isActive == entry.Active) continue;
                entry.Active = isActive;
                // Reapply is called after setting Foreground so the theme can adjust the new
                // colours for the current mode.
                entry.Text.Foreground = isActive ? FormboardTheme.SelectionStroke : System.Windows.Media.Brushes.Black;
                if (entry.InactiveWeight is { } weight)
                    entry.Text.FontWeight = isActive ? System.Windows.FontWeights.Bold : weight;
                FormboardTheme.Reapply(entry.Text);
            }
        }

        private void RefreshSplineControlPoints()
        {
            // All spline control point and endpoint markers are removed, then redrawn only for
            // wires that need them.
            for (int i = DimensionsLayer.Children.Count - 1; i >= 0; i--)
            {
                if (DimensionsLayer.Children[i] is FrameworkElement fe)
                {
                    var tag = fe.Tag;
                    if (tag is SplineControlPointTag || tag is SplineEndpointMarkerTag)
                        DimensionsLayer.Children.RemoveAt(i);
                }
            }

            if (!_showWires) return;

            foreach (var wire in _viewModel.Wires)
            {
                bool isSelected = _viewModel.SelectedWire?.Id == wire.Id;
                bool hasSplines = wire.IsSpline
                                  || wire.SegmentSplines.Values.Any(v => v)
                                  || (wire.ZukenSource?.Segments.Any(s => s.CurveControlPoint.HasValue) == true);
                // Markers appear for spline wires that are selected, or for all spline wires when
                // waypoints are shown; at least two points are required.
                if (!hasSplines || (!isSelected && !_showWaypoints)) continue;
                var points = wire.GetAllPoints();
                if (points.Count >= 2)
                    DrawSplineControlPoints(wire, points);
            }
        }

        /// <summary>
        /// Redraws coverings only for wires carrying the previously drawn or the newly selected
        /// covering; Guid.Empty means none and is removed. The drawn id is updated last.
        /// </summary>
        private void RefreshCoveringSelection()
        {
            if (_drawnSelectedCoveringId == _selectedCoveringId) return;
            var changed = new HashSet<Guid> { _drawnSelectedCoveringId, _selectedCoveringId };
            changed.Remove(Guid.Empty);
            // Secondary segment indices come from the current merged segments; a wire without an
            // entry passes null to DrawWireCoverings.
            var secondary = ComputeSecondarySegments(_currentMergedSegments!);

            foreach (var wire in _viewModel!.Wires)
            {
                if (!_viewModel.GetCoveringsForWire(wire).Any(e => e.Item2.Any(c => changed.Contains(c.Id))))
                    continue;
                RemoveCoveringVisuals(wire.Id);
                secondary.TryGetValue(wire.Id, out var secondaryIndices);
                DrawWireCoverings(wire, secondaryIndices);
            }
            _drawnSelectedCoveringId = _selectedCoveringId;
        }

        /// <summary>
        /// Covering shapes and their labels live on separate layers, so both are scanned back to
        /// front for this wire's tags.
        /// </summary>
        private void RemoveCoveringVisuals(Guid wireId)
        {
            for (int i = CoveringsLayer.Children.Count - 1; i >= 0; i--)
            {
                if (CoveringsLayer.Children[i] is FrameworkElement fe
                    && fe.Tag is CoveringGroupTag tag && tag.WireId == wireId)
                {
                    CoveringsLayer.Children.RemoveAt(i);
                }
            }
            for (int i = AnnotationsLayer.Children.Count - 1; i >= 0; i--)
            {
                if (AnnotationsLayer.Children[i] is FrameworkElement fe
                    && fe.Tag is CoveringLabelTag tag && tag.WireId == wireId)
                {
                    AnnotationsLayer.Children.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Works from the symmetric difference between the highlighted wires and those last drawn.
        /// Example: going from {A} to {B} puts both A and B in the difference, so tables at both
        /// ends of both wires are redrawn. Ids of wires no longer present are skipped.
        /// </summary>
        private void RefreshHighlightedTables()
        {
            var wires = CurrentHighlightedWires();
            if (wires.SetEquals(_drawnHighlightedWires)) return;

            var changed = new HashSet<Guid>();
            foreach (var id in wires.Except(_drawnHighlightedWires).Concat(_drawnHighlightedWires.Except(wires)))
            {
                var wire = _viewModel!.Wires.FirstOrDefault(w => w.Id == id);
                if (wire == null) continue;
                if (wire.StartNode != null) changed.Add(wire.StartNode.Id);
                if (wire.EndNode != null) changed.Add(wire.EndNode.Id);
                if (wire.StartSplice != null) changed.Add(wire.StartSplice.Id);
                if (wire.EndSplice != null) changed.Add(wire.EndSplice.Id);
            }

            // ToList copies the matches before the layer is modified; the cast below is sound
            // because the filter already checked the tag type.
            foreach (var fe in TablesLayer.Children.OfType<FrameworkElement>()
                .Where(f => f.Tag is ConnectionTable t && changed.Contains(t.Owner.Id)).ToList())
            {
                TablesLayer.Children.Remove(fe);
                DrawConnectionTable((ConnectionTable)fe.Tag);
            }
            _drawnHighlightedWires = wires;
        }

        /// <summary>
        /// Passes the sheet data, which may be null without a view model, to
        /// SheetTableFields.ForData to get the field values for sheet tables.
        /// </summary>
        private IReadOnlyDictionary<string, string> SheetTableFieldValues()
        {
            return SheetTableFields.ForData(_viewModel?.Data);
        }
    }
}
