using System;
using System.Collections.Generic;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// The graph-scale bars printed on a sheet: one in inches and one in millimetres, full size
/// (72 points to the inch), with alternating black and paper segments. Screen and PDF draw the
/// same layout.
/// </summary>
public static class ScaleBarLayout
{
    public const double BarHeight = 4;
    private const double LabelRoom = 12;

    public sealed record Segment(double X, double Y, double Width, double Height, bool Filled);

    public sealed record Bar(double X, double Y, double Width, double Height, IReadOnlyList<Segment> Segments,
        string StartLabel, string EndLabel);

    public static bool IsShown(FormboardSheet? sheet) => sheet?.ShowScaleBar == true;

    /// <summary>
    /// Bottom-left corner of the lower bar: the sheet's bottom-left inside the margin, moved up
    /// above a proprietary notice that occupies that corner.
    /// </summary>
    public static Point2D Origin(FormboardSheet sheet, double sheetWidth, double sheetHeight, double margin)
    {
        double x = margin + 10;
        double y = sheetHeight - margin - 10;
        if (sheet.ShowProprietaryNotice && sheet.ProprietaryNoticePosition == NoticePosition.BottomLeft)
            y -= 70;
        return new Point2D(x, y);
    }

    /// <summary>The inch bar at the origin and the millimetre bar above it.</summary>
    public static IEnumerable<Bar> Bars(Point2D origin)
    {
        double inchY = origin.Y - BarHeight;
        yield return Build(origin.X, inchY, 6, 72.0, "0", "6 in");
        double mmY = inchY - LabelRoom - BarHeight;
        yield return Build(origin.X, mmY, 10, 72.0 / 25.4 * 10, "0", "100 mm");
    }

    private static Bar Build(double x, double y, int count, double step, string start, string end)
    {
        var segments = new List<Segment>(count);
        for (int i = 0; i < count; i++)
            segments.Add(new Segment(x + i * step, y, step, BarHeight, i % 2 == 0));
        return new Bar(x, y, count * step, BarHeight, segments, start, end);
    }
}
