/*
 * Draws a harness formboard's branch labels into a PDF and sets up the pages they sit on: the page
 * size, the zone reference border, the background grid and a JSON sidecar of marker positions.
 * Each label is drawn in one of three ways, chosen in turn: as an attribute on a rounded matte, as
 * a shaded sleeve band, or as a bore-and-stud tag card. LabelRowsPdf serves the sleeve and the
 * card. They call it once or twice with draw=false to measure a block of rows, and once more with
 * draw=true to paint it with the same scale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using IxdeLor.Models;

namespace IxdeLor.Services;

public partial class PdfExportService
{
    // Renders one label's rows (barcode/QR/text), scaled by `scale` for
    // Autofit. Returns the block size (max width & total height); with
    // draw=false it only measures.
    private (double, double) LabelRowsPdf(XGraphics gfx, IxdeLor.Models.BranchLabel label, List<ResolvedLabelLine> rows, double scale, bool draw, double cx = 0, double top = 0)
    {
        // Works in two passes: the first measures every row into `fonts` and sums the block size,
        // and the second (skipped when draw is false) paints from those stored sizes, so a
        // measuring call and a drawing call with the same scale agree.
        double defaultSize = label.FontSize > 0 ? label.FontSize : 10;
        string defaultFamily = string.IsNullOrEmpty(label.FontFamily) ? "Courier New" : label.FontFamily!;
        var fonts = new List<(double w, double h, XFont? font)>();
        double maxW = 0, totalH = 0;
        foreach (var r in rows)
        {
            if (!r.IsCode)
            {
                string family = defaultFamily;
                // Text rows always use the label's font family; only size and weight can be set
                // per row. The 0.5 floor keeps a very small Autofit scale from asking for a zero
                // or negative font size.
                double size = Math.Max((r.FontSize ?? defaultSize) * scale, 0.5);
                string? weight = r.FontWeight ?? label.FontWeight;
                var font = CreateFont(family, size, weight == "Bold" || weight == "SemiBold");
                // An empty row is measured as a single space, so it still takes up one line of
                // height.
                var m = gfx.MeasureString(r.Text.Length > 0 ? r.Text : " ", font);
                fonts.Add((m.Width, m.Height, font));
            }
            else
            {
                // A code row is at least 8 units tall before scaling. A QR code is square with
                // side `cell`, and a barcode is as wide as its Code128 pattern needs at that cell
                // size.
                double cell = Math.Max(r.CodeSize, 8) * scale;
                double w = r.Kind == "barcode" ? LabelCodes.BarcodeWidth(LabelCodes.Code128(r.Text), cell) : cell;
                // The extra 4*scale is a 2*scale quiet strip above and below the code. The drawing
                // pass takes it back off as `qz`, so the printed code is exactly `cell` tall.
                fonts.Add((w, cell + 4 * scale, null));
            }
            // The block is as wide as its widest row and as tall as all its rows stacked.
            maxW = Math.Max(maxW, fonts[^1].w);
            totalH += fonts[^1].h;
        }
        if (!draw) return (maxW, totalH);

        double y = top;
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            var (w, h, font) = fonts[i];
            // Alignment is relative to the whole block, not to the page. Example with cx 50, maxW
            // 100 and a row 40 wide: "left" puts x at 0, "right" at 60, and anything else centres
            // it at 30.
            double x = r.Alignment switch { "left" => cx - maxW / 2, "right" => cx + maxW / 2 - w, _ => cx - w / 2 };
            if (font != null)
            {
                gfx.DrawString(r.Text, font, new XSolidBrush(ParseColor(r.TextColor ?? label.TextColor)), new XRect(x, y, w, h), XStringFormats.Center);
            }
            else
            {
                // `qo` is the row height minus both quiet strips, which is the code's own height.
                double qz = 2 * scale, qo = h - qz * 2;
                // A white backing goes under the code so the bars read against any label
                // background.
                gfx.DrawRectangle(XBrushes.White, x, y + qz, w, qo);
                if (r.Kind == "barcode")
                {
                    var bars = LabelCodes.Code128(r.Text);
                    // The width is split into bars.Length + 4 modules, and bars start at module 2.
                    // This leaves two empty modules on each side of the pattern.
                    double mu = w / Math.Max(bars.Length + 4, 1);
                    for (int xi = 0; xi < bars.Length; xi++)
                        if (bars[xi])
                        {
                            // A run of consecutive dark modules is merged into one rectangle.
                            // Advancing xi by n-1 skips the modules just drawn.
                            int n = 1;
                            while (xi + n < bars.Length && bars[xi + n]) n++;
                            gfx.DrawRectangle(XBrushes.Black, x + (xi + 2) * mu, y + qz, n * mu, qo);
                            xi += n - 1;
                        }
                }
                else if (LabelCodes.Qr(r.Text) is { } matrix)
                {
                    int capN = matrix.GetLength(0);
                    // The QR matrix is square, so one cell size set by the code height serves for
                    // both axes.
                    double cellSize = qo / capN;
                    for (int capR = 0; capR < capN; capR++)
                        for (int capC = 0; capC < capN; capC++)
                            if (matrix[capR, capC])
                            {
                                int run = 1;
                                while (capC + run < capN && matrix[capR, capC + run]) run++;
                                // Runs along each matrix row are merged. The 0.02 added to width
                                // and height makes neighbouring rectangles overlap slightly rather
                                // than just touch.
                                gfx.DrawRectangle(XBrushes.Black, x + capC * cellSize, y + qz + capR * cellSize, run * cellSize + 0.02, cellSize + 0.02);
                                capC += run - 1;
                            }
                }
            }
            // Rows stack downward from `top` in the same order they were measured.
            y += h;
        }
        return (maxW, totalH);
    }

    /// <summary>
    /// Draws one branch label after placing a copy of it from the branch's wires. An attribute
    /// label or a "Sleeve" label returns from its own branch. Any other label becomes a
    /// bore-and-stud card with an optional leader. The sleeve and the card both finish with the
    /// designator badge.
    /// </summary>
    private void DrawFbBranchLabel(XGraphics gfx, IxdeLor.Models.BranchLabel label, IEnumerable<IxdeLor.Models.FormboardWire>? wires = null, double stubOutLength = 0)
    {
        // Per-row / per-code block shown row by row instead of one text.
        var rl = label.RenderedLines is { Count: > 0 } ? label.RenderedLines : null;
        // Autofit factor (Fit Text: shrink to fit the footprint).
        double af = 1;
        // Placed copy derived from the branch geometry.
        label = BranchLabelAttachment.PlacedCopy(label, wires, stubOutLength);
        // The centre comes from the placed copy, while `rl` was read from the label as passed in.
        double cx = label.Position.X, cy = label.Position.Y;

        // User attributes print as plain readable text on a light matte.
        if (label.IsAttribute)
        {
            // An attribute whose resolved text is empty is not drawn at all.
            string attrText = BranchLabelAttribute.ResolveText(label, wires, _currentOptions.ColorCodeStandard);
            if (string.IsNullOrEmpty(attrText))
                return;
            double aLabelSize = label.FontSize > 0 ? label.FontSize : 10;
            string aFamily = string.IsNullOrEmpty(label.FontFamily) ? "Ubuntu Mono" : label.FontFamily!;
            string? aWeight = label.FontWeight;
            bool aBold = aWeight is "Bold" or "SemiBold";
            var aFont = CreateFont(aFamily, aLabelSize, aBold);
            var aTextSz = gfx.MeasureString(attrText, aFont);
            // The matte and the text are drawn inside Save/Restore, so the rotation does not carry
            // over to later drawing. The early return means attribute labels get no badge and no
            // leader.
            gfx.Save();
            // The matte and the text rotate together so they stay laid together.
            gfx.RotateAtTransform(BranchLabelAttribute.ReadableAngle(label.Rotation), new XPoint(cx, cy));
            // The matte is padded 5 units left and right and 1 unit above and below the text, with
            // 6-unit corners. Its translucent fill lets what is under it show through a little.
            gfx.DrawRoundedRectangle(new XPen(XColor.FromArgb(26, 0, 0, 0), 0.5),
                new XSolidBrush(XColor.FromArgb(166, 255, 255, 255)),
                cx - aTextSz.Width / 2 - 5, cy - aTextSz.Height / 2 - 1, aTextSz.Width + 10, aTextSz.Height + 2, 6, 6);
            gfx.DrawString(attrText, aFont, XBrushes.Black,
                new XRect(cx - aTextSz.Width / 2, cy - aTextSz.Height / 2, aTextSz.Width, aTextSz.Height),
                XStringFormats.Center);
            gfx.Restore();
            return;
        }

        // Sleeve style: a shaded band with its designator inside, drawn in
        // place of the bore-and-stud body, with no leader.
        if (label.LabelStyle == "Sleeve")
        {
            // Name wins over Designator. If both are empty the sleeve is skipped.
            string sText = !string.IsNullOrEmpty(label.Name) ? label.Name! : label.Designator!;
            if (string.IsNullOrEmpty(sText))
                return;
            string[] sLines = sText.Split('\n');
            double slabelSize = label.FontSize > 0 ? label.FontSize : 10;
            string sFamily = string.IsNullOrEmpty(label.FontFamily) ? "Courier New" : label.FontFamily!;
            string? sWeight = label.FontWeight;
            bool sBold = sWeight == "Bold" || sWeight == "SemiBold";
            var sLabelFont = CreateFont(sFamily, slabelSize, sBold);
            // The text block is sized by the widest line and the tallest line, and every line is
            // given that tallest height.
            double sMaxW = 0, sLineH = 0;
            foreach (var sl in sLines)
            {
                var sSize = gfx.MeasureString(sl.Length > 0 ? sl : " ", sLabelFont);
                sMaxW = Math.Max(sMaxW, sSize.Width);
                sLineH = Math.Max(sLineH, sSize.Height);
            }
            if (rl != null)
            {
                // With declarative rows, the line list becomes a single empty entry.
                // `sLines.Length * sLineH` then equals the rows' block height, and the text loop
                // is bypassed.
                sLines = new[] { "" };
                (sMaxW, sLineH) = LabelRowsPdf(gfx, label, rl, 1, draw: false);
            }
            double bandW, bandH;
            // A band of exactly 30 by 40 counts as not set explicitly, and only a band that
            // differs from that is used as given.
            if (Math.Abs(label.BandWidth - 30) > 0.01 || Math.Abs(label.BandHeight - 40) > 0.01)
            {
                bandW = label.BandWidth;
                bandH = label.BandHeight;
            }
            else
            {
                // Example of the automatic size: text 50 wide in two 12-unit lines gives a band 66
                // by 30. The 18 floor applies to the height before the quarter-turn swap.
                bandW = sMaxW + 16;
                bandH = Math.Max(sLines.Length * sLineH + 6, 18);
                if (label.TextIsQuarterTurned) (bandW, bandH) = (bandH, bandW);
            }
            // Local axes: swapped when the text is quarter-turned.
            double extW = label.TextIsQuarterTurned ? bandH : bandW;
            // Swapping back means extW always runs along the text and extH across it.
            double extH = label.TextIsQuarterTurned ? bandW : bandH;
            // Sleeve autofit: Fit Text scales the text to fit inside the band.
            if (label.FitText && sMaxW > 0)
            {
                double sampleCapSlv = IxdeLor.Views.FormboardCanvas.FitTextMargin(extW, extH) * 2;
                // The scale is the tighter of the two directions, after a margin on each side.
                // Example: extW 66, extH 30, total margin 8, sMaxW 50 and two 12-unit lines give
                // min(58/50, 22/24) ≈ 0.92.
                double sf = Math.Min(
                    (extW - sampleCapSlv) / sMaxW,
                    (extH - sampleCapSlv) / Math.Max(sLines.Length * sLineH, 1));
                // The fit can shrink or grow the text. Changes within 1% are ignored, and a
                // non-positive scale (band smaller than the margins) leaves the text as it is.
                if (sf > 0 && Math.Abs(sf - 1) > 0.01)
                {
                    if (rl != null)
                    {
                        // Declarative rows: scale what they draw.
                        af = sf;
                        (sMaxW, sLineH) = LabelRowsPdf(gfx, label, rl, sf, draw: false);
                    }
                    else
                    {
                        sLabelFont = CreateFont(sFamily, slabelSize * sf, sBold);
                        sMaxW = 0; sLineH = 0;
                        foreach (var sl in sLines)
                        {
                            var sSize = gfx.MeasureString(sl.Length > 0 ? sl : " ", sLabelFont);
                            sMaxW = Math.Max(sMaxW, sSize.Width);
                            sLineH = Math.Max(sLineH, sSize.Height);
                        }
                    }
                }
            }
            // The corner radius is clamped to half the band height.
            double sCorner = Math.Min(label.CornerRadius, bandH / 2);
            var sPen = new XPen(ParseColor(label.BorderColor), Math.Max(label.BorderWidth, 0.5));
            ApplyBorderDash(sPen, label.BorderStyle);
            gfx.Save();
            gfx.RotateAtTransform(label.Rotation, new XPoint(cx, cy));
            // These coordinates are in the rotated frame, with the band centred on (cx, cy).
            double sX = cx - bandW / 2, sY = cy - bandH / 2;
            // Shaded sleeve lit from the top; the rounded-band clip keeps the
            // shading rounded.
            XColor sSlMid = ParseColor(label.BackgroundColor);
            // The band is shaded from three tones of the background: light at the top edge, the
            // lightened middle at the centre line, and dark at the bottom edge.
            XColor sSlLight = ShadeColor(sSlMid, 0.78), sSlEdge = LightenColor(sSlMid, 0.35), sSlDark = ShadeColor(sSlMid, 0.70);
            var sSlPath = new XGraphicsPath();
            sSlPath.AddRoundedRectangle(sX, sY, bandW, bandH, sCorner * 2, sCorner * 2);
            gfx.Save();
            gfx.IntersectClip(sSlPath);
            // The upper half of the band fades from light at its top edge to the middle tone at
            // the centre line.
            gfx.DrawRectangle(new XLinearGradientBrush(new XPoint(sX, sY), new XPoint(sX, cy), sSlLight, sSlEdge),
                sX, sY, bandW, bandH / 2);
            // The lower half starts 0.25 above the centre line, so the two halves overlap and
            // leave no seam.
            gfx.DrawRectangle(new XLinearGradientBrush(new XPoint(sX, cy), new XPoint(sX, sY + bandH), sSlEdge, sSlDark),
                sX, cy - 0.25, bandW, bandH / 2 + 0.25);
            gfx.Restore();
            // The border is drawn after the clip is restored, so it is not cut off by the clip.
            gfx.DrawRoundedRectangle(sPen, sX, sY, bandW, bandH, sCorner, sCorner);
            // Drawn lengthwise across the band, then rotated with the whole sleeve.
            var sTextBrush = new XSolidBrush(ParseColor(label.TextColor));
            // Text rotation is added on top of the band rotation, so it turns only the text. The
            // Restore below removes both rotations together.
            if (Math.Abs(label.TextRotation) > 0.01)
                gfx.RotateAtTransform(label.TextRotation, new XPoint(cx, cy));
            // The line block is vertically centred on the band, then shifted by the label's text
            // offset.
            double sStartY = cy - sLines.Length * sLineH / 2 + label.TextOffsetY;
            if (rl != null)
            {
                LabelRowsPdf(gfx, label, rl, af, draw: true, cx + label.TextOffsetX, sStartY);
            }
            else
            for (int li = 0; li < sLines.Length; li++)
                gfx.DrawString(sLines[li], sLabelFont, sTextBrush,
                    new XRect(cx - extW / 2 + label.TextOffsetX, sStartY + li * sLineH, extW, sLineH),
                    XStringFormats.Center);
            // The badge is drawn after Restore, so it is placed in unrotated page coordinates at
            // the band's top edge.
            gfx.Restore();
            // The designator badge sits at the sleeve's top edge.
            DrawLabelDesignatorBadgePdf(gfx, label, cx, cy - bandH / 2);
            return;
        }

        // The card uses the same Name-then-Designator choice as the sleeve and is skipped when
        // both are empty.
        string? text = !string.IsNullOrEmpty(label.Name) ? label.Name : label.Designator;
        if (string.IsNullOrEmpty(text))
            return;

        // Sizing: an explicit BandWidth/BandHeight wins; otherwise the LabelSize
        // preset sets the bore and the stud.
        double sizeInches = label.LabelSize switch
        {
            "1/4" => 0.375, "3/8" => 0.5, "1/2" => 0.625, "3/4" => 0.875, "1" => 1.125,
            _ => 0.375
        };
        // Sizes are in points, at 72 per inch. Example: preset "1/2" gives 0.625 in, so the bore
        // is 45 wide and the stud is 67.5 tall. Any unlisted preset falls back to 0.375 in.
        double baseW = sizeInches * 72;
        double boreW = sizeInches * 72;
        double studH = sizeInches * 1.5 * 72;
        // The same 30-by-40 test as the sleeve: explicit sizes replace the bore width and the stud
        // height.
        if (Math.Abs(label.BandWidth - 30) > 0.01 || Math.Abs(label.BandHeight - 40) > 0.01)
        {
            baseW = label.BandWidth;
            studH = label.BandHeight;
            // the bore stays at most 24pt along the wire
            boreW = Math.Min(baseW, 24);
        }
        // The card's full length is the bore plus the stud. For the "1/2" preset that is 45 + 67.5
        // = 112.5.
        double tabH = boreW + studH;

        var bgBrush = new XSolidBrush(ParseColor(label.BackgroundColor));
        var pen = new XPen(ParseColor(label.BorderColor), Math.Max(label.BorderWidth, 0.5));
        ApplyBorderDash(pen, label.BorderStyle);
        var textBrush = new XSolidBrush(ParseColor(label.TextColor));

        // Leader line, drawn before the label rotation is applied.
        if (label.ShowLeaderLine && label.LeaderLineEndPoint.HasValue)
            gfx.DrawLine(new XPen(ParseColor(label.BorderColor), 1), cx, cy, label.LeaderLineEndPoint.Value.X, label.LeaderLineEndPoint.Value.Y);

        // The body rotates about the label centre.
        gfx.Save();
        // Every later body and text coordinate is in this rotated frame, which runs until the
        // Restore after the text.
        gfx.RotateAtTransform(label.Rotation, new XPoint(cx, cy));

        // Body: the wire-bore rectangle, then the stud below it.
        gfx.DrawRectangle(pen, bgBrush, cx - baseW / 2, cy - tabH / 2, baseW, boreW);
        // The stud's corner radius is clamped to half its height. The bore rectangle keeps square
        // corners.
        double studCorner = Math.Min(label.CornerRadius, studH / 2);
        gfx.DrawRoundedRectangle(pen, bgBrush, cx - baseW / 2, cy - tabH / 2 + boreW, baseW, studH, studCorner, studCorner);

        // The card's defaults are Arial at 12, unlike the 10-point Courier New of the sleeve and
        // the rows.
        string labelFamily = string.IsNullOrEmpty(label.FontFamily) ? "Arial" : label.FontFamily!;
        double labelSize = label.FontSize > 0 ? label.FontSize : 12;
        string? labelWeight = label.FontWeight;
        bool labelBold = labelWeight == "Bold" || labelWeight == "SemiBold";
        var labelFont = CreateFont(labelFamily, labelSize, labelBold);

        // Lines are stacked along the local Y axis; the rotated XGraphics maps
        // the local offsets into the rotated frame.
        var lines = text.Split('\n');
        var lineSizes = new List<XSize>();
        double labelW = 0, labelH = 0;
        foreach (var line in lines)
        {
            var size = gfx.MeasureString(line.Length > 0 ? line : " ", labelFont);
            lineSizes.Add(size);
        }
        foreach (var size in lineSizes)
        {
            // Tallest line and widest glyph run, kept as locals.
            labelH = Math.Max(labelH, size.Height);
            labelW = Math.Max(labelW, size.Width);
        }

        if (rl != null)
        {
            // Measured here, drawn below once the stud geometry is known.
            lines = new[] { "" };
            (labelW, labelH) = LabelRowsPdf(gfx, label, rl, 1, draw: false);
        }

        // Autofit: scale the text to the card's extents (Fit Text).
        // Local extents of the printed card, swapped when the text is
        // quarter-turned.
        bool pdfCardRot = label.TextIsQuarterTurned;
        // Unrotated text has the stud's area only (card width by stud height). Quarter-turned text
        // runs along the whole card, bore included.
        double pdfCardAlong = pdfCardRot ? tabH : baseW;
        double pdfCardAcross = pdfCardRot ? baseW : studH;
        if (label.FitText && labelW > 0)
        {
            // the card the text must stay inside, less the fit margin on each side
            double sampleCap = IxdeLor.Views.FormboardCanvas.FitTextMargin(pdfCardAlong, pdfCardAcross) * 2;
            // Same fit rule as the sleeve, applied to the card extents just chosen.
            double sampleFit = Math.Min(
                (pdfCardAlong - sampleCap) / labelW,
                (pdfCardAcross - sampleCap) / Math.Max(lines.Length * labelH, 1));
            if (sampleFit > 0 && Math.Abs(sampleFit - 1) > 0.01)
            {
                if (rl != null)
                {
                    // Declarative rows: scale what they draw.
                    af = sampleFit;
                    // Only the height is updated here, because from this point on only labelH is
                    // used to place the block.
                    labelH = LabelRowsPdf(gfx, label, rl, sampleFit, draw: false).Item2;
                }
                else
                {
                    // A new font at the scaled size replaces the old one, and the line height is
                    // measured again with it.
                    labelFont = CreateFont(labelFamily, labelSize * sampleFit, labelBold);
                    labelH = 0;
                    foreach (var line in lines)
                        labelH = Math.Max(labelH, gfx.MeasureString(line.Length > 0 ? line : " ", labelFont).Height);
                }
            }
        }

        // The text block is centred on the stud, or on the whole card when
        // quarter-turned.
        double studCenterY = cy - tabH / 2 + boreW + studH / 2;
        // Example with the "1/2" preset: studCenterY = cy - 56.25 + 45 + 33.75 = cy + 22.5, so
        // unrotated text sits 22.5 below the card centre.
        double textCx = cx, textCy = pdfCardRot ? cy : studCenterY;
        double textBoxW = pdfCardRot ? tabH : baseW;
        double tdx = label.TextOffsetX;
        // The first line's top is set so the stacked lines centre on textCy, then shifted by the
        // label's text offset.
        double startY = textCy - lines.Length * labelH / 2 + label.TextOffsetY;

        // Rotate the text about its own centre.
        if (Math.Abs(label.TextRotation) > 0.01)
            gfx.RotateAtTransform(label.TextRotation, new XPoint(cx, textCy));

        if (rl != null)
        {
            // The rows are drawn with the same scale `af` that measured them, so they match the
            // labelH used for startY.
            LabelRowsPdf(gfx, label, rl, af, draw: true, textCx + tdx, startY);
        }
        else
        for (int i = 0; i < lines.Length; i++)
        {
            gfx.DrawString(lines[i], labelFont, textBrush, new XRect(textCx - textBoxW / 2 + tdx, startY + i * labelH, textBoxW, labelH), XStringFormats.Center);
        }
        // This Restore removes both the body rotation and any text rotation before the unrotated
        // badge is drawn.
        gfx.Restore();
        // The designator badge sits at the card's top edge.
        DrawLabelDesignatorBadgePdf(gfx, label, cx, cy - tabH / 2);
    }

    /// <summary>
    /// Draws the zone reference border: 20-unit bands on all four sides with zone numbers along the
    /// top and bottom, zone letters or numbers down the sides, a frame round the inner area, and an
    /// optional logo on both side bands.
    /// </summary>
    private void DrawFbZoneReferenceGrid(XGraphics gfx, double pw, double ph, IxdeLor.Models.DrawingZoneStyle style, byte[]? logo = null)
    {
        // Optional border logo, placed on the side bands.
        XImage? xlogo = null;
        ZoneBorderLogo.Placement? lp = null;
        if (logo is { Length: > 0 })
        {
            // A logo that cannot be decoded or placed is dropped, and the grid is drawn without
            // it.
            try
            {
                xlogo = XImage.FromStream(() => new MemoryStream(logo));
                lp = ZoneBorderLogo.PlaceOnSheet(ph, xlogo.PixelWidth, xlogo.PixelHeight);
            }
            catch { xlogo = null; lp = null; }
        }

        // `logoSpan` names the row boundary whose side tick is left out so the logo can lie across
        // it. The value -1 never matches, because ticks start at index 1.
        int logoSpan = lp?.BoundaryIndex ?? -1;
        double gw = pw - 2 * ZoneBorderLogo.StripWidth;
        double gh = ph - 2 * ZoneBorderLogo.StripWidth;
        // When the sheet is too small to hold both strips there is no inner area, and nothing is
        // drawn.
        if (gw <= 0 || gh <= 0) return;

        // The zone counts round the area to whole cells of about TargetCell and are at least 1.
        // The cells are then stretched to fill the area exactly.
        int cols = Math.Max(1, (int)Math.Round(gw / ZoneBorderLogo.TargetCell));
        int rows = Math.Max(1, (int)Math.Round(gh / ZoneBorderLogo.TargetCell));
        double colW = gw / cols;
        double rowH = gh / rows;

        var bgBrush = new XSolidBrush(XColor.FromArgb(128, 240, 240, 240));
        var tickPen = new XPen(XColor.FromArgb(204, 204, 204), 0.5);
        var borderPen = new XPen(XColor.FromArgb(153, 153, 153), 0.5);
        var labelFont = CreateFont("Segoe UI", 9, false, false);

        // The four corner squares fill the spots where the bands cross.
        gfx.DrawRectangle(bgBrush, 0, 0, 20, 20);
        gfx.DrawRectangle(bgBrush, pw - 20, 0, 20, 20);
        gfx.DrawRectangle(bgBrush, 0, ph - 20, 20, 20);
        gfx.DrawRectangle(bgBrush, pw - 20, ph - 20, 20, 20);

        gfx.DrawRectangle(bgBrush, 20, 0, gw, 20);
        for (int ci = 0; ci < cols; ci++)
        {
            double tx = 20 + ci * colW;
            // Columns are numbered from right to left. With 6 columns the leftmost is "6" and the
            // rightmost is "1".
            string zoneNum = (cols - ci).ToString();
            var rect = new XRect(tx, 0, colW, 20);
            gfx.DrawString(zoneNum, labelFont, XBrushes.Black, rect, XStringFormats.Center);
            // A divider tick is drawn at each column's left edge except the first, whose left edge
            // is the corner square.
            if (ci > 0) gfx.DrawLine(tickPen, tx, 0, tx, 20);
        }

        gfx.DrawRectangle(bgBrush, 20, ph - 20, gw, 20);
        for (int ci = 0; ci < cols; ci++)
        {
            double tx = 20 + ci * colW;
            string zoneNum = (cols - ci).ToString();
            var rect = new XRect(tx, ph - 20, colW, 20);
            gfx.DrawString(zoneNum, labelFont, XBrushes.Black, rect, XStringFormats.Center);
            if (ci > 0) gfx.DrawLine(tickPen, tx, ph - 20, tx, ph);
        }

        gfx.DrawRectangle(bgBrush, 0, 20, 20, gh);
        for (int ri = 0; ri < rows; ri++)
        {
            double ty = 20 + ri * rowH;
            // Rows count up from the bottom. With 4 rows under the lettered style, the top row is
            // "D" and the bottom row is "A".
            int rowIdx = rows - 1 - ri;
            string zoneLabel = style == IxdeLor.Models.DrawingZoneStyle.NumericOnly
                ? (rowIdx + 1).ToString()
                : ((char)('A' + rowIdx)).ToString();
            var rect = new XRect(0, ty, 20, rowH);
            gfx.DrawString(zoneLabel, labelFont, XBrushes.Black, rect, XStringFormats.Center);
            // Row dividers skip the first row and the logo's boundary.
            if (ri > 0 && ri != logoSpan) gfx.DrawLine(tickPen, 0, ty, 20, ty);
        }

        gfx.DrawRectangle(bgBrush, pw - 20, 20, 20, gh);
        for (int ri = 0; ri < rows; ri++)
        {
            double ty = 20 + ri * rowH;
            int rowIdx = rows - 1 - ri;
            string zoneLabel = style == IxdeLor.Models.DrawingZoneStyle.NumericOnly
                ? (rowIdx + 1).ToString()
                : ((char)('A' + rowIdx)).ToString();
            var rect = new XRect(pw - 20, ty, 20, rowH);
            gfx.DrawString(zoneLabel, labelFont, XBrushes.Black, rect, XStringFormats.Center);
            if (ri > 0 && ri != logoSpan) gfx.DrawLine(tickPen, pw - 20, ty, pw, ty);
        }

        gfx.DrawRectangle(borderPen, 20, 20, gw, gh);

        if (xlogo != null && lp != null)
        {
            // The same placement is drawn on the left band and, moved, on the right band.
            foreach (var p in new[] { lp.Value, lp.Value.MovedTo(pw - 20, 20) })
            {
                var state = gfx.Save();
                // Rotate -90 around the placement centre.
                gfx.TranslateTransform(p.CenterX, p.CenterY);
                // After moving the origin to the placement centre, a -90 turn lays the image's
                // length along the band. The image is drawn centred on that origin.
                gfx.RotateTransform(-90);
                gfx.DrawImage(xlogo, -p.Length / 2, -p.Thickness / 2, p.Length, p.Thickness);
                gfx.Restore(state);
            }
        }
    }

    /// <summary>
    /// Sets the page to a preset or custom size in points, then orders width and height by
    /// orientation. Example: A preset of 595 by 842 in landscape becomes 842 wide and 595 tall.
    /// </summary>
    private void SetExportPageSize(PdfPage page, PdfExportOptions options, double fallbackWidth, double fallbackHeight)
    {
        // The fallbacks only guard a non-finite or non-positive custom size.
        double rawWidth, rawHeight;
        if (options.PageSize == FormboardPrintSize.Custom)
        {
            rawWidth = options.CustomPageWidthPoints;
            rawHeight = options.CustomPageHeightPoints;
            if (!double.IsFinite(rawWidth) || !double.IsFinite(rawHeight) || rawWidth <= 0 || rawHeight <= 0)
            {
                rawWidth = fallbackWidth;
                rawHeight = fallbackHeight;
            }
        }
        else
        {
            (rawWidth, rawHeight) = PrintSizeHelper.GetPdfSizePoints(options.PageSize);
        }

        // Taking the max and min makes the result independent of the order in which the size was
        // given.
        if (options.Orientation == SheetOrientation.Landscape)
        {
            page.Width = XUnit.FromPoint(Math.Max(rawWidth, rawHeight));
            page.Height = XUnit.FromPoint(Math.Min(rawWidth, rawHeight));
        }
        else
        {
            page.Width = XUnit.FromPoint(Math.Min(rawWidth, rawHeight));
            page.Height = XUnit.FromPoint(Math.Max(rawWidth, rawHeight));
        }
    }

    /// <summary>
    /// Like SetExportPageSize, but reads the size from the SheetSize table and has no custom case.
    /// </summary>
    private void SetPageSize(PdfPage page, SheetSize size, SheetOrientation orientation)
    {
        var (width, height) = GetSheetDimensions(size);

        if (orientation == SheetOrientation.Landscape)
        {
            page.Width = XUnit.FromPoint(Math.Max(width, height));
            page.Height = XUnit.FromPoint(Math.Min(width, height));
        }
        else
        {
            page.Width = XUnit.FromPoint(Math.Min(width, height));
            page.Height = XUnit.FromPoint(Math.Max(width, height));
        }
    }

    /// <summary>
    /// Any size that is not listed falls back to the AnsiC dimensions.
    /// </summary>
    private (double width, double height) GetSheetDimensions(SheetSize size)
    {
        // Standard ISO 216 sizes at 72 DPI (points)
        return size switch
        {
            SheetSize.A4 => (595, 842),      // 210mm × 297mm
            SheetSize.A3 => (842, 1191),     // 297mm × 420mm
            SheetSize.A2 => (1191, 1684),    // 420mm × 594mm
            SheetSize.A1 => (1684, 2384),    // 594mm × 841mm
            SheetSize.A0 => (2384, 3370),    // 841mm × 1189mm
            SheetSize.Letter => (612, 792),  // 8.5" × 11"
            SheetSize.Tabloid => (792, 1224), // 11" × 17"
            SheetSize.AnsiC => (1224, 1584),  // 17" × 22"
            SheetSize.AnsiD => (1584, 2448),  // 22" × 34"
            SheetSize.AnsiE => (2448, 3168),  // 34" × 44"
            _ => (1224, 1584)
        };
    }

    /// <summary>
    /// Draws a light grid of lines spaced `spacing` apart from the origin. Each tenth line is drawn
    /// darker and thicker. Spacing must be positive, or the loops never move forward.
    /// </summary>
    private void DrawGrid(XGraphics gfx, double width, double height, double spacing)
    {
        var gridPen = new XPen(XColor.FromArgb(230, 230, 230), 0.25);
        var mainGridPen = new XPen(XColor.FromArgb(200, 200, 200), 0.5);

        // Draw vertical lines
        for (double x = 0; x <= width; x += spacing)
        {
            // A line counts as a main line when its position is within 0.1 of a multiple of ten
            // spacings. The tolerance absorbs rounding as x grows by repeated addition.
            var pen = (Math.Abs(x % (spacing * 10)) < 0.1) ? mainGridPen : gridPen;
            gfx.DrawLine(pen, x, 0, x, height);
        }

        // Draw horizontal lines
        for (double y = 0; y <= height; y += spacing)
        {
            var pen = (Math.Abs(y % (spacing * 10)) < 0.1) ? mainGridPen : gridPen;
            gfx.DrawLine(pen, 0, y, width, y);
        }
    }


    /// <summary>
    /// Writes the AR marker grid next to the PDF. Example: "board.pdf" gets "board.armarkers.json".
    /// </summary>
    private void WriteMarkerGridSidecar(string pdfPath, double pw, double ph, PdfExportOptions options)
    {
        try
        {
            // Example: a grid spacing of 0.5 in gives a 36-point step.
            double gridStep = options.ARGridSpacingInches * 72.0;
            // Written in the form the AR package reads back (ArBoardPackage.Markers).
            var json = IxdeLor.ARExchange.ArBoardPackage.MarkerGrid(pw, ph, gridStep, options.ARMarkerSizePts);
            // Any failure in building or writing the sidecar is swallowed, so the PDF export goes
            // ahead without it.
            File.WriteAllText(Path.ChangeExtension(pdfPath, ".armarkers.json"), json);
        }
        catch { }
    }
}
