/*
 * Builds each schematic symbol as a new WPF Canvas of Line, Ellipse, Polygon and Rectangle
 * children laid out around the canvas origin. Every coordinate is multiplied by the scale factor
 * s, while stroke thicknesses stay fixed. No method touches shared state, so each call returns an
 * independent element for the caller to place. The canvas has no size of its own, so children at
 * negative coordinates extend up and left of where it is placed. White-filled shapes are added
 * before the strokes or text meant to appear over them, because later children draw on top.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;

namespace IxdeLor.Views
{
    /// <summary>
    /// SchematicCanvas partial class: per-component-type vector drawing helpers.
    /// Each method produces the canonical schematic body for one electronic
    /// primitive (Ground, Power, Battery, BJT, MOSFET, Switch, Pushbutton, Relay).
    /// </summary>
    public partial class SchematicCanvas
    {
        /// <summary>
        /// Draws a stem from (0, -15s) down to the origin, then three bars narrowing from 24s to
        /// 16s to 8s wide, spaced 4s apart below it. With s = 2 the stem starts at y = -30 and the
        /// last bar sits at y = 16.
        /// </summary>
        private UIElement CreateGroundBody(double s)
        {
            var canvas = new Canvas();
            canvas.Children.Add(new Line { X1 = 0, Y1 = -15 * s, X2 = 0, Y2 = 0, Stroke = Brushes.Black, StrokeThickness = 2 });
            canvas.Children.Add(new Line { X1 = -12 * s, Y1 = 0, X2 = 12 * s, Y2 = 0, Stroke = Brushes.Black, StrokeThickness = 2 });
            canvas.Children.Add(new Line { X1 = -8 * s, Y1 = 4 * s, X2 = 8 * s, Y2 = 4 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            canvas.Children.Add(new Line { X1 = -4 * s, Y1 = 8 * s, X2 = 4 * s, Y2 = 8 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            return canvas;
        }
        /// <summary>
        /// Mirrors the ground stem: the stem runs down from the origin to y = 15s, and a 20s-wide
        /// bar caps it at the origin, drawn 3 units thick so it reads heavier than the 2-unit stem.
        /// </summary>
        private UIElement CreatePowerBody(double s)
        {
            var canvas = new Canvas();
            canvas.Children.Add(new Line { X1 = 0, Y1 = 0, X2 = 0, Y2 = 15 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            canvas.Children.Add(new Line { X1 = -10 * s, Y1 = 0, X2 = 10 * s, Y2 = 0, Stroke = Brushes.Black, StrokeThickness = 3 });
            return canvas;
        }

        /// <summary>
        /// Two leads stop 10s apart around the origin and reach out to x = ±30s. The tall 24s plate
        /// sits at x = -5s and the short, thicker 12s plate at x = 5s, at the lead ends.
        /// </summary>
        private UIElement CreateBatteryBody(double s)
        {
            var canvas = new Canvas();
            canvas.Children.Add(new Line { X1 = -30 * s, Y1 = 0, X2 = -5 * s, Y2 = 0, Stroke = Brushes.Black, StrokeThickness = 2 });
            canvas.Children.Add(new Line { X1 = 5 * s, Y1 = 0, X2 = 30 * s, Y2 = 0, Stroke = Brushes.Black, StrokeThickness = 2 });
            canvas.Children.Add(new Line { X1 = -5 * s, Y1 = -12 * s, X2 = -5 * s, Y2 = 12 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            canvas.Children.Add(new Line { X1 = 5 * s, Y1 = -6 * s, X2 = 5 * s, Y2 = 6 * s, Stroke = Brushes.Black, StrokeThickness = 3 });
            // No Canvas.SetLeft or SetTop is called for the plus sign, so its top-left takes the
            // canvas default position at the origin; only its font size scales with s.
            canvas.Children.Add(new CanvasText { Text = "+", FontSize = 10 * s, Foreground = Brushes.Black });
            return canvas;
        }

        /// <summary>
        /// Both polarities share the circle, base lead, base bar and the collector and emitter
        /// legs; only the arrowhead differs. The collector ends at (8s, -22s), the emitter at (8s,
        /// 22s) and the base lead at x = -30s.
        /// </summary>
        private UIElement CreateTransistorBody(double s, bool isNPN)
        {
            var canvas = new Canvas();
            // The circle is added first and filled white, so the lines added after it draw on top
            // of the fill instead of being hidden.
            canvas.Children.Add(new Ellipse { Width = 30 * s, Height = 30 * s, Stroke = Brushes.Black, StrokeThickness = 2, Fill = Brushes.White });
            // An Ellipse is laid out from its top-left corner, so shifting it by half its 30s size
            // centres it on the origin; the last-child index addresses the ellipse just added.
            Canvas.SetLeft(canvas.Children[canvas.Children.Count - 1], -15 * s);
            Canvas.SetTop(canvas.Children[canvas.Children.Count - 1], -15 * s);
            canvas.Children.Add(new Line { X1 = -30 * s, Y1 = 0, X2 = -8 * s, Y2 = 0, Stroke = Brushes.Black, StrokeThickness = 2 });
            canvas.Children.Add(new Line { X1 = -8 * s, Y1 = -10 * s, X2 = -8 * s, Y2 = 10 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            // Collector diagonal from the base bar up to (8s, -15s), followed by its vertical leg;
            // the emitter pair below mirrors it in y.
            canvas.Children.Add(new Line { X1 = -8 * s, Y1 = -6 * s, X2 = 8 * s, Y2 = -15 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            canvas.Children.Add(new Line { X1 = 8 * s, Y1 = -15 * s, X2 = 8 * s, Y2 = -22 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            canvas.Children.Add(new Line { X1 = -8 * s, Y1 = 6 * s, X2 = 8 * s, Y2 = 15 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            canvas.Children.Add(new Line { X1 = 8 * s, Y1 = 15 * s, X2 = 8 * s, Y2 = 22 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            // The emitter arrow points out along the emitter line for NPN and back toward the base for PNP.
            var arrowTip = isNPN ? new Point(8 * s, 15 * s) : new Point(2.8 * s, 12.1 * s);
            // Swapping tip and back reverses the arrow without moving it: both points lie on the
            // emitter diagonal from (-8s, 6s) to (8s, 15s), about 6s apart.
            var arrowBack = isNPN ? new Point(2.8 * s, 12.1 * s) : new Point(8 * s, 15 * s);
            // The two base corners are arrowBack offset by ±(1.5s, -2.6s), a step roughly
            // perpendicular to the emitter slope of 9/16, giving a base about 6s wide. For NPN at
            // s = 1 the triangle is (8, 15), (1.3, 14.7), (4.3, 9.5).
            canvas.Children.Add(new Polygon { Points = new PointCollection { arrowTip, new Point(arrowBack.X - 1.5 * s, arrowBack.Y + 2.6 * s), new Point(arrowBack.X + 1.5 * s, arrowBack.Y - 2.6 * s) }, Fill = Brushes.Black });
            return canvas;
        }

        /// <summary>
        /// Drain and source leads end at (10s, -22s) and (10s, 22s), and the gate lead at x = -30s.
        /// The gate bar at x = -10s stays 4s left of the channel, so the two never touch.
        /// </summary>
        private UIElement CreateMOSFETBody(double s)
        {
            var canvas = new Canvas();
            // Gate lead (horizontal, left)
            canvas.Children.Add(new Line { X1 = -30 * s, Y1 = 0, X2 = -10 * s, Y2 = 0, Stroke = Brushes.Black, StrokeThickness = 2 });
            // Gate-vertical bar
            canvas.Children.Add(new Line { X1 = -10 * s, Y1 = -12 * s, X2 = -10 * s, Y2 = 12 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            // Channel (vertical, 3 segments)
            canvas.Children.Add(new Line { X1 = -6 * s, Y1 = -12 * s, X2 = -6 * s, Y2 = -5 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            // The channel segments leave 3s gaps at y -5s..-2s and 2s..5s; this middle segment
            // connects to no lead.
            canvas.Children.Add(new Line { X1 = -6 * s, Y1 = -2 * s, X2 = -6 * s, Y2 = 2 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            canvas.Children.Add(new Line { X1 = -6 * s, Y1 = 5 * s, X2 = -6 * s, Y2 = 12 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            // Drain horizontal
            canvas.Children.Add(new Line { X1 = -6 * s, Y1 = -8 * s, X2 = 10 * s, Y2 = -8 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            // The drain horizontal at y = -8s meets the top channel segment (y -12s..-5s), and the
            // source at y = 8s meets the bottom one (5s..12s). Each then turns vertical out to
            // ±22s.
            canvas.Children.Add(new Line { X1 = 10 * s, Y1 = -8 * s, X2 = 10 * s, Y2 = -22 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            // Source horizontal
            canvas.Children.Add(new Line { X1 = -6 * s, Y1 = 8 * s, X2 = 10 * s, Y2 = 8 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            canvas.Children.Add(new Line { X1 = 10 * s, Y1 = 8 * s, X2 = 10 * s, Y2 = 22 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            return canvas;
        }

        /// <summary>
        /// The blade rises from the pin 1 dot at (-10s, 0) to (10s, -10s), so it ends 10s above the
        /// pin 2 dot and the contact is drawn open.
        /// </summary>
        private UIElement CreateSwitchBody(double s)
        {
            var canvas = new Canvas();
            // Pin 1 lead (left) and pivot dot
            canvas.Children.Add(new Line { X1 = -30 * s, Y1 = 0, X2 = -10 * s, Y2 = 0, Stroke = Brushes.Black, StrokeThickness = 2 });
            canvas.Children.Add(new Ellipse { Width = 6 * s, Height = 6 * s, Fill = Brushes.Black });
            // A 6s dot shifted by -13s and -3s is centred on (-10s, 0), the inner end of the pin 1
            // lead.
            Canvas.SetLeft(canvas.Children[canvas.Children.Count - 1], -13 * s);
            Canvas.SetTop(canvas.Children[canvas.Children.Count - 1], -3 * s);
            // Blade line (diagonal)
            canvas.Children.Add(new Line { X1 = -10 * s, Y1 = 0, X2 = 10 * s, Y2 = -10 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            // Pin 2 contact dot
            canvas.Children.Add(new Ellipse { Width = 6 * s, Height = 6 * s, Fill = Brushes.Black });
            // A left offset of 7s centres this dot on (10s, 0), where the pin 2 lead starts.
            Canvas.SetLeft(canvas.Children[canvas.Children.Count - 1], 7 * s);
            Canvas.SetTop(canvas.Children[canvas.Children.Count - 1], -3 * s);
            // Pin 2 lead (right)
            canvas.Children.Add(new Line { X1 = 10 * s, Y1 = 0, X2 = 30 * s, Y2 = 0, Stroke = Brushes.Black, StrokeThickness = 2 });
            return canvas;
        }

        /// <summary>
        /// Uses the same pins, dots and lever geometry as the switch symbol, with a plunger added
        /// above the lever.
        /// </summary>
        private UIElement CreatePushbuttonBody(double s)
        {
            var canvas = new Canvas();
            // Leading pin 1 (left)
            canvas.Children.Add(new Line { X1 = -30 * s, Y1 = 0, X2 = -10 * s, Y2 = 0, Stroke = Brushes.Black, StrokeThickness = 2 });
            canvas.Children.Add(new Ellipse { Width = 6 * s, Height = 6 * s, Fill = Brushes.Black });
            Canvas.SetLeft(canvas.Children[canvas.Children.Count - 1], -13 * s);
            Canvas.SetTop(canvas.Children[canvas.Children.Count - 1], -3 * s);
            // Lever (diagonal)
            canvas.Children.Add(new Line { X1 = -10 * s, Y1 = 0, X2 = 10 * s, Y2 = -10 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            // Plunger stem and cap
            canvas.Children.Add(new Line { X1 = 0, Y1 = -5 * s, X2 = 0, Y2 = -12 * s, Stroke = Brushes.Black, StrokeThickness = 1 });
            // The stem above starts at (0, -5s), the midpoint of the lever from (-10s, 0) to (10s,
            // -10s), so it appears attached to it; this 8s cap closes it at y = -12s.
            canvas.Children.Add(new Line { X1 = -4 * s, Y1 = -12 * s, X2 = 4 * s, Y2 = -12 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            // Pin 2 contact dot and lead (right)
            canvas.Children.Add(new Ellipse { Width = 6 * s, Height = 6 * s, Fill = Brushes.Black });
            Canvas.SetLeft(canvas.Children[canvas.Children.Count - 1], 7 * s);
            Canvas.SetTop(canvas.Children[canvas.Children.Count - 1], -3 * s);
            canvas.Children.Add(new Line { X1 = 10 * s, Y1 = 0, X2 = 30 * s, Y2 = 0, Stroke = Brushes.Black, StrokeThickness = 2 });
            return canvas;
        }

        /// <summary>
        /// Places the coil box below the origin and the armature and contact above it, joined by a
        /// dashed vertical line at x = 0 from the coil top at y = 5s up to y = -8s.
        /// </summary>
        private UIElement CreateRelayBody(double s, RelayVariant variant)
        {
            var canvas = new Canvas();

            // Coil block
            var coil = new Rectangle { Width = 40 * s, Height = 20 * s, Stroke = Brushes.Black, StrokeThickness = 2, Fill = Brushes.White };
            // The 40s by 20s coil spans x -20s..20s and y 5s..25s, so its vertical centre is y =
            // 15s, the height of both coil pin leads.
            Canvas.SetLeft(coil, -20 * s);
            Canvas.SetTop(coil, 5 * s);
            canvas.Children.Add(coil);

            // The label is added after the white-filled coil so it draws on top of it, at offset
            // (-4s, 8s) inside the box.
            var coilText = new CanvasText { Text = "K", FontSize = 10 * s, Foreground = Brushes.Black };
            Canvas.SetLeft(coilText, -4 * s);
            Canvas.SetTop(coilText, 8 * s);
            canvas.Children.Add(coilText);

            // Coil pins
            canvas.Children.Add(new Line { X1 = -30 * s, Y1 = 15 * s, X2 = -20 * s, Y2 = 15 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            // Mirrors the left coil pin, running from the coil edge at x = 20s out to 30s, so both
            // coil pins end at x = ±30s.
            canvas.Children.Add(new Line { X1 = 20 * s, Y1 = 15 * s, X2 = 30 * s, Y2 = 15 * s, Stroke = Brushes.Black, StrokeThickness = 2 });

            // Movable armature
            canvas.Children.Add(new Line { X1 = -10 * s, Y1 = 0, X2 = -10 * s, Y2 = -15 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            // The armature rises at x = -10s from y = 0 to y = -15s, then swings to (10s, -22s),
            // ending 7s above the contact dot.
            canvas.Children.Add(new Line { X1 = -10 * s, Y1 = -15 * s, X2 = 10 * s, Y2 = -22 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            canvas.Children.Add(new Ellipse { Width = 4 * s, Height = 4 * s, Fill = Brushes.Black });
            // A 4s dot offset by (8s, -17s) is centred on (10s, -15s), the lower end of the
            // contact line that follows.
            Canvas.SetLeft(canvas.Children[canvas.Children.Count - 1], 8 * s);
            Canvas.SetTop(canvas.Children[canvas.Children.Count - 1], -17 * s);

            // NO contact
            canvas.Children.Add(new Line { X1 = 10 * s, Y1 = -15 * s, X2 = 10 * s, Y2 = -25 * s, Stroke = Brushes.Black, StrokeThickness = 2 });

            // Dashed mid-line separator
            canvas.Children.Add(new Line { X1 = 0, Y1 = 5 * s, X2 = 0, Y2 = -8 * s, Stroke = Brushes.Black, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 2 } });

            // The separator's dash pattern of 3, 2 is measured in stroke thicknesses, so at
            // thickness 1 it gives 3-unit dashes and 2-unit gaps whatever the value of s.
            return canvas;
        }
    }
}
