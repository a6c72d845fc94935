using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Merges a branch node onto an existing wire: the branch moves onto the wire, the wires routed
/// through the branch follow it, and the target wire gains a waypoint there so both share the
/// branch point.
/// </summary>
public static class BranchMergeService
{
    /// <summary>
    /// Returns false, changing nothing, when the target wire already runs through the branch or
    /// the point is not finite. Coverings and per-segment settings of the target's segments after
    /// the new waypoint move up one segment index, so they stay on the same stretch of wire.
    /// segmentIndex is the caller's hit in the drawn path, which counts spline samples, so the
    /// split is found again in the wire's own point list.
    /// </summary>
    public static bool MergeOntoWire(IEnumerable<FormboardWire> wires, IEnumerable<BranchNode> branches,
        Dictionary<string, List<WireCovering>>? segmentCoverings, BranchNode branch, FormboardWire target,
        int segmentIndex, Point2D point)
    {
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)) return false;
        if (branch.ConnectedBranches.Contains(target.Id) || branch.ParentWireId == target.Id) return false;
        if (target.Waypoints.Any(p => p.DistanceTo(branch.Position) < 1.0)) return false;

        // Wires routed through the branch keep passing through it.
        var old = branch.Position;
        foreach (var wire in wires)
            for (int i = 0; i < wire.Waypoints.Count; i++)
                if (wire.Waypoints[i].DistanceTo(old) < 1.0) wire.Waypoints[i] = point;
        branch.Position = point;

        // The new waypoint splits the nearest segment of the target's own point list.
        var all = target.GetAllPoints();
        int split = 0;
        double best = double.MaxValue;
        for (int i = 0; i < all.Count - 1; i++)
        {
            double d = Distance(point, all[i], all[i + 1]);
            if (d < best) { best = d; split = i; }
        }
        target.Waypoints.Insert(Math.Min(split, target.Waypoints.Count), point);
        // Both halves keep the split segment's curve and angle; its locked length no longer fits
        // either half and is dropped.
        Renumber(target.SegmentSplines, split, true);
        Renumber(target.SegmentAngleConstraints, split, true);
        Renumber(target.SegmentLengthConstraints, split, false);
        Renumber(target.SegmentLabelOffsets, split, null);

        if (segmentCoverings != null)
        {
            var prefix = target.Id + ":";
            var moved = segmentCoverings.Where(p => p.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(p.Key[prefix.Length..], out var index) && index > split)
                .OrderByDescending(p => int.Parse(p.Key[prefix.Length..])).ToList();
            foreach (var (key, list) in moved)
            {
                segmentCoverings.Remove(key);
                segmentCoverings[prefix + (int.Parse(key[prefix.Length..]) + 1)] = list;
            }
        }

        if (!branch.ConnectedBranches.Contains(target.Id)) branch.ConnectedBranches.Add(target.Id);
        branch.ParentWireId ??= target.Id;
        return true;
    }

    /// <summary>
    /// Moves the entries after <paramref name="split"/> up one index. The split segment's own
    /// entry goes to both halves (true), is dropped (false) or stays on the first half (null).
    /// </summary>
    private static void Renumber<T>(Dictionary<int, T> values, int split, bool? bothHalves)
    {
        var entries = values.ToList();
        values.Clear();
        foreach (var (key, value) in entries)
        {
            if (key == split && bothHalves == false) continue;
            values[key > split ? key + 1 : key] = value;
            if (key == split && bothHalves == true) values[key + 1] = value;
        }
    }

    private static double Distance(Point2D p, Point2D a, Point2D b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, lengthSquared = dx * dx + dy * dy;
        if (lengthSquared < 1e-9) return p.DistanceTo(a);
        double t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0, 1);
        return p.DistanceTo(new Point2D(a.X + t * dx, a.Y + t * dy));
    }
}
