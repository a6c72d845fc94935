/*
 * Draws one sheet table onto an XGraphics surface at a given outer corner. Draw asks
 * SheetTableLayout for all geometry first, passing a resolver that fills field tokens from the
 * supplied dictionary. It then paints in a fixed order: background, title band, row fills, cell
 * text, interior grid lines and last the outer border, so lines lie over fills and text. The local
 * Cell helper centres and clips each cell's lines, ParseColor turns stored hex strings into
 * colours with a default per role, and Font falls back to a second family.
 */
namespace IxdeLor.Services;

using System;
using System.Collections.Generic;
using PdfSharpCore.Drawing;
using IxdeLor.Models;

/// <summary>
/// Renders one <see cref="SheetTable"/> to any <see cref="XGraphics"/> surface. The geometry lives in
/// <see cref="SheetTableLayout"/>; this class only chooses colours and fonts.
/// </summary>
public static class SheetTablePdf
{
    /// <summary>
    /// Six hex digits give opaque RGB; eight give alpha first, then RGB. A leading '#' and
    /// surrounding spaces are ignored, so " #FF8000" gives 255,128,0. Any other length, a null, or
    /// a non-hex digit (whose conversion throws) returns fallback.
    /// </summary>
    internal static XColor ParseColor(string? value, XColor fallback)
    {
        var hex = (value ?? "").Trim().TrimStart('#');
        try
        {
            if (hex.Length == 6)
            {
                return XColor.FromArgb(
                    Convert.ToByte(hex[0..2], 16), Convert.ToByte(hex[2..4], 16), Convert.ToByte(hex[4..6], 16));
            }
            if (hex.Length == 8)
            {
                return XColor.FromArgb(
                    Convert.ToByte(hex[0..2], 16), Convert.ToByte(hex[2..4], 16),
                    Convert.ToByte(hex[4..6], 16), Convert.ToByte(hex[6..8], 16));
            }
        }
        catch
        {
            // An unrecognised colour string falls through to the default below.
        }
        return fallback;
    }

    /// <summary>
    /// Size is clamped to at least 1. A blank family uses a built-in default, and if building the
    /// font throws, a second fixed family is tried with the same size and style.
    /// </summary>
    private static XFont Font(string? family, double size, bool bold)
    {
        var style = bold ? XFontStyle.Bold : XFontStyle.Regular;
        try
        {
            return new XFont(string.IsNullOrWhiteSpace(family) ? "Ubuntu Mono" : family, Math.Max(1, size), style);
        }
        catch
        {
            return new XFont("Arial", Math.Max(1, size), style);
        }
    }

    public static void Draw(
        XGraphics gfx, SheetTable table, double x, double y, IReadOnlyDictionary<string, string> fields)
    {
        var layout = SheetTableLayout.Compute(table, text => SheetTableFields.Resolve(text, fields));

        var borderColor = ParseColor(table.BorderColor, XColor.FromArgb(48, 48, 48));
        var headerBack = new XSolidBrush(ParseColor(table.HeaderBackgroundColor, XColor.FromArgb(224, 224, 224)));
        var textBrush = new XSolidBrush(ParseColor(table.TextColor, XColors.Black));
        var headerTextBrush = new XSolidBrush(ParseColor(table.HeaderTextColor, XColors.Black));
        var stripeBack = new XSolidBrush(XColor.FromArgb(244, 244, 244));

        var left = x + layout.Border;
        var top = y + layout.Border;

        gfx.DrawRectangle(
            new XSolidBrush(ParseColor(table.BackgroundColor, XColors.White)), left, top, layout.Width, layout.Height);

        if (layout.TitleHeight > 0)
        {
            gfx.DrawRectangle(headerBack, left, top, layout.Width, layout.TitleHeight);
            Cell(new[] { layout.TitleText }, left, top, layout.Width, layout.TitleHeight,
                layout.TitleFontSize, true, headerTextBrush, "Center");
        }

        for (var row = 0; row < layout.RowCount; row++)
        {
            var header = layout.IsHeaderRow(table, row);
            // Stripe parity counts body rows only. With a header row, rows 2 and 4 are shaded
            // (body rows 1 and 3); without one, rows 1 and 3 are.
            var bodyRow = table.HeaderRow ? row - 1 : row;
            var rowTop = top + layout.RowY[row];
            var rowHeight = layout.RowY[row + 1] - layout.RowY[row];

            if (header)
            {
                gfx.DrawRectangle(headerBack, left, rowTop, layout.Width, rowHeight);
            }
            else if (table.AlternateRows && bodyRow % 2 == 1)
            {
                gfx.DrawRectangle(stripeBack, left, rowTop, layout.Width, rowHeight);
            }

            for (var col = 0; col < layout.ColumnCount; col++)
            {
                Cell(
                    layout.Lines[row][col],
                    left + layout.ColumnX[col],
                    rowTop,
                    layout.ColumnX[col + 1] - layout.ColumnX[col],
                    rowHeight,
                    table.FontSize,
                    layout.IsBold(table, row, col),
                    header ? headerTextBrush : textBrush,
                    table.Alignment(col));
            }
        }

        if (layout.GridLine > 0)
        {
            var pen = new XPen(borderColor, layout.GridLine);
            // Each line is shifted up or left by half its width, so it lies on the upper or left
            // side of the edge instead of straddling it. Only interior edges get lines, and column
            // lines start below the title band.
            var inset = layout.GridLine / 2;
            if (layout.TitleHeight > 0)
            {
                gfx.DrawLine(pen, left, top + layout.TitleHeight - inset, left + layout.Width, top + layout.TitleHeight - inset);
            }
            for (var row = 1; row < layout.RowCount; row++)
            {
                gfx.DrawLine(pen, left, top + layout.RowY[row] - inset, left + layout.Width, top + layout.RowY[row] - inset);
            }
            for (var col = 1; col < layout.ColumnCount; col++)
            {
                gfx.DrawLine(pen, left + layout.ColumnX[col] - inset, top + layout.TitleHeight,
                    left + layout.ColumnX[col] - inset, top + layout.Height);
            }
        }

        if (layout.Border > 0)
        {
            // A pen is centred on its path. Offsetting by half the border and widening by one
            // border puts the stroke exactly between x and left, with its outer edge at OuterWidth
            // and OuterHeight.
            gfx.DrawRectangle(new XPen(borderColor, layout.Border),
                x + layout.Border / 2, y + layout.Border / 2,
                layout.Width + layout.Border, layout.Height + layout.Border);
        }

        void Cell(
            string[] lines, double cx, double cy, double width, double height,
            double fontSize, bool bold, XBrush brush, string? alignment)
        {
            // A cell whose lines are all empty draws nothing and never creates a font.
            var hasText = false;
            foreach (var line in lines)
            {
                if (line.Length > 0)
                {
                    hasText = true;
                    break;
                }
            }
            if (!hasText)
            {
                return;
            }

            var font = Font(table.FontFamily, fontSize, bold);
            var lineHeight = fontSize * SheetTableLayout.LineHeightFactor;

            // Vertically centre the whole block of lines so single- and multi-line cells sit alike.
            var blockTop = cy + (height - lines.Length * lineHeight) / 2;
            // Example for blockTop: a 40-high row with two lines at font size 10 has lineHeight
            // 12.5, so the block starts 7.5 below the cell top. Each line gets its own slot of
            // lineHeight, centred within it. "Center" and "Right" map to their alignments, and
            // anything else is left-aligned.
            var format = new XStringFormat
            {
                LineAlignment = XLineAlignment.Center,
                Alignment = alignment switch
                {
                    "Center" => XStringAlignment.Center,
                    "Right" => XStringAlignment.Far,
                    _ => XStringAlignment.Near,
                },
            };

            // The clip stops overflowing text from painting into neighbouring cells. Saving first
            // lets Restore drop the clip before the next cell.
            var state = gfx.Save();
            gfx.IntersectClip(new XRect(cx, cy, width, height));
            for (var i = 0; i < lines.Length; i++)
            {
                // Empty lines are skipped but keep their slot, since i places each line, so blank
                // lines leave gaps.
                if (lines[i].Length == 0)
                {
                    continue;
                }
                gfx.DrawString(lines[i], font, brush,
                    new XRect(cx + SheetTableLayout.CellPaddingX, blockTop + i * lineHeight,
                        Math.Max(0, width - SheetTableLayout.CellPaddingX * 2), lineHeight),
                    format);
            }
            gfx.Restore(state);
        }
    }
}
