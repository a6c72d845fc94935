using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Computes merged wire segments (runs shared by several wires) and samples wire
/// paths for rendering, straight or spline-shaped.
/// </summary>
public static class MergedSegmentService
{
    /// <summary>
    /// Per-axis box used to merge segment endpoints, and the distance below which a matched
    /// waypoint is left unmoved.
    /// </summary>
    private const double EndpointMatchTolerance = 0.5;
    /// <summary>
    /// Radius within which an existing waypoint is taken as a branch node's waypoint.
    /// </summary>
    private const double WaypointMatchTolerance = 5;
    /// <summary>
    /// Maximum distance from a node to a segment for the one-sided insertion.
    /// </summary>
    private const double BranchAlignmentTolerance = 20;

    /// <summary>Path length over which a shifted run end is eased back into the run.</summary>
    public const double EndFeatherLength = 40;

    /// <summary>
    /// Computes merged wire segments: places branch waypoints, groups segments that share
    /// their endpoints, adds branch wires to their parent's segments and records, for each
    /// segment end, where the route continues.
    /// </summary>
    public static List<MergedWireSegment> Compute(IList<FormboardWire> wires, IEnumerable<BranchNode> branchNodes, double stubOutLength)
    {
        var segments = new List<MergedWireSegment>();
        if (wires == null || wires.Count == 0) return segments;

        // This mutates the wires: end nodes are snapped and waypoints inserted. It must run before
        // BuildSegments so runs split at branch nodes and shared runs get matching endpoints.
        EnsureBranchWaypoints(wires, branchNodes);
        BuildSegments(wires, stubOutLength, segments);
        PropagateBranchWires(wires, branchNodes, segments);
        // Runs last, because it needs the final segment set.
        ComputeNeighborContext(segments);

        return segments;
    }

    /// <summary>
    /// Records, for every segment end, the far end of the neighboring segment that
    /// continues the route most straightly (ties go to the higher wire count, then the
    /// longer segment).
    /// </summary>
    public static void ComputeNeighborContext(List<MergedWireSegment> segments)
    {
        // Segment endpoints are indexed by their floored coordinates.
        var index = new Dictionary<(int, int), List<MergedWireSegment>>();
        void Insert(Point2D p, MergedWireSegment seg)
        {
            var key = ((int)Math.Floor(p.X), (int)Math.Floor(p.Y));
            if (!index.TryGetValue(key, out var list)) index[key] = list = new List<MergedWireSegment>();
            list.Add(seg);
        }

        foreach (var seg in segments)
        {
            Insert(seg.Start, seg);
            Insert(seg.End, seg);
        }

        foreach (var seg in segments)
        {
            seg.CanonicalP0 = FindContinuation(index, seg, seg.Start, seg.End);
            seg.CanonicalP3 = FindContinuation(index, seg, seg.End, seg.Start);
        }
    }

    private static Point2D? FindContinuation(
        Dictionary<(int, int), List<MergedWireSegment>> index,
        MergedWireSegment self,
        Point2D at,
        Point2D from)
    {
        double ux = at.X - from.X, uy = at.Y - from.Y;
        double uLen = Math.Sqrt(ux * ux + uy * uy);
        if (uLen < 1e-9) return null;
        ux /= uLen;
        uy /= uLen;

        Point2D? best = null;
        // Starting at negative infinity means a lone neighbour that doubles back is still taken. A
        // null result only happens when no other segment ends within 1.0.
        double bestDot = double.NegativeInfinity;
        int bestWireCount = -1;
        double bestLength = -1;

        int cx = (int)Math.Floor(at.X), cy = (int)Math.Floor(at.Y);
        // A neighbour end counts only within 1.0 of `at`, so its floored cell differs by at most
        // one in each axis. Scanning the 3x3 block around `at` finds every candidate, including
        // those just across a cell boundary.
        for (int gx = cx - 1; gx <= cx + 1; gx++)
            for (int gy = cy - 1; gy <= cy + 1; gy++)
            {
                if (!index.TryGetValue((gx, gy), out var candidates)) continue;
                foreach (var other in candidates)
                {
                    if (other == self) continue;

                    Point2D far;
                    if (other.Start.DistanceTo(at) < 1.0) far = other.End;
                    else if (other.End.DistanceTo(at) < 1.0) far = other.Start;
                    else continue;

                    double vx = far.X - at.X, vy = far.Y - at.Y;
                    double vLen = Math.Sqrt(vx * vx + vy * vy);
                    if (vLen < 1e-9) continue;

                    // Cosine between the run's outgoing direction and the direction to the
                    // neighbour's far end: 1 continues straight on, 0 turns at a right angle, -1
                    // doubles back.
                    double dot = (vx * ux + vy * uy) / vLen;
                    if (dot > bestDot + 1e-9 ||
                        (Math.Abs(dot - bestDot) <= 1e-9 &&
                         (other.WireCount > bestWireCount ||
                          (other.WireCount == bestWireCount && vLen > bestLength))))
                    {
                        bestDot = dot;
                        best = far;
                        bestWireCount = other.WireCount;
                        bestLength = vLen;
                    }
                }
            }

        return best;
    }

    /// <summary>
    /// Samples a spline-shaped wire's centerline at higher resolution for smoother rendering.
    /// Uses Catmull-Rom interpolation through the same control points, but at much higher step count.
    /// </summary>
    public static List<Point2D> SampleWirePath(List<Point2D> controlPoints, FormboardWire wire, List<MergedWireSegment> mergedSegments, int samplesPerSegment = 20)
    {
        // Returns the caller's list itself, not a copy, here and in the straight-wire case below.
        if (controlPoints.Count < 2) return controlPoints;

        var smoothWire = wire.IsSpline || wire.SegmentSplines.Values.Any(v => v);
        if (!smoothWire) return controlPoints;

        var result = new List<Point2D> { controlPoints[0] };

        for (int i = 0; i < controlPoints.Count - 1; i++)
        {
            bool isSpline = wire.IsSpline ||
                (wire.SegmentSplines.TryGetValue(i, out var flag) && flag);

            if (!isSpline)
            {
                result.Add(controlPoints[i + 1]);
                continue;
            }

            // Find matching merged segment to get canonical neighbors
            MergedWireSegment? mergedMatch = null;
            // The first segment holding this wire at this index is used.
            foreach (var ms in mergedSegments)
            {
                if (ms.SegmentIndices.TryGetValue(wire.Id, out var msi) && msi == i)
                {
                    mergedMatch = ms;
                    break;
                }
            }

            var p1 = controlPoints[i];
            var p2 = controlPoints[i + 1];

            Point2D p0, p3;
            if (mergedMatch != null)
            {
                // When p1 sits at the segment's End, this wire runs the segment End to Start, so
                // the continuation beyond End is the one before p1. Every wire sharing the run
                // then gets the same tangents and the same curve.
                bool orientedForward = p1.DistanceTo(mergedMatch.End) < p1.DistanceTo(mergedMatch.Start);
                var c0 = orientedForward ? mergedMatch.CanonicalP3 : mergedMatch.CanonicalP0;
                var c3 = orientedForward ? mergedMatch.CanonicalP0 : mergedMatch.CanonicalP3;
                // A run end with no continuation uses its own point, which flattens the tangent
                // there.
                p0 = c0 ?? p1;
                p3 = c3 ?? p2;
            }
            else
            {
                // Without a merged segment, the wire's own neighbours shape the curve. At the
                // wire's ends, the end point stands in.
                p0 = i > 0 ? controlPoints[i - 1] : p1;
                p3 = i < controlPoints.Count - 2 ? controlPoints[i + 2] : p2;
            }

            SampleBezier(result, p0, p1, p2, p3, samplesPerSegment);
        }

        return result;
    }

    /// <summary>
    /// A whole-wire spline flag overrides per-segment flags. A missing index counts as straight.
    /// </summary>
    private static bool SegmentIsSpline(FormboardWire wire, int segIndex) =>
        wire.IsSpline || (wire.SegmentSplines.TryGetValue(segIndex, out bool f) && f);

    /// <summary>
    /// Removes branch waypoints from a point list. A kept segment is marked spline when the
    /// original segment starting at a kept or removed point on it was spline. Returns the
    /// kept points, their flags keyed by new segment index, and whether anything was removed.
    /// </summary>
    public static (List<Point2D> Points, Dictionary<int, bool> Flags, bool Split) FilterBranchWaypoints(
        FormboardWire wire, IEnumerable<BranchNode> branchNodes, List<Point2D> allPoints)
    {
        return FilterPoints(wire, allPoints, BranchWaypointIndices(wire, branchNodes));
    }

    /// <summary>
    /// Full-point indices of the wire's waypoints that coincide with a branch node
    /// (waypoint index + 1, for the start stub point).
    /// </summary>
    public static HashSet<int> BranchWaypointIndices(FormboardWire wire, IEnumerable<BranchNode> branchNodes)
    {
        // Materialized once, because it is scanned for every waypoint.
        var bns = (IList<BranchNode>)(branchNodes as IList<BranchNode> ?? branchNodes.ToList());
        var removeIdx = new HashSet<int>();
        for (int i = 0; i < wire.Waypoints.Count; i++)
        {
            var wp = wire.Waypoints[i];
            bool isBranch = bns.Any(bn =>
                Math.Abs(wp.X - bn.Position.X) < 2.0 &&
                Math.Abs(wp.Y - bn.Position.Y) < 2.0);
            // Example: waypoint 0 is full point 1. Matching is a 2.0 box per axis, not a radius.
            if (isBranch) removeIdx.Add(i + 1); // +1 for start stub offset
        }

        return removeIdx;
    }

    private static (List<Point2D> Points, Dictionary<int, bool> Flags, bool Split) FilterPoints(
        FormboardWire wire, List<Point2D> allPoints, HashSet<int> removeIdx)
    {
        // Nothing to remove, or too few points would remain: keep the full geometry.
        if (removeIdx.Count == 0 || allPoints.Count - removeIdx.Count < 2)
            return (allPoints, wire.SegmentSplines, false);

        // Re-index segment flags for the new point list.
        // New segment index i corresponds to segment between new points i and i+1.
        // Old segment j connects old points j and j+1.
        var newPoints = new List<Point2D>();
        // Only spline segments get an entry. A missing key means straight.
        var flags = new Dictionary<int, bool>();

        void MarkSegmentIfSpline(int filteredSegIdx, int originalSegIdx)
        {
            if (SegmentIsSpline(wire, originalSegIdx))
                flags[filteredSegIdx] = true;
        }

        for (int i = 0; i < allPoints.Count; i++)
        {
            // newPoints.Count - 1 is the last kept point, whose outgoing segment now spans this
            // removed point. That merged segment is spline if any original segment it covers was
            // spline.
            if (removeIdx.Contains(i))
            {
                // This point is removed: carry its outgoing flag onto the new segment
                // that now spans across it.
                MarkSegmentIfSpline(newPoints.Count - 1, i);
                continue;
            }

            newPoints.Add(allPoints[i]);

            // A kept point carries the flag of its outgoing segment.
            if (i < allPoints.Count - 1)
                MarkSegmentIfSpline(newPoints.Count - 1, i);
        }

        return (newPoints, flags, true);
    }

    /// <summary>
    /// Samples a spline-shaped wire's centerline with its branch waypoints filtered out,
    /// so the spline flows smoothly through the junctions instead of being anchored to them.
    /// Straight segments are preserved. Returns null when there is nothing to resample.
    /// </summary>
    public static List<Point2D> SampleBranchFreePath(FormboardWire wire, IEnumerable<BranchNode> branchNodes, List<Point2D> allPoints, int samplesPerSegment = 20, double onCurveTolerance = 6.0)
    {
        if (allPoints.Count < 3)
            return null;

        // Wires with a loose end sample the runs reaching it as a smooth run.
        bool endsCanLoosen = wire.StartLooseEnd != null || wire.EndLooseEnd != null;

        var bns = (IList<BranchNode>)(branchNodes as IList<BranchNode> ?? branchNodes.ToList());

        var branchWaypointIndices = BranchWaypointIndices(wire, bns);
        // Returns null without branch waypoints or loose ends, so the caller keeps its own
        // sampling.
        if (branchWaypointIndices.Count == 0 && !endsCanLoosen) return null;

        // Protected points: junctions of other wires on this wire, and branch waypoints
        // where the segment flag switches between spline and straight. The latter stay
        // real waypoints; every other branch waypoint is removed.
        var protect = new HashSet<int>(branchWaypointIndices.Where(i => IsJunctionFor(wire, allPoints[i], bns)));
        var absorbed = branchWaypointIndices.Where(i =>
            i > 0 && i < allPoints.Count - 1 &&
            SegmentIsSpline(wire, i - 1) != SegmentIsSpline(wire, i)).ToList();
        protect.UnionWith(absorbed);
        // Junction points of other wires stay in `remove`. They only act as curve ends once the
        // curve check below puts them back as kept points.
        var remove = new HashSet<int>(branchWaypointIndices.Except(absorbed));

        // Each pass either returns or drops at least one stray point from `remove`, so the loop
        // ends after at most one more pass than there are removable points.
        while (true)
        {
        var (pts, flags, split) = remove.Count > 0
            ? FilterPoints(wire, allPoints, remove)
            : (allPoints, wire.SegmentSplines, false);

        // Only worth processing if there are spline segments
        bool hasSpline = wire.IsSpline || flags.Values.Any(v => v);
        // Straight wires return null even when points were removed.
        if (!hasSpline)
            return null;

        // Nothing removed, no protected point kept and no loose end: nothing to resample.
        if (!split && !protect.Any(i => !remove.Contains(i)) && !endsCanLoosen)
            return null;

        // Map each kept protected point to its index in `pts`.
        var protectedIdx = new HashSet<int>();
        {
            // Kept points appear in `pts` in their original order, so counting the points not
            // removed gives each protected point's index in `pts`.
            int keptIdx = 0;
            for (int i = 0; i < allPoints.Count; i++)
            {
                if (remove.Contains(i)) continue;
                if (protect.Contains(i))
                    protectedIdx.Add(keptIdx);
                keptIdx++;
            }
        }

        var result = new List<Point2D> { pts[0] };

        for (int i = 0; i < pts.Count - 1; i++)
        {
            bool isSpline = wire.IsSpline ||
                (flags.TryGetValue(i, out var f) && f);

            if (!isSpline)
            {
                result.Add(pts[i + 1]);
                continue;
            }

            // Sample between pts[i] and pts[i+1] using Catmull-Rom-like curve.
            // A spline run reaching a loose end is sampled as one smooth run.
            var p1 = pts[i];
            var p2 = pts[i + 1];

            if (endsCanLoosen)
            {
                // The run stops before a protected point or a straight segment. For example, with
                // 5 points, all segments spline and none protected, runEnd reaches 4.
                int runEnd = i + 1;
                while (runEnd < pts.Count - 1 && !protectedIdx.Contains(runEnd) &&
                       (wire.IsSpline || (flags.TryGetValue(runEnd, out var rf) && rf))) runEnd++;
                if ((i == 0 && wire.StartLooseEnd != null) ||
                    (runEnd == pts.Count - 1 && wire.EndLooseEnd != null))
                {
                    SampleSmoothRun(result, pts, i, runEnd, samplesPerSegment);
                    // The loop's increment resumes at runEnd, so the segments just sampled are not
                    // sampled again.
                    i = runEnd - 1;
                    continue;
                }
            }
            // A protected point acts as a curve end: its neighbor beyond it does not
            // shape the tangent.
            // p0: if p1 is protected, use p1 as its own p0.
            Point2D p0 = i > 0 && !protectedIdx.Contains(i) ? pts[i - 1] : pts[i];
            // p3: if p2 is protected, fall back to p2.
            Point2D p3 = i < pts.Count - 2 && !protectedIdx.Contains(i + 1)
                ? pts[i + 2] : pts[i + 1];

            SampleBezier(result, p0, p1, p2, p3, samplesPerSegment);
        }

        // Curve check: every removed point must lie within the tolerance of the sampled
        // curve; points that stray further are kept as waypoints and the curve is resampled.
        if (double.IsPositiveInfinity(onCurveTolerance)) return result;
        // Passing positive infinity as the tolerance skips this check and returns the first
        // sampling.
        var stray = remove.Where(i => DistanceToPolyline(allPoints[i], result) > onCurveTolerance).ToList();
        if (stray.Count == 0) return result;
        // Stray points become kept waypoints for the next pass. If they are junctions of other
        // wires, they are now protected.
        foreach (int i in stray) remove.Remove(i);
        }
    }

    /// <summary>
    /// Samples the run of points from <paramref name="first"/> to <paramref name="last"/>
    /// with a natural cubic spline, so the curve keeps continuous curvature through them.
    /// </summary>
    private static void SampleSmoothRun(List<Point2D> output, List<Point2D> points,
        int first, int last, int samples)
    {
        // Knots closer than 1e-4 are dropped. A zero chord length would divide by zero in the
        // spline system.
        var knots = new List<Point2D> { points[first] };
        for (int i = first + 1; i <= last; i++)
            if (points[i].DistanceTo(knots[^1]) > 1e-4) knots.Add(points[i]);

        // A single knot means every point coincided with the first, so nothing is added.
        if (knots.Count < 3)
        {
            // Too few distinct points for a curve: go straight to the run's end.
            if (knots.Count == 2) output.Add(knots[^1]);
            return;
        }

        int n = knots.Count;

        var h = new double[n - 1];
        for (int i = 0; i < n - 1; i++)
            h[i] = knots[i].DistanceTo(knots[i + 1]);

        // Reinsch's method for the natural cubic spline second derivatives;
        // index 0 and n-1 stay zero (natural end conditions).
        var d = new double[n];
        var u = new Point2D[n];
        var m = new Point2D[n];
        for (int i = 1; i < n - 1; i++)
        {
            double a = h[i - 1], b = h[i];
            // Forward elimination of the tridiagonal system. d[0] and u[0] are zero, so the first
            // pivot is 2(a+b).
            double den2 = 2 * (a + b) - a * d[i - 1];
            d[i] = b / den2;
            u[i] = new Point2D(
                (6 * ((knots[i + 1].X - knots[i].X) / b - (knots[i].X - knots[i - 1].X) / a) - a * u[i - 1].X) / den2,
                (6 * ((knots[i + 1].Y - knots[i].Y) / b - (knots[i].Y - knots[i - 1].Y) / a) - a * u[i - 1].Y) / den2);
        }

        // Back substitution. m[0] and m[n-1] keep their default zero, which gives the natural end
        // conditions.
        for (int i = n - 2; i > 0; i--)
            m[i] = new Point2D(u[i].X - d[i] * m[i + 1].X, u[i].Y - d[i] * m[i + 1].Y);

        // Sample each segment with the standard cubic-spline form.
        for (int i = 0; i < n - 1; i++)
        {
            double w = h[i] * h[i] / 6.0;
            // The cubic terms vanish at f = 0 and 1, so the curve passes through each knot. The
            // knot itself is added exactly after the loop, and the first knot is never added here.
            for (int k = 1; k < samples; k++)
            {
                double f = k / (double)samples;
                double f1 = 1 - f;
                double sx = f1 * knots[i].X + f * knots[i + 1].X
                    + (f1 * f1 * f1 - f1) * w * m[i].X + (f * f * f - f) * w * m[i + 1].X;
                double sy = f1 * knots[i].Y + f * knots[i + 1].Y
                    + (f1 * f1 * f1 - f1) * w * m[i].Y + (f * f * f - f) * w * m[i + 1].Y;
                output.Add(new Point2D(sx, sy));
            }
            output.Add(knots[i + 1]);
        }
    }

    /// <summary>
    /// True when the first branch node at `at` belongs to a wire other than `wire`.
    /// </summary>
    public static bool IsJunctionFor(FormboardWire wire, Point2D at, IEnumerable<BranchNode> branchNodes)
    {
        var node = branchNodes.FirstOrDefault(b => Math.Abs(at.X - b.Position.X) < 2.0 &&
                                                   Math.Abs(at.Y - b.Position.Y) < 2.0);
        // Only the first node in range is checked. A node without a parent wire never counts.
        return node?.ParentWireId is { } p && p != wire.Id;
    }

    /// <summary>
    /// Picks the member wire whose spline shape the run adopts: the spline member with the
    /// fewest other-wire junctions on its leg, preferring one that has a branch-free path,
    /// then the lowest id. Returns null when no member has a spline leg on the run.
    /// </summary>
    public static FormboardWire ResolveShapingWire(MergedWireSegment segment,
        Func<Guid, FormboardWire> lookup,
        Func<FormboardWire, bool> hasBranchFreePath,
        IEnumerable<BranchNode> branchNodes,
        out int segmentIndex)
    {
        segmentIndex = -1;
        FormboardWire best = null;
        bool bestFreePath = false;
        int bestShared = int.MaxValue;
        var bns = (IList<BranchNode>)(branchNodes as IList<BranchNode> ?? branchNodes.ToList());

        foreach (var id in segment.WireIds)
        {
            var mw = lookup(id);
            if (mw == null || !segment.SegmentIndices.TryGetValue(id, out int index) || !SegmentIsSpline(mw, index)) continue;

            // Called for every member with a spline leg, not just the winner.
            bool freePath = hasBranchFreePath(mw);
            int shared = LegJunctionCount(mw, index, bns);
            // Order: fewest other-wire junctions, then a branch-free path, then the lowest id,
            // which keeps the choice stable. segmentIndex stays -1 when no member qualifies.
            if (best == null ||
                shared < bestShared ||
                (shared == bestShared &&
                 ((freePath && !bestFreePath) ||
                  (freePath == bestFreePath && mw.Id.CompareTo(best.Id) < 0))))
            {
                best = mw;
                segmentIndex = index;
                bestFreePath = freePath;
                bestShared = shared;
            }
        }

        return best;
    }

    /// <summary>
    /// Number of branch junctions (attached to wires other than this one) that are the
    /// nearest junction on either side of segment `segmentIndex` of `wire`.
    /// </summary>
    private static int LegJunctionCount(FormboardWire wire, int segmentIndex, IList<BranchNode> branches)
    {
        var points = wire.GetAllPoints();
        int CountFrom(int startIndex, int step)
        {
            int i = startIndex;
            while (i >= 0 && i < points.Count)
            {
                // Here the 2.0 match is a radius, not a per-axis box.
                var junction = branches.FirstOrDefault(b => points[i].DistanceTo(b.Position) < 2.0);
                // The nearest node on each side decides. A node of this wire or one without a
                // parent ends the walk with 0, so the result is 0 to 2.
                if (junction != null)
                    return junction.ParentWireId is { } parent && parent != wire.Id ? 1 : 0;
                i += step;
            }
            return 0;
        }

        return CountFrom(segmentIndex, -1) + CountFrom(segmentIndex + 1, +1);
    }

    /// <summary>
    /// Distance from a point to a polyline (the minimum over its segments).
    /// </summary>
    public static double DistanceToPolyline(Point2D p, List<Point2D> path)
    {
        // An empty path is never near anything.
        if (path.Count == 0) return double.MaxValue;
        if (path.Count == 1) return p.DistanceTo(path[0]);
        double best = double.MaxValue;
        for (int i = 0; i < path.Count - 1; i++)
            best = Math.Min(best, PointToSegmentDistance(p.X, p.Y,
                path[i].X, path[i].Y, path[i + 1].X, path[i + 1].Y));
        return best;
    }

    /// <summary>
    /// Extracts the portion of a full path that lies between two points that lie ON it,
    /// in travel order from <paramref name="start"/> to <paramref name="end"/>. The two
    /// points may arrive either way round; the result always runs start to end.
    /// </summary>
    public static List<Point2D> ExtractSubPath(List<Point2D> fullPath, Point2D start, Point2D end)
    {
        if (fullPath.Count < 2) return new List<Point2D> { start, end };

        // Each point gets the nearest segment and its parameter. Comparing (segment, t) orders the
        // two points along the path.
        var (sFromStart, sProj, sKey) = ProjectOntoPolyline(fullPath, start);
        var (eFromStart, eProj, eKey) = ProjectOntoPolyline(fullPath, end);

        // travelForward: is the declared `start` encountered first along the path?
        bool travelForward = sFromStart < eFromStart ||
                             (sFromStart == eFromStart && sKey <= eKey);

        (int opIdx, Point2D opProj, double opKey) =
            travelForward ? (sFromStart, sProj, sKey) : (eFromStart, eProj, eKey);
        (int epIdx, Point2D epProj, double epKey) =
            travelForward ? (eFromStart, eProj, eKey) : (sFromStart, sProj, sKey);

        var sub = new List<Point2D> { opProj };
        for (int i = opIdx + 1; i <= epIdx; i++)
            sub.Add(fullPath[i]);

        // Close the run with the far projection unless both projections share a segment
        // and the far one does not lie beyond the near one.
        if (!(epIdx == opIdx && epKey <= opKey))
            sub.Add(epProj);

        // When both projections fall on the same segment, travel order guarantees opKey <= epKey.
        // The far projection is therefore skipped only when both project to the same spot, and the
        // run becomes two copies of that point.
        if (sub.Count < 2)
            sub = new List<Point2D> { opProj, epProj };

        // Drop a vertex that coincides with the run's first or last point.
        if (sub.Count > 2 && sub[1].DistanceTo(sub[0]) < 1e-6) sub.RemoveAt(1);
        if (sub.Count > 2 && sub[sub.Count - 2].DistanceTo(sub[sub.Count - 1]) < 1e-6)
            sub.RemoveAt(sub.Count - 2);

        var opDecl = travelForward ? start : end;
        var epDecl = travelForward ? end : start;

        // Move each end onto its declared point, easing the shift into the run.
        FeatherEnd(sub, opDecl, true);
        FeatherEnd(sub, epDecl, false);

        // Pin the ends to the declared points.
        sub[0] = opDecl;
        // FeatherEnd returns without assigning when the shift is under 1e-9, so both ends are
        // assigned here to land exactly on the declared points.
        sub[sub.Count - 1] = epDecl;

        if (!travelForward)
            sub.Reverse();

        return sub;
    }

    /// <summary>
    /// Moves one end of a run onto <paramref name="target"/>, shifting the following
    /// points by a share of the same offset that falls to zero over
    /// <see cref="EndFeatherLength"/> of path length.
    /// </summary>
    private static void FeatherEnd(List<Point2D> sub, Point2D target, bool fromStart)
    {
        int n = sub.Count;
        int endI = fromStart ? 0 : n - 1;

        double shiftX = target.X - sub[endI].X;
        double shiftY = target.Y - sub[endI].Y;
        if (Math.Abs(shiftX) < 1e-9 && Math.Abs(shiftY) < 1e-9)
            return;

        double length = 0;
        int step = fromStart ? 1 : -1;

        // This parses as (interior index) or (the end itself). The end is shifted first, then only
        // interior points are shifted, so the opposite end never moves.
        for (int i = endI; i > 0 && i < n - 1 || i == endI; i += step)
        {
            if (i != endI) length += sub[i].DistanceTo(sub[i - step]);
            // Example: a point 10 along the run gets 1 - 10/40 = 75% of the shift. At 40 or more
            // it gets none, and the walk stops.
            double t = length >= EndFeatherLength ? 0.0 : 1.0 - length / EndFeatherLength;
            if (t <= 0) break;

            sub[i] = new Point2D(sub[i].X + shiftX * t, sub[i].Y + shiftY * t);
        }

        sub[endI] = target;
    }

    /// <summary>
    /// Projects a point onto a polyline, returning the index of the segment it lies nearest,
    /// its projected coordinate, and the parameter t of the projection on that segment.
    /// </summary>
    public static (int TransIndex, Point2D Proj, double TravelKey) ProjectOntoPolyline(
        List<Point2D> path, Point2D p)
    {
        int bestI = 0;
        double bestDist = double.MaxValue;
        double bestKey = 0;
        // The path must hold at least one point. With exactly one, that point is returned with
        // segment 0 and t = 0.
        Point2D bestProj = path[0];

        for (int i = 0; i < path.Count - 1; i++)
        {
            var a = path[i];
            var b = path[i + 1];
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double segLenSq = dx * dx + dy * dy;
            // A zero-length segment projects onto its start.
            double t = segLenSq < 1e-12
                ? 0
                : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / segLenSq, 0, 1);

            var proj = new Point2D(a.X + dx * t, a.Y + dy * t);
            double dist = proj.DistanceTo(p);
            // Strict comparison: on equal distance the earlier segment wins.
            if (dist < bestDist)
            {
                bestDist = dist;
                bestI = i;
                bestKey = t;
                bestProj = proj;
            }
        }

        return (bestI, bestProj, bestKey);
    }

    /// <summary>
    /// Samples a Catmull-Rom segment between p1 and p2 as a cubic Bezier
    /// (P0 and P3 only shape the tangents; the last sample lands on p2).
    /// </summary>
    private static void SampleBezier(List<Point2D> output, Point2D p0, Point2D p1, Point2D p2, Point2D p3, int samples)
    {
        // Catmull-Rom to Bezier control points: p1 + (p2 - p0)/6 and p2 - (p3 - p1)/6. Passing p0
        // = p1 aims the start tangent straight at p2.
        double tan1x = p1.X + (p2.X - p0.X) / 6.0;
        double tan1y = p1.Y + (p2.Y - p0.Y) / 6.0;
        double tan2x = p2.X - (p3.X - p1.X) / 6.0;
        double tan2y = p2.Y - (p3.Y - p1.Y) / 6.0;

        // Starts at k = 1 because p1 is already in the output. Each call appends `samples` points,
        // the last exactly p2.
        for (int k = 1; k <= samples; k++)
        {
            double f = k / (double)samples;
            double f1 = 1 - f;
            double sx = f1 * f1 * f1 * p1.X + 3 * f1 * f1 * f * tan1x + 3 * f1 * f * f * tan2x + f * f * f * p2.X;
            double sy = f1 * f1 * f1 * p1.Y + 3 * f1 * f1 * f * tan1y + 3 * f1 * f * f * tan2y + f * f * f * p2.Y;
            output.Add(new Point2D(sx, sy));
        }
    }

    private static void EnsureBranchWaypoints(
        IList<FormboardWire> wires,
        IEnumerable<BranchNode> branchNodes)
    {
        // Duplicate ids keep the first wire.
        var wiresById = WiresById(wires);

        // Cache each wire's point list until something changes it, so the
        // points are not rebuilt for every branch node.
        var pointCache = new Dictionary<Guid, List<Point2D>>();
        // Every change to a wire's waypoints or end nodes must remove its entry, or later lookups
        // see stale points.
        List<Point2D> PointsOf(FormboardWire o) =>
            pointCache.TryGetValue(o.Id, out var cached) ? cached : pointCache[o.Id] = o.GetAllPoints();

        foreach (var node in branchNodes)
        {
            // Snap every attached wire's end node position to the branch node.
            foreach (var wire in wires)
            {
                bool changed = false;
                // Attached ends are snapped before any matching, so the distances below use the
                // node's current position.
                if (wire.StartNode?.Id == node.Id)
                {
                    wire.StartNode.Position = node.Position;
                    changed = true;
                }
                if (wire.EndNode?.Id == node.Id)
                {
                    wire.EndNode.Position = node.Position;
                    changed = true;
                }
                if (changed) pointCache.Remove(wire.Id);
            }

            if (node.ParentWireId is not { } parentKey || !wiresById.TryGetValue(parentKey, out var parentWire))
                continue;

            // Find the waypoint at the node's position on its parent wire
            int nodeWaypointIdx = -1;
            for (int i = 0; i < parentWire.Waypoints.Count; i++)
            {
                // The first parent waypoint within 2.0 is taken as the node's own.
                if (parentWire.Waypoints[i].DistanceTo(node.Position) < 2.0)
                {
                    nodeWaypointIdx = i;
                    break;
                }
            }

            // Also capture the neighboring points on the parent wire
            // so the node can be inserted onto the same line of other wires.
            Point2D? primaryPrevPt = null, primaryNextPt = null;
            if (nodeWaypointIdx >= 0)
            {
                var allPts = PointsOf(parentWire);
                // The full point list starts with a stub point before the waypoints. Its
                // neighbours are therefore full points at nodeWaypointIdx and nodeWaypointIdx + 2.
                int fullIdx = nodeWaypointIdx + 1; // +1 for the start stub
                if (fullIdx > 0) primaryPrevPt = allPts[fullIdx - 1];
                if (fullIdx < allPts.Count - 1) primaryNextPt = allPts[fullIdx + 1];
            }

            foreach (var other in wires)
            {
                // Source-run wires, the parent and wires ending at this node are never given the
                // node as a waypoint.
                if (other.ZukenSource != null) continue;
                if (other.Id == parentWire.Id) continue;
                if (other.StartNode?.Id == node.Id || other.EndNode?.Id == node.Id) continue;

                // Try to match an existing waypoint by proximity.
                // Tolerance: 5 pixels (generous because shared geometric lines
                // can diverge slightly when a user drags a wire segment).
                int existingIdx = -1;
                double closestDist = double.MaxValue;
                for (int i = 0; i < other.Waypoints.Count; i++)
                {
                    var wp = other.Waypoints[i];
                    double d = wp.DistanceTo(node.Position);
                    if (d < closestDist) { closestDist = d; existingIdx = i; }
                }

                // The nearest waypoint within 5 is reused. It is moved only when more than 0.5
                // off, so near-exact waypoints keep their value and the cache stays valid.
                if (existingIdx >= 0 && closestDist <= WaypointMatchTolerance)
                {
                    // Snap the matched waypoint exactly onto the node.
                    if (other.Waypoints[existingIdx].DistanceTo(node.Position) > EndpointMatchTolerance)
                    {
                        other.Waypoints[existingIdx] = node.Position;
                        pointCache.Remove(other.Id);
                    }
                    continue;
                }

                // Wire registered as a branch of this node: insert the node
                // position at the segment nearest to it.
                if (node.ConnectedBranches.Contains(other.Id))
                {
                    var allPts = PointsOf(other);
                    int insertIdx = 0;
                    double bestDist = double.MaxValue;
                    for (int i = 0; i < allPts.Count - 1; i++)
                    {
                        double d = PointToSegmentDistance(
                            node.Position.X, node.Position.Y,
                            allPts[i].X, allPts[i].Y,
                            allPts[i + 1].X, allPts[i + 1].Y);
                        if (d < bestDist) { bestDist = d; insertIdx = i; }
                    }
                    // The full point list has one start point before the waypoints. Inserting at
                    // waypoint index i therefore lands between full points i and i+1, the nearest
                    // segment. Min keeps the index inside the waypoint list.
                    other.Waypoints.Insert(System.Math.Min(insertIdx, other.Waypoints.Count), node.Position);
                    pointCache.Remove(other.Id);
                    continue;
                }

                // Neighbor-matching insertion (runs ONLY if the wire isn't
                // formally flagged as a branch connection).
                // If we know the primary segment neighbors of the node,
                // insert this wire onto the identical line (if it lies on it).
                if (primaryPrevPt.HasValue && primaryNextPt.HasValue)
                {
                    var allPts = PointsOf(other);
                    Point2D P = primaryPrevPt.Value, Q = primaryNextPt.Value;
                    for (int i = 0; i < allPts.Count - 1; i++)
                    {
                        bool m1 = allPts[i].DistanceTo(P) < WaypointMatchTolerance && allPts[i+1].DistanceTo(Q) < WaypointMatchTolerance;
                        bool m2 = allPts[i].DistanceTo(Q) < WaypointMatchTolerance && allPts[i+1].DistanceTo(P) < WaypointMatchTolerance;
                        if (m1 || m2)
                        {
                            // The same one-point offset places the node between full points i and
                            // i+1. Only the first matching segment gets it.
                            other.Waypoints.Insert(i, node.Position);
                            pointCache.Remove(other.Id);
                            break;
                        }
                    }
                    // When both neighbours are known, the one-sided fallback is never tried, even
                    // if nothing matched.
                    continue;
                }

                // One-sided neighbor-matching fallback
                // (when the branch is the very first/last point of the primary wire)
                if (primaryPrevPt.HasValue || primaryNextPt.HasValue)
                {
                    Point2D P = primaryPrevPt ?? primaryNextPt.Value;
                    var allPts = PointsOf(other);
                    for (int i = 0; i < allPts.Count - 1; i++)
                    {
                        bool m1 = allPts[i].DistanceTo(P) < WaypointMatchTolerance;
                        bool m2 = allPts[i+1].DistanceTo(P) < WaypointMatchTolerance;
                        if (m1 || m2)
                        {
                            // Only insert when the node actually lies along this segment.
                            double d = PointToSegmentDistance(node.Position.X, node.Position.Y, allPts[i].X, allPts[i].Y, allPts[i+1].X, allPts[i+1].Y);
                            // Touching a neighbour point is not enough. The node must lie within
                            // 20 of the segment before it is inserted.
                            if (d < BranchAlignmentTolerance)
                            {
                                other.Waypoints.Insert(i, node.Position);
                                pointCache.Remove(other.Id);
                                break;
                            }
                        }
                    }
                }
            }
        }
    }

    private static void BuildSegments(IList<FormboardWire> wires, double stubOutLength, List<MergedWireSegment> segments)
    {
        // Groups the segments of all wires' visual point sequences into merged segments.
        var runs = new Dictionary<(string, int, int), List<MergedWireSegment>>();
        foreach (var wire in wires)
        {
            var points = wire.GetVisualPoints(stubOutLength);

            // Zuken-sourced wires are split into runs by their source segments and grouped
            // by project, sheet and source id rather than by endpoint geometry.
            var zuken = wire.ZukenSource;
            if (zuken != null)
            {
                // Slice the route into source-id runs by point index.
                var runAt = zuken.Segments
                    .Where(s => s.FirstPointIndex >= 0 && s.LastPointIndex > s.FirstPointIndex &&
                                s.LastPointIndex < points.Count)
                    .ToDictionary(s => s.FirstPointIndex);

                // Source segments must have distinct first indices, or ToDictionary throws. Points
                // not covered by a run become single-step segments with source id 0. A run
                // starting inside the previous run is never reached, because `a` jumps to each
                // run's last index.
                for (int a = 0; a + 1 < points.Count; )
                {
                    int b = a + 1;
                    int sourceId = 0;

                    if (runAt.TryGetValue(a, out var run))
                    {
                        b = run.LastPointIndex;
                        sourceId = run.SourceId;
                    }

                    // Both run end points are included, so consecutive runs share a point.
                    var sub = points.GetRange(a, b - a + 1);
                    var key = (zuken.Project, zuken.SheetId, sourceId);
                    if (!runs.TryGetValue(key, out var list))
                        runs[key] = list = new List<MergedWireSegment>();

                    // A run with a source id and the same path (either direction) joins the
                    // existing segment instead of creating a new one.
                    var existing = sourceId == 0 ? null
                        : list.FirstOrDefault(s => SameSourcePath(s.SourcePath, sub));
                    // Segments with source id 0 are never added to the lookup list, so they are
                    // never shared between wires.
                    if (existing == null)
                    {
                        existing = new MergedWireSegment
                        {
                            Start = sub[0],
                            End = sub[^1],
                            SourcePath = sub,
                            SourceSegmentId = sourceId == 0 ? null : sourceId
                        };
                        segments.Add(existing);
                        if (sourceId != 0) list.Add(existing);
                    }

                    existing.WireIds.Add(wire.Id);
                    existing.SegmentIndices[wire.Id] = a;
                    // The segment records where this wire's run starts and ends in its visual
                    // points.
                    existing.EndPointIndices[wire.Id] = b;
                    a = b;
                }

                continue;
            }

            for (int i = 0; i < points.Count - 1; i++)
            {
                var start = points[i];
                var end = points[i + 1];

                bool found = false;
                // Linear scan over all segments, so grouping grows quadratically with segment
                // count. The first segment within 0.5 per axis, in either direction, wins.
                for (int s = 0; s < segments.Count; s++)
                {
                    var ex = segments[s];
                    // Segments from source runs always carry a SourcePath, so they never merge
                    // with geometric segments.
                    if (ex.SourcePath != null) continue;

                    bool matchFwd = Math.Abs(ex.Start.X - start.X) < EndpointMatchTolerance &&
                                    Math.Abs(ex.Start.Y - start.Y) < EndpointMatchTolerance &&
                                    Math.Abs(ex.End.X - end.X) < EndpointMatchTolerance &&
                                    Math.Abs(ex.End.Y - end.Y) < EndpointMatchTolerance;

                    bool matchRev = Math.Abs(ex.Start.X - end.X) < EndpointMatchTolerance &&
                                    Math.Abs(ex.Start.Y - end.Y) < EndpointMatchTolerance &&
                                    Math.Abs(ex.End.X - start.X) < EndpointMatchTolerance &&
                                    Math.Abs(ex.End.Y - start.Y) < EndpointMatchTolerance;

                    if (matchFwd || matchRev)
                    {
                        ex.WireIds.Add(wire.Id);
                        ex.SegmentIndices[wire.Id] = i;
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    var seg = new MergedWireSegment { Start = start, End = end };
                    seg.WireIds.Add(wire.Id);
                    seg.SegmentIndices[wire.Id] = i;
                    segments.Add(seg);
                }
            }
        }
    }

    private static bool SameSourcePath(List<Point2D> a, List<Point2D> b)
    {
        if (a.Count != b.Count) return false;
        bool match = true, reversed = true;
        // Stops early once neither the forward nor the reversed order can still match.
        for (int i = 0; i < a.Count && (match || reversed); i++)
        {
            match &= a[i].DistanceTo(b[i]) <= 1e-7;
            reversed &= a[i].DistanceTo(b[^(i + 1)]) <= 1e-7;
        }
        return match || reversed;
    }

    /// <summary>
    /// Adds each branch wire to its parent wire's segments on the side of the junction
    /// where the branch shares the parent's end node (beyond the junction) or start node
    /// (up to the junction).
    /// </summary>
    private static void PropagateBranchWires(
        IList<FormboardWire> wires,
        IEnumerable<BranchNode> branchNodes,
        List<MergedWireSegment> segments)
    {
        var wiresById = WiresById(wires);
        var segmentsByWire = new Dictionary<Guid, List<(MergedWireSegment Segment, int Index)>>();
        // Memberships are captured before any branch wire is added. Branch wires therefore only
        // appear in WireIds, never in SegmentIndices.
        foreach (var segment in segments)
        {
            foreach (var membership in segment.SegmentIndices)
            {
                if (!segmentsByWire.TryGetValue(membership.Key, out var memberships))
                    segmentsByWire[membership.Key] = memberships = new();
                memberships.Add((segment, membership.Value));
            }
        }

        foreach (var node in branchNodes)
        {
            if (node.ParentWireId is not { } parentId ||
                !wiresById.TryGetValue(parentId, out var primaryWire) ||
                node.ConnectedBranches.Count == 0)
                continue;

            int ownWaypointIdx = -1;
            for (int i = 0; i < primaryWire.Waypoints.Count; i++)
            {
                if (Math.Abs(primaryWire.Waypoints[i].X - node.Position.X) < EndpointMatchTolerance &&
                    Math.Abs(primaryWire.Waypoints[i].Y - node.Position.Y) < EndpointMatchTolerance)
                {
                    ownWaypointIdx = i;
                    break;
                }
            }

            // Needs the junction within 0.5 per axis, tighter than the 2.0 used when placing
            // waypoints.
            if (ownWaypointIdx < 0) continue;
            int junctionIndex = ownWaypointIdx;
            if (!segmentsByWire.TryGetValue(primaryWire.Id, out var primarySegments)) continue;

            foreach (var connectedId in node.ConnectedBranches)
            {
                if (!wiresById.TryGetValue(connectedId, out var branchWire) || branchWire.ZukenSource != null)
                    continue;

                bool branchAtPrimaryEnd = primaryWire.EndNode != null && (primaryWire.EndNode.Id == branchWire.StartNode?.Id ||
                    primaryWire.EndNode.Id == branchWire.EndNode?.Id);
                bool branchAtPrimaryStart = primaryWire.StartNode != null && (primaryWire.StartNode.Id == branchWire.EndNode?.Id ||
                    primaryWire.StartNode.Id == branchWire.StartNode?.Id);

                // With the one-point start offset, segment junctionIndex ends at the junction and
                // segment junctionIndex + 1 starts there. A branch sharing both end nodes is added
                // to every segment.
                foreach (var (segment, segmentIndex) in primarySegments)
                {
                    if (branchAtPrimaryEnd && segmentIndex > junctionIndex)
                        segment.WireIds.Add(connectedId);
                    else if (branchAtPrimaryStart && segmentIndex <= junctionIndex)
                        segment.WireIds.Add(connectedId);
                }
            }
        }
    }

    private static Dictionary<Guid, FormboardWire> WiresById(IList<FormboardWire> wires)
    {
        var byId = new Dictionary<Guid, FormboardWire>(wires.Count);
        foreach (var wire in wires)
            byId.TryAdd(wire.Id, wire);
        return byId;
    }

    /// <summary>
    /// Distance from point P to line segment AB.
    /// </summary>
    internal static double PointToSegmentDistance(double px, double py, double ax, double ay, double bx, double by)
    {
        double dx = bx - ax;
        double dy = by - ay;
        double lenSq = dx * dx + dy * dy;

        // Segments shorter than about 0.032 (squared length under 1e-3) are treated as the point
        // A.
        if (lenSq < 1e-3)
            return Math.Sqrt((px - ax) * (px - ax) + (py - ay) * (py - ay));

        double t = Math.Max(0, Math.Min(1, ((px - ax) * dx + (py - ay) * dy) / lenSq));
        double nearestX = ax + t * dx;
        double nearestY = ay + t * dy;

        return Math.Sqrt((px - nearestX) * (px - nearestX) + (py - nearestY) * (py - nearestY));
    }
}
