using System;
using System.Collections.Generic;
using System.Linq;
using IxdeLor.Models;
using Newtonsoft.Json;

namespace IxdeLor.Services;

/// <summary>
/// A branch label attached to a wire keeps its place as a distance along the wire from the
/// nearer end (and as a fraction of the length), so it follows the wire when the route moves.
/// </summary>
public static partial class BranchLabelAttachment
{
    /// <summary>Attaches the label to the wire at the point of <paramref name="path"/> nearest <paramref name="point"/>.</summary>
    public static void Attach(BranchLabel label, FormboardWire wire, List<Point2D> path, Point2D point)
    {
        label.AttachedSegmentId = wire.Id.ToString();
        double total = Length(path);
        if (path.Count < 2 || total <= 0)
        {
            label.AttachmentOffset = 0.5;
            label.AttachmentDistance = null;
            label.AttachmentAnchorAtEnd = false;
            return;
        }
        double along = Project(path, point).ArcLength;
        label.AttachmentOffset = Math.Clamp(along / total, 0, 1);
        label.AttachmentAnchorAtEnd = along > total / 2;
        label.AttachmentDistance = label.AttachmentAnchorAtEnd ? total - along : along;
    }

    /// <summary>
    /// Where the label's attachment falls on <paramref name="path"/>: the point, its distance from
    /// the path's start and the index of the segment it is on. Null when the label is not
    /// attached or the path has no length.
    /// </summary>
    public static (Point2D Point, double ArcLength, int Leg)? Placement(BranchLabel label, List<Point2D> path)
    {
        if (string.IsNullOrEmpty(label.AttachedSegmentId) || path.Count < 2) return null;
        double total = Length(path);
        if (total <= 0) return null;
        double along = label.AttachmentDistance is { } distance
            ? (label.AttachmentAnchorAtEnd ? total - distance : distance)
            : label.AttachmentOffset * total;
        along = Math.Clamp(along, 0, total);
        double walked = 0;
        for (int i = 0; i < path.Count - 1; i++)
        {
            double segment = path[i].DistanceTo(path[i + 1]);
            if (walked + segment >= along || i == path.Count - 2)
            {
                double t = segment > 0 ? Math.Clamp((along - walked) / segment, 0, 1) : 0;
                var p = new Point2D(path[i].X + (path[i + 1].X - path[i].X) * t,
                                    path[i].Y + (path[i + 1].Y - path[i].Y) * t);
                return (p, along, i);
            }
            walked += segment;
        }
        return null;
    }

    /// <summary>
    /// A copy of the label seated on its wire's current route: moved along the wire to its
    /// attachment, keeping its offset from the wire. The label itself when it is not attached.
    /// </summary>
    public static BranchLabel PlacedCopy(BranchLabel label, IEnumerable<FormboardWire>? wires, double stubOutLength)
    {
        var wire = AttachedWire(label, wires);
        if (wire == null) return label;
        var path = wire.GetVisualPoints(stubOutLength);
        if (Placement(label, path) is not { } placement) return label;
        var seat = Project(path, label.Position).Point;
        var copy = JsonConvert.DeserializeObject<BranchLabel>(JsonConvert.SerializeObject(label)) ?? label;
        copy.RenderedLines = label.RenderedLines;
        double dx = placement.Point.X - seat.X, dy = placement.Point.Y - seat.Y;
        copy.Position = new Point2D(label.Position.X + dx, label.Position.Y + dy);
        if (label.LeaderLineEndPoint is { } end)
            copy.LeaderLineEndPoint = new Point2D(end.X + dx, end.Y + dy);
        return copy;
    }

    private static double Length(List<Point2D> path)
    {
        double total = 0;
        for (int i = 0; i < path.Count - 1; i++) total += path[i].DistanceTo(path[i + 1]);
        return total;
    }

    /// <summary>The nearest point of the path to <paramref name="point"/> and its distance along the path.</summary>
    private static (Point2D Point, double ArcLength) Project(List<Point2D> path, Point2D point)
    {
        if (path.Count == 0) return (point, 0);
        var (segment, projected, _) = MergedSegmentService.ProjectOntoPolyline(path, point);
        double walked = path[segment].DistanceTo(projected);
        for (int i = 0; i < segment; i++) walked += path[i].DistanceTo(path[i + 1]);
        return (projected, walked);
    }
}
