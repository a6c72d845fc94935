/*
 * Handles mouse input on the formboard drawing canvas. Canvas_MouseDown starts or completes an
 * action chosen by the current tool string. Canvas_PreviewMouseMove updates whichever gesture is
 * active, and the two mouse-up handlers end it. Flags such as _isDrawingDimension,
 * _isDrawingShape, _isSelecting and _isDragging carry a gesture from press to move to release; a
 * two-click tool sets its flag on the first click and commits on the second. Drags pass through
 * DragMoveTo, which snaps to the grid, can align to nearby elements, moves the UI elements and
 * writes the new position back to the model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

public partial class FormboardCanvas
{
    /// <summary>
    /// Left-button work runs first. Marquee zoom mode takes priority over every tool. The
    /// right-button checks below run after the left branch on the same event, so they are not
    /// skipped when the left branch has run.
    /// </summary>
    private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Takes keyboard focus, so key input goes to the canvas after a click on it.
        Focus();
        // The raw position is used for marquee zoom, rubber-band selection and coverings.
        // Placement tools use the grid-snapped copy made below.
        var position = GetCanvasPosition(e);

        if (e.LeftButton == MouseButtonState.Pressed)
        {
            if (_isMarqueeZoomMode)
            {
                _isMarqueeZooming = true;
                _marqueeZoomStart = position;
                _marqueeZoomEnd = position;
                MarqueeZoomRect.Visibility = Visibility.Visible;
                Canvas.SetLeft(MarqueeZoomRect, position.X);
                Canvas.SetTop(MarqueeZoomRect, position.Y);
                MarqueeZoomRect.Width = 0;
                MarqueeZoomRect.Height = 0;
                // Capturing the mouse keeps move and release events coming when the pointer leaves
                // the canvas mid-rectangle; PreviewMouseUp releases the capture.
                DrawingCanvas.CaptureMouse();
                return;
            }

            var snappedPos = SnapToGrid(position);

            switch (_currentTool)
            {
                case "Select":
                    // If a drag is already in progress, no rubber band starts.
                    if (!_isDragging)
                    {
                        // Rubber-band selection. Without Ctrl it starts a new
                        // selection; holding Ctrl extends the current one.
                        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                        {
                            ClearMultiSelection();
                            _viewModel?.ClearSelection();
                            _selectedCoveringId = Guid.Empty;
                            RefreshSelection();
                        }
                        // The rectangle starts at zero size. The move handler stretches it, and
                        // Canvas_MouseUp selects what it covers.
                        _isSelecting = true;
                        _selectionStart = position;
                        SelectionRect.Visibility = Visibility.Visible;
                        Canvas.SetLeft(SelectionRect, position.X);
                        Canvas.SetTop(SelectionRect, position.Y);
                        SelectionRect.Width = 0;
                        SelectionRect.Height = 0;
                    }
                    break;
                // One-click placement tools place once and then fall back to Select.
                case "Connector":
                    AddConnector(snappedPos);
                    SetTool("Select");
                    break;
                case "Branch":
                    AddBranchNode(snappedPos);
                    SetTool("Select");
                    break;
                case "Segment":
                    // The first click starts a polyline with one point, and later clicks append to
                    // it. A right-click finishes it through FinishSegment. Between clicks, the
                    // move handler keeps one extra hover point at the end of the preview.
                    if (!_isDrawingSegment)
                    {
                        _isDrawingSegment = true;
                        _segmentPoints.Clear();
                        _segmentPoints.Add(snappedPos);
                        SegmentPreview.Points.Clear();
                        SegmentPreview.Points.Add(snappedPos);
                        SegmentPreview.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        _segmentPoints.Add(snappedPos);
                        SegmentPreview.Points.Add(snappedPos);
                    }
                    break;
                case "Splice":
                    AddSplice(snappedPos);
                    SetTool("Select");
                    break;
                case "Text":
                    PlaceTextAnnotation(snappedPos);
                    SetTool("Select");
                    break;
                case "Note":
                    PlaceNoteAnnotation(snappedPos);
                    SetTool("Select");
                    break;
                case "Image":
                    PlaceImageAnnotation(snappedPos);
                    SetTool("Select");
                    break;
                case "BranchLabel":
                    PlaceBranchLabel(snappedPos);
                    SetTool("Select");
                    break;
                // Covering keeps the raw position and stays the active tool, so several coverings
                // can be applied in a row.
                case "Covering":
                    ApplyPendingCoveringAtPoint(position);
                    break;
                case "Dimension":
                    // The first click is snapped alone; the second is snapped relative to the
                    // stored start. A dimension is only added if it is longer than 5 units. For
                    // example, (0,0) to (3,4) measures exactly 5, so nothing is added, yet the
                    // tool still returns to Select.
                    var dimPoint = _isDrawingDimension ? SnapDimensionEnd(_dimensionStartPoint, snappedPos) : SnapDimensionPoint(snappedPos);
                    if (!_isDrawingDimension)
                    {
                        _isDrawingDimension = true;
                        _dimensionStartPoint = dimPoint;
                        DimensionPreview.X1 = dimPoint.X;
                        DimensionPreview.Y1 = dimPoint.Y;
                        DimensionPreview.X2 = dimPoint.X;
                        DimensionPreview.Y2 = dimPoint.Y;
                        DimensionPreview.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        _isDrawingDimension = false;
                        DimensionPreview.Visibility = Visibility.Collapsed;
                        HideDimensionSnapMarker();
                        var start = new Point2D(_dimensionStartPoint.X, _dimensionStartPoint.Y);
                        var end = new Point2D(dimPoint.X, dimPoint.Y);
                        if (start.DistanceTo(end) > 5)
                        {
                            _viewModel?.AddDimension(start, end);
                            RefreshCanvas();
                        }
                        SetTool("Select");
                    }
                    break;
                // Arrow reuses the DimensionPreview line as its rubber band, and it snaps only to
                // the grid. Like dimensions, arrows of 5 units or less are dropped.
                case "Arrow":
                    if (!_isDrawingArrow)
                    {
                        _isDrawingArrow = true;
                        _arrowStartPoint = snappedPos;
                        DimensionPreview.X1 = snappedPos.X;
                        DimensionPreview.Y1 = snappedPos.Y;
                        DimensionPreview.X2 = snappedPos.X;
                        DimensionPreview.Y2 = snappedPos.Y;
                        DimensionPreview.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        _isDrawingArrow = false;
                        DimensionPreview.Visibility = Visibility.Collapsed;
                        var arrowStart = new Point2D(_arrowStartPoint.X, _arrowStartPoint.Y);
                        var arrowEnd = new Point2D(snappedPos.X, snappedPos.Y);
                        if (arrowStart.DistanceTo(arrowEnd) > 5)
                        {
                            _viewModel?.AddArrow(arrowStart, arrowEnd);
                            RefreshCanvas();
                        }
                        SetTool("Select");
                    }
                    break;
                case "ShapeNail":
                case "ShapeWireFork":
                case "ShapeConnectorHolder":
                    // Fixtures are one-click tools.
                    if (_viewModel != null)
                    {
                        // The fixture kind is the tool name without "Shape"; for example,
                        // "ShapeNail" gives "Nail". The tag is chosen from the existing shapes.
                        // The tool stays active, so each click places another fixture.
                        var fixtureKind = _currentTool.Substring("Shape".Length);
                        var fixtureTag = ShapeFixtures.NextTag(fixtureKind, _viewModel.Shapes);
                        _viewModel.AddShape(ShapeFixtures.Create(
                            fixtureKind, new Point2D(snappedPos.X, snappedPos.Y), fixtureTag));
                        RefreshCanvas();
                    }
                    break;
                case "ShapeLine":
                case "ShapeRectangle":
                case "ShapePrintPage":
                case "ShapeEllipse":
                case "ShapeRevisionCloud":
                    // First click stores the start and shows a preview; second click removes the
                    // preview and commits.
                    if (!_isDrawingShape)
                    {
                        _isDrawingShape = true;
                        _shapeStartPoint = snappedPos;
                        UpdateShapePreview(snappedPos);
                    }
                    else
                    {
                        _isDrawingShape = false;
                        RemoveShapePreview();
                        var start = new Point2D(_shapeStartPoint.X, _shapeStartPoint.Y);
                        var end = new Point2D(snappedPos.X, snappedPos.Y);
                        // A print page must span at least PrintPages.MinimumSide on both axes. It
                        // leaves the tool active and shows its hint again, so several pages can be
                        // drawn in turn.
                        if (_currentTool == "ShapePrintPage")
                        {
                            // Print pages have their own minimum size, so they
                            // bypass the generic 4-unit annotation gate.
                            if (_viewModel != null &&
                                Math.Abs(end.X - start.X) >= PrintPages.MinimumSide &&
                                Math.Abs(end.Y - start.Y) >= PrintPages.MinimumSide)
                            {
                                // Turns print-page display on, so the page just drawn is visible.
                                _viewModel.Data.ShowPrintPages = true;
                                _viewModel.AddShape(PrintPages.Create(start, end, _viewModel.Shapes));
                                RefreshCanvas();
                                ShowToolHint(_currentTool);
                            }
                        }
                        else
                        {
                            // Other shapes need a diagonal longer than 4 units. The tool then
                            // returns to Select even when the shape is too small to keep.
                            if (start.DistanceTo(end) > 4)
                            {
                                // A revision cloud takes the title block's revision, which can be
                                // null through the ?. chain. Every other kind becomes a
                                // ShapeAnnotation whose Kind is the tool name minus "Shape"; for
                                // example, "ShapeEllipse" gives "Ellipse".
                                _viewModel?.AddShape(_currentTool == "ShapeRevisionCloud"
                                    ? RevisionCloud.Create(
                                        start,
                                        end,
                                        _viewModel.Data?.TitleBlock?.Revision)
                                    : new ShapeAnnotation
                                    {
                                        Kind = _currentTool.Substring("Shape".Length),
                                        Start = start,
                                        End = end
                                    });
                                RefreshCanvas();
                            }
                            SetTool("Select");
                        }
                    }
                    break;
            }
        }

        // Right-click while a connector preview is shown rotates it clockwise. It also sets
        // _suppressNextRightUp, so PreviewMouseUp swallows the matching release.
        if (e.RightButton == MouseButtonState.Pressed && _currentTool == "Connector" && PlacementConnector != null)
        {
            RotatePlacementPreview(clockwise: true);
            _suppressNextRightUp = true;
            e.Handled = true;
            return;
        }

        // Only the first matching in-progress state is handled. A right-click cancels a dimension,
        // arrow or shape without committing it, but it finishes a segment at the snapped pointer
        // position.
        if (e.RightButton == MouseButtonState.Pressed && _isDrawingDimension)
        {
            _isDrawingDimension = false;
            DimensionPreview.Visibility = Visibility.Collapsed;
            HideDimensionSnapMarker();
        }
        else if (e.RightButton == MouseButtonState.Pressed && _isDrawingArrow)
        {
            _isDrawingArrow = false;
            DimensionPreview.Visibility = Visibility.Collapsed;
        }
        else if (e.RightButton == MouseButtonState.Pressed && _isDrawingShape)
        {
            _isDrawingShape = false;
            RemoveShapePreview();
        }
        else if (e.RightButton == MouseButtonState.Pressed && _isDrawingSegment)
        {
            FinishSegment(SnapToGrid(position));
        }
        else if (e.RightButton == MouseButtonState.Pressed && _currentTool == "Select")
        {
            // An element that carries its own context menu and Tag handles the
            // right-click itself; don't open the canvas-wide menu over it.
            if (e.OriginalSource is DependencyObject source)
            {
                // Walks from the clicked element up to the canvas. A FrameworkContentElement is
                // not a Visual, so its logical Parent is followed instead of
                // VisualTreeHelper.GetParent.
                for (DependencyObject? node = source; node != null && node != DrawingCanvas;
                     node = node is FrameworkContentElement content ? content.Parent : VisualTreeHelper.GetParent(node))
                {
                    // The first ancestor with both a ContextMenu and a Tag gets the right-click,
                    // and the canvas menu is not shown.
                    if (node is FrameworkElement element && element.ContextMenu != null && element.Tag != null)
                    {
                        return;
                    }
                }
            }

            ShowCanvasContextMenu(position);
        }
    }

    /// <summary>
    /// Alignment radius in canvas units: 16 screen units scaled by the zoom, but never below 14.
    /// Zoom 0.5 gives 32; zoom 2 gives 8, which is raised to 14. A NaN or non-positive zoom counts
    /// as 1, giving 16.
    /// </summary>
    private double AlignmentTolerance
    {
        get
        {
            var zoom = ZoomTransform?.ScaleX ?? 1d;
            if (double.IsNaN(zoom) || zoom <= 0) zoom = 1;
            return Math.Max(14, 16 / zoom);
        }
    }

    /// <summary>
    /// Searches nodes, splices and branch nodes for the nearest X and the nearest Y, each on its
    /// own axis. The dragged element and selected elements are skipped, since they move with the
    /// drag. Matches must be strictly closer than the tolerance. For example, with candidate
    /// (100,200), tolerance 14 and a node at (108,500), X snaps to 108 and Y stays null.
    /// </summary>
    private (double? X, double? Y) FindAlignmentTargets(Point2D candidate)
    {
        if (_viewModel == null) return (null, null);
        var tolerance = AlignmentTolerance;
        double bestDx = tolerance, bestDy = tolerance;
        double? guideX = null, guideY = null;
        void Consider(Guid id, Point2D position, bool excluded)
        {
            if (excluded) return;
            var dx = Math.Abs(position.X - candidate.X);
            if (dx < bestDx) { bestDx = dx; guideX = position.X; }
            var dy = Math.Abs(position.Y - candidate.Y);
            if (dy < bestDy) { bestDy = dy; guideY = position.Y; }
        }

        // Id of the dragged model element; any other drag target yields Guid.Empty.
        var dragId = _dragTargetData is FormboardNode n ? n.Id :
                     _dragTargetData is FormboardSplice s ? s.Id :
                     _dragTargetData is BranchNode b ? b.Id : Guid.Empty;

        foreach (var node in _viewModel.Nodes)
            Consider(node.Id, node.Position, node.Id == dragId || _selectedNodes.Contains(node.Id));
        foreach (var splice in _viewModel.Splices)
            Consider(splice.Id, splice.Position, splice.Id == dragId || _selectedSplices.Contains(splice.Id));
        foreach (var branch in _viewModel.BranchNodes)
            Consider(branch.Id, branch.Position, branch.Id == dragId || _selectedBranchNodes.Contains(branch.Id));

        return (guideX, guideY);
    }

    /// <summary>
    /// Same nearest-per-axis search, but over the top-left corners of the rendered tables. Tables
    /// whose Left or Top is unset (NaN) are skipped, as are the dragged table and selected tables.
    /// </summary>
    private (double? X, double? Y) FindTableAlignmentTargets(Point2D topLeft, Guid draggedTableId)
    {
        var tolerance = AlignmentTolerance;
        double bestDx = tolerance, bestDy = tolerance;
        double? guideX = null, guideY = null;
        foreach (var child in TablesLayer.Children)
        {
            if (child is not FrameworkElement fe || fe.Tag is not ConnectionTable table) continue;
            if (table.Id == draggedTableId || _selectedTables.Contains(table.Id)) continue;
            var l = Canvas.GetLeft(fe);
            var t = Canvas.GetTop(fe);
            if (double.IsNaN(l) || double.IsNaN(t)) continue;
            var dx = Math.Abs(l - topLeft.X);
            if (dx < bestDx) { bestDx = dx; guideX = l; }
            var dy = Math.Abs(t - topLeft.Y);
            if (dy < bestDy) { bestDy = dy; guideY = t; }
        }
        return (guideX, guideY);
    }

    private void ClearAlignmentGuides()
    {
        // Iterates backwards, so RemoveAt does not shift indices that are still to be visited.
        for (var i = InteractionLayer.Children.Count - 1; i >= 0; i--)
        {
            if (InteractionLayer.Children[i] is FrameworkElement fe && fe.Tag as string == AlignGuideTag)
                InteractionLayer.Children.RemoveAt(i);
        }
    }

    /// <summary>
    /// Order matters here. Panning and painting return first. Then come edge scrolling and the
    /// coordinate readout. Marquee zoom, print-page resize, arrow-point move, image resize and
    /// element drag each end the handler once handled. Non-exclusive preview updates follow.
    /// </summary>
    private void Canvas_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_isPanning)
        {
            // Pan is measured in control coordinates, because canvas coordinates shift as the pan
            // transform changes.
            var delta = e.GetPosition(this) - _lastMousePosition;
            PanTransform.X = _panStart.X + delta.X;
            PanTransform.Y = _panStart.Y + delta.Y;
            return;
        }

        if (_isPaintingStroke)
        {
            // If the button was released without a mouse-up arriving here, the stroke is ended and
            // normal move handling continues.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                EndPaintStroke();
            }
            else
            {
                var paintPosition = GetCanvasPosition(e);
                PaintWireAtPosition(new Point2D(paintPosition.X, paintPosition.Y));
                return;
            }
        }

        if (e.LeftButton == MouseButtonState.Pressed && !_isMarqueeZooming)
        {
            // Edge scrolling runs while the left button is held, except during marquee zoom.
            // Otherwise it is stopped.
            EdgeScroller.Update(e.GetPosition(this), new Size(ActualWidth, ActualHeight));
        }
        else
        {
            EdgeScroller.Stop();
        }

        var position = GetCanvasPosition(e);
        var snappedPos = SnapToGrid(position);
        // The readout shows the snapped position rounded to whole units.
        CoordinateDisplay.Text = $"X: {snappedPos.X:F0}, Y: {snappedPos.Y:F0}";

        if (_isMarqueeZooming && e.LeftButton == MouseButtonState.Pressed)
        {
            _marqueeZoomEnd = position;
            // Min and Abs keep the rectangle's width and height positive when dragging up or to
            // the left.
            var x = Math.Min(_marqueeZoomStart.X, _marqueeZoomEnd.X);
            var y = Math.Min(_marqueeZoomStart.Y, _marqueeZoomEnd.Y);
            var w = Math.Abs(_marqueeZoomEnd.X - _marqueeZoomStart.X);
            var h = Math.Abs(_marqueeZoomEnd.Y - _marqueeZoomStart.Y);
            Canvas.SetLeft(MarqueeZoomRect, x);
            Canvas.SetTop(MarqueeZoomRect, y);
            MarqueeZoomRect.Width = w;
            MarqueeZoomRect.Height = h;
            return;
        }

        // Resize a print page by its handle.
        if (e.LeftButton == MouseButtonState.Pressed && PrintPageResizeMove(position))
        {
            return;
        }

        if (e.LeftButton == MouseButtonState.Pressed &&
            ArrowPointMove(position))
        {
            return;
        }

        // The canvas drag delta is rotated by the negative image rotation into the image's own
        // axes before ImageResizeMath is applied. For example, at 90° a drag of (10,0) gives cos 0
        // and sin -1, so the local drag is (0,-10).
        if (_isResizingImage && _resizingImage != null && e.LeftButton == MouseButtonState.Pressed)
        {
            // Drag delta in canvas coordinates.
            var dragDeltaCanvasX = position.X - _resizingStartPos.X;
            var dragDeltaCanvasY = position.Y - _resizingStartPos.Y;
            // Unrotate into the image's local space.
            var unrotAngle = -_resizingImage.Rotation * Math.PI / 180.0;
            var cosU = Math.Cos(unrotAngle);
            var sinU = Math.Sin(unrotAngle);
            var localDragX = dragDeltaCanvasX * cosU - dragDeltaCanvasY * sinU;
            var localDragY = dragDeltaCanvasX * sinU + dragDeltaCanvasY * cosU;

            // The new size and position come from the original size and position taken when the
            // resize began, not from the last sample. Each move therefore recomputes from the same
            // base.
            var (newSize, newPosition) = ImageResizeMath.Resize(
                _resizingHandle,
                localDragX,
                localDragY,
                _resizingOriginalSize,
                _resizingOriginalPosition,
                _resizingImage.Scale,
                _resizingImage.Rotation,
                20);

            _resizingImage.Size = newSize;
            _resizingImage.Position = newPosition;
            // During the gesture only a refresh is requested. Canvas_MouseUp marks unsaved changes
            // and does a full RefreshCanvas.
            RequestCanvasRefresh();
            return;
        }

        if (_isDragging && _dragTarget != null && e.LeftButton == MouseButtonState.Pressed)
        {
            // Holding Shift aligns the dragged element with nearby elements.
            DragMoveTo(position, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
            return;
        }

        if (_isDrawingSegment && _segmentPoints.Count > 0)
        {
            // Drops the previous hover point before adding the new one, so the preview holds only
            // the clicked points plus one trailing point.
            if (SegmentPreview.Points.Count > _segmentPoints.Count)
                SegmentPreview.Points.RemoveAt(SegmentPreview.Points.Count - 1);
            SegmentPreview.Points.Add(snappedPos);
        }

        if (_isDrawingDimension)
        {
            // The end uses the same SnapDimensionEnd as the committing click, so the preview
            // matches what will be added.
            var endPoint = SnapDimensionEnd(_dimensionStartPoint, snappedPos);
            DimensionPreview.X2 = endPoint.X;
            DimensionPreview.Y2 = endPoint.Y;
        }
        else if (_isDrawingArrow)
        {
            DimensionPreview.X2 = snappedPos.X;
            DimensionPreview.Y2 = snappedPos.Y;
        }
        else if (_currentTool == "Dimension")
        {
            // The return value is discarded here, so the call matters only for its side effects.
            SnapDimensionPoint(snappedPos);
        }

        // Update placement preview if placing a connector
        if (_currentTool == "Connector" && PlacementConnector != null)
        {
            UpdateConnectorPlacementPreview(snappedPos);
        }

        if (_isDrawingShape)
        {
            UpdateShapePreview(snappedPos);
        }
        else if (_currentTool is "ShapeNail" or "ShapeWireFork" or "ShapeConnectorHolder")
        {
            // Shows a fixture ghost under the pointer while a one-click fixture tool is active.
            UpdateFixtureGhost(snappedPos);
        }

        if (_isSelecting)
        {
            // Stretches the selection rectangle from the press point, normalised the same way as
            // the marquee zoom rectangle.
            var x = Math.Min(_selectionStart.X, position.X);
            var y = Math.Min(_selectionStart.Y, position.Y);
            var w = Math.Abs(position.X - _selectionStart.X);
            var h = Math.Abs(position.Y - _selectionStart.Y);
            Canvas.SetLeft(SelectionRect, x);
            Canvas.SetTop(SelectionRect, y);
            SelectionRect.Width = w;
            SelectionRect.Height = h;
        }
    }

    /// <summary>
    /// On left release, print-page resize and arrow-point move are ended on every release, whether
    /// or not they were active. An image resize marks the document unsaved. A rubber band selects
    /// what it covers, is hidden, and then the canvas is redrawn.
    /// </summary>
    private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Released)
        {
            EdgeScroller.Stop();
            PrintPageResizeEnd();
            ArrowPointMoveEnd();

            if (_isResizingImage)
            {
                _isResizingImage = false;
                _resizingImage = null;
                // Capture is released only if the canvas holds it.
                if (DrawingCanvas.IsMouseCaptured)
                {
                    DrawingCanvas.ReleaseMouseCapture();
                }

                if (_viewModel != null)
                {
                    _viewModel.HasUnsavedChanges = true;
                }
                RefreshCanvas();
            }

            if (_isSelecting)
            {
                _isSelecting = false;
                SelectElementsInMarquee();
                SelectionRect.Visibility = Visibility.Collapsed;
                RefreshCanvas();
            }

            if (_isDragging)
            {
                EndDrag();
            }
        }
    }

    /// <summary>
    /// Preview mouse-up tunnels, so it runs before Canvas_MouseUp for the same release. It ends
    /// paint strokes, middle-button panning, marquee zoom and unzoom, and drags, including drags
    /// that turn out to be clicks.
    /// </summary>
    private void Canvas_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && _isPaintingStroke)
        {
            EndPaintStroke();
        }

        // If we just finished a rotate-on-right-click, swallow the matching right-up.
        if (e.ChangedButton == MouseButton.Right && _suppressNextRightUp)
        {
            _suppressNextRightUp = false;
            e.Handled = true;
            return;
        }

        if (e.ChangedButton == MouseButton.Middle && _isPanning)
        {
            _isPanning = false;
            // Panning captures the control itself, not DrawingCanvas, so that is the capture
            // released here.
            if (IsMouseCaptured) ReleaseMouseCapture();
            e.Handled = true;
            return;
        }

        // End marquee zoom on release
        if (e.LeftButton == MouseButtonState.Released && _isMarqueeZooming)
        {
            _isMarqueeZooming = false;
            MarqueeZoomRect.Visibility = Visibility.Collapsed;
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            // The stored corners are reset only after PerformMarqueeZoom has run. The mode is then
            // cleared, so one rectangle ends marquee zoom.
            PerformMarqueeZoom();
            _isMarqueeZoomMode = false;
            HideToolIndicator();
            Cursor = Cursors.Arrow;
            _marqueeZoomStart = new Point();
            _marqueeZoomEnd = new Point();
            return;
        }

        // End marquee unzoom on RMB release.
        if (e.RightButton == MouseButtonState.Released && _isMarqueeUnzooming)
        {
            _isMarqueeUnzooming = false;
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            _isMarqueeZoomMode = false;
            HideToolIndicator();
            Cursor = Cursors.Arrow;
            _marqueeZoomStart = new Point();
            _marqueeZoomEnd = new Point();
            e.Handled = true;
            return;
        }

        if (e.LeftButton == MouseButtonState.Released && _isDragging)
        {
            // A drag that never moved is a click: edit the clicked leg's or
            // dimension's length.
            var stationaryDrag = _hasDragMoved ? null : _dragTargetData;
            EndDrag();
            if (stationaryDrag is LegDimensionTag legTag)
            {
                SetLegLength(legTag.Wire, legTag.LegIndex, legTag.Leg, legTag.Wire.GetAllPoints());
            }
            else if (stationaryDrag is DimensionLabelTag dimTag)
            {
                PromptDimensionLength(dimTag.Dimension);
            }
        }
    }

    /// <summary>
    /// Moves the drag target by the offset from _dragStart. The offset must first exceed 3 units on
    /// an axis. Moves are throttled, snapped to the grid, and optionally aligned. Associated
    /// elements, the model, labels and multi-selection peers then follow.
    /// </summary>
    private void DragMoveTo(Point position, bool align)
    {
        var rawX = position.X - _dragStart.X;
        var rawY = position.Y - _dragStart.Y;
        // A drag of (2,3) does not count as moved, but (0,4) does. Nothing here resets the flag,
        // so it stays set for the rest of the drag.
        if (Math.Abs(rawX) > 3 || Math.Abs(rawY) > 3)
        {
            _hasDragMoved = true;
        }

        // Nothing changes until the drag threshold is crossed.
        if (!_hasDragMoved)
        {
            return;
        }

        // Throttle intermediate moves.
        var now = Environment.TickCount;
        // Samples that arrive within 8 milliseconds of the last applied move are dropped.
        if (now - _lastDragMoveTick < 8)
        {
            return;
        }
        _lastDragMoveTick = now;

        // Each axis is snapped on its own, with 0 passed for the other coordinate.
        var newLeft = SnapToGrid(new Point(_dragInitialLeft + rawX, 0)).X;
        var newTop = SnapToGrid(new Point(0, _dragInitialTop + rawY)).Y;

        if (align && _dragTargetData is ConnectionTable draggedTable)
        {
            // Snap to another table's left/top within a small radius.
            var (ax, ay) = FindTableAlignmentTargets(new Point2D(newLeft, newTop), draggedTable.Id);
            if (ax.HasValue) newLeft = ax.Value;
            if (ay.HasValue) newTop = ay.Value;
            DrawAlignmentGuides(ax, ay);
        }
        else if (align && _dragModelStartPosition is { } startModel &&
            (_dragTargetData is FormboardNode || _dragTargetData is FormboardSplice || _dragTargetData is BranchNode))
        {
            // Snap the dragged element so it lands on the same vertical or
            // horizontal line as a nearby endpoint, then draw the line.
            var candidate = new Point2D(
                startModel.X + (newLeft - _dragInitialLeft),
                startModel.Y + (newTop - _dragInitialTop));
            var (gx, gy) = FindAlignmentTargets(candidate);
            if (gx.HasValue) newLeft += gx.Value - candidate.X;
            if (gy.HasValue) newTop += gy.Value - candidate.Y;
            DrawAlignmentGuides(gx, gy);
        }
        else
        {
            ClearAlignmentGuides();
        }

        // Shift since the drag began. Associated elements are placed from their original
        // positions, so errors do not build up between samples.
        var shiftXInner = newLeft - _dragInitialLeft;
        var shiftYInner = newTop - _dragInitialTop;

        // Move dragged element.
        Canvas.SetLeft(_dragTarget!, newLeft);
        Canvas.SetTop(_dragTarget!, newTop);

        // Shift associated elements.
        foreach (var (uiElement, origLeft, origTop) in _dragAssociated)
        {
            Canvas.SetLeft(uiElement, origLeft + shiftXInner);
            Canvas.SetTop(uiElement, origTop + shiftYInner);
        }

        // Live-update model position.
        UpdateDraggedElementPosition(_dragTargetData, new Point2D(newLeft, newTop));

        // Remove the label selection outline while a label is dragged.
        if (_dragTargetData is BranchLabel && _hasDragMoved)
            RemoveLabelSelectionOutline();

        // Re-position a label that is not leader-anchored onto its bundle.
        if (_dragTargetData is BranchLabel dragLabel)
        {
            // A label without an active leader line is snapped onto its bundle and centred on its
            // position. A Flag label is anchored 3 units above its vertical centre, never below 0;
            // for example, height 20 gives 7 for Flag and 10 otherwise. Rotations under 0.01° are
            // dropped.
            if (!dragLabel.ShowLeaderLine || dragLabel.LeaderLineEndPoint == null)
            {
                SnapSleeveToBundle(dragLabel, true);
                if (_dragTarget is FrameworkElement labelElement)
                {
                    var labelW = labelElement.ActualWidth;
                    var labelH = labelElement.ActualHeight;
                    var anchorY = dragLabel.LabelStyle == "Flag" ? Math.Max(0, labelH / 2 - 3) : labelH / 2;
                    Canvas.SetLeft(labelElement, dragLabel.Position.X - labelW / 2);
                    Canvas.SetTop(labelElement, dragLabel.Position.Y - anchorY);
                    labelElement.RenderTransformOrigin = new Point(0.5, 0.5);
                    labelElement.RenderTransform = Math.Abs(dragLabel.Rotation) > 0.01
                        ? new RotateTransform(dragLabel.Rotation) : null;
                }
            }
        }

        // Propagate to multi-selection peers.
        if (TotalMultiSelectionCount > 1 && _viewModel != null)
        {
            // Apply only the incremental motion since the previous sample.
            var stepX = newLeft - _dragInitialLeft;
            var stepY = newTop - _dragInitialTop;
            var multiStepX = stepX - _multiDragPrevDeltaX;
            var multiStepY = stepY - _multiDragPrevDeltaY;
            if (Math.Abs(multiStepX) > 0.001 || Math.Abs(multiStepY) > 0.001)
            {
                MoveSelectedElementsByDelta(multiStepX, multiStepY, excludeData: _dragTargetData);
                SyncWireConnectionsForSelectedNodes(_dragTargetData, multiStepX, multiStepY);
                _multiDragPrevDeltaX = stepX;
                _multiDragPrevDeltaY = stepY;
            }
            // Lightweight multi-drag skips the refresh. Otherwise spline paths are marked dirty
            // only when branch nodes or wires are selected.
            if (!_multiDragLightweight)
            {
                // Selected branch nodes and wires change spline paths.
                if (_selectedBranchNodes.Count > 0 || _selectedMarqueeWires.Count > 0)
                    _splinePathsDirty = true;
                RequestCanvasRefresh();
            }
        }
        else if (_dragTargetData is FormboardNode or BranchNode or FormboardSplice or FormboardLooseEnd or SplineControlPointTag)
        {
            if (_dragTargetData is SplineControlPointTag or BranchNode)
                _splinePathsDirty = true;
            RequestCanvasRefresh();
        }
    }
}
