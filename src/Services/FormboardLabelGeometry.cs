using IxdeLor.Models;

namespace IxdeLor.Services;

public static class FormboardLabelGeometry
{
    /// <summary>Midpoint of a polyline segment; spline segments return the Catmull–Rom value at t = 0.5.</summary>
    public static Point2D SegmentAnchor(IReadOnlyList<Point2D> points, FormboardWire wire, int index)
    {
        var a = points[index];
        var b = points[index + 1];
        // Only a polyline of three or more points can curve; two points always give the plain
        // midpoint.
        if (points.Count > 2 && (wire.IsSpline || wire.SegmentSplines.GetValueOrDefault(index)))
        {
            // At either end, a missing neighbour is replaced by the segment's own endpoint.
            var p0 = index > 0 ? points[index - 1] : a;
            var p3 = index + 2 < points.Count ? points[index + 2] : b;
            // Same as (-p0 + 9a + 9b - p3) / 16. Collinear evenly spaced points, e.g. X -10, 0,
            // 10, 20, give the plain midpoint 5.
            return new Point2D((a.X + b.X) / 2 + (b.X - p0.X - p3.X + a.X) / 16,
                (a.Y + b.Y) / 2 + (b.Y - p0.Y - p3.Y + a.Y) / 16);
        }
        return new Point2D((a.X + b.X) / 2, (a.Y + b.Y) / 2);
    }

    /// <summary>Degrees to rotate a piece so it reads text-up on a diagram (no upside-down results).</summary>
    public static double ReadableAngle(double dx, double dy)
    {
        var degrees = Math.Atan2(dy, dx) * 180 / Math.PI;
        // The result lies in [-90, 90): 90 gives -90, 135 gives -45, and -135 gives 45.
        if (degrees >= 90) degrees -= 180;
        if (degrees < -90) degrees += 180;
        return degrees;
    }

    /// <summary>Readable rotation of the path tangent nearest the position; 0 when the path is too short.</summary>
    public static double AngleNear(IReadOnlyList<Point2D> path, Point2D position)
    {
        var best = double.MaxValue;
        var fallback = 0.0;
        for (var i = 0; i + 1 < path.Count; i++)
        {
            var a = path[i];
            var b = path[i + 1];
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var lengthSquared = dx * dx + dy * dy;
            // Zero-length segments give no direction. If every segment is like this, the result
            // stays 0.
            if (lengthSquared < 1e-12) continue;
            // The position is projected onto the segment and clamped to its ends.
            var t = Math.Clamp(((position.X - a.X) * dx + (position.Y - a.Y) * dy) / lengthSquared, 0, 1);
            var gapX = position.X - a.X - t * dx;
            var gapY = position.Y - a.Y - t * dy;
            var gap = gapX * gapX + gapY * gapY;
            // Strict comparison, so the earlier segment wins when distances are equal.
            if (gap < best) { best = gap; fallback = ReadableAngle(dx, dy); }
        }
        return fallback;
    }
}
