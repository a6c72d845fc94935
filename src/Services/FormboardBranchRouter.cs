using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Forms route → branch assignments from a wire's signal-path segments.
///
/// The router works from the whole network at once:
/// - the paths of every other wire form a graph whose vertices are their endpoints plus the branches
///   lying on their interior points;
/// - selected branches are visited in turn along the cheapest placed path to the nearest one still
///   remaining;
/// - where no placed path reaches any remaining branch, a straight segment bridges to the nearest one;
/// - the route then continues to the wire's other endpoint.
/// </summary>
public static class FormboardBranchRouter
{
    /// <summary>
    /// One directed edge between graph stops. Points includes both end stops, and Curves holds one
    /// flag per segment, so it always has one entry fewer than Points.
    /// </summary>
    private sealed record Leg(Guid To, List<Point2D> Points, List<bool> Curves)
    {
        /// <summary>
        /// Straight-line polyline length; curve flags are ignored. For example, (0,0)→(3,4)→(3,10)
        /// costs 5 + 6 = 11.
        /// </summary>
        public double Length => Points.Zip(Points.Skip(1), (a, b) => a.DistanceTo(b)).Sum();
    }

    public sealed record Route(List<Point2D> Points, List<bool> CurvedSegments);

    public static Route Build(
        FormboardWire wire,
        IEnumerable<FormboardWire> wires,
        IEnumerable<BranchNode> branches,
        IEnumerable<BranchNode> selected)
    {
        var nodes = branches.ToList();
        var selectedNodes = selected.ToList();
        // With nothing selected, the route is one straight segment between the wire's own first
        // and last points.
        if (selectedNodes.Count == 0)
        {
            var points = wire.GetAllPoints();
            return new Route(new List<Point2D> { points[0], points[^1] }, new List<bool> { false });
        }

        var positions = nodes.ToDictionary(b => b.Id, b => b.Position);
        var graph = new Dictionary<Guid, List<Leg>>();
        void AddLeg(Guid from, Leg leg)
        {
            if (!graph.TryGetValue(from, out var legs)) graph[from] = legs = new List<Leg>();
            legs.Add(leg);
        }

        var terminals = new HashSet<Guid>();
        // Wires are ordered by Id so the graph's leg order, and with it the tie-breaking in Plan,
        // stays the same between runs.
        foreach (var donor in wires.Where(w => w.Id != wire.Id).OrderBy(w => w.Id))
        {
            var points = donor.GetAllPoints();
            var start = EndpointId(donor, true);
            var end = EndpointId(donor, false);
            // When donors share an endpoint, the last donor's point wins.
            positions[start] = points[0];
            positions[end] = points[^1];
            terminals.Add(start);
            terminals.Add(end);

            // Every interior vertex lying on a branch is a graph stop (junction).
            var stops = new List<(int Index, Guid Id)> { (0, start) };
            for (var i = 1; i < points.Count - 1; i++)
            {
                // A vertex within 2.0 units of a branch becomes a stop. If several branches
                // qualify, the first in list order is used.
                var branch = nodes.FirstOrDefault(b => b.Position.DistanceTo(points[i]) < 2.0);
                if (branch != null) stops.Add((i, branch.Id));
            }
            stops.Add((points.Count - 1, end));

            for (var s = 1; s < stops.Count; s++)
            {
                var (fromIndex, from) = stops[s - 1];
                var (toIndex, to) = stops[s];
                // Consecutive stops on the same branch would give a leg to itself, so none is
                // added.
                if (from == to) continue;
                var sub = points.GetRange(fromIndex, toIndex - fromIndex + 1);
                // Flags use the donor's own segment indices, and a spline donor marks every
                // segment curved.
                var curves = Enumerable.Range(fromIndex, toIndex - fromIndex)
                    .Select(segment => donor.IsSpline || donor.SegmentSplines.GetValueOrDefault(segment)).ToList();
                AddLeg(from, new Leg(to, sub, curves));
                // The reverse leg gets reversed copies of the points and flags, so each flag stays
                // aligned with its segment.
                AddLeg(to, new Leg(from, sub.AsEnumerable().Reverse().ToList(), curves.Reverse<bool>().ToList()));
            }
        }

        // A wire whose start alone is a loose end is routed from its end and reversed afterwards.
        var startsLoose = wire.StartLooseEnd != null && wire.EndLooseEnd == null;
        var wirePoints = wire.GetAllPoints();
        var wireStartId = EndpointId(wire, true);
        var wireEndId = EndpointId(wire, false);
        var cursor = startsLoose ? wireEndId : wireStartId;
        var outer = startsLoose ? wireStartId : wireEndId;
        positions[cursor] = startsLoose ? wirePoints[^1] : wirePoints[0];
        positions[outer] = startsLoose ? wirePoints[0] : wirePoints[^1];

        var remaining = selectedNodes.Select(b => b.Id).ToHashSet();
        var result = new Route(new List<Point2D> { positions[cursor] }, new List<bool>());
        // If the starting endpoint is itself selected, it already counts as visited.
        remaining.Remove(cursor);

        void Walk(Leg leg)
        {
            for (var i = 1; i < leg.Points.Count; i++)
            {
                // Points that coincide with the current end are skipped along with their flag.
                // This keeps CurvedSegments at exactly one entry fewer than Points.
                if (result.Points[^1].DistanceTo(leg.Points[i]) < 1e-6) continue;
                result.Points.Add(leg.Points[i]);
                result.CurvedSegments.Add(leg.Curves[i - 1]);
            }
            cursor = leg.To;
            // Every leg ends on a stop, so any selected branch passed through is counted as
            // visited.
            remaining.Remove(cursor);
        }

        // Lowest-cost walk to any target; terminals other than the starting point are never expanded.
        List<Leg>? Plan(HashSet<Guid> targets)
        {
            var dist = new Dictionary<Guid, double> { [cursor] = 0 };
            var prev = new Dictionary<Guid, (Guid Node, Leg Leg)>();
            var queue = new PriorityQueue<Guid, double>();
            queue.Enqueue(cursor, 0);
            while (queue.TryDequeue(out var node, out var d))
            {
                // Stale queue entry: PriorityQueue cannot lower a priority, so better distances
                // are enqueued again.
                if (d > dist[node]) continue;
                if (targets.Contains(node))
                {
                    var path = new List<Leg>();
                    while (node != cursor)
                    {
                        var step = prev[node];
                        path.Add(step.Leg);
                        node = step.Node;
                    }
                    path.Reverse();
                    return path;
                }
                // Other wires' endpoints may end a path but never be passed through.
                if (node != cursor && terminals.Contains(node)) continue;
                if (!graph.TryGetValue(node, out var legs)) continue;
                foreach (var leg in legs)
                {
                    var nd = d + leg.Length;
                    // Only a strictly shorter distance replaces a known one, so ties keep the
                    // first leg found.
                    if (dist.TryGetValue(leg.To, out var known) && known <= nd) continue;
                    dist[leg.To] = nd;
                    prev[leg.To] = (node, leg);
                    queue.Enqueue(leg.To, nd);
                }
            }
            // Null means no placed path reaches any target.
            return null;
        }

        // Greedy nearest visiting: extend along placed segments while any target is reachable; when none
        // is, bridge straight to the nearest remaining branch.
        while (remaining.Count > 0)
        {
            // Each pass removes at least one id, so the loop ends. Every selected id needs an
            // entry in positions, or the lookup throws.
            if (Plan(remaining) is { } path)
            {
                foreach (var leg in path) Walk(leg);
                continue;
            }
            // Equal distances are broken by Id to keep the result deterministic.
            var bridge = remaining
                .OrderBy(id => positions[cursor].DistanceTo(positions[id])).ThenBy(id => id)
                .First();
            Walk(new Leg(bridge, new List<Point2D> { positions[cursor], positions[bridge] }, new List<bool> { false }));
        }

        if (cursor != outer && Plan(new HashSet<Guid> { outer }) is { } homePath)
        {
            foreach (var leg in homePath) Walk(leg);
        }
        else if (cursor != outer)
        {
            Walk(new Leg(outer, new List<Point2D> { positions[cursor], positions[outer] }, new List<bool> { false }));
        }

        // Both lists are reversed together, so the route runs start to end and each flag still
        // matches its segment.
        if (startsLoose)
        {
            result.Points.Reverse();
            result.CurvedSegments.Reverse();
        }
        return result;
    }

    /// <summary>
    /// An endpoint with nothing attached gets a fresh Guid on each call, so it never joins another
    /// wire's path.
    /// </summary>
    private static Guid EndpointId(FormboardWire wire, bool start)
        => start ? wire.StartLooseEnd?.Id ?? wire.StartSplice?.Id ?? wire.StartNode?.Id ?? Guid.NewGuid()
                 : wire.EndLooseEnd?.Id ?? wire.EndSplice?.Id ?? wire.EndNode?.Id ?? Guid.NewGuid();
}
