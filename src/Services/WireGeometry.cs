using System;
using System.Collections.Generic;
using System.Linq;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>Angles taken from wire routes. Degrees, measured on screen (y down) from +X.</summary>
public static class WireGeometry
{
    /// <summary>An angle folded into (-180, 180].</summary>
    public static double Normalize(double degrees)
    {
        double value = degrees % 360.0;
        if (value > 180) value -= 360;
        else if (value <= -180) value += 360;
        return value;
    }

    /// <summary>
    /// The rotation that turns a connector's wire side (+X at rotation 0) toward the wires it
    /// carries: the mean direction from the node to each wire's next route point. Null when no
    /// wire leaves the node or the directions cancel out.
    /// </summary>
    public static double? ComputeAutoRotateAngle(FormboardNode node, IEnumerable<FormboardWire> wires)
    {
        double sx = 0, sy = 0;
        int count = 0;
        foreach (var wire in wires)
        {
            bool atStart = ReferenceEquals(wire.StartNode, node) || wire.StartNode?.Id == node.Id;
            bool atEnd = ReferenceEquals(wire.EndNode, node) || wire.EndNode?.Id == node.Id;
            if (!atStart && !atEnd) continue;
            var points = wire.GetAllPoints();
            if (points.Count < 2) continue;
            foreach (var next in new[] { atStart ? points[1] : (Point2D?)null, atEnd ? points[^2] : (Point2D?)null })
            {
                if (next is not { } p) continue;
                double dx = p.X - node.Position.X, dy = p.Y - node.Position.Y;
                double length = Math.Sqrt(dx * dx + dy * dy);
                if (length < 1e-6) continue;
                sx += dx / length;
                sy += dy / length;
                count++;
            }
        }
        if (count == 0 || Math.Sqrt(sx * sx + sy * sy) < 1e-6) return null;
        return Normalize(Math.Atan2(sy, sx) * 180.0 / Math.PI);
    }

    /// <summary>
    /// The direction pointing out of the path at one end: from the second point to the first for
    /// the start, from the last but one to the last for the end. Null for a path without length
    /// at that end.
    /// </summary>
    public static double? EndpointOutwardAngle(IReadOnlyList<Point2D> path, bool atStart)
    {
        if (path == null || path.Count < 2) return null;
        if (atStart)
        {
            for (int i = 1; i < path.Count; i++)
                if (path[i].DistanceTo(path[0]) > 1e-6)
                    return Math.Atan2(path[0].Y - path[i].Y, path[0].X - path[i].X) * 180.0 / Math.PI;
        }
        else
        {
            for (int i = path.Count - 2; i >= 0; i--)
                if (path[i].DistanceTo(path[^1]) > 1e-6)
                    return Math.Atan2(path[^1].Y - path[i].Y, path[^1].X - path[i].X) * 180.0 / Math.PI;
        }
        return null;
    }
}
