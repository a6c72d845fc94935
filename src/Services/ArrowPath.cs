using System.Collections.Generic;
using System.Linq;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Pure arrow geometry: every polyline operation the overlay's gestures need — segment
/// selection, waypoint insertion/removal, axis-aligned nudges, segment dragging, whole-arrow
/// translation — with no UI types, so the shape logic stays testable and the WPF view stays a
/// thin layer. All points are image pixels.
/// </summary>
public static class ArrowPath
{
    /// <summary>The full polyline: Start, the waypoints in order, then End.</summary>
    public static List<Point2D> Points(ArrowAnnotation arrow)
    {
        // Always at least two points, so segment i runs from point i to point i + 1. Inserting
        // into or removing from this list leaves arrow.Waypoints untouched; write through
        // SetPoint.
        var points = new List<Point2D>(arrow.Waypoints.Count + 2) { arrow.Start };
        points.AddRange(arrow.Waypoints);
        points.Add(arrow.End);
        return points;
    }

    /// <summary>Writes a polyline index back into the arrow's fields (0 = Start, last = End, between = Waypoints).</summary>
    public static void SetPoint(ArrowAnnotation arrow, int index, Point2D point)
    {
        // Out-of-range indices clamp to an end rather than throw. With two waypoints the indices
        // are 0–3, and any index of 3 or more writes End.
        if (index <= 0) { arrow.Start = point; return; }
        if (index > arrow.Waypoints.Count) { arrow.End = point; return; }
        arrow.Waypoints[index - 1] = point;
    }

    /// <summary>
    /// Angle of the head's approach stem (radians): from the nearest point before End that is
    /// distinct from it, looking back along the arrow toward the tail, to End.
    /// </summary>
    public static double EndAngle(ArrowAnnotation arrow)
    {
        var points = Points(arrow);
        const double distinct = 1e-6;

        // Starts one before End and walks back, skipping points stacked on End, which would give
        // no direction.
        for (var index = points.Count - 2; index >= 0; index--)
            if (points[index].DistanceTo(arrow.End) > distinct)
                return System.Math.Atan2(arrow.End.Y - points[index].Y, arrow.End.X - points[index].X);

        // Every point coincides with End, so the head falls back to pointing along +X.
        return 0;
    }

    /// <summary>
    /// Angle of the tail's stem (radians): from the first point after Start that is distinct
    /// from it, looking onward down the arrow. Mirror of <see cref="EndAngle"/> for the tail.
    /// </summary>
    public static double StartAngle(ArrowAnnotation arrow)
    {
        var points = Points(arrow);
        const double distinct = 1e-6;

        for (var index = 1; index < points.Count; index++)
            if (points[index].DistanceTo(arrow.Start) > distinct)
                return System.Math.Atan2(arrow.Start.Y - points[index].Y, arrow.Start.X - points[index].X);

        // Measured from the next point out to Start: Start (0,0) with next point (10,0) gives π,
        // so a degenerate arrow gets the tail of a left-to-right arrow.
        return System.Math.PI;
    }

    /// <summary>Index of the path segment (0 = Start → first point … last = last point → End) closest to a point.</summary>
    public static int NearestSegment(ArrowAnnotation arrow, Point2D near)
    {
        var points = Points(arrow);
        var best = 0;
        var bestDistance = double.MaxValue;

        // Strict < keeps the earlier segment on ties.
        for (var index = 0; index < points.Count - 1; index++)
        {
            var distance = Project(points[index], points[index + 1], near).DistanceTo(near);
            if (distance < bestDistance) { bestDistance = distance; best = index; }
        }

        return best;
    }

    /// <summary>
    /// Inserts a waypoint at the point on the arrow closest to a point — the "bending an arrow
    /// into a polyline" gesture. Returns the new point's index. The new point sits exactly on the
    /// existing line, so nothing visibly moves until it's dragged.
    /// </summary>
    public static int AddWaypoint(ArrowAnnotation arrow, Point2D near)
    {
        var points = Points(arrow);
        var segment = NearestSegment(arrow, near);
        var waypoint = Project(points[segment], points[segment + 1], near);

        // Segment i lies between polyline points i and i + 1, so the new point goes to
        // Waypoints[i] and polyline index i + 1.
        arrow.Waypoints.Insert(segment, waypoint);
        return segment + 1;
    }

    /// <summary>Index of the waypoint (1-based, same indexing as <see cref="SetPoint"/>) nearest a point within a reach (image pixels), or -1.</summary>
    public static int WaypointAt(ArrowAnnotation arrow, Point2D near, double reach)
    {
        var best = -1;
        // Seeding with reach rejects anything farther away. Because of <=, a waypoint exactly at
        // reach still counts, and on ties the later waypoint wins.
        var bestDistance = reach;

        for (var index = 0; index < arrow.Waypoints.Count; index++)
        {
            var distance = arrow.Waypoints[index].DistanceTo(near);
            if (distance <= bestDistance) { bestDistance = distance; best = index + 1; }
        }

        return best;
    }

    /// <summary>Removes the waypoint at a polyline index; Start/End cannot be removed.</summary>
    public static void RemoveWaypoint(ArrowAnnotation arrow, int pointIndex)
    {
        // Indices 0 and Count + 1 (Start and End) and anything outside them are ignored.
        if (pointIndex >= 1 && pointIndex <= arrow.Waypoints.Count)
            arrow.Waypoints.RemoveAt(pointIndex - 1);
    }

    /// <summary>Snaps the segment nearest a point to axis-aligned by moving just its far end.</summary>
    public static void MakeAxisAligned(ArrowAnnotation arrow, Point2D near, bool horizontal)
    {
        var points = Points(arrow);
        var segment = NearestSegment(arrow, near);
        var a = points[segment];
        var far = segment + 1;
        var b = points[far];

        // Only the far end moves, so earlier segments keep their shape. For example, a (0,0) and b
        // (10,3) made horizontal gives b = (10,0).
        SetPoint(arrow, far, horizontal ? new Point2D(b.X, a.Y) : new Point2D(a.X, b.Y));
    }

    /// <summary>
    /// Moves one segment's two endpoints (by polyline index) by a delta — the mid-segment drag
    /// gesture. An axis-aligned segment slides sideways along its perpendicular instead of along
    /// its length, so a drag nudges an elbow rather than stretching one arm.
    /// </summary>
    public static void SlideSegment(ArrowAnnotation arrow, IReadOnlyList<Point2D> from, int segment, double dx, double dy)
    {
        // Positions come from the from snapshot plus the delta, so dx and dy are totals since the
        // drag began, not per-move steps.
        if (segment < 0 || segment + 1 >= from.Count) return;

        var a = from[segment];
        var b = from[segment + 1];

        // 0.5 px tolerance. A segment short in both axes counts as vertical. Example:
        // (5,0)→(5.3,40) dragged by (4,7) moves both ends by (4,0).
        if (System.Math.Abs(a.X - b.X) < 0.5) dy = 0;       // vertical run: move horizontally
        else if (System.Math.Abs(a.Y - b.Y) < 0.5) dx = 0;  // horizontal run: move vertically

        // Both ends move, so each neighbouring segment stretches to follow.
        SetPoint(arrow, segment, new Point2D(a.X + dx, a.Y + dy));
        SetPoint(arrow, segment + 1, new Point2D(b.X + dx, b.Y + dy));
    }

    public static void Translate(ArrowAnnotation arrow, double dx, double dy)
    {
        arrow.Start = new Point2D(arrow.Start.X + dx, arrow.Start.Y + dy);
        arrow.End = new Point2D(arrow.End.X + dx, arrow.End.Y + dy);

        for (var index = 0; index < arrow.Waypoints.Count; index++)
            arrow.Waypoints[index] = new Point2D(arrow.Waypoints[index].X + dx, arrow.Waypoints[index].Y + dy);
    }

    public static void Reverse(ArrowAnnotation arrow)
    {
        (arrow.Start, arrow.End) = (arrow.End, arrow.Start);
        // The waypoints are reversed along with the swapped ends so the same path is traced with
        // the head at the other end.
        arrow.Waypoints.Reverse();
    }

    /// <summary>Axis-aligned bounds of the whole polyline.</summary>
    public static (double MinX, double MinY, double MaxX, double MaxY) Bounds(ArrowAnnotation arrow)
    {
        var points = Points(arrow);
        // Points never returns an empty list, so Min and Max always have values.
        return (points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
    }

    /// <summary>Closest point to <paramref name="p"/> on the segment <paramref name="a"/>–<paramref name="b"/>.</summary>
    private static Point2D Project(Point2D a, Point2D b, Point2D p)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        // Avoids dividing by a zero length.
        if (lengthSquared < 1e-12) return a;  // degenerate: a single point

        // Clamping keeps the result on the segment, not the infinite line. For a (0,0), b (10,0),
        // p (15,5): t = 1.5 → 1, giving (10,0).
        var t = System.Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0, 1);
        return new Point2D(a.X + t * dx, a.Y + t * dy);
    }
}
