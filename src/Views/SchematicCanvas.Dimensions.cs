/*
 * Draws the schematic's annotation and sheet layers. Dimensions go on AnnotationsLayer as
 * extension lines, a dimension line, two arrowheads and a label. The title block, proprietary
 * notice, scale bar and release marks go on TitleBlockLayer, and the background grid goes on
 * GridLayer. A dialog's string choices become a typed TextAnnotation that is held until placement,
 * and the view can jump to a symbol or wire by setting the zoom and pan transforms directly.
 * Dimension dragging starts here: the mouse-down handler fills the shared drag fields and captures
 * the mouse on DrawingCanvas for the rest of the drag. DrawGrid clears its layer first; the
 * dimension and title-block methods only add elements.
 */
#nullable disable
using System;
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
        /// Builds one self-contained Canvas per dimension, sized to the measured points plus a
        /// 15-unit margin. Every child is placed in local coordinates by subtracting the box's
        /// minimum corner.
        /// </summary>
        private void DrawDimension(DimensionAnnotation dimension)
        {
            // Direction of the measured segment in radians; the arrows and the perpendicular
            // offset are both derived from it.
            double angle = Math.Atan2(dimension.End.Y - dimension.Start.Y, dimension.End.X - dimension.Start.X);
            // Rotating by a quarter turn gives the perpendicular, so the sign of Offset picks the
            // side. For Start (0,0), End (100,0) and Offset 20: angle is 0, offsetX is about 0 and
            // offsetY is 20, so the dimension line runs from (0,20) to (100,20).
            double offsetAngle = angle + Math.PI / 2;
            double offsetX = Math.Cos(offsetAngle) * dimension.Offset;
            double offsetY = Math.Sin(offsetAngle) * dimension.Offset;

            var offsetStart = new Point(dimension.Start.X + offsetX, dimension.Start.Y + offsetY);
            var offsetEnd = new Point(dimension.End.X + offsetX, dimension.End.Y + offsetY);

            // The box covers both the measured points and the offset points. In the example, min
            // is (-15,-15) and max is (115,35), so the container is 130 by 50 and sits at
            // (-15,-15).
            double[] xs = { dimension.Start.X, dimension.End.X, offsetStart.X, offsetEnd.X };
            double[] ys = { dimension.Start.Y, dimension.End.Y, offsetStart.Y, offsetEnd.Y };
            double minX = xs.Min() - 15;
            double minY = ys.Min() - 15;
            double maxX = xs.Max() + 15;
            double maxY = ys.Max() + 15;

            var container = new Canvas
            {
                ClipToBounds = false,
                Width = maxX - minX,
                Height = maxY - minY,
                Background = Brushes.Transparent,
                Cursor = Cursors.SizeAll
            };
            Canvas.SetLeft(container, minX);
            Canvas.SetTop(container, minY);

            SolidColorBrush brush = GetCachedBrush(ColorFromHex(dimension.Color));

            // Thin extension line from the measured start point out to the dimension line; the
            // next child does the same for the end point.
            container.Children.Add(new Line
            {
                X1 = dimension.Start.X - minX,
                Y1 = dimension.Start.Y - minY,
                X2 = offsetStart.X - minX,
                Y2 = offsetStart.Y - minY,
                Stroke = brush,
                StrokeThickness = 0.5
            });

            container.Children.Add(new Line
            {
                X1 = dimension.End.X - minX,
                Y1 = dimension.End.Y - minY,
                X2 = offsetEnd.X - minX,
                Y2 = offsetEnd.Y - minY,
                Stroke = brush,
                StrokeThickness = 0.5
            });

            // The dimension line itself, drawn twice as thick as the extension lines.
            container.Children.Add(new Line
            {
                X1 = offsetStart.X - minX,
                Y1 = offsetStart.Y - minY,
                X2 = offsetEnd.X - minX,
                Y2 = offsetEnd.Y - minY,
                Stroke = brush,
                StrokeThickness = 1
            });

            // The start arrow gets the segment angle and the end arrow the reversed angle, so both
            // heads point inward along the dimension line from its two ends.
            DrawDimensionArrow(container, new Point(offsetStart.X - minX, offsetStart.Y - minY), angle, dimension);
            DrawDimensionArrow(container, new Point(offsetEnd.X - minX, offsetEnd.Y - minY), angle + Math.PI, dimension);

            // The label's top-left is shifted a fixed 20 left and 8 up from the dimension line's
            // midpoint, not by its measured size, so it is centred only roughly.
            double midX = (offsetStart.X + offsetEnd.X) / 2;
            double midY = (offsetStart.Y + offsetEnd.Y) / 2;
            var textBlock = new CanvasText
            {
                Text = dimension.DisplayText,
                FontSize = dimension.FontSize,
                FontFamily = FontCache.Get("Ubuntu Mono"),
                Foreground = Brushes.Black,
                Background = Brushes.White,
                Padding = new Thickness(2)
            };
            Canvas.SetLeft(textBlock, midX - minX - 20);
            Canvas.SetTop(textBlock, midY - minY - 8);
            container.Children.Add(textBlock);

            // Storing the annotation on the element lets code that receives the container read
            // back which dimension it draws.
            container.Tag = dimension;

            // The dashed outline is 4 units larger than the container and moved by -2, so it
            // frames the box with a 2-unit gap on each side.
            if (_viewModel?.SelectedDimensionIds.Contains(dimension.Id) == true)
            {
                var selOutline = new Rectangle
                {
                    Width = container.Width + 4,
                    Height = container.Height + 4,
                    Stroke = GetCachedBrush(91, 155, 213),
                    StrokeThickness = 1.5,
                    StrokeDashArray = new DoubleCollection { 4, 2 },
                    Fill = Brushes.Transparent
                };
                Canvas.SetLeft(selOutline, -2);
                Canvas.SetTop(selOutline, -2);
                container.Children.Add(selOutline);
            }

            // Drag on dimension (select + drag + right-click contextual menu)
            container.MouseDown += (s, e) =>
            {
                // Without Ctrl, clicking a dimension that is not selected clears every selection
                // first. Clicking one that is already selected keeps the current group, so a
                // multi-selection can be dragged together. With Ctrl held, the dimension is added
                // to the selection.
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    var modifiers = System.Windows.Input.Keyboard.Modifiers;
                    var ctrlHeld = (modifiers & System.Windows.Input.ModifierKeys.Control) != 0;

                    if (!ctrlHeld)
                    {
                        bool isMultiSelectContinuation = _viewModel?.SelectedDimensionIds.Contains(dimension.Id) == true;

                        if (!isMultiSelectContinuation)
                        {
                            _viewModel?.ClearAllSelections();
                        }
                    }

                    _viewModel?.SelectedDimensionIds.Add(dimension.Id);

                    // Start dragging
                    _isDraggingDimension = true;
                    _dragDimension = dimension;
                    _dimensionDragStart = e.GetPosition(DrawingCanvas);
                    _dimensionOriginalStart = dimension.Start;
                    _dimensionOriginalEnd = dimension.End;
                    _dragDimensionElement = s as FrameworkElement;
                    _lastDimensionDragPos = e.GetPosition(DrawingCanvas);

                    // The undo snapshot is taken once at press time, before any movement.
                    _viewModel?.SaveUndoState();
                    // Capture is taken on DrawingCanvas, not on the container, so the canvas keeps
                    // receiving move and release events even after the pointer leaves the
                    // dimension.
                    DrawingCanvas.CaptureMouse();
                    // Marking the event handled stops it from bubbling to elements higher in the
                    // tree.
                    e.Handled = true;
                }
            };

            // Context menu (lazy-built on first right-click)
            AttachLazyContextMenu(container, () =>
            {
                // Built only on the first right-click; its single item removes this dimension.
                var menu = new ContextMenu();
                var deleteDim = new MenuItem { Header = "Delete Dimension" };
                deleteDim.Click += (s, e) =>
                {
                    // The refresh rebuilds the canvas so the deleted dimension's container goes
                    // away.
                    _viewModel?.DeleteDimension(dimension);
                    RefreshCanvas();
                };
                menu.Items.Add(deleteDim);
                return menu;
            });

            // The finished container is added on top of whatever AnnotationsLayer already holds.
            AnnotationsLayer.Children.Add(container);
        }
        
        /// <summary>
        /// Draws a filled triangle whose point is at tip and whose two base corners lie ArrowSize
        /// behind it, 30 degrees either side of the reversed direction. For tip (0,0), angle 0 and
        /// ArrowSize 8, the corners are at about (-6.93, 4) and (-6.93, -4).
        /// </summary>
        private void DrawDimensionArrow(Canvas parent, Point tip, double angle, DimensionAnnotation dimension)
        {
            double arrowSize = dimension.ArrowSize;
            // A 30-degree half-angle gives a 60-degree head.
            double arrowAngle = Math.PI / 6;
            var p2 = new Point(tip.X - arrowSize * Math.Cos(angle - arrowAngle), tip.Y - arrowSize * Math.Sin(angle - arrowAngle));
            var p3 = new Point(tip.X - arrowSize * Math.Cos(angle + arrowAngle), tip.Y - arrowSize * Math.Sin(angle + arrowAngle));
            
            var arrow = new Polygon
            {
                Points = new PointCollection { tip, p2, p3 },
                Fill = GetCachedBrush(ColorFromHex(dimension.Color)),
                Stroke = GetCachedBrush(ColorFromHex(dimension.Color)),
                StrokeThickness = 1
            };
            parent.Children.Add(arrow);
        }
        
        /// <summary>
        /// Shows the text dialog modally and returns null if it is not confirmed. Otherwise it
        /// returns a TextAnnotation with its strings mapped to enums and its size measured from the
        /// text.
        /// </summary>
        private TextAnnotation BuildTextAnnotationFromDialog()
        {
            var dialog = new TextAnnotationDialog { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() != true)
                return null;

            var ann = dialog.Annotation;

            // Convert per-property annotation strings to proper typed objects
            BorderStyle borderStyle = ann.BorderStyle switch
            {
                "Solid"  => BorderStyle.Solid,
                "Dashed" => BorderStyle.Dashed,
                "Dotted" => BorderStyle.Dotted,
                _        => BorderStyle.None
            };

            FontWeightOption fontWeight = ann.FontWeight switch
            {
                "Bold"     => FontWeightOption.Bold,
                "SemiBold" => FontWeightOption.SemiBold,
                _          => FontWeightOption.Regular
            };

            // Measure actual DesiredSize so the transform center matches what's drawn
            var measureText = new CanvasText
            {
                Text = ann.Text,
                FontSize = ann.FontSize,
                FontFamily = FontCache.Get(ann.FontFamily),
                FontWeight = fontWeight == FontWeightOption.SemiBold ? FontWeights.SemiBold
                             : fontWeight == FontWeightOption.Bold   ? FontWeights.Bold
                             : FontWeights.Normal,
                TextWrapping = TextWrapping.NoWrap
            };
            ((UIElement)measureText).Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The padding is added on both sides, plus 4. Text measuring 50 by 16 with padding 4
            // gives 62 by 28, which the minimums leave unchanged; 10 by 12 with padding 0 gives 14
            // by 16, which becomes 30 by 20.
            double width  = measureText.DesiredSize.Width  + ann.Padding * 2 + 4;
            double height = measureText.DesiredSize.Height + ann.Padding * 2 + 4;

            // An "auto" text colour becomes black, and a "transparent" background or border
            // becomes fully transparent (#00000000). Size is never narrower than 30
            // or lower than 20.
            return new TextAnnotation
            {
                Text                = ann.Text,
                FontSize            = ann.FontSize,
                FontFamily          = ann.FontFamily,
                FontWeight          = fontWeight,
                IsUnderline         = ann.IsUnderline,
                Color               = ann.TextColor       == "auto"        ? "#000000" : ann.TextColor,
                BackgroundColor     = ann.BackgroundColor == "transparent" ? "#00000000" : ann.BackgroundColor,
                BorderStyle         = borderStyle,
                BorderColor         = ann.BorderColor     == "transparent" ? "#00000000" : ann.BorderColor,
                BorderWidth         = ann.BorderWidth,
                CornerRadius        = ann.CornerRadius,
                Padding             = ann.Padding,
                TextAlignment       = ann.TextAlignment switch
                {
                    "Center"  => TextAlignmentOption.Center,
                    "Right"   => TextAlignmentOption.Right,
                    "Justify" => TextAlignmentOption.Justify,
                    _         => TextAlignmentOption.Left
                },
                VerticalAlignment   = ann.VerticalAlignment switch
                {
                    "Top"    => VerticalAlignmentOption.Top,
                    "Bottom" => VerticalAlignmentOption.Bottom,
                    _        => VerticalAlignmentOption.Center
                },
                Rotation            = ann.Rotation,
                Size                = new Size2D(Math.Max(30, width), Math.Max(20, height))
            };
        }

        /// <summary>
        /// On cancel it returns to the Select tool. On confirm it keeps the built annotation in
        /// _pendingTextAnnotation, switches to the Text tool and shows a crosshair with a hint.
        /// </summary>
        public void EnterTextPlacementMode()
        {
            var stored = BuildTextAnnotationFromDialog();
            if (stored == null)
            {
                SetTool("Select");
                return;
            }

            _pendingTextAnnotation = stored;
            _currentTool = "Text";
            Cursor = Cursors.Cross;
            ShowToolIndicator("Click to place text — Esc to cancel");
        }
        
        /// <summary>
        /// Does nothing without a view model. The notice, scale bar and watermark are drawn before
        /// the title block, so the block's filled rectangle covers them wherever they overlap.
        /// </summary>
        private void DrawTitleBlock()
        {
            if (_viewModel == null) return;

            // Falls back to the application's main window, then to OffscreenSheet when no
            // MainWindow gives an active sheet.
            var mainWindow = Window.GetWindow(this) as MainWindow ?? Application.Current.MainWindow as MainWindow;
            var sheet = mainWindow?.GetActiveSheet() ?? OffscreenSheet;
            DrawProprietaryNotice(sheet);

            // Scale indicator
            ScaleBarVisual.AddTo(TitleBlockLayer, sheet, DrawingCanvas.Width, DrawingCanvas.Height, "CanvasAnnotationPaperBrush");
            DrawReleaseWatermark(sheet);

            double canvasWidth = DrawingCanvas.Width;
            double canvasHeight = DrawingCanvas.Height;
            // The fixed 400 by 100 block sits 20 units in from the bottom-right corner; a 1600 by
            // 1000 canvas places it at (1180, 880).
            double titleBlockWidth = 400;
            double titleBlockHeight = 100;
            double titleBlockX = canvasWidth - titleBlockWidth - 20;
            double titleBlockY = canvasHeight - titleBlockHeight - 20;
            
            // Background
            var border = new Rectangle
            {
                Width = titleBlockWidth,
                Height = titleBlockHeight,
                Stroke = Brushes.Black,
                StrokeThickness = 2
            };
            // A resource reference rather than a fixed brush, so the fill follows the paper brush
            // if the resource changes.
            border.SetResourceReference(Shape.FillProperty, "CanvasAnnotationPaperBrush");
            Canvas.SetLeft(border, titleBlockX);
            Canvas.SetTop(border, titleBlockY);
            TitleBlockLayer.Children.Add(border);

            // Official release stamp (approved/released sheets only)
            DrawReleaseStamp(sheet, titleBlockX, titleBlockY, titleBlockWidth);

            // Borders
            AddTitleBlockLine(titleBlockX, titleBlockY + 30, titleBlockX + titleBlockWidth, titleBlockY + 30);
            // The horizontal rules split the block into bands at 0-30, 30-55, 55-75 and 75-100.
            // The vertical rules split the second band at 200 and the two lower bands at 300.
            AddTitleBlockLine(titleBlockX, titleBlockY + 55, titleBlockX + titleBlockWidth, titleBlockY + 55);
            AddTitleBlockLine(titleBlockX, titleBlockY + 75, titleBlockX + titleBlockWidth, titleBlockY + 75);
            AddTitleBlockLine(titleBlockX + 200, titleBlockY + 30, titleBlockX + 200, titleBlockY + 55);
            AddTitleBlockLine(titleBlockX + 300, titleBlockY + 55, titleBlockX + 300, titleBlockY + 75);
            AddTitleBlockLine(titleBlockX + 300, titleBlockY + 75, titleBlockX + 300, titleBlockY + 100);
            
            var tb = _viewModel.Data.TitleBlockData;
            // Blank fields fall back to placeholders, and the description falls back to the
            // project name. Every value is upper-cased with the invariant culture.
            string projectSafe = (!string.IsNullOrWhiteSpace(tb.ProjectName) ? tb.ProjectName : "SCHEMATIC").ToUpperInvariant();
            string drawnBySafe = (!string.IsNullOrWhiteSpace(tb.DrawnBy) ? tb.DrawnBy : "ENGINEER").ToUpperInvariant();
            string drawingNumSafe = (!string.IsNullOrWhiteSpace(tb.DrawingNumber) ? tb.DrawingNumber : "DWG-001").ToUpperInvariant();
            string revisionSafe = tb.Revision.ToUpperInvariant();
            string descriptionSafe = (!string.IsNullOrWhiteSpace(tb.Description) ? tb.Description : projectSafe).ToUpperInvariant();
            // The project name spans the top band with 10 units of padding each side (380 wide).
            // Its font size comes from CanvasText.FitSize given 15, 6, bold weight and that width.
            AddTitleBlockText(titleBlockX + 10, titleBlockY + 4, projectSafe,
                CanvasText.FitSize(projectSafe, 15, 6, FontWeights.Bold, titleBlockWidth - 20), FontWeights.Bold, titleBlockWidth - 20, 24);
            
            // Each field is a small grey caption with its value just below. Widths match the
            // cells, so long values are cut off with an ellipsis instead of spilling over.
            AddTitleBlockText(titleBlockX + 5, titleBlockY + 31, "DRAWN BY:", 6.5, FontWeights.Normal, 190, 9, "#888888");
            AddTitleBlockText(titleBlockX + 5, titleBlockY + 40, drawnBySafe, 9, FontWeights.Normal, 190, 14);
            AddTitleBlockText(titleBlockX + 205, titleBlockY + 31, "DATE:", 6.5, FontWeights.Normal, 190, 9, "#888888");
            // The date is written as year-month-day.
            AddTitleBlockText(titleBlockX + 205, titleBlockY + 40, tb.DateCreated.ToString("yyyy-MM-dd"), 9, FontWeights.Normal, 190, 14);
            AddTitleBlockText(titleBlockX + 5, titleBlockY + 56, "DRAWING NO:", 6, FontWeights.Normal, 290, 7, "#888888");
            AddTitleBlockText(titleBlockX + 5, titleBlockY + 63, drawingNumSafe, 8, FontWeights.SemiBold, 290, 11);
            AddTitleBlockText(titleBlockX + 305, titleBlockY + 56, "REV:", 6, FontWeights.Normal, 90, 7, "#888888");
            AddTitleBlockText(titleBlockX + 305, titleBlockY + 63, revisionSafe, 8, FontWeights.Bold, 90, 11);
            AddTitleBlockText(titleBlockX + 5, titleBlockY + 76, "DESCRIPTION:", 6.5, FontWeights.Normal, 290, 9, "#888888");
            AddTitleBlockText(titleBlockX + 5, titleBlockY + 85, descriptionSafe, 8.5, FontWeights.Normal, 290, 14);
            AddTitleBlockText(titleBlockX + 305, titleBlockY + 76, "SHEET:", 6.5, FontWeights.Normal, 90, 9, "#888888");
            // The sheet cell reads like "1 OF 3".
            AddTitleBlockText(titleBlockX + 305, titleBlockY + 85, tb.SheetNumber + " OF " + tb.SheetTotal, 8.5, FontWeights.Normal, 90, 14);

            // Double-click opens the TitleBlockPropertiesDialog for easy editing
            var titleBlockHit = new Rectangle
            {
                Width = titleBlockWidth,
                Height = titleBlockHeight,
                Fill = Brushes.Transparent,
                Cursor = Cursors.Hand
            };
            // Only a double-click opens the editor; a single click is left unhandled.
            titleBlockHit.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ClickCount == 2)
                {
                    e.Handled = true;
                    OpenTitleBlockEditor();
                }
            };
            // Added last, so this transparent hit area lies over the non-hit-testable texts and
            // receives the clicks.
            Canvas.SetLeft(titleBlockHit, titleBlockX);
            Canvas.SetTop(titleBlockHit, titleBlockY);
            TitleBlockLayer.Children.Add(titleBlockHit);
        }

        /// <summary>
        /// Skips a null sheet or one with the notice switched off. A blank notice text uses the
        /// built-in wording, and the text is upper-cased either way.
        /// </summary>
        private void DrawProprietaryNotice(FormboardSheet sheet)
        {
            if (sheet == null || !sheet.ShowProprietaryNotice) return;
            string notice = string.IsNullOrWhiteSpace(sheet.ProprietaryNoticeText)
                ? "PROPRIETARY AND CONFIDENTIAL: THE INFORMATION CONTAINED IN THIS DRAWING IS THE SOLE PROPERTY OF THE COMPANY. ANY REPRODUCTION IN PART OR AS A WHOLE WITHOUT THE WRITTEN PERMISSION OF THE COMPANY IS PROHIBITED."
                : sheet.ProprietaryNoticeText;
            double width = 360;
            var noticeText = new CanvasText
            {
                Text = notice.ToUpperInvariant(),
                FontSize = 7,
                Foreground = Brushes.Black,
                TextWrapping = TextWrapping.Wrap,
                IsHitTestVisible = false
            };
            // Neither the box nor its text is hit-testable, so clicks reach whatever lies beneath.
            var box = new Border
            {
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 4, 6, 4),
                Width = width,
                Child = noticeText,
                IsHitTestVisible = false
            };
            box.SetResourceReference(Border.BackgroundProperty, "CanvasAnnotationPaperBrush");
            // The box is measured at its fixed 360 width with unlimited height to learn the
            // wrapped height. The origin calculation needs that height to place the box for the
            // chosen position.
            box.Measure(new Size(width, double.PositiveInfinity));
            var origin = FormboardSheet.GetProprietaryNoticeOrigin(sheet.ProprietaryNoticePosition,
                DrawingCanvas.Width, DrawingCanvas.Height, width, box.DesiredSize.Height);
            Canvas.SetLeft(box, origin.X);
            Canvas.SetTop(box, origin.Y);
            TitleBlockLayer.Children.Add(box);
        }

        /// <summary>
        /// One black rule of width 1 on the title-block layer.
        /// </summary>
        private void AddTitleBlockLine(double x1, double y1, double x2, double y2)
        {
            TitleBlockLayer.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = Brushes.Black, StrokeThickness = 1 });
        }

        /// <summary>
        /// Places a fixed-size, non-wrapping, clipped text cell. A hex color is used if given;
        /// otherwise the text is black.
        /// </summary>
        private void AddTitleBlockText(double x, double y, string text, double fontSize, FontWeight weight, double width, double height, string color = null)
        {
            var tb = new CanvasText
            {
                Text = text,
                Width = width,
                Height = height,
                FontSize = fontSize,
                FontWeight = weight,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ClipToBounds = true,
                IsHitTestVisible = false,
                Foreground = color != null ? GetCachedBrush(ColorFromHex(color)) : Brushes.Black
            };
            Canvas.SetLeft(tb, x);
            Canvas.SetTop(tb, y);
            TitleBlockLayer.Children.Add(tb);
        }

        private void OpenTitleBlockEditor()
        {
            if (_viewModel == null) return;

            // No show callback, so the dialog offers no show-title-block box. onDataChanged redraws
            // while the dialog is open, and the redraw after it closes also picks up a logo change.
            var dialog = new TitleBlockPropertiesDialog(
                _viewModel.Data.TitleBlockData,
                isOfficialPreApprovedRelease: true,
                onRevisionChanged: null,
                onDataChanged: () => RefreshCanvas(),
                formType: "Schematic")
            {
                Owner = Window.GetWindow(this)
            };
            // The logo is read and written through closures over the schematic data, so the dialog
            // changes CompanyLogo on that object directly.
            var schematicData = _viewModel.Data;
            dialog.EditCompanyLogo(() => schematicData.CompanyLogo, (logo) => schematicData.CompanyLogo = logo);
            // Blocks until the dialog closes.
            dialog.ShowDialog();

            RefreshCanvas();
        }

        /// <summary>
        /// Returns without changes while the container has no laid-out size. The zoom is set to 2
        /// (200%) unless MinZoom or MaxZoom exclude it.
        /// </summary>
        public void CenterOnSymbol(SymbolInstance symbol)
        {
            double canvasWidth = CanvasContainer.ActualWidth;
            double canvasHeight = CanvasContainer.ActualHeight;
            if (canvasWidth <= 0 || canvasHeight <= 0) return;
            
            // Called before the zoom and pan values are overwritten.
            PushZoomHistory();
            
            // Zoom in to a good viewing level for the symbol
            _zoom = Math.Clamp(2.0, MinZoom, MaxZoom);
            ZoomTransform.ScaleX = _zoom;
            ZoomTransform.ScaleY = _zoom;
            
            // Calculate position of symbol in canvas coordinates
            double symbolX = symbol.Position.X;
            double symbolY = symbol.Position.Y;
            
            // Center the symbol in the viewport
            PanTransform.X = -symbolX * _zoom + canvasWidth / 2;
            PanTransform.Y = -symbolY * _zoom + canvasHeight / 2;
            
            ZoomDisplay.Text = $"{_zoom * 100:F0}%";
            RefreshCanvas();
        }

        /// <summary>
        /// Makes the wire the only selection even if it cannot be framed, then refreshes. An
        /// unknown id or a missing view model leaves everything unchanged.
        /// </summary>
        public void HighlightWire(Guid wireId)
        {
            if (_viewModel == null) return;

            var wire = _viewModel.Wires.FirstOrDefault(w => w.Id == wireId);
            if (wire == null) return;

            _viewModel.ClearAllSelections();
            _viewModel.SelectedWireIds.Add(wireId);
            _viewModel.SelectedWire = wire;
            var from = ResolveWireEndpoint(wire, start: true);
            var to = ResolveWireEndpoint(wire, start: false);
            // Prefers the start point when the wire is attached to a symbol there, then the end
            // point when attached at that end. Otherwise it takes whichever endpoint resolved, and
            // finally the first waypoint.
            Point2D? target = wire.FromSymbolId.HasValue && from.HasValue
                ? from
                : wire.ToSymbolId.HasValue && to.HasValue ? to : from ?? to;
            if (!target.HasValue && wire.Waypoints.Count > 0)
                target = wire.Waypoints[0];

            double canvasWidth = CanvasContainer.ActualWidth;
            double canvasHeight = CanvasContainer.ActualHeight;
            // The view moves only when there is a target and a laid-out viewport; it uses the same
            // zoom and centring rule as CenterOnSymbol.
            if (target.HasValue && canvasWidth > 0 && canvasHeight > 0)
            {
                PushZoomHistory();
                _zoom = Math.Clamp(2.0, MinZoom, MaxZoom);
                ZoomTransform.ScaleX = _zoom;
                ZoomTransform.ScaleY = _zoom;
                PanTransform.X = -target.Value.X * _zoom + canvasWidth / 2;
                PanTransform.Y = -target.Value.Y * _zoom + canvasHeight / 2;
                ZoomDisplay.Text = $"{_zoom * 100:F0}%";
            }

            RefreshCanvas();
        }

        /// <summary>
        /// Clears the layer first so repeated calls don't stack grids. Nothing is drawn unless both
        /// the canvas and the sheet have the grid switched on.
        /// </summary>
        private void DrawGrid()
        {
            GridLayer.Children.Clear();

            if (!_showGrid || !_sheetShowGrid) return;

            double width = DrawingCanvas.Width;
            double height = DrawingCanvas.Height;

            var faintBrush = GetCachedBrush(230, 230, 230);
            var mediumBrush = GetCachedBrush(200, 200, 200);

            if (_gridDots)
            {
                var dotBrush = GetCachedBrush(185, 185, 185);
                // One dot of diameter 1.2 at the corner of each spacing-sized tile, repeated
                // across the canvas in absolute units. Freezing makes the brush unmodifiable.
                var dotPattern = new DrawingBrush(new GeometryDrawing(dotBrush, null, new EllipseGeometry(new Point(0.6, 0.6), 0.6, 0.6)))
                {
                    TileMode = TileMode.Tile,
                    Viewport = new Rect(0, 0, _gridSpacing, _gridSpacing),
                    ViewportUnits = BrushMappingMode.Absolute,
                    Viewbox = new Rect(0, 0, _gridSpacing, _gridSpacing),
                    ViewboxUnits = BrushMappingMode.Absolute
                };
                dotPattern.Freeze();
                GridLayer.Children.Add(new Rectangle { Width = width, Height = height, Fill = dotPattern, IsHitTestVisible = false });
                return;
            }

            // Line mode needs a finite positive spacing; otherwise the layer stays empty.
            if (!double.IsFinite(_gridSpacing) || _gridSpacing <= 0)
            {
                return;
            }

            // Minor lines every spacing and major lines every ten spacings. A spacing of 10 gives
            // faint lines every 10 units and medium lines every 100.
            GridLayer.Children.Add(GridLineTile(width, height, _gridSpacing, faintBrush, 0.25));
            GridLayer.Children.Add(GridLineTile(width, height, _gridSpacing * 10, mediumBrush, 0.5));
        }
    }
}
