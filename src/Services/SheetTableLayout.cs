namespace IxdeLor.Services;

using System;
using System.Linq;
using IxdeLor.Models;

/// <summary>
/// Geometry for a <see cref="SheetTable"/>. Cell values may themselves contain newlines, so a
/// row's height is decided by its tallest cell and every line is drawn at <see cref="LineHeight"/>.
/// </summary>
public sealed class SheetTableLayout
{
    /// <summary>
    /// Horizontal padding is applied on each side of the text, so a cell gives its text its width
    /// minus 10.
    /// </summary>
    public const double CellPaddingX = 5;
    public const double CellPaddingY = 3;
    public const double LineHeightFactor = 1.25;

    public double Width { get; private set; }
    public double Height { get; private set; }
    /// <summary>
    /// The border is counted on both sides. For example, Width 100 with Border 2 gives an
    /// OuterWidth of 104.
    /// </summary>
    public double OuterWidth => this.Width + this.Border * 2;
    public double OuterHeight => this.Height + this.Border * 2;
    public double Border { get; private set; }
    public double TitleHeight { get; private set; }
    public double TitleFontSize { get; private set; }
    public double LineHeight { get; private set; }
    public double GridLine { get; private set; }
    public string TitleText { get; private set; } = "";
    public double[] ColumnX { get; private set; } = Array.Empty<double>();
    public double[] RowY { get; private set; } = Array.Empty<double>();
    /// <summary>
    /// This counts every row, the header row included. It is -1 before Compute fills RowY.
    /// </summary>
    public int RowCount => this.RowY.Length - 1;
    public int ColumnCount => this.ColumnX.Length - 1;

    /// <summary>Cell text, pre-split on line breaks. Indexed [row][column][line].</summary>
    public string[][][] Lines { get; private set; } = Array.Empty<string[][]>();

    public bool IsHeaderRow(SheetTable table, int row) => table.HeaderRow && row == 0;

    public bool IsBold(SheetTable table, int row, int column)
        => this.IsHeaderRow(table, row) || (table.LabelColumn && column == 0);

    /// <summary>A line break may be a carriage return, a line feed or CRLF.</summary>
    public static string[] SplitLines(string? text)
        => (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

    /// <param name="resolve">
    /// Expands <c>{{field}}</c> tokens. Resolving here — rather than while drawing — is what keeps
    /// row heights faithful to the text actually rendered.
    /// </param>
    public static SheetTableLayout Compute(SheetTable table, Func<string, string>? resolve = null)
    {
        // With no resolver, cell text is used unchanged.
        resolve ??= text => text;
        if (table.AllCaps)
        {
            // The current resolver is copied into a local first. If the new lambda called the
            // reassigned `resolve` directly, it would call itself forever.
            var plain = resolve;
            resolve = text => plain(text).ToUpperInvariant();
        }
        // The table is normalized before any column, width or row is read below.
        table.Normalize();

        // Grid lines are at least 0.5 thick. For example, BorderWidth 3 gives 1.5, and BorderWidth
        // 0.4 gives 0.5.
        var layout = new SheetTableLayout
        {
            Border = table.BorderWidth,
            LineHeight = table.FontSize * LineHeightFactor,
            GridLine = table.ShowGridLines ? Math.Max(0.5, table.BorderWidth / 2) : 0,
            TitleText = resolve(table.Title ?? "").Trim(),
            TitleFontSize = table.FontSize + 1,
        };

        // ColumnX has one more entry than there are columns, and ColumnX[0] is 0. For example,
        // widths 40 and 60 give 0, 40, 100, so Width is 100.
        layout.ColumnX = new double[table.ColumnCount + 1];
        for (var col = 0; col < table.ColumnCount; col++)
        {
            layout.ColumnX[col + 1] = layout.ColumnX[col] + table.ColumnWidths[col];
        }
        layout.Width = layout.ColumnX[^1];

        // A title that is empty or only spaces after resolving takes no room. For example,
        // FontSize 10 gives a title size of 11, so 11 × 1.25 + 6 = 19.75. With RowHeight 18 the
        // title height is max(20, 19.75) = 20.
        layout.TitleHeight = layout.TitleText.Length == 0
            ? 0
            : Math.Max(table.RowHeight + 2, layout.TitleFontSize * LineHeightFactor + CellPaddingY * 2);

        layout.Lines = table.Rows.Select(row => row.Select(cell => SplitLines(resolve(cell))).ToArray()).ToArray();

        layout.RowY = new double[table.Rows.Count + 1];
        // Row offsets start below the title, so RowY already includes TitleHeight.
        layout.RowY[0] = layout.TitleHeight;
        for (var row = 0; row < table.Rows.Count; row++)
        {
            var lines = Math.Max(1, layout.Lines[row].Max(cell => cell.Length));
            // For example, FontSize 10 gives a LineHeight of 12.5. Three lines then need 37.5 + 6
            // = 43.5, which beats a RowHeight of 18.
            var height = Math.Max(table.RowHeight, lines * layout.LineHeight + CellPaddingY * 2);
            layout.RowY[row + 1] = layout.RowY[row] + height;
        }
        layout.Height = layout.RowY[^1];

        return layout;
    }
}
