using Google.Cloud.Firestore;
using PdfSharpCore.Drawing;
using PdfSharpCore.Drawing.Layout;
using PdfSharpCore.Pdf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using PdfDocument = PdfSharpCore.Pdf.PdfDocument;
using IxdeLor.Models;
using IxdeLor.Services.Licensing;

namespace IxdeLor.Services;

/// <summary>
/// Exports schematics to PDF using PDFsharp.
/// </summary>
public partial class PdfExportService
{
    private (bool IsTopHalf, bool IsLeftHalf)? _printPageStrip;

    /// <summary>Index of the canvas item being rendered; reset at the start of each formboard draw.</summary>
    private int _itemIndex = 0;

    /// <summary>True while the harness is measured before drawing.</summary>
    private bool _measuringItems;

    private XRect _itemBounds;
    private List<XRect>? _measuredItems;
    private HashSet<int>? _skipItems;

    private const double HarnessReach = 26.0;

    private string? _pageMarker;

    /// <summary>Sheet name branch labels are qualified with — set by ExportFormboard.</summary>
    private string? _labelSheetName;

    /// <summary>
    /// Static, so one copy is shared by every instance.
    /// </summary>
    private static byte[]? _earthGroundLugBytes;

    /// <summary>Options of the export in progress.</summary>
    private PdfExportOptions _currentOptions = new();

    /// <summary>Designator texts queued to draw over everything else on the page.</summary>
    private readonly List<Action<XGraphics>> _designatorsOnTop = new();

    /// <summary>Connector artwork encoded once per source bitmap for this export.</summary>
    private readonly Dictionary<object, XImage> _fbNodeImages = new();

    /// <summary>Branch-free path of each wire, null when it has none.</summary>
    private readonly Dictionary<Guid, List<Point2D>?> _fbBranchFreeCache = new();

    /// <summary>Painted extent of the harness, one rectangle per measured point.</summary>
    private readonly List<XRect> _measuredHarness = new();

    /// <summary>Source snapshot for table resolution. When set, templates and project
    /// fields resolve from it rather than the in-memory catalog.</summary>
    public HarnessSnapshot? SourceSnapshot { get; set; }

    /// <summary>Resolve a symbol template by ID — prefers the snapshot
    /// over the in-memory catalog.</summary>
    private SymbolTemplate? ResolveTemplate(Guid id)
    {
        // Once a snapshot is set, templates resolve only from it: an ID missing from the snapshot
        // yields null even if the catalog has that template.
        if (SourceSnapshot != null)
            return SourceSnapshot.Templates.FirstOrDefault(t => t.Id == id);
        return ConnectorLibraryService.Instance.GetSymbolTemplate(id);
    }

    /// <summary>
    /// Appends report pages after the drawing for each table set that carries data —
    /// existing pages are untouched.
    /// </summary>
    private static void AppendReportPages(PdfDocument document, PdfExportOptions options)
    {
        // A set whose sections are all empty produces no pages at all.
        foreach (var set in options.AppendedTables)
        {
            // Never emit a page without data.
            if (set.Sections.Any(sec => sec.Rows.Count > 0))
                TabularExportService.AppendPdfPages(document, set.Title, set.Sections);
        }
    }

    /// <summary>
    /// Export a schematic to PDF.
    /// Draws: border, background, grid, images, wires, symbols, labels, dimensions, title block, notes.
    /// </summary>
    /// <param name="schematic">The schematic data to export.</param>
    /// <param name="filePath">Destination PDF file path.</param>
    /// <param name="options">Page/design options (optional).</param>
    /// <param name="sheetWidth">Override page width in points (for formboard size).</param>
    /// <param name="sheetHeight">Override page height in points (for formboard size).</param>
    /// <param name="sheet">The formboard sheet — if provided, stickers/notes/arrows are also rendered.</param>
    public void ExportSchematic(SchematicData schematic, string filePath, PdfExportOptions? options = null, double? sheetWidth = null, double? sheetHeight = null, FormboardSheet? sheet = null)
    {
        // Trial mode cannot produce output.
        TrialLimits.ThrowIfActive("Exporting");

        // With explicit options the page is sized through the export options; otherwise the
        // sheetWidth/sheetHeight params serve as plain page-dimension overrides.
        var isPreparedFormboard = options != null;

        options ??= new PdfExportOptions();
        // Per-export state lives in fields of this instance and is overwritten on each export, so
        // one instance runs one export at a time.
        _currentOptions = options;
        using var document = new PdfDocument();
        document.Info.Title = options.Title;
        document.Info.Author = options.Author;
        document.Info.Subject = "Schematic Export";
        document.Info.Creator = "IxdeLor";

        var page = document.AddPage();

        // Only a call with explicit options sizes the page through the export options. There, each
        // override falls back on its own to the sheet-size dimension when it is missing or not
        // positive.
        if (isPreparedFormboard)
        {
            var (fbW, fbH) = GetSheetDimensions(schematic.SheetSize);
            SetExportPageSize(page, options, sheetWidth is > 0 ? sheetWidth.Value : fbW,
                                             sheetHeight is > 0 ? sheetHeight.Value : fbH);
        }
        else if (sheetWidth is > 0 && sheetHeight is > 0)
        {
            // Both overrides must be positive to be used; if either is missing, the page size
            // comes from the schematic's sheet size and orientation.
            page.Width = XUnit.FromPoint(sheetWidth.Value);
            page.Height = XUnit.FromPoint(sheetHeight.Value);
        }
        else
        {
            SetPageSize(page, schematic.SheetSize, schematic.SheetOrientation);
        }

        using var gfx = XGraphics.FromPdfPage(page);
        var pw = page.Width.Point;
        var ph = page.Height.Point;

        // 1. White background
        gfx.DrawRectangle(XBrushes.White, 0, 0, pw, ph);

        // 2. Grid
        if (options.IncludeGrid)
        {
            DrawGrid(gfx, pw, ph, options.GridSpacing);
        }

        // 3. Drawing zones (replaces the plain border).
        if (options.IncludeDrawingZones)
        {
            // The formboard's own zone style wins over the option default.
            TryDraw(() => DrawFbZoneReferenceGrid(gfx, pw, ph,
                sheet?.FormboardData?.ZoneStyle ?? options.DrawingZoneStyle,
                ZoneBorderLogo.LogoFor(schematic,
                    SourceSnapshot?.Project ?? SheetTableFields.ProjectSource?.Invoke())));
        }
        else if (options.IncludeBorder)
        {
            DrawBorder(gfx, pw, ph, options.BorderMargin);
        }

        // 3c. Release watermark — behind all content.
        if (sheet is not null) TryDraw(() => DrawReleaseWatermark(gfx, sheet, pw, ph));

        // 4. Background images (place images)
        foreach (var img in schematic.Images.Where(i => !i.AboveWires && !i.AboveSymbols))
            TryDraw(() => DrawImage(gfx, img));

        // 5. Symbols below wires
        foreach (var symbol in schematic.Symbols.Where(s => !s.AboveWires))
            TryDraw(() => DrawSymbol(gfx, symbol));

        // 5b. Wires that are not part of a twisted pair group
        var tpgWireIds = new HashSet<Guid>();
        // Wires in any twisted pair group are collected here so the plain wire pass skips them and
        // they are drawn only once, by their group.
        foreach (var tpg in schematic.TwistedPairGroups) foreach (var wid in tpg.WireIds) tpgWireIds.Add(wid);

        foreach (var wire in schematic.Wires)
        {
            if (!tpgWireIds.Contains(wire.Id))
                TryDraw(() => DrawWire(gfx, wire));
        }

        // 5c. Twisted pair groups
        foreach (var tpg in schematic.TwistedPairGroups)
            TryDraw(() => DrawTwistedPairGroup(gfx, tpg, schematic));

        // 5d. Splices
        foreach (var splice in schematic.Splices)
            TryDraw(() => DrawSplice(gfx, splice));

        // 5e. Symbols above wires.
        foreach (var symbol in schematic.Symbols.Where(s => s.AboveWires))
            TryDraw(() => DrawSymbol(gfx, symbol));

        // 6. Images above wires
        foreach (var img in schematic.Images.Where(i => i.AboveWires && !i.AboveSymbols))
            TryDraw(() => DrawImage(gfx, img));

        // 6b. Images above symbols
        foreach (var img in schematic.Images.Where(i => i.AboveSymbols))
            TryDraw(() => DrawImage(gfx, img));

        // 6c. Table frames and note annotations. Field substitutions resolve
        // from the artifact's own title-block plus the Project record.
        var tableFields = SheetTableFields.For(
            SourceSnapshot?.Project ?? SheetTableFields.ProjectSource?.Invoke(), sheet,
            schematic.TitleBlockData);
        // An annotation carrying a table is drawn as that table, not as text.
        foreach (var annotation in schematic.TextAnnotations)
        {
            if (annotation.Table is not null)
                TryDraw(() => SheetTablePdf.Draw(gfx, annotation.Table,
                    annotation.Position.X, annotation.Position.Y, tableFields));
            else
                TryDraw(() => DrawAnnotation(gfx, annotation));
        }

        // 6d. Dimensions
        foreach (var dimension in schematic.Dimensions)
            TryDraw(() => DrawDimension(gfx, dimension));

        // 7. Title block
        if (options.IncludeTitleBlock)
        {
            TryDraw(() => DrawTitleBlock(gfx, pw, ph, schematic.TitleBlockData));
            // The release stamp needs both a sheet and the title block option.
            if (sheet is not null) TryDraw(() => DrawReleaseStamp(gfx, sheet, pw, ph));
        }

        // 7b. Proprietary notice
        if (sheet?.ShowProprietaryNotice ?? false)
            TryDraw(() => DrawProprietaryNotice(gfx, pw, ph, sheet!));

        // 7c. Scale bar
        if (sheet is not null)
        {
            // Lift the bar above a plain border only — drawing zones have their own margin.
            double bl = !options.IncludeDrawingZones && options.IncludeBorder ? options.BorderMargin : 0;
            TryDraw(() => DrawScaleBar(gfx, sheet, pw, ph, bl));
        }

        // Data reports appended AFTER the drawing — never a rework of existing pages.
        AppendReportPages(document, _currentOptions);

        document.Save(filePath);
    }

    /// <summary>
    /// Export a formboard sheet with drawing zones, title block, scale bar, and all formboard elements.
    /// When <see cref="PdfExportOptions.UsePrintPages"/> is set and the sheet defines print pages,
    /// exports one print page per PDF page; otherwise the whole sheet is
    /// exported as a single page.
    /// </summary>
    public void ExportFormboard(FormboardSheet sheet, string filePath, PdfExportOptions? options = null)
    {
        TrialLimits.ThrowIfActive("Exporting");
        var hasExplicitOptions = options != null;
        options ??= new PdfExportOptions();
        _currentOptions = options;
        // Caches are cleared per export so data from a previous sheet is never reused.
        _fbBranchFreeCache.Clear();
        _fbNodeImages.Clear();
        using var document = new PdfDocument();
        document.Info.Title = options.Title ?? sheet.Name;
        _labelSheetName = sheet.Name;
        document.Info.Author = options.Author;
        document.Info.Subject = "Formboard Export";
        document.Info.Creator = "IxdeLor";

        // Print pages take precedence over tiling. With no formboard data or no print pages
        // defined, export falls through to tiling or the single-page path.
        if (options.UsePrintPages)
        {
            var fbDataCheck = sheet.FormboardData;
            if (fbDataCheck != null)
            {
                var pagesOrdered = PrintPages.Ordered(fbDataCheck.Shapes);
                // A null or empty result falls through to the other export modes.
                if (pagesOrdered is not null && pagesOrdered.Count > 0)
                {
                    ExportFormboardPages(document, sheet, fbDataCheck, options, pagesOrdered);
                    AppendReportPages(document, _currentOptions);
                    // Each export mode saves and returns on its own, so later modes never run.
                    document.Save(filePath);
                    return;
                }
            }
        }

        // Tiled mode: sheet tiled at full size.
        if (options.TileAtFullSize && sheet.FormboardData is not null)
        {
            ExportFormboardTiles(document, sheet, options, filePath);
            AppendReportPages(document, _currentOptions);
            document.Save(filePath);
            return;
        }

        var page = document.AddPage();
        if (hasExplicitOptions)
            SetExportPageSize(page, options, sheet.Size.Width, sheet.Size.Height);
        else
        {
            page.Width = XUnit.FromPoint(sheet.Size.Width);
            page.Height = XUnit.FromPoint(sheet.Size.Height);
        }

        using var gfx = XGraphics.FromPdfPage(page);
        var pw = page.Width.Point;
        var ph = page.Height.Point;

        // 1. White background
        gfx.DrawRectangle(XBrushes.White, 0, 0, pw, ph);

        // The output path is passed through because the marker grid writes its sidecar based on
        // it.
        DrawFormboardSheet(gfx, sheet, pw, ph, options, filePath);
        AppendReportPages(document, _currentOptions);

        document.Save(filePath);
    }

    /// <summary>
    /// Draws the shared chrome for a formboard page — marker grid (with wire
    /// avoidance), grid, calibration targets, border, watermark,
    /// content, zone reference grid, title block, release stamp, proprietary
    /// notice and scale bar.
    /// </summary>
    private void DrawFormboardSheet(XGraphics gfx, FormboardSheet sheet, double pw, double ph, PdfExportOptions options, string filePath)
    {
        // Turning coverings off writes to the options object itself, so the change lasts for the
        // rest of this export and stays on the caller's instance.
        if (options.IncludeARMarkerGrid || options.IncludeARQRCodes)
            options.ShowCoverings = false;

        List<XRect>? occupied = null;
        if (options.IncludeARMarkerGrid && sheet.FormboardData is { } fbm)
            occupied = ComputeOccupiedRects(fbm, pw, ph, options, sheet);
        if (options.IncludeARBranchMarkers && sheet.FormboardData is { } fb)
        {
            var branchRects = new List<XRect>();
            DrawARBranchMarkers(gfx, fb, options.ARBranchMarkerSizePts,
                options.ARBranchMarkerSpacingInches * 72, options.ARBranchMarkerOffsetPts, branchRects);
            // Branch marker rectangles join the avoidance list only when the marker grid is on,
            // since occupied stays null otherwise. Branch markers are drawn before the grid so the
            // grid can keep clear of them.
            occupied?.AddRange(branchRects);
        }
        if (options.IncludeARMarkerGrid)
        {
            DrawARMarkerGrid(gfx, pw, ph, options.ARGridSpacingInches, options.ARMarkerSizePts, occupied,
                sheet.FormboardData is { } wireFb ? ComputeWireAvoidanceSegments(wireFb) : null);
            // The sidecar is written only when the marker grid is drawn.
            WriteMarkerGridSidecar(filePath, pw, ph, options);
        }
        else if (options.IncludeGrid && sheet.ShowGrid)
        {
            DrawGrid(gfx, pw, ph, sheet.GridSpacing);
        }

        if (options.IncludeARCalibrationTargets)
            DrawARCalibrationTargets(gfx, pw, ph);

        // Plain border only when no rendered zone frame supplies the margin.
        if (options.IncludeBorder && !(sheet.FormboardData?.ShowDrawingZones ?? false))
            DrawBorder(gfx, pw, ph, options.BorderMargin);

        // The watermark is drawn before any content so everything else covers it.
        TryDraw(() => DrawReleaseWatermark(gfx, sheet, pw, ph)); // behind all content

        if (sheet.FormboardData is { } fb2)
        {
            DrawFormboardContent(gfx, sheet, fb2, options);

            if (options.IncludeTitleBlock)
            {
                // Any on-sheet AR aid centers the title block and release stamp.
                var centerTitleBlock = options.IncludeARMarkerGrid
                    || options.IncludeARCalibrationTargets
                    || options.IncludeARBranchMarkers;
                TryDraw(() => DrawTitleBlock(gfx, pw, ph, fb2.TitleBlock, centerTitleBlock));
                TryDraw(() => DrawReleaseStamp(gfx, sheet, pw, ph, centerTitleBlock));
            }

            // The zone reference grid is drawn after the content and title block, so its frame
            // sits on top of them.
            if (fb2.ShowDrawingZones)
                TryDraw(() => DrawFbZoneReferenceGrid(gfx, pw, ph, fb2.ZoneStyle,
                    ZoneBorderLogo.LogoFor(fb2)));
            if (sheet.ShowProprietaryNotice)
                TryDraw(() => DrawProprietaryNotice(gfx, pw, ph, sheet));
            TryDraw(() => DrawScaleBar(gfx, sheet, pw, ph,
                options.IncludeBorder && !fb2.ShowDrawingZones ? options.BorderMargin : 0));
        }
    }

    /// <summary>
    /// Draws the formboard elements — wires, labels, coverings, branch nodes, nail marks,
    /// splices, loose ends, nodes, connector tables, dimensions, images, annotations,
    /// note tables, arrows, shapes and branch labels.
    /// </summary>
    private void DrawFormboardContent(XGraphics gfx, FormboardSheet sheet, FormboardData fb, PdfExportOptions options)
    {
        // Item index and the deferred designator list restart for every formboard draw.
        _itemIndex = 0;
        _designatorsOnTop.Clear();

        // 0. Wires first (under all nodes, images, and annotations).
        List<MergedWireSegment>? mergedSegs = null;
        // Wire table mode leaves out wires, wire labels, coverings, branch nodes, nail marks and
        // default wire dimensions. Splices, nodes and tables still draw.
        if (!options.WireTableMode)
        {
            mergedSegs = ComputePdfMergedSegments(fb);
            // Measuring reuses the merged segments just computed, before anything is stroked.
            if (_measuringItems)
                MeasureHarness(fb, mergedSegs);
            // Only segments carrying more than one wire get a merged stroke, but every segment
            // gets its caps.
            foreach (var seg in mergedSegs)
                if (seg.WireCount > 1) TryDraw(() => DrawFbMergedSegmentOutline(gfx, seg, fb));
            foreach (var seg in mergedSegs)
                TryDraw(() => DrawFbMergedSegment(gfx, seg, fb));
        }

        // 0b. Wire gauge/color labels — BEFORE nodes
        if (options.ShowWireLabels && !options.WireTableMode)
        {
            foreach (var wire in fb.Wires)
            {
                var wirePts = wire.GetVisualPoints(fb.StubOutLength);
                // The branch-free path is preferred; the merged-segment path is the fallback when
                // it yields nothing. Both sample at 20.
                var wireMidPts = MergedSegmentService.SampleBranchFreePath(
                    wire, fb.BranchNodes, wirePts, 20)
                    ?? MergedSegmentService.SampleWirePath(wirePts, wire, mergedSegs
                        ?? ComputePdfMergedSegments(fb), 20);
                // Explicit labels replace the wire's single default label; they are never drawn
                // together.
                if (wire.Labels.Count > 0)
                {
                    foreach (var label in wire.Labels)
                        TryDraw(() => DrawFbWireLabel(gfx, wire, label, wireMidPts));
                }
                else
                {
                    TryDraw(() => DrawFbWireLabel(gfx, wire, WireLabel.DefaultWireNumber(), wireMidPts));
                }
            }
        }

        // 0c. Wire coverings.
        if (options.ShowCoverings && !options.WireTableMode)
        {
            var covSegs = mergedSegs ?? ComputePdfMergedSegments(fb);
            foreach (var wire in fb.Wires)
                TryDraw(() => DrawFbWireCoverings(gfx, wire, fb, covSegs));
        }

        // 0d. Branch nodes (junction circles)
        if (options.ShowBranchNodes && !options.WireTableMode)
            foreach (var bn in fb.BranchNodes)
                TryDraw(() => DrawFbBranchNode(gfx, bn));

        // 0e. Nail marks
        if (options.IncludeNailMarks && !options.WireTableMode)
            TryDraw(() => DrawNailMarks(gfx, ComputeNailPoints(fb, options)));

        // 0f. Splice symbols — beneath nodes.
        if (options.ShowSplices)
            foreach (var splice in fb.Splices.Where(s => s.ShowSpliceSymbol))
                DrawItem(() => DrawFbSplice(gfx, splice));

        // 0g. Loose ends (connector endpoints)
        foreach (var le in fb.LooseEnds.Where(le => le.ShowSymbol))
            TryDraw(() => DrawFbLooseEnd(gfx, le, fb, mergedSegs));

        // 1. Nodes — bottom to top.
        foreach (var node in fb.Nodes.OrderBy(n => n.ZIndex))
            DrawItem(() => DrawFbNode(gfx, node));

        // 1b. Connector tables — ABOVE nodes.
        if (options.ShowConnectorTables)
        {
            foreach (var node in fb.Nodes)
            {
                DrawItem(() => DrawFbConnectionTable(gfx, node, fb));
                // QR codes are drawn only for nodes with a connector, and only while connector
                // tables are shown.
                if (options.IncludeARQRCodes && node.Connector is not null)
                    TryDraw(() => DrawNodeQrCode(gfx, node, fb));
            }
            // A splice gets a table when its own flag is set or when a connection table names it
            // as owner. Loose ends get one only through an owning connection table. Owner kinds
            // are matched as exact strings.
            foreach (var splice in fb.Splices)
                if (splice.ShowConnectionTable || fb.ConnectionTables.Any(t => t.OwnerKind == "Splice" && t.OwnerId == splice.Id))
                    DrawItem(() => DrawFbSpliceConnectionTable(gfx, splice, fb));
            foreach (var looseEnd in fb.LooseEnds)
                if (fb.ConnectionTables.Any(t => t.OwnerKind == "LooseEnd" && t.OwnerId == looseEnd.Id))
                    DrawItem(() => DrawLooseEndConnectorTable(gfx, looseEnd, fb));
        }

        // 1c. Dimensions — between tables and images.
        if (options.ShowDimensions)
        {
            foreach (var dim in fb.Dimensions)
                TryDraw(() => DrawFbDimension(gfx, dim));

            if (!options.WireTableMode)
            {
                // Shared across all wires so a label position already drawn is not drawn again for
                // another wire.
                var drawnLabelPositions = new HashSet<string>();
                foreach (var wire in fb.Wires)
                    TryDraw(() => DrawFbWireDimensionLabels(gfx, wire, fb, drawnLabelPositions, mergedSegs));
            }
        }

        // 2. Images.
        foreach (var img in fb.Images)
            DrawItem(() => DrawFbImage(gfx, img));

        // 3. Annotations.
        foreach (var ann in fb.Annotations)
            DrawItem(() => DrawFbAnnotation(gfx, ann));

        // 3b. Note tables.
        var tableFields = SheetTableFields.For(
            SourceSnapshot?.Project ?? SheetTableFields.ProjectSource?.Invoke(), sheet,
            fb.TitleBlock);
        // Only notes that carry a table are drawn in this pass.
        foreach (var note in fb.Notes.Where(n => n.Table is not null))
            DrawItem(() => SheetTablePdf.Draw(gfx, note.Table!, note.X, note.Y, tableFields));

        // 2b. Arrows — above nodes like stickers.
        foreach (var arrow in fb.Arrows)
            TryDraw(() => DrawFbArrowAnnotation(gfx, arrow));

        // 3c. Shape annotations.
        foreach (var shape in fb.Shapes)
            DrawItem(() => DrawShapeAnnotation(gfx, shape));

        // 2c. Branch point assembly labels — after nodes.
        LabelContent.Refresh(fb, fb.ProjectName, _labelSheetName);
        foreach (var bl in fb.BranchLabels)
            TryDraw(() => DrawFbBranchLabel(gfx, bl, fb.Wires, fb.StubOutLength));

        // 2d. Designators deferred to draw on top of everything else.
        foreach (var draw in _designatorsOnTop)
            TryDraw(() => draw(gfx));
        // Cleared after replay so designators queued for this page are not drawn again on a later
        // page that shares this instance.
        _designatorsOnTop.Clear();
    }
}
