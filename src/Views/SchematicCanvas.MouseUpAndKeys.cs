/*
 * Finishes mouse-driven edits, zooms on the mouse wheel and maps keyboard shortcuts for the
 * schematic canvas. Canvas_MouseUp checks each drag, resize, selection and zoom flag that earlier
 * mouse handlers set. For each flag that is set, it releases mouse capture, restores or commits
 * the dragged item, clears that interaction's fields and redraws. Canvas_MouseWheel rescales the
 * view about the cursor, and Canvas_KeyDown picks tools, undo/redo, sheet-table clipboard actions
 * and placement rotation from the key and its modifiers. Holding V or H arms the paint tool with
 * an axis constraint, and Canvas_KeyUp with DisarmKeyArmedPainter returns to Select when the keys
 * are released. The paint constraint flags are shared between those key handlers and the
 * paint-drag cleanup at the end of mouse-up.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

public partial class SchematicCanvas : UserControl
{
    /// <summary>
    /// The checks below are separate ifs rather than else-ifs, so if several interaction flags are
    /// set at once, all of them are cleared in order on one release.
    /// </summary>
    private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Middle-button panning ends here regardless of the left button, and capture is released
        // on the control itself rather than on DrawingCanvas.
        if (e.MiddleButton == MouseButtonState.Released && _isPanning)
        {
            _isPanning = false;
            ReleaseMouseCapture();
        }

        // Everything after this handles left-button release only; a middle-button release while
        // the left button is still down just stops panning.
        if (e.LeftButton != MouseButtonState.Released) return;

        EdgeScroller.Stop();

        if (_isDraggingPinLabel)
        {
            // Capture is released only when DrawingCanvas holds it, which avoids releasing a
            // capture some other element may own.
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            // A click that never crossed the drag threshold leaves the label where it was.
            if (!_pinLabelDragMovedPastThreshold && _dragPinLabel != null)
                _dragPinLabel.LabelOffset = _pinLabelOriginalOffset;
            // Every pin-label drag field is cleared so a later mouse move cannot keep moving a
            // stale label or element.
            _isDraggingPinLabel = false;
            _pinLabelDragMovedPastThreshold = false;
            _dragPinLabelSymbol = null;
            _dragPinLabel = null;
            _dragPinLabelElement = null;
            RefreshCanvas();
        }

        if (_isDraggingComponentLabel && _dragLabelSymbol != null)
        {
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            if (!_labelDragMovedPastThreshold)
            {
                // _draggedLabelType chooses which offset to restore; any value other than the
                // three named strings, including null, restores ValueOffset.
                if (_draggedLabelType == "Designator")
                    _dragLabelSymbol.LabelOffset = _labelOriginalOffset;
                else if (_draggedLabelType == "Manufacturer")
                    _dragLabelSymbol.ManufacturerOffset = _labelOriginalOffset;
                else if (_draggedLabelType == "Notes")
                    _dragLabelSymbol.NotesOffset = _labelOriginalOffset;
                else
                    _dragLabelSymbol.ValueOffset = _labelOriginalOffset;
            }
            // The symbol reference is dropped, but the label type and original offset are left as
            // they are.
            _isDraggingComponentLabel = false;
            _labelDragMovedPastThreshold = false;
            _dragLabelSymbol = null;
            RefreshCanvas();
        }

        if (_isDraggingWireLabel)
        {
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            _isDraggingWireLabel = false;
            _dragWireLabelWire = null;
            _dragWireLabel = null;
            _dragWireLabelElement = null;
            _dragWireLabelHighlight = null;
            // The initial-position collections are emptied so the next wire-label drag starts
            // without entries from this one.
            _dragWireLabelInitialTs.Clear();
            _dragWireLabelInitialAnchors.Clear();
            RefreshCanvas();
        }

        if (_isDraggingTwistedPairLabel)
        {
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            _isDraggingTwistedPairLabel = false;
            _dragTwistedPairGroup = null;
            RefreshCanvas();
        }

        if (_isDraggingAutoWireLabel)
        {
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            _isDraggingAutoWireLabel = false;
            _dragAutoWireLabelWire = null;
            RefreshCanvas();
        }

        if (_isDraggingAttrLabel)
        {
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            _isDraggingAttrLabel = false;
            _dragAttrLabelWire = null;
            RefreshCanvas();
        }

        if (_isDraggingWaypoint && _dragWire != null)
        {
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            _isDraggingWaypoint = false;
            // Redundant waypoints are pruned only after a real move (no pending undo) and only on
            // non-spline wires, with 0.5 passed as the threshold argument.
            if (!_wireDragUndoPending && !_dragWire.IsSpline)
                WireRouteEditing.RemoveRedundantWaypoints(_dragWire.Waypoints, 0.5);
            _dragWire = null;
            // -1 marks that no waypoint is being dragged.
            _dragWaypointIndex = -1;
            // A pending undo means the waypoint never moved, so nothing to redraw.
            bool waypointMoved = !_wireDragUndoPending;
            // The pending flag is read into waypointMoved before being reset, because waypoint and
            // segment drags share it and the next drag must start with it false.
            _wireDragUndoPending = false;
            if (waypointMoved)
                RefreshCanvas();
        }

        if (_isDraggingWireSegment && _dragWire != null)
        {
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            _isDraggingWireSegment = false;
            // Segment drags can insert a pin stub, so that flag is reset along with the rest of
            // the segment drag state.
            _pinStubInserted = false;
            if (!_wireDragUndoPending && !_dragWire.IsSpline)
                WireRouteEditing.RemoveRedundantWaypoints(_dragWire.Waypoints, 0.5);
            _dragWire = null;
            _dragSegmentIndex = -1;
            // As with waypoints, a still-pending undo means the segment never moved, so the redraw
            // is skipped.
            bool segmentMoved = !_wireDragUndoPending;
            _wireDragUndoPending = false;
            if (segmentMoved)
                RefreshCanvas();
        }

        if (_isDraggingConnectorImage && _connectorImageDragSymbol != null)
        {
            var releasePos = e.GetPosition(DrawingCanvas);
            // The final offset comes from the release position itself, not from the last
            // mouse-move update.
            double dx = releasePos.X - _connectorImageDragStart.X;
            double dy = releasePos.Y - _connectorImageDragStart.Y;
            // Movement is measured as |dx|+|dy|; for example, dx 0.6 and dy 0.3 give 0.9, which
            // counts as not moved.
            bool imageMoved = Math.Abs(dx) + Math.Abs(dy) > 1.0;
            // The offset is written even for tiny moves; for example, an original (10,20) with a
            // release 0.5 to the right becomes (10.5,20), but no redraw follows.
            _connectorImageDragSymbol.ConnectorImageOffset = new Point2D(
                _connectorImageOriginalOffset.X + dx,
                _connectorImageOriginalOffset.Y + dy);
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            _isDraggingConnectorImage = false;
            _connectorImageDragSymbol = null;
            _dragConnectorImageElement = null;
            _dragConnectorImageHighlight = null;
            // The multi-image original offsets and the image undo flag are cleared so the next
            // image drag snapshots fresh values.
            _multiImageDragOriginalOffsets.Clear();
            _connectorImageDragUndoPending = false;
            if (imageMoved)
                RefreshCanvas();
        }

        if (_isResizingConnectorImage)
        {
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            _isResizingConnectorImage = false;
            _resizeConnectorSymbol = null;
            RefreshCanvas();
        }

        if (_isDraggingShape)
        {
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            _isDraggingShape = false;
            _dragShape = null;
            _dragShapeVisual = null;
            // A shape drag marks the document modified on every release, even when the shape never
            // moved.
            MarkModified();
            RefreshCanvas();
        }

        if (_isDragging && _dragSymbol != null)
        {
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            var dropPos = e.GetPosition(DrawingCanvas);
            // Only a real move (not a click) is reported to listeners.
            if (Math.Abs(dropPos.X - _dragStart.X) + Math.Abs(dropPos.Y - _dragStart.Y) >= 2.0)
                OnSymbolMoved?.Invoke(_dragSymbol, _dragOriginalPosition, _dragSymbol.Position);
            // All multi-selection snapshots and alignment guides are cleared so the next drag
            // starts from empty state.
            _isDragging = false;
            _dragTarget = null;
            _dragSymbol = null;
            _multiDragInitialPositions.Clear();
            _multiDragInitialWireWaypoints.Clear();
            _multiDragInitialAnnotationPositions.Clear();
            _multiDragInitialWireLabelOffsets.Clear();
            _multiDragInitialImagePositions.Clear();
            _multiDragInitialDimensionPositions.Clear();
            _placementAlignGuideX = null;
            _placementAlignGuideY = null;
            HideToolIndicator();
            RefreshCanvas();
        }

        if (_isDraggingAnnotation && _dragAnnotation != null)
        {
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            _isDraggingAnnotation = false;
            _dragAnnotation = null;
            _multiAnnotationDragPositions.Clear();
            RefreshCanvas();
        }

        if (_isResizingAnnotation)
        {
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            _isResizingAnnotation = false;
            _resizeAnnotation = null;
            RefreshCanvas();
        }

        if (_isResizingImage)
        {
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            _isResizingImage = false;
            _resizeImage = null;
            RefreshCanvas();
        }

        if (_isDraggingImage && _dragImage != null)
        {
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            _isDraggingImage = false;
            _dragImage = null;
            _dragImageExtras = null;
            RefreshCanvas();
        }

        if (_isDraggingDimension)
        {
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            _isDraggingDimension = false;
            _dragDimension = null;
            RefreshCanvas();
        }

        if (_isSelecting)
        {
            _isSelecting = false;
            SelectionRect.Visibility = Visibility.Collapsed;
            // The rectangle's bounds are read from its canvas position and size before its size is
            // reset below.
            double left = Canvas.GetLeft(SelectionRect);
            double top = Canvas.GetTop(SelectionRect);
            SelectObjectsInRectangle(
                new Point(left, top),
                new Point(left + SelectionRect.Width, top + SelectionRect.Height));
            // Width and height are zeroed after the selection is taken, so the collapsed rectangle
            // keeps no leftover size.
            SelectionRect.Width = 0;
            SelectionRect.Height = 0;
        }

        if (_isMarqueeZooming)
        {
            _isMarqueeZooming = false;
            MarqueeZoomRect.Visibility = Visibility.Collapsed;
            var endPos = e.GetPosition(DrawingCanvas);
            double width = Math.Abs(endPos.X - _marqueeZoomStart.X);
            double height = Math.Abs(endPos.Y - _marqueeZoomStart.Y);
            // A marquee of 5 or less in either dimension is treated as a click: no zoom happens,
            // but the tool still returns to Select. For example, 100×3 is ignored.
            if (width > 5 && height > 5)
            {
                // Shift held while drawing the marquee zooms out instead of in.
                bool zoomOut = (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                PerformMarqueeZoom(_marqueeZoomStart, endPos, zoomOut);
                if (zoomOut)
                    ZoomSounds.PlayZoomOut();
                else
                    ZoomSounds.PlayZoomIn();
            }
            SetTool("Select");
        }

        if (_isPaintDragging)
        {
            // Ending a paint drag clears the painted-item tracking and both axis constraints with
            // their guides.
            _isPaintDragging = false;
            _paintedWireSegments.Clear();
            _paintedLabelAnchors.Clear();
            _isVerticalConstraint = false;
            HideVerticalGuide();
            _isHorizontalConstraint = false;
            HideHorizontalGuide();
            // In sticky paint mode the paint tool stays active for further drags; otherwise the
            // tool reverts to Select.
            if (!_stickyPaintMode)
                SetTool("Select");
        }
    }

    /// <summary>
    /// Raised from mouse-up with the symbol, its position before the drag and its position after.
    /// </summary>
    public event Action<SymbolInstance, Point2D, Point2D>? OnSymbolMoved;
    public event Action<string>? OnToolChanged;

    private void Canvas_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        var mouse = e.GetPosition(DrawingCanvas);
        // Each wheel notch scales by 1.1 in or 1/1.1 out; for example, zoom 1.0 becomes 1.1 or
        // about 0.909.
        double factor = e.Delta > 0 ? 1.1 : 1.0 / 1.1;
        double newZoom = Math.Clamp(_zoom * factor, MinZoom, MaxZoom);
        // At MinZoom or MaxZoom the clamped value barely changes, so the method returns before
        // pushing zoom history or touching the transforms.
        if (Math.Abs(newZoom - _zoom) <= 0.001) return;

        PushZoomHistory();
        // Keep the point under the cursor fixed on screen while zooming.
        double screenX = mouse.X * ZoomTransform.ScaleX + PanTransform.X;
        double screenY = mouse.Y * ZoomTransform.ScaleY + PanTransform.Y;
        _zoom = newZoom;
        ZoomTransform.ScaleX = _zoom;
        ZoomTransform.ScaleY = _zoom;
        PanTransform.X = screenX - mouse.X * _zoom;
        PanTransform.Y = screenY - mouse.Y * _zoom;
        // F0 rounds to a whole percent; for example, 1.1 shows as "110%".
        ZoomDisplay.Text = $"{_zoom * 100:F0}%";
    }

    private void Canvas_KeyDown(object sender, KeyEventArgs e)
    {
        // When ReleaseLockBlocksKey returns true, the key is consumed here and no shortcut runs.
        if (ReleaseLockBlocksKey(e)) { e.Handled = true; return; }

        switch (e.Key)
        {
            case Key.Escape:
                CancelCurrentOperation();
                e.Handled = true;
                break;
            case Key.Left:
                // Arrow keys rotate the symbol or connector being placed.
                if (_placementMode.HasValue)
                {
                    // Adding 360 before the modulo keeps the result non-negative; for example, 0
                    // becomes 270 rather than −90.
                    _placementRotation = (_placementRotation - 90 + 360) % 360;
                    RefreshCanvas();
                    e.Handled = true;
                }
                else if (_connectorPlacementMode != null)
                {
                    // Symbol placement takes priority; connector rotation changes only when no
                    // symbol placement mode is set.
                    _connectorPlacementRotation = (_connectorPlacementRotation - 90 + 360) % 360;
                    RefreshCanvas();
                    e.Handled = true;
                }
                break;
            case Key.Right:
                if (_placementMode.HasValue)
                {
                    // Turning right wraps 270 back to 0.
                    _placementRotation = (_placementRotation + 90) % 360;
                    RefreshCanvas();
                    e.Handled = true;
                }
                else if (_connectorPlacementMode != null)
                {
                    _connectorPlacementRotation = (_connectorPlacementRotation + 90) % 360;
                    RefreshCanvas();
                    e.Handled = true;
                }
                break;
            case Key.Up:
                if (_placementMode.HasValue)
                {
                    // Up and Down set an absolute rotation of 0 or 180 instead of stepping.
                    _placementRotation = 0;
                    RefreshCanvas();
                    e.Handled = true;
                }
                else if (_connectorPlacementMode != null)
                {
                    _connectorPlacementRotation = 0;
                    RefreshCanvas();
                    e.Handled = true;
                }
                break;
            case Key.Down:
                if (_placementMode.HasValue)
                {
                    _placementRotation = 180;
                    RefreshCanvas();
                    e.Handled = true;
                }
                else if (_connectorPlacementMode != null)
                {
                    _connectorPlacementRotation = 180;
                    RefreshCanvas();
                    e.Handled = true;
                }
                break;
            case Key.C:
                // Ctrl+C copies a selected sheet table; plain C picks the Wire tool.
                if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control && SelectedSheetTable() is { } copyTable)
                {
                    CopySheetTable(copyTable);
                    e.Handled = true;
                }
                else if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.None)
                {
                    SetTool("Wire");
                    e.Handled = true;
                }
                break;
            case Key.X:
                // Ctrl+X copies the selected sheet table and then deletes it; without a selected
                // table, or with other modifiers, the key is left unhandled.
                if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control && SelectedSheetTable() is { } cutTable)
                {
                    CopySheetTable(cutTable);
                    DeleteSheetTable(cutTable);
                    e.Handled = true;
                }
                break;
            case Key.V:
                // Ctrl+V pastes a copied sheet table; plain V arms the painter
                // with a vertical constraint.
                if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control && SheetTableClipboard.HasTable)
                {
                    PasteSheetTable(null);
                    e.Handled = true;
                }
                else if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.None)
                {
                    // The paint tool is entered only if EnsurePaintTemplateSelected leaves a
                    // template selected, and _paintArmedByKey records that a key armed it so
                    // key-up can revert.
                    if (_currentTool != "PaintAttributes")
                    {
                        EnsurePaintTemplateSelected();
                        if (_selectedPaintTemplate != null)
                        {
                            SetTool("PaintAttributes");
                            _paintArmedByKey = true;
                        }
                    }
                    // The constraint is captured once per press, so auto-repeat keydowns do not
                    // move the guide. It fixes X at the mouse position when V went down.
                    if (_currentTool == "PaintAttributes" && !_isVerticalConstraint)
                    {
                        _isVerticalConstraint = true;
                        var posV = Mouse.GetPosition(DrawingCanvas);
                        _verticalConstraintX = posV.X;
                        ShowVerticalGuide(_verticalConstraintX);
                    }
                    // Plain V is marked handled even when no template could be selected and
                    // painting did not start.
                    e.Handled = true;
                }
                break;
            case Key.A:
                if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control)
                {
                    SelectAll();
                    e.Handled = true;
                }
                break;
            case Key.Delete:
                // PerformEditTool reports whether it acted, and the Delete tool falls back to
                // DeleteSelected. This runs for any modifier combination.
                if (!PerformEditTool(DeleteTool))
                    DeleteSelected();
                e.Handled = true;
                break;
            case Key.R:
                // R applies the rotate tool for any modifiers, and its result is ignored.
                PerformEditTool(RotateTool);
                e.Handled = true;
                break;
            case Key.H:
                // Plain H arms the painter with a horizontal constraint.
                if (System.Windows.Input.Keyboard.Modifiers != ModifierKeys.None)
                    break;
                // This arms the painter the same way V does, but the constraint it sets is
                // horizontal.
                if (_currentTool != "PaintAttributes")
                {
                    EnsurePaintTemplateSelected();
                    if (_selectedPaintTemplate != null)
                    {
                        SetTool("PaintAttributes");
                        _paintArmedByKey = true;
                    }
                }
                // The horizontal constraint fixes Y at the mouse position when H went down, again
                // only once per press.
                if (_currentTool == "PaintAttributes" && !_isHorizontalConstraint)
                {
                    _isHorizontalConstraint = true;
                    var posH = Mouse.GetPosition(DrawingCanvas);
                    _horizontalConstraintY = posH.Y;
                    ShowHorizontalGuide(_horizontalConstraintY);
                }
                e.Handled = true;
                break;
            case Key.W:
                // W has no modifier check, so Ctrl+W also selects the Wire tool.
                SetTool("Wire");
                e.Handled = true;
                break;
            case Key.T:
                if (System.Windows.Input.Keyboard.Modifiers != ModifierKeys.None)
                    break;
                EnterTextPlacementMode();
                e.Handled = true;
                break;
            case Key.Z:
                // Ctrl+Z undoes, Alt+Z steps back through the zoom history,
                // plain Z starts a marquee zoom.
                if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control && _viewModel?.CanUndo == true)
                {
                    _viewModel.Undo();
                    RefreshCanvas();
                    e.Handled = true;
                }
                else if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Alt)
                {
                    PopZoomHistory();
                    e.Handled = true;
                }
                else if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.None)
                {
                    SetTool("MarqueeZoom");
                    e.Handled = true;
                }
                break;
            case Key.Y:
                // Ctrl+Y redoes the last undone edit.
                if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control && _viewModel?.CanRedo == true)
                {
                    _viewModel.Redo();
                    RefreshCanvas();
                    e.Handled = true;
                }
                break;
            case Key.N:
                if (System.Windows.Input.Keyboard.Modifiers != ModifierKeys.None)
                    break;
                SetTool("NetName");
                e.Handled = true;
                break;
            case Key.D:
                // Only Ctrl+D duplicates: the duplicate edit tool runs first, with
                // DuplicateSelected as the fallback.
                if (System.Windows.Input.Keyboard.Modifiers != ModifierKeys.Control)
                    break;
                if (!PerformEditTool(DuplicateTool))
                    DuplicateSelected();
                e.Handled = true;
                break;
            case Key.P:
                if (System.Windows.Input.Keyboard.Modifiers != ModifierKeys.None)
                    break;
                // Plain P calls ActivatePaintMode, unlike V and H, which call SetTool directly and
                // set _paintArmedByKey.
                ActivatePaintMode();
                e.Handled = true;
                break;
            case Key.F:
                if (System.Windows.Input.Keyboard.Modifiers != ModifierKeys.None)
                    break;
                FitToView();
                e.Handled = true;
                break;
            case Key.I:
                if (System.Windows.Input.Keyboard.Modifiers != ModifierKeys.None)
                    break;
                PlaceImage();
                e.Handled = true;
                break;
        }
    }

    private void Canvas_KeyUp(object sender, KeyEventArgs e)
    {
        // Releasing V clears only the vertical constraint. The check against the other key lets a
        // painter armed by V and H stay active until both keys are up.
        if (e.Key == Key.V && _currentTool == "PaintAttributes")
        {
            _isVerticalConstraint = false;
            HideVerticalGuide();
            // Passing whether H is still down keeps the painter armed while the horizontal
            // constraint is still held.
            DisarmKeyArmedPainter(System.Windows.Input.Keyboard.IsKeyDown(Key.H));
            e.Handled = true;
        }
        if (e.Key == Key.H && _currentTool == "PaintAttributes")
        {
            _isHorizontalConstraint = false;
            HideHorizontalGuide();
            DisarmKeyArmedPainter(System.Windows.Input.Keyboard.IsKeyDown(Key.V));
            e.Handled = true;
        }
    }

    private void DisarmKeyArmedPainter(bool otherKeyStillDown)
    {
        // The method keeps the paint tool if it was not armed by a key, if a paint drag is in
        // progress (mouse-up then decides using sticky mode), or if the other constraint key is
        // still held.
        if (!_paintArmedByKey || _isPaintDragging || otherKeyStillDown) return;
        _paintArmedByKey = false;
        SetTool("Select");
    }
}
