/*
 * Rebuilds the schematic sheet's visual layers and moves wire ends along with symbols.
 * RefreshCanvas clears the content layers, sizes the canvas to the active sheet, and redraws in a
 * fixed order: grid, optional zone border, images below wires, wires and twisted groups, images
 * above wires, splices, symbols, top images, annotations, dimensions, shapes, title block and
 * placement preview. DrawZoneReferenceGrid adds labelled border strips to GridLayer.
 * UpdateConnectedWireEndpoints edits wire waypoints in place and does not redraw, so a refresh
 * must follow for the change to appear. Both view-model access and the image flags decide which
 * layer each item lands on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views
{
    public partial class SchematicCanvas
    {
        /// <summary>Builds a non-interactive rectangle filled with a frozen, tiled
        /// grid-line <see cref="DrawingBrush"/>.</summary>
        private static Rectangle GridLineTile(double width, double height, double spacing, Brush stroke, double thickness)
        {
            // Freezing the pen and brush makes them immutable, so WPF can render them without
            // tracking changes.
            var pen = new Pen(stroke, thickness);
            pen.Freeze();

            // Each tile draws only its left and top edge. Tiling then repeats these edges into a
            // full grid, for example at x = 0, 10, 20 for a spacing of 10.
            var lines = new GeometryGroup();
            lines.Children.Add(new LineGeometry(new Point(0, 0), new Point(0, spacing)));
            lines.Children.Add(new LineGeometry(new Point(0, 0), new Point(spacing, 0)));

            // An absolute viewport of spacing by spacing fixes the tile size in canvas units. The
            // grid pitch therefore stays the same however large the rectangle is, and Stretch.None
            // with top-left alignment keeps each line on its tile edge.
            var brush = new DrawingBrush(new GeometryDrawing(null, pen, lines))
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, spacing, spacing),
                ViewportUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top
            };
            brush.Freeze();

            return new Rectangle
            {
                Width = width,
                Height = height,
                Fill = brush,
                IsHitTestVisible = false
            };
        }

        /// <summary>
        /// Every style other than NumericOnly uses letters, so index 0 gives "A" and 1 gives "B".
        /// NumericOnly is one-based, so index 0 gives "1".
        /// </summary>
        private static string ZoneRowLabel(int index, DrawingZoneStyle style)
        {
            if (style != DrawingZoneStyle.NumericOnly)
                return ((char)('A' + index)).ToString();
            return (index + 1).ToString();
        }

        /// <summary>
        /// Draws a band along each sheet edge, with a square in each corner, zone labels and thin
        /// dividers, all added to GridLayer.
        /// </summary>
        private void DrawZoneReferenceGrid(DrawingZoneStyle style)
        {
            const double band = ZoneBorderLogo.StripWidth;
            const double zoneSize = ZoneBorderLogo.TargetCell;

            double sheetWidth = DrawingCanvas.Width;
            double sheetHeight = DrawingCanvas.Height;
            double innerWidth = sheetWidth - 2 * band;
            double innerHeight = sheetHeight - 2 * band;
            // The sheet must be larger than two bands in each direction, or nothing is drawn.
            if (innerWidth <= 0 || innerHeight <= 0)
                return;

            // The zone count is rounded to the nearest whole number, with a minimum of one, and
            // the cells are then stretched to fill the inner area exactly. For example, an inner
            // width of 1000 with a zone size of 120 gives 8.33, which rounds to 8 columns of 125.
            int columns = Math.Max(1, (int)Math.Round(innerWidth / zoneSize));
            int rows = Math.Max(1, (int)Math.Round(innerHeight / zoneSize));
            double columnWidth = innerWidth / columns;
            double rowHeight = innerHeight / rows;

            // These brushes are built once per call and shared by every element of this grid.
            var bandFill = new SolidColorBrush(Color.FromArgb(128, 240, 240, 240));
            var dividerStroke = new SolidColorBrush(Color.FromRgb(204, 204, 204));
            var frameStroke = new SolidColorBrush(Color.FromRgb(153, 153, 153));
            var font = FontCache.Get("Segoe UI");

            // All helper-made elements are non-hit-testable, so the border never takes mouse input
            // away from the drawing beneath it.
            void AddBand(double left, double top, double width, double height)
            {
                var rect = new Rectangle
                {
                    Width = width,
                    Height = height,
                    Fill = bandFill,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(rect, left);
                Canvas.SetTop(rect, top);
                GridLayer.Children.Add(rect);
            }

            void AddLabel(string text, double left, double top, double width, double height, double topPadding)
            {
                var label = new CanvasText
                {
                    Text = text,
                    FontSize = 9,
                    FontFamily = font,
                    FontWeight = FontWeights.Medium,
                    Foreground = Brushes.Black,
                    TextAlignment = TextAlignment.Center,
                    Width = width,
                    Height = height,
                    Padding = new Thickness(0, topPadding, 0, 0),
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(label, left);
                Canvas.SetTop(label, top);
                GridLayer.Children.Add(label);
            }

            void AddDivider(double x1, double y1, double x2, double y2)
            {
                GridLayer.Children.Add(new Line
                {
                    X1 = x1,
                    Y1 = y1,
                    X2 = x2,
                    Y2 = y2,
                    Stroke = dividerStroke,
                    StrokeThickness = 0.5,
                    IsHitTestVisible = false
                });
            }

            // Corner squares
            foreach (var (left, top) in new[] { (0d, 0d), (sheetWidth - band, 0d), (0d, sheetHeight - band), (sheetWidth - band, sheetHeight - band) })
                AddBand(left, top, band, band);

            // Top band with column numbers
            AddBand(band, 0, innerWidth, band);
            // Columns are numbered right to left, so four columns read 4, 3, 2, 1 from the left.
            // No divider is drawn at col 0 because the corner square already bounds that cell.
            for (int col = 0; col < columns; col++)
            {
                double x = band + col * columnWidth;
                AddLabel((columns - col).ToString(), x, 0, columnWidth, band, 3);
                if (col > 0)
                    AddDivider(x, 0, x, band);
            }

            // Bottom band with column numbers
            AddBand(band, sheetHeight - band, innerWidth, band);
            for (int col = 0; col < columns; col++)
            {
                double x = band + col * columnWidth;
                AddLabel((columns - col).ToString(), x, sheetHeight - band, columnWidth, band, 3);
                if (col > 0)
                    AddDivider(x, sheetHeight - band, x, sheetHeight);
            }

            // Left band with row labels
            AddBand(0, band, band, innerHeight);
            // Rows are labelled bottom up through rows - 1 - row. With three rows, the top row
            // reads "C" and the bottom row "A". The top padding of (rowHeight - 12) / 2 roughly
            // centres a line of text about 12 units high.
            for (int row = 0; row < rows; row++)
            {
                double y = band + row * rowHeight;
                AddLabel(ZoneRowLabel(rows - 1 - row, style), 0, y, band, rowHeight, (rowHeight - 12) / 2);
                if (row > 0)
                    AddDivider(0, y, band, y);
            }

            // Right band with row labels
            AddBand(sheetWidth - band, band, band, innerHeight);
            for (int row = 0; row < rows; row++)
            {
                double y = band + row * rowHeight;
                AddLabel(ZoneRowLabel(rows - 1 - row, style), sheetWidth - band, y, band, rowHeight, (rowHeight - 12) / 2);
                if (row > 0)
                    AddDivider(sheetWidth - band, y, sheetWidth, y);
            }

            // Frame around the drawing area
            var frame = new Rectangle
            {
                Width = innerWidth,
                Height = innerHeight,
                Stroke = frameStroke,
                StrokeThickness = 0.5,
                Fill = Brushes.Transparent,
                IsHitTestVisible = false
            };
            // The frame is added last so it is drawn over the band rectangles.
            Canvas.SetLeft(frame, band);
            Canvas.SetTop(frame, band);
            GridLayer.Children.Add(frame);
        }

        /// <summary>
        /// RefreshCanvas falls back to this sheet when no MainWindow supplies an active sheet.
        /// </summary>
        public FormboardSheet OffscreenSheet { get; set; }

        /// <summary>
        /// Sizes of zero or less are ignored. Otherwise the canvas and its border are always given
        /// the same size.
        /// </summary>
        public void ApplySheetSize(double width, double height)
        {
            if (width <= 0 || height <= 0)
                return;
            DrawingCanvas.Width = width;
            DrawingCanvas.Height = height;
            SheetBorder.Width = width;
            SheetBorder.Height = height;
        }

        /// <summary>
        /// Performs a full redraw and discards the elements it drew before.
        /// </summary>
        public void RefreshCanvas()
        {
            EnsureBackgroundContextMenu();

            SymbolsLayer.Children.Clear();
            SymbolsAboveWiresLayer.Children.Clear();
            WiresLayer.Children.Clear();
            WireLabelsLayer.Children.Clear();
            SplicesLayer.Children.Clear();
            AnnotationsLayer.Children.Clear();
            ImagesBelowWiresLayer.Children.Clear();
            ImagesAboveWiresLayer.Children.Clear();
            ImagesLayer.Children.Clear();
            TitleBlockLayer.Children.Clear();
            InteractionLayer.Children.Clear();

            // These lines record which data is now drawn and drop the cached drag snap targets, so
            // they are rebuilt against the new elements.
            _drawnData = _viewModel?.Data;
            _shownUnchanged = false;
            _dragSnapTargets = null;
            if (!IsVisible)
                _redrawGate.Forget();

            // Without a view model the layers are left empty, and FullDrawCount is not
            // incremented.
            if (_viewModel == null)
                return;

            FullDrawCount++;

            // The sheet comes from the window hosting this control, then from the application's
            // main window, then from OffscreenSheet.
            var mainWindow = Window.GetWindow(this) as MainWindow ?? Application.Current.MainWindow as MainWindow;
            var sheet = mainWindow?.GetActiveSheet() ?? OffscreenSheet;
            if (sheet != null && sheet.Width > 0 && sheet.Height > 0)
            {
                // Size differences of up to 1 unit leave the canvas as it is.
                if (Math.Abs(DrawingCanvas.Width - sheet.Width) > 1 || Math.Abs(DrawingCanvas.Height - sheet.Height) > 1)
                {
                    DrawingCanvas.Width = sheet.Width;
                    DrawingCanvas.Height = sheet.Height;
                    SheetBorder.Width = sheet.Width;
                    SheetBorder.Height = sheet.Height;
                }
                CanvasAppearance.SetPaperFill(SheetBorder, sheet.BackgroundColor, false);
            }
            // When there is no sheet, the grid is shown by default.
            _sheetShowGrid = sheet?.ShowGrid ?? true;

            var zukenDrawing = _viewModel.Data.ZukenDrawing;
            // When the imported source drawing is set to show its original, only that view is
            // added. The grid, zones and all schematic content are skipped.
            if (zukenDrawing != null && zukenDrawing.ShowOriginal)
            {
                AnnotationsLayer.Children.Add(new ZukenSourceDrawingView(zukenDrawing));
                return;
            }

            DrawGrid();

            // Zones appear if either this canvas's flag or the sheet's formboard setting is on. If
            // the sheet has no style, the enum's default value is used.
            bool showZones = _showDrawingZones || (sheet?.FormboardData?.ShowDrawingZones ?? false);
            if (showZones)
            {
                DrawZoneReferenceGrid(sheet?.FormboardData?.ZoneStyle ?? default);
                ZoneBorderLogo.AddTo(GridLayer, DrawingCanvas.Width, DrawingCanvas.Height,
                    ZoneBorderLogo.LogoFor(GetSchematicData(), SheetTableFields.ProjectSource?.Invoke()));
            }

            var data = GetSchematicData();
            if (data != null)
            {
                // Images are split across three layers by two flags. An image with neither flag
                // goes below the wires. One with only AboveWires goes above the wires. Any image
                // with AboveSymbols goes to the top image layer, whatever its AboveWires value.
                foreach (var image in data.Images.Where(i => !i.AboveWires && !i.AboveSymbols))
                    DrawImage(image, ImagesBelowWiresLayer);
            }

            // Wires that belong to any twisted pair group are skipped in the per-wire loop and
            // left to DrawTwistedPairGroups.
            var twistedWireIds = new HashSet<Guid>();
            if (data != null)
            {
                foreach (var group in data.TwistedPairGroups)
                    foreach (var wireId in group.WireIds)
                        twistedWireIds.Add(wireId);
            }

            foreach (var wire in _viewModel.Wires)
            {
                if (!twistedWireIds.Contains(wire.Id))
                    DrawWire(wire);
            }
            DrawTwistedPairGroups();

            if (data != null)
            {
                foreach (var image in data.Images.Where(i => i.AboveWires && !i.AboveSymbols))
                    DrawImage(image, ImagesAboveWiresLayer);
            }

            foreach (var splice in _viewModel.Splices)
                DrawSplice(splice);

            foreach (var symbol in _viewModel.Symbols)
                DrawSymbol(symbol);

            if (data != null)
            {
                foreach (var image in data.Images.Where(i => i.AboveSymbols))
                    DrawImage(image, ImagesLayer);
            }

            foreach (var annotation in _viewModel.Annotations)
                DrawAnnotation(annotation);

            foreach (var dimension in _viewModel.Dimensions)
                DrawDimension(dimension);

            if (data != null)
            {
                foreach (var shape in data.Shapes)
                    DrawShapeAnnotation(shape);
            }

            DrawTitleBlock();
            UpdatePlacementPreview();
        }

        /// <summary>
        /// Refreshes only when at least DragRefreshIntervalMs have passed since the last throttled
        /// refresh. Calls that come too soon are dropped rather than queued.
        /// </summary>
        private void ThrottledRefreshCanvas()
        {
            var now = DateTime.UtcNow;
            if ((now - _lastDragRefresh).TotalMilliseconds >= DragRefreshIntervalMs)
            {
                _lastDragRefresh = now;
                RefreshCanvas();
            }
        }

        private void UpdateConnectedWireEndpoints(SymbolInstance symbol, Point2D oldPos, Point2D newPos)
        {
            UpdateConnectedWireEndpoints(symbol, oldPos, newPos, null);
        }

        /// <summary>
        /// Shifts the ends of wires attached to the symbol by the symbol's move delta, leaving out
        /// any wire listed in skipWireIds. A move under 0.01 on both axes is ignored, and so is any
        /// wire with fewer than two waypoints.
        /// </summary>
        private void UpdateConnectedWireEndpoints(SymbolInstance symbol, Point2D oldPos, Point2D newPos, IEnumerable<Guid> skipWireIds)
        {
            if (_viewModel == null)
                return;

            double dx = newPos.X - oldPos.X;
            double dy = newPos.Y - oldPos.Y;
            if (Math.Abs(dx) < 0.01 && Math.Abs(dy) < 0.01)
                return;

            foreach (var wire in _viewModel.Wires)
            {
                if (wire.Waypoints.Count < 2)
                    continue;
                if (skipWireIds != null && skipWireIds.Contains(wire.Id))
                    continue;

                // After the start point moves, the first bend is adjusted to keep the leg square.
                // If the bend-to-next segment is horizontal (Y values within 3), the bend takes
                // the new start X. For example, start (0,0) moved by dx 10 with bend (0,50) and
                // next (100,50) puts the bend at (10,50). If that segment is vertical instead, the
                // bend takes the new start Y. If it is neither, the bend stays where it is.
                if (wire.FromSymbolId == symbol.Id)
                {
                    var start = wire.Waypoints[0];
                    wire.Waypoints[0] = new Point2D(start.X + dx, start.Y + dy);
                    if (wire.Waypoints.Count >= 3)
                    {
                        var bend = wire.Waypoints[1];
                        var next = wire.Waypoints[2];
                        if (Math.Abs(bend.Y - next.Y) < 3)
                            wire.Waypoints[1] = new Point2D(wire.Waypoints[0].X, bend.Y);
                        else if (Math.Abs(bend.X - next.X) < 3)
                            wire.Waypoints[1] = new Point2D(bend.X, wire.Waypoints[0].Y);
                    }
                }

                // This is the mirror of the start-end logic for the last point and its preceding
                // bend. A wire whose two ends are both on this symbol has both ends shifted.
                if (wire.ToSymbolId == symbol.Id)
                {
                    int last = wire.Waypoints.Count - 1;
                    var end = wire.Waypoints[last];
                    wire.Waypoints[last] = new Point2D(end.X + dx, end.Y + dy);
                    if (wire.Waypoints.Count >= 3)
                    {
                        var bend = wire.Waypoints[last - 1];
                        var previous = wire.Waypoints[last - 2];
                        if (Math.Abs(previous.Y - bend.Y) < 3)
                            wire.Waypoints[last - 1] = new Point2D(wire.Waypoints[last].X, bend.Y);
                        else if (Math.Abs(previous.X - bend.X) < 3)
                            wire.Waypoints[last - 1] = new Point2D(bend.X, wire.Waypoints[last].Y);
                    }
                }
            }
        }

        private SchematicData GetSchematicData()
        {
            return _viewModel?.Data;
        }

        /// <summary>
        /// Splices and junctions always go to the above-wires layer. Other symbols go there only
        /// when AboveWires is set.
        /// </summary>
        private Canvas GetSymbolLayer(SymbolInstance symbol)
        {
            if (!symbol.AboveWires && symbol.Type != SymbolType.Splice && symbol.Type != SymbolType.Junction)
                return SymbolsLayer;
            return SymbolsAboveWiresLayer;
        }

        /// <summary>
        /// Yields the children of the lower symbol layer first, then those of the above-wires
        /// layer. The sequence is lazy, so the children are read while it is being enumerated.
        /// </summary>
        private IEnumerable<UIElement> SymbolLayerChildren()
        {
            foreach (UIElement child in SymbolsLayer.Children)
                yield return child;
            foreach (UIElement child in SymbolsAboveWiresLayer.Children)
                yield return child;
        }
    }
}
