using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Revision clouds shared by the canvas and the PDF exporter.
///
/// A revision cloud is a shape annotation (Kind = "RevisionCloud") whose outline is a ring of
/// outward arcs around the drawn box, with a small triangular flag at its top-right corner
/// showing the revision held in Label.
/// </summary>
public static class RevisionCloud
{
    /// <summary>The shape-record discriminator.</summary>
    public const string Kind = "RevisionCloud";

    /// <summary>Preferred length of one arc along the box edge, in sheet points.</summary>
    public const double ArcLength = 18;

    /// <summary>How far each arc's control point bulges out past the edge.</summary>
    public const double Bulge = 7;

    /// <summary>Side of the flag triangle.</summary>
    public const double FlagSize = 16;

    public const string StrokeColor = "#D32F2F";
    public const double StrokeWidth = 1.5;

    /// <summary>Ordinal, case-sensitive comparison of Kind.</summary>
    public static bool IsCloud(ShapeAnnotation shape) => shape?.Kind == Kind;

    public static int Count(IEnumerable<ShapeAnnotation>? shapes) =>
        shapes == null ? 0 : shapes.Count(IsCloud);

    /// <summary>A new cloud over the dragged box, flagged with the sheet's current revision.</summary>
    public static ShapeAnnotation Create(Point2D start, Point2D end, string? revision) => new()
    {
        Kind = Kind,
        Start = start,
        End = end,
        StrokeColor = StrokeColor,
        StrokeWidth = StrokeWidth,
        Label = string.IsNullOrWhiteSpace(revision) ? "A" : revision.Trim()
    };

    /// <summary>
    /// The scalloped outline of the box (x, y, w, h): the start point (top-left corner) and the
    /// arcs clockwise round the box, each a quadratic curve given by its control point and end
    /// point. Each edge gets a whole number of arcs, at least one, close to ArcLength long, so
    /// the last arc ends back on the start point.
    /// </summary>
    public static (Point2D Start, List<(Point2D Control, Point2D End)> Arcs) Outline(double x, double y, double w, double h)
    {
        var corners = new[]
        {
            new Point2D(x, y), new Point2D(x + w, y), new Point2D(x + w, y + h), new Point2D(x, y + h)
        };
        var arcs = new List<(Point2D, Point2D)>();
        for (int c = 0; c < 4; c++)
        {
            var a = corners[c];
            var b = corners[(c + 1) % 4];
            double length = a.DistanceTo(b);
            int count = Math.Max(1, (int)Math.Round(length / ArcLength));
            // Outward normal of a clockwise edge (y grows downward): left of travel is outside.
            double nx = length > 0 ? (b.Y - a.Y) / length : 0;
            double ny = length > 0 ? -(b.X - a.X) / length : 0;
            for (int i = 0; i < count; i++)
            {
                double t0 = (double)i / count, t1 = (double)(i + 1) / count, tm = (t0 + t1) / 2;
                var control = new Point2D(a.X + (b.X - a.X) * tm + nx * Bulge, a.Y + (b.Y - a.Y) * tm + ny * Bulge);
                var endPoint = new Point2D(a.X + (b.X - a.X) * t1, a.Y + (b.Y - a.Y) * t1);
                arcs.Add((control, endPoint));
            }
        }
        return (corners[0], arcs);
    }

    /// <summary>
    /// The flag: an upright triangle whose base centre sits on the cloud's top-right corner.
    /// </summary>
    public static List<Point2D> Flag(ShapeAnnotation shape)
    {
        var anchor = Anchor(shape);
        double half = FlagSize / 2, height = FlagSize * Math.Sqrt(3) / 2;
        return new List<Point2D>
        {
            new(anchor.X - half, anchor.Y),
            new(anchor.X, anchor.Y - height),
            new(anchor.X + half, anchor.Y)
        };
    }

    /// <summary>Where the revision text is centred: a third of the way up the flag triangle.</summary>
    public static Point2D FlagLabelCenter(ShapeAnnotation shape)
    {
        var anchor = Anchor(shape);
        return new Point2D(anchor.X, anchor.Y - FlagSize * Math.Sqrt(3) / 6);
    }

    /// <summary>The top-right corner of the box, above the arcs' bulge.</summary>
    private static Point2D Anchor(ShapeAnnotation shape) =>
        new(Math.Max(shape.Start.X, shape.End.X), Math.Min(shape.Start.Y, shape.End.Y) - Bulge);
}
