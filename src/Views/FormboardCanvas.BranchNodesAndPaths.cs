/*
 * Handles the formboard canvas's branch-node insertion, the sampling of wire visual paths, tool
 * cancellation, grid snapping, colour and brush caching, and the image appearance menu.
 * AddBranchNode snaps the click onto the nearest wire visual path, which comes from
 * GetWireVisualPath. It snapshots wire and covering state into the undo action created by the
 * view-model command, then splits every wire that shares the hit leg and renumbers that wire's
 * per-leg metadata. Curved paths are built from cubic Bezier pieces whose inner control points
 * come from Catmull-Rom neighbours. Spline paths already stored in _splineVisualPaths take
 * precedence over fresh sampling. Colours and frozen brushes are memoised in static dictionaries
 * keyed by hex string or Color.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.Helpers;

namespace IxdeLor.Views;

public partial class FormboardCanvas
{
    private void AddBranchNode(Point position)
    {
        // Without a view model there are no wires to snap to and no command to run, so the click
        // is ignored.
        if (_viewModel == null) return;
        var branchPos = new Point2D(position.X, position.Y);

        // Find the nearest wire visual path and determine insert index
        FormboardWire? parentWire = null;
        int insertAfterLeg = -1;
        // Only segments strictly closer than 20 units can claim the click. If none does,
        // parentWire stays null, snappedPos stays the raw click point, and the branch node is
        // created without splitting any wire.
        var bestDist = 20.0; // tolerance
        var snappedPos = branchPos;

        foreach (var wire in _viewModel.Wires)
        {
            var visPath = GetWireVisualPath(wire);
            for (int j = 0; j < visPath.Count - 1; j++)
            {
                // Each candidate is tested against the rendered path, which may be a densely
                // sampled curve, so the click snaps onto what the user actually sees.
                var dist = DistanceFromPointToSegment(branchPos, visPath[j], visPath[j + 1]);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    parentWire = wire;
                    snappedPos = ProjectPointOntoSegment(branchPos, visPath[j], visPath[j + 1]);
                }
            }
            // The visual path can hold many sample points per leg, so its index is useless for
            // editing. The leg is re-found among the wire's real points by measuring from the
            // snapped position. Because this runs right after each wire's scan, insertAfterLeg
            // always belongs to the current parentWire.
            if (parentWire == wire)
            {
                var allPts = wire.GetAllPoints();
                double bestSegDist = double.MaxValue;
                for (int j = 0; j < allPts.Count - 1; j++)
                {
                    var dist = DistanceFromPointToSegment(snappedPos, allPts[j], allPts[j + 1]);
                    if (dist < bestSegDist)
                    {
                        bestSegDist = dist;
                        insertAfterLeg = j;
                    }
                }
            }
        }

        branchPos = snappedPos;

        // Snapshot wire states before creating branch to support undo
        var beforeWireStates = new Dictionary<Guid, string>();
        foreach (var w in _viewModel.Wires)
            beforeWireStates[w.Id] = System.Text.Json.JsonSerializer.Serialize(w);
        var beforeCoverings = System.Text.Json.JsonSerializer.Serialize(_viewModel.Data.SegmentCoverings);

        _viewModel.AddBranchNodeCommand.Execute(branchPos);

        // Attach the captured states to the undo snapshot
        var lastAction = _viewModel.UndoManager.LastUndoAction;
        if (lastAction?.Snapshot != null)
        {
            lastAction.Snapshot.AffectedWireStates = beforeWireStates;
            lastAction.Snapshot.NewState = beforeCoverings;
        }

        // Insert waypoint and branch the parent wire
        if (parentWire != null && insertAfterLeg >= 0 && _viewModel.BranchNodes.Count > 0)
        {
            var newBranch = _viewModel.BranchNodes[^1];
            newBranch.ParentWireId = parentWire.Id;

            var parentAllPts = parentWire.GetAllPoints();
            var segA = parentAllPts[insertAfterLeg];
            var segB = parentAllPts[insertAfterLeg + 1];

            // Bundled wires can run along the same leg. Any wire with two consecutive points
            // within 5 units of the parent leg's ends, in either direction, is split at the same
            // position and recorded as a connected branch. The parent wire itself is split but not
            // listed.
            foreach (var connWire in _viewModel.Wires)
            {
                var cLeaves = connWire.GetAllPoints();
                int segIdx = -1;
                for (int cs = 0; cs < cLeaves.Count - 1; cs++)
                {
                    bool match = (cLeaves[cs].DistanceTo(segA) < 5.0 && cLeaves[cs + 1].DistanceTo(segB) < 5.0)
                              || (cLeaves[cs].DistanceTo(segB) < 5.0 && cLeaves[cs + 1].DistanceTo(segA) < 5.0);
                    if (match) { segIdx = cs; break; }
                }
                if (segIdx < 0) continue;

                if (connWire.Id != parentWire.Id && !newBranch.ConnectedBranches.Contains(connWire.Id))
                    newBranch.ConnectedBranches.Add(connWire.Id);

                // After this insert the wire has one more point, so leg segIdx becomes legs segIdx
                // and segIdx+1, and every later leg index rises by one. The metadata remapping
                // below depends on that numbering.
                connWire.Waypoints.Insert(segIdx, branchPos);

                if (connWire.SegmentSplines.Count > 0)
                {
                    // Spline flags are rebuilt rather than shifted in place so keys cannot
                    // collide. Both halves inherit the split leg's flag. For example, {1:true,
                    // 3:false} split at 1 becomes {1:true, 2:true, 4:false}.
                    var newSplines = new Dictionary<int, bool>();
                    foreach (var kvp in connWire.SegmentSplines)
                    {
                        if (kvp.Key > segIdx)
                            newSplines[kvp.Key + 1] = kvp.Value;
                        else if (kvp.Key == segIdx)
                        {
                            newSplines[segIdx] = kvp.Value;
                            newSplines[segIdx + 1] = kvp.Value;
                        }
                        else
                            newSplines[kvp.Key] = kvp.Value;
                    }
                    connWire.SegmentSplines = newSplines;
                }
                // Shift per-leg metadata dicts past the split point.
                ShiftDictionaryIndices(connWire.SegmentAngleConstraints, segIdx, 1);
                ShiftSegmentLabelOffsets(connWire.SegmentLabelOffsets, segIdx, 1);
                // A length constraint on the split leg would no longer describe either half. Its
                // presence is recorded first so that, after the shift, nothing is left keyed at
                // segIdx.
                var hadLegRelation = connWire.SegmentLengthConstraints.ContainsKey(segIdx);
                ShiftDictionaryIndices(connWire.SegmentLengthConstraints, segIdx, 1);
                if (hadLegRelation) connWire.SegmentLengthConstraints.Remove(segIdx);

                // Shift per-wire leg coverings that fall past the split leg.
                var priorNodeCount = 0;
                for (int m = 0; m < connWire.Waypoints.Count; m++)
                {
                    if (m == segIdx) break;
                    foreach (var bn in _viewModel.BranchNodes)
                    {
                        if (bn.Id == newBranch.Id) continue;
                        if (Math.Abs(connWire.Waypoints[m].X - bn.Position.X) < 1 &&
                            Math.Abs(connWire.Waypoints[m].Y - bn.Position.Y) < 1)
                        {
                            priorNodeCount++; break;
                        }
                    }
                }
                var coveringKey = $"{connWire.Id}:0";
                if (_viewModel.Data.SegmentCoverings.TryGetValue(coveringKey, out var covs))
                    foreach (var cov in covs)
                        if (cov.LegIndex.HasValue && cov.LegIndex.Value >= priorNodeCount)
                            cov.LegIndex = cov.LegIndex.Value + 1;
            }
        }

        // Redraws so the new node and the split wires appear at once.
        RefreshCanvas();
    }

    /// <summary>
    /// Shortest distance from a point to a closed segment. It returns the distance to the nearer
    /// endpoint when the perpendicular foot falls outside the segment. For example, with the
    /// segment (0,0)-(10,0), the point (5,5) gives t=0.5 and distance 5, and (15,0) gives t=1.5,
    /// clamped to 1, so also distance 5.
    /// </summary>
    private static double DistanceFromPointToSegment(Point2D point, Point2D segStart, Point2D segEnd)
    {
        var dx = segEnd.X - segStart.X;
        var dy = segEnd.Y - segStart.Y;
        var lenSq = dx * dx + dy * dy;

        // A near-zero-length segment would divide by almost zero, so it is treated as a single
        // point.
        if (lenSq < 0.001)
            return point.DistanceTo(segStart);

        var t = Math.Clamp(((point.X - segStart.X) * dx + (point.Y - segStart.Y) * dy) / lenSq, 0, 1);
        var closestX = segStart.X + t * dx;
        var closestY = segStart.Y + t * dy;

        return Math.Sqrt((point.X - closestX) * (point.X - closestX) + (point.Y - closestY) * (point.Y - closestY));
    }

    /// <summary>
    /// Uses the same clamped parameter t as DistanceFromPointToSegment, so the returned point is
    /// exactly the one that distance was measured to. For example, (15,0) on (0,0)-(10,0) projects
    /// to (10,0).
    /// </summary>
    private static Point2D ProjectPointOntoSegment(Point2D point, Point2D segStart, Point2D segEnd)
    {
        var dx = segEnd.X - segStart.X;
        var dy = segEnd.Y - segStart.Y;
        var lenSq = dx * dx + dy * dy;

        if (lenSq < 0.001)
            return segStart;

        var t = Math.Clamp(((point.X - segStart.X) * dx + (point.Y - segStart.Y) * dy) / lenSq, 0, 1);
        return new Point2D(segStart.X + t * dx, segStart.Y + t * dy);
    }

    /// <summary>
    /// Interpolate a Catmull-Rom spline through control points, producing smooth intermediate points
    /// that follow the actual curve shape (not straight lines between control points).
    /// </summary>
    private static List<Point2D> SampleSplinePath(List<Point2D> controlPoints, int samplesPerSegment = 20)
    {
        // For n control points and s samples, the result holds 1 + (n-1)*s points. For example, 4
        // points at 20 samples give 61. Each piece ends exactly on its next control point because
        // the last sample uses t=1.
        var result = new List<Point2D> { controlPoints[0] };
        if (controlPoints.Count < 2) return result;
        // Two points give a straight line, because there are no neighbours to bend the curve.
        if (controlPoints.Count == 2) { result.Add(controlPoints[1]); return result; }

        // Catmull-Rom interpolation: for each pair of control points, sample intermediate positions
        for (int i = 0; i < controlPoints.Count - 1; i++)
        {
            // At the ends the missing neighbour is replaced by the endpoint itself, so the first
            // and last pieces take their tangent from only one side.
            var p0 = i > 0 ? controlPoints[i - 1] : controlPoints[i];
            var p1 = controlPoints[i];
            var p2 = controlPoints[i + 1];
            var p3 = i < controlPoints.Count - 2 ? controlPoints[i + 2] : controlPoints[i + 1];

            // b0 = p1 + (p2-p0)/6 and b1 = p2 - (p3-p1)/6 turn a uniform Catmull-Rom span into
            // cubic Bezier controls, so the curve passes through every control point.
            double b0x = p1.X + (p2.X - p0.X) / 6.0;
            double b0y = p1.Y + (p2.Y - p0.Y) / 6.0;
            double b1x = p2.X - (p3.X - p1.X) / 6.0;
            double b1y = p2.Y - (p3.Y - p1.Y) / 6.0;

            for (int s = 1; s <= samplesPerSegment; s++)
            {
                double t = s / (double)samplesPerSegment;
                double u = 1 - t;
                double x = u * u * u * p1.X + 3 * u * u * t * b0x + 3 * u * t * t * b1x + t * t * t * p2.X;
                double y = u * u * u * p1.Y + 3 * u * u * t * b0y + 3 * u * t * t * b1y + t * t * t * p2.Y;
                result.Add(new Point2D(x, y));
            }
        }
        return result;
    }

    /// <summary>
    /// Walks up the visual tree to check if an element is inside a ConnectionTable.
    /// </summary>
    private static bool IsInsideConnectionTable(System.Windows.DependencyObject element)
    {
        // Only ancestors are tested, not the element itself. Any FrameworkElement above it whose
        // Tag holds a ConnectionTable counts.
        var parent = System.Windows.Media.VisualTreeHelper.GetParent(element);
        while (parent != null)
        {
            if (parent is System.Windows.FrameworkElement fe && fe.Tag is ConnectionTable)
                return true;
            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
        }
        return false;
    }

    /// <summary>
    /// Given the full sampled spline path and two waypoints, extract the sub-path between them.
    /// </summary>
    private static List<Point2D> ExtractSplineSubPath(List<Point2D> fullPath, Point2D start, Point2D end)
    {
        return MergedSegmentService.ExtractSubPath(fullPath, start, end);
    }

    // Snap a branch node onto its parent wire's curve and move the captured
    // branch points with it.
    private void SnapBranchNodeToParentCurve(BranchNode bn)
    {
        // Only nodes that record a parent wire, and whose parent still exists, can be snapped.
        if (_viewModel == null || !bn.ParentWireId.HasValue) return;
        var parentWire = _viewModel.Wires.FirstOrDefault(w => w.Id == bn.ParentWireId);
        if (parentWire == null) return;

        // Sample the parent's path without its branch-node points.
        var legs = IxdeLor.Services.MergedSegmentService.SampleBranchFreePath(
            parentWire, _viewModel.BranchNodes, parentWire.GetVisualPoints(_viewModel.Data.StubOutLength), 20, double.PositiveInfinity);
        // With fewer than two sampled points there is no segment to project onto.
        if (legs == null || legs.Count < 2) return;

        double bestDist = double.MaxValue;
        Point2D bestProj = bn.Position;
        for (int i = 0; i < legs.Count - 1; i++)
        {
            var dist = DistanceFromPointToSegment(bn.Position, legs[i], legs[i + 1]);
            if (dist < bestDist)
            {
                bestDist = dist;
                bestProj = ProjectPointOntoSegment(bn.Position, legs[i], legs[i + 1]);
            }
        }

        // Only snap when within a reasonable radius and not already on the curve.
        if (bestDist > DimensionSnapRadius || bestDist < 0.01) return;
        bn.Position = bestProj;

        // The captured branch points follow the node so attached wires stay joined. Marking the
        // spline cache dirty makes the stored visual paths rebuild from the new position.
        MoveCapturedBranchPoints(bn, bestProj);
        _splinePathsDirty = true;

    }

    /// <summary>
    /// Create a polyline PathGeometry from a list of points (useful for splines).
    /// </summary>
    private static PathGeometry CreatePolylineGeometry(List<IxdeLor.Models.Point2D> points)
    {
        var geo = new PathGeometry();
        // Fewer than two points give an empty geometry rather than a single-point figure.
        if (points.Count < 2) return geo;

        var figure = new PathFigure { StartPoint = new Point(points[0].X, points[0].Y) };
        for (int i = 1; i < points.Count; i++)
            figure.Segments.Add(new LineSegment(new Point(points[i].X, points[i].Y), true));

        geo.Figures.Add(figure);
        return geo;
    }

    /// <summary>
    /// Find the nearest Visual Points on any wire and its tangent angle (degrees).
    /// </summary>
    private (Point2D Point, double Angle)? FindNearestWireVisualPoint(Point2D pos, double tolerance)
    {
        // Returns null when no segment of any wire is strictly within tolerance of pos.
        if (_viewModel == null) return null;
        (Point2D Point, double Angle)? best = null;
        var bestDist = tolerance;

        foreach (var wire in _viewModel.Wires)
        {
            var visPath = GetWireVisualPath(wire);
            for (int i = 0; i < visPath.Count - 1; i++)
            {
                var dist = DistanceFromPointToSegment(pos, visPath[i], visPath[i + 1]);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    var proj = ProjectPointOntoSegment(pos, visPath[i], visPath[i + 1]);
                    var dx = visPath[i + 1].X - visPath[i].X;
                    var dy = visPath[i + 1].Y - visPath[i].Y;
                    // The angle is folded into the range -90 to 90 so text never reads upside
                    // down. For example, a leftward segment gives 180, which becomes 0, and -135
                    // becomes 45.
                    var angle = Math.Atan2(dy, dx) * 180.0 / Math.PI;
                    // Normalize to keep text readable (matches wire label rotation).
                    if (angle > 90) angle -= 180;
                    else if (angle < -90) angle += 180;
                    best = (proj, angle);
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Get the visual path for a wire, using the true spline curve for all-spline wires
    /// and a per-segment split-and-merge path for partially splined wires.
    /// </summary>
    private List<Point2D> GetWireVisualPath(FormboardWire wire)
    {
        // Zuken-sourced wires are checked before the cache, so they always draw their imported
        // points verbatim and are never curved.
        if (wire.ZukenSource != null)
            return wire.GetVisualPoints(_viewModel?.Data.StubOutLength ?? 0);

        // A cached spline path wins over any fresh sampling. The cache only reflects changes after
        // it is rebuilt.
        if (_splineVisualPaths.TryGetValue(wire.Id, out var cachedSpline)) return cachedSpline;
        var allPts = wire.GetVisualPoints(_viewModel?.Data.StubOutLength ?? 0);
        if (wire.IsSpline && allPts.Count > 2)
        {
            // A whole-wire spline is fitted through the wire's points with branch-node points left
            // out, so a branch does not kink the curve.
            var splinePts = GetSplineRenderPoints(wire, allPts);
            return SampleSplinePath(splinePts); // Sample a curve through points but not taps or branch nodes
        }

        bool hasAnySpline = wire.SegmentSplines.Values.Any(v => v);
        if (hasAnySpline && allPts.Count > 2)
            return SamplePerSegmentSplinePath(allPts, wire.SegmentSplines);

        return allPts;
    }

    private List<Point2D> GetSplineRenderPoints(
        FormboardWire wire, List<Point2D> allPoints)
    {
        // Returns the visual points with any point that coincides with a branch node removed, so
        // they can serve as spline control points.
        if (_viewModel == null || _viewModel.BranchNodes.Count == 0)
            return allPoints;

        // Legs in the visual path that correspond to branch nodes.
        var branchLegs = new HashSet<int>();
        for (int i = 0; i < wire.Waypoints.Count; i++)
        {
            foreach (var bn in _viewModel.BranchNodes)
            {
                // A waypoint within 2 units on both axes of a branch node counts as that node.
                // Index i+1 is recorded because waypoint i is taken to sit at visual index i+1.
                if (Math.Abs(wire.Waypoints[i].X - bn.Position.X) < 2 &&
                    Math.Abs(wire.Waypoints[i].Y - bn.Position.Y) < 2)
                {
                    branchLegs.Add(i + 1);
                    break;
                }
            }
        }

        if (branchLegs.Count == 0) return allPoints;

        var splinePoints = new List<IxdeLor.Models.Point2D>();
        for (int i = 0; i < allPoints.Count; i++)
        {
            if (!branchLegs.Contains(i))
                splinePoints.Add(allPoints[i]);
        }

        // If removing branch points would leave fewer than two points, the curve falls back to all
        // points.
        if (splinePoints.Count < 2) return allPoints;
        return splinePoints;
    }

    /// <summary>
    /// Build the visual path for a wire that belongs to one or more merged segments.
    /// Merged group legs use straight lines through merge-point positions; split-out legs use spline.
    /// </summary>
    private List<Point2D> GetMergedWireVisualPath(
        FormboardWire wire,
        List<MergedWireSegment> mergedSegments,
        int samplesPerSegment = 20)
    {
        // Straight legs add just their end point, free legs may be curved, and merged legs are
        // replaced by the shared render path of their merged segments.
        var allPts = wire.GetVisualPoints(_viewModel?.Data?.StubOutLength ?? 0);
        // Zuken points are verbatim (tap vertices are corners) — no spline path.
        if (wire.ZukenSource != null) return allPts;
        if (allPts.Count < 2) return allPts;

        // Build a map: leg index -> list of merged segments that contain this leg
        var legToMerged = new Dictionary<int, List<MergedWireSegment>>();
        // A wire contributes at most one leg to each merged segment, but one leg may belong to
        // several segments, hence the list per leg.
        foreach (var ms in mergedSegments)
        {
            if (!ms.SegmentIndices.TryGetValue(wire.Id, out var legIdx)) continue;
            if (!legToMerged.TryGetValue(legIdx, out var list))
                legToMerged[legIdx] = list = [];
            list.Add(ms);
        }

        var result = new List<Point2D> { allPts[0] };

        for (int legIdx = 0; legIdx < allPts.Count - 1; legIdx++)
        {
            var legStart = allPts[legIdx];
            var legEnd = allPts[legIdx + 1];

            if (!legToMerged.TryGetValue(legIdx, out var mergedList))
            {
                // Not part of any merged segment — use spline if splined, else straight
                bool useSpline = wire.IsSpline ||
                    (wire.SegmentSplines.TryGetValue(legIdx, out var isSp) && isSp);
                if (useSpline)
                {
                    // Each free leg borrows the previous and next points of the wire as
                    // neighbours, so its curve meets adjacent legs smoothly. At the wire's ends
                    // the leg's own endpoint is reused.
                    var p0 = legIdx > 0 ? allPts[legIdx - 1] : legStart;
                    var p3 = legIdx < allPts.Count - 2 ? allPts[legIdx + 2] : legEnd;
                    SampleBezierSegment(result, p0, legStart, legEnd, p3, samplesPerSegment);
                }
                else
                {
                    result.Add(legEnd);
                }
                continue;
            }

            // Group-start: collect all merged segments that begin at this merge point
            var groupStart = legStart;
            var groupMembers = new List<MergedWireSegment>(mergedList);
            // Segments sharing a leg are chained greedily. Each time, the member whose start or
            // end lies nearest the current position is taken, reversed when its end is nearer. For
            // example, from (0,0) with A (0,0)-(10,0) and B (20,0)-(10,0), A is appended forward,
            // then B reversed.
            while (groupMembers.Count > 0)
            {
                int nearestCandIdx = 0;
                bool reverse = false;
                double bestDist = double.MaxValue;

                for (int i = 0; i < groupMembers.Count; i++)
                {
                    var d0 = groupMembers[i].Start.DistanceTo(groupStart);
                    var d1 = groupMembers[i].End.DistanceTo(groupStart);
                    if (d0 < bestDist) { bestDist = d0; nearestCandIdx = i; reverse = false; }
                    if (d1 < bestDist) { bestDist = d1; nearestCandIdx = i; reverse = true; }
                }

                var chosenMs = groupMembers[nearestCandIdx];
                groupMembers.RemoveAt(nearestCandIdx);

                var renderPts = GetMergedSegmentRenderPath(chosenMs, 24);
                if (reverse) renderPts.Reverse();

                // The first render point is skipped because it duplicates the position already at
                // the end of the result.
                for (int ri = 1; ri < renderPts.Count; ri++)
                    result.Add(renderPts[ri]);

                // The next member is matched against where this one finished, so the chain stays
                // continuous.
                groupStart = renderPts[^1];
            }
        }

        return result;
    }

    /// <summary>Append cubic Bezier sample points (Catmull-Rom inner controls) to result.</summary>
    private static void SampleBezierSegment(
        List<Point2D> result,
        Point2D p0, Point2D p1, Point2D p2, Point2D p3, int samples)
    {
        // The inner controls use the same Catmull-Rom conversion as SampleSplinePath. p1 is not
        // appended because the caller has already added it, and the last sample lands on p2.
        double b0x = p1.X + (p2.X - p0.X) / 6.0, b0y = p1.Y + (p2.Y - p0.Y) / 6.0;
        double b1x = p2.X - (p3.X - p1.X) / 6.0, b1y = p2.Y - (p3.Y - p1.Y) / 6.0;
        for (int s = 1; s <= samples; s++)
        {
            double t = s / (double)samples, u = 1 - t;
            result.Add(new Point2D(
                u*u*u*p1.X + 3*u*u*t*b0x + 3*u*t*t*b1x + t*t*t*p2.X,
                u*u*u*p1.Y + 3*u*u*t*b0y + 3*u*t*t*b1y + t*t*t*p2.Y));
        }
    }

    /// <summary>
    /// Sample a path through control points where only splined segments are curved.
    /// Straight segments (unsplined) use their endpoint as a direct line (corner).
    /// </summary>
    private static List<Point2D> SamplePerSegmentSplinePath(
        List<Point2D> controlPoints, Dictionary<int, bool> segmentSplines, int samplesPerSegment = 20)
    {
        // Each leg is curved only when its own flag is true. The curve still takes its tangents
        // from neighbours even when those legs are straight, so a curved leg meets a straight
        // corner at an angle.
        var result = new List<Point2D> { controlPoints[0] };
        for (int i = 0; i < controlPoints.Count - 1; i++)
        {
            bool isSplined = segmentSplines.TryGetValue(i, out var v) && v;

            if (isSplined)
            {
                var p0 = i > 0 ? controlPoints[i - 1] : controlPoints[i];
                var p1 = controlPoints[i];
                var p2 = controlPoints[i + 1];
                var p3 = i < controlPoints.Count - 2 ? controlPoints[i + 2] : controlPoints[i + 1];

                double b0x = p1.X + (p2.X - p0.X) / 6.0;
                double b0y = p1.Y + (p2.Y - p0.Y) / 6.0;
                double b1x = p2.X - (p3.X - p1.X) / 6.0;
                double b1y = p2.Y - (p3.Y - p1.Y) / 6.0;

                for (int s = 1; s <= samplesPerSegment; s++)
                {
                    double t = s / (double)samplesPerSegment;
                    double u = 1 - t;
                    double x = u * u * u * p1.X + 3 * u * u * t * b0x + 3 * u * t * t * b1x + t * t * t * p2.X;
                    double y = u * u * u * p1.Y + 3 * u * u * t * b0y + 3 * u * t * t * b1y + t * t * t * p2.Y;
                    result.Add(new Point2D(x, y));
                }
            }
            else
            {
                result.Add(controlPoints[i + 1]);
            }
        }
        return result;
    }

    private void AddSplice(Point position)
    {
        // The WPF point is converted to a model point for the command. The canvas refreshes even
        // when there is no view model.
        _viewModel?.AddSpliceCommand.Execute(new Point2D(position.X, position.Y));
        RefreshCanvas();
    }

    private void FinishSegment(Point endPoint)
    {
        // A segment is submitted only if drawing had already placed at least one point, so a
        // single click never creates a one-point segment. The drawing state is reset and the
        // Select tool restored in either case.
        if (_segmentPoints.Count >= 1)
        {
            _segmentPoints.Add(endPoint);
            _viewModel?.AddSegmentCommand.Execute(_segmentPoints.ConvertAll(p => new Point2D(p.X, p.Y)));
        }
        CancelCurrentOperation();
        SetTool("Select");
        RefreshCanvas();
    }

    private void CancelCurrentOperation()
    {
        // Restore wires captured by an aborted native curve drag.
        if (_nativeCurveDragBefore != null)
        {
            // Wires changed by an unfinished curve drag are restored from the JSON captured at
            // drag start. Label follow-up undo callbacks then put the moved labels back.
            foreach (var (wire, before) in _nativeCurveDragBefore.Values)
            {
                var prevWire = System.Text.Json.JsonSerializer.Deserialize<FormboardWire>(before)!;
                wire.CopyStateFrom(prevWire);
            }

            foreach (var action in LabelFollowUndoActions())
                action.UndoCallback?.Invoke();

            _nativeCurveDragBefore = null;
            _nativeCurveDragTargets.Clear();
        }

        // Every transient gesture state is reset here, whichever tool was active, so the next
        // gesture starts from a blank slate.
        _waypointDragBefore = null;
        _wireDragBefore = null;
        _branchDragPoints.Clear();
        _lockedWaypoints.Clear();
        _labelSeats.Clear();
        _labelFollowUndo.Clear();
        _isDrawingSegment = false;
        _segmentPoints.Clear();
        SegmentPreview.Points.Clear();
        SegmentPreview.Visibility = Visibility.Collapsed;
        _isDrawingDimension = false;
        DimensionPreview.Visibility = Visibility.Collapsed;
        _isDrawingShape = false;
        RemoveShapePreview();
        _isSelecting = false;
        SelectionRect.Visibility = Visibility.Collapsed;
        _isMarqueeZoomMode = false;
        _isMarqueeZooming = false;
        _isMarqueeUnzooming = false;
        MarqueeZoomRect.Visibility = Visibility.Collapsed;
        Cursor = Cursors.Arrow;
        HideToolIndicator();

        if (_isDragging)
        {
            _isDragging = false;
            _dragTarget = null;
            _dragTargetData = null;    // Clear RowDragData reference
            _dragModelStartPosition = null; // Clear position baseline to prevent ghost/stuck offsets
            _multiDragUndo = null;     // Clear multi-drag undo action
            _dragLabelInitialOffset = null;
            _dragAssociated.Clear();
            _multiDragLightweight = false;
        }

        // Capture is released on both the drawing canvas and the control, since either may hold it
        // depending on the gesture.
        if (DrawingCanvas.IsMouseCaptured)
            DrawingCanvas.ReleaseMouseCapture();
        if (IsMouseCaptured)
            ReleaseMouseCapture();
    }

    private Point SnapToGrid(Point point)
    {
        // Snapping applies only when it is enabled and Ctrl is held. Math.Round rounds halves to
        // even, so with spacing 10, (23,47) becomes (20,50) and x=25 rounds to 20.
        if (!_snapToGrid) return point;
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return point;
        return new Point(
            Math.Round(point.X / _gridSpacing) * _gridSpacing,
            Math.Round(point.Y / _gridSpacing) * _gridSpacing);
    }

    // ==================== Color Helpers ====================

    public static Color ColorFromHexStatic(string hex) => ColorFromHex(hex);

    /// <summary>
    /// Returns a cached frozen SolidColorBrush for the given hex color string.
    /// </summary>
    public static SolidColorBrush GetCachedHexBrush(string hex)
    {
        // An empty hex string is cached under "#000000". Keys are raw strings, so "#FF0000" and
        // "ff0000" get separate cache entries.
        if (string.IsNullOrEmpty(hex)) hex = "#000000";
        if (_wireBrushCache.TryGetValue(hex, out var cached)) return cached;
        var brush = new SolidColorBrush(ColorFromHex(hex));
        // A frozen brush is immutable, so one instance can be shared by every visual that uses the
        // colour.
        brush.Freeze();
        _wireBrushCache[hex] = brush;
        return brush;
    }

    public static SolidColorBrush GetCachedColorBrush(Color color)
    {
        if (_colorBrushCache.TryGetValue(color, out var cached)) return cached;
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        _colorBrushCache[color] = brush;
        return brush;
    }

    private static Color ColorFromHex(string hex)
    {
        // Empty input returns black without touching the cache.
        if (string.IsNullOrEmpty(hex)) return Colors.Black;
        if (_colorCache.TryGetValue(hex, out var cached))
            return cached;
        var color = ParseHex(hex);
        _colorCache[hex] = color;
        return color;
    }

    private static Color ParseHex(string hex)
    {
        // Six hex digits are read as RGB and eight as ARGB with alpha first. Any other length
        // gives black. Non-hex characters make Convert.ToByte throw a FormatException.
        hex = hex.TrimStart('#');
        if (hex.Length == 6)
            return Color.FromRgb(
                Convert.ToByte(hex.Substring(0, 2), 16),
                Convert.ToByte(hex.Substring(2, 2), 16),
                Convert.ToByte(hex.Substring(4, 2), 16));
        if (hex.Length == 8)
            return Color.FromArgb(
                Convert.ToByte(hex.Substring(0, 2), 16),
                Convert.ToByte(hex.Substring(2, 2), 16),
                Convert.ToByte(hex.Substring(4, 2), 16),
                Convert.ToByte(hex.Substring(6, 2), 16));
        return Colors.Black;
    }

    /// <summary>
    /// Appearance-aware bytes for rendering: the variant matching the current
    /// canvas theme.
    /// </summary>
    private static byte[] DisplayImageBytes(FormboardImage image)
        => image.ResolvedImageData(ThemeService.Instance.IsDarkCanvas);

    /// <summary>
    /// "Appearance Images" submenu — explicit light/dark image variants.
    /// </summary>
    private void AppendImageAppearanceMenu(ContextMenu menu, FormboardImage image)
    {
        // Both choose items are always offered. A remove item appears only when that variant holds
        // data, and passing null to UpdateImageAppearance clears it.
        var submenu = new MenuItem { Header = "Appearance Images" };

        var chooseLight = new MenuItem { Header = "Choose Light Mode Image..." };
        chooseLight.Click += (_, _) => ChooseImageAppearance(image, isDark: false);
        submenu.Items.Add(chooseLight);

        var chooseDark = new MenuItem { Header = "Choose Dark Mode Image..." };
        chooseDark.Click += (_, _) => ChooseImageAppearance(image, isDark: true);
        submenu.Items.Add(chooseDark);

        if (image.LightImageData is { Length: > 0 })
        {
            var remove = new MenuItem { Header = "Remove Light Mode Image" };
            remove.Click += (_, _) => UpdateImageAppearance(image, null, isDark: false);
            submenu.Items.Add(remove);
        }
        if (image.DarkImageData is { Length: > 0 })
        {
            var remove = new MenuItem { Header = "Remove Dark Mode Image" };
            remove.Click += (_, _) => UpdateImageAppearance(image, null, isDark: true);
            submenu.Items.Add(remove);
        }

        menu.Items.Add(submenu);
    }
}
