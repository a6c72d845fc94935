/*
 * Draws formboard wires, merged wire bundles, wire labels and wire coverings onto a PDF page.
 * Merged segments take their geometry from one of three sources, in this order of preference: a
 * captured source path, a branch-free path of a shaping wire, or a fallback Bezier or straight
 * line. The outline variant uses the same selection with a wider black pen. Coverings come from
 * CoveringPaths.Of and are dispatched by type to band, split-loom or tape renderers, each of which
 * builds quads from the normal of each path segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PdfSharpCore.Drawing;
using IxdeLor.Helpers;
using IxdeLor.Models;
using PdfSharpColor = PdfSharpCore.Drawing.XColor;
using Point2D = IxdeLor.Models.Point2D;
using XGraphics = PdfSharpCore.Drawing.XGraphics;
using XPen = PdfSharpCore.Drawing.XPen;
using XPoint = PdfSharpCore.Drawing.XPoint;
using XRect = PdfSharpCore.Drawing.XRect;
using XSolidBrush = PdfSharpCore.Drawing.XSolidBrush;

namespace IxdeLor.Services
{
    public partial class PdfExportService
    {
        /// <summary>
        /// Draws a merged wire segment with its original captured path intact.
        /// </summary>
        private void DrawFbMergedSegment(XGraphics gfx, MergedWireSegment segment, FormboardData fb)
        {
            FormboardWire? representativeWire = null;
            int representativeSegmentIdx = -1;

            foreach (var wireId in segment.WireIds)
            {
                var wire = fb.Wires.FirstOrDefault(w => w.Id == wireId);
                if (wire != null)
                {
                    representativeWire = wire;
                    segment.SegmentIndices.TryGetValue(wireId, out representativeSegmentIdx);
                    break;
                }
            }

            if (representativeWire == null) return;

            string colorHex = FbWireColorHex(representativeWire.Color);
            // The stroke widens by half a unit per extra wire, so a segment carrying 3 wires is
            // drawn 2.0 + 2 × 0.5 = 3.0 wide.
            double pdfThickness = 2.0 + (segment.WireCount - 1) * 0.5;
            var pen = new XPen(ParseColor(colorHex), pdfThickness) { LineCap = XLineCap.Round, LineJoin = XLineJoin.Round };

            var shapingWire = ResolveFbShapingWire(segment, fb, out int shapingSegmentIdx);
            bool hasShaping = shapingWire != null;

            if (segment.SourcePath != null)
            {
                // Geometry-preservation guarantee: use the original captured path.
                gfx.DrawLines(pen, segment.SourcePath.Select(p => new XPoint(p.X, p.Y)).ToArray());
                return;
            }

            // A shaping wire's branch-free path is cut down to the stretch between the segment's
            // start and end. When there is no such path, a single cubic is built from the
            // canonical end points, or from the segment ends when those are null.
            if (hasShaping)
            {
                var fullSegStart = segment.Start;
                var fullSegEnd = segment.End;
                var branchFreePath = FbBranchFreePath(shapingWire!, fb);
                if (branchFreePath != null)
                {
                    var orderedPath = MergedSegmentService.ExtractSubPath(branchFreePath, fullSegStart, fullSegEnd);
                    gfx.DrawLines(pen, orderedPath.Select(p => new XPoint(p.X, p.Y)).ToArray());
                    return;
                }
                var shapeStart = segment.CanonicalP0 ?? fullSegStart;
                var shapeEnd = segment.CanonicalP3 ?? fullSegEnd;
                // Both control points are offset by one sixth of the chord between the shape
                // points, the same factor the Catmull-Rom conversion uses elsewhere in this file.
                var cp1 = new XPoint(fullSegStart.X + (fullSegEnd.X - shapeStart.X) / 6, fullSegStart.Y + (fullSegEnd.Y - shapeStart.Y) / 6);
                var cp2 = new XPoint(fullSegEnd.X - (shapeEnd.X - fullSegStart.X) / 6, fullSegEnd.Y - (shapeEnd.Y - fullSegStart.Y) / 6);
                gfx.DrawBezier(pen, new XPoint(fullSegStart.X, fullSegStart.Y), cp1, cp2, new XPoint(fullSegEnd.X, fullSegEnd.Y));
            }
            else
            {
                gfx.DrawLine(pen, segment.Start.X, segment.Start.Y, segment.End.X, segment.End.Y);
            }
        }

        /// <summary>
        /// Uses the same geometry choice as DrawFbMergedSegment with a black pen one unit wider. If
        /// the colored stroke of the same segment is drawn over it, a half-unit black rim shows on
        /// each side. For example, 2 wires give a 2.5 colored stroke over a 3.5 outline.
        /// </summary>
        private void DrawFbMergedSegmentOutline(XGraphics gfx, MergedWireSegment segment, FormboardData fb)
        {
            double pdfThickness = 2.0 + (segment.WireCount - 1) * 0.5;
            var outlinePen = new XPen(XColors.Black, pdfThickness + 1) { LineCap = XLineCap.Round, LineJoin = XLineJoin.Round };

            var shapingWire = ResolveFbShapingWire(segment, fb, out int shapingSegmentIdx);
            bool hasShaping = shapingWire != null;

            if (segment.SourcePath != null)
            {
                gfx.DrawLines(outlinePen, segment.SourcePath.Select(p => new XPoint(p.X, p.Y)).ToArray());
                return;
            }

            // When a shaping wire exists but has no branch-free path and its segment index falls
            // outside the visual points, no branch below draws and the method returns having drawn
            // nothing.
            if (hasShaping && shapingWire != null)
            {
                var shapingVisualPoints = shapingWire.GetVisualPoints(fb.StubOutLength);
                var branchFreePath = FbBranchFreePath(shapingWire, fb);
                if (branchFreePath != null)
                {
                    var orderedOutline = MergedSegmentService.ExtractSubPath(branchFreePath, segment.Start, segment.End);
                    gfx.DrawLines(outlinePen, orderedOutline.Select(p => new XPoint(p.X, p.Y)).ToArray());
                    return;
                }
                // The index must leave room for p2 = points[i + 1], so it is valid only from 0 to
                // Count - 2.
                if (shapingSegmentIdx >= 0 && shapingSegmentIdx < shapingVisualPoints.Count - 1)
                {
                    int i = shapingSegmentIdx;
                    // Missing neighbors at either end of the wire are replaced by the end point
                    // itself, which flattens the tangent there.
                    var p0 = i > 0 ? shapingVisualPoints[i - 1] : shapingVisualPoints[i];
                    var p1 = shapingVisualPoints[i];
                    var p2 = shapingVisualPoints[i + 1];
                    var p3 = i < shapingVisualPoints.Count - 2 ? shapingVisualPoints[i + 2] : shapingVisualPoints[i + 1];
                    // This is the uniform Catmull-Rom to cubic Bezier conversion. The curve passes
                    // through p1 and p2, and its tangents come from the neighboring points divided
                    // by 6.
                    var cp1 = new XPoint(p1.X + (p2.X - p0.X) / 6.0, p1.Y + (p2.Y - p0.Y) / 6.0);
                    var cp2 = new XPoint(p2.X - (p3.X - p1.X) / 6.0, p2.Y - (p3.Y - p1.Y) / 6.0);
                    gfx.DrawBezier(outlinePen, new XPoint(p1.X, p1.Y), cp1, cp2, new XPoint(p2.X, p2.Y));
                    return;
                }
            }
            else
            {
                gfx.DrawLine(outlinePen, segment.Start.X, segment.Start.Y, segment.End.X, segment.End.Y);
            }
        }

        /// <summary>
        /// Each span between consecutive visual points becomes either a Catmull-Rom Bezier or a
        /// straight line. Labels are drawn after the whole wire so that they sit on top of it.
        /// </summary>
        private void DrawFbWire(XGraphics gfx, FormboardWire wire, FormboardData fb, bool showLabels = true)
        {
            var points = wire.GetVisualPoints(fb.StubOutLength);
            if (points.Count < 2) return;

            string colorHex = FbWireColorHex(wire.Color);
            var pen = new XPen(ParseColor(colorHex), 2) { LineCap = XLineCap.Round, LineJoin = XLineJoin.Round };

            for (int i = 0; i < points.Count - 1; i++)
            {
                // A span is curved when the whole wire is a spline or when SegmentSplines marks
                // that index as true. An index absent from the dictionary counts as straight.
                bool isSeg = wire.IsSpline || (wire.SegmentSplines.TryGetValue(i, out bool hasSpline) && hasSpline);
                // With only two points there are no neighbors to shape a curve, so a spline wire
                // of two points is drawn straight.
                if (isSeg && points.Count > 2)
                {
                    var p0 = i > 0 ? points[i - 1] : points[i];
                    var p1 = points[i];
                    var p2 = points[i + 1];
                    var p3 = i < points.Count - 2 ? points[i + 2] : points[i + 1];
                    var cp1 = new XPoint(p1.X + (p2.X - p0.X) / 6.0, p1.Y + (p2.Y - p0.Y) / 6.0);
                    var cp2 = new XPoint(p2.X - (p3.X - p1.X) / 6.0, p2.Y - (p3.Y - p1.Y) / 6.0);
                    gfx.DrawBezier(pen, new XPoint(p1.X, p1.Y), cp1, cp2, new XPoint(p2.X, p2.Y));
                }
                else
                {
                    gfx.DrawLine(pen, points[i].X, points[i].Y, points[i + 1].X, points[i + 1].Y);
                }
            }

            if (showLabels && wire.Labels.Count > 0)
            {
                // Each label is passed to TryDraw on its own rather than drawing all labels in one
                // call.
                foreach (var label in wire.Labels)
                    TryDraw(() => DrawFbWireLabel(gfx, wire, label, points));
            }
        }

        private void DrawFbWireLabel(XGraphics gfx, FormboardWire wire, WireLabel label, List<Point2D> points)
        {
            // An invisible label, an empty path, or empty or whitespace-only resolved text all
            // return before any drawing or state change.
            if (!label.IsVisible || points.Count < 2)
                return;

            string labelText = WireLabelResolver.GetDisplayText(wire, label, _currentOptions.ColorCodeStandard,
                ConnectorLibraryService.Instance.WireAttributeTemplates);
            if (string.IsNullOrWhiteSpace(labelText))
                return;

            // PositionT is clamped to [0, 1], so out-of-range values pin the label to an end of
            // the path. The offset is then added to the anchor in page units.
            var pointOnWire = GetFbPointOnPath(points, Math.Clamp(label.PositionT, 0, 1)).Item1;
            double x = pointOnWire.X + label.Offset.X;
            double y = pointOnWire.Y + label.Offset.Y;
            // The font falls back to Ubuntu Mono when no family is set and to size 10 when
            // FontSize is zero or negative.
            var font = CreateFont(label.FontFamily ?? "Ubuntu Mono", label.FontSize > 0 ? label.FontSize : 10, false, false);
            var size = gfx.MeasureString(labelText, font);
            // With FormboardFollowWireAngle set, the angle is taken from the wire near the offset
            // label position rather than from the stored Rotation.
            double angle = label.FormboardFollowWireAngle
                ? FormboardLabelGeometry.AngleNear(points, new Point2D(x, y))
                : label.Rotation;
            // The rotation is applied around the label center and undone by Restore, so later
            // drawing on gfx is not rotated.
            var state = gfx.Save();
            gfx.RotateAtTransform(angle, new XPoint(x, y));
            if (label.DisplayMode != WireLabelDisplayMode.Attached)
            {
                // Labels that are not Attached get a rounded background padded 5 units left and
                // right and 1 unit top and bottom, with corner radius 6. The background is a
                // translucent white fill (alpha 166) with a faint black border (alpha 26).
                gfx.DrawRoundedRectangle(
                    new XPen(PdfSharpColor.FromArgb(26, 0, 0, 0), 0.5),
                    new XSolidBrush(PdfSharpColor.FromArgb(166, 255, 255, 255)),
                    x - size.Width / 2 - 5, y - size.Height / 2 - 1, size.Width + 10, size.Height + 2, 6, 6);
            }
            gfx.DrawString(labelText, font, XBrushes.Black, new XRect(x - size.Width / 2, y - size.Height / 2, size.Width, size.Height), XStringFormats.TopLeft);
            gfx.Restore(state);
        }

        private void DrawFbWireCoverings(XGraphics gfx, FormboardWire wire, FormboardData fb, List<MergedWireSegment> mergedSegments)
        {
            // Each yielded tuple pairs a covering with the path it covers and a bundle diameter in
            // millimetres. Only the split-loom and braided renderers use that diameter.
            foreach (var (covering, coveredPath, bundleDiameterMm) in CoveringPaths.Of(wire, fb, mergedSegments))
            {
                // Tape and Spiral share one renderer, as do Braided and Expandable. Any other type
                // falls to the plain band.
                switch (covering.Type)
                {
                    case CoveringType.SplitLoom:
                        DrawFbSplitLoomCovering(gfx, coveredPath, covering, bundleDiameterMm);
                        break;
                    case CoveringType.Tape:
                    case CoveringType.Spiral:
                        DrawFbTapeCovering(gfx, coveredPath, covering);
                        break;
                    case CoveringType.Braided:
                    case CoveringType.Expandable:
                        DrawFbBraidedCovering(gfx, coveredPath, covering, bundleDiameterMm);
                        break;
                    default:
                        DrawFbSolidCovering(gfx, coveredPath, covering);
                        break;
                }

                // The label is drawn after the covering body so that it stays on top of it.
                if (covering.ShowLabel && !string.IsNullOrEmpty(covering.Label))
                    DrawFbCoveringLabel(gfx, coveredPath, covering);
            }
        }

        /// <summary>
        /// Draws one filled quad per path segment instead of a single outline. Adjacent quads
        /// therefore overlap at the joints, each with its own black border.
        /// </summary>
        private void DrawFbSolidCovering(XGraphics gfx, List<Point2D> path, WireCovering covering)
        {
            double thickness = CoveringPaths.HalfWidth(covering, 0);
            var fillBrush = new XSolidBrush(PdfSharpColor.FromArgb(242, 242, 242));
            var outlinePen = new XPen(XColors.Black, 2.0);

            for (int i = 0; i < path.Count - 1; i++)
            {
                var p1 = path[i];
                var p2 = path[i + 1];
                double dx = p2.X - p1.X;
                double dy = p2.Y - p1.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // Segments shorter than 0.5 are skipped, which also avoids dividing by a zero
                // length.
                if (len < 0.5) continue;

                // (-dy, dx) is the left normal of the segment, scaled to the half width. For
                // (0,0)→(10,0) with a thickness of 3, this gives nx = 0 and ny = 3, a 10 × 6
                // rectangle.
                double nx = -dy / len * thickness;
                double ny = dx / len * thickness;

                var points = new[]
                {
                    new XPoint(p1.X + nx, p1.Y + ny),
                    new XPoint(p2.X + nx, p2.Y + ny),
                    new XPoint(p2.X - nx, p2.Y - ny),
                    new XPoint(p1.X - nx, p1.Y - ny)
                };

                gfx.DrawPolygon(outlinePen, fillBrush, points, XFillMode.Winding);
            }
        }

        private void DrawFbSplitLoomCovering(
            XGraphics gfx,
            List<Point2D> path,
            WireCovering covering,
            double bundleDiameterMm = 0)
        {
            if (path.Count < 2) return;

            double diameter = CoveringDimensions.DiameterPoints(
                CoveringType.SplitLoom,
                covering.Size,
                bundleDiameterMm);
            // All dimensions scale against a reference diameter of 28. At diameter 28 the slit is
            // 3.5, the gap 2.0 and the pitch 5.5, and stitchWidth is 28 / 1.4 = 20.
            double scale = diameter / 28.0;
            double slitLength = 3.5 * scale;
            double gap = 2.0 * scale;
            double pitch = slitLength + gap;
            double stitchWidth = diameter / 1.4;

            var fillBrush = XBrushes.White;
            var outlinePen = new XPen(XColors.Black, 0.5);

            // The cumulative arc lengths are non-decreasing, which the binary search in
            // PointAtDistance relies on.
            double[] arcLengths = new double[path.Count];
            arcLengths[0] = 0;
            for (int i = 1; i < path.Count; i++)
            {
                double dx = path[i].X - path[i - 1].X;
                double dy = path[i].Y - path[i - 1].Y;
                arcLengths[i] = arcLengths[i - 1] + Math.Sqrt(dx * dx + dy * dy);
            }
            double totalLength = arcLengths[path.Count - 1];

            XPoint PointAtDistance(double distance)
            {
                // Distances outside [0, totalLength] clamp to the path ends.
                if (distance <= 0) return new XPoint(path[0].X, path[0].Y);
                if (distance >= totalLength) return new XPoint(path[path.Count - 1].X, path[path.Count - 1].Y);

                int lo = 0, hi = path.Count - 1;
                // The search narrows lo and hi until they are adjacent with arcLengths[lo] ≤
                // distance. It then interpolates linearly, and a zero-length span (≤ 0.001) maps
                // to t = 0.
                while (lo < hi - 1)
                {
                    int mid = (lo + hi) / 2;
                    if (arcLengths[mid] <= distance) lo = mid;
                    else hi = mid;
                }

                double segLen = arcLengths[hi] - arcLengths[lo];
                double t = segLen > 0.001 ? (distance - arcLengths[lo]) / segLen : 0;
                return new XPoint(
                    path[lo].X + t * (path[hi].X - path[lo].X),
                    path[lo].Y + t * (path[hi].Y - path[lo].Y));
            }

            if (totalLength < 1) return;

            {
                // stitchWidth × 1.4 / 2 equals diameter / 2, so the white backing is exactly as
                // wide as the main slits.
                double outerRadius = stitchWidth * 1.4 / 2;

                var outline = CoveringPaths.Outline(path, outerRadius);
                if (outline.Count > 0)
                    gfx.DrawPolygon(fillBrush, outline.Select(p => new XPoint(p.X, p.Y)).ToArray(), XFillMode.Winding);
            }

            // The +1 covers a partial last cycle. For totalLength 12 and pitch 5.5 this gives 3
            // cycles, and cycle 2 spans 11 to 12 (1 unit) after clamping, so it is still drawn.
            int cycleCount = (int)(totalLength / pitch) + 1;
            for (int cycle = 0; cycle < cycleCount; cycle++)
            {
                double slitStart = cycle * pitch;
                double slitEnd = slitStart + slitLength;

                if (slitStart >= totalLength) break;
                slitEnd = Math.Min(slitEnd, totalLength);

                if (slitEnd - slitStart < 0.5) continue;

                // Even cycles use the full diameter and odd cycles the narrower stitch width,
                // which gives the alternating rib pattern.
                bool isMain = (cycle % 2 == 0);
                double width = isMain ? diameter : stitchWidth;
                // Half the pen width is subtracted so that the stroked outline stays within the
                // nominal width. It is floored at zero for very small diameters.
                double halfWidth = Math.Max(0.0, width / 2 - outlinePen.Width / 2);

                // A slit is a straight quad between the chord of its two end points, so on a curve
                // it follows the chord rather than the arc.
                var p1 = PointAtDistance(slitStart);
                var p2 = PointAtDistance(slitEnd);

                double dx = p2.X - p1.X;
                double dy = p2.Y - p1.Y;
                double slitLen = Math.Sqrt(dx * dx + dy * dy);

                if (slitLen < 0.3) continue;

                double nx = -dy / slitLen * halfWidth;
                double ny = dx / slitLen * halfWidth;

                var points = new[]
                {
                    new XPoint(p1.X + nx, p1.Y + ny),
                    new XPoint(p2.X + nx, p2.Y + ny),
                    new XPoint(p2.X - nx, p2.Y - ny),
                    new XPoint(p1.X - nx, p1.Y - ny)
                };

                gfx.DrawPolygon(outlinePen, points);
            }
        }

        /// <summary>
        /// Draws a white band from per-segment quads like the solid covering, but with a thinner
        /// border. It then adds short strokes at fixed arc-length steps along the band.
        /// </summary>
        private void DrawFbTapeCovering(XGraphics gfx, List<Point2D> path, WireCovering covering)
        {
            double pdfHalfWidth = CoveringPaths.HalfWidth(covering, 0);
            var fillBrush = XBrushes.White;
            var outlinePen = new XPen(XColors.Black, 1.0);

            for (int i = 0; i < path.Count - 1; i++)
            {
                var p1 = path[i];
                var p2 = path[i + 1];
                double dx = p2.X - p1.X;
                double dy = p2.Y - p1.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 0.5) continue;

                double nx = -dy / len * pdfHalfWidth;
                double ny = dx / len * pdfHalfWidth;

                var points = new[]
                {
                    new XPoint(p1.X + nx, p1.Y + ny),
                    new XPoint(p2.X + nx, p2.Y + ny),
                    new XPoint(p2.X - nx, p2.Y - ny),
                    new XPoint(p1.X - nx, p1.Y - ny)
                };

                gfx.DrawPolygon(outlinePen, fillBrush, points, XFillMode.Winding);
            }

            double totalLength = 0;
            for (int i = 0; i < path.Count - 1; i++)
                totalLength += path[i].DistanceTo(path[i + 1]);

            var spiralPen = new XPen(XColors.Black, 0.5);
            double spiralSpacing = 5.4;

            // Strokes are placed every 5.4 units of arc length, converted to a 0–1 fraction for
            // GetFbPointOnPath. When totalLength is zero the loop never runs, so the division is
            // never reached.
            for (double d = 0; d < totalLength; d += spiralSpacing)
            {
                var (pt, tx, ty) = GetFbPointOnPath(path, d / totalLength);
                // Each stroke runs through the point along the direction (tx, ty) returned with
                // it, extending 0.9 of the half width on each side.
                gfx.DrawLine(spiralPen,
                    pt.X + tx * pdfHalfWidth * 0.9, pt.Y + ty * pdfHalfWidth * 0.9,
                    pt.X - tx * pdfHalfWidth * 0.9, pt.Y - ty * pdfHalfWidth * 0.9);
            }
        }
    }
}
