/*
 * Handles several pointer behaviours of the formboard canvas. It finds the wire segment a dragged
 * branch node should merge onto. Before a multi-item drag, it records which waypoints of moving
 * wires sit on stationary geometry. It also keeps the bitmap-cache scale of covering layers in
 * step with zoom, caches braided-sleeve geometry per id, handles clicks on coverings and redraws
 * covered-segment highlights. Dimension endpoints are snapped to nearby features, or else to fixed
 * angles. Most methods read the shared `_viewModel` and `_currentMergedSegments`. SnapDimensionEnd
 * relies on SnapDimensionPoint running first, because it reads the marker visibility that call
 * sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

public partial class FormboardCanvas : UserControl
{
    // Branch node merge target snapping - same as line ends
    private (FormboardWire Wire, int SegmentIndex, Point2D Point)? FindBranchMergeTarget(BranchNode branch)
    {
        if (_viewModel == null) return null;
        (FormboardWire Wire, int SegmentIndex, Point2D Point)? best = null;
        // Only segments strictly closer than 12 units qualify, and each hit lowers the bar, so the
        // nearest wins; with segments at 15, 9 and 10 units only the 9-unit one is kept.
        var bestDist = 12.0;
        var at = branch.Position;
        // Runs before the loop, ahead of any GetWireVisualPath call for a wire.
        EnsureSplineVisualPaths();
        foreach (var w in _viewModel.Wires)
        {
            // A spliced wire only offers the plain legs between its stops;
            // legs that start or end at a splice are skipped.
            if (w.Waypoints.Any(WaypointIsSplice))
            {
                // Here the segment index counts pairs in the GetAllPoints stop list, whereas for
                // unspliced wires below it counts pairs in the visual path, so SegmentIndex means
                // different things for the two kinds of wire.
                var stops = w.GetAllPoints();
                for (int i = 0; i < stops.Count - 1; i++)
                {
                    if (WaypointIsSplice(stops[i]) || WaypointIsSplice(stops[i + 1])) continue;
                    ConsiderBranchMergeSegment(w, i, stops[i], stops[i + 1]);
                }
                continue;
            }
            // Unspliced wires use the displayed route geometry (including spline points).
            var path = GetWireVisualPath(w);
            for (int i = 0; i < path.Count - 1; i++)
                ConsiderBranchMergeSegment(w, i, path[i], path[i + 1]);
        }

        return best;

        void ConsiderBranchMergeSegment(FormboardWire wire, int segmentIndex, Point2D start, Point2D end)
        {
            // The returned merge point is the projection onto the segment, while the comparison
            // uses the separately computed distance.
            var projected = ProjectPointOntoSegment(at, start, end);
            var dist = DistanceFromPointToSegment(at, start, end);
            // Because the test is >=, an exact tie keeps the segment found first.
            if (dist >= bestDist) return;
            bestDist = dist;
            best = (wire, segmentIndex, projected);
        }
    }
    
    private bool BranchDragMovesWire(Guid wireId)
    {
        // True when any point list in the branch drag holds an entry for this wire id.
        return _branchDragPoints.Values.Any(points =>
            points.Any(p => p.WireId == wireId));
    }
    
    // Capture wire waypoints that are already coincident (within 2.0) with a stationary anchor
    private void CaptureSharedWaypointLocks()
    {
        // Cleared before any early return, so locks from an earlier drag never survive into a new
        // one.
        _lockedWaypoints.Clear();
        
        // With one item or fewer selected nothing is locked.
        if (_viewModel == null || TotalMultiSelectionCount <= 1) return;

        // Wires unaffected by the drag and unselected branch nodes anchor the
        // shared waypoints.
        var movedWires = new List<FormboardWire>();
        // Spatial hash of stationary points in 2-unit cells keyed by floored coordinates, so each
        // waypoint checks a few cells instead of every anchor.
        var anchors = new Dictionary<(int, int), List<Point2D>>();
        
        foreach (var wire in _viewModel.Wires)
        {
            bool movedInMulti = _selectedMarqueeWires.Contains(wire.Id);
            // A wire counts as moving when it is marquee-selected or when the branch drag targets
            // both of its ends; its waypoints become lock candidates instead of anchors.
            if (movedInMulti ||
                (BranchDragTargetsWireEnd(wire.StartNode, wire.StartSplice, wire.StartLooseEnd) &&
                 BranchDragTargetsWireEnd(wire.EndNode, wire.EndSplice, wire.EndLooseEnd)))
            {
                movedWires.Add(wire);
                continue;
            }
            foreach (var point in wire.Waypoints) AddAnchor(point);
        }
        foreach (var branch in _viewModel.BranchNodes)
        {
            // Branch nodes that are neither selected nor the current drag target stay put and
            // serve as anchors.
            if (!_selectedBranchNodes.Contains(branch.Id) && branch != _dragTargetData)
                AddAnchor(branch.Position);
        }
        // Without moving wires or anchors no waypoint can be locked.
        if (movedWires.Count == 0 || anchors.Count == 0) return;
        
        foreach (var wire in movedWires)
        {
            for (int i = 0; i < wire.Waypoints.Count; i++)
            {
                var wp = wire.Waypoints[i];
                // For a waypoint at (5.3, -0.4) the key is (2, -1).
                var key = ((int)Math.Floor(wp.X / 2.0), (int)Math.Floor(wp.Y / 2.0));
                
                bool isLocked = false;
                // A point closer than 2.0 can lie in a neighbouring 2-unit cell but never further,
                // so the 3x3 block around the key covers every possible match.
                for (int dx = -1; dx <= 1 && !isLocked; dx++)
                {
                    for (int dy = -1; dy <= 1 && !isLocked; dy++)
                    {
                        if (anchors.TryGetValue((key.Item1 + dx, key.Item2 + dy), out var nearby))
                        {
                            foreach (var stationary in nearby)
                            {
                                // Strictly under 2.0; a point exactly 2.0 away does not lock.
                                if (stationary.DistanceTo(wp) < 2.0)
                                {
                                    isLocked = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                
                if (isLocked)
                {
                    // A lock is recorded by wire id and waypoint index, not by position.
                    _lockedWaypoints.Add((wire.Id, i));
                }
            }
        }

        void AddAnchor(Point2D point)
        {
            // Uses the same flooring as the lookup so both agree on cells.
            var anchorKey = ((int)Math.Floor(point.X / 2.0), (int)Math.Floor(point.Y / 2.0));
            if (!anchors.TryGetValue(anchorKey, out var list))
            {
                list = new List<Point2D>();
                anchors[anchorKey] = list;
            }
            list.Add(point);
        }
    }

    /// <summary>
    /// Gets the active cache scale for covered segment layers. Either the explicit override,
    /// or the current zoom level rounded to the nearest 0.5x, clamped between 1x–3x.
    /// </summary>
    private double BraidCacheScale() =>
        _coveringCacheScaleOverride ??
        Math.Clamp(Math.Round(_zoom * 2.0) / 2.0, 1.0, 3.0); // Round to nearest 0.5 cache scale, clamped 1x–3x

    // Hooks zoom changes once so the covering cache scale follows the zoom.
    private void EnsureBraidCacheZoomHook()
    {
        // The flag keeps the handler from being attached more than once.
        if (_braidZoomHooked) return;
        _braidZoomHooked = true;
        // Every change of ZoomTransform reapplies the scale; for example zoom 1.3 gives
        // Round(2.6)/2 = 1.5, and zoom 4 clamps to 3.
        ZoomTransform.Changed += (_, _) => UpdateBraidCacheScale();
    }

    /// <summary>
    /// Applies the current cache scale to the bitmap caches of the covering layers.
    /// </summary>
    private void UpdateBraidCacheScale()
    {
        double scale = BraidCacheScale();
        // Walks two levels: canvases in CoveringsLayer, then canvases inside each; only children
        // with a BitmapCache are touched.
        foreach (var layer in CoveringsLayer.Children.OfType<Canvas>())
        foreach (var child in layer.Children.OfType<Canvas>())
        {
            // Assigning RenderAtScale makes WPF re-render the cache, so it is set only when the
            // value differs by more than 0.01.
            if (child.CacheMode is BitmapCache cache &&
                Math.Abs(cache.RenderAtScale - scale) > 0.01)
                cache.RenderAtScale = scale;
        }
    }

    public void SetCoveringCacheScale(double? scale)
    {
        // Passing null drops the override so the scale follows zoom again.
        _coveringCacheScaleOverride = scale;
        UpdateBraidCacheScale();
    }

    private BraidedArtwork? GetBraidedArtwork(
        Guid id,
        List<Point2D> path,
        double width)
    {
        // A cached entry is reused only when its Matches check accepts the current path and width.
        if (_braidedArtworkCache.TryGetValue(id, out var cached) &&
            cached.Matches(path, width))
        {
            return cached;
        }

        var generated = BraidedSleevingGeometry.Create(path, width);
        // An empty outline yields null and nothing is cached, so the next call generates again.
        if (generated.Outline.Count == 0) return null;
        var result = new BraidedArtwork
        {
            Route = path.Select(p => new Point2D(p.X, p.Y)).ToArray(),
            Width = width,
            
            Outline = MakeCoveringGeometry(new[] { generated.Outline }, closed: true),
            Forward = MakeCoveringGeometry(generated.Forward),
            Backward = MakeCoveringGeometry(generated.Backward),
            Overpasses = MakeCoveringGeometry(generated.Overpasses),
            ThreadWidth = generated.ThreadWidth
        };

        // At 128 entries, adding a new id first removes whichever key the dictionary enumerates
        // first; replacing an existing id evicts nothing.
        if (_braidedArtworkCache.Count >= 128 &&
            !_braidedArtworkCache.ContainsKey(id))
        {
            _braidedArtworkCache.Remove(
                _braidedArtworkCache.Keys.First());
        }
        _braidedArtworkCache[id] = result;
        return result;
    }

    /// <summary>
    /// Builds a frozen StreamGeometry with one polyline figure per point list;
    /// lists with fewer than two points are skipped.
    /// </summary>
    private static StreamGeometry MakeCoveringGeometry(
        IEnumerable<List<Point2D>> figures,
        bool closed = false)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            foreach (var points in figures)
            {
                // A figure needs a start point and at least one segment.
                if (points.Count < 2) continue;
                // The closed flag drives both fill and closing, so the outline is filled and
                // closed while the thread strands stay open lines.
                context.BeginFigure(new Point(points[0].X, points[0].Y), closed, closed);
                // Segments are stroked and not smooth-joined.
                context.PolyLineTo(points.Skip(1)
                    .Select(p => new Point(p.X, p.Y))
                    .ToArray(), true, false);
            }
        }
        // Frozen geometry is immutable and can be shared by every visual that draws it.
        geometry.Freeze();
        return geometry;
    }

    private void HandleCoveringPress(
        CoveringHitTag tag,
        Point2D position,
        int clickCount)
    {
        if (_viewModel == null) return;
        // A double-click edits the covering; any other click count falls through to selection.
        if (clickCount == 2)
        {
            // Double-click opens the editor for the clicked covering.
            var dialog = new CoveringEditorDialog(tag.Covering) { Owner = Window.GetWindow(this) };
            PrepareCoveringDialog(dialog, tag.Wire, tag.Covering.LegIndex);
            // Only an accepted dialog changes the model; cancelling leaves it untouched and skips
            // the refresh.
            if (dialog.ShowDialog() == true)
            {
                if (dialog.WasDeleted)
                    _viewModel.RemoveSegmentCovering(
                        tag.Wire,
                        tag.SegmentIndex,
                        tag.Covering.Id);
                else
                    _viewModel.UpdateSegmentCovering(
                        tag.Wire,
                        tag.SegmentIndex,
                        dialog.Covering);
                RefreshCanvas();
            }
            return;
        }

        // A single click selects the covered wire and the merged segment nearest the click.
        ClearMultiSelection();
        _viewModel.SelectWire(tag.Wire);
        var best = double.PositiveInfinity;
        foreach (var segment in _currentMergedSegments ?? Enumerable.Empty<MergedWireSegment>())
        {
            // Only merged segments that contain the clicked wire are candidates.
            if (!segment.SegmentIndices.ContainsKey(tag.Wire.Id)) continue;
            var points = GetMergedSegmentRenderPath(segment, 24);
            for (int i = 1; i < points.Count; i++)
            {
                var distance = DistanceFromPointToSegment(position, points[i - 1], points[i]);
                // The nearest rendered piece across all candidate segments decides which merged
                // segment becomes selected.
                if (distance >= best) continue;
                best = distance;
                _selectedMergedSegment = segment;
            }
        }
        RefreshSelection();
    }

    /// <summary>
    /// Width of the selection highlight for a covering: its physical diameter where it
    /// has one, the tape base thickness for tape and spiral, otherwise 20x its thickness.
    /// </summary>
    private double CoveringSelectionWidth(
        WireCovering covering,
        double bundleDiameterMm)
    {
        // Three cases: types with a physical diameter use the service's point size, tape and
        // spiral use the tape base thickness, and every other type uses thickness times 20.
        return IxdeLor.Services.CoveringDimensions.UsesPhysicalDiameter(covering.Type)
            ? IxdeLor.Services.CoveringDimensions.DiameterPoints(
                covering.Type,
                covering.Size,
                bundleDiameterMm)
            : covering.Type is CoveringType.Tape or CoveringType.Spiral
                ? GetTapeBaseThickness(covering.Size, covering.Thickness)
                : covering.Thickness * 20;
    }

    private void RefreshCoveredSegmentHighlights()
    {
        // Iterates backwards so removing a child does not shift the indices still to be visited.
        for (int i = AnnotationsLayer.Children.Count - 1; i >= 0; i--)
        {
            if (AnnotationsLayer.Children[i] is FrameworkElement element && element.Tag is CoveredSegmentSelectionTag)
            {
                AnnotationsLayer.Children.RemoveAt(i);
            }
        }
        // Old highlights are already gone, so hiding wires or coverings leaves none behind.
        if (_viewModel == null || HarnessOnlyRender || !_showWires || !_viewModel.Data.ShowCoverings) return;
        foreach (var segment in _currentMergedSegments ?? Enumerable.Empty<MergedWireSegment>())
        {
            // Only active segments, or those containing a marquee-selected wire, get a highlight.
            if (!SegmentIsActive(segment) &&
                !segment.WireIds.Any(_selectedMarqueeWires.Contains)) continue;
            var width = 0.0;
            foreach (var id in segment.WireIds)
            {
                var wire = _viewModel.GetWireById(id);
                if (wire == null) continue;
                var coverings = _viewModel.GetCoveringsForSegment(wire, 0);
                if (coverings.Count == 0) continue;
                // Legs are cut from the visual route including stub-outs, so leg indices match how
                // the wire is drawn.
                var legs = GetWireLegs(wire, wire.GetVisualPoints(_viewModel.Data.StubOutLength));
                foreach (var covering in coverings)
                {
                    if (covering.Type == CoveringType.None) continue;
                    if (covering.LegIndex is int leg)
                    {
                        if (leg < 0 || leg >= legs.Count) continue;
                        var fragment = legs[leg];
                        // A leg-bound covering counts only when the merged range overlaps the leg:
                        // the merged start must be before the leg's end segment and the merged end
                        // after its start. For a leg spanning 2 to 5, a merged range from 4 to 6
                        // counts, while one from 5 to 6 is skipped.
                        if (!segment.SegmentIndices.TryGetValue(id, out var mergedIndex) ||
                            mergedIndex >= fragment.EndSegment ||
                            segment.EndPointIndex(id) <= fragment.StartSegment) continue;
                    }
                    // The widest covering across all wires in the segment sets the highlight
                    // width.
                    width = Math.Max(width, CoveringSelectionWidth(covering, GetCoveringBundleDiameterMm(wire, covering.LegIndex)));
                }
            }
            // Zero width means no qualifying covering, so nothing is drawn.
            if (width > 0) DrawCoveredSegmentHighlight(GetMergedSegmentRenderPath(segment, 24), width);
        }
        var selectedSegment = _viewModel.SelectedSegment;
        // The pattern skips both a null covering and one of type None.
        if (selectedSegment?.Covering is { Type: not IxdeLor.Models.CoveringType.None } selectedCovering)
        {
            // The single-segment editor covers every wire in the segment, so the
            // highlight spans their combined bundle.
            double bundleDiameter = IxdeLor.Services.BundleDiameterService.BundleDiameterMm(
                selectedSegment.Wires.Select(w => IxdeLor.Services.BundleDiameterService.WireOuterDiameterMm(w.Gauge)));
            DrawCoveredSegmentHighlight(selectedSegment.Path, CoveringSelectionWidth(selectedCovering, bundleDiameter));
        }
    }

    private void DrawCoveredSegmentHighlight(List<Point2D> points, double width)
    {
        var line = new Polyline
        {
            Stroke = FormboardTheme.SelectionBrush(100),
            StrokeThickness = width + 3,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            IsHitTestVisible = false,
            Tag = new CoveredSegmentSelectionTag()
        };
        foreach (var point in points) line.Points.Add(new Point(point.X, point.Y));
        FormboardTheme.SetPreserveColors(line, true);
        AnnotationsLayer.Children.Add(line);
    }
    /// <summary>
    /// The candidate the cursor should magnet onto: the nearest of
    /// <paramref name="candidates"/> within <paramref name="radius"/>, or null
    /// when none is that close. Pure — unit-testable without a canvas.
    /// </summary>
    public static Point2D? NearestDimensionSnapTarget(
        Point2D point, IEnumerable<Point2D> candidates, double radius)
    {
        Point2D? best = null;
        // The radius is the starting bar and the test is strict, so a candidate exactly at the
        // radius is not chosen; later ties keep the earlier candidate.
        var bestDistance = radius;
        foreach (var candidate in candidates)
        {
            var d = candidate.DistanceTo(point);
            if (d < bestDistance)
            {
                bestDistance = d;
                best = candidate;
            }
        }
        return best;
    }

    /// <summary>Everything a dimension endpoint can magnet onto — all wire endpoints,
    /// nodes, splices, branch nodes, loose ends, and drawn wire segment endpoints.</summary>
    private IEnumerable<Point2D> DimensionSnapCandidates()
    {
        // Lazy iterator: points are produced only as NearestDimensionSnapTarget enumerates, and a
        // missing view model yields nothing.
        if (_viewModel == null) yield break;
        // A null Data falls back to a stub-out length of 0.
        var stubOut = _viewModel.Data?.StubOutLength ?? 0;
        foreach (var wire in _viewModel.Wires)
        {
            var route = wire.GetVisualPoints(stubOut);
            // A one-point route yields that point once; an empty route yields nothing.
            if (route.Count > 0) yield return route[0];
            if (route.Count > 1) yield return route[^1];
        }
        foreach (var node in _viewModel.Nodes) yield return node.Position;
        foreach (var splice in _viewModel.Splices) yield return splice.Position;
        foreach (var branch in _viewModel.BranchNodes) yield return branch.Position;
        foreach (var looseEnd in _viewModel.LooseEnds) yield return looseEnd.Position;
        foreach (var segment in _viewModel.DrawnWireSegments)
        {
            yield return segment.StartPoint;
            yield return segment.EndPoint;
        }
    }

    /// <summary>Snaps the cursor to the nearest geometry feature within
    /// <see cref="DimensionSnapRadius"/>, showing the marker; otherwise leaves it.</summary>
    private Point SnapDimensionPoint(Point cursor)
    {
        var target = NearestDimensionSnapTarget(
            new Point2D(cursor.X, cursor.Y), DimensionSnapCandidates(), DimensionSnapRadius);
        // Showing or hiding the marker here is the signal SnapDimensionEnd checks afterwards.
        if (target is Point2D t)
        {
            ShowDimensionSnapMarker(t);
            return new Point(t.X, t.Y);
        }
        HideDimensionSnapMarker();
        return cursor;
    }

    /// <summary>The cursor angle-snapped to 22.5° increments from <paramref name="start"/>.
    /// Magnitude is preserved, so the dimension keeps the distance you're measuring.</summary>
    public static Point2D SnapDimensionAngle(Point2D start, Point2D cursor,
        double stepDegrees = DimensionAngleStepDegrees)
    {
        var dx = cursor.X - start.X;
        var dy = cursor.Y - start.Y;
        // A zero-length offset has no direction, so the cursor is returned unchanged.
        if (dx == 0 && dy == 0) return cursor;
        var step = stepDegrees * Math.PI / 180.0;
        // With a 22.5° step, an offset of (10, 3) has an angle near 16.7°, which rounds to one
        // step, 22.5°.
        var angle = Math.Round(Math.Atan2(dy, dx) / step) * step;
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        // For (10, 3) this is 10·0.9239 + 3·0.3827 ≈ 10.39, giving about (9.60, 3.98) from the
        // start, a little shorter than the cursor's 10.44 distance.
        var projection = dx * cos + dy * sin;   // length along the snapped ray
        return new Point2D(start.X + cos * projection, start.Y + sin * projection);
    }

    /// <summary>A dimension endpoint: magnet-snap first, then angle-snap the line
    /// off the start — unless a feature snap is held or Ctrl is down.</summary>
    private Point SnapDimensionEnd(Point start, Point cursor)
    {
        // Must run first: it sets the marker visibility tested on the next line.
        var snapped = SnapDimensionPoint(cursor);
        if (DimensionSnapMarker.Visibility == Visibility.Visible ||          // landed on a feature
            (Keyboard.Modifiers & ModifierKeys.Control) != 0)                // explicit fine control
            return snapped;
        // The raw cursor is used; when no feature was hit, the snapped point equals the cursor
        // anyway.
        var point = SnapDimensionAngle(new Point2D(start.X, start.Y), new Point2D(cursor.X, cursor.Y));
        return new Point(point.X, point.Y);
    }

    private void ShowDimensionSnapMarker(Point2D at)
    {
        // Offsets by half the marker's size so the marker is centred on the point.
        Canvas.SetLeft(DimensionSnapMarker, at.X - DimensionSnapMarker.Width / 2);
        Canvas.SetTop(DimensionSnapMarker, at.Y - DimensionSnapMarker.Height / 2);
        DimensionSnapMarker.Visibility = Visibility.Visible;
    }

    private void HideDimensionSnapMarker()
    {
        // Collapsed rather than Hidden, so the marker also takes no layout space.
        DimensionSnapMarker.Visibility = Visibility.Collapsed;
    }
}
