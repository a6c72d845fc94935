/*
 * Draws schematic and wiring-harness symbols onto a PdfSharpCore XGraphics surface. Each primitive
 * is placed relative to the anchor (x, y), and every dimension is multiplied by the scale factor
 * s, so the same geometry works at any size. Most primitives draw with the caller's pen plus
 * fixed-weight black pens for accents. Connector and ring-terminal drawing instead read style,
 * colours and pins from a SymbolInstance and switch on its style enum. The earth-ground lug is the
 * only bitmap-based variant: GetEarthGroundLugBytes loads it from an application resource once and
 * caches it in a static field, and nothing is drawn if that load fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharpCore.Drawing;
using IxdeLor.Models;

namespace IxdeLor.Services
{
    public partial class PdfExportService
    {
        /// <summary>
        /// The triangle spans x−10s to x+10s, with its apex touching the bar at x+10s, and the
        /// leads run out to x±30s, so at s = 1 the part is 60 units wide.
        /// </summary>
        private void DrawDiode(XGraphics gfx, double x, double y, double s, XPen pen, bool isLED)
        {
            var points = new XPoint[]{new XPoint(x - 10*s, y - 12*s), new XPoint(x - 10*s, y + 12*s), new XPoint(x + 10*s, y)};
            gfx.DrawPolygon(pen, points);
            gfx.DrawLine(pen, x + 10*s, y - 12*s, x + 10*s, y + 12*s);
            gfx.DrawLine(pen, x - 30*s, y, x - 10*s, y);
            gfx.DrawLine(pen, x + 10*s, y, x + 30*s, y);
            // For an LED, two short parallel strokes are drawn above the bar end with a separate
            // 1-point black pen, so their weight does not follow the pen argument.
            if (isLED) { var brush = new XPen(XColors.Black, 1); gfx.DrawLine(brush, x + 3*s, y - 14*s, x + 8*s, y - 20*s); gfx.DrawLine(brush, x + 8*s, y - 14*s, x + 13*s, y - 20*s); }
        }
        /// <summary>
        /// The stem rises 15s above y, and the three bars below it are 24s, 16s and 8s wide,
        /// stepping down 4s each.
        /// </summary>
        private void DrawGround(XGraphics gfx, double x, double y, double s, XPen pen) { gfx.DrawLine(pen, x, y - 15*s, x, y); gfx.DrawLine(pen, x - 12*s, y, x + 12*s, y); gfx.DrawLine(pen, x - 8*s, y + 4*s, x + 8*s, y + 4*s); gfx.DrawLine(pen, x - 4*s, y + 8*s, x + 4*s, y + 8*s); }
        /// <summary>
        /// The stem hangs 15s below the anchor, and the 20s-wide bar on top is always 3 points
        /// thick regardless of pen.
        /// </summary>
        private void DrawPower(XGraphics gfx, double x, double y, double s, XPen pen) { gfx.DrawLine(pen, x, y, x, y + 15*s); gfx.DrawLine(new XPen(XColors.Black, 3), x - 10*s, y, x + 10*s, y); }
        /// <summary>
        /// The long plate at x−5s (24s tall) uses pen, the short plate at x+5s (12s tall) uses a
        /// fixed 3-point pen, and the "+" sits left of the long plate at a font size that scales
        /// with s.
        /// </summary>
        private void DrawBattery(XGraphics gfx, double x, double y, double s, XPen pen) { gfx.DrawLine(pen, x - 30*s, y, x - 5*s, y); gfx.DrawLine(pen, x + 5*s, y, x + 30*s, y); gfx.DrawLine(pen, x - 5*s, y - 12*s, x - 5*s, y + 12*s); gfx.DrawLine(new XPen(XColors.Black, 3), x + 5*s, y - 6*s, x + 5*s, y + 6*s); var font = CreateFont("Arial", 10*s); gfx.DrawString("+", font, XBrushes.Black, x - 15*s, y - 10*s); }
        /// <summary>
        /// The lower leg runs from (x−8s, y+6s) to (x+8s, y+15s), a 16:9 slope, so (ux, uy) is that
        /// direction divided by √337 ≈ 18.36: about (0.871, 0.490) for NPN and the reverse
        /// otherwise. NPN puts the tip at the leg's outer end pointing outward; the other case puts
        /// it at (x+2.8s, y+12.1s), about 0.675 along the same leg, pointing back toward the bar.
        /// The head is 6s long, with its back corners ±3s along (−uy, ux).
        /// </summary>
        private void DrawTransistor(XGraphics gfx, double x, double y, double s, XPen pen, bool isNPN) { gfx.DrawEllipse(pen, XBrushes.White, x - 15*s, y - 15*s, 30*s, 30*s); gfx.DrawLine(pen, x - 30*s, y, x - 8*s, y); gfx.DrawLine(pen, x - 8*s, y - 10*s, x - 8*s, y + 10*s); gfx.DrawLine(pen, x - 8*s, y - 6*s, x + 8*s, y - 15*s); gfx.DrawLine(pen, x + 8*s, y - 15*s, x + 8*s, y - 22*s); gfx.DrawLine(pen, x - 8*s, y + 6*s, x + 8*s, y + 15*s); gfx.DrawLine(pen, x + 8*s, y + 15*s, x + 8*s, y + 22*s); double eLen = Math.Sqrt(16*16 + 9*9); double ux = (isNPN ? 16 : -16) / eLen, uy = (isNPN ? 9 : -9) / eLen; var tip = isNPN ? new XPoint(x + 8*s, y + 15*s) : new XPoint(x + 2.8*s, y + 12.1*s); var arrowPts = new XPoint[]{tip, new XPoint(tip.X - 6*s*ux - 3*s*uy, tip.Y - 6*s*uy + 3*s*ux), new XPoint(tip.X - 6*s*ux + 3*s*uy, tip.Y - 6*s*uy - 3*s*ux)}; gfx.DrawPolygon(XBrushes.Black, arrowPts, XFillMode.Winding); }
        /// <summary>
        /// The plate at x−10s stays separate from the line at x−6s, which is split into three
        /// segments with gaps at y±(2s to 5s). The upper and lower terminals tap it at y∓8s and
        /// turn out to y∓22s.
        /// </summary>
        private void DrawMOSFET(XGraphics gfx, double x, double y, double s, XPen pen) { gfx.DrawLine(pen, x - 30*s, y, x - 10*s, y); gfx.DrawLine(pen, x - 10*s, y - 12*s, x - 10*s, y + 12*s); gfx.DrawLine(pen, x - 6*s, y - 12*s, x - 6*s, y - 5*s); gfx.DrawLine(pen, x - 6*s, y - 2*s, x - 6*s, y + 2*s); gfx.DrawLine(pen, x - 6*s, y + 5*s, x - 6*s, y + 12*s); gfx.DrawLine(pen, x - 6*s, y - 8*s, x + 10*s, y - 8*s); gfx.DrawLine(pen, x + 10*s, y - 8*s, x + 10*s, y - 22*s); gfx.DrawLine(pen, x - 6*s, y + 8*s, x + 10*s, y + 8*s); gfx.DrawLine(pen, x + 10*s, y + 8*s, x + 10*s, y + 22*s); }
        /// <summary>
        /// Contacts are 6s dots centred at x−10s and x+10s, and the blade leaves the left contact
        /// and ends 10s above the right one, so the contacts are drawn apart.
        /// </summary>
        private void DrawSwitch(XGraphics gfx, double x, double y, double s, XPen pen) { gfx.DrawLine(pen, x - 30*s, y, x - 10*s, y); gfx.DrawEllipse(XBrushes.Black, x - 13*s, y - 3*s, 6*s, 6*s); gfx.DrawLine(pen, x - 10*s, y, x + 10*s, y - 10*s); gfx.DrawEllipse(XBrushes.Black, x + 7*s, y - 3*s, 6*s, 6*s); gfx.DrawLine(pen, x + 10*s, y, x + 30*s, y); }
        /// <summary>
        /// Uses the same contact geometry as DrawSwitch, plus a thin 1-point plunger from y−5s up
        /// to y−12s capped by an 8s bar drawn with pen.
        /// </summary>
        private void DrawPushbutton(XGraphics gfx, double x, double y, double s, XPen pen) { gfx.DrawLine(pen, x - 30*s, y, x - 10*s, y); gfx.DrawEllipse(XBrushes.Black, x - 13*s, y - 3*s, 6*s, 6*s); gfx.DrawLine(pen, x - 10*s, y, x + 10*s, y - 10*s); gfx.DrawLine(new XPen(XColors.Black, 1), x, y - 5*s, x, y - 12*s); gfx.DrawLine(pen, x - 4*s, y - 12*s, x + 4*s, y - 12*s); gfx.DrawEllipse(XBrushes.Black, x + 7*s, y - 3*s, 6*s, 6*s); gfx.DrawLine(pen, x + 10*s, y, x + 30*s, y); }
        /// <summary>
        /// The coil box sits below the anchor (y+5s to y+25s) with leads at y+15s. Above it, a
        /// blade rises from (x−10s, y−15s) to the fixed line at x+10s, which carries a 4s dot at
        /// y−15s. The dashed line joins the coil top to the contact area.
        /// </summary>
        private void DrawRelay(XGraphics gfx, double x, double y, double s, XPen pen) { gfx.DrawRectangle(pen, XBrushes.White, x - 20*s, y + 5*s, 40*s, 20*s); var font = CreateFont("Arial", 10*s); gfx.DrawString("K", font, XBrushes.Black, x - 4*s, y + 20*s); gfx.DrawLine(pen, x - 30*s, y + 15*s, x - 20*s, y + 15*s); gfx.DrawLine(pen, x + 20*s, y + 15*s, x + 30*s, y + 15*s); gfx.DrawLine(pen, x - 10*s, y, x - 10*s, y - 15*s); gfx.DrawLine(pen, x - 10*s, y - 15*s, x + 10*s, y - 22*s); gfx.DrawEllipse(XBrushes.Black, x + 8*s, y - 17*s, 4*s, 4*s); gfx.DrawLine(pen, x + 10*s, y - 15*s, x + 10*s, y - 25*s); var dashPen = new XPen(XColors.Black, 1) {DashStyle = XDashStyle.Dash}; gfx.DrawLine(dashPen, x, y + 5*s, x, y - 8*s); }
        /// <summary>
        /// The leads start at the circle's edge (radius 15s) rather than its centre, so they do not
        /// cross the bold "M".
        /// </summary>
        private void DrawMotor(XGraphics gfx, double x, double y, double s, XPen pen) { gfx.DrawEllipse(pen, XBrushes.White, x - 15*s, y - 15*s, 30*s, 30*s); var font = CreateFont("Arial", 14*s, true); gfx.DrawString("M", font, XBrushes.Black, x - 6*s, y + 6*s); gfx.DrawLine(pen, x - 15*s, y, x - 30*s, y); gfx.DrawLine(pen, x + 15*s, y, x + 30*s, y); }
        /// <summary>
        /// The body is 30s by 20s. The right lead runs to x+25s and is overlaid by a filled
        /// arrowhead spanning x+22s to x+28s, while the left lead is plain.
        /// </summary>
        private void DrawSolenoid(XGraphics gfx, double x, double y, double s, XPen pen) { gfx.DrawRectangle(pen, XBrushes.White, x - 15*s, y - 10*s, 30*s, 20*s); var font = CreateFont("Arial", 9*s); gfx.DrawString("SOL", font, XBrushes.Black, x - 10*s, y + 4*s); gfx.DrawLine(pen, x + 15*s, y, x + 25*s, y); var arrow = new XPoint[]{new XPoint(x + 22*s, y - 4*s), new XPoint(x + 28*s, y), new XPoint(x + 22*s, y + 4*s)}; gfx.DrawPolygon(XBrushes.Black, arrow, XFillMode.Winding); gfx.DrawLine(pen, x - 30*s, y, x - 15*s, y); }
        /// <summary>
        /// Draws only the connector body outline; pins are not drawn here, but their count sets the
        /// body height and, for terminal blocks, the row count.
        /// </summary>
        private void DrawConnector(XGraphics gfx, double x, double y, double s, SymbolInstance symbol)
        {
            // Colours and border width come from the symbol rather than a pen argument, so each
            // connector carries its own styling.
            var borderColor = ParseColor(symbol.BodyBorderColor);
            var fillColor = ParseColor(symbol.BodyFillColor);
            var borderPen = new XPen(borderColor, symbol.BodyBorderWidth);
            var fillBrush = new XSolidBrush(fillColor);
            int pinCount = symbol.Pins.Count;
            // Height grows 20 units per pin plus one spare slot and never drops below 40: 0 or 1
            // pin gives 40s, 3 pins give 80s, and 10 pins give 220s. Width stays 60s.
            double bodyHeight = Math.Max(40, (pinCount + 1) * 20) * s;
            double bodyWidth = 60 * s;
            // Only Left and Right pins are counted, and only the TerminalBlock case uses these
            // totals, so pins with other orientations add height but no rows.
            int leftPins = symbol.Pins.Count(p => p.Orientation == PinOrientation.Left);
            int rightPins = symbol.Pins.Count(p => p.Orientation == PinOrientation.Right);
            var style = symbol.ConnectorStyle;
            switch (style)
            {
                case ConnectorStyle.DSub:
                    // The top edge is lowered by 10s and the bottom edge is inset 10s per side. At
                    // s = 1 with 3 pins, the top runs x−30 to x+30 at y−30 and the bottom runs
                    // x−20 to x+20 at y+40.
                    double trapez = 10 * s;
                    var dsubPoints = new XPoint[]
                    {
                        new XPoint(x - bodyWidth / 2, y - bodyHeight / 2 + trapez),
                        new XPoint(x + bodyWidth / 2, y - bodyHeight / 2 + trapez),
                        new XPoint(x + bodyWidth / 2 - trapez, y + bodyHeight / 2),
                        new XPoint(x - bodyWidth / 2 + trapez, y + bodyHeight / 2)
                    };
                    gfx.DrawPolygon(borderPen, fillBrush, dsubPoints, XFillMode.Winding);
                    break;
                case ConnectorStyle.Circular:
                    // The diameter is the larger body dimension, so it is never under 60s; with 3
                    // pins it is 80s.
                    double circSize = Math.Max(bodyWidth, bodyHeight);
                    gfx.DrawEllipse(borderPen, fillBrush, x - circSize / 2, y - circSize / 2, circSize, circSize);
                    break;
                case ConnectorStyle.Military:
                    gfx.DrawRectangle(borderPen, fillBrush, x - bodyWidth / 2, y - bodyHeight / 2, bodyWidth, bodyHeight);
                    // Each 8s square is shifted by half its size so it centres on a body corner,
                    // and the squares are drawn after the body so they sit over its outline.
                    double notchSize = 8 * s;
                    var notchPositions = new (double, double)[] {
                        (x - bodyWidth/2 - notchSize/2, y - bodyHeight/2 - notchSize/2),
                        (x + bodyWidth/2 - notchSize/2, y - bodyHeight/2 - notchSize/2),
                        (x - bodyWidth/2 - notchSize/2, y + bodyHeight/2 - notchSize/2),
                        (x + bodyWidth/2 - notchSize/2, y + bodyHeight/2 - notchSize/2)
                    };
                    foreach (var (nx, ny) in notchPositions)
                    {
                        gfx.DrawRectangle(borderPen, fillBrush, nx, ny, notchSize, notchSize);
                    }
                    break;
                case ConnectorStyle.EdgeCard:
                    // The top edge gets a 5s-deep recess across the middle 80% of the width; the
                    // points trace from the top-left corner through the recess, then around the
                    // right, bottom and left sides.
                    double tabWidth = bodyWidth * 0.8;
                    double tabHeight = 5 * s;
                    var edgePoints = new XPoint[]
                    {
                        new XPoint(x - bodyWidth / 2, y - bodyHeight / 2),
                        new XPoint(x - bodyWidth / 2 + (bodyWidth - tabWidth) / 2, y - bodyHeight / 2),
                        new XPoint(x - bodyWidth / 2 + (bodyWidth - tabWidth) / 2, y - bodyHeight / 2 + tabHeight),
                        new XPoint(x + bodyWidth / 2 - (bodyWidth - tabWidth) / 2, y - bodyHeight / 2 + tabHeight),
                        new XPoint(x + bodyWidth / 2 - (bodyWidth - tabWidth) / 2, y - bodyHeight / 2),
                        new XPoint(x + bodyWidth / 2, y - bodyHeight / 2),
                        new XPoint(x + bodyWidth / 2, y + bodyHeight / 2),
                        new XPoint(x - bodyWidth / 2, y + bodyHeight / 2)
                    };
                    gfx.DrawPolygon(borderPen, fillBrush, edgePoints, XFillMode.Winding);
                    break;
                case ConnectorStyle.TerminalBlock:
                    gfx.DrawRectangle(borderPen, fillBrush, x - bodyWidth / 2, y - bodyHeight / 2, bodyWidth, bodyHeight);
                    // There are at least three rows, and 2 Left plus 3 Right pins give five. At s
                    // = 1 with 3 side pins, a height of 80 split into three rows puts the dividers
                    // at y−13.3 and y+13.3, drawn at half the border width.
                    int rows = Math.Max(3, leftPins + rightPins);
                    double rowHeight = bodyHeight / rows;
                    var dividerPen = new XPen(borderColor, symbol.BodyBorderWidth * 0.5);
                    for (int r = 1; r < rows; r++)
                    {
                        double rowY = y - bodyHeight / 2 + r * rowHeight;
                        gfx.DrawLine(dividerPen, x - bodyWidth / 2, rowY, x + bodyWidth / 2, rowY);
                    }
                    break;
                case ConnectorStyle.Modular:
                    // Cuts each corner at 45° by 6s, giving an eight-point outline.
                    double chamfer = 6 * s;
                    var chamferPoints = new XPoint[]
                    {
                        new XPoint(x - bodyWidth / 2 + chamfer, y - bodyHeight / 2),
                        new XPoint(x + bodyWidth / 2 - chamfer, y - bodyHeight / 2),
                        new XPoint(x + bodyWidth / 2, y - bodyHeight / 2 + chamfer),
                        new XPoint(x + bodyWidth / 2, y + bodyHeight / 2 - chamfer),
                        new XPoint(x + bodyWidth / 2 - chamfer, y + bodyHeight / 2),
                        new XPoint(x - bodyWidth / 2 + chamfer, y + bodyHeight / 2),
                        new XPoint(x - bodyWidth / 2, y + bodyHeight / 2 - chamfer),
                        new XPoint(x - bodyWidth / 2, y - bodyHeight / 2 + chamfer)
                    };
                    gfx.DrawPolygon(borderPen, fillBrush, chamferPoints, XFillMode.Winding);
                    break;
                default:
                    // Any other style gets a rounded rectangle. Each arc is a quarter of a
                    // 4s-by-4s ellipse taken in corner order from the top left, the path joins
                    // consecutive arcs with straight edges, and CloseFigure adds the final left
                    // edge.
                    double cornerRadius = 2 * s;
                    double modOffset = 2 * s;
                    double left = x - bodyWidth / 2;
                    double top = y - bodyHeight / 2;
                    var path = new XGraphicsPath();
                    path.AddArc(left, top, cornerRadius * 2, modOffset * 2, 180, 90);
                    path.AddArc(left + bodyWidth - cornerRadius * 2, top, cornerRadius * 2, modOffset * 2, 270, 90);
                    path.AddArc(left + bodyWidth - cornerRadius * 2, top + bodyHeight - modOffset * 2, cornerRadius * 2, modOffset * 2, 0, 90);
                    path.AddArc(left, top + bodyHeight - modOffset * 2, cornerRadius * 2, modOffset * 2, 90, 90);
                    path.CloseFigure();
                    gfx.DrawPath(borderPen, fillBrush, path);
                    break;
            }
        }
        /// <summary>
        /// A solid black dot of radius 6s on the anchor; it takes no pen, so its look is fixed.
        /// </summary>
        private void DrawSpliceSymbol(XGraphics gfx, double x, double y, double s) { double r = 6 * s; gfx.DrawEllipse(new XPen(XColors.Black, 1), XBrushes.Black, x - r, y - r, r*2, r*2); }
        /// <summary>
        /// A red dot of radius 4s with a 1-point black outline; the stem starts at its bottom edge
        /// (y+4s) and runs to y+15s.
        /// </summary>
        private void DrawTestPoint(XGraphics gfx, double x, double y, double s, XPen pen) { double r = 4 * s; gfx.DrawEllipse(new XPen(XColors.Black, 1), new XSolidBrush(XColors.Red), x - r, y - r, r*2, r*2); gfx.DrawLine(pen, x, y + 4*s, x, y + 15*s); }
        /// <summary>
        /// Most styles share a barrel starting at x−20s, with the mating end around x+14s to x+22s.
        /// They use a fixed 2-point black pen and light-grey fill, and only the default case uses
        /// the pen argument.
        /// </summary>
        private void DrawRingTerminal(XGraphics gfx, double x, double y, double s, XPen pen, SymbolInstance symbol)
        {
            var bPen = new XPen(XColors.Black, 2);
            var lgBrush = new XSolidBrush(XColor.FromArgb(221, 221, 221));
            var wBrush = XBrushes.White;
            var rtStyle = symbol.RingTerminalStyle;
            switch (rtStyle)
            {
                case RingTerminalStyle.HalfRing:
                    // The neck widens from 7s to 12s tall and ends at x+7s, just inside the ring
                    // (radius 8s, centre x+14s, left edge x+6s). The ring and its 4s-radius white
                    // hole are drawn afterwards so they cover the neck's end.
                    double hrSx = -20 * s;
                    var halfRingPoints = new XPoint[]
                    {
                        new XPoint(x + hrSx, y - 3.5 * s),
                        new XPoint(x + 14*s - 8*s + 1*s, y - 6*s),
                        new XPoint(x + 14*s - 8*s + 1*s, y + 6*s),
                        new XPoint(x + hrSx, y + 3.5 * s)
                    };
                    gfx.DrawPolygon(bPen, lgBrush, halfRingPoints, XFillMode.Winding);
                    gfx.DrawEllipse(bPen, lgBrush, x + 14*s - 8*s, y - 8*s, 16*s, 16*s);
                    gfx.DrawEllipse(bPen, wBrush, x + 14*s - 4*s, y - 4*s, 8*s, 8*s);
                    break;
                case RingTerminalStyle.Fork:
                    double fkSx = -20 * s;
                    // A single outline: 16s-tall tines end at x+22s with a 4s-tall slot cut back
                    // to x+14s (4*s/2 is 2s), and the neck narrows to 7s at x−20s.
                    var forkPoints = new XPoint[]
                    {
                        new XPoint(x + fkSx, y - 3.5 * s),
                        new XPoint(x + 22*s, y - 8*s),
                        new XPoint(x + 22*s, y - 4*s/2),
                        new XPoint(x + 22*s - 8*s, y - 4*s/2),
                        new XPoint(x + 22*s - 8*s, y + 4*s/2),
                        new XPoint(x + 22*s, y + 4*s/2),
                        new XPoint(x + 22*s, y + 8*s),
                        new XPoint(x + fkSx, y + 3.5 * s)
                    };
                    gfx.DrawPolygon(bPen, lgBrush, forkPoints, XFillMode.Winding);
                    break;
                case RingTerminalStyle.Hook:
                    double hkSx = -20 * s;
                    var hookPoints = new XPoint[]
                    {
                        new XPoint(x + hkSx, y - 3.5 * s),
                        new XPoint(x + 8*s, y - 3*s),
                        new XPoint(x + 8*s, y + 3*s),
                        new XPoint(x + hkSx, y + 3.5 * s)
                    };
                    gfx.DrawPolygon(bPen, lgBrush, hookPoints, XFillMode.Winding);
                    // The arc is centred at x+14s with radius 6s, so its 180° start point is x+8s,
                    // where the neck ends. Sweeping 240° leaves a 120° opening, drawn with a
                    // 2.6-point pen.
                    double hkR = 6 * s;
                    var hookArc = new XGraphicsPath();
                    hookArc.AddArc(x + 14*s - hkR, y - hkR, hkR * 2, hkR * 2, 180, 240);
                    gfx.DrawPath(new XPen(XColors.Black, 2 * 1.3), hookArc);
                    break;
                case RingTerminalStyle.Blade:
                    double bSx = -20 * s;
                    // The blade runs from x−20s to x+22s, so it is 42s wide; bBoreR is used as the
                    // hole's diameter (5s), and the hole is centred at x+14s.
                    double bBladeW = 22*s - bSx;
                    double bBladeH = 10 * s;
                    gfx.DrawRectangle(bPen, lgBrush, x + bSx, y - bBladeH / 2, bBladeW, bBladeH);
                    double bBoreR = 5 * s;
                    gfx.DrawEllipse(bPen, wBrush, x + 14*s - bBoreR / 2, y - bBoreR / 2, bBoreR, bBoreR);
                    break;
                case RingTerminalStyle.Pin:
                    double pSx = -20 * s;
                    double barH = 5 * s;
                    double totalL = 24 * s;
                    // The bar width is 24s − 4s + 20s = 40s, so it ends at x+20s, where the 4s
                    // taper begins; the tip is at x+24s.
                    gfx.DrawRectangle(bPen, lgBrush, x + pSx, y - barH / 2, totalL - 4*s - pSx, barH);
                    var taperPts = new XPoint[]
                    {
                        new XPoint(x + totalL - 4*s, y - barH / 2),
                        new XPoint(x + totalL, y),
                        new XPoint(x + totalL - 4*s, y + barH / 2)
                    };
                    gfx.DrawPolygon(bPen, lgBrush, taperPts, XFillMode.Winding);
                    break;
                case RingTerminalStyle.Bullet:
                    double bsx = -20 * s;
                    double bSlotL = 14 * s;
                    double bSlotW = 8 * s;
                    // The barrel spans x−20s to x−6s, with dividers at thirds of its length (about
                    // x−15.33s and x−10.67s). The 7s circle starts at x−7s, overlapping the barrel
                    // end by 1s, and is drawn last over it.
                    gfx.DrawRectangle(bPen, lgBrush, x + bsx, y - bSlotW / 2, bSlotL, bSlotW);
                    var divPen = new XPen(XColors.Black, 0.8);
                    for (int div = 1; div <= 2; div++)
                    {
                        gfx.DrawLine(divPen, x + bsx + div * (bSlotL / 3), y - bSlotW / 2, x + bsx + div * (bSlotL / 3), y + bSlotW / 2);
                    }
                    double bBordR = 7 * s;
                    gfx.DrawEllipse(bPen, lgBrush, x + bsx + bSlotL - 1*s, y - bBordR / 2, bBordR, bBordR);
                    break;
                case RingTerminalStyle.Butt:
                    // The shape is symmetric about x: 7s plates span x±22s to x±15s, and white 4s
                    // slots inboard of them span x±15s to x±11s, split into thirds and 1s taller
                    // than the plates. An 18s-by-9s central sleeve has a line at x.
                    double bplW = 7 * s;
                    double bplH = 7 * s;
                    double bplASlotW = 4 * s;
                    double bBLW = 18 * s;
                    double bBLH = 9 * s;
                    gfx.DrawRectangle(bPen, lgBrush, x - 22*s, y - bplH / 2, bplW, bplH);
                    gfx.DrawRectangle(bPen, wBrush, x - 22*s + bplW, y - (bplH + 1*s) / 2, bplASlotW, bplH + 1*s);
                    var bplPen = new XPen(XColors.Black, 0.8);
                    for (int li = 1; li <= 2; li++) { gfx.DrawLine(bplPen, x - 22*s + bplW + li * (bplASlotW / 3), y - (bplH + 1*s) / 2, x - 22*s + bplW + li * (bplASlotW / 3), y + (bplH + 1*s) / 2); }
                    gfx.DrawRectangle(bPen, lgBrush, x - bBLW / 2, y - bBLH / 2, bBLW, bBLH);
                    gfx.DrawLine(bplPen, x, y - bBLH / 2, x, y + bBLH / 2);
                    gfx.DrawRectangle(bPen, wBrush, x + 22*s - bplW - bplASlotW, y - (bplH + 1*s) / 2, bplASlotW, bplH + 1*s);
                    for (int ri = 1; ri <= 2; ri++) { gfx.DrawLine(bplPen, x + 22*s - bplW - bplASlotW + ri * (bplASlotW / 3), y - (bplH + 1*s) / 2, x + 22*s - bplW - bplASlotW + ri * (bplASlotW / 3), y + (bplH + 1*s) / 2); }
                    gfx.DrawRectangle(bPen, lgBrush, x + 22*s - bplW, y - bplH / 2, bplW, bplH);
                    break;
                case RingTerminalStyle.EarthGroundLug:
                    // When the image cannot be loaded, this style draws nothing.
                    var earthGroundBytes = GetEarthGroundLugBytes();
                    if (earthGroundBytes != null)
                    {
                        // FromStream takes a factory, and each call wraps the cached array in a
                        // new MemoryStream.
                        var egImage = XImage.FromStream(() => new MemoryStream(earthGroundBytes));
                        double egH = 30 * s;
                        // egW follows the pixel aspect so the image keeps its proportions: a
                        // 200×100 image at s = 1 gives egW = 15. The centre is placed so that,
                        // after rotation, the image spans x+15 to x+30 and y−15 to y+15.
                        double egW = egH * (egImage.PixelHeight / (double)egImage.PixelWidth);
                        double egCenterX = x + 30*s - egW / 2;
                        // The rectangle is laid out unrotated (egH wide, egW tall) around the
                        // pivot and then turned a quarter turn. Saving and restoring the state
                        // keeps that rotation from reaching later drawing.
                        var egState = gfx.Save();
                        gfx.RotateAtTransform(-90, new XPoint(egCenterX, y));
                        gfx.DrawImage(egImage, egCenterX - egH / 2, y - egW / 2, egH, egW);
                        gfx.Restore(egState);
                    }
                    break;
                default:
                    // Draws a ring of 14s outer diameter with pen, a 6s white hole with a 1-point
                    // pen, and a lead from the ring's right edge to x+20s.
                    gfx.DrawEllipse(pen, XBrushes.White, x - 7*s, y - 7*s, 14*s, 14*s);
                    gfx.DrawEllipse(new XPen(XColors.Black, 1), XBrushes.White, x - 3*s, y - 3*s, 6*s, 6*s);
                    gfx.DrawLine(pen, x + 7*s, y, x + 20*s, y);
                    break;
            }
        }
        /// <summary>
        /// Returns the cached bytes once one read has succeeded. A null stream or any exception
        /// returns null without caching, so every later call retries the resource read.
        /// </summary>
        private static byte[] GetEarthGroundLugBytes()
        {
            if (_earthGroundLugBytes != null) return _earthGroundLugBytes;
            try
            {
                var streamInfo = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/RingTerminal_EarthGroundLug.png", UriKind.Absolute));
                if (streamInfo == null) return null;
                // Copying the resource into a byte array lets DrawRingTerminal build a fresh
                // stream for each image request.
                using var ms = new MemoryStream();
                streamInfo.Stream.CopyTo(ms);
                _earthGroundLugBytes = ms.ToArray();
                return _earthGroundLugBytes;
            }
            catch { return null; }
        }
    }
}
