using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Pure geometry for editing the polyline routes of wires — no WPF types, so it is
/// unit-testable.
/// <list type="bullet">
///   <item><see cref="FollowMovedEnd"/> keeps an orthogonal run squared to a dragged endpoint.
///   When the first two segments from that end are not a horizontal/vertical pair, nothing
///   is changed.</item>
///   <item><see cref="ApplyPinStub"/> dragging a <i>segment</i> of a wire on a pin edge bends
///   the orthogonal wire around a fixed stub at the pin; when the drag comes back within
///   <see cref="PinSnapTolerance"/> of the pin edge the route straightens instead, and this is
///   reported via the result's <see cref="PinStubDrag.Collapsed"/>.</item>
///   <item><see cref="RemoveRedundantWaypoints"/> removes double vertices and collinear midpoints.</item>
/// </list>
/// </summary>
public static class WireRouteEditing
{
    /// <summary>How far a wire extends from a pin edge before it is free to bend from the attached run.</summary>
    public const double PinStubLength = 20.0;

    /// <summary>Dropping a drag within this of the pin edge centerline collapses the stub.</summary>
    public const double PinSnapTolerance = 6.0;

    #region Move an endpoint onto a run

    /// <summary>
    /// Moves the start or end point of a route to <paramref name="newEnd"/> and slides the
    /// neighboring corner so both segments next to it stay orthogonal.
    /// </summary>
    /// <remarks>
    /// <para><paramref name="start"/> selects which end of the route is moved.</para>
    /// <para>Returns <c>false</c> and leaves the route untouched when it has fewer than three
    /// points, when the end hardly moves, or when the first segment from that end and the
    /// one after it are not a horizontal/vertical pair.</para>
    /// </remarks>
    public static bool FollowMovedEnd(IList<Point2D> waypoints, bool start, Point2D newEnd)
    {
        // A route needs the end point, the corner next to it and the point beyond that corner, so
        // fewer than three points cannot be squared.
        int n = waypoints.Count;
        if (n < 3)
        {
            return false;
        }

        // For the end of the route these indices mirror the start: n-1, n-2 and n-3.
        int anchor = start ? 0 : n - 1;
        int fixedMiddle = start ? 1 : n - 2;
        int detached = start ? 2 : n - 3;
        Point2D anchorPoint = waypoints[anchor];
        Point2D fixedPoint = waypoints[fixedMiddle];
        Point2D detachedPoint = waypoints[detached];

        // A move under half a unit on both axes counts as no move and returns false, so the caller
        // can tell nothing changed.
        if (Math.Abs(newEnd.X - anchorPoint.X) < 0.5 && Math.Abs(newEnd.Y - anchorPoint.Y) < 0.5)
        {
            return false;
        }

        // The segment from the end is axis-aligned and the next one runs perpendicular to
        // it: the corner slides along the second segment so the first one stays aligned
        // with the moved end.
        bool jogsAlongX = Math.Abs(fixedPoint.Y - anchorPoint.Y) <= 3.0 && Math.Abs(fixedPoint.X - anchorPoint.X) > 3.0;
        bool jogsAlongY = Math.Abs(fixedPoint.X - anchorPoint.X) <= 3.0 && Math.Abs(fixedPoint.Y - anchorPoint.Y) > 3.0;
        // The second segment must be vertical here, so changing only the corner's Y keeps it
        // vertical. For example, anchor (0,0), corner (50,0), next (50,80) and new end (0,10) move
        // the corner to (50,10).
        if (jogsAlongX && Math.Abs(detachedPoint.X - fixedPoint.X) <= 3.0)
        {
            waypoints[fixedMiddle] = new Point2D(fixedPoint.X, newEnd.Y);
        }
        else if (jogsAlongY && Math.Abs(detachedPoint.Y - fixedPoint.Y) <= 3.0)
        {
            waypoints[fixedMiddle] = new Point2D(newEnd.X, fixedPoint.Y);
        }
        else
        {
            return false;
        }

        // The end is written only after the shape check passes, so a refused move leaves every
        // point as it was.
        waypoints[anchor] = newEnd;
        return true;
    }

    #endregion

    #region Pin stub drag (pin-stub rule)

    /// <summary>
    /// Applies dragging one segment of a pin-anchored orthogonal wire. The wire keeps a
    /// straight stub of up to <see cref="PinStubLength"/> from the pin; the rest of the dragged
    /// segment moves with the cursor, and when the cursor returns to the pin edge
    /// center the wire collapses back to a direct orthogonal route.
    /// </summary>
    public static PinStubDrag ApplyPinStub(
        List<Point2D> waypoints,
        int segmentIndex,
        bool start,
        bool horizontal,
        double newCoordinate)
    {
        // The segment must have a following point (segmentIndex + 1 < Count). With start set, the
        // pin is the segment's first point, otherwise its second.
        Point2D pinPoint = start ? waypoints[segmentIndex] : waypoints[segmentIndex + 1];
        Point2D otherPoint = start ? waypoints[segmentIndex + 1] : waypoints[segmentIndex];

        // A segment not longer than the stub (plus a pixel) has no room to bend:
        // the drag is reported as locked and the route is left as it is.
        double length = horizontal ? Math.Abs(otherPoint.X - pinPoint.X) : Math.Abs(otherPoint.Y - pinPoint.Y);
        // With PinStubLength 20, segments of 21 or less are locked.
        if (length <= PinStubLength + 1.0)
        {
            return new PinStubDrag(segmentIndex, pinPoint, Locked: true);
        }

        double pinCoordinate = horizontal ? pinPoint.Y : pinPoint.X;
        if (Math.Abs(newCoordinate - pinCoordinate) <= PinSnapTolerance)
        {
            // Back on the pin edge: the far point is lined up with the pin so the segment
            // runs straight from it, with no stub left over. This check must precede the
            // stub geometry below.
            Point2D straight = horizontal
                ? new Point2D(otherPoint.X, pinPoint.Y)
                : new Point2D(pinPoint.X, otherPoint.Y);
            waypoints[start ? segmentIndex + 1 : segmentIndex] = straight;
            return new PinStubDrag(segmentIndex, pinPoint, Locked: false, Collapsed: true);
        }

        // The stub is capped at half the segment. For example, a 30-long segment gets a 15 stub,
        // so the bend never reaches the far point.
        double stub = Math.Min(PinStubLength, length / 2.0);
        // The sign cannot be zero, because the segment is longer than 21 along this axis.
        Point2D stubEnd = horizontal
            ? new Point2D(pinPoint.X + Math.Sign(otherPoint.X - pinPoint.X) * stub, pinPoint.Y)
            : new Point2D(pinPoint.X, pinPoint.Y + Math.Sign(otherPoint.Y - pinPoint.Y) * stub);
        // The route becomes pin → stubEnd → outer → other. Outer is the stub end pushed across to
        // the cursor, and other is the far point moved the same way.
        Point2D outer = horizontal
            ? new Point2D(stubEnd.X, newCoordinate)
            : new Point2D(newCoordinate, stubEnd.Y);
        Point2D other = horizontal
            ? new Point2D(otherPoint.X, newCoordinate)
            : new Point2D(newCoordinate, otherPoint.Y);

        if (start)
        {
            waypoints[segmentIndex] = pinPoint;
            waypoints[segmentIndex + 1] = other;
            // Both inserts go in at the same index, so the later one lands first, giving pin,
            // stubEnd, outer, other. The route gains two points, and later indices shift by two.
            waypoints.Insert(segmentIndex + 1, outer);
            waypoints.Insert(segmentIndex + 1, stubEnd);
            // The segment outer → other now starts two points further on, and it is the one that
            // follows the cursor.
            return new PinStubDrag(segmentIndex + 2, stubEnd, Locked: false);
        }

        waypoints[segmentIndex] = other;
        waypoints[segmentIndex + 1] = pinPoint;
        // Here the reverse insert order yields other, outer, stubEnd, pin, so the dragged segment
        // other → outer keeps segmentIndex.
        waypoints.Insert(segmentIndex + 1, stubEnd);
        waypoints.Insert(segmentIndex + 1, outer);
        return new PinStubDrag(segmentIndex, stubEnd, Locked: false);
    }

    /// <summary>
    /// Result of <see cref="ApplyPinStub"/>: the index of the segment that follows the cursor,
    /// the stub's outer point, whether the drag was refused, and whether the route was straightened.
    /// </summary>
    public readonly record struct PinStubDrag(int DraggedSegmentIndex, Point2D Stub, bool Locked, bool Collapsed = false);

    #endregion

    #region Maintain a polyline

    /// <summary>Removes double vertices and collinear midpoints. Endpoints are never touched.</summary>
    public static int RemoveRedundantWaypoints(List<Point2D> waypoints, double tolerance = 0.5)
    {
        int removed = 0;
        // The loop walks backwards so that RemoveAt never shifts points not yet visited. Only
        // interior points are tested, so routes with fewer than three points return 0.
        for (int i = waypoints.Count - 2; i >= 1; i--)
        {
            Point2D previous = waypoints[i - 1];
            Point2D point = waypoints[i];
            Point2D next = waypoints[i + 1];

            bool duplicate = Math.Abs(point.X - previous.X) <= tolerance && Math.Abs(point.Y - previous.Y) <= tolerance
                || Math.Abs(point.X - next.X) <= tolerance && Math.Abs(point.Y - next.Y) <= tolerance;
            bool collinear = Math.Abs(previous.X - point.X) <= tolerance && Math.Abs(point.X - next.X) <= tolerance
                || Math.Abs(previous.Y - point.Y) <= tolerance && Math.Abs(point.Y - next.Y) <= tolerance;
            // The product is non-negative only when the run keeps its direction through the point.
            // At a point where the route doubles back, for example (0,0),(0,10),(0,5), the product
            // 10·-5 is negative, so the point is kept.
            bool forward =
                (Math.Abs(previous.X - point.X) <= tolerance && Math.Abs(point.X - next.X) <= tolerance && (point.Y - previous.Y) * (next.Y - point.Y) >= 0.0)
                || (Math.Abs(previous.Y - point.Y) <= tolerance && Math.Abs(point.Y - next.Y) <= tolerance && (point.X - previous.X) * (next.X - point.X) >= 0.0);
            if (duplicate || (collinear && forward))
            {
                waypoints.RemoveAt(i);
                removed++;
            }
        }

        return removed;
    }

    #endregion

    /// <summary>
    /// Drags the interior corner at <paramref name="index"/> to <paramref name="target"/>,
    /// moving the neighboring points so the segments entering and leaving the corner stay
    /// orthogonal. A segment that leads to a fixed endpoint is not moved: it keeps at least
    /// <see cref="PinStubLength"/> of stub, and the corner only slides along it.
    /// Returns <c>false</c> when the corner can't be dragged that way (not an interior
    /// corner, or its two segments aren't perpendicular).
    /// </summary>
    public static bool DragBend(List<Point2D> waypoints, int index, Point2D target, bool startFixed, bool endFixed)
    {
        // Endpoints are never dragged as corners.
        if (index <= 0 || index >= waypoints.Count - 1)
        {
            return false;
        }

        Point2D previous = waypoints[index - 1];
        Point2D corner = waypoints[index];
        Point2D next = waypoints[index + 1];

        // The orientation follows the dominant axis, and a tie counts as horizontal.
        bool horizontal1 = Math.Abs(previous.Y - corner.Y) <= Math.Abs(previous.X - corner.X);
        bool horizontal2 = Math.Abs(next.Y - corner.Y) <= Math.Abs(next.X - corner.X);
        // Two segments of the same orientation meet in a straight run, not a corner.
        if (horizontal1 == horizontal2)
        {
            return false;
        }

        // A corner adjacent to a fixed endpoint is anchored: its segment to that endpoint
        // keeps the stub.
        bool startAnchored = index - 1 == 0 && startFixed;
        bool endAnchored = index + 1 == waypoints.Count - 1 && endFixed;

        double x = target.X, y = target.Y;
        // Free neighbors follow the target across their segment; along an anchored segment
        // the target coordinate is held at least a stub away from the endpoint.
        if (horizontal1)
        {
            if (startAnchored)
            {
                // The corner may slide along X only as far as the stub allows, while the pin end
                // stays where it is.
                x = KeepStub(previous.X, corner.X, x);
            }
            else
            {
                // A free neighbor moves to the target's Y, so the shared segment stays horizontal.
                waypoints[index - 1] = new Point2D(previous.X, y);
            }
        }
        else if (startAnchored)
        {
            y = KeepStub(previous.Y, corner.Y, y);
        }
        else
        {
            waypoints[index - 1] = new Point2D(x, previous.Y);
        }

        if (horizontal2)
        {
            if (endAnchored)
            {
                x = KeepStub(next.X, corner.X, x);
                if (!startAnchored)
                {
                    waypoints[index - 1] = new Point2D(x, previous.Y);
                }
            }
            else
            {
                waypoints[index + 1] = new Point2D(next.X, y);
            }
        }
        else if (endAnchored)
        {
            y = KeepStub(next.Y, corner.Y, y);
            if (!startAnchored)
            {
                waypoints[index - 1] = new Point2D(previous.X, y);
            }
        }
        else
        {
            waypoints[index + 1] = new Point2D(x, next.Y);
        }

        // An anchored segment does not move sideways: the corner keeps its coordinate
        // across that segment and only slides along it.
        if (startAnchored)
        {
            if (horizontal1)
            {
                y = corner.Y;
            }
            else
            {
                x = corner.X;
            }
        }

        if (endAnchored)
        {
            if (horizontal2)
            {
                y = corner.Y;
            }
            else
            {
                x = corner.X;
            }
        }

        waypoints[index] = new Point2D(x, y);
        return true;
    }

    /// <summary>
    /// Keeps <paramref name="wanted"/> at least <see cref="PinStubLength"/> away from the pin,
    /// on the side where the current point lies. A current point level with the pin is kept as is.
    /// </summary>
    private static double KeepStub(double pinCoordinate, double current, double wanted)
    {
        // For example, with pin 100 and current 150 the stub end is 120, so a wanted 110 becomes
        // 120 and a wanted 200 stays 200.
        int direction = Math.Sign(current - pinCoordinate);
        if (direction == 0)
        {
            return current;
        }

        double stubEnd = pinCoordinate + (direction * PinStubLength);
        return direction < 0 ? Math.Min(wanted, stubEnd) : Math.Max(wanted, stubEnd);
    }

    #region Deleting a pin's stub

    /// <summary>
    /// Deletes the stub at the indicated end: removes the two points after the first point
    /// for a start stub, or the two points before the last point for an end stub.
    /// </summary>
    /// <returns>The index where the rest of the route now meets the end: 0 for a start stub, the point before the last for an end stub.</returns>
    public static int RemovePinStub(List<Point2D> waypoints, bool start)
    {
        if (start)
        {
            // The route must have at least three points, or RemoveRange throws.
            waypoints.RemoveRange(1, 2);
            return 0;
        }

        waypoints.RemoveRange(waypoints.Count - 3, 2);
        // After the removal, the last point is at Count - 1, so Count - 2 is the point that now
        // meets it.
        return waypoints.Count - 2;
    }

    #endregion
}
