/*
 * Builds the drawable bodies of schematic symbols: crimp terminals in several styles, and artwork
 * given as strokes and text labels. CreateRingTerminalBody returns an unsized Canvas whose origin
 * is the symbol's anchor, so its children sit at negative as well as positive coordinates, all
 * scaled by s. Most vector styles first call a local helper that draws a barrel and crimp starting
 * at -20*s and returns the x where the style's own body begins. Two styles place a bitmap rotated
 * -90 degrees instead. ArcPoint turns an angle into canvas coordinates for the arc figures, and
 * CreateImportedArtworkBody scales stroke polylines and centred labels by s, hiding pin labels
 * when _showPinNumbers is off.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using IxdeLor.Models;

namespace IxdeLor.Views
{
    public partial class SchematicCanvas : UserControl
    {
        /// <summary>
        /// s multiplies every length, so s = 1 gives coordinates in the units used below. isFlipped
        /// only changes the two bitmap styles; the vector styles are always drawn with the wire on
        /// the left and the tip on the right.
        /// </summary>
        private UIElement CreateRingTerminalBody(double s, RingTerminalStyle style, bool isFlipped = false)
        {
            var c = new Canvas();
            // Stroke width stays fixed at 2 for every s, so outlines do not thicken as the symbol
            // grows.
            double sw = 2.0;
            // Light gray fill (221, 221, 221) shared by every metal part; the crimp sleeve and the
            // plug bodies use white instead.
            var lightGray = GetCachedBrush(221, 221, 221);

            // Barrel + crimp with black outline — on the far left, wire extends away
            double DrawBarrelAndCrimp(double barrelLeft)
            {
                // Barrel is 8s by 7s and the crimp is 5s by 8s, both centred on y = 0. Example
                // with s = 1 and barrelLeft = -20: the barrel spans -20..-12, the crimp spans
                // -12..-7, and -7 is returned.
                double barrelLen = 8 * s;
                double barrelH = 7 * s;
                var barrel = new Rectangle
                {
                    Width = barrelLen, Height = barrelH,
                    Stroke = Brushes.Black, StrokeThickness = sw, Fill = lightGray,
                    RadiusX = 1.5, RadiusY = 1.5
                };
                Canvas.SetLeft(barrel, barrelLeft);
                // Setting Top to minus half the height centres the shape on the x axis, which
                // every style below relies on.
                Canvas.SetTop(barrel, -barrelH / 2);
                c.Children.Add(barrel);

                double crimpLeft = barrelLeft + barrelLen;
                double crimpLen = 5 * s;
                double crimpH = 8 * s;
                var crimp = new Rectangle
                {
                    Width = crimpLen, Height = crimpH,
                    Stroke = Brushes.Black, StrokeThickness = sw, Fill = Brushes.White
                };
                Canvas.SetLeft(crimp, crimpLeft);
                Canvas.SetTop(crimp, -crimpH / 2);
                c.Children.Add(crimp);

                // Three ridge lines at the quarter points of the crimp; with s = 1 and crimpLeft =
                // -12 they fall at x = -10.75, -9.5 and -8.25.
                for (int i = 1; i <= 3; i++)
                {
                    double lx = crimpLeft + i * (crimpLen / 4.0);
                    c.Children.Add(new Line
                    {
                        X1 = lx, Y1 = -crimpH / 2,
                        X2 = lx, Y2 = crimpH / 2,
                        Stroke = Brushes.Black, StrokeThickness = 0.8
                    });
                }

                // Callers start their body at this right edge of the crimp, so changing the barrel
                // or crimp sizes moves every style's body.
                return crimpLeft + crimpLen;
            }

            switch (style)
            {
                // Half-ring: barrel+crimp on the LEFT, partial ring on the RIGHT.
                case RingTerminalStyle.HalfRing:
                {
                    // With the shared call, barrelRight is -7s. The neck is a closed quadrilateral
                    // that widens from a height of 7s at the crimp end to 12s at x = outerR -
                    // innerR + 1s = 7s.
                    double barrelRight = DrawBarrelAndCrimp(-20 * s);
                    double outerR = 14 * s;
                    double innerR = 8 * s;
                    double straightTop = -3.5 * s;
                    double straightBot = 3.5 * s;
                    double arcTop = -6 * s;
                    double arcBot = 6 * s;

                    // Neck from the crimp end out to the ring
                    var halfRingOuter = new PathFigure { StartPoint = new Point(barrelRight, straightTop), IsClosed = true, IsFilled = true };
                    halfRingOuter.Segments.Add(new LineSegment(new Point(outerR - innerR + 1 * s, arcTop), true));
                    halfRingOuter.Segments.Add(new LineSegment(new Point(outerR - innerR + 1 * s, arcBot), true));
                    halfRingOuter.Segments.Add(new LineSegment(new Point(barrelRight, straightBot), true));
                    c.Children.Add(new Path
                    {
                        Stroke = Brushes.Black, StrokeThickness = sw, Fill = lightGray,
                        Data = new PathGeometry(new[] { halfRingOuter })
                    });

                    // Outer half arc (right side)
                    double arcOuterR = innerR;
                    // The ring band is centred at (outerR, 0) = (14s, 0), with outer radius innerR
                    // (8s) and inner radius 4s. It runs from -120 to +120 degrees through the
                    // right side, so it opens to the left toward the neck. Example with s = 1: it
                    // starts at (10, -6.93), sweeps clockwise through (22, 0) to (10, 6.93), steps
                    // in to (12, 3.46), and returns counterclockwise through (18, 0).
                    double arcInnerW = 4 * s;
                    var outerArc = new PathFigure { StartPoint = ArcPoint(outerR, 0, arcOuterR, -120), IsClosed = true, IsFilled = true };
                    // Large-arc is true because the sweep is 240 degrees; with false, WPF would
                    // draw the short 120-degree arc across the open side.
                    outerArc.Segments.Add(new ArcSegment(ArcPoint(outerR, 0, arcOuterR, 120), new Size(arcOuterR, arcOuterR), 0, true, SweepDirection.Clockwise, true));
                    outerArc.Segments.Add(new LineSegment(ArcPoint(outerR, 0, arcInnerW, 120), true));
                    outerArc.Segments.Add(new ArcSegment(ArcPoint(outerR, 0, arcInnerW, -120), new Size(arcInnerW, arcInnerW), 0, true, SweepDirection.Counterclockwise, true));
                    c.Children.Add(new Path
                    {
                        Stroke = Brushes.Black, StrokeThickness = sw, Fill = lightGray,
                        Data = new PathGeometry(new[] { outerArc })
                    });
                    break;
                }

                // Fork: two prongs rightward from barrel+crimp, with a notch between them
                case RingTerminalStyle.Fork:
                {
                    // One closed outline draws both prongs. It runs from the crimp end at -7s,
                    // widening to 16s tall at x = 22s, with a notch 8s deep and 4s tall (stubBotY)
                    // cut in from the tip at y = -2s..2s.
                    double barrelRightF = DrawBarrelAndCrimp(-20 * s);
                    double forkTipX = 22 * s; // wide part of fork
                    double stubBotY = 4 * s;

                    // Start at top of crimp end → go right to wide tip → notch → close
                    var forkProng = new PathFigure { StartPoint = new Point(barrelRightF, -3.5 * s), IsClosed = true, IsFilled = true };
                    forkProng.Segments.Add(new LineSegment(new Point(forkTipX, -8 * s), true));
                    // stubBotY / 2 sets the notch's half-height; each prong spans from ±8s to ±2s
                    // at the tip.
                    forkProng.Segments.Add(new LineSegment(new Point(forkTipX, -stubBotY / 2), true));
                    // Notch: go left a bit then continue
                    forkProng.Segments.Add(new LineSegment(new Point(forkTipX - 8 * s, -stubBotY / 2), true));
                    forkProng.Segments.Add(new LineSegment(new Point(forkTipX - 8 * s, stubBotY / 2), true));
                    forkProng.Segments.Add(new LineSegment(new Point(forkTipX, stubBotY / 2), true));
                    forkProng.Segments.Add(new LineSegment(new Point(forkTipX, 8 * s), true));
                    forkProng.Segments.Add(new LineSegment(new Point(barrelRightF, 3.5 * s), true));

                    c.Children.Add(new Path
                    {
                        Stroke = Brushes.Black, StrokeThickness = sw, Fill = lightGray,
                        Data = new PathGeometry(new[] { forkProng })
                    });
                    break;
                }

                // Hook: J-shaped — rightward from barrel+crimp, curving down
                case RingTerminalStyle.Hook:
                {
                    // The straight part runs from the crimp end at -7s to x = 8s and tapers from
                    // 7s to 6s tall. That end is exactly where the hook arc starts.
                    double barrelRightH = DrawBarrelAndCrimp(-20 * s);

                    // Straight rightward section from barrel end
                    var straightH = new PathFigure { StartPoint = new Point(barrelRightH, -3.5 * s), IsClosed = true, IsFilled = true };
                    straightH.Segments.Add(new LineSegment(new Point(8 * s, -3 * s), true));
                    straightH.Segments.Add(new LineSegment(new Point(8 * s, 3 * s), true));
                    straightH.Segments.Add(new LineSegment(new Point(barrelRightH, 3.5 * s), true));
                    c.Children.Add(new Path
                    {
                        Stroke = Brushes.Black, StrokeThickness = sw, Fill = lightGray,
                        Data = new PathGeometry(new[] { straightH })
                    });

                    double hookR = 14 * s;
                    double hookW = 6 * s;
                    // The hook is an open, unfilled arc of radius 6s about (14s, 0). It starts at
                    // angle 180, which is (8s, 0), the end of the straight part, and runs
                    // clockwise over the top and round the right to angle 60, about (17s, 5.2s).
                    // That sweep is 240 degrees, which is why large-arc is true.
                    var hookArc = new PathFigure { StartPoint = ArcPoint(hookR, 0, hookW, 180), IsFilled = false };
                    hookArc.Segments.Add(new ArcSegment(ArcPoint(hookR, 0, hookW, 60), new Size(hookW, hookW), 0, true, SweepDirection.Clockwise, true));
                    c.Children.Add(new Path
                    {
                        Stroke = Brushes.Black, StrokeThickness = sw * 1.3,
                        Data = new PathGeometry(new[] { hookArc })
                    });
                    break;
                }

                // Blade (Spade): straight paddle rightward from barrel, with a hole
                case RingTerminalStyle.Blade:
                {
                    double barrelRightB = DrawBarrelAndCrimp(-20 * s);
                    // Width is measured back from x = 22s to the crimp end. With the helper
                    // returning -7s, the blade is 29s wide and spans -7s..22s, 10s tall.
                    double stemW = 22 * s - barrelRightB;
                    double stemH = 10 * s;

                    var blade = new Rectangle
                    {
                        Width = stemW, Height = stemH,
                        Stroke = Brushes.Black, StrokeThickness = sw, Fill = lightGray
                    };
                    Canvas.SetLeft(blade, barrelRightB);
                    Canvas.SetTop(blade, -stemH / 2);
                    c.Children.Add(blade);

                    double holeD = 5 * s;
                    var hole = new Ellipse
                    {
                        Width = holeD, Height = holeD,
                        Stroke = Brushes.Black, StrokeThickness = sw, Fill = Brushes.White
                    };
                    // The hole is 5s in diameter, centred at x = 14s on the axis, in the outer
                    // part of the blade.
                    Canvas.SetLeft(hole, 14 * s - holeD / 2);
                    Canvas.SetTop(hole, -holeD / 2);
                    c.Children.Add(hole);
                    break;
                }

                // Pin: narrow straight rod rightward from barrel, pointed end
                case RingTerminalStyle.Pin:
                {
                    double barrelRightP = DrawBarrelAndCrimp(-20 * s);
                    double pinH = 5 * s;
                    double pinW = 24 * s;

                    // The rod stops 4s before pinW so the triangular tip fits. With s = 1 the rod
                    // spans -7..20 at 5 tall, and the tip runs from 20 to the point at (24, 0).
                    var rod = new Rectangle
                    {
                        Width = pinW - 4 * s - barrelRightP, Height = pinH,
                        Stroke = Brushes.Black, StrokeThickness = sw, Fill = lightGray
                    };
                    Canvas.SetLeft(rod, barrelRightP);
                    Canvas.SetTop(rod, -pinH / 2);
                    c.Children.Add(rod);

                    // The tip triangle's base matches the rod height, so the two shapes join
                    // without a step.
                    var point = new PathFigure { StartPoint = new Point(pinW - 4 * s, -pinH / 2), IsClosed = true, IsFilled = true };
                    point.Segments.Add(new LineSegment(new Point(pinW, 0), true));
                    point.Segments.Add(new LineSegment(new Point(pinW - 4 * s, pinH / 2), true));
                    c.Children.Add(new Path
                    {
                        Stroke = Brushes.Black, StrokeThickness = sw, Fill = lightGray,
                        Data = new PathGeometry(new[] { point })
                    });
                    break;
                }

                // Bullet: rounded bar rightward from barrel, with dividers
                case RingTerminalStyle.Bullet:
                {
                    // The bar spans -7s..7s at 8s tall, and the two dividers at thirds fall at
                    // about -2.33s and 2.33s.
                    double barrelRightBu = DrawBarrelAndCrimp(-20 * s);
                    double barW = 14 * s;
                    double barH = 8 * s;

                    var bar = new Rectangle
                    {
                        Width = barW, Height = barH,
                        Stroke = Brushes.Black, StrokeThickness = sw, Fill = lightGray
                    };
                    Canvas.SetLeft(bar, barrelRightBu);
                    Canvas.SetTop(bar, -barH / 2);
                    c.Children.Add(bar);

                    for (int i = 1; i <= 2; i++)
                    {
                        double lx = barrelRightBu + i * (barW / 3.0);
                        c.Children.Add(new Line
                        {
                            X1 = lx, Y1 = -barH / 2,
                            X2 = lx, Y2 = barH / 2,
                            Stroke = Brushes.Black, StrokeThickness = 0.8
                        });
                    }

                    // Width and height are both endCapR, so the cap is a 7s circle. Its left edge
                    // is 1s inside the bar's right end (6s..13s), which rounds off the end.
                    double endCapR = 7 * s;
                    var endCap = new Ellipse
                    {
                        Width = endCapR, Height = endCapR,
                        Stroke = Brushes.Black, StrokeThickness = sw, Fill = lightGray
                    };
                    Canvas.SetLeft(endCap, barrelRightBu + barW - 1 * s);
                    Canvas.SetTop(endCap, -endCapR / 2);
                    c.Children.Add(endCap);
                    break;
                }

                // Butt connector: two mirrored bodies joining two cables, with a sleeve in the middle
                case RingTerminalStyle.Butt:
                {
                    // The butt connector does not use the shared helper. Its parts are laid out
                    // symmetrically about x = 0 so the two wire ends meet at the centre.
                    double barrelLen = 7 * s;
                    double crimpLen = 7 * s;
                    double plugW = 4 * s;
                    double overlayH = 18 * s;
                    double lockH = 9 * s;

                    // ── Left body ──
                    // Barrel
                    var barrelB = new Rectangle
                    {
                        Width = barrelLen, Height = crimpLen,
                        Stroke = Brushes.Black, StrokeThickness = sw, Fill = lightGray,
                        RadiusX = 1.5, RadiusY = 1.5
                    };
                    // Left barrel spans -22s..-15s, and the plug beside it spans -15s..-11s at 8s
                    // tall, one s taller than the barrel.
                    Canvas.SetLeft(barrelB, -22 * s);
                    Canvas.SetTop(barrelB, -crimpLen / 2);
                    c.Children.Add(barrelB);

                    // Plug body (white background)
                    var plugB = new Rectangle
                    {
                        Width = plugW, Height = crimpLen + 1 * s,
                        Stroke = Brushes.Black, StrokeThickness = sw, Fill = Brushes.White
                    };
                    Canvas.SetLeft(plugB, -22 * s + barrelLen);
                    Canvas.SetTop(plugB, -(crimpLen + 1 * s) / 2);
                    c.Children.Add(plugB);

                    // Lines (ridges)
                    for (int i = 1; i <= 2; i++)
                    {
                        // Two ridges at thirds of the plug; with s = 1 they fall at about -13.67
                        // and -12.33.
                        double lx = -22 * s + barrelLen + i * (plugW / 3.0);
                        c.Children.Add(new Line
                        {
                            X1 = lx, Y1 = -(crimpLen + 1 * s) / 2,
                            X2 = lx, Y2 = (crimpLen + 1 * s) / 2,
                            Stroke = Brushes.Black, StrokeThickness = 0.8
                        });
                    }

                    // Overlay
                    double overlayY = -overlayH / 2;
                    // The centre sleeve is 18s wide and 9s tall. overlayY (-9s) is used as its
                    // left edge, so it spans -9s..9s and is centred on the divider at x = 0.
                    var overlayL = new Rectangle
                    {
                        Width = overlayH, Height = lockH,
                        Stroke = Brushes.Black, StrokeThickness = sw, Fill = lightGray
                    };
                    Canvas.SetLeft(overlayL, overlayY);
                    Canvas.SetTop(overlayL, -lockH / 2);
                    c.Children.Add(overlayL);

                    // Divider line
                    c.Children.Add(new Line
                    {
                        X1 = 0, Y1 = -lockH / 2,
                        X2 = 0, Y2 = lockH / 2,
                        Stroke = Brushes.Black, StrokeThickness = 0.8
                    });

                    // ── Right body ──
                    // Plug body (white background)
                    var plugR = new Rectangle
                    {
                        Width = plugW, Height = crimpLen + 1 * s,
                        Stroke = Brushes.Black, StrokeThickness = sw, Fill = Brushes.White
                    };
                    // Right plug spans 11s..15s, mirroring the left plug at -15s..-11s.
                    Canvas.SetLeft(plugR, 22 * s - barrelLen - plugW);
                    Canvas.SetTop(plugR, -(crimpLen + 1 * s) / 2);
                    c.Children.Add(plugR);

                    // Lines
                    for (int i = 1; i <= 2; i++)
                    {
                        double lx = 22 * s - barrelLen - plugW + i * (plugW / 3.0);
                        c.Children.Add(new Line
                        {
                            X1 = lx, Y1 = -(crimpLen + 1 * s) / 2,
                            X2 = lx, Y2 = (crimpLen + 1 * s) / 2,
                            Stroke = Brushes.Black, StrokeThickness = 0.8
                        });
                    }

                    // Barrel
                    var barrelR = new Rectangle
                    {
                        Width = barrelLen, Height = crimpLen,
                        Stroke = Brushes.Black, StrokeThickness = sw, Fill = lightGray,
                        RadiusX = 1.5, RadiusY = 1.5
                    };
                    // Right barrel spans 15s..22s, mirroring the left one.
                    Canvas.SetLeft(barrelR, 22 * s - barrelLen);
                    Canvas.SetTop(barrelR, -crimpLen / 2);
                    c.Children.Add(barrelR);
                    break;
                }

                // Earth/Ground Lug: image, mirrored and moved to the other side when flipped
                case RingTerminalStyle.EarthGroundLug:
                {
                    // When no image is available, nothing is added and the empty canvas is
                    // returned.
                    var earthImg = GetEarthGroundLugImage();
                    if (earthImg != null)
                    {
                        double w = 30 * s;
                        // Height follows the bitmap's aspect ratio. After the -90 degree rotation
                        // the image's on-screen width is h and its height is w.
                        double h = w * ((double)earthImg.PixelHeight / earthImg.PixelWidth);
                        // Places the rotated image so its outer edge sits at 30s, or at -30s when
                        // flipped. Example with a 100×50 bitmap and s = 1: w = 30 and h = 15.
                        // centerX is 22.5, so the image spans x 15..30; flipped, centerX is -22.5
                        // and it spans -30..-15.
                        double centerX = isFlipped ? -30 * s + h / 2 : 30 * s - h / 2;

                        var transform = new TransformGroup();
                        transform.Children.Add(new RotateTransform(-90));
                        if (isFlipped)
                        {
                            // The scale comes after the rotation in the group, so it mirrors the
                            // already-rotated image horizontally on screen.
                            transform.Children.Add(new ScaleTransform(-1, 1));
                        }

                        var img = new CanvasImage
                        {
                            Source = earthImg,
                            Width = w,
                            Height = h,
                            RenderTransformOrigin = new Point(0.5, 0.5),
                            RenderTransform = transform
                        };
                        Canvas.SetLeft(img, centerX - w / 2);
                        Canvas.SetTop(img, -h / 2);
                        c.Children.Add(img);
                    }
                    break;
                }

                // Default: use Ring Terminal image, mirrored when flipped
                default:
                {
                    // Every style not handled above falls back to this bitmap. It is centred on
                    // the origin, with no flip offset, unlike the earth lug.
                    var ringImg = GetRingTerminalImage();
                    if (ringImg != null)
                    {
                        // Width before rotation is 44s, so the rotated image stands 44s tall and h
                        // wide around the origin.
                        double w = 44 * s;
                        double h = w * ((double)ringImg.PixelHeight / ringImg.PixelWidth);

                        var transform = new TransformGroup();
                        transform.Children.Add(new RotateTransform(-90));
                        if (isFlipped)
                        {
                            transform.Children.Add(new ScaleTransform(-1, 1));
                        }

                        var img = new CanvasImage
                        {
                            Source = ringImg,
                            Width = w,
                            Height = h,
                            RenderTransformOrigin = new Point(0.5, 0.5),
                            RenderTransform = transform
                        };
                        Canvas.SetLeft(img, -w / 2);
                        Canvas.SetTop(img, -h / 2);
                        c.Children.Add(img);
                    }
                    break;
                }
            }

            return c;
        }

        /// <summary>
        /// Angles are in degrees. Because canvas y grows downward, increasing angles turn clockwise
        /// on screen, which matches the SweepDirection choices above. Example: ArcPoint(14, 0, 8,
        /// -120) gives (10, -6.93).
        /// </summary>
        private static Point ArcPoint(double cx, double cy, double radius, double angleDeg)
        {
            double a = angleDeg * Math.PI / 180.0;
            return new Point(cx + radius * Math.Cos(a), cy + radius * Math.Sin(a));
        }

        /// <summary>
        /// Artwork coordinates are multiplied by s with no offset, so the artwork's own origin
        /// becomes the symbol anchor.
        /// </summary>
        private UIElement CreateImportedArtworkBody(ImportedSymbolArtwork artwork, double s)
        {
            var root = new Canvas();

            foreach (var stroke in artwork.Strokes)
            {
                // A stroke with zero or one point cannot form a segment and is skipped.
                if (stroke.Points.Count < 2)
                    continue;

                // Each stroke becomes one polyline figure. Closed adds the closing edge, and a
                // figure is fillable only when the stroke names a fill.
                var geometry = new PathFigure
                {
                    StartPoint = new Point(stroke.Points[0].X * s, stroke.Points[0].Y * s),
                    IsClosed = stroke.Closed,
                    IsFilled = stroke.Fill != null
                };

                foreach (var point in stroke.Points.Skip(1))
                {
                    geometry.Segments.Add(new LineSegment(new Point(point.X * s, point.Y * s), true));
                }

                root.Children.Add(new System.Windows.Shapes.Path
                {
                    Stroke = System.Windows.Media.Brushes.Black,
                    StrokeThickness = Math.Max(0.5, stroke.Width * s),
                    StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                    Fill = stroke.Fill == null
                        ? null
                        : stroke.Fill == "background"
                            ? System.Windows.Media.Brushes.White
                            : System.Windows.Media.Brushes.Black,
                    Data = new PathGeometry(new[] { geometry })
                });
            }

            foreach (var label in artwork.Labels)
            {
                // Pin-number labels are only rendered when pin numbers are shown
                if (label.PinLabel && !_showPinNumbers)
                {
                    continue;
                }

                var text = new CanvasText
                {
                    Text = label.Text,
                    FontSize = Math.Max(1, label.Size * s),
                    FontFamily = FontCache.Get("Ubuntu Mono"),
                    Foreground = System.Windows.Media.Brushes.Black
                };
                // DesiredSize stays zero until Measure runs. Measuring with unlimited space before
                // the text is in the tree gives its natural size, which the next lines use to
                // centre it on its position.
                text.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                double measuredW = text.DesiredSize.Width;
                double measuredH = text.DesiredSize.Height;

                // Subtracting half the measured size centres the text on the label position rather
                // than placing its top-left corner there.
                Canvas.SetLeft(text, label.Position.X * s - measuredW / 2);
                Canvas.SetTop(text, label.Position.Y * s - measuredH / 2);
                
                // Rotations within 0.01 degrees of zero are skipped. Rotation is about the text's
                // centre, so a rotated label stays centred on the same point.
                if (Math.Abs(label.Rotation) > 0.01)
                {
                    text.RenderTransformOrigin = new Point(0.5, 0.5);
                    text.RenderTransform = new RotateTransform(label.Rotation);
                }
                
                root.Children.Add(text);
            }

            return root;
        }
    }
}
