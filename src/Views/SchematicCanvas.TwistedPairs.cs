using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views;

public partial class SchematicCanvas : UserControl
{
    private void DrawTwistedPairGroup(TwistedPairGroup group) 
    {
        if (_viewModel == null) return;

        var wires = group.WireIds.Select(id => _viewModel.Wires.FirstOrDefault(w => w.Id == id))
                                .Where(w => w != null && w.Waypoints.Count >= 2).ToList();
        
        // Squared distance between two sampled points
        double EndDistSq(Point ok, Point on)
        {
            double dx = ok.X - on.X, dy = ok.Y - on.Y;
            return dx * dx + dy * dy;
        }
        
        // Fewer than two drawable wires draws nothing at all. Ids with no wire or under two
        // waypoints were dropped above, and wires past the second are ignored.
        if (wires.Count < 2) return;
        var wireA = wires[0]!;
        var wireB = wires[1]!;

        // Snap both wires' endpoints before sampling
        SnapWireEndpoints(wireA);
        SnapWireEndpoints(wireB);

        // --- Twist the geometry, not the pixels ---
        // Compute per-point twist perpendicular offset in data-space (waypoint coordinates).
        double twistHalfWave = Math.Max(20, group.TwistPitch); // px in waypoint units
        // The sine below has a full period of twistHalfWave, so its zero crossings, where A and B
        // swap sides, fall every twistHalfWave / 2. Example: pitch 30 gives crossings at 15, 30,
        // 45 along the centre.
        double twistSealSpacing = twistHalfWave / 2;          // DC seal gap

        // Arc-length-aware sampling for proper wave spacing regardless of wire density
        // Compute cumulative arc lengths for each wire
        double pathLenA = ComputePathLength(wireA.Waypoints);
        double pathLenB = ComputePathLength(wireB.Waypoints);
        // About one sample per 2 units of the longer wire, kept within 200..2000. Example: 600
        // gives 300, 100 gives 200, 5000 gives 2000.
        int numSamples = Math.Clamp((int)(Math.Max(pathLenA, pathLenB) / 2), 200, 2000);
        
        var wpA = SamplePathUniform(wireA.Waypoints, numSamples);
        var wpB = SamplePathUniform(wireB.Waypoints, numSamples);
        
        // Ensure both arrays run in the same direction (same net side by side).
        // If the endpoint-distance sum is larger for a parallel pairing, A and B are
        // antiparallel (reversed direction) — reverse B to match.
        double distParallel = EndDistSq(wpA[0], wpB[0]) + EndDistSq(wpA[numSamples - 1], wpB[numSamples - 1]);
        // Squared end distances are enough because they are only compared. Both arrays hold
        // numSamples points, so reversing B keeps index s paired between the wires.
        double distAntiparallel = EndDistSq(wpA[0], wpB[numSamples - 1]) + EndDistSq(wpA[numSamples - 1], wpB[0]);
        if (distAntiparallel < distParallel)
        {
            Array.Reverse(wpB);
        }
        
        // Amplitude: offset per wire from center (full amplitude, no half).
        double twistAmp = group.TwistAmplitude > 0 ? group.TwistAmplitude : 8; // default 8px
        
        // --- Build a single center curve with sin wave ---
        // Instead of computing individual A and B twist points, we:
        // 1. Compute the midpoint waypoints (center of the twisted pair)
        // 2. Apply a smooth sin wave around this center
        // 3. Split each wire's points at half-wave boundaries, emitting polylines
        // 4. Emit a stripe overlay that follows the same wave
        
        // Step 1: Build center waypoints as midpoints of A and B at each sample.
        var wp = new Point[numSamples];
        double[] arcLen = new double[numSamples];
        for (int s = 0; s < numSamples; s++)
        {
            wp[s] = new Point(
                (wpA[s].X + wpB[s].X) / 2,
                (wpA[s].Y + wpB[s].Y) / 2);
            if (s > 0)
            {
                double mdx = wp[s].X - wp[s-1].X, mdy = wp[s].Y - wp[s-1].Y;
                arcLen[s] = arcLen[s-1] + Math.Sqrt(mdx*mdx + mdy*mdy);
            }
        }
        
        double centerLen = arcLen[numSamples - 1];
        // A centre shorter than 1 unit draws nothing, including the group label.
        if (centerLen < 1) return;
        
        // Blend distance for smooth DC start/end transition
        double blendDist = Math.Min(25, centerLen * 0.08);
        
        // Step 2: Build twisted point lists from the center curve.
        // At each sample, compute the wave direction from the center curve (so the wave
        // runs parallel to the wire), then offset A and B perpendicular to the center
        // in opposite phase.
        var twistedPointsA = new List<(Point pt, double s)>();
        var twistedPointsB = new List<(Point pt, double s)>();

        var wireAArray = new[] { wireA, wireB };
        var isSelectedPair = new[] {
            _viewModel?.SelectedWire?.Id == wireA.Id || (_viewModel?.SelectedWireIds.Contains(wireA.Id) ?? false) || _workbenchTrace.Contains(wireA.Id),
            _viewModel?.SelectedWire?.Id == wireB.Id || (_viewModel?.SelectedWireIds.Contains(wireB.Id) ?? false) || _workbenchTrace.Contains(wireB.Id)
        };
        var wireColors = new Brush[2];
        var wireTick   = new double[2];
        var wireIsWhite = new bool[2];
        var wireStripe = new Brush[2];
        for (int w = 0; w < 2; w++)
        {
            double wavePhase = w * Math.PI; // Wire A and B in opposite phase
            var waypointsRef = w == 0 ? wpA : wpB;

            // Wire thickness: matching DrawWire (single-conductor) weighting
            wireColors[w] = isSelectedPair[w] ? GetCachedBrush(91, 155, 213) : GetCachedBrush(ColorFromHex(wireAArray[w].Color));
            wireTick[w]   = isSelectedPair[w] ? 4.25 : 2.75;
            wireIsWhite[w] = IsLightWireColor(wireAArray[w].Color);
            // Selected wires get a fixed highlight colour and no stripe.
            wireStripe[w]  = !string.IsNullOrEmpty(wireAArray[w].StripeColor) && !isSelectedPair[w]
                ? GetCachedBrush(ColorFromHex(wireAArray[w].StripeColor!))
                : null;

            // First pass: build per-sample twisted offset
            var rawOffsets = new List<(Point pt, double s, double rawX, double rawY)>();
            for (int s = 0; s < numSamples; s++)
            {
                double pathS = arcLen[s];

                // Wave direction: from the center curve around this sample.
                int w0 = Math.Min(10, (numSamples / 4));
                int idx0 = Math.Max(0, s - w0);
                int idx1 = Math.Min(numSamples - 1, s + w0);
                double waveTangentX = wp[idx1].X - wp[idx0].X;
                double waveTangentY = wp[idx1].Y - wp[idx0].Y;
                double ltLen = Math.Sqrt(waveTangentX * waveTangentX + waveTangentY * waveTangentY);
                // Coincident window ends would divide by zero; fall back to a horizontal
                // direction.
                if (ltLen < 0.001) { waveTangentX = 1; waveTangentY = 0; ltLen = 1; }
                waveTangentX /= ltLen; waveTangentY /= ltLen;

                // Perpendicular to the wave direction.
                double perpY  = -waveTangentY;
                double perpX  =  waveTangentX;

                double sin = Math.Sin(2 * Math.PI * pathS / twistHalfWave + wavePhase);
                double offset = twistAmp * sin;

                // The offset vector is (-tangentY, tangentX) × offset, the tangent turned 90°.
                // Phase π for B negates it, so A and B mirror each other across the centre.
                double newX = wp[s].X + perpY * offset;
                double newY = wp[s].Y + perpX * offset;
                rawOffsets.Add((new Point(newX, newY), pathS, newX, newY));
            }

            // Second pass: apply blend factor at DC seals.
            double[] scales = new double[numSamples];
            for (int s = 0; s < numSamples; s++)
            {
                double pathS = arcLen[s];
                if (pathS < blendDist)
                {
                    double blend = pathS / blendDist;
                    // Smoothstep 3b² − 2b³ gives 0 at the end, 1 at blendDist and zero slope at
                    // both. Example: b = 0.25 gives 0.15625. blendDist is at most 8% of the
                    // length, so the start and end ranges never overlap.
                    scales[s] = blend * blend * (3 - 2 * blend);
                }
                else if (pathS > centerLen - blendDist)
                {
                    double blend = (centerLen - pathS) / blendDist;
                    scales[s] = blend * blend * (3 - 2 * blend);
                }
                else scales[s] = 1.0;
            }

            var pts = new List<(Point point, double pathS)>(numSamples);
            for (int s = 0; s < numSamples; s++)
            {
                var pt = rawOffsets[s].pt;
                double scale = scales[s];
                // Blend runs from the wire's own sample to its twisted point, not from the centre.
                // At scale 0 each conductor sits on its real endpoint; at scale 1 it follows the
                // twist.
                double bx = waypointsRef[s].X + (pt.X - waypointsRef[s].X) * scale;
                double by = waypointsRef[s].Y + (pt.Y - waypointsRef[s].Y) * scale;
                // s is the centre's arc length, not the wire's own, so both wires split and blend
                // at the same positions.
                pts.Add((new Point(bx, by), rawOffsets[s].s));
            }

            (w == 0 ? twistedPointsA : twistedPointsB).AddRange(pts);
        }

        // --- Split into alternating passes at half-wave boundaries ---
        // The Tag of each polyline is the real source wire so hit-testing and selection
        // still work, and a separate stripe overlay is drawn if the wire has a stripe
        // color. The stripe uses the same points, so it stays aligned with the conductor.
        var splitsA = SplitAtHalfWaves(twistedPointsA, twistSealSpacing);
        var splitsB = SplitAtHalfWaves(twistedPointsB, twistSealSpacing);
        int numSplits = Math.Max(splitsA.Count, splitsB.Count);

        // Overlap margin: the thicker conductor plus 4. Example: 4.25 and 2.75 give 8.25.
        double caseExt = Math.Max(wireTick[0], wireTick[1]) + 4; // Extend bleed by +4px
        var extA = SplitAtHalfWavesExtended(twistedPointsA, twistSealSpacing, caseExt);
        var extB = SplitAtHalfWavesExtended(twistedPointsB, twistSealSpacing, caseExt);
        int numExt = Math.Max(extA.Count, extB.Count);

        for (int split = 0; split < numSplits; split++)
        {
            // Each wire is drawn in only half of its chunks here: B on even chunks, A on odd. The
            // extended pass below draws the other half with the opposite parity. Because later
            // children paint on top, the wire drawn there is the one on top in that half-wave, so
            // the top conductor alternates at every crossing.
            int w = split % 2 == 0 ? 1 : 0; // even splits = Wire B, odd = Wire A
            var splits = w == 0 ? splitsA : splitsB;
            if (split >= splits.Count || splits[split].Count < 2) continue;
            // Build the polyline points list
            var pts = new PointCollection(splits[split].Select(pp => pp.point));

            EmitTwistedPairPolyline(pts, wireColors[w], wireTick[w], wireAArray[w], wireIsWhite[w]);
            
            // Stripe overlay opts out of hit testing (IsHitTestVisible=false) so wire
            // selection / right-click still come from the EmitTwistedPairPolyline core.
            if (wireStripe[w] != null)
            {
                EmitStripeOverlay(pts, wireStripe[w]!, wireTick[w], wireAArray[w].Color);
            }
        }

        for (int ext = 0; ext < numExt; ext++)
        {
            // Opposite parity to the first pass (even = A, odd = B), so every chunk of each wire
            // is drawn exactly once across the two passes. These chunks overlap their neighbours
            // by caseExt and land on top, which produces the over/under weave.
            int w = ext % 2 != 0 ? 1 : 0;
            var exts = w == 0 ? extA : extB;
            if (ext >= exts.Count || exts[ext].Count < 2) continue;
            var pts = new PointCollection(exts[ext].Select(pp => pp.point));

            EmitTwistedPairPolyline(pts, wireColors[w], wireTick[w], wireAArray[w], wireIsWhite[w]);

            if (wireStripe[w] != null)
            {
                EmitStripeOverlay(pts, wireStripe[w]!, wireTick[w], wireAArray[w].Color);
            }
        }

        // --- Redraw each wire's blended start and end regions on top ---
        for (int cap = 0; cap < 2; cap++)
        {
            var capSource = cap == 0 ? twistedPointsA : twistedPointsB;
            // Redrawn last so neither pass can leave the other wire painted over the parts where
            // the conductors fan out to their endpoints. B's caps are drawn after A's and win any
            // overlap.
            var capPts = capSource.Where(p => p.s <= blendDist).ToList();
            if (capPts.Count >= 2)
            {
                var pts = new PointCollection(capPts.Select(p => p.pt));
                EmitTwistedPairPolyline(pts, wireColors[cap], wireTick[cap], wireAArray[cap], wireIsWhite[cap]);
                if (wireStripe[cap] != null) EmitStripeOverlay(pts, wireStripe[cap]!, wireTick[cap], wireAArray[cap].Color);
            }
            
            // End region of the same wire
            capPts = capSource.Where(p => p.s >= centerLen - blendDist).ToList();
            if (capPts.Count >= 2)
            {
                var pts = new PointCollection(capPts.Select(p => p.pt));
                EmitTwistedPairPolyline(pts, wireColors[cap], wireTick[cap], wireAArray[cap], wireIsWhite[cap]);
                if (wireStripe[cap] != null) EmitStripeOverlay(pts, wireStripe[cap]!, wireTick[cap], wireAArray[cap].Color);
            }
        }

        // --- Wire labels ---
        if (_showWireLabels)
        {
            for (int w = 0; w < 2; w++)
            {
                foreach (var label in wireAArray[w].Labels)
                {
                    if (label.IsVisible)
                    {
                        DrawWireLabel(wireAArray[w], label);
                    }
                }
            }
        }

        // --- Group label ---
        DrawTwistedPairLabel(wireA, group);
    }

    /// <summary>
    /// Splits a sampled polyline into chunks that each occupy one half-wave.
    /// The point that crosses a boundary is added to both neighbouring chunks
    /// so consecutive chunks join up.
    /// </summary>
    internal static List<List<(T point, double s)>> SplitAtHalfWaves<T>(List<(T point, double s)> points, double halfWave)
    {
        var result = new List<List<(T point, double s)>>();
        if (points.Count == 0) return result;
        if (halfWave <= 0.001)
        {
            // A zero half-wave yields one chunk holding every point, whereas the extended variant
            // returns no chunks.
            result.Add(new List<(T point, double s)>(points));
            return result;
        }

        List<(T point, double s)> GetSegment(int index)
        {
            while (result.Count <= index) result.Add(new List<(T point, double s)>());
            return result[index];
        }

        int lastIdx = -1;
        foreach (var pt in points)
        {
            // Assumes s never decreases along the list. If one step jumps more than one half-wave,
            // the skipped chunks stay empty and callers skip lists under two points.
            int idx = (int)(pt.s / halfWave);
            if (lastIdx >= 0 && idx > lastIdx)
            {
                // Crossed a boundary: also end the previous chunk on this point.
                var prev = GetSegment(lastIdx);
                // Example with halfWave 15: points at s = 14 and 16 put 16 both at the end of
                // chunk 0 and at the start of chunk 1.
                prev.Add(pt);
            }
            var seg = GetSegment(idx);
            seg.Add(pt);
            lastIdx = idx;
        }
        return result;
    }

    /// <summary>
    /// Splits twisted points at half-wave boundaries with extended ranges.
    /// Instead of splitting exactly at s=halfWave, splits at s=halfWave±margin,
    /// so neighbouring chunks overlap.
    /// </summary>
    internal static List<List<(T point, double s)>> SplitAtHalfWavesExtended<T>(List<(T point, double s)> points, double halfWave, double margin)
    {
        var result = new List<List<(T point, double s)>>();
        if (points.Count == 0 || halfWave < 0.001) return result;
        
        double maxS = points[^1].s;
        // Example: maxS 100, halfWave 15, margin 6.75 gives 7 chunks; chunk 2 covers s
        // 23.25..51.75.
        int numChunks = Math.Max(1, (int)Math.Ceiling(maxS / halfWave));

        // Two-pointer: both startS and endS only advance as chunkIdx increments,
        // so the start position never moves backwards.
        int pos = 0;
        for (int chunkIdx = 0; chunkIdx < numChunks; chunkIdx++)
        {
            // startS grows with chunkIdx and points are sorted by s, so pos never needs to move
            // back.
            double startS = Math.Max(0, chunkIdx * halfWave - margin);
            double endS = Math.Min(maxS, (chunkIdx + 1) * halfWave + margin);

            while (pos < points.Count && points[pos].s < startS) pos++;

            var chunk = new List<(T point, double s)>();
            for (int j = pos; j < points.Count && points[j].s <= endS; j++)
                chunk.Add(points[j]);

            result.Add(chunk);
        }
        return result;
    }

    /// <summary>
    /// Emits a thin overlay polyline painted with the wire's stripe color, on the same
    /// points as the core. Its thickness comes from <see cref="StripeCoreWidth"/>.
    ///
    /// Hit testing is disabled (IsHitTestVisible=false) so the conductor polyline
    /// handles selection/right-click.
    /// </summary>
    private void EmitStripeOverlay(PointCollection points, Brush stripeColor, double wireThickness, string? baseColorHex = null)
    {
        double coreWidth = StripeCoreWidth(baseColorHex, wireThickness);

        var stripe = new Polyline
        {
            Stroke          = stripeColor,
            StrokeThickness = coreWidth,
            StrokeLineJoin  = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap   = PenLineCap.Round,
            Points          = points,
            IsHitTestVisible= false
        };
        WiresLayer.Children.Add(stripe);
    }

    /// <summary>Stripe thickness for a wire of the given base color and thickness.</summary>
    private static double StripeCoreWidth(string? baseColorHex, double wireThickness)
    {
        bool isDark = false;
        try
        {
            var hex = baseColorHex ?? "#000000";
            var c = ColorFromHex(hex);
            // Luma weights 0.299/0.587/0.114 give 0..1. A null colour counts as black, and a
            // colour that fails to parse counts as not dark.
            double lum = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
            isDark = lum < 0.2;
        }
        catch { }
        // ~1/3 of the core thickness for most wires; a thinner line for dark ones.
        double ratio = isDark ? 0.14 : 0.30;
        // Example: 2.75 gives 0.825 for a light wire; 2.75 × 0.14 = 0.385 is raised to the 0.4
        // floor.
        return Math.Max(0.4, wireThickness * ratio);
    }

    private Point[] SamplePathUniform(List<Models.Point2D> waypoints, int numSamples)
    {
        var result = new Point[numSamples];
        // Degenerate input repeats the first waypoint for every sample.
        if (numSamples < 2 || waypoints.Count < 2)
        {
            var wp = waypoints[0];
            for (int i = 0; i < numSamples; i++) result[i] = new Point(wp.X, wp.Y);
            return result;
        }
        
        var cumX = new double[waypoints.Count];
        for (int j = 1; j < waypoints.Count; j++)
        {
            double dx = waypoints[j].X - waypoints[j-1].X;
            double dy = waypoints[j].Y - waypoints[j-1].Y;
            cumX[j] = cumX[j-1] + Math.Sqrt(dx*dx + dy*dy);
        }
        double totalLen = cumX[waypoints.Count - 1];
        if (totalLen < 0.001)
        {
            var wp = waypoints[0];
            for (int i = 0; i < numSamples; i++) result[i] = new Point(wp.X, wp.Y);
            return result;
        }
        
        int seg = 0;
        for (int i = 0; i < numSamples; i++)
        {
            // Samples include both ends and are evenly spaced by length. Example: length 100, 5
            // samples gives s = 0, 25, 50, 75, 100.
            double targetS = (double)i / (numSamples - 1) * totalLen;
            while (seg < waypoints.Count - 2 && cumX[seg+1] < targetS) seg++;
            double segLen = cumX[seg+1] - cumX[seg];
            double t = segLen > 0.001 ? (targetS - cumX[seg]) / segLen : 0;
            // Guards against rounding pushing t slightly outside the segment.
            t = Math.Clamp(t, 0, 1);
            result[i] = new Point(
                waypoints[seg].X + (waypoints[seg+1].X - waypoints[seg].X) * t,
                waypoints[seg].Y + (waypoints[seg+1].Y - waypoints[seg].Y) * t);
        }
        return result;
    }

    private void EmitTwistedPairPolyline(
        PointCollection points,
        Brush color,
        double thickness,
        WireConnection wire,
        bool isWhiteWire)
    {
        // Black under-stroke, 2px wider than the core.
        var underStroke = new Polyline
        {
            Stroke            = Brushes.Black,
            StrokeThickness  = thickness + 2,
            StrokeLineJoin    = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Flat,
            StrokeEndLineCap   = PenLineCap.Flat,
            Points            = points,
            IsHitTestVisible  = false,
            Tag               = wire
        };
        WiresLayer.Children.Add(underStroke);

        // Colored wire core on top of the under-stroke, so the black case
        // is visible on both sides.
        var colorWire = new Polyline
        {
            Stroke            = color,
            StrokeThickness  = thickness,
            StrokeLineJoin    = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Flat,
            StrokeEndLineCap   = PenLineCap.Flat,
            Points            = points,
            Tag               = wire
        };
        // Only the core takes mouse input; its Tag is the real wire for selection.
        colorWire.MouseDown += Wire_MouseDown;
        colorWire.ContextMenuOpening += (s, e) =>
        {
            var pt = Mouse.GetPosition(DrawingCanvas);
            var mmPt = new Models.Point2D(pt.X, pt.Y);
            // Hit radii 24 for a segment and 12 for a waypoint, in canvas coordinates.
            var segHit = _viewModel?.HitTestWireWithSegment(mmPt, 24);
            var wpHit = _viewModel?.FindWaypointAtPosition(mmPt, 12);
            var menu = CreateWireContextMenu(wire, segHit?.Item2, wpHit?.Item2);
            if (menu == null || menu.Items.Count == 0)
            {
                // Handling the event stops an empty menu from showing.
                e.Handled = true;
                return;
            }
            colorWire.ContextMenu = menu;
        };
        // Placeholder only; every opening replaces it with a menu built for the clicked point.
        colorWire.ContextMenu = new ContextMenu();
        WiresLayer.Children.Add(colorWire);
    }

    private double ComputePathLength(List<Models.Point2D> waypoints)
    {
        double len = 0;
        for (int i = 0; i < waypoints.Count - 1; i++)
        {
            double dx = waypoints[i + 1].X - waypoints[i].X;
            double dy = waypoints[i + 1].Y - waypoints[i].Y;
            len += Math.Sqrt(dx * dx + dy * dy);
        }
        return len;
    }

    private void DrawTwistedPairLabel(WireConnection wire, TwistedPairGroup group)
    {
        if (string.IsNullOrEmpty(group.Designator)) return;

        // Find the longest segment to place the shared label
        int bestSeg = 0;
        double bestSegLen = 0;
        // Strictly longer wins, so ties keep the earliest segment.
        for (int i = 0; i < wire.Waypoints.Count - 1; i++)
        {
            double dx = wire.Waypoints[i + 1].X - wire.Waypoints[i].X;
            double dy = wire.Waypoints[i + 1].Y - wire.Waypoints[i].Y;
            double segLen = Math.Sqrt(dx * dx + dy * dy);
            if (segLen > bestSegLen)
            {
                bestSegLen = segLen;
                bestSeg = i;
            }
        }
        var a = wire.Waypoints[bestSeg];
        var b = wire.Waypoints[bestSeg + 1];
        double midX = (a.X + b.X) / 2 + group.LabelOffset.X;
        // Label centre is 18 units above the segment midpoint plus the user offset.
        // MoveTwistedPairLabelVisual must repeat this exactly or the label jumps on redraw.
        double midY = (a.Y + b.Y) / 2 + group.LabelOffset.Y - 18;

        var textBlock = new CanvasText
        {
            Text = group.Designator,
            FontSize = 10.0,
            FontFamily = FontCache.Get("Ubuntu Mono"),
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.Black
        };

        // Wrap in a transparent Border so the whole area is draggable/clickable
        var border = new Border
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 1, 4, 1),
            Child = textBlock,
            Tag = group,
            Cursor = Cursors.SizeAll
        };

        // Measure so the text center stays at (midX, midY)
        border.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Measured before it is in the tree so DesiredSize exists for centring.
        double textW = border.DesiredSize.Width;
        double textH = border.DesiredSize.Height;
        Canvas.SetLeft(border, midX - textW / 2);
        Canvas.SetTop(border, midY - textH / 2);

        AttachLazyContextMenu(border, () => CreateTwistedPairContextMenu(group));

        // Drag support: move entire pair together as one unit (drag this single label)
        border.MouseDown += (s, e) =>
        {
            // Starts a drag only when none is running. The start point and original offset are
            // kept so the new offset can be taken relative to them.
            if (e.LeftButton == MouseButtonState.Pressed && !_isDraggingTwistedPairLabel)
            {
                _isDraggingTwistedPairLabel = true;
                _dragTwistedPairGroup = group;
                _twistedPairLabelDragStart = e.GetPosition(DrawingCanvas);
                _twistedPairLabelOriginalOffset = group.LabelOffset;
                _labelDragUndoPending = true;
                // Capture goes to the canvas so moves outside the small label still arrive.
                DrawingCanvas.CaptureMouse();
                e.Handled = true;
            }
        };

        WireLabelsLayer.Children.Add(border);
    }

    /// <summary>
    /// Moves the twisted pair label visual in the Canvas to match the current LabelOffset
    /// </summary>
    private void MoveTwistedPairLabelVisual(TwistedPairGroup group)
    {
        // Find the existing element in WireLabelsLayer whose Tag is the group
        foreach (var child in WireLabelsLayer.Children)
        {
            if (child is not FrameworkElement border || border.Tag != group) continue;

            // Compute the same canvas midpoint used for labeling to find the desired text CENTER
            var wire = group.WireIds
                .Select(id => _viewModel?.Wires.FirstOrDefault(w => w.Id == id))
                .FirstOrDefault(x => x != null && x.Waypoints.Count >= 2);
            // With no drawable wire the label keeps its position.
            if (wire == null) return;

            int bestSeg = 0; double bestSegLen = 0;
            for (int i = 0; i < wire.Waypoints.Count - 1; i++)
            {
                double dx = wire.Waypoints[i + 1].X - wire.Waypoints[i].X;
                double dy = wire.Waypoints[i + 1].Y - wire.Waypoints[i].Y;
                double segLen = Math.Sqrt(dx * dx + dy * dy);
                if (segLen > bestSegLen) { bestSegLen = segLen; bestSeg = i; }
            }
            var a = wire.Waypoints[bestSeg];
            var b = wire.Waypoints[bestSeg + 1];

            // Measure first so DesiredSize is accurate for the current text
            border.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double textW = border.DesiredSize.Width;
            double textH = border.DesiredSize.Height;

            // Exact target text CENTER
            double targetCenterX = (a.X + b.X) / 2 + group.LabelOffset.X;
            double targetCenterY = (a.Y + b.Y) / 2 + group.LabelOffset.Y - 18;

            // Canvas.SetLeft/Top anchors at the TOP-LEFT corner
            Canvas.SetLeft(border, targetCenterX - textW / 2);
            Canvas.SetTop(border, targetCenterY - textH / 2);
            return;
        }
    }

    /// <summary>
    /// Finds the highlight visual for a wire label (if it exists)
    /// </summary>
    private FrameworkElement? FindWireLabelHighlight(WireLabel label)
    {
        foreach (var child in WireLabelsLayer.Children)
        {
            if (child is not Rectangle rect) continue;
            if (rect.Tag is not WireLabelTag tag) continue;

            // Match by label ID
            if (tag.Label?.Id == label.Id) return rect;
        }

        return null;
    }

    /// <summary>
    /// Returns (segmentIndex, [0..1]) of the point on the wire closest to target
    /// </summary>
    private static (int segIndex, double t) FindClosestPointOnWire(WireConnection wire, Point target, double endPadPx = 6)
    {
        int bestSeg = -1;
        double bestT = 0;
        double bestDistSq = double.MaxValue;

        for (int i = 0; i < wire.Waypoints.Count - 1; i++)
        {
            var a = wire.Waypoints[i];
            var b = wire.Waypoints[i + 1];
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double lenSq = dx * dx + dy * dy;
            // Zero-length segments are skipped. With none usable the result is (-1, 0).
            if (lenSq <= 0) continue;

            double t = ((target.X - a.X) * dx + (target.Y - a.Y) * dy) / lenSq;
            // Keeps the result endPadPx away from each end, but never past 0.45, so the range
            // never empties. Example: length 40 gives t in 0.15..0.85; length 10 gives 0.45..0.55.
            double minT = Math.Min(0.45, endPadPx / Math.Sqrt(lenSq));
            t = Math.Clamp(t, minT, 1.0 - minT);
            double px = a.X + dx * t;
            double py = a.Y + dy * t;
            double distSq = (target.X - px) * (target.X - px) + (target.Y - py) * (target.Y - py);

            if (distSq < bestDistSq)
            {
                bestDistSq = distSq;
                bestSeg = i;
                bestT = t;
            }
        }

        return (bestSeg, bestT);
    }
}
