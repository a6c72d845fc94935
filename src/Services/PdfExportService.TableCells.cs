/*
 * Draws the connection table, connector markers and annotations of a formboard PDF page.
 * BuildPdfTableColumns produces (Header, Width, Field) triples, and DrawPdfTableCell switches on
 * the Field string for each cell, so both must agree on the field keys. Custom columns use the key
 * "custom:" plus the label. GetConnectionTableBounds rebuilds a table rectangle from fixed widths
 * and a row count so that DrawNodeQrCode can place a QR code to its right. ComputeNailPoints
 * collects deduplicated nail positions from nodes, splices and merged wire segments for
 * DrawNailMarks, and the remaining methods draw branch nodes, splices, loose-end plugs and
 * dimension lines.
 */
using System.IO;
using System.IO.Compression;
using ClosedXML.Excel;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QRCoder;
using IxdeLor.Helpers;
using IxdeLor.Models;

namespace IxdeLor.Services
{
    public partial class PdfExportService
    {
        /// <summary>
        /// Visibility flags come from the table config and fall back to the board-level flags when
        /// tcfg is null. Widths come from the passed values unless the config asks for a custom
        /// layout. The order of the checks below fixes the left-to-right column order.
        /// </summary>
        private static List<(string Header, double Width, string Field)> BuildPdfTableColumns(
            XGraphics gfx, ConnectionTable? tcfg, FormboardData fb, XFont measureFont,
            double colFrom, double colTo, double colWire, double colColor,
            double colGauge, double colFunc)
        {
            // A custom layout replaces all six passed widths. LENGTH has no width parameter and is
            // handled where it is added.
            if (tcfg?.UseCustomLayout == true)
            {
                colFrom = tcfg.PinNumberWidth;
                colTo = tcfg.DestinationWidth;
                colWire = tcfg.WireNumberWidth;
                colColor = tcfg.WireColorWidth;
                colGauge = tcfg.WireGaugeWidth;
                colFunc = tcfg.FunctionWidth;
            }

            var result = new List<(string, double, string)>();

            if (tcfg?.ShowPinNumber ?? fb.ConnectionTableShowPinColumn)
                result.Add(("FROM", colFrom, "pin"));
            if (tcfg?.ShowDestination ?? fb.ConnectionTableShowDestinationColumn)
                result.Add(("TO", colTo, "dest"));
            if (tcfg?.ShowWireNumber ?? fb.ConnectionTableShowWireColumn)
                result.Add(("WIRE#", colWire, "wire"));
            if (tcfg?.ShowWireColor ?? fb.ConnectionTableShowColorColumn)
                result.Add(("COLOR", colColor, "color"));
            if (tcfg?.ShowWireGauge ?? fb.ConnectionTableShowGaugeColumn)
                result.Add(("GAUGE", colGauge, "gauge"));
            if (tcfg?.ShowLength ?? fb.ConnectionTableShowLengthColumn)
                result.Add(("LENGTH", tcfg?.UseCustomLayout == true ? tcfg.LengthWidth : 55.0, "length"));
            if (tcfg?.ShowFunction ?? fb.ConnectionTableShowFunctionColumn)
                result.Add(("FUNCTION", colFunc, "func"));

            // User-defined custom columns.
            foreach (var label in tcfg?.CustomColumns ?? new List<string>())
            {
                // Blank labels are skipped, so they never produce an empty column.
                if (string.IsNullOrWhiteSpace(label)) continue;
                // The width is the measured upper-case header plus 14 of padding, clamped to
                // 45..110. A header measuring 20 gives 34 and is raised to 45, and one measuring
                // 120 gives 134 and is cut to 110.
                double w = gfx.MeasureString(label.ToUpperInvariant(), measureFont).Width + 14.0;
                w = Math.Clamp(w, 45.0, 110.0);
                // The header is upper-cased, but the field key keeps the label's original case
                // after "custom:", because DrawPdfTableCell uses that text as the CustomFields
                // lookup key.
                result.Add((label.ToUpperInvariant(), w, "custom:" + label));
            }

            // Falls back to a single FROM column so a table never has zero columns.
            if (result.Count == 0)
                result.Add(("FROM", colFrom, "pin"));

            return result;
        }

        /// <summary>
        /// Draws one cell whose rectangle starts at (cx, ry) and is col.Width by rowH. Text is
        /// centred in it, and the content is picked by the column's field key.
        /// </summary>
        private void DrawPdfTableCell(XGraphics gfx, (string Header, double Width, string Field) col,
            double cx, double ry, double rowH, XFont cellFont, XBrush textBrush, XBrush grayBrush,
            string from, string dest, string wireId, string? color, string? stripeColor,
            string gauge, string function, bool hasWire, FormboardWire? wire, FormboardData fb,
            bool showWireColorName = true)
        {
            var rect = new XRect(cx, ry, col.Width, rowH);

            switch (col.Field)
            {
                case "pin":
                    gfx.DrawString(from, cellFont, textBrush, rect, XStringFormats.Center);
                    break;
                case "dest":
                    gfx.DrawString(dest, cellFont, textBrush, rect, XStringFormats.Center);
                    break;
                case "wire":
                    var displayWireId = wireId;
                    // The colour abbreviation is appended only when names are wanted, the row has
                    // a wire, a main colour is set and the abbreviation is non-empty. For example
                    // W12 becomes "W12 - " followed by the abbreviation.
                    if (showWireColorName && hasWire && color != null)
                    {
                        // Reads the colour-code standard from the instance's current export
                        // options, which is why this method is not static.
                        var colorAbbr = WireColorAbbreviations.FormatWireColorByName(color, stripeColor, _currentOptions.ColorCodeStandard);
                        if (!string.IsNullOrEmpty(colorAbbr))
                        {
                            displayWireId = $"{wireId} - {colorAbbr}";
                        }
                    }
                    gfx.DrawString(displayWireId, cellFont, textBrush, rect, XStringFormats.Center);
                    break;
                case "color":
                    if (hasWire && color != null)
                    {
                        var cleanedMajor = FbWireColorHex(color);
                        var swatchBrush = new XSolidBrush(ParseColor(cleanedMajor));
                        // The swatch is inset 4 on each side and 3 top and bottom. A 60 by 18 cell
                        // gives a 52 by 12 swatch.
                        double swatchX = cx + 4, swatchY = ry + 3, swatchW = col.Width - 8, swatchH = rowH - 6;
                        var swatchPen = new XPen(XColor.FromArgb(140, 0, 0, 0), 0.6);
                        gfx.DrawRoundedRectangle(swatchPen, swatchBrush, swatchX, swatchY, swatchW, swatchH, 4, 4);

                        // A stripe colour adds a 3-wide line across the swatch's vertical middle,
                        // inset 4 from each end.
                        if (!string.IsNullOrEmpty(stripeColor))
                        {
                            var cleanedMinor = FbWireColorHex(stripeColor);
                            var stripePen = new XPen(ParseColor(cleanedMinor), 3);
                            gfx.DrawLine(stripePen, swatchX + 4, swatchY + swatchH / 2, swatchX + swatchW - 4, swatchY + swatchH / 2);
                        }
                    }
                    else
                    {
                        // Rows without a wire or without a main colour show a grey dash instead of
                        // a swatch.
                        gfx.DrawString("—", cellFont, grayBrush, rect, XStringFormats.Center);
                    }
                    break;
                case "gauge":
                    gfx.DrawString(gauge, cellFont, textBrush, rect, XStringFormats.Center);
                    break;
                case "length":
                    gfx.DrawString(FbWireLengthText(wire, fb), cellFont, textBrush, rect, XStringFormats.Center);
                    break;
                case "func":
                    gfx.DrawString(function, cellFont, textBrush, rect, XStringFormats.Center);
                    break;
                // Any unmatched key is treated as "custom:" plus a label, and Substring(7) removes
                // the seven characters of that prefix to get the CustomFields key.
                default:
                    string key = col.Field.Substring(7);
                    string? customVal = null;
                    // A null wire, a null CustomFields or a missing key all leave customVal null,
                    // so an empty string is drawn.
                    wire?.CustomFields?.TryGetValue(key, out customVal);
                    gfx.DrawString(customVal ?? "", cellFont, textBrush, rect, XStringFormats.Center);
                    break;
            }
        }

        private static string FbWireLengthText(FormboardWire? wire, FormboardData fb)
        {
            // An empty string is returned when LengthService reports no length; otherwise the
            // length is formatted in the board's unit.
            var pts = LengthService.WireLengthPoints(wire);
            return pts.HasValue ? LengthService.FormatPoints(pts.Value, fb.LengthUnit) : "";
        }

        /// <summary>Table bounds (x, y, width, height).</summary>
        private (double X, double Y, double Width, double Height)? GetConnectionTableBounds(FormboardNode node, FormboardData fb)
        {
            // A node without a connector has no table and therefore no bounds.
            if (node.Connector == null) return null;

            double cx = node.Position.X + node.TableOffset.Width;
            double cy = node.Position.Y + node.TableOffset.Height;
            // Fixed widths are used regardless of which columns are actually shown; they sum to
            // 320.
            double wA = 50.0, wT = 50.0, wW = 60.0, wC = 60.0, wG = 45.0, wL = 55.0;
            double W = wA + wT + wW + wC + wG + wL;

            double headerH = 20;
            double rowH = 18;
            double footerH = 20;

            int rowCount = 0;
            // With a pin list, each pin counts if some wire starts or ends on this node at that
            // pin number. With ShowUnconnectedPins set, every pin counts.
            if (node.Connector.PinConfiguration != null && node.Connector.PinConfiguration.Count > 0)
            {
                foreach (var pin in node.Connector.PinConfiguration)
                {
                    var wire = fb.Wires.FirstOrDefault(w =>
                        (w.StartNode?.Id == node.Id && w.StartPin?.Number == pin.Number) ||
                        (w.EndNode?.Id == node.Id && w.EndPin?.Number == pin.Number));
                    if (wire != null || node.ShowUnconnectedPins)
                    {
                        rowCount++;
                    }
                }
            }
            else
            {
                // Without a pin list, each wire touching the node counts once, even when both of
                // its ends are here. Showing unconnected pins raises the count to TotalPins if
                // that is larger.
                rowCount = fb.Wires.Count(w => w.StartNode?.Id == node.Id || w.EndNode?.Id == node.Id);
                if (node.ShowUnconnectedPins && node.Connector.TotalPins > rowCount)
                {
                    rowCount = node.Connector.TotalPins;
                }
            }

            // Zero rows means no table, and DrawNodeQrCode then draws no QR code.
            if (rowCount == 0) return null;

            // The table is centred on the node position plus TableOffset. With 5 rows, H = 20 +
            // 5×18 + 20 = 130, so x = cx − 160 and y = cy − 65.
            double H = headerH + rowCount * rowH + footerH;
            double x = cx - W / 2;
            double y = cy - H / 2;

            return (x, y, W, H);
        }

        private void DrawConnectorQRCode(XGraphics gfx, string designator, double posX, double posY, double tableLeft, double tableTop, double tableWidth, double tableHeight)
        {
            // The payload joins the designator and position to one decimal using the current
            // culture's number format. For example J1 at (100, 42.5) gives "VH:J1:100.0:42.5".
            string deepLink = $"VH:{designator}:{posX:F1}:{posY:F1}";

            // Any exception from generating or drawing the code is caught and ignored, so the page
            // is still produced without the QR code.
            try
            {
                var qrGenerator = new QRCoder.QRCodeGenerator();
                var qrCodeData = qrGenerator.CreateQrCode(deepLink, QRCoder.QRCodeGenerator.ECCLevel.M);
                var qrCode = new PngByteQRCode(qrCodeData);
                // The PNG is rendered at 10 pixels per module but drawn 40 units square, so this
                // setting only affects sharpness.
                byte[] qrBytes = qrCode.GetGraphic(10); // 10 pixels per module

                using (var msStream = new MemoryStream(qrBytes))
                {
                    // FromStream receives a factory that opens a fresh MemoryStream over the same
                    // PNG bytes each time it is called.
                    var qrXImage = XImage.FromStream(() => new MemoryStream(qrBytes));
                    double qrSize = 40;
                    // The code sits 6 units right of the table's right edge, centred vertically. A
                    // table with top 100 and height 130 gives y = 145.
                    double x = tableLeft + tableWidth + 6;
                    double y = tableTop + (tableHeight - qrSize) / 2;

                    gfx.DrawImage(qrXImage, x, y, qrSize, qrSize);

                    // The designator is drawn in 5-point grey inside an 8-high box just under the
                    // code, the same width as the code.
                    var labelFont = CreateFont("Arial", 5, false, false);
                    gfx.DrawString(designator, labelFont, XBrushes.Gray, new XRect(x, y + qrSize + 1, qrSize, 8), XStringFormats.Center);
                }
            }
            catch
            {
            }
        }

        /// <summary>The node's QR code beside its connection table; a node without a table gets none.</summary>
        private void DrawNodeQrCode(XGraphics gfx, FormboardNode node, FormboardData fb)
        {
            // GetConnectionTableBounds returns null for nodes without a connector or without rows,
            // and those nodes get no QR code.
            if (GetConnectionTableBounds(node, fb) is not { } table) return;
            DrawConnectorQRCode(gfx, node.Designator, node.Position.X, node.Position.Y,
                table.X, table.Y, table.Width, table.Height);
        }

        /// <summary>
        /// Nail marks at branches, splices, wire starts/ends/bends, plus straight runs.
        /// </summary>
        private List<XPoint> ComputeNailPoints(FormboardData fb, PdfExportOptions options)
        {
            // Every point goes through Add, so insertion order decides which of two close points
            // survives: branch nodes first, then splices, joints and straight runs.
            var nails = new List<(double X, double Y)>();
            const double tol = 0.5;
            // The tolerance is a square box of ±0.5 in each axis, not a radius.
            bool Near(double x1, double y1, double x2, double y2) =>
                Math.Abs(x1 - x2) <= tol && Math.Abs(y1 - y2) <= tol;
            void Add(double x, double y)
            {
                if (!nails.Any(n => Near(n.X, n.Y, x, y))) nails.Add((x, y));
            }

            foreach (var bn in fb.BranchNodes) Add(bn.Position.X, bn.Position.Y);
            foreach (var sp in fb.Splices) Add(sp.Position.X, sp.Position.Y);

            var segments = ComputePdfMergedSegments(fb);
            // Segment endpoints are grouped by coordinates rounded to whole units. Ends that round
            // to the same pair count as one joint; Math.Round's default rounds halves to even.
            var joints = new Dictionary<(long sx, long sy), List<(MergedWireSegment seg, bool atStart)>>();
            (long, long) Key(double x, double y) => ((long)Math.Round(x), (long)Math.Round(y));
            foreach (var seg in segments)
            {
                var k1 = Key(seg.Start.X, seg.Start.Y);
                if (!joints.TryGetValue(k1, out var l1)) joints[k1] = l1 = new();
                l1.Add((seg, true));
                var k2 = Key(seg.End.X, seg.End.Y);
                if (!joints.TryGetValue(k2, out var l2)) joints[k2] = l2 = new();
                l2.Add((seg, false));
            }

            // When two segments meet, their outward directions have dot product −cos θ, where θ is
            // the deviation from straight. A nail is added when θ exceeds NailBendAngleDeg. With a
            // 20° setting, a straight joint (dot −1) gets none and a right angle (dot 0 > −0.94)
            // gets one.
            double cosThreshold = Math.Cos(options.NailBendAngleDeg * Math.PI / 180.0);
            foreach (var kv in joints)
            {
                var group = kv.Value;
                var (seg0, atStart0) = group[0];
                double px = atStart0 ? seg0.Start.X : seg0.End.X;
                double py = atStart0 ? seg0.Start.Y : seg0.End.Y;
                // Three or more segment ends at one joint mark a junction, which always gets a
                // nail at the first entry's endpoint.
                if (group.Count >= 3) { Add(px, py); continue; }
                if (group.Count == 2)
                {
                    var dirs = new List<(double dx, double dy)>();
                    foreach (var (seg, atStart) in group)
                    {
                        // The direction is taken away from the joint, whichever end of the segment
                        // lies there.
                        double dx = atStart ? seg.End.X - seg.Start.X : seg.Start.X - seg.End.X;
                        double dy = atStart ? seg.End.Y - seg.Start.Y : seg.Start.Y - seg.End.Y;
                        double len = Math.Sqrt(dx * dx + dy * dy);
                        // Zero-length segments give no direction, and with fewer than two
                        // directions no nail is placed.
                        if (len > 0.000001) dirs.Add((dx / len, dy / len));
                    }
                    if (dirs.Count == 2 && (dirs[0].dx * dirs[1].dx + dirs[0].dy * dirs[1].dy) > -cosThreshold)
                        Add(px, py);
                    continue;
                }
                {
                    // A joint with one segment end is a free end. Segments longer than 54 get a
                    // nail 36 units inward along them. A segment from (0,0) to (100,0) with its
                    // free end at the start gets a nail at (36,0).
                    var (seg, atStart) = group[0];
                    double dx = atStart ? seg.End.X - seg.Start.X : seg.Start.X - seg.End.X;
                    double dy = atStart ? seg.End.Y - seg.Start.Y : seg.Start.Y - seg.End.Y;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    if (len > 54.0)
                        Add(px + (dx / len) * 36.0,
                            py + (dy / len) * 36.0);
                }
            }

            // Spacing is given in inches and converted at 72 units per inch, so 2 inches is 144
            // units.
            double stepUnits = options.NailRunSpacingInches * 72.0;
            foreach (var seg in segments)
            {
                // A segment is treated as curved if its source path has more than two points, or
                // if any of its wires is a spline overall or at this segment's index. Curved
                // segments get no run nails.
                bool hasManualSpline = false;
                if (seg.SourcePath?.Count > 2)
                {
                    hasManualSpline = true;
                }
                else
                {
                    foreach (var wid in seg.WireIds)
                    {
                        var wire = fb.Wires.FirstOrDefault(w => w.Id == wid);
                        if (wire != null && seg.SegmentIndices.TryGetValue(wid, out int sIdx))
                        {
                            if (wire.IsSpline || (wire.SegmentSplines.TryGetValue(sIdx, out bool isSpline) && isSpline))
                            {
                                hasManualSpline = true;
                                break;
                            }
                        }
                    }
                }

                if (hasManualSpline) continue;

                double dx = seg.End.X - seg.Start.X, dy = seg.End.Y - seg.Start.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // Segments shorter than 1.5 steps get no run nails. Otherwise floor(len/step)
                // nails are spread evenly at i/(count+1). For len 500 and step 144, count is 3 and
                // the nails fall at 125, 250 and 375 along the segment.
                if (len < stepUnits * 1.5) continue;
                int count = (int)(len / stepUnits);
                for (int i = 1; i <= count; i++)
                {
                    double frac = (double)i / (count + 1);
                    Add(seg.Start.X + dx * frac, seg.Start.Y + dy * frac);
                }
            }

            return nails.Select(n => new XPoint(n.X, n.Y)).ToList();
        }

        /// <summary>
        /// Each nail is drawn as a crosshair: a circle of radius 7, a centre dot of radius 1.6, and
        /// four 4-unit ticks leading outward from the circle along the axes.
        /// </summary>
        private void DrawNailMarks(XGraphics gfx, List<XPoint> nails)
        {
            var markColor = XColor.FromArgb(200, 30, 60);
            var pen = new XPen(markColor, 1.2);
            var dot = new XSolidBrush(markColor);
            foreach (var n in nails)
            {
                gfx.DrawEllipse(pen, n.X - 7, n.Y - 7, 14, 14);
                gfx.DrawEllipse(dot, n.X - 1.6, n.Y - 1.6, 3.2, 3.2);
                gfx.DrawLine(pen, n.X - 7 - 4, n.Y, n.X - 7, n.Y);
                gfx.DrawLine(pen, n.X + 7, n.Y, n.X + 7 + 4, n.Y);
                gfx.DrawLine(pen, n.X, n.Y - 7 - 4, n.X, n.Y - 7);
                gfx.DrawLine(pen, n.X, n.Y + 7, n.X, n.Y + 7 + 4);
            }
        }

        private void DrawFbBranchNode(XGraphics gfx, BranchNode node)
        {
            double x = node.Position.X;
            double y = node.Position.Y;
            // The diamond's half-diagonal is half the diameter. The white inner diamond at 70%
            // leaves a black border, and a 4-wide black dot marks the centre.
            double size = node.Diameter / 2.0;

            var pts = new XPoint[]
            {
                new XPoint(x, y - size),
                new XPoint(x + size, y),
                new XPoint(x, y + size),
                new XPoint(x - size, y)
            };
            gfx.DrawPolygon(new XPen(XColors.Black, 1), XBrushes.Black, pts, XFillMode.Alternate);

            double innerSize = size * 0.7;
            var innerPts = new XPoint[]
            {
                new XPoint(x, y - innerSize),
                new XPoint(x + innerSize, y),
                new XPoint(x, y + innerSize),
                new XPoint(x - innerSize, y)
            };
            gfx.DrawPolygon(XBrushes.White, innerPts, XFillMode.Alternate);
            gfx.DrawEllipse(XBrushes.Black, x - 2, y - 2, 4, 4);

            if (!string.IsNullOrEmpty(node.DisplayLabel))
            {
                var font = CreateFont("Arial", node.LabelFontSize, true, false);
                var size2 = gfx.MeasureString(node.DisplayLabel, font);
                double tx = x + node.LabelOffset.X - size2.Width / 2.0;
                // ty places the text's top so its bottom sits 4 units above the diamond's top
                // point, then shifts it by LabelOffset. DrawString takes a baseline, so 0.85 of
                // the text height is added back as an approximate ascent.
                double ty = y - size - 4.0 - size2.Height + node.LabelOffset.Y;
                    gfx.DrawString(node.DisplayLabel, font, XBrushes.Black, tx, ty + size2.Height * 0.85);
            }
        }

        private void DrawFbSplice(XGraphics gfx, FormboardSplice splice)
        {
            double x = splice.Position.X;
            double y = splice.Position.Y;
            double size = splice.Size / 2.0;

            // The splice's bounding box, and later its label's, is passed to NoteItemBounds before
            // drawing.
            NoteItemBounds(gfx, x - size, y - size, splice.Size, splice.Size);
            gfx.DrawEllipse(XBrushes.Black, x - size, y - size, splice.Size, splice.Size);

            if (!string.IsNullOrEmpty(splice.Designator))
            {
                // The label is centred on the splice position plus LabelOffset, not above it. The
                // font defaults to Ubuntu Mono, with size 10 when LabelFontSize is zero or less.
                var font = CreateFont(splice.LabelFontFamily ?? "Ubuntu Mono", splice.LabelFontSize > 0 ? splice.LabelFontSize : 10, true, false);
                var size2 = gfx.MeasureString(splice.Designator, font);
                double tx = x + splice.LabelOffset.Width - size2.Width / 2.0;
                double ty = y + splice.LabelOffset.Height - size2.Height / 2.0;
                NoteItemBounds(gfx, tx, ty, size2.Width, size2.Height);
                gfx.DrawString(splice.Designator, font, XBrushes.Black, new XRect(tx, ty, size2.Width, size2.Height), XStringFormats.TopLeft);
            }
        }

        private void DrawFbLooseEnd(XGraphics gfx, FormboardLooseEnd looseEnd, FormboardData fb, List<MergedWireSegment>? mergedSegments)
        {
            double angle = 0.0;
            // The plug's angle follows the first wire ending on this loose end; with no wire, the
            // angle stays 0.
            var connectedWire = fb.Wires.FirstOrDefault(w => w.StartLooseEnd?.Id == looseEnd.Id || w.EndLooseEnd?.Id == looseEnd.Id);
            if (connectedWire != null)
            {
                var branchPath = FbBranchFreePath(connectedWire, fb);
                // A branch-free path is used when FbBranchFreePath returns one. Otherwise the
                // wire's visual points are sampled against the merged segments, which are computed
                // here if the caller passed none.
                var path = branchPath ?? MergedSegmentService.SampleWirePath(connectedWire.GetVisualPoints(fb.StubOutLength), connectedWire, mergedSegments ?? ComputePdfMergedSegments(fb), 20);
                // The flag tells EndpointOutwardAngle which end of the path belongs to this loose
                // end, and a null result falls back to 0.
                angle = WireGeometry.EndpointOutwardAngle(path, connectedWire.StartLooseEnd?.Id == looseEnd.Id) ?? 0.0;
            }

            double plugLen = looseEnd.Size * 1.3;
            // Size 10 gives a plug 13 long and 3.8 wide. Size 8 gives 10.4 long, with the width
            // raised from 3.04 to the 3.5 minimum.
            double plugWid = Math.Max(3.5, looseEnd.Size * 0.38);
            var plugBrush = new XSolidBrush(XColor.FromArgb(216, 154, 98));
            var plugPen = new XPen(XColor.FromArgb(139, 90, 43), 1);

            // Save and Restore keep the translate and rotate from affecting later drawing. The
            // plug starts at the loose-end position and extends along the rotated x axis, centred
            // on it, with a centre line from 20% to 85% of its length.
            var state = gfx.Save();
            gfx.TranslateTransform(looseEnd.Position.X, looseEnd.Position.Y);
            gfx.RotateTransform(angle);
            gfx.DrawRoundedRectangle(plugPen, plugBrush, 0, -plugWid / 2.0, plugLen, plugWid, plugWid / 2.0, plugWid / 2.0);
            gfx.DrawLine(plugPen, plugLen * 0.2, 0, plugLen * 0.85, 0);
            gfx.Restore(state);

            // The label is drawn after Restore, so it stays unrotated and is centred on the
            // position plus LabelOffset.
            if (looseEnd.ShowLabel && !string.IsNullOrEmpty(looseEnd.Designator))
            {
                var labelFont = CreateFont(looseEnd.LabelFontFamily ?? "Ubuntu Mono", looseEnd.LabelFontSize > 0 ? looseEnd.LabelFontSize : 10, true, false);
                var size = gfx.MeasureString(looseEnd.Designator, labelFont);
                double tx = looseEnd.Position.X + looseEnd.LabelOffset.Width - size.Width / 2.0;
                double ty = looseEnd.Position.Y + looseEnd.LabelOffset.Height - size.Height / 2.0;
                    gfx.DrawString(looseEnd.Designator, labelFont, XBrushes.Black, new XRect(tx, ty, size.Width, size.Height), XStringFormats.TopLeft);
            }
        }

        /// <summary>Extension lines + arrowed dimension line + label.</summary>
        private void DrawFbDimension(XGraphics gfx, DimensionAnnotation dim)
        {
            double sx = dim.Start.X, sy = dim.Start.Y;
            double ex = dim.End.X, ey = dim.End.Y;

            double angle = Math.Atan2(ey - sy, ex - sx);
            double normalFlip = dim.IsFlipped ? -1.0 : 1.0;
            // The offset normal is (−sin, cos) of the start-to-end angle scaled by Offset, and
            // IsFlipped reverses it. From (0,0) to (100,0) with Offset 10, the dimension line runs
            // at y = 10.
            double nx = -Math.Sin(angle) * dim.Offset * normalFlip;
            double ny = Math.Cos(angle) * dim.Offset * normalFlip;

            double dsx = sx + nx, dsy = sy + ny;
            double dex = ex + nx, dey = ey + ny;

            var color = dim.Color ?? "#000000";
            var lineColor = ParseColor(color);
            var pen = new XPen(lineColor, 1.0);
            var extPen = new XPen(lineColor, 0.5);

            // Dependent (extension) lines
            gfx.DrawLine(extPen, sx, sy, dsx, dsy);
            // Extension lines use the 0.5 pen and the dimension line uses the 1.0 pen.
            gfx.DrawLine(extPen, ex, ey, dex, dey);
            gfx.DrawLine(pen, dsx, dsy, dex, dey);

            // The start arrow uses the reversed angle so both arrowheads point outward.
            DrawFbDimArrow(gfx, dsx, dsy, angle + Math.PI, pen);
            DrawFbDimArrow(gfx, dex, dey, angle, pen);

            // The label sits at the midpoint of the offset line plus LabelOffset, on a mostly
            // opaque white rounded box padded 4 horizontally and 1 vertically.
            double mx = (dsx + dex) / 2.0 + dim.LabelOffset.Width;
            double my = (dsy + dey) / 2.0 + dim.LabelOffset.Height;
            string label = dim.DisplayText ?? "";
            if (!string.IsNullOrEmpty(label))
            {
                var textColor = ParseColor(color);
                var font = CreateFont("Ubuntu Mono", dim.FontSize > 0 ? dim.FontSize : 10, false, false);
                var size = gfx.MeasureString(label, font);
                var bg = new XSolidBrush(XColor.FromArgb(230, 255, 255, 255));
                gfx.DrawRoundedRectangle(bg, mx - size.Width / 2 - 4, my - size.Height / 2 - 1, size.Width + 8, size.Height + 2, 3, 3);
                gfx.DrawString(label, font, new XSolidBrush(textColor), new XRect(mx - size.Width / 2, my - size.Height / 2, size.Width, size.Height), XStringFormats.TopLeft);
            }
        }

        /// <summary>
        /// Draws two 8-long strokes back from the tip at ±30° around the given angle. For angle 0
        /// at tip (100,10), the strokes end near (93.07,14) and (93.07,6).
        /// </summary>
        private void DrawFbDimArrow(XGraphics gfx, double tipX, double tipY, double angle, XPen pen)
        {
            double arrowLen = 8.0;
            double arrowAngle = Math.PI / 6.0;
            double a1x = tipX - arrowLen * Math.Cos(angle - arrowAngle);
            double a1y = tipY - arrowLen * Math.Sin(angle - arrowAngle);
            double a2x = tipX - arrowLen * Math.Cos(angle + arrowAngle);
            double a2y = tipY - arrowLen * Math.Sin(angle + arrowAngle);
            gfx.DrawLine(pen, tipX, tipY, a1x, a1y);
            gfx.DrawLine(pen, tipX, tipY, a2x, a2y);
        }
    }
}
