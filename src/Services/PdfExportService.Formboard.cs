/*
 * Exports a formboard sheet to PDF in two ways: as print pages, where each page annotation crops a
 * region of the sheet, and as poster tiles that split the whole sheet across pages of a smaller
 * paper size. The print-page path first draws the sheet once on a scratch page with measuring
 * switched on. During that pass DrawItem and NoteItemBounds record one extent per item, and
 * MeasureHarness and ExpandBounds gather harness extents in _measuredHarness. The export then
 * plans every page from those extents and draws them. Per-page instance state (_skipItems,
 * _pageMarker, _printPageStrip) is set just before drawing and cleared in finally blocks.
 * _fbBranchFreeCache keeps sampled wire paths by wire id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using IxdeLor.Models;
using IxdeLor.Views;

namespace IxdeLor.Services
{
    // Sheet-layout PDF export (FormboardSheet), written as a partial class of PdfExportService.
    // It shares the TryDraw wrappers, where one broken styling call drops that call and not the
    // export. It also shares the page frame and title block drawing of the single-diagram PDF.
    public partial class PdfExportService
    {
        /// <summary>
        /// Adds one PDF page for each entry in pages, numbered in list order. It runs in three
        /// passes: measure all items once, plan a crop and optional bands for every page, then pick
        /// a shared scale and draw. The planning pass has to finish for all pages before any
        /// drawing, because the shared scale is taken from every plan.
        /// </summary>
        private void ExportFormboardPages(PdfDocument document, FormboardSheet sheet, FormboardData fb, PdfExportOptions options,
            List<ShapeAnnotation> pages)
        {
            // Custom is used only when both custom sizes are positive. For example, Custom with a
            // height of 0 falls through to the ANSI B size below.
            double pageWidth, pageHeight;
            if (options.PageSize == FormboardPrintSize.Custom && options.CustomPageWidthPoints > 0 && options.CustomPageHeightPoints > 0)
            {
                pageWidth = options.CustomPageWidthPoints;
                pageHeight = options.CustomPageHeightPoints;
            }
            else
            {
                // Custom has no fixed paper size of its own, so when it does not apply (for
                // example when no user size is set) the PDF falls back to ANSI B.
                (pageWidth, pageHeight) = PrintSizeHelper.GetPdfSizePoints(options.PageSize == FormboardPrintSize.Custom
                    ? FormboardPrintSize.AnsiB
                    : options.PageSize);
            }

            // Which items are whole is judged once, from their measured geometry.
            List<XRect> items = MeasureFormboardItems(sheet, fb, options);
            // Each plan holds the crop in sheet coordinates, the indices of items that
            // KeepItemsWhole left out, optional X and Y bands, and the "driver" size that Layout
            // fits to the paper.
            var pagePlans = pages.Select(printPage =>
            {
                var (x, y, width, height) = ShapeFixtures.Bounds(printPage);
                // The skipped set holds indices into items. Those indices are matched below and
                // later handed to DrawItem through _skipItems.
                var ((cropX, cropY, cropW, cropH), skipped) = PrintPages.KeepItemsWhole(
                    x, y, width, height,
                    items.Select(r => (r.X, r.Y, r.Width, r.Height))
                         .ToList());
                // When told to keep the harness at table size, a page that carries drawn items is
                // laid out in bands around those items instead of the whole print page. Skipped
                // items and items much larger than the page are left out, and pages without any
                // items keep the whole area.
                List<PrintPages.Band>? cropBandsX = null;
                List<PrintPages.Band>? cropBandsY = null;
                // The driver starts as the plain crop size and is replaced by the closed-up band
                // length on each axis when bands are built.
                var (driverX, driverY) = (cropW, cropH);
                if (options.PrintPagesKeepTableSize)
                {
                    var pieceRects = new List<XRect>();
                    for (int i = 0; i < items.Count; i++)
                    {
                        var r = items[i];
                        // Rectangles that are empty or have no area stay out of the band
                        // calculation, for example an item that drew nothing while being measured.
                        if (r.IsEmpty || r.Width <= 0 || r.Height <= 0) continue;
                        if (skipped.Contains(i)) continue;
                        // Oversized items would stretch the bands over most of the page. For
                        // example, on a print page 400 wide, an item 650 wide (more than 600) is
                        // left out.
                        if (r.Width > width * 1.5 || r.Height > height * 1.5) continue;
                        // Touching counts as overlapping here: an item whose right edge equals
                        // cropX is still kept.
                        if (r.Right < cropX || r.X > cropX + cropW || r.Bottom < cropY || r.Y > cropY + cropH) continue;
                        pieceRects.Add(r);
                    }
                    // An arrow that lies wholly inside the crop is added with 4 points of padding
                    // on each side.
                    foreach (var arrow in fb.Arrows)
                    {
                        var arrowRect = ArrowPath.Bounds(arrow);
                        // The four values are used as left, top, right and bottom. Example: bounds
                        // (10, 20, 10, 60) give a rectangle at (6, 16) with width Max(1, 0) + 8 =
                        // 9 and height 40 + 8 = 48.
                        var (ax, ay, ar, ab) = arrowRect;
                        if (ax < cropX || ar > cropX + cropW || ay < cropY || ab > cropY + cropH) continue;
                        pieceRects.Add(new XRect(ax - 4, ay - 4, Math.Max(1, ar - ax) + 8, Math.Max(1, ab - ay) + 8));
                    }
                    // The measured harness is added too, limited to the crop area.
                    var cropArea = new XRect(cropX, cropY, cropW, cropH);
                    foreach (var harnessRect in _measuredHarness)
                    {
                        // Intersect changes the rectangle in place, so it works on the local copy
                        // r and the stored harness rectangle stays unchanged for the next page.
                        var r = harnessRect;
                        r.Intersect(cropArea);
                        if (!r.IsEmpty && r.Width > 0 && r.Height > 0) pieceRects.Add(r);
                    }
                    if (pieceRects.Count > 0)
                    {
                        // Each axis is closed up on its own, using the items projected onto that
                        // axis. The slices drawn later are every X band paired with every Y band.
                        var (bands, paper) = PrintPages.CloseUp(cropX, cropW, pieceRects.Select(r => (r.X, r.Width)), PrintPages.CloseUpGap);
                        cropBandsX = bands;
                        driverX = paper;
                        var (bandsY, paperY) = PrintPages.CloseUp(cropY, cropH, pieceRects.Select(r => (r.Y, r.Height)), PrintPages.CloseUpGap);
                        cropBandsY = bandsY;
                        driverY = paperY;
                    }
                }
                return (srcX: cropX, srcY: cropY, srcW: cropW, srcH: cropH, skipped, cropBandsX, cropBandsY, driver: (srcW: driverX, srcH: driverY));
            }).ToList();
            // Tells Layout whether any title block or notice will be drawn on the page.
            bool titles = options.IncludeTitleBlock || sheet.ShowProprietaryNotice;
            // Positive infinity means no shared scale. When table size is kept without actual
            // size, the smallest fitted scale among the banded pages is kept, so those pages print
            // at one scale. For example, fits of 0.8 and 0.6 give 0.6. The value is then passed to
            // Layout for every page.
            double actualScale = double.PositiveInfinity;
            if (options.PrintPagesKeepTableSize && !options.PrintPagesActualSize)
            {
                foreach (var plan in pagePlans.Where(plan => plan.cropBandsX != null))
                {
                    actualScale = Math.Min(actualScale, PrintPages.Layout(
                        plan.driver.srcW, plan.driver.srcH, pageWidth, pageHeight, false, titles).Scale);
                }
            }
            for (int p = 0; p < pages.Count; p++)
            {
                var (srcX, srcY, srcW, srcH, skipped, cropBandsX, cropBandsY, driver) = pagePlans[p];
                // Items KeepItemsWhole left out of this page are hidden during drawing. Both
                // drawing branches reset this in a finally block.
                _skipItems = skipped;
                PrintPages.Placement placement = PrintPages.Layout(
                    driver.srcW, driver.srcH, pageWidth, pageHeight, options.PrintPagesActualSize, titles, actualScale);
                // The paper size comes from the placement, so it can differ from pageWidth and
                // pageHeight.
                PdfPage page = document.AddPage();
                page.Width = XUnit.FromPoint(placement.PaperWidth);
                page.Height = XUnit.FromPoint(placement.PaperHeight);
                double pw = placement.PaperWidth;
                double ph = placement.PaperHeight;
                using (XGraphics gfx = XGraphics.FromPdfPage(page))
                {
                    // The white fill goes first and the watermark second, so the sheet content is
                    // drawn over both.
                    gfx.DrawRectangle(XBrushes.White, 0, 0, pw, ph);
                    TryDraw(() => DrawReleaseWatermark(gfx, sheet, pw, ph));
                    // Banded drawing renders the content once into a form in crop coordinates,
                    // then stamps that form once per band pair. Trace: srcX 200, a band with
                    // Source 300 and Target 40, scale 0.5. Sheet x 300 sits at form x 100.
                    // Shifting by 200 − 300 moves it to 0, which maps to placement.X + 40·0.5 on
                    // paper.
                    if (cropBandsX != null && cropBandsY != null)
                    {
                        XForm? art = null;
                        try
                        {
                            // The form is only as large as the crop, so anything drawn outside the
                            // crop is cut off.
                            art = new XForm(document, XUnit.FromPoint(srcW), XUnit.FromPoint(srcH));
                            using (XGraphics ag = XGraphics.FromForm(art))
                            {
                                // Shifting by the crop origin puts sheet point (srcX, srcY) at the
                                // form's origin.
                                ag.TranslateTransform(-srcX, -srcY);
                                DrawFormboardContent(ag, sheet, fb, options);
                            }
                            foreach (var cx in cropBandsX)
                            {
                                foreach (var cy in cropBandsY)
                                {
                                    // Saving and restoring around each slice keeps clips and
                                    // transforms from building up from one slice to the next.
                                    var slice = gfx.Save();
                                    try
                                    {
                                        gfx.IntersectClip(new XRect(
                                            placement.X + cx.Target * placement.Scale,
                                            placement.Y + cy.Target * placement.Scale,
                                            cx.Length * placement.Scale,
                                            cy.Length * placement.Scale));
                                        gfx.TranslateTransform(
                                            placement.X + cx.Target * placement.Scale,
                                            placement.Y + cy.Target * placement.Scale);
                                        // The order matters: first move to the slice's place on
                                        // paper, then scale, then shift in sheet units so the
                                        // band's source start lands on that place.
                                        gfx.ScaleTransform(placement.Scale);
                                        gfx.TranslateTransform(srcX - cx.Source, srcY - cy.Source);
                                        gfx.DrawImage(art, 0, 0, srcW, srcH);
                                    }
                                    finally { gfx.Restore(slice); }
                                }
                            }
                        }
                        finally
                        {
                            // Clears the skip list even if the form drawing throws, so later pages
                            // and exports do not inherit it.
                            _skipItems = null;
                        }
                    }
                    else
                    {
                        var slice = gfx.Save();
                        try
                        {
                            // The clip is the crop scaled onto the paper. The transforms below map
                            // sheet point (srcX, srcY) to (placement.X, placement.Y).
                            gfx.IntersectClip(new XRect(
                                placement.X, placement.Y,
                                srcW * placement.Scale, srcH * placement.Scale));
                            gfx.TranslateTransform(placement.X, placement.Y);
                            gfx.ScaleTransform(placement.Scale);
                            gfx.TranslateTransform(-srcX, -srcY);
                            DrawFormboardContent(gfx, sheet, fb, options);
                        }
                        finally
                        {
                            gfx.Restore(slice);
                            _skipItems = null;
                        }
                    }

                    // The border is drawn after the content, so it sits on top and is inset 20
                    // points from each paper edge.
                    if (options.IncludeBorder)
                    {
                        DrawBorder(gfx, pw, ph, 20);
                    }

                    if (!options.IncludeTitleBlock)
                    {
                        // The badge sits at the bottom right, 20 points in from the edges, and is
                        // 14 points wider than its text. Text 60 wide gives a badge 74 wide
                        // starting at x = pw − 94.
                        string pageNumber = $"PAGE {p + 1} OF {pages.Count}";
                        TryDraw(() =>
                        {
                            var badgeFont = CreateFont("Arial", 8, bold: true);
                            double badgeWidth = gfx.MeasureString(pageNumber, badgeFont).Width + 14;
                            double badgeHeight = 16;
                            var badgeRect = new XRect(pw - 20 - badgeWidth, ph - 20 - badgeHeight, badgeWidth, badgeHeight);
                            gfx.DrawRectangle(new XPen(XColors.Black, 1), XBrushes.White, badgeRect);
                            gfx.DrawString(pageNumber, badgeFont, XBrushes.Black, badgeRect, XStringFormats.Center);
                        });
                    }

                    // With a title block, the page number is carried by the block instead of a badge.
                    if (options.IncludeTitleBlock)
                    {
                        // This gives, for example, "2 OF 5" for the second of five pages. The
                        // value is cleared in the finally block below.
                        _pageMarker = $"{p + 1} OF {pages.Count}";
                    }

                    // The print-page strip is set only while the title block and the notice are drawn.
                    _printPageStrip = (options.IncludeTitleBlock, true);
                    try
                    {
                        if (options.IncludeTitleBlock)
                        {
                            TryDraw(() => DrawTitleBlock(gfx, pw, ph, fb.TitleBlock, centerHorizontally: false));
                            TryDraw(() => DrawReleaseStamp(gfx, sheet, pw, ph, centered: false));
                        }
                        // The source drawing's own notice (proprietary / export) is part of the sheet it
                        // came from, so it ships too.
                        if (sheet.ShowProprietaryNotice)
                        {
                            TryDraw(() => DrawProprietaryNotice(gfx, pw, ph, sheet));
                        }
                    }
                    finally
                    {
                        // Both values are reset after every page, even if drawing fails, so they
                        // never leak into the next page.
                        _pageMarker = null;
                        _printPageStrip = null;
                    }
                }
            }
        }

        // Poster: the sheet across several small sheets instead of one large one, for printing on a
        // smaller printer. Each page names its own place ("row 2 of 3, column 1"), shows where its
        // edges fall on the sheet (the dashed lines that must line up with the next page) and says
        // to print it at 100% - "fit to page" would scale each one separately and the seam would
        // fall in a different place on every one.
        private void ExportFormboardTiles(PdfDocument document, FormboardSheet sheet,
            PdfExportOptions options, string filePath)
        {
            // The sheet size in points sets the artwork size. The artwork is drawn once and reused
            // on every tile. When Custom does not apply, this export falls back to ANSI A, unlike
            // the ANSI B fallback for print pages.
            double sheetW = sheet.Size.Width;
            double sheetH = sheet.Size.Height;
            double pageWidth, pageHeight;
            if (options.PageSize == FormboardPrintSize.Custom && options.CustomPageWidthPoints > 0 && options.CustomPageHeightPoints > 0)
            {
                pageWidth = options.CustomPageWidthPoints;
                pageHeight = options.CustomPageHeightPoints;
            }
            else
            {
                (pageWidth, pageHeight) = PrintSizeHelper.GetPdfSizePoints(options.PageSize == FormboardPrintSize.Custom
                    ? FormboardPrintSize.AnsiA
                    : options.PageSize);
            }
            // The grid supplies the tiles, the row and column counts, the seam step, the window
            // size and the paper size shared by every tile page.
            var grid = PrintTiles.Layout(sheetW, sheetH, pageWidth, pageHeight);
            var artwork = new XForm(document, XUnit.FromPoint(sheetW), XUnit.FromPoint(sheetH));
            using (XGraphics ag = XGraphics.FromForm(artwork))
                DrawFormboardSheet(ag, sheet, sheetW, sheetH, options, filePath);

            // One color is shared by the dashed seams, the tick marks, the tile name and the
            // highlighted locator cell.
            var seamColor = XColor.FromArgb(30, 107, 242);
            var seamPen = new XPen(seamColor, 0.6) { DashPattern = [6.0, 4.0] };
            var markPen = new XPen(seamColor, 0.8);
            var cutPen = new XPen(XColors.Black, 0.5);
            var ink = new XSolidBrush(XColor.FromArgb(60, 60, 60));
            var accent = new XSolidBrush(seamColor);
            var smallFont = CreateFont("Arial", 7);
            var boldFont = CreateFont("Arial", 11, bold: true);
            var left = new XStringFormat { Alignment = XStringAlignment.Near, LineAlignment = XLineAlignment.Near };
            foreach (var t in grid.Tiles())
            {
                PdfPage tilePage = document.AddPage();
                tilePage.Width = XUnit.FromPoint(grid.PaperWidth);
                tilePage.Height = XUnit.FromPoint(grid.PaperHeight);
                double paperWidth = grid.PaperWidth;
                double paperHeight = grid.PaperHeight;
                using (XGraphics gfx = XGraphics.FromPdfPage(tilePage))
                {
                    gfx.DrawRectangle(XBrushes.White, 0, 0, paperWidth, paperHeight);

                    // These flags mark which neighbours exist. They decide the cut lines, the
                    // matching text and how the cut lines are extended.
                    bool left1 = t.Column > 0;
                    bool above = t.Row > 0;
                    bool right = t.Column < grid.Columns - 1;
                    bool below = t.Row < grid.Rows - 1;
                    var state = gfx.Save();
                    try
                    {
                        // The clip is the tile's window placed at the margin. The translation
                        // moves the tile's sheet position (X, Y) to that margin corner.
                        gfx.IntersectClip(new XRect(PrintTiles.Margin, PrintTiles.Margin, t.Width, t.Height));
                        gfx.TranslateTransform(PrintTiles.Margin - t.X, PrintTiles.Margin - t.Y);
                        gfx.DrawImage(artwork, 0, 0, sheetW, sheetH);
                        // Seams are drawn in sheet coordinates under the same transform as the
                        // artwork, so every tile shows them at identical sheet positions. The
                        // ticks are 10 points long, cross the seam, and start half a spacing in.
                        for (int c = 1; c < grid.Columns; c++)
                        {
                            double x = c * grid.StepX;
                            gfx.DrawLine(seamPen, x, 0, x, sheetH);
                            for (double y = PrintTiles.TickSpacing / 2; y < sheetH; y += PrintTiles.TickSpacing)
                                gfx.DrawLine(markPen, x - 5, y, x + 5, y);
                        }
                        for (int r = 1; r < grid.Rows; r++)
                        {
                            double y = r * grid.StepY;
                            gfx.DrawLine(seamPen, 0, y, sheetW, y);
                            for (double x = PrintTiles.TickSpacing / 2; x < sheetW; x += PrintTiles.TickSpacing)
                                gfx.DrawLine(markPen, x, y - 5, x, y + 5);
                        }
                    }
                    finally
                    {
                        gfx.Restore(state);
                    }

                    // Where the page being printed on the sheet ends, so it can be trimmed exactly.
                    // Drawn on the page's near edges only.
                    if (left1)
                        gfx.DrawLine(cutPen, PrintTiles.Margin, above ? 0 : PrintTiles.Margin, PrintTiles.Margin, paperHeight);
                    // When a left neighbour exists, this top cut line starts at x = 0 instead of
                    // the margin, so it runs on to the paper edge past the vertical cut line.
                    if (above)
                        gfx.DrawLine(cutPen, left1 ? 0 : PrintTiles.Margin, PrintTiles.Margin, paperWidth, PrintTiles.Margin);

                    // The header starts 38 points from the left edge: the tile name in bold, with
                    // its row and column position below it.
                    gfx.DrawString(t.Name, boldFont, accent,
                        new XRect(38, 9, 60, 12), left);
                    gfx.DrawString($"Row {t.Row + 1} of {grid.Rows}, column {t.Column + 1} of {grid.Columns}",
                        smallFont, ink, new XRect(38, 22, 200, 9), left);

                    // A measurable stretch at the drawn size, so a check catches a printer that scaled
                    // the pages after all.
                    double scaleBarLength = 144;
                    // 144 points is 2 inches at PDF's 72 points per inch, and the ticks fall every
                    // 72 points (1 inch). The bar and its label are drawn only when 186 + 144 +
                    // 150 < paperWidth − 36, which means paper wider than 516 points.
                    double scaleBarX = 186;
                    double scaleBarY = 24;
                    if (scaleBarX + scaleBarLength + 150 < paperWidth - 36)
                    {
                        gfx.DrawLine(cutPen, scaleBarX, scaleBarY, scaleBarX + scaleBarLength, scaleBarY);
                        for (int m = 0; m <= 2; m++)
                            gfx.DrawLine(cutPen, scaleBarX + m * 72, scaleBarY - 4, scaleBarX + m * 72, scaleBarY + 4);
                        gfx.DrawString("2 in (50.8 mm): print at 100%, not \"fit to page\"",
                            smallFont, ink, new XRect(scaleBarX + 150, scaleBarY - 5, 220, 9), left);
                    }

                    // The footer text joins up to two instructions. One covers trimming against
                    // the left or top neighbours; the other names the right or lower neighbours. A
                    // tile with both a left and an upper neighbour gets "left and top lines" and
                    // both neighbour names joined with "and".
                    var matching = new List<string>();
                    if (left1 || above)
                    {
                        var sharedWith = new List<string>();
                        if (left1) sharedWith.Add(PrintTiles.NameOf(t.Row, t.Column - 1));
                        if (above) sharedWith.Add(PrintTiles.NameOf(t.Row - 1, t.Column));
                        matching.Add(
                            $"Trim along the solid {(left1 && above ? "left and top lines" : left1 ? "left line" : "top line")}, " +
                            $"then lay this page on the dashed line of {string.Join(" and ", sharedWith)}.");
                    }
                    if (right || below)
                    {
                        var nextPage = new List<string>();
                        if (right) nextPage.Add($"{PrintTiles.NameOf(t.Row, t.Column + 1)} (right)");
                        if (below) nextPage.Add($"{PrintTiles.NameOf(t.Row + 1, t.Column)} (below)");
                        matching.Add($"Dashed line: where {string.Join(" and ", nextPage)} goes.");
                    }
                    // The two footer lines sit 32 and 23 points above the bottom edge. They stop
                    // 152 points short of the full width, leaving room for the locator on the
                    // right.
                    gfx.DrawString($"{sheet.Name}  -  page {t.Name} of {grid.Count}",
                        smallFont, ink, new XRect(38, paperHeight - 36 + 4, paperWidth - 72 - 80, 9), left);
                    gfx.DrawString(string.Join("  ", matching), smallFont, ink,
                        new XRect(38, paperHeight - 36 + 13, paperWidth - 72 - 80, 9), left);

                    // Which part of the sheet this page is, so there is no guessing.
                    double cellW = Math.Min(60.0 / grid.Columns, 22.0 / grid.Rows);
                    // The cell aspect follows the tile window, limited to between 0.6 and 1.4.
                    // Example: 1 column and 4 rows give cellW = min(60, 5.5) = 5.5. An aspect of
                    // 1.4 gives cellH 7.7, and 4 × 7.7 = 30.8 > 24, so cellW becomes about 4.29
                    // and cellH becomes 6.
                    double cellH = cellW * Math.Min(1.4, Math.Max(0.6, grid.WindowHeight / grid.WindowWidth));
                    if (cellH * grid.Rows > 24)
                    {
                        cellW *= 24.0 / (cellH * grid.Rows);
                        cellH = 24.0 / grid.Rows;
                    }
                    // The locator grid's right edge is 36 points in from the paper's right edge,
                    // level with the footer text.
                    double locatorX = paperWidth - 36 - cellW * grid.Columns;
                    double locatorY = paperHeight - 36 + 5;
                    for (int r = 0; r < grid.Rows; r++)
                    {
                        for (int c = 0; c < grid.Columns; c++)
                        {
                            var cell = new XRect(locatorX + c * cellW, locatorY + r * cellH, cellW, cellH);
                            // The current tile's cell is filled first and then outlined like the
                            // others.
                            if (r == t.Row && c == t.Column)
                                gfx.DrawRectangle(accent, cell);
                            gfx.DrawRectangle(cutPen, cell);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each call takes the next number from _itemIndex, even when the item is skipped, so
        /// skipping one item does not shift the numbers of later items. When measuring, the extent
        /// starts empty. An item that notes nothing adds XRect.Empty, which the page planning
        /// drops.
        /// </summary>
        private void DrawItem(Action draw)
        {
            int index = _itemIndex++;
            if (_skipItems?.Contains(index) ?? false) return;
            if (!_measuringItems)
            {
                TryDraw(draw);
                return;
            }
            _itemBounds = XRect.Empty;
            TryDraw(draw);
            _measuredItems.Add(_itemBounds);
        }

        // Fold one drawn rectangle into the current item's extent, mapped through the graphics
        // transform so nested transforms leave true page-space positions. Non-finite corners are
        // dropped, and the first corner starts the extent.
        private void NoteItemBounds(XGraphics gfx, double x, double y, double width, double height)
        {
            // Writing !(width > 0) also rejects NaN sizes, which a plain width <= 0 test would let
            // through.
            if (!_measuringItems || !(width > 0) || !(height > 0)) return;
            var matrix = gfx.Transform;
            // All four corners are mapped, so a rotated rectangle still yields the axis-aligned
            // box around its mapped corners.
            foreach (var corner in new[]
            {
                new XPoint(x, y), new XPoint(x + width, y),
                new XPoint(x, y + height), new XPoint(x + width, y + height),
            })
            {
                var p = matrix.Transform(corner);
                if (!double.IsFinite(p.X) || !double.IsFinite(p.Y)) continue;
                if (_itemBounds.IsEmpty) _itemBounds = new XRect(p.X, p.Y, 0, 0);
                else _itemBounds.Union(p);
            }
        }

        /// <summary>
        /// Adds harness extents to _measuredHarness: wires by way of the merged segments that carry
        /// them, plus branch nodes and their labels, loose ends and their labels, and dimensions.
        /// Each wire is measured inside TryDraw, so one failing wire does not stop the others.
        /// </summary>
        private void MeasureHarness(FormboardData fb, List<MergedWireSegment> mergedSegments)
        {
            foreach (var wire in fb.Wires)
            {
                TryDraw(() =>
                {
                    // The painted extent of a wire is its own radius plus half its pen plus the
                    // miss-aligned marker that marks each direction change.
                    var spine = wire.GetVisualPoints(fb.StubOutLength);
                    // Example: diameter 2 with ShowActualSize gives width 4 and a starting reach
                    // of 3.
                    double width = Math.Max(0.01, wire.WireDiameter) * (wire.ShowActualSize ? 2 : 1);
                    double reach = width / 2 + 1;
                    for (int i = 0; i + 1 < spine.Count; i++)
                    {
                        double dx = spine[i + 1].X - spine[i].X;
                        double dy = spine[i + 1].Y - spine[i].Y;
                        // The reach is raised for each segment that is not the last one and runs
                        // along one axis, meaning exactly one of dx and dy is zero.
                        bool miss = i + 2 < spine.Count && (dx == 0) != (dy == 0);
                        if (miss)
                            reach = Math.Max(reach,
                                FormboardCanvas.MissAlignedMarkerReach(width) + FormboardCanvas.WirePenWidth / 2);
                    }
                    // A wire's extent is taken from the points of every merged segment whose
                    // WireIds include it, not from the spine itself.
                    foreach (var s in mergedSegments.Where(s => s.WireIds.Contains(wire.Id)))
                    {
                        foreach (var point in s.Points)
                        {
                            ExpandBounds(point.X, point.Y, reach);
                        }
                    }
                });
            }
            foreach (var node in fb.BranchNodes)
            {
                // A node covers at least HarnessReach. Its label gets a fixed reach of 16 around
                // the offset position.
                ExpandBounds(node.Position.X, node.Position.Y, Math.Max(HarnessReach, node.Diameter));
                ExpandBounds(node.Position.X + node.LabelOffset.X, node.Position.Y + node.LabelOffset.Y, 16);
            }
            foreach (var looseEnd in fb.LooseEnds)
            {
                ExpandBounds(looseEnd.Position.X, looseEnd.Position.Y, Math.Max(HarnessReach, looseEnd.Size * 2));
                ExpandBounds(looseEnd.Position.X + looseEnd.LabelOffset.Width,
                    looseEnd.Position.Y + looseEnd.LabelOffset.Height, 16);
            }
            foreach (var dimension in fb.Dimensions)
            {
                // Padding by the absolute offset covers a dimension line moved to either side of
                // its span.
                ExpandBounds(dimension.Start, dimension.End, Math.Abs(dimension.Offset) + 16);
            }
        }

        // One square of side 2·reach about a harness point joins the measured harness.
        private void ExpandBounds(double x, double y, double reach)
        {
            // Points with NaN or infinite coordinates add nothing.
            if (double.IsFinite(x) && double.IsFinite(y))
                _measuredHarness.Add(new XRect(x - reach, y - reach, 2 * reach, 2 * reach));
        }

        // A span from start to end, grown by reach on every side.
        private void ExpandBounds(Point2D start, Point2D end, double reach)
        {
            // Building the rectangle from two points covers both points whichever order they come
            // in.
            var span = new XRect(new XPoint(start.X, start.Y), new XPoint(end.X, end.Y));
            span.Inflate(reach, reach);
            _measuredHarness.Add(span);
        }

        // Draws the sheet once on a scratch page with measuring on and returns the extent of every
        // drawn item. _measuredHarness is cleared first so it holds only this sheet's harness.
        private List<XRect> MeasureFormboardItems(FormboardSheet sheet, FormboardData fb, PdfExportOptions options)
        {
            // A fresh list is started, so the result holds only this pass's items.
            _measuredItems = [];
            _measuredHarness.Clear();
            _measuringItems = true;
            try
            {
                using var doc = new PdfDocument();
                var page = doc.AddPage();
                // The scratch page is at least 1 point on each side. It is never saved and is
                // disposed when the block ends.
                page.Width = XUnit.FromPoint(Math.Max(1, sheet.Size.Width));
                page.Height = XUnit.FromPoint(Math.Max(1, sheet.Size.Height));
                using var gfx = XGraphics.FromPdfPage(page);
                DrawFormboardContent(gfx, sheet, fb, options);
            }
            catch (Exception) { /* a failed measurement keeps what was measured so far */ }
            finally { _measuringItems = false; }
            // The list is handed to the caller and the field is cleared, so later measurements
            // start from a new list.
            var result = _measuredItems;
            _measuredItems = null;
            return result;
        }


        private static string FbWireColorHex(string colorName) => FormboardCanvas.GetWireColorHex(colorName);

        /// <summary>
        /// The merged segments are computed again on every call and are not cached.
        /// </summary>
        private List<MergedWireSegment> ComputePdfMergedSegments(FormboardData fb)
            => MergedSegmentService.Compute(fb.Wires, fb.BranchNodes, fb.StubOutLength);

        // Cached per wire, so the path is not sampled again each time it is asked for.
        private List<Point2D>? FbBranchFreePath(FormboardWire wire, FormboardData fb)
        {
            // A null path is cached as well: TryGetValue then finds the entry, so a wire whose
            // sampling returned null is not sampled again.
            if (!_fbBranchFreeCache.TryGetValue(wire.Id, out var path))
            {
                path = MergedSegmentService.SampleBranchFreePath(
                    wire, fb.BranchNodes, wire.GetVisualPoints(fb.StubOutLength));
                _fbBranchFreeCache[wire.Id] = path;
            }
            return path;
        }

        private FormboardWire? ResolveFbShapingWire(MergedWireSegment segment, FormboardData fb, out int segIdx)
        {
            // Wire ids are looked up with FirstOrDefault, which yields null for an unknown id. The
            // predicate counts a wire as usable when it has a branch-free path, and checking it
            // also fills the cache.
            return MergedSegmentService.ResolveShapingWire(
                segment,
                id => fb.Wires.FirstOrDefault(w => w.Id == id),
                w => FbBranchFreePath(w, fb) != null,
                fb.BranchNodes,
                out segIdx);
        }
    }
}
