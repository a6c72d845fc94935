/*
 * Holds the whole editable state of one formboard: each kind of drawn element in its own list,
 * running numbers for new connectors, splices and loose ends, and the board-wide display, print,
 * text, table and wire defaults. Every list starts empty except WireTypes, and
 * ConnectionTableColumnWidths starts with six entries, so a fresh board can be added to without
 * null checks. SheetTemplate and RevisionEntry are plain value holders carried by the board.
 * WireDefaults is held per sheet by FormboardSheet. WireTypeDefinition supplies the starting
 * wire-type library through DefaultLibrary. The only computed value is TotalWireLength, which sums
 * the lengths of Wires.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxdeLor.Models
{
    /// <summary>
    /// Json.NET fills this object through its public setters and by default adds into collections
    /// that already exist. Because each list here starts empty, the loaded items become the only
    /// items; WireTypes is the one list that starts with content, hence its Replace setting.
    /// </summary>
    public class FormboardData
    {
        // This drives the connection diagram inside a drawing sheet
        public List<FormboardNode> Nodes { get; set; } = new List<FormboardNode>();
        /// <summary>
        /// Wires is the only list CalculateTotalLength reads, so lengths held elsewhere, such as in
        /// DrawnWireSegments, do not count toward TotalWireLength.
        /// </summary>
        public List<FormboardWire> Wires { get; set; } = new List<FormboardWire>();
        public List<FormboardSplice> Splices { get; set; } = new List<FormboardSplice>();
        public List<FormboardLooseEnd> LooseEnds { get; set; } = new List<FormboardLooseEnd>();
        public List<BranchNode> BranchNodes { get; set; } = new List<BranchNode>();
        public List<DimensionAnnotation> Dimensions { get; set; } = new List<DimensionAnnotation>();
        public List<ArrowAnnotation> Arrows { get; set; } = new List<ArrowAnnotation>();
        public List<ShapeAnnotation> Shapes { get; set; } = new List<ShapeAnnotation>();
        public List<FormboardAnnotation> Annotations { get; set; } = new List<FormboardAnnotation>();
        public List<BranchLabel> BranchLabels { get; set; } = new List<BranchLabel>();
        public List<FormboardNote> Notes { get; set; } = new List<FormboardNote>();
        public List<FormboardTwistedPair> TwistedPairs { get; set; } = new List<FormboardTwistedPair>();
        public List<FormboardImage> Images { get; set; } = new List<FormboardImage>();
        
        // Connection tables (BOM tables)
        public List<ConnectionTable> ConnectionTables { get; set; } = new List<ConnectionTable>();
        
        // Wire segments with bends - the source of truth for all wire geometry
        public List<DrawnWireSegment> DrawnWireSegments { get; set; } = new List<DrawnWireSegment>();
        
        // Dynamic connector management
        public List<FormboardConnector> Connectors { get; set; } = new List<FormboardConnector>();
        /// <summary>
        /// The three counters start at 1, not 0. Nothing in this class advances them or checks them
        /// against the Connectors, Splices or LooseEnds lists.
        /// </summary>
        public int NextConnectorNumber { get; set; } = 1;
        
        // Splice management
        public int NextSpliceNumber { get; set; } = 1;
        
        // Loose end management
        public int NextLooseEndNumber { get; set; } = 1;

        // Grouped wire segments (physical run from start to end, with subcables attached)
        public List<FormboardWireSegment> Segments { get; set; } = new List<FormboardWireSegment>();

        // Covering bands per segment (keyed by segment's UniqueId)
        public Dictionary<string, System.Collections.Generic.List<WireCovering>> SegmentCoverings { get; set; }
            = new Dictionary<string, System.Collections.Generic.List<WireCovering>>();

        // Per-bundle label offsets dragged from the wire-count tooltip (keyed by segment UniqueId or footprint fallback).
        public Dictionary<string, Size2D> WireCountLabelOffsets { get; set; } = new Dictionary<string, Size2D>();

        // Segments whose automatic wire-count tooltip/shield label should not render.
        public HashSet<string> HiddenWireCountLabels { get; set; } = new HashSet<string>();

        // Per-segment diameter note offsets and hidden-note keys.
        public Dictionary<string, Size2D> DiameterLabelOffsets { get; set; } = new Dictionary<string, Size2D>();
        /// <summary>
        /// These two sets and the two offset dictionaries above use the default string comparer, so
        /// keys match case-sensitively and must be written exactly as the segment key was.
        /// </summary>
        public HashSet<string> HiddenDiameterLabels { get; set; } = new HashSet<string>();
        
        // Formboard-level settings
        public TitleBlockData TitleBlock { get; set; } = new TitleBlockData();
        public SheetTemplate Template { get; set; } = new SheetTemplate();
        public string ProjectName { get; set; } = string.Empty;
        /// <summary>When the board was last edited (UTC); default until the first edit.</summary>
        public System.DateTime LastModified { get; set; }
        /// <summary>
        /// A new Guid string is generated on every construction, including the one Json.NET does
        /// before loading. A saved ProjectId overwrites it, while a file without one gets a
        /// different id on each load.
        /// </summary>
        public string ProjectId { get; set; } = System.Guid.NewGuid().ToString();
        /// <summary>
        /// Units is a free string starting at "mm", while LengthUnit below is an enum starting at
        /// Inches. They are separate properties, and nothing here keeps one in step with the other.
        /// </summary>
        public string Units { get; set; } = "mm";
        public double Scale { get; set; } = 1.0;
        public bool ShowWireColors { get; set; } = true;
        public bool ShowDimensions { get; set; } = true;
        public bool ShowWires { get; set; } = true;
        public bool ShowCoverings { get; set; } = true;
        /// <summary>
        /// FormboardSheet.ShowBundleWireCounts reads and writes this same flag, so toggling it
        /// through a sheet changes it here.
        /// </summary>
        public bool ShowWireCountLabels { get; set; } = true;
        public LengthUnit LengthUnit { get; set; } = LengthUnit.Inches;
        /// <summary>
        /// DefaultSpliceType is a plain auto-property, so changing it leaves splices already in
        /// Splices as they are.
        /// </summary>
        public SpliceType DefaultSpliceType { get; set; } = SpliceType.Crimp;
        
        // Print sheet settings
        public FormboardPrintSize PrintSize { get; set; } = FormboardPrintSize.AnsiC;
        public SheetOrientation Orientation { get; set; } = SheetOrientation.Landscape;
        public double CustomWidth { get; set; } = 500.0;
        public double CustomHeight { get; set; } = 500.0;
        
        // Text settings
        public string DefaultFont { get; set; } = "Ubuntu Mono";
        public double DefaultFontSize { get; set; } = 12.0;
        public string DefaultFontWeight { get; set; } = "Regular";
        
        // Wire defaults
        public string DefaultWireGauge { get; set; } = "18 AWG";
        /// <summary>
        /// These board defaults are 18 AWG and a color name. WireDefaults, held per sheet, starts
        /// at 20 AWG with hex colors, and the two sets of defaults are independent values.
        /// </summary>
        public string DefaultWireColor { get; set; } = "Black";
        public double DefaultConnectorScale { get; set; } = 1.5;
        public double DefaultTableScale { get; set; } = 1.0;
        public bool DefaultShowConnectionTables { get; set; } = true;
        
        // Connection Table / BOM default settings
        public bool DefaultShowWireLabels { get; set; } = false; // Default: no wire # jump-nav labels
        /// <summary>
        /// No initializer, so the length column starts hidden (false), while the column switches
        /// further down all start shown.
        /// </summary>
        public bool ConnectionTableShowLengthColumn { get; set; }
        public string ConnectionTableFont { get; set; } = "Ubuntu Mono";
        /// <summary>
        /// Font size and row, header and footer heights are stored exactly as set, with no range
        /// check in this class.
        /// </summary>
        public double ConnectionTableFontSize { get; set; } = 9.0;
        public double ConnectionTableRowHeight { get; set; } = 18.0;
        public double ConnectionTableHeaderHeight { get; set; } = 20.0;
        public double ConnectionTableFooterHeight { get; set; } = 20.0;
        
        // Table appearance
        public bool ConnectionTableShowGridLines { get; set; } = true;
        public bool ConnectionTableShowAlternatingRows { get; set; } = true;
        public double ConnectionTableCornerRadius { get; set; } = 4.0;
        public double ConnectionTableBorderWidth { get; set; } = 1.0;
        /// <summary>
        /// Opacity starts at 1.0, and the setter accepts any double without clamping it to 0
        /// through 1.
        /// </summary>
        public double ConnectionTableBackgroundOpacity { get; set; } = 1.0;
        public string ConnectionTableHeaderBackground { get; set; } = "default"; // default, primary, secondary, transparent
        
        // Connection Table column settings
        public Dictionary<string, double> ConnectionTableColumnWidths { get; set; } = new Dictionary<string, double>
        {
            ["pin"] = 50,
            ["destination"] = 70,
            ["wire"] = 60,
            ["color"] = 60,
            ["gauge"] = 45,
            ["function"] = 55
        };
        
        /// <summary>
        /// The width dictionary above has no Replace setting, so on load Json.NET fills saved
        /// widths into the already-populated dictionary. A saved key overwrites its default, and a
        /// default key missing from the file keeps its value. These visibility flags are separate
        /// from those widths, so hiding a column leaves its width entry in place.
        /// </summary>
        public bool ConnectionTableShowPinColumn { get; set; } = true;
        public bool ConnectionTableShowDestinationColumn { get; set; } = true;
        public bool ConnectionTableShowWireColumn { get; set; } = true;
        public bool ConnectionTableShowColorColumn { get; set; } = true;
        public bool ConnectionTableShowGaugeColumn { get; set; } = true;
        public bool ConnectionTableShowFunctionColumn { get; set; } = true;
        
        // UI settings
        public bool ShowBorder { get; set; } = true;
        public bool ShowRulers { get; set; } = true;
        public bool ShowDiameterLabels { get; set; } = false;
        public bool ShowAltGrid { get; set; } = false;
        public double AltGridSpacing { get; set; } = 10.0;
        /// <summary>
        /// StubOutLength has no initializer, so it starts at 0.
        /// </summary>
        public double StubOutLength { get; set; }
        public bool GridOverlay { get; set; } = false;  // New grid coordinate system overlay
        /// <summary>
        /// Starts at 0 for a new board, and a file without this property also loads as 0, because
        /// the initializer value stays.
        /// </summary>
        public int RapidHarnessLayoutVersion { get; set; } = 0;
        public bool ShowTitleBlock { get; set; } = true;
        public bool ShowPrintPages { get; set; } = true;
        
        // Drawing zones (like sheet metal drawings: A1, A2, A3... and 1, 2, 3...)
        public bool ShowDrawingZones { get; set; } = false;
        /// <summary>
        /// No initializer, so ZoneStyle starts at the enum's zero value.
        /// </summary>
        public DrawingZoneStyle ZoneStyle { get; set; }
        
        // Wire types library. Replaced, not appended to, on load, so a saved library does not come
        // back with the default entries added again.
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<WireTypeDefinition> WireTypes { get; set; } = WireTypeDefinition.DefaultLibrary();
        /// <summary>
        /// Nullable, so null means no preference is stored. Nothing in this class checks the value
        /// against the Ids in WireTypes.
        /// </summary>
        public System.Guid? PreferredWireTypeId { get; set; }
        
        // Calculated properties
        public double TotalWireLength => CalculateTotalLength();
        
        // Zuken Crimpmate / eBOM import data (deterministic, from parsed files)
        public Zuken.ZukenImportReport? ZukenImport { get; set; }
        // Zuken .drw topology (cavities, conductors, harness exits)
        public Zuken.ZukenSourceDrawing? ZukenDrawing { get; set; }
        
        /// <summary>
        /// Sums CalculatedLength over Wires in list order and runs again on every read of
        /// TotalWireLength, with nothing cached. An empty Wires list gives 0, and two wires of
        /// 120.5 and 79.5 give 200.0.
        /// </summary>
        private double CalculateTotalLength()
        {
            double total = 0;
            foreach (var wire in Wires)
            {
                total += wire.CalculatedLength;
            }
            return total;
        }
    }
    
    /// <summary>
    /// Text fields default to empty strings rather than null, so they can be shown or joined
    /// without null checks. CompanyLogoData is the only nullable field, and null there means no
    /// logo is stored.
    /// </summary>
    public class SheetTemplate
    {
        // Company Info
        public string CompanyName { get; set; } = string.Empty;
        public string CompanyAddress { get; set; } = string.Empty;
        public string CompanyPhone { get; set; } = string.Empty;
        public string CompanyWebsite { get; set; } = string.Empty;
        /// <summary>
        /// Json.NET writes a byte array as one base64 string.
        /// </summary>
        public byte[]? CompanyLogoData { get; set; }
        
        // Drawing Info
        public string Title { get; set; } = string.Empty;
        public string DrawingNumber { get; set; } = string.Empty;
        public string Revision { get; set; } = string.Empty;
        /// <summary>
        /// Date is plain text, not a DateTime, so no format is imposed or checked.
        /// </summary>
        public string Date { get; set; } = string.Empty;
        public string DrawnBy { get; set; } = string.Empty;
        public string CheckedBy { get; set; } = string.Empty;
        public string ApprovedBy { get; set; } = string.Empty;
        /// <summary>
        /// This Scale is display text such as "1:1", separate from the numeric FormboardData.Scale.
        /// </summary>
        public string Scale { get; set; } = "1:1";
        public string SheetNumber { get; set; } = "1 of 1";
        
        // Customer & Part
        public string CustomerName { get; set; } = string.Empty;
        public string PartNumber { get; set; } = string.Empty;
        
        // Revisions
        public List<RevisionEntry> Revisions { get; set; } = new List<RevisionEntry>();
        
        // Copyright
        public string CopyrightText { get; set; } = "We reserve all rights in this document " +
            "and in the information contained therein. Reproduction, use or disclosure to third " +
            "parties without express authority is strictly forbidden.";
        public string CopyrightOwner { get; set; } = "© Your Company";
        public string CreatedWith { get; set; } = "IxdeLor";
    }
    
    /// <summary>
    /// Each entry gets its own new Guid on construction, so two revisions with the same Number and
    /// Date are still told apart by Id.
    /// </summary>
    public class RevisionEntry
    {
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public string Number { get; set; } = string.Empty;
        public string Date { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string CheckedBy { get; set; } = string.Empty;
        public string ApprovedBy { get; set; } = string.Empty;
    }
    
    /// <summary>
    /// FormboardSheet holds one of these per sheet. Colors here are hex strings with a leading #,
    /// unlike the bare hex values used by WireColorEntry.
    /// </summary>
    public class WireDefaults
    {
        public double DefaultFontSize { get; set; } = 10.0;
        public string DefaultFontFamily { get; set; } = "Ubuntu Mono";
        public FontWeightOption DefaultFontWeight { get; set; } = FontWeightOption.Regular;
        public string DefaultLabelColor { get; set; } = "#000000";
        public string DefaultWireColor { get; set; } = "#000000";
        public string DefaultWireGauge { get; set; } = "20 AWG";
        public string DefaultSignalType { get; set; } = "Signal";
        /// <summary>
        /// Point2D(0, -15) sets the default label position 15 units in the negative Y direction
        /// from its anchor.
        /// </summary>
        public Point2D DefaultLabelOffset { get; set; } = new Point2D(0, -15);
        /// <summary>
        /// DefaultStripePattern has no initializer and starts null, and DefaultLabelDisplayMode
        /// below starts at its enum's zero value.
        /// </summary>
        public StripePattern? DefaultStripePattern { get; set; }
        public WireLabelDisplayMode DefaultLabelDisplayMode { get; set; }
        public bool ShowLabelsAutomatically { get; set; } = true;
    }

    /// <summary>
    /// Represents a wire type definition.
    /// </summary>
    public class WireTypeDefinition
    {
        // Identification
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string DefaultGauge { get; set; } = string.Empty;
        public string VoltageRating { get; set; } = string.Empty;
        public string TemperatureRating { get; set; } = string.Empty;
        public string ConductorMaterial { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        
        public string InsulationMaterial { get; set; } = string.Empty;
        public string Flexibility { get; set; } = string.Empty; // Flexible, Semi-Rigid, Rigid
        
        // Available wire colors for this type
        public System.Collections.Generic.List<string> AvailableColors { get; set; } = 
            new System.Collections.Generic.List<string>();
        
        // Whether this wire type has shield/jacket
        public bool Shielded { get; set; } = false;
        
        // Conductor specifications
        public double OuterDiameter { get; set; } = 0; // mm
        public double Weight { get; set; } = 0; // kg/m
        public double Price { get; set; } = 0; // per foot or meter
        public string? Source { get; set; } // DRW path, eBOM part#, or library
        
        /// <summary>
        /// Default library of standard wire types for harness construction.
        /// </summary>
        public static System.Collections.Generic.List<WireTypeDefinition> DefaultLibrary()
        {
            // Builds a new list of four entries on every call, and each entry gets a freshly
            // generated Id. Every new FormboardData therefore owns separate copies, and the Ids
            // differ from board to board. OuterDiameter, Weight and Price are left at 0 in all
            // four entries.
            return new System.Collections.Generic.List<WireTypeDefinition>
            {
                new WireTypeDefinition
                {
                    // The twelve single-letter codes listed for each type are all keys of
                    // WireColorEntry.AbbreviationAliases, which maps them to three-letter
                    // abbreviations.
                    Name = "AVS",
                    Description = "JIS thin-wall automotive wire",
                    DefaultGauge = "0.3–5 mm²",
                    VoltageRating = "60V",
                    TemperatureRating = "85°C",
                    ConductorMaterial = "Copper",
                    InsulationMaterial = "PVC",
                    AvailableColors = new System.Collections.Generic.List<string> 
                        { "K", "W", "R", "L", "G", "Y", "O", "N", "V", "S", "P", "T" }
                },
                new WireTypeDefinition
                {
                    Name = "GXL",
                    Description = "SAE J1128 cross-linked automotive wire",
                    DefaultGauge = "20–8 AWG",
                    VoltageRating = "60V",
                    TemperatureRating = "125°C",
                    ConductorMaterial = "Copper",
                    InsulationMaterial = "XLPE",
                    AvailableColors = new System.Collections.Generic.List<string> 
                        { "K", "W", "R", "L", "G", "Y", "O", "N", "V", "S", "P", "T" }
                },
                new WireTypeDefinition
                {
                    Name = "SXL",
                    Description = "SAE J1128 heavy-wall cross-linked wire",
                    DefaultGauge = "20–4 AWG",
                    VoltageRating = "60V",
                    TemperatureRating = "125°C",
                    ConductorMaterial = "Copper",
                    InsulationMaterial = "XLPE",
                    AvailableColors = new System.Collections.Generic.List<string> 
                        { "K", "W", "R", "L", "G", "Y", "O", "N", "V", "S", "P", "T" }
                },
                new WireTypeDefinition
                {
                    Name = "TXL",
                    Description = "Extra-thin-wall cross-linked wire",
                    DefaultGauge = "22–12 AWG",
                    VoltageRating = "60V",
                    TemperatureRating = "125°C",
                    ConductorMaterial = "Copper",
                    InsulationMaterial = "XLPE",
                    AvailableColors = new System.Collections.Generic.List<string> 
                        { "K", "W", "R", "L", "G", "Y", "O", "N", "V", "S", "P", "T" }
                }
            };
        }
    }
}
