/*
 * Turns the coverings stored for a formboard wire into the stretch of the wire's sampled path that
 * each one covers, its drawn half width and the outline ring around that stretch. Of samples the
 * wire once and splits its control points into legs with WireLegs. For a covering on one leg, it
 * narrows the sample to that leg by cutting it at the control points of each kept segment, then
 * trims it by the covering's fractional offsets. Callers pass the resulting path to HalfWidth and
 * then to Outline; the class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Where a formboard wire's coverings lie along it, as the PDF and DXF exports place them.
/// </summary>
public static class CoveringPaths
{
    /// <summary>
    /// Each covering of the wire that is drawn, with the stretch of the wire's path it covers (its
    /// leg, trimmed by its start and end offsets) and the bundle diameter its width rests on.
    /// </summary>
    public static IEnumerable<(WireCovering Covering, List<Point2D> Path, double BundleDiameterMm)> Of(
        FormboardWire wire, FormboardData fb, List<MergedWireSegment> mergedSegments)
    {
        // Coverings are looked up under the wire's id with the suffix ":0"; a wire with no entry,
        // or with an empty list, yields nothing.
        string coveringKey = $"{wire.Id}:0";
        if (!fb.SegmentCoverings.TryGetValue(coveringKey, out var coverings) || coverings.Count == 0) yield break;

        var controlPoints = wire.GetVisualPoints(fb.StubOutLength);
        // Fewer than two visual points leave no path to cover.
        if (controlPoints.Count < 2) yield break;

        // The branch-free sampling is tried first, and when it returns null the path is sampled
        // along the merged segments instead; either way the sample is taken once and shared by
        // every covering of the wire.
        var fullPath = MergedSegmentService.SampleBranchFreePath(wire, fb.BranchNodes, controlPoints, 20, 6.0)
            ?? MergedSegmentService.SampleWirePath(controlPoints, wire, mergedSegments, 20);
        var legs = WireLegs(wire, controlPoints, fb);
        foreach (var covering in coverings)
        {
            if (covering.Type == CoveringType.None) continue;

            var filterExcludedSegments = new HashSet<int>();
            if (covering.LegIndex.HasValue)
            {
                // A leg index past the legs found is skipped rather than drawn along the whole
                // wire.
                if (covering.LegIndex.Value >= legs.Count) continue;
                var targetLeg = legs[covering.LegIndex.Value];
                // Each control segment i outside the leg's range from start up to but not
                // including end is excluded, so leg (2, 4) keeps segments 2 and 3 only.
                for (int i = 0; i < controlPoints.Count - 1; i++)
                {
                    if (i < targetLeg.Item1 || i >= targetLeg.Item2)
                    {
                        filterExcludedSegments.Add(i);
                    }
                }
            }

            // A covering without a leg uses the full sample as it is.
            var filteredFullPath = filterExcludedSegments.Count > 0
                ? FilteredVisualPath(fullPath, controlPoints, filterExcludedSegments)
                : fullPath;

            if (filteredFullPath.Count < 2) continue;

            var coveredPath = CoveredSubPath(filteredFullPath, covering.StartOffset, covering.EndOffset);
            if (coveredPath.Count < 2) continue;

            // The covering's leg, or the whole wire from point 0 to the last point, bounds the
            // part of the bundle that the diameter is measured over.
            var leg = covering.LegIndex.HasValue
                ? legs[covering.LegIndex.Value]
                : (0, controlPoints.Count - 1);
            // The bundle diameter is measured only for physical-diameter coverings whose size has
            // no nominal inch value; every other covering passes 0 on to HalfWidth.
            double bundleDiameterMm = CoveringDimensions.UsesPhysicalDiameter(covering.Type)
                && CoveringFitService.NominalInches(covering.Size) is null
                ? BundleDiameterService.CoveringBundleDiameterMm(
                    wire, fb.Wires, mergedSegments, leg.Item1, leg.Item2)
                : 0;
            yield return (covering, coveredPath, bundleDiameterMm);
        }
    }

    /// <summary>
    /// Half the drawn width of a covering. Split loom, braided and expandable sleeving take half
    /// their diameter. Tape and spiral take their width from the size (unlisted sizes fall back to
    /// 8 mm) times the thickness: size "1/2" at thickness 0.5 gives 5 on each side. Other coverings
    /// take thickness × 10 on each side: a thickness of 0.3 gives 3 per side, 6 in total.
    /// </summary>
    public static double HalfWidth(WireCovering covering, double bundleDiameterMm)
    {
        if (CoveringDimensions.UsesPhysicalDiameter(covering.Type))
            return CoveringDimensions.DiameterPoints(covering.Type, covering.Size, bundleDiameterMm) / 2;
        if (covering.Type is not (CoveringType.Tape or CoveringType.Spiral)) return covering.Thickness * 10;
        // Sizes are matched as exact strings, so any spelling other than these five falls back to
        // 8.
        int widthMm = covering.Size == "1/4" ? 6 :
                      covering.Size == "3/8" ? 8 :
                      covering.Size == "1/2" ? 10 :
                      covering.Size == "3/4" ? 12 :
                      covering.Size == "1" ? 15 : 8;
        return widthMm * covering.Thickness;
    }

    /// <summary>
    /// The ring <paramref name="halfWidth"/> either side of the path: the plus side forward, then the
    /// minus side back. Empty when fewer than two points have a direction.
    /// </summary>
    public static List<Point2D> Outline(List<Point2D> path, double halfWidth)
    {
        var perpsPlus = new List<Point2D>();
        var perpsMinus = new List<Point2D>();
        for (int i = 0; i < path.Count && path.Count >= 2; i++)
        {
            // The tangent runs from the previous point to the next, so an end point uses its one
            // neighbour: on (0,0),(10,0) with half width 3 both points get the offset (0,3), and
            // the ring is (0,3),(10,3),(10,-3),(0,-3).
            var before = path[Math.Max(0, i - 1)];
            var after = path[Math.Min(path.Count - 1, i + 1)];
            double tx = after.X - before.X, ty = after.Y - before.Y;
            double tlen = Math.Sqrt(tx * tx + ty * ty);
            // A point whose neighbours coincide has no direction and is left out of both sides.
            if (tlen < 0.001) continue;
            double px = -ty / tlen * halfWidth, py = tx / tlen * halfWidth;
            perpsPlus.Add(new Point2D(path[i].X + px, path[i].Y + py));
            perpsMinus.Add(new Point2D(path[i].X - px, path[i].Y - py));
        }
        if (perpsPlus.Count < 2) return new List<Point2D>();
        // Reversing the minus side joins the two sides into one closed ring instead of a crossed
        // one.
        perpsMinus.Reverse();
        perpsPlus.AddRange(perpsMinus);
        return perpsPlus;
    }

    /// <summary>Splits a wire's points into legs at the branch nodes on its waypoints.</summary>
    public static List<(int start, int end)> WireLegs(FormboardWire wire, List<Point2D> points, FormboardData fb)
    {
        var legs = new List<(int, int)>();
        if (points.Count < 2) return legs;
        var branchIndices = new HashSet<int>();
        for (int wi = 0; wi < wire.Waypoints.Count; wi++)
        {
            foreach (var node in fb.BranchNodes)
            {
                // Wires with a ZukenSource take only their own nodes, as parent or as connected
                // branch, and need the positions to agree within 1e-7.
                if (wire.ZukenSource != null)
                {
                    if ((node.ParentWireId == wire.Id || node.ConnectedBranches.Contains(wire.Id)) &&
                        wire.Waypoints[wi].DistanceTo(node.Position) <= 1e-7)
                        branchIndices.Add(wi);
                }
                else
                {
                    // Other wires accept any node within 1 on each axis, limited to their own
                    // nodes when measured route lengths are preserved.
                    if (wire.PreserveMeasuredRouteLengths && node.ParentWireId != wire.Id && !node.ConnectedBranches.Contains(wire.Id))
                        continue;
                    if (Math.Abs(wire.Waypoints[wi].X - node.Position.X) < 1.0 && Math.Abs(wire.Waypoints[wi].Y - node.Position.Y) < 1.0)
                    {
                        branchIndices.Add(wi);
                        break;
                    }
                }
            }
        }
        // Waypoint i is taken as point i + 1, so each branch waypoint closes a leg there and opens
        // the next: with five points and a branch at waypoint 1, the legs are (0, 2) and (2, 4).
        int legStart = 0;
        for (int i = 0; i < wire.Waypoints.Count; i++)
        {
            if (branchIndices.Contains(i))
            {
                int legEnd = i + 1;
                if (legEnd > legStart) legs.Add((legStart, legEnd));
                legStart = legEnd;
            }
        }
        int lastIdx = points.Count - 1;
        // The last leg runs to the final point and is left out when the last break already sits
        // there.
        if (legStart < lastIdx) legs.Add((legStart, lastIdx));
        return legs;
    }

    /// <summary>
    /// Rebuilds the sample from the kept control segments only, with each piece cut by
    /// ExtractSubPath, and joins the pieces in segment order.
    /// </summary>
    private static List<Point2D> FilteredVisualPath(
        List<Point2D> fullPath,
        List<Point2D> controlPoints,
        HashSet<int> excludedSegments)
    {
        var subPaths = new List<List<Point2D>>();
        for (int i = 0; i < controlPoints.Count - 1; i++)
        {
            if (!excludedSegments.Contains(i))
            {
                var subPath = ExtractSubPath(fullPath, controlPoints[i], controlPoints[i + 1]);
                subPaths.Add(subPath);
            }
        }

        var result = new List<Point2D>();
        foreach (var subPath in subPaths)
        {
            foreach (var p in subPath)
            {
                if (result.Count > 0)
                {
                    var prev = result[result.Count - 1];
                    // One piece ends at the control point where the next begins, so a point within
                    // 0.01 of the previous one on both axes is dropped.
                    if (Math.Abs(prev.X - p.X) < 0.01 && Math.Abs(prev.Y - p.Y) < 0.01)
                        continue;
                }
                result.Add(p);
            }
        }
        return result;
    }

    /// <summary>
    /// Takes the samples between the ones nearest the two control points, then snaps the ends onto
    /// the exact control points.
    /// </summary>
    private static List<Point2D> ExtractSubPath(List<Point2D> fullPath, Point2D start, Point2D end)
    {
        // With fewer than two samples, the piece is the straight segment from start to end.
        if (fullPath.Count < 2) return new List<Point2D> { start, end };

        int startIdx = 0;
        int endIdx = fullPath.Count - 1;
        double bestStartDist = double.MaxValue;
        double bestEndDist = double.MaxValue;

        for (int i = 0; i < fullPath.Count; i++)
        {
            double dStart = fullPath[i].DistanceTo(start);
            double dEnd = fullPath[i].DistanceTo(end);
            // Strict comparisons keep the first sample when two samples tie.
            if (dStart < bestStartDist) { bestStartDist = dStart; startIdx = i; }
            if (dEnd < bestEndDist) { bestEndDist = dEnd; endIdx = i; }
        }

        int lo = Math.Min(startIdx, endIdx);
        int hi = Math.Max(startIdx, endIdx);
        // When both control points are nearest the same sample, the piece falls back to the
        // straight segment.
        if (lo == hi) return new List<Point2D> { start, end };

        var result = new List<Point2D>(hi - lo + 1);
        for (int i = lo; i <= hi; i++) result.Add(fullPath[i]);

        // The piece keeps the sample's direction, so when end lies earlier in the sample the piece
        // runs from end to start.
        result[0] = startIdx <= endIdx ? start : end;
        result[result.Count - 1] = startIdx <= endIdx ? end : start;

        return result;
    }

    /// <summary>
    /// Offsets are fractions of the path's length: startOffset is measured from the start and
    /// endOffset from the end.
    /// </summary>
    private static List<Point2D> CoveredSubPath(List<Point2D> fullPath, double startOffset, double endOffset)
    {
        if (startOffset <= 0 && endOffset <= 0)
            return fullPath;

        double totalLength = 0;
        for (int i = 0; i < fullPath.Count - 1; i++)
            totalLength += fullPath[i].DistanceTo(fullPath[i + 1]);

        // Paths shorter than 1 are returned uncut.
        if (totalLength < 1) return fullPath;

        // On (0,0),(50,0),(100,0) with offsets 0.1 and 0.2, startDist is 10 and endDist is 80, and
        // the loop yields (10,0),(50,0),(80,0).
        double startDist = totalLength * startOffset;
        double endDist = totalLength * (1.0 - endOffset);

        var result = new List<Point2D>();
        double cumulative = 0;

        for (int i = 0; i < fullPath.Count - 1; i++)
        {
            double segLen = fullPath[i].DistanceTo(fullPath[i + 1]);
            double segEnd = cumulative + segLen;

            // Segments that end before startDist are passed over, and the loop stops at the first
            // segment that begins past endDist.
            if (segEnd < startDist) { cumulative = segEnd; continue; }
            if (cumulative > endDist) break;

            // The first kept segment opens with a point interpolated at startDist, or with its own
            // start when it begins at or after startDist.
            if (cumulative < startDist && result.Count == 0)
            {
                double t = (startDist - cumulative) / segLen;
                result.Add(new Point2D(
                    fullPath[i].X + (fullPath[i + 1].X - fullPath[i].X) * t,
                    fullPath[i].Y + (fullPath[i + 1].Y - fullPath[i].Y) * t));
            }
            else if (result.Count == 0)
            {
                result.Add(fullPath[i]);
            }

            // A segment that crosses endDist ends at the interpolated point, and the next segment
            // then begins past endDist and stops the loop.
            if (segEnd > endDist)
            {
                double t = (endDist - cumulative) / segLen;
                result.Add(new Point2D(
                    fullPath[i].X + (fullPath[i + 1].X - fullPath[i].X) * t,
                    fullPath[i].Y + (fullPath[i + 1].Y - fullPath[i].Y) * t));
            }
            else
            {
                result.Add(fullPath[i + 1]);
            }

            cumulative = segEnd;
        }

        // A cut of fewer than two points falls back to the whole path.
        return result.Count >= 2 ? result : fullPath;
    }
}
