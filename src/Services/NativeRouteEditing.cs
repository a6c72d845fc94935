/*
 * Edits a wire's point list in place, either for one source route span or for one bend. SetShape
 * rebuilds the points from a span's first index to its last as a straight chord or a sampled
 * curve. ReplaceSpan then splices those points into the wire's full point list, writes the
 * interior back as waypoints, and shifts later span indices and per-segment dictionaries by the
 * change in count. RemoveBranchBend moves a single waypoint onto its neighbours' line. IsCurved
 * reports whether any interior point strays off the chord.
 */
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Route-span editing that belongs to the native model rather than to any rendering surface:
/// reshaping a Zuken straight/curve segment and removing bends.
/// </summary>
public static class NativeRouteEditing
{
    public static bool IsCurved(IReadOnlyList<Point2D> points)
    {
        // Two points can only form a chord, so they never count as curved.
        if (points.Count < 3) return false;
        var p0 = points[0]; var p1 = points[^1];
        double dx = p1.X - p0.X, dy = p1.Y - p0.Y, length = p0.DistanceTo(p1);
        // The cross product over the chord length gives each interior point's distance from the
        // line. When both ends coincide, the distance is taken from the start point instead.
        return points.Skip(1).Take(points.Count - 2).Any(p => length < 1e-9
            ? p.DistanceTo(p0) > 1e-7
            : Math.Abs((p.X - p0.X) * dy - (p.Y - p0.Y) * dx) / length > 1e-7);
    }

    public static void SetShape(FormboardWire wire, ZukenRouteSegment span, bool curved,
        Point2D? control = null)
    {
        var points = wire.GetVisualPoints();
        int first = span.FirstPointIndex, last = span.LastPointIndex;
        if (first < 0 || last <= first || last >= points.Count) return;

        var a = points[first]; var b = points[last];
        var replacement = new List<Point2D> { a };
        if (curved)
        {
            // Swapping a and b flips both the sign and the perpendicular, so the default control
            // point stays the same. For a=(0,0), b=(10,0) it is (5,3) either way.
            int sign = a.X < b.X || (a.X == b.X && a.Y <= b.Y) ? 1 : -1;
            var c = control ?? new Point2D((a.X + b.X) / 2 - (b.Y - a.Y) * 0.3 * sign,
                (a.Y + b.Y) / 2 + (b.X - a.X) * 0.3 * sign);
            span.CurveControlPoint = c;
            // Samples the quadratic Bézier at t=i/32, so a curve holds 33 points with the two ends
            // and a straight span holds 2.
            for (int i = 1; i < 32; i++)
            {
                double t = i / 32.0, u = 1 - t;
                replacement.Add(new Point2D(u * u * a.X + 2 * u * t * c.X + t * t * b.X,
                    u * u * a.Y + 2 * u * t * c.Y + t * t * b.Y));
            }
        }
        else span.CurveControlPoint = null;
        replacement.Add(b);
        ReplaceSpan(wire, first, last, replacement);
        wire.IsSpline = false; wire.SegmentSplines.Clear();
    }

    private static void ReplaceSpan(FormboardWire wire, int first, int last, List<Point2D> replacement)
    {
        var all = wire.GetAllPoints();
        // For a span from 2 to 5 (4 points) replaced by 33 points, delta is 29.
        int delta = replacement.Count - (last - first + 1);
        all.RemoveRange(first, last - first + 1); all.InsertRange(first, replacement);
        wire.Waypoints = all.Skip(1).Take(all.Count - 2).ToList();
        foreach (var s in wire.ZukenSource.Segments)
        {
            // The edited span's own last index becomes first+replacement.Count-1, since it equals
            // last.
            if (s.FirstPointIndex >= last) s.FirstPointIndex += delta;
            if (s.LastPointIndex >= last) s.LastPointIndex += delta;
        }
        void shift<T>(Dictionary<int, T> values)
        {
            // Drops the keys from first to last-1, which belong to the replaced segments, and
            // moves keys at or after last by delta.
            var affected = values.Where(kv => kv.Key < first || kv.Key >= last).ToArray();
            values.Clear();
            foreach (var kv in affected) values[kv.Key >= last ? kv.Key + delta : kv.Key] = kv.Value;
        }
        shift(wire.SegmentLengthConstraints); shift(wire.SegmentAngleConstraints); shift(wire.SegmentLabelOffsets);
    }

    /// <summary>
    /// Straightens a bend by moving its point onto the line between its two neighbouring
    /// points, at its proportional distance along the run, and clears the curve control of
    /// any span that starts or ends there.
    /// </summary>
    public static bool RemoveBranchBend(FormboardWire wire, Point2D position)
    {
        var points = wire.GetVisualPoints();
        if (points.Count < 3) return false;
        // Searches only interior points, since the end points are not bends.
        int index = points.FindIndex(1, Math.Max(0, points.Count - 2), p => p.DistanceTo(position) <= 1e-7);
        if (index <= 0 || index >= points.Count - 1) return false;
        var before = points[index - 1]; var after = points[index + 1];
        double before_distance = before.DistanceTo(position), after_distance = position.DistanceTo(after);
        // A bend 3 from before and 1 from after gives t=0.75. If both distances are zero, t is
        // 0.5.
        double t = before_distance + after_distance > 0 ? before_distance / (before_distance + after_distance) : 0.5;
        // The offset by one matches ReplaceSpan, which stores waypoints as the points between the
        // two ends.
        wire.Waypoints[index - 1] = new Point2D(before.X + (after.X - before.X) * t,
            before.Y + (after.Y - before.Y) * t);
        // A drawn wire has no source spans to clear.
        foreach (var span in (wire.ZukenSource?.Segments ?? []).Where(s => s.FirstPointIndex == index || s.LastPointIndex == index))
            span.CurveControlPoint = null;
        return true;
    }
}
