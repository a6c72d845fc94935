/*
 * Responds to mouse movement over the schematic by checking a series of mode flags held in fields
 * of this partial class, in a fixed priority order. Panning, shape, symbol, label, image,
 * dimension, annotation, wire-waypoint and wire-segment drags, the resizes and placement previews
 * each return once handled, so the first active one wins. The wire preview, pin hover, selection
 * rectangle, marquee zoom, dimension preview and paint-drag blocks do not return and can all run
 * in the same move. Most drags compute the new model position as the recorded original plus the
 * total offset from the drag start, so rounding does not build up across events. The screen is
 * then updated by moving existing elements, and the full RefreshCanvas redraw is kept for changes
 * that the direct moves cannot express. Several drags take their undo snapshot on the first real
 * movement rather than on the button press.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views;

public partial class SchematicCanvas : UserControl
{
    /// <summary>
    /// Mouse-move handler for the canvas. The order of the mode checks below is significant: an
    /// earlier branch that returns hides every later one for that event.
    /// </summary>
    private void Canvas_MouseMove(object sender, MouseEventArgs e)
    {
        // Pan
        if (_isPanning)
        {
            // Measured in this control's coordinates rather than DrawingCanvas's, so the pan is
            // taken in the control's own space and not in the transformed drawing space. The total
            // offset from _lastMousePosition is added to _panStart, so both must hold the values
            // from the press; neither is updated here.
            var delta = e.GetPosition(this) - _lastMousePosition;
            PanTransform.X = _panStart.X + delta.X;
            PanTransform.Y = _panStart.Y + delta.Y;
            // Returning here skips the coordinate readout and every other mode for as long as a
            // pan is active.
            return;
        }

        // Keep the edge autoscroller in sync with the mouse position while
        // the button is held or a wire is being drawn; otherwise stop it.
        if (e.LeftButton == MouseButtonState.Pressed || _isDrawingWire)
            EdgeScroller.Update(e.GetPosition(this), new Size(ActualWidth, ActualHeight));
        else
            EdgeScroller.Stop();

        // From here on, positions are in DrawingCanvas (schematic) coordinates, which all the
        // model objects use.
        var pos = e.GetPosition(DrawingCanvas);
        var snapped = SnapToGrid(pos);
        // F0 rounds to whole units for display, so a snapped X of 12.6 shows as 13.
        CoordinateDisplay.Text = $"X: {snapped.X:F0}, Y: {snapped.Y:F0}";

        // Shape tool drag preview
        if (_isDrawingShape)
        {
            // Uses SnapToGridAlways rather than SnapToGrid. There is no return, so the later
            // checks still run while the shape is previewed.
            UpdateShapePreview(SnapToGridAlways(pos));
        }

        // Shape drag
        if (_isDraggingShape && _dragShape != null)
        {
            // The total cursor offset is snapped one axis at a time by zeroing the other
            // component. Both ends shift by the same amount from the stored originals, so the
            // shape keeps its size and is never shifted twice.
            var delta = new Point(pos.X - _shapeDragStart.X, pos.Y - _shapeDragStart.Y);
            var newDx = SnapToGrid(new Point(delta.X, 0)).X;
            var newDy = SnapToGrid(new Point(0, delta.Y)).Y;
            _dragShape.Start = new Point2D(_shapeOrigStart.X + newDx, _shapeOrigStart.Y + newDy);
            _dragShape.End = new Point2D(_shapeOrigEnd.X + newDx, _shapeOrigEnd.Y + newDy);

            // Move visual directly via RenderTransform - no re-render
            if (_dragShapeVisual != null)
                _dragShapeVisual.RenderTransform = new TranslateTransform(newDx, newDy);
            return;
        }

        // Symbol drag
        if (_isDragging && _dragSymbol != null)
        {
            // Raw, unsnapped offset from the press point. It is used both for the engage threshold
            // and, in the single-symbol path, as the drag delta.
            var delta = new Point(pos.X - _dragStart.X, pos.Y - _dragStart.Y);

            // 4-px threshold before any visible response, so the
            // jitter of a double-click is not read as a micro-drag.
            if (!_symbolDragEngaged)
            {
                // The drag engages only once either axis reaches 4 units. For example, an offset
                // of (3, 3) is ignored, but (4, 0) engages. After engaging, the flag stays set, so
                // later small offsets still move the symbol.
                if (Math.Abs(delta.X) < 4 && Math.Abs(delta.Y) < 4)
                    return;
                _symbolDragEngaged = true;
            }

            // 8 ms minimum gap between intra-drag redraws, so rapid
            // mouse events don't saturate the dispatcher with unpainted work.
            int now = Environment.TickCount;
            // Environment.TickCount is in milliseconds. Int subtraction still gives the small
            // elapsed value when the counter wraps. An event arriving within 8 ms of the last
            // applied one is dropped outright, so its position shows only when a later event is
            // applied.
            if (now - _lastDragMoveTick < 8) return;
            _lastDragMoveTick = now;

            // The group path is taken when more than one symbol has a recorded start position, or
            // when any wire has recorded waypoints, even if only one symbol is dragged. Otherwise
            // the single-symbol path below runs.
            if (_viewModel != null && (_multiDragInitialPositions.Count > 1 || _multiDragInitialWireWaypoints.Count > 0))
            {
                // Redraw ONLY what changed - moved symbols,
                // wire endpoints, and selected visuals.
                var multiDelta = new Point(pos.X - _dragStart.X, pos.Y - _dragStart.Y);
                // The group delta is snapped per axis in the same way as the shape drag. Every
                // item below is placed at its own original position plus this one delta, which
                // keeps the group's relative layout.
                var multiDeltaSnapped = SnapToGrid(new Point(multiDelta.X, 0));
                var multiDeltaY = SnapToGrid(new Point(0, multiDelta.Y));
                var multiDx = multiDeltaSnapped.X;
                var multiDy = multiDeltaY.Y;

                // Alignment is worked out only for the symbol under the cursor, which acts as the
                // pivot. The dragged ids are passed so they are not used as alignment targets. The
                // correction (adjusted minus pivot) is folded into the shared delta. For example,
                // a pivot at (100, 50) aligned to (102, 50) adds 2 to multiDx for every item.
                if (_dragSymbol != null && _multiDragInitialPositions.TryGetValue(_dragSymbol.Id, out var dragPivotInitial))
                {
                    var pivot = new Point(dragPivotInitial.X + multiDx, dragPivotInitial.Y + multiDy);
                    // Magnetic alignment — same treatment the
                    // single-symbol drag below gets.
                    var adjusted = ApplyPlacementAlignment(pivot, _multiDragInitialPositions.Keys);
                    multiDx += adjusted.X - pivot.X;
                    multiDy += adjusted.Y - pivot.Y;
                }

                // Apply absolute moves: initial + delta.
                if (_multiDragInitialWireWaypoints.Count > 0)
                {
                    // Each recorded wire is rebuilt from its start-of-drag waypoints plus the
                    // delta. A wire id no longer found is skipped. The loop stops at the shorter
                    // of the recorded and live waypoint lists, so a changed waypoint count cannot
                    // index past either list.
                    foreach (var kvp in _multiDragInitialWireWaypoints)
                    {
                        var wire = _viewModel.Wires.FirstOrDefault(wr => wr.Id == kvp.Key);
                        if (wire == null) continue;
                        for (int i = 0; i < kvp.Value.Count && i < wire.Waypoints.Count; i++)
                        {
                            wire.Waypoints[i] = new Point2D(kvp.Value[i].X + multiDx, kvp.Value[i].Y + multiDy);
                        }
                    }
                }

                // Symbols are moved after the waypoints. The old and new positions let
                // UpdateConnectedWireEndpoints shift attached wire ends. It is also given the ids
                // of wires whose waypoints were already moved as a whole above.
                foreach (var kvp in _multiDragInitialPositions)
                {
                    var sym = _viewModel.Symbols.FirstOrDefault(s => s.Id == kvp.Key);
                    if (sym == null) continue;
                    var oldPos = sym.Position;
                    sym.Position = new Point2D(kvp.Value.X + multiDx, kvp.Value.Y + multiDy);
                    UpdateConnectedWireEndpoints(sym, oldPos, sym.Position, _multiDragInitialWireWaypoints.Keys);
                }

                // Also move selected annotations, images, and dimensions by the same delta
                foreach (var annId in _viewModel.SelectedAnnotationIds)
                {
                    var ann = _viewModel.Annotations.FirstOrDefault(a => a.Id == annId);
                    if (ann != null)
                    {
                        // A start position is recorded the first time each selected annotation is
                        // seen during the drag, and later moves reuse it. This keeps the placement
                        // absolute, and an annotation selected mid-drag starts from wherever it
                        // was at that moment.
                        if (!_multiDragInitialAnnotationPositions.ContainsKey(annId))
                            _multiDragInitialAnnotationPositions[annId] = ann.Position;
                        var init = _multiDragInitialAnnotationPositions[annId];
                        ann.Position = new Point2D(init.X + multiDx, init.Y + multiDy);
                    }
                }

                // Images are looked up on the schematic data rather than the view model. When no
                // schematic is available, selected images simply stay put.
                var schematic = GetSchematicData();
                if (schematic != null)
                {
                    foreach (var imgId in _viewModel.SelectedImageIds)
                    {
                        var img = schematic.Images.FirstOrDefault(i => i.Id == imgId);
                        if (img != null)
                        {
                            if (!_multiDragInitialImagePositions.ContainsKey(imgId))
                                _multiDragInitialImagePositions[imgId] = img.Position;
                            var init = _multiDragInitialImagePositions[imgId];
                            img.Position = new Point2D(init.X + multiDx, init.Y + multiDy);
                        }
                    }
                }

                foreach (var dimId in _viewModel.SelectedDimensionIds)
                {
                    var dim = _viewModel.Dimensions.FirstOrDefault(d => d.Id == dimId);
                    if (dim != null)
                    {
                        if (!_multiDragInitialDimensionPositions.ContainsKey(dimId))
                            _multiDragInitialDimensionPositions[dimId] = (dim.Start, dim.End);
                        var init = _multiDragInitialDimensionPositions[dimId];
                        dim.Start = new Point2D(init.Start.X + multiDx, init.Start.Y + multiDy);
                        dim.End = new Point2D(init.End.X + multiDx, init.End.Y + multiDy);
                    }
                }

                // Selected wire labels move with the group, unless their wire is
                // already moving along with its waypoints.
                foreach (var wire in _viewModel.Wires)
                {
                    // Computed once per wire. A label on a wire whose waypoints are already in the
                    // drag set is skipped, because it rides along with those waypoints.
                    bool initialWp = _multiDragInitialWireWaypoints.ContainsKey(wire.Id);
                    foreach (var lbl in wire.Labels)
                    {
                        if (_viewModel.SelectedWireLabelIds.Contains(lbl.Id) && !initialWp)
                        {
                            if (!_multiDragInitialWireLabelOffsets.ContainsKey(lbl.Id))
                                _multiDragInitialWireLabelOffsets[lbl.Id] = WireLabelFrame.WorldOffset(wire, lbl);
                            var init = _multiDragInitialWireLabelOffsets[lbl.Id];
                            WireLabelFrame.SetWorldOffset(wire, lbl,
                                new Point2D(init.X + multiDx, init.Y + multiDy));
                        }
                    }
                }

                // Direct visual updates - no re-render! Move every dragged
                // symbol and the wires connected to it.
                foreach (var kvp in _multiDragInitialPositions)
                {
                    var sym = _viewModel.Symbols.FirstOrDefault(s => s.Id == kvp.Key);
                    if (sym != null)
                    {
                        // Each moved symbol's existing visual is repositioned. Then every wire
                        // touching it at either end is redrawn, so a wire between two dragged
                        // symbols is redrawn once for each.
                        MoveSymbolVisualDirect(sym);

                        foreach (var wire in _viewModel.Wires.Where(w =>
                            w.FromSymbolId == sym.Id || w.ToSymbolId == sym.Id))
                        {
                            UpdateWireVisualDirect(wire);
                        }
                    }
                }

                // Wires moved as a whole may not touch any dragged symbol, so they are redrawn
                // separately here.
                foreach (var wId in _multiDragInitialWireWaypoints.Keys)
                {
                    var wire = _viewModel.Wires.FirstOrDefault(wr => wr.Id == wId);
                    if (wire != null) UpdateWireVisualDirect(wire);
                }

                foreach (var annId in _viewModel.SelectedAnnotationIds)
                {
                    var ann = _viewModel.Annotations.FirstOrDefault(a => a.Id == annId);
                    if (ann != null) MoveAnnotationVisualDirect(ann);
                }

                // Runs after all wire visuals are updated, so twisted-pair groups are rebuilt from
                // the final wire shapes.
                RefreshDirtyTwistedPairGroups();
            }
            else
            {
                // Single symbol - apply
                var oldPos = _dragSymbol.Position;
                var dx = SnapToGrid(new Point(delta.X, 0)).X;
                var dy = SnapToGrid(new Point(0, delta.Y)).Y;
                // The snapped position is then passed through ApplyPlacementAlignment, excluding
                // the symbol itself, so it does not align to its own old position.
                var snappedPos = ApplyPlacementAlignment(
                    new Point(_dragOriginalPosition.X + dx, _dragOriginalPosition.Y + dy),
                    new[] { _dragSymbol.Id });
                _dragSymbol.Position = new Point2D(snappedPos.X, snappedPos.Y);
                UpdateConnectedWireEndpoints(_dragSymbol, oldPos, _dragSymbol.Position);

                // Direct visual updates - no re-render!
                MoveSymbolVisualDirect(_dragSymbol);
                // Only wires attached to the dragged symbol are redrawn, matching what
                // UpdateConnectedWireEndpoints can have changed.
                foreach (var wire in _viewModel!.Wires.Where(w => w.FromSymbolId == _dragSymbol.Id || w.ToSymbolId == _dragSymbol.Id))
                {
                    UpdateWireVisualDirect(wire);
                }

                RefreshDirtyTwistedPairGroups();
            }

            // Update placement preview
            UpdatePlacementPreview();
            return;
        }

        // Pin label drag
        if (_isDraggingPinLabel && _dragPinLabelSymbol != null && _dragPinLabel != null)
        {
            // The offset is measured from the press point and added to the saved original offset,
            // so each move sets the offset absolutely.
            var pinDx = pos.X - _pinLabelDragStart.X;
            var pinDy = pos.Y - _pinLabelDragStart.Y;
            // Microdrag threshold. Jitter between mouse-down and
            // mouse-up must not commit a new LabelOffset; the undo snapshot
            // is taken once the threshold is passed.
            if (!_pinLabelDragMovedPastThreshold)
            {
                // Unlike the symbol drag, this threshold uses the sum of both axes: an offset of
                // (2, 3) gives 5 and is compared with LabelDragThreshold. The single undo snapshot
                // is taken here, after the threshold is passed and before the first change to
                // LabelOffset.
                if (Math.Abs(pinDx) + Math.Abs(pinDy) < LabelDragThreshold) return;
                _pinLabelDragMovedPastThreshold = true;
                _viewModel?.SaveUndoState();
            }
            if (_dragPinLabelSymbol.Rotation != 0)
            {
                // Rotates the cursor offset by minus the symbol's rotation, turning a canvas
                // offset into the symbol's unrotated frame. For a rotation of 90 and an offset of
                // (10, 0), cos is 0 and sin is −1, giving (0, −10).
                double radians = -_dragPinLabelSymbol.Rotation * Math.PI / 180.0;
                double cos = Math.Cos(radians);
                double sin = Math.Sin(radians);
                var rotDx = pinDx * cos - pinDy * sin;
                var rotDy = pinDx * sin + pinDy * cos;
                pinDx = rotDx;
                pinDy = rotDy;
            }
            _dragPinLabel.LabelOffset = new Point2D(
                _pinLabelOriginalOffset.X + pinDx,
                _pinLabelOriginalOffset.Y + pinDy);
            if (_dragPinLabelElement != null)
            {
                // The element is placed at the base recorded for the drag plus the full offset,
                // not nudged by the latest mouse step.
                Canvas.SetLeft(_dragPinLabelElement, _pinLabelElementBase.X + _dragPinLabel.LabelOffset.X);
                Canvas.SetTop(_dragPinLabelElement, _pinLabelElementBase.Y + _dragPinLabel.LabelOffset.Y);
            }
            return;
        }

        // Component label drag (Designator / Value)
        if (_isDraggingComponentLabel && _dragLabelSymbol != null)
        {
            // Offset from the press point, before snapping and rotation.
            var cDx = pos.X - _labelDragStart.X;
            var cDy = pos.Y - _labelDragStart.Y;
            // Microdrag threshold: same reasoning as the pin-label
            // path - sub-pixel jitter must not commit a fresh LabelOffset.
            if (!_labelDragMovedPastThreshold)
            {
                if (Math.Abs(cDx) + Math.Abs(cDy) < LabelDragThreshold) return;
                _labelDragMovedPastThreshold = true;
                _viewModel?.SaveUndoState();
            }
            // LabelDragSnap returns a correction vector. It is added both to the offset and to
            // pos, so the sibling propagation below also sees the snapped total.
            var labelDelta = LabelDragSnap(new Vector(cDx, cDy));
            pos = new Point(pos.X + labelDelta.X, pos.Y + labelDelta.Y);
            cDx += labelDelta.X;
            cDy += labelDelta.Y;
            // Apply rotation compensation so the label follows the cursor
            // naturally. Connectors, CustomBlocks and LooseEnds keep an
            // always-upright label, so they are not compensated.
            if (_dragLabelSymbol.Type != SymbolType.Connector
                && _dragLabelSymbol.Type != SymbolType.CustomBlock
                && _dragLabelSymbol.Type != SymbolType.LooseEnd
                && _dragLabelSymbol.Rotation != 0)
            {
                // Same inverse rotation as the pin-label path. It is skipped for the three
                // upright-label symbol types and for zero rotation.
                double radians = -_dragLabelSymbol.Rotation * Math.PI / 180.0;
                double cos = Math.Cos(radians);
                double sin = Math.Sin(radians);
                var rotDx = cDx * cos - cDy * sin;
                var rotDy = cDx * sin + cDy * cos;
                cDx = rotDx;
                cDy = rotDy;
            }
            var newLabelOffset = new Point2D(
                _labelOriginalOffset.X + cDx,
                _labelOriginalOffset.Y + cDy);
            // Picks which offset property receives the value. Any string other than the three
            // checked, including "Value", writes ValueOffset.
            if (_draggedLabelType == "Designator")
                _dragLabelSymbol.LabelOffset = newLabelOffset;
            else if (_draggedLabelType == "Manufacturer")
                _dragLabelSymbol.ManufacturerOffset = newLabelOffset;
            else if (_draggedLabelType == "Notes")
                _dragLabelSymbol.NotesOffset = newLabelOffset;
            else
                _dragLabelSymbol.ValueOffset = newLabelOffset;
            MoveComponentLabelVisual(_dragLabelSymbol, _draggedLabelType);

            // Propagate to other selected labels of any type
            if (_selectedComponentLabels.Count > 1 &&
                _selectedComponentLabels.Contains((_dragLabelSymbol.Id, _draggedLabelType)))
            {
                var totalDx = pos.X - _labelDragStart.X;
                var totalDy = pos.Y - _labelDragStart.Y;
                foreach (var (symId, type) in _selectedComponentLabels)
                {
                    if (symId == _dragLabelSymbol.Id && type == _draggedLabelType) continue;
                    // Selected labels without a recorded start offset are left where they are.
                    if (!_multiLabelDragInitialOffsets.TryGetValue((symId, type), out var origOffset)) continue;
                    var sym = _viewModel?.Symbols.FirstOrDefault(x => x.Id == symId);
                    if (sym == null) continue;
                    SetComponentLabelOffset(sym, type,
                        new Point2D(origOffset.X + totalDx, origOffset.Y + totalDy));
                    MoveComponentLabelVisual(sym, type);
                }
            }
            return;
        }

        // Wire label drag. The label rides its wire — dragging moves it to the
        // nearest point along that wire.
        if (_isDraggingWireLabel && _dragWireLabel != null && _dragWireLabelWire != null)
        {
            // The flag makes the snapshot happen once, on the first move of the drag.
            if (_labelDragUndoPending) { _labelDragUndoPending = false; _viewModel?.SaveUndoState(); }
            var wlDx = pos.X - _wireLabelDragStart.X;
            var wlDy = pos.Y - _wireLabelDragStart.Y;

            var selectedWireLabels = _viewModel?.SelectedWireLabelIds;
            if (selectedWireLabels != null && selectedWireLabels.Count > 1 && _viewModel != null)
            {
                foreach (var sibWire in _viewModel.Wires)
                {
                    foreach (var sibLbl in sibWire.Labels)
                    {
                        if (!selectedWireLabels.Contains(sibLbl.Id)) continue;
                        if (!_dragWireLabelInitialAnchors.TryGetValue(sibLbl.Id, out var origAnchor)) continue;
                        // Each selected label's start anchor plus the shared cursor offset is
                        // projected onto that label's own wire, passing 6 to
                        // FindClosestPointOnWire. A negative segment index means no match, and
                        // that label is not changed.
                        var siblingPos = new Point(origAnchor.X + wlDx, origAnchor.Y + wlDy);
                        var (segIdx, posT) = FindClosestPointOnWire(sibWire, siblingPos, 6);
                        if (segIdx < 0) continue;
                        sibLbl.SegmentIndex = segIdx;
                        sibLbl.PositionT = posT;
                    }
                }
                // Labels may now sit on different segments, so the whole canvas is redrawn instead
                // of moving each label element.
                RefreshCanvas();
                return;
            }

            {
                if (_dragWireLabelInitialAnchors.TryGetValue(_dragWireLabel.Id, out var origAnchor))
                {
                    var dragPos = new Point(origAnchor.X + wlDx, origAnchor.Y + wlDy);
                    var prevSeg = _dragWireLabel.SegmentIndex;
                    // The label is re-anchored as a segment index plus a position along that
                    // segment. When no point on the wire matches, the previous anchor is kept.
                    var (segIdx, posT) = FindClosestPointOnWire(_dragWireLabelWire, dragPos, 6);
                    if (segIdx >= 0)
                    {
                        _dragWireLabel.SegmentIndex = segIdx;
                        _dragWireLabel.PositionT = posT;
                    }
                    // A move onto another segment needs the full redraw. Sliding along the same
                    // segment, or not matching at all, only moves the existing label element.
                    if (_dragWireLabel.SegmentIndex != prevSeg) RefreshCanvas();
                    else MoveWireLabelVisual(_dragWireLabelWire, _dragWireLabel);
                }
            }
            return;
        }

        // Twisted-pair group label drag — freely repositionable, so it
        // keeps LabelOffset while following the cursor.
        if (_isDraggingTwistedPairLabel && _dragTwistedPairGroup != null)
        {
            if (_labelDragUndoPending) { _labelDragUndoPending = false; _viewModel?.SaveUndoState(); }
            var tpDx = pos.X - _twistedPairLabelDragStart.X;
            var tpDy = pos.Y - _twistedPairLabelDragStart.Y;
            // Set from the original offset plus the total cursor offset, with no snapping and no
            // projection onto a wire.
            _dragTwistedPairGroup.LabelOffset = new Point2D(
                _twistedPairLabelOriginalOffset.X + tpDx,
                _twistedPairLabelOriginalOffset.Y + tpDy);
            MoveTwistedPairLabelVisual(_dragTwistedPairGroup);
            return;
        }

        // Auto-wire-ID label drag — along the wire.
        if (_isDraggingAutoWireLabel && _dragAutoWireLabelWire != null)
        {
            if (_labelDragUndoPending) { _labelDragUndoPending = false; _viewModel?.SaveUndoState(); }
            // With fewer than two waypoints there is no segment, so the offset is left as it was,
            // but the label visual is still refreshed below.
            if (_dragAutoWireLabelWire.Waypoints.Count >= 2)
            {
                // Finds the point on the wire nearest the raw cursor. The cursor is projected onto
                // each segment with t clamped to 0..1, and squared distances are compared.
                // Zero-length segments are skipped. With strict less-than, a tie keeps the earlier
                // segment. For a segment from (0,0) to (100,0) and the cursor at (30,20), t is
                // 0.3, the point is (30,0) and the squared distance is 400.
                var bestT = 0.5; int bestSeg = 0; double bestDist = double.MaxValue;
                for (int si = 0; si < _dragAutoWireLabelWire.Waypoints.Count - 1; si++)
                {
                    var p1 = _dragAutoWireLabelWire.Waypoints[si];
                    var p2 = _dragAutoWireLabelWire.Waypoints[si + 1];
                    double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
                    double len2 = dx * dx + dy * dy;
                    if (len2 <= 0) continue;
                    double t = Math.Clamp(((pos.X - p1.X) * dx + (pos.Y - p1.Y) * dy) / len2, 0, 1);
                    double px = p1.X + dx * t, py = p1.Y + dy * t;
                    double d = (pos.X - px) * (pos.X - px) + (pos.Y - py) * (pos.Y - py);
                    if (d < bestDist) { bestDist = d; bestT = t; bestSeg = si; }
                }
                var idP1 = _dragAutoWireLabelWire.Waypoints[bestSeg];
                var idP2 = _dragAutoWireLabelWire.Waypoints[bestSeg + 1];
                // The offset is stored relative to the chosen segment's midpoint. In the example
                // above the midpoint is (50,0), so the stored offset is (−20,0). If every segment
                // has zero length, the defaults (segment 0, t = 0.5) give an offset of (0,0).
                var midX = (idP1.X + idP2.X) / 2;
                var midY = (idP1.Y + idP2.Y) / 2;
                var newX = idP1.X + (idP2.X - idP1.X) * bestT;
                var newY = idP1.Y + (idP2.Y - idP1.Y) * bestT;
                // The raw cursor position is used, not start plus offset, so the label jumps to
                // the wire point nearest the pointer.
                WireLabelFrame.SetAutoIdWorldOffset(_dragAutoWireLabelWire,
                    new Point2D(newX - midX, newY - midY));
            }
            MoveAutoWireLabelVisual(_dragAutoWireLabelWire);
            return;
        }

        // Auto-wire-attribute label drag — the label follows its wire, just
        // like the AutoId label.
        if (_isDraggingAttrLabel && _dragAttrLabelWire != null)
        {
            if (_labelDragUndoPending) { _labelDragUndoPending = false; _viewModel?.SaveUndoState(); }
            // Same nearest-segment search and midpoint-relative offset as the AutoId label. Only
            // the setter and the visual refresh differ.
            if (_dragAttrLabelWire.Waypoints.Count >= 2)
            {
                var bestT = 0.5; int bestSeg = 0; double bestDist = double.MaxValue;
                for (int si = 0; si < _dragAttrLabelWire.Waypoints.Count - 1; si++)
                {
                    var p1 = _dragAttrLabelWire.Waypoints[si];
                    var p2 = _dragAttrLabelWire.Waypoints[si + 1];
                    double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
                    double len2 = dx * dx + dy * dy;
                    if (len2 <= 0) continue;
                    double t = Math.Clamp(((pos.X - p1.X) * dx + (pos.Y - p1.Y) * dy) / len2, 0, 1);
                    double px = p1.X + dx * t, py = p1.Y + dy * t;
                    double d = (pos.X - px) * (pos.X - px) + (pos.Y - py) * (pos.Y - py);
                    if (d < bestDist) { bestDist = d; bestT = t; bestSeg = si; }
                }
                var attrP1 = _dragAttrLabelWire.Waypoints[bestSeg];
                var attrP2 = _dragAttrLabelWire.Waypoints[bestSeg + 1];
                var midX = (attrP1.X + attrP2.X) / 2;
                var midY = (attrP1.Y + attrP2.Y) / 2;
                var newX = attrP1.X + (attrP2.X - attrP1.X) * bestT;
                var newY = attrP1.Y + (attrP2.Y - attrP1.Y) * bestT;
                WireLabelFrame.SetAutoAttributeWorldOffset(_dragAttrLabelWire,
                    new Point2D(newX - midX, newY - midY));
            }
            MoveAttrLabelVisual(_dragAttrLabelWire);
            return;
        }

        // Connector image drag
        if (_isDraggingConnectorImage && _connectorImageDragSymbol != null)
        {
            // Fallback: if mouse button was released outside the canvas, finalize
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                // Handles a button release that this handler sees as an unpressed button during
                // the drag. It uses the last position recorded during the drag rather than the
                // current pointer, because the pointer may have left the canvas.
                var fbDx = _lastConnectorImageDragPos.X - _connectorImageDragStart.X;
                var fbDy = _lastConnectorImageDragPos.Y - _connectorImageDragStart.Y;
                // Only a single-image drag commits here, and only when it moved more than 1 unit
                // in total (|dx| + |dy|). Group drags have already written their offsets on every
                // move.
                if (_multiImageDragOriginalOffsets.Count <= 1 &&
                    (Math.Abs(fbDx) + Math.Abs(fbDy) > 1))
                {
                    _connectorImageDragSymbol.ConnectorImageOffset = new Point2D(
                        _connectorImageOriginalOffset.X + fbDx,
                        _connectorImageOriginalOffset.Y + fbDy);
                }
                // Resets all drag state and releases the capture. The redraw then rebuilds the
                // image from the model, in place of the elements that were moved directly.
                _isDraggingConnectorImage = false;
                _connectorImageDragSymbol = null;
                _dragConnectorImageElement = null;
                _dragConnectorImageHighlight = null;
                _multiImageDragOriginalOffsets.Clear();
                _connectorImageDragUndoPending = false;
                if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
                RefreshCanvas();
                return;
            }

            // Lazy snapshot for Ctrl+Z, deferred to the first
            // move so a bare click doesn't leave a phantom undo step.
            if (_connectorImageDragUndoPending)
            {
                // The flag makes the snapshot happen once, on the first movement after the press.
                _connectorImageDragUndoPending = false;
                _viewModel?.SaveUndoState();
            }

            // Multi-select: absolute assignment from recorded starts.
            if (_multiImageDragOriginalOffsets.Count > 1)
            {
                // Each image in the group gets its recorded start offset plus the total cursor
                // offset, and the canvas is redrawn.
                var absDx = pos.X - _connectorImageDragStart.X;
                var absDy = pos.Y - _connectorImageDragStart.Y;
                foreach (var kv in _multiImageDragOriginalOffsets)
                {
                    var sym = _viewModel?.Symbols.FirstOrDefault(x => x.Id == kv.Key);
                    if (sym == null) continue;
                    sym.ConnectorImageOffset = new Point2D(kv.Value.X + absDx, kv.Value.Y + absDy);
                }
                _lastConnectorImageDragPos = pos;
                RefreshCanvas();
                return;
            }

            // The single-image drag moves elements by the step since the previous event. The
            // symbol's offset is not written in this branch; the fallback above derives it from
            // _lastConnectorImageDragPos, which must therefore be updated on every move.
            var imgDx = pos.X - _lastConnectorImageDragPos.X;
            var imgDy = pos.Y - _lastConnectorImageDragPos.Y;

            // Direct visual update - no re-render
            if (_dragConnectorImageElement != null)
            {
                Canvas.SetLeft(_dragConnectorImageElement,
                    Canvas.GetLeft(_dragConnectorImageElement) + imgDx);
                Canvas.SetTop(_dragConnectorImageElement,
                    Canvas.GetTop(_dragConnectorImageElement) + imgDy);
            }

            // Move highlight rect too
            if (_dragConnectorImageHighlight != null)
            {
                Canvas.SetLeft(_dragConnectorImageHighlight,
                    Canvas.GetLeft(_dragConnectorImageHighlight) + imgDx);
                Canvas.SetTop(_dragConnectorImageHighlight,
                    Canvas.GetTop(_dragConnectorImageHighlight) + imgDy);
            }

            _lastConnectorImageDragPos = pos;
            return;
        }

        // Connector image resize - scale based on distance from centre
        if (_isResizingConnectorImage && _resizeConnectorSymbol != null)
        {
            // The image centre is the symbol position plus the image offset, and the centre stays
            // fixed while resizing.
            var imgCenter = new Point(
                _resizeConnectorSymbol.Position.X + _resizeConnectorSymbol.ConnectorImageOffset.X,
                _resizeConnectorSymbol.Position.Y + _resizeConnectorSymbol.ConnectorImageOffset.Y);

            var dx = pos.X - imgCenter.X;
            var dy = pos.Y - imgCenter.Y;
            // The distance is floored at 1, so a pointer exactly on the centre cannot give a zero
            // scale.
            double dist = Math.Max(1, Math.Sqrt(dx * dx + dy * dy));
            // The scale is proportional to the pointer distance from the centre, then clamped to
            // 0.25..4. With an original scale of 1.0 and a starting distance of 50, a distance of
            // 100 gives 2.0, and 500 would give 10 but is capped at 4.0.
            double newScale = Math.Clamp(_connectorImageOriginalScale *
                                 (dist / _connectorImageInitialDistance), 0.25, 4.0);
            _resizeConnectorSymbol.ConnectorImageScale = newScale;

            // Scale the live image, highlight and handles by the ratio instead of re-rendering.
            if (_resizeConnectorImageElement != null && _connectorImageOriginalScale > 0.001)
            {
                // The live element is resized by the ratio of the new scale to the original scale,
                // starting from its pixel size at the press, and is re-centred. The guard on the
                // original scale avoids dividing by a near-zero value.
                double ratio = newScale / _connectorImageOriginalScale;
                double newW = _resizeConnectorOriginalImageW * ratio;
                double newH = _resizeConnectorOriginalImageH * ratio;
                _resizeConnectorImageElement.Width = newW;
                _resizeConnectorImageElement.Height = newH;
                Canvas.SetLeft(_resizeConnectorImageElement, imgCenter.X - newW / 2);
                Canvas.SetTop(_resizeConnectorImageElement, imgCenter.Y - newH / 2);

                if (_resizeConnectorImageHighlight is Rectangle hiRect)
                {
                    // The highlight is kept 2 units larger than the image on every side.
                    hiRect.Width = newW + 4;
                    hiRect.Height = newH + 4;
                    Canvas.SetLeft(_resizeConnectorImageHighlight, imgCenter.X - newW / 2 - 2);
                    Canvas.SetTop(_resizeConnectorImageHighlight, imgCenter.Y - newH / 2 - 2);
                }

                double halfW = newW / 2, halfH = newH / 2;
                // Corner order is top-left, top-right, bottom-right, bottom-left. The handle list
                // is matched by index, and any handles beyond four are left in place.
                Point[] handleCorners = { new(imgCenter.X - halfW, imgCenter.Y - halfH),
                                          new(imgCenter.X + halfW, imgCenter.Y - halfH),
                                          new(imgCenter.X + halfW, imgCenter.Y + halfH),
                                          new(imgCenter.X - halfW, imgCenter.Y + halfH) };
                for (int i = 0; i < _resizeConnectorImageHandles.Count && i < handleCorners.Length; i++)
                {
                    var handle = _resizeConnectorImageHandles[i];
                    Canvas.SetLeft(handle, handleCorners[i].X - handle.Width / 2);
                    Canvas.SetTop(handle, handleCorners[i].Y - handle.Height / 2);
                }
            }
            return;
        }

        // Dimension annotation drag
        if (_isDraggingDimension && _dragDimension != null)
        {
            var dmDx = pos.X - _dimensionDragStart.X;
            var dmDy = pos.Y - _dimensionDragStart.Y;
            // The model endpoints are set absolutely from the originals, so the dimension keeps
            // its length.
            _dragDimension.Start = new Point2D(_dimensionOriginalStart.X + dmDx, _dimensionOriginalStart.Y + dmDy);
            _dragDimension.End = new Point2D(_dimensionOriginalEnd.X + dmDx, _dimensionOriginalEnd.Y + dmDy);

            // Direct visual update
            if (_dragDimensionElement != null)
            {
                // The visual is nudged by the step since the previous event. _lastDimensionDragPos
                // is updated only while the element exists.
                Canvas.SetLeft(_dragDimensionElement, Canvas.GetLeft(_dragDimensionElement) + (pos.X - _lastDimensionDragPos.X));
                Canvas.SetTop(_dragDimensionElement, Canvas.GetTop(_dragDimensionElement) + (pos.Y - _lastDimensionDragPos.Y));
                _lastDimensionDragPos = pos;
            }
            return;
        }

        // Symbol placement preview
        if (_placementMode.HasValue)
        {
            // The grid-snapped position is passed through placement alignment before the preview
            // is redrawn.
            _placementPreviewPosition = ApplyPlacementAlignment(snapped);
            UpdatePlacementPreview();
            return;
        }

        // Connector place-with-preview
        if (_connectorPlacementMode != null)
        {
            // Same handling as symbol placement, for a connector being placed with a preview.
            _connectorPlacementPreviewPos = ApplyPlacementAlignment(snapped);
            UpdatePlacementPreview();
            return;
        }

        // Wire waypoint drag
        if (_isDraggingWaypoint && _dragWire != null && _dragWaypointIndex >= 0)
        {
            if (_wireDragUndoPending)
            {
                // Snapshot once, on the first movement after the press.
                _wireDragUndoPending = false;
                _viewModel?.SaveUndoState();
            }
            var wpDelta = new Point(pos.X - _wireSegmentDragStart.X, pos.Y - _wireSegmentDragStart.Y);
            // The new bend position is the original plus the total offset, snapped per axis.
            var wpNewX = SnapToGrid(new Point(_waypointOriginalPosition.X + wpDelta.X, 0)).X;
            var wpNewY = SnapToGrid(new Point(0, _waypointOriginalPosition.Y + wpDelta.Y)).Y;

            // Tells DragBend whether each end of the wire is attached to something, as reported by
            // ResolveWireEndpoint.
            bool wpFromAttached = ResolveWireEndpoint(_dragWire, start: true).HasValue;
            bool wpToAttached = ResolveWireEndpoint(_dragWire, start: false).HasValue;
            // Non-spline wires first try WireRouteEditing.DragBend. Only when it returns false, or
            // for spline wires (where it is never called), is the single waypoint set directly.
            if (_dragWire.IsSpline ||
                !WireRouteEditing.DragBend(_dragWire.Waypoints, _dragWaypointIndex,
                    new Point2D(wpNewX, wpNewY), wpFromAttached, wpToAttached))
            {
                _dragWire.Waypoints[_dragWaypointIndex] = new Point2D(wpNewX, wpNewY);
            }

            UpdateWireVisualDirect(_dragWire);
            RefreshDirtyTwistedPairGroups();
            return;
        }

        // Wire segment drag - a horizontal segment moves vertically, a
        // vertical one horizontally; end segments keep their pin end and
        // get a jog inserted when needed.
        if (_isDraggingWireSegment && _dragWire != null && _dragSegmentIndex >= 0)
        {
            var segDelta = new Point(pos.X - _wireSegmentDragStart.X, pos.Y - _wireSegmentDragStart.Y);
            // Both axes must stay under 5 units for the move to be ignored. Because this check
            // comes before the undo snapshot, a click without a real drag leaves no undo step.
            if (Math.Abs(segDelta.X) < 5 && Math.Abs(segDelta.Y) < 5)
                return;
            if (_wireDragUndoPending)
            {
                _wireDragUndoPending = false;
                _viewModel?.SaveUndoState();
            }

            // A pin stub inserted on an earlier move is removed first, so the
            // drag is re-applied from the segment's original points.
            if (_pinStubInserted)
            {
                // RemovePinStub returns the segment index to use after the stub is taken out. The
                // saved original points are restored, so this move is worked out again from the
                // pre-stub shape.
                _dragSegmentIndex = WireRouteEditing.RemovePinStub(
                    _dragWire.Waypoints, _pinStubAtStart);
                _wireSegmentOriginalWp1 = _pinStubOriginalWp1;
                _wireSegmentOriginalWp2 = _pinStubOriginalWp2;
                _pinStubInserted = false;
            }

            var p1 = _wireSegmentOriginalWp1;
            var p2 = _wireSegmentOriginalWp2;
            var dx = Math.Abs(p2.X - p1.X);
            var dy = Math.Abs(p2.Y - p1.Y);
            // Orientation comes from the segment's original points. When the two extents are
            // equal, for example a zero-length segment, the segment counts as vertical.
            bool isHorizontalSegment = dx > dy;
            bool isFirstSegment = _dragSegmentIndex == 0;
            // Uses the current waypoint count, which grows when a jog is inserted.
            bool isLastSegment = _dragSegmentIndex == _dragWire.Waypoints.Count - 2;

            // When exactly one end of the dragged segment is a wire end and
            // the segment runs along that end's pin exit direction, the drag
            // is handled as a pin stub.
            bool pinEndIsLead = _dragSegmentIndex == 0;
            bool pinEndIsTrail = _dragSegmentIndex == _dragWire.Waypoints.Count - 2;
            // Requires exactly one end of the segment to be a wire end. A single-segment wire,
            // where both are true, skips the pin-stub handling.
            if ((pinEndIsLead || pinEndIsTrail) && !(pinEndIsLead && pinEndIsTrail))
            {
                var pinExitHorizontal = WireEndExitIsHorizontal(_dragWire, start: pinEndIsLead);
                // Applies only when the exit direction is known and matches the segment's
                // orientation. A null exit direction falls through to the normal segment drag.
                if (pinExitHorizontal.HasValue && pinExitHorizontal.Value == isHorizontalSegment)
                {
                    double pinSnapValue;
                    if (isHorizontalSegment)
                        pinSnapValue = SnapToGrid(new Point(0, p1.Y + segDelta.Y)).Y;
                    else
                        pinSnapValue = SnapToGrid(new Point(p1.X + segDelta.X, 0)).X;

                    // The snapped cross-axis coordinate is handed to ApplyPinStub, which edits the
                    // waypoints and reports the outcome.
                    var adjusted = WireRouteEditing.ApplyPinStub(_dragWire.Waypoints,
                        _dragSegmentIndex, start: pinEndIsLead, isHorizontalSegment, pinSnapValue);

                    // A locked stub leaves the wire as it is.
                    if (adjusted.Locked)
                        return;

                    // A collapsed result records no stub state but still redraws. A new stub is
                    // recorded so the next move removes it first, and the original point on the
                    // pin side is replaced by the stub point.
                    if (!adjusted.Collapsed)
                    {
                        _pinStubInserted = true;
                        _pinStubAtStart = pinEndIsLead;
                        _pinStubOriginalWp1 = p1;
                        _pinStubOriginalWp2 = p2;
                        _dragSegmentIndex = adjusted.DraggedSegmentIndex;
                        if (pinEndIsLead)
                            _wireSegmentOriginalWp1 = adjusted.Stub;
                        else
                            _wireSegmentOriginalWp2 = adjusted.Stub;
                    }
                    UpdateWireVisualDirect(_dragWire);
                    RefreshDirtyTwistedPairGroups();
                    return;
                }
            }

            if (isHorizontalSegment)
            {
                // Dragging horizontal segment - move it vertically, snapped to
                // the grid and then to a pin line where SnapRunToPinLine applies.
                var newY = SnapRunToPinLine(_dragWire, horizontalRun: true,
                    SnapToGrid(new Point(0, p1.Y + segDelta.Y)).Y);

                if (isFirstSegment)
                {
                    // The pin point p1 stays put while the far end moves to the new height.
                    _dragWire.Waypoints[_dragSegmentIndex] = new Point2D(p1.X, p1.Y); // Keep start at pin
                    _dragWire.Waypoints[_dragSegmentIndex + 1] = new Point2D(p2.X, newY); // Adjust second point's Y
                    // Jog needed when the run leaves the pin's height
                    if (Math.Abs(p1.Y - newY) > 1)
                    {
                        _dragWire.Waypoints[_dragSegmentIndex] = new Point2D(p1.X, p1.Y);
                        // Insert a new waypoint for the jog at start
                        if (_dragWire.Waypoints.Count <= _dragSegmentIndex + 1 || Math.Abs(_dragWire.Waypoints[_dragSegmentIndex + 1].X - p1.X) > 1)
                        {
                            _dragWire.Waypoints.Insert(_dragSegmentIndex + 1, new Point2D(p1.X, newY));
                            _dragWire.Waypoints[_dragSegmentIndex + 2] = new Point2D(p2.X, newY);
                            // Moving the index onto the new run also makes it a middle segment on
                            // later moves, so only its two points are moved and the jog stays.
                            _dragSegmentIndex++; // Adjust index since we inserted
                        }
                        else
                        {
                            _dragWire.Waypoints[_dragSegmentIndex + 1] = new Point2D(p1.X, newY);
                            if (_dragSegmentIndex + 2 < _dragWire.Waypoints.Count)
                                _dragWire.Waypoints[_dragSegmentIndex + 2] = new Point2D(p2.X, newY);
                        }
                    }
                }
                else if (isLastSegment)
                {
                    // The near end moves to the new height while the pin end p2 stays.
                    _dragWire.Waypoints[_dragSegmentIndex] = new Point2D(p1.X, newY);
                    _dragWire.Waypoints[_dragSegmentIndex + 1] = new Point2D(p2.X, p2.Y); // Keep end at pin
                    // Jog needed when the run leaves the pin's height
                    if (Math.Abs(p2.Y - newY) > 1)
                    {
                        // Insertion puts (p2.X, newY) before the pin. With p1 (0,0), p2 (100,0)
                        // and newY −20, the points become (0,−20), (100,−20), (100,0). The index
                        // is unchanged, but the count grows, so later moves treat this run as a
                        // middle segment.
                        if (_dragWire.Waypoints.Count <= _dragSegmentIndex + 2 || Math.Abs(_dragWire.Waypoints[_dragSegmentIndex + 1].X - p2.X) > 1)
                        {
                            _dragWire.Waypoints.Insert(_dragSegmentIndex + 1, new Point2D(p2.X, newY));
                            _dragWire.Waypoints[_dragSegmentIndex] = new Point2D(p1.X, newY);
                        }
                        else
                        {
                            _dragWire.Waypoints[_dragSegmentIndex] = new Point2D(p1.X, newY);
                            _dragWire.Waypoints[_dragSegmentIndex + 1] = new Point2D(p2.X, newY);
                        }
                    }
                }
                else
                {
                    // Middle segment - both points move together
                    _dragWire.Waypoints[_dragSegmentIndex] = new Point2D(p1.X, newY);
                    // A middle segment has no pin end, so both points take the new height and the
                    // neighbouring segments stretch to follow.
                    _dragWire.Waypoints[_dragSegmentIndex + 1] = new Point2D(p2.X, newY);
                }
                UpdateWireVisualDirect(_dragWire);
                RefreshDirtyTwistedPairGroups();
            }
            else
            {
                // Dragging vertical segment - move it horizontally, snapped to the
                // grid and then to a pin line where SnapRunToPinLine applies.
                var newX = SnapRunToPinLine(_dragWire, horizontalRun: false,
                    SnapToGrid(new Point(p1.X + segDelta.X, 0)).X);

                if (isFirstSegment)
                {
                    _dragWire.Waypoints[_dragSegmentIndex] = new Point2D(p1.X, p1.Y); // Keep start at pin
                    _dragWire.Waypoints[_dragSegmentIndex + 1] = new Point2D(newX, p2.Y);
                    if (Math.Abs(p1.X - newX) > 1)
                    {
                        if (_dragWire.Waypoints.Count <= _dragSegmentIndex + 1 || Math.Abs(_dragWire.Waypoints[_dragSegmentIndex + 1].Y - p1.Y) > 1)
                        {
                            // Jog at the start pin: (newX, p1.Y) is inserted after the pin and the
                            // run moves to the next index, as in the horizontal case.
                            _dragWire.Waypoints.Insert(_dragSegmentIndex + 1, new Point2D(newX, p1.Y));
                            _dragWire.Waypoints[_dragSegmentIndex + 2] = new Point2D(newX, p2.Y);
                            _dragSegmentIndex++;
                        }
                        else
                        {
                            _dragWire.Waypoints[_dragSegmentIndex + 1] = new Point2D(newX, p1.Y);
                            if (_dragSegmentIndex + 2 < _dragWire.Waypoints.Count)
                                _dragWire.Waypoints[_dragSegmentIndex + 2] = new Point2D(newX, p2.Y);
                        }
                    }
                }
                else if (isLastSegment)
                {
                    _dragWire.Waypoints[_dragSegmentIndex] = new Point2D(newX, p1.Y);
                    _dragWire.Waypoints[_dragSegmentIndex + 1] = new Point2D(p2.X, p2.Y); // Keep end at pin
                    if (Math.Abs(p2.X - newX) > 1)
                    {
                        if (_dragWire.Waypoints.Count <= _dragSegmentIndex + 2 || Math.Abs(_dragWire.Waypoints[_dragSegmentIndex + 1].Y - p2.Y) > 1)
                        {
                            // Jog at the end pin: (newX, p2.Y) is inserted before the pin, and the
                            // index stays on the run.
                            _dragWire.Waypoints.Insert(_dragSegmentIndex + 1, new Point2D(newX, p2.Y));
                            _dragWire.Waypoints[_dragSegmentIndex] = new Point2D(newX, p1.Y);
                        }
                        else
                        {
                            _dragWire.Waypoints[_dragSegmentIndex] = new Point2D(newX, p1.Y);
                            _dragWire.Waypoints[_dragSegmentIndex + 1] = new Point2D(newX, p2.Y);
                        }
                    }
                }
                else
                {
                    _dragWire.Waypoints[_dragSegmentIndex] = new Point2D(newX, p1.Y);
                    _dragWire.Waypoints[_dragSegmentIndex + 1] = new Point2D(newX, p2.Y);
                }
                UpdateWireVisualDirect(_dragWire);
                RefreshDirtyTwistedPairGroups();
            }
            return;
        }

        // Image drag
        if (_isDraggingImage && _dragImage != null)
        {
            var imgDelta = new Point(pos.X - _imageDragStart.X, pos.Y - _imageDragStart.Y);
            // The model position is the original plus the total offset, snapped per axis.
            var imgNewX = SnapToGrid(new Point(_imageOriginalPosition.X + imgDelta.X, 0)).X;
            var imgNewY = SnapToGrid(new Point(0, _imageOriginalPosition.Y + imgDelta.Y)).Y;
            _dragImage.Position = new Point2D(imgNewX, imgNewY);

            // Direct visual update - no re-render
            if (_dragImageElement != null)
            {
                // The element and its outline and handles move by the raw step since the previous
                // event, so the on-screen image follows the unsnapped pointer while the model
                // holds the snapped position.
                var imgMoveDx = pos.X - _lastImageDragPos.X;
                var imgMoveDy = pos.Y - _lastImageDragPos.Y;
                Canvas.SetLeft(_dragImageElement, Canvas.GetLeft(_dragImageElement) + imgMoveDx);
                Canvas.SetTop(_dragImageElement, Canvas.GetTop(_dragImageElement) + imgMoveDy);
                // Also move selection outline and handles
                if (_dragImageExtras != null)
                {
                    foreach (var extra in _dragImageExtras)
                    {
                        Canvas.SetLeft(extra, Canvas.GetLeft(extra) + imgMoveDx);
                        Canvas.SetTop(extra, Canvas.GetTop(extra) + imgMoveDy);
                    }
                }
                _lastImageDragPos = pos;
            }
            return;
        }

        // Annotation resize (handle drag)
        if (_isResizingAnnotation && _resizeAnnotation != null)
        {
            var resizeDx = pos.X - _resizeStart.X;
            var resizeDy = pos.Y - _resizeStart.Y;
            // Defaults to the original size, so an axis that a handle does not drive keeps its
            // starting value.
            var newW = _resizeOriginalSize.Width;
            var newH = _resizeOriginalSize.Height;

            // Corner handles resize both axes; edge handles resize one axis only
            switch (_activeResizeHandle)
            {
                // Handles on the left or top subtract the offset, since moving them outward means
                // a negative delta. Every result is floored at 20. For example, TopLeft with an
                // original size of 100×60 and an offset of (30, −10) gives 70×70. The position is
                // not changed here.
                case ResizeHandle.TopLeft:
                    newW = Math.Max(20, _resizeOriginalSize.Width - resizeDx);
                    newH = Math.Max(20, _resizeOriginalSize.Height - resizeDy);
                    break;
                case ResizeHandle.TopRight:
                    newW = Math.Max(20, _resizeOriginalSize.Width + resizeDx);
                    newH = Math.Max(20, _resizeOriginalSize.Height - resizeDy);
                    break;
                case ResizeHandle.BottomLeft:
                    newW = Math.Max(20, _resizeOriginalSize.Width - resizeDx);
                    newH = Math.Max(20, _resizeOriginalSize.Height + resizeDy);
                    break;
                case ResizeHandle.BottomRight:
                    newW = Math.Max(20, _resizeOriginalSize.Width + resizeDx);
                    newH = Math.Max(20, _resizeOriginalSize.Height + resizeDy);
                    break;
                case ResizeHandle.Top:
                    newH = Math.Max(20, _resizeOriginalSize.Height - resizeDy);
                    break;
                case ResizeHandle.Bottom:
                    newH = Math.Max(20, _resizeOriginalSize.Height + resizeDy);
                    break;
                case ResizeHandle.Left:
                    newW = Math.Max(20, _resizeOriginalSize.Width - resizeDx);
                    break;
                case ResizeHandle.Right:
                    newW = Math.Max(20, _resizeOriginalSize.Width + resizeDx);
                    break;
            }

            _resizeAnnotation.Size = new Size2D(newW, newH);
            // The model is resized, and the visual comes from a throttled redraw instead of a
            // direct element update.
            ThrottledRefreshCanvas();
            return;
        }

        // Image resize (handle drag)
        if (_isResizingImage && _resizeImage != null)
        {
            var resizeDx = pos.X - _imageResizeStart.X;
            var resizeDy = pos.Y - _imageResizeStart.Y;
            // ImageResizeMath.Resize returns both a size and a position, so handles on the left or
            // top can also move the image's origin.
            var (newSize, newPos) = ImageResizeMath.Resize(_imageResizeHandle,
                resizeDx, resizeDy, _imageResizeOriginalSize, _imageResizeOriginalPosition);
            _resizeImage.Size = newSize;
            _resizeImage.Position = newPos;
            ThrottledRefreshCanvas();
            return;
        }

        // Annotation drag
        if (_isDraggingAnnotation && _dragAnnotation != null)
        {
            // The dragged annotation's target is its original position plus the total offset,
            // snapped per axis.
            var annSnappedX = SnapToGrid(new Point(pos.X - _annotationDragStart.X + _annotationOriginalPosition.X, 0)).X;
            var annSnappedY = SnapToGrid(new Point(0, pos.Y - _annotationDragStart.Y + _annotationOriginalPosition.Y)).Y;
            // AnnotationDragSnap's result is used as a correction added to the snapped
            // coordinates, not as an absolute position. The dragged set is passed so its members
            // are not used as alignment targets.
            var adjustedPos = AnnotationDragSnap(_dragAnnotation, annSnappedX, annSnappedY, _multiAnnotationDragPositions.Keys);

            if (_viewModel != null && _multiAnnotationDragPositions.Count > 1)
            {
                // Move all selected annotations by same delta
                foreach (var kvp in _multiAnnotationDragPositions)
                {
                    var ann = _viewModel.Annotations.FirstOrDefault(a => a.Id == kvp.Key);
                    if (ann != null)
                    {
                        // Each annotation is snapped from its own recorded start and then given
                        // the same correction, so the group moves together.
                        var snappedX = SnapToGrid(new Point(kvp.Value.X + (pos.X - _annotationDragStart.X), 0)).X;
                        var newX = snappedX + adjustedPos.X;
                        var snappedY = SnapToGrid(new Point(0, kvp.Value.Y + (pos.Y - _annotationDragStart.Y))).Y;
                        var newY = snappedY + adjustedPos.Y;
                        ann.Position = new Point2D(newX, newY);
                        MoveAnnotationVisual(ann, newX, newY);
                    }
                }
            }
            else
            {
                var newX = annSnappedX + adjustedPos.X;
                var newY = annSnappedY + adjustedPos.Y;
                _dragAnnotation.Position = new Point2D(newX, newY);
                MoveAnnotationVisual(_dragAnnotation, newX, newY);
            }
            return;
        }

        // Wire drawing preview
        if (_isDrawingWire && _wirePoints.Count > 0)
        {
            // The preview is rebuilt from the committed wire points on every move, and the cursor
            // run is appended after them.
            WirePreview.Points.Clear();
            foreach (var p in _wirePoints)
            {
                WirePreview.Points.Add(p);
            }

            var lastPoint = _wirePoints[^1];
            // Shift overrides the axis lock and draws a direct segment from the last point to the
            // snapped cursor.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                // Shift held: direct line to cursor (diagonal allowed)
                WirePreview.Points.Add(snapped);
            }
            else
            {
                // Constrain the run to one axis when its direction is locked.
                if (_segmentDirectionLocked)
                {
                    // A floating wire has no pin exit to inherit - decide the
                    // axis from where the mouse currently is.
                    if (_wireAxisFloating)
                        _lastWirePreviewIsHorizontal = Math.Abs(snapped.X - lastPoint.X) >= Math.Abs(snapped.Y - lastPoint.Y);

                    // The corner of the L-shaped preview. From (0,0) to (30,40) with a vertical
                    // lead, the corner is (0,40).
                    Point midPoint;
                    if (_lastWirePreviewIsHorizontal)
                        midPoint = new Point(snapped.X, lastPoint.Y);
                    else
                        midPoint = new Point(lastPoint.X, snapped.Y);

                    WirePreview.Points.Add(midPoint);
                    WirePreview.Points.Add(snapped);
                }
                else
                {
                    // Unlocked: straight preview line to the cursor.
                    WirePreview.Points.Add(snapped);
                }
            }

            // Pin hover highlight and wire color feedback
            if (_viewModel != null)
            {
                var pinMousePos = new Point2D(pos.X, pos.Y);
                // Hover priority for a drop target: a pin within 20 units, then a splice within
                // 20, then an existing wire within 8.
                var hoverMatch = _viewModel.FindPinAtPosition(pinMousePos, 20.0);
                if (hoverMatch.HasValue)
                {
                    var sym = hoverMatch.Value.symbol;
                    var pin = hoverMatch.Value.pin;
                    // Don't highlight if it's the start pin
                    if (sym.Id == _wireStartSymbolId && pin.Id == _wireStartPinId)
                    {
                        // Over the start pin, only the highlight is hidden. The stroke colour and
                        // any recorded splice target are left as they were.
                        PinHoverHighlight.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        var pinAbs = sym.AbsolutePinPosition(pin);
                        // The highlight's top-left is placed 8 units up and left of the pin point.
                        Canvas.SetLeft(PinHoverHighlight, pinAbs.X - 8);
                        Canvas.SetTop(PinHoverHighlight, pinAbs.Y - 8);
                        PinHoverHighlight.Visibility = Visibility.Visible;
                        WirePreview.Stroke = GetCachedBrush(0, 204, 0); // Green: valid target
                        // A pin target clears any recorded wire-splice target.
                        _hoveredWireForSplice = null;
                        _hoveredWireSegmentIndex = null;
                    }
                }
                else
                {
                    // Check for splice dot hover; the start splice itself is not a target
                    var hoverSplice = _viewModel.FindSpliceAtPosition(pinMousePos, 20.0);
                    // The start-point id is compared with the splice id, so a wire that began at
                    // this splice does not offer it as its own target.
                    if (hoverSplice != null && hoverSplice.Id != _wireStartSymbolId)
                    {
                        Canvas.SetLeft(PinHoverHighlight, hoverSplice.Position.X - 8);
                        Canvas.SetTop(PinHoverHighlight, hoverSplice.Position.Y - 8);
                        PinHoverHighlight.Visibility = Visibility.Visible;
                        WirePreview.Stroke = GetCachedBrush(0, 204, 0); // Green: valid splice target
                        _hoveredWireForSplice = null;
                        _hoveredWireSegmentIndex = null;
                    }
                    else
                    {
                        PinHoverHighlight.Visibility = Visibility.Collapsed;
                        // Wire color feedback: orange when hovering over existing wire
                        var hitWire = _viewModel.HitTestWireWithSegment(pinMousePos, 8);
                        if (hitWire.HasValue)
                        {
                            // Records the hovered wire and segment index as the splice target, and
                            // turns the preview orange.
                            _hoveredWireForSplice = hitWire.Value.Item1.Id;
                            _hoveredWireSegmentIndex = hitWire.Value.Item2;
                            WirePreview.Stroke = GetCachedBrush(255, 140, 0); // Orange: splice target
                        }
                        else
                        {
                            // No target under the cursor: the splice target is cleared and the
                            // default stroke is restored.
                            _hoveredWireForSplice = null;
                            _hoveredWireSegmentIndex = null;
                            WirePreview.Stroke = GetCachedBrush(91, 155, 213); // Default accent
                        }
                    }
                }
            }
        }

        // Hover pin highlight in Wire tool mode
        if (_currentTool == "Wire" && !_isDrawingWire && _viewModel != null)
        {
            // When not drawing, the Wire tool shows the same pin-then-splice hover highlight, but
            // with no start-point exclusion and no change to the preview colour.
            var hoverMousePos = new Point2D(pos.X, pos.Y);
            var hoverMatch = _viewModel.FindPinAtPosition(hoverMousePos, 20.0);
            if (hoverMatch.HasValue)
            {
                var sym = hoverMatch.Value.symbol;
                var pin = hoverMatch.Value.pin;
                var pinAbs = sym.AbsolutePinPosition(pin);
                Canvas.SetLeft(PinHoverHighlight, pinAbs.X - 8);
                Canvas.SetTop(PinHoverHighlight, pinAbs.Y - 8);
                PinHoverHighlight.Visibility = Visibility.Visible;
            }
            else
            {
                // Check for splice dot hover
                var hoverSplice = _viewModel.FindSpliceAtPosition(hoverMousePos, 20.0);
                if (hoverSplice != null)
                {
                    Canvas.SetLeft(PinHoverHighlight, hoverSplice.Position.X - 8);
                    Canvas.SetTop(PinHoverHighlight, hoverSplice.Position.Y - 8);
                    PinHoverHighlight.Visibility = Visibility.Visible;
                }
                else
                {
                    PinHoverHighlight.Visibility = Visibility.Collapsed;
                }
            }
        }

        // Selection rectangle
        if (_isSelecting)
        {
            // If the button was released outside the canvas, the
            // MouseUp was lost - resync from the live button state and clear
            // the rectangle here.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                // The rectangle is hidden and zero-sized, so no stale outline remains.
                _isSelecting = false;
                SelectionRect.Visibility = Visibility.Collapsed;
                SelectionRect.Width = 0;
                SelectionRect.Height = 0;
            }
            else
            {
                // The top-left corner is the smaller of each coordinate pair, so dragging up or
                // left still gives a positive width and height.
                var x = Math.Min(_selectionStart.X, pos.X);
                var y = Math.Min(_selectionStart.Y, pos.Y);
                Canvas.SetLeft(SelectionRect, x);
                Canvas.SetTop(SelectionRect, y);
                SelectionRect.Width = Math.Abs(pos.X - _selectionStart.X);
                SelectionRect.Height = Math.Abs(pos.Y - _selectionStart.Y);
            }
        }

        // Marquee zoom preview rectangle
        if (_isMarqueeZooming)
        {
            // Same corner normalisation as the selection rectangle. This preview has no check for
            // a released button.
            var x = Math.Min(_marqueeZoomStart.X, pos.X);
            var y = Math.Min(_marqueeZoomStart.Y, pos.Y);
            Canvas.SetLeft(MarqueeZoomRect, x);
            Canvas.SetTop(MarqueeZoomRect, y);
            MarqueeZoomRect.Width = Math.Abs(pos.X - _marqueeZoomStart.X);
            MarqueeZoomRect.Height = Math.Abs(pos.Y - _marqueeZoomStart.Y);
        }

        // Dimension annotation preview line
        if (_isDrawingDimension)
        {
            // Only the end point follows the snapped cursor. The start is kept from when the
            // dimension was begun.
            DimensionPreview.X2 = snapped.X;
            DimensionPreview.Y2 = snapped.Y;
        }

        // Paint wire drag
        if (_isPaintDragging)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                // A released button ends the paint drag: the painted-segment and label caches and
                // both axis constraints are cleared, the guides are hidden and the tool returns to
                // Select.
                _isPaintDragging = false;
                _paintedWireSegments.Clear();
                _paintedLabelAnchors.Clear();
                _isVerticalConstraint = false;
                HideVerticalGuide();
                _isHorizontalConstraint = false;
                HideHorizontalGuide();
                SetTool("Select");
                return;
            }

            bool shiftHeld = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // KeyDown handler can miss V/H events (focus lost to ToolDrawer, etc.)
            bool vertKeyHeld = _isVerticalConstraint || Keyboard.IsKeyDown(Key.V);
            bool horizKeyHeld = _isHorizontalConstraint || Keyboard.IsKeyDown(Key.H);

            // Painting happens only while Shift, V or H is held; plain movement paints nothing.
            if (!shiftHeld && !vertKeyHeld && !horizKeyHeld)
                return;

            // Paints at the raw, unsnapped cursor position.
            PaintWireAtPosition(new Point2D(pos.X, pos.Y));
        }
    }
}
