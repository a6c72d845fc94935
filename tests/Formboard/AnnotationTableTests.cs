/*
 * Covers arrow editing and sheet-table layout. The arrow test chains ArrowPath calls on one arrow:
 * it adds a waypoint, moves it, squares the end against it, then reads the head angle. The table
 * test runs SheetTableLayout with a placeholder-substitution function and checks caps, width,
 * title height, row positions and line splitting.
 */
using IxdeLor.Models;
using IxdeLor.Services;
using Xunit;

namespace IxdeLor.Tests.Formboard;

public class AnnotationTableTests
{
    [Fact]
    public void BendingAnArrowAddsAPointOnItsLine_SquaringMovesOnlyTheFarEnd_AndTheHeadIgnoresPointsStackedOnIt()
    {
        var arrow = new ArrowAnnotation { Start = new(0, 0), End = new(100, 40) };

        // Index 1 is the waypoint's place in the point list, where Start sits at index 0.
        int index = ArrowPath.AddWaypoint(arrow, new Point2D(50, 0));
        ArrowPath.SetPoint(arrow, index, new Point2D(60, 0));
        // With horizontal set to false the last leg turns vertical. End takes the waypoint's x
        // (60) and keeps its y (40), and the point passed in does not end up on the arrow.
        ArrowPath.MakeAxisAligned(arrow, new Point2D(95, 30), horizontal: false);

        Assert.Equal(1, index);
        Assert.Equal(new Point2D(0, 0), arrow.Start);
        Assert.Equal(new[] { new Point2D(60, 0) }, arrow.Waypoints);
        Assert.Equal(new Point2D(60, 40), arrow.End);
        Assert.Equal(Math.PI / 2, ArrowPath.EndAngle(arrow), 9);

        // The head ignores a point stacked on the end.
        arrow.Waypoints.Add(arrow.End);
        Assert.Equal(Math.PI / 2, ArrowPath.EndAngle(arrow), 9);
    }

    [Fact]
    public void ASheetTableRowGrowsForItsTallestCellAndTheTitleSitsAboveTheRows()
    {
        var table = new SheetTable
        {
            Title = "{{project}}", AllCaps = true, FontSize = 10, RowHeight = 18,
            ColumnWidths = { 40, 60 },
            Rows = { new() { "Item", "Note" }, new() { "1", "first\nsecond\nthird" } }
        };

        var layout = SheetTableLayout.Compute(table, text => text.Replace("{{project}}", "Loom a"));

        Assert.Equal("LOOM A", layout.TitleText);
        Assert.Equal(100, layout.Width);
        Assert.Equal(20, layout.TitleHeight, 6);
        // The three values bound the two rows below the 20 pt title. The first row is 18.5 pt
        // tall, and the three-line cell makes the second 43.5 pt.
        Assert.Equal(new[] { 20, 38.5, 82 }, layout.RowY);
        Assert.Equal(new[] { "FIRST", "SECOND", "THIRD" }, layout.Lines[1][1]);
    }
}
