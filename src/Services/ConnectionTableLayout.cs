/*
 * Computes the on-canvas size of a connection table from its owner's wires, the board-wide
 * defaults and the table's own custom layout. Measure gathers the wires and measures their text
 * with WPF FormattedText. It passes those widths to AdaptiveWidths and sums the visible columns.
 * It then derives header, row and footer heights and multiplies the total by the clamped Scale.
 */
namespace IxdeLor.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Media;
    using IxdeLor.Helpers;
    using IxdeLor.Models;
    using IxdeLor.Views;

    /// <summary>Single source of truth for a table's pixel geometry.</summary>
    public static class ConnectionTableLayout
    {
        /// <summary>The overall size multiplier, clamped so a hand-edited project can neither vanish nor explode.</summary>
        public static double Scale(ConnectionTable table)
        {
            // NaN and infinities fall back to unit scale, since Math.Clamp would pass NaN straight
            // through; finite values are held to 0.1–5, so 12 becomes 5.
            if(!double.IsFinite(table.Scale))
            {
                return 1;
            }
            return Math.Clamp(table.Scale, 0.1, 5);
        }

        /// <summary>Pure column-width arithmetic, kept free of any FormattedText measuring so it can be tested without a UI thread: the wire and function columns grow with their longest text within fixed bounds, and the colour column gets what the other two leave of its default width, never less than its floor.</summary>
        public static (double wire, double color, double function) AdaptiveWidths(IEnumerable<(string label, string abbreviation)> rows, Func<string, double> measure)
        {
            // Starting floors are 60 for the wire column and 55 for the column sized by the
            // abbreviation text; each row can only widen them, by its measured text plus 12 or 10
            // of padding.
            double wc = 60;
            double cc = 55;
            foreach(var(label, abbreviation) in rows)
            {
                wc = Math.Max(wc, measure(label) + 12);
                cc = Math.Max(cc, measure(abbreviation) + 10);
            }
            // The caps apply after the loop. The leftover column starts at 60 and shrinks by what
            // the other two grew past their floors, down to 36. A label measuring 58 gives 70 and
            // an abbreviation measuring 50 gives 60, so the leftover is 60 - (10 + 5) = 45. With
            // no rows the result is 60, 60, 55.
            wc = Math.Min(wc, 105);
            cc = Math.Min(cc, 120);
            double fc = Math.Max(36, 60 - (wc - 60 + (cc - 55)));
            // The values are returned positionally as wire, leftover and abbreviation-driven
            // width; Measure unpacks by position, so its cc holds the leftover value and its fc
            // the measured one.
            return (wc, fc, cc);
        }

        public static Size2D Measure(FormboardData board, ConnectionTable table)
        {
            // A wire belongs to the table when either of its ends sits on the table's connector,
            // splice or loose end; the connector test is skipped when ConnectorId is empty.
            var wires = board.Wires.Where(w =>
                (table.ConnectorId != Guid.Empty && (w.StartNode?.Id == table.ConnectorId || w.EndNode?.Id == table.ConnectorId)) ||
                (table.SpliceId is { } s && (w.StartSplice?.Id == s || w.EndSplice?.Id == s)) ||
                (table.LooseEndId is { } le && (w.StartLooseEnd?.Id == le || w.EndLooseEnd?.Id == le))).ToList();
            // A custom layout uses its own size, floored at 1; otherwise the board size applies,
            // or 9 when the board size isn't positive.
            double fontSize = table.UseCustomLayout ? Math.Max(1, table.FontSize) : (board.ConnectionTableFontSize > 0 ? board.ConnectionTableFontSize : 9);
            var font = new Typeface(FontCache.Get(table.UseCustomLayout ? table.FontFamily : board.ConnectionTableFont),
                System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal);
            double Meas(string text)
            {
                // Text is measured at 1 pixel per dip with trailing whitespace included.
                var ft = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, font, fontSize, System.Windows.Media.Brushes.Black, 1);
                return ft.WidthIncludingTrailingWhitespace;
            }

            // The wire column's text gains the ANSI/NEMA colour name only when colour names are
            // shown and the wire has a colour; an empty function is measured as a dash.
            var rows = wires.Select(w => (
                label: !table.ShowWireColorName || w.Color == null ? (w.WireId ?? "")
                    : (w.WireId + " - " + WireColorAbbreviations.FormatWireColorByName(w.Color, w.StripeColor, ColorCodeStandard.ANSI_NEMA)),
                abbreviation: string.IsNullOrEmpty(w.WireFunction) ? "—" : w.WireFunction)).ToList();
            var (wc, cc, fc) = AdaptiveWidths(rows, Meas);
            // Hidden columns add nothing; visible ones take either the custom width or the
            // default, with the wire, colour and function defaults taken from the adaptive widths.
            double w_ = ((table.ShowPinNumber ? (table.UseCustomLayout ? table.PinNumberWidth : 50) : 0)
                          + (table.ShowDestination ? (table.UseCustomLayout ? table.DestinationWidth : 70) : 0)
                          + (table.ShowWireNumber ? (table.UseCustomLayout ? table.WireNumberWidth : wc) : 0)
                          + (table.ShowWireColor ? (table.UseCustomLayout ? table.WireColorWidth : cc) : 0)
                          + (table.ShowWireGauge ? (table.UseCustomLayout ? table.WireGaugeWidth : 45) : 0)
                          + (table.ShowFunction ? (table.UseCustomLayout ? table.FunctionWidth : fc) : 0)
                          + (table.ShowLength ? (table.UseCustomLayout ? table.LengthWidth : 55) : 0));
            foreach(string name in table.CustomColumns.Where(s => !string.IsNullOrWhiteSpace(s)))
            {
                // Each non-blank custom column is sized from its upper-cased header plus 14, held
                // to 45–110.
                w_ += Math.Clamp(Meas(name.ToUpperInvariant()) + 14, 45, 110);
            }

            // A table with every column hidden still gets a width of 50.
            if(w_ == 0)
            {
                w_ = 50;
            }

            // This is the minimum row height for the font: a font size of 9 gives 18.
            double h_ = Math.Ceiling(fontSize * 2);

            int numRows = wires.Count;
            FormboardNode? node = board.Nodes.FirstOrDefault(n => n.Id == table.ConnectorId);
            // A connector table counts the rows its canvas and PDF draw.
            if(node != null)
            {
                // The row count then comes from the same row list the drawing uses, which can
                // differ from the wire count when unconnected pins are shown.
                numRows = HarnessTables.ConnectorTableRows(board.Wires, node, table.ShowUnconnectedPins).Count;
            }
            double rh_ = table.UseCustomLayout ? Math.Max(table.RowHeight, fontSize + 3) : Math.Max(board.ConnectionTableRowHeight, h_);
            double offset_h_ = table.UseCustomLayout ? rh_ : Math.Max(board.ConnectionTableHeaderHeight, h_ + 2);
            double offset_f_ = !table.ShowFooter ? 0 : table.UseCustomLayout ? rh_ : Math.Max(board.ConnectionTableFooterHeight, h_ + 2);
            double scale = Scale(table);
            // With the default layout, font size 9 and smaller board heights, rows are 18 and the
            // header and footer are 20 each, so three rows give 20 + 54 + 20 + 2 = 96 before
            // scaling; the width also gets 2 added.
            return new Size2D((w_ + 2) * scale, (offset_h_ + numRows * rh_ + offset_f_ + 2) * scale);
        }
    }
}
