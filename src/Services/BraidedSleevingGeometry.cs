using System;
using System.Collections.Generic;
using IxdeLor.Models;
using WMedia = System.Windows.Media;

namespace IxdeLor.Services;

/// <summary>
/// The drawing of braided sleeving along a route: the sleeve outline and the criss-cross threads
/// inside it, with the thread runs that pass over the others. Screen and PDF draw the same
/// geometry.
/// </summary>
public static class BraidedSleevingGeometry
{
    public sealed class Artwork
    {
        /// <summary>Closed outline: the left edge forward, then the right edge back.</summary>
        public List<Point2D> Outline { get; } = new();
        public List<List<Point2D>> Forward { get; } = new();
        public List<List<Point2D>> Backward { get; } = new();
        /// <summary>The runs of forward threads that lie on top at the crossings.</summary>
        public List<List<Point2D>> Overpasses { get; } = new();
        public double ThreadWidth { get; set; }
    }

    private const int StrandSteps = 8;

    /// <summary>Sleeving of <paramref name="width"/> along <paramref name="path"/>; an empty outline for a route without length.</summary>
    public static Artwork Create(IReadOnlyList<Point2D> path, double width)
    {
        var art = new Artwork();
        if (path == null || path.Count < 2 || !(width > 0) || !double.IsFinite(width)) return art;
        var cumulative = new double[path.Count];
        for (int i = 1; i < path.Count; i++) cumulative[i] = cumulative[i - 1] + path[i - 1].DistanceTo(path[i]);
        double length = cumulative[^1];
        if (length <= 0) return art;

        double half = width / 2;
        art.ThreadWidth = Math.Max(0.5, width * 0.07);

        // Outline from evenly spaced samples, so corners are followed without spikes.
        double step = Math.Max(1, width / 6);
        var left = new List<Point2D>();
        var right = new List<Point2D>();
        for (double s = 0; ; s += step)
        {
            double at = Math.Min(s, length);
            var (p, n) = Sample(path, cumulative, at);
            left.Add(new Point2D(p.X + n.X * half, p.Y + n.Y * half));
            right.Add(new Point2D(p.X - n.X * half, p.Y - n.Y * half));
            if (at >= length) break;
        }
        art.Outline.AddRange(left);
        right.Reverse();
        art.Outline.AddRange(right);

        // Threads cross the sleeve at 45°: each covers one sleeve width along the route.
        double spacing = width / 3;
        int index = 0;
        for (double s0 = -width; s0 < length; s0 += spacing, index++)
        {
            var forward = Strand(path, cumulative, length, s0, width, half, 0, 1, +1);
            var backward = Strand(path, cumulative, length, s0, width, half, 0, 1, -1);
            if (forward.Count >= 2) art.Forward.Add(forward);
            if (backward.Count >= 2) art.Backward.Add(backward);
            // Alternate strands ride over at the first or the second half of their run.
            double from = index % 2 == 0 ? 0.1 : 0.55;
            var over = Strand(path, cumulative, length, s0, width, half, from, from + 0.35, +1);
            if (over.Count >= 2) art.Overpasses.Add(over);
        }
        return art;
    }

    /// <summary>
    /// Sleeve fill, outline, thread and overpass colours for a covering colour; black sleeving
    /// when the colour cannot be read.
    /// </summary>
    public static (WMedia.Color, WMedia.Color, WMedia.Color, WMedia.Color) Palette(string? color)
    {
        WMedia.Color baseColor = WMedia.Color.FromRgb(0x2B, 0x2B, 0x2B);
        if (!string.IsNullOrWhiteSpace(color))
        {
            try { baseColor = (WMedia.Color)WMedia.ColorConverter.ConvertFromString(color.Trim()); }
            catch (Exception) { }
        }
        double luminance = (0.299 * baseColor.R + 0.587 * baseColor.G + 0.114 * baseColor.B) / 255;
        bool dark = luminance < 0.5;
        var outline = Mix(baseColor, WMedia.Colors.Black, 0.45);
        var thread = dark ? Mix(baseColor, WMedia.Colors.White, 0.25) : Mix(baseColor, WMedia.Colors.Black, 0.2);
        var overpass = dark ? Mix(baseColor, WMedia.Colors.White, 0.45) : Mix(baseColor, WMedia.Colors.White, 0.35);
        return (baseColor, outline, thread, overpass);
    }

    private static WMedia.Color Mix(WMedia.Color from, WMedia.Color to, double amount)
    {
        byte Channel(byte a, byte b) => (byte)Math.Round(a + (b - a) * amount);
        return WMedia.Color.FromArgb(255, Channel(from.R, to.R), Channel(from.G, to.G), Channel(from.B, to.B));
    }

    /// <summary>One thread from part <paramref name="u0"/> to <paramref name="u1"/> of its run, kept to the route's length.</summary>
    private static List<Point2D> Strand(IReadOnlyList<Point2D> path, double[] cumulative, double length,
        double s0, double run, double half, double u0, double u1, int direction)
    {
        var points = new List<Point2D>();
        for (int k = 0; k <= StrandSteps; k++)
        {
            double u = u0 + (u1 - u0) * k / StrandSteps;
            double s = s0 + u * run;
            if (s < 0 || s > length) continue;
            var (p, n) = Sample(path, cumulative, s);
            double offset = direction * (-half + 2 * half * u);
            points.Add(new Point2D(p.X + n.X * offset, p.Y + n.Y * offset));
        }
        return points;
    }

    /// <summary>The point at distance <paramref name="s"/> along the route and the unit normal there.</summary>
    private static (Point2D Point, Point2D Normal) Sample(IReadOnlyList<Point2D> path, double[] cumulative, double s)
    {
        int i = 1;
        while (i < path.Count - 1 && cumulative[i] < s) i++;
        var a = path[i - 1];
        var b = path[i];
        double segment = cumulative[i] - cumulative[i - 1];
        double t = segment > 0 ? Math.Clamp((s - cumulative[i - 1]) / segment, 0, 1) : 0;
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        var normal = len > 0 ? new Point2D(-dy / len, dx / len) : new Point2D(0, 1);
        return (new Point2D(a.X + dx * t, a.Y + dy * t), normal);
    }
}
