/*
 * Draws free-standing annotations and page furniture onto a PdfSharpCore XGraphics surface: text
 * boxes, dimension lines, fitted images, rotation-aware symbol labels, the title block, the
 * proprietary notice, scale bars and release marks. Colors from saved strings go through
 * ParseColor and fonts through CreateFont, which fall back to black and to Arial instead of
 * failing. Methods that rotate or translate the surface wrap that work in Save/Restore, so later
 * drawing on the page is unaffected. The _pageMarker and _printPageStrip fields change the sheet
 * label in the title block and the notice's width and placement. TryDraw lets a caller run one
 * drawing step and log any exception instead of letting it propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.IO;
using PdfSharpCore.Pdf;
using PdfSharpCore.Drawing;
using PdfSharpCore.Drawing.Layout;
using Color = System.Windows.Media.Color;
using IxdeLor.Models;
using IxdeLor.Views;

namespace IxdeLor.Services
{
    public partial class PdfExportService
    {
        /// <summary>
        /// Paints one text box in layers: fill, then border, then text. Position is the box's
        /// top-left corner and Size its extent. Everything is drawn inside one saved graphics
        /// state, so the rotation applies to every layer and is undone at the end.
        /// </summary>
        private void DrawAnnotation(XGraphics gfx, TextAnnotation annotation)
        {
            double x = annotation.Position.X;
            double y = annotation.Position.Y;
            double w = annotation.Size.Width;
            double h = annotation.Size.Height;

            // Must come before the rotation; the Restore at the end of the method undoes the
            // transform, and no early return sits between the two.
            var state = gfx.Save();

            if (annotation.Rotation != 0)
            {
                // Pivot is the box center: a box at (100,50) sized 80x40 turns about (140,70).
                // PdfSharp's RotateAtTransform takes the angle in degrees.
                gfx.RotateAtTransform(annotation.Rotation, new XPoint(x + w / 2, y + h / 2));
            }

            // Background — skipped when empty or transparent.
            var background = annotation.BackgroundColor?.Trim();
            if (!string.IsNullOrEmpty(background) &&
                background != "#00000000" &&
                !background.Equals("transparent", StringComparison.OrdinalIgnoreCase))
            {
                // The fill goes down before the border so the outline stays visible on top of it.
                var fillBrush = new XSolidBrush(ParseColor(annotation.BackgroundColor));
                // CornerRadius is passed as both the horizontal and vertical corner radius, giving
                // circular corners.
                if (annotation.CornerRadius > 0)
                    gfx.DrawRoundedRectangle(fillBrush, x, y, w, h, annotation.CornerRadius, annotation.CornerRadius);
                else
                    gfx.DrawRectangle(fillBrush, x, y, w, h);
            }

            // Border — the stroked outline of the box unless the style is None.
            if (annotation.BorderStyle != BorderStyle.None)
            {
                // Any style other than Dashed or Dotted keeps the pen's default solid dash style.
                var borderPen = new XPen(ParseColor(annotation.BorderColor), annotation.BorderWidth);
                if (annotation.BorderStyle == BorderStyle.Dashed)
                    borderPen.DashStyle = XDashStyle.Dash;
                else if (annotation.BorderStyle == BorderStyle.Dotted)
                    borderPen.DashStyle = XDashStyle.Dot;

                if (annotation.CornerRadius > 0)
                    gfx.DrawRoundedRectangle(borderPen, x, y, w, h, annotation.CornerRadius, annotation.CornerRadius);
                else
                    gfx.DrawRectangle(borderPen, x, y, w, h);
            }

            // Only these four weights map to bold; CreateFont has just a bold flag, so every other
            // weight renders regular.
            bool isBold = annotation.FontWeight == FontWeightOption.Bold ||
                         annotation.FontWeight == FontWeightOption.SemiBold ||
                         annotation.FontWeight == FontWeightOption.Heavy ||
                         annotation.FontWeight == FontWeightOption.Black;

            // A null family falls back to Arial here, and CreateFont falls back to Arial again if
            // the named family can't be built.
            var font = CreateFont(annotation.FontFamily ?? "Arial", annotation.FontSize, bold: isBold);
            var textBrush = new XSolidBrush(ParseColor(annotation.Color));

            string text = annotation.Text ?? "";
            if (text.Length > 0)
            {
                // Padding is taken off all four sides: w=100 with Padding=8 leaves innerWidth 84.
                // If the padding uses up the whole box, the text is skipped entirely.
                double innerWidth = Math.Max(0, w - annotation.Padding * 2);
                double innerHeight = Math.Max(0, h - annotation.Padding * 2);
                if (innerWidth > 0 && innerHeight > 0)
                {
                    var textRect = new XRect(x + annotation.Padding, y + annotation.Padding, innerWidth, innerHeight);

                    // Justify — lines that JustifiedText marks as spreading stretch across the
                    // widest line's width; the others keep their natural width.
                    if (annotation.TextAlignment == TextAlignmentOption.Justify
                        && JustifiedText.Lines(text) is var lines && lines.Length > 1)
                    {
                        // GetHeight gives the font's line spacing in points and is used as the
                        // step between successive baselines.
                        double lineHeight = font.GetHeight();
                        // Baseline of the first line sits one cell ascent below the top of the text rect.
                        var cellTop = lineHeight * font.FontFamily.GetCellAscent(font.Style)
                            / font.FontFamily.GetLineSpacing(font.Style);
                        // Spread lines are stretched to the longest measured line, not to the
                        // padded box width, so they line up with that line's right edge.
                        double contentWidth = lines.Max(l => gfx.MeasureString(l, font).Width);
                        for (int i = 0; i < lines.Length; i++)
                        {
                            // Example: lineHeight 12 and cellTop 9.5 put the third line's baseline
                            // (i=2) at textRect.Y + 9.5 + 24. Lines are not clipped to the box
                            // height.
                            double lineY = textRect.Y + cellTop + i * lineHeight;
                            // Whether a line spreads is decided by JustifiedText from the line,
                            // its index and the line count; non-spreading lines are drawn
                            // left-aligned at their natural width.
                            if (JustifiedText.Spreads(lines[i], i, lines.Length))
                                DrawJustifiedLine(gfx, lines[i], font, textBrush, textRect.X, lineY, contentWidth);
                            else
                                gfx.DrawString(lines[i], font, textBrush, textRect.X, lineY);
                        }
                    }
                    else
                    {
                        // The formatter wraps the text inside the padded box.
                        var formatter = new XTextFormatter(gfx);
                        // Justify text with fewer than two lines also reaches this branch; because
                        // only Center and Right are mapped, it draws left-aligned.
                        formatter.Alignment = annotation.TextAlignment == TextAlignmentOption.Center ? XParagraphAlignment.Center
                            : annotation.TextAlignment == TextAlignmentOption.Right ? XParagraphAlignment.Right
                            : XParagraphAlignment.Left;
                        // XTextFormatter word-wraps the text to the width of textRect.
                        formatter.DrawString(text, font, textBrush, textRect);
                    }
                }
            }

            // Pairs with the Save above and removes the rotation before the caller draws anything
            // else.
            gfx.Restore(state);
        }

        /// <summary>
        /// Shifts the measured segment sideways by Offset, then draws thin extension lines from the
        /// measured points to the shifted line, the dimension line itself, an arrowhead at each end
        /// and a centered label on a white patch.
        /// </summary>
        private void DrawDimension(XGraphics gfx, DimensionAnnotation dimension)
        {
            double angle = Math.Atan2(dimension.End.Y - dimension.Start.Y, dimension.End.X - dimension.Start.X);
            // The shift is perpendicular to the segment. With y pointing down, Start (0,0), End
            // (100,0) and Offset 20 give offsetY = 20, so the dimension line sits 20 below the
            // measured points; a negative Offset moves it the other way.
            double perpAngle = angle + Math.PI / 2;

            double offsetX = Math.Cos(perpAngle) * dimension.Offset;
            double offsetY = Math.Sin(perpAngle) * dimension.Offset;

            double startX = dimension.Start.X + offsetX;
            double startY = dimension.Start.Y + offsetY;
            double endX = dimension.End.X + offsetX;
            double endY = dimension.End.Y + offsetY;

            var dimColor = ParseColor(dimension.Color);
            // Extension lines use half the stroke width of the dimension line so the two read
            // differently.
            var extPen = new XPen(dimColor, 0.5);
            var linePen = new XPen(dimColor, 1);

            gfx.DrawLine(extPen, dimension.Start.X, dimension.Start.Y, startX, startY);
            gfx.DrawLine(extPen, dimension.End.X, dimension.End.Y, endX, endY);
            gfx.DrawLine(linePen, startX, startY, endX, endY);

            // The end arrow gets the reversed angle, so both triangles lie outside the segment
            // with their tips on its ends, pointing inward.
            DrawDimensionArrow(gfx, startX, startY, angle, dimension);
            DrawDimensionArrow(gfx, endX, endY, angle + Math.PI, dimension);

            double midX = (startX + endX) / 2;
            double midY = (startY + endY) / 2;

            // If "Ubuntu Mono" can't be created, CreateFont substitutes Arial, which changes the
            // measured label size.
            var font = CreateFont("Ubuntu Mono", dimension.FontSize);
            var textSize = gfx.MeasureString(dimension.DisplayText, font);

            // Background
            gfx.DrawRectangle(XBrushes.White,
                midX - textSize.Width / 2 - 2, midY - textSize.Height / 2 - 1,
                textSize.Width + 4, textSize.Height + 2);

            // DrawString at a point anchors on the baseline, so shifting down by a third of the
            // text height roughly centers the glyphs on the midpoint, inside the white patch drawn
            // just before.
            gfx.DrawString(dimension.DisplayText, font, XBrushes.Black,
                midX - textSize.Width / 2, midY + textSize.Height / 3);
        }

        /// <summary>
        /// Builds a filled triangle whose base corners sit ArrowSize behind the tip, 30 degrees
        /// either side of the reversed direction. With ArrowSize 8, angle 0 and the tip at (0,0),
        /// the corners land at about (-6.93, 4) and (-6.93, -4).
        /// </summary>
        private void DrawDimensionArrow(XGraphics gfx, double tipX, double tipY, double angle, DimensionAnnotation dimension)
        {
            double arrowSize = dimension.ArrowSize;
            double arrowAngle = Math.PI / 6;

            double x1 = tipX - arrowSize * Math.Cos(angle - arrowAngle);
            double y1 = tipY - arrowSize * Math.Sin(angle - arrowAngle);
            double x2 = tipX - arrowSize * Math.Cos(angle + arrowAngle);
            double y2 = tipY - arrowSize * Math.Sin(angle + arrowAngle);

            var points = new[]
            {
                new XPoint(tipX, tipY),
                new XPoint(x1, y1),
                new XPoint(x2, y2)
            };

            var color = ParseColor(dimension.Color);
            gfx.DrawPolygon(new XSolidBrush(color), points, XFillMode.Winding);
        }

        private void DrawImage(XGraphics gfx, SchematicImage image)
        {
            // Null or empty data draws nothing.
            var data = image.ResolvedImageData(false);
            if (data == null || data.Length == 0) return;

            try
            {
                // The image is fitted inside its box with its aspect ratio kept, centered on its position.
                var source = XImage.FromStream(() => new MemoryStream(data));
                double wPdf = image.Size.Width, hPdf = image.Size.Height;
                // A box with zero or negative width or height draws nothing.
                if (wPdf <= 0 || hPdf <= 0) return;
                // Aspect comes from the pixel size; an image that reports a zero dimension is
                // treated as square.
                double aspect = source.PixelWidth > 0 && source.PixelHeight > 0
                    ? (double)source.PixelWidth / source.PixelHeight
                    : 1;
                double aspectFloor = wPdf / hPdf;
                double wDraw, hDraw;
                // Fit by the tighter side. In a 200x100 box (ratio 2), a 400x100 px image (aspect
                // 4) draws at 200x50, and a 100x100 px image (aspect 1) draws at 100x100.
                if (aspect > aspectFloor) { wDraw = wPdf; hDraw = wPdf / aspect; }
                else { hDraw = hPdf; wDraw = hPdf * aspect; }
                // Unlike text annotations, Position is the image's center here; the top-left is
                // found by subtracting half the drawn size.
                double xPdf = image.Position.X - wDraw / 2;
                double yPdf = image.Position.Y - hDraw / 2;

                if (image.Rotation != 0)
                {
                    var state = gfx.Save();
                    // Rotates about the image center, so the image spins in place; the state is
                    // restored right after this single draw.
                    gfx.RotateAtTransform(image.Rotation, new XPoint(image.Position.X, image.Position.Y));
                    gfx.DrawImage(source, xPdf, yPdf, wDraw, hDraw);
                    gfx.Restore(state);
                }
                else
                {
                    gfx.DrawImage(source, xPdf, yPdf, wDraw, hDraw);
                }
            }
            catch
            {
                // If image loading fails, just skip it
            }
        }


        /// <summary>
        /// Draws a label at a world point, rotating its position with the symbol's rotation
        /// while the text itself stays upright. <c>localX</c>/<c>localY</c> are the
        /// label's offset in the symbol's own UNROTATED frame measured from the symbol's
        /// origin: X positive to the right, Y positive DOWN. At rotation 0 the offset is
        /// applied directly.
        /// </summary>
        private void DrawCounterRotatedLabel(XGraphics gfx, string text, XFont font,
            double symbolX, double symbolY, double localX, double localY, double rotation)
        {
            if (rotation != 0)
            {
                // Degrees to radians, then the standard 2D rotation of the local offset. Because y
                // points down, positive angles turn clockwise on the page: rotation 90 maps local
                // (10,0) to (symbolX, symbolY+10).
                double rad = rotation * Math.PI / 180.0;
                double cos = Math.Cos(rad), sin = Math.Sin(rad);
                double worldX = symbolX + localX * cos - localY * sin;
                double worldY = symbolY + localX * sin + localY * cos;
                // The text is drawn with no transform applied, so only its anchor point moves with
                // the symbol and the glyphs stay upright.
                gfx.DrawString(text, font, XBrushes.Black, worldX, worldY);
                return;
            }
            gfx.DrawString(text, font, XBrushes.Black, symbolX + localX, symbolY + localY);
        }

        /// <summary>
        /// Draws a label whose glyph extent (<paramref name="sz"/>) is CENTERED on a
        /// world point, rotating that center with the symbol's rotation. The centered
        /// twin of <see cref="DrawCounterRotatedLabel"/>, used for labels such as connector
        /// designators and ring-terminal cap labels. The center is given in the symbol's
        /// UNROTATED frame; at rotation 0 it is applied directly.
        /// </summary>
        private void DrawCenteredCounterRotatedLabel(XGraphics gfx, string text, XFont font, XSize sz,
            double symbolX, double symbolY, double localCenterX, double localCenterY, double rotation)
        {
            double centerX, centerY;
            if (rotation != 0)
            {
                double rad = rotation * Math.PI / 180.0;
                double cos = Math.Cos(rad), sin = Math.Sin(rad);
                // Same rotation as DrawCounterRotatedLabel, applied to the label's center instead
                // of its anchor point.
                centerX = symbolX + localCenterX * cos - localCenterY * sin;
                centerY = symbolY + localCenterX * sin + localCenterY * cos;
            }
            else
            {
                centerX = symbolX + localCenterX;
                centerY = symbolY + localCenterY;
            }

            // The label's padded extent, placed so its unpadded box is centered on the
            // rotated center; the text is drawn from the box's top-left.
            var rect = new XRect(centerX - sz.Width / 2, centerY - sz.Height / 2,
                                 sz.Width + 4, sz.Height + 2);
            // Near/Near places the text's top-left at the rect's top-left, which is what keeps the
            // glyph extent centered on the computed point.
            var format = new XStringFormat { Alignment = XStringAlignment.Near, LineAlignment = XLineAlignment.Near };
            gfx.DrawString(text, font, XBrushes.Black, rect, format);
        }

        /// <summary>
        /// World footprint of a symbol on export. A template-backed symbol's size comes
        /// from its relay recipe or from its art scaled to the template's DisplayWidth,
        /// taken about the template's origin. Builtin symbols take the export's fixed
        /// per-kind sizes.
        /// </summary>
        private Size GetPdfSymbolSize(SymbolInstance symbol)
        {
            // Template-backed instance: size from the template's recipe or art.
            if (symbol.TemplateId is { } templateId)
            {
                // If the template can't be resolved, the builtin per-type size below is used.
                var tpl = ResolveTemplate(templateId);
                if (tpl is not null)
                {
                    if (tpl.RelayRecipe != null)
                    {
                        // halfH works out to poleCount·18 + 50 and halfW to 55. For two poles at
                        // scale 1 the footprint is 110 by 172.
                        int poleCount = RelayFootprint.ClampedPoleCount(tpl.RelayRecipe.PoleCount);
                        double bodyW = 36.0;
                        double minHalf2 = poleCount * bodyW / 2;
                        double tail = 50.0;
                        double halfH = Math.Max(minHalf2, minHalf2 + tail);
                        double halfW = Math.Max(55.0, bodyW);
                        return new Size(2 * halfW * symbol.SymbolScale, 2 * halfH * symbol.SymbolScale);
                    }
                    if (tpl.ImageData is { Length: > 0 })
                    {
                        try
                        {
                            var img = XImage.FromStream(() => new MemoryStream(tpl.ImageData));
                            // Width is DisplayWidth (at least 1) times the instance scale, and
                            // height follows the art's pixel aspect ratio.
                            double w = Math.Max(1.0, tpl.DisplayWidth) * symbol.SymbolScale;
                            double h = w * img.PixelHeight / img.PixelWidth;  // preserve aspect
                            double oxF = img.PixelWidth  > 0 ? tpl.OriginX / img.PixelWidth  : 0.5;
                            // The origin is turned into a fraction of the art size, 0.5 when a
                            // pixel dimension is zero. The footprint is twice the larger distance
                            // from the origin to an edge: art 200 px wide with OriginX 50 gives
                            // oxF 0.25, so the width becomes 2·0.75·w = 1.5w.
                            double oyF = img.PixelHeight > 0 ? tpl.OriginY / img.PixelHeight : 0.5;
                            // A footprint is 2·halfW by 2·halfH about the symbol's origin.
                            return new Size(2 * Math.Max(oxF, 1 - oxF) * w,
                                            2 * Math.Max(oyF, 1 - oyF) * h);
                        }
                        catch
                        {
                            // Undecodable art: the builtin-size fallthrough below.
                        }
                    }
                }
            }

            // Builtin and fallback sizes, all multiplied by the instance's SymbolScale.
            double scale = symbol.SymbolScale;
            return symbol.Type switch
            {
                SymbolType.Resistor or SymbolType.Inductor or SymbolType.Fuse => new Size(70 * scale, 30 * scale),
                SymbolType.Capacitor => new Size(70 * scale, 36 * scale),
                SymbolType.Diode or SymbolType.LED => new Size(70 * scale, 30 * scale),
                SymbolType.Ground => new Size(30 * scale, 30 * scale),
                SymbolType.Power => new Size(26 * scale, 30 * scale),
                SymbolType.Battery => new Size(70 * scale, 40 * scale),
                SymbolType.TransistorNPN or SymbolType.TransistorPNP => new Size(70 * scale, 50 * scale),
                SymbolType.MOSFET => new Size(70 * scale, 50 * scale),
                SymbolType.Switch or SymbolType.Pushbutton => new Size(70 * scale, 30 * scale),
                SymbolType.Relay => new Size(80 * scale, 60 * scale),
                SymbolType.Motor or SymbolType.Solenoid => new Size(50 * scale, 50 * scale),
                SymbolType.Connector => new Size(70 * scale, Math.Max(50, (symbol.Pins.Count + 1) * 20) * scale),
                SymbolType.Splice or SymbolType.Junction => new Size(30 * scale, 30 * scale),
                SymbolType.TestPoint => new Size(20 * scale, 30 * scale),
                SymbolType.RingTerminal => new Size(64 * scale, 46 * scale),
                SymbolType.CustomBlock => GetCustomBlockSize(symbol),
                _ => new Size(60 * scale, 40 * scale),
            };
        }

        /// <summary>
        /// Draws a fixed 400x100 block, 20 in from the bottom and either 20 in from the right or
        /// centered horizontally. Rows sit at 0–30 (project), 30–55 (drawn by | date, split at
        /// 200), 55–75 (drawing no | rev, split at 300) and 75–100 (description | sheet, split at
        /// 300).
        /// </summary>
        private void DrawTitleBlock(XGraphics gfx, double pageWidth, double pageHeight, TitleBlockData data, bool centerHorizontally = false)
        {
            double blockWidth = 400;
            double blockHeight = 100;
            double blockX = centerHorizontally ? ((pageWidth - blockWidth) / 2) : (pageWidth - blockWidth - 20);
            double blockY = pageHeight - blockHeight - 20;

            var borderPen = new XPen(XColors.Black, 2);
            var linePen = new XPen(XColors.Black, 1);
            // The white fill hides anything drawn beneath the block.
            gfx.DrawRectangle(borderPen, XBrushes.White, blockX, blockY, blockWidth, blockHeight);

            gfx.DrawLine(linePen, blockX, blockY + 30, blockX + blockWidth, blockY + 30);
            gfx.DrawLine(linePen, blockX, blockY + 55, blockX + blockWidth, blockY + 55);
            gfx.DrawLine(linePen, blockX, blockY + 75, blockX + blockWidth, blockY + 75);

            gfx.DrawLine(linePen, blockX + 200, blockY + 30, blockX + 200, blockY + 55);
            // This line and the next together form one divider from y+55 to y+100, splitting both
            // lower rows at x+300.
            gfx.DrawLine(linePen, blockX + 300, blockY + 55, blockX + 300, blockY + 75);
            gfx.DrawLine(linePen, blockX + 300, blockY + 75, blockX + 300, blockY + 100);

            var labelFont = CreateFont("Arial", 6);
            var greySolid = new XSolidBrush(XColor.FromArgb(136, 136, 136));
            // Despite its name, this format aligns text to the top-left of each cell.
            var centerFormat = new XStringFormat { Alignment = XStringAlignment.Near, LineAlignment = XLineAlignment.Near };

            // Values shrink to fit between their ruling lines.
            string projectName = string.IsNullOrWhiteSpace(data.ProjectName) ? "SCHEMATIC" : data.ProjectName;
            // Blank fields get placeholder values; description falls back to the project name.
            string drawnBy = string.IsNullOrWhiteSpace(data.DrawnBy) ? "ENGINEER" : data.DrawnBy;
            string drawingNumber = string.IsNullOrWhiteSpace(data.DrawingNumber) ? "DWG-001" : data.DrawingNumber;
            string revision = data.Revision;
            string description = string.IsNullOrWhiteSpace(data.Description) ? projectName : data.Description;
            string displayProjectName = projectName.ToUpperInvariant();
            string displayDrawnBy = drawnBy.ToUpperInvariant();
            string displayDrawingNumber = drawingNumber.ToUpperInvariant();
            string displayRevision = revision.ToUpperInvariant();
            string displayDescription = description.ToUpperInvariant();
            // A set _pageMarker replaces the "n OF m" sheet text entirely.
            string sheetValue = _pageMarker ?? $"{data.SheetNumber} OF {data.SheetTotal}";

            // Steps the size down by 0.5 from preferredSize until the measured width fits
            // maxWidth. The minimum size itself is never measured: from 15 down to 6 it tries 15,
            // 14.5 … 6.5, then returns 6 even if the text still overflows.
            XFont FitFont(string value, double preferredSize, double minimumSize, bool bold, double maxWidth)
            {
                for (double size = preferredSize; size > minimumSize; size -= 0.5)
                {
                    var candidate = CreateFont("Arial", size, bold);
                    if (gfx.MeasureString(value, candidate).Width <= maxWidth)
                        return candidate;
                }
                return CreateFont("Arial", minimumSize, bold);
            }

            // The project name spans almost the full block width, 10 in from each side.
            gfx.DrawString(displayProjectName, FitFont(displayProjectName, 15, 6, true, 380), XBrushes.Black,
                new XRect(blockX + 10, blockY + 4, 380, 24), centerFormat);

            gfx.DrawString("DRAWN BY:", labelFont, greySolid, new XRect(blockX + 5, blockY + 31, 190, 9), centerFormat);
            gfx.DrawString(displayDrawnBy, FitFont(displayDrawnBy, 9, 6, false, 190), XBrushes.Black,
                new XRect(blockX + 5, blockY + 40, 190, 14), centerFormat);

            gfx.DrawString("DATE:", labelFont, greySolid, new XRect(blockX + 205, blockY + 31, 190, 9), centerFormat);
            // The date uses a fixed 9pt font in year-month-day form, with no fitting.
            gfx.DrawString(data.DateCreated.ToString("yyyy-MM-dd"), CreateFont("Arial", 9), XBrushes.Black,
                new XRect(blockX + 205, blockY + 40, 190, 14), centerFormat);

            gfx.DrawString("DRAWING NO:", labelFont, greySolid, new XRect(blockX + 5, blockY + 56, 290, 7), centerFormat);
            gfx.DrawString(displayDrawingNumber, FitFont(displayDrawingNumber, 8, 6, true, 290), XBrushes.Black,
                new XRect(blockX + 5, blockY + 63, 290, 11), centerFormat);

            gfx.DrawString("REV:", labelFont, greySolid, new XRect(blockX + 305, blockY + 56, 90, 7), centerFormat);
            gfx.DrawString(displayRevision, FitFont(displayRevision, 8, 6, true, 90), XBrushes.Black,
                new XRect(blockX + 305, blockY + 63, 90, 11), centerFormat);

            gfx.DrawString("DESCRIPTION:", labelFont, greySolid, new XRect(blockX + 5, blockY + 76, 290, 9), centerFormat);
            gfx.DrawString(displayDescription, FitFont(displayDescription, 8.5, 6, false, 290), XBrushes.Black,
                new XRect(blockX + 5, blockY + 85, 290, 14), centerFormat);

            // "PAGE:" when a page marker is set, "SHEET:" otherwise.
            gfx.DrawString(_pageMarker != null ? "PAGE:" : "SHEET:", labelFont, greySolid,
                new XRect(blockX + 305, blockY + 76, 90, 9), centerFormat);
            gfx.DrawString(sheetValue, FitFont(sheetValue, 8.5, 6, false, 90), XBrushes.Black,
                new XRect(blockX + 305, blockY + 85, 90, 14), centerFormat);
        }

        private void DrawProprietaryNotice(XGraphics gfx, double pageWidth, double pageHeight, FormboardSheet sheet)
        {
            // Blank notice text uses the built-in default wording; either way the text is
            // upper-cased.
            string noticeText = string.IsNullOrWhiteSpace(sheet.ProprietaryNoticeText)
                ? "PROPRIETARY AND CONFIDENTIAL: THE INFORMATION CONTAINED IN THIS DRAWING IS THE SOLE PROPERTY OF THE COMPANY. ANY REPRODUCTION IN PART OR AS A WHOLE WITHOUT THE WRITTEN PERMISSION OF THE COMPANY IS PROHIBITED."
                : sheet.ProprietaryNoticeText;
            noticeText = noticeText.ToUpperInvariant();

            double boxWidth = 360;
            var noticeFont = CreateFont("Arial", 7);
            bool anchorBottomLeft = false;

            // While a page strip prints, the notice narrows to the width left on the page
            // (when at least 120 remain) and moves to the bottom-left corner.
            if (_printPageStrip is { } strip)
            {
                // Example: pageWidth 792 with strip.Item1 true leaves 792-40-408 = 344, so the box
                // narrows to 344 and is anchored bottom-left. Below 120, the normal width and
                // position are kept.
                double available = pageWidth - 40 - (strip.Item1 ? 408 : 0);
                if (available >= 120)
                {
                    boxWidth = Math.Min(boxWidth, available);
                    anchorBottomLeft = true;
                }
            }

            // Wrap text
            double textWidth = boxWidth - 12;
            var lines = new List<string>();
            var paragraphs = noticeText.Split('\n');

            foreach (var paragraph in paragraphs)
            {
                // Greedy word wrap: each newline starts a new paragraph, and blank paragraphs add
                // no line.
                var words = paragraph.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var currentLine = "";

                foreach (var word in words)
                {
                    var testLine = currentLine.Length == 0 ? word : currentLine + " " + word;
                    var size = gfx.MeasureString(testLine, noticeFont);

                    // The currentLine check stops an empty line from being emitted, so a single
                    // word wider than textWidth gets a line to itself and may overflow.
                    if (size.Width > textWidth && currentLine.Length > 0)
                    {
                        lines.Add(currentLine);
                        currentLine = word;
                    }
                    else
                    {
                        currentLine = testLine;
                    }
                }

                if (currentLine.Length > 0)
                    lines.Add(currentLine);
            }

            // With no words at all, no box is drawn.
            if (lines.Count == 0) return;

            // Line step: the font's measured height plus one point.
            double lineHeight = gfx.MeasureString("AG", noticeFont).Height + 1;
            // 4 points of padding above and below: five lines at lineHeight 9 give 5·9+8 = 53.
            double boxHeight = lines.Count * lineHeight + 8;
            var origin = FormboardSheet.GetProprietaryNoticeOrigin(sheet.ProprietaryNoticePosition, pageWidth, pageHeight, boxWidth, boxHeight);
            // Bottom-left anchoring overrides the position chosen on the sheet, placing the box 20
            // from the left and bottom edges.
            if (anchorBottomLeft)
                origin = new Point2D(20, pageHeight - 20 - boxHeight);

            gfx.DrawRectangle(new XPen(XColors.Black, 1), XBrushes.White, origin.X, origin.Y, boxWidth, boxHeight);

            var format = new XStringFormat { Alignment = XStringAlignment.Near, LineAlignment = XLineAlignment.Near };
            for (int i = 0; i < lines.Count; i++)
            {
                // Each line gets its own rect, 6 in from the box's left edge and 4 down plus one
                // line step per line.
                gfx.DrawString(lines[i], noticeFont, XBrushes.Black,
                    new XRect(origin.X + 6, origin.Y + 4 + i * lineHeight, textWidth, lineHeight), format);
            }
        }

        /// <summary>
        /// Runs one drawing step and swallows any exception after writing its message to debug
        /// output, so the caller goes on to the next step.
        /// </summary>
        private void TryDraw(Action drawAction)
        {
            try
            {
                drawAction();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"PDF draw error: {ex.Message}");
            }
        }

        private XColor ParseColor(string hex)
        {
            // Null or empty input yields opaque black.
            if (string.IsNullOrEmpty(hex)) return XColors.Black;

            // Accept both "#RRGGBB" and the semantic names a saved WireColor is persisted as.
            if (!hex.StartsWith("#") && hex.Length > 0 && !char.IsDigit(hex[0]))
            {
                // Strings that start with neither '#' nor a digit are looked up as named wire
                // colors; a failed lookup gives black.
                hex = FormboardCanvas.GetWireColorHex(hex);
                if (string.IsNullOrEmpty(hex)) return XColors.Black;
            }

            hex = hex.TrimStart('#');
            try
            {
                // Six digits are read as RRGGBB, fully opaque.
                if (hex.Length == 6)
                {
                    byte r = Convert.ToByte(hex.Substring(0, 2), 16);
                    byte g = Convert.ToByte(hex.Substring(2, 2), 16);
                    byte b = Convert.ToByte(hex.Substring(4, 2), 16);
                    return XColor.FromArgb(r, g, b);
                }
                else if (hex.Length == 8)
                {
                    // Eight digits are read with alpha first (AARRGGBB): "#80FF0000" is
                    // half-transparent red. Any other length falls through to black.
                    byte a = Convert.ToByte(hex.Substring(0, 2), 16);
                    byte r = Convert.ToByte(hex.Substring(2, 2), 16);
                    byte g = Convert.ToByte(hex.Substring(4, 2), 16);
                    byte b = Convert.ToByte(hex.Substring(6, 2), 16);
                    return XColor.FromArgb(a, r, g, b);
                }
            }
            catch
            {
                // If color parsing fails, return black
            }

            // Also reached when Convert.ToByte throws on a non-hex digit and the catch swallows
            // it.
            return XColors.Black;
        }

        /// <summary>
        /// Engineering graph-scale bars laid out by ScaleBarLayout, drawn when the sheet
        /// shows them: alternating filled segments, an outline and end labels.
        /// </summary>
        private void DrawScaleBar(XGraphics gfx, FormboardSheet sheet, double pw, double ph, double borderMargin)
        {
            if (!ScaleBarLayout.IsShown(sheet)) return;
            // The bars are kept at least 20 from the page edge even when the border margin is
            // smaller.
            double geMargin = Math.Max(20, borderMargin);
            var labelFont = CreateFont("Arial", 7);
            var tickPen = new XPen(XColors.Black, 0.5);

            foreach (var bar in ScaleBarLayout.Bars(ScaleBarLayout.Origin(sheet, pw, ph, geMargin)))
            {
                // Filled and empty segments are drawn first, and the 0.5pt outline goes on top so
                // it isn't covered.
                foreach (var seg in bar.Segments)
                    gfx.DrawRectangle(seg.Filled ? XBrushes.Black : XBrushes.White,
                        seg.X, seg.Y, seg.Width, seg.Height);
                gfx.DrawRectangle(tickPen, bar.X, bar.Y, bar.Width, bar.Height);

                // Labels sit in a 9pt-high strip ending 1pt above the bar, with the start label at
                // its bottom-left and the end label at its bottom-right.
                var labelRect = new XRect(bar.X, bar.Y - 9 - 1, bar.Width, 9);
                gfx.DrawString(bar.StartLabel, labelFont, XBrushes.Black, labelRect, XStringFormats.BottomLeft);
                gfx.DrawString(bar.EndLabel, labelFont, XBrushes.Black, labelRect, XStringFormats.BottomRight);
            }
        }

        /// <summary>
        /// Release-status watermark through the page center, rotated 45 degrees and
        /// drawn in translucent black.
        /// </summary>
        private void DrawReleaseWatermark(XGraphics gfx, FormboardSheet sheet, double pw, double ph)
        {
            string? watermark = DrawingRelease.PrintWatermarkText(sheet);
            // A null watermark text means the sheet prints without a watermark.
            if (watermark == null) return;
            var pdfFont = CreateFont("Arial", DrawingRelease.WatermarkFontSize(watermark, pw, ph), bold: true);
            // Alpha is WatermarkOpacity scaled to 0–255 and rounded.
            var pdfBrush = new XSolidBrush(XColor.FromArgb((int)Math.Round(255 * DrawingRelease.WatermarkOpacity), 0, 0, 0)); // 12% black
            var pdfState = gfx.Save();
            try
            {
                // Moving the origin to the page center before rotating makes the centered text
                // turn about the middle of the page.
                gfx.TranslateTransform(pw / 2, ph / 2);
                gfx.RotateTransform(DrawingRelease.WatermarkAngle);
                gfx.DrawString(watermark, pdfFont, pdfBrush, new XPoint(0, 0), XStringFormats.Center);
            }
            finally { gfx.Restore(pdfState); }
        }

        /// <summary>
        /// Outlined revision/status stamp above the title block's right edge.
        /// </summary>
        private void DrawReleaseStamp(XGraphics gfx, FormboardSheet sheet, double pw, double ph, bool centered = false)
        {
            // Only released sheets get a stamp.
            if (!DrawingRelease.IsReleased(sheet)) return;
            // Recomputes the title block's position with the same 400x100 size and 20 margins as
            // DrawTitleBlock, so centered must match the value used there or the stamp won't line
            // up.
            double blockX = centered ? ((pw - 400) / 2) : (pw - 400 - 20);
            double blockY = ph - 100 - 20;
            string stamp = DrawingRelease.StampText(sheet);
            var stampFont = CreateFont("Arial", DrawingRelease.StampFontSize, bold: true);
            var stampSize = gfx.MeasureString(stamp, stampFont);
            // The rect's right edge lands on the block's right edge. The extra 10 in width gives 5
            // points on each side of the centered text, and the bottom sits StampGap above the
            // block.
            var stampRect = new XRect(blockX + 400 - stampSize.Width - 10, blockY - DrawingRelease.StampGap - DrawingRelease.StampHeight,
                                       stampSize.Width + 10, DrawingRelease.StampHeight);
            gfx.DrawRectangle(new XPen(XColors.Black, 1), XBrushes.White, stampRect);
            gfx.DrawString(stamp, stampFont, XBrushes.Black, stampRect, XStringFormats.Center);
        }

        private XFont CreateFont(string family, double size, bool bold = false, bool italic = false)
        {
            // Maps the two flags to one of the four XFontStyle values.
            XFontStyle style = (bold, italic) switch
            {
                (true, true) => XFontStyle.BoldItalic,
                (true, false) => XFontStyle.Bold,
                (false, true) => XFontStyle.Italic,
                _ => XFontStyle.Regular
            };
            try
            {
                // The size is clamped to at least 1, so 0 or a negative size yields a 1pt font.
                return new XFont(family, System.Math.Max(1, size), style);
            }
            catch
            {
                // If the requested family can't be created, Arial is used with the same size and
                // style.
                return new XFont("Arial", System.Math.Max(1, size), style);
            }
        }
    }
}
