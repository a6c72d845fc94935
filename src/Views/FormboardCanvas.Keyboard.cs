using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

/// <summary>
/// Interactive formboard canvas with pan/zoom support.
/// Handles all drawing, selection, editing, and file operations.
/// </summary>
public partial class FormboardCanvas : UserControl
{
    /// <summary>
    /// The scroller is built on first use and reused after that. Its callback pans first and then
    /// replays the move, so the drag logic reads the already shifted pan.
    /// </summary>
    private EdgeAutoScroller EdgeScroller =>
        _edgeScroller ??= new EdgeAutoScroller(v =>
        {
            // Moving the view offset by (v.X, v.Y) scans the canvas in that
            // direction at v px per tick. Then re-evaluate the drag as if the
            // pointer just moved, so rubber-band/branch selection grows with
            // the freshly panned viewport and the element being dragged keeps
            // following it (GetCanvasPosition reads the live pan transform).
            PanTransform.X -= v.X;
            PanTransform.Y -= v.Y;
            Canvas_PreviewMouseMove(this,
                new MouseEventArgs(Mouse.PrimaryDevice, 0));
        });

    /// <summary>
    /// Get canvas position accounting for zoom and pan transforms.
    /// </summary>
    private System.Windows.Point GetCanvasPosition(MouseEventArgs e)
    {
        // Screen-to-canvas mapping: subtract pan, then divide by scale. Example: screen X 300 with
        // pan 100 and scale 2 gives canvas X 100.
        var screenPos = e.GetPosition(CanvasContainer);
        return new System.Windows.Point(
            (screenPos.X - PanTransform.X) / ZoomTransform.ScaleX,
            (screenPos.Y - PanTransform.Y) / ZoomTransform.ScaleY);
    }

    /// <summary>
    /// Get canvas position using Mouse.GetPosition - works during drag operations.
    /// </summary>
    private System.Windows.Point GetCanvasPosition()
    {
        var screenPos = Mouse.GetPosition(CanvasContainer);
        return new System.Windows.Point(
            (screenPos.X - PanTransform.X) / ZoomTransform.ScaleX,
            (screenPos.Y - PanTransform.Y) / ZoomTransform.ScaleY);
    }

    #region Zoom and Pan

    /// <summary>
    /// Handle mouse wheel for zooming centered on mouse position.
    /// </summary>
    private void Canvas_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        var mousePos = GetCanvasPosition(e);
        // Every wheel notch is one fixed 10% step, whatever the size of Delta. One notch in and
        // one notch out multiply to 1, so the zoom comes back to where it was unless the clamp cut
        // one of the steps.
        var zoomFactor = e.Delta > 0 ? 1.1 : 1.0 / 1.1;
        var newZoom = Math.Clamp(_zoom * zoomFactor, MinZoom, MaxZoom);

        // At MinZoom or MaxZoom the clamped value equals the current zoom. Then no history entry
        // is pushed and the pan stays unchanged.
        if (Math.Abs(newZoom - _zoom) > 0.001)
        {
            // Push current state to history BEFORE changing zoom
            PushZoomHistory();

            // Adjust pan to keep mouse position stable during zoom
            var screenX = (mousePos.X * ZoomTransform.ScaleX) + PanTransform.X;
            var screenY = (mousePos.Y * ZoomTransform.ScaleY) + PanTransform.Y;

            _zoom = newZoom;
            ZoomTransform.ScaleX = _zoom;
            ZoomTransform.ScaleY = _zoom;

            PanTransform.X = screenX - (mousePos.X * _zoom);
            PanTransform.Y = screenY - (mousePos.Y * _zoom);

            ZoomDisplay.Text = $"{_zoom * 100:F0}%";
        }
    }

    /// <summary>
    /// Perform marquee zoom - zoom into the rectangle area.
    /// </summary>
    private void PerformMarqueeZoom()
    {
        // Calculate selection rectangle in canvas coordinates
        var minX = Math.Min(_marqueeZoomStart.X, _marqueeZoomEnd.X);
        var maxX = Math.Max(_marqueeZoomStart.X, _marqueeZoomEnd.X);
        var minY = Math.Min(_marqueeZoomStart.Y, _marqueeZoomEnd.Y);
        var maxY = Math.Max(_marqueeZoomStart.Y, _marqueeZoomEnd.Y);

        var width = maxX - minX;
        var height = maxY - minY;

        // Minimum selection size to prevent tiny zooms
        if (width < 10 || height < 10) return;

        // Get viewport size
        var viewportWidth = CanvasContainer.ActualWidth;
        var viewportHeight = CanvasContainer.ActualHeight;
        // With no laid-out viewport there is nothing to fit. Returning here keeps the history
        // untouched.
        if (viewportWidth <= 0 || viewportHeight <= 0) return;

        // Push current state to history BEFORE changing zoom
        PushZoomHistory();

        // Calculate zoom to fit the selection in the viewport
        var zoomX = viewportWidth / width;
        var zoomY = viewportHeight / height;
        // Example: a 1000x800 viewport and a 200x100 selection give 5 and 8. The smaller value, 5,
        // fits both axes, and 90% of it is 4.5.
        var newZoom = Math.Min(zoomX, zoomY) * 0.9; // 90% to add some padding
        newZoom = Math.Clamp(newZoom, MinZoom, MaxZoom);

        // Calculate center of selection in canvas coordinates
        var centerX = minX + width / 2;
        var centerY = minY + height / 2;

        // Set pan so the center of selection is at the center of viewport
        var newPanX = viewportWidth / 2 - centerX * newZoom;
        var newPanY = viewportHeight / 2 - centerY * newZoom;

        // Apply transforms
        _zoom = newZoom;
        ZoomTransform.ScaleX = _zoom;
        ZoomTransform.ScaleY = _zoom;
        PanTransform.X = newPanX;
        PanTransform.Y = newPanY;
        ZoomDisplay.Text = $"{_zoom * 100:F0}%";

        // Play zoom sound
        Services.ZoomSounds.PlayZoomIn();
    }

    /// <summary>
    /// Zoom to fit all drawing elements.
    /// </summary>
    public void ZoomToFit()
    {
        var viewportWidth = CanvasContainer.ActualWidth;
        var viewportHeight = CanvasContainer.ActualHeight;

        if (viewportWidth <= 0 || viewportHeight <= 0) return;

        // Push current state to history BEFORE changing zoom
        PushZoomHistory();

        // Calculate zoom to fit canvas
        var canvasWidth = DrawingCanvas.Width;
        var canvasHeight = DrawingCanvas.Height;

        var zoomX = viewportWidth / canvasWidth;
        var zoomY = viewportHeight / canvasHeight;
        var newZoom = Math.Min(zoomX, zoomY) * 0.9;
        newZoom = Math.Clamp(newZoom, MinZoom, MaxZoom);

        _zoom = newZoom;
        ZoomTransform.ScaleX = _zoom;
        ZoomTransform.ScaleY = _zoom;

        // Center the view
        PanTransform.X = (viewportWidth - canvasWidth * _zoom) / 2;
        PanTransform.Y = (viewportHeight - canvasHeight * _zoom) / 2;

        ZoomDisplay.Text = $"{_zoom * 100:F0}%";
    }

    /// <summary>
    /// Zoom so the full sheet width fills the viewport while preserving the current
    /// vertical view center, so the print bleed extents above/below the sheet stay
    /// reachable when the sheet is taller than the screen.
    /// </summary>
    public void ZoomToFitWidth()
    {
        var viewportWidth = CanvasContainer.ActualWidth;
        var viewportHeight = CanvasContainer.ActualHeight;
        if (viewportWidth <= 0 || viewportHeight <= 0) return;

        PushZoomHistory();

        var sheetWidth = DrawingCanvas.Width;
        var sheetHeight = DrawingCanvas.Height;

        // World-Y of the current viewport center, so zoom-extents keeps the same vertical perspective.
        var viewportCenterWorldY = (viewportHeight / 2 - PanTransform.Y) / _zoom;

        // 0.98 leaves a 1% margin on each side of the sheet.
        _zoom = Math.Clamp(viewportWidth / sheetWidth * 0.98, MinZoom, MaxZoom);

        ZoomTransform.ScaleX = _zoom;
        ZoomTransform.ScaleY = _zoom;

        PanTransform.X = (viewportWidth - sheetWidth * _zoom) / 2;

        var scaledHeight = sheetHeight * _zoom;
        if (scaledHeight <= viewportHeight)
        {
            // Whole sheet (bleed included on a print template) fits vertically: just center.
            PanTransform.Y = (viewportHeight - scaledHeight) / 2;
        }
        else
        {
            // Sheet taller than viewport: keep the perspective point centered, but never
            // drag the visible sheet out of bounds (which would orphan the "off" content).
            PanTransform.Y = Math.Clamp(
                viewportHeight / 2 - viewportCenterWorldY * _zoom,
                viewportHeight - scaledHeight,
                0);
        }

        ZoomDisplay.Text = $"{_zoom * 100:F0}%";
    }

    /// <summary>
    /// Push current zoom state to history.
    /// </summary>
    private void PushZoomHistory()
    {
        // ToArray lists entries newest first. Pushing back from index MaxZoomHistory - 2 down to 0
        // keeps the newest MaxZoomHistory - 1 entries in their original order, which leaves room
        // for the push below. Example: with a limit of 20, 19 entries are kept and then one is
        // added.
        if (_zoomHistory.Count >= MaxZoomHistory)
        {
            // Remove oldest entry (convert to array, drop the last, rebuild)
            var arr = _zoomHistory.ToArray();
            _zoomHistory.Clear();
            for (int i = Math.Min(arr.Length - 1, MaxZoomHistory - 2); i >= 0; i--)
                _zoomHistory.Push(arr[i]);
        }
        _zoomHistory.Push((_zoom, PanTransform.X, PanTransform.Y));
    }

    /// <summary>
    /// Pop and restore previous zoom state from history.
    /// </summary>
    private void PopZoomHistory()
    {
        // With an empty history Shift+Z does nothing.
        if (_zoomHistory.Count == 0) return;

        // Restoring does not push an entry, so repeated Shift+Z steps further back instead of
        // toggling between two views.
        var prev = _zoomHistory.Pop();

        // Apply previous zoom and pan
        SetZoom(prev.zoom);
        // The pan is written after SetZoom, so the saved pan values are the ones left in effect.
        PanTransform.X = prev.panX;
        PanTransform.Y = prev.panY;
    }

    /// <summary>
    /// Center the view on a specific point.
    /// </summary>
    public void CenterViewOnPoint(Point2D point)
    {
        var viewportWidth = CanvasContainer.ActualWidth;
        var viewportHeight = CanvasContainer.ActualHeight;

        if (viewportWidth <= 0 || viewportHeight <= 0) return;

        // Example: a viewport 1000 wide, zoom 2 and point X 100 give pan X 300. This leaves the
        // zoom and the history unchanged.
        PanTransform.X = (viewportWidth / 2) - (point.X * _zoom);
        PanTransform.Y = (viewportHeight / 2) - (point.Y * _zoom);
    }

    #endregion

    #region Keyboard & Selection

    private void Canvas_KeyDown(object sender, KeyEventArgs e)
    {
        // Per-object design lock: a selected element whose design lock is released is
        // read-only. Tool/view/selection-nav keys still work, but anything that would
        // edit or delete it is swallowed. Releasing the lock (Edit menu) blocks nothing.
        if (ReleaseLockBlocksKey(e)) { e.Handled = true; return; }

        // Handle marquee zoom keys
        if (e.Key == Key.Escape)
        {
            // Complete or cancel marquee operations (same key behavior)
            if (_isMarqueeZoomMode || _isMarqueeZooming || _isMarqueeUnzooming)
            {
                // All three marquee flags and the mouse capture are cleared together, so no
                // half-finished marquee state can survive Esc.
                _isMarqueeZoomMode = false;
                _isMarqueeZooming = false;
                _isMarqueeUnzooming = false;
                MarqueeZoomRect.Visibility = Visibility.Collapsed;
                Cursor = Cursors.Arrow;
                if (DrawingCanvas.IsMouseCaptured)
                    DrawingCanvas.ReleaseMouseCapture();
                HideToolIndicator();
            }
            else
            {
                // Esc with no marquee active = cancel current operation
                CancelCurrentOperation();
                SetTool("Select");
                ClearConnectionHighlights();
            }
        }
        // Delete key - delete selected element
        else if (e.Key == Key.Delete && _viewModel != null)
        {
            DeleteSelectedElement();
            e.Handled = true;
        }
        // Ctrl+Z - Undo
        else if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control)
        {
            var countBefore = FullDrawCount;
            var dataBefore = _viewModel?.Data;
            _viewModel?.Undo();
            // Render when the undo did not already run a full RefreshCanvas, or when it kept the same data.
            if (FullDrawCount == countBefore || ReferenceEquals(dataBefore, _viewModel?.Data))
                RefreshCanvas();
            e.Handled = true;
        }
        // Ctrl+Shift+Z or Ctrl+Y - Redo
        else if ((e.Key == Key.Z && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)) ||
                 (e.Key == Key.Y && Keyboard.Modifiers == ModifierKeys.Control))
        {
            var countBefore = FullDrawCount;
            var dataBefore = _viewModel?.Data;
            _viewModel?.Redo();
            if (FullDrawCount == countBefore || ReferenceEquals(dataBefore, _viewModel?.Data))
                RefreshCanvas();
            e.Handled = true;
        }
        // Ctrl+A - Select All
        else if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (_viewModel != null)
            {
                // Select All adds to the current selection sets and then redraws once at the end.
                foreach (var node in _viewModel.Nodes)
                    _selectedNodes.Add(node.Id);
                foreach (var splice in _viewModel.Splices)
                    _selectedSplices.Add(splice.Id);
                foreach (var branchNode in _viewModel.BranchNodes)
                    _selectedBranchNodes.Add(branchNode.Id);
                foreach (var looseEnd in _viewModel.LooseEnds)
                    _selectedLooseEnds.Add(looseEnd.Id);
                foreach (var annotation in _viewModel.Annotations)
                    _selectedAnnotations.Add(annotation.Id);
                foreach (var image in _viewModel.Images)
                    _selectedImages.Add(image.Id);
                foreach (var note in _viewModel.Notes)
                    _selectedNotes.Add(note.Id);
                foreach (var tbl in _viewModel.ConnectionTables)
                    _selectedTables.Add(tbl.Id);
                // Tables live in the detached TablesLayer (not DrawingCanvas), so the loop
                // above misses them — sweep the layer's Tag-bound panels too.
                foreach (System.Windows.UIElement tlChild in TablesLayer.Children)
                {
                    if (tlChild is FrameworkElement tlFe && tlFe.Tag is Models.ConnectionTable tlTbl)
                        _selectedTables.Add(tlTbl.Id);
                }
                foreach (var arrow in _viewModel.Arrows)
                    _selectedArrows.Add(arrow.Id);
                // Skip print-template pages: they overlay all case content (including every
                // grommet dot) and are background artwork, not user annotations — a select-all
                // marquee over a page would otherwise select the hole dots beneath it and let
                // Space/Delete/Duplicate/Nudge move or destroy them.
                foreach (var shape in _viewModel.Shapes)
                {
                    if (!Services.PrintPages.IsPage(shape))
                        _selectedShapes.Add(shape.Id);
                }
                foreach (var dim in _viewModel.Dimensions)
                    _selectedDimensions.Add(dim.Id);
                RefreshCanvas();
            }
        }
        // Ctrl+C - Copy Selected Element
        else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
        {
            CopySelectedElement();
        }
        // Ctrl+X - Move selected element (cut)
        else if (e.Key == Key.X && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // The copy must run before the delete, otherwise there is no longer a selection to
            // copy.
            CopySelectedElement();
            DeleteSelectedElement();
            e.Handled = true;
        }
        // Ctrl+V - Paste Clipboard Element
        else if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
        {
            PasteClipboardElement();
        }
        // Ctrl+D - Duplicate Selected Element (Paste with offset)
        else if (e.Key == Key.D && Keyboard.Modifiers == ModifierKeys.Control)
        {
            DuplicateSelectedElement();
        }
        // Shift+Z - Zoom to Previous View
        else if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Shift)
        {
            PopZoomHistory();
            e.Handled = true;
        }
        // Z - Toggle persistent Zoom to Selected Area mode: drag marquees to zoom in, right-drag
        // for the previous view. Esc/Z exits; idle and between clicks. MouseDown/MouseUp check
        // the flag independently, so this never hijacks an in-progress zoom (esp. right-drag).
        else if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.None)
        {
            _isMarqueeZoomMode = !_isMarqueeZoomMode;
            Cursor = _isMarqueeZoomMode ? Cursors.Cross : Cursors.Arrow;
            if (_isMarqueeZoomMode)
                ShowToolIndicator("Marquee Zoom — drag to zoom in, right-click for the previous view; Z or Esc to exit");
            else
                HideToolIndicator();
            e.Handled = true;
        }
        // T - Toggle Text tool (create text annotation)
        else if (e.Key == Key.T && Keyboard.Modifiers == ModifierKeys.None)
        {
            SetTool("Text");
        }
        // D - Toggle Dimension tool
        else if (e.Key == Key.D && Keyboard.Modifiers == ModifierKeys.None)
        {
            SetTool("Dimension");
        }
        // A - Toggle Arrow tool
        else if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.None)
        {
            SetTool("Arrow");
        }
        // L - BranchLabel tool: dimension-less one-click branch/title-block label
        else if (e.Key == Key.L && Keyboard.Modifiers == ModifierKeys.None)
        {
            SetTool("BranchLabel");
        }
        // P - Paint color picker (Esc exits)
        else if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.None)
        {
            ActivatePaintMode();
            e.Handled = true;
        }
        // V - Paint vertical/horizontal constraint (straight only)
        else if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.None)
        {
            ArmPaintWithConstraint(true);
            e.Handled = true;
        }
        // H - Paint diagonal 90° constraint (straight only)
        else if (e.Key == Key.H && Keyboard.Modifiers == ModifierKeys.None)
        {
            ArmPaintWithConstraint(false);
            e.Handled = true;
        }
        // Left/Right Arrow - Rotate Preview
        else if ((e.Key == Key.Left || e.Key == Key.Right) && _currentTool == "Connector" && PlacementConnector != null)
        {
            RotatePlacementPreview(e.Key == Key.Right);
            e.Handled = true;
        }
        else if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down)
        {
            // Arrow key movement for multi-selections
            if (TotalMultiSelectionCount > 0)
            {
                // Shift makes the step 10 units instead of 1. Only one of dx and dy is non-zero
                // for a single key.
                double step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10.0 : 1.0;
                double dx = e.Key == Key.Left ? -step : (e.Key == Key.Right ? step : 0);
                double dy = e.Key == Key.Up ? -step : (e.Key == Key.Down ? step : 0);

                NudgeSelectedElements(dx, dy);
                e.Handled = true;
            }
        }
    }
    
    /// <summary>
    /// Nudges all selected elements by the given delta.
    /// </summary>
    private void NudgeSelectedElements(double dx, double dy)
    {
        if (_viewModel == null) return;

        foreach (var nodeId in _selectedNodes)
        {
            // Ids that no longer match an element are skipped silently.
            var node = _viewModel.Nodes.FirstOrDefault(n => n.Id == nodeId);
            if (node != null)
                node.Position = new Point2D(node.Position.X + dx, node.Position.Y + dy);
        }
        foreach (var spliceId in _selectedSplices)
        {
            var splice = _viewModel.Splices.FirstOrDefault(s => s.Id == spliceId);
            if (splice != null)
                splice.Position = new Point2D(splice.Position.X + dx, splice.Position.Y + dy);
        }
        foreach (var bnId in _selectedBranchNodes)
        {
            var bn = _viewModel.BranchNodes.FirstOrDefault(b => b.Id == bnId);
            if (bn != null)
                bn.Position = new Point2D(bn.Position.X + dx, bn.Position.Y + dy);
        }
        foreach (var leId in _selectedLooseEnds)
        {
            var le = _viewModel.LooseEnds.FirstOrDefault(l => l.Id == leId);
            if (le != null)
                le.Position = new Point2D(le.Position.X + dx, le.Position.Y + dy);
        }
        foreach (var annId in _selectedAnnotations)
        {
            var ann = _viewModel.Annotations.FirstOrDefault(a => a.Id == annId);
            if (ann != null)
                ann.Position = new Point2D(ann.Position.X + dx, ann.Position.Y + dy);
        }
        foreach (var imgId in _selectedImages)
        {
            var img = _viewModel.Images.FirstOrDefault(i => i.Id == imgId);
            if (img != null)
                img.Position = new Point2D(img.Position.X + dx, img.Position.Y + dy);
        }
        foreach (var noteId in _selectedNotes)
        {
            var note = _viewModel.Notes.FirstOrDefault(n => n.Id == noteId);
            if (note != null)
                note.Position = new Point2D(note.Position.X + dx, note.Position.Y + dy);
        }
        foreach (var dimId in _selectedDimensions)
        {
            var dim = _viewModel.Dimensions.FirstOrDefault(d => d.Id == dimId);
            if (dim == null) continue;
            dim.Start = new Point2D(dim.Start.X + dx, dim.Start.Y + dy);
            dim.End = new Point2D(dim.End.X + dx, dim.End.Y + dy);
        }
        foreach (var arrowId in _selectedArrows)
        {
            var arrow = _viewModel.Arrows.FirstOrDefault(a => a.Id == arrowId);
            if (arrow != null)
                ArrowPath.Translate(arrow, dx, dy);
        }
        foreach (var shapeId in _selectedShapes)
        {
            var shape = _viewModel.Shapes.FirstOrDefault(s => s.Id == shapeId);
            if (shape == null) continue;
            shape.Start = new Point2D(shape.Start.X + dx, shape.Start.Y + dy);
            shape.End = new Point2D(shape.End.X + dx, shape.End.Y + dy);
        }
        foreach (var tableId in _selectedTables)
        {
            // A node or splice table rides along when its owner was nudged above; otherwise its
            // offset moves, or, for a standalone table, its position.
            var owner = _viewModel.Nodes.FirstOrDefault(n => AutoTableId(n.Id) == tableId);
            var ownerSplice = owner == null ? _viewModel.Splices.FirstOrDefault(s => AutoTableId(s.Id) == tableId) : null;
            if (owner != null && !_selectedNodes.Contains(owner.Id))
                owner.TableOffset = new Size2D(owner.TableOffset.Width + dx, owner.TableOffset.Height + dy);
            else if (ownerSplice != null && !_selectedSplices.Contains(ownerSplice.Id))
                ownerSplice.TableOffset = new Size2D(ownerSplice.TableOffset.Width + dx, ownerSplice.TableOffset.Height + dy);
            else if (owner == null && ownerSplice == null && _viewModel.ConnectionTables.FirstOrDefault(t => t.Id == tableId) is { } table)
                table.Position = new Point2D(table.Position.X + dx, table.Position.Y + dy);
        }
        // A selected node already carries its labels, so only labels of unselected nodes shift.
        foreach (var id in _selectedDesignators.Except(_selectedNodes)) ShiftLabelOffset(id, LabelKind.Designator, dx, dy);
        foreach (var id in _selectedPartNumbers.Except(_selectedNodes)) ShiftLabelOffset(id, LabelKind.PartNumber, dx, dy);
        foreach (var id in _selectedManufacturers.Except(_selectedNodes)) ShiftLabelOffset(id, LabelKind.Manufacturer, dx, dy);

        _viewModel.HasUnsavedChanges = true;
        RefreshCanvas();
    }

    /// <summary>
    /// Duplicates the selected element, offsetting the copy slightly.
    /// </summary>
    private void DuplicateSelectedElement()
    {
        if (_viewModel == null) return;

        // Handle Annotations
        if (_viewModel.SelectedAnnotation != null)
        {
            var sourceAnn = _viewModel.SelectedAnnotation;
            var newAnn = new Models.FormboardAnnotation
            {
                Text = sourceAnn.Text,
                Position = new Models.Point2D(sourceAnn.Position.X + 20, sourceAnn.Position.Y + 20),
                FontSize = sourceAnn.FontSize,
                FontWeight = sourceAnn.FontWeight,
                FontFamily = sourceAnn.FontFamily,
                IsUnderline = sourceAnn.IsUnderline,
                TextColor = sourceAnn.TextColor,
                BackgroundColor = sourceAnn.BackgroundColor,
                BorderColor = sourceAnn.BorderColor,
                BorderWidth = sourceAnn.BorderWidth,
                BorderStyle = sourceAnn.BorderStyle,
                CornerRadius = sourceAnn.CornerRadius,
                Padding = sourceAnn.Padding,
                Rotation = sourceAnn.Rotation
            };
            // The copy is added both to the view model collection and to Data, so the canvas and
            // the stored data both contain it.
            _viewModel.Annotations.Add(newAnn);
            _viewModel.Data.Annotations.Add(newAnn);
            _viewModel.HasUnsavedChanges = true;
            _viewModel.SelectAnnotation(newAnn);
            RefreshCanvas();
        }
        // Handle Splices
        else if (_viewModel.SelectedSplice != null)
        {
            var sourceSplice = _viewModel.SelectedSplice;
            var newSplice = new Models.FormboardSplice
            {
                Position = new Models.Point2D(sourceSplice.Position.X + 30, sourceSplice.Position.Y + 30),
                Designator = $"S{_viewModel.Splices.Count + 1}",
                Type = sourceSplice.Type,
                Size = sourceSplice.Size,
                Color = sourceSplice.Color,
                WireCount = sourceSplice.WireCount
            };
            _viewModel.Splices.Add(newSplice);
            _viewModel.Data.Splices.Add(newSplice);
            _viewModel.HasUnsavedChanges = true;
            RefreshCanvas();
        }
    }

    /// <summary>
    /// Copies the selected element to clipboard for later paste.
    /// </summary>
    private void CopySelectedElement()
    {
        if (_viewModel == null) return;

        // Table object copy wins first: a Notes element whose Table is set is a table element, and
        // copying only the parent note would make paste re-create a tableless one. Gated on a single
        // un-qualified note selection (TotalMultiSelectionCount == 1) so an element selection
        // sharing the HashSet (e.g. Select All) never flips to a table-only clipboard.
        if (_selectedNotes.Count == 1 && TotalMultiSelectionCount == 1)
        {
            var selectedNote = _viewModel.Notes.FirstOrDefault(n => _selectedNotes.Contains(n.Id));
            if (selectedNote?.Table != null)
            {
                CopySheetTable(selectedNote);
                return;
            }
        }

        // The first non-null selection wins, in this order: node, annotation, splice, branch node.
        var selected = _viewModel.SelectedNode as object
                      ?? _viewModel.SelectedAnnotation as object
                      ?? _viewModel.SelectedSplice as object
                      ?? _viewModel.SelectedBranchNode as object;
        
        // If nothing is selected, the earlier clipboard element stays in place.
        if (selected != null)
        {
            _clipboardElement = selected;
            // A new element copy supersedes any table/column clipboard so a paste sits on one live source.
            IxdeLor.Services.SheetTableClipboard.Clear();
        }

        // The paste counter also restarts when only an earlier copy remains.
        if (_clipboardElement != null)
        {
            _pasteCount = 0;
        }
    }

    #endregion
}
