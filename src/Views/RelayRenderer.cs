using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;

namespace IxdeLor.Views;

/// <summary>
/// Renders a relay symbol for a formboard sheet:
/// - A rectangular BODY BOUNDARY drawn once around all pole rows.
/// - Per pole row, a COMMON pin stub enters from the left and ends in an
///   outline contact circle inside the box.
/// - The throw contacts (NO / NC) sit inside the right boundary as outline
///   circles, each with a stub running out to its pin on the right.
/// - For multi-pole relays a dashed vertical line links the poles.
/// - The coil box sits below the boundary, linked to it by a dashed vertical
///   line, with its lead stubs left and right (and below for dual coils).
///
/// All pin positions are emitted in unscaled coordinates and become the
/// template's pin centres; drawn shapes use the same coordinates times scale.
/// </summary>
public static class RelayRenderer
{
    /// <summary>
    /// BoxWidth must stay equal to BoxRightX - BoxLeftX (40 - -40 = 80). The rectangle takes its
    /// width from BoxWidth, but every contact and stub position comes from the two edge constants.
    /// </summary>
    const double BoxWidth  = 80;
    /// <summary>
    /// This is the height of one pole row. The body grows by this much per pole, so a two-pole
    /// relay gets a 72-unit box.
    /// </summary>
    const double PoleHeight = 36;

    /// <summary>Left boundary line X.</summary>
    const double BoxLeftX = -40;
    /// <summary>Right boundary line X.</summary>
    const double BoxRightX =  40;

    /// <summary>Length of the left pin stub outside the boundary line.</summary>
    const double LeftPinStub  = 15;
    /// <summary>Length of the right pin stub outside the boundary line.</summary>
    const double RightPinStub = 15;
    /// <summary>Radius of the contact circles.</summary>
    const double InsideContactR = 3.5;
    /// <summary>Distance from the boundary line to the contact circles inside the box.</summary>
    const double InsideMargin = 10;
    /// <summary>
    /// The dashed link line from the body to the coil spans exactly this gap.
    /// </summary>
    const double CoilToBoxGap = 28;
    const double CoilWidth  = 48;
    const double CoilHeight = 22;
    const double CoilPinStub = 12;

    public class Layout
    {
        public UIElement Body { get; set; } = new Canvas();
        public List<TemplatePin> Pins { get; set; } = new();
        public Size   NaturalSize   { get; set; }
        public Rect   NaturalBounds { get; set; }
    }

    public static Layout Build(RelayRecipe recipe, double scale)
    {
        var c = new Canvas();
        var pins = new List<TemplatePin>();
        var stroke = Brushes.Black;
        double sw = 2.0;
        // A PoleCount below 1 still draws one pole, and above 4 draws four. Contact numbering
        // therefore runs from 3 up to at most 14.
        int n = Math.Clamp(recipe.PoleCount, 1, 4);
        // The body is centred on y = 0: for n = 2, boxTop = -36 and boxBot = 36. The canvas origin
        // is the middle of the body, so drawn shapes and NaturalBounds start at negative
        // coordinates.
        double boxTop = -n * PoleHeight / 2;
        double boxBot =  n * PoleHeight / 2;

        // The relay body — a single white-filled black rectangle (not dashed).
        var box = new Rectangle {
            Width  = BoxWidth * scale,
            Height = (boxBot - boxTop) * scale,
            Stroke = stroke,
            StrokeThickness = sw,
            Fill   = Brushes.White
        };
        Canvas.SetLeft(box, BoxLeftX * scale);
        Canvas.SetTop (box, boxTop * scale);
        c.Children.Add(box);

        // Coil sits BELOW the box. Pin stubs and inside contacts run HORIZONTALLY.
        // COMMON and NO/NC pins are on opposite sides, so the coil must be offset
        // vertically to clear the boxBot.
        double coilTop = boxBot + CoilToBoxGap;
        // The coil geometry is worked out before any drawing because the coil pins are registered
        // first. With n = 1: coilTop = 46, coilBot = 68, coilCy = 57.
        double coilBot = coilTop + CoilHeight;
        double coilCy  = (coilTop + coilBot) / 2;
        double coilLeftX  = -CoilWidth / 2;
        double coilRightX =  CoilWidth / 2;

        // Coil lead names:
        // • ISO7588-style: 85 / 86, and 85a for the dual-coil third lead.
        // • Otherwise: 1 (left coil lead), 2 (right coil lead), and 1c for the
        //   dual-coil third lead.
        string pinLead1, pinLead2;
        if (recipe.LabelStyle == RelayPinLabelStyle.ISO7588) {
            pinLead1 = "85";
            pinLead2 = "86";
        } else {
            pinLead1 = "1";
            pinLead2 = "2";
        }
        // Coil pins go into the list before any contact pins. The list always starts with the coil
        // leads, then holds COMMON followed by NO/NC for each pole in order. Their x (-36 and 36
        // for the 48-wide coil) must match the lead stub ends drawn further down.
        pins.Add(new TemplatePin { Name = pinLead1,
            Position = new Point2D(coilLeftX  - CoilPinStub, coilCy),
            Orientation = PinOrientation.Left });
        pins.Add(new TemplatePin { Name = pinLead2,
            Position = new Point2D(coilRightX + CoilPinStub, coilCy),
            Orientation = PinOrientation.Right });
        if (recipe.CoilType == RelayCoilType.DualCoil) {
            pins.Add(new TemplatePin { Name = recipe.LabelStyle == RelayPinLabelStyle.ISO7588 ? "85a" : "1c",
                Position = new Point2D(0, coilBot + CoilPinStub),
                Orientation = PinOrientation.Bottom });
        }

        // Each row centre sits half a row below its row top. For n = 2 the centres are -18 and 18.
        for (int p = 0; p < n; p++)
        {
            double rowCenterY = boxTop + (p + 0.5) * PoleHeight;
            BuildPoleRow(c, pins, recipe, scale,
                         rowCenterY, p, n, stroke, sw);
        }

        // Cross-pole link: a dashed vertical line through the pole rows
        // (purely visual, not annotated).
        if (n > 1)
        {
            // 18 is half of PoleHeight, so the link runs from the first row centre to the last. It
            // has to change if PoleHeight does.
            c.Children.Add(new Line {
                X1 = 0, Y1 = (boxTop + 18) * scale,
                X2 = 0, Y2 = (boxBot - 18) * scale,
                Stroke = stroke, StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 3, 2 }
            });
        }

        // Relay-symbol coil box, BELOW the boundary.
        coilTop = boxBot + CoilToBoxGap;
        coilBot = coilTop + CoilHeight;
        coilCy  = (coilTop + coilBot) / 2;
        var coil = new Rectangle {
            Width  = CoilWidth  * scale,
            Height = CoilHeight * scale,
            Stroke = stroke,
            StrokeThickness = sw,
            Fill   = Brushes.White
        };
        Canvas.SetLeft(coil, -CoilWidth / 2 * scale);
        Canvas.SetTop (coil, coilTop * scale);
        c.Children.Add(coil);

        var kLabel = new TextBlock {
            Text = "K",
            FontSize = 11 * scale,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.Black
        };
        Canvas.SetLeft(kLabel, -6 * scale + 3 * scale);
        Canvas.SetTop (kLabel, coilCy * scale - 7 * scale);
        c.Children.Add(kLabel);

        // Dashed vertical link from the bottom of the body box down to the coil box.
        c.Children.Add(new Line {
            X1 = 0, Y1 = boxBot * scale,
            X2 = 0, Y2 = coilTop * scale,
            Stroke = stroke, StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 3, 2 }
        });

        // Coil lead stubs out both sides of the coil — these end at the coil pins.
        double leadLStartX = coilLeftX  - CoilPinStub;
        double leadLEndX   = coilLeftX;
        double leadRStartX = coilRightX;
        double leadREndX   = coilRightX + CoilPinStub;
        // These stubs end at x = -36 and 36, the same points registered as coil pins. Keep both in
        // step if CoilWidth or CoilPinStub changes.
        c.Children.Add(new Line {
            X1 = leadLStartX * scale, Y1 = coilCy * scale,
            X2 = leadLEndX   * scale, Y2 = coilCy * scale,
            Stroke = stroke, StrokeThickness = sw
        });
        c.Children.Add(new Line {
            X1 = leadRStartX * scale, Y1 = coilCy * scale,
            X2 = leadREndX   * scale, Y2 = coilCy * scale,
            Stroke = stroke, StrokeThickness = sw
        });

        // For a dual coil, a third lead comes out of the bottom of the coil box.
        if (recipe.CoilType == RelayCoilType.DualCoil) {
            c.Children.Add(new Line {
                X1 = 0, Y1 = coilBot * scale,
                X2 = 0, Y2 = (coilBot + CoilPinStub) * scale,
                Stroke = stroke, StrokeThickness = sw
            });
        }

        // Latching: an offset, faintly filled rectangle behind the coil.
        if (recipe.CoilType == RelayCoilType.Latching) {
            var shade = new Rectangle {
                Width = CoilWidth * scale, Height = CoilHeight * scale,
                Stroke = stroke, StrokeThickness = sw,
                Fill = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255))
            };
            // The shade is offset 4 right and 4 down. Its fill alpha of 51 out of 255 is 20%
            // white.
            Canvas.SetLeft(shade, -CoilWidth / 2 * scale + 4 * scale);
            Canvas.SetTop (shade,  (coilTop + 4) * scale);
            // Inserting at the coil's index places the shade earlier in Children. The opaque coil
            // is then drawn over it, and only the offset edge shows.
            c.Children.Insert(c.Children.IndexOf(coil), shade);
        }

        // Bounds are in scaled units, while pins are unscaled. The left contact stubs (-55) reach
        // further than the coil leads (-36), so for a positive scale the width is 110 × scale; the
        // Min only matters if the coil grows wider. With n = 1 and scale 1: x runs from -55 to 55
        // and y from -18 to 68, or to 80 for a dual coil.
        double minX = Math.Min(leadLStartX * scale, (BoxLeftX - LeftPinStub) * scale);
        double maxX = (BoxRightX + RightPinStub) * scale;
        double minY = boxTop * scale;
        double maxY = coilBot * scale;
        if (recipe.CoilType == RelayCoilType.DualCoil)
            maxY = (coilBot + CoilPinStub) * scale;
        Size natural = new Size(maxX - minX, maxY - minY);
        Rect natBounds = new Rect(minX, minY, maxX - minX, maxY - minY);

        return new Layout { Body = c, Pins = pins,
                            NaturalSize   = natural,
                            NaturalBounds = natBounds };
    }

    /// <summary>
    /// Renders one pole row: the COMMON stub on the left and the throw
    /// contacts with their pin stubs on the right.
    /// rowCenterY is unscaled and centred around 0.
    /// </summary>
    static void BuildPoleRow(Canvas c, List<TemplatePin> pins,
                             RelayRecipe recipe, double scale,
                             double rowCenterY, int poleIdx, int totalPoles,
                             Brush stroke, double sw)
    {
        // left stub line: from the COMMON pin outside the box -> contact circle inside the box.
        double contactL = BoxLeftX + InsideMargin;
        // The COMMON stub runs from the pin at x = -55 to the contact centre at x = -30.
        double pinEndL  = BoxLeftX - LeftPinStub;
        c.Children.Add(new Line {
            X1 = pinEndL * scale, Y1 = rowCenterY * scale,
            X2 = contactL * scale, Y2 = rowCenterY * scale,
            Stroke = stroke, StrokeThickness = sw
        });
        // The circle is added after the stub, so it draws on top and its white fill covers the
        // stub's end.
        AddContactCircle(c, contactL, rowCenterY, scale, stroke, sw);
        AddNamedPin(pins, recipe, poleIdx, totalPoles, "COMMON", pinEndL, rowCenterY, PinOrientation.Left);

        // Any throw type not listed here leaves the row with only its COMMON pin.
        switch (recipe.ThrowType)
        {
            case RelayThrowType.SPST_NO:
            {
                // insideX = 30 and outEndX = 55. The arm below stops at (26, row - 8), 4 short of
                // and 8 above the contact, so the contact shows as open.
                double insideX = BoxRightX - InsideMargin;
                double outEndX = BoxRightX + RightPinStub;
                // open arm, angled away from the NO contact
                c.Children.Add(new Line {
                    X1 = contactL * scale, Y1 = rowCenterY * scale,
                    X2 = (insideX - 4) * scale, Y2 = (rowCenterY - 8) * scale,
                    Stroke = stroke, StrokeThickness = sw
                });
                AddContactCircle(c, insideX, rowCenterY, scale, stroke, sw);
                c.Children.Add(new Line {
                    X1 = insideX * scale, Y1 = rowCenterY * scale,
                    X2 = outEndX * scale, Y2 = rowCenterY * scale,
                    Stroke = stroke, StrokeThickness = sw
                });
                AddNamedPin(pins, recipe, poleIdx, totalPoles, "NO",
                            outEndX, rowCenterY, PinOrientation.Right);
                break;
            }
            case RelayThrowType.SPST_NC:
            {
                double insideX = BoxRightX - InsideMargin;
                double outEndX = BoxRightX + RightPinStub;
                // closed arm, straight across to the NC contact
                c.Children.Add(new Line {
                    X1 = contactL * scale, Y1 = rowCenterY * scale,
                    X2 = insideX * scale, Y2 = rowCenterY * scale,
                    Stroke = stroke, StrokeThickness = sw
                });
                AddContactCircle(c, insideX, rowCenterY, scale, stroke, sw);
                c.Children.Add(new Line {
                    X1 = insideX * scale, Y1 = rowCenterY * scale,
                    X2 = outEndX * scale, Y2 = rowCenterY * scale,
                    Stroke = stroke, StrokeThickness = sw
                });
                AddNamedPin(pins, recipe, poleIdx, totalPoles, "NC",
                            outEndX, rowCenterY, PinOrientation.Right);
                break;
            }
            case RelayThrowType.SPDT:
            {
                // Two throw contacts inside the right boundary, one above and one
                // below the row centre, each with its own stub out to a pin on the
                // right. The arm runs diagonally from the common contact towards
                // the upper (NO) contact.
                double bx        = BoxRightX - InsideMargin;
                double outEndX   = BoxRightX + RightPinStub;
                // The throw offset reuses CoilPinStub, so changing the coil lead length also moves
                // the SPDT contacts. At 12 they stay inside the row's half-height of 18, leaving a
                // 12-unit gap between adjacent poles.
                double ySplitTop = rowCenterY - CoilPinStub;  // top throw level
                double ySplitBot = rowCenterY + CoilPinStub;  // bottom throw level

                // diagonal arm towards the top throw contact
                c.Children.Add(new Line {
                    X1 = contactL * scale, Y1 = rowCenterY * scale,
                    X2 = (bx - 4) * scale, Y2 = (ySplitTop + 4) * scale,
                    Stroke = stroke, StrokeThickness = sw
                });
                AddContactCircle(c, bx, ySplitTop, scale, stroke, sw);
                double topOutEndX = outEndX;
                c.Children.Add(new Line {
                    X1 = bx * scale, Y1 = ySplitTop * scale,
                    X2 = topOutEndX * scale, Y2 = ySplitTop * scale,
                    Stroke = stroke, StrokeThickness = sw
                });
                // The upper contact is always NO and the lower one NC. The arm ends at (26, top +
                // 4), next to the upper contact.
                AddNamedPin(pins, recipe, poleIdx, totalPoles, "NO",
                            topOutEndX, ySplitTop, PinOrientation.Right);

                // bottom throw
                AddContactCircle(c, bx, ySplitBot, scale, stroke, sw);
                double botOutEndX = outEndX;
                c.Children.Add(new Line {
                    X1 = bx * scale, Y1 = ySplitBot * scale,
                    X2 = botOutEndX * scale, Y2 = ySplitBot * scale,
                    Stroke = stroke, StrokeThickness = sw
                });
                AddNamedPin(pins, recipe, poleIdx, totalPoles, "NC",
                            botOutEndX, ySplitBot, PinOrientation.Right);
                break;
            }
        }
    }

    /// <summary>
    /// Contact circle drawn as a WHITE-FILL, BLACK-STROKE ellipse centred on
    /// (x, y), so the white fill hides any line passing through its centre.
    /// </summary>
    static void AddContactCircle(Canvas c, double x, double y, double scale, Brush stroke, double sw)
    {
        // The diameter 7 is twice InsideContactR, and the offset by the radius centres the ellipse
        // on (x, y). Both must change together.
        var e = new Ellipse {
            Width  = 7 * scale,
            Height = 7 * scale,
            Stroke = stroke,
            StrokeThickness = sw,
            Fill   = Brushes.White   // hides the centre segment of the wire
        };
        Canvas.SetLeft(e, (x - InsideContactR) * scale);
        Canvas.SetTop (e, (y - InsideContactR) * scale);
        c.Children.Add(e);
    }

    static void AddNamedPin(List<TemplatePin> pins, RelayRecipe recipe,
                            int poleIdx, int totalPoles, string role,
                            double x, double y, PinOrientation orient)
    {
        string name = LabelForRole(recipe, poleIdx, totalPoles, role);
        pins.Add(new TemplatePin { Name = name,
            Position = new Point2D(x, y), Orientation = orient });
    }

    /// <summary>
    /// Pin naming:
    /// •   ISO7588 + single pole: 30 (common), 87 (NO), 87a (NC).
    /// •   Everything else:       3,4,5 / 6,7,8 / ... per pole (common, NO, NC).
    /// </summary>
    static string LabelForRole(RelayRecipe r, int poleIdx, int totalPoles, string role)
    {
        // ISO names apply only to a single pole. A multi-pole ISO relay keeps 85/86 on its coil
        // but gets plain numbers on its contacts. An unknown role is returned unchanged.
        if (r.LabelStyle == RelayPinLabelStyle.ISO7588 && totalPoles == 1)
        {
            return role switch {
                "COMMON" => "30",
                "NO"     => "87",
                "NC"     => "87a",
                _        => role
            };
        }
        // Contacts start at 3 so they never collide with the plain coil leads 1 and 2. Each pole
        // reserves three numbers even with a single throw: an SPST_NO pole 0 uses 3 and 4, leaves
        // 5 unused, and pole 1 starts at 6.
        int baseP = 3 + poleIdx * 3;   // 3,4,5 / 6,7,8 / ...
        return role switch {
            "COMMON" => baseP.ToString(),
            "NO"     => (baseP + 1).ToString(),
            "NC"     => (baseP + 2).ToString(),
            _        => role
        };
    }
}
