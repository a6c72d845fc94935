using System.Globalization;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Print-page bookkeeping shared by the PDF exporter and the window.
///
/// A print page is a rectangle shape annotation (Kind = "PrintPage") that marks an
/// area of the schematic to print on its own page. Its Label holds its page number.
/// </summary>
public static class PrintPages
{
    /// <summary>The shape-record discriminator.</summary>
    public const string Kind = "PrintPage";

    /// <summary>Line color of a page frame.</summary>
    public const string StrokeColor = "#1E6BF2";
    public const double StrokeWidth = 1.5;

    /// <summary>Frame inset from the paper's edge, in points.</summary>
    public const double FrameMargin = 20;

    /// <summary>Gap between the frame inset and the page's content, in points.</summary>
    public const double Padding = 8;
    /// <summary>Space reserved along the bottom of the paper for the title block, so a page's content never sits underneath it.</summary>
    public const double TitleBlockStrip = 114;

    /// <summary>Smallest allowed side of a drawn page - the grab handles need something to grab.</summary>
    public const double MinimumSide = 24;

    /// <summary>
    /// Breathing room around whatever a page is made to keep whole - each item's own
    /// reach widens by this on every side, so it never lands on a page's edge. Sheet pts.
    /// </summary>
    public const double ItemMargin = 4;
    /// <summary>
    /// An item wider or taller than this many times the page's width or height is too
    /// big to keep whole and does not grow the page.
    /// </summary>
    public const double OversizeFactor = 1.5;
    /// <summary>Gap, in world units, padded around items when a tiled page's content is closed up into bands.</summary>
    public const double CloseUpGap = 24;

    /// <summary>
    /// Ordinal, case-sensitive comparison of Kind.
    /// </summary>
    public static bool IsPage(ShapeAnnotation shape) => shape.Kind == Kind;

    /// <summary>Pages in print order - ascending by number (the Label), ties broken by position in the list, and a page whose Label is not a number sorting after those that are.</summary>
    public static List<ShapeAnnotation> Ordered(IEnumerable<ShapeAnnotation> shapes) => shapes == null
        ? []
        : shapes.Select((shape, index) => (shape, index))
            .Where(p => IsPage(p.shape))
            .OrderBy(p => OrderOf(p.shape)).ThenBy(p => p.index)
            .Select(p => p.shape).ToList();

    public static int Count(IEnumerable<ShapeAnnotation> shapes) =>
        shapes == null ? 0 : shapes.Count(IsPage);

    /// <summary>A page's number as the user sees it: its position in Ordered's order, 1..n.</summary>
    public static int Number(ShapeAnnotation page, IEnumerable<ShapeAnnotation> shapes) =>
        Ordered(shapes).IndexOf(page) + 1;

    /// <summary>Page order from the number in Label - Double.MaxValue for an unnumbered page so those sort after the numbered ones.</summary>
    private static double OrderOf(ShapeAnnotation page) =>
        double.TryParse(page.Label, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)
            ? n : double.MaxValue;

    /// <summary>
    /// The new page is numbered one past the page count, which sorts last only when existing labels
    /// run 1..n. With labels 1, 2 and 5 it gets 4 and prints before page 5.
    /// </summary>
    public static ShapeAnnotation Create(Point2D start, Point2D end,
        IEnumerable<ShapeAnnotation> shapes) => new()
    {
        Kind = Kind,
        Start = start,
        End = end,
        StrokeColor = StrokeColor,
        FillColor = "",
        StrokeWidth = StrokeWidth,
        Label = (Count(shapes) + 1).ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Moves <paramref name="page"/> to position <paramref name="number"/> (1-based,
    /// clamped to the range) in print order and renumbers every page 1..n to match.
    /// Only pages are renumbered - boxes, lines and images are untouched.
    /// </summary>
    public static void MoveTo(ShapeAnnotation page, int number, IEnumerable<ShapeAnnotation> shapes)
    {
        List<ShapeAnnotation> ordered = Ordered(shapes);
        // A shape that is not one of the pages changes nothing.
        if (!ordered.Remove(page)) return;
        // Clamped against the count after removal: with three pages, number 10 puts the page last,
        // and 0 or less puts it first.
        ordered.Insert(Math.Clamp(number - 1, 0, ordered.Count), page);
        // Every page is relabeled, so unnumbered or fractional labels become whole numbers too.
        for (int i = 0; i < ordered.Count; i++)
            ordered[i].Label = (i + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Grows a page so every item whose center falls inside the page's area - except
    /// items larger than OversizeFactor times the page - lies wholly inside it, with
    /// ItemMargin to spare. Returns the grown area and the indices of the items whose
    /// center lies outside the page.
    /// </summary>
    public static ((double x, double y, double width, double height) area, HashSet<int> overlapped) KeepItemsWhole(
        double x, double y, double width, double height, IReadOnlyList<(double x, double y, double width, double height)> items)
    {
        // The area only ever grows from the page's own bounds.
        double minX = x, minY = y, maxX = x + width, maxY = y + height;
        HashSet<int> overlapped = [];
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            // Items with no width or height are ignored and are not reported as overlapped either.
            if (it.width <= 0 || it.height <= 0) continue;
            // Too big to keep whole.
            if (it.width > width * OversizeFactor || it.height > height * OversizeFactor) continue;
            // An item centered outside the page does not grow it.
            if (it.x + it.width / 2 < x || it.x + it.width / 2 > x + width
                    || it.y + it.height / 2 < y || it.y + it.height / 2 > y + height)
            { overlapped.Add(i); continue; }
            // The oversize and centering tests use the original page, not the area grown so far,
            // so item order does not change the result. An item centered exactly on an edge counts
            // as inside.
            minX = Math.Min(minX, it.x - ItemMargin);
            minY = Math.Min(minY, it.y - ItemMargin);
            maxX = Math.Max(maxX, it.x + it.width + ItemMargin);
            maxY = Math.Max(maxY, it.y + it.height + ItemMargin);
        }
        // Oversized items appear in neither result: they do not grow the page and are not in
        // overlapped.
        return ((minX, minY, maxX - minX, maxY - minY), overlapped);
    }

    /// <summary>
    /// Clusters one axis of a tiled page's content into bands that stay close
    /// together when printed. Each item is padded by half the gap on either side, overlapping or touching pads merge, and each run of merged extents becomes its
    /// own band with its own Source and Target (in world units).
    /// </summary>
    /// <param name="start">World position where the page's area begins on this axis.</param>
    /// <param name="length">The area's length on this axis, in world units.</param>
    /// <param name="items">Each item's position and length on this axis, in world units - sheet pts on the PDF path.</param>
    /// <param name="gap">Padding around each item, half on either side, clipped to the area.</param>
    /// <returns>The bands in ascending order, and their summed length on this axis.</returns>
    public static (List<Band> bands, double total) CloseUp(double start, double length,
        IEnumerable<(double position, double x)> items, double gap = CloseUpGap)
    {
        double end = start + length;
        List<(double start, double end)> merged = [];
        // Items with zero or negative length are dropped, and each pad is clipped to the area. An
        // item lying wholly outside the area vanishes.
        foreach (var (start0, end0) in items
            .Where(i => i.x > 0)
            .Select(i => (start: Math.Max(start, i.position - gap / 2), end: Math.Min(end, i.position + i.x + gap / 2)))
            .Where(s => s.end > s.start)
            .OrderBy(s => s.start))
        {
            // Pads that merely touch, starting exactly at the previous end, merge into one extent.
            if (merged.Count > 0 && start0 <= merged[^1].end)
                merged[^1] = (merged[^1].start, Math.Max(merged[^1].end, end0));
            else
                merged.Add((start0, end0));
        }

        List<Band> bands = [];
        // No items: one band covering the whole area.
        if (merged.Count == 0) 
        {
             // Target 0 and total equal to length: the area prints unpacked.
             bands.Add(new Band(start, length, 0));
             return (bands, length);
        }

        // Each band's Target is the summed length of the bands before it, so the bands pack end to
        // end with no gaps. For example, start 0, length 1000, gap 24 and items (100, 50) and
        // (500, 100) pad to 88-162 and 488-612. That gives bands (88, 74, 0) and (488, 124, 74),
        // with total 198.
        double sourceStart = merged[0].start, sourceEnd = merged[0].end, target = 0;
        foreach (var(segStart, segEnd) in merged.Skip(1)) 
        {
            if (segStart <= sourceEnd) { sourceEnd = Math.Max(sourceEnd, segEnd); continue; }
            bands.Add(new Band(sourceStart, sourceEnd - sourceStart, target));
            target += sourceEnd - sourceStart;
            (sourceStart, sourceEnd) = (segStart, segEnd);
        }
        bands.Add(new Band(sourceStart, sourceEnd - sourceStart, target));
        return (bands, target + sourceEnd - sourceStart);
    }

    /// <summary>One section of a tiled page's content on one axis: where it starts in the source, its length, and where it prints along the packed axis.</summary>
    /// <param name="Source">Where the band starts, in world units.</param>
    /// <param name="Length">Band's width or height on its axis, in world units.</param>
    /// <param name="Target">Where the band starts once the bands are packed together.</param>
    public readonly record struct Band(double Source, double Length, double Target);

    /// <summary>Where one page prints: its paper rectangle in points, and its content's transform - content position multiplied by Scale and offset by (X, Y).</summary>
    public readonly record struct Placement(double PaperWidth, double PaperHeight, double X, double Y, double Scale);

    /// <summary>
    /// Where a page's content prints, in PDF points. At actual size the paper is sized
    /// to the content at 1:1. Otherwise the content is centered and fitted into the
    /// paper in both orientations, the one giving the larger scale wins, and the scale
    /// never exceeds maxScale. A FrameMargin + Padding margin is kept on every side, and
    /// a TitleBlockStrip is reserved along the bottom when a title block is printed.
    /// </summary>
    public static Placement Layout(double width, double height, double paperWidth, double paperHeight,
        bool actualSize, bool titleBlock, double maxScale = double.PositiveInfinity)
    {
        // Content sides below 1 are raised to 1, so the fit never divides by zero.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        // Margin on both sides of an axis: 2 x (20 + 8) = 56 points.
        double side = 2 * (FrameMargin + Padding);
        double strip = titleBlock ? TitleBlockStrip : 0;

        Placement Fit(double pw, double ph)
        {
            // Available space stays at least 1 point even on paper smaller than the margins.
            double availableWidth = Math.Max(1, pw - side), availableHeight = Math.Max(1, ph - side - strip);
            // The tighter axis sets the scale, so content keeps its proportions.
            double scale = Math.Min(Math.Min(availableWidth / width, availableHeight / height), maxScale);
            return new Placement(pw, ph,
                FrameMargin + Padding + (availableWidth - width * scale) / 2,
                FrameMargin + Padding + (availableHeight - height * scale) / 2, scale);
        }

        if (actualSize)
        {
            // At actual size the paper is at least 440 wide when a title block prints. Content 300
            // x 200 with a title block gives paper 440 x 370 (200 + 56 + 114), X = 70 and Y = 28.
            double actualPaperWidth = Math.Max(width + side, titleBlock ? 440 : 0);
            double actualPaperHeight = height + side + strip;
            return new Placement(actualPaperWidth, actualPaperHeight,
                (actualPaperWidth - width) / 2, FrameMargin + Padding, 1);
        }

        // The order of paperWidth and paperHeight does not matter; both orientations are built
        // from the long and short sides.
        double longSide = Math.Max(paperWidth, paperHeight), shortSide = Math.Min(paperWidth, paperHeight);
        var landscape = Fit(longSide, shortSide);
        var portrait = Fit(shortSide, longSide);
        // On equal scales landscape wins.
        return portrait.Scale > landscape.Scale ? portrait : landscape;
    }
}
