using System;
using System.Collections.Generic;

namespace IxdeLor.Services
{
    /// <summary>
    /// Layout for printing a large-format sheet.
    ///
    /// A large-format formboard or schematic does not fit on letter or legal, so it is
    /// printed as several sheets — a <b>poster</b>. One poster uses a single paper size for
    /// every tile, so the assembled whole scales as one.
    ///
    /// Each tile is a <b>window</b> on the real design, not a zoomed copy of the whole board.
    /// Neighbouring windows overlap, so the printed pieces can be taped together with every
    /// part landing where it belongs.
    /// </summary>
    public static class PrintTiles
    {
        /// <summary>A common margin, in points (0.5&quot;).</summary>
        public const double Margin = 0.50 * 72;

        /// <summary>Overlap between neighbouring tiles, in points (0.5&quot;), for registering the taped joins.</summary>
        public const double Overlap = 0.50 * 72;

        /// <summary>
        /// Spacing of the registration ticks printed on each tile, in points (2&quot;).
        /// </summary>
        public const double TickSpacing = 2.0 * 72;

        /// <summary>
        /// Spreadsheet naming for a 0-based position: the row as letters (0→A, 25→Z, 26→AA)
        /// followed by the 1-based column number.
        /// </summary>
        public static string NameOf(int row, int column)
        {
            string c = "";
            // Bijective base 26, so there is no zero letter: row 25 gives Z and stops; row 26
            // gives A, then i = 26/26 - 1 = 0 gives another A, so "AA". Row 27 gives "AB". A
            // negative row gives no letters.
            for (int i = row; i >= 0; i = i / 26 - 1)
            {
                c = (char)('A' + i % 26) + c;
            }
            // The column is shown 1-based, so NameOf(2, 3) is "C4".
            return c + (column + 1);
        }

        /// <summary>
        /// The paper orientation that divides the sheet into the fewest pages; when both
        /// orientations need the same number, the one that matches the sheet's own shape.
        /// </summary>
        public static Grid Layout(double sheetWidth, double sheetHeight, double paperWidth, double paperHeight)
        {
            // Both orientations of the paper are tried. Each step is the printable window
            // less the overlap shared with the next tile.
            Grid For(double pw, double ph)
            {
                // On letter paper in landscape the step is 792 - 72 - 36 = 684 across and 612 - 72
                // - 36 = 504 down.
                double sx = pw - 2 * Margin - Overlap;
                double sy = ph - 2 * Margin - Overlap;
                // n tiles cover n steps plus one trailing overlap, so the overlap is taken off
                // first. A 1404-point sheet needs (1404 - 36) / 684 = 2 columns. The 1e-9 stops an
                // exact fit from rounding up to an extra page. Max(1) gives one page for a sheet
                // smaller than the overlap.
                int columns = Math.Max(1, (int)Math.Ceiling((sheetWidth - Overlap) / sx - 1e-9));
                int rows = Math.Max(1, (int)Math.Ceiling((sheetHeight - Overlap) / sy - 1e-9));
                return new Grid(pw, ph, rows, columns, sx, sy, sheetWidth, sheetHeight);
            }

            // A zero or negative sheet size still lays out as a single page.
            sheetWidth = Math.Max(1, sheetWidth);
            sheetHeight = Math.Max(1, sheetHeight);
            double long_ = Math.Max(paperWidth, paperHeight);
            double short_ = Math.Min(paperWidth, paperHeight);
            // Below 180 points the step shrinks to 72 or less, and at 108 or less it is zero or
            // negative, which would wreck the page count. Such paper is replaced by letter, 792 ×
            // 612.
            if (short_ < 180)
            {
                long_ = 792;
                short_ = 612;
            }

            Grid byWide = For(long_, short_);
            Grid byTall = For(short_, long_);
            // Fewer pages always wins. Shape only breaks a tie.
            if (byWide.Count != byTall.Count)
            {
                return byWide.Count < byTall.Count ? byWide : byTall;
            }
            return sheetWidth >= sheetHeight ? byWide : byTall;
        }

        /// <summary>
        /// One page of the poster.
        /// </summary>
        /// <param name="Row">0-based, top to bottom.</param>
        /// <param name="Column">0-based, left to right.</param>
        /// <param name="X">Sheet coordinate, in points, of the tile's left edge.</param>
        /// <param name="Y">Sheet coordinate, in points, of the tile's top edge.</param>
        /// <param name="Width">Sheet extent covered by this tile, in points.</param>
        /// <param name="Height">Sheet extent covered by this tile, in points.</param>
        public readonly record struct Tile(int Row, int Column, double X, double Y, double Width, double Height)
        {
            /// <summary>A spreadsheet-style name, &quot;C4&quot;, that assembly instructions can use.</summary>
            public string Name => NameOf(Row, Column);
        }

        /// <summary>
        /// How the sheet is spread. Immutable; a copy is laid once per print.
        ///
        /// Each page's printable window is one overlap wider and taller than the step between
        /// pages, so neighbouring tiles share a strip that registers the taped join.
        /// </summary>
        /// <param name="StepX">Horizontal advance of one tile, in points.</param>
        /// <param name="StepY">Vertical advance of one tile, in points.</param>
        /// <param name="Rows">How many pages tall the poster is.</param>
        /// <param name="Columns">How many pages wide the poster is.</param>
        public readonly record struct Grid(
            double PaperWidth,
            double PaperHeight,
            int Rows,
            int Columns,
            double StepX,
            double StepY,
            double SheetWidth,
            double SheetHeight)
        {
            /// <summary>Gross page count.</summary>
            public int Count => Rows * Columns;

            /// <summary>Printable width of one page, in points.</summary>
            public double WindowWidth => PaperWidth - 2 * Margin;

            /// <summary>Printable height of one page, in points.</summary>
            public double WindowHeight => PaperHeight - 2 * Margin;

            /// <summary>The geometry of one cell, by integer row and column.</summary>
            public Tile TileAt(int row, int column)
            {
                // Tiles start one step apart, and each window runs one overlap past the next
                // tile's start.
                double x = column * StepX;
                double y = row * StepY;
                // The extent is clipped to what is left of the sheet, so the last row and column
                // are usually narrower. It is never negative.
                return new Tile(
                    row, column, x, y,
                    Math.Max(0, Math.Min(WindowWidth, SheetWidth - x)),
                    Math.Max(0, Math.Min(WindowHeight, SheetHeight - y)));
            }

            /// <summary>Every tile, top to bottom, left to right.</summary>
            public IEnumerable<Tile> Tiles()
            {
                // Row-major order matches the names: A1, A2, … then B1.
                for (int r = 0; r < Rows; r++)
                {
                    for (int c = 0; c < Columns; c++)
                    {
                        yield return TileAt(r, c);
                    }
                }
            }
        }
    }
}
