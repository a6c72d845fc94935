/*
 * Renders parts of a schematic into a PDF page with PdfSharpCore: twisted-pair wire groups, wire
 * labels, splices and component symbols. The twisted-pair routine resamples two wires to the same
 * number of points and averages them into a center path. It offsets each wire sideways along that
 * path as mirrored sine waves, eases them back onto their real routes near both ends, then draws
 * alternating half-wave chunks in a fixed order so the wires look woven. DrawSymbol draws a
 * template or built-in shape plus pins inside a saved, rotated graphics state, restores it, then
 * places the text labels. DrawPolyline is the shared stroke helper, and it sets round caps on
 * whatever pen it is given.
 */
using Newtonsoft.Json;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;
using IxdeLor.Helpers;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// PDF Export Service - Exports schematic/wiring diagrams to PDF format
/// </summary>
public partial class PdfExportService
{
    /// <summary>
    /// Only the first two usable wires of the group are drawn; any further wire ids are ignored.
    /// </summary>
    private void DrawTwistedPairGroup(XGraphics gfx, TwistedPairGroup group, SchematicData schematic)
    {
        // Ids with no matching wire and wires with fewer than two waypoints are dropped, and
        // WireIds order is kept; if several wires share an id, FirstOrDefault picks the first.
        var wires = group.WireIds
            .Select(id => schematic.Wires.FirstOrDefault(w => w.Id == id))
            .Where(w => w != null && w.Waypoints.Count >= 2)
            .ToList();

        // With fewer than two usable wires nothing is drawn, not even wire labels or the group
        // designator.
        if (wires.Count < 2) return;

        var wire0 = wires[0]!;
        var wire1 = wires[1]!;

        // Sums the straight segment lengths of a polyline, e.g. (0,0),(3,4),(3,10) gives 5 + 6 =
        // 11.
        double ComputeLen(List<Point2D> wps)
        {
            double len = 0;
            for (int i = 0; i < wps.Count - 1; i++)
            {
                double dx = wps[i + 1].X - wps[i].X;
                double dy = wps[i + 1].Y - wps[i].Y;
                len += Math.Sqrt(dx * dx + dy * dy);
            }
            return len;
        }

        // The pitch is held at 20 units or more; halfWave is the spacing between crossings, e.g.
        // pitch 30 gives 15.
        var twistPitch = Math.Max(20, group.TwistPitch);
        var halfWave = twistPitch / 2.0;
        double wireThickness = 4;

        double maxLen = Math.Max(ComputeLen(wire0.Waypoints), ComputeLen(wire1.Waypoints));
        // About one sample per unit of the longer wire, never fewer than 200, e.g. a length of
        // 350.7 gives 350 samples.
        int numSamples = Math.Max(200, (int)(maxLen / 1.0));

        // Places numSamples points at equal fractions of a wire's own length, walking the segments
        // from the start for every sample. Both wires get the same count, so index s on one wire
        // pairs with index s on the other even when their lengths differ.
        XPoint[] SampleWire(List<Point2D> wps)
        {
            var result = new XPoint[numSamples];
            double total = ComputeLen(wps);
            for (int s = 0; s < numSamples; s++)
            {
                // Runs from 0 to the full length inclusive; numSamples is at least 200, so the
                // divisor is never zero.
                double target = (s / (double)(numSamples - 1)) * total;
                double acc = 0;
                for (int i = 0; i < wps.Count - 1; i++)
                {
                    double dx = wps[i + 1].X - wps[i].X;
                    double dy = wps[i + 1].Y - wps[i].Y;
                    double segLen = Math.Sqrt(dx * dx + dy * dy);
                    // The last-segment test catches round-off where target ends slightly past the
                    // summed length, so the final sample still lands on the last segment.
                    if (acc + segLen >= target || i == wps.Count - 2)
                    {
                        // Zero-length segments use frac 0 to avoid dividing by zero; the clamp
                        // keeps the point on the segment.
                        double frac = segLen > 0.0001 ? (target - acc) / segLen : 0.0;
                        frac = Math.Max(0, Math.Min(1, frac));
                        result[s] = new XPoint(
                            wps[i].X + dx * frac,
                            wps[i].Y + dy * frac);
                        break;
                    }
                    acc += segLen;
                }
            }
            return result;
        }

        var endpoints0 = SampleWire(wire0.Waypoints);
        var endpoints1 = SampleWire(wire1.Waypoints);

        // Squared distance is enough here because it is only compared, never shown.
        double EndDistSq(XPoint a, XPoint b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return dx * dx + dy * dy;
        }

        // sum_a pairs start with start and end with end; sum_b pairs them crosswise. For wire0
        // (0,0)→(100,0) and wire1 (100,10)→(0,10), sum_a = 2·(100²+10²) = 20200 and sum_b =
        // 10²+10² = 200, so wire1's samples are reversed to run the same way as wire0's.
        var sum_a = EndDistSq(endpoints0[0], endpoints1[0]) + EndDistSq(endpoints0[numSamples - 1], endpoints1[numSamples - 1]);
        var sum_b = EndDistSq(endpoints0[0], endpoints1[numSamples - 1]) + EndDistSq(endpoints0[numSamples - 1], endpoints1[0]);
        if (sum_b < sum_a)
        {
            Array.Reverse(endpoints1);
        }

        // A zero or negative TwistAmplitude falls back to 8 units.
        double amp = group.TwistAmplitude > 0 ? group.TwistAmplitude : 8.0;

        // centerPath is the midpoint of each sample pair. arcLength is the running length along
        // it, starting from the zero that the new array already holds at index 0.
        var centerPath = new XPoint[numSamples];
        var arcLength = new double[numSamples];
        for (int s = 0; s < numSamples; s++)
        {
            centerPath[s] = new XPoint(
                (endpoints0[s].X + endpoints1[s].X) / 2.0,
                (endpoints0[s].Y + endpoints1[s].Y) / 2.0);
            if (s > 0)
            {
                double dx = centerPath[s].X - centerPath[s - 1].X;
                double dy = centerPath[s].Y - centerPath[s - 1].Y;
                arcLength[s] = arcLength[s - 1] + Math.Sqrt(dx * dx + dy * dy);
            }
        }

        double centerLen = arcLength[numSamples - 1];
        // A center path under 1 unit long ends the method with nothing drawn.
        if (centerLen < 1.0) return;

        // Length of the eased zone at each end: 8% of the center length, capped at 25, e.g. 200
        // gives 16 and 500 gives 25.
        double blendDist = Math.Min(25.0, centerLen * 0.08);

        var wireList = new[] { wire0, wire1 };
        var sineOffsets = new List<(XPoint Point, double ArcLen)>?[2];
        var wireColors = new XColor[2];
        var stripeColors = new XColor?[2];
        for (int w = 0; w < 2; w++)
        {
            var wire = wireList[w];
            // A phase of π negates the second wire's sine, so the two wires sit mirrored about the
            // center path and meet there every half-wave.
            double phaseOffset = w * Math.PI;
            var endpointWire = w == 0 ? endpoints0 : endpoints1;

            wireColors[w] = ParseColor(wire.Color);
            stripeColors[w] = string.IsNullOrEmpty(wire.StripeColor) ? null : ParseColor(wire.StripeColor);

            sineOffsets[w] = new List<(XPoint, double)>(numSamples);
            for (int s = 0; s < numSamples; s++)
            {
                double arcLen = arcLength[s];
                // numSamples is at least 200, so the window is always 10 samples each side,
                // clamped at the ends of the array.
                int tanWin = Math.Min(10, numSamples / 4);
                int tanLo = Math.Max(0, s - tanWin);
                int tanHi = Math.Min(numSamples - 1, s + tanWin);
                double tdx = centerPath[tanHi].X - centerPath[tanLo].X;
                double tdy = centerPath[tanHi].Y - centerPath[tanLo].Y;
                double tlen = Math.Sqrt(tdx * tdx + tdy * tdy);
                // A near-zero chord falls back to a horizontal tangent, giving a normal of (0,1).
                if (tlen < 0.001) { tdx = 1; tdy = 0; tlen = 1; }
                tdx /= tlen; tdy /= tlen;
                // The normal is the unit tangent turned 90 degrees, so the offset is always
                // perpendicular to the local path direction.
                double nx = -tdy, ny = tdx;

                // One full sine period per twistPitch of center length, crossing zero every
                // halfWave.
                double sinVal = Math.Sin((2 * Math.PI * arcLen / twistPitch) + phaseOffset);
                double sineOffset = amp * sinVal;
                double swappedX = centerPath[s].X + nx * sineOffset;
                double swappedY = centerPath[s].Y + ny * sineOffset;

                double blendFactor = 1.0;
                // Smoothstep 3t²−2t³ rises from 0 to 1 with zero slope at both ends, e.g. t = 0.25
                // gives 0.15625. At arc length 0 and at centerLen the factor is 0, so each wire
                // starts and ends on its own real sample.
                if (arcLen < blendDist)
                {
                    double t = arcLen / blendDist;
                    blendFactor = t * t * (3 - 2 * t);
                }
                else if (arcLen > centerLen - blendDist)
                {
                    double t = (centerLen - arcLen) / blendDist;
                    blendFactor = t * t * (3 - 2 * t);
                }

                // Linear blend from the wire's own sampled position toward its twisted position.
                double blendedX = endpointWire[s].X + (swappedX - endpointWire[s].X) * blendFactor;
                double blendedY = endpointWire[s].Y + (swappedY - endpointWire[s].Y) * blendFactor;

                // Each point keeps its arc length; the splitting calls and the end-zone filters
                // below both select points by it.
                sineOffsets[w]!.Add((new XPoint(blendedX, blendedY), arcLen));
            }
        }

        // Chunks of one half-wave each (the wires cross at every half-wave), then the same chunks
        // widened at both ends so each overlaps its neighbours, as the canvas splits them.
        var stripeSegments0 = Views.SchematicCanvas.SplitAtHalfWaves(sineOffsets[0]!, halfWave);
        var stripeSegments1 = Views.SchematicCanvas.SplitAtHalfWaves(sineOffsets[1]!, halfWave);

        int maxSegments = Math.Max(stripeSegments0.Count, stripeSegments1.Count);

        // The overlap for the widened chunks is the outline width plus 2, i.e. 8 units.
        double solidIndicatorThickness = wireThickness + 4.0;
        var stripeParts0 = Views.SchematicCanvas.SplitAtHalfWavesExtended(sineOffsets[0]!, halfWave, solidIndicatorThickness);
        var stripeParts1 = Views.SchematicCanvas.SplitAtHalfWavesExtended(sineOffsets[1]!, halfWave, solidIndicatorThickness);
        int maxStripeParts = Math.Max(stripeParts0.Count, stripeParts1.Count);

        // First pass: even chunks come from wire 1 and odd chunks from wire 0. Each chunk gets a
        // black pen 2 units wider than the colour pen, giving a 1-unit outline, then the wire
        // colour, then an optional stripe at 40% width (at least 1).
        for (int seg = 0; seg < maxSegments; seg++)
        {
            int wireIdx = seg % 2 == 0 ? 1 : 0;
            var wireSegs = wireIdx == 0 ? stripeSegments0 : stripeSegments1;
            if (seg < wireSegs.Count && wireSegs[seg].Count >= 2)
            {
                var polySen = new XPen(XColors.Black, wireThickness + 2) { LineJoin = XLineJoin.Round };
                DrawPolyline(gfx, wireSegs[seg], polySen);
                var polyPath = new XPen(wireColors[wireIdx], wireThickness) { LineJoin = XLineJoin.Round };
                DrawPolyline(gfx, wireSegs[seg], polyPath);
                if (stripeColors[wireIdx] is { } stripeCol)
                {
                    var stripePen = new XPen(stripeCol, Math.Max(1.0, wireThickness * 0.4)) { LineJoin = XLineJoin.Round };
                    DrawPolyline(gfx, wireSegs[seg], stripePen);
                }
            }
        }

        // Second pass uses the opposite parity (even chunks from wire 0, odd from wire 1) on the
        // widened parts, drawn after the first pass so they sit on top where the chunks overlap.
        for (int seg = 0; seg < maxStripeParts; seg++)
        {
            int partIdx = seg % 2 != 0 ? 1 : 0;
            var partSegs = partIdx == 0 ? stripeParts0 : stripeParts1;
            if (seg < partSegs.Count && partSegs[seg].Count >= 2)
            {
                var polySen = new XPen(XColors.Black, wireThickness + 2) { LineJoin = XLineJoin.Round };
                DrawPolyline(gfx, partSegs[seg], polySen);
                var polyPath = new XPen(wireColors[partIdx], wireThickness) { LineJoin = XLineJoin.Round };
                DrawPolyline(gfx, partSegs[seg], polyPath);
                if (stripeColors[partIdx] is { } stripeCol)
                {
                    var stripePen = new XPen(stripeCol, Math.Max(1.0, wireThickness * 0.4)) { LineJoin = XLineJoin.Round };
                    DrawPolyline(gfx, partSegs[seg], stripePen);
                }
            }
        }

        // Redraws both eased end zones last so the real wire ends lie over all twist chunks; wire
        // 1 is drawn after wire 0 and therefore on top of it.
        for (int w = 0; w < 2; w++)
        {
            var offsets = sineOffsets[w]!;

            // Short pairs can leave fewer than two points in a zone, and then that zone is
            // skipped.
            var startSolid = offsets.Where(o => o.ArcLen < blendDist).ToList();
            if (startSolid.Count >= 2)
            {
                var polySen = new XPen(XColors.Black, wireThickness + 2) { LineJoin = XLineJoin.Round };
                DrawPolyline(gfx, startSolid, polySen);
                var polyPath = new XPen(wireColors[w], wireThickness) { LineJoin = XLineJoin.Round };
                DrawPolyline(gfx, startSolid, polyPath);
                if (stripeColors[w] is { } stripeCol)
                {
                    var stripePen = new XPen(stripeCol, Math.Max(1.0, wireThickness * 0.4)) { LineJoin = XLineJoin.Round };
                    DrawPolyline(gfx, startSolid, stripePen);
                }
            }

            var endSolid = offsets.Where(o => o.ArcLen > centerLen - blendDist).ToList();
            if (endSolid.Count >= 2)
            {
                var polySen = new XPen(XColors.Black, wireThickness + 2) { LineJoin = XLineJoin.Round };
                DrawPolyline(gfx, endSolid, polySen);
                var polyPath = new XPen(wireColors[w], wireThickness) { LineJoin = XLineJoin.Round };
                DrawPolyline(gfx, endSolid, polyPath);
                if (stripeColors[w] is { } stripeCol)
                {
                    var stripePen = new XPen(stripeCol, Math.Max(1.0, wireThickness * 0.4)) { LineJoin = XLineJoin.Round };
                    DrawPolyline(gfx, endSolid, stripePen);
                }
            }
        }

        // Labels are placed on each wire's own waypoints, not on the twisted path; hidden labels
        // are skipped.
        foreach (var wire in wireList)
        {
            foreach (var wireLabel in wire.Labels)
            {
                if (wireLabel.IsVisible)
                {
                    DrawWireLabel(gfx, wire, wireLabel);
                }
            }
        }

        // The designator sits at the midpoint of wire0's longest segment, raised 18 units plus
        // LabelOffset and centered horizontally. The strict > keeps the first segment on ties.
        if (!string.IsNullOrEmpty(group.Designator))
        {
            int bestSeg = 0;
            double bestLen = 0;
            for (int i = 0; i < wire0.Waypoints.Count - 1; i++)
            {
                var pdx = wire0.Waypoints[i + 1].X - wire0.Waypoints[i].X;
                var pdy = wire0.Waypoints[i + 1].Y - wire0.Waypoints[i].Y;
                var sl = Math.Sqrt(pdx * pdx + pdy * pdy);
                if (sl > bestLen) { bestLen = sl; bestSeg = i; }
            }

            var labelA = wire0.Waypoints[bestSeg];
            var labelB = wire0.Waypoints[bestSeg + 1];
            var labelX = (labelA.X + labelB.X) / 2.0 + group.LabelOffset.X;
            var labelY = (labelA.Y + labelB.Y) / 2.0 + group.LabelOffset.Y - 18;
            var labelFont = CreateFont("Ubuntu Mono", 10, true, false);
            var labelSize = gfx.MeasureString(group.Designator, labelFont);
            gfx.DrawString(group.Designator, labelFont, XBrushes.Black,
                new XPoint(labelX - labelSize.Width / 2, labelY + labelSize.Height / 2));
        }
    }

    /// <summary>
    /// Sets round caps on the pen passed in and strokes only the points, ignoring the stored arc
    /// lengths.
    /// </summary>
    private static void DrawPolyline(XGraphics gfx, List<(XPoint Point, double ArcLen)> points, XPen pen)
    {
        pen.LineCap = XLineCap.Round;
        gfx.DrawLines(pen, points.Select(p => p.Point).ToArray());
    }

    /// <summary>
    /// Places the label at fraction PositionT along segment SegmentIndex; an index outside the
    /// wire's segments draws nothing.
    /// </summary>
    private void DrawWireLabel(XGraphics gfx, WireConnection wire, WireLabel label)
    {
        if (label.SegmentIndex < 0 || label.SegmentIndex >= wire.Waypoints.Count - 1)
        {
            return;
        }

        var startPts = wire.Waypoints[label.SegmentIndex];
        var endPts = wire.Waypoints[label.SegmentIndex + 1];

        var x = startPts.X + (endPts.X - startPts.X) * label.PositionT;
        var y = startPts.Y + (endPts.Y - startPts.Y) * label.PositionT;

        // The segment angle is folded into (−90, 90] so text never reads upside down, e.g. 180
        // becomes 0 and −90 becomes 90.
        var angleDeg = Math.Atan2(endPts.Y - startPts.Y, endPts.X - startPts.X) * 180.0 / Math.PI;
        if (angleDeg > 90) angleDeg -= 180;
        else if (angleDeg <= -90) angleDeg += 180;

        // The label's own Rotation is added after the fold.
        var effectiveAngle = angleDeg + label.Rotation;

        // The text comes from the resolver with the current colour code standard and the library's
        // attribute templates; an empty result draws nothing.
        string labelText = IxdeLor.Helpers.WireLabelResolver.GetDisplayText(wire, label, _currentOptions.ColorCodeStandard,
            ConnectorLibraryService.Instance.WireAttributeTemplates);
        if (string.IsNullOrEmpty(labelText))
        {
            return;
        }

        var font = CreateFont(label.FontFamily, label.FontSize);
        var textSize = gfx.MeasureString(labelText, font);

        bool isInline = label.DisplayMode == WireLabelDisplayMode.Inline;
        // The display offset depends on mode and text size; drawX and drawY become the top-left of
        // the text box.
        var displayOffset = WireLabelFrame.DisplayOffset(wire, label, textSize.Width, textSize.Height);
        var drawX = x + displayOffset.X;
        var drawY = y + displayOffset.Y;

        // Saving first keeps the rotation from leaking into later drawing; rotations of 0.5
        // degrees or less are skipped, and larger ones turn about the box center.
        var state = gfx.Save();
        if (Math.Abs(effectiveAngle) > 0.5)
        {
            var cx = drawX + textSize.Width / 2;
            var cy = drawY + textSize.Height / 2;
            gfx.RotateAtTransform(effectiveAngle, new XPoint(cx, cy));
        }

        // Inline labels get opaque white with 6 units of padding, other modes a translucent white
        // (alpha 0xDD) with 3 units; the box also reaches 1 unit above and below the text.
        XSolidBrush bgBrush = isInline ? XBrushes.White : new XSolidBrush(XColor.FromArgb(0xDD, 0xFF, 0xFF, 0xFF));
        double padding = isInline ? 6.0 : 3.0;
        gfx.DrawRectangle(bgBrush, drawX - padding, drawY - 1, textSize.Width + padding * 2, textSize.Height + 2);

        // DrawString at a point uses y as the baseline, so the baseline is set 80% of the text
        // height below the box top.
        double textBaseline = drawY + textSize.Height * 0.8;
        gfx.DrawString(labelText, font, XBrushes.Black, drawX, textBaseline);

        gfx.Restore(state);
    }

    /// <summary>
    /// Draws a filled black dot of radius 6 at the splice position, with the name below-right by
    /// LabelOffset; the +9 matches the 9-point font so the text sits under the offset point.
    /// </summary>
    private void DrawSplice(XGraphics gfx, SchematicSplice splice)
    {
        var x = splice.Position.X;
        var y = splice.Position.Y;
        var radius = 6.0;

        gfx.DrawEllipse(XBrushes.Black, x - radius, y - radius, radius * 2, radius * 2);

        if (!string.IsNullOrEmpty(splice.Name))
        {
            var font = CreateFont("Arial", 9);
            gfx.DrawString(splice.Name, font, XBrushes.Black,
                x + splice.LabelOffset.Width, y + splice.LabelOffset.Height + 9);
        }
    }

    /// <summary>
    /// Visual Loose End symbol: a small copper stub with a black tab on the left,
    /// drawn in its horizontal orientation with no downstream pins.
    /// </summary>
    private void DrawLooseEndSymbol(XGraphics gfx, double x, double y, double s, SymbolInstance symbol)
    {
        // Draws a black tab from x−14s to x−4s, a rounded copper body from x−4s to x+18s, and a
        // centre line from x to x+14s; the tab's corner radius stays 1.5 at every scale.
        var copper = new XSolidBrush(XColor.FromArgb(0xD8, 0x9A, 0x62));
        var copperPen = new XPen(XColor.FromArgb(0x8B, 0x5A, 0x2B), 1);

        gfx.DrawRoundedRectangle(new XPen(XColors.Black, 1), XBrushes.Black,
            x - 14 * s, y - 4 * s, 10 * s, 8 * s, 1.5 * 1, 1.5 * 1);
        gfx.DrawRoundedRectangle(copperPen, copper,
            x - 4 * s, y - 2.5 * s, 22 * s, 5 * s, 2.5 * s, 2.5 * s);
        gfx.DrawLine(copperPen, x, y, x + 14 * s, y);
    }

    private void DrawSymbol(XGraphics gfx, SymbolInstance symbol)
    {
        var x = symbol.Position.X;
        var y = symbol.Position.Y;
        var s = symbol.SymbolScale;
        // Everything until Restore, including the body and pins, is drawn in the frame rotated
        // about the symbol position; the labels after it are placed outside that rotation.
        var graphicsContainer = gfx.Save();

        if (symbol.Rotation != 0)
        {
            gfx.RotateAtTransform(symbol.Rotation, new XPoint(x, y));
        }

        // Prefer an authored/KiCad image template over the built-in vector
        // drawing. Relay recipes keep the existing detailed relay drawing.
        bool drewWithImage = false;
        // A relay recipe wins over image data. If the template cannot be resolved or has neither,
        // drawing falls through to the built-in shape for the symbol type. Only image templates
        // receive IsFlipped.
        if (symbol.TemplateId.HasValue)
        {
            var template = ResolveTemplate(symbol.TemplateId.Value);
            if (template != null)
            {
                if (template.RelayRecipe != null)
                {
                    DrawRelayTemplate(gfx, x, y, s, template.RelayRecipe);
                    drewWithImage = true;
                }
                else if (template.ImageData is { Length: > 0 })
                {
                    DrawImageTemplate(gfx, x, y, s, template, symbol.IsFlipped);
                    drewWithImage = true;
                }
            }
        }

        // Width-2 black pen shared by the built-in shapes that take a pen.
        var pen = new XPen(XColors.Black, 2);

        if (!drewWithImage)
        {
            switch (symbol.Type)
            {
            case SymbolType.Resistor:
                DrawResistor(gfx, x, y, s, pen);
                break;
            case SymbolType.Capacitor:
                DrawCapacitor(gfx, x, y, s, pen);
                break;
            case SymbolType.Inductor:
                DrawInductor(gfx, x, y, s, pen);
                break;
            case SymbolType.Fuse:
                DrawFuse(gfx, x, y, s, pen);
                break;
            case SymbolType.Diode:
                DrawDiode(gfx, x, y, s, pen, false);
                break;
            case SymbolType.LED:
                DrawDiode(gfx, x, y, s, pen, true);
                break;
            case SymbolType.Ground:
                DrawGround(gfx, x, y, s, pen);
                break;
            case SymbolType.Power:
                DrawPower(gfx, x, y, s, pen);
                break;
            case SymbolType.Battery:
                DrawBattery(gfx, x, y, s, pen);
                break;
            case SymbolType.TransistorNPN:
                DrawTransistor(gfx, x, y, s, pen, true);
                break;
            case SymbolType.TransistorPNP:
                DrawTransistor(gfx, x, y, s, pen, false);
                break;
            case SymbolType.MOSFET:
                DrawMOSFET(gfx, x, y, s, pen);
                break;
            case SymbolType.Switch:
                DrawSwitch(gfx, x, y, s, pen);
                break;
            case SymbolType.Pushbutton:
                DrawPushbutton(gfx, x, y, s, pen);
                break;
            case SymbolType.Relay:
                DrawRelay(gfx, x, y, s, pen);
                break;
            case SymbolType.Motor:
                DrawMotor(gfx, x, y, s, pen);
                break;
            case SymbolType.Solenoid:
                DrawSolenoid(gfx, x, y, s, pen);
                break;
            case SymbolType.Connector:
                DrawConnector(gfx, x, y, s, symbol);
                break;
            case SymbolType.Splice:
            case SymbolType.Junction:
                DrawSpliceSymbol(gfx, x, y, s);
                break;
            case SymbolType.TestPoint:
                DrawTestPoint(gfx, x, y, s, pen);
                break;
            case SymbolType.RingTerminal:
                DrawRingTerminal(gfx, x, y, s, pen, symbol);
                break;
            case SymbolType.LooseEnd:
                // Route nodes get no loose-end stub.
                if (KiCadSchematicImporter.IsRouteNode(symbol))
                    break;
                DrawLooseEndSymbol(gfx, x, y, s, symbol);
                break;
            case SymbolType.CustomBlock:
                DrawCustomBlock(gfx, x, y, s, symbol);
                break;
            // Types without a case of their own get the default symbol.
            default:
                DrawDefaultSymbol(gfx, x, y, s, pen);
                break;
            }
        }

        // Splices, junctions and route nodes get no pins; pin offsets are scaled by s from the
        // symbol origin and drawn in the rotated frame.
        if (symbol.Type != SymbolType.Splice && symbol.Type != SymbolType.Junction
            && !KiCadSchematicImporter.IsRouteNode(symbol))
        {
            foreach (var pin in symbol.Pins)
            {
                var pinX = x + pin.Position.X * s;
                var pinY = y + pin.Position.Y * s;
                DrawPin(gfx, pin, pinX, pinY, symbol);
            }
        }

        gfx.Restore(graphicsContainer);

        // Size is taken after the restore and only used to place labels above and below the
        // symbol.
        var size = GetPdfSymbolSize(symbol);

        if (symbol.Type == SymbolType.Connector || symbol.Type == SymbolType.CustomBlock)
        {
            // Gap between stacked value lines, e.g. LabelFontSize 8 gives 10, so three lines sit
            // at +0, +10 and +20.
            var layoutGapPdf = symbol.LabelFontSize + 2;
            var boxHalfHeight = size.Height / 2;

            if (!string.IsNullOrEmpty(symbol.Designator))
            {
                var desFont = CreateFont(symbol.LabelFontFamily, symbol.LabelFontSize, bold: true);
                var desSize = gfx.MeasureString(symbol.Designator, desFont);
                var desX = x + symbol.LabelOffset.X;
                // Above the box: half the box height plus half the text height plus 4 units,
                // shifted by LabelOffset.
                var desY = y - boxHalfHeight + symbol.LabelOffset.Y - desSize.Height / 2 - 4;
                DrawCenteredCounterRotatedLabel(gfx, symbol.Designator, desFont, desSize,
                    desX, desY, 0, 0, 0);
            }

            // Lines run in the order Value, FunctionLabel, CustomText; empty ones are skipped, so
            // the later lines move up.
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(symbol.Value))
            {
                lines.Add(symbol.Value);
            }
            if (!string.IsNullOrEmpty(symbol.FunctionLabel))
            {
                lines.Add(symbol.FunctionLabel);
            }
            if (!string.IsNullOrEmpty(symbol.CustomText))
            {
                lines.Add(symbol.CustomText);
            }

            for (int i = 0; i < lines.Count; i++)
            {
                var valFont = CreateFont(symbol.LabelFontFamily, symbol.LabelFontSize, bold: false);
                var valSize = gfx.MeasureString(lines[i], valFont);
                var valX = x + symbol.ValueOffset.X;
                var valY = y + boxHalfHeight + symbol.ValueOffset.Y + 4 + (i * layoutGapPdf) + valSize.Height / 2;
                DrawCenteredCounterRotatedLabel(gfx, lines[i], valFont, valSize,
                    valX, valY, 0, 0, 0);
            }

            // The manufacturer line is placed from ManufacturerLabelOffset alone, whatever the
            // number of value lines drawn above.
            if (symbol.ShowManufacturer && !string.IsNullOrEmpty(symbol.Manufacturer))
            {
                var mfgFont = CreateFont(symbol.LabelFontFamily, symbol.LabelFontSize, bold: false);
                var mfgSize = gfx.MeasureString(symbol.Manufacturer, mfgFont);
                var mfgPos = symbol.ManufacturerLabelOffset();
                var mfgX = x + mfgPos.X;
                var mfgY = y + boxHalfHeight + mfgPos.Y + 4 + mfgSize.Height / 2;
                DrawCenteredCounterRotatedLabel(gfx, symbol.Manufacturer, mfgFont, mfgSize,
                    mfgX, mfgY, 0, 0, 0);
            }
        }
        else
        {
            // For these types the designator goes centered below the symbol; for all other types
            // it goes 15 units left and 18 units above the symbol's top edge.
            bool isCenteredLabel = symbol.Type == SymbolType.Ground
                                   || symbol.Type == SymbolType.FiveVDC
                                   || symbol.Type == SymbolType.Splice
                                   || symbol.Type == SymbolType.Junction;

            if (!string.IsNullOrEmpty(symbol.Designator))
            {
                var desFont = CreateFont(symbol.LabelFontFamily, symbol.LabelFontSize, bold: true);
                double desX;
                double desY;

                if (isCenteredLabel)
                {
                    var desSize = gfx.MeasureString(symbol.Designator, desFont);
                    desX = symbol.LabelOffset.X - desSize.Width / 2;
                    desY = size.Height / 2 + symbol.LabelOffset.Y + 2;
                }
                else
                {
                    desX = symbol.LabelOffset.X - 15;
                    desY = -size.Height / 2 + symbol.LabelOffset.Y - 18;
                }
                DrawCounterRotatedLabel(gfx, symbol.Designator, desFont, x, y, desX, desY, symbol.Rotation);
            }

            // The value uses a font one point smaller than the designator and sits 4 units below
            // the symbol plus ValueOffset.
            if (!string.IsNullOrEmpty(symbol.Value))
            {
                var valFont = CreateFont(symbol.LabelFontFamily, symbol.LabelFontSize - 1, bold: false);
                var valX = symbol.ValueOffset.X - 15;
                var valY = size.Height / 2 + symbol.ValueOffset.Y + 4;
                DrawCounterRotatedLabel(gfx, symbol.Value, valFont, x, y, valX, valY, symbol.Rotation);
            }
        }

        // The connector image is drawn only when it is switched on and the symbol has a
        // ConnectorId.
        if (symbol.ShowConnectorImage && symbol.ConnectorId.HasValue)
        {
            TryDraw(() => DrawConnectorImage(gfx, symbol));
        }
    }

    /// <summary>
    /// Leads run from ±30s to ±20s with a zigzag peaking at ±8s between them, 60s wide in all,
    /// stroked as seven separate lines.
    /// </summary>
    private void DrawResistor(XGraphics gfx, double x, double y, double s, XPen pen)
    {
        var points = new[]
        {
            new XPoint(x - 30*s, y),
            new XPoint(x - 20*s, y),
            new XPoint(x - 15*s, y - 8*s),
            new XPoint(x - 5*s, y + 8*s),
            new XPoint(x + 5*s, y - 8*s),
            new XPoint(x + 15*s, y + 8*s),
            new XPoint(x + 20*s, y),
            new XPoint(x + 30*s, y)
        };

        for (int i = 0; i < points.Length - 1; i++)
        {
            gfx.DrawLine(pen, points[i], points[i + 1]);
        }
    }

    /// <summary>
    /// Two plates 10s apart, each 30s tall, with leads out to ±30s.
    /// </summary>
    private void DrawCapacitor(XGraphics gfx, double x, double y, double s, XPen pen)
    {
        gfx.DrawLine(pen, x - 30*s, y, x - 5*s, y);
        gfx.DrawLine(pen, x - 5*s, y - 15*s, x - 5*s, y + 15*s);
        gfx.DrawLine(pen, x + 5*s, y - 15*s, x + 5*s, y + 15*s);
        gfx.DrawLine(pen, x + 5*s, y, x + 30*s, y);
    }

    /// <summary>
    /// Four half-circle arcs of diameter 10s centred at −15s, −5s, 5s and 15s, which fill the span
    /// from −20s to 20s between the leads.
    /// </summary>
    private void DrawInductor(XGraphics gfx, double x, double y, double s, XPen pen)
    {
        gfx.DrawLine(pen, x - 30*s, y, x - 20*s, y);

        for (int i = 0; i < 4; i++)
        {
            var arcX = x + (-15 + i * 10) * s;
            gfx.DrawArc(pen, arcX - 5*s, y - 5*s, 10*s, 10*s, 180, 180);
        }

        gfx.DrawLine(pen, x + 20*s, y, x + 30*s, y);
    }

    /// <summary>
    /// The white fill hides anything behind the 30s by 10s body. The filament is a Bezier S-curve
    /// with a fixed 1.5 width that does not scale with s.
    /// </summary>
    private void DrawFuse(XGraphics gfx, double x, double y, double s, XPen pen)
    {
        gfx.DrawRectangle(pen, XBrushes.White, x - 15*s, y - 5*s, 30*s, 10*s);
        gfx.DrawLine(pen, x - 30*s, y, x - 15*s, y);
        gfx.DrawLine(pen, x + 15*s, y, x + 30*s, y);

        var filamentPen = new XPen(XColors.Black, 1.5);
        gfx.DrawBezier(filamentPen,
            new XPoint(x - 10*s, y),
            new XPoint(x - 5*s, y - 4*s),
            new XPoint(x + 5*s, y + 4*s),
            new XPoint(x + 10*s, y));
    }
}
