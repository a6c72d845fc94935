/*
 * Code-behind for a WPF window that edits one connector: its catalogue fields, up to four view
 * images (Main, Front, Side, Isometric) each with an origin point and wire entry side, a grid
 * layout of pins, and where each pin sits on each image. The window edits a JSON deep copy of the
 * connector it is given. SaveConnectorChanges writes the form fields back, rebuilds the pin list
 * from PinItems, passes a fresh copy to the persist callback and raises Applied. PinItems is the
 * shared pin state: the layout grid, the selection editor and the placement tab all read and write
 * the same PinDisplayItem objects. Layout edits go through TryPlanPinMove, InsertPinGap or
 * InsertNewPinRow, each taking an undo snapshot first, after which UpdatePinRows or RefreshPinGrid
 * redraws the grid panel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    public partial class ConnectorEditorWindow : Window
    {
        /// <summary>
        /// Captures the whole custom layout before a destructive move or grid edit,
        /// so the Undo button can restore every pin, gap, and row/column nudge.
        /// </summary>
        private record PinLayoutSnapshot(
            bool Custom, int Rows, int Columns,
            Dictionary<Guid, (int Row, int Column, double WidthScale, double HeightScale, string PinType)> Cells);

        /// <summary>
        /// Undo stack of layout snapshots: RememberPinLayout pushes, UndoPinMove_Click pops, and
        /// adding or removing a pin clears it.
        /// </summary>
        private readonly Stack<PinLayoutSnapshot> _pinMoveHistory = new();
        /// <summary>
        /// Hard bounds for layout cells, checked by TryPlanPinMove, CanInsertPinGap and
        /// TryPlanNewPinRow; valid row and column indices run from 0 to 999.
        /// </summary>
        private const int MaxPinLayoutRows = 1000;
        private const int MaxPinLayoutColumns = 1000;
        /// <summary>
        /// Custom data format for pin drags; GetDraggedPin accepts only data in this format that
        /// carries a pin still present in PinItems.
        /// </summary>
        private const string PinDragFormat = "IxdeLor.ConnectorEditor.Pin";
        private const string PinDragInstructions = "Ctrl+click selects multiple pins; Shift+click selects a range. Right-click a pin to start a new row. Drag pins to move them, or drag Gap to insert space.";
        /// <summary>
        /// Random per-window token placed in gap drag data; IsGapDrag compares it, so only a Gap
        /// tile drag started from this window instance counts as a gap drop.
        /// </summary>
        private readonly string _gapDragToken = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Pointer position in PinGrid at mouse-down; Pin_MouseMove measures the drag threshold
        /// from it.
        /// </summary>
        private Point _pinDragStart;
        /// <summary>
        /// Pin pressed on that may become a drag; Pin_Click sets it only when that pin ended up
        /// selected, and it is cleared on release, on drag start, or when a move finds the left
        /// button up.
        /// </summary>
        private PinDisplayItem? _pinDragCandidate;
        /// <summary>
        /// Auto-scroll timer created on first use by PinGrid_DragOver; each tick scrolls by
        /// _pinDragScrollStep, which is -14, 0 or +14 pixels.
        /// </summary>
        private DispatcherTimer? _pinDragScrollTimer;
        private double _pinDragScrollStep;
        /// <summary>
        /// Anchor pin of the drag in progress, kept so the auto-scroll tick can re-run the drop
        /// preview without the drag data in hand.
        /// </summary>
        private PinDisplayItem? _activeDraggedPin;
        private const string GapDragFormat = "IxdeLor.ConnectorEditor.Gap";
        private Point _gapDragStart;
        /// <summary>
        /// True between a press on the Gap tile and either its release or the start of a drag.
        /// </summary>
        private bool _gapDragCandidate;
        /// <summary>
        /// True while DoDragDrop runs for the Gap tile; the scroll tick uses it to choose the gap
        /// preview over the pin preview.
        /// </summary>
        private bool _activeGapDrag;
        /// <summary>
        /// Set at the end of InitializePinLayout; until then UpdatePinRows returns at once, so
        /// row-count changes made while loading do not arrange pins early.
        /// </summary>
        private bool _pinLayoutLoaded;
        /// <summary>
        /// False means auto-arrange: UpdatePinRows reassigns every pin's cell row by row and
        /// BuildPinConfiguration saves no cells. Any manual move, gap, new row or reversal sets it
        /// true.
        /// </summary>
        private bool _hasCustomPinLayout;
        /// <summary>
        /// Column count of the drawn grid; with a custom layout it only grows, since RefreshPinGrid
        /// keeps the larger of it and the needed width, and AutoArrangePins_Click resets it to 0.
        /// </summary>
        private int _pinLayoutColumns;
        /// <summary>
        /// Pin that Shift+click ranges are measured from.
        /// </summary>
        private PinDisplayItem? _pinRangeAnchor;
        /// <summary>
        /// Pin whose plain click on a multi-pin selection is deferred: if the button comes up
        /// without a drag, FinishPinSelectionClick narrows the selection to it.
        /// </summary>
        private PinDisplayItem? _pinSelectOnlyOnRelease;
        /// <summary>
        /// Working copy being edited; the constructor copies the caller's connector, so the
        /// caller's object is not changed by edits here.
        /// </summary>
        private Connector _connector;
        private bool _isNewConnector;
        /// <summary>
        /// Called by SaveConnectorChanges with a separate copy of the edited connector.
        /// </summary>
        private readonly Action<Connector> _persistConnector;
        public ObservableCollection<PinDisplayItem> PinItems { get; } = new();
        private Connector? _savedConnector;
        /// <summary>
        /// Returns the last saved copy in preference to the working copy, so callers see the last
        /// applied state rather than unsaved edits.
        /// </summary>
        public Connector Connector => _savedConnector ?? _connector;
        public bool WasSaved { get; private set; }
        /// <summary>Raised after Apply Connector saves, so the parent symbol can use the edit without closing.</summary>
        public event Action<Connector>? Applied;
        public bool WasDeleted { get; private set; }
        /// <summary>
        /// View name stored as DefaultImageView on save; UpdateMainViewRadio replaces it with the
        /// connector's default view when it names a view without an image.
        /// </summary>
        private string? _defaultImageView;
        /// <summary>
        /// Image view shown on the image tab, as one of the strings Main, Front, Side or Isometric;
        /// it decides which image, origin and entry side the tab edits.
        /// </summary>
        private string _currentViewType = "Main";
        private PinDisplayItem? _selectedPin;
        /// <summary>
        /// Re-entrancy flag: true while ShowEntrySideForCurrentView sets the combo, so
        /// WireEntrySideCombo_SelectionChanged does not write the displayed value back to the
        /// connector.
        /// </summary>
        private bool _showingEntrySide;

        // Origin editing state
        private bool _isDraggingOrigin;

        // Pin → image placement state
        private string _placementViewType = "Main";
        /// <summary>
        /// Pin whose marker is being dragged on the placement canvas; PlacementViewport_MouseMove
        /// updates its position while this is set.
        /// </summary>
        private PinDisplayItem? _draggingPlacementPin;
        /// <summary>
        /// Where the placement image is drawn in canvas units before zoom; Empty when there is no
        /// usable image, which disables placing, dragging and zooming.
        /// </summary>
        private Rect _placementImgRect = Rect.Empty;
        /// <summary>
        /// Current placement zoom, between 1 and 8; marker sizes are divided by it so they keep the
        /// same on-screen size.
        /// </summary>
        private double _placementZoom = 1.0;
        private bool _isPanningPlacement;
        /// <summary>
        /// Pointer position and translate offsets at the start of a middle-button pan; each move
        /// sets the translate to these offsets plus the pointer's travel.
        /// </summary>
        private Point _panStartScreen;
        private double _panStartTx, _panStartTy;
        /// <summary>
        /// Marker visuals per pin for the current placement view, so PositionMarker can move them
        /// and ClearPlacementMarkers removes exactly these from the canvas.
        /// </summary>
        private readonly Dictionary<PinDisplayItem, (Ellipse Dot, Border Label)> _placementMarkers = new();

        /// <summary>
        /// Plans moving a pin, or every selected pin together, to another layout cell.
        /// When the dragged pin is one of several selected pins, all selected pins
        /// travel together, keeping their relative gaps, and any unselected pin
        /// stranded under their destinations is swapped into one of their old
        /// spaces.
        /// </summary>
        private bool TryPlanPinMove(PinDisplayItem anchor, int row, int column, out Dictionary<PinDisplayItem, (int Row, int Column)> plan)
        {
            // plan maps every pin that will move to its new cell; callers read it only when the
            // method returns true.
            plan = new Dictionary<PinDisplayItem, (int Row, int Column)>();
            if (!PinItems.Contains(anchor)) return false;

            // Dragging an unselected pin affects that pin alone, even while
            // another pin remains selected.
            var selected = PinsForDrag(anchor);
            // The anchor's offset is applied to every moving pin. Example: anchor at (1,2) dropped
            // on (1,4) gives delta (0,2), so a selected pin at (0,3) goes to (0,5).
            int deltaRow = row - anchor.LayoutRow;
            int deltaColumn = column - anchor.LayoutColumn;

            // Every destination must stay within the layout bounds. Reject the
            // whole operation if any destination would exceed them.
            foreach (var pin in selected)
            {
                var destination = (pin.LayoutRow + deltaRow, pin.LayoutColumn + deltaColumn);
                if (destination.Item1 < 0 || destination.Item1 >= MaxPinLayoutRows
                    || destination.Item2 < 0 || destination.Item2 >= MaxPinLayoutColumns)
                    return false;
                plan[pin] = destination;
            }
            // A drop onto the anchor's own cell yields a plan of pins staying put; MovePinToCell
            // turns that case away before calling here.
            if (deltaRow == 0 && deltaColumn == 0) return true;

            // Hash sets make the stranded-pin test below a lookup per pin rather than a scan of
            // the plan.
            var destinations = plan.Values.ToHashSet();
            var selectedSet = selected.ToHashSet();

            // A pin in a destination that isn't itself moving is stranded: move it
            // toward the vacated space, continuing along an unbroken shifted chain
            // until it reaches a free cell.
            var strandedPins = PinItems.Where(p => !selectedSet.Contains(p)
                && destinations.Contains((p.LayoutRow, p.LayoutColumn))).ToList();
            foreach (var pin in strandedPins)
            {
                // Stepping back by the delta from an occupied destination leads toward the cells
                // the arriving pins left. Example: selected pins at (0,0) and (0,1) move by (0,1);
                // the unselected pin at (0,2) steps back to (0,1), also a destination, then to
                // (0,0), which is vacated, so it lands there.
                var current = (pin.LayoutRow - deltaRow, pin.LayoutColumn - deltaColumn);
                while (destinations.Contains(current))
                    current = (current.Item1 - deltaRow, current.Item2 - deltaColumn);
                // Stranded pins are by definition not selected, so this adds entries and never
                // overwrites a planned selected pin.
                plan[pin] = current;
            }
            return true;
        }

        private void InitializePinLayout()
        {
            // A layout counts as custom when at least one pin has a stored cell;
            // LoadPinConfiguration stores -1 for pins without one.
            _hasCustomPinLayout = PinItems.Any(p => p.LayoutRow >= 0 && p.LayoutColumn >= 0);
            // A stored row count below 1 is treated as 1, so the column division below never
            // divides by zero.
            int rows = Math.Max(1, _connector.Rows);

            if (_hasCustomPinLayout)
            {
                var occupied = new HashSet<(int Row, int Column)>();
                var unplaced = new List<PinDisplayItem>();
                // Width used to seat unplaced pins the way auto-arrange would: 10 pins over 2 rows
                // gives 5 columns.
                int initialColumns = Math.Max(1, (int)Math.Ceiling(PinItems.Count / (double)rows));
                foreach (var pin in PinItems)
                {
                    // Two saved pins can share a row/column after an older or
                    // imported layout. Keep the first and re-place the duplicates.
                    if (pin.LayoutRow < 0 || pin.LayoutColumn < 0
                        || !occupied.Add((pin.LayoutRow, pin.LayoutColumn)))
                    {
                        unplaced.Add(pin);
                    }
                }
                // Place legacy and duplicate pins in the first free cells, in pin order.
                foreach (var pin in unplaced)
                {
                    int index = 0;
                    // Scans cells in row-major order from the top-left and claims the first free
                    // one; occupied.Add both tests and reserves the cell, so two unplaced pins
                    // never get the same one. Example with 5 columns: index 7 is row 1, column 2.
                    while (!occupied.Add((index / initialColumns, index % initialColumns)))
                        index++;
                    pin.LayoutRow = index / initialColumns;
                    pin.LayoutColumn = index % initialColumns;
                }
                // Rows grow to fit the lowest placed pin, so saved or re-seated pins below the
                // stored row count stay visible and ValidatePinRows accepts the count.
                rows = Math.Max(rows, PinItems.Select(p => p.LayoutRow + 1).DefaultIfEmpty(1).Max());
            }

            // RowsBox is filled before _pinLayoutLoaded is set, so any UpdatePinRows the text
            // change triggers returns early; the explicit call below then does the layout once.
            RowsBox.Text = rows.ToString();
            _pinLayoutLoaded = true;
            UpdatePinRows();
        }

        /// <summary>
        /// Records the whole custom layout so Undo can restore it. Called before
        /// any destructive move or grid edit.
        /// </summary>
        private void RememberPinLayout()
        {
            // Rows saved are the larger of what the pins need and what RowsBox shows, so undo also
            // restores blank trailing rows; an invalid RowsBox leaves the pin-derived count.
            int rows = Math.Max(1, PinItems.Select(p => p.LayoutRow + 1).DefaultIfEmpty(1).Max());
            if (TryGetPinRowCount(out int displayedRows)) rows = Math.Max(rows, displayedRows);
            // Each snapshot stores every pin's cell, size scales and type keyed by Id, plus
            // whether the layout was custom and the column count.
            _pinMoveHistory.Push(new PinLayoutSnapshot(
                _hasCustomPinLayout, rows, _pinLayoutColumns,
                PinItems.ToDictionary(p => p.Id,
                    p => (p.LayoutRow, p.LayoutColumn, p.WidthScale, p.HeightScale, p.PinType))));
            UndoPinMoveButton.IsEnabled = true;
        }

        private void ClearPinMoveHistory()
        {
            _pinMoveHistory.Clear();
            UndoPinMoveButton.IsEnabled = false;
        }

        private void UndoPinMove_Click(object sender, RoutedEventArgs e)
        {
            // With nothing to undo the layout is left untouched.
            if (!_pinMoveHistory.TryPop(out var snap)) return;
            _hasCustomPinLayout = snap.Custom;
            _pinLayoutColumns = snap.Columns;
            foreach (var pin in PinItems)
            {
                // Pins with no entry in the snapshot keep their current values.
                if (!snap.Cells.TryGetValue(pin.Id, out var c)) continue;
                pin.LayoutRow = c.Row;
                pin.LayoutColumn = c.Column;
                pin.WidthScale = c.WidthScale;
                pin.HeightScale = c.HeightScale;
                pin.PinType = c.PinType;
                // Background is a separate property from PinType on the item, so the brush is
                // rebuilt from the restored type.
                pin.Background = GetPinBrush(c.PinType);
            }
            // Restoring the row text before UpdatePinRows lets validation pass for the restored
            // cells; if the snapshot was not custom, UpdatePinRows re-runs auto-arrange over them.
            RowsBox.Text = snap.Rows.ToString();
            UpdatePinRows();
            RefreshPinSelectionEditor();
            // The button stays enabled while older snapshots remain.
            UndoPinMoveButton.IsEnabled = _pinMoveHistory.Count > 0;
        }

        private void Pin_MouseMove(object sender, MouseEventArgs e)
        {
            // A move with the button up ends any pending drag, as when the release happened
            // outside the pin.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _pinDragCandidate = null;
                return;
            }
            // Only the pin that was pressed can start a drag; moves over other pins are ignored.
            if (sender is not Border border || border.DataContext is not PinDisplayItem pin
                || _pinDragCandidate != pin)
                return;
            var position = e.GetPosition(PinGrid);
            // The press stays a click while the pointer is inside the system drag distance on both
            // axes.
            if (Math.Abs(position.X - _pinDragStart.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(position.Y - _pinDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            // Starting the drag cancels the deferred narrow-to-one-pin click and releases the
            // capture taken in Pin_Click before DoDragDrop takes over the pointer.
            _pinDragCandidate = null;
            _pinSelectOnlyOnRelease = null;
            border.ReleaseMouseCapture();
            _activeDraggedPin = pin;
            // Every pin that will move is flagged IsDragging for the duration of the drag.
            var draggedPins = PinsForDrag(pin);
            foreach (var draggedPin in draggedPins) draggedPin.IsDragging = true;
            try
            {
                // DoDragDrop blocks until drop or cancel while PinGrid_DragOver and PinGrid_Drop
                // run; the data carries only the anchor, and the group is derived again from the
                // selection by PinsForDrag.
                DragDrop.DoDragDrop(border,
                    new DataObject(PinDragFormat, pin), DragDropEffects.Move);
            }
            finally
            {
                // The finally block clears the drag flags, the anchor and the preview whether the
                // drag ended in a drop, in Esc or in an exception.
                foreach (var draggedPin in draggedPins) draggedPin.IsDragging = false;
                _activeDraggedPin = null;
                ClearPinDropPreview();
            }
            e.Handled = true;
        }

        private void Pin_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A release without a drag is a click: the capture is dropped and any deferred
            // selection narrowing is applied.
            _pinDragCandidate = null;
            if (sender is Border border && border.IsMouseCaptured)
                border.ReleaseMouseCapture();
            FinishPinSelectionClick();
        }

        private PinDisplayItem? GetDraggedPin(IDataObject data)
        {
            // Returns null for foreign data or for a pin removed from PinItems since the drag
            // began.
            return data.GetDataPresent(PinDragFormat)
                && data.GetData(PinDragFormat) is PinDisplayItem pin
                && PinItems.Contains(pin) ? pin : null;
        }

        /// <summary>
        /// Depth-first search of PinGrid's visual tree that returns the first PinLayoutPanel found,
        /// or null before the grid has been templated. RefreshPinGrid replaces the ItemsPanel
        /// template, which creates a new panel, so callers look it up each time.
        /// </summary>
        private PinLayoutPanel? FindPinLayoutPanel(DependencyObject? parent = null)
        {
            parent ??= PinGrid;
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is PinLayoutPanel panel) return panel;
                if (FindPinLayoutPanel(child) is PinLayoutPanel nested) return nested;
            }
            return null;
        }

        private void PinGrid_DragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
            var pin = GetDraggedPin(e.Data);
            bool isGapDrag = IsGapDrag(e.Data);
            var panel = FindPinLayoutPanel();
            bool canDrop = pin != null || isGapDrag;
            // The preview both draws the target and validates it: a point outside the panel, an
            // out-of-bounds plan or an invalid gap position returns false and the drop is refused.
            bool previewed = panel != null
                && (isGapDrag
                    ? PreviewGapDrop(panel, e.GetPosition(panel))
                    : pin != null && PreviewPinDrop(pin, panel, e.GetPosition(panel)));
            if (!canDrop || !previewed)
            {
                e.Effects = DragDropEffects.None;
                ClearPinDropPreview();
                return;
            }
            // Gap drags copy and pin drags move, matching the effects each DoDragDrop call allows.
            e.Effects = isGapDrag ? DragDropEffects.Copy : DragDropEffects.Move;

            var scrollPoint = e.GetPosition(PinGridScroll);
            // Auto-scroll band: within 28 pixels of the top edge scrolls up 14 pixels per tick,
            // within 28 of the bottom scrolls down, anywhere else stops the timer. Example: with a
            // 300-pixel viewer, a pointer at y = 280 gives +14.
            _pinDragScrollStep = scrollPoint.Y < 28 ? -14
                : scrollPoint.Y > PinGridScroll.ActualHeight - 28 ? 14 : 0;
            if (_pinDragScrollStep == 0)
            {
                _pinDragScrollTimer?.Stop();
                return;
            }
            if (_pinDragScrollTimer is null)
            {
                // Created once and reused; the tick reads _pinDragScrollStep each time, so later
                // DragOver calls only change the step and restart the timer.
                _pinDragScrollTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(60)
                };
                _pinDragScrollTimer.Tick += (_, _) =>
                {
                    PinGridScroll.ScrollToVerticalOffset(PinGridScroll.VerticalOffset + _pinDragScrollStep);
                    // UpdateLayout applies the scroll before the preview, so the cell hit-test
                    // sees the grid at its new offset.
                    PinGridScroll.UpdateLayout();
                    if (FindPinLayoutPanel() is { } scrolledPanel)
                    {
                        // The preview is redrawn after each scroll because the cell under the
                        // pointer changes even though the pointer has not moved.
                        if (_activeGapDrag)
                            PreviewGapDrop(scrolledPanel, Mouse.GetPosition(scrolledPanel));
                        else if (_activeDraggedPin is { } draggedPin)
                            PreviewPinDrop(draggedPin, scrolledPanel, Mouse.GetPosition(scrolledPanel));
                    }
                };
            }
            _pinDragScrollTimer.Start();
        }

        private bool PreviewPinDrop(PinDisplayItem pin, PinLayoutPanel panel, Point point)
        {
            // No cell under the point, or a plan that fails, clears the highlight and reports
            // false to DragOver.
            if (!panel.TryGetCell(point, out int row, out int column)
                || !TryPlanPinMove(pin, row, column, out var previewPlan))
            {
                panel.ClearDropTarget();
                return false;
            }
            var draggedPins = PinsForDrag(pin);
            // Group drags outline every destination with its pin number; the hint mentions swaps
            // when the plan holds more pins than are dragged, meaning stranded pins are being
            // displaced.
            if (draggedPins.Count > 1)
            {
                panel.SetGroupDropTargets(draggedPins
                    .Select(p => (previewPlan[p].Row, previewPlan[p].Column, p.Number))
                    .ToArray());
                PinDragHint.Text = previewPlan.Count > draggedPins.Count
                    ? $"Release to move {draggedPins.Count} pins. Occupied destinations swap into the vacated spaces. Esc cancels."
                    : $"Release to move {draggedPins.Count} pins together, keeping their gaps. Esc cancels.";
                return true;
            }
            // For a single pin the hint names the swap partner, a new row when the cell is in row
            // panel.Rows (one past the last row), or a plain move into an empty cell.
            var target = PinItems.FirstOrDefault(p => p != pin
                && p.LayoutRow == row && p.LayoutColumn == column);
            panel.SetDropTarget(row, column, pin.Number);
            PinDragHint.Text = target is null
                ? row == panel.Rows
                    ? "Release to start a new row with pin " + pin.Number + ". Esc cancels."
                    : "Release to place pin " + pin.Number + " here and leave its old space empty. Esc cancels."
                : $"Release to swap pins {pin.Number} and {target.Number}. Esc cancels.";
            return true;
        }

        private void PinGrid_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            e.Effects = DragDropEffects.None;
            var pin = GetDraggedPin(e.Data);
            bool isGapDrag = IsGapDrag(e.Data);
            var panel = FindPinLayoutPanel();
            // Only a drop on a grid cell carrying pin or gap data does anything; every other drop
            // ends with effect None.
            if ((pin != null || isGapDrag) && panel != null
                && panel.TryGetCell(e.GetPosition(panel), out int row, out int column))
            {
                // Values pending in the pin editor are applied to the current selection before the
                // layout changes.
                CommitPendingPinEdit();
                if (isGapDrag)
                {
                    if (InsertPinGap(row, column))
                        e.Effects = DragDropEffects.Copy;
                }
                else if (MovePinToCell(pin!, row, column))
                {
                    e.Effects = DragDropEffects.Move;
                }
            }
            // The preview is cleared after every drop, accepted or not.
            ClearPinDropPreview();
        }

        private void PinGrid_DragLeave(object sender, DragEventArgs e) => ClearPinDropPreview();

        /// <summary>
        /// Single reset point for all drag visuals: stops auto-scroll, clears the panel highlight
        /// and restores the usage hint text.
        /// </summary>
        private void ClearPinDropPreview()
        {
            _pinDragScrollTimer?.Stop();
            _pinDragScrollStep = 0;
            FindPinLayoutPanel()?.ClearDropTarget();
            PinDragHint.Text = PinDragInstructions;
        }

        private IDataObject CreateGapDragData() => new DataObject(GapDragFormat, _gapDragToken);

        private bool IsGapDrag(IDataObject data)
        {
            return data.GetDataPresent(GapDragFormat)
                && data.GetData(GapDragFormat) is string token
                && token == _gapDragToken;
        }

        /// <summary>
        /// Capturing the mouse keeps Gap_MouseMove receiving moves after the pointer leaves the
        /// tile, so the threshold check can fire.
        /// </summary>
        private void Gap_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _gapDragStart = e.GetPosition(GapDragTile);
            _gapDragCandidate = true;
            GapDragTile.CaptureMouse();
            e.Handled = true;
        }

        private void Gap_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _gapDragCandidate = false;
            if (GapDragTile.IsMouseCaptured) GapDragTile.ReleaseMouseCapture();
        }

        private void Gap_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _gapDragCandidate = false;
                return;
            }
            if (!_gapDragCandidate) return;

            var position = e.GetPosition(GapDragTile);
            // Same system drag threshold as for pins.
            if (Math.Abs(position.X - _gapDragStart.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(position.Y - _gapDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            _gapDragCandidate = false;
            GapDragTile.ReleaseMouseCapture();
            _activeGapDrag = true;
            // The tile is dimmed while dragged and restored in the finally block.
            GapDragTile.Opacity = 0.5;
            try
            {
                DragDrop.DoDragDrop(GapDragTile, CreateGapDragData(), DragDropEffects.Copy);
            }
            finally
            {
                _activeGapDrag = false;
                GapDragTile.Opacity = 1.0;
                ClearPinDropPreview();
            }
            e.Handled = true;
        }

        private bool PreviewGapDrop(PinLayoutPanel panel, Point point)
        {
            if (!panel.TryGetCell(point, out int row, out int column)
                || !CanInsertPinGap(row, column))
            {
                panel.ClearDropTarget();
                return false;
            }
            panel.SetGapDropTarget(row, column);
            // CanInsertPinGap has already required a pin at or right of the column in this row, so
            // First finds one; the nearest such pin is the one the gap will push right.
            var occupant = PinItems.Where(p => p.LayoutRow == row && p.LayoutColumn >= column)
                .OrderBy(p => p.LayoutColumn).First();
            PinDragHint.Text = "Release to insert a gap before pin " + occupant.Number
                + ". Pins to the right shift over. Esc cancels.";
            return true;
        }

        /// <summary>
        /// The pins a drag of <paramref name="anchor"/> will move: all selected
        /// pins when the dragged pin is among them, otherwise just that pin.
        /// </summary>
        private List<PinDisplayItem> PinsForDrag(PinDisplayItem anchor)
            => anchor.IsSelected ? SelectedPins() : new List<PinDisplayItem> { anchor };

        /// <summary>
        /// Fails for non-numeric or non-positive text, and for a custom layout when any pin sits at
        /// or below the entered row count, showing the matching message. Example: pins in rows 0 to
        /// 3 with 3 entered fails, since row 3 needs 4 rows.
        /// </summary>
        private bool ValidatePinRows(out int rows)
        {
            bool hasRows = TryGetPinRowCount(out rows);
            // The generic message is set first and replaced below when the number itself is valid
            // but too small for the pins.
            PinRowsValidation.Text = "Enter a whole number of rows greater than zero.";
            int rowCount = rows;
            if (hasRows && _hasCustomPinLayout && PinItems.Any(p => p.LayoutRow >= rowCount))
            {
                hasRows = false;
                PinRowsValidation.Text = "Some pins are below this row count. Move them first, or choose Auto arrange.";
            }
            PinRowsValidation.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
            return hasRows;
        }

        private void RefreshPinGrid(int rows)
        {
            // Needed width is the rightmost occupied column plus two, leaving one empty column to
            // drop into: pins reaching column 4 give 6 columns, and no pins give 2.
            int minimumColumns = PinItems.Select(p => p.LayoutColumn + 2).DefaultIfEmpty(2).Max();
            // A custom grid never shrinks here, so moving the rightmost pin left keeps the old
            // width; auto-arrange always uses the computed width.
            _pinLayoutColumns = _hasCustomPinLayout
                ? Math.Max(_pinLayoutColumns, minimumColumns)
                : minimumColumns;
            // The panel is built through a factory template, with its brushes bound as resource
            // references so theme resources reach the grid.
            var panelFactory = new FrameworkElementFactory(typeof(PinLayoutPanel));
            panelFactory.SetValue(PinLayoutPanel.RowsProperty, rows);
            panelFactory.SetValue(PinLayoutPanel.ColumnsProperty, _pinLayoutColumns);
            panelFactory.SetResourceReference(PinLayoutPanel.SlotBrushProperty, "SeparatorBrush");
            panelFactory.SetResourceReference(PinLayoutPanel.AccentBrushProperty, "AccentBrush");
            panelFactory.SetResourceReference(PinLayoutPanel.LabelBrushProperty, "TextSecondary");
            PinGrid.ItemsPanel = new ItemsPanelTemplate(panelFactory);
        }

        private void AutoArrangePins_Click(object sender, RoutedEventArgs e)
        {
            // An invalid row count leaves the layout alone; UpdatePinRows then just shows the
            // validation message.
            if (!TryGetPinRowCount(out _))
            {
                UpdatePinRows();
                return;
            }
            // The snapshot comes first so the custom arrangement being discarded can be undone.
            RememberPinLayout();
            _hasCustomPinLayout = false;
            _pinLayoutColumns = 0;
            UpdatePinRows();
        }

        private void ReversePinOrder_Click(object sender, RoutedEventArgs e)
        {
            if (PinItems.Count == 0 || !ValidatePinRows(out int rows)) return;
            CommitPendingPinEdit();
            // Mirrors columns within the occupied span: with columns 0 to 4, column 1 becomes 3
            // and column 4 becomes 0. Rows are kept, so every row is reversed against the shared
            // span.
            int minColumn = PinItems.Min(p => p.LayoutColumn);
            int maxColumn = PinItems.Max(p => p.LayoutColumn);
            // A single column has nothing to reverse, so no undo entry is made.
            if (minColumn == maxColumn) return;
            RememberPinLayout();
            _hasCustomPinLayout = true;
            foreach (var pin in PinItems)
                pin.LayoutColumn = minColumn + maxColumn - pin.LayoutColumn;
            RefreshPinGrid(rows);
        }

        private bool MovePinToCell(PinDisplayItem pin, int row, int column)
        {
            // A drop back onto the pin's own cell is not a move, so no undo snapshot is taken.
            if (row == pin.LayoutRow && column == pin.LayoutColumn) return false;
            if (!TryPlanPinMove(pin, row, column, out var plan)) return false;

            RememberPinLayout();
            _hasCustomPinLayout = true;
            // Cells are written only after planning succeeded and all come from the plan, so no
            // group is left half moved.
            foreach (var (movedPin, (movedRow, movedColumn)) in plan)
            {
                movedPin.LayoutRow = movedRow;
                movedPin.LayoutColumn = movedColumn;
            }
            ExpandRowsAndRefresh();
            return true;
        }

        private void ExpandRowsAndRefresh()
        {
            // An unparsable RowsBox yields 0 here, so the count then comes from the pins alone; a
            // drop into the extra row raises the row count by one.
            TryGetPinRowCount(out int rows);
            rows = Math.Max(rows, PinItems.Select(p => p.LayoutRow + 1).DefaultIfEmpty(1).Max());
            RowsBox.Text = rows.ToString();
            UpdatePinRows();
        }

        private bool CanInsertPinGap(int row, int column)
        {
            // A gap needs a pin at or right of the target column to push, and no pin in that row
            // may already sit in the last allowed column, because every pin from the column onward
            // moves one column right.
            if (row < 0 || row >= MaxPinLayoutRows || column < 0 || column >= MaxPinLayoutColumns
                || !PinItems.Any(p => p.LayoutRow == row && p.LayoutColumn >= column)
                || PinItems.Any(p => p.LayoutRow == row && p.LayoutColumn >= MaxPinLayoutColumns - 1))
                return false;
            return true;
        }

        private bool InsertPinGap(int row, int column)
        {
            if (!CanInsertPinGap(row, column)) return false;
            RememberPinLayout();
            _hasCustomPinLayout = true;
            // Example: pins in row 0 at columns 0, 1 and 2 with a gap dropped on column 1 end at
            // columns 0, 2 and 3.
            foreach (var pin in PinItems.Where(p => p.LayoutRow == row && p.LayoutColumn >= column))
                pin.LayoutColumn++;
            ExpandRowsAndRefresh();
            return true;
        }

        private void Pin_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // A menu on anything that is not a live pin border is suppressed by marking the event
            // handled.
            if (sender is not Border border || border.DataContext is not PinDisplayItem pin
                || border.ContextMenu is not { } menu || !PinItems.Contains(pin))
            {
                e.Handled = true;
                return;
            }
            CommitPendingPinEdit();
            // Right-clicking outside the selection selects that pin alone; right-clicking inside
            // keeps the multi-selection for the second menu item.
            if (!pin.IsSelected)
            {
                foreach (var item in PinItems) item.IsSelected = item == pin;
                _pinRangeAnchor = pin;
            }
            _selectedPin = pin;
            _pinSelectOnlyOnRelease = null;
            _pinDragCandidate = null;
            // Menu entries are enabled only when their new-row plan would succeed; the first uses
            // this pin and the pins right of it in its row, the second uses the selection, relying
            // on that item order in the menu.
            RefreshPinSelectionEditor();
            ((MenuItem)menu.Items[0]).IsEnabled = TryPlanNewPinRow(PinsFromRowStart(pin), out _, out _);
            ((MenuItem)menu.Items[1]).IsEnabled = TryPlanNewPinRow(SelectedPins(), out _, out _);
        }

        private PinDisplayItem? PinFromRowMenu(object sender)
        {
            // Works back from the clicked menu item to its context menu's placement target, the
            // pin border, and returns that pin only if it is still in PinItems.
            return sender is MenuItem { Parent: ContextMenu { PlacementTarget: Border border } }
                && border.DataContext is PinDisplayItem pin && PinItems.Contains(pin)
                    ? pin : null;
        }

        /// <summary>
        /// The pin and every pin to its right in the same row; TryPlanNewPinRow keeps the gaps
        /// between them.
        /// </summary>
        private List<PinDisplayItem> PinsFromRowStart(PinDisplayItem pin)
            => PinItems.Where(p => p.LayoutRow == pin.LayoutRow && p.LayoutColumn >= pin.LayoutColumn).ToList();

        private void StartPinRow_Click(object sender, RoutedEventArgs e)
        {
            if (PinFromRowMenu(sender) is { } pin)
                InsertNewPinRow(PinsFromRowStart(pin));
        }

        private void MoveSelectedPinsToRow_Click(object sender, RoutedEventArgs e)
        {
            // The clicked pin only confirms the menu came from a live pin; the pins moved are the
            // whole selection.
            if (PinFromRowMenu(sender) is not null)
                InsertNewPinRow(SelectedPins());
        }

        private bool TryPlanNewPinRow(IReadOnlyCollection<PinDisplayItem> pins, out int row,
            out Dictionary<PinDisplayItem, int> columns)
        {
            row = 0;
            columns = new Dictionary<PinDisplayItem, int>();
            // Refuses an empty set, an invalid RowsBox, a grid at the row limit, pins not in
            // PinItems or without a cell, and any layout with a pin in the last allowed row,
            // because inserting a row shifts lower pins down by one.
            if (pins.Count == 0 || !TryGetPinRowCount(out int rows) || rows >= MaxPinLayoutRows
                || pins.Any(p => !PinItems.Contains(p) || p.LayoutRow < 0
                    || p.LayoutColumn < 0 || p.LayoutColumn >= MaxPinLayoutColumns)
                || PinItems.Any(p => p.LayoutRow >= MaxPinLayoutRows - 1)) return false;
            // The new row goes directly under the lowest pin taken; InsertNewPinRow pushes
            // existing rows from there down.
            row = pins.Max(p => p.LayoutRow) + 1;
            int nextColumn = 0;
            // Source rows are laid end to end from the left, each keeping its internal gaps.
            // Example: pins at row 0 columns 3 and 5 and row 1 columns 0 and 1 plan row 2 with
            // columns 0, 2, 3 and 4.
            foreach (var group in pins.GroupBy(p => p.LayoutRow).OrderBy(g => g.Key))
            {
                int firstColumn = group.Min(p => p.LayoutColumn);
                foreach (var pin in group)
                    columns[pin] = nextColumn + pin.LayoutColumn - firstColumn;
                // nextColumn advances by the group's full span so the next group starts right
                // after it; its final value is the total width checked against the column limit.
                nextColumn += group.Max(p => p.LayoutColumn) - firstColumn + 1;
            }
            return nextColumn <= MaxPinLayoutColumns;
        }

        private bool InsertNewPinRow(IReadOnlyCollection<PinDisplayItem> pins)
        {
            if (!TryPlanNewPinRow(pins, out int row, out var columns)) return false;
            CommitPendingPinEdit();
            RememberPinLayout();
            // Rows needed are measured before the shift; one more is added for the inserted row
            // when RowsBox is set below.
            TryGetPinRowCount(out int rows);
            rows = Math.Max(rows, PinItems.Max(p => p.LayoutRow) + 1);
            _hasCustomPinLayout = true;
            // None of the taken pins are at or below the new row, so this shift only opens the row
            // by moving the remaining lower pins down.
            foreach (var pin in PinItems.Where(p => p.LayoutRow >= row))
                pin.LayoutRow++;
            foreach (var item in columns)
            {
                var (pin, selectedColumn) = (item.Key, item.Value);
                pin.LayoutRow = row;
                pin.LayoutColumn = selectedColumn;
            }
            // The moved pins become the selection, with the leftmost as the editor's pin and the
            // range anchor.
            foreach (var pin in PinItems) pin.IsSelected = columns.ContainsKey(pin);
            _selectedPin = columns.OrderBy(pair => pair.Value).First().Key;
            _pinRangeAnchor = _selectedPin;
            _pinSelectOnlyOnRelease = null;
            RowsBox.Text = (rows + 1).ToString();
            RefreshPinSelectionEditor();
            // Layout is forced so the item container sits at its new place before BringIntoView
            // scrolls to it.
            PinGrid.UpdateLayout();
            var container = PinGrid.ItemContainerGenerator.ContainerFromItem(_selectedPin) as FrameworkElement;
            container?.BringIntoView();
            return true;
        }

        private List<PinDisplayItem> SelectedPins()
        {
            return PinItems.Where(p => p.IsSelected).ToList();
        }

        private void SelectPinForPointer(PinDisplayItem pin, ModifierKeys modifiers)
        {
            if (!PinItems.Contains(pin)) return;
            // Values typed for the old selection are applied before the selection changes.
            CommitPendingPinEdit();
            _pinSelectOnlyOnRelease = null;

            bool toggle = modifiers.HasFlag(ModifierKeys.Control);
            if (modifiers.HasFlag(ModifierKeys.Shift) && _pinRangeAnchor != null
                && PinItems.Contains(_pinRangeAnchor))
            {
                // Shift ranges follow visual order, row then column, not PinItems order. Example:
                // anchor at (0,3) and a click at (1,1) selects row 0 from column 3 onward plus row
                // 1 up to column 1.
                var ordered = PinItems.OrderBy(p => p.LayoutRow).ThenBy(p => p.LayoutColumn).ToList();
                int start = ordered.IndexOf(_pinRangeAnchor);
                int end = ordered.IndexOf(pin);
                if (start > end) (start, end) = (end, start);
                // Without Ctrl the range replaces the selection; with Ctrl+Shift it is added. The
                // anchor is not moved, so further Shift+clicks pivot on it.
                if (!toggle)
                {
                    foreach (var item in PinItems) item.IsSelected = false;
                }
                for (int i = start; i <= end; i++) ordered[i].IsSelected = true;
            }
            else if (toggle)
            {
                pin.IsSelected = !pin.IsSelected;
                _pinRangeAnchor = pin;
            }
            else
            {
                // A plain click on one pin of a multi-selection keeps the group so it can be
                // dragged; narrowing to this pin waits for a release without a drag.
                if (pin.IsSelected && SelectedPins().Count > 1)
                    _pinSelectOnlyOnRelease = pin;
                else
                {
                    foreach (var item in PinItems) item.IsSelected = item == pin;
                }
                _pinRangeAnchor = pin;
            }
            // After a Ctrl toggle off, the editor moves to another selected pin, or to null when
            // nothing is left selected.
            _selectedPin = pin.IsSelected ? pin : SelectedPins().FirstOrDefault();
            RefreshPinSelectionEditor();
        }

        private void FinishPinSelectionClick()
        {
            // Applies the narrowing deferred by SelectPinForPointer; starting a drag clears the
            // pending pin first, so a group drag keeps the group.
            if (_pinSelectOnlyOnRelease is { } pin && PinItems.Contains(pin))
            {
                foreach (var item in PinItems) item.IsSelected = item == pin;
                _selectedPin = pin;
                RefreshPinSelectionEditor();
            }
            _pinSelectOnlyOnRelease = null;
        }

        private void SelectAllPins_Click(object sender, RoutedEventArgs e)
        {
            CommitPendingPinEdit();
            foreach (var pin in PinItems) pin.IsSelected = true;
            _selectedPin = PinItems.FirstOrDefault();
            _pinRangeAnchor = _selectedPin;
            _pinSelectOnlyOnRelease = null;
            RefreshPinSelectionEditor();
            // Focus moves to PinGrid, where PinGrid_PreviewKeyDown handles Ctrl+A.
            PinGrid.Focus();
        }

        private void PinGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The tunnelling preview phase sees Ctrl+A before any child control inside PinGrid
            // does; the event is marked handled after selecting all.
            if (e.Key != Key.A || !Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
            SelectAllPins_Click(sender, e);
            e.Handled = true;
        }

        private void RefreshPinSelectionEditor()
        {
            var selectedPins = SelectedPins();
            // Editor visibility and the remove button's label follow the selection count.
            PinEditorPanel.Visibility = selectedPins.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            RemovePinButton.Content = selectedPins.Count > 1
                ? "Remove selected" : "Remove Pin";
            if (selectedPins.Count == 0)
            {
                _selectedPin = null;
                return;
            }
            // Keeps the current editor pin when it is still selected, otherwise takes the first
            // selected pin in PinItems order.
            if (_selectedPin is null || !selectedPins.Contains(_selectedPin))
                _selectedPin = selectedPins[0];
            bool multiple = selectedPins.Count > 1;
            PinSelectionSummary.Text = multiple
                ? selectedPins.Count + " pins selected - changes apply to all"
                : "Pin " + _selectedPin.Number;
            // Number and name are per pin, so their fields are hidden when several pins are
            // selected; type and sizes stay editable for all of them.
            PinNumberPanel.Visibility = PinNamePanel.Visibility = multiple
                ? Visibility.Collapsed : Visibility.Visible;
            PinMixedValuesHint.Visibility = multiple ? Visibility.Visible : Visibility.Collapsed;
            if (!multiple)
            {
                PinNumberEdit.Text = _selectedPin.Number;
                PinNameEdit.Text = _selectedPin.Name;
            }
            // A shared value shows in the combo; mixed values clear it with SelectedIndex -1,
            // which ApplySelectedPinProperties reads as leave unchanged.
            var types = selectedPins.Select(p => p.PinType).Distinct().ToArray();
            if (types.Length == 1) SetComboByContent(PinTypeCombo, types[0]);
            else PinTypeCombo.SelectedIndex = -1;
            UpdatePinSizeFields();
        }

        private static double? PinSizeValue(ComboBox combo)
        {
            // Sizes come from each item's Tag parsed with invariant culture; no selection or an
            // unparsable tag yields null.
            return double.TryParse((combo.SelectedItem as ComboBoxItem)?.Tag?.ToString(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double size) ? size : null;
        }

        private void UpdatePinSizeFields()
        {
            var pins = SelectedPins();
            if (pins.Count == 0) return;
            var widths = pins.Select(p => p.WidthScale).Distinct().ToArray();
            var heights = pins.Select(p => p.HeightScale).Distinct().ToArray();
            if (widths.Length == 1) SelectSize(PinWidthCombo, widths[0]);
            else PinWidthCombo.SelectedIndex = -1;
            if (heights.Length == 1) SelectSize(PinHeightCombo, heights[0]);
            else PinHeightCombo.SelectedIndex = -1;
        }

        private static void SelectSize(ComboBox combo, double size)
        {
            foreach (ComboBoxItem item in combo.Items)
            {
                // Matching within 0.001 lets stored doubles find their listed scale despite
                // rounding.
                if (double.TryParse(item.Tag?.ToString(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double itemSize)
                    && Math.Abs(itemSize - size) < 0.001)
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
            // A scale not in the list is added as a new item so it can be shown; 1.25 becomes an
            // item labelled in the current culture's format, such as 1.25x, with an invariant Tag
            // of 1.25.
            var item2 = new ComboBoxItem
            {
                Content = size.ToString("0.##", CultureInfo.CurrentCulture) + "x",
                Tag = size.ToString(CultureInfo.InvariantCulture)
            };
            combo.Items.Add(item2);
            combo.SelectedItem = item2;
        }

        private void ApplySelectedPinProperties(List<PinDisplayItem> pins)
        {
            // A null width, height or type means the combo shows mixed values, and that property
            // is left as each pin has it.
            double? width = PinSizeValue(PinWidthCombo);
            double? height = PinSizeValue(PinHeightCombo);
            string? type = (PinTypeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString();
            bool layoutChanged = pins.Any(p => (width.HasValue && p.WidthScale != width.Value)
                || (height.HasValue && p.HeightScale != height.Value));
            // An undo snapshot is taken only when some selected pin actually changes.
            if (!layoutChanged && !pins.Any(p => type is not null && p.PinType != type)) return;
            RememberPinLayout();
            foreach (var pin in pins)
            {
                if (width.HasValue) pin.WidthScale = width.Value;
                if (height.HasValue) pin.HeightScale = height.Value;
                if (type is not null)
                {
                    pin.PinType = type;
                    pin.Background = GetPinBrush(type);
                }
            }
            // Only size changes alter the grid drawing and trigger UpdatePinRows; a type change
            // just recolours the pins.
            if (layoutChanged) UpdatePinRows();
        }

        /// <summary>
        /// Default construction saves to the shared connector library through
        /// SaveConnectorToLibrary.
        /// </summary>
        public ConnectorEditorWindow(Connector? connector = null)
            : this(connector, SaveConnectorToLibrary)
        {
        }

        /// <summary>
        /// The save callback is a parameter here. A null connector starts a new one with a fresh
        /// Id; in both cases the window edits a JSON copy.
        /// </summary>
        internal ConnectorEditorWindow(Connector? connector, Action<Connector> persistConnector)
        {
            _persistConnector = persistConnector;
            // InitializeComponent must run before any named control is touched below.
            InitializeComponent();
            _isNewConnector = connector == null;
            _connector = CopyConnector(connector ?? new Connector { Id = Guid.NewGuid() });
            DeleteBtn.Visibility = _isNewConnector ? Visibility.Collapsed : Visibility.Visible;
            UpdateWindowTitle();
            LoadConnectorData();
            // ItemsSource is set after LoadConnectorData has filled PinItems; the layout grid and
            // the placement list share the same collection.
            PinGrid.ItemsSource = PinItems;
            PlacementPinList.ItemsSource = PinItems;
        }

        private void UpdateWindowTitle()
        {
            // A blank type falls back to the word Connector: type Plug gives New Plug for a new
            // connector and Plug Editor for an existing one.
            string connectorKind = string.IsNullOrWhiteSpace(_connector.Type) ? "Connector" : _connector.Type;
            Title = _isNewConnector ? "New " + connectorKind : connectorKind + " Editor";
        }

        private void LoadConnectorData()
        {
            string connectorKind = string.IsNullOrWhiteSpace(_connector.Type) ? "Connector" : _connector.Type;
            HeaderPartNumber.Text = _isNewConnector ? "New " + connectorKind : _connector.PartNumber;
            HeaderManufacturer.Text = _connector.Manufacturer;

            PartNumberBox.Text = _connector.PartNumber;
            // Manufacturer suggestions are the distinct non-blank manufacturers across the
            // library, compared and sorted ignoring case.
            ManufacturerBox.ItemsSource = ConnectorLibraryService.Instance.Connectors
                .Select(c => c.Manufacturer)
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(m => m, StringComparer.OrdinalIgnoreCase)
                .ToList();
            ManufacturerBox.Text = _connector.Manufacturer;
            DescriptionBox.Text = _connector.Description;
            PositionsBox.Text = _connector.Positions;
            // Rows below 1 are shown as 1.
            RowsBox.Text = Math.Max(1, _connector.Rows).ToString();
            PitchBox.Text = _connector.Pitch.ToString();
            SealedCheck.IsChecked = _connector.IsSealed;
            UsePinDiagramCheck.IsChecked = _connector.UsePinDiagramOnSchematic;
            // Called before any image is loaded; UpdateMainViewRadio calls it again once the
            // view's image is in place.
            ShowEntrySideForCurrentView();
            // A stored null reads as checked; only false leaves the box unchecked.
            FrontIsFaceCheck.IsChecked = _connector.FrontIsFaceView ?? true;

            // The type combo keeps a fixed vocabulary, but when the connector
            // uses some other type it is added rather than silently reset -
            // reopening a connector must not change its type.
            if (!string.IsNullOrWhiteSpace(_connector.Type)
                && !TypeCombo.Items.OfType<ComboBoxItem>().Any(i =>
                    string.Equals(i.Content?.ToString(), _connector.Type, StringComparison.OrdinalIgnoreCase)))
            {
                TypeCombo.Items.Add(new ComboBoxItem { Content = _connector.Type });
            }
            SetComboByContent(TypeCombo, _connector.Type);
            SetComboByContent(GenderCombo, _connector.Gender);
            SetComboByContent(MountingCombo, _connector.MountingType);
            VoltageBox.Text = _connector.VoltageRating?.ToString() ?? "";
            CurrentBox.Text = _connector.CurrentRating?.ToString() ?? "";
            MaterialBox.Text = _connector.Material ?? "";
            ColorBox.Text = _connector.Color ?? "";
            DatasheetBox.Text = _connector.Datasheet ?? "";
            if (_connector.OperatingTemp != null)
            {
                TempMinBox.Text = _connector.OperatingTemp.Min.ToString();
                TempMaxBox.Text = _connector.OperatingTemp.Max.ToString();
            }

            // The selector opens on the default view when it has an image, otherwise on Main; when
            // the value changes, ImageViewSelector_SelectionChanged loads that image.
            _defaultImageView = _connector.GetDefaultViewType().ToString();
            ImageViewSelector.SelectedValue = _connector.HasViewImage(_connector.GetDefaultViewType())
                ? _defaultImageView : "Main";

            LoadPinConfiguration();
            UpdatePinRows();
        }

        private void SetComboByContent(ComboBox combo, string? value)
        {
            // Empty or unknown values select the first item; matching ignores case.
            if (string.IsNullOrEmpty(value)) { combo.SelectedIndex = 0; return; }
            foreach (ComboBoxItem item in combo.Items)
            {
                if (item.Content?.ToString()?.Equals(value, StringComparison.OrdinalIgnoreCase) == true)
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
            combo.SelectedIndex = 0;
        }

        private void LoadImage(byte[]? imageData)
        {
            if (imageData != null && imageData.Length > 0)
            {
                try
                {
                    var bitmapImage = new BitmapImage();
                    using (var ms = new MemoryStream(imageData))
                    {
                        bitmapImage.BeginInit();
                        // OnLoad decodes during EndInit, so the bitmap remains usable after the
                        // stream is disposed.
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.StreamSource = ms;
                        bitmapImage.EndInit();
                    }
                    MainImage.Source = bitmapImage;
                    NoImageText.Visibility = Visibility.Collapsed;
                }
                catch
                {
                    // Bytes that fail to decode are shown as no image instead of raising.
                    MainImage.Source = null;
                    NoImageText.Visibility = Visibility.Visible;
                }
            }
            else
            {
                MainImage.Source = null;
                NoImageText.Visibility = Visibility.Visible;
            }
            // The origin marker and the Main-view radio depend on whether an image is showing, so
            // both are refreshed after every load.
            UpdateOriginMarker();
            UpdateMainViewRadio();
        }

        private void UpdateMainViewRadio()
        {
            // Returns early while the window is still being built and _connector or the radio is
            // not yet assigned.
            if (_connector == null || MainViewRadio == null) return;

            // A stored default naming a view without an image is replaced by the connector's own
            // default view.
            if (!Enum.TryParse<ConnectorViewType>(_defaultImageView, out var defaultView)
                || !_connector.HasViewImage(defaultView))
            {
                _defaultImageView = _connector.GetDefaultViewType().ToString();
            }

            // The radio can be ticked only on a view that has an image, and is ticked when the
            // current view is the default one.
            MainViewRadio.IsEnabled = MainImage.Source != null
                && _connector.HasViewImage(MapViewTypeToEnum(_currentViewType));
            MainViewRadio.IsChecked = MainViewRadio.IsEnabled && _currentViewType == _defaultImageView;
            // The face-view option appears only on the Front view and only when a Front image
            // exists.
            if (FrontIsFaceCheck != null)
                FrontIsFaceCheck.Visibility = _currentViewType == "Front"
                    && _connector.HasViewImage(ConnectorViewType.Front)
                    ? Visibility.Visible : Visibility.Collapsed;
            ShowEntrySideForCurrentView();
        }

        private void ShowEntrySideForCurrentView()
        {
            if (_connector == null || WireEntrySideCombo == null) return;
            _showingEntrySide = true;
            try
            {
                SetEntrySideCombo(_connector.EntrySideFor(MapViewTypeToEnum(_currentViewType)));
                // When nothing is selected after setting the side, the first item is shown.
                if (WireEntrySideCombo.SelectedItem == null) WireEntrySideCombo.SelectedIndex = 0;
            }
            finally
            {
                _showingEntrySide = false;
            }
        }

        private void WireEntrySideCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_showingEntrySide || _connector == null) return;
            // Stores the chosen item's Tag for the current view; Main maps to
            // ConnectorViewType.Main here.
            _connector.SetEntrySide(MapViewTypeToEnum(_currentViewType),
                (WireEntrySideCombo.SelectedItem as ComboBoxItem)?.Tag as string);
        }

        private void FrontIsFaceCheck_Click(object sender, RoutedEventArgs e)
        {
            // Checked stores null, which LoadConnectorData reads back as checked; unchecked stores
            // false.
            _connector.FrontIsFaceView = FrontIsFaceCheck.IsChecked == true ? null : false;
        }

        private bool CurrentImageCarriesEntrySide()
        {
            // Face views carry no wire entry side, so image transforms leave the side alone for
            // them.
            var view = MapViewTypeToEnum(_currentViewType);
            return !_connector.IsFaceView(view);
        }

        private void SetEntrySideCombo(string? side)
        {
            // A null side is shown as Right; a value matching no Tag leaves the previous
            // selection.
            string value = side ?? "Right";
            foreach (ComboBoxItem item in WireEntrySideCombo.Items)
                if (string.Equals(item.Tag as string, value, StringComparison.OrdinalIgnoreCase))
                    WireEntrySideCombo.SelectedItem = item;
        }

        private void MainViewRadio_Click(object sender, RoutedEventArgs e)
        {
            // Only a view with an image can become the main one; UpdateMainViewRadio then redraws
            // the tick to match.
            if (_connector.HasViewImage(MapViewTypeToEnum(_currentViewType)))
                _defaultImageView = _currentViewType;
            UpdateMainViewRadio();
        }

        // ===== Origin editor =====

        private void MainImage_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateOriginMarker();

        /// <summary>
        /// Pressing on the image starts an origin drag and moves the origin at once; capturing
        /// ImageHost keeps moves arriving when the pointer leaves the image.
        /// </summary>
        private void OriginCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (MainImage.Source == null) return;
            _isDraggingOrigin = true;
            ImageHost.CaptureMouse();
            SetOriginFromMouse(e.GetPosition(ImageHost));
        }

        private void OriginCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDraggingOrigin) return;
            SetOriginFromMouse(e.GetPosition(ImageHost));
        }

        private void OriginCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDraggingOrigin) return;
            _isDraggingOrigin = false;
            ImageHost.ReleaseMouseCapture();
        }

        private void ResetOrigin_Click(object sender, RoutedEventArgs e)
        {
            // The Main view clears the default origin; other views clear their own stored origin.
            var viewType = CurrentViewTypeEnum();
            if (viewType.HasValue)
                _connector!.SetOrigin(viewType.Value, null);
            else
                _connector!.OriginDefault = null;
            UpdateOriginMarker();
        }

        private void SetOriginFromMouse(Point hostRelative)
        {
            var imgRect = GetRenderedImageRectInHost();
            if (imgRect.Width <= 0 || imgRect.Height <= 0) return;

            // Converts the pointer to fractions of the drawn image and clamps them to 0..1.
            // Example: image drawn from x = 50 with width 200, pointer at x = 150 gives 0.5;
            // pointer at x = 20 clamps to 0.
            double normX = (hostRelative.X - imgRect.X) / imgRect.Width;
            double normY = (hostRelative.Y - imgRect.Y) / imgRect.Height;
            normX = Math.Clamp(normX, 0.0, 1.0);
            normY = Math.Clamp(normY, 0.0, 1.0);

            var newOrigin = new Point2D(normX, normY);
            var viewType = CurrentViewTypeEnum();
            if (viewType.HasValue)
                _connector!.SetOrigin(viewType.Value, newOrigin);
            else
                _connector!.OriginDefault = newOrigin;
            UpdateOriginMarker();
        }

        /// <summary>
        /// Main maps to null here, meaning the default origin; MapViewTypeToEnum maps it to
        /// ConnectorViewType.Main instead.
        /// </summary>
        private ConnectorViewType? CurrentViewTypeEnum() => _currentViewType switch
        {
            "Front" => ConnectorViewType.Front,
            "Side" => ConnectorViewType.Side,
            "Isometric" => ConnectorViewType.Isometric,
            _ => null,
        };

        /// <summary>
        /// Computes where a uniformly scaled, centred bitmap lands inside MainImage, in ImageHost
        /// coordinates. Example: a 400×300 control showing an 800×400 bitmap scales by 0.5 to
        /// 400×200, with 50 pixels of padding above and below.
        /// </summary>
        private Rect GetRenderedImageRectInHost()
        {
            if (MainImage.Source is not BitmapSource bs || bs.PixelWidth == 0 || bs.PixelHeight == 0)
                return Rect.Empty;

            double hostW = MainImage.ActualWidth;
            double hostH = MainImage.ActualHeight;
            if (hostW <= 0 || hostH <= 0) return Rect.Empty;

            double scale = Math.Min(hostW / bs.PixelWidth, hostH / bs.PixelHeight);
            double drawnW = bs.PixelWidth * scale;
            double drawnH = bs.PixelHeight * scale;
            double padX = (hostW - drawnW) / 2.0;
            double padY = (hostH - drawnH) / 2.0;

            // The control's own offset inside ImageHost is added to the centring padding.
            var imgOrigin = MainImage.TranslatePoint(new Point(0, 0), ImageHost);
            return new Rect(imgOrigin.X + padX, imgOrigin.Y + padY, drawnW, drawnH);
        }

        private void UpdateOriginMarker()
        {
            if (MainImage.Source == null)
            {
                OriginDot.Visibility = Visibility.Collapsed;
                OriginCrossH.Visibility = Visibility.Collapsed;
                OriginCrossV.Visibility = Visibility.Collapsed;
                return;
            }

            var imgRect = GetRenderedImageRectInHost();
            // Before layout the rect is empty and the marker is left where it was.
            if (imgRect.Width <= 0 || imgRect.Height <= 0) return;

            // The main view reads the default origin, centred when none is stored.
            var viewType = CurrentViewTypeEnum();
            Point2D origin;
            if (!viewType.HasValue)
                origin = _connector!.OriginDefault ?? new Point2D(0.5, 0.5);
            else
                origin = _connector!.GetOrigin(viewType.Value);

            // Fractions become host pixels again; the crosshair arms reach 10 pixels each way from
            // this point.
            double x = imgRect.X + origin.X * imgRect.Width;
            double y = imgRect.Y + origin.Y * imgRect.Height;

            Canvas.SetLeft(OriginDot, x - OriginDot.Width / 2.0);
            Canvas.SetTop(OriginDot, y - OriginDot.Height / 2.0);

            OriginCrossH.X1 = x - 10; OriginCrossH.Y1 = y;
            OriginCrossH.X2 = x + 10; OriginCrossH.Y2 = y;
            OriginCrossV.X1 = x; OriginCrossV.Y1 = y - 10;
            OriginCrossV.X2 = x; OriginCrossV.Y2 = y + 10;

            OriginDot.Visibility = Visibility.Visible;
            OriginCrossH.Visibility = Visibility.Visible;
            OriginCrossV.Visibility = Visibility.Visible;
        }

        private void LoadPinConfiguration()
        {
            // Rebuilds PinItems from the working connector, discarding any existing display items.
            PinItems.Clear();

            if (_connector.PinConfiguration != null)
            {
                foreach (var pin in _connector.PinConfiguration)
                {
                    string displayType = PinTypeToDisplay(pin.Type);
                    // Missing cells become -1 so InitializePinLayout can tell saved cells from
                    // unplaced pins; image positions go into a new dictionary per pin.
                    PinItems.Add(new PinDisplayItem
                    {
                        Id = pin.Id,
                        Number = pin.Number,
                        Name = pin.Name ?? "",
                        LayoutRow = pin.LayoutRow ?? -1,
                        LayoutColumn = pin.LayoutColumn ?? -1,
                        WidthScale = pin.WidthScale,
                        HeightScale = pin.HeightScale,
                        PinType = displayType,
                        Background = GetPinBrush(displayType),
                        ImagePositions = pin.ImagePositions != null
                            ? new Dictionary<string, Point2D>(pin.ImagePositions)
                            : new Dictionary<string, Point2D>()
                    });
                }
            }
            InitializePinLayout();
        }

        private System.Windows.Media.Brush GetPinBrush(string? pinType)
        {
            // Case-insensitive on the type name; unknown or null types get the signal colour. A
            // new brush is made on every call.
            return pinType?.ToLower() switch
            {
                "power" => new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(255, 200, 200)),
                "ground" => new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(200, 200, 200)),
                "nc" or "notconnected" => new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(240, 240, 240)),
                _ => new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(200, 220, 255))
            };
        }

        /// <summary>
        /// Case-sensitive mapping back from display text; any other value, null included, saves as
        /// Signal.
        /// </summary>
        private static ConnectorPinType ParsePinType(string? display) => display switch
        {
            "Power" => ConnectorPinType.Power,
            "Ground" => ConnectorPinType.Ground,
            "NC" or "NotConnected" => ConnectorPinType.NotConnected,
            _ => ConnectorPinType.Signal,
        };

        /// <summary>
        /// NotConnected displays as NC, which ParsePinType maps back.
        /// </summary>
        private static string PinTypeToDisplay(ConnectorPinType type) =>
            type == ConnectorPinType.NotConnected ? "NC" : type.ToString();

        private void TypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TypeCombo.SelectedItem is ComboBoxItem item)
            {
                // The working connector's type updates as soon as it is chosen, so the window
                // title follows before saving.
                _connector.Type = item.Content?.ToString() ?? "Connector";
                UpdateWindowTitle();
            }
        }

        private void ImageViewSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_connector == null) return;

            // Switching view records it and loads that view's bytes; LoadImage then refreshes the
            // origin marker, radio and entry side for the new view.
            if (ImageViewSelector.SelectedValue is string viewType)
            {
                _currentViewType = viewType;
                LoadImage(_connector.GetViewImageData(MapViewTypeToEnum(viewType)));
            }
        }

        private void LoadImage_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select " + Connector.ViewDisplayName(MapViewTypeToEnum(_currentViewType)) + " Image",
                Filter = "Image Files (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|All Files (*.*)|*.*"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // File bytes are stored unchanged in the slot of the current view; Main and
                    // any other name use ImageData.
                    byte[] imageData = File.ReadAllBytes(dialog.FileName);
                    switch (_currentViewType)
                    {
                        case "Front": _connector.FrontImageData = imageData; break;
                        case "Side": _connector.SideImageData = imageData; break;
                        case "Isometric": _connector.IsometricImageData = imageData; break;
                        default: _connector.ImageData = imageData; break;
                    }
                    LoadImage(imageData);
                }
                catch (Exception ex)
                {
                    // A read error is reported and leaves the stored image as it was, since the
                    // slot is assigned only after the read.
                    ThemedMessageBox.Show("Error loading image: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        // ---------------- Image edits (rotate / mirror) ----------------
        //
        // These modify the image itself along with the values that live in its
        // pixel space: the origin (stored as 0..1 fractions) and the wire entry
        // side.

        private void RotateCW_Click(object sender, RoutedEventArgs e) => TransformCurrentImage(
            new System.Windows.Media.RotateTransform(90),
            o => new Point2D(1 - o.Y, o.X),
            side => Connector.RotateEntrySide(side, clockwise: true));

        /// <summary>
        /// Counter-clockwise: (x, y) becomes (y, 1 − x), so an origin at (0.2, 0.1) moves to (0.1,
        /// 0.8).
        /// </summary>
        private void RotateCCW_Click(object sender, RoutedEventArgs e) => TransformCurrentImage(
            new System.Windows.Media.RotateTransform(-90),
            o => new Point2D(o.Y, 1 - o.X),
            side => Connector.RotateEntrySide(side, clockwise: false));

        /// <summary>
        /// A horizontal mirror flips x only: (0.2, 0.1) becomes (0.8, 0.1).
        /// </summary>
        private void FlipHorizontal_Click(object sender, RoutedEventArgs e) => TransformCurrentImage(
            new System.Windows.Media.ScaleTransform(-1, 1),
            o => new Point2D(1 - o.X, o.Y),
            side => Connector.FlipEntrySide(side, horizontal: true));

        /// <summary>
        /// A vertical mirror flips y only: (0.2, 0.1) becomes (0.2, 0.9).
        /// </summary>
        private void FlipVertical_Click(object sender, RoutedEventArgs e) => TransformCurrentImage(
            new System.Windows.Media.ScaleTransform(1, -1),
            o => new Point2D(o.X, 1 - o.Y),
            side => Connector.FlipEntrySide(side, horizontal: false));

        /// <summary>
        /// Applies a pixel-space transform to whichever image is being viewed.
        /// <paramref name="transform"/> is in display coordinates; <paramref
        /// name="originMap"/> and <paramref name="entrySideMap"/> move the derived
        /// values with it.
        /// </summary>
        private void TransformCurrentImage(
            System.Windows.Media.Transform transform,
            Func<Point2D, Point2D> originMap,
            Func<string?, string> entrySideMap)
        {
            // Reads the stored bytes of the viewed slot directly, so a view showing no image of
            // its own has nothing to transform and returns.
            byte[]? source = _currentViewType switch
            {
                "Front" => _connector.FrontImageData,
                "Side" => _connector.SideImageData,
                "Isometric" => _connector.IsometricImageData,
                _ => _connector.ImageData,
            };
            if (source == null || source.Length == 0) return;

            var bitmap = new BitmapImage();
            try
            {
                using (var input = new MemoryStream(source))
                {
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = input;
                    bitmap.EndInit();
                    bitmap.Freeze();
                }
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show("Error loading image: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The rotation or mirror is applied to the decoded pixels, and the result is
            // re-encoded as PNG whatever the source format was.
            var transformed = new TransformedBitmap(bitmap, transform);
            byte[] bytes;
            using (var output = new MemoryStream())
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(transformed));
                encoder.Save(output);
                bytes = output.ToArray();
            }

            switch (_currentViewType)
            {
                case "Front": _connector.FrontImageData = bytes; break;
                case "Side": _connector.SideImageData = bytes; break;
                case "Isometric": _connector.IsometricImageData = bytes; break;
                default: _connector.ImageData = bytes; break;
            }

            // The main view reads and writes the default origin, mirroring
            // what UpdateOriginMarker does.
            var viewType = CurrentViewTypeEnum();
            var currentOrigin = viewType.HasValue
                ? _connector.GetOrigin(viewType.Value)
                : _connector.OriginDefault ?? new Point2D(0.5, 0.5);
            // originMap moves fractions the same way the pixels moved; for clockwise rotation it
            // turns (x, y) into (1 − y, x), so (0.2, 0.1) becomes (0.9, 0.2).
            var mappedOrigin = originMap(currentOrigin);
            if (viewType.HasValue)
                _connector.SetOrigin(viewType.Value, mappedOrigin);
            else
                _connector.OriginDefault = mappedOrigin;

            // Pin placements live in the same pixel space. Views without their own image show
            // the main image, so their placements follow a main image edit.
            var placementKeys = ConnectorImageSlots.Keys.Where(k => k == _currentViewType
                || (_currentViewType == "Main" && k != "Main" && ConnectorImageSlots.Image(_connector, k) == null)).ToList();
            // Each stored placement in those views is remapped with the same function as the
            // origin.
            foreach (var pin in PinItems)
                foreach (var key in placementKeys)
                    if (pin.ImagePositions.TryGetValue(key, out var placed))
                        pin.ImagePositions[key] = originMap(placed);

            // Only non-face views have their entry side turned; when the combo selection changes,
            // WireEntrySideCombo_SelectionChanged writes the new side to the connector.
            if (CurrentImageCarriesEntrySide())
            {
                SetEntrySideCombo(entrySideMap(
                    (WireEntrySideCombo.SelectedItem as ComboBoxItem)?.Tag as string));
            }

            // Cached analysis for this connector view is dropped, keyed by connector Id and view.
            ImageContentAnalyzer.Invalidate($"{_connector.Id}:{MapViewTypeToEnum(_currentViewType)}");
            LoadImage(bytes);
            // The placement tab is redrawn since its image and markers may now differ.
            RefreshPlacementView();
        }

        /// <summary>
        /// Any name other than Front, Side or Isometric maps to Main.
        /// </summary>
        private static ConnectorViewType MapViewTypeToEnum(string viewType) => viewType switch
        {
            "Front" => ConnectorViewType.Front,
            "Side" => ConnectorViewType.Side,
            "Isometric" => ConnectorViewType.Isometric,
            _ => ConnectorViewType.Main
        };

        private void ImageHost_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Rebuilt on each open, before the menu is shown.
            if (ImageHost.ContextMenu is not { } contextMenu) return;
            contextMenu.Items.Clear();

            // here is captured by the click handlers below, so each action applies to the view
            // shown when the menu opened.
            string here = _currentViewType;
            byte[]? herePixels = ConnectorImageSlots.Image(_connector, here);
            bool hereHasImage = herePixels is { Length: > 0 };

            var add = new MenuItem { Header = "Choose Image..." };
            add.Click += LoadImage_Click;
            contextMenu.Items.Add(add);

            // Set as Main View is offered only for a view with an image that is not already the
            // default.
            var setDefault = new MenuItem { Header = "Set as Main View", IsEnabled = hereHasImage && here != _defaultImageView };
            setDefault.Click += (_, _) =>
            {
                _defaultImageView = here;
                UpdateMainViewRadio();
            };
            contextMenu.Items.Add(setDefault);

            contextMenu.Items.Add(new Separator());

            var copyTo = new MenuItem { Header = "Copy to", IsEnabled = hereHasImage };
            var moveTo = new MenuItem { Header = "Move to", IsEnabled = hereHasImage };
            // One Copy to and one Move to entry for each other slot; the labels say replace or
            // swap when the target already has an image.
            foreach (var key in ConnectorImageSlots.Keys.Where(k => k != here))
            {
                var value = ConnectorImageSlots.Image(_connector, key);
                var replaces = value is { Length: > 0 };

                var copy = new MenuItem {
                    Header = replaces ? SlotLabel(key) + " (replace)" : SlotLabel(key)
                };
                copy.Click += (_, _) =>
                {
                    // Every pin's placement dictionary is passed along with the connector and the
                    // two slot names.
                    ConnectorImageSlots.Copy(_connector, PinItems.Select(p => p.ImagePositions),
                        here, key);
                    ImageSlotsChanged(here, key, key);
                };
                copyTo.Items.Add(copy);

                var move = new MenuItem {
                    Header = replaces ? SlotLabel(key) + " (swap)" : SlotLabel(key)
                };
                move.Click += (_, _) =>
                {
                    // Move returns the default view name, which is stored back.
                    _defaultImageView = ConnectorImageSlots.Move(_connector, PinItems.Select(p => p.ImagePositions),
                        here, key, _defaultImageView);
                    ImageSlotsChanged(here, key, key);
                };
                moveTo.Items.Add(move);
            }
            contextMenu.Items.Add(copyTo);
            contextMenu.Items.Add(moveTo);

            contextMenu.Items.Add(new Separator());

            var delete = new MenuItem { Header = "Delete Image", IsEnabled = hereHasImage };
            delete.Click += (_, _) =>
            {
                ConnectorImageSlots.Delete(_connector, PinItems.Select(p => p.ImagePositions), here);
                // Delete stays on the same view, now without an image.
                ImageSlotsChanged(here, here, here);
            };
            contextMenu.Items.Add(delete);
        }

        private void ImageSlotsChanged(string from, string to, string showing)
        {
            // Cached analysis is dropped for both the source and the target view.
            ImageContentAnalyzer.Invalidate($"{_connector.Id}:{ConnectorImageSlots.View(from)}");
            ImageContentAnalyzer.Invalidate($"{_connector.Id}:{ConnectorImageSlots.View(to)}");
            // Changing the selector loads the image through its SelectionChanged handler; when the
            // view is already shown it is reloaded here.
            if (_currentViewType != showing)
                ImageViewSelector.SelectedValue = showing;
            else
                LoadImage(ConnectorImageSlots.Image(_connector, showing));
            RefreshPlacementView();
            UpdatePlacementIndicators();
        }

        internal static string SlotLabel(string key) => Connector.ViewDisplayName(ConnectorImageSlots.View(key));

        private void ClearImage_Click(object sender, RoutedEventArgs e)
        {
            // Only the image bytes are cleared; the view's origin and pin placements stay stored.
            switch (_currentViewType)
            {
                case "Front": _connector.FrontImageData = null; break;
                case "Side": _connector.SideImageData = null; break;
                case "Isometric": _connector.IsometricImageData = null; break;
                default: _connector.ImageData = null; break;
            }
            LoadImage(null);
        }

        private void AddPin_Click(object sender, RoutedEventArgs e)
        {
            CommitPendingPinEdit();
            // Undo history is cleared because the set of pins changes.
            ClearPinMoveHistory();
            // Picks the lowest positive number not already used as a pin number; with pins 1, 2
            // and 4 the new pin is 3.
            int nextNumber = 1;
            while (PinItems.Any(p => p.Number == nextNumber.ToString()))
                nextNumber++;

            // Place the new pin in the grid. Typically it lands to the right of
            // whatever's already on the lowest row.
            int lastRow = PinItems.Select(p => p.LayoutRow).DefaultIfEmpty(0).Max();
            // lastRow is the lowest row in use and lastColumn one past its rightmost pin; with no
            // pins both are 0. In auto-arrange mode UpdatePinRows reassigns the cell anyway.
            int lastColumn = PinItems.Where(p => p.LayoutRow == lastRow)
                .Select(p => p.LayoutColumn + 1).DefaultIfEmpty(0).Max();

            var newPin = new PinDisplayItem
            {
                Number = nextNumber.ToString(),
                Name = "",
                PinType = "Signal",
                Background = GetPinBrush("Signal"),
                LayoutRow = lastRow,
                LayoutColumn = lastColumn
            };
            PinItems.Add(newPin);
            UpdatePinRows();
        }

        private void RowsBox_TextChanged(object sender, TextChangedEventArgs e) => UpdatePinRows();

        private bool TryGetPinRowCount(out int rows)
            => int.TryParse(RowsBox.Text, out rows) && rows > 0;

        private void UpdatePinRows()
        {
            // Does nothing until the window has finished loading pins, or when the row count fails
            // validation.
            if (PinGrid == null || PinRowsValidation == null || !_pinLayoutLoaded) return;
            if (!ValidatePinRows(out int rows)) return;

            // Auto-arrange fills row after row; a custom layout keeps its
            // absolute cells through imports, reordering, and row changes.
            if (!_hasCustomPinLayout)
            {
                // Auto-arrange fills rows in PinItems order with ceil(count / rows) columns.
                // Example: 7 pins over 3 rows gives 3 columns, so pin index 5 lands at row 1,
                // column 2.
                int columns = Math.Max(1, (int)Math.Ceiling(PinItems.Count / (double)rows));
                for (int i = 0; i < PinItems.Count; i++)
                {
                    PinItems[i].LayoutRow = i / columns;
                    PinItems[i].LayoutColumn = i % columns;
                }
            }
            RefreshPinGrid(rows);
        }

        private void RemovePin_Click(object sender, RoutedEventArgs e)
        {
            ClearPinMoveHistory();
            var selectedPins = SelectedPins();
            // Removes every selected pin, or the last pin in PinItems when nothing is selected.
            if (selectedPins.Count > 0)
            {
                foreach (var pin in selectedPins) PinItems.Remove(pin);
                _selectedPin = null;
                _pinRangeAnchor = null;
            }
            else if (PinItems.Count > 0)
            {
                PinItems.RemoveAt(PinItems.Count - 1);
            }
            UpdatePinRows();
            RefreshPinSelectionEditor();
        }

        private void Pin_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.DataContext is PinDisplayItem pin)
            {
                // Selection is applied on press, with Ctrl and Shift read from the keyboard state.
                SelectPinForPointer(pin, Keyboard.Modifiers);
                PinGrid.Focus();
                _pinDragStart = e.GetPosition(PinGrid);
                // Only a pin that ended up selected may start a drag, so a Ctrl toggle that
                // unselected it cannot.
                _pinDragCandidate = pin.IsSelected ? pin : null;
                // A plain click on an existing selection may become a move if
                // the mouse actually drags.
                if (pin.IsSelected) border.CaptureMouse();
                e.Handled = true;
            }
        }

        private void ApplyPinEdit_Click(object sender, RoutedEventArgs e)
        {
            CommitPendingPinEdit();
        }

        // ===== Pin -> image placement =====

        internal void ShowPinPlacement(ConnectorViewType view, string pinNumber)
        {
            if (!_connector.HasViewImage(view) && _connector.HasViewImage(ConnectorViewType.Main))
                view = ConnectorViewType.Main; // no image for this view → fall back to main
            // The view radios are set by hand to match the chosen view, then the placement tab
            // opens with the named pin selected in the list.
            _placementViewType = view.ToString();
            PlacementFrontView.IsChecked = view == ConnectorViewType.Front;
            PlacementMainView.IsChecked = view == ConnectorViewType.Main;
            PlacementSideView.IsChecked = view == ConnectorViewType.Side;
            PlacementIsometricView.IsChecked = view == ConnectorViewType.Isometric;
            EditorTabs.SelectedItem = PinPlacementTab;
            PlacementPinList.SelectedItem = PinItems.FirstOrDefault(p => p.Number == pinNumber);
            RefreshPlacementView();
        }

        private void EditorTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from combos and lists inside the tabs, so only changes
            // raised by EditorTabs itself count.
            if (!ReferenceEquals(e.OriginalSource, EditorTabs)) return;
            // The refresh is queued at Loaded priority so the placement viewport has been measured
            // before its size is read.
            if (PinPlacementTab != null && PinPlacementTab.IsSelected)
                Dispatcher.BeginInvoke(new Action(RefreshPlacementView), DispatcherPriority.Loaded);
        }

        private void PlacementViewType_Click(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton rb && rb.Tag is string vt)
            {
                _placementViewType = vt;
                RefreshPlacementView();
            }
        }

        private void PlacementViewport_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Resizing redraws only while the placement tab is visible, and the redraw resets zoom
            // and pan.
            if (PinPlacementTab.IsSelected) RefreshPlacementView();
        }

        private byte[]? GetPlacementImageBytes()
        {
            // Views without their own image show the main image, matching the keys
            // TransformCurrentImage remaps after a main image edit.
            return _placementViewType switch
            {
                "Front" => _connector.FrontImageData ?? _connector.ImageData,
                "Side" => _connector.SideImageData ?? _connector.ImageData,
                "Isometric" => _connector.IsometricImageData ?? _connector.ImageData,
                _ => _connector.ImageData
            };
        }

        private void RefreshPlacementView()
        {
            if (PlacementViewport == null || PlacementCanvas == null) return;
            // Every refresh returns to 1x with no pan, since _placementImgRect is computed for the
            // unzoomed canvas.
            ResetPlacementTransform();
            byte[]? bytes = GetPlacementImageBytes();
            if (bytes == null || bytes.Length == 0)
            {
                PlacementImage.Source = null;
                _placementImgRect = Rect.Empty;
                PlacementNoImageText.Visibility = Visibility.Visible;
                ClearPlacementMarkers();
                UpdatePlacementIndicators();
                return;
            }

            PlacementNoImageText.Visibility = Visibility.Collapsed;
            BitmapImage bmp;
            try
            {
                bmp = new BitmapImage();
                using (var ms = new MemoryStream(bytes))
                {
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    bmp.Freeze();
                }
            }
            catch
            {
                PlacementImage.Source = null;
                _placementImgRect = Rect.Empty;
                PlacementNoImageText.Visibility = Visibility.Visible;
                ClearPlacementMarkers();
                return;
            }

            PlacementImage.Source = bmp;
            // Fits the image inside the viewport with a 12-pixel margin on each side, centred.
            // Example: a 524×424 viewport and a 1000×500 image give scale 0.5 and a 500×250 image
            // at (12, 87).
            double availW = PlacementViewport.ActualWidth - 24;
            double availH = PlacementViewport.ActualHeight - 24;
            if (availW <= 0 || availH <= 0 || bmp.PixelWidth == 0 || bmp.PixelHeight == 0)
            {
                // An unmeasured viewport leaves the source set but the rect empty, so nothing can
                // be placed until a later refresh.
                _placementImgRect = Rect.Empty;
                return;
            }

            double scale = Math.Min(availW / bmp.PixelWidth, availH / bmp.PixelHeight);
            double drawnW = bmp.PixelWidth * scale;
            double drawnH = bmp.PixelHeight * scale;
            double left = 12 + (availW - drawnW) / 2.0;
            double top = 12 + (availH - drawnH) / 2.0;

            _placementImgRect = new Rect(left, top, drawnW, drawnH);
            PlacementImage.Width = drawnW;
            PlacementImage.Height = drawnH;
            Canvas.SetLeft(PlacementImage, left);
            Canvas.SetTop(PlacementImage, top);

            RebuildPlacementMarkers();
            UpdatePlacementIndicators();
        }

        private void ClearPlacementMarkers()
        {
            foreach (var (dot, label) in _placementMarkers.Values)
            {
                PlacementCanvas.Children.Remove(dot);
                PlacementCanvas.Children.Remove(label);
            }
            _placementMarkers.Clear();
        }

        private void RebuildPlacementMarkers()
        {
            ClearPlacementMarkers();
            if (_placementImgRect.IsEmpty) return;
            // A fixed blue is used when the theme has no AccentBrush resource.
            var accentBrush = TryFindResource("AccentBrush") as System.Windows.Media.Brush
                ?? new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x1E, 0x6B, 0xF2));
            double zoom = _placementZoom;
            foreach (var pin in PinItems)
            {
                // Only pins placed on the current view get markers.
                if (!pin.ImagePositions.TryGetValue(_placementViewType, out var norm))
                    continue;
                // Sizes, strokes and fonts are divided by the zoom and the canvas scale multiplies
                // them back, so markers look the same size at every zoom.
                var dot = new Ellipse
                {
                    Width = 11 / zoom,
                    Height = 11 / zoom,
                    Fill = accentBrush,
                    Stroke = System.Windows.Media.Brushes.White,
                    StrokeThickness = 1.5 / zoom,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = pin,
                    ToolTip = string.IsNullOrWhiteSpace(pin.Name) ? pin.Number : $"{pin.Number}  {pin.Name}"
                };
                // Dot and label both start a drag on a left press and remove the placement on a
                // right press.
                dot.MouseLeftButtonDown += PlacementMarker_MouseLeftButtonDown;
                dot.MouseRightButtonDown += PlacementMarker_MouseRightButtonDown;

                // The label shows the pin number, or the name when the number is blank.
                string labelText = !string.IsNullOrWhiteSpace(pin.Number) ? pin.Number : pin.Name;
                var label = new Border
                {
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(225, 255, 255, 255)),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(120, 0, 0, 0)),
                    BorderThickness = new Thickness(0.75 / zoom),
                    CornerRadius = new CornerRadius(3 / zoom),
                    Padding = new Thickness(3 / zoom, 0.5 / zoom, 3 / zoom, 0.5 / zoom),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = pin,
                    Child = new TextBlock
                    {
                        Text = labelText,
                        FontSize = 10 / zoom,
                        Foreground = System.Windows.Media.Brushes.Black
                    }
                };
                label.MouseLeftButtonDown += PlacementMarker_MouseLeftButtonDown;
                label.MouseRightButtonDown += PlacementMarker_MouseRightButtonDown;

                PlacementCanvas.Children.Add(dot);
                PlacementCanvas.Children.Add(label);
                _placementMarkers[pin] = (dot, label);
                PositionMarker(pin, norm);
            }
        }

        private void PositionMarker(PinDisplayItem pin, Point2D norm)
        {
            if (!_placementMarkers.TryGetValue(pin, out var m)) return;
            // Fractions map onto the unzoomed image rect, and the dot is centred on that point.
            double x = _placementImgRect.X + norm.X * _placementImgRect.Width;
            double y = _placementImgRect.Y + norm.Y * _placementImgRect.Height;
            double zoom = _placementZoom;

            Canvas.SetLeft(m.Dot, x - m.Dot.Width / 2.0);
            Canvas.SetTop(m.Dot, y - m.Dot.Height / 2.0);
            // Pin number label sits just to the right of the dot, vertically centered
            Canvas.SetLeft(m.Label, x + 8 / zoom);
            Canvas.SetTop(m.Label, y - 9 / zoom);
        }

        private void UpdatePlacementIndicators()
        {
            // Filled circle for pins placed on the current placement view, hollow circle for the
            // rest.
            foreach (var pin in PinItems)
                pin.PlacedIndicator = pin.ImagePositions.ContainsKey(_placementViewType) ? "●" : "○";
        }

        private void PlacementPinList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection is just for showing which one ▸ / Remove targets; no other side effect.
        }

        private void PlacementPinList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                RemovePlacement_Click(sender, e);
                e.Handled = true;
            }
        }

        private void RemovePlacement_Click(object sender, RoutedEventArgs e)
        {
            // Redraws only when the selected pin actually had a placement on this view.
            if (PlacementPinList.SelectedItem is PinDisplayItem pin
                && pin.ImagePositions.Remove(_placementViewType))
            {
                RebuildPlacementMarkers();
                UpdatePlacementIndicators();
            }
        }

        private void ClearViewPlacements_Click(object sender, RoutedEventArgs e)
        {
            bool any = false;
            // |= keeps removing from every pin while recording whether any removal happened.
            foreach (var pin in PinItems)
                any |= pin.ImagePositions.Remove(_placementViewType);
            if (any)
            {
                RebuildPlacementMarkers();
                UpdatePlacementIndicators();
            }
        }

        private void PlacementMarker_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            if (fe.Tag is not PinDisplayItem pin) return;
            PlacementPinList.SelectedItem = pin;
            PlacementPinList.ScrollIntoView(pin);
            _draggingPlacementPin = pin;
            // The viewport captures the mouse so the drag continues through
            // PlacementViewport_MouseMove off the marker; the event is handled so the viewport's
            // press handler does not place a pin.
            PlacementViewport.CaptureMouse();
            e.Handled = true;
        }

        private void PlacementMarker_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            if (fe.Tag is not PinDisplayItem pin) return;
            // Removes only the placement on the current view; the pin keeps its placements on
            // other views.
            pin.ImagePositions.Remove(_placementViewType);
            RebuildPlacementMarkers();
            UpdatePlacementIndicators();
            e.Handled = true;
        }

        private void PlacementViewport_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                // The middle button pans: start position and translate are remembered and the
                // mouse is captured until the middle button comes up.
                _isPanningPlacement = true;
                _panStartScreen = e.GetPosition(PlacementViewport);
                _panStartTx = PlacementTranslate.X;
                _panStartTy = PlacementTranslate.Y;
                PlacementViewport.CaptureMouse();
                e.Handled = true;
                return;
            }
            if (e.ChangedButton != MouseButton.Left) return;
            if (_placementImgRect.IsEmpty) return;

            var pos = e.GetPosition(PlacementCanvas);
            // Clicks outside the drawn image place nothing.
            if (!_placementImgRect.Contains(pos)) return;

            // Places the pin selected in the list, or the first unplaced pin when none is
            // selected.
            var pin = PlacementPinList.SelectedItem as PinDisplayItem ?? NextUnplacedPin(null);
            if (pin == null) return; // nothing to place; user can still drag existing markers

            // Same fraction conversion as the origin editor, clamped to 0..1.
            var norm = new Point2D(
                Math.Clamp((pos.X - _placementImgRect.X) / _placementImgRect.Width, 0, 1),
                Math.Clamp((pos.Y - _placementImgRect.Y) / _placementImgRect.Height, 0, 1));
            pin.ImagePositions[_placementViewType] = norm;

            RebuildPlacementMarkers();
            UpdatePlacementIndicators();

            // Auto-advance to the next pin that doesn't yet have a position on this image.
            var next = NextUnplacedPin(pin);
            // With every pin placed, next is null and the list selection clears, so later clicks
            // place nothing until a pin is chosen.
            PlacementPinList.SelectedItem = next;
            if (next != null) PlacementPinList.ScrollIntoView(next);
        }

        private PinDisplayItem? NextUnplacedPin(PinDisplayItem? after)
        {
            if (PinItems.Count == 0) return null;
            // Searches PinItems starting after the given pin and wraps around, so the pin just
            // placed is checked last. Example: with 5 pins, starting after index 3 checks 4, 0, 1,
            // 2, 3.
            int startIdx = after != null ? PinItems.IndexOf(after) + 1 : 0;
            for (int i = 0; i < PinItems.Count; i++)
            {
                var candidate = PinItems[(startIdx + i) % PinItems.Count];
                if (!candidate.ImagePositions.ContainsKey(_placementViewType))
                    return candidate;
            }
            return null;
        }

        private void PlacementViewport_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isPanningPlacement)
            {
                var cur = e.GetPosition(PlacementViewport);
                // The pan offset is the starting translate plus the pointer's travel since the
                // middle press.
                PlacementTranslate.X = _panStartTx + (cur.X - _panStartScreen.X);
                PlacementTranslate.Y = _panStartTy + (cur.Y - _panStartScreen.Y);
                return;
            }
            if (_draggingPlacementPin == null) return;
            if (_placementImgRect.IsEmpty) return;
            // canvasPos already accounts for the live RenderTransform — no manual divide needed
            var pos = e.GetPosition(PlacementCanvas);
            var norm = new Point2D(
                Math.Clamp((pos.X - _placementImgRect.X) / _placementImgRect.Width, 0, 1),
                Math.Clamp((pos.Y - _placementImgRect.Y) / _placementImgRect.Height, 0, 1));
            // Dragging writes the new position straight into the pin and moves its existing marker
            // without a rebuild.
            _draggingPlacementPin.ImagePositions[_placementViewType] = norm;
            PositionMarker(_draggingPlacementPin, norm);
        }

        private void PlacementViewport_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Each gesture ends only on its own button, releasing the capture taken when it began.
            if (_isPanningPlacement && e.ChangedButton == MouseButton.Middle)
            {
                _isPanningPlacement = false;
                PlacementViewport.ReleaseMouseCapture();
                e.Handled = true;
                return;
            }
            if (_draggingPlacementPin != null && e.ChangedButton == MouseButton.Left)
            {
                _draggingPlacementPin = null;
                PlacementViewport.ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        private void PlacementViewport_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_placementImgRect.IsEmpty) return;   // nothing to zoom into yet
            // Each wheel notch scales by 1.2 up or down, kept within 1x to 8x; at a limit the
            // wheel is swallowed without change.
            double factor = e.Delta > 0 ? 1.2 : 1.0 / 1.2;
            double newZoom = Math.Clamp(_placementZoom * factor, 1.0, 8.0);
            if (Math.Abs(newZoom - _placementZoom) < 0.0001) { e.Handled = true; return; }

            // Keep the image point under the cursor anchored.
            // New translate = mouse - oldCanvas * newZoom
            //              = mouse - (mouse - oldTranslate) * (newZoom / oldZoom)
            var mouse = e.GetPosition(PlacementViewport);
            // Worked example of the anchor rule: at 1x with no pan, zooming to 1.2x with the
            // pointer at x = 100 sets the translate to 100 − 100 × 1.2 = −20.
            double zoomRatio = newZoom / _placementZoom;
            PlacementTranslate.X = mouse.X - (mouse.X - PlacementTranslate.X) * zoomRatio;
            PlacementTranslate.Y = mouse.Y - (mouse.Y - PlacementTranslate.Y) * zoomRatio;
            _placementZoom = newZoom;
            PlacementScale.ScaleX = newZoom;
            PlacementScale.ScaleY = newZoom;
            // At exactly 1.0x, force translate back to origin so the image is pixel-fitted again
            if (newZoom <= 1.0001) { PlacementTranslate.X = 0; PlacementTranslate.Y = 0; }
            // Markers are rebuilt so their sizes follow the new zoom.
            RebuildPlacementMarkers();
            e.Handled = true;
        }

        private void ResetPlacementZoom_Click(object sender, RoutedEventArgs e)
        {
            // Marker sizes were set for the old zoom, so they are rebuilt at 1x.
            ResetPlacementTransform();
            RebuildPlacementMarkers();
        }

        private void ResetPlacementTransform()
        {
            _placementZoom = 1.0;
            // The null checks cover calls made before the named transforms are assigned.
            if (PlacementScale != null) { PlacementScale.ScaleX = 1.0; PlacementScale.ScaleY = 1.0; }
            if (PlacementTranslate != null) { PlacementTranslate.X = 0; PlacementTranslate.Y = 0; }
        }

        private void Favorite_Click(object sender, RoutedEventArgs e)
        {
            var libraryService = ConnectorLibraryService.Instance;
            var existing = libraryService.Connectors.FirstOrDefault(c => c.Id == _connector.Id);
            // Toggles the library's own instance when the connector is there; a connector not yet
            // in the library is toggled as a copy of the current working state.
            libraryService.ToggleFavorite(existing ?? CopyConnector(_connector));

            bool isFavorite = libraryService.FavoriteConnectors.Any(c => c.Id == _connector.Id);
            // The label reflects the library state after the toggle.
            FavoriteBtn.Content = isFavorite ? "Unfavorite" : "Favorite";
        }

        private void Duplicate_Click(object sender, RoutedEventArgs e)
        {
            // Builds the duplicate field by field with a new Id and a part number suffixed (Copy);
            // pin lists and placement dictionaries are rebuilt, image arrays are assigned by
            // reference, and the default view is this editor's current choice.
            var newConnector = new Connector
            {
                Id = Guid.NewGuid(),
                PartNumber = _connector.PartNumber + " (Copy)",
                Manufacturer = _connector.Manufacturer,
                Description = _connector.Description,
                Type = _connector.Type,
                Gender = _connector.Gender,
                Positions = _connector.Positions,
                Rows = _connector.Rows,
                Pitch = _connector.Pitch,
                IsSealed = _connector.IsSealed,
                MountingType = _connector.MountingType,
                VoltageRating = _connector.VoltageRating,
                CurrentRating = _connector.CurrentRating,
                Material = _connector.Material,
                Color = _connector.Color,
                Datasheet = _connector.Datasheet,
                OperatingTemp = _connector.OperatingTemp != null
                    ? new TemperatureRange { Min = _connector.OperatingTemp.Min, Max = _connector.OperatingTemp.Max }
                    : null,
                OriginDefault = _connector.OriginDefault,
                OriginFront = _connector.OriginFront,
                OriginSide = _connector.OriginSide,
                OriginIsometric = _connector.OriginIsometric,
                ImageData = _connector.ImageData,
                FrontImageData = _connector.FrontImageData,
                SideImageData = _connector.SideImageData,
                IsometricImageData = _connector.IsometricImageData,
                DefaultImageView = _defaultImageView,
                WireEntrySide = _connector.WireEntrySide,
                WireEntrySideFront = _connector.WireEntrySideFront,
                WireEntrySideSide = _connector.WireEntrySideSide,
                WireEntrySideIsometric = _connector.WireEntrySideIsometric,
                FrontIsFaceView = _connector.FrontIsFaceView,
                UsePinDiagramOnSchematic = _connector.UsePinDiagramOnSchematic,
                PinConfiguration = _connector.PinConfiguration?.Select(p => new ConnectorPin
                {
                    Number = p.Number,
                    Name = p.Name,
                    Type = p.Type,
                    Direction = p.Direction,
                    Description = p.Description,
                    LayoutRow = p.LayoutRow,
                    LayoutColumn = p.LayoutColumn,
                    WidthScale = p.WidthScale,
                    HeightScale = p.HeightScale,
                    ImagePositions = p.ImagePositions != null
                        ? new Dictionary<string, Point2D>(p.ImagePositions)
                        : null
                }).ToList()
            };

            // The copy opens in a nested modal editor owned by this window's owner; it reaches the
            // library only if saved there.
            var newWindow = new ConnectorEditorWindow(newConnector) { Owner = Owner };
            newWindow.ShowDialog();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var result = ThemedMessageBox.Show(
                $"Are you sure you want to delete connector '{_connector.PartNumber}'?\n\nThis cannot be undone.",
                "Delete Connector", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            // Only a Yes answer deletes: the library entry is removed if present, the library is
            // saved, and the deletion is passed to the sync service.
            if (result == MessageBoxResult.Yes)
            {
                var libraryService = ConnectorLibraryService.Instance;
                var connectorToRemove = libraryService.Connectors.FirstOrDefault(c => c.Id == _connector.Id);
                if (connectorToRemove != null)
                    libraryService.Connectors.Remove(connectorToRemove);
                libraryService.Save();
                FirestoreSyncService.Instance.DeleteConnectorAsync(_connector.Id);

                WasDeleted = true;
                WasSaved = true; // So the caller refreshes its list
                Close();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!SaveConnectorChanges()) return;
            // DialogResult is set only after a successful save, so a failed validation keeps the
            // window open.
            DialogResult = true;
            Close();
        }

        private void ApplyConnector_Click(object sender, RoutedEventArgs e)
        {
            SaveConnectorChanges();
        }

        private bool SaveConnectorChanges()
        {
            // Checks run in order part number, row count, then pending pin edits; each failure
            // shows where to fix it and returns before any field is written.
            if (string.IsNullOrWhiteSpace(PartNumberBox.Text))
            {
                ThemedMessageBox.Show("Part number is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                PartNumberBox.Focus();
                return false;
            }
            if (!ValidatePinRows(out int rows))
            {
                PinConfigurationTab.IsSelected = true;
                PinRowsBox.Focus();
                return false;
            }
            if (!CommitPendingPinEdit())
            {
                PinConfigurationTab.IsSelected = true;
                return false;
            }
            TryGetPinRowCount(out rows);

            _connector.DefaultImageView = _defaultImageView;
            // The part number is normalised by the library's duplicate rules before it is stored.
            _connector.PartNumber = ConnectorLibraryDuplicates.CanonicalPartNumber(PartNumberBox.Text);
            _connector.Manufacturer = ManufacturerBox.Text.Trim();
            _connector.Description = DescriptionBox.Text.Trim();
            _connector.Type = (TypeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
            _connector.Gender = (GenderCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
            _connector.Positions = PositionsBox.Text.Trim();
            _connector.IsSealed = SealedCheck.IsChecked == true;
            _connector.UsePinDiagramOnSchematic = UsePinDiagramCheck.IsChecked == true;
            // Same null-or-false encoding as FrontIsFaceCheck_Click.
            _connector.FrontIsFaceView = FrontIsFaceCheck.IsChecked == true ? null : false;
            _connector.Rows = rows;

            // Numeric fields parse with the current culture; text that does not parse leaves the
            // previous value, so clearing a box does not clear the stored number.
            if (double.TryParse(PitchBox.Text, out double pitch))
                _connector.Pitch = pitch;
            if (int.TryParse(VoltageBox.Text, out int voltage))
                _connector.VoltageRating = voltage;
            if (double.TryParse(CurrentBox.Text, out double current))
                _connector.CurrentRating = current;

            _connector.Material = MaterialBox.Text.Trim();
            _connector.Color = ColorBox.Text.Trim();
            _connector.MountingType = (MountingCombo.SelectedItem as ComboBoxItem)?.Content?.ToString();
            _connector.Datasheet = DatasheetBox.Text.Trim();

            // The temperature range is replaced only when both ends parse.
            if (double.TryParse(TempMinBox.Text, out double tempMin) && double.TryParse(TempMaxBox.Text, out double tempMax))
            {
                _connector.OperatingTemp = new TemperatureRange { Min = tempMin, Max = tempMax };
            }

            // The pin list is rebuilt from PinItems, reading Direction and Description from the
            // previous list before it is replaced.
            _connector.PinConfiguration = BuildPinConfiguration();

            // The persisted object is a separate copy, so later edits in this window do not change
            // what was saved or passed to Applied.
            var savedConnector = CopyConnector(_connector);
            _persistConnector(savedConnector);
            _savedConnector = savedConnector;

            WasSaved = true;
            // After the first save the window treats the connector as existing: Delete appears and
            // the title drops New.
            _isNewConnector = false;
            DeleteBtn.Visibility = Visibility.Visible;
            HeaderPartNumber.Text = savedConnector.PartNumber;
            HeaderManufacturer.Text = savedConnector.Manufacturer;
            UpdateWindowTitle();
            CancelButton.Content = "Close";
            CancelButton.ToolTip = "Close without saving changes made since the last Apply.";
            ApplyStatus.Text = $"Last applied {DateTime.Now:t}";
            // Applied hands the saved copy to listeners while this window stays open.
            Applied?.Invoke(savedConnector);
            return true;
        }

        private static Connector CopyConnector(Connector connector)
        {
            // Deep copy by a JSON round trip with Newtonsoft.Json; only what serialises survives
            // the copy.
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(connector);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Connector>(json)!;
        }

        private static void SaveConnectorToLibrary(Connector connector)
        {
            var libraryService = ConnectorLibraryService.Instance;
            // Matches by Id: an unknown Id is appended, a known one is replaced at its index.
            var existing = libraryService.Connectors.FirstOrDefault(c => c.Id == connector.Id);

            if (existing == null)
            {
                libraryService.Connectors.Add(connector);
            }
            else
            {
                // Replace in place so the library keeps the connector's position.
                int originalIndex = libraryService.Connectors.IndexOf(existing);
                libraryService.Connectors[originalIndex] = connector;
            }

            // Keep favourite and recent copies current too.
            foreach (var collection in new[]
            {
                libraryService.FavoriteConnectors,
                libraryService.RecentConnectors
            })
            {
                // Favourite and recent entries with the same Id are replaced too, so all three
                // lists hold the saved object.
                for (int i = 0; i < collection.Count; i++)
                    if (collection[i].Id == connector.Id) collection[i] = connector;
            }

            libraryService.Save();
        }

        private List<ConnectorPin> BuildPinConfiguration()
        {
            var originalPins = _connector.PinConfiguration;
            return PinItems.Select(p =>
            {
                // Direction and Description are not edited here, so they are carried over from the
                // pin with the same Id, defaulting to Bidirectional and null for new pins.
                var original = originalPins?.FirstOrDefault(op => op.Id == p.Id);
                // Cells are saved only for a custom layout; null cells load as -1 and lead to
                // auto-arrange next time. Empty placement maps are saved as null.
                return new ConnectorPin
                {
                    Id = p.Id,
                    Number = p.Number,
                    Name = p.Name,
                    Type = ParsePinType(p.PinType),
                    Direction = original?.Direction ?? PinDirection.Bidirectional,
                    Description = original?.Description,
                    LayoutRow = _hasCustomPinLayout ? p.LayoutRow : null,
                    LayoutColumn = _hasCustomPinLayout ? p.LayoutColumn : null,
                    WidthScale = p.WidthScale,
                    HeightScale = p.HeightScale,
                    ImagePositions = p.ImagePositions.Count > 0
                        ? new Dictionary<string, Point2D>(p.ImagePositions)
                        : null
                };
            }).ToList();
        }

        private bool CommitPendingPinEdit()
        {
            // With nothing selected there is nothing to commit.
            var selectedPins = SelectedPins();
            if (selectedPins.Count == 0) return true;
            // Number and name come from the edit boxes only for a single selection, matching when
            // those boxes are shown; type and sizes go to every selected pin.
            if (selectedPins.Count == 1)
            {
                selectedPins[0].Number = PinNumberEdit.Text;
                selectedPins[0].Name = PinNameEdit.Text;
            }
            ApplySelectedPinProperties(selectedPins);
            return true;
        }
    }
}
