/*
 * Builds the WPF elements that draw schematic symbols: custom block outlines in several shapes, a
 * fallback rectangle body, pin markers with optional number labels, and image bodies for connector
 * pin diagrams. Every element is laid out around its local origin (0,0), so the origin of the
 * returned element is the center of the symbol or pin. Connector view bitmaps are decoded once and
 * kept in a static cache keyed by connector id and requested view name, and a cached entry is
 * reused only while the connector's image identity is unchanged. Pin-diagram view and size come
 * from string custom properties parsed with the invariant culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using IxdeLor.Models;
using sysWin = System.Windows;
using Path = System.Windows.Shapes.Path;

namespace IxdeLor.Views;

/// <summary>
/// Interaction logic for SchematicCanvas.xaml
/// </summary>
public partial class SchematicCanvas : UserControl
{
    // ── Symbol / Pin Visual Creation ────────────────────────────────

    private UIElement CreateCustomBlockBody(SymbolInstance symbol, double s)
    {
        // Imported-image artwork (a scanned component) takes precedence over
        // the block-style primitive.
        if (symbol.ImportedArtwork is { } art)
            return CreateImportedArtworkBody(art, s);

        // The returned Canvas has no size of its own, and each shape below sits at negative
        // coordinates so that it is centered on the canvas origin.
        var canvas = new Canvas();
        var size = GetCustomBlockSize(symbol);
        double w = size.Width, h = size.Height;

        var stroke = GetCachedBrush(ColorFromHex(symbol.BodyBorderColor));
        var fill = GetCachedBrush(ColorFromHex(symbol.BodyFillColor));
        double thickness = symbol.BodyBorderWidth;

        // Only the two rectangle cases use this variable; the path cases each build and add their
        // own Path.
        UIElement shape;
        switch (symbol.BlockStyle)
        {
            // A Rectangle is placed by its top-left corner, so shifting it by half its size
            // centers it: w=80, h=40 gives left -40 and top -20, spanning -40..40 by -20..20.
            case BlockStyle.RoundedRectangle:
                shape = new Rectangle
                {
                    Width = w,
                    Height = h,
                    Stroke = stroke,
                    StrokeThickness = thickness,
                    Fill = fill,
                    RadiusX = 8,
                    RadiusY = 8,
                };
                Canvas.SetLeft(shape, -w / 2);
                Canvas.SetTop(shape, -h / 2);
                canvas.Children.Add(shape);
                break;

            // The outline starts 8 units right of the top-left corner, runs clockwise round the
            // other three corners, and ends 8 units below the top-left corner. Closing the figure
            // draws the diagonal between these two points, so only that corner is cut, by a fixed
            // 8 units whatever the block size.
            case BlockStyle.NotchedIC:
            {
                double notchDepth = 8;
                var notchFigure = new PathFigure
                {
                    StartPoint = new Point(-w / 2 + notchDepth, -h / 2),
                    IsClosed = true,
                    IsFilled = true,
                };
                notchFigure.Segments.Add(new LineSegment(new Point(w / 2, -h / 2), true));
                notchFigure.Segments.Add(new LineSegment(new Point(w / 2, h / 2), true));
                notchFigure.Segments.Add(new LineSegment(new Point(-w / 2, h / 2), true));
                notchFigure.Segments.Add(new LineSegment(new Point(-w / 2, -h / 2 + notchDepth), true));
                // Notch indent on left edge
                var path = new Path
                {
                    Stroke = stroke,
                    StrokeThickness = thickness,
                    Fill = fill,
                    Data = new PathGeometry(new[] { notchFigure }),
                };
                canvas.Children.Add(path);
                break;
            }

            case BlockStyle.Pentagon:
            {
                // The apex is at top center, the two shoulders sit 30% of the height down at ±35%
                // of the width (pentW/2), and the base spans the full width. For w=100, h=60: apex
                // (0,-30), shoulders (±35,-12), base corners (±50,30).
                double pentW = w * 0.7;
                var pentFigure = new PathFigure
                {
                    StartPoint = new Point(0, -h / 2),
                    IsClosed = true,
                    IsFilled = true,
                };
                pentFigure.Segments.Add(new LineSegment(new Point(pentW / 2, -h / 2 + h * 0.3), true));
                pentFigure.Segments.Add(new LineSegment(new Point(w / 2, h / 2), true));
                pentFigure.Segments.Add(new LineSegment(new Point(-w / 2, h / 2), true));
                pentFigure.Segments.Add(new LineSegment(new Point(-pentW / 2, -h / 2 + h * 0.3), true));

                var path = new Path
                {
                    Stroke = stroke,
                    StrokeThickness = thickness,
                    Fill = fill,
                    Data = new PathGeometry(new[] { pentFigure }),
                };
                canvas.Children.Add(path);
                break;
            }

            case BlockStyle.Hexagon:
            {
                // The top and bottom edges are inset by 20% of the width on each side, and the
                // left and right points sit at mid-height. For w=100 the top edge runs from -30 to
                // 30 and the side points are at (±50,0).
                double hexInset = w * 0.2;
                var hexFigure = new PathFigure
                {
                    StartPoint = new Point(-w / 2 + hexInset, -h / 2),
                    IsClosed = true,
                    IsFilled = true,
                };
                hexFigure.Segments.Add(new LineSegment(new Point(w / 2 - hexInset, -h / 2), true));
                hexFigure.Segments.Add(new LineSegment(new Point(w / 2, 0), true));
                hexFigure.Segments.Add(new LineSegment(new Point(w / 2 - hexInset, h / 2), true));
                hexFigure.Segments.Add(new LineSegment(new Point(-w / 2 + hexInset, h / 2), true));
                hexFigure.Segments.Add(new LineSegment(new Point(-w / 2, 0), true));

                var path = new Path
                {
                    Stroke = stroke,
                    StrokeThickness = thickness,
                    Fill = fill,
                    Data = new PathGeometry(new[] { hexFigure }),
                };
                canvas.Children.Add(path);
                break;
            }

            case BlockStyle.Chamfered:
            {
                // Each corner is cut by a fixed 10-unit diagonal, which gives eight vertices. If w
                // or h is under 20, the cut points pass each other and the outline crosses itself.
                double chamfer = 10;
                var chamferFigure = new PathFigure
                {
                    StartPoint = new Point(-w / 2 + chamfer, -h / 2),
                    IsClosed = true,
                    IsFilled = true,
                };
                chamferFigure.Segments.Add(new LineSegment(new Point(w / 2 - chamfer, -h / 2), true));
                chamferFigure.Segments.Add(new LineSegment(new Point(w / 2, -h / 2 + chamfer), true));
                chamferFigure.Segments.Add(new LineSegment(new Point(w / 2, h / 2 - chamfer), true));
                chamferFigure.Segments.Add(new LineSegment(new Point(w / 2 - chamfer, h / 2), true));
                chamferFigure.Segments.Add(new LineSegment(new Point(-w / 2 + chamfer, h / 2), true));
                chamferFigure.Segments.Add(new LineSegment(new Point(-w / 2, h / 2 - chamfer), true));
                chamferFigure.Segments.Add(new LineSegment(new Point(-w / 2, -h / 2 + chamfer), true));

                var path = new Path
                {
                    Stroke = stroke,
                    StrokeThickness = thickness,
                    Fill = fill,
                    Data = new PathGeometry(new[] { chamferFigure }),
                };
                canvas.Children.Add(path);
                break;
            }

            case BlockStyle.Cloud:
            {
                // Approximate a cloud with a ring of arcs.
                double bump = Math.Min(w, h) * 0.15;
                // The bump size is 15% of the smaller side, so w=100, h=60 gives bump 9 and a
                // start point of (-41,0). The four clockwise large arcs go top-left, top-right,
                // bottom-right, and the last one returns to the start point.
                var geom = new StreamGeometry();
                using (var ctx = geom.Open())
                {
                    // The two true flags make the figure filled and closed, so the fill brush
                    // covers the area inside the arcs.
                    ctx.BeginFigure(new Point(-w / 2 + bump, 0), true, true);
                    ctx.ArcTo(new Point(-w / 2 + bump * 4, -h / 2 + bump), new Size(bump * 1.5, bump * 1.5), 0, true, SweepDirection.Clockwise, true, false);
                    ctx.ArcTo(new Point(w / 2 - bump, -h / 2 + bump * 0.5), new Size(bump * 1.3, bump * 1.3), 0, true, SweepDirection.Clockwise, true, false);
                    ctx.ArcTo(new Point(w / 2 - bump * 0.5, h / 2 - bump), new Size(bump * 1.2, bump * 1.2), 0, true, SweepDirection.Clockwise, true, false);
                    ctx.ArcTo(new Point(-w / 2 + bump, 0), new Size(bump * 1.1, bump * 1.1), 0, true, SweepDirection.Clockwise, true, false);
                }
                // Freezing makes the geometry read-only, so WPF skips change tracking for it and
                // it can be used from other threads.
                geom.Freeze();

                var path = new Path
                {
                    Stroke = stroke,
                    StrokeThickness = thickness,
                    Fill = fill,
                    Data = geom,
                };
                canvas.Children.Add(path);
                break;
            }

            // This branch handles BlockStyle.Rectangle and any other value not listed above. It
            // draws a square-cornered rectangle centered the same way as the rounded one.
            default: // BlockStyle.Rectangle
                shape = new Rectangle
                {
                    Width = w,
                    Height = h,
                    Stroke = stroke,
                    StrokeThickness = thickness,
                    Fill = fill,
                };
                Canvas.SetLeft(shape, -w / 2);
                Canvas.SetTop(shape, -h / 2);
                canvas.Children.Add(shape);
                break;
        }

        return canvas;
    }

    /// <summary>
    /// This fallback body is scaled by s: s=2 gives a 100×60 rectangle whose top-left is at
    /// (-50,-30). The stroke thickness stays at 2 and is not scaled.
    /// </summary>
    private UIElement CreateDefaultBody(double s)
    {
        var rect = new Rectangle
        {
            Width = 50 * s, Height = 30 * s,
            Stroke = Brushes.Black, StrokeThickness = 2,
            Fill = Brushes.White,
        };
        Canvas.SetLeft(rect, -25 * s);
        Canvas.SetTop(rect, -15 * s);
        return rect;
    }

    /// <summary>
    /// Top offset for a pin label that centers its glyph <b>body</b> (cap height)
    /// rather than its line box on the given anchor.
    /// </summary>
    private static double PinLabelCenteredTop(TextBlock label)
    {
        // FontFamily.Baseline is a fraction of the em, so multiplying by the font size gives the
        // distance in pixels from the top of the line box to the baseline.
        var tf = new Typeface(label.FontFamily, label.FontStyle, label.FontWeight, label.FontStretch);
        double em = label.FontFamily.Baseline * label.FontSize;
        // If the typeface reports no cap height, 0.7 of the font size is used instead. Example:
        // FontSize 8, Baseline 0.9, CapsHeight 0.7 gives 7.2 - 2.8 = 4.4, so the top is -4.4 and
        // the middle of the capitals lands on y=0.
        double capsHeight = (tf.CapsHeight > 0 ? tf.CapsHeight : 0.7) * label.FontSize;
        return -(label.Padding.Top + em - capsHeight / 2);
    }

    private Canvas CreatePinVisual(PinInstance pin, double symbolRotation = 0, SymbolType symbolType = SymbolType.Resistor, PinStyle pinStyle = PinStyle.Circle, bool labelOnImage = false, SymbolInstance? ownerSymbol = null)
    {
        // The returned canvas has the pin glyph centered on its origin and may hold a number
        // label. Its fill is green (0,170,0) when the pin is connected and red (204,34,34) when it
        // is not.
        var canvas = new Canvas();
        const double diameter = 8;
        var connBrush = pin.IsConnected ? GetCachedBrush(0, 170, 0) : GetCachedBrush(204, 34, 34);

        double pinDiameter = diameter;
        // PinStyle.Circle and any unlisted style both produce the ellipse.
        switch (pinStyle)
        {
            case PinStyle.Circle:
            default:
            {
                var dot = new Ellipse { Width = pinDiameter, Height = pinDiameter, Fill = connBrush, Stroke = Brushes.Black, StrokeThickness = 1.2 };
                Canvas.SetLeft(dot, -pinDiameter / 2);
                Canvas.SetTop(dot, -pinDiameter / 2);
                canvas.Children.Add(dot);
                break;
            }

            case PinStyle.Square:
            {
                var sq = new Rectangle { Width = pinDiameter, Height = pinDiameter, Fill = connBrush, Stroke = Brushes.Black, StrokeThickness = 1.2 };
                Canvas.SetLeft(sq, -pinDiameter / 2);
                Canvas.SetTop(sq, -pinDiameter / 2);
                canvas.Children.Add(sq);
                break;
            }

            case PinStyle.Diamond:
            {
                double size = pinDiameter;
                var dia = new Polygon
                {
                    Points = new PointCollection
                    {
                        new Point(0, -size / 2),
                        new Point(size / 2, 0),
                        new Point(0, size / 2),
                        new Point(-size / 2, 0),
                    },
                    Fill = connBrush,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1.2,
                };
                canvas.Children.Add(dia);
                break;
            }

            case PinStyle.Dash:
            {
                double len = pinDiameter * 1.5;
                // The dash is 12 units long and 3 thick. The Line has no Canvas offset, and it
                // rotates about its own origin, which is the pin point, so top and bottom pins get
                // a vertical dash still centered on the pin.
                var dash = new Line { X1 = -len / 2, Y1 = 0, X2 = len / 2, Y2 = 0, Stroke = connBrush, StrokeThickness = 1.2 * 2.5 };
                if (pin.Orientation == PinOrientation.Top || pin.Orientation == PinOrientation.Bottom)
                    dash.RenderTransform = new RotateTransform(90);
                canvas.Children.Add(dash);
                break;
            }

            case PinStyle.Cross:
            {
                // Each arm reaches 5.6 units from the pin point, with a stroke 1.8 thick.
                double arm = pinDiameter * 0.7;
                var crossH = new Line { X1 = -arm, Y1 = 0, X2 = arm, Y2 = 0, Stroke = connBrush, StrokeThickness = 1.2 * 1.5 };
                var crossV = new Line { X1 = 0, Y1 = -arm, X2 = 0, Y2 = arm, Stroke = connBrush, StrokeThickness = 1.2 * 1.5 };
                canvas.Children.Add(crossH);
                canvas.Children.Add(crossV);
                break;
            }
        }

        // A symbolType equal to the enum's default (zero) value is treated like Ground and gets no
        // label, as do splices and ring terminals.
        bool isGround = symbolType == SymbolType.Ground || symbolType == default;
        bool isPinlessJunction = symbolType == SymbolType.Splice || symbolType == SymbolType.RingTerminal;
        if (_showPinNumbers && !isGround && !isPinlessJunction && !string.IsNullOrEmpty(pin.Name))
        {
            // Strip "pin" prefix to show just the number, e.g. "pin2" -> "2"
            string displayName = pin.Name.Trim();
            // Examples: "Pin_12" becomes "12", "pin 3" becomes "3", and "PINA" becomes "A". A name
            // that is only "pin" has nothing left after trimming, so it keeps "pin".
            if (displayName.StartsWith("pin", StringComparison.OrdinalIgnoreCase))
            {
                string numPart = displayName.Substring(3).TrimStart(':', '-', '_', ' ');
                if (numPart.Length > 0) displayName = numPart;
            }
            var innerLabel = new CanvasText
            {
                Text = displayName,
                FontSize = 8,
                Foreground = Brushes.Black,
            };
            FrameworkElement pinLabelEl = innerLabel;

            if (labelOnImage)
            {
                // Wrap the number in a small light chip so it reads against a busy
                // component picture instead of sitting directly on its artwork.
                var chip = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(110, 0, 0, 0)),
                    BorderThickness = new Thickness(0.75),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(2, 0, 2, 0),
                    Child = innerLabel,
                };
                pinLabelEl = chip;
            }

            // The label is turned back by the symbol's rotation so the text stays upright. Using
            // its center as the origin makes it spin in place rather than swing away from the pin.
            if (symbolRotation != 0)
            {
                pinLabelEl.RenderTransform = new RotateTransform(-symbolRotation);
                pinLabelEl.RenderTransformOrigin = new Point(0.5, 0.5);
            }

            bool isPeripheralSymbol = symbolType == SymbolType.Connector || symbolType == SymbolType.CustomBlock;
            // Measuring with unlimited space gives the label's natural size before any layout
            // pass, and the offsets below rely on that size.
            pinLabelEl.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double tagWidth = pinLabelEl.DesiredSize.Width;
            double tagHeight = pinLabelEl.DesiredSize.Height;
            double tagLeft;
            double tagTop;
            if (labelOnImage)
            {
                // The chip sits over its own pin glyph (top-left corner); the drag
                // offset (applied below) is what the user uses to push it elsewhere,
                // typically onto a blank spot of the component graphic.
                tagLeft = 6;
                // The chip has horizontal padding only, so subtracting its top border is enough to
                // line the text up with the pin. The cast always succeeds because labelOnImage
                // always wraps the label in a Border above.
                tagTop = PinLabelCenteredTop(innerLabel) - ((Border)pinLabelEl).BorderThickness.Top;
                // The Tag and the move cursor are set only when the owning symbol is known. The
                // Tag records which symbol and pin this label belongs to.
                if (ownerSymbol is not null)
                {
                    pinLabelEl.Tag = new PinLabelTag { Symbol = ownerSymbol, Pin = pin };
                    pinLabelEl.Cursor = Cursors.SizeAll;
                }
            }
            else if (isPeripheralSymbol)
            {
                // Centered text with a minimum width of 16 gives short numbers such as "1" and
                // "12" a common column width. The element is measured again because setting Width
                // changes its desired size.
                innerLabel.TextAlignment = TextAlignment.Center;
                innerLabel.Width = Math.Max(innerLabel.DesiredSize.Width, 16.0);
                pinLabelEl.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double labelWidth = pinLabelEl.DesiredSize.Width;
                // Each label is placed on the body side of its pin. With labelWidth 16, a Right
                // pin gets tagLeft -21, which ends the label 5 units left of the pin, and a Top
                // pin gets -8 so the label is centered 8 units below the pin.
                switch (pin.Orientation)
                {
                    case PinOrientation.Left:   tagLeft = 5;                tagTop = PinLabelCenteredTop(innerLabel); break;
                    case PinOrientation.Right:  tagLeft = -5 - labelWidth; tagTop = PinLabelCenteredTop(innerLabel); break;
                    case PinOrientation.Top:    tagLeft = -labelWidth / 2; tagTop = 8; break;
                    // tagHeight comes from the first measure, which is still correct here because
                    // setting the width does not change the height.
                    case PinOrientation.Bottom: tagLeft = -labelWidth / 2; tagTop = -8 - tagHeight; break;
                    default:                    tagLeft = 6;               tagTop = PinLabelCenteredTop(innerLabel); break;
                }
            }
            else
            {
                // Other symbol types use fixed offsets that do not depend on the measured label
                // size.
                switch (pin.Orientation)
                {
                    case PinOrientation.Left:   tagLeft = -16; tagTop = -12; break;
                    case PinOrientation.Right:  tagLeft = 6;   tagTop = -12; break;
                    case PinOrientation.Top:    tagLeft = 8;   tagTop = -10; break;
                    case PinOrientation.Bottom: tagLeft = 8;   tagTop = 4; break;
                    default:                    tagLeft = -4;  tagTop = -12; break;
                }
            }

            // The per-pin LabelOffset is added last, so a user-set offset moves the label in all
            // three layouts.
            Canvas.SetLeft(pinLabelEl, tagLeft + pin.LabelOffset.X);
            Canvas.SetTop(pinLabelEl, tagTop + pin.LabelOffset.Y);
            canvas.Children.Add(pinLabelEl);
        }

        return canvas;
    }

    // ── Connector View+Pin Diagram helpers ──────────────────────────

    internal static BitmapImage? GetConnectorViewImage(Connector connector, string viewType)
    {
        // Any view string that is not recognized maps to Main.
        var viewTypeEnum = viewType switch
        {
            "Front" => ConnectorViewType.Front,
            "Side" => ConnectorViewType.Side,
            "Isometric" => ConnectorViewType.Isometric,
            _ => ConnectorViewType.Main,
        };
        // A null identity means there is no image. In that case the method returns null without
        // reading or writing the cache.
        object? identity = connector.ImageIdentity(viewTypeEnum);
        if (identity is null) return null;

        var key = (connector.Id, viewType);
        // A cached bitmap is reused only if the stored identity is equal to the current one, so
        // changed image data leads to a new decode. The static Equals compares the two values and
        // also handles null.
        if (_connectorViewImageCache.TryGetValue(key, out var cached)
            && Equals(cached.identity, identity))
        {
            return cached.bitmap;
        }

        // If the requested view has no data of its own, the main image is used. The cache key
        // still uses the requested name, so for example "Front" may hold the main bitmap.
        string resolvedView = viewType switch
        {
            "Front" => connector.FrontImageData is not null ? "Front" : "Main",
            "Side" => connector.SideImageData is not null ? "Side" : "Main",
            "Isometric" => connector.IsometricImageData is not null ? "Isometric" : "Main",
            _ => "Main",
        };
        byte[]? imageData = resolvedView switch
        {
            "Front" => connector.FrontImageData,
            "Side" => connector.SideImageData,
            "Isometric" => connector.IsometricImageData,
            _ => connector.ImageData,
        };
        // Missing or empty data returns null without a cache entry, so it is checked again on the
        // next call.
        if (imageData is null || imageData.Length == 0) return null;

        try
        {
            var img = new BitmapImage();
            using (var ms = new MemoryStream(imageData))
            {
                img.BeginInit();
                // OnLoad decodes the whole image during EndInit, which lets the stream be disposed
                // as soon as the using block ends.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = ms;
                img.EndInit();
            }
            // Freezing makes the bitmap read-only, so the one instance held in the static cache
            // can be shared by every canvas and thread.
            img.Freeze();

            _connectorViewImageCache[key] = (identity, img);

            return img;
        }
        catch
        {
            // Bitmap load or decode failed for any reason — return null.
            // MemoryStream disposes via using.
            return null;
        }
    }

    private static bool TryGetPinDiagramInfo(SymbolInstance symbol, out string viewType,
        out double width, out double height)
    {
        // The outputs are reset first so that every early false return still assigns them. If only
        // the height fails, width keeps the value it was parsed to.
        viewType = string.Empty;
        width = height = 0;

        if (symbol.Type != SymbolType.Connector) return false;
        // All three properties are required. The sizes are parsed with the invariant culture, so
        // "12.5" is read the same way under any locale, and zero, negative, or unparseable sizes
        // return false.
        if (!symbol.CustomProperties.TryGetValue("pinDiagramView", out var vs) || string.IsNullOrEmpty(vs))
            return false;
        if (!symbol.CustomProperties.TryGetValue("pinDiagramWidth", out var ws)
            || !double.TryParse(ws, NumberStyles.Float, CultureInfo.InvariantCulture, out width) || width <= 0)
            return false;
        if (!symbol.CustomProperties.TryGetValue("pinDiagramHeight", out var hs)
            || !double.TryParse(hs, NumberStyles.Float, CultureInfo.InvariantCulture, out height) || height <= 0)
            return false;

        viewType = vs;
        return true;
    }

    private UIElement CreatePinDiagramBody(BitmapImage img, double w, double h,
        double s, bool isFlipped)
    {
        // The image is scaled by s and centered on the origin: w=40, h=20, s=1.5 gives a 60×30
        // image with its top-left at (-30,-15).
        var canvas = new Canvas();

        var diagram = new CanvasImage
        {
            Source = img,
            Width = w * s,
            Height = h * s,
        };
        if (isFlipped)
        {
            // The mirror is taken about the image's center, so the image flips left-to-right
            // without moving from its place.
            diagram.RenderTransform = new ScaleTransform(-1, 1);
            diagram.RenderTransformOrigin = new Point(0.5, 0.5);
        }
        Canvas.SetLeft(diagram, -w * s / 2);
        Canvas.SetTop(diagram, -h * s / 2);
        canvas.Children.Add(diagram);

        return canvas;
    }
}
