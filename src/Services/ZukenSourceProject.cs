/*
 * Holds the in-memory model of an imported project and turns a sheet's SVG export into a WPF
 * drawing. The model types are plain containers: sheets hold placements, labels and reference
 * curves, and the project holds devices, connections, segments and coverings.
 * ZukenSvgDrawing.Create takes the export rectangle from the SVG, checks that it scales uniformly
 * onto the sheet's size in points, and stores the SVG gzip-compressed. Read decompresses the SVG
 * and builds a DrawingGroup tree through the recursive BuildSvgElement, passing a merged style
 * dictionary down the tree. It then places that tree on a white, clipped page and caches the
 * frozen result on the source object.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Devices and Coverings are dictionaries keyed by an int id, so lookups need no scan; Sheets,
/// Connections and Segments keep insertion order in lists.
/// </summary>
internal sealed class ZukenSourceProject
{
    public string Path { get; set; } = "";
    public string Units { get; set; } = "";
    public List<ZukenSourceSheet> Sheets { get; } = new();
    public Dictionary<int, ZukenSourceDevice> Devices { get; } = new();
    public List<ZukenSourceConnection> Connections { get; } = new();
    public List<ZukenSourceSegment> Segments { get; } = new();
    public Dictionary<int, ZukenSourceCovering> Coverings { get; } = new();
    public ZukenImportReport Report { get; } = new();
}

internal sealed class ZukenSourceSheet
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsFormboard { get; set; }
    public int ParentId { get; set; }
    public double Left { get; set; }
    public double Bottom { get; set; }
    public double Right { get; set; }
    public double Top { get; set; }
    /// <summary>
    /// Stays null until an SVG drawing is attached; ZukenSvgDrawing.Create produces the value
    /// stored here.
    /// </summary>
    public ZukenSourceDrawing? Drawing { get; set; }
    public List<ZukenSourcePlacement> Placements { get; } = new();
    public List<ZukenSourceLabel> Labels { get; } = new();
    public List<List<Point2D>> ReferenceCurves { get; } = new();
}

internal sealed class ZukenSourceDevice
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Part { get; set; } = "";
    public string ComponentName { get; set; } = "";
    public string Function { get; set; } = "";
    public bool Splice { get; set; }
    public Dictionary<int, string> Pins { get; } = new();
}

internal sealed class ZukenSourcePlacement
{
    public int Id { get; set; }
    public int DeviceId { get; set; }
    public int SymbolType { get; set; }
    public string TypeName { get; set; } = "";
    public Point2D Position { get; set; }
    public double Rotation { get; set; }
    public bool Mirrored { get; set; }
    /// <summary>
    /// Pin positions are keyed by an int pin id, so each pin can hold at most one location per
    /// placement.
    /// </summary>
    public Dictionary<int, Point2D> PinLocations { get; } = new();
}

internal sealed class ZukenSourceConnection
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Signal { get; set; } = "";
    public string Colour { get; set; } = "";
    public string Gauge { get; set; } = "";
    public int? CoreId { get; set; }
    public double? ConductorLengthMm { get; set; }
    public double? ManufacturingLengthMm { get; set; }
    public List<int> ConnectionIds { get; } = new();
    public List<int> PinIds { get; set; } = new();
    public List<ZukenSourceSegment> Segments { get; } = new();
}

internal sealed class ZukenSourceSegment
{
    public int Id { get; set; }
    public int SheetId { get; set; }
    public bool IsCurve { get; set; }
    public List<Point2D> Points { get; set; } = new();
    /// <summary>
    /// Starts as true, so a segment counts as supported unless code sets it to false.
    /// </summary>
    public bool Supported { get; set; } = true;
    public List<int> ConnectedSymbolIds { get; set; } = new();
    public Dictionary<int, Point2D> Nodes { get; set; } = new();
    public List<int> CoveringIds { get; set; } = new();
    public double? ExportEndpointErrorMm { get; set; }
}

internal sealed class ZukenSourceCovering
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string PartNumber { get; set; } = "";
    public string Material { get; set; } = "";
}

internal sealed class ZukenSourceLabel
{
    public int Id { get; set; }
    public string Text { get; set; } = "";
    public Point2D Position { get; set; }
    public double Rotation { get; set; }
}

internal static class ZukenSvgDrawing
{
    /// <summary>
    /// Parsing numbers with the invariant culture keeps the result independent of the machine
    /// locale, where "1.5" could otherwise be read with a comma decimal separator in mind.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// The export rectangle is the bounds of the single path inside the clipPath with id "clip0". A
    /// transform on that path or on the clipPath is rejected, because the bounds would then not be
    /// in root coordinates. The scale is the sheet width in points over the box width, and it must
    /// match the height ratio. Example: a 1000 x 500 box on a 720 x 360 point sheet gives u = v =
    /// 0.72.
    /// </summary>
    public static ZukenSourceDrawing Create(string svg, double widthPoints, double heightPoints)
    {
        using StringReader reader = new(svg);
        // DTDs are ignored and the resolver is null, so loading the document never fetches
        // external resources.
        using var xml = System.Xml.XmlReader.Create(reader,
            new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore, XmlResolver = null });
        System.Xml.Linq.XElement root = System.Xml.Linq.XDocument.Load(xml).Root
            ?? throw new InvalidDataException("Empty SVG export.");
        // SingleOrDefault throws if more than one clipPath has id "clip0", so an ambiguous
        // rectangle stops the import.
        var clip = root.Descendants().SingleOrDefault(e => e.Name.LocalName == "clipPath" && (string?)e.Attribute("id") == "clip0");
        var path = clip?.Elements().SingleOrDefault(e => e.Name.LocalName == "path");
        if (path == null || path.Attribute("transform") != null || clip!.Attribute("transform") != null)
            throw new InvalidDataException("Native SVG does not expose a verifiable export rectangle.");
        Rect box = Geometry.Parse((string?)path.Attribute("d") ?? "").Bounds;
        // An empty geometry has Rect.Empty bounds, whose width is negative infinity, so this check
        // also rejects missing path data.
        if (box.Width <= 0 || box.Height <= 0 || widthPoints <= 0 || heightPoints <= 0)
            throw new InvalidDataException("Invalid SVG export bounds.");
        double u = widthPoints / box.Width, v = heightPoints / box.Height;
        // IsFinite on the sum catches NaN or infinity in either ratio. The tolerance is relative
        // to u, so tiny rounding differences pass but any real stretch fails.
        if (!double.IsFinite(u + v) || Math.Abs(u - v) > Math.Abs(u) * 1e-7)
            throw new InvalidDataException("SVG export aspect ratio disagrees with the source sheet; nonuniform scaling is prohibited.");
        // Top is stored negated because Read uses Top times the scale as the y offset. Example: a
        // box at left 20, top 30 with scale 0.5 moves the SVG point (20, 30) to (0, 0) on the
        // page.
        return new()
        {
            SvgGzip = Compress(svg),
            SourceUnitsToPoints = u,
            Left = box.Left,
            Top = -box.Top,
            WidthPoints = widthPoints,
            HeightPoints = heightPoints
        };
    }

    /// <summary>
    /// The GZip stream is created with leaveOpen true and is disposed in the inner using block
    /// before ToArray. Disposing it writes the gzip footer, so reading the buffer earlier would
    /// give a truncated archive. UTF-8 is written without a byte order mark.
    /// </summary>
    public static byte[] Compress(string svg)
    {
        using var output = new MemoryStream();
        using (var gzip = new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionLevel.Optimal, true))
        using (var writer = new StreamWriter(gzip, new System.Text.UTF8Encoding(false)))
            writer.Write(svg);
        return output.ToArray();
    }

    /// <summary>
    /// Reverses Compress: it decompresses the stored bytes and reads them back as a string.
    /// </summary>
    public static string Text(ZukenSourceDrawing source)
    {
        using var input = new MemoryStream(source.SvgGzip);
        using var gzip = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress);
        using var reader = new StreamReader(gzip);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// A first call builds and freezes the drawing and stores it in CachedDrawing; later calls
    /// return that same instance without parsing again. Freezing makes the shared result read-only.
    /// </summary>
    public static System.Windows.Media.Drawing Read(ZukenSourceDrawing source)
    {
        if (source.CachedDrawing != null)
            return source.CachedDrawing;

        using StringReader textReader = new(Text(source));
        using var xml = System.Xml.XmlReader.Create(textReader,
            new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore, XmlResolver = null });
        System.Xml.Linq.XElement svg = System.Xml.Linq.XDocument.Load(xml).Root
            ?? throw new InvalidDataException("Empty source SVG.");
        // The map includes the root element. When ids are duplicated, only the first element in
        // document order is kept.
        var ids = svg.DescendantsAndSelf()
            .Where(e => e.Attribute("id") != null)
            .GroupBy(e => (string)e.Attribute("id")!)
            .ToDictionary(g => g.Key, g => g.First());
        // One brush cache per Read call, so repeated colour strings in the document share a single
        // frozen brush.
        var brushes = new Dictionary<string, Brush>();
        var image = BuildSvgElement(svg, new Dictionary<string, string>(), 0,
            new SvgBuildState { ids = ids, brushes = brushes });
        // Maps SVG units to page points: it scales by SourceUnitsToPoints and shifts the export
        // rectangle's corner to the origin.
        var group = new DrawingGroup
        {
            Transform = new MatrixTransform(
                source.SourceUnitsToPoints, 0, 0, source.SourceUnitsToPoints,
                -source.Left * source.SourceUnitsToPoints,
                source.Top * source.SourceUnitsToPoints)
        };
        group.Children.Add(image);
        // The white rectangle is added before the content so it paints underneath. The clip trims
        // anything outside the page.
        var result = new DrawingGroup { ClipGeometry = new RectangleGeometry(new Rect(0, 0, source.WidthPoints, source.HeightPoints)) };
        result.Children.Add(new GeometryDrawing(Brushes.White, null,
            new RectangleGeometry(new Rect(0, 0, source.WidthPoints, source.HeightPoints))));
        result.Children.Add(group);
        result.Freeze();
        source.CachedDrawing = result;
        return result;
    }

    /// <summary>
    /// The struct is copied on each call, but both fields are references, so the id map and brush
    /// cache are shared across the whole recursion.
    /// </summary>
    private struct SvgBuildState
    {
        public Dictionary<string, System.Xml.Linq.XElement> ids;
        public Dictionary<string, Brush> brushes;
    }

    /// <summary>
    /// Returns null for elements that do not paint. Otherwise it returns a group that carries the
    /// element's transform, opacity and clip. Containers recurse into their children, use elements
    /// draw the element they reference, and shapes become a single GeometryDrawing. Any other
    /// element name throws.
    /// </summary>
    private static System.Windows.Media.Drawing? BuildSvgElement(System.Xml.Linq.XElement e,
        Dictionary<string, string> inherited, int depth, SvgBuildState state)
    {
        // The depth limit also ends reference cycles, such as a use that points at its own
        // ancestor, by throwing instead of recursing without end.
        if (depth > 64) throw new InvalidDataException("SVG reference nesting exceeds the supported limit.");
        string name = e.Name.LocalName;
        if (name is "defs" or "desc" or "title" or "metadata" or "clipPath")
            return null;
        // Precedence runs inherited values first, then the element's own un-namespaced attributes,
        // then entries from its style attribute, so inline style wins.
        var style = new Dictionary<string, string>(inherited);
        foreach (var attribute in e.Attributes().Where(candidate => candidate.Name.NamespaceName.Length == 0))
            style[attribute.Name.LocalName] = attribute.Value;
        foreach (string part in ((string?)e.Attribute("style") ?? "").Split(';'))
        {
            int colon = part.IndexOf(':');
            // Entries with no colon or an empty name are skipped, so a trailing ";" is harmless.
            if (colon > 0) style[part[..colon].Trim()] = part[(colon + 1)..].Trim();
        }
        var group = new DrawingGroup();
        if (e.Attribute("transform") is { } transform)
            group.Transform = new MatrixTransform(ParseTransform(transform.Value));
        string opacity = SvgValue("opacity", "", e, style);
        if (opacity.Length > 0) group.Opacity = Number(opacity);
        // Only url(#id) references that resolve in the id map produce a clip, built from the union
        // of the referenced element's path children. Any other value leaves the group unclipped.
        // clipPath elements return null above, so they take effect only through this lookup.
        if (SvgValue("clip-path", "", e, style).Length > 0)
        {
            string clip = SvgValue("clip-path", "", e, style);
            var match = Regex.Match(clip, @"url\(#([^)]*)\)");
            if (match.Success && state.ids.TryGetValue(match.Groups[1].Value, out var clipEl))
            {
                var geometry = new GeometryGroup();
                foreach (var p in clipEl.Elements().Where(p => p.Name.LocalName == "path"))
                    geometry.Children.Add(Geometry.Parse((string?)p.Attribute("d") ?? ""));
                group.ClipGeometry = geometry;
            }
        }
        // These keys are removed before the style passes to children. The group's transform,
        // opacity and clip already cover the whole subtree, so inheriting them would apply them
        // twice. Position and size values belong only to this element.
        foreach (string key in new[] { "transform", "opacity", "clip-path", "id", "x", "y", "width", "height", "style" })
            style.Remove(key);
        if (name is "svg" or "g" or "symbol" or "a")
        {
            foreach (var child in e.Elements())
            {
                // A symbol draws only through a use reference, never in place.
                if (child.Name.LocalName == "symbol") continue;
                var drawing = BuildSvgElement(child, style, depth + 1, state);
                if (drawing != null) group.Children.Add(drawing);
            }
        }
        else if (name == "use")
        {
            // The href is matched by local name, so both xlink:href and plain href work. A missing
            // or non-fragment reference throws.
            string href = e.Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value ?? "";
            if (!href.StartsWith('#') || !state.ids.TryGetValue(href[1..], out var referenced))
                throw new InvalidDataException("Unresolved SVG symbol reference.");
            // The use element's x and y become a translation inside its own group. The referenced
            // element is built with the use element's style as its inherited style.
            var child = new DrawingGroup
            {
                Transform = new TranslateTransform(SvgAttributeNumber("x", 0, e, style), SvgAttributeNumber("y", 0, e, style))
            };
            var drawing = BuildSvgElement(referenced, style, depth + 1, state);
            if (drawing != null) child.Children.Add(drawing);
            group.Children.Add(child);
        }
        else if (name == "image")
        {
            // Only embedded data URIs are accepted. Example: "data:image/png;base64,AAAA" passes
            // because the text before the first comma ends with ";base64".
            string href = e.Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value ?? "";
            int comma = href.IndexOf(',');
            if (!href.StartsWith("data:image/", StringComparison.Ordinal) || comma < 0 || !href[..comma].EndsWith(";base64"))
                throw new InvalidDataException("Source SVG image is not embedded.");
            using var memory = new MemoryStream(Convert.FromBase64String(href[(comma + 1)..]));
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad makes EndInit read the whole stream at once. This matters because the memory
            // stream is disposed when this block ends.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.StreamSource = memory;
            bitmap.EndInit();
            bitmap.Freeze();
            group.Children.Add(new ImageDrawing(bitmap,
                new Rect(SvgAttributeNumber("x", 0, e, style), SvgAttributeNumber("y", 0, e, style),
                    SvgAttributeNumber("width", 0, e, style), SvgAttributeNumber("height", 0, e, style))));
        }
        else
        {
            // In WPF path markup, "F0" selects even-odd fill and "F1" selects nonzero, so SVG's
            // fill-rule is carried over as a prefix.
            Geometry geometry = name switch
            {
                "path" => Geometry.Parse((SvgValue("fill-rule", "nonzero", e, style) == "evenodd" ? "F0 " : "F1 ") + ((string?)e.Attribute("d") ?? "")),
                "line" => new LineGeometry(new Point(SvgAttributeNumber("x1", 0, e, style), SvgAttributeNumber("y1", 0, e, style)),
                    new Point(SvgAttributeNumber("x2", 0, e, style), SvgAttributeNumber("y2", 0, e, style))),
                "circle" => new EllipseGeometry(new Point(SvgAttributeNumber("cx", 0, e, style), SvgAttributeNumber("cy", 0, e, style)),
                    SvgAttributeNumber("r", 0, e, style), SvgAttributeNumber("r", 0, e, style)),
                "ellipse" => new EllipseGeometry(new Point(SvgAttributeNumber("cx", 0, e, style), SvgAttributeNumber("cy", 0, e, style)),
                    SvgAttributeNumber("rx", 0, e, style), SvgAttributeNumber("ry", 0, e, style)),
                "rect" => new RectangleGeometry(new Rect(SvgAttributeNumber("x", 0, e, style), SvgAttributeNumber("y", 0, e, style),
                    SvgAttributeNumber("width", 0, e, style), SvgAttributeNumber("height", 0, e, style)),
                    SvgAttributeNumber("rx", 0, e, style), SvgAttributeNumber("ry", 0, e, style)),
                "polygon" or "polyline" => Geometry.Parse((SvgValue("fill-rule", "nonzero", e, style) == "evenodd" ? "F0 M " : "F1 M ") + (string)e.Attribute("points")! + (name == "polygon" ? " Z" : "")),
                "text" => Text(e, style),
                _ => throw new InvalidDataException("Unsupported native SVG element '" + name + "'.")
            };
            Pen? pen = null;
            // Stroke defaults to "none", which ParseBrush turns into null, so an element with no
            // stroke gets no pen. Stroke width defaults to 1.
            var stroke = SvgValue("stroke", "none", e, style);
            var stroke_brush = ParseBrush(stroke, state.brushes);
            if (stroke_brush != null)
            {
                pen = new Pen(stroke_brush, Number(SvgValue("stroke-width", "1", e, style)));
                pen.StartLineCap = pen.EndLineCap = SvgValue("stroke-linecap", "", e, style) switch { "round" => PenLineCap.Round, "square" => PenLineCap.Square, _ => PenLineCap.Flat };
                pen.LineJoin = SvgValue("stroke-linejoin", "", e, style) switch { "round" => PenLineJoin.Round, "bevel" => PenLineJoin.Bevel, _ => PenLineJoin.Miter };
                string dash = SvgValue("stroke-dasharray", "", e, style);
                // WPF dash lengths are multiples of the pen thickness, while SVG gives user units,
                // so each value is divided by the thickness. Example: "4,2" at width 2 becomes
                // 2,1. A zero thickness skips dashing and avoids dividing by zero.
                if (dash.Length > 0 && dash != "none" && pen.Thickness > 0)
                    pen.DashStyle = new DashStyle(Numbers(dash).Select(v => v / pen.Thickness), 0);
                pen.Freeze();
            }
            // Lines get no fill. Other shapes fall back to black fill, matching SVG's default.
            group.Children.Add(new GeometryDrawing(name == "line" ? null : ParseBrush(SvgValue("fill", "black", e, style), state.brushes), pen, geometry));
        }
        return group;
    }

    /// <summary>
    /// Reads only the merged style dictionary; the element argument is not consulted.
    /// </summary>
    private static string SvgValue(string name, string fallback, System.Xml.Linq.XElement e,
        Dictionary<string, string> style)
    {
        return style.GetValueOrDefault(name, fallback);
    }

    /// <summary>
    /// Reads only the element's own attribute and ignores the style dictionary. Removing x, y,
    /// width and height from the inherited style therefore never affects this lookup.
    /// </summary>
    private static double SvgAttributeNumber(string name, double fallback, System.Xml.Linq.XElement e,
        Dictionary<string, string> _)
    {
        var attribute = e.Attribute(name);
        return attribute == null ? fallback : Number(attribute.Value);
    }

    /// <summary>
    /// Builds outline geometry rather than live text, and rejects text with child elements such as
    /// tspan. An anchor shifts x back by the text width: for "middle" at x = 100 with a width of
    /// 40, drawing starts at 80. The Baseline is subtracted because SVG's y marks the baseline,
    /// while FormattedText is placed by its top edge.
    /// </summary>
    private static Geometry Text(System.Xml.Linq.XElement e, Dictionary<string, string> style)
    {
        if (e.HasElements) throw new InvalidDataException("Nested source SVG text requires review.");
        var typeface = new Typeface(new FontFamily(SvgValue("font-family", "Arial", e, style)),
            SvgValue("font-style", "", e, style) == "italic" ? FontStyles.Italic : FontStyles.Normal,
            SvgValue("font-weight", "", e, style) is "bold" or "700" ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        var formatted = new FormattedText(e.Value, Invariant, FlowDirection.LeftToRight,
            typeface, Number(SvgValue("font-size", "12", e, style)), Brushes.Black, 1);
        double x = SvgAttributeNumber("x", 0, e, style);
        string anchor = SvgValue("text-anchor", "", e, style);
        double ax = anchor == "middle" ? formatted.Width / 2 : anchor == "end" ? formatted.Width : 0;
        return formatted.BuildGeometry(new Point(x - ax,
            SvgAttributeNumber("y", 0, e, style) - formatted.Baseline));
    }

    /// <summary>
    /// The value is trimmed and any "px" is removed before parsing; NaN and infinities are
    /// rejected.
    /// </summary>
    private static double Number(string value) =>
        double.Parse(value.Trim().Replace("px", ""), Invariant) is var number && double.IsFinite(number)
            ? number
            : throw new InvalidDataException("Non-finite source SVG number.");

    /// <summary>
    /// Splits on runs of whitespace and commas. Example: "1, 2 3" gives [1, 2, 3].
    /// </summary>
    private static double[] Numbers(string value) =>
        Regex.Split(value.Trim(), @"[\s,]+").Where(s => s.Length > 0).Select(Number).ToArray();

    /// <summary>
    /// Each function matrix is prepended, so the last function listed applies to points first, as
    /// in SVG. Example: "translate(10) scale(2)" maps x to 2x + 10. An unknown function or a wrong
    /// argument count throws.
    /// </summary>
    internal static System.Windows.Media.Matrix ParseTransform(string value)
    {
        var matrix = System.Windows.Media.Matrix.Identity;
        foreach (Match match in Regex.Matches(value, @"([a-zA-Z]+)\s*\(([^)]*)\)"))
        {
            var values = Numbers(match.Groups[2].Value);
            var next = System.Windows.Media.Matrix.Identity;
            switch (match.Groups[1].Value)
            {
                case "matrix" when values.Length == 6: next = new System.Windows.Media.Matrix(values[0], values[1], values[2], values[3], values[4], values[5]); break;
                case "translate" when values.Length is 1 or 2: next.Translate(values[0], values.Length == 2 ? values[1] : 0); break;
                case "scale" when values.Length is 1 or 2: next.Scale(values[0], values.Length == 2 ? values[1] : values[0]); break;
                case "rotate" when values.Length == 1: next.Rotate(values[0]); break;
                case "rotate" when values.Length == 3: next.RotateAt(values[0], values[1], values[2]); break;
                default: throw new InvalidDataException("Unsupported source SVG transform '" + match.Value + "'.");
            }
            matrix.Prepend(next);
        }
        return matrix;
    }

    /// <summary>
    /// "none" and "transparent" return null, which means no fill or no stroke. rgb(r,g,b) is parsed
    /// directly; names and hex values go through ColorConverter. The cache key is the exact string,
    /// so "red" and "#FF0000" get separate entries.
    /// </summary>
    private static Brush? ParseBrush(string value, Dictionary<string, Brush> cache)
    {
        if (value is "none" or "transparent") return null;
        if (cache.TryGetValue(value, out var cached)) return cached;
        System.Windows.Media.Color color;
        if (value.StartsWith("rgb("))
        {
            var parts = Numbers(value[4..^1]);
            if (parts.Length != 3) throw new InvalidDataException("Invalid SVG colour.");
            color = System.Windows.Media.Color.FromRgb((byte)parts[0], (byte)parts[1], (byte)parts[2]);
        }
        else color = (System.Windows.Media.Color)ColorConverter.ConvertFromString(value);
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        cache[value] = brush;
        return brush;
    }
}
