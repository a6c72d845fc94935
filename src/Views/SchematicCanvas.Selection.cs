/*
 * Handles pointer picking, rubber-band selection, drag setup, the canvas right-click menu, symbol
 * placement drafts and the read-only release lock for the schematic canvas. Selection state lives
 * in the view model's id sets and its SelectedSymbol/SelectedWire properties, and each entry point
 * writes that state before calling RefreshCanvas or a narrower redraw. Drag starters record
 * baselines in private fields, set mode flags and capture the mouse, leaving the moves themselves
 * to the mouse-move and mouse-up handlers. Wire segment drags consult each wire end's exit
 * direction so that runs next to a pin can snap onto the pin's line. While the release lock is on,
 * presses and context menus inside the drawing are refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    public partial class SchematicCanvas : UserControl
    {
        /// <summary>
        /// Builds a new menu on every right-click. Each handler captures `position`, so inserting
        /// or pasting lands where the menu was opened, not where the pointer is when the item is
        /// clicked.
        /// </summary>
        private void ShowCanvasContextMenu(Point position)
        {
            var contextMenu = new ContextMenu();

            // Alignment entries are appended first, so they head the menu above the insert
            // commands.
            AppendAlignmentMenuItems(contextMenu);

            var insertTable = new MenuItem { Header = "Insert Table..." };
            insertTable.Click += (s, e) => InsertSheetTableAt(position);
            contextMenu.Items.Add(insertTable);

            var insertBomTable = new MenuItem { Header = "Insert Bill of Materials Table" };
            insertBomTable.Click += (s, e) => InsertBomTableAt(position);
            contextMenu.Items.Add(insertBomTable);

            // IsEnabled is read once, when the menu is built, so it reflects the clipboard at that
            // moment only.
            var pasteSheetTable = new MenuItem
            {
                Header = "Paste Table",
                InputGestureText = "Ctrl+V",
                IsEnabled = SheetTableClipboard.HasTable
            };
            pasteSheetTable.Click += (s, e) => PasteSheetTable(position);
            contextMenu.Items.Add(pasteSheetTable);

            contextMenu.Items.Add(new Separator());

            // Zoom history controls
            if (_zoomHistory.Count > 0)
            {
                // Added only when the zoom history holds at least one earlier view to return to.
                var zoomOutItem = new MenuItem { Header = "Zoom Out (Previous View)" };
                zoomOutItem.Click += (s, e) => PopZoomHistory();
                contextMenu.Items.Add(zoomOutItem);
            }

            var fitToViewItem = new MenuItem { Header = "Fit to View" };
            fitToViewItem.Click += (s, e) => FitToView();
            contextMenu.Items.Add(fitToViewItem);

            var resetZoomItem = new MenuItem { Header = "Reset Zoom (100%)" };
            // Writes the scale and pan transforms directly. Nothing in this lambda touches the
            // zoom history.
            resetZoomItem.Click += (s, e) =>
            {
                ZoomTransform.ScaleX = 1.0;
                ZoomTransform.ScaleY = 1.0;
                PanTransform.X = 0;
                PanTransform.Y = 0;
            };
            contextMenu.Items.Add(resetZoomItem);

            contextMenu.Items.Add(new Separator());

            var sheetPropsItem = new MenuItem { Header = "Sheet & Canvas Settings..." };
            // The canvas only raises the event. If no handler is attached, the click does nothing.
            sheetPropsItem.Click += (s, e) => SheetPropertiesRequested?.Invoke(this, EventArgs.Empty);
            contextMenu.Items.Add(sheetPropsItem);

            // The target is set before IsOpen, so the menu opens tied to the drawing canvas.
            contextMenu.PlacementTarget = DrawingCanvas;
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Tells whether the wire leaves the given end horizontally (true) or vertically (false).
        /// It returns null when there is no view model, when the wire has fewer than two waypoints,
        /// or when that end is attached to neither a symbol nor a splice. A pin's own direction
        /// wins whenever it can be resolved; otherwise the shape of the end segment decides.
        /// </summary>
        private bool? WireEndExitIsHorizontal(WireConnection wire, bool start)
        {
            if (_viewModel == null || wire.Waypoints.Count < 2) return null;
            var symbolId = start ? wire.FromSymbolId : wire.ToSymbolId;
            var pinId = start ? wire.FromPinId : wire.ToPinId;
            var spliceId = start ? wire.FromSpliceId : wire.ToSpliceId;
            // Free ends return null, so they never constrain snapping in SnapRunToPinLine.
            if (symbolId == null && spliceId == null) return null;

            // A conductor only leaves a pin along the pin's own direction; the segment
            // adjacent to that end must run the same way.
            if (symbolId != null && pinId != null)
            {
                var symbol = _viewModel.Symbols.FirstOrDefault(s => s.Id == symbolId);
                var pin = symbol?.Pins.FirstOrDefault(p => p.Id == pinId);
                // Symbols with a "pinDiagramView" custom property skip the pin-direction rule and
                // fall through to the geometric test below.
                if (symbol != null && pin != null && !symbol.CustomProperties.ContainsKey("pinDiagramView"))
                {
                    // The effective orientation combines the pin's direction with the symbol's
                    // rotation. Any orientation other than the four listed falls through to
                    // geometry.
                    var drawn = GetEffectivePinOrientation(pin, symbol.Rotation);
                    if (drawn is PinOrientation.Right or PinOrientation.Left) return true;
                    if (drawn is PinOrientation.Up or PinOrientation.Down) return false;
                }
            }

            // Fallback: the end waypoint and the waypoint next to it.
            var endPoint = start ? wire.Waypoints[0] : wire.Waypoints[^1];
            var neighbor = start ? wire.Waypoints[1] : wire.Waypoints[^2];
            // Horizontal when the X distance is strictly larger. For example, end (0,0) and
            // neighbour (10,3) give 10 > 3, so true; a 45° step such as (5,5) gives false.
            return Math.Abs(neighbor.X - endPoint.X) > Math.Abs(neighbor.Y - endPoint.Y);
        }

        // A horizontal segment adjacent to a left/right pin snaps its Y to the pin's own line so the
        // wire reads level instead of bowing out of the pin. Vertical segments are likewise snapped
        // to the end's X. `value` is the axis perpendicular to the segment being moved.
        private double SnapRunToPinLine(WireConnection wire, bool horizontalRun, double value)
        {
            // With fewer than two waypoints there are no ends to snap to, so the value is returned
            // unchanged.
            if (wire.Waypoints.Count < 2) return value;
            // The start end is checked before the finish end, so when both qualify and are within
            // tolerance, the start end's coordinate wins.
            foreach (var atStart in new[] { true, false })
            {
                var endHorizontal = WireEndExitIsHorizontal(wire, atStart);
                // Only ends whose exit direction matches the run's direction are candidates; ends
                // reported as null are ignored.
                if (endHorizontal != null && endHorizontal.Value == horizontalRun)
                {
                    var endPoint = atStart ? wire.Waypoints[0] : wire.Waypoints[^1];
                    // Example: for a horizontal run dragged to Y = 102 next to a start end at Y =
                    // 100, the result is 100 if PinSnapTolerance is at least 2.
                    var target = horizontalRun ? endPoint.Y : endPoint.X;
                    if (Math.Abs(value - target) <= WireRouteEditing.PinSnapTolerance) return target;
                }
            }
            return value;
        }

        // Begin a drag of the wire segment nearest to the pointer, selecting that wire alone.
        private bool BeginWireSegmentDrag(WireConnection wire, Point position)
        {
            // Without a view model there is nothing to select or drag.
            if (_viewModel == null) return false;
            // Clears the symbol, wire, annotation and dimension selections, then selects this wire
            // alone. The selection has already changed if the hit test below finds no segment and
            // the method returns false.
            _viewModel.SelectedSymbolIds.Clear();
            _viewModel.SelectedWireIds.Clear();
            _viewModel.SelectedAnnotationIds.Clear();
            _viewModel.SelectedDimensionIds.Clear();
            _viewModel.SelectedWireIds.Add(wire.Id);
            _viewModel.SelectedWire = wire;
            _viewModel.SelectedSymbol = null;

            // Finds the segment near the pointer within a tolerance of 24. Index i stands for the
            // segment between waypoints i and i+1.
            var segmentIndex = _viewModel.HitTestSegmentOnWire(wire, new Point2D(position.X, position.Y), 24);
            if (segmentIndex == null) return false;
            var index = segmentIndex.Value;

            // These fields are the drag state the move and release handlers read. Undo is flagged
            // as pending here instead of calling SaveUndoState.
            _wireDragUndoPending = true;
            _pinStubInserted = false;
            _isDraggingWireSegment = true;
            _dragWire = wire;
            _dragSegmentIndex = index;
            // Both original endpoints of the segment and the press point are kept as the drag's
            // baseline.
            _wireSegmentOriginalWp1 = wire.Waypoints[index];
            _wireSegmentOriginalWp2 = wire.Waypoints[index + 1];
            _wireSegmentDragStart = position;
            // Capturing the mouse keeps move and release events arriving even when the pointer
            // leaves the canvas.
            DrawingCanvas.CaptureMouse();
            return true;
        }

        // True when either endpoint lies inside the rectangle or the segment crosses one of its edges.
        private static bool SegmentIntersectsRect(Point a, Point b, Rect r)
        {
            // An endpoint inside the rectangle (edges included) settles it, which also covers
            // segments lying wholly inside.
            if (r.Contains(a) || r.Contains(b)) return true;
            var topLeft = new Point(r.Left, r.Top);
            var topRight = new Point(r.Right, r.Top);
            var bottomRight = new Point(r.Right, r.Bottom);
            var bottomLeft = new Point(r.Left, r.Bottom);
            // A segment with both ends outside can still pass through, in which case it crosses at
            // least one of the four edges.
            return SegmentsCross(a, b, topLeft, topRight)
                || SegmentsCross(a, b, topRight, bottomRight)
                || SegmentsCross(a, b, bottomRight, bottomLeft)
                || SegmentsCross(a, b, bottomLeft, topLeft);
        }

        /// <summary>
        /// Proper-crossing test: each segment's endpoints must lie strictly on opposite sides of
        /// the other segment's line. Touching, or collinear overlap, leaves some value at zero and
        /// counts as not crossing. Example: (0,0)-(2,2) against (0,2)-(2,0) gives d1 = -4, d2 = 4,
        /// d3 = 4, d4 = -4, so the result is true.
        /// </summary>
        private static bool SegmentsCross(Point p1, Point p2, Point p3, Point p4)
        {
            // The z component of the cross product (x-o)×(y-o). Only its sign is used, so the
            // Y-down screen axis does not matter.
            static double Orient(Point o, Point x, Point y) => (x.X - o.X) * (y.Y - o.Y) - (x.Y - o.Y) * (y.X - o.X);
            var d1 = Orient(p3, p4, p1);
            var d2 = Orient(p3, p4, p2);
            var d3 = Orient(p1, p2, p3);
            var d4 = Orient(p1, p2, p4);
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }

        /// <summary>
        /// The undo snapshot is taken before the dialog opens, so it holds the pre-edit state; it
        /// is saved even if the dialog is cancelled.
        /// </summary>
        private void OpenSymbolProperties(SymbolInstance symbol)
        {
            if (_viewModel == null) return;
            _viewModel.SaveUndoState();
            _viewModel.SelectedSymbol = symbol;

            var dialog = new SymbolPropertiesDialog(symbol);
            // Owning the dialog by the containing window keeps it modal over that window.
            dialog.Owner = Window.GetWindow(this);
            // The canvas is redrawn only when the dialog closes with true and reports that changes
            // were applied.
            if (dialog.ShowDialog() == true && dialog.WasApplied)
            {
                RefreshCanvas();
            }
        }
        // ── Per-shape hit handlers ──────────────────────────────────────────
        // Symbol canvases and wire shapes carry their model reference in Tag,
        // so picking resolves to the exact visual under the cursor.

        private void Symbol_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Picking on individual shapes is active only with the Select tool.
            if (_currentTool != "Select") return;
            if (sender is Canvas canvas && canvas.Tag is SymbolInstance symbol)
            {
                _viewModel.SelectedSymbol = symbol;
                _viewModel.SelectedWire = null;
                // Marking the event handled stops it bubbling to canvas-level handlers, which
                // would otherwise process the same press again.
                e.Handled = true;
            }
        }

        private void Wire_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_currentTool != "Select") return;
            if (sender is Shape shape && shape.Tag is WireConnection wire)
            {
                // The previous wire is captured before the selection changes, so its highlight can
                // be redrawn afterwards.
                var previous = _viewModel.SelectedWire;
                // The cheap redraw applies only when no symbol is selected, there is no
                // multi-selection, and neither the clicked wire nor the previous one belongs to a
                // twisted pair group. Any other case takes a full RefreshCanvas.
                bool twistedPairsOnly = _viewModel.SelectedSymbol == null
                    && !_viewModel.HasMultiSelection
                    && wire.TwistedPairGroupId == null
                    && (previous == null || previous.TwistedPairGroupId == null);
                _viewModel.SelectedWireLabelIds.Clear();
                _viewModel.SelectedWire = wire;
                _viewModel.SelectedSymbol = null;
                e.Handled = true;
                if (twistedPairsOnly)
                {
                    var changed = new List<WireConnection> { wire };
                    // The previous wire is added only when it is a different wire, so clicking the
                    // same wire twice redraws it once.
                    if (previous != null && previous.Id != wire.Id) changed.Add(previous);
                    RedrawWireSelectionVisuals(changed);
                }
                else RefreshCanvas();
            }
        }

        // First visual under a point, skipping hidden or non-hit-testable elements
        // together with their children.
        private DependencyObject? HitVisibleVisual(Point position)
        {
            // Stays null when no visible, hit-testable visual lies under the point.
            DependencyObject? found = null;
            VisualTreeHelper.HitTest(
                DrawingCanvas,
                target => target is UIElement element && (!element.IsVisible || !element.IsHitTestVisible)
                    ? HitTestFilterBehavior.ContinueSkipSelfAndChildren
                    : HitTestFilterBehavior.Continue,
                result =>
                {
                    // Stops at the first result, which is the topmost visual WPF reports at that
                    // point. The filter has already pruned hidden or non-hit-testable UIElements
                    // together with their whole subtrees.
                    found = result.VisualHit;
                    return HitTestResultBehavior.Stop;
                },
                new PointHitTestParameters(position));
            return found;
        }
        // Starts dragging the current selection with the given symbol as anchor,
        // recording the starting position of every selected item.
        private void StartSelectionDrag(SymbolInstance anchor, Point position)
        {
            // The anchor becomes the selected symbol, even if it is not in SelectedSymbolIds; its
            // start is kept separately in _dragOriginalPosition.
            if (_viewModel == null) return;

            _viewModel.SelectedSymbol = anchor;
            _viewModel.SelectedWire = null;

            // All six baseline maps are emptied first, so no entry from an earlier drag survives.
            // Ids that no longer resolve to an object are skipped.
            _multiDragInitialPositions.Clear();
            _multiDragInitialWireWaypoints.Clear();
            _multiDragInitialAnnotationPositions.Clear();
            _multiDragInitialWireLabelOffsets.Clear();
            _multiDragInitialImagePositions.Clear();
            _multiDragInitialDimensionPositions.Clear();
            foreach (var id in _viewModel.SelectedSymbolIds)
            {
                var symbol = _viewModel.Symbols.FirstOrDefault(s => s.Id == id);
                if (symbol != null) _multiDragInitialPositions[id] = symbol.Position;
            }
            foreach (var wid in _viewModel.SelectedWireIds)
            {
                var wire = _viewModel.Wires.FirstOrDefault(wr => wr.Id == wid);
                // Waypoints are copied into new Point2D instances, so later edits to the wire do
                // not change the recorded baseline.
                if (wire != null) _multiDragInitialWireWaypoints[wid] = wire.Waypoints.Select(wp => new Point2D(wp.X, wp.Y)).ToList();
            }
            foreach (var annId in _viewModel.SelectedAnnotationIds)
            {
                var ann = _viewModel.Annotations.FirstOrDefault(a => a.Id == annId);
                if (ann != null) _multiDragInitialAnnotationPositions[annId] = ann.Position;
            }
            // Images are looked up on the sheet data, not the view model, and are skipped when
            // there is no sheet.
            var sheet = GetSchematicData();
            if (sheet != null)
            {
                foreach (var imgId in _viewModel.SelectedImageIds)
                {
                    var img = sheet.Images.FirstOrDefault(i => i.Id == imgId);
                    if (img != null) _multiDragInitialImagePositions[imgId] = img.Position;
                }
            }
            foreach (var dimId in _viewModel.SelectedDimensionIds)
            {
                var dim = _viewModel.Dimensions.FirstOrDefault(d => d.Id == dimId);
                if (dim != null) _multiDragInitialDimensionPositions[dimId] = (dim.Start, dim.End);
            }

            // Undo is saved after the baselines are recorded and before any movement, so one undo
            // restores the whole pre-drag layout.
            _viewModel.SaveUndoState();
            _isDragging = true;
            _dragTarget = null;
            _dragSymbol = anchor;
            // The symbol drag starts disengaged.
            _symbolDragEngaged = false;
            _dragStart = position;
            _dragOriginalPosition = anchor.Position;
            // Every other drag mode is cleared, so the move handler sees only the selection drag.
            _isDraggingComponentLabel = false;
            _isDraggingConnectorImage = false;
            _isDraggingWireLabel = false;
            _isDraggingAutoWireLabel = false;
            _isDraggingAttrLabel = false;
            _isDraggingTwistedPairLabel = false;
            DrawingCanvas.CaptureMouse();
            RefreshCanvas();
        }

        // True when the center of the label's canvas rect lies inside the
        // symbol's own canvas body.
        private bool LabelSitsOnBody(FrameworkElement labelElement, SymbolInstance symbol)
        {
            // TransformToAncestor throws InvalidOperationException when the label is not under
            // DrawingCanvas; that case is caught below and returns false.
            try
            {
                Rect labelRect = labelElement.TransformToAncestor(DrawingCanvas)
                    .TransformBounds(new Rect(0, 0, labelElement.ActualWidth, labelElement.ActualHeight));
                // A label that has not been laid out yet has zero width and is treated as not on
                // the body.
                if (labelRect.IsEmpty || labelRect.Width <= 0)
                {
                    return false;
                }

                Size size = GetSymbolSize(symbol);
                double w = size.Width;
                double h = size.Height;
                // Connector canvases mirror the screen rotation: the body piece is
                // transposed at 90°/270°.
                double angle = ((symbol.Rotation % 360) + 360) % 360;
                // Transposition applies only strictly between 45° and 135°, or between 225° and
                // 315°. For example, rotation -90 normalizes to 270 and swaps; exactly 45 does not
                // swap.
                if (angle is > 45 and < 135 || angle is > 225 and < 315)
                {
                    (w, h) = (h, w);
                }
                // The body rectangle is centred on the symbol's Position.
                var bodyRect = new Rect(
                    symbol.Position.X - (w / 2),
                    symbol.Position.Y - (h / 2),
                    w,
                    h);
                var labelCenter = new Point(
                    labelRect.X + (labelRect.Width / 2),
                    labelRect.Y + (labelRect.Height / 2));
                return bodyRect.Contains(labelCenter);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
        // ── Rectangle (marquee) selection ───────────────────────────────────

        private void SelectObjectsInRectangle(Point start, Point end)
        {
            // Without a view model nothing can be selected.
            if (_viewModel == null) return;

            // Normalizes any drag direction. For example, start (100,50) and end (40,80) give x
            // 40, y 50, width 60, height 30.
            var selectionRect = new Rect(
                Math.Min(start.X, end.X), Math.Min(start.Y, end.Y),
                Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y));

            // Pure-click noise – ignore.
            if (selectionRect.Width < 3 && selectionRect.Height < 3)
                return;

            // Ctrl is read live from the keyboard at release time.
            bool isCtrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

            // Alt-rubber-band: select only label text bounded by the rectangle.
            // Bypasses symbols/wires/etc.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                // The Alt path leaves every non-label selection untouched and redraws only when
                // some label matched.
                if (SelectLabelsInRectangle(selectionRect, isCtrl))
                    RefreshCanvas();
                return;
            }

            // Ctrl+DragSelect ADDS to the existing selection instead of replacing it.
            if (!isCtrl)
            {
                // Only object selections are cleared here; the label sets are cleared inside
                // SelectLabelsInRectangle.
                _viewModel.SelectedSymbolIds.Clear();
                _viewModel.SelectedWireIds.Clear();
                _viewModel.SelectedAnnotationIds.Clear();
                _viewModel.SelectedImageIds.Clear();
                _viewModel.SelectedDimensionIds.Clear();
                _selectedImageId = null;
                _selectedConnectorImageSymbolIds.Clear();
                _selectedConnectorImageSymbolId = null;
            }

            bool anySelected = false;

            // ── Symbols ──────────────────────────────────────────────────────
            foreach (var symbol in _viewModel.Symbols)
            {
                // The selection hit box is the symbol's full rendered canvas,
                // so a canvas is selectable at every point on its surface.
                var symSize = GetSymbolSize(symbol);
                // Example: a symbol of size 80×20 at rotation 450 normalizes to 90°, so it tests
                // as 20×80 around its Position.
                double w = symSize.Width;
                double h = symSize.Height;
                double ang = ((symbol.Rotation % 360) + 360) % 360;
                if (ang is > 45 and < 135 || ang is > 225 and < 315)
                {
                    // Connector canvases mirror the screen rotation, so the
                    // body is transposed at 90°/270°.
                    (w, h) = (h, w);
                }
                var hitRect = new Rect(
                    symbol.Position.X - (w / 2),
                    symbol.Position.Y - (h / 2),
                    w,
                    h);
                // IntersectsWith also counts rectangles that only touch, so a marquee grazing a
                // symbol's box selects it.
                if (selectionRect.IntersectsWith(hitRect))
                {
                    _viewModel.SelectedSymbolIds.Add(symbol.Id);
                    // When several symbols match, SelectedSymbol ends up as the last one in list
                    // order.
                    _viewModel.SelectedSymbol = symbol;
                    anySelected = true;
                }

                // Connector images get their own selectable bounds.
                if (symbol.ShowConnectorImage && symbol.ConnectorId != null)
                {
                    // An empty bounds result means no photo to hit, so it is skipped.
                    var won = ConnectorPhotoBounds(symbol, null);
                    if (!won.IsEmpty && selectionRect.IntersectsWith(won))
                    {
                        _selectedConnectorImageSymbolIds.Add(symbol.Id);
                        anySelected = true;
                    }
                }
            }

            // ── Wires ─────────────────────────────────────────────────────────
            // Select if ANY segment of the wire crosses the rectangle.
            foreach (var wire in _viewModel.Wires)
            {
                bool anySegmentHit = false;
                // A wire with fewer than two waypoints has no segments and is never selected.
                for (int i = 0; i + 1 < wire.Waypoints.Count; i++)
                {
                    var sp1 = new Point(wire.Waypoints[i].X, wire.Waypoints[i].Y);
                    var sp2 = new Point(wire.Waypoints[i + 1].X, wire.Waypoints[i + 1].Y);
                    if (SegmentIntersectsRect(sp1, sp2, selectionRect))
                    {
                        anySegmentHit = true;
                        break;
                    }
                }
                if (anySegmentHit)
                {
                    _viewModel.SelectedWireIds.Add(wire.Id);
                    // As with symbols, SelectedWire ends up as the last matching wire in list
                    // order.
                    _viewModel.SelectedWire = wire;
                    anySelected = true;
                }
            }

            // ── Annotations ───────────────────────────────────────────────────
            foreach (var ann in _viewModel.Annotations)
            {
                // Annotations match by their anchor point only, not by their text extent.
                if (selectionRect.Contains(new Point(ann.Position.X, ann.Position.Y)))
                {
                    _viewModel.SelectedAnnotationIds.Add(ann.Id);
                    anySelected = true;
                }
            }

            // ── Images (bounds intersecting the rectangle) ───────────────────
            var sheetData = GetSchematicData();
            if (sheetData != null)
            {
                foreach (var image in sheetData.Images)
                {
                    // Images are centred on Position, so half of each dimension is subtracted to
                    // get the top-left corner.
                    double iw = image.Size.Width / 2;
                    double ih = image.Size.Height / 2;
                    var imgRect = new Rect(image.Position.X - iw, image.Position.Y - ih, image.Size.Width, image.Size.Height);
                    if (selectionRect.IntersectsWith(imgRect))
                    {
                        _viewModel.SelectedImageIds.Add(image.Id);
                        anySelected = true;
                    }
                }
            }

            // ── Dimensions (either endpoint inside the rectangle) ────────────
            foreach (var dim in _viewModel.Dimensions)
            {
                // A dimension is picked when either endpoint falls inside, even if the other lies
                // far outside.
                if (selectionRect.Contains(new Point(dim.Start.X, dim.Start.Y)) ||
                    selectionRect.Contains(new Point(dim.End.X, dim.End.Y)))
                {
                    _viewModel.SelectedDimensionIds.Add(dim.Id);
                    anySelected = true;
                }
            }

            // ── Component / pin labels on symbols (also matched by rubber-band)
            if (SelectLabelsInRectangle(selectionRect, isCtrl))
                anySelected = true;

            // The redraw runs only when at least one item matched.
            if (anySelected)
            {
                RefreshCanvas();
            }
        }

        // ── Label-only rectangle selection ──────────────────────────────────
        // Selects wire labels whose anchor lies inside the rectangle and
        // component labels whose canvas bounds intersect it.
        private bool SelectLabelsInRectangle(Rect rect, bool isCtrl)
        {
            // Without a view model no label can be selected.
            if (_viewModel == null) return false;
            bool anySelected = false;

            // Without Ctrl, earlier wire-label picks are dropped; with Ctrl they are kept and
            // added to.
            if (!isCtrl)
            {
                _viewModel.SelectedWireLabelIds.Clear();
            }

            // Wire labels
            foreach (var wire in _viewModel.Wires)
            {
                foreach (var label in wire.Labels)
                {
                    // Hidden labels cannot be picked.
                    if (!label.IsVisible) continue;
                    // SegmentIndex must name an existing segment. For example, three waypoints
                    // allow indices 0 and 1 only.
                    if (label.SegmentIndex < 0 || label.SegmentIndex >= wire.Waypoints.Count - 1) continue;
                    var wp1 = wire.Waypoints[label.SegmentIndex];
                    var wp2 = wire.Waypoints[label.SegmentIndex + 1];
                    // The anchor is the point at PositionT along the segment plus the label's
                    // world offset. Example: a segment (0,0)-(100,0), T = 0.25 and offset (0,-10)
                    // give (25,-10).
                    var off = WireLabelFrame.WorldOffset(wire, label);
                    double lx = wp1.X + (wp2.X - wp1.X) * label.PositionT + off.X;
                    double ly = wp1.Y + (wp2.Y - wp1.Y) * label.PositionT + off.Y;
                    if (rect.Contains(new Point(lx, ly)))
                    {
                        _viewModel.SelectedWireLabelIds.Add(label.Id);
                        anySelected = true;
                    }
                }
            }

            // Component label elements are Tagged with a ComponentLabelTag
            // describing the symbol and which label it is.
            if (!isCtrl) _selectedComponentLabels.Clear();
            // Component labels are found among the symbol layer's live elements, so only labels
            // currently rendered can match.
            foreach (UIElement child in SymbolLayerChildren())
            {
                if (child is FrameworkElement fe && fe.Tag is ComponentLabelTag info)
                {
                    double left = Canvas.GetLeft(fe);
                    double top  = Canvas.GetTop(fe);
                    // Elements without Canvas.Left or Canvas.Top return NaN and are skipped.
                    if (double.IsNaN(left) || double.IsNaN(top)) continue;
                    var labelRect = new Rect(left, top,
                        Math.Max(1, fe.ActualWidth), Math.Max(1, fe.ActualHeight));
                    if (rect.IntersectsWith(labelRect))
                    {
                        // A label is identified by its symbol's id plus the label type, so one
                        // symbol can have several labels selected.
                        _selectedComponentLabels.Add((info.Symbol.Id, info.LabelType));
                        anySelected = true;
                    }
                }
            }

            // Highlights are refreshed even when nothing matched, so any cleared selection is
            // reflected.
            RefreshComponentLabelHighlightsDirect();
            return anySelected;
        }
        /// <summary>
        /// Within this class it is set only by BeginPlacementDraft and EndPlacementDraft, and it is
        /// null when there is no view model.
        /// </summary>
        public SymbolInstance? PlacementDraft { get; private set; }
        public event EventHandler? PlacementDraftChanged;

        public double PlacementRotation => _placementRotation;

        /// <summary>
        /// The draft is built from the view model's currently selected template, and listeners are
        /// notified even when the draft comes back null.
        /// </summary>
        private void BeginPlacementDraft(SymbolType type)
        {
            PlacementDraft = _viewModel?.CreatePlacementDraft(type, _viewModel.SelectedSymbolTemplateId);
            PlacementDraftChanged?.Invoke(this, EventArgs.Empty);
        }

        private void EndPlacementDraft()
        {
            // When no draft exists, no change event is raised.
            if (PlacementDraft == null) return;
            PlacementDraft = null;
            PlacementDraftChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Copies the current placement rotation onto the draft, if one exists, before the preview
        /// updates.
        /// </summary>
        public void RefreshPlacementPreview()
        {
            if (PlacementDraft != null)
                PlacementDraft.Rotation = _placementRotation;
            UpdatePlacementPreview();
        }

        public void SetPlacementRotation(double degrees)
        {
            // Wraps any angle into 0 ≤ angle < 360. For example, -90 becomes 270 and 450 becomes
            // 90.
            _placementRotation = ((degrees % 360) + 360) % 360;
            RefreshPlacementPreview();
        }

        public void CancelPlacement()
        {
            // Does nothing unless placement mode is active; otherwise it returns to the Select
            // tool, resets the cursor and announces the tool change.
            if (_placementMode == null) return;
            ExitPlacementMode();
            _currentTool = "Select";
            Cursor = System.Windows.Input.Cursors.Arrow;
            OnToolChanged?.Invoke("Select");
        }
        public bool IsReleaseLocked => _releaseLocked;
        /// <summary>
        /// Raised when the banner's reopen button is clicked, as handled below.
        /// </summary>
        public event EventHandler? ReopenAsDraftRequested;
        public event EventHandler? ReleaseLockRefused;

        // Locked mode: engaged while a schematic is released. The canvas stays
        // visible, the banner is shown, the select tool is forced, the selection
        // is cleared, and context menus inside the drawing are suppressed.
        public void SetReleaseLock(bool locked, string? bannerText = null)
        {
            // The banner shows when locked, with a default caption when no text is given.
            _releaseLocked = locked;
            ReleaseBanner.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
            ReleaseBannerText.Text = bannerText ?? "Released drawing — read only";
            // The guard is registered once, with handledEventsToo set to true, so it also sees
            // menu openings that other handlers have already handled. It stays attached and checks
            // _releaseLocked on each opening, so unlocking needs no removal.
            if (!_releaseMenuGuardAttached)
            {
                AddHandler(ContextMenuOpeningEvent,
                    new ContextMenuEventHandler(ReleaseLock_ContextMenuOpening), true);
                _releaseMenuGuardAttached = true;
            }
            // Unlocking stops here, after hiding the banner; the tool and selection are left as
            // they are.
            if (!locked) return;

            SetTool("Select");
            if (_viewModel != null)
            {
                _viewModel.SelectedSymbol = null;
                _viewModel.SelectedWire = null;
            }
            HideToolIndicator();
        }

        private void ReopenAsDraft_Click(object sender, RoutedEventArgs e)
        {
            ReopenAsDraftRequested?.Invoke(this, EventArgs.Empty);
        }

        // While locked, left and right presses inside the drawing are refused.
        private bool BlockedByReleaseLock(MouseButtonEventArgs e)
        {
            // Only left and right presses are refused; other buttons pass, and nothing is refused
            // outside the drawing.
            if (!_releaseLocked) return false;
            if (e.ChangedButton != MouseButton.Left && e.ChangedButton != MouseButton.Right) return false;
            return IsInsideDrawing(e.OriginalSource);
        }

        private bool IsInsideDrawing(object? source)
        {
            // Content elements such as text runs are not Visuals, so the walk climbs logical
            // parents until it reaches a non-content element that can be tested against
            // CanvasContainer.
            var node = source as DependencyObject;
            while (node is ContentElement content) node = LogicalTreeHelper.GetParent(content);
            return node is Visual visual && CanvasContainer.IsAncestorOf(visual);
        }

        // While locked, context menus opened inside the drawing are suppressed.
        private void ReleaseLock_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Marking the event handled prevents the menu from opening.
            if (_releaseLocked && IsInsideDrawing(e.OriginalSource)) e.Handled = true;
        }
    }
}
