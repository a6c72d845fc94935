using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using IxdeLor.Models;

namespace IxdeLor.Services;

public partial class PdfExportService
{
    // ═════════════════════════════════════════════════════════════════════
    // AR Marker Grid — evenly spaced ArUco markers across the sheet for
    // document-surface tracking. The grid starts at the sheet origin.
    // ═════════════════════════════════════════════════════════════════════
    private void DrawARMarkerGrid(XGraphics gfx, double width, double height,
                                    double gridSpacingInches, double markerSizePts,
                                    List<XRect>? occupied = null,
                                    List<(XPoint A, XPoint B)>? wireSegments = null)
    {
        // There are 72 points per inch, so 2 in spacing is 144 pt.
        double gridSpacing = gridSpacingInches * 72; // points

        // Reference grid lines (light gray, very subtle)
        int cols = (int)(width / gridSpacing) + 1;
        // The +1 keeps the line at 0. For a 612 pt width with 144 pt spacing there are 5 columns,
        // at 0..576.
        int rows = (int)(height / gridSpacing) + 1;

        var gridPen = new XPen(XColor.FromArgb(210, 210, 210), 0.3);
        for (int c = 0; c < cols; c++)
        {
            double x = c * gridSpacing;
            gfx.DrawLine(gridPen, x, 0, x, height);
        }
        for (int r = 0; r < rows; r++)
        {
            double y = r * gridSpacing;
            gfx.DrawLine(gridPen, 0, y, width, y);
        }

        // Draw ArUco markers at each grid intersection. Skip any intersection
        // that collides with a drawing element or a listed segment corridor.
        //   - `occupied`: rects for titleblock, kit tables, cursors, splice dots
        //   - `wireSegments`: 2-point lines representing wire paths; a marker whose
        //     center falls within markerSize/2 + markerSize/8 + 6pt of any segment
        //     is skipped.
        // Markers that do not fit entirely on the sheet are skipped as well.
        double wireClearance = markerSizePts / 2 + markerSizePts / 8 + 6;
        // With a 48 pt marker the clearance is 24 + 6 + 6 = 36 pt from any wire segment.
        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < cols; col++)
            {
                // Grid IDs wrap at 200, so they stay within 0..199 and never reach the 200..249
                // range used by branch markers. With 9 columns, row 3 col 4 gets ID 31.
                int markerId = ((row * cols + col) % 200);
                double cx = col * gridSpacing;
                double cy = row * gridSpacing;
                double left = cx - markerSizePts / 2;
                double top  = cy - markerSizePts / 2;

                // A marker centred on the top or left edge always has a negative left or top, so
                // row 0 and column 0 never get a marker.
                if (left < 0 || top < 0 || left + markerSizePts > width || top + markerSizePts > height) continue;

                if (occupied != null)
                {
                    bool collide = false;
                    for (int i = 0; i < occupied.Count; i++)
                    {
                        var o = occupied[i];
                        // Strict comparisons mean a marker only touching a rect edge is not a
                        // collision.
                        if (left < o.X + o.Width && left + markerSizePts > o.X &&
                            top  < o.Y + o.Height && top  + markerSizePts > o.Y)
                        { collide = true; break; }
                    }
                    if (collide) continue;
                }

                if (wireSegments != null)
                {
                    bool pathHit = false;
                    for (int i = 0; i < wireSegments.Count; i++)
                    {
                        // Distance is measured from the marker centre, which is why the clearance
                        // adds half the marker size.
                        if (DistancePointToSegment(cx, cy, wireSegments[i].A, wireSegments[i].B) < wireClearance)
                        { pathHit = true; break; }
                    }
                    if (pathHit) continue;
                }

                DrawSingleArucoMarker(gfx, left, top, markerSizePts, markerId);
            }
        }
    }

    /// <summary>
    /// Draw a single ArUco marker from the 6x6 dictionary (250 IDs):
    /// 6x6 data bits inside a 1-cell black border — total 8x8 grid — plus a white quiet zone.
    /// </summary>
    private void DrawSingleArucoMarker(XGraphics gfx, double left, double top, double sizePts, int markerId)
    {
        // There are eight cells per side. A 48 pt marker has 6 pt cells, and its quiet zone is a
        // 60 pt white square.
        double cell = sizePts / 8.0;
        var blackBrush = XBrushes.Black;
        var whiteBrush = XBrushes.White;

        // White quiet zone (detector search margin)
        gfx.DrawRectangle(whiteBrush, left - cell, top - cell, sizePts + 2 * cell, sizePts + 2 * cell);

        // Clamp marker ID to dictionary size
        markerId = ((markerId % ArucoDict6x6.MarkerCount) + ArucoDict6x6.MarkerCount) % ArucoDict6x6.MarkerCount;

        // Draw 8x8 grid: 1-cell black border + 6x6 data bits
        for (int row = 0; row < 8; row++)
        {
            for (int col = 0; col < 8; col++)
            {
                bool isBlackBorder = (row == 0) || (row == 7) || (col == 0) || (col == 7);
                bool isDataBlack;
                if (isBlackBorder)
                {
                    isDataBlack = true;  // Border is always black
                }
                else
                {
                    // Interior rows and columns 1..6 map to data bits 0..5.
                    bool white = ArucoDict6x6.IsWhite(markerId, row - 1, col - 1);
                    isDataBlack = !white;
                }

                gfx.DrawRectangle(isDataBlack ? blackBrush : whiteBrush,
                    left + col * cell, top + row * cell, cell, cell);
            }
        }
    }

    // ═════════════════════════════════════════════════════════════════════
    // Occupied-rect helpers — track drawing content so ArUco markers can
    // avoid colliding with titleblock, kit tables, cursors, and splices.
    // ═════════════════════════════════════════════════════════════════════
    private List<XRect> ComputeOccupiedRects(FormboardData fb, double pw, double ph, PdfExportOptions options, FormboardSheet? sheet = null)
    {
        var rects = new List<XRect>();

        // Proprietary notice (only on sheets that have it enabled)
        if (sheet?.ShowProprietaryNotice == true)
        {
            // The 360×70 size passed for placement must match the rect added below.
            var origin = FormboardSheet.GetProprietaryNoticeOrigin(sheet.ProprietaryNoticePosition, pw, ph, 360, 70);
            rects.Add(new XRect(origin.X, origin.Y, 360, 70));
        }

        // Calibration corner targets
        if (options.IncludeARCalibrationTargets)
        {
            // Each rect spans centre ±50 around the corner targets drawn at 100 pt in, matching
            // their white disc.
            double cr = 100;
            rects.Add(new XRect(50, 50, cr, cr));
            rects.Add(new XRect(pw - cr - 50, 50, cr, cr));
            rects.Add(new XRect(50, ph - cr - 50, cr, cr));
            rects.Add(new XRect(pw - cr - 50, ph - cr - 50, cr, cr));
        }

        // Title block (bottom-center when AR content is enabled, otherwise bottom-right)
        if (options.IncludeTitleBlock && fb.TitleBlock != null)
        {
            double tbW = 400, tbH = 100;
            // Any AR option centres the title block. For a 1224 pt width that gives x=412;
            // otherwise x=804.
            double tbX = (options.IncludeARMarkerGrid || options.IncludeARCalibrationTargets || options.IncludeARBranchMarkers) ? (pw - tbW) / 2 : (pw - tbW - 20);
            double tbY = ph - tbH - 20;
            rects.Add(new XRect(tbX, tbY, tbW, tbH));
        }

        // Drawing zone borders (thin frames around the sheet edge)
        if (fb.ShowDrawingZones)
        {
            // These are 30 pt bands along each sheet edge.
            rects.Add(new XRect(0, 0, pw, 30));
            rects.Add(new XRect(0, ph - 30, pw, 30));
            rects.Add(new XRect(0, 0, 30, ph));
            rects.Add(new XRect(pw - 30, 0, 30, ph));
        }

        // Connector tables
        if (options.ShowConnectorTables)
        {
            foreach (var node in fb.Nodes)
            {
                var bounds = GetConnectionTableBounds(node, fb);
                if (bounds != null)
                {
                    var (x, y, w, h) = bounds.Value;
                    // 4 pt of padding on every side of each connector table.
                    rects.Add(new XRect(x - 4, y - 4, w + 8, h + 8));
                }
            }
        }

        // Nodes (100x100 square centered at node position)
        foreach (var node in fb.Nodes)
        {
            rects.Add(new XRect(node.Position.X - 50, node.Position.Y - 50, 100, 100));
        }

        // Splices (40x40 square centered at splice position)
        foreach (var sp in fb.Splices)
        {
            rects.Add(new XRect(sp.Position.X - 20, sp.Position.Y - 20, 40, 40));
        }

        return rects;
    }

    /// <summary>
    /// Flatten every wire's visual path into a set of segments for spacing avoidance.
    /// Wires whose path cannot be computed or has fewer than two points are skipped.
    /// </summary>
    private List<(XPoint A, XPoint B)> ComputeWireAvoidanceSegments(FormboardData fb)
    {
        var segs = new List<(XPoint A, XPoint B)>();
        foreach (var wire in fb.Wires)
        {
            List<Point2D> pts;
            // A wire whose path throws is left out, so one bad wire doesn't stop the export.
            try { pts = wire.GetVisualPoints(fb.StubOutLength); } catch { continue; }
            if (pts is null || pts.Count < 2) continue;
            // n points give n−1 segments.
            for (int i = 0; i < pts.Count - 1; i++)
                segs.Add((new XPoint(pts[i].X, pts[i].Y), new XPoint(pts[i + 1].X, pts[i + 1].Y)));
        }
        return segs;
    }

    /// <summary>Euclidean distance from point P to the closed segment AB.</summary>
    private static double DistancePointToSegment(double px, double py, XPoint a, XPoint b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double segLen2 = dx * dx + dy * dy;
        // t is the projection of P onto AB, clamped to [0,1] so the nearest point stays on the
        // segment. A zero-length segment uses A to avoid dividing by zero. For A=(0,0), B=(10,0),
        // P=(15,3): t=1.5 clamps to 1, so the distance is sqrt(25+9) ≈ 5.83.
        double t = segLen2 < 1e-9 ? 0 : Math.Max(0, Math.Min(1, ((px - a.X) * dx + (py - a.Y) * dy) / segLen2));
        double cx = a.X + t * dx - px, cy = a.Y + t * dy - py;
        return Math.Sqrt(cx * cx + cy * cy);
    }

    // ═════════════════════════════════════════════════════════════════════
    // AR Branch Markers — ArUco markers walked along wire paths so QR anchor
    // tracking can use the existing branch topology directly.
    // ═════════════════════════════════════════════════════════════════════
    private void DrawARBranchMarkers(XGraphics gfx, FormboardData fb,
                                       double markerSizePts, double spacingPts,
                                       double offsetPts,
                                       List<XRect>? markerRectsOut = null)
    {
        // Merged segments grouped by the set of wires they carry.
        var segments = ComputePdfMergedSegments(fb);

        // The key is the wire IDs sorted by their string form, so segments carrying the same wire
        // set in any order form one chain. Segments with no wires give an empty key and are
        // dropped.
        var chainKeyed = segments
            .GroupBy(s => string.Join(",", s.WireIds.OrderBy(id => id.ToString())))
            .Where(g => g.Key.Length > 0)
            .ToList();

        int markerIdx = 0;
        foreach (var chain in chainKeyed)
        {
            // IDs 200..249 repeat after every 50 chains.
            int markerId = 200 + (markerIdx % 50);    // ArUco IDs 200..249
            double accumulated = 0.0;

            // A segment's SourcePath polyline is used when it has at least two points; otherwise
            // the straight Start→End line is used.
            foreach (var (startPt, endPt) in chain.SelectMany(s =>
                        s.SourcePath != null && s.SourcePath.Count > 1
                            ? s.SourcePath.Zip(s.SourcePath.Skip(1), (a, b) => (a, b))
                            : new[] { (s.Start, s.End) }))
            {
                double dx = endPt.X - startPt.X;
                double dy = endPt.Y - startPt.Y;
                double length = Math.Sqrt(dx * dx + dy * dy);

                // Pieces under 1 pt are skipped without adding to the carried distance, which also
                // avoids dividing by a near-zero length.
                if (length < 1.0) continue;

                double uX = dx / length, uY = dy / length;
                // This is the left-hand normal of the direction, so a positive offset shifts
                // markers to that side of the path.
                double nX = -uY, nY = uX;

                // The first position is spacing minus the distance already walked, so spacing
                // carries across pieces and markers start one full spacing in, not at the chain
                // start. With spacing 100, a 70 pt piece gets no marker, and the next piece gets
                // its first marker 30 pt in.
                for (double s = spacingPts - accumulated; s < length; s += spacingPts)
                {
                    double px = startPt.X + uX * s + nX * offsetPts;
                    double py = startPt.Y + uY * s + nY * offsetPts;
                    double left = px - markerSizePts / 2;
                    double top  = py - markerSizePts / 2;
                    DrawSingleArucoMarker(gfx, left, top, markerSizePts, markerId);
                    // Returned rects let the caller keep other content clear of the branch
                    // markers.
                    markerRectsOut?.Add(new XRect(left, top, markerSizePts, markerSizePts));
                }

                // Modulo keeps the carried distance in [0, spacing) however long the piece was.
                accumulated = (accumulated + length) % spacingPts;
            }

            markerIdx++;
        }
    }

    // ═════════════════════════════════════════════════════════════════════
    // AR Reference Targets — Four corner targets for calibration
    // ═════════════════════════════════════════════════════════════════════
    private void DrawARCalibrationTargets(XGraphics gfx, double pw, double ph)
    {
        // Four corner locator markers with crosshair pattern
        // These give an app precise scale and orientation references
        var corners = new (double x, double y, string label)[]
        {
            (100, 100,                  "1"),  // Top-left
            (pw - 100, 100,             "2"),  // Top-right
            (100, ph - 100,             "3"),  // Bottom-left
            (pw - 100, ph - 100,        "4"),  // Bottom-right
        };

        var crossPen = new XPen(XColors.Black, 2.5);
        var circlePen = new XPen(XColors.Black, 1.5);
        var labelFont = CreateFont("Arial", 16, bold: true, italic: false);

        foreach (var (cx, cy, label) in corners)
        {
            // White circle behind each target for visibility
            gfx.DrawEllipse(XBrushes.White, cx - 50, cy - 50, 100, 100);

            // Crosshair
            gfx.DrawLine(crossPen, cx - 72, cy, cx + 72, cy);
            gfx.DrawLine(crossPen, cx, cy - 72, cx, cy + 72);

            // Circle
            gfx.DrawEllipse(circlePen, cx - 36, cy - 36, 72, 72);

            // Dot at center
            gfx.DrawEllipse(XBrushes.Black, cx - 4, cy - 4, 8, 8);

            // Label
            gfx.DrawString(label, labelFont, XBrushes.Black,
                cx + 8, cy - 8, new XStringFormat { Alignment = XStringAlignment.Near, LineAlignment = XLineAlignment.Far });
        }
    }
    private void DrawBorder(XGraphics gfx, double width, double height, double margin)
    {
        var pen = new XPen(XColors.Black, 2);
        // The frame is inset by the margin on all four sides.
        gfx.DrawRectangle(pen, margin, margin, width - margin * 2, height - margin * 2);
    }

    private void DrawWire(XGraphics gfx, WireConnection wire)
    {
        // A polyline needs at least two points.
        if (wire.Waypoints.Count < 2) return;

        var color = ParseColor(wire.Color);
        const double drawW = 4.0;

        var points = wire.Waypoints.Select(w => new XPoint(w.X, w.Y)).ToArray();

        // White wires are nearly invisible against the white background — wrap the wire in
        // a solid black halo so white bodies read as "white wire" instead of "no wire".
        // The halo sits behind the color stroke so solid-color wires render unchanged.
        string c = wire.Color?.ToUpperInvariant() ?? "";
        // Only these four spellings count as white; comparison ignores case through the
        // upper-casing above.
        if (c == "#FFFFFF" || c == "#FFF" || c == "FFFFFF" || c == "FFF")
        {
            // The halo is 5.2 pt wide, leaving a 0.6 pt black edge on each side of the 4 pt body.
            var haloPen = new XPen(XColors.Black, drawW * 1.3) { LineJoin = XLineJoin.Round };
            gfx.DrawLines(haloPen, points);
        }

        var pen = new XPen(color, drawW) { LineJoin = XLineJoin.Round };
        gfx.DrawLines(pen, points);

        // Stripe overlay
        if (!string.IsNullOrEmpty(wire.StripeColor))
        {
            // Stripe width is 1.6 pt for a 4 pt body, never below 1 pt.
            double stripeW = Math.Max(1.0, drawW * 0.40);  // narrower ribbon over body
            var stripePen = new XPen(ParseColor(wire.StripeColor), stripeW) { LineJoin = XLineJoin.Round };
            gfx.DrawLines(stripePen, points);
        }

        // Visible wire labels
        foreach (var label in wire.Labels)
        {
            if (!label.IsVisible) continue;
            DrawWireLabel(gfx, wire, label);
        }
    }
}
