/*
 * Draws see-through previews while a symbol or connector is being placed, handles Shift-snapping
 * to nearby items, and starts resize drags when a handle is clicked. It also keeps a bounded
 * zoom/pan history and places a pending image with its transparent border trimmed.
 * ApplyPlacementAlignment writes the two guide fields. UpdatePlacementPreview then clears
 * PlacementPreviewLayer and redraws the preview and those guides, and ExitPlacementMode resets the
 * same fields and clears the layer. CheckResizeHandleHit sets the resize state fields, and for
 * connector images it fills the cached visuals through CacheConnectorImageResizeVisuals.
 * TryPlacePendingImage runs image bytes through TrimTransparentPadding before sizing and storing
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.ViewModels;

namespace IxdeLor.Views
{
    public partial class SchematicCanvas : UserControl
    {
        /// <summary>
        /// Resets the placement fields that UpdatePlacementPreview and ApplyPlacementAlignment
        /// read, including rotation back to 0, so the next placement starts unrotated with no stale
        /// guides. It then empties the preview layer and redraws the canvas.
        /// </summary>
        private void ExitPlacementMode()
        {
            _placementMode = null;
            EndPlacementDraft();
            _placementPreviewPosition = null;
            _placementRotation = 0;
            _placementAlignGuideX = null;
            _placementAlignGuideY = null;
            HideToolIndicator();
            PlacementPreviewLayer.Children.Clear();
            RefreshCanvas();
        }
        /// <summary>
        /// Snaps each axis on its own to the nearest symbol or splice coordinate within 14 units,
        /// so X and Y may come from different items. Example: pos (103, 250), a symbol at (100,
        /// 400) and a splice at (200, 255) give dx 3 for X = 100 and dy 5 for Y = 255, so the
        /// result is (100, 255). The exclusion list filters symbols only, not splices. Because the
        /// test is strict &lt;, a tie keeps the item found first.
        /// </summary>
        private Point ApplyPlacementAlignment(Point pos, ICollection<Guid>? excludeSymbolIds = null)
        {
            // Guides are cleared on every call, so releasing Shift removes them on the next
            // update.
            _placementAlignGuideX = null;
            _placementAlignGuideY = null;
            // Without Shift or a view model the position is returned unchanged and both guides
            // stay null.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0 || _viewModel == null) return pos;
            double minDx = 14.0, minDy = 14.0;
            foreach (var s in _viewModel.Symbols)
            {
                if (excludeSymbolIds != null && excludeSymbolIds.Contains(s.Id)) continue;
                double dx = Math.Abs(s.Position.X - pos.X);
                if (dx < minDx) { minDx = dx; _placementAlignGuideX = s.Position.X; }
                double dy = Math.Abs(s.Position.Y - pos.Y);
                if (dy < minDy) { minDy = dy; _placementAlignGuideY = s.Position.Y; }
            }
            foreach (var sp in _viewModel.Splices)
            {
                double dx = Math.Abs(sp.Position.X - pos.X);
                if (dx < minDx) { minDx = dx; _placementAlignGuideX = sp.Position.X; }
                double dy = Math.Abs(sp.Position.Y - pos.Y);
                if (dy < minDy) { minDy = dy; _placementAlignGuideY = sp.Position.Y; }
            }
            if (_placementAlignGuideX.HasValue) pos.X = _placementAlignGuideX.Value;
            if (_placementAlignGuideY.HasValue) pos.Y = _placementAlignGuideY.Value;
            return pos;
        }
        /// <summary>
        /// The layer is rebuilt from scratch on each call. Symbol placement takes priority over
        /// connector placement. A symbol drag draws no ghost, only the guides. Guides span the full
        /// DrawingCanvas size and ignore hit testing so they never take clicks.
        /// </summary>
        private void UpdatePlacementPreview()
        {
            PlacementPreviewLayer.Children.Clear();
            bool showGuides = false;
            if (_placementMode.HasValue && _placementPreviewPosition.HasValue)
            {
                DrawSymbolPlacementPreview(_placementMode.Value, _placementPreviewPosition.Value, _placementRotation);
                showGuides = true;
            }
            else if (_connectorPlacementMode != null && _connectorPlacementPreviewPos.HasValue)
            {
                DrawConnectorPlacementPreview(_connectorPlacementMode, _connectorPlacementPreviewPos.Value, _connectorPlacementRotation);
                showGuides = true;
            }
            else if (_isDragging && _dragSymbol != null)
            {
                showGuides = true;
            }
            if (showGuides && (_placementAlignGuideX.HasValue || _placementAlignGuideY.HasValue))
            {
                var guideColor = GetCachedBrush(91, 155, 213);
                if (_placementAlignGuideX.HasValue)
                {
                    var vLine = new Line
                    {
                        X1 = _placementAlignGuideX.Value, Y1 = 0,
                        X2 = _placementAlignGuideX.Value, Y2 = DrawingCanvas.Height,
                        Stroke = guideColor, StrokeThickness = 1,
                        StrokeDashArray = new System.Windows.Media.DoubleCollection { 5, 4 },
                        IsHitTestVisible = false,
                    };
                    PlacementPreviewLayer.Children.Add(vLine);
                }
                if (_placementAlignGuideY.HasValue)
                {
                    var hLine = new Line
                    {
                        X1 = 0, Y1 = _placementAlignGuideY.Value,
                        X2 = DrawingCanvas.Width, Y2 = _placementAlignGuideY.Value,
                        Stroke = guideColor, StrokeThickness = 1,
                        StrokeDashArray = new System.Windows.Media.DoubleCollection { 5, 4 },
                        IsHitTestVisible = false,
                    };
                    PlacementPreviewLayer.Children.Add(hLine);
                }
            }
        }
        /// <summary>
        /// Uses the pin diagram image when one is available and otherwise draws a generic box with
        /// one dot per pin. Both versions are centred on the given position and rotate about their
        /// own centre.
        /// </summary>
        private void DrawConnectorPlacementPreview(Connector connector, System.Windows.Point position, double rotation)
        {
            var pinDiagInfo = GetPinDiagramDisplayInfo(connector);
            if (pinDiagInfo.HasValue)
            {
                var (_, w, h, img) = pinDiagInfo.Value;
                var imgCanvas = new Canvas
                {
                    Width = w, Height = h,
                    Opacity = 0.55,
                    IsHitTestVisible = false,
                };
                Canvas.SetLeft(imgCanvas, position.X - w / 2);
                Canvas.SetTop(imgCanvas, position.Y - h / 2);
                // An origin of (0.5, 0.5) rotates the preview about its centre, so it stays
                // centred on the cursor at any angle.
                if (rotation != 0) { imgCanvas.RenderTransform = new RotateTransform(rotation); imgCanvas.RenderTransformOrigin = new Point(0.5, 0.5); }
                var pinImg = new CanvasImage { Source = img, Width = w, Height = h, Stretch = Stretch.Fill };
                imgCanvas.Children.Add(pinImg);
                var imgBorder = new Rectangle
                {
                    Width = w, Height = h,
                    Stroke = GetCachedBrush(91, 155, 213), StrokeThickness = 2,
                    StrokeDashArray = new System.Windows.Media.DoubleCollection { 6, 4 },
                    Fill = System.Windows.Media.Brushes.Transparent,
                };
                imgCanvas.Children.Add(imgBorder);
                var partText = new CanvasText
                {
                    Text = connector.PartNumber, FontSize = 9,
                    Foreground = GetCachedBrush(91, 155, 213),
                };
                Canvas.SetLeft(partText, w / 2 - 20);
                Canvas.SetTop(partText, h + 6);
                imgCanvas.Children.Add(partText);
                PlacementPreviewLayer.Children.Add(imgCanvas);
                return;
            }
            // A null PinConfiguration falls back to PositionCount. An empty one gives 0, which is
            // then replaced by 4, as is any non-positive count.
            int pinCount = connector.PinConfiguration?.Count ?? connector.PositionCount;
            if (pinCount <= 0) pinCount = 4;
            double spacing = 20;
            double minHeight = 40;
            double width = 80;
            // Example: 6 pins give height max(40, 7 × 20) = 140, so the preview canvas is 120 ×
            // 180 and the pin dots fall at y = 40, 60, … 140.
            double height = Math.Max(minHeight, (pinCount + 1) * spacing);
            double connW = width;
            var previewCanvas = new Canvas
            {
                Width = connW + 40,
                Height = height + 40,
                Opacity = 0.5,
                IsHitTestVisible = false,
            };
            // The outer canvas has a 40-unit margin, 20 on each side, around the box, so half of
            // each padded size is subtracted to centre it.
            Canvas.SetLeft(previewCanvas, position.X - (connW + 40) / 2);
            Canvas.SetTop(previewCanvas, position.Y - (height + 40) / 2);
            if (rotation != 0) { previewCanvas.RenderTransform = new RotateTransform(rotation); previewCanvas.RenderTransformOrigin = new Point(0.5, 0.5); }
            var border = new Rectangle
            {
                Width = connW + 8, Height = height + 8,
                Stroke = GetCachedBrush(91, 155, 213), StrokeThickness = 2,
                StrokeDashArray = new System.Windows.Media.DoubleCollection { 6, 4 },
                Fill = GetCachedBrush(20, 91, 155, 213),
            };
            // The border sits at 16 with 8 added to its size, leaving 16 units clear on every side
            // of the padded canvas.
            Canvas.SetLeft(border, 16);
            Canvas.SetTop(border, 16);
            previewCanvas.Children.Add(border);
            for (int p = 0; p < pinCount; p++)
            {
                // Pins are spread evenly with one gap more than the pin count, so none touches the
                // top or bottom edge.
                double interval = height / (pinCount + 1);
                double yPos = 20 + interval * (p + 1);
                var dot = new Ellipse
                {
                    Width = 8, Height = 8,
                    Fill = GetCachedBrush(153, 91, 155, 213),
                    Stroke = GetCachedBrush(102, 91, 155, 213), StrokeThickness = 1,
                };
                // Dots sit at x 8, left of the border. Subtracting 4, half the dot size, centres
                // each dot on yPos.
                Canvas.SetLeft(dot, 8);
                Canvas.SetTop(dot, yPos - 4);
                previewCanvas.Children.Add(dot);
            }
            // The label number is the count of connector symbols already in the view model plus
            // one, or J1 with no view model.
            int jNum = (_viewModel?.Symbols.Count(ss => ss.Type == SymbolType.Connector) ?? 0) + 1;
            var jLabel = new CanvasText
            {
                Text = $"J{jNum}", FontSize = 10,
                Foreground = GetCachedBrush(91, 155, 213), Opacity = 0.7,
            };
            Canvas.SetLeft(jLabel, (width + 40) / 2 - 8);
            Canvas.SetTop(jLabel, height + 22);
            previewCanvas.Children.Add(jLabel);
            var pn = new CanvasText
            {
                Text = connector.PartNumber, FontSize = 9,
                Foreground = GetCachedBrush(91, 155, 213), Opacity = 0.6,
            };
            Canvas.SetLeft(pn, (width + 40) / 2 - 12);
            Canvas.SetTop(pn, height + 34);
            previewCanvas.Children.Add(pn);
            // The angle label is added only for a non-zero rotation, below the part number.
            if (rotation != 0)
            {
                var rotLabel = new CanvasText
                {
                    Text = $"{rotation:F0}°", FontSize = 9,
                    Foreground = GetCachedBrush(91, 155, 213), Opacity = 0.5,
                };
                Canvas.SetLeft(rotLabel, (width + 40) / 2 - 8);
                Canvas.SetTop(rotLabel, height + 46);
                previewCanvas.Children.Add(rotLabel);
            }
            PlacementPreviewLayer.Children.Add(previewCanvas);
        }
        /// <summary>
        /// Caps the stack at MaxZoomHistory entries by dropping the oldest. ToArray lists the
        /// newest entry first, so pushing indexes from MaxZoomHistory - 2 down to 0 rebuilds the
        /// newest entries in their old order. Example with MaxZoomHistory 3 and stack c, b, a (c
        /// newest): b then c are pushed back, a is dropped, and the current state makes three
        /// again.
        /// </summary>
        private void PushZoomHistory()
        {
            if (_zoomHistory.Count >= MaxZoomHistory)
            {
                var arr = _zoomHistory.ToArray();
                _zoomHistory.Clear();
                for (int i = Math.Min(arr.Length - 1, MaxZoomHistory - 2); i >= 0; i--)
                    _zoomHistory.Push(arr[i]);
            }
            _zoomHistory.Push((_zoom, PanTransform.X, PanTransform.Y));
        }
        /// <summary>
        /// Does nothing on an empty stack. Otherwise it restores zoom, pan and the percentage text,
        /// for example 1.25 shown as "125%".
        /// </summary>
        private void PopZoomHistory()
        {
            if (_zoomHistory.Count > 0)
            {
                var (zoom, panX, panY) = _zoomHistory.Pop();
                _zoom = zoom;
                ZoomTransform.ScaleX = _zoom;
                ZoomTransform.ScaleY = _zoom;
                PanTransform.X = panX;
                PanTransform.Y = panY;
                ZoomDisplay.Text = $"{_zoom * 100:F0}%";
            }
        }
        /// <summary>
        /// Everything is reset first, so if no matching image exists the element stays null and the
        /// original sizes stay 0. If several images match, the last one wins. Handles are matched
        /// by the "ConnectorImageResize" tag and the symbol Id.
        /// </summary>
        private void CacheConnectorImageResizeVisuals(SymbolInstance symbol)
        {
            _resizeConnectorImageElement = null;
            _resizeConnectorImageHighlight = null;
            _resizeConnectorImageHandles.Clear();
            _resizeConnectorOriginalImageW = 0;
            _resizeConnectorOriginalImageH = 0;
            foreach (var child in SymbolLayerChildren())
            {
                if (child is Image img && img.Tag is ValueTuple<string, SymbolInstance> tuple
                    && tuple.Item1 == "ConnectorImage" && tuple.Item2.Id == symbol.Id)
                {
                    _resizeConnectorImageElement = img;
                    _resizeConnectorOriginalImageW = img.Width;
                    _resizeConnectorOriginalImageH = img.Height;
                }
            }
            foreach (var child in InteractionLayer.Children)
            {
                if (child is FrameworkElement fe && fe.Tag is (string tag, SymbolInstance sym, ResizeHandle)
                    && tag == "ConnectorImageResize" && sym.Id == symbol.Id)
                {
                    _resizeConnectorImageHandles.Add(fe);
                }
            }
        }
        /// <summary>
        /// Only Rectangles in InteractionLayer are tested. A hit is any click within 10 units of
        /// the rectangle's centre, whatever the rectangle's size, and the first hit in child order
        /// wins. A rectangle within range whose tag matches none of the three shapes is skipped,
        /// and the loop goes on.
        /// </summary>
        private bool CheckResizeHandleHit(System.Windows.Point position, MouseButtonEventArgs e)
        {
            foreach (var child in InteractionLayer.Children)
            {
                if (child is not Rectangle rect) continue;
                {
                    var rectPos = new Point(Canvas.GetLeft(rect) + rect.Width / 2, Canvas.GetTop(rect) + rect.Height / 2);
                    var dist = Math.Sqrt(Math.Pow(position.X - rectPos.X, 2) + Math.Pow(position.Y - rectPos.Y, 2));
                    if (dist < 10)
                    {
                        if (rect.Tag is (TextAnnotation anno, ResizeHandle handle))
                        {
                            _isResizingAnnotation = true;
                            _resizeAnnotation = anno;
                            _activeResizeHandle = handle;
                            _resizeStart = position;
                            _resizeOriginalSize = anno.Size;
                            _resizeOriginalPosition = anno.Position;
                            // Capturing the mouse keeps move and up events coming while the
                            // pointer leaves the canvas. Handled stops other click handling.
                            DrawingCanvas.CaptureMouse();
                            e.Handled = true;
                            return true;
                        }
                        else if (rect.Tag is (string tag, SchematicImage img, ResizeHandle imgHandle) && tag == "ImageResize")
                        {
                            _isResizingImage = true;
                            _resizeImage = img;
                            _imageResizeHandle = imgHandle;
                            _imageResizeStart = position;
                            _imageResizeOriginalSize = img.Size;
                            _imageResizeOriginalPosition = img.Position;
                            DrawingCanvas.CaptureMouse();
                            e.Handled = true;
                            return true;
                        }
                        else if (rect.Tag is (string connTag, SymbolInstance connSym, ResizeHandle connHandle) && connTag == "ConnectorImageResize")
                        {
                            _isResizingConnectorImage = true;
                            _resizeConnectorSymbol = connSym;
                            _connectorImageOriginalScale = connSym.ConnectorImageScale;
                            // The reference point is the symbol position plus the image offset,
                            // which is where the image is centred.
                            var imgPillPos = new Point(connSym.Position.X + connSym.ConnectorImageOffset.X, connSym.Position.Y + connSym.ConnectorImageOffset.Y);
                            double dx = position.X - imgPillPos.X;
                            double dy = position.Y - imgPillPos.Y;
                            // This is the distance from the click to the image centre, clamped to
                            // at least 1 so it is never zero.
                            _connectorImageInitialDistance = Math.Max(1.0, Math.Sqrt(dx * dx + dy * dy));
                            // Caching here means the drag works with the image element and handles
                            // found at press time.
                            CacheConnectorImageResizeVisuals(connSym);
                            // The undo snapshot is taken once, before any drag changes the scale.
                            _viewModel?.SaveUndoState();
                            DrawingCanvas.CaptureMouse();
                            e.Handled = true;
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Returns false, and changes nothing, when no image is pending or no schematic data
        /// exists. Otherwise it adds the trimmed image at the click, selects it, clears the pending
        /// data and switches to the Select tool.
        /// </summary>
        private bool TryPlacePendingImage(System.Windows.Point position)
        {
            if (_pendingImageData == null) return false;
            var data = GetSchematicData();
            if (data == null) return false;
            var imageData = TrimTransparentPadding(_pendingImageData);
            var newImage = new SchematicImage
            {
                ImageData = imageData,
                Position = new Point2D(position.X, position.Y)
            };
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                using (var ms = new System.IO.MemoryStream(imageData))
                {
                    bmp.BeginInit();
                    // OnLoad makes the bitmap read all its data before the using block disposes
                    // the stream.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                }
                // Each side is at least 20, so a 10 × 10 image ends up 20 × 20.
                int imgW = Math.Max(20, bmp.PixelWidth);
                int imgH = Math.Max(20, bmp.PixelHeight);
                const double MaxImageSize = 200;
                // Shrinks to fit within 200 × 200 while keeping the aspect ratio, and never
                // enlarges. Example: 800 × 400 gives scale min(1, 0.25, 0.5) = 0.25, so the size
                // is 200 × 100.
                double scale = Math.Min(1.0, Math.Min(MaxImageSize / imgW, MaxImageSize / imgH));
                newImage.Size = new Size2D(imgW * scale, imgH * scale);
            }
            catch
            {
                // If decoding fails, the image still gets placed at a fixed 300 × 200.
                newImage.Size = new Size2D(300, 200);
            }
            data.Images.Add(newImage);
            _selectedImageId = newImage.Id;
            _pendingImageData = null;
            HideToolIndicator();
            SetTool("Select");
            RefreshCanvas();
            return true;
        }
        /// <summary>
        /// Finds the bounding box of pixels whose alpha is above 10, then crops to it with a
        /// 2-pixel margin clamped to the image edges, and returns the crop as PNG bytes. The
        /// original bytes come back unchanged when nothing is opaque enough, when the box already
        /// covers 95% of both sides, or when any step throws.
        /// </summary>
        private static byte[] TrimTransparentPadding(byte[] imageData)
        {
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                using (var ms = new System.IO.MemoryStream(imageData))
                {
                    bmp.BeginInit();
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    bmp.Freeze();
                }
                // Converting to Bgra32 puts alpha at byte 3 of every 4-byte pixel, whatever the
                // source format.
                var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                    bmp, System.Windows.Media.PixelFormats.Bgra32, null, 0);
                int w = converted.PixelWidth, h = converted.PixelHeight;
                int stride = w * 4;
                byte[] pixels = new byte[h * stride];
                converted.CopyPixels(pixels, stride, 0);
                int left = w, top = h, right = 0, bottom = 0;
                for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (pixels[y * stride + x * 4 + 3] > 10)
                    { if (x < left) left = x; if (x > right) right = x; if (y < top) top = y; if (y > bottom) bottom = y; }
                }
                // With no qualifying pixel, left stays w and right stays 0, so this test catches a
                // fully transparent image.
                if (right < left || bottom < top) return imageData;
                int cw = right - left + 1, ch = bottom - top + 1;
                // A crop saving under 5% on both sides is skipped, and the original bytes are
                // kept.
                if (cw >= w * 0.95 && ch >= h * 0.95) return imageData;
                const int Pad = 2;
                int px = Math.Max(0, left - Pad), py = Math.Max(0, top - Pad);
                // Example: a 100 × 100 image with opaque pixels at x 20–59 and y 30–49 gives cw 40
                // and ch 20. px and py become 18 and 28, and pw = min(82, 44) = 44, ph = min(72,
                // 24) = 24, so the crop is 44 × 24.
                int pw = Math.Min(w - px, cw + Pad * 2), ph = Math.Min(h - py, ch + Pad * 2);
                var cropped = new System.Windows.Media.Imaging.CroppedBitmap(
                    converted, new System.Windows.Int32Rect(px, py, pw, ph));
                // Cropped output is always re-encoded as PNG, even when the input was in another
                // format.
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(cropped));
                using var outMs = new System.IO.MemoryStream();
                encoder.Save(outMs);
                return outMs.ToArray();
            }
            catch { return imageData; }
        }
    }
}
