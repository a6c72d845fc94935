/*
 * Draws the fixed sheet furniture of the formboard canvas onto its own layers: the background
 * grid, the title block with its release watermark, stamp, scale bar and proprietary notice, the
 * border outline with the lettered and numbered zone strips, and the zoom-dependent ruler steps.
 * The draw methods clear their target layer first and then rebuild its children from
 * `_viewModel.Data` and the canvas size, so they can be called again after any change. A redraw
 * gate also records what was on screen when the control is hidden. When the control is shown
 * again, it checks whether that drawing still matches the data and exposes the answer through
 * `_shownUnchanged` for a short time.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views
{
    public partial class FormboardCanvas : UserControl, IComponentConnector
    {
        /// <summary>
        /// Takes a snapshot in `_redrawGate` only when the drawing matches the current data and no
        /// refresh or fast wire refresh is pending. Otherwise it clears the gate, so a drawing that
        /// may be out of date is never recorded as current.
        /// </summary>
        private void RememberDrawnState()
        {
            // This is a reference comparison, so a `Data` object that has been replaced fails the
            // test even if its contents are equal.
            if (_viewModel != null && ReferenceEquals(_drawnData, _viewModel.Data)
                && !_refreshPending && !_fastWireRefresh)
            {
                _redrawGate.Remember(_viewModel, _viewModel.Data, null);
            }
            else
            {
                _redrawGate.Forget();
            }
        }

        /// <summary>
        /// When the control is hidden, it records the drawn state. When it is shown, it tests that
        /// record once and then discards it.
        /// </summary>
        private void RedrawGate_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible)
            {
                RememberDrawnState();
            }
            else
            {
                // This is true only if the gate reports the same view model and the same `Data`
                // that it recorded when the control was hidden.
                _shownUnchanged = _viewModel != null
                    && _redrawGate.Unchanged(_viewModel, _viewModel.Data, null);
                // The record is forgotten straight away, so one snapshot answers only one show.
                _redrawGate.Forget();
                if (_shownUnchanged)
                {
                    // The flag stays true only until the dispatcher runs this queued reset at
                    // Normal priority, so only work done during this show pass can read it as
                    // true.
                    Dispatcher.BeginInvoke(() => _shownUnchanged = false,
                        System.Windows.Threading.DispatcherPriority.Normal);
                }
            }
        }
        #region DRAW GRID

        /// <summary>
        /// Both grid layers are cleared before the early returns, so turning the grids off also
        /// removes lines drawn earlier. When `GridOverlay` is set, the lines go on the overlay
        /// layer with translucent black brushes; otherwise they go on the base layer with opaque
        /// light greys.
        /// </summary>
        private void DrawGrid()
        {
            GridLayer.Children.Clear();
            GridOverlayLayer.Children.Clear();
            bool overlay = _viewModel?.Data.GridOverlay == true;

            // Alternate-grid pass needs work too, even if the main grid is off.
            if (!_showGrid && _viewModel?.Data.ShowAltGrid != true)
                return;

            // A NaN `Width` means no explicit size was set, so the laid-out `ActualWidth` is used
            // instead; `Height` is handled the same way.
            double width  = double.IsNaN(DrawingCanvas.Width)
                ? DrawingCanvas.ActualWidth
                : DrawingCanvas.Width;
            double height = double.IsNaN(DrawingCanvas.Height)
                ? DrawingCanvas.ActualHeight
                : DrawingCanvas.Height;

            // A canvas with zero size, for example before its first layout, gets no grid at all.
            if (width <= 0 || height <= 0)
                return;

            // The main grid and the alternate grid share one target layer, so the alternate lines
            // are added on top of the main ones.
            System.Windows.Controls.Canvas targetLayer = overlay ? GridOverlayLayer : GridLayer;
            if (_showGrid)
            {
                var gridBrush = overlay
                    ? new SolidColorBrush(Color.FromArgb(0x33, 0x00, 0x00, 0x00))
                    : new SolidColorBrush(Color.FromRgb(235, 235, 235));
                var majorBrush = overlay
                    ? new SolidColorBrush(Color.FromArgb(0x4D, 0x00, 0x00, 0x00))
                    : new SolidColorBrush(Color.FromRgb(210, 210, 210));
                DrawGridLines(targetLayer, width, height, _gridSpacing, gridBrush, majorBrush);
            }

            if (_viewModel?.Data.ShowAltGrid == true)
            {
                double altSpacing = _viewModel.Data.AltGridSpacing;
                // The alternate grid is skipped when its lines would be 2 or fewer units apart
                // after zoom. For example, spacing 5 at zoom 0.4 gives 2.0, so nothing is drawn;
                // at zoom 0.5 it gives 2.5, so the grid is drawn.
                if (altSpacing > 0 && altSpacing * _zoom > 2.0)
                {
                    var altMinor = overlay
                        ? new SolidColorBrush(Color.FromArgb(0x1A, 0x00, 0x00, 0xFF))
                        : new SolidColorBrush(Color.FromArgb(0x26, 0x00, 0x7A, 0xFF));
                    // A null major brush means the alternate grid has only one level of lines and
                    // no major lines at every tenth step.
                    DrawGridLines(targetLayer, width, height, altSpacing, altMinor, null);
                }
            }
        }
        /// <summary>
        /// Adds at most two tiled rectangles: one for the minor pitch and, when a major brush is
        /// given, one at ten times that pitch. Spacing that is NaN, infinite, zero or negative adds
        /// nothing, which avoids building an empty tile. Only the colour of a `SolidColorBrush` is
        /// used; any other brush type is ignored.
        /// </summary>
        private void DrawGridLines(System.Windows.Controls.Canvas layer, double width, double height, double spacing, Brush gridBrush, Brush? majorGridBrush)
        {
            if (!double.IsFinite(spacing) || spacing <= 0) return;

            if (gridBrush is SolidColorBrush minor)
            {
                // Minor lines are 0.25 thick; the major rectangle uses 0.5, so major lines stand
                // out where the two grids overlap.
                layer.Children.Add(GridTileRectangle(width, height, spacing, minor.Color, 0.25));
            }

            if (majorGridBrush is SolidColorBrush major)
            {
                // Major lines are spaced at spacing * 10, so they scale with the minor pitch
                // rather than sitting at a fixed distance.
                layer.Children.Add(GridTileRectangle(width, height, spacing * 10, major.Color, 0.5));
            }
        }

        /// <summary>
        /// A rectangle filled with a tiled grid brush; the theme re-tiles it
        /// through the registered brush factory.
        /// </summary>
        private Rectangle GridTileRectangle(double width, double height,
            double spacing, Color color, double thickness)
        {
            // Each tile is a spacing-by-spacing square holding one line along its top edge and one
            // along its left edge. Tiling these squares produces the full grid; for example,
            // spacing 10 puts lines at 0, 10, 20 and so on. The brush is frozen, which makes it
            // unmodifiable and lets it be shared. The captured colour, spacing and thickness let
            // the same factory rebuild an equal brush later.
            Brush Tile(bool dark, bool warm)
            {
                var pen = new Pen(new SolidColorBrush(color), thickness);
                var lines = new GeometryGroup();
                lines.Children.Add(new LineGeometry(new Point(0, 0), new Point(spacing, 0)));
                lines.Children.Add(new LineGeometry(new Point(0, 0), new Point(0, spacing)));
                // Using absolute viewport and viewbox units makes the tile size equal `spacing` in
                // canvas coordinates, rather than a fraction of the rectangle's size.
                var brush = new DrawingBrush(new GeometryDrawing(null, pen, lines))
                {
                    TileMode = TileMode.Tile,
                    Viewport = new Rect(0, 0, spacing, spacing),
                    ViewportUnits = BrushMappingMode.Absolute,
                    Viewbox = new Rect(0, 0, spacing, spacing),
                    ViewboxUnits = BrushMappingMode.Absolute,
                };
                brush.Freeze();
                return brush;
            }
            var tile0 = new Rectangle { Width = width, Height = height };
            // The first fill is built using the dark and warm theme values currently attached to
            // `DrawingCanvas`.
            tile0.Fill = Tile(FormboardTheme.GetDark(DrawingCanvas), FormboardTheme.GetWarmPalette(DrawingCanvas));
            // The grid rectangle ignores hit testing, so it never takes mouse input meant for
            // items on the canvas.
            tile0.IsHitTestVisible = false;
            // The factory is attached to the rectangle so that theme code can build a new fill for
            // it later.
            FormboardTheme.SetGridTile(tile0, Tile);
            return tile0;
        }
        #endregion
        #region DRAW FORMBOARD STATIC TITLEBLOCK

        /// <summary>
        /// The watermark, scale bar and proprietary notice are drawn before the title-block toggle
        /// is checked. The block itself has a fixed size of 400 by 100 and sits 20 units in from
        /// the bottom-right corner of the canvas.
        /// </summary>
        private void DrawFormboardTitleBlock()
        {
            TitleBlockLayer.Children.Clear();
            // This one sheet is used for the watermark, the scale bar and the release stamp.
            FormboardSheet sheet = ReleaseSheet();
            DrawReleaseWatermark(sheet);
            // The scale bar is drawn regardless of the title-block toggle.
            ScaleBarVisual.AddTo(TitleBlockLayer, sheet, DrawingCanvas.Width, DrawingCanvas.Height,
                "FormboardAnnotationPaperBrush");
            // The notice is drawn regardless of the title-block toggle.
            try
            {
                // The window that hosts this control is tried first; if that is not a
                // `MainWindow`, the application's main window is used.
                var shell = Window.GetWindow(this) as MainWindow
                    ?? Application.Current?.MainWindow as MainWindow;
                DrawFormboardProprietaryNotice(shell?.GetActiveSheet());
            }
            catch { }

            // Everything after this line is the title block itself, so it is skipped when the
            // toggle is off or there is no `TitleBlock`.
            if (!_showTitleBlock) return;
            var tb = _viewModel?.Data.TitleBlock;
            if (tb == null) return;

            double width = DrawingCanvas.Width;
            double height = DrawingCanvas.Height;
            double blockW = 400;
            double blockH = 100;
            double margin = 20;

            // For example, on a 1000 by 800 canvas the block's top-left corner is at (580, 680).
            double x = width - blockW - margin;
            double y = height - blockH - margin;

            // Outline Rectangle
            var outline = new Rectangle
            {
                Width = blockW,
                Height = blockH,
                Stroke = Brushes.Black,
                StrokeThickness = 2
            };
            // A resource reference is used instead of a fixed brush, so the paper fill follows any
            // later change to that theme resource.
            outline.SetResourceReference(Shape.FillProperty, "FormboardAnnotationPaperBrush");
            Canvas.SetLeft(outline, x);
            Canvas.SetTop(outline, y);
            TitleBlockLayer.Children.Add(outline);
            // On a canvas, children added later are drawn on top. The stamp is added right after
            // the outline, so the dividers and text appear over it.
            DrawReleaseStamp(sheet, x, y, blockW);

            // Divider Lines
            // Global Project Region divider
            AddFbTitleBlockLine(x, y + 30, x + blockW, y + 30);
            // Middle split divider
            AddFbTitleBlockLine(x, y + 55, x + blockW, y + 55);
            // Description/Sheet divider
            AddFbTitleBlockLine(x, y + 75, x + blockW, y + 75);
            // Vertical divider inside middle split
            AddFbTitleBlockLine(x + 200, y + 30, x + 200, y + 55);
            // Vertical divider inside Description/Sheet
            AddFbTitleBlockLine(x + 300, y + 55, x + 300, y + 75);
            // Vertical divider inside Sheet split
            AddFbTitleBlockLine(x + 300, y + 75, x + 300, y + 100);

            // Project Name (top region)
            string projName = string.IsNullOrWhiteSpace(tb.ProjectName) ? "FORMBOARD" : tb.ProjectName.ToUpperInvariant();
            // The project name is drawn in bold in a 380-wide box. Its font size comes from
            // `CanvasText.FitSize`, which is given 15 and 6 as size bounds and 380 as the width.
            AddFbTitleBlockText(x + 10, y + 4, projName,
                CanvasText.FitSize(projName, 15, 6,
                                   FontWeights.Bold, 380), FontWeights.Bold, 380, 24);

            // Left Drawn By
            string drawnBy = string.IsNullOrWhiteSpace(tb.DrawnBy) ? "ENGINEER" : tb.DrawnBy.ToUpperInvariant();
            // Each field has a small grey caption with its value in black about 9 units below it,
            // inside the band formed by the dividers.
            AddFbTitleBlockText(x + 5, y + 31, "DRAWN BY:", 6.5, FontWeights.Normal, 190, 9, "#888888");
            AddFbTitleBlockText(x + 5, y + 40, drawnBy, 9, FontWeights.Normal, 190, 14);

            // Right Date
            AddFbTitleBlockText(x + 205, y + 31, "DATE:", 6.5, FontWeights.Normal, 190, 9, "#888888");
            // The date uses a fixed year-month-day pattern, so its layout does not depend on the
            // user's regional date format.
            AddFbTitleBlockText(x + 205, y + 40, tb.DateCreated.ToString("yyyy-MM-dd"), 9, FontWeights.Normal, 190, 14);

            // Left Drawing No
            string drawingNum = string.IsNullOrWhiteSpace(tb.DrawingNumber) ? "DWG-001" : tb.DrawingNumber.ToUpperInvariant();
            AddFbTitleBlockText(x + 5, y + 56, "DRAWING NO:", 6, FontWeights.Normal, 290, 7, "#888888");
            AddFbTitleBlockText(x + 5, y + 63, drawingNum, 8, FontWeights.SemiBold, 290, 11);

            // Middle Rev
            string revStr = tb.Revision.ToUpperInvariant();
            AddFbTitleBlockText(x + 305, y + 56, "REV:", 6, FontWeights.Normal, 90, 7, "#888888");
            AddFbTitleBlockText(x + 305, y + 63, revStr, 8, FontWeights.Bold, 90, 11);

            // Description
            string desc = string.IsNullOrWhiteSpace(tb.Description) ? projName : tb.Description.ToUpperInvariant();
            AddFbTitleBlockText(x + 5, y + 76, "DESCRIPTION:", 6.5, FontWeights.Normal, 290, 9, "#888888");
            AddFbTitleBlockText(x + 5, y + 85, desc, 8.5, FontWeights.Normal, 290, 14);

            // Right Sheet
            AddFbTitleBlockText(x + 305, y + 76, "SHEET:", 6.5, FontWeights.Normal, 90, 9, "#888888");
            // The sheet field shows the sheet number and the total as "n OF m", for example "2 OF
            // 5".
            AddFbTitleBlockText(x + 305, y + 85, $"{tb.SheetNumber} OF {tb.SheetTotal}", 8.5, FontWeights.Normal, 90, 14);

            // Invisible overlay that raises TitleBlockDoubleClicked on a double click
            var clickOverlay = new Rectangle
            {
                Width = blockW,
                Height = blockH,
                Fill = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Only a double click is handled and marked as handled. A single click is left
            // unhandled and keeps travelling up the element tree. The overlay's transparent fill,
            // unlike a null fill, still receives mouse hits.
            clickOverlay.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ClickCount == 2)
                {
                    e.Handled = true;
                    TitleBlockDoubleClicked?.Invoke(this, EventArgs.Empty);
                }
            };
            // The overlay is added last, so it sits above every other part of the block and
            // receives the clicks.
            Canvas.SetLeft(clickOverlay, x);
            Canvas.SetTop(clickOverlay, y);
            TitleBlockLayer.Children.Add(clickOverlay);
        }

        /// <summary>
        /// Nothing is drawn when there is no sheet or the notice is switched off. Blank notice text
        /// is replaced with a generic confidentiality statement, and the text is upper-cased and
        /// wrapped inside a bordered box 360 units wide.
        /// </summary>
        private void DrawFormboardProprietaryNotice(FormboardSheet? sheet)
        {
            if (sheet == null || !sheet.ShowProprietaryNotice) return;
            string text = string.IsNullOrWhiteSpace(sheet.ProprietaryNoticeText)
                ? "PROPRIETARY AND CONFIDENTIAL: THE INFORMATION CONTAINED IN THIS DRAWING IS THE SOLE PROPERTY OF THE COMPANY. ANY REPRODUCTION IN PART OR AS A WHOLE WITHOUT THE WRITTEN PERMISSION OF THE COMPANY IS PROHIBITED."
                : sheet.ProprietaryNoticeText;
            const double boardW = 360;
            var body = new CanvasText
            {
                Text = text.ToUpperInvariant(), FontSize = 7,
                Foreground = Brushes.Black,
                TextWrapping = TextWrapping.Wrap,
                IsHitTestVisible = false
            };
            var board = new Border
            {
                BorderBrush = Brushes.Black, BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 4, 6, 4),
                Width = boardW, Child = body,
                IsHitTestVisible = false
            };
            board.SetResourceReference(Border.BackgroundProperty,
                "FormboardAnnotationPaperBrush");
            // The box is measured with unlimited height before it is placed, so
            // `DesiredSize.Height` holds the wrapped text height that `GetProprietaryNoticeOrigin`
            // needs to place it by its chosen position.
            board.Measure(new Size(boardW, double.PositiveInfinity));
            Point2D pos = FormboardSheet.GetProprietaryNoticeOrigin(
                sheet.ProprietaryNoticePosition,
                DrawingCanvas.Width, DrawingCanvas.Height, boardW,
                board.DesiredSize.Height);
            Canvas.SetLeft(board, pos.X);
            Canvas.SetTop(board, pos.Y);
            TitleBlockLayer.Children.Add(board);
        }

        private void AddFbTitleBlockLine(double x1, double y1, double x2, double y2)
        {
            var line = new Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = Brushes.Black,
                StrokeThickness = 1
            };
            TitleBlockLayer.Children.Add(line);
        }

        /// <summary>
        /// Each text box has a fixed size, never wraps, cuts long text with an ellipsis and clips
        /// anything outside its bounds, so text cannot spill into the next cell. When a colour
        /// string such as "#888888" is given it is parsed into a brush; otherwise the text is
        /// black.
        /// </summary>
        private void AddFbTitleBlockText(double x, double y, string text, double fontSize, FontWeight weight, double width, double height, string? color = null)
        {
            var block = new CanvasText
            {
                Text = text,
                Width = width,
                Height = height,
                FontSize = fontSize,
                FontWeight = weight,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ClipToBounds = true,
                IsHitTestVisible = false
            };
            if (color != null)
                block.Foreground = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
            else
                block.Foreground = Brushes.Black;
            Canvas.SetLeft(block, x);
            Canvas.SetTop(block, y);
            TitleBlockLayer.Children.Add(block);
        }

        #endregion
        #region DRAW BORDER & RULERS
        /// <summary>
        /// With no view model the layer is left empty after the clear. The border rectangle covers
        /// the whole canvas with a stroke 2 units thick, and the zone strips are drawn on the same
        /// layer.
        /// </summary>
        private void DrawBorderAndRulers()
        {
            BorderRulerLayer.Children.Clear();


            if (_viewModel == null) return;
            var data = _viewModel.Data;

            double width = DrawingCanvas.Width;
            double height = DrawingCanvas.Height;

            var fg = Brushes.Black;

            // 1. Draw formboard border outline.
            if (data.ShowBorder)
            {
                BorderRulerLayer.Children.Add(new Rectangle
                {
                    Width = width,
                    Height = height,
                    Stroke = fg,
                    StrokeThickness = 2,
                    Fill = Brushes.Transparent
                });
            }
            // 2. Draw reference zone grid on the ruler layer
            if (data.ShowDrawingZones)
            {
                DrawZoneReferenceGrid();
            }

            // The logo is added whether or not the border or the zones are switched on; `LogoFor`
            // chooses it from the current data.
            ZoneBorderLogo.AddTo(BorderRulerLayer, DrawingCanvas.Width,
                DrawingCanvas.Height, ZoneBorderLogo.LogoFor(_viewModel?.Data));
        }

        /// <summary>
        /// Draws grey strips `StripWidth` wide along all four edges, with square corner tiles. The
        /// top and bottom strips are split into numbered columns and the left and right strips into
        /// labelled rows. Nothing is drawn if the strips would use up the whole width or height of
        /// the canvas.
        /// </summary>
        private void DrawZoneReferenceGrid()
        {
            if (_viewModel?.Data == null) return;

            double canvasWidth = DrawingCanvas.Width;
            double canvasHeight = DrawingCanvas.Height;

            var style = _viewModel.Data.ZoneStyle;

            const double zone = ZoneBorderLogo.StripWidth;
            double gridWidth = canvasWidth - 2 * zone;
            double gridHeight = canvasHeight - 2 * zone;

            if (gridWidth <= 0 || gridHeight <= 0) return;

            // Zone count sized to a pitch of about 144px per zone.
            int numCols = Math.Max(1, (int)Math.Round(gridWidth / ZoneBorderLogo.TargetCell));
            int numRows = Math.Max(1, (int)Math.Round(gridHeight / ZoneBorderLogo.TargetCell));

            double colWidth = gridWidth / numCols;
            double rowHeight = gridHeight / numRows;

            var greyFill = new SolidColorBrush(Color.FromArgb(128, 240, 240, 240));
            var lightDivider = new SolidColorBrush(Color.FromRgb(204, 204, 204));
            var darkBorder = new SolidColorBrush(Color.FromRgb(153, 153, 153));
            double divThickness = 0.5;

            var family = FontCache.Get("Segoe UI");

            // 1. Draw corner tiles (Grey background)
            var corners = new[]
            {
                (X: 0.0, Y: 0.0),
                (X: canvasWidth - zone, Y: 0.0),
                (X: 0.0, Y: canvasHeight - zone),
                (X: canvasWidth - zone, Y: canvasHeight - zone)
            };

            // The four corner squares lie outside both the column strips and the row strips, so
            // they get plain grey with no label.
            foreach (var corner in corners)
            {
                var tile = new Rectangle
                {
                    Width = zone,
                    Height = zone,
                    Fill = greyFill,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(tile, corner.X);
                Canvas.SetTop(tile, corner.Y);
                BorderRulerLayer.Children.Add(tile);
            }

            // Draw full top band
            var topBand = new Rectangle
            {
                Width = gridWidth,
                Height = zone,
                Fill = greyFill,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(topBand, zone);
            Canvas.SetTop(topBand, 0.0);
            BorderRulerLayer.Children.Add(topBand);

            // Draw numeric tiles on top band (numbers descend from left to right)
            for (int c = 0; c < numCols; c++)
            {
                // Column positions are measured from the inner edge of the left strip, so column c
                // starts at `zone + c * colWidth`.
                double boxX = zone + c * colWidth;
                int displayLetter = numCols - c; // Leftmost gets numCols, rightmost gets 1
                string cellLetter = displayLetter.ToString();

                var txt = new CanvasText
                {
                    Text = cellLetter,
                    FontSize = 9,
                    FontFamily = family,
                    FontWeight = FontWeights.Medium,
                    Foreground = Brushes.Black,
                    TextAlignment = TextAlignment.Center,
                    Width = colWidth,
                    Height = zone,
                    Padding = new Thickness(0, 3, 0, 0),
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(txt, boxX);
                Canvas.SetTop(txt, 0.0);
                BorderRulerLayer.Children.Add(txt);

                // Draw vertical divider at left boundary of this column (skip boundary 0, which is perfectly aligned with the zone boundary)
                if (c > 0)
                {
                    // Dividers are drawn only between columns. The outer edges are covered by the
                    // main box drawn at the end.
                    var vDiv = new Line
                    {
                        X1 = boxX,
                        Y1 = 0.0,
                        X2 = boxX,
                        Y2 = zone,
                        Stroke = lightDivider,
                        StrokeThickness = divThickness,
                        IsHitTestVisible = false
                    };
                    BorderRulerLayer.Children.Add(vDiv);
                }
            }

            // Draw full bottom band
            var bottomBand = new Rectangle
            {
                Width = gridWidth,
                Height = zone,
                Fill = greyFill,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(bottomBand, zone);
            Canvas.SetTop(bottomBand, canvasHeight - zone);
            BorderRulerLayer.Children.Add(bottomBand);

            // Draw numeric tiles on bottom band (numbers descend from left to right)
            for (int c = 0; c < numCols; c++)
            {
                // The bottom strip repeats the top strip's numbering, so a column's number can be
                // read at either edge of the sheet.
                double boxX = zone + c * colWidth;
                int displayLetter = numCols - c; // Leftmost gets numCols, rightmost gets 1
                string cellLetter = displayLetter.ToString();

                var txt = new CanvasText
                {
                    Text = cellLetter,
                    FontSize = 9,
                    FontFamily = family,
                    FontWeight = FontWeights.Medium,
                    Foreground = Brushes.Black,
                    TextAlignment = TextAlignment.Center,
                    Width = colWidth,
                    Height = zone,
                    Padding = new Thickness(0, 3, 0, 0),
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(txt, boxX);
                Canvas.SetTop(txt, canvasHeight - zone);
                BorderRulerLayer.Children.Add(txt);

                // Draw vertical divider at left boundary of this column (skip boundary 0)
                if (c > 0)
                {
                    var vDiv = new Line
                    {
                        X1 = boxX,
                        Y1 = canvasHeight - zone,
                        X2 = boxX,
                        Y2 = canvasHeight,
                        Stroke = lightDivider,
                        StrokeThickness = divThickness,
                        IsHitTestVisible = false
                    };
                    BorderRulerLayer.Children.Add(vDiv);
                }
            }

            // Draw full left band
            var leftBand = new Rectangle
            {
                Width = zone,
                Height = gridHeight,
                Fill = greyFill,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(leftBand, 0.0);
            Canvas.SetTop(leftBand, zone);
            BorderRulerLayer.Children.Add(leftBand);

            // Draw alphabet cells on left band
            for (int r = 0; r < numRows; r++)
            {
                double boxY = zone + r * rowHeight;
                // Rows are labelled from the bottom up. For example, with 3 rows the labels from
                // top to bottom are C, B, A, or 3, 2, 1 when the style is `NumericOnly`.
                int cellIndex = numRows - 1 - r; // Top row is index numRows - 1, bottom row is index 0

                // Compute cell label
                string cellLabel;
                if (style == DrawingZoneStyle.NumericOnly)
                {
                    cellLabel = (cellIndex + 1).ToString();
                }
                else
                {
                    cellLabel = ((char)('A' + cellIndex)).ToString();
                }

                // The top padding of `(rowHeight - 12) / 2` centres a text line about 12 units
                // tall inside the row. For example, a row 100 high gets padding 44.
                var txt = new CanvasText
                {
                    Text = cellLabel,
                    FontSize = 9,
                    FontFamily = family,
                    FontWeight = FontWeights.Medium,
                    Foreground = Brushes.Black,
                    TextAlignment = TextAlignment.Center,
                    Width = zone,
                    Height = rowHeight,
                    Padding = new Thickness(0, (rowHeight - 12) / 2.0, 0, 0),
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(txt, 0.0);
                Canvas.SetTop(txt, boxY);
                BorderRulerLayer.Children.Add(txt);

                // Draw horizontal divider at top boundary of this row (skip boundary 0)
                if (r > 0)
                {
                    var hDiv = new Line
                    {
                        X1 = 0.0,
                        Y1 = boxY,
                        X2 = zone,
                        Y2 = boxY,
                        Stroke = lightDivider,
                        StrokeThickness = divThickness,
                        IsHitTestVisible = false
                    };
                    BorderRulerLayer.Children.Add(hDiv);
                }
            }

            // Draw full right band
            var rightBand = new Rectangle
            {
                Width = zone,
                Height = gridHeight,
                Fill = greyFill,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(rightBand, canvasWidth - zone);
            Canvas.SetTop(rightBand, zone);
            BorderRulerLayer.Children.Add(rightBand);

            // Draw alphabet cells on right band
            for (int r = 0; r < numRows; r++)
            {
                // The right strip uses the same row labels as the left strip, so a row's label can
                // be read from either side.
                double boxY = zone + r * rowHeight;
                int cellIndex = numRows - 1 - r;

                string cellLabel;
                if (style == DrawingZoneStyle.NumericOnly)
                {
                    cellLabel = (cellIndex + 1).ToString();
                }
                else
                {
                    cellLabel = ((char)('A' + cellIndex)).ToString();
                }

                var txt = new CanvasText
                {
                    Text = cellLabel,
                    FontSize = 9,
                    FontFamily = family,
                    FontWeight = FontWeights.Medium,
                    Foreground = Brushes.Black,
                    TextAlignment = TextAlignment.Center,
                    Width = zone,
                    Height = rowHeight,
                    Padding = new Thickness(0, (rowHeight - 12) / 2.0, 0, 0),
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(txt, canvasWidth - zone);
                Canvas.SetTop(txt, boxY);
                BorderRulerLayer.Children.Add(txt);

                // Draw horizontal divider at top boundary of this row (skip boundary 0)
                if (r > 0)
                {
                    var hDiv = new Line
                    {
                        X1 = canvasWidth - zone,
                        Y1 = boxY,
                        X2 = canvasWidth,
                        Y2 = boxY,
                        Stroke = lightDivider,
                        StrokeThickness = divThickness,
                        IsHitTestVisible = false
                    };
                    BorderRulerLayer.Children.Add(hDiv);
                }
            }

            // Draw the dark border box exactly at the zone boundaries
            var mainBox = new Rectangle
            {
                Width = gridWidth,
                Height = gridHeight,
                Stroke = darkBorder,
                StrokeThickness = 0.5,
                Fill = Brushes.Transparent,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(mainBox, zone);
            Canvas.SetTop(mainBox, zone);
            BorderRulerLayer.Children.Add(mainBox);
        }

        /// <summary>
        /// Picks the ruler steps from the zoom level, using 72 canvas units per inch. Below zoom
        /// 0.3 it uses major steps of 4 inches with 1-inch subdivisions. Below 0.6 it uses 2 inches
        /// and halves, below 1.2 it uses 1 inch and quarters, and from 1.2 up it uses half inches
        /// and eighths. The label step equals the major step in every band. For example, zoom 0.5
        /// gives major 144, subdivision 36 and label 144.
        /// </summary>
        private void DrawRulerMarkings(double boardWidth, double boardHeight)
        {
            // When there is no view model, the unit passed to the rulers is inches.
            LengthUnit unit = _viewModel?.Data.LengthUnit ?? LengthUnit.Inches;

            double inchHeight = 72.0;
            double majorStep, subDivStep, labelStep;
            if (_zoom < 0.3)
            {
                majorStep = inchHeight * 4;
                subDivStep = inchHeight;
                labelStep = inchHeight * 4;
            }
            else if (_zoom < 0.6)
            {
                majorStep = inchHeight * 2;
                subDivStep = inchHeight / 2;
                labelStep = inchHeight * 2;
            }
            else if (_zoom < 1.2)
            {
                majorStep = inchHeight;
                subDivStep = inchHeight / 4;
                labelStep = inchHeight;
            }
            else
            {
                majorStep = inchHeight / 2;
                subDivStep = inchHeight / 8;
                labelStep = inchHeight / 2;
            }

            var fg = Brushes.Black;

            // Horizontal rulers
            DrawHorizontalRuler(0, boardWidth, 0, true, majorStep, subDivStep, labelStep, fg, unit);
            // The horizontal rulers are drawn at the top edge (y = 0) and the bottom edge (y =
            // `boardHeight`). The flag is true for the top ruler and false for the bottom one.
            DrawHorizontalRuler(0, boardWidth, boardHeight, false, majorStep, subDivStep, labelStep, fg, unit);

            // Vertical rulers
            DrawVerticalRuler(0, boardHeight, 0, true, majorStep, subDivStep, labelStep, fg, unit);
            // The vertical rulers are drawn at the left edge (x = 0) and the right edge (x =
            // `boardWidth`), with the same step sizes as the horizontal ones.
            DrawVerticalRuler(0, boardHeight, boardWidth, false, majorStep, subDivStep, labelStep, fg, unit);
        }

        #endregion
    }
}
