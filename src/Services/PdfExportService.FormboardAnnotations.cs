/*
 * Draws Formboard annotations into a PDF page with PdfSharpCore: free shapes, arrows with styled
 * heads, wire length labels, note boxes and label designator badges. Each method takes the shared
 * XGraphics and one model object. Geometry such as outlines, bounds, legs, anchors and text angles
 * comes from helper classes, and these methods turn it into pen, brush and string calls. Rotated
 * content is wrapped in gfx.Save and Restore so the transform does not reach later drawing. Canvas
 * lengths are treated as points, 72 per inch, when converted to display units.
 */
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharpCore.Drawing;
using PdfSharpCore.Drawing.Layout;
using IxdeLor.Models;
using IxdeLor.ViewModels;

namespace IxdeLor.Services;

public partial class PdfExportService
{
    /// <summary>
    /// Picks the drawing by the shape's Kind string, and any unmatched Kind falls to a plain
    /// rectangle. The pen width is floored at 0.1 so a zero or negative width still leaves a mark,
    /// and a fill brush exists only when FillColor is non-empty.
    /// </summary>
    private void DrawShapeAnnotation(XGraphics gfx, ShapeAnnotation shape)
    {
        if (PrintPages.IsPage(shape)) return; // print pages draw nothing on the canvas
        var pen = new XPen(ParseColor(shape.StrokeColor), Math.Max(0.1, shape.StrokeWidth))
            { LineCap = XLineCap.Round, LineJoin = XLineJoin.Round };
        var fill = string.IsNullOrEmpty(shape.FillColor) ? null : new XSolidBrush(ParseColor(shape.FillColor));

        if (shape.Kind == "Line")
        {
            // A line needs no bounds and carries no label, so it returns right after the segment.
            gfx.DrawLine(pen, shape.Start.X, shape.Start.Y, shape.End.X, shape.End.Y);
            return;
        }
        var (x, y, w, h) = ShapeFixtures.Bounds(shape);
        // Width and height are clamped to at least 1 so a degenerate shape still shows, and the
        // fork radius and arc below get a non-zero size.
        w = Math.Max(1, w); h = Math.Max(1, h);

        switch (shape.Kind)
        {
            case "RevisionCloud":
                var (start, arcs) = RevisionCloud.Outline(x, y, w, h);
                var cloud = new XGraphicsPath();
                var from = start;
                foreach (var (c1, end) in arcs)
                {
                    // Each cloud arc comes as a quadratic control point and an end, and is drawn
                    // as a cubic Bezier whose controls lie two thirds of the way from each end
                    // toward c1. For example, from (0,0) with c1 (3,3) and end (6,0), the controls
                    // are (2,2) and (4,2).
                    cloud.AddBezier(from.X, from.Y,
                        from.X + (c1.X - from.X) * 2 / 3, from.Y + (c1.Y - from.Y) * 2 / 3,
                        end.X + (c1.X - end.X) * 2 / 3, end.Y + (c1.Y - end.Y) * 2 / 3,
                        end.X, end.Y);
                    // The next arc starts where this one ended, so the scallops join into one
                    // continuous outline.
                    from = end;
                }
                // Closing the figure joins the last arc back to start, so the fill covers the
                // whole cloud.
                cloud.CloseFigure();
                StyledSolid(p => gfx.DrawPath(p, cloud), b => gfx.DrawPath(b, cloud));
                // Delta-tag flag with its label.
                var flag = RevisionCloud.Flag(shape).Select(p => new XPoint(p.X, p.Y)).ToArray();
                // The flag is drawn after the cloud and filled white, so the cloud outline does
                // not show through it under the label.
                gfx.DrawPolygon(pen, XBrushes.White, flag, XFillMode.Winding);
                var flagFont = CreateFont("Arial", 8, true);
                // A null label becomes an empty string, so MeasureString and DrawString always
                // receive text.
                var flagLabel = shape.Label ?? "";
                var flagSize = gfx.MeasureString(flagLabel, flagFont);
                var flagCenter = RevisionCloud.FlagLabelCenter(shape);
                // The rectangle is exactly the measured text size and is centred on flagCenter, so
                // XStringFormats.Center puts the label in the middle of the flag.
                gfx.DrawString(flagLabel, flagFont, new XSolidBrush(ParseColor(shape.StrokeColor)),
                    new XRect(flagCenter.X - flagSize.Width / 2d, flagCenter.Y - flagSize.Height / 2d,
                              flagSize.Width, flagSize.Height), XStringFormats.Center);
                // The revision cloud returns here, which skips the generic label tag below,
                // because its label is already inside the flag.
                return;
            case "Ellipse": StyledSolid(p => gfx.DrawEllipse(p, x, y, w, h), b => gfx.DrawEllipse(b, x, y, w, h)); return;
            case "Nail":
                // A head with crosshair lines reaching past it.
                StyledSolid(p => gfx.DrawEllipse(p, x, y, w, h), b => gfx.DrawEllipse(b, x, y, w, h));
                // The crosshair runs through the centre of the head and extends reach beyond each
                // side of the bounds.
                var reach = ShapeFixtures.NailReach(w, h);
                gfx.DrawLine(pen, x - reach, y + h / 2, x + w + reach, y + h / 2);
                gfx.DrawLine(pen, x + w / 2, y - reach, x + w / 2, y + h + reach);
                break;
            case "WireFork":
                // Open-hook clip for one wire end: jaws straight up the sides, the throat
                // closed with a semicircular back, and a stem down to the bottom.
                double throat = ShapeFixtures.ForkThroat(y, h);
                // The radius is half the width, so the semicircular back spans exactly from the
                // left jaw to the right jaw.
                double radius = w / 2;
                var fork = new XGraphicsPath();
                // The left jaw runs down from the top to throat - radius, which is the height of
                // the arc's centre.
                fork.AddLine(x, y, x, throat - radius);
                // The arc's bounding square sits so its centre is at (x + radius, throat -
                // radius). Starting at 180 degrees and sweeping -180 in y-down coordinates passes
                // through the bottom point, so the lowest point of the back lands on throat.
                fork.AddArc(x, throat - 2 * radius, 2 * radius, 2 * radius, 180, -180);
                fork.AddLine(x + w, throat - radius, x + w, y);
                // The fork is only stroked as an open path. A fill would close the gap between the
                // jaws.
                gfx.DrawPath(pen, fork);
                // The stem starts at throat, the bottom of the back, and reaches the bottom of the
                // bounds.
                gfx.DrawLine(pen, x + w / 2, throat, x + w / 2, y + h);
                break;
            case "ConnectorHolder": // crossed box
                StyledSolid(p => gfx.DrawRectangle(p, x, y, w, h), b => gfx.DrawRectangle(b, x, y, w, h));
                // The two diagonals cross the box from corner to corner.
                gfx.DrawLine(pen, x, y, x + w, y + h);
                gfx.DrawLine(pen, x + w, y, x, y + h);
                break;
            // Ellipse and rectangle return without drawing the label tag. Only Nail, WireFork and
            // ConnectorHolder break out of the switch and reach it.
            default: // Rectangle
                StyledSolid(p => gfx.DrawRectangle(p, x, y, w, h), b => gfx.DrawRectangle(b, x, y, w, h));
                return;
        }

        if (!string.IsNullOrEmpty(shape.Label))
        {
            var font = CreateFont("Arial", 6);
            var sz = gfx.MeasureString(shape.Label, font);
            var tagOrigin = ShapeFixtures.TagOrigin(shape);
            // The rectangle ends at tagOrigin.Y, so the text sits just above the tag origin. Two
            // extra points of width keep the last glyph from being clipped.
            gfx.DrawString(shape.Label, font, new XSolidBrush(ParseColor(shape.StrokeColor)),
                new XRect(tagOrigin.X, tagOrigin.Y - sz.Height, sz.Width + 2, sz.Height), XStringFormats.TopLeft);
        }

        // A solid body: the fill first when the shape has one, then the outline over it.
        void StyledSolid(Action<XPen> stroke, Action<XBrush> fillWith)
        {
            // The fill is drawn before the outline, so the outline is never covered by the fill.
            if (fill != null) fillWith(fill);
            stroke(pen);
        }
    }

    /// <summary>Draws a rich Formboard arrow: its path, the head at the
    /// end in the chosen style, and an optional tail head at the start.</summary>
    private void DrawFbArrowAnnotation(XGraphics gfx, ArrowAnnotation arrow)
    {
        var color = ParseColor(arrow.Color);
        // Unlike shapes, the arrow's stroke width is used as stored, with no minimum.
        var pen = new XPen(color, arrow.StrokeWidth) { LineCap = XLineCap.Round, LineJoin = XLineJoin.Round };
        // ArrowPath supplies the full polyline, and the head angles come from the same helper so
        // heads line up with the path's ends.
        gfx.DrawLines(pen, ArrowPath.Points(arrow).Select(p => new XPoint(p.X, p.Y)).ToArray());
        DrawFbArrowHead(gfx, arrow.End.X, arrow.End.Y, ArrowPath.EndAngle(arrow), arrow.HeadSize, arrow.HeadStyle, color);
        if (arrow.ShowTailHead)
            DrawFbArrowHead(gfx, arrow.Start.X, arrow.Start.Y, ArrowPath.StartAngle(arrow), arrow.HeadSize, arrow.HeadStyle, color);
    }

    /// <summary>Draws one arrowhead at a tip, pointing along <paramref name="angle"/>, in the requested style.</summary>
    private void DrawFbArrowHead(XGraphics gfx, double tipX, double tipY, double angle, double size, ArrowStyle style, XColor color)
    {
        // None returns before any geometry is computed, so no head is drawn.
        if (style == ArrowStyle.None) return;
        const double arrowAngle = Math.PI / 6;          // 30 degree barbs
        // Each barb point steps back size units from the tip along the direction turned by ±30
        // degrees. For example, with angle 0, size 10 and tip (100,50), the barbs land at
        // (91.34,55) and (91.34,45).
        double x2 = tipX - size * Math.Cos(angle - arrowAngle);
        double y2 = tipY - size * Math.Sin(angle - arrowAngle);
        double x3 = tipX - size * Math.Cos(angle + arrowAngle);
        double y3 = tipY - size * Math.Sin(angle + arrowAngle);
        switch (style)
        {
            case ArrowStyle.Filled:
                gfx.DrawPolygon(new XSolidBrush(color), new[] { new XPoint(tipX, tipY), new XPoint(x2, y2), new XPoint(x3, y3) }, XFillMode.Winding);
                break;
            case ArrowStyle.Open:
                // An open head uses a fixed 1.5 width, whatever the arrow's stroke width is.
                var openPen = new XPen(color, 1.5);
                gfx.DrawLine(openPen, x2, y2, tipX, tipY);
                gfx.DrawLine(openPen, tipX, tipY, x3, y3);
                break;
            case ArrowStyle.Dot:
                double radius = size / 2;
                // The dot is centred on the tip, with a diameter equal to size.
                gfx.DrawEllipse(new XSolidBrush(color), tipX - radius, tipY - radius, size, size);
                break;
            case ArrowStyle.Tick:
                double half = size / 2;
                // The tick is a bar of length size, centred on the tip and turned 45 degrees from
                // the travel direction.
                double tickAngle = angle + Math.PI / 4;
                var tickPen = new XPen(color, 2);
                gfx.DrawLine(tickPen, tipX - half * Math.Cos(tickAngle), tipY - half * Math.Sin(tickAngle),
                    tipX + half * Math.Cos(tickAngle), tipY + half * Math.Sin(tickAngle));
                break;
        }
    }

    /// <summary>Draws the wire's per-segment (or per-leg) length labels.</summary>
    private void DrawFbWireDimensionLabels(XGraphics gfx, FormboardWire wire, FormboardData fb, HashSet<string>? drawnPositions = null, List<MergedWireSegment>? mergedSegments = null)
    {
        // Lengths and anchors come from allPoints. The visual points, which include the stub-out
        // length, are used only to sample the drawn path for text angles.
        var allPoints = wire.GetAllPoints();
        if (allPoints.Count < 2) return;
        var unit = fb.LengthUnit;
        var points = wire.GetVisualPoints(fb.StubOutLength);
        // Prefer the branch-free sample of the drawn path; otherwise sample it
        // together with the merged segments.
        var path = MergedSegmentService.SampleBranchFreePath(wire, fb.BranchNodes, points)
            ?? MergedSegmentService.SampleWirePath(points, wire, mergedSegments ?? ComputePdfMergedSegments(fb));

        // Per-segment labels are drawn only when the wire asks for them and has no ZukenSource. In
        // every other case the wire gets one label per leg below.
        if (wire.ShowSegmentLengths && wire.ZukenSource == null)
        {
            for (int i = 0; i < allPoints.Count - 1; i++)
            {
                var p1 = allPoints[i];
                var p2 = allPoints[i + 1];
                var dx = p2.X - p1.X;
                var dy = p2.Y - p1.Y;
                var dist = Math.Sqrt(dx * dx + dy * dy);
                // Segments shorter than 5 units are too short to hold a label and are skipped.
                if (dist < 5) continue;

                // A stored constraint counts only when it is positive. A zero entry falls back to
                // the measured distance.
                var hasConstraint = wire.SegmentLengthConstraints.TryGetValue(i, out var constraint) && constraint > 0;
                double lengthInUnits;
                // Canvas units are converted at 72 per inch, and any unit not listed falls to
                // millimetres. For example, 144 units is 2 in, about 0.167 ft, 5.08 cm or 50.8 mm.
                if (hasConstraint)
                    lengthInUnits = unit == LengthUnit.Inches ? constraint / 72.0 :
                                    unit == LengthUnit.Feet ? constraint / 72.0 / 12.0 :
                                    unit == LengthUnit.Centimeters ? constraint / 72.0 * 2.54 : constraint / 72.0 * 25.4;
                else
                    lengthInUnits = unit == LengthUnit.Inches ? dist / 72.0 :
                                    unit == LengthUnit.Feet ? dist / 72.0 / 12.0 :
                                    unit == LengthUnit.Centimeters ? dist / 72.0 * 2.54 : dist / 72.0 * 25.4;

                var labelText = LengthService.FormatLength(lengthInUnits, unit);
                var anchor = FormboardLabelGeometry.SegmentAnchor(allPoints, wire, i);
                var baseMidX = anchor.X;
                var baseMidY = anchor.Y;

                var hasOffset = wire.SegmentLabelOffsets.TryGetValue(i, out var stored);
                var offsetX = hasOffset ? stored.Width : 0.0;
                // With no stored offset, the label sits 20 units above its anchor and is not moved
                // sideways.
                double offsetY = hasOffset ? stored.Height : -20.0;
                var posKey = $"{Math.Round(baseMidX)},{Math.Round(baseMidY)}";
                // The key uses the rounded anchor before the offset is added. When the caller
                // passes one set for several wires, a label at a position that already has one is
                // skipped, because HashSet.Add returns false.
                if (drawnPositions != null && !drawnPositions.Add(posKey)) continue;

                // The text angle is taken from the part of the sampled path between this segment's
                // end points, nearest to where the label will actually sit.
                var angle = FormboardLabelGeometry.AngleNear(MergedSegmentService.ExtractSubPath(path, p1, p2),
                    new Point2D(baseMidX + offsetX, baseMidY + offsetY));
                DrawFbWireLengthLabel(gfx, labelText, baseMidX + offsetX, baseMidY + offsetY, hasConstraint, angle);
            }
            // Returns so the per-leg labels below are not drawn as well.
            return;
        }

        // Each leg is a start and end index range into allPoints.
        var legs = CoveringPaths.WireLegs(wire, allPoints, fb);
        for (int legIdx = 0; legIdx < legs.Count; legIdx++)
        {
            var (legStartIdx, legEndIdx) = legs[legIdx];
            double legLength = 0;
            for (int j = legStartIdx; j < legEndIdx; j++)
                legLength += allPoints[j].DistanceTo(allPoints[j + 1]);
            // Legs shorter than 5 units in total are skipped.
            if (legLength < 5) continue;

            // A missing key leaves constraint at 0, which means the measured leg length is used.
            wire.LegLengthConstraints.TryGetValue(legIdx, out var constraint);
            // Preserved measured routes take their length from the measured span.
            if (wire.PreserveMeasuredRouteLengths) constraint = LengthService.MeasuredSpanLength(wire, allPoints, legStartIdx, legEndIdx);
            var hasConstraint = constraint > 0;
            double lengthInUnits;
            if (hasConstraint)
                lengthInUnits = unit == LengthUnit.Inches ? constraint / 72.0 :
                                unit == LengthUnit.Feet ? constraint / 72.0 / 12.0 :
                                unit == LengthUnit.Centimeters ? constraint / 72.0 * 2.54 : constraint / 72.0 * 25.4;
            else
                lengthInUnits = unit == LengthUnit.Inches ? legLength / 72.0 :
                                unit == LengthUnit.Feet ? legLength / 72.0 / 12.0 :
                                unit == LengthUnit.Centimeters ? legLength / 72.0 * 2.54 : legLength / 72.0 * 25.4;

            var labelText = LengthService.FormatLength(lengthInUnits, unit);

            // Walks the leg by arc length to its midpoint. The chord midpoint is kept as a
            // fallback if the loop ends without a hit. For example, with segments of 30 and 50,
            // the target is 40, so the label lands 0.2 of the way along the second segment.
            double targetDist = legLength / 2, accumulated = 0;
            double labelCenterX = (allPoints[legStartIdx].X + allPoints[legEndIdx].X) / 2.0;
            double labelCenterY = (allPoints[legStartIdx].Y + allPoints[legEndIdx].Y) / 2.0;
            for (int j = legStartIdx; j < legEndIdx; j++)
            {
                var segLen = allPoints[j].DistanceTo(allPoints[j + 1]);
                if (accumulated + segLen >= targetDist)
                {
                    var f = (targetDist - accumulated) / segLen;
                    labelCenterX = allPoints[j].X + (allPoints[j + 1].X - allPoints[j].X) * f;
                    labelCenterY = allPoints[j].Y + (allPoints[j + 1].Y - allPoints[j].Y) * f;
                    break;
                }
                accumulated += segLen;
            }

            var hasLegOffset = wire.LegLabelOffsets.TryGetValue(legIdx, out var legOffset);
            var labelOffsetX = hasLegOffset ? legOffset.Width : 0.0;
            // Without a stored leg offset, the label sits 20 units above the midpoint, the same
            // default as segment labels.
            double labelOffsetY = hasLegOffset ? legOffset.Height : -20.0;
            var labelKey = $"{Math.Round(labelCenterX)},{Math.Round(labelCenterY)}";
            if (drawnPositions != null && !drawnPositions.Add(labelKey)) continue;

            var angle = FormboardLabelGeometry.AngleNear(MergedSegmentService.ExtractSubPath(path, allPoints[legStartIdx], allPoints[legEndIdx]),
                new Point2D(labelCenterX + labelOffsetX, labelCenterY + labelOffsetY));
            DrawFbWireLengthLabel(gfx, labelText, labelCenterX + labelOffsetX, labelCenterY + labelOffsetY, hasConstraint, angle);
        }
    }

    /// <summary>Draws a length label along a wire, turned to the local travel direction.</summary>
    private void DrawFbWireLengthLabel(XGraphics gfx, string labelText, double x, double y, bool hasConstraint, double angle)
    {
        // The saved state is restored at the end so the rotation applies only to this label.
        var state = gfx.Save();
        // Rotating about (x, y) keeps the label centred on its anchor at any angle.
        gfx.RotateAtTransform(angle, new XPoint(x, y));
        var font = CreateFont("Ubuntu Mono", 10, false);
        var size = gfx.MeasureString(labelText, font);
        var pad = 6.0;
        // The layout box is 12 wider and 6 taller than the text, and is centred on (x, y) for
        // XStringFormats.Center.
        var w = size.Width + 12; var h = size.Height + pad;
        gfx.DrawString(labelText, font, XBrushes.Black, new XRect(x - w / 2, y - h / 2, w, h), XStringFormats.Center);
        // An underline marks a length that comes from a constraint rather than from the drawn
        // geometry. It runs the text width, just under the text's vertical centre.
        if (hasConstraint)
        {
            var underlineY = y + size.Height / 2 - 1.5;
            gfx.DrawLine(new XPen(XColors.Black, 0.6), x - size.Width / 2, underlineY, x + size.Width / 2, underlineY);
        }
        gfx.Restore(state);
    }

    /// <summary>Draws a sized annotation box: background, optional border, and word-wrapped,
    /// vertically aligned text.</summary>
    private void DrawFbSizedAnnotation(XGraphics gfx, FormboardAnnotation ann, Size2D size)
    {
        // The finally block restores the state even if drawing throws, so a rotation never leaks
        // into later items.
        var containerState = gfx.Save();
        try
        {
            var x = ann.Position.X;
            var y = ann.Position.Y;
            // Negative padding is treated as 0. The unsized note path below uses 8 instead.
            var padding = Math.Max(0, ann.Padding);
            if (ann.Rotation != 0)
                gfx.RotateAtTransform(ann.Rotation, new XPoint(x + size.Width / 2, y + size.Height / 2));
            // Receives the box in the same untransformed coordinates that the box is drawn in.
            NoteItemBounds(gfx, x, y, size.Width, size.Height);
            if (ann.BackgroundColor != "transparent")
                gfx.DrawRectangle(new XSolidBrush(ParseColor(ann.BackgroundColor)), x, y, size.Width, size.Height);
            if (ann.BorderStyle != "None" && ann.BorderColor != "transparent" && ann.BorderWidth > 0)
                gfx.DrawRectangle(new XPen(ParseColor(ann.BorderColor), ann.BorderWidth), x, y, size.Width, size.Height);

            var font = CreateFont(ann.FontFamily, ann.FontSize, ann.FontWeight == "Bold");
            var lines = new List<string>();
            // The inner width removes padding and border on both sides and is kept at least 1.
            var innerWidth = Math.Max(1, size.Width - 2 * padding - 2 * ann.BorderWidth);
            // Holds the indices of lines that ended because of wrapping, not at a paragraph end.
            // Only those are stretched when the text is justified.
            var wrapped = new HashSet<int>();
            // CRLF and lone CR are turned into LF first, so every line break style splits
            // paragraphs the same way.
            foreach (var para in ann.Text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                var current = "";
                foreach (var word in para.Split(' '))
                {
                    var candidate = current.Length == 0 ? word : current + " " + word;
                    // A line breaks only when it already holds a word. A single word wider than
                    // the box therefore stays on its own line rather than producing an empty line.
                    if (current.Length > 0 && gfx.MeasureString(candidate, font).Width > innerWidth)
                    {
                        wrapped.Add(lines.Count);
                        lines.Add(current);
                        current = word;
                    }
                    else
                    {
                        current = candidate;
                    }
                }
                // The rest of the paragraph is added even when empty, so a blank paragraph still
                // takes up a line of height.
                lines.Add(current);
            }
            // Line height is measured on "Mg", which covers both ascent and descent.
            var lineHeight = gfx.MeasureString("Mg", font).Height;
            // Top and Bottom align to the padded edges, and any other value centres the block. For
            // example, in a box 100 high with 3 lines of 12, a centred block starts 32 below y.
            var startY = ann.VerticalAlignment == "Top" ? y + padding
                : ann.VerticalAlignment == "Bottom" ? y + size.Height - padding - lines.Count * lineHeight
                : y + (size.Height - lines.Count * lineHeight) / 2;
            var brush = new XSolidBrush(ann.TextColor == "auto" ? XColors.Black : ParseColor(ann.TextColor));
            for (int i = 0; i < lines.Count; i++)
            {
                var w = gfx.MeasureString(lines[i], font).Width;
                // Justify starts at the left padding like Left, and any unlisted alignment centres
                // the line.
                var lineX = ann.TextAlignment switch
                {
                    "Left" or "Justify" => x + padding,
                    "Right" => x + size.Width - padding - w,
                    _ => x + (size.Width - w) / 2
                };
                // Each baseline sits 0.8 of a line height below the top of its line.
                var baselineY = startY + lineHeight * (0.8 + i);
                if (ann.TextAlignment == "Justify" && wrapped.Contains(i))
                    DrawJustifiedLine(gfx, lines[i], font, brush, lineX, baselineY, innerWidth);
                else
                    gfx.DrawString(lines[i], font, brush, lineX, baselineY);
            }
        }
        finally
        {
            gfx.Restore(containerState);
        }
    }

    /// <summary>
    /// Splits the line with JustifiedText.Words, measures each word, and advances x by each word's
    /// width plus a shared gap. That gap is computed from the word widths and the target width. A
    /// line with fewer than two words has no gap to spread and is drawn plainly.
    /// </summary>
    private static void DrawJustifiedLine(XGraphics gfx, string line, XFont font, XBrush brush,
        double x, double baselineY, double width)
    {
        var words = Views.JustifiedText.Words(line);
        if (words.Length < 2) { gfx.DrawString(line, font, brush, x, baselineY); return; }
        var widths = words.Select(word => gfx.MeasureString(word, font).Width).ToArray();
        var gap = Views.JustifiedText.Gap(widths, width);
        for (int i = 0; i < words.Length; i++)
        {
            gfx.DrawString(words[i], font, brush, x, baselineY);
            x += widths[i] + gap;
        }
    }

    /// <summary>Draws a Formboard note: a filled box (white by default) with an optional
    /// styled border around its text lines.</summary>
    private void DrawFbAnnotation(XGraphics gfx, FormboardAnnotation ann)
    {
        // A note with a stored size is drawn into that box.
        if (ann.Size is { } size)
        {
            // Sized notes are laid out and wrapped by DrawFbSizedAnnotation, and nothing below
            // runs for them.
            DrawFbSizedAnnotation(gfx, ann, size);
            return;
        }
        double x = ann.Position.X, y = ann.Position.Y;
        // A missing font family falls back to Arial, and a size of 0 or less falls back to 12.
        var font = CreateFont(ann.FontFamily ?? "Arial", ann.FontSize > 0 ? ann.FontSize : 12, ann.FontWeight == "Bold");
        var lines = (ann.Text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        // Measure the widest line and the per-line height before laying anything out.
        double maxWidth = 0, lineHeight = 0;
        var sizes = new XSize[lines.Length];
        for (int i = 0; i < lines.Length; i++)
        {
            // Empty lines are measured as a single space, so they still add to the line height.
            var s = gfx.MeasureString(lines[i].Length == 0 ? " " : lines[i], font);
            sizes[i] = s;
            if (s.Width > maxWidth) maxWidth = s.Width;
            if (s.Height > lineHeight) lineHeight = s.Height;
        }
        double totalH = lineHeight * lines.Length;
        // Padding of 0 or less becomes 8.
        double padding = ann.Padding > 0 ? ann.Padding : 8;
        double boxW = maxWidth + padding * 2, boxH = totalH + padding * 2;
        NoteItemBounds(gfx, x, y, boxW, boxH);

        // A missing or "transparent" background still gets a white fill, so the note always hides
        // whatever is under it.
        var fillColor = !string.IsNullOrEmpty(ann.BackgroundColor) && ann.BackgroundColor != "transparent"
            ? ParseColor(ann.BackgroundColor) : XColors.White;
        bool hasBorder = !string.IsNullOrEmpty(ann.BorderStyle) && ann.BorderStyle != "None"
            && !string.IsNullOrEmpty(ann.BorderColor) && ann.BorderColor != "transparent";
        double cr = ann.CornerRadius > 0 ? ann.CornerRadius : 0;
        if (hasBorder)
        {
            var pen = new XPen(ParseColor(ann.BorderColor), ann.BorderWidth > 0 ? ann.BorderWidth : 1.0);
            if (ann.BorderStyle == "Dashed") pen.DashStyle = XDashStyle.Dash;
            else if (ann.BorderStyle == "Dotted") pen.DashStyle = XDashStyle.Dot;
            // The rounded and square border variants draw the fill and the border in one call.
            if (cr > 0) gfx.DrawRoundedRectangle(pen, new XSolidBrush(fillColor), x, y, boxW, boxH, cr, cr);
            else gfx.DrawRectangle(pen, new XSolidBrush(fillColor), x, y, boxW, boxH);
        }
        else if (cr > 0)
        {
            gfx.DrawRoundedRectangle(new XSolidBrush(fillColor), x, y, boxW, boxH, cr, cr);
        }
        else
        {
            gfx.DrawRectangle(new XSolidBrush(fillColor), x, y, boxW, boxH);
        }

        var textColor = !string.IsNullOrEmpty(ann.TextColor) && ann.TextColor != "auto"
            ? ParseColor(ann.TextColor) : XColors.Black;
        var brush = new XSolidBrush(textColor);
        // Each baseline sits 0.8 of a line height below the top of its line.
        double baseFromTop = lineHeight * 0.8;
        for (int i = 0; i < lines.Length; i++)
        {
            // Empty lines draw nothing, but they still push later lines down through i *
            // lineHeight.
            if (lines[i].Length == 0) continue;
            // JustifiedText.Spreads decides from the line's index and the line count whether this
            // line is stretched.
            if (ann.TextAlignment == "Justify" && Views.JustifiedText.Spreads(lines[i], i, lines.Length))
            {
                // The justify width is the widest line's width, so stretched lines end flush with
                // the widest line.
                var innerWidth = lines.Max(l => gfx.MeasureString(l, font).Width);
                DrawJustifiedLine(gfx, lines[i], font, brush, x + padding, y + padding + baseFromTop + i * lineHeight, innerWidth);
                continue;
            }
            gfx.DrawString(lines[i], font, brush, x + padding, y + padding + baseFromTop + i * lineHeight);
        }
    }

    // ----- Colour and border helpers -----

    /// <summary>Scales a colour's RGB channels by a factor, capped at 255.</summary>
    private static XColor ShadeColor(XColor c, double f) =>
        XColor.FromArgb((byte)Math.Min(255, c.R * f), (byte)Math.Min(255, c.G * f), (byte)Math.Min(255, c.B * f));

    /// <summary>
    /// Moves each channel toward 255 by the fraction f. A value of 0 leaves the colour unchanged
    /// and 1 gives white. For example, R 100 with f 0.5 gives 177, because the byte cast truncates
    /// 177.5.
    /// </summary>
    private static XColor LightenColor(XColor c, double f) =>
        XColor.FromArgb((byte)(c.R + (255 - c.R) * f), (byte)(c.G + (255 - c.G) * f), (byte)(c.B + (255 - c.B) * f));

    /// <summary>Draws a label's designator badge as the canvas shows it: a small box centred on
    /// cx just above topY, moved by the label's badge offset, in the label-badge style picked below.</summary>
    private void DrawLabelDesignatorBadgePdf(XGraphics gfx, BranchLabel label, double cx, double topY)
    {
        // The style captured in the snapshot when one is set, else the project's own badge style
        // when it carries one, else the library's.
        var style = SourceSnapshot?.LabelBadge ?? SheetTableFields.ProjectSource?.Invoke()?.EmbeddedLabelBadge
                    ?? ConnectorLibraryService.Instance.LabelBadge;
        // Nothing is drawn when the label hides its badge, when the style turns badges off, or
        // when there is no designator.
        if (!label.ShowDesignatorBadge || !style.Show || string.IsNullOrEmpty(label.Designator)) return;
        var font = CreateFont("Arial", style.FontSize);
        var size = gfx.MeasureString(label.Designator, font);
        // The badge is 8 wider and 2 taller than the designator text.
        double w = size.Width + 8, h = size.Height + 2;
        var offset = label.BadgeOffset ?? new Size2D(0, 0);
        // Without an offset, the badge's bottom edge sits 2 above topY and the badge is centred on
        // cx.
        double x = cx - w / 2 + offset.Width, y = topY - h - 2 + offset.Height;
        // The border is 1 wide and the corners have a radius of 2, and the text is centred in the
        // same rectangle.
        gfx.DrawRoundedRectangle(new XPen(ParseColor(style.BorderColor), 1), new XSolidBrush(ParseColor(style.BackgroundColor)), x, y, w, h, 2, 2);
        gfx.DrawString(label.Designator, font, new XSolidBrush(ParseColor(style.TextColor)), new XRect(x, y, w, h), XStringFormats.Center);
    }

    /// <summary>Sets a pen's dash pattern from a border-style name (Solid/Dashed/Dotted).</summary>
    private static void ApplyBorderDash(XPen pen, string borderStyle)
    {
        // Any value other than Dashed or Dotted leaves the pen's current dash style unchanged.
        if (borderStyle == "Dashed") pen.DashStyle = XDashStyle.Dash;
        else if (borderStyle == "Dotted") pen.DashStyle = XDashStyle.Dot;
    }
}
