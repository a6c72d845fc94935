using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace IxdeLor.Views;

public partial class FormboardCanvas
{
    /// <summary>
    /// Called by MainWindow.Canvas_MouseMove on every LayoutDirty tick while
    /// dragging. Re-merges and redraws only segments touched by the dirty
    /// wires (their old and new positions).
    /// </summary>
    private void RedrawWires(List<FormboardWire> dirtyWires)
    {
        var vm = _viewModel!;

        // The structural cache from drag start wins over the live cache. On the first call both
        // may be null, so every new segment is then treated as dirty.
        var oldMerged = _staticMergedSegments ?? _currentMergedSegments ?? [];
        EnsureSplineVisualPaths();

        // Re-merge after updating positions.
        var newMerged = ComputeMergedSegments();

        // Patch positions on old MergedWireSegment objects so visals-list tags
        // stay in sync (DrawMergedWireSegment matches by reference identity).
        var oldByKey = new Dictionary<string, MergedWireSegment>();
        foreach (var seg in oldMerged)
            oldByKey.TryAdd(SegmentKey(seg), seg);

        var patched = new HashSet<MergedWireSegment>(ReferenceEqualityComparer.Instance);
        for (var i = 0; i < newMerged.Count; i++)
        {
            var fresh = newMerged[i];
            // TryAdd keeps only the first old segment per key, and each one is reused at most
            // once. A second fresh segment with the same key keeps its own object and is redrawn.
            if (!oldByKey.TryGetValue(SegmentKey(fresh), out var existing)
                || patched.Contains(existing))
                continue;
            existing.Start = fresh.Start;
            existing.End = fresh.End;
            existing.WireIds = fresh.WireIds;
            existing.SegmentIndices = fresh.SegmentIndices;
            existing.EndPointIndices = fresh.EndPointIndices;
            existing.SourcePath = fresh.SourcePath;
            existing.SourceSegmentId = fresh.SourceSegmentId;
            existing.CanonicalP0 = fresh.CanonicalP0;
            existing.CanonicalP3 = fresh.CanonicalP3;
            // The old object goes back into the list so tags on existing visuals still match by
            // reference. Any fresh segment without a key match stays a new object and counts as
            // dirty below.
            newMerged[i] = existing;
            patched.Add(existing);
        }

        _currentMergedSegments = _staticMergedSegments = newMerged;

        var dirtyIds = dirtyWires.Select(w => w.Id).ToHashSet();

        // A merged segment is dirty iff its key (endpoints + wire set) differs
        // from everything in the structural cache — i.e., this frame actually
        // changed its path. Splines behind an unrelated non-dirty wire usually
        // produce byte-identical segments and skip redraw entirely. Parameter-
        // only segments (spline_editor control-point drag, same key) are caught
        // by the stamp check below.
        var dirtySegments = new HashSet<MergedWireSegment>(ReferenceEqualityComparer.Instance);
        var mergedUniverse = oldMerged.Concat(newMerged)
            .Distinct(ReferenceEqualityComparer.Instance).Cast<MergedWireSegment>().ToList();
        // Old segments that were not reused end up here too, so their stale visuals are removed
        // even though they are never redrawn.
        foreach (var seg in mergedUniverse)
            if (!patched.Contains(seg))
                dirtySegments.Add(seg);

        // Dirty wires whose covering shape stamp is unchanged since drag start:
        // every segment they run through is redrawn.
        var paramOnlyDirtyWires =
            dirtyWires.Where(w => _wireStampsAtDragStart.TryGetValue(w.Id, out var old)
                               && Math.Abs(old - CoveringShapeStamp(w)) <= 0.001)
                       .Select(w => w.Id).ToHashSet();
        foreach (var m in newMerged)
            if (m.WireIds.Any(paramOnlyDirtyWires.Contains))
                dirtySegments.Add(m);

        // Per-wire decoration targets (dirty wires plus every wire on a dirty segment).
        var decoWires = new HashSet<Guid>(dirtyIds);
        foreach (var dirtySeg in dirtySegments)
            decoWires.UnionWith(dirtySeg.WireIds);

        // Re-draw only neighbors whose cached path endpoint touches a dirty
        // segment's endpoint: deltas propagate across cached neighbors, but
        // unrelated regions of the overlay stay untouched and cheap.
        var dirtyEndpoints = new List<Point2D>();
        foreach (var seg in dirtySegments)
        {
            dirtyEndpoints.Add(seg.Start);
            dirtyEndpoints.Add(seg.End);
        }
        // This is a single pass. Segments added here do not add their endpoints to dirtyEndpoints,
        // so neighbours of neighbours are not pulled in.
        foreach (var seg in mergedUniverse)
        {
            if (dirtySegments.Contains(seg)) continue;
            if (!TryResolveSegmentSpline(seg, out _, out _)) continue;
            foreach (var p in dirtyEndpoints)
                if (p.DistanceTo(seg.Start) < 1 || p.DistanceTo(seg.End) < 1)
                {
                    dirtySegments.Add(seg);
                    break;
                }
        }

        // Punch out stale visuals for dirty segments + decorations on dirty wires.
        RemoveVisuals(tag => tag switch
        {
            MergedWireSegmentTag { Segment: var seg } => dirtySegments.Contains(seg),
            SegmentDecorTag { Segment: var seg } => dirtySegments.Contains(seg),
            WireCountLabelTag { Segment: var seg } => dirtySegments.Contains(seg),
            DiameterLabelTag { Segment: var seg } => dirtySegments.Contains(seg),
            WireLabelTag { Wire: var w } => decoWires.Contains(w.Id),
            SegmentDimensionTag { Wire: var w } => decoWires.Contains(w.Id),
            LegDimensionTag { Wire: var w } => decoWires.Contains(w.Id),
            WireStripeTag { WireId: var wId } => decoWires.Contains(wId),
            CoveringGroupTag { WireId: var wId } => decoWires.Contains(wId),
            CoveringLabelTag { WireId: var wId } => decoWires.Contains(wId),
            SplineControlPointTag { Wire: var w } => decoWires.Contains(w.Id),
            SplineEndpointMarkerTag { WireId: var wId } => decoWires.Contains(wId),
            _ => false,
        });

        // 1. Redraw only dirty merged segments.
        var segSw = System.Diagnostics.Stopwatch.StartNew();
        // Only segments in the new merge are drawn. Dirty segments from the old merge were only
        // there to have their visuals removed.
        foreach (var seg in newMerged)
            if (dirtySegments.Contains(seg))
                DrawMergedWireSegment(seg, newMerged);
        var segMs = segSw.Elapsed.TotalMilliseconds;
        segSw.Restart();

        // 2. Compute per-wire decoration positions.
        var secondarySegMap = ComputeSecondarySegments(newMerged);

        // 3. Redraw decorations only on wires whose rendering changed.
        // Others stay untouched for far less X-WIRE re-resolution per frame.
        foreach (var wire in vm.Wires)
        {
            if (!decoWires.Contains(wire.Id))
                continue;

            // Drop this wire's previously claimed dimension positions before redrawing, so its new
            // labels are not pushed aside by its own stale entries.
            if (_dimPositionsByWire.Remove(wire.Id, out var oldKeys))
                foreach (var key in oldKeys)
                    _drawnDimPositions.Remove(key);

            secondarySegMap.TryGetValue(wire.Id, out var primarySegSet);
            DrawWireDecorations(wire, newMerged, primarySegSet, primarySegSet, _drawnDimPositions);

            // Spline control points — visible when selected, hovered, or
            // snap-waypoints active. Triggered by either an explicit bent
            // spline (IsSpline/SegmentSplines) or a ROUTE-source spline
            // (ZukenSource.Segments with CurveControlPoint).
            if (!wire.IsSpline &&
                !wire.SegmentSplines.Values.Any(v => v) &&
                wire.ZukenSource?.Segments.Any(s => s.CurveControlPoint.HasValue) != true)
                continue;

            // Control points also need at least two points on the wire.
            if ((vm.SelectedWire?.Id == wire.Id || _showWaypoints)
                && wire.GetAllPoints() is { Count: >= 2 } points)
            {
                DrawSplineControlPoints(wire, points);
            }
        }
        var decoMs = segSw.Elapsed.TotalMilliseconds;

        // 4. Keep wire dash stripes on top so adjacent wires stay distinguishable.
        var stripeKids = new List<FrameworkElement>();
        foreach (var kid in SegmentsLayer.Children.OfType<FrameworkElement>())
            if (kid.Tag is WireStripeTag)
                stripeKids.Add(kid);
        foreach (var el in stripeKids)
        {
            // Removing and re-adding moves each stripe to the end of Children, which puts it on
            // top in z-order.
            SegmentsLayer.Children.Remove(el);
            SegmentsLayer.Children.Add(el);
        }

        // Loose-end direction labels are separate siblings of the connector
        // visual group — refresh them directly.
        RefreshLooseEndDirections();

        _lastRedrawStats = $"dirtyWires={dirtyWires.Count} segments={dirtySegments.Count}/{newMerged.Count} " +
                           $"segDraw={segMs:F0} decoWires={decoWires.Count} decoDraw={decoMs:F0}";
    }

    /// <summary>
    /// Builds an identity key for matching segments across frames. Endpoints are rounded to one
    /// decimal and wire ids are sorted, so ordering of WireIds does not matter. For example, Start
    /// (12.34, 7.06) becomes "12.3,7.1". HashCode is seeded per process, so keys are only
    /// comparable within one run.
    /// </summary>
    private static string SegmentKey(MergedWireSegment seg)
    {
        var ids = string.Join(",", seg.WireIds.OrderBy(id => id).Select(id => id.ToString("N")));
        var hash = new HashCode();
        // A segment with a null SourcePath contributes the hash of an empty sequence.
        if (seg.SourcePath is not null)
        {
            foreach (var p in seg.SourcePath)
            {
                hash.Add(p.X);
                hash.Add(p.Y);
            }
        }

        return $"{Math.Round(seg.Start.X, 1)},{Math.Round(seg.Start.Y, 1)}|" +
               $"{Math.Round(seg.End.X, 1)},{Math.Round(seg.End.Y, 1)}|{ids}|" +
               $"{seg.SourceSegmentId}|{hash.ToHashCode()}";
    }

    private void RedrawElement(object model)
    {
        var vm = _viewModel!;

        switch (model)
        {
            case FormboardNode changedNode:
                RemoveVisuals(obj => DragOwner(obj) == changedNode);
                PrecomputeNodeDimensions(changedNode);
                DrawFormboardNode(changedNode);
                return;
            case FormboardSplice splice:
                RemoveVisuals(obj => DragOwner(obj) == splice);
                DrawSplice(splice);
                return;
            case BranchNode branch:
                RemoveVisuals(o => DragOwner(o) == branch);
                DrawBranchNode(branch);
                return;
            case FormboardLooseEnd looseEnd:
                RemoveVisuals(o => DragOwner(o) == looseEnd);
                DrawLooseEnd(looseEnd);
                return;
            case FormboardAnnotation annotation:
                RemoveVisuals(o => DragOwner(o) == annotation);
                DrawAnnotation(annotation);
                return;
            case FormboardNote note:
                RemoveVisuals(o => DragOwner(o) == note);
                DrawFormboardNote(note);
                return;
            case FormboardImage image:
                RemoveVisuals(o => DragOwner(o) == image);
                DrawFormboardImage(image);
                return;
            case BranchLabel label:
                RemoveVisuals(o => DragOwner(o) == label);
                DrawBranchLabel(label);
                return;
            case DimensionAnnotation dimension:
                RemoveVisuals(o => DragOwner(o) == dimension);
                // With dimensions hidden, the old visual is still removed and nothing is drawn.
                if (!_showDimensions) break;
                DrawDimension(dimension);
                return;
            case ArrowAnnotation arrow:
                RemoveVisuals(o => DragOwner(o) == arrow);
                DrawArrowAnnotation(arrow);
                return;
            case ShapeAnnotation shape:
                RemoveVisuals(o => DragOwner(o) == shape);
                DrawShapeAnnotation(shape);
                return;
            case ConnectionTable changedTable:
                // A table owned by a node or splice is redrawn as part of its owner.
                var ownerNode = vm.Nodes.FirstOrDefault(n => n.Table == changedTable);
                if (ownerNode is not null)
                {
                    RedrawElement(ownerNode);
                    return;
                }

                var ownerSplice = vm.Splices.FirstOrDefault(s => s.Table == changedTable);
                if (ownerSplice is not null)
                {
                    RedrawElement(ownerSplice);
                    return;
                }

                RemoveVisuals(o => DragOwner(o) == changedTable);
                DrawConnectionTable(changedTable);
                return;
            default:
                // Any model type not listed has no incremental path.
                throw new NotSupportedException("No incremental redraw for " + model.GetType().Name);
        }
    }

    private static bool IsConnectorImageDoubleClick(MouseButtonEventArgs e, FormboardNode node)
    {
        // Only a plain left double-click counts, with no modifier keys, on a node whose connector
        // is not a ROUTE JUNCTION.
        return e.ChangedButton == MouseButton.Left &&
               e.ClickCount == 2 &&
               Keyboard.Modifiers == ModifierKeys.None &&
               node.Connector is not null &&
               node.Connector.PartNumber != "ROUTE JUNCTION";
    }
}
