using System;
using System.Collections.Generic;
using System.Linq;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Formboard fixtures: nails, wire forks and connector holders stamped on the board, each with a
/// numbered tag (N1, F1, H1, ...). They are shape annotations whose Kind names the fixture.
/// </summary>
public static class ShapeFixtures
{
    /// <summary>The fixture kinds, in menu order.</summary>
    public static readonly IReadOnlyList<string> Kinds = new[] { "Nail", "WireFork", "ConnectorHolder" };

    private static readonly Dictionary<string, (string Name, string Prefix, double Width, double Height)> Info = new()
    {
        ["Nail"] = ("Nail", "N", 8, 8),
        ["WireFork"] = ("Wire Fork", "F", 8, 18),
        ["ConnectorHolder"] = ("Connector Holder", "H", 24, 16),
    };

    public static bool IsFixture(ShapeAnnotation shape) => Info.ContainsKey(shape.Kind);

    /// <summary>Display name of a kind; an unknown kind is returned as it is.</summary>
    public static string Name(string kind) => Info.TryGetValue(kind, out var info) ? info.Name : kind;

    /// <summary>A fixture of the given kind centred on <paramref name="center"/>.</summary>
    public static ShapeAnnotation Create(string kind, Point2D center, string? tag)
    {
        var (_, _, width, height) = Info.TryGetValue(kind, out var info) ? info : ("", "", 10.0, 10.0);
        return new ShapeAnnotation
        {
            Kind = kind,
            Start = new Point2D(center.X - width / 2, center.Y - height / 2),
            End = new Point2D(center.X + width / 2, center.Y + height / 2),
            Label = string.IsNullOrEmpty(tag) ? null : tag,
            StrokeColor = "#000000",
            FillColor = "",
            StrokeWidth = 1,
        };
    }

    /// <summary>The next free tag of a kind: one past the highest number its tags carry ("N3" after "N2").</summary>
    public static string NextTag(string kind, IEnumerable<ShapeAnnotation> shapes)
    {
        string prefix = Info.TryGetValue(kind, out var info) ? info.Prefix : kind.Substring(0, Math.Min(1, kind.Length)).ToUpperInvariant();
        int highest = 0;
        foreach (var shape in shapes.Where(s => s.Kind == kind && s.Label != null))
        {
            if (shape.Label!.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(shape.Label.Substring(prefix.Length), out int n))
                highest = Math.Max(highest, n);
        }
        return prefix + (highest + 1);
    }

    /// <summary>How many fixtures of each kind are on the sheet, kinds without any left out.</summary>
    public static IEnumerable<(string Name, int Count)> Counts(IEnumerable<ShapeAnnotation> shapes)
    {
        var list = shapes.ToList();
        foreach (var kind in Kinds)
        {
            int count = list.Count(s => s.Kind == kind);
            if (count > 0) yield return (Name(kind), count);
        }
    }

    /// <summary>Left, top, width and height of any shape, whichever corners its two points are.</summary>
    public static (double X, double Y, double Width, double Height) Bounds(ShapeAnnotation shape)
        => (Math.Min(shape.Start.X, shape.End.X), Math.Min(shape.Start.Y, shape.End.Y),
            Math.Abs(shape.End.X - shape.Start.X), Math.Abs(shape.End.Y - shape.Start.Y));

    /// <summary>How far a nail's crosshair reaches past its head.</summary>
    public static double NailReach(double width, double height) => Math.Min(width, height) * 0.35;

    /// <summary>The y of a wire fork's throat, the bottom of its hook, where the stem begins.</summary>
    public static double ForkThroat(double top, double height) => top + height * 0.6;

    /// <summary>Where a fixture's tag sits: its bottom-left corner, just right of the top-right corner.</summary>
    public static Point2D TagOrigin(ShapeAnnotation shape)
    {
        var (x, y, w, _) = Bounds(shape);
        return new Point2D(x + w + 2, y);
    }
}
