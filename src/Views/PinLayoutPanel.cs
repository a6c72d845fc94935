/*
 * Lays out pin elements on a chart grid by their Grid.Row and Grid.Column values, letting each
 * child's PinDisplayItem widen its cell and heighten its row. Behind the pins it draws dashed
 * empty slots, an extra add-row strip and drag-and-drop highlights. BuildGeometry stores per-row
 * widths and tops, a unit width and a left offset that measure, arrange, hit testing and rendering
 * all read, so GetCellBounds and TryGetCell answer from the last layout pass. The drop-target
 * setters only change highlight state and request a redraw, and OnRender paints from that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IxdeLor.Views;

/// <summary>A fixed chart grid that renders one empty slot for every coordinate.</summary>
public sealed class PinLayoutPanel : Panel
{
    /// <summary>
    /// Unscaled row height in pixels; a row grows to CellHeight times the largest HeightScale among
    /// its children.
    /// </summary>
    public const double CellHeight = 66;

    /// <summary>
    /// Rows and Columns affect measure, so changing them rebuilds the geometry; layout also keeps
    /// one extra row at index Rows as the new-row strip.
    /// </summary>
    public static readonly DependencyProperty RowsProperty = DependencyProperty.Register(
        nameof(Rows), typeof(int), typeof(PinLayoutPanel),
        new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty ColumnsProperty = DependencyProperty.Register(
        nameof(Columns), typeof(int), typeof(PinLayoutPanel),
        new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsMeasure));
    /// <summary>
    /// The brushes only affect rendering, so changing one redraws without a new layout.
    /// </summary>
    public static readonly DependencyProperty SlotBrushProperty = DependencyProperty.Register(
        nameof(SlotBrush), typeof(Brush), typeof(PinLayoutPanel),
        new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty AccentBrushProperty = DependencyProperty.Register(
        nameof(AccentBrush), typeof(Brush), typeof(PinLayoutPanel),
        new FrameworkPropertyMetadata(Brushes.DodgerBlue, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty LabelBrushProperty = DependencyProperty.Register(
        nameof(LabelBrush), typeof(Brush), typeof(PinLayoutPanel),
        new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public int Rows { get => (int)GetValue(RowsProperty); set => SetValue(RowsProperty, value); }
    public int Columns { get => (int)GetValue(ColumnsProperty); set => SetValue(ColumnsProperty, value); }
    public Brush SlotBrush { get => (Brush)GetValue(SlotBrushProperty); set => SetValue(SlotBrushProperty, value); }
    public Brush AccentBrush { get => (Brush)GetValue(AccentBrushProperty); set => SetValue(AccentBrushProperty, value); }
    public Brush LabelBrush { get => (Brush)GetValue(LabelBrushProperty); set => SetValue(LabelBrushProperty, value); }
    /// <summary>
    /// A negative _dropRow means no single-cell target, and OnRender stops before drawing one.
    /// </summary>
    private int _dropRow = -1;
    private int _dropColumn = -1;
    private string _dropNumber = "";
    private (int Row, int Column, string Number)[] _groupDropTargets = [];
    /// <summary>
    /// Widths are in column units, where 1.0 is one unscaled column; Top is the running sum of the
    /// heights of the rows above.
    /// </summary>
    private sealed class RowGeometry { public required double[] Widths; public double Top; public double Height = CellHeight; }
    private readonly List<RowGeometry> _geometry = [];
    /// <summary>
    /// _unitWidth is the pixel width of one width unit and _left is the x offset of column 0, both
    /// set by BuildGeometry.
    /// </summary>
    private double _unitWidth;
    private double _left;

    /// <summary>
    /// Scans the stored row geometry for the row whose vertical band holds the point, then that
    /// row's cells for the column, so scaled widths and heights are respected.
    /// </summary>
    public bool TryGetCell(Point point, out int row, out int column)
    {
        row = column = -1;
        if (ActualWidth <= 0 || point.X < 0 || point.X >= ActualWidth || point.Y < 0) return false;
        for (var r = 0; r < _geometry.Count; r++)
        {
            var geometry = _geometry[r];
            if (point.Y < geometry.Top || point.Y >= geometry.Top + geometry.Height) continue;
            for (var c = 0; c < geometry.Widths.Length; c++)
            {
                var bounds = GetCellBounds(r, c);
                // Success is reported only when both indexes are below 1000, although row and
                // column are still set.
                if (point.X >= bounds.Left && point.X < bounds.Right) { row = r; column = c; return row < 1000 && column < 1000; }
            }
        }
        return false;
    }

    /// <summary>
    /// Shows one highlighted cell labelled with number and drops any group highlight; the early
    /// return skips a redraw when nothing would change.
    /// </summary>
    public void SetDropTarget(int row, int column, string number)
    {
        if (_dropRow == row && _dropColumn == column && _dropNumber == number && !_dropIsGap && _groupDropTargets.Length == 0) return;
        _groupDropTargets = [];
        _dropRow = row; _dropColumn = column; _dropNumber = number; _dropIsGap = false; InvalidateVisual();
    }
    private bool _dropIsGap;
    /// <summary>
    /// Marks an insertion gap at the left edge of the cell instead of filling it.
    /// </summary>
    public void SetGapDropTarget(int row, int column)
    {
        _groupDropTargets = [];
        if (_dropRow == row && _dropColumn == column && _dropIsGap) return;
        _dropRow = row; _dropColumn = column; _dropIsGap = true; InvalidateVisual();
    }
    /// <summary>
    /// Highlights several cells at once and clears the single target; SequenceEqual compares the
    /// tuples element by element, so an equal array causes no redraw.
    /// </summary>
    public void SetGroupDropTargets((int Row, int Column, string Number)[] targets)
    {
        if (_groupDropTargets.SequenceEqual(targets)) return;
        _groupDropTargets = targets; _dropRow = _dropColumn = -1; _dropIsGap = false; InvalidateVisual();
    }
    public void ClearDropTarget()
    {
        _dropRow = _dropColumn = -1; _groupDropTargets = []; InvalidateVisual();
    }

    /// <summary>
    /// Insets the slot by 2 pixels per side so neighbouring outlines don't touch; a slot under 4
    /// pixels wide collapses to zero width.
    /// </summary>
    private Rect CellBounds(int row, int column)
    {
        var bounds = GetCellBounds(row, column);
        return bounds.IsEmpty ? Rect.Empty : new Rect(bounds.X + 2, bounds.Y + 2, Math.Max(0, bounds.Width - 4), Math.Max(0, bounds.Height - 4));
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Cells holding a child get no dashed outline and no number label.
        var occupied = new HashSet<(int Row, int Column)>();
        foreach (UIElement child in InternalChildren)
            occupied.Add((Grid.GetRow(child), Grid.GetColumn(child)));

        var pen = new Pen(SlotBrush, 1) { DashStyle = DashStyles.Dash };
        for (var row = 0; row <= Rows; row++)
        {
            // The last row is drawn as one full-width "new row" strip, unless a drop target lies
            // in it, in which case its separate column slots are drawn.
            if (row == Rows && _dropRow != Rows && !_groupDropTargets.Any(t => t.Row == Rows))
            {
                // The strip is inset 6 pixels top and bottom, so with CellHeight 66 it is 54
                // pixels high.
                var addRow = new Rect(2, GetCellBounds(row, 0).Y + 6, Math.Max(0, ActualWidth - 4), CellHeight - 12);
                dc.DrawRoundedRectangle(Brushes.Transparent, pen, addRow, 4, 4);
                DrawCenteredText(dc, "+ Drop here for a new row", addRow, LabelBrush, 11);
                continue;
            }
            for (var column = 0; column < Columns; column++)
                if (!occupied.Contains((row, column)))
                    dc.DrawRoundedRectangle(Brushes.Transparent, pen, CellBounds(row, column), 4, 4);
        }

        // Each group target gets a 22% opacity fill and a 3 pixel outline; the number is printed
        // only on empty cells, so it never covers a pin.
        foreach (var target in _groupDropTargets)
        {
            var bounds = CellBounds(target.Row, target.Column);
            if (bounds.IsEmpty) continue;
            dc.PushOpacity(.22);
            dc.DrawRoundedRectangle(AccentBrush, null, bounds, 4, 4);
            dc.Pop();
            dc.DrawRoundedRectangle(null, new Pen(AccentBrush, 3), bounds, 4, 4);
            if (!occupied.Contains((target.Row, target.Column))) DrawCenteredText(dc, target.Number, bounds, LabelBrush, 16);
        }

        if (_dropRow < 0) return;
        var bounds2 = CellBounds(_dropRow, _dropColumn);
        // The gap marker is a vertical bar on the cell's left edge with 8 pixel ticks at top and
        // bottom, forming a bracket.
        if (_dropIsGap)
        {
            var edgePen = new Pen(AccentBrush, 4);
            dc.DrawLine(edgePen, new Point(bounds2.Left, bounds2.Top + 2), new Point(bounds2.Left, bounds2.Bottom - 2));
            dc.DrawLine(edgePen, new Point(bounds2.Left, bounds2.Top + 2), new Point(bounds2.Left + 8, bounds2.Top + 2));
            dc.DrawLine(edgePen, new Point(bounds2.Left, bounds2.Bottom - 2), new Point(bounds2.Left + 8, bounds2.Bottom - 2));
        }
        else
        {
            dc.PushOpacity(.22);
            dc.DrawRoundedRectangle(AccentBrush, null, bounds2, 4, 4);
            dc.Pop();
            dc.DrawRoundedRectangle(null, new Pen(AccentBrush, 3), bounds2, 4, 4);
            if (!occupied.Contains((_dropRow, _dropColumn))) DrawCenteredText(dc, _dropNumber, bounds2, LabelBrush, 16);
        }
    }

    private void DrawCenteredText(DrawingContext dc, string value, Rect bounds, Brush brush, double size)
    {
        // Text is skipped in slots narrower than 8 pixels; wider text is trimmed with an ellipsis
        // to the slot width.
        if (bounds.Width < 8) return;
        var text = new FormattedText(value, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        { MaxTextWidth = bounds.Width, Trimming = TextTrimming.CharacterEllipsis };
        // The horizontal offset is clamped to zero so text is never placed left of the slot.
        dc.DrawText(text, new Point(bounds.X + Math.Max(0, (bounds.Width - text.Width) / 2),
            bounds.Y + (bounds.Height - text.Height) / 2));
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // With unbounded width, the panel asks for 76 pixels per column, the same cap
        // BuildGeometry puts on one unit.
        var totalWidth = double.IsInfinity(availableSize.Width) ? Math.Max(1, Columns) * 76 : availableSize.Width;
        BuildGeometry(totalWidth);
        foreach (UIElement child in InternalChildren) child.Measure(PinBounds(child).Size);
        // The geometry always holds at least two rows, because BuildGeometry loops from 0 to
        // Max(1, Rows) inclusive, so the last entry exists.
        var bottom = _geometry[^1];
        return new Size(totalWidth, bottom.Top + bottom.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Geometry is rebuilt because the final width can differ from the width given to measure.
        BuildGeometry(finalSize.Width);
        foreach (UIElement child in InternalChildren) child.Arrange(PinBounds(child));
        return finalSize;
    }

    private static PinDisplayItem? PinData(UIElement child) => (child as FrameworkElement)?.DataContext as PinDisplayItem;

    /// <summary>
    /// Builds Max(1, Rows) + 1 rows of Max(1, Columns) unit-width cells, applies the children's
    /// scales, stacks the rows, then picks a unit width and offset that center the occupied span.
    /// </summary>
    private void BuildGeometry(double width)
    {
        _geometry.Clear();
        for (var r = 0; r <= Math.Max(1, Rows); r++)
                _geometry.Add(new RowGeometry { Widths = Enumerable.Repeat(1.0, Math.Max(1, Columns)).ToArray() });

        foreach (UIElement child in InternalChildren)
        {
            var r = Grid.GetRow(child);
            var c = Grid.GetColumn(child);
            // Children placed outside the grid are left out of the geometry.
            if (r >= _geometry.Count || c >= _geometry[r].Widths.Length) continue;
            var data = PinData(child);
            // If two children share a cell, the later child's width wins, while the row takes the
            // larger height.
            _geometry[r].Widths[c] = data?.WidthScale ?? 1;
            _geometry[r].Height = Math.Max(_geometry[r].Height, CellHeight * (data?.HeightScale ?? 1));
        }

        var top = 0.0;
        foreach (var row in _geometry)
        {
            row.Top = top;
            top += row.Height;
        }

        // left and right become the smallest and largest edges of the occupied cells, in width
        // units.
        var left = double.PositiveInfinity;
        var right = 0.0;
        foreach (UIElement child in InternalChildren)
        {
            var r = Grid.GetRow(child);
            var c = Grid.GetColumn(child);
            if (r >= _geometry.Count || c >= _geometry[r].Widths.Length) continue;
            var row = _geometry[r];
            var childLeft = row.Widths.Take(c).Sum();
            left = Math.Min(left, childLeft);
            right = Math.Max(right, childLeft + row.Widths[c]);
        }
        // With no children, the full column range counts as occupied.
        if (!double.IsFinite(left)) { left = 0; right = Math.Max(1, Columns); }
        var widestRow = _geometry.Max(row => row.Widths.Sum());
        // The center (left+right)/2 is put at the panel's middle, so each half must fit the
        // farther side: with only column 0 occupied in a 4-unit row, left=0 and right=1, giving
        // max(1, 8-1) = 7 units.
        var spanUnits = Math.Max(1, Math.Max(left + right, 2 * widestRow - left - right));
        _unitWidth = Math.Min(76.0, Math.Max(0, width) / spanUnits);
        // In that example at width 700, the unit is min(76, 100) = 76 and _left = (700 - 76) / 2 =
        // 312, which puts the occupied cell's center at 350.
        _left = (width - (left + right) * _unitWidth) / 2;
    }

    /// <summary>Bounds of a chart slot, including scaled rows and widths.</summary>
    public Rect GetCellBounds(int row, int column)
    {
        // Out-of-range or negative indexes give Rect.Empty, which callers test before drawing.
        if (row < 0 || row >= _geometry.Count || column < 0 || column >= _geometry[row].Widths.Length) return Rect.Empty;
        var geometry = _geometry[row];
        return new Rect(_left + geometry.Widths.Take(column).Sum() * _unitWidth, geometry.Top,
            geometry.Widths[column] * _unitWidth, geometry.Height);
    }

    /// <summary>
    /// A pin is as high as its own HeightScale and is centered vertically in its row, which may be
    /// taller because of other pins.
    /// </summary>
    private Rect PinBounds(UIElement child)
    {
        var cell = GetCellBounds(Grid.GetRow(child), Grid.GetColumn(child));
        // A child outside the grid is measured and arranged to a zero-size rect at the origin.
        if (cell.IsEmpty) return default;
        var height = CellHeight * (PinData(child)?.HeightScale ?? 1);
        return new Rect(cell.X, cell.Y + (cell.Height - height) / 2, cell.Width, height);
    }
}
