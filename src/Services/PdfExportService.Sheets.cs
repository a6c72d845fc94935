/*
 * Draws formboard connection tables onto a PDF page with PdfSharpCore: one for a connector node,
 * one for a splice, and one for a loose end, which reuses the splice path through a temporary
 * splice view. Each drawing method first looks for a stored table whose id is not the item's auto
 * table id and uses it to decide the table's position. It then opens a TableScaleScope around that
 * point and settles the header, row and footer heights. Next it gets columns from
 * BuildPdfTableColumns, and finally draws the frame, tinted header, cells through
 * DrawPdfTableCell, dividers and an optional footer. The scope is held with using var, so every
 * return path restores the graphics state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using PdfSharpCore.Drawing;
using IxdeLor.Helpers;
using IxdeLor.Models;
using IxdeLor.Views;

namespace IxdeLor.Services
{
    public partial class PdfExportService
    {
        // --- Formboard connection table ---

        private void DrawFbConnectionTable(XGraphics gfx, FormboardNode node, FormboardData fb)
        {
            // A node with no connector has no pin table, so nothing is drawn.
            if (node.Connector == null) return;

            // The auto table, whose id comes from FormboardCanvas.AutoTableId(node.Id), is
            // excluded here and is looked up separately below only for scale and layout settings.
            var storedTable = fb.ConnectionTables.FirstOrDefault(t => t.ConnectorId == node.Id && t.Id != FormboardCanvas.AutoTableId(node.Id));
            // A stored table forces drawing even when the node's ShowConnectionTable flag is off.
            if (!node.ShowConnectionTable && storedTable == null) return;

            var cg = HarnessNodeGeometry.Resolve(node);
            // The stored table's own position wins; otherwise the table centre is the label centre
            // moved by the node's TableOffset.
            double tableX = storedTable?.Position.X ?? (cg.LabelCenter.X + node.TableOffset.Width);
            double tableY = storedTable?.Position.Y ?? (cg.LabelCenter.Y + node.TableOffset.Height);

            // Scale comes from the stored table, else from the auto table, else from
            // fb.DefaultTableScale.
            var tableForScale = storedTable ?? fb.ConnectionTables.FirstOrDefault(t => t.Id == FormboardCanvas.AutoTableId(node.Id));
            // Everything drawn below is scaled about (tableX, tableY), so the table grows or
            // shrinks around its own centre.
            using var tableScaleScope = new TableScaleScope(
                gfx, tableX, tableY, tableForScale != null ? ConnectionTableLayout.Scale(tableForScale) : fb.DefaultTableScale);

            // Base column widths in points, 340 in total; tw is recomputed from the built columns
            // further down.
            double colPin = 50, colDest = 70, colWireId = 60, colColor = 60, colGauge = 45, colWireFunc = 55;
            double tw = colPin + colDest + colWireId + colColor + colGauge + colWireFunc;
            double hdrH = 20, rowH = 18, ftrH = 20;
            double fontSize = fb.ConnectionTableFontSize > 0 ? fb.ConnectionTableFontSize : 9.0;
            // Cells are at least twice the font size, rounded up; at the default 9 pt that is 18,
            // so rows are at least 18 and header and footer at least 20.
            double minTableCellHeight = Math.Ceiling(fontSize * 2.0);
            hdrH = Math.Max(fb.ConnectionTableHeaderHeight, minTableCellHeight + 2);
            rowH = Math.Max(fb.ConnectionTableRowHeight, minTableCellHeight);
            ftrH = Math.Max(fb.ConnectionTableFooterHeight, minTableCellHeight + 2);

            // Build rows from live node/wire state, by the rule the canvas's table shares.
            var rows = HarnessTables.ConnectorTableRows(fb.Wires, node, node.ShowUnconnectedPins);

            // With no rows nothing is drawn, and the scope's Dispose still restores the transform.
            if (rows.Count == 0) return;

            // Widen the wire ID and function columns to fit their text; the color column gives up the extra width
            var cellFont = CreateFont(fb.ConnectionTableFont ?? "Ubuntu Mono",
                fb.ConnectionTableFontSize > 0 ? fb.ConnectionTableFontSize : 9.0, false, false);
            var baseWireIdW = colWireId;
            var baseWireFuncW = colWireFunc;
            var preferredWireIdW = colWireId;
            var preferredWireFuncW = colWireFunc;
            // Measures each row's wire ID and function text so the widths below can grow to fit
            // the longest entry.
            foreach (var row in rows)
            {
                var wireIdText = row.WireId;
                // Only connected rows with a colour get the " - " and colour abbreviation suffix,
                // so the measured width includes it.
                if (row.Connected && row.Color != null) {
                    var c = WireColorAbbreviations.FormatWireColorByName(row.Color, row.StripeColor, _currentOptions.ColorCodeStandard);
                    if (!string.IsNullOrEmpty(c)) wireIdText = row.WireId + " - " + c;
                }
                // The 12 and 10 point additions leave padding around the measured text.
                preferredWireIdW = Math.Max(preferredWireIdW, gfx.MeasureString(wireIdText, cellFont).Width + 12);
                preferredWireFuncW = Math.Max(preferredWireFuncW, gfx.MeasureString(row.Function ?? "", cellFont).Width + 10);
            }
            // Widening is capped at 105 for wire ID and 120 for function, so very long text cannot
            // widen the table without bound.
            colWireId = Math.Min(preferredWireIdW, 105.0);
            colWireFunc = Math.Min(preferredWireFuncW, 120.0);
            // Growth is never negative because the preferred widths start at the base widths. For
            // example, wire ID growing 60→90 and function 55→75 adds 50, which would leave colour
            // at 10, so it is clamped to 36.
            colColor = Math.Max(36, colColor - (colWireId - baseWireIdW + (colWireFunc - baseWireFuncW)));

            // This is the same lookup as tableForScale: the stored table, else the auto table.
            var storedTableFb = storedTable ?? fb.ConnectionTables.FirstOrDefault(t => t.Id == FormboardCanvas.AutoTableId(node.Id));
            if (storedTableFb != null && storedTableFb.UseCustomLayout) {
                // A custom layout gives header, rows and footer one shared height of at least font
                // size + 3; RowHeight 12 with FontSize 10 gives 13.
                double uniformW = Math.Max(storedTableFb.RowHeight, storedTableFb.FontSize + 3);
                ftrH = uniformW;
                rowH = uniformW;
                hdrH = uniformW;
            }
            // A hidden footer gets zero height, so th leaves it out and the footer block at the
            // end is skipped.
            if (storedTableFb != null && !storedTableFb.ShowFooter) ftrH = 0;

            // Each column is a (label, width, key) tuple; the key tells DrawPdfTableCell which
            // value to show.
            var pdfCols = BuildPdfTableColumns(gfx, storedTableFb, fb, cellFont, colPin, colDest, colWireId, colColor, colGauge, colWireFunc);
            tw = pdfCols.Sum(c => c.Width);
            // Example: header 20, five rows of 18 and footer 20 give th = 130.
            double th = hdrH + rows.Count * rowH + ftrH;
            double tx = tableX - tw / 2;
            double ty = tableY - th / 2;
            // The bounds are passed in unscaled table coordinates while the scale transform is
            // active.
            NoteItemBounds(gfx, tx, ty, tw, th);

            var tablePen = new XPen(XColors.Black, 1.0);
            gfx.DrawRoundedRectangle(tablePen, XBrushes.White, tx, ty, tw, th, 4, 4);

            // Header: tinted background, bold text
            string pdfFontFamily = storedTableFb?.UseCustomLayout == true ? storedTableFb.FontFamily : (fb.ConnectionTableFont ?? "Ubuntu Mono");
            double pdfFontSize = storedTableFb?.UseCustomLayout == true
                ? storedTableFb.FontSize
                : (fb.ConnectionTableFontSize > 0 ? fb.ConnectionTableFontSize : 9.0);
            // An alpha of 26 gives a faint gray; the 1 pt inset keeps the tint inside the 1 pt
            // border.
            var headerTintBrush = new XSolidBrush(XColor.FromArgb(26, 128, 128, 128));
            gfx.DrawRectangle(headerTintBrush, tx + 1, ty + 1, tw - 2, hdrH);
            var headFont = CreateFont(pdfFontFamily, pdfFontSize, bold: true, italic: false);
            double htx = tx;
            // Header labels go left to right, each centred in its own column width.
            foreach (var (lbl, cw, _) in pdfCols) {
                gfx.DrawString(lbl, headFont, XBrushes.Black, new XRect(htx, ty, cw, hdrH), XStringFormats.Center);
                htx += cw;
            }
            gfx.DrawLine(new XPen(XColors.Black, 0.5), tx, ty + hdrH, tx + tw, ty + hdrH);

            // Rows, separated by thin lines
            var rowFont = CreateFont(pdfFontFamily, pdfFontSize, bold: false, italic: false);
            var grayBrush = new XSolidBrush(XColor.FromArgb(0xa0, 0xa0, 0xa0));
            // Row ri starts at ty + hdrH + ri × rowH; rows whose Connected flag is false are drawn
            // in gray.
            for (int ri = 0; ri < rows.Count; ri++) {
                var row = rows[ri];
                double ry = ty + hdrH + ri * rowH;
                var rowBrush = row.Connected ? XBrushes.Black : grayBrush;
                double rx = tx;
                foreach (var (lbl, cw, key) in pdfCols) {
                    DrawPdfTableCell(gfx, (lbl, cw, key), rx, ry, rowH, rowFont, rowBrush, grayBrush,
                        row.Pin, row.Destination, row.WireId, row.Color, row.StripeColor, row.Gauge, row.Function,
                        row.Connected, row.Wire, fb, storedTableFb?.ShowWireColorName ?? true);
                    rx += cw;
                }
                // Lines separate rows only; the last row meets the footer line or the frame
                // instead.
                if (ri < rows.Count - 1)
                    gfx.DrawLine(new XPen(XColor.FromArgb(77, 0, 0, 0), 0.5), tx, ry + rowH, tx + tw, ry + rowH);
            }
            // Vertical column dividers
            var colLinePen = new XPen(XColor.FromArgb(77, 0, 0, 0), 0.5);
            double dividerX = tx;
            // There are Count − 1 dividers, running from under the header down to the footer top,
            // or to the frame bottom when ftrH is 0.
            for (int ci = 0; ci < pdfCols.Count - 1; ci++) {
                dividerX += pdfCols[ci].Width;
                gfx.DrawLine(colLinePen, dividerX, ty + hdrH, dividerX, ty + th - ftrH);
            }

            if (ftrH > 0) {
                double fy = ty + th - ftrH;
                gfx.DrawLine(new XPen(XColors.Black, 1), tx, fy, tx + tw, fy);
                // The footer font is bold and one point larger than the cell font.
                var footerFont = CreateFont(pdfFontFamily, pdfFontSize + 1, true, false);
                string footerLabel = new ConnectionTableFooter(node.Designator, node.EffectivePartNumber, node.Function).Text;
                gfx.DrawString(footerLabel, footerFont, XBrushes.Black,
                    new XRect(tx, fy, tw, ftrH), XStringFormats.Center);
            }
        }

        // --- Formboard splice connection table ---
        private void DrawFbSpliceConnectionTable(XGraphics gfx, FormboardSplice splice, FormboardData fb)
        {
            // Matches a table keyed by LooseEndId, which is how the loose-end view's id finds its
            // table, or a splice table that is not the auto table.
            var storedSpliceTable = fb.ConnectionTables.FirstOrDefault(t =>
                t.LooseEndId == splice.Id || (t.SpliceId == splice.Id && t.Id != FormboardCanvas.AutoTableId(splice.Id)));
            if (!splice.ShowConnectionTable && storedSpliceTable == null) return;

            // Without a stored table, the centre is the splice position plus TableOffset.
            double cx = storedSpliceTable?.Position.X ?? (splice.Position.X + splice.TableOffset.Width);
            double cy = storedSpliceTable?.Position.Y ?? (splice.Position.Y + splice.TableOffset.Height);

            var tableForScale = storedSpliceTable ?? fb.ConnectionTables.FirstOrDefault(t => t.Id == FormboardCanvas.AutoTableId(splice.Id));
            using var tableScaleScope = new TableScaleScope(
                gfx, cx, cy, tableForScale != null ? ConnectionTableLayout.Scale(tableForScale) : fb.DefaultTableScale);

            // Unlike the connector table, these widths are passed unchanged; no text-fit widening
            // is done.
            double colPin = 50, colDest = 70, colWireId = 60, colColor = 60, colGauge = 45, colWireFunc = 55;
            double fontSize = fb.ConnectionTableFontSize > 0 ? fb.ConnectionTableFontSize : 9.0;
            double minTableCellHeight = Math.Ceiling(fontSize * 2.0);
            double hdrH = Math.Max(fb.ConnectionTableHeaderHeight, minTableCellHeight + 2);
            double rowH = Math.Max(fb.ConnectionTableRowHeight, minTableCellHeight);
            double ftrH = Math.Max(fb.ConnectionTableFooterHeight, minTableCellHeight + 2);

            // Unlike storedSpliceTable, this may be the auto table, whose layout and footer
            // settings then apply.
            var storedTable = storedSpliceTable ?? fb.ConnectionTables.FirstOrDefault(t => t.Id == FormboardCanvas.AutoTableId(splice.Id));
            if (storedTable != null && storedTable.UseCustomLayout) {
                double uniformW = Math.Max(storedTable.RowHeight, storedTable.FontSize + 3);
                ftrH = uniformW;
                rowH = uniformW;
                hdrH = uniformW;
            }
            if (storedTable != null && !storedTable.ShowFooter) ftrH = 0;

            // Measure table width from the columns
            var cellFont = CreateFont(fb.ConnectionTableFont ?? "Ubuntu Mono",
                fb.ConnectionTableFontSize > 0 ? fb.ConnectionTableFontSize : 9.0, false, false);
            // Columns and width are settled before the rows are built, so row text never affects
            // the splice table's width.
            var spliceCols = BuildPdfTableColumns(gfx, storedTable, fb, cellFont, colPin, colDest, colWireId, colColor, colGauge, colWireFunc);
            double tw = spliceCols.Sum(c => c.Width);

            // Use SpliceConnection entries to find connected wires
            var rows = new List<(string pinLabel, string dest, FormboardWire wire)>();
            // rowNumber counts only the wires listed, so it runs 1, 2, 3… across this table's rows.
            int rowNumber = 1;
            // Rows follow the order of fb.Wires, not the order of splice.Connections.
            foreach (var w in fb.Wires)
            {
                // Only wires listed in the splice's connections become rows.
                if (!splice.Connections.Any(c => c.WireId == w.Id)) continue;
                // A loose end stands in for the splice through a shared id, so both start fields
                // are checked.
                bool isStart = w.StartSplice?.Id == splice.Id || w.StartLooseEnd?.Id == splice.Id;
                // A listed wire that ends neither at this splice nor at this loose end gets "—" as
                // its destination.
                bool entryConnected = isStart || w.EndSplice?.Id == splice.Id || w.EndLooseEnd?.Id == splice.Id;
                // Loose-end tables label rows by the wire endpoint's pin;
                // otherwise use the splice pin or the running number rowNumber.
                var pinLabel = storedSpliceTable?.LooseEndId != null
                    ? HarnessTables.WireEndpoint(w, isStart).pin
                    : HarnessTables.SplicePin(w, splice, isStart, rowNumber);
                // The destination is taken from the wire's other end (!isStart).
                rows.Add((pinLabel,
                          entryConnected ? HarnessTables.ConnectionDestination(w, !isStart) : "—",
                          w));
                // The counter advances for every row added, even when a loose-end pin label does
                // not use it.
                rowNumber++;
            }
            if (rows.Count == 0) return;

            double th = hdrH + rows.Count * rowH + ftrH;
            double tx = cx - tw / 2, ty = cy - th / 2;
            NoteItemBounds(gfx, tx, ty, tw, th);

            var gp = new XPen(XColors.Black, 1.0);
            gfx.DrawRoundedRectangle(gp, XBrushes.White, tx, ty, tw, th, 4, 4);
            // Header: tinted background, bold text
            string pdfFontFamilySp = storedTable?.UseCustomLayout == true ? storedTable.FontFamily : (fb.ConnectionTableFont ?? "Ubuntu Mono");
            double pdfFontSizeSp = storedTable?.UseCustomLayout == true
                ? storedTable.FontSize
                : (fb.ConnectionTableFontSize > 0 ? fb.ConnectionTableFontSize : 9.0);
            var spliceHdrTintBrush = new XSolidBrush(XColor.FromArgb(26, 128, 128, 128));
            gfx.DrawRectangle(spliceHdrTintBrush, tx + 1, ty + 1, tw - 2, hdrH);
            var spliceHeadFont = CreateFont(pdfFontFamilySp, pdfFontSizeSp, bold: true, italic: false);
            double shx = tx;
            foreach (var (lbl, cw, _) in spliceCols) {
                gfx.DrawString(lbl, spliceHeadFont, XBrushes.Black, new XRect(shx, ty, cw, hdrH), XStringFormats.Center);
                shx += cw;
            }
            gfx.DrawLine(new XPen(XColors.Black, 0.5), tx, ty + hdrH, tx + tw, ty + hdrH);
            var rowFont = CreateFont(pdfFontFamilySp, pdfFontSizeSp, false, false);
            var grayBrush = new XSolidBrush(XColor.FromArgb(0xa0, 0xa0, 0xa0));
            for (int ri2 = 0; ri2 < rows.Count; ri2++)
            {
                var (pinNum, dest, wire) = rows[ri2];
                double ry2 = ty + hdrH + ri2 * rowH;
                // Splice rows are always drawn in black and passed as connected; the gray brush is
                // only handed through.
                var rowBrush2 = XBrushes.Black;
                double rx2 = tx;
                foreach (var (lbl, cw, key) in spliceCols) {
                    DrawPdfTableCell(gfx, (lbl, cw, key), rx2, ry2, rowH, rowFont, rowBrush2, grayBrush,
                        pinNum, dest, wire.WireId ?? "", wire.Color, wire.StripeColor, wire.Gauge ?? "",
                        !string.IsNullOrEmpty(wire.WireFunction) ? wire.WireFunction : "—",
                        true, wire, fb, storedTable?.ShowWireColorName ?? true);
                    rx2 += cw;
                }
                if (ri2 < rows.Count - 1)
                    gfx.DrawLine(new XPen(XColor.FromArgb(77, 0, 0, 0), 0.5), tx, ry2 + rowH, tx + tw, ry2 + rowH);
            }
            // Vertical column dividers
            var spliceColLinePen = new XPen(XColor.FromArgb(77, 0, 0, 0), 0.5);
            double spliceDividerX = tx;
            for (int ci = 0; ci < spliceCols.Count - 1; ci++) {
                spliceDividerX += spliceCols[ci].Width;
                gfx.DrawLine(spliceColLinePen, spliceDividerX, ty + hdrH, spliceDividerX, ty + th - ftrH);
            }

            // A hidden footer ends drawing here; the scope still restores the transform.
            if (ftrH <= 0) return;
            double fy = ty + th - ftrH;
            gfx.DrawLine(new XPen(XColors.Black, 1), tx, fy, tx + tw, fy);
            var footerFont = CreateFont(pdfFontFamilySp, pdfFontSizeSp + 1, true, false);
            // The footer text is built from the designator, part number and splice function.
            string spliceFooterLabel = new ConnectionTableFooter(splice.Designator, splice.PartNumber, splice.SpliceFunction).Text;
            gfx.DrawString(spliceFooterLabel, footerFont, XBrushes.Black,
                new XRect(tx, fy, tw, ftrH), XStringFormats.Center);
        }

        // --- Formboard loose-end connection table ---
        // A loose end's table is the splice table drawn for a splice view of the loose end: its
        // stored table is found by LooseEndId and its rows are the wires ending on it.
        private void DrawLooseEndConnectorTable(XGraphics gfx, FormboardLooseEnd looseEnd, FormboardData fb)
        {
            // ShowConnectionTable is false, so the shared method draws only when a stored table
            // has this loose end's id. The view's connections are every wire starting or ending on
            // this loose end.
            var view = new FormboardSplice
            {
                Id = looseEnd.Id,
                Position = looseEnd.Position,
                Designator = looseEnd.Designator,
                PartNumber = looseEnd.PartNumber,
                SpliceFunction = looseEnd.Function,
                ShowConnectionTable = false,
                Connections = fb.Wires
                    .Where(w => w.StartLooseEnd?.Id == looseEnd.Id || w.EndLooseEnd?.Id == looseEnd.Id)
                    .Select(w => new SpliceConnection { WireId = w.Id })
                    .ToList()
            };
            // Position, scale and layout are all resolved inside the splice method using the
            // view's id.
            DrawFbSpliceConnectionTable(gfx, view, fb);
        }

        /// <summary>Scales a connection table about its centre until disposed.</summary>
        private sealed class TableScaleScope : IDisposable
        {
            /// <summary>
            /// The XGraphics whose state is saved and later restored.
            /// </summary>
            private readonly XGraphics _gfx;
            /// <summary>
            /// The saved state, captured before the scale transform is applied.
            /// </summary>
            private readonly XGraphicsState _state;

            public TableScaleScope(XGraphics gfx, double centerX, double centerY, double scale)
            {
                _gfx = gfx;
                // Saving first means Restore undoes only this scale and keeps earlier transforms.
                _state = gfx.Save();
                // Scaling about the centre keeps that point fixed; a scale of 1 leaves drawing
                // unchanged.
                gfx.ScaleAtTransform(scale, scale, new XPoint(centerX, centerY));
            }

            /// <summary>
            /// Restoring the saved state ends the scaling for everything drawn afterwards.
            /// </summary>
            public void Dispose() => _gfx.Restore(_state);
        }
    }
}
