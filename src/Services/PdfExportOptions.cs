/*
 * Holds the settings for one PDF export as settable properties with defaults. Most sheet features
 * and view layers start switched on. FollowSheetView overwrites a few of them from a board's
 * display state and returns the same instance, so it can be chained straight after construction,
 * before the exporter reads the values.
 */
using System.Windows;
using Microsoft.Win32;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Services;

public class PdfExportOptions
{
    // Page settings
    public string Title { get; set; } = "Schematic Export";
    public string Author { get; set; } = "";
    public string Subject { get; set; } = "";
    public FormboardPrintSize PageSize { get; set; } = FormboardPrintSize.AnsiD;
    public SheetOrientation Orientation { get; set; } = SheetOrientation.Landscape;
    public bool IncludeBorder { get; set; } = true;
    public bool IncludeTitleBlock { get; set; } = true;
    public bool IncludeConnectionTable { get; set; } = true;
    public List<AppendedTableSet> AppendedTables { get; set; } = new();
    // View-display toggles, seeded from the schematic's own settings
    public bool ShowConnectorTables { get; set; } = true;
    /// <summary>
    /// FollowSheetView leaves this toggle and the connector-table, splice and branch-node toggles
    /// at their initial values; in this group it copies only coverings and dimensions from the
    /// board.
    /// </summary>
    public bool ShowWireColors { get; set; } = true;
    public bool ShowCoverings { get; set; } = true;
    public bool ShowSplices { get; set; } = true;
    public bool ShowBranchNodes { get; set; } = true;
    public bool ShowDimensions { get; set; } = true;
    // Print-pages options
    public bool PrintPagesKeepTableSize { get; set; } = true;
    public string CustomNotes { get; set; } = "";
    public double ARGridSpacingInches { get; set; } = 3.0;
    public double ARMarkerSizePts { get; set; } = 50;
    public double NailRunSpacingInches { get; set; } = 6.0;
    public double NailBendAngleDeg { get; set; } = 20.0;
    public double ARBranchMarkerSizePts { get; set; } = 8;
    public double ARBranchMarkerSpacingInches { get; set; } = 1.5;
    public double ARBranchMarkerOffsetPts { get; set; } = 10;
    public double BorderMargin { get; set; } = 36;
    public double GridSpacing { get; set; } = 10;
    public int Resolution { get; set; } = 300;
    public bool EmbedFonts { get; set; } = true;
    /// <summary>
    /// With no initializer, this property starts at the enum's zero-valued member.
    /// </summary>
    public ColorCodeStandard ColorCodeStandard { get; set; }
    /// <summary>
    /// Both custom page dimensions stay zero until a caller sets them.
    /// </summary>
    public double CustomPageWidthPoints { get; set; }
    public double CustomPageHeightPoints { get; set; }
    public bool IncludeGrid { get; set; }
    public bool IncludeDrawingZones { get; set; }
    public DrawingZoneStyle DrawingZoneStyle { get; set; }
    public bool IncludeWireSummary { get; set; }
    public bool IncludeBOM { get; set; }
    public bool IncludeConnectionList { get; set; }
    public bool IncludeProjectInfo { get; set; }
    public bool WireTableMode { get; set; }
    public bool ShowWireLabels { get; set; }
    public bool IncludeRevisionBlock { get; set; }
    public bool IncludeColorLegend { get; set; }
    public bool IncludeNotes { get; set; }
    public bool IncludeARMarkerGrid { get; set; }
    public bool IncludeARQRCodes { get; set; }
    public bool IncludeARCalibrationTargets { get; set; }
    public bool IncludeNailMarks { get; set; }
    public bool IncludeARBranchMarkers { get; set; }
    public bool UsePrintPages { get; set; }
    public bool PrintPagesActualSize { get; set; }   // "Actual Size" radio
    public bool TileAtFullSize { get; set; } // Tiling checkbox default

    /// <summary>
    /// Seeds the view-related options from the board's display settings, so the
    /// export starts out the way the board is being viewed.
    /// </summary>
    /// <param name="board">The opening board's view; null keeps the defaults.</param>
    public PdfExportOptions FollowSheetView(FormboardData? board)
    {
        // Returning the same instance on null lets a chained call such as new
        // PdfExportOptions().FollowSheetView(null) still produce usable defaults.
        if (board is null) return this;

        // This assignment always replaces any earlier WireTableMode: hidden wires turn table mode
        // on, and shown wires turn it off.
        WireTableMode = !board.ShowWires;

        // Wire-dependent settings only apply while wires are shown.
        ShowWireLabels = board.DefaultShowWireLabels && board.ShowWires;
        ShowCoverings = board.ShowCoverings && board.ShowWires;
        // Dimensions can stay visible without wires only when the board holds some. With
        // ShowDimensions true, ShowWires false and two dimensions the result is true; with zero
        // dimensions it is false.
        ShowDimensions =
            board.ShowDimensions && (board.ShowWires || board.Dimensions.Count > 0);

        // The title block follows the board directly, whatever the wire visibility.
        IncludeTitleBlock = board.ShowTitleBlock;
        return this;
    }
}
