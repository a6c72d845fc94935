using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Converts between a wire's local frame and world coordinates.
///
/// The local frame follows the direction of a segment from its start to its end,
/// so a stored offset turns with the segment when the wire is rerouted.
/// </summary>
public static class WireLabelFrame
{
    /// <summary>
    /// Returns the unit direction of segment a→b, which is the cos and sin of its angle.
    /// </summary>
    private static (double X, double Y) Dir(Point2D a, Point2D b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // A segment of near-zero length falls back to the x axis, which avoids dividing by zero
        // and makes local equal world.
        return length < 1e-6 ? (1, 0) : (dx / length, dy / length);
    }

    /// <summary>Local (segment-frame vector) -> world.</summary>
    public static Point2D ToWorld(Point2D a, Point2D b, Point2D local)
    {
        var (u, v) = Dir(a, b);
        // Rotates by the segment's angle. For the segment (0,0)→(0,10), u=0 and v=1, so local
        // (5,0) becomes world (0,5).
        return new Point2D(local.X * u - local.Y * v, local.X * v + local.Y * u);
    }

    /// <summary>World -> local.</summary>
    public static Point2D ToLocal(Point2D a, Point2D b, Point2D world)
    {
        var (u, v) = Dir(a, b);
        // This is the inverse rotation, so ToLocal(ToWorld(p)) gives back p.
        return new Point2D(world.X * u + world.Y * v, -world.X * v + world.Y * u);
    }

    private static bool Segment(WireConnection wire, int index, out Point2D a, out Point2D b)
    {
        // A segment needs both index and index+1, so a wire with fewer than two waypoints has
        // none.
        if (index < 0 || index >= wire.Waypoints.Count - 1)
        {
            a = b = default;
            return false;
        }
        a = wire.Waypoints[index];
        b = wire.Waypoints[index + 1];
        return true;
    }

    /// <summary>
    /// The label's world-frame offset, with lazy migration: an offset that is not yet
    /// stored in the wire frame is converted on read, so saved and historical projects
    /// load without a schema step or a user command.
    /// </summary>
    public static Point2D WorldOffset(WireConnection wire, WireLabel label)
    {
        // Without a segment, the offset stays in world form and unconverted, so it will convert on
        // a later read once the segment exists.
        if (!Segment(wire, label.SegmentIndex, out var a, out var b)) return label.Offset;
        if (!label.OffsetInWireFrame)
        {
            // This read writes to the label: it converts the offset to the wire frame once and
            // marks it as converted.
            label.Offset = ToLocal(a, b, label.Offset);
            label.OffsetInWireFrame = true;
        }
        return ToWorld(a, b, label.Offset);
    }

    /// <summary>Top-left display position for a label of the given size.</summary>
    /// <remarks>
    /// A free label is centred on its offset. A docked label whose offset is zero on an
    /// axis takes the default slot on that axis: 15 above a horizontal segment, 15 to
    /// the right of a vertical one.
    /// </remarks>
    public static Point2D DisplayOffset(WireConnection wire, WireLabel label, double labelWidth, double labelHeight)
    {
        var off = WorldOffset(wire, label);
        if (label.DisplayMode == WireLabelDisplayMode.Free)
            return new Point2D(off.X - labelWidth / 2, off.Y - labelHeight / 2);
        var horizontal = true;
        if (Segment(wire, label.SegmentIndex, out var a, out var b))
            horizontal = Math.Abs(b.X - a.X) >= Math.Abs(b.Y - a.Y);
        var dock = horizontal ? new Point2D(0, -15) : new Point2D(15, 0);
        // The default applies per axis. For example, on a horizontal segment an offset of (20,0)
        // gives (20,-15).
        return new Point2D(off.X != 0 ? off.X : dock.X, off.Y != 0 ? off.Y : dock.Y);
    }

    /// <summary>Records a graphical move, converting into the wire frame when available.</summary>
    public static void SetWorldOffset(WireConnection wire, WireLabel label, Point2D world)
    {
        if (!Segment(wire, label.SegmentIndex, out var a, out var b))
        {
            label.Offset = world;
            // The flag is cleared so the world value is converted on a read once a segment exists.
            label.OffsetInWireFrame = false;
            return;
        }
        label.Offset = ToLocal(a, b, world);
        label.OffsetInWireFrame = true;
    }

    /// <summary>
    /// The wire's automatic-label world offsets, converting the stored pair on
    /// read so an old project's ID/attribute slot keeps its meaning instead of
    /// snapping to the world origin.
    /// </summary>
    public static (Point2D Id, Point2D Attribute) AutoWorldOffsets(WireConnection wire)
    {
        // Automatic labels always use the frame of the first segment.
        if (!Segment(wire, 0, out var a, out var b)) return (wire.LabelOffset, wire.AttributeLabelOffset);
        if (!wire.AutoLabelOffsetsInWireFrame)
        {
            wire.LabelOffset = ToLocal(a, b, wire.LabelOffset);
            wire.AttributeLabelOffset = ToLocal(a, b, wire.AttributeLabelOffset);
            wire.AutoLabelOffsetsInWireFrame = true;
        }
        return (ToWorld(a, b, wire.LabelOffset), ToWorld(a, b, wire.AttributeLabelOffset));
    }

    public static void SetAutoIdWorldOffset(WireConnection wire, Point2D world)
    {
        // Without this call the flag could remain false, and the local value written below would
        // later be converted a second time as though it were world.
        AutoWorldOffsets(wire);   // converts both stored slots on first touch
        if (Segment(wire, 0, out var a, out var b)) wire.LabelOffset = ToLocal(a, b, world);
        else wire.LabelOffset = world;
    }

    public static void SetAutoAttributeWorldOffset(WireConnection wire, Point2D world)
    {
        AutoWorldOffsets(wire);
        if (Segment(wire, 0, out var a, out var b)) wire.AttributeLabelOffset = ToLocal(a, b, world);
        else wire.AttributeLabelOffset = world;
    }
}
