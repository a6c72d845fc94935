/*
 * Draws schematic symbol parts onto a PdfSharpCore XGraphics page for PDF export: imported vector
 * artwork, shaped custom blocks, image templates, parametric relays, pin markers with their name
 * labels, and connector photos. Most drawing methods take an anchor point (x, y) and a scale s and
 * build every coordinate as anchor plus local offset times s. DrawCustomBlock hands off to
 * DrawImportedArtwork when artwork is present and otherwise sizes its shape through
 * GetCustomBlockSize. DrawPin works in page coordinates given by its caller and adjusts label
 * placement for the symbol's rotation, while DrawConnectorImage reads the connector from the
 * export snapshot when one exists, else from the shared library.
 */
using ClosedXML.Excel;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using IxdeLor.Models;

namespace IxdeLor.Services;

public partial class PdfExportService
{
    /// <summary>
    /// Artwork coordinates are local offsets from (x, y) multiplied by s, so a point (10, 5) at
    /// anchor (100, 50) with s = 2 lands at (120, 60).
    /// </summary>
    private void DrawImportedArtwork(XGraphics gfx, double x, double y, double s, ImportedSymbolArtwork artwork)
    {
        foreach (var stroke in artwork.Strokes)
        {
            // A stroke needs at least two points to form a line, so shorter strokes are skipped
            // rather than drawn.
            if (stroke.Points.Count < 2)
                continue;
            var pts = stroke.Points.Select(p => new XPoint(x + p.X * s, y + p.Y * s)).ToArray();
            // Width is scaled but floored at 0.5 so hairline strokes stay visible, e.g. width 0.4
            // at s = 1 draws at 0.5.
            var pen = new XPen(XColors.Black, Math.Max(0.5, stroke.Width * s)) { LineJoin = XLineJoin.Round };
            // Closed or filled strokes become polygons, whose last point joins back to the first;
            // all others are drawn as open polylines.
            if (stroke.Closed || stroke.Fill != null)
            {
                // A fill of "background" paints white, any other non-null fill paints black, and a
                // closed stroke with no fill gets an outline only.
                XBrush brush = stroke.Fill == null ? null : (stroke.Fill == "background" ? XBrushes.White : XBrushes.Black);
                if (brush != null) gfx.DrawPolygon(pen, brush, pts, XFillMode.Winding);
                else gfx.DrawPolygon(pen, pts);
            }
            else
            {
                gfx.DrawLines(pen, pts);
            }
        }

        foreach (var label in artwork.Labels)
        {
            // Font size scales with s but never drops below 1.
            var font = new XFont("Ubuntu Mono", Math.Max(1, label.Size * s));
            // Each label's translate and rotate run between Save and Restore, so transforms never
            // pile up from one label to the next.
            var state = gfx.Save();
            gfx.TranslateTransform(x + label.Position.X * s, y + label.Position.Y * s);
            // Rotations of 0.01 degrees or less are treated as none.
            if (Math.Abs(label.Rotation) > 0.01) gfx.RotateTransform(label.Rotation);
            gfx.DrawString(label.Text, font, XBrushes.Black, new XPoint(0, 0), XStringFormats.Center);
            gfx.Restore(state);
        }
    }

    /// <summary>
    /// (x, y) is the block centre. Imported artwork replaces the whole drawing and returns early,
    /// so neither the shape nor the function label is drawn then.
    /// </summary>
    private void DrawCustomBlock(XGraphics gfx, double x, double y, double s, SymbolInstance symbol)
    {
        var imported = symbol.ImportedArtwork;
        if (imported != null) { DrawImportedArtwork(gfx, x, y, s, imported); return; }
        var borderColor = ParseColor(symbol.BodyBorderColor);
        var fillColor = ParseColor(symbol.BodyFillColor);
        var pen = new XPen(borderColor, symbol.BodyBorderWidth);
        var brush = new XSolidBrush(fillColor);
        // The size already includes SymbolScale, while pen width and the fixed corner sizes below
        // (8, notch 8, chamfer 10) are not multiplied by s.
        var size = GetCustomBlockSize(symbol);
        var w = size.Width; var h = size.Height;
        switch (symbol.BlockStyle)
        {
            case BlockStyle.RoundedRectangle:
                gfx.DrawRoundedRectangle(pen, brush, x - w / 2, y - h / 2, w, h, 8, 8);
                break;
            case BlockStyle.NotchedIC:
                // The polygon starts 8 to the right of the top-left corner and ends 8 below it, so
                // its closing edge cuts that corner diagonally.
                double notch = 8;
                var notchPts = new[] { new XPoint(x - w / 2 + notch, y - h / 2), new XPoint(x + w / 2, y - h / 2), new XPoint(x + w / 2, y + h / 2), new XPoint(x - w / 2, y + h / 2), new XPoint(x - w / 2, y - h / 2 + notch) };
                gfx.DrawPolygon(pen, brush, notchPts, XFillMode.Winding);
                break;
            case BlockStyle.Pentagon:
                // Apex at top centre, shoulders at 30% of the height and 35% of the width each
                // side, base at full width; for w = 100, h = 60 the apex is (x, y-30), the
                // shoulders (x±35, y-12) and the base corners (x±50, y+30).
                double peak = w * 0.7;
                var pentPts = new[] { new XPoint(x, y - h / 2), new XPoint(x + peak / 2, y - h / 2 + h * 0.3), new XPoint(x + w / 2, y + h / 2), new XPoint(x - w / 2, y + h / 2), new XPoint(x - peak / 2, y - h / 2 + h * 0.3) };
                gfx.DrawPolygon(pen, brush, pentPts, XFillMode.Winding);
                break;
            case BlockStyle.Hexagon:
                // Left and right points sit at mid-height, and the top and bottom edges are inset
                // by 20% of the width at each end.
                double bevel = w * 0.2;
                var hexPts = new[] { new XPoint(x - w / 2 + bevel, y - h / 2), new XPoint(x + w / 2 - bevel, y - h / 2), new XPoint(x + w / 2, y), new XPoint(x + w / 2 - bevel, y + h / 2), new XPoint(x - w / 2 + bevel, y + h / 2), new XPoint(x - w / 2, y) };
                gfx.DrawPolygon(pen, brush, hexPts, XFillMode.Winding);
                break;
            case BlockStyle.Chamfered:
                // Each of the four corners is cut by 10 units, giving eight vertices listed
                // clockwise from the top edge.
                double chamfer = 10;
                var chamPts = new[] { new XPoint(x - w / 2 + chamfer, y - h / 2), new XPoint(x + w / 2 - chamfer, y - h / 2), new XPoint(x + w / 2, y - h / 2 + chamfer), new XPoint(x + w / 2, y + h / 2 - chamfer), new XPoint(x + w / 2 - chamfer, y + h / 2), new XPoint(x - w / 2 + chamfer, y + h / 2), new XPoint(x - w / 2, y + h / 2 - chamfer), new XPoint(x - w / 2, y - h / 2 + chamfer) };
                gfx.DrawPolygon(pen, brush, chamPts, XFillMode.Winding);
                break;
            case BlockStyle.Cloud:
                // The cloud style is drawn as a rounded rectangle with radius 20% of the shorter
                // side, e.g. 80 by 40 gives radius 8.
                double r = Math.Min(w, h) * 0.2;
                gfx.DrawRoundedRectangle(pen, brush, x - w / 2, y - h / 2, w, h, r, r);
                break;
            default:
                // Covers plain rectangles and any style not listed above.
                gfx.DrawRectangle(pen, brush, x - w / 2, y - h / 2, w, h);
                break;
        }
        if (!string.IsNullOrEmpty(symbol.FunctionLabel))
        {
            // DrawString at a point places the baseline there, so the label is centred
            // horizontally and its baseline is pushed down a third of its height to sit near the
            // vertical centre.
            var font = CreateFont("Arial", 10 * s, false, false);
            var size2 = gfx.MeasureString(symbol.FunctionLabel, font);
            gfx.DrawString(symbol.FunctionLabel, font, XBrushes.Black, x - size2.Width / 2, y + size2.Height / 3);
        }
    }

    /// <summary>
    /// Fallback outline: a white 50 by 30 box centred on (x, y), scaled by s.
    /// </summary>
    private void DrawDefaultSymbol(XGraphics gfx, double x, double y, double s, XPen pen)
    {
        gfx.DrawRectangle(pen, XBrushes.White, x - 25 * s, y - 15 * s, 50 * s, 30 * s);
    }

    private void DrawImageTemplate(XGraphics gfx, double x, double y, double s, SymbolTemplate tpl, bool isFlipped)
    {
        // Templates without image bytes draw nothing at all.
        if (tpl.ImageData == null || tpl.ImageData.Length == 0) return;
        try
        {
            // Any failure while decoding or drawing the image is caught, and a red 40 by 30
            // outline is drawn in its place.
            var image = XImage.FromStream(() => new MemoryStream(tpl.ImageData));
            // Display width is at least 1 before scaling, and height follows the pixel aspect
            // ratio; DisplayWidth 50, s = 2 and a 200 by 100 image give dw 100 and dh 50.
            var dw = Math.Max(1, tpl.DisplayWidth) * s;
            var dh = dw * (image.PixelHeight / (double)image.PixelWidth);
            // OriginX and OriginY are pixel positions within the image, turned into fractions of
            // its size so that point lands on (x, y); a zero pixel size falls back to the centre.
            var originXRatio = image.PixelWidth > 0 ? tpl.OriginX / image.PixelWidth : 0.5;
            var originYRatio = image.PixelHeight > 0 ? tpl.OriginY / image.PixelHeight : 0.5;
            var ix = x - originXRatio * dw;
            var iy = y - originYRatio * dh;
            var state = gfx.Save();
            // Rotation and mirroring both pivot on the anchor (x, y) and are undone by Restore
            // after the image is drawn.
            if (Math.Abs(tpl.Rotation) > 0.01) gfx.RotateAtTransform(tpl.Rotation, new XPoint(x, y));
            if (isFlipped) gfx.ScaleAtTransform(-1, 1, x, y);
            gfx.DrawImage(image, ix, iy, dw, dh);
            gfx.Restore(state);
        }
        catch { gfx.DrawRectangle(new XPen(XColors.Red, 1), x - 20 * s, y - 15 * s, 40 * s, 30 * s); }
    }

    /// <summary>
    /// The contact frame is 80 units wide and 36 per pole high, centred on y; the coil box hangs
    /// below it. With 2 poles, poleTop is -36, poleBottom 36, and the pins sit at -18 and 18.
    /// </summary>
    private void DrawRelayTemplate(XGraphics gfx, double x, double y, double s, RelayRecipe recipe)
    {
        var coilPen = new XPen(XColors.Black, 2);
        var dashPen = new XPen(XColors.Black, 1) { DashStyle = XDashStyle.Dash };
        // Pole count is clamped to 1 through 4, so 0 draws one pole and 7 draws four.
        int poleCount = recipe.PoleCount < 1 ? 1 : (recipe.PoleCount > 4 ? 4 : recipe.PoleCount);
        double poleTop = -(poleCount * 36) / 2.0;
        double poleBottom = -poleTop;
        gfx.DrawRectangle(coilPen, XBrushes.White, x + (-40) * s, y + poleTop * s, 80 * s, (poleBottom - poleTop) * s);
        for (int i = 0; i < poleCount; i++)
        {
            // Each pin sits at the vertical centre of its 36-unit band.
            double pinY = poleTop + (i + 0.5) * 36;
            double pinXLeft = -30, pinXRight = 30, pinXFar = 55;
            double throwY = pinY;
            // A lead runs from -55 to the common contact at -30, marked by a circle of radius 3.5.
            gfx.DrawLine(coilPen, x - pinXFar * s, y + pinY * s, x + pinXLeft * s, y + pinY * s);
            gfx.DrawEllipse(coilPen, XBrushes.White, x + (pinXLeft - 3.5) * s, y + (pinY - 3.5) * s, 7 * s, 7 * s);
            switch (recipe.ThrowType)
            {
                case RelayThrowType.SPST_NO:
                    // Normally open: the blade rises toward the throw contact and stops 4 short
                    // and 8 above it, leaving a visible gap.
                    gfx.DrawLine(coilPen, x + pinXLeft * s, y + pinY * s, x + (pinXRight - 4) * s, y + (throwY - 8) * s);
                    gfx.DrawEllipse(coilPen, XBrushes.White, x + (pinXRight - 3.5) * s, y + (throwY - 3.5) * s, 7 * s, 7 * s);
                    gfx.DrawLine(coilPen, x + pinXRight * s, y + throwY * s, x + pinXFar * s, y + throwY * s);
                    break;
                case RelayThrowType.SPST_NC:
                    // Normally closed: the blade runs straight onto the throw contact.
                    gfx.DrawLine(coilPen, x + pinXLeft * s, y + pinY * s, x + pinXRight * s, y + throwY * s);
                    gfx.DrawEllipse(coilPen, XBrushes.White, x + (pinXRight - 3.5) * s, y + (throwY - 3.5) * s, 7 * s, 7 * s);
                    gfx.DrawLine(coilPen, x + pinXRight * s, y + throwY * s, x + pinXFar * s, y + throwY * s);
                    break;
                case RelayThrowType.SPDT:
                    // Two throw contacts sit 12 above and 12 below the pin line, and the blade
                    // reaches toward the upper one.
                    double offset = 12;
                    double topY = throwY - offset;
                    double botY = throwY + offset;
                    gfx.DrawLine(coilPen, x + pinXLeft * s, y + pinY * s, x + (pinXRight - 4) * s, y + (topY + 4) * s);
                    gfx.DrawEllipse(coilPen, XBrushes.White, x + (pinXRight - 3.5) * s, y + (topY - 3.5) * s, 7 * s, 7 * s);
                    gfx.DrawLine(coilPen, x + pinXRight * s, y + topY * s, x + pinXFar * s, y + topY * s);
                    gfx.DrawEllipse(coilPen, XBrushes.White, x + (pinXRight - 3.5) * s, y + (botY - 3.5) * s, 7 * s, 7 * s);
                    gfx.DrawLine(coilPen, x + pinXRight * s, y + botY * s, x + pinXFar * s, y + botY * s);
                    break;
            }
        }
        // A dashed linkage through the pole centres is drawn only when there is more than one
        // pole.
        if (poleCount > 1) gfx.DrawLine(dashPen, x, y + (poleTop + 18) * s, x, y + (poleBottom - 18) * s);
        // The coil is 48 by 22 and starts 28 below the frame; with one pole, poleBottom is 18,
        // coilTop 46, coilBottom 68 and the K sits at 57.
        double coilTop = poleBottom + 28;
        double coilBottom = coilTop + 22;
        double kY = (coilTop + coilBottom) / 2;
        gfx.DrawRectangle(coilPen, XBrushes.White, x + (-24) * s, y + coilTop * s, 48 * s, 22 * s);
        var coilFont = CreateFont("Arial", 11 * s, true, false);
        var kSize = gfx.MeasureString("K", coilFont);
        gfx.DrawString("K", coilFont, XBrushes.Black, x - kSize.Width / 2, y + kY * s + kSize.Height / 3);
        // A dashed line joins the frame bottom to the coil top.
        gfx.DrawLine(dashPen, x, y + poleBottom * s, x, y + coilTop * s);
        double freeLeft = -24, freeRight = 24;
        // Coil leads extend 12 units out from each side at the coil's mid-height.
        gfx.DrawLine(coilPen, x + (freeLeft - 12) * s, y + kY * s, x + freeLeft * s, y + kY * s);
        gfx.DrawLine(coilPen, x + freeRight * s, y + kY * s, x + (freeRight + 12) * s, y + kY * s);
        // A dual coil adds a lead 12 units down from the coil bottom; a latching coil adds a
        // second box offset 4 right and 4 down with a mostly transparent white fill (alpha 51), so
        // the first box shows through; other coil types add nothing.
        if (recipe.CoilType == RelayCoilType.DualCoil)
            gfx.DrawLine(coilPen, x, y + coilBottom * s, x, y + (coilBottom + 12) * s);
        else if (recipe.CoilType == RelayCoilType.Latching)
        {
            var dblPen = new XPen(XColors.Black, 2);
            var bgBrush = new XSolidBrush(XColor.FromArgb(51, 255, 255, 255));
            gfx.DrawRectangle(dblPen, bgBrush, x + (-20) * s, y + (coilTop + 4) * s, 48 * s, 22 * s);
        }
    }

    /// <summary>
    /// Imported artwork uses its own size times SymbolScale. Otherwise each side allows 20 units
    /// per pin plus one spare spacing, with a minimum of 60 by 40; 4 left, 2 right and 1 top pins
    /// give w = max(60, 40) = 60 and h = max(40, 100) = 100 before scaling.
    /// </summary>
    private Size GetCustomBlockSize(SymbolInstance symbol)
    {
        double scale = symbol.SymbolScale;
        var imported = symbol.ImportedArtwork;
        if (imported != null) { var size = imported.Size; return new Size(size.Width * scale, size.Height * scale); }
        double spacing = 20;
        int topCount = 0, bottomCount = 0, leftCount = 0, rightCount = 0;
        foreach (var p in symbol.Pins)
        {
            switch (p.Orientation) { case PinOrientation.Left: leftCount++; break; case PinOrientation.Right: rightCount++; break; case PinOrientation.Top: topCount++; break; case PinOrientation.Bottom: bottomCount++; break; }
        }
        double w = Math.Max(60.0, (Math.Max(topCount, bottomCount) + 1) * spacing);
        double h = Math.Max(40.0, (Math.Max(leftCount, rightCount) + 1) * spacing);
        return new Size(w * scale, h * scale);
    }

    /// <summary>
    /// The marker is a fixed 8 units, not scaled, green when the pin is connected and red
    /// otherwise; a label follows only for named pins on symbol types other than those excluded
    /// below.
    /// </summary>
    private void DrawPin(XGraphics gfx, PinInstance pin, double px, double py, SymbolInstance symbol)
    {
        double size = 8;
        var pinColor = pin.IsConnected ? XColor.FromArgb(0, 170, 0) : XColor.FromArgb(204, 34, 34);
        var pinBrush = new XSolidBrush(pinColor);
        var pinPen = new XPen(XColors.Black, 1.2);
        switch (symbol.PinStyle)
        {
            case PinStyle.Square:
                gfx.DrawRectangle(pinPen, pinBrush, px - size / 2, py - size / 2, size, size);
                break;
            case PinStyle.Diamond:
                double half = size / 2;
                var diamond = new[] { new XPoint(px, py - half), new XPoint(px + half, py), new XPoint(px, py + half), new XPoint(px - half, py) };
                // The diamond is filled first and then outlined with a separate call.
                gfx.DrawPolygon(pinBrush, diamond, XFillMode.Winding);
                gfx.DrawPolygon(pinPen, diamond);
                break;
            case PinStyle.Cross:
                double cross = size * 0.7;
                var crossPen = new XPen(pinColor, 1.8);
                gfx.DrawLine(crossPen, px - cross, py, px + cross, py);
                gfx.DrawLine(crossPen, px, py - cross, px, py + cross);
                break;
            case PinStyle.Dash:
                double dash = size * 1.5;
                var dashPen = new XPen(pinColor, 3);
                // The dash runs along the pin's axis: vertical for top and bottom pins, horizontal
                // otherwise, 12 units long.
                if (pin.Orientation == PinOrientation.Top || pin.Orientation == PinOrientation.Bottom)
                    gfx.DrawLine(dashPen, px, py - dash / 2, px, py + dash / 2);
                else
                    gfx.DrawLine(dashPen, px - dash / 2, py, px + dash / 2, py);
                break;
            default:
                gfx.DrawEllipse(pinPen, pinBrush, px - size / 2, py - size / 2, size, size);
                break;
        }

        if (symbol.Type == SymbolType.Ground || symbol.Type == SymbolType.Power || symbol.Type == SymbolType.Splice || symbol.Type == SymbolType.RingTerminal)
            return;
        if (string.IsNullOrEmpty(pin.Name))
            return;

        // A leading "pin" and any following separators are removed, so "Pin-3" shows "3"; a name
        // that would become empty, such as "pin", is kept unchanged.
        string displayName = pin.Name.Trim();
        if (displayName.StartsWith("pin", StringComparison.OrdinalIgnoreCase))
        {
            var stripped = displayName.Substring(3).TrimStart(':', '-', '_', ' ');
            if (stripped.Length > 0) displayName = stripped;
        }

        var font = CreateFont("Arial", 8, false, false);
        // Connectors and custom blocks place names inward from the pin, offset by gap and measured
        // text size; other types use fixed offsets.
        bool fadeNames = symbol.Type == SymbolType.Connector || symbol.Type == SymbolType.CustomBlock;
        XSize textSize = gfx.MeasureString(displayName, font);
        double textW = textSize.Width;
        double textH = textSize.Height;
        // Offsets below describe the text's top edge, and adding 0.8 of its height converts them
        // to the baseline that DrawString expects.
        double baselineOffset = textH * 0.8;
        double gap = 8.0;

        if (symbol.Rotation != 0)
        {
            var rotOrientation = pin.Orientation;
            // Rotation is rounded to the nearest quarter turn and normalised to 0 through 3, so
            // -90 gives 3 and 450 gives 1.
            int rotations = (int)Math.Round(symbol.Rotation / 90.0) % 4;
            if (rotations < 0) rotations += 4;
            // Each quarter turn maps Left to Bottom, Bottom to Right, Right to Top and Top to
            // Left.
            for (int rot = 0; rot < rotations; rot++)
            {
                switch (rotOrientation)
                {
                    case PinOrientation.Left: rotOrientation = PinOrientation.Bottom; break;
                    case PinOrientation.Bottom: rotOrientation = PinOrientation.Right; break;
                    case PinOrientation.Right: rotOrientation = PinOrientation.Top; break;
                    case PinOrientation.Top: rotOrientation = PinOrientation.Left; break;
                }
            }

            double rawLabelX, rawLabelY;
            if (fadeNames)
            {
                // Using the rotated side: Left puts the name right of the pin, Right puts it left,
                // Top above and Bottom below.
                switch (rotOrientation)
                {
                    case PinOrientation.Left: rawLabelX = gap; rawLabelY = -textH / 2.0; break;
                    case PinOrientation.Right: rawLabelX = -gap - textW; rawLabelY = -textH / 2.0; break;
                    case PinOrientation.Top: rawLabelX = -textW / 2.0; rawLabelY = -gap - textH; break;
                    case PinOrientation.Bottom: rawLabelX = -textW / 2.0; rawLabelY = gap; break;
                    default: rawLabelX = 6.0; rawLabelY = -textH / 2.0; break;
                }
            }
            else
            {
                switch (rotOrientation)
                {
                    case PinOrientation.Left: rawLabelX = -16.0; rawLabelY = -12.0; break;
                    case PinOrientation.Right: rawLabelX = 6.0; rawLabelY = -12.0; break;
                    case PinOrientation.Top: rawLabelX = 8.0; rawLabelY = -10.0; break;
                    case PinOrientation.Bottom: rawLabelX = 8.0; rawLabelY = 4.0; break;
                    default: rawLabelX = -4.0; rawLabelY = -12.0; break;
                }
            }

            double sx = symbol.Position.X;
            double sy = symbol.Position.Y;
            double angle = symbol.Rotation * Math.PI / 180.0;
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);

            // The pin's offset is scaled, then rotated by the usual 2D rotation about the symbol
            // position; at 90 degrees with scale 1, pin (10, 0) lands at (sx, sy + 10).
            double scaledPinX = pin.Position.X * symbol.SymbolScale;
            double scaledPinY = pin.Position.Y * symbol.SymbolScale;
            double rotatedPinX = sx + scaledPinX * cos - scaledPinY * sin;
            double rotatedPinY = sy + scaledPinX * sin + scaledPinY * cos;

            var state = gfx.Save();
            // The text is drawn under a rotation of minus the symbol's angle about the symbol
            // position, which Restore removes before returning.
            gfx.RotateAtTransform(-symbol.Rotation, new XPoint(sx, sy));
            gfx.DrawString(displayName, font, XBrushes.Black, rotatedPinX + rawLabelX + pin.LabelOffset.X, rotatedPinY + rawLabelY + pin.LabelOffset.Y + baselineOffset);
            gfx.Restore(state);
            return;
        }

        double rawX, rawY;
        if (fadeNames)
        {
            // Without rotation: Left puts the name right of the pin, Right left of it, Top below
            // and Bottom above.
            switch (pin.Orientation)
            {
                case PinOrientation.Left: rawX = gap; rawY = -textH / 2.0; break;
                case PinOrientation.Right: rawX = -gap - textW; rawY = -textH / 2.0; break;
                case PinOrientation.Top: rawX = -textW / 2.0; rawY = gap; break;
                case PinOrientation.Bottom: rawX = -textW / 2.0; rawY = -gap - textH; break;
                default: rawX = 6.0; rawY = -textH / 2.0; break;
            }
        }
        else
        {
            switch (pin.Orientation)
            {
                case PinOrientation.Left: rawX = -16.0; rawY = -12.0; break;
                case PinOrientation.Right: rawX = 6.0; rawY = -12.0; break;
                case PinOrientation.Top: rawX = 8.0; rawY = -10.0; break;
                case PinOrientation.Bottom: rawX = 8.0; rawY = 4.0; break;
                default: rawX = -4.0; rawY = -12.0; break;
            }
        }
        // The final position adds the pin's own LabelOffset to the chosen offset and the baseline
        // shift.
        gfx.DrawString(displayName, font, XBrushes.Black, px + rawX + pin.LabelOffset.X, py + rawY + pin.LabelOffset.Y + baselineOffset);
    }

    private void DrawConnectorImage(XGraphics gfx, SymbolInstance symbol)
    {
        // Nothing is drawn when the symbol has no connector id, the connector is not found, or the
        // chosen image is empty.
        if (symbol.ConnectorId == null) return;
        // PDF export uses the snapshot saved at export time when available.
        var conn = SourceSnapshot != null
            ? SourceSnapshot.Project.Connectors.FirstOrDefault(c => c.Id == symbol.ConnectorId.Value)
            : ConnectorLibraryService.Instance.Connectors.FirstOrDefault(c => c.Id == symbol.ConnectorId.Value);
        if (conn == null) return;
        // A view-specific image falls back to the connector's general image when that view has
        // none.
        byte[] imageData = symbol.ConnectorImageViewType switch
        {
            ConnectorViewType.Front => conn.FrontImageData ?? conn.ImageData,
            ConnectorViewType.Side => conn.SideImageData ?? conn.ImageData,
            ConnectorViewType.Isometric => conn.IsometricImageData ?? conn.ImageData,
            _ => conn.ImageData,
        };
        if (imageData == null || imageData.Length == 0) return;
        var image = XImage.FromStream(() => new MemoryStream(imageData));
        // The image is centred on the symbol position plus ConnectorImageOffset.
        double ix = symbol.Position.X + symbol.ConnectorImageOffset.X;
        double iy = symbol.Position.Y + symbol.ConnectorImageOffset.Y;

        var sz = GetPdfSymbolSize(symbol);
        // The aspect ratio is 0 when either pixel dimension is zero, and PhotoBox turns it and the
        // symbol size into the drawn width and height.
        double imgAr = image.PixelWidth > 0 && image.PixelHeight > 0 ? (double)image.PixelWidth / image.PixelHeight : 0;
        var (dw, dh) = HarnessNodeGeometry.PhotoBox(symbol, sz.Width, sz.Height, imgAr);
        gfx.DrawImage(image, ix - dw / 2, iy - dh / 2, dw, dh);
    }
}
