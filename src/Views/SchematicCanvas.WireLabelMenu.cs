/*
 * Builds the interactive pieces of the schematic canvas that belong to wire labels, splices and
 * the ribbon edit tools. A per-label context menu rotates, restyles, aligns or deletes labels, and
 * each change saves an undo state before it edits the model and redraws with RefreshCanvas.
 * Alignment works in world coordinates: it rebuilds where each selected label is drawn from its
 * wire segment and frame offset, then shifts labels by the difference. The automatic wire-id and
 * info badges and the splice markers are drawn straight into their canvas layers. The badges'
 * mouse handlers store drag state in shared fields that the canvas's own move and release handling
 * picks up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;
#pragma warning disable CA1416
namespace IxdeLor.Views
{
    public partial class SchematicCanvas : UserControl
    {
        /// <summary>
        /// The menu is built for one label, but the rotate actions work on whatever
        /// GetLabelActionTargets returns. Display mode, font and single delete touch only this
        /// label.
        /// </summary>
        ContextMenu CreateWireLabelContextMenu(WireConnection wire, WireLabel label)
        {
            var menu = new ContextMenu();

            var rotateCw = new MenuItem { Header = "Rotate 90° CW" };
            // Each rotate or reset handler runs the same way: save undo, change the targets,
            // redraw, then run overlap resolution on the same target list. Rotation is added to
            // and never wrapped, so four clicks leave 360 rather than 0.
            rotateCw.Click += (_, _) =>
            {
                _viewModel?.SaveUndoState();
                var targets = GetLabelActionTargets(wire, label);
                foreach (var (_, tLabel) in targets)
                    tLabel.Rotation += 90.0;
                RefreshCanvas();
                ResolveLabelOverlapsAfterRotate(targets);
            };
            menu.Items.Add(rotateCw);

            var rotateCcw = new MenuItem { Header = "Rotate 90° CCW" };
            rotateCcw.Click += (_, _) =>
            {
                _viewModel?.SaveUndoState();
                var targets = GetLabelActionTargets(wire, label);
                foreach (var (_, tLabel) in targets)
                    tLabel.Rotation -= 90.0;
                RefreshCanvas();
                ResolveLabelOverlapsAfterRotate(targets);
            };
            menu.Items.Add(rotateCcw);

            var resetRotation = new MenuItem { Header = "Reset Rotation" };
            resetRotation.Click += (_, _) =>
            {
                _viewModel?.SaveUndoState();
                var targets = GetLabelActionTargets(wire, label);
                foreach (var (_, tLabel) in targets)
                    tLabel.Rotation = 0;
                RefreshCanvas();
                ResolveLabelOverlapsAfterRotate(targets);
            };
            menu.Items.Add(resetRotation);

            menu.Items.Add(new Separator());

            var displayModeMenu = new MenuItem { Header = "Display Mode" };
            // One checkable item per enum value, with the label's current mode shown as checked.
            // Picking one sets the mode on this label alone.
            foreach (var mode in Enum.GetValues<WireLabelDisplayMode>())
            {
                var modeItem = new MenuItem
                {
                    Header = mode.ToString(),
                    IsCheckable = true,
                    IsChecked = label.DisplayMode == mode
                };
                var capturedMode = mode;
                modeItem.Click += (_, _) =>
                {
                    _viewModel?.SaveUndoState();
                    label.DisplayMode = capturedMode;
                    RefreshCanvas();
                };
                displayModeMenu.Items.Add(modeItem);
            }
            menu.Items.Add(displayModeMenu);

            var editFont = new MenuItem { Header = "Edit Font..." };
            editFont.Click += (_, _) =>
            {
                var dlg = new LabelFontDialog(label.FontFamily, label.FontSize, label.FontWeight)
                {
                    Owner = Window.GetWindow(this)
                };
                // ShowDialog returns a nullable bool, so a null result counts as a cancel. The
                // undo state is saved only after the dialog is accepted, so cancelling leaves no
                // undo entry.
                if (dlg.ShowDialog() == true)
                {
                    _viewModel?.SaveUndoState();
                    label.FontFamily = dlg.SelectedFontFamily;
                    label.FontSize   = dlg.SelectedFontSize;
                    label.FontWeight = dlg.SelectedFontWeight;
                    RefreshCanvas();
                }
            };
            menu.Items.Add(editFont);

            menu.Items.Add(new Separator());

            // The selection is read when the menu is built, not when an item is clicked. The
            // delete header and the delete handler both use this captured snapshot. The label
            // counts as multi-selected only if more than one label is selected and this label is
            // one of them.
            var selectedCount = _viewModel?.SelectedWireLabelIds.Count ?? 0;
            var isMultiSelected = selectedCount > 1 && _viewModel?.SelectedWireLabelIds.Contains(label.Id) == true;
            if (isMultiSelected && _viewModel != null)
            {
                menu.Items.Add(new Separator());
                var alignMenu = new MenuItem { Header = $"Align {selectedCount} Labels" };

                // Each align item passes a mode string that must match a case in
                // AlignSelectedWireLabels. A string with no matching case changes nothing except
                // triggering a redraw.
                void AddAlignItem(string header, string alignMode)
                {
                    var alignItem = new MenuItem { Header = header };
                    alignItem.Click += (_, _) => AlignSelectedWireLabels(alignMode);
                    alignMenu.Items.Add(alignItem);
                }

                AddAlignItem("Align Left", "Left");
                AddAlignItem("Align Center", "Center");
                AddAlignItem("Align Right", "Right");
                alignMenu.Items.Add(new Separator());
                AddAlignItem("Align Top", "Top");
                AddAlignItem("Align Middle", "Middle");
                AddAlignItem("Align Bottom", "Bottom");
                alignMenu.Items.Add(new Separator());
                AddAlignItem("Distribute Evenly", "Distribute");

                menu.Items.Add(alignMenu);
                menu.Items.Add(new Separator());
            }
            else
            {
                menu.Items.Add(new Separator());
            }

            var deleteItem = new MenuItem
            {
                Header = isMultiSelected ? $"Delete {selectedCount} Labels" : "Delete Label"
            };
            deleteItem.Click += (_, _) =>
            {
                _viewModel?.SaveUndoState();
                // With a multi-selection, the handler removes every label on every wire whose id
                // is selected, then clears the selection so no stale ids remain. Otherwise it
                // removes only this label from its own wire.
                if (isMultiSelected && _viewModel != null)
                {
                    foreach (var w in _viewModel.Wires)
                    {
                        w.Labels.RemoveAll(l => _viewModel.SelectedWireLabelIds.Contains(l.Id));
                    }
                    _viewModel.SelectedWireLabelIds.Clear();
                }
                else
                {
                    wire.Labels.Remove(label);
                }
                RefreshCanvas();
            };
            menu.Items.Add(deleteItem);

            return menu;
        }

        /// <summary>
        /// Needs at least two selected labels. The undo state is saved before the labels are
        /// checked for valid segments, so the later early return can still leave an undo entry
        /// behind.
        /// </summary>
        void AlignSelectedWireLabels(string mode)
        {
            if (_viewModel == null || _viewModel.SelectedWireLabelIds.Count < 2) return;

            _viewModel.SaveUndoState();

            var visualInfos = new List<(WireLabel Label, WireConnection Wire, double VisX, double VisY)>();
            foreach (var wire in _viewModel.Wires)
            {
                foreach (var label in wire.Labels)
                {
                    // A label is used only if its segment index names a real segment, from 0 to
                    // Waypoints.Count − 2. Labels that fail the check are skipped and do not move.
                    if (_viewModel.SelectedWireLabelIds.Contains(label.Id) && label.SegmentIndex >= 0 && label.SegmentIndex < wire.Waypoints.Count - 1)
                    {
                        var wp0 = wire.Waypoints[label.SegmentIndex];
                        var wp1 = wire.Waypoints[label.SegmentIndex + 1];
                        // The drawn position is the point a fraction t along the segment plus the
                        // frame offset. For example, a segment from (0,0) to (100,0) with t = 0.25
                        // gives (25,0), and a frame offset of (5,−10) makes it (30,−10).
                        var t = label.PositionT;
                        var midX = wp0.X + (wp1.X - wp0.X) * t;
                        var midY = wp0.Y + (wp1.Y - wp0.Y) * t;
                        var frame = WireLabelFrame.WorldOffset(wire, label);
                        var visX = midX + frame.X;
                        var visY = midY + frame.Y;
                        visualInfos.Add((label, wire, visX, visY));
                    }
                }
            }

            // After filtering, fewer than two usable labels means there is nothing to align
            // against.
            if (visualInfos.Count < 2) return;

            switch (mode)
            {
                case "Left":
                    // Each label is shifted by the difference between the target and its own drawn
                    // X. With drawn Xs of 30 and 70, minX is 30, so the shifts are 0 and −40.
                    // Center and Right work the same way with the average and the maximum, and the
                    // vertical cases do the same along Y.
                    var minX = visualInfos.Min(l => l.VisX);
                    foreach (var (label, wireConn, visX, _) in visualInfos)
                    {
                        ShiftWorld(wireConn, label, minX - visX, 0);
                    }
                    break;
                case "Center":
                    var avgX = visualInfos.Average(l => l.VisX);
                    foreach (var (label, wireConn, visX, _) in visualInfos)
                    {
                        ShiftWorld(wireConn, label, avgX - visX, 0);
                    }
                    break;
                case "Right":
                    var maxX = visualInfos.Max(l => l.VisX);
                    foreach (var (label, wireConn, visX, _) in visualInfos)
                    {
                        ShiftWorld(wireConn, label, maxX - visX, 0);
                    }
                    break;
                case "Top":
                    var minY = visualInfos.Min(l => l.VisY);
                    foreach (var (label, wireConn, _, visY) in visualInfos)
                    {
                        ShiftWorld(wireConn, label, 0, minY - visY);
                    }
                    break;
                case "Middle":
                    var avgY = visualInfos.Average(l => l.VisY);
                    foreach (var (label, wireConn, _, visY) in visualInfos)
                    {
                        ShiftWorld(wireConn, label, 0, avgY - visY);
                    }
                    break;
                case "Bottom":
                    var maxY = visualInfos.Max(l => l.VisY);
                    foreach (var (label, wireConn, _, visY) in visualInfos)
                    {
                        ShiftWorld(wireConn, label, 0, maxY - visY);
                    }
                    break;
                case "Distribute":
                    // Distribute works on each wire separately and spreads its labels along the
                    // wire instead of across the canvas. A wire with only one selected label is
                    // left alone.
                    var grouped = visualInfos.GroupBy(l => l.Wire.Id);
                    foreach (var group in grouped)
                    {
                        var sorted = group.OrderBy(l => l.Label.PositionT).ToList();
                        if (sorted.Count >= 2)
                        {
                            // The positions fill the fractions 0.05 to 0.95 at equal steps. With
                            // three labels the spacing is 0.225 and the positions become 0.275,
                            // 0.5 and 0.725, kept in their current PositionT order. SegmentIndex
                            // is not changed, so each label stays on its own segment.
                            var spacing = 0.9 / (sorted.Count + 1);
                            for (int i = 0; i < sorted.Count; i++)
                            {
                                var item = sorted[i];
                                item.Label.PositionT = 0.05 + spacing * (i + 1);
                                // Clearing the offset and marking it as wire-frame puts each
                                // distributed label right on its new point along the wire.
                                item.Label.Offset = new Point2D(0, 0);
                                item.Label.OffsetInWireFrame = true;
                            }
                        }
                    }
                    break;
            }
            RefreshCanvas();
        }
        void DrawAutoWireLabel(WireConnection wire)
        {
            // A wire with fewer than two waypoints has no first segment to anchor the badges, so
            // nothing is drawn.
            if (wire.Waypoints.Count < 2) return;

            var wp0 = wire.Waypoints[0];
            var wp1 = wire.Waypoints[1];

            // Position near the start of the wire
            var x = (wp0.X + wp1.X) / 2.0 - 10;
            // The anchor is the midpoint of the first segment shifted left 10 and up 15. Waypoints
            // (0,0) and (40,20) give an anchor of (10,−5).
            var y = (wp0.Y + wp1.Y) / 2.0 - 15;

            // The wire id label and the info label each carry their own offset.
            var (wireOffset, infoOffset) = WireLabelFrame.AutoWorldOffsets(wire);

            var wireFormLeft = x + wireOffset.X;
            var wireFormTop = y + wireOffset.Y;

            // Four-argument brushes are ARGB and three-argument ones are RGB. SizeAll advertises
            // that the badge can be dragged.
            var border = new Border
            {
                Background = GetCachedBrush(166, 255, 255, 255), // white at ~65% opacity
                BorderBrush = GetCachedBrush(26, 0, 0, 0),       // black at ~10% opacity
                BorderThickness = new Thickness(0.5),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(3, 1, 3, 1),
                Cursor = Cursors.SizeAll,
                Child = new CanvasText
                {
                    Text = wire.WireId,
                    FontSize = 9,
                    Foreground = GetCachedBrush(91, 155, 213),
                    FontWeight = FontWeights.SemiBold
                }
            };

            border.MouseDown += (s, e) =>
            {
                // Only a left-button press starts anything. Any other button falls through
                // unhandled.
                if (e.LeftButton != MouseButtonState.Pressed) return;
                var pos = e.GetPosition(DrawingCanvas);

                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
                {
                    // Alt+drag: reposition just this annotation.
                    _isDraggingAutoWireLabel = true;
                    _dragAutoWireLabelWire = wire;
                    _autoWireLabelDragStart = pos;
                    // The offset at drag start is kept so the drag can be computed relative to
                    // where it began. Instead of saving undo now, the handler sets a pending flag,
                    // so a click that never moves does not need to record anything. Capturing the
                    // mouse on DrawingCanvas sends later move and release events to the canvas
                    // even if the pointer leaves the badge.
                    _autoWireLabelOriginalOffset = wire.LabelOffset;
                    _dragAutoWireLabelElement = s as FrameworkElement;
                    _labelDragUndoPending = true;
                    DrawingCanvas.CaptureMouse();
                    e.Handled = true;
                }
                else if (BeginWireSegmentDrag(wire, pos))
                {
                    // Plain drag: grab the wire's segment near the cursor and move it.
                    RefreshCanvas();
                    e.Handled = true;
                }
            };

            Canvas.SetLeft(border, wireFormLeft);
            Canvas.SetTop(border, wireFormTop);
            WireLabelsLayer.Children.Add(border);

            // Info label (Signal / Gauge / Function)
            var infoParts = new List<string>();
            // Empty or null fields are left out. If all three are empty, no info badge is drawn.
            if (!string.IsNullOrEmpty(wire.Signal)) infoParts.Add(wire.Signal);
            if (!string.IsNullOrEmpty(wire.Gauge)) infoParts.Add(wire.Gauge);
            if (!string.IsNullOrEmpty(wire.Function)) infoParts.Add(wire.Function);

            if (infoParts.Count > 0)
            {
                // Parts are joined with " / ", so only Signal and Gauge set gives "Signal /
                // Gauge", with no stray separator.
                var infoText = string.Join(" / ", infoParts);
                var infoLeft = x + infoOffset.X;
                // The info badge sits 14 units below the shared anchor, and its own offset is
                // added on top.
                var infoTop = y + 14 + infoOffset.Y;

                var infoBorder = new Border
                {
                    Background = GetCachedBrush(166, 255, 255, 255),
                    BorderBrush = GetCachedBrush(26, 0, 0, 0),
                    BorderThickness = new Thickness(0.5),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(3, 1, 3, 1),
                    Cursor = Cursors.SizeAll,
                    Child = new CanvasText
                    {
                        Text = infoText,
                        FontSize = 9,
                        Foreground = GetCachedBrush(102, 102, 102),
                        FontStyle = FontStyles.Italic
                    }
                };

                infoBorder.MouseDown += (s, e) =>
                {
                    if (e.LeftButton != MouseButtonState.Pressed) return;
                    var pos = e.GetPosition(DrawingCanvas);
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
                    {
                        // This mirrors the wire-id drag but writes to the attribute-label fields
                        // and starts from AttributeLabelOffset. That lets the two badges be moved
                        // on their own.
                        _isDraggingAttrLabel = true;
                        _dragAttrLabelWire = wire;
                        _attrLabelDragStart = pos;
                        _attrLabelOriginalOffset = wire.AttributeLabelOffset;
                        _dragAttrLabelElement = s as FrameworkElement;
                        _labelDragUndoPending = true;
                        DrawingCanvas.CaptureMouse();
                        e.Handled = true;
                    }
                    else if (BeginWireSegmentDrag(wire, pos))
                    {
                        RefreshCanvas();
                        e.Handled = true;
                    }
                };

                Canvas.SetLeft(infoBorder, infoLeft);
                Canvas.SetTop(infoBorder, infoTop);
                WireLabelsLayer.Children.Add(infoBorder);
            }
        }
        void DrawSplice(SchematicSplice splice)
        {
            // A transparent background, unlike a null one, makes the whole 20×20 square
            // hit-testable, so the splice is easy to click.
            var sc = new Canvas
            {
                Background = Brushes.Transparent,
                Width      = 20,
                Height     = 20
            };

            // Subtracting half the size centres the square on the splice position.
            Canvas.SetLeft(sc, splice.Position.X - 10);
            Canvas.SetTop (sc, splice.Position.Y - 10);

            var dot = new Ellipse { Width = 12, Height = 12,
                                    Fill = Brushes.Black, Stroke = Brushes.Black,
                                    StrokeThickness = 1 };
            // A 12-unit dot inset by 4 sits in the centre of the 20-unit square.
            Canvas.SetLeft(dot, 4);
            Canvas.SetTop (dot, 4);
            sc.Children.Add(dot);

            if (!string.IsNullOrEmpty(splice.Name))
            {
                var lbl = new CanvasText
                {
                    Text = splice.Name, FontSize = 9,
                    Foreground = Brushes.Black
                };
                // The name starts at the square's centre, moved by LabelOffset, whose Width and
                // Height are used as X and Y shifts.
                Canvas.SetLeft(lbl, 10 + splice.LabelOffset.Width);
                Canvas.SetTop (lbl, 10 + splice.LabelOffset.Height);
                sc.Children.Add(lbl);
            }

            // The tag lets code that finds this element on SplicesLayer map it back to its model
            // object.
            sc.Tag = splice;
            SplicesLayer.Children.Add(sc);
        }
        // --- Edit tools (Delete / Rotate / Duplicate) ---
        // In the ribbon these perform on the CURRENT SELECTION (Select → choose
        // elements → Rotate/Duplicate/Delete), rather than becoming a click-mode.

        public static bool IsEditTool(string? tool)
            => tool == DeleteTool || tool == RotateTool || tool == DuplicateTool;

        /// <summary>
        /// Ribbon entry point for Delete/Rotate/Duplicate. Performs on the current
        /// selection when there is one; otherwise switches to that tool's click-mode.
        /// </summary>
        public void ActivateEditTool(string tool)
        {
            // A non-edit tool name or a missing view model does nothing at all. When the schematic
            // is release-locked, the tool falls back to Select without acting on anything.
            if (!IsEditTool(tool) || _viewModel == null) return;
            if (IsReleaseLocked) { SetTool("Select"); return; }

            if (HasEditingSelection)
            {
                PerformEditTool(tool);
                SetTool("Select");      // drop back to Select after the action
            }
            else
            {
                SetTool(tool);           // no selection → click an element to act on it
            }
        }

        /// <summary>
        /// Counts both the single-selection properties and every multi-selection id set, plus the
        /// canvas's own selected image id. Any one of them is enough to act on directly.
        /// </summary>
        bool HasEditingSelection =>
            _viewModel != null &&
            (_viewModel.SelectedSymbol != null || _viewModel.SelectedWire != null ||
             _viewModel.SelectedSymbolIds.Count > 0 || _viewModel.SelectedWireIds.Count > 0 ||
             _viewModel.SelectedAnnotationIds.Count > 0 || _viewModel.SelectedImageIds.Count > 0 ||
             _viewModel.SelectedDimensionIds.Count > 0 || _viewModel.SelectedWireLabelIds.Count > 0 ||
             _selectedImageId.HasValue);

        /// <summary>
        /// Combines the multi-selection ids with the single selected symbol, and the HashSet drops
        /// the duplicate when they overlap. The result is a new set, so callers can change it
        /// without touching the selection. It uses the null-forgiving operator, so callers must
        /// check that _viewModel is not null first.
        /// </summary>
        HashSet<Guid> EditingSymbolIds()
        {
            var ids = new HashSet<Guid>(_viewModel!.SelectedSymbolIds);
            if (_viewModel.SelectedSymbol != null) ids.Add(_viewModel.SelectedSymbol.Id);
            return ids;
        }

        /// <summary>
        /// Works like EditingSymbolIds but for wires, merging SelectedWireIds with SelectedWire
        /// into a new set.
        /// </summary>
        HashSet<Guid> EditingWireIds()
        {
            var ids = new HashSet<Guid>(_viewModel!.SelectedWireIds);
            if (_viewModel.SelectedWire != null) ids.Add(_viewModel.SelectedWire.Id);
            return ids;
        }
    }
}
