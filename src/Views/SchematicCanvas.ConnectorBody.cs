/*
 * Builds the WPF visual for each schematic symbol body as a Canvas whose origin (0,0) is the
 * symbol's centre. Every shape is placed by negative offsets around that origin, and its size is
 * multiplied by the scale factor s. The motor, solenoid, splice, test point and loose-end bodies
 * have fixed shapes. The connector body sizes itself from the SymbolInstance's pin list, takes its
 * colours and border width from that instance, and picks its outline by ConnectorStyle. Each call
 * builds a new element tree, while some brushes come through GetCachedBrush instead of being
 * created here.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;

using MColors = System.Windows.Media.Colors;
using MFonts  = System.Windows.Media.Fonts;

namespace IxdeLor.Views;

public partial class SchematicCanvas : UserControl
{
    // ------------------------------------------------------------------
    // Production symbol body factories
    // ------------------------------------------------------------------
    private UIElement CreateMotorBody(double s)
    {
        // Circle of diameter 30*s centred on the origin, with a lead on each side; at s=1 the
        // whole body spans x from -30 to 30.
        var c = new Canvas();
        c.Children.Add(new Ellipse { Width = 30 * s, Height = 30 * s, Stroke = Brushes.Black, StrokeThickness = 2, Fill = Brushes.White });
        // Children[^1] is the ellipse just added, so it is positioned before anything else is
        // appended.
        Canvas.SetLeft(c.Children[^1], -15 * s);
        Canvas.SetTop(c.Children[^1], -15 * s);
        var m = new CanvasText { Text = "M", FontSize = 14 * s, FontWeight = FontWeights.Bold, Foreground = Brushes.Black };
        // The offsets only roughly centre the letter; the text is never measured, so a different
        // font or glyph would sit off centre.
        Canvas.SetLeft(m, -5 * s);
        Canvas.SetTop(m, -9 * s);
        c.Children.Add(m);
        // The leads start at the circle's edge (±15*s) and run outward to ±30*s along y=0.
        c.Children.Add(new Line { X1 = -15 * s, Y1 = 0, X2 = -30 * s, Y2 = 0, Stroke = Brushes.Black, StrokeThickness = 2 });
        c.Children.Add(new Line { X1 = 15 * s, Y1 = 0, X2 = 30 * s, Y2 = 0, Stroke = Brushes.Black, StrokeThickness = 2 });
        return c;
    }

    private UIElement CreateSolenoidBody(double s)
    {
        var c = new Canvas();
        // Coil rectangle of 30*s by 20*s, centred by offsetting half its width and height.
        var coil = new Rectangle { Width = 30 * s, Height = 20 * s, Stroke = Brushes.Black, StrokeThickness = 2, Fill = Brushes.White };
        Canvas.SetLeft(coil, -15 * s);
        Canvas.SetTop(coil, -10 * s);
        c.Children.Add(coil);

        var sol = new CanvasText { Text = "SOL", FontSize = 9 * s, Foreground = Brushes.Black };
        Canvas.SetLeft(sol, -10 * s);
        Canvas.SetTop(sol, -7 * s);
        c.Children.Add(sol);

        // The right lead runs from the coil edge at 15*s to 25*s. The arrowhead's base sits at
        // x=22*s and its tip at 28*s, so it overlaps the lead's end.
        c.Children.Add(new Line { X1 = 15 * s, Y1 = 0, X2 = 25 * s, Y2 = 0, Stroke = Brushes.Black, StrokeThickness = 2 });
        c.Children.Add(new Polygon
        {
            Points = new PointCollection { new Point(22 * s, -4 * s), new Point(28 * s, 0), new Point(22 * s, 4 * s) },
            Fill = Brushes.Black
        });
        // The left lead reaches -30*s, while the right side ends at the arrow tip, 28*s.
        c.Children.Add(new Line { X1 = -30 * s, Y1 = 0, X2 = -15 * s, Y2 = 0, Stroke = Brushes.Black, StrokeThickness = 2 });
        return c;
    }

    // ------------------------------------------------------------------
    // Connector body factory
    // ------------------------------------------------------------------
    private UIElement CreateConnectorBody(SymbolInstance symbol, double s)
    {
        var body = new Canvas();

        int pinCount = symbol.Pins.Count;
        // Each pin gets 20 units plus one spare slot, with a minimum of 40. Examples: 0 or 1 pin
        // gives 40, and 4 pins give 100, then times s.
        double bodyHeight = System.Math.Max(40, (pinCount + 1) * 20) * s;
        double bodyWidth = 60 * s;

        var borderBrush = GetCachedBrush(ColorFromHex(symbol.BodyBorderColor));
        var fillBrush   = GetCachedBrush(ColorFromHex(symbol.BodyFillColor));
        // Unlike the sizes, the border width is not multiplied by s, so strokes keep the same
        // thickness at any zoom.
        double borderThickness = symbol.BodyBorderWidth;

        // Only Left and Right pins are counted, and only the TerminalBlock case uses these counts.
        // Pins with any other orientation add height above but add no section here.
        int leftPins  = System.Linq.Enumerable.Count(symbol.Pins, p => p.Orientation == PinOrientation.Left);
        int rightPins = System.Linq.Enumerable.Count(symbol.Pins, p => p.Orientation == PinOrientation.Right);

        switch (symbol.ConnectorStyle)
        {
            case ConnectorStyle.DSub:
                // DSub is a trapezoid. Its top edge is lowered by cut and its bottom corners are
                // pulled in by cut. At s=1 with 4 pins (60 by 100): (-30,-40), (30,-40), (20,50),
                // (-20,50). IsClosed draws the fourth side back to the start.
                double cut = 10 * s;
                var shield = new PathFigure
                {
                    StartPoint = new Point(-bodyWidth / 2, -bodyHeight / 2 + cut),
                    IsClosed = true,
                    IsFilled = true
                };
                shield.Segments.Add(new LineSegment(new Point(bodyWidth / 2, -bodyHeight / 2 + cut), true));
                shield.Segments.Add(new LineSegment(new Point(bodyWidth / 2 - cut, bodyHeight / 2), true));
                shield.Segments.Add(new LineSegment(new Point(-bodyWidth / 2 + cut, bodyHeight / 2), true));

                var path = new Path { Stroke = borderBrush, StrokeThickness = borderThickness, Fill = fillBrush };
                path.Data = new PathGeometry(new[] { shield });
                body.Children.Add(path);
                break;

            case ConnectorStyle.Circular:
                // r is used as the diameter, so the circle is as wide as the body is tall. With 4
                // pins at s=1 it is 100 across, wider than the 60-unit body width.
                double r = System.Math.Max(bodyWidth, bodyHeight);
                var circle = new Ellipse { Width = r, Height = r, Stroke = borderBrush, StrokeThickness = borderThickness, Fill = fillBrush };
                Canvas.SetLeft(circle, -r / 2);
                Canvas.SetTop(circle, -r / 2);
                body.Children.Add(circle);
                break;

            case ConnectorStyle.Military:
                var military = new Rectangle { Width = bodyWidth, Height = bodyHeight, Stroke = borderBrush, StrokeThickness = borderThickness, Fill = fillBrush };
                Canvas.SetLeft(military, -bodyWidth / 2);
                Canvas.SetTop(military, -bodyHeight / 2);
                body.Children.Add(military);

                double tabSize = 8 * s;
                // Each tab's top-left is set half a tab from a body corner, so the four tabs are
                // centred on the corners.
                var tabPositions = new[] {
                    (-bodyWidth / 2 - tabSize/2, -bodyHeight / 2 - tabSize/2),
                    ( bodyWidth  / 2 - tabSize/2, -bodyHeight / 2 - tabSize/2),
                    (-bodyWidth / 2 - tabSize/2,  bodyHeight / 2 - tabSize/2),
                    ( bodyWidth  / 2 - tabSize/2,  bodyHeight / 2 - tabSize/2)
                };
                foreach (var (tx, ty) in tabPositions)
                {
                    var tab = new Rectangle { Width = tabSize, Height = tabSize, Stroke = borderBrush, StrokeThickness = borderThickness, Fill = fillBrush };
                    Canvas.SetLeft(tab, tx);
                    Canvas.SetTop(tab, ty);
                    body.Children.Add(tab);
                }
                break;

            case ConnectorStyle.EdgeCard:
                // The top edge gets a notch that is 80% of the width and fingerHeight deep,
                // leaving a 10% shoulder on each side. At s=1: x=-30 to -24, down 5, across to 24,
                // back up, on to 30, then down the right side, along the bottom and up the left
                // side.
                double pcbWidth = bodyWidth * 0.8;
                double fingerHeight = 5 * s;
                var pcb = new PathFigure
                {
                    StartPoint = new Point(-bodyWidth / 2, -bodyHeight / 2),
                    IsClosed = true,
                    IsFilled = true
                };
                pcb.Segments.Add(new LineSegment(new Point(-bodyWidth / 2 + (bodyWidth - pcbWidth) / 2, -bodyHeight / 2), true));
                pcb.Segments.Add(new LineSegment(new Point(-bodyWidth / 2 + (bodyWidth - pcbWidth) / 2, -bodyHeight / 2 + fingerHeight), true));
                pcb.Segments.Add(new LineSegment(new Point(bodyWidth / 2 - (bodyWidth - pcbWidth) / 2, -bodyHeight / 2 + fingerHeight), true));
                pcb.Segments.Add(new LineSegment(new Point(bodyWidth / 2 - (bodyWidth - pcbWidth) / 2, -bodyHeight / 2), true));
                pcb.Segments.Add(new LineSegment(new Point(bodyWidth / 2, -bodyHeight / 2), true));
                pcb.Segments.Add(new LineSegment(new Point(bodyWidth / 2,  bodyHeight / 2), true));
                pcb.Segments.Add(new LineSegment(new Point(-bodyWidth / 2, bodyHeight / 2), true));

                var pcbPath = new Path { Stroke = borderBrush, StrokeThickness = borderThickness, Fill = fillBrush };
                pcbPath.Data = new PathGeometry(new[] { pcb });
                body.Children.Add(pcbPath);
                break;

            case ConnectorStyle.TerminalBlock:
                var terminal = new Rectangle { Width = bodyWidth, Height = bodyHeight, Stroke = borderBrush, StrokeThickness = borderThickness, Fill = fillBrush };
                Canvas.SetLeft(terminal, -bodyWidth / 2);
                Canvas.SetTop(terminal, -bodyHeight / 2);
                body.Children.Add(terminal);

                // There are at least 3 sections even with fewer side pins. The loop starts at 1,
                // so it draws numSections-1 dividers. At s=1 with 4 pins, the 100-unit height
                // gives sections of 25 and lines at y=-25, 0 and 25, each half the border
                // thickness.
                int numSections = System.Math.Max(3, leftPins + rightPins);
                double sectionHeight = bodyHeight / numSections;
                for (int i = 1; i < numSections; i++)
                {
                    double y = -bodyHeight / 2 + i * sectionHeight;
                    body.Children.Add(new Line { X1 = -bodyWidth / 2, Y1 = y, X2 = bodyWidth / 2, Y2 = y, Stroke = borderBrush, StrokeThickness = borderThickness * 0.5 });
                }
                break;

            case ConnectorStyle.Modular:
                // Octagon made from the rectangle by cutting each corner by chamfer. It starts
                // just right of the top-left corner and visits eight vertices clockwise.
                double chamfer = 6 * s;
                var modFigure = new PathFigure
                {
                    StartPoint = new Point(-bodyWidth / 2 + chamfer, -bodyHeight / 2),
                    IsClosed = true,
                    IsFilled = true
                };
                modFigure.Segments.Add(new LineSegment(new Point(bodyWidth / 2 - chamfer, -bodyHeight / 2), true));
                modFigure.Segments.Add(new LineSegment(new Point(bodyWidth / 2,           -bodyHeight / 2 + chamfer), true));
                modFigure.Segments.Add(new LineSegment(new Point(bodyWidth / 2,            bodyHeight / 2 - chamfer), true));
                modFigure.Segments.Add(new LineSegment(new Point(bodyWidth / 2 - chamfer, bodyHeight / 2), true));
                modFigure.Segments.Add(new LineSegment(new Point(-bodyWidth / 2 + chamfer, bodyHeight / 2), true));
                modFigure.Segments.Add(new LineSegment(new Point(-bodyWidth / 2,          bodyHeight / 2 - chamfer), true));
                modFigure.Segments.Add(new LineSegment(new Point(-bodyWidth / 2,         -bodyHeight / 2 + chamfer), true));

                var modPath = new Path { Stroke = borderBrush, StrokeThickness = borderThickness, Fill = fillBrush };
                modPath.Data = new PathGeometry(new[] { modFigure });
                body.Children.Add(modPath);
                break;

            default:
                // Any style not listed above, including a default value, falls back to a
                // rectangle. Its corner radius of 2 is not scaled.
                var rect = new Rectangle { Width = bodyWidth, Height = bodyHeight, Stroke = borderBrush, StrokeThickness = borderThickness, Fill = fillBrush, RadiusX = 2, RadiusY = 2 };
                Canvas.SetLeft(rect, -bodyWidth / 2);
                Canvas.SetTop(rect, -bodyHeight / 2);
                body.Children.Add(rect);
                break;
        }

        return body;
    }

    // ------------------------------------------------------------------
    // Splice body factory
    // ------------------------------------------------------------------
    private UIElement CreateSpliceSymbolBody(double s)
    {
        var c = new Canvas();
        // The larger ellipse is invisible. In WPF a Transparent fill, unlike a null fill, still
        // takes part in hit testing, so the body responds over 24*s while only the 12*s dot shows.
        c.Children.Add(new Ellipse { Width = 24 * s, Height = 24 * s, Fill = Brushes.Transparent });
        Canvas.SetLeft(c.Children[^1], -12 * s);
        Canvas.SetTop(c.Children[^1], -12 * s);
        // Solid dot of diameter 12*s, centred on the origin.
        c.Children.Add(new Ellipse { Width = 12 * s, Height = 12 * s, Fill = Brushes.Black, Stroke = Brushes.Black, StrokeThickness = 1 });
        Canvas.SetLeft(c.Children[^1], -6 * s);
        Canvas.SetTop(c.Children[^1], -6 * s);
        return c;
    }

    private UIElement CreateTestPointBody(double s)
    {
        var c = new Canvas();
        // Red dot of 8*s centred on the origin. The stem starts at its bottom edge (y=4*s) and
        // runs down to y=15*s.
        c.Children.Add(new Ellipse { Width = 8 * s, Height = 8 * s, Fill = Brushes.Red, Stroke = Brushes.Black, StrokeThickness = 1 });
        Canvas.SetLeft(c.Children[^1], -4 * s);
        Canvas.SetTop(c.Children[^1], -4 * s);
        c.Children.Add(new Line { X1 = 0, Y1 = 4 * s, X2 = 0, Y2 = 15 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
        return c;
    }

    private UIElement CreateLooseEndBody(double s)
    {
        var c = new Canvas();
        // Both terminal colours come from the RGB overload of GetCachedBrush, not from the symbol.
        var terminalBrush = GetCachedBrush(0xD8, 0x9A, 0x62);
        var terminalBorder = GetCachedBrush(0x8B, 0x5A, 0x2B);

        // The strain relief spans x=-14*s to -4*s. Its corner radius is not scaled, while the
        // terminal's is.
        var strain = new Rectangle { Width = 10 * s, Height = 8 * s, Fill = Brushes.Black, Stroke = Brushes.Black, StrokeThickness = 1, RadiusX = 1.5, RadiusY = 1.5 };
        Canvas.SetLeft(strain, -14 * s);
        Canvas.SetTop(strain, -4 * s);
        c.Children.Add(strain);

        // The terminal spans x=-4*s to 18*s. Its radius equals half its height, which gives it
        // fully rounded ends.
        var terminal = new Rectangle { Width = 22 * s, Height = 5 * s, Fill = terminalBrush, Stroke = terminalBorder, StrokeThickness = 1, RadiusX = 2.5 * s, RadiusY = 2.5 * s };
        Canvas.SetLeft(terminal, -4 * s);
        Canvas.SetTop(terminal, -2.5 * s);
        c.Children.Add(terminal);

        // Thin centre line along y=0 from the origin to 14*s, drawn over the terminal in the
        // border colour.
        c.Children.Add(new Line { X1 = 0, Y1 = 0, X2 = 14 * s, Y2 = 0, Stroke = terminalBorder, StrokeThickness = 0.8 });
        return c;
    }
}
