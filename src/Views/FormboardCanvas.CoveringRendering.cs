using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;
using Path = System.Windows.Shapes.Path;
using WinPoint = System.Windows.Point;

namespace IxdeLor.Views;

/// <summary>
/// Canvas for viewing and editing formboard wires and plugs.
/// </summary>
public partial class FormboardCanvas
{
    // Geometry stamp for the wire's formboard covering: everything that changes what is
    // drawn — the point list and spline shape (length changes fold in through the point
    // coordinates themselves as endpoints move).
    private double CoveringShapeStamp(FormboardWire wire)
    {
        double s = 0;
        var pts = wire.GetVisualPoints(_viewModel?.Data?.StubOutLength ?? 0);
        for (int i = 0; i < pts.Count; i++)
            s += (pts[i].X + pts[i].Y * 3.0) * (i + 1);
        s += wire.IsSpline ? 7 : 0;
        foreach (var kv in wire.SegmentSplines)
            if (kv.Value) s += 11 + kv.Key * 5;
        return s;
    }

    // Called whenever the formboard data is recomputed: only the coverings of wires whose
    // geometry actually changed get rebuilt, so dragging one wire doesn't redraw every wire.
    private void RefreshMovedCoverings(List<MergedWireSegment> mergedSegments)
    {
        if (_viewModel == null)
            return;

        var secondaryByWire = ComputeSecondarySegments(mergedSegments);
        foreach (var wire in _viewModel.Wires)
        {
            // Only segment 0 is checked. A wire with no covering there is never redrawn by this
            // pass.
            if (_viewModel.GetCoveringsForSegment(wire, 0).Count == 0)
                continue;
            // A wire with no stored stamp is always redrawn. Differences under 0.001 count as
            // unchanged.
            if (_coveringStamps.TryGetValue(wire.Id, out var stamp)
                && Math.Abs(stamp - CoveringShapeStamp(wire)) < 0.001)
                continue;
            // Old visuals are removed first so the redraw doesn't stack a second copy on the
            // canvas.
            RemoveCoveringVisuals(wire.Id);
            // sec stays null for wires that share no merged segment, so their whole span is
            // covered.
            secondaryByWire.TryGetValue(wire.Id, out var sec);
            DrawWireCoverings(wire, sec);
        }
    }

    // Segment indices of each wire that run inside a merged segment shared with an earlier wire
    private static Dictionary<Guid, HashSet<int>> ComputeSecondarySegments(List<MergedWireSegment> mergedSegments)
    {
        var result = new Dictionary<Guid, HashSet<int>>();
        foreach (var merged in mergedSegments)
        {
            // A merged segment with a single wire has no joining wires to clip.
            if (merged.WireCount <= 1) continue;

            // The first wire is the 'main' wire; all subsequent
            // wires are joining wires.
            bool isFirst = true;
            foreach (var wireId in merged.WireIds)
            {
                // The first wire keeps the shared stretch. Only later wires get those segments
                // clipped out, so the bundle isn't covered once per wire.
                if (isFirst) { isFirst = false; continue; }
                if (!merged.SegmentIndices.TryGetValue(wireId, out int startIndex)) continue;
                if (!result.ContainsKey(wireId)) result[wireId] = new HashSet<int>();
                // The end point index is exclusive. Start 2 with end point 5 marks segments 2, 3
                // and 4.
                for (int i = startIndex; i < merged.EndPointIndex(wireId); i++)
                    result[wireId].Add(i);
            }
        }
        return result;
    }

    // Build the covering path: the true wire path (including spline shape).
    // legIndex limits the path to one leg of a broken wire (whole wire otherwise);
    // secondarySegmentIndices lists segment indices clipped out of this wire's covering span.
    private List<Point2D>? BuildCoveringPath(FormboardWire wire, int? legIndex,
        HashSet<int>? secondarySegmentIndices = null)
    {
        if (_viewModel == null) return null;

        double stub = _viewModel.Data?.StubOutLength ?? 0.0;
        var visualPoints = wire.GetVisualPoints(stub);
        if (visualPoints.Count < 2) return null;

        var legs = GetWireLegs(wire, visualPoints);
        // The caller's set is copied so the leg exclusions added below don't change it.
        var secondary = secondarySegmentIndices != null
            ? new HashSet<int>(secondarySegmentIndices)
            : new HashSet<int>();

        // Restrict to one leg of a broken wire
        if (legIndex != null)
        {
            // A leg index past the last leg gives no path.
            if (legIndex.Value >= legs.Count) return null;
            var leg = legs[legIndex.Value];
            // A leg owns segments StartSegment up to but not including EndSegment. Every other
            // segment is excluded.
            for (int i = 0; i < visualPoints.Count - 1; i++)
                if (i < leg.StartSegment || i >= leg.EndSegment)
                    secondary.Add(i);
        }

        // Falls back to computing merged segments when none are cached.
        var mergedSegments = _currentMergedSegments ?? ComputeMergedSegments();
        var primaryPath = GetMergedWireVisualPath(wire, mergedSegments, 20);

        // With nothing excluded, the merged visual path is used as is.
        if (secondary.Count == 0)
            return primaryPath.Count >= 2 ? primaryPath : null;

        // Extract subpaths for each segment NOT in the secondary set
        var result = new List<Point2D>();
        for (int i = 0; i < visualPoints.Count - 1; i++)
        {
            if (secondary.Contains(i)) continue;

            // Each kept segment is cut from the spline path between its two visual points, so
            // curves survive the clipping.
            var splineSeg = ExtractSplineSubPath(primaryPath, visualPoints[i], visualPoints[i + 1]);
            foreach (var p in splineSeg)
            {
                // Neighbouring kept segments share an endpoint. The repeat is dropped to avoid
                // zero-length steps.
                if (result.Count > 0 && result[^1].X == p.X && result[^1].Y == p.Y) continue;
                result.Add(p);
            }
        }

        return result.Count >= 2 ? result : null;
    }

    // Length in points of the path the covering would be drawn onto.
    public double GetCoveringPathLengthPx(FormboardWire wire, int? legIndex)
    {
        // No secondary set is passed, so the length includes stretches shared with other wires.
        var path = BuildCoveringPath(wire, legIndex);
        if (path == null || path.Count < 2) return 0;
        double len = 0;
        for (int i = 0; i < path.Count - 1; i++)
            len += path[i].DistanceTo(path[i + 1]);
        return len;
    }

    // Ruler units of the active sheet, "Inches" when there is none.
    private string GetSheetUnits() =>
        (Window.GetWindow(this) as MainWindow ?? Application.Current.MainWindow as MainWindow)
        ?.GetActiveSheet()?.DefaultUnits ?? "Inches";

    // Draw one covering along the path in the style of its type.
    // bundleDiameterMm is the diameter (mm) of the wire bundle inside the covering;
    // 0 falls back to the default.
    private void DrawCoveringOnPath(List<Point2D> fullPath, WireCovering covering,
        double bundleDiameterMm = 0)
    {
        if (fullPath.Count < 2) return;

        // Filter the path to the covered range by arc-length (start/end offset fractions)
        var path = GetCoveredSubPath(fullPath, covering.StartOffset, covering.EndOffset);
        if (path.Count < 2) return;

        switch (covering.Type)
        {
            case CoveringType.SplitLoom:
                DrawSplitLoomCovering(path, covering, bundleDiameterMm);
                break;
            case CoveringType.Tape:
                DrawTapeCovering(path, covering);
                break;
            case CoveringType.Spiral:
                DrawSpiralWrapCovering(path, covering);
                break;
            case CoveringType.Braided:
            case CoveringType.Expandable:
                DrawBraidedSleevingCovering(path, covering, bundleDiameterMm);
                break;
            case CoveringType.Fabric:
            default:
                DrawSolidCovering(path, covering);
                break;
        }
    }

    // Extract the sub-path covered by arc-length fractions [start, end] (0..1 of total length)
    private List<Point2D> GetCoveredSubPath(List<Point2D> fullPath, double startOffset, double endOffset)
    {
        // Offsets are fractions measured in from each end. Only when both are zero or less is the
        // path returned untouched.
        if (startOffset <= 0.0 && endOffset <= 0.0) return fullPath; // common case (no start/end offsets)

        double totalLen = 0;
        for (int i = 0; i < fullPath.Count - 1; i++) totalLen += fullPath[i].DistanceTo(fullPath[i + 1]);
        // Paths shorter than 1 point are not trimmed.
        if (totalLen < 1.0) return fullPath;

        // For a 200-point path with start 0.1 and end 0.25, the covered range is 20 to 150.
        double startDist = totalLen * startOffset;
        double endDist = totalLen * (1.0 - endOffset);

        var result = new List<Point2D>();
        double accum = 0;
        for (int i = 0; i < fullPath.Count - 1; i++)
        {
            var a = fullPath[i];
            var b = fullPath[i + 1];
            double segLen = a.DistanceTo(b);
            double segEnd = accum + segLen;

            // Segments ending before the covered range are skipped, but their length is still
            // accumulated.
            if (segEnd < startDist) { accum = segEnd; continue; }
            if (accum > endDist) break; // past the end of the covered range

            // Part of this segment falls within [startDist, endDist]
            if (accum < startDist && result.Count == 0) // fraction of this segment before startDist
            {
                // segLen is positive here because segEnd ≥ startDist > accum.
                double t = (startDist - accum) / segLen;
                result.Add(Lerp(a, b, t));
            }
            else if (result.Count == 0)
            {
                result.Add(a);
            }

            // The segment crossing endDist is cut there, and the walk stops.
            if (segEnd > endDist)
            {
                double t = (endDist - accum) / segLen; // fraction of this segment before endDist
                result.Add(Lerp(a, b, t));
                break;
            }
            result.Add(b);
            accum = segEnd;
        }
        return result;
    }

    private static Point2D Lerp(Point2D a, Point2D b, double t) =>
        new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    // Brush for a covering's color + a light tint (tintFraction of the color, the rest white)
    private static (Brush Stroke, Brush Tint) GetCoveringBrushes(WireCovering covering, double tintFraction)
    {
        Color strokeColor;
        try
        {
            // Unparsable colors fall back to black.
            strokeColor = (Color)ColorConverter.ConvertFromString(covering.Color);
        }
        catch
        {
            strokeColor = Colors.Black;
        }

        var strokeBrush = new SolidColorBrush(strokeColor);
        // Frozen brushes can't be changed afterwards and can be shared between shapes.
        strokeBrush.Freeze();

        // Blends toward white and truncates. A fraction of 0.08 turns red (255,0,0) into
        // (255,234,234).
        var tintColor = Color.FromRgb(
            (byte)(strokeColor.R * tintFraction + 255.0 * (1 - tintFraction)),
            (byte)(strokeColor.G * tintFraction + 255.0 * (1 - tintFraction)),
            (byte)(strokeColor.B * tintFraction + 255.0 * (1 - tintFraction)));
        var tintBrush = new SolidColorBrush(tintColor);
        tintBrush.Freeze();

        return (strokeBrush, tintBrush);
    }

    // Base tape width in points by tape size (inches); unknown sizes scale with the thickness.
    private static double GetTapeBaseThickness(string size, double thickness) => size switch
    {
        "1/4" => 14.0,
        "3/8" => 17.0,
        "1/2" => 20.0,
        "3/4" => 26.0,
        "1" => 30.0,
        "1-1/4" => 36.0,
        "1-1/2" => 40.0,
        "2" => 50.0,
        _ => thickness * 20.0
    };

    /// <summary>
    /// Returns an empty collection for segments under 0.001 long. Callers draw only when they get
    /// all four corners.
    /// </summary>
    private static PointCollection CreateWireRectPoints(System.Windows.Point start, System.Windows.Point end, double halfWidth)
    {
        double dx = end.X - start.X, dy = end.Y - start.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 0.001)
            return new PointCollection();

        // The unit normal is scaled by halfWidth, so the rectangle is 2·halfWidth wide, centred on
        // the segment.
        double ox = -dy / len * halfWidth;
        double oy = dx / len * halfWidth;
        return new PointCollection
        {
            new(start.X - ox, start.Y - oy),
            new(end.X - ox, end.Y - oy),
            new(end.X + ox, end.Y + oy),
            new(start.X + ox, start.Y + oy),
        };
    }

    private void DrawSplitLoomCovering(List<Point2D> path, WireCovering covering, double bundleDiameterMm = 0)
    {
        if (path.Count < 2) return;

        // Slit strips scale with the loom diameter (28 points reference).
        double diameter = CoveringDimensions.DiameterPoints(CoveringType.SplitLoom, covering.Size, bundleDiameterMm);
        // At diameter 28, strips are 3.5 wide with 2 gaps, a period of 5.5. At 56 they are 7 and
        // 4.
        double scale = diameter / 28.0;
        double stripWidth = 3.5 * scale;
        double stripGap = 2.0 * scale;
        double period = stripWidth + stripGap;
        double visualWidth = diameter / 1.4;
        // This equals diameter / 2: the body outline is full diameter, while visualWidth (20 at
        // diameter 28) sets the narrow strips.
        double halfVisualWidth = visualWidth * 1.4 / 2.0;

        // --- Per point arc length, total arc length ---
        var arcLengths = new double[path.Count];
        arcLengths[0] = 0;
        for (int i = 1; i < path.Count; i++)
        {
            double dx = path[i].X - path[i - 1].X;
            double dy = path[i].Y - path[i - 1].Y;
            arcLengths[i] = arcLengths[i - 1] + Math.Sqrt(dx * dx + dy * dy);
        }
        double totalLength = arcLengths[^1];

        // --- Interpolate position at distance d along the path (binary search on arcLengths) ---
        Point2D PointAtDistance(double d)
        {
            if (d <= 0) return path[0];
            if (d >= totalLength) return path[^1];

            int lo = 0, hi = path.Count - 1;
            // Keeps arcLengths[lo] ≤ d < arcLengths[hi] until lo and hi are adjacent.
            while (lo < hi - 1)
            {
                int mid = (lo + hi) / 2;
                if (arcLengths[mid] <= d) lo = mid;
                else hi = mid;
            }

            double segLen = arcLengths[hi] - arcLengths[lo];
            double t = segLen > 0.001 ? (d - arcLengths[lo]) / segLen : 0;
            return new Point2D(
                path[lo].X + t * (path[hi].X - path[lo].X),
                path[lo].Y + t * (path[hi].Y - path[lo].Y));
        }

        // Paths under 1 point long draw nothing, not even the body.
        if (totalLength < 1.0) return;

        var strokeBrush = GetCoveringBrushes(covering, 0.0).Stroke;

        // Loom body outline: each point offset along its normal by half the body width
        var edgeL = new List<WinPoint>();
        var edgeR = new List<WinPoint>();
        for (int k = 0; k < path.Count; k++)
        {
            double tx, ty;
            if (k == 0)
            {
                tx = path[1].X - path[0].X;
                ty = path[1].Y - path[0].Y;
            }
            else if (k == path.Count - 1)
            {
                tx = path[k].X - path[k - 1].X;
                ty = path[k].Y - path[k - 1].Y;
            }
            else
            {
                tx = path[k + 1].X - path[k - 1].X;
                ty = path[k + 1].Y - path[k - 1].Y;
            }
            double tl = Math.Sqrt(tx * tx + ty * ty);
            // Points whose neighbours coincide are skipped on both edges, so edgeL and edgeR stay
            // the same length.
            if (tl < 0.001) continue;
            double ox = -ty / tl * halfVisualWidth;
            double oy = tx / tl * halfVisualWidth;
            edgeL.Add(new WinPoint(path[k].X + ox, path[k].Y + oy));
            edgeR.Add(new WinPoint(path[k].X - ox, path[k].Y - oy));
        }

        // In mask mode the body is handed to _harnessLoomMasks and not painted here.
        if (edgeL.Count >= 2 && _harnessLoomMasks != null)
        {
            // Collected as a mask instead of being painted
            var maskGeo = new StreamGeometry { FillRule = FillRule.Nonzero };
            using (var dc = maskGeo.Open())
            {
                dc.BeginFigure(edgeL[0], true, true);
                // Left edge forward, then right edge backward, closes one ring around the path.
                dc.PolyLineTo([.. edgeL.Skip(1), .. edgeR.AsEnumerable().Reverse()],
                    true, false);
            }
            maskGeo.Freeze();
            _harnessLoomMasks.Add(maskGeo);
        }
        else if (edgeL.Count >= 2)
        {
            var body = new Polygon { IsHitTestVisible = false };
            // Fill is bound to the sheet's fill so the body hides the wire under it and follows
            // sheet color changes.
            body.SetBinding(System.Windows.Shapes.Shape.FillProperty,
                new Binding("Fill") { Source = SheetBorder });
            foreach (var p in edgeL) body.Points.Add(p);
            for (int k = edgeR.Count - 1; k >= 0; k--) body.Points.Add(edgeR[k]);
            CoveringTarget.Children.Add(body);
        }

        // Slit strips across the path, alternating full-diameter and body-width lengths.
        var wires = new StreamGeometry { FillRule = FillRule.Nonzero };
        using (var dc2 = wires.Open())
        {
            const double slitInset = 0.25;
            // The +1 allows a partial final strip. The checks below cut it at the path end.
            int numStrips = (int)(totalLength / period) + 1;
            for (int i = 0; i < numStrips; i++)
            {
                double stripStart = i * period;
                double stripEnd = stripStart + stripWidth;
                if (stripStart >= totalLength) break;
                stripEnd = Math.Min(stripEnd, totalLength);
                // Slivers under 0.5 points left at the path end are skipped.
                if (stripEnd - stripStart < 0.5) continue;

                bool wide = i % 2 == 0;
                // At diameter 28, wide strips reach 13.75 each side and narrow ones 9.75.
                double lengthHalf = Math.Max(0, (wide ? diameter : visualWidth) / 2.0 - slitInset);

                var p1 = PointAtDistance(stripStart);
                var p2 = PointAtDistance(stripEnd);
                var start = new WinPoint(p1.X, p1.Y);
                var end = new WinPoint(p2.X, p2.Y);

                var pts = CreateWireRectPoints(start, end, lengthHalf);
                if (pts.Count == 4)
                {
                    dc2.BeginFigure(pts[0], false, true);
                    dc2.PolyLineTo([pts[1], pts[2], pts[3]], true, false);
                }
            }
        }
        wires.Freeze();
        CoveringTarget.Children.Add(new Path
        {
            Data = wires,
            Stroke = strokeBrush,
            StrokeThickness = 0.5,
            Fill = _harnessLoomMasks != null ? Brushes.White : null,
            IsHitTestVisible = false
        });
    }

    private void DrawTapeCovering(List<Point2D> path, WireCovering covering)
    {
        if (path.Count < 2)
            return;

        // Tape sizes map to fixed widths. An unknown size with thickness 0.5 gives a 10-point
        // width, so halfW is 5.
        double halfW = GetTapeBaseThickness(covering.Size, covering.Thickness) / 2;

        var arcLengths = new double[path.Count]; // Per point arc length, total arc length
        arcLengths[0] = 0;
        for (int i = 1; i < path.Count; i++)
        {
            double dx = path[i].X - path[i - 1].X, dy = path[i].Y - path[i - 1].Y;
            arcLengths[i] = arcLengths[i - 1] + Math.Sqrt(dx * dx + dy * dy);
        }
        double totalLength = arcLengths[^1];
        if (totalLength < 1.0)
            return;

        // Unit tangent at a path point (neighbouring points on both sides inside the path)
        (double X, double Y) TangentAt(int index)
        {
            // Neighbours are clamped to the path, so end points use a one-sided tangent.
            int a = Math.Max(0, index - 1), b = Math.Min(path.Count - 1, index + 1);
            double tx = path[b].X - path[a].X, ty = path[b].Y - path[a].Y;
            double tl = Math.Sqrt(tx * tx + ty * ty);
            return tl < 0.001 ? (0, 0) : (tx / tl, ty / tl);
        }

        // Point and unit tangent at distance d along the path
        (WinPoint Point, double X, double Y) PointAndTangentAt(double d)
        {
            for (int k = 0; k < path.Count - 1; k++)
            {
                // The last segment is never skipped, so d past the end still resolves on it.
                if (arcLengths[k + 1] < d && k < path.Count - 2) continue;
                double segLen = arcLengths[k + 1] - arcLengths[k];
                double t = segLen > 0.001 ? (d - arcLengths[k]) / segLen : 0;
                var p = new WinPoint(
                    path[k].X + t * (path[k + 1].X - path[k].X),
                    path[k].Y + t * (path[k + 1].Y - path[k].Y));
                if (segLen < 0.001) return (p, 0, 0);
                return (p, (path[k + 1].X - path[k].X) / segLen, (path[k + 1].Y - path[k].Y) / segLen);
            }
            return (new WinPoint(path[0].X, path[0].Y), 0, 0);
        }

        var leftEdge = new List<WinPoint>();
        var rightEdge = new List<WinPoint>();

        // Left and right edges: each point offset by halfW along its normal
        for (int i = 0; i < path.Count; i++)
        {
            var (tx, ty) = TangentAt(i);
            // Duplicate points are dropped from both edges so the band ring stays matched.
            if (tx == 0 && ty == 0) continue; // duplicate point
            double ox = -ty * halfW, oy = tx * halfW;
            leftEdge.Add(new WinPoint(path[i].X + ox, path[i].Y + oy));
            rightEdge.Add(new WinPoint(path[i].X - ox, path[i].Y - oy));
        }
        if (leftEdge.Count < 2) return;

        var overlapBrush = GetCoveringBrushes(covering, 0.0).Stroke;

        // Tape band: one closed ring of both edges, filled with the sheet color.
        var band = new Polygon();
        band.Stroke = overlapBrush;
        band.StrokeThickness = 1.0;
        band.IsHitTestVisible = false;
        // The band fill is the sheet color, so the wire underneath is hidden inside the tape.
        band.SetBinding(Shape.FillProperty, new Binding("Fill") { Source = SheetBorder });
        foreach (var p in leftEdge) band.Points.Add(p);
        for (int i = rightEdge.Count - 1; i >= 0; i--) band.Points.Add(rightEdge[i]);
        CoveringTarget.Children.Add(band);

        // Clip for the wrap lines: the band outline
        var clip = new PathGeometry();
        // The clip reuses the band ring, so wrap lines end exactly at the band edges.
        var clipFigure = new PathFigure { StartPoint = band.Points[0], IsClosed = true };
        for (int i = 1; i < band.Points.Count; i++)
            clipFigure.Segments.Add(new LineSegment(band.Points[i], false));
        clip.Figures.Add(clipFigure);

        // Diagonal wrap lines every 54 points along the path, clipped to the band
        var wraps = new PathGeometry();
        // Starts at 0, so a 100-point path gets wrap lines at 0 and 54 only.
        for (double d = 0; d <= totalLength; d += 54.0)
        {
            var (center, tx, ty) = PointAndTangentAt(d);
            if (tx == 0 && ty == 0) continue;
            double nx = -ty * halfW, ny = tx * halfW;
            double ax = tx * halfW, ay = ty * halfW;
            // Both offsets are halfW, so each line crosses the band at 45° to the local tangent.
            var start = new WinPoint(center.X - nx - ax, center.Y - ny - ay);
            var end = new WinPoint(center.X + nx + ax, center.Y + ny + ay);
            var wrap = new PathFigure { StartPoint = start };
            wrap.Segments.Add(new LineSegment(end, true));
            wraps.Figures.Add(wrap);
        }
        CoveringTarget.Children.Add(new Path
        {
            Data = wraps,
            Stroke = overlapBrush,
            StrokeThickness = 1.0,
            Clip = clip,
            IsHitTestVisible = false
        });
    }

    private void DrawSpiralWrapCovering(List<Point2D> path, WireCovering covering)
        => DrawTapeCovering(path, covering);

    // Braided sleeving: the sleeve outline filled with the base color, with the forward,
    // backward and overpass threads drawn inside it.
    private void DrawBraidedSleevingCovering(List<Point2D> path, WireCovering covering, double bundleDiameterMm = 0)
    {
        double diameter = CoveringDimensions.DiameterPoints(covering.Type, covering.Size, bundleDiameterMm);
        // When no artwork is returned, the braid is not drawn.
        var artwork = GetBraidedArtwork(covering.Id, path, diameter);
        if (artwork == null) return;

        var palette = BraidedSleevingGeometry.Palette(covering.Color);
        var group = new Canvas { IsHitTestVisible = false };

        void AddThreads(StreamGeometry strands, Color color, double width)
        {
            group.Children.Add(new Path
            {
                Data = strands,
                Stroke = new SolidColorBrush(color),
                StrokeThickness = width,
                StrokeLineJoin = PenLineJoin.Round
            });
        }

        FormboardTheme.SetPreserveColors(group, true);
        FormboardTheme.SetDark(group, false);
        EnsureBraidCacheZoomHook();
        group.CacheMode = new BitmapCache { RenderAtScale = BraidCacheScale(), SnapsToDevicePixels = false };

        var outline = artwork.Outline;
        // Clipping to the outline keeps thread ends inside the sleeve.
        group.Clip = outline;
        group.Children.Add(new Path
        {
            Data = outline,
            Fill = new SolidColorBrush(palette.Item1),
            Stroke = new SolidColorBrush(palette.Item2),
            StrokeThickness = 1.0
        });
        AddThreads(artwork.Forward, palette.Item3, artwork.ThreadWidth);
        AddThreads(artwork.Backward, palette.Item3, artwork.ThreadWidth);
        // The wider pass goes first so the narrower one on top leaves a border. Swapping them
        // hides the inner color.
        AddThreads(artwork.Overpasses, palette.Item2, artwork.ThreadWidth * 2.1);
        AddThreads(artwork.Overpasses, palette.Item4, artwork.ThreadWidth);
        CoveringTarget.Children.Add(group);
    }

    // Solid sleeve: one tinted rectangle per path segment.
    private void DrawSolidCovering(List<Point2D> path, WireCovering covering)
    {
        // A thickness of 0.5 gives a 10-point-wide sleeve.
        double halfWidth = covering.Thickness * 10.0;
        // The fill is 8% of the covering color, the rest white.
        var (stroke, tint) = GetCoveringBrushes(covering, 0.08);

        for (int i = 0; i < path.Count - 1; i++)
        {
            var start = new WinPoint(path[i].X, path[i].Y);
            var end = new WinPoint(path[i + 1].X, path[i + 1].Y);
            var rect = CreateWireRectPoints(start, end, halfWidth);
            if (rect.Count == 4)
            {
                CoveringTarget.Children.Add(new Polygon
                {
                    Points = rect,
                    Fill = tint,
                    Stroke = stroke,
                    StrokeThickness = 2.0,
                    IsHitTestVisible = false
                });
            }
        }
    }

    // Point at arc-length fraction t of the path and the unit normal of the segment it lies on
    private (WinPoint Point, double Nx, double Ny) GetPointAndPerpOnPath(List<Point2D> path, double t)
    {
        double totalLen = 0;
        for (int i = 0; i < path.Count - 1; i++)
            totalLen += path[i].DistanceTo(path[i + 1]);

        double target = t * totalLen;
        double accum = 0;
        for (int i = 0; i < path.Count - 1; i++)
        {
            double segLen = path[i].DistanceTo(path[i + 1]);
            // The last segment takes any target past the end, so t above 1 extrapolates along it.
            if (accum + segLen >= target || i == path.Count - 2)
            {
                double f = segLen > 0 ? (target - accum) / segLen : 0;
                var point = new WinPoint(
                    path[i].X + (path[i + 1].X - path[i].X) * f,
                    path[i].Y + (path[i + 1].Y - path[i].Y) * f);
                double dx = path[i + 1].X - path[i].X;
                double dy = path[i + 1].Y - path[i].Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // A zero-length segment falls back to the normal (0,-1).
                if (len < 0.001)
                    return (point, 0, -1);
                return (point, -dy / len, dx / len);
            }
            accum += segLen;
        }
        // Only reached when the path has fewer than two points.
        return (new WinPoint(path[0].X, path[0].Y), 0, -1);
    }

    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}
