/*
 * Reads DXF text as alternating group-code and value lines and returns either the curves of one
 * colour from the ENTITIES section, as point lists, or the named block inserts. Both readers call
 * ReadUnitScaleToMm first so that coordinates come out in millimetres. They then walk the file
 * pair by pair and hand each entity record to a reader. Each reader gathers the entity's pairs
 * with ReadPairs and returns the index of the next code-0 line, which keeps the outer loop
 * aligned. Arcs and NURBS splines are flattened into points within the curve tolerance, and any
 * malformed number or geometry throws InvalidDataException, which aborts the whole read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using IxdeLor.Models;
namespace IxdeLor.Services;
public static class ZukenDxfCurves
{
    /// <summary>
    /// Default colour number for Read, compared with the value Colour returns for each entity.
    /// </summary>
    public const int BundleColour = 3;
    /// <summary>
    /// Reads the file again on its own and returns millimetres per drawing unit for the standard
    /// INSUNITS codes: inches 25.4, feet 304.8, millimetres 1, centimetres 10 and metres 1000. Any
    /// other code returns null at once, as does a file without the variable.
    /// </summary>
    public static double? ReadUnitScaleToMm(string path)
    {
        var lines = File.ReadAllLines(path);
        // Stepping by two assumes every group code sits on an even line, and the i + 3 bound
        // guarantees the value line exists.
        for (int i = 0; i + 3 < lines.Length; i += 2)
        {
            if (lines[i].Trim() == "9" && lines[i + 1].Trim() == "$INSUNITS" && lines[i + 2].Trim() == "70")
                return lines[i + 3].Trim() switch { "1" => 25.4, "2" => 304.8, "4" => 1.0, "5" => 10.0, "6" => 1000.0, _ => null };
        }
        return null;
    }
    public static List<List<(double X, double Y)>> Read(string dxfPath, int colour = BundleColour, double maxChordDeg = 2.5)
    {
        // The argument is checked before the file, so a bad maxChordDeg throws even when the path
        // does not exist.
        if (!double.IsFinite(maxChordDeg) || maxChordDeg <= 0.0 || maxChordDeg > 180.0) throw new ArgumentOutOfRangeException(nameof(maxChordDeg));
        var result = new List<List<(double, double)>>();
        if (!File.Exists(dxfPath)) return result;
        var lines = File.ReadAllLines(dxfPath);
        // Unknown units fall back to 1, so coordinates are taken as they are.
        double unitScale = ReadUnitScaleToMm(dxfPath) ?? 1.0;
        // Coordinates are rewritten in place anywhere in the file, the header included, so every
        // reader and every millimetre tolerance later sees scaled values. Knots, weights and
        // bulges are not lengths and stay untouched. For example, in an inch file a code-10 value
        // of 2 becomes 50.8, and the round-trip format keeps full precision.
        if (unitScale != 1.0)
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                string code = lines[i].Trim();
                if (code is "10" or "20" or "11" or "21") lines[i + 1] = (D(lines[i + 1]) * unitScale).ToString("R", CultureInfo.InvariantCulture);
            }
        int p = 0;
        bool inEntities = false;
        while (p + 1 < lines.Length)
        {
            string code = lines[p].Trim(), val = lines[p + 1].Trim();
            p += 2;
            // The section's name pair is consumed here, so a value such as ENTITIES is never read
            // as an entity record.
            if (code == "0" && val == "SECTION") { if (p + 1 < lines.Length && lines[p].Trim() == "2") { inEntities = lines[p + 1].Trim() == "ENTITIES"; p += 2; } continue; }
            if (code == "0" && val == "ENDSEC") { inEntities = false; continue; }
            // Pairs of entity types that are not handled are skipped one at a time until the next
            // code-0 line.
            if (!inEntities || code != "0") continue;
            // Each reader returns the index of the next code-0 line, so p lands on the following
            // entity.
            switch (val)
            {
                case "SPLINE": p = ReadSpline(lines, p, colour, maxChordDeg, result); break;
                case "LWPOLYLINE": p = ReadLwPolyline(lines, p, colour, maxChordDeg, result); break;
                case "LINE": p = ReadLine(lines, p, colour, result); break;
            }
        }
        return result;
    }

    /// <summary>
    /// Named block INSERT positions. Names are kept as read; nothing here maps a
    /// name to a note or a net.
    /// </summary>
    public readonly record struct Insert(string Name, double X, double Y, double Rotation);
    /// <summary>
    /// Uses the same section walk as Read but leaves the lines unscaled; only the insertion point
    /// is scaled, and the rotation is kept as read.
    /// </summary>
    public static List<Insert> ReadInserts(string dxfPath)
    {
        var result = new List<Insert>();
        if (!File.Exists(dxfPath)) return result;
        var lines = File.ReadAllLines(dxfPath);
        double unitScale = ReadUnitScaleToMm(dxfPath) ?? 1.0;
        int p = 0;
        bool inEntities = false;
        while (p + 1 < lines.Length)
        {
            string code = lines[p].Trim(), val = lines[p + 1].Trim();
            p += 2;
            if (code == "0" && val == "SECTION") { if (p + 1 < lines.Length && lines[p].Trim() == "2") { inEntities = lines[p + 1].Trim() == "ENTITIES"; p += 2; } continue; }
            if (code == "0" && val == "ENDSEC") { inEntities = false; continue; }
            if (!inEntities || code != "0" || val != "INSERT") continue;
            var pairs = new List<(string, string)>();
            p = ReadPairs(lines, p, pairs);
            // Missing codes default to zero, and when a code repeats the last value wins.
            string name = ""; double x = 0, y = 0, rot = 0;
            foreach (var (tag, tv) in pairs)
            {
                switch (tag)
                {
                    case "2": name = tv; break;
                    case "10": x = D(tv); break;
                    case "20": y = D(tv); break;
                    case "50": rot = D(tv); break;
                }
            }
            // Inserts without a name are dropped.
            if (name.Length > 0) result.Add(new Insert(name, x * unitScale, y * unitScale, rot));
        }
        return result;
    }
    /// <summary>
    /// Collects pairs from i up to a code-0 line and returns its index without consuming it. At the
    /// end of the file it returns the stopping index, so a trailing odd line is ignored.
    /// </summary>
    private static int ReadPairs(string[] lines, int i, List<(string Code, string Val)> pairs)
    {
        for (; i + 1 < lines.Length; i += 2)
        {
            string c = lines[i].Trim();
            if (c == "0") return i;
            pairs.Add((c, lines[i + 1].Trim()));
        }
        return i;
    }
    /// <summary>
    /// Parsing uses the invariant culture, so the decimal point is always '.'. NaN and infinity are
    /// rejected along with text that does not parse.
    /// </summary>
    private static double D(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d)
        ? d : throw new InvalidDataException($"Invalid DXF numeric value '{s}'.");
    /// <summary>
    /// The first parsable code 62 wins. Without one it returns 256, the DXF value for colour by
    /// layer, so such entities match only when 256 is requested; layer colours are not resolved.
    /// </summary>
    private static int Colour(List<(string Code, string Val)> pairs)
    {
        foreach (var (c, v) in pairs) if (c == "62" && int.TryParse(v, out var col)) return col;
        return 256;
    }
    private static int ReadLine(string[] lines, int i, int colour, List<List<(double, double)>> result)
    {
        var pairs = new List<(string, string)>();
        i = ReadPairs(lines, i, pairs);
        // A skipped entity still returns i, so the caller moves past its pairs.
        if (Colour(pairs) != colour) return i;
        double x1 = 0, y1 = 0, x2 = 0, y2 = 0;
        foreach (var (c, v) in pairs) switch (c) { case "10": x1 = D(v); break; case "20": y1 = D(v); break; case "11": x2 = D(v); break; case "21": y2 = D(v); break; }
        // Lines whose ends differ by at most 1e-6 on both axes, measured after scaling, are
        // dropped as degenerate.
        if (Math.Abs(x1 - x2) > 1e-6 || Math.Abs(y1 - y2) > 1e-6)
            result.Add(new List<(double, double)> { (x1, y1), (x2, y2) });
        return i;
    }
    private static int ReadLwPolyline(string[] lines, int i, int colour, double maxChordDeg, List<List<(double, double)>> result)
    {
        // LWPOLYLINE vertices are (10,20[,42 bulge]) triples, so the bulge is
        // carried per vertex.
        var pairs = new List<(string, string)>();
        i = ReadPairs(lines, i, pairs);
        if (Colour(pairs) != colour) return i;
        var vertices = new List<(double X, double Y, double Bulge)>();
        bool closed = false;
        double? pendingX = null;
        foreach (var (c, v) in pairs)
        {
            switch (c)
            {
                // Bit 1 of the flags marks a closed polyline, hence the odd test; an unparsable
                // value counts as open.
                case "70": closed = (int.TryParse(v, out int f) ? f : 0) % 2 == 1; break;
                case "10":
                    // A second X before any Y means a vertex lacks its Y value.
                    if (pendingX is not null) throw new InvalidDataException("DXF polyline vertex has no Y coordinate.");
                    pendingX = D(v);
                    break;
                case "20":
                    if (pendingX is null) break;
                    vertices.Add((pendingX.Value, D(v), 0));
                    pendingX = null;
                    break;
                // A bulge belongs to the last complete vertex and describes the segment leaving
                // it; a bulge before any vertex is ignored.
                case "42":
                    if (vertices.Count > 0)
                    {
                        var last = vertices[^1];
                        vertices[^1] = (last.X, last.Y, D(v));
                    }
                    break;
            }
        }
        if (pendingX is not null) throw new InvalidDataException("DXF polyline vertex has no Y coordinate.");
        if (vertices.Count < 2) return i;
        var points = new List<(double X, double Y)>();
        // A closed polyline gets one extra segment back to vertex 0 through the modulo below, so
        // its last point repeats the first.
        int segmentCount = closed ? vertices.Count : vertices.Count - 1;
        points.Add((vertices[0].X, vertices[0].Y));
        for (int k = 0; k < segmentCount; k++)
        {
            var a = vertices[k];
            var b = vertices[(k + 1) % vertices.Count];
            if (Math.Abs(a.Bulge) < 1e-9)
            {
                points.Add((b.X, b.Y));
                continue;
            }

            // Theta is the included angle; the bulge is tan(theta / 4).
            double theta = 4.0 * Math.Atan(a.Bulge);
            double chord = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            // With a zero chord no centre can be placed, so the arc is rejected.
            if (chord == 0) throw new InvalidDataException("DXF arc has coincident endpoints and nonzero bulge.");
            double radius = chord / (2.0 * Math.Sin(Math.Abs(theta) / 2.0));
            double mx = (a.X + b.X) / 2.0, my = (a.Y + b.Y) / 2.0;
            // The distance from the midpoint to the centre is the radius minus the sagitta,
            // chord(1 - b²)/(4b), and its sign follows the bulge. Example: from (0,0) to (10,0)
            // with bulge 1, theta is π, the offset is 0, the centre is (5,0), the radius is 5 and
            // the start angle is π, so the samples sweep counterclockwise through (5,-5).
            double offset = chord * (1.0 - a.Bulge * a.Bulge) / (4.0 * a.Bulge);
            double perpX = -(b.Y - a.Y) / chord, perpY = (b.X - a.X) / chord;
            double centerX = mx + perpX * offset, centerY = my + perpY * offset;
            double start = Math.Atan2(a.Y - centerY, a.X - centerX);
            const double maxSagittaMm = ZukenGeometry.CurveToleranceMm;
            // The step is the smaller of maxChordDeg and the angle whose sagitta r(1 -
            // cos(step/2)) equals the tolerance. The clamp keeps acos defined when the tolerance
            // exceeds twice the radius.
            double maxStep = Math.Min(maxChordDeg * Math.PI / 180.0, 2.0 * Math.Acos(Math.Clamp(1.0 - maxSagittaMm / radius, -1.0, 1.0)));
            // For a very large radius the acos term rounds to zero, and a NaN also fails this
            // test.
            if (!(maxStep > 0)) throw new InvalidDataException("DXF arc exceeds supported numeric precision.");
            double stepCount = Math.Ceiling(Math.Abs(theta) / maxStep);
            if (stepCount > 100000) throw new InvalidDataException("DXF arc exceeds the precision sampling limit.");
            // Every arc gets at least two steps. Example: a semicircle limited by 2.5° needs
            // π/0.0436 = 72 steps, giving 71 interior points plus the exact endpoint.
            int steps = Math.Max(2, (int)stepCount);
            for (int j = 1; j < steps; j++)
            {
                double a2 = start + theta * j / steps;
                points.Add((centerX + radius * Math.Cos(a2), centerY + radius * Math.Sin(a2)));
            }
            // The exact vertex is appended rather than a computed point, so the next segment
            // starts where this one ends.
            points.Add((b.X, b.Y));
        }
        result.Add(points);
        return i;
    }
    private static int ReadSpline(string[] lines, int i, int colour, double maxChordDeg, List<List<(double, double)>> result)
    {
        // DXF splines may be rational NURBS. A fit-point-only representation is
        // intentionally rejected: re-fitting points would invent geometry.
        var pairs = new List<(string, string)>();
        i = ReadPairs(lines, i, pairs);
        if (Colour(pairs) != colour) return i;
        int degree = 3;
        var knots = new List<double>();
        var weights = new List<double>();
        var ctrl = new List<(double, double)>();
        var fit = new List<(double, double)>();
        double? pendingX = null, pendingFX = null;
        foreach (var (c, v) in pairs)
        {
            switch (c)
            {
                // An unparsable degree falls back to 3.
                case "71": degree = int.TryParse(v, out var deg) ? deg : 3; break;
                case "40": knots.Add(D(v)); break;
                case "41": weights.Add(D(v)); break;
                // An X waits for its Y, and a later 10 overwrites an unmatched one.
                case "10": pendingX = D(v); break;
                case "20": if (pendingX is null) break; ctrl.Add((pendingX.Value, D(v))); pendingX = null; break;
                case "11": pendingFX = D(v); break;
                case "21": if (pendingFX is not null) { fit.Add((pendingFX.Value, D(v))); pendingFX = null; } break;
            }
        }
        List<(double, double)> flat;
        // A complete definition needs n + p + 1 knots. Otherwise the spline throws, and this
        // aborts the whole Read when the spline has the requested colour.
        bool hasCompleteExplicitGeometry = ctrl.Count >= 2 && knots.Count == ctrl.Count + degree + 1;
        if (hasCompleteExplicitGeometry)
            flat = FlattenNurbs(ctrl, knots, weights, degree, maxChordDeg);
        else
            throw new InvalidDataException("DXF spline lacks a complete control polygon and knot vector; fit points alone do not define its geometry.");
        if (flat.Count >= 2) result.Add(flat);
        return i;
    }
    /// <summary>Splits a NURBS curve into Bezier pieces by exact Boehm insertion on control points lifted into homogeneous coordinates, then flattens each piece until its deviation from the chord is within 0.01 mm.</summary>
    private static List<(double X, double Y)> FlattenNurbs(List<(double X, double Y)> ctrl, List<double> knots, List<double> weights, int degree, double maxChordDeg)
    {
        int n = ctrl.Count;
        bool rational = weights.Count != 0;
        // The degree must be between 1 and 12 and below the control point count. Knots must not
        // decrease, and weights, when present, must be positive and match the control points one
        // to one.
        if (degree < 1 || degree >= n || degree > 12 || knots.Zip(knots.Skip(1)).Any(p => p.Second < p.First) || rational && (weights.Count != n || weights.Any(w => w <= 0)))
            throw new InvalidDataException("Invalid DXF spline degree, knots, or weights.");
        double u0 = knots[degree], u1 = knots[n];
        // The first p+1 knots must all equal the start of the domain and the last p+1 must all
        // equal its end. This makes the curve start and end on its first and last control points,
        // which the result list relies on.
        if (u1 <= u0 || knots.Take(degree + 1).Any(u => u != u0) || knots.Skip(n).Any(u => u != u1))
            throw new InvalidDataException("Unclamped or degenerate DXF spline cannot be flattened with a verified error bound.");
        // Control points are lifted to homogeneous form (x·w, y·w, w), with weight 1 when no
        // weights are given.
        var h = ctrl.Select((p, i) => { double wi = weights.Count == 0 ? 1.0 : weights[i]; return (p.X * wi, p.Y * wi, wi); }).ToList();
        var knotList = new List<double>(knots);
        // Each distinct interior knot is raised to multiplicity p, which splits the curve into
        // Bezier pieces. Example: a cubic with 5 points and knots 0,0,0,0,0.5,1,1,1,1 gets 0.5
        // inserted twice, giving 7 points and two pieces.
        foreach (double u in knots.Where(u => u > u0 && u < u1).Distinct())
        {
            int multiplicity = knotList.Count(k => k == u);
            if (multiplicity > degree) throw new InvalidDataException("Discontinuous DXF spline requires separate paths.");
            while (multiplicity < degree)
            {
                // k is the span index, the last knot not greater than u.
                int k = knotList.FindLastIndex(v => v <= u);
                var inserted = new (double, double, double)[h.Count + 1];
                // Points up to k - p stay as they are, points from k - m shift up one place, and
                // those between are blended with alpha.
                for (int i = 0; i <= k - degree; i++) inserted[i] = h[i];
                for (int i = k - multiplicity; i < h.Count; i++) inserted[i + 1] = h[i];
                for (int i = k - degree + 1; i <= k - multiplicity; i++)
                {
                    double alpha = (u - knotList[i]) / (knotList[i + degree] - knotList[i]);
                    inserted[i] = Mix(h[i - 1], h[i], alpha);
                }
                h = inserted.ToList();
                // The new knot goes after index k, keeping the list sorted.
                knotList.Insert(k + 1, u);
                multiplicity++;
            }
        }
        var result = new List<(double, double)> { ctrl[0] };
        // Pieces step by p because neighbouring pieces share their end point.
        for (int offset = 0; offset + degree < h.Count; offset += degree)
            Flatten(h.Skip(offset).Take(degree + 1).ToArray(), 0);
        // The last point is set to the exact final control point to remove rounding.
        result[^1] = ctrl[^1];
        return result;

        // Recursion appends only the end point of each accepted piece and handles left before
        // right, so points stay in order along the curve.
        void Flatten((double X, double Y, double W)[] points, int depth)
        {
            var planar = points.Select(p => new Point2D(p.X / p.W, p.Y / p.W)).ToArray();
            var chord = planar[0]; var last = planar[^1];
            double dx = last.X - chord.X, dy = last.Y - chord.Y, length2 = dx * dx + dy * dy;
            // Deviation is measured from each projected control point to the chord segment. A
            // piece with positive weights lies inside the hull of those points, so this bounds the
            // curve's deviation; a zero-length chord measures from the start point.
            double maxDeviation = planar.Max(p => { double t = length2 == 0 ? 0 : Math.Clamp(((p.X - chord.X) * dx + (p.Y - chord.Y) * dy) / length2, 0, 1); return p.DistanceTo(new Point2D(chord.X + dx * t, chord.Y + dy * t)); });
            double bend = ZukenGeometry.Length(planar) - chord.DistanceTo(last);
            // Both the deviation and the excess of control-polygon length over chord length must
            // be small, and the length allowance halves with each level of depth.
            if (maxDeviation <= ZukenGeometry.CurveToleranceMm && bend <= 0.001 * Math.Pow(0.5, depth)) { result.Add((last.X, last.Y)); return; }
            if (depth >= 28 || result.Count > 100000) throw new InvalidDataException("DXF spline exceeds the precision subdivision limit.");
            var left = new (double X, double Y, double W)[points.Length];
            var right = new (double X, double Y, double W)[points.Length];
            var work = points.ToArray();
            left[0] = work[0]; right[^1] = work[^1];
            // De Casteljau halving in homogeneous coordinates splits the rational piece exactly at
            // its midpoint: left takes the first point of each level and right takes the last.
            for (int k = 1; k < points.Length; k++)
            {
                for (int i = 0; i < points.Length - k; i++) work[i] = Mix(work[i], work[i + 1], 0.5);
                left[k] = work[0]; right[points.Length - k - 1] = work[points.Length - k - 1];
            }
            Flatten(left, depth + 1);
            Flatten(right, depth + 1);
        }
    }

    private static (double X, double Y) DeBoor(List<(double X, double Y)> ctrl, List<double> knots, List<double> weights, bool rational, int p, double u)
    {
        int n = ctrl.Count;
        int k = p;
        while (k < n - 1 && u >= knots[k + 1]) k++;
        var dx = new double[p + 1];
        var dy = new double[p + 1];
        var dw = new double[p + 1];
        for (int j = 0; j <= p; j++)
        {
            int ci = k - p + j;
            double w = rational ? weights[ci] : 1.0;
            dx[j] = ctrl[ci].X * w;
            dy[j] = ctrl[ci].Y * w;
            dw[j] = w;
        }
        for (int r = 1; r <= p; r++)
            for (int j = p; j >= r; j--)
            {
                int ci = k - p + j;
                double denom = knots[ci + p - r + 1] - knots[ci];
                double a = denom <= 0 ? 0 : (u - knots[ci]) / denom;
                dx[j] = (1 - a) * dx[j - 1] + a * dx[j];
                dy[j] = (1 - a) * dy[j - 1] + a * dy[j];
                dw[j] = (1 - a) * dw[j - 1] + a * dw[j];
            }
        return dw[p] != 0 ? (dx[p] / dw[p], dy[p] / dw[p]) : (dx[p], dy[p]);
    }
    /// <summary>
    /// Blends all three components linearly, so t = 0 gives a and t = 1 gives b.
    /// </summary>
    internal static (double X, double Y, double W) Mix((double X, double Y, double W) a, (double X, double Y, double W) b, double t) => (a.X * (1 - t) + b.X * t, a.Y * (1 - t) + b.Y * t, a.W * (1 - t) + b.W * t);
}
