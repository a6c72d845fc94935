using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    /// <summary>
    /// Renders a SheetTable as a framed grid of cells on a canvas.
    /// </summary>
    internal static class SheetTableVisual
    {
        private static Color ParseColor(string? value, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            // ConvertFromString throws on an unrecognized color string, and that case falls back
            // to the default.
            try { return (Color)ColorConverter.ConvertFromString(value); }
            catch { return fallback; }
        }

        private static SolidColorBrush Brush(string? value, Color fallback)
        {
            var brush = new SolidColorBrush(ParseColor(value, fallback));
            // A frozen brush is immutable and cheaper to render.
            brush.Freeze();
            return brush;
        }

        /// <summary>Scene-sheet build: every placeholder token resolves against the scene's field table.</summary>
        public static Border Build(SheetTable table, IReadOnlyDictionary<string, string> fields)
        {
            return Build(table, SheetTableLayout.Compute(table,
                t => SheetTableFields.Resolve(t, fields)));
        }

        /// <summary>
        /// Paint from a ready layout.  paperBrushKey, when given, binds the paper (white) fill
        /// to that resource so a white SURFACE table takes on the theme's paper color; a colored
        /// background stays fixed and reads the same on either theme.
        /// </summary>
        public static Border Build(SheetTable table, SheetTableLayout layout, string? paperBrushKey = null)
        {
            SolidColorBrush backdrop = Brush(table.TextColor, Colors.Black);
            SolidColorBrush heading = Brush(table.HeaderTextColor, Colors.Black);
            SolidColorBrush headFill = Brush(table.HeaderBackgroundColor,
                Color.FromRgb(0xE0, 0xE0, 0xE0));
            SolidColorBrush line = Brush(table.BorderColor, Color.FromRgb(0x30, 0x30, 0x30));
            SolidColorBrush altFill = Brush("#F4F4F4", Colors.WhiteSmoke);
            FontFamily font = FontCache.Get(string.IsNullOrWhiteSpace(table.FontFamily)
                ? "Ubuntu Mono" : table.FontFamily);

            var surface = new Border
            {
                Width = layout.OuterWidth,
                Height = layout.OuterHeight,
                Background = Brush(table.BackgroundColor, Colors.White),
                BorderBrush = line,
                BorderThickness = new Thickness(layout.Border),
                SnapsToDevicePixels = true
            };
            // The paper resource is bound only when the background resolves to white. A missing or
            // unparseable color also resolves to white through the fallback. The resource
            // reference replaces the fixed background set just above.
            if (paperBrushKey != null &&
                ParseColor(table.BackgroundColor, Colors.White) == Colors.White)
                surface.SetResourceReference(Border.BackgroundProperty, paperBrushKey);

            // Clipping keeps wrapped text that overflows a cell from drawing past the grid.
            var cells = new Canvas
            {
                Width = layout.Width,
                Height = layout.Height,
                ClipToBounds = true
            };
            surface.Child = cells;

            // One drawing per cell — colors differ between header cells, alternating body cells
            // and everything else, and each cell may stack several value lines.
            void Cell(double x, double y, double width, double height, Brush? fill,
                bool rightLine, bool bottomLine, string[] inLines, double fontSize, bool bold,
                Brush ink, string alignment)
            {
                var view = new Border
                {
                    Width = width,
                    Height = height,
                    Background = fill,
                    BorderBrush = line,
                    BorderThickness = new Thickness(0, 0, rightLine ? layout.GridLine : 0,
                        bottomLine ? layout.GridLine : 0)
                };
                // A cell whose lines are all empty gets only its fill and grid lines, with no text
                // element.
                if (inLines.Any(l => l.Length > 0))
                {
                    var text = new CanvasText
                    {
                        Text = string.Join("\n", inLines),
                        FontFamily = font,
                        FontSize = fontSize,
                        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                        Foreground = ink,
                        TextWrapping = TextWrapping.Wrap,
                        LineHeight = fontSize * SheetTableLayout.LineHeightFactor,
                        LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(SheetTableLayout.CellPaddingX, 0, SheetTableLayout.CellPaddingX, 0),
                        TextAlignment = alignment switch
                        {
                            "Center" => TextAlignment.Center,
                            "Right" => TextAlignment.Right,
                            _ => TextAlignment.Left
                        }
                    };
                    view.Child = text;
                }
                Canvas.SetLeft(view, x);
                Canvas.SetTop(view, y);
                cells.Children.Add(view);
            }

            // Title band: one centered, bold cell across the full width.
            if (layout.TitleHeight > 0)
                Cell(0, 0, layout.Width, layout.TitleHeight, headFill,
                    false, true, new[] { layout.TitleText }, layout.TitleFontSize,
                    true, heading, "Center");

            for (int r = 0; r < layout.RowCount; r++)
            {
                bool header = layout.IsHeaderRow(table, r);
                // The body index counts from zero after the header, so shading starts on the
                // second body row. For example, with a header row, r = 2 gives body 1, which is
                // shaded. A header row takes the header fill regardless.
                int body = table.HeaderRow ? r - 1 : r;
                Brush? fill = header ? headFill
                    : (table.AlternateRows && body % 2 == 1 ? altFill : null);
                for (int c = 0; c < layout.ColumnCount; c++)
                    Cell(layout.ColumnX[c], layout.RowY[r],
                        layout.ColumnX[c + 1] - layout.ColumnX[c],
                        layout.RowY[r + 1] - layout.RowY[r], fill,
                        c < layout.ColumnCount - 1, r < layout.RowCount - 1,
                        layout.Lines[r][c], table.FontSize, layout.IsBold(table, r, c),
                        header ? heading : backdrop, table.Alignment(c));
            }
            return surface;
        }

        /// <summary>Width a string needs on one line, trailing whitespace included.</summary>
        public static double MeasureWidth(string text, string? fontFamily, double fontSize, bool bold)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            var typeface = new Typeface(FontCache.Get(string.IsNullOrWhiteSpace(fontFamily)
                ? "Ubuntu Mono" : fontFamily), FontStyles.Normal,
                bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
            // A pixels-per-dip of 1 keeps the measurement in device-independent units, the same
            // units used for the column widths.
            var formatted = new FormattedText(text, CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black, 1);
            // Trailing spaces count toward the width, so padded values keep their room.
            return formatted.WidthIncludingTrailingWhitespace;
        }

        /// <summary>Fits the columns to their text without ever making a column narrower.</summary>
        public static void GrowColumnsToText(SheetTable table,
            IReadOnlyDictionary<string, string> fields)
        {
            // A column only ever widens.
            var before = table.ColumnWidths.ToList();
            // AutoFitColumns overwrites every width, so the earlier widths are kept and then
            // merged back by taking the larger value at each index.
            AutoFitColumns(table, fields);
            for (int c = 0; c < table.ColumnWidths.Count && c < before.Count; c++)
                table.ColumnWidths[c] = Math.Max(before[c], table.ColumnWidths[c]);
        }

        /// <summary>
        /// Sets every column to its widest measured value line plus padding and border,
        /// and widens the last column when the title needs more room.
        /// </summary>
        public static void AutoFitColumns(SheetTable table,
            IReadOnlyDictionary<string, string> fields)
        {
            var layout = SheetTableLayout.Compute(table,
                t => SheetTableFields.Resolve(t, fields));
            // ColumnWidths must already hold at least ColumnCount entries, because widths are
            // assigned by index and never appended.
            for (int c = 0; c < layout.ColumnCount; c++)
            {
                double widest = 0;
                for (int r = 0; r < layout.RowCount; r++)
                    foreach (string ln in layout.Lines[r][c])
                        widest = Math.Max(widest, MeasureWidth(ln, table.FontFamily,
                            table.FontSize, layout.IsBold(table, r, c)));
                // Each column is the widest line plus 10 for the 5-unit text margin on each side,
                // plus 2, and never less than 24. For example, a widest line of 37.3 gives
                // Ceiling(49.3) = 50.
                table.ColumnWidths[c] = Math.Max(24, Math.Ceiling(widest
                    + 10 + 2));
            }
            // The title spans all columns, so the total width must hold it.
            if (layout.TitleText.Length > 0)
            {
                double need = MeasureWidth(layout.TitleText, table.FontFamily,
                    layout.TitleFontSize, bold: true) + 10 + 2;
                double width = table.ColumnWidths.Sum();
                // Only the last column absorbs the title shortfall. For example, a need of 180.4
                // against a total of 150 adds Ceiling(30.4) = 31 to it.
                if (need > width)
                    table.ColumnWidths[^1] += Math.Ceiling(need - width);
            }
        }
    }
}
