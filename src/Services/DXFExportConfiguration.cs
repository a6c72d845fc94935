using System;

namespace IxdeLor.Services
{
    /// <summary>
    /// Configuration settings for DXF export.
    /// Controls visibility of element types and scaling factors.
    /// </summary>
    public class DXFExportConfiguration
    {
        // DXF Version — AC1015 = AutoCAD 2000 / LibreCAD-compatible ASCII DXF
        public string DxfVersion { get; set; } = "AC1015";

        // Scale factor for export (1.0 = 1:1, 0.5 = half scale, etc.)
        public double ScaleFactor { get; set; } = 1.0;

        // Text height for all text elements (in DXF units)
        public double TextHeight { get; set; } = 2.5;

        // Element visibility toggles
        public bool ExportWires { get; set; } = true;
        /// <summary>
        /// Every toggle defaults to on, so a new configuration exports all element types.
        /// </summary>
        public bool ExportConnectors { get; set; } = true;
        public bool ExportLabels { get; set; } = true;
        public bool ExportDimensions { get; set; } = true;
        public bool ExportTables { get; set; } = true;
        public bool ExportTitleBlock { get; set; } = true;
        public bool ExportSplices { get; set; } = true;
        public bool ExportAnnotations { get; set; } = true;
        public bool ExportCoverings { get; set; } = true;

        // Layer names for different element types
        public string WiresLayer { get; set; } = "WIRES";
        /// <summary>
        /// Each element type has its own default layer name, all upper case.
        /// </summary>
        public string ConnectorsLayer { get; set; } = "CONNECTORS";
        public string TextLayer { get; set; } = "TEXT";
        public string DimensionsLayer { get; set; } = "DIMENSIONS";
        public string SplicesLayer { get; set; } = "SPLICES";
        public string TablesLayer { get; set; } = "TABLES";
        public string AnnotationsLayer { get; set; } = "ANNOTATIONS";
        public string TitleBlockLayer { get; set; } = "TITLEBLOCK";
        public string CoveringsLayer { get; set; } = "COVERINGS";

        // Wire line type names
        public string WireLineType { get; set; } = "CONTINUOUS";

        // Colors for different element types (AutoCAD color index)
        public int WiresColor { get; set; } = 1;       // Red
        /// <summary>
        /// These are AutoCAD Color Index numbers. Index 7 draws white on a dark background and
        /// black on a light one, and 8 is a grey in the standard palette.
        /// </summary>
        public int ConnectorsColor { get; set; } = 2;  // Yellow
        public int TextColor { get; set; } = 3;        // Green
        public int DimensionsColor { get; set; } = 4;  // Cyan
        public int SplicesColor { get; set; } = 5;     // Blue
        public int TablesColor { get; set; } = 6;      // Magenta
        public int AnnotationsColor { get; set; } = 7; // White
        public int TitleBlockColor { get; set; } = 8;  // Gray
        public int CoveringsColor { get; set; } = 30;  // Orange
    }
}
