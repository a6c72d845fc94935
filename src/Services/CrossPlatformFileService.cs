/*
 * Turns an in-memory electrical project into a JSON document tree and back, and reads and writes
 * that tree as a .vhp file. Saving checks the trial gate first, then stamps the header, serializes
 * with the shared options and hands the text to an atomic writer. Loading reads and deserializes
 * the whole file in one step. The conversion methods copy the model field by field into nested
 * data classes and back: GUIDs become strings and enums become their names. On the way back, any
 * value that fails to parse falls back to a fixed default or a fresh GUID instead of throwing.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxdeLor.Models;
using IxdeLor.Services.Licensing;

namespace IxdeLor.Services;

/// <summary>
/// Cross-platform file service for .vhp project files with JSON schema.
/// - Trial save blocking
/// - Atomic file writes
/// </summary>
public class CrossPlatformFileService
{
    /// <summary>
    /// Shared by SaveProject and LoadProject so both sides agree on the wire format. Property names
    /// are camelCase, null properties are left out of the output, and enums are written as
    /// camelCase names: Platform.MacOS is written as "macOS". Because nulls are skipped, a property
    /// absent from a file keeps the value its initializer gives when the object is built during
    /// deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    #region File Format Classes

    /// <summary>
    /// The first object in every file. FormatVersion is only ever the initializer's "1.0" here. The
    /// two timestamps default to the moment of construction, so a file without them gets the time
    /// it was loaded.
    /// </summary>
    public class FileHeader
    {
        public string FormatVersion { get; set; } = "1.0";
        public Platform CreatedOnPlatform { get; set; }
        public string? CreatedByVersion { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Root of the serialized document. SaveProject and LoadProject work on this type, and the
    /// conversion methods map it to and from the domain Project.
    /// </summary>
    public class CrossPlatformProject
    {
        public FileHeader Header { get; set; } = new();
        public ProjectData Project { get; set; } = new();
    }

    /// <summary>
    /// Holds every ID as a string, so a file with a malformed ID still deserializes. Parsing
    /// happens later in ConvertFromUniversal.
    /// </summary>
    public class ProjectData
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "Untitled Project";
        public string Author { get; set; } = string.Empty;
        public string Company { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;
        public string? ActiveSheetId { get; set; }
        
        /// <summary>
        /// These lists start empty, not null, so the conversion loops can add to them and iterate
        /// them without null checks.
        /// </summary>
        public List<SheetData> Sheets { get; set; } = new();
        public List<ConnectorData> Connectors { get; set; } = new();
        public List<WireAttributeData> WireAttributes { get; set; } = new();
        public ProjectSettings Settings { get; set; } = new();
    }

    /// <summary>
    /// Schematic and Formboard are nullable and are set only when the model sheet has that kind of
    /// content. With the null-skipping options, a sheet with no content of a kind simply has no
    /// such key in the file.
    /// </summary>
    public class SheetData
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "Sheet 1";
        /// <summary>
        /// Stored as text and turned back into the SheetType enum by ConvertSheetBack. A name that
        /// does not match falls back to Schematic.
        /// </summary>
        public string SheetType { get; set; } = "Schematic"; // "Schematic" or "Formboard"
        public double Width { get; set; } = 1584;
        public double Height { get; set; } = 1224;
        public string PaperSize { get; set; } = "B";
        public double GridSpacing { get; set; } = 10;
        public bool ShowGrid { get; set; } = true;
        public bool SnapToGrid { get; set; } = true;
        public TitleBlockInfo TitleBlock { get; set; } = new();
        
        public SchematicSheetData? Schematic { get; set; }
        public FormboardSheetData? Formboard { get; set; }
    }

    public class SchematicSheetData
    {
        public List<SymbolData> Symbols { get; set; } = new();
        public List<WireData> Wires { get; set; } = new();
        public List<SpliceData> Splices { get; set; } = new();
        public List<TextAnnotationData> Annotations { get; set; } = new();
        public List<TwistedPairData> TwistedPairGroups { get; set; } = new();
    }

    public class FormboardSheetData
    {
        public List<FormboardConnectorData> Connectors { get; set; } = new();
        public List<BranchNodeData> BranchNodes { get; set; } = new();
        public List<WireSegmentData> Segments { get; set; } = new();
        public List<FormboardSpliceData> Splices { get; set; } = new();
        public List<DimensionData> Dimensions { get; set; } = new();
        public List<ConnectionTableData> ConnectionTables { get; set; } = new();
    }

    /// <summary>
    /// Both conversion directions build a new PointData or Point2D from X and Y. The document and
    /// the model therefore never hold the same point object.
    /// </summary>
    public class PointData
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>
    /// Type carries the SymbolType enum name. ConvertSchematicDataBack maps an unknown name back to
    /// Resistor, which matches this initializer.
    /// </summary>
    public class SymbolData
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Type { get; set; } = "Resistor";
        public string Designator { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public PointData Position { get; set; } = new();
        public double Rotation { get; set; }
        public double Scale { get; set; } = 1.0;
        public bool IsFlipped { get; set; }
        public string BodyFillColor { get; set; } = "#FFFFFF";
        public string BodyBorderColor { get; set; } = "#000000";
        public List<PinData> Pins { get; set; } = new();
        public PointData LabelOffset { get; set; } = new();
        public double LabelFontSize { get; set; } = 12;
    }

    /// <summary>
    /// Orientation and ElectricalType hold enum names. ConnectedWireId is a GUID string or null;
    /// anything unparseable becomes null when converted back.
    /// </summary>
    public class PinData
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = string.Empty;
        public string Number { get; set; } = string.Empty;
        public PointData Position { get; set; } = new();
        public string Orientation { get; set; } = "Left";
        public string ElectricalType { get; set; } = "Passive";
        public bool IsConnected { get; set; }
        public string? ConnectedWireId { get; set; }
    }

    /// <summary>
    /// The From/To symbol and pin IDs and TwistedPairGroupId are nullable strings.
    /// ConvertSchematicData writes null for a missing model ID, so the key is dropped from the
    /// file, and ConvertSchematicDataBack turns a missing or bad one back into null.
    /// </summary>
    public class WireData
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string WireId { get; set; } = string.Empty;
        public string Color { get; set; } = "#000000";
        public string? StripeColor { get; set; }
        public string StripePattern { get; set; } = "None";
        public string Gauge { get; set; } = "18 AWG";
        public string SignalType { get; set; } = "Signal";
        public string Function { get; set; } = string.Empty;
        public List<PointData> Waypoints { get; set; } = new();
        /// <summary>
        /// Nullable, unlike Waypoints, so a wire without radii leaves the key out of the file
        /// completely.
        /// </summary>
        public List<double>? WaypointRadii { get; set; }
        public string CornerStyle { get; set; } = "Sharp";
        public string? FromSymbolId { get; set; }
        public string? FromPinId { get; set; }
        public string? ToSymbolId { get; set; }
        public string? ToPinId { get; set; }
        public List<WireLabelData> Labels { get; set; } = new();
        public string? TwistedPairGroupId { get; set; }
    }

    /// <summary>
    /// LabelType, FontWeight and DisplayMode are enum names. Their initializers match the fallbacks
    /// ConvertSchematicDataBack uses when a name does not parse: WireId, Regular and Inline.
    /// </summary>
    public class WireLabelData
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Text { get; set; } = string.Empty;
        public string LabelType { get; set; } = "WireId";
        public PointData Position { get; set; } = new();
        public int SegmentIndex { get; set; }
        public double PositionT { get; set; } = 0.5;
        /// <summary>
        /// The default offset places a new label 15 units along negative Y from its anchor point.
        /// </summary>
        public PointData Offset { get; set; } = new() { X = 0, Y = -15 };
        public double FontSize { get; set; } = 10;
        public string FontFamily { get; set; } = "Ubuntu Mono";
        public string FontWeight { get; set; } = "Regular";
        public double Rotation { get; set; }
        public bool IsVisible { get; set; } = true;
        public string DisplayMode { get; set; } = "Inline";
        public string? TemplateId { get; set; }
    }

    public class SpliceData
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = string.Empty;
        public PointData Position { get; set; } = new();
        public double Size { get; set; } = 12;
        public string Color { get; set; } = "#FFD700";
        public List<string> ConnectedWireIds { get; set; } = new();
    }

    public class TextAnnotationData
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Text { get; set; } = string.Empty;
        public PointData Position { get; set; } = new();
        public double FontSize { get; set; } = 12;
        public string FontFamily { get; set; } = "Arial";
        public string FontWeight { get; set; } = "Normal";
        public double Rotation { get; set; }
        public string Color { get; set; } = "#000000";
        public bool HasBorder { get; set; }
        public string? BackgroundColor { get; set; }
    }

    /// <summary>
    /// WireIds refers to WireData.Id values as strings. When read back, an entry that does not
    /// parse is kept as a placeholder GUID so the list keeps its length.
    /// </summary>
    public class TwistedPairData
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Designator { get; set; } = string.Empty;
        public List<string> WireIds { get; set; } = new();
        public double TwistPitch { get; set; } = 50;
        public PointData LabelOffset { get; set; } = new();
    }

    /// <summary>
    /// Formboard data classes make up the formboard part of the file format. They have defaults so
    /// a partial file still deserializes.
    /// </summary>
    public class FormboardConnectorData
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string? ConnectorId { get; set; }
        public PointData Position { get; set; } = new();
        public double Rotation { get; set; }
        public string Designator { get; set; } = string.Empty;
        public string PartNumber { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public double Width { get; set; } = 60;
        public double Height { get; set; } = 40;
        public string FillColor { get; set; } = "#FFFFFF";
        public string BorderColor { get; set; } = "#000000";
        public List<FormboardPinData> Pins { get; set; } = new();
    }

    public class FormboardPinData
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Number { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public PointData RelativePosition { get; set; } = new();
        public string? ConnectedWireId { get; set; }
        public string? ConnectedSegmentId { get; set; }
    }

    public class BranchNodeData
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public PointData Position { get; set; } = new();
        public string Name { get; set; } = string.Empty;
        public double Diameter { get; set; } = 20;
        public string Color { get; set; } = "#808080";
        public string Label { get; set; } = string.Empty;
        public List<string> ConnectedSegmentIds { get; set; } = new();
    }

    /// <summary>
    /// StartNodeId and EndNodeId are nullable strings, and Covering is optional. Each of these is
    /// left out of the file when null.
    /// </summary>
    public class WireSegmentData
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string? StartNodeId { get; set; }
        public string? EndNodeId { get; set; }
        public List<PointData> Path { get; set; } = new();
        public CoveringData? Covering { get; set; }
        public List<WireReferenceData> Wires { get; set; } = new();
        public bool ShowDimension { get; set; } = true;
        public double Length { get; set; }
    }

    public class WireReferenceData
    {
        public string WireId { get; set; } = string.Empty;
        public string WireNumber { get; set; } = string.Empty;
        public string Color { get; set; } = "#000000";
        public string? StripeColor { get; set; }
        public string Gauge { get; set; } = string.Empty;
    }

    public class CoveringData
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Type { get; set; } = "None";
        public string PartNumber { get; set; } = string.Empty;
        public string Color { get; set; } = "#333333";
        public double Diameter { get; set; } = 10;
        public double WallThickness { get; set; } = 1;
        public string Material { get; set; } = string.Empty;
    }

    public class FormboardSpliceData
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public PointData Position { get; set; } = new();
        public string Designator { get; set; } = string.Empty;
        public string PartNumber { get; set; } = string.Empty;
        public string Type { get; set; } = "Butt";
        public double Size { get; set; } = 15;
        public string Color { get; set; } = "#FFD700";
        public List<string> InputWireIds { get; set; } = new();
        public List<string> OutputWireIds { get; set; } = new();
    }

    public class DimensionData
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public PointData Start { get; set; } = new();
        public PointData End { get; set; } = new();
        public double Offset { get; set; } = 15;
        public string Style { get; set; } = "Linear";
        public string Units { get; set; } = "mm";
        public int DecimalPlaces { get; set; } = 1;
        public double FontSize { get; set; } = 10;
        public string Color { get; set; } = "#000000";
        public string? OverrideText { get; set; }
    }

    public class ConnectionTableData
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public PointData Position { get; set; } = new();
        public string ConnectorId { get; set; } = string.Empty;
        public bool ShowPinNumber { get; set; } = true;
        public bool ShowPinName { get; set; } = true;
        public bool ShowWireNumber { get; set; } = true;
        public bool ShowWireColor { get; set; } = true;
        public bool ShowWireGauge { get; set; } = true;
        public bool ShowDestination { get; set; } = true;
    }

    /// <summary>
    /// Holds the properties of one connector in the project's library. ConvertConnector and
    /// ConvertConnectorBack copy it field for field. Positions is a string here, not a number.
    /// </summary>
    public class ConnectorData
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string PartNumber { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Type { get; set; } = "Connector";
        public string Positions { get; set; } = "4";
        public string Description { get; set; } = string.Empty;
        public string Gender { get; set; } = "N/A";
        public double Pitch { get; set; }
        public int Rows { get; set; } = 1;
        public bool IsSealed { get; set; }
        /// <summary>
        /// VoltageRating and CurrentRating are nullable, so an unrated connector writes neither
        /// key.
        /// </summary>
        public double? VoltageRating { get; set; }
        public double? CurrentRating { get; set; }
    }

    public class WireAttributeData
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = string.Empty;
        public string Color { get; set; } = "#000000";
        public string? StripeColor { get; set; }
        public string Gauge { get; set; } = "18 AWG";
        public string SignalType { get; set; } = "Signal";
    }

    /// <summary>
    /// All three Date fields are nullable, so a block that has never been signed off writes none of
    /// them.
    /// </summary>
    public class TitleBlockInfo
    {
        public string Title { get; set; } = string.Empty;
        public string ProjectNumber { get; set; } = string.Empty;
        public string DrawingNumber { get; set; } = string.Empty;
        public string Revision { get; set; } = "A";
        public string DrawnBy { get; set; } = string.Empty;
        public DateTime? DrawnDate { get; set; }
        public string CheckedBy { get; set; } = string.Empty;
        public DateTime? CheckedDate { get; set; }
        public string ApprovedBy { get; set; } = string.Empty;
        public DateTime? ApprovedDate { get; set; }
        public string SheetNumber { get; set; } = "1";
        public string TotalSheets { get; set; } = "1";
        public bool IsVisible { get; set; } = true;
        public string Company { get; set; } = string.Empty;
    }

    /// <summary>
    /// Project-wide defaults. Units and the corner style are kept as text, like the other enum-like
    /// values in this format.
    /// </summary>
    public class ProjectSettings
    {
        public string DefaultUnits { get; set; } = "mm";
        public double DefaultGridSpacing { get; set; } = 10;
        public string DefaultWireColor { get; set; } = "#000000";
        public string DefaultWireGauge { get; set; } = "18 AWG";
        public string DefaultCornerStyle { get; set; } = "Sharp";
        public double DefaultCornerRadius { get; set; } = 10;
    }

    /// <summary>
    /// SaveProject and ConvertToUniversal set Windows. MacOS and Unknown only appear on objects
    /// read from a file.
    /// </summary>
    public enum Platform { Windows, MacOS, Unknown }

    #endregion

    #region Save/Load

    /// <summary>
    /// The trial check comes first, so when saving is blocked it throws before the caller's project
    /// is changed or any file is touched. After that the header on the caller's object is updated
    /// in place. CreatedOnPlatform is forced to Windows, and CreatedByVersion comes from the
    /// executing assembly. If that version is null, the key is left out of the file.
    /// </summary>
    public void SaveProject(CrossPlatformProject project, string filePath)
    {
        TrialLimits.ThrowIfActive("Saving");

        project.Header.ModifiedAt = DateTime.UtcNow;
        project.Header.CreatedOnPlatform = Platform.Windows;
        project.Header.CreatedByVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString();

        // The text is built in full before the write begins, so a serialization failure leaves the
        // existing file on disk as it was.
        string json = JsonSerializer.Serialize(project, _jsonOptions);
        
        // Use atomic write for crash safety
        AtomicFile.WriteAllText(filePath, json);
    }

    /// <summary>
    /// Returns null only when the path does not exist or the file holds the JSON literal null.
    /// Malformed JSON or a read error goes up to the caller as an exception. Unlike saving, loading
    /// has no trial check.
    /// </summary>
    public CrossPlatformProject? LoadProject(string filePath)
    {
        if (!File.Exists(filePath)) return null;
        string json = File.ReadAllText(filePath);
        // The shared options must match the ones used for writing. In particular, the enum
        // converter is what lets strings such as "windows" read back into Platform.
        return JsonSerializer.Deserialize<CrossPlatformProject>(json, _jsonOptions);
    }

    #endregion

    #region Model Conversion

    /// <summary>
    /// Builds a new document tree from the domain model. The header times come from the project,
    /// not the clock. CreatedByVersion stays null until SaveProject stamps it. Sheets and
    /// connectors keep the order the model gives them, through the two loops below.
    /// </summary>
    public CrossPlatformProject ConvertToUniversal(Project project)
    {
        var universal = new CrossPlatformProject
        {
            Header = new FileHeader
            {
                CreatedOnPlatform = Platform.Windows,
                CreatedAt = project.CreatedAt,
                ModifiedAt = project.ModifiedAt
            },
            // Copy project metadata from existing project
            Project = new ProjectData
            {
                Id = project.Id.ToString(),
                Name = project.Name,
                Author = project.Author,
                Company = project.Company,
                Description = project.Description,
                CreatedAt = project.CreatedAt,
                ModifiedAt = project.ModifiedAt,
                ActiveSheetId = project.ActiveSheetId?.ToString()
            }
        };

        // Each sheet passes through ConvertSheet, which decides per sheet whether the schematic
        // and formboard sections exist.
        foreach (var sheet in project.Sheets)
            universal.Project.Sheets.Add(ConvertSheet(sheet));

        foreach (var conn in project.Connectors)
            universal.Project.Connectors.Add(ConvertConnector(conn));

        return universal;
    }

    /// <summary>
    /// The reverse of ConvertToUniversal. It never throws on bad IDs: an unparseable project Id is
    /// replaced with a new GUID, so loading such a file twice gives the project two different
    /// identities.
    /// </summary>
    public Project ConvertFromUniversal(CrossPlatformProject universal)
    {
        var project = new Project
        {
            Id = Guid.TryParse(universal.Project.Id, out var id) ? id : Guid.NewGuid(),
            Name = universal.Project.Name,
            Author = universal.Project.Author,
            Company = universal.Project.Company,
            Description = universal.Project.Description,
            CreatedAt = universal.Project.CreatedAt,
            ModifiedAt = universal.Project.ModifiedAt
        };

        // Restore ActiveSheetId if valid
        if (Guid.TryParse(universal.Project.ActiveSheetId, out var activeSheetId))
            project.ActiveSheetId = activeSheetId;

        // Sheets and connectors are rebuilt in file order. Each element goes through its own
        // back-conversion, which applies that element's own fallbacks.
        foreach (var sheet in universal.Project.Sheets)
            project.Sheets.Add(ConvertSheetBack(sheet));

        foreach (var conn in universal.Project.Connectors)
            project.Connectors.Add(ConvertConnectorBack(conn));

        return project;
    }

    /// <summary>
    /// Copies the geometry and grid flags. SheetType is written with ToString, so a Schematic sheet
    /// is stored as "Schematic". Each content section is converted only when the model sheet holds
    /// one. Otherwise the property stays null and is dropped from the JSON.
    /// </summary>
    private SheetData ConvertSheet(FormboardSheet sheet)
    {
        var data = new SheetData
        {
            Id = sheet.Id.ToString(),
            Name = sheet.Name,
            SheetType = sheet.SheetType.ToString(),
            Width = sheet.Width,
            Height = sheet.Height,
            GridSpacing = sheet.GridSpacing,
            ShowGrid = sheet.ShowGrid,
            SnapToGrid = sheet.SnapToGrid
        };

        if (sheet.SchematicData != null)
            data.Schematic = ConvertSchematicData(sheet.SchematicData);

        if (sheet.FormboardData != null)
            data.Formboard = ConvertFormboardData(sheet.FormboardData);

        return data;
    }

    /// <summary>
    /// Enum.TryParse here is case-sensitive. "schematic" in lower case would fail and fall back to
    /// Schematic. A numeric string such as "1" parses even if no named member has that value. A
    /// sheet ID that will not parse gets a new GUID.
    /// </summary>
    private FormboardSheet ConvertSheetBack(SheetData data)
    {
        var sheet = new FormboardSheet
        {
            Id = Guid.TryParse(data.Id, out var id) ? id : Guid.NewGuid(),
            Name = data.Name,
            SheetType = Enum.TryParse<SheetType>(data.SheetType, out var st) ? st : SheetType.Schematic,
            Width = data.Width,
            Height = data.Height,
            GridSpacing = data.GridSpacing,
            ShowGrid = data.ShowGrid,
            SnapToGrid = data.SnapToGrid
        };

        // Each section is rebuilt only when it exists in the file. Otherwise the sheet keeps
        // whatever SchematicData or FormboardData the new FormboardSheet starts with.
        if (data.Schematic != null)
            sheet.SchematicData = ConvertSchematicDataBack(data.Schematic);

        if (data.Formboard != null)
            sheet.FormboardData = ConvertFormboardDataBack(data.Formboard);

        return sheet;
    }

    /// <summary>
    /// Walks symbols, wires and twisted-pair groups in model order and copies each into a new data
    /// object. Nullable GUIDs become strings through ?.ToString(), so an unset link turns into null
    /// rather than an empty string.
    /// </summary>
    private SchematicSheetData ConvertSchematicData(SchematicData schematic)
    {
        var data = new SchematicSheetData();

        foreach (var symbol in schematic.Symbols)
        {
            var symData = new SymbolData
            {
                Id = symbol.Id.ToString(),
                Type = symbol.Type.ToString(),
                Designator = symbol.Designator,
                Value = symbol.Value,
                Position = new PointData { X = symbol.Position.X, Y = symbol.Position.Y },
                Rotation = symbol.Rotation,
                Scale = symbol.SymbolScale,
                IsFlipped = symbol.IsFlipped,
                BodyFillColor = symbol.BodyFillColor,
                BodyBorderColor = symbol.BodyBorderColor,
                LabelOffset = new PointData { X = symbol.LabelOffset.X, Y = symbol.LabelOffset.Y },
                LabelFontSize = symbol.LabelFontSize,
                Pins = symbol.Pins.ConvertAll(p => new PinData
                {
                    Id = p.Id.ToString(),
                    Name = p.Name,
                    Number = p.Number,
                    Position = new PointData { X = p.Position.X, Y = p.Position.Y },
                    Orientation = p.Orientation.ToString(),
                    ElectricalType = p.ElectricalType.ToString(),
                    IsConnected = p.IsConnected,
                    ConnectedWireId = p.ConnectedWireId?.ToString()
                })
            };
            data.Symbols.Add(symData);
        }

        foreach (var wire in schematic.Wires)
        {
            var wireData = new WireData
            {
                Id = wire.Id.ToString(),
                WireId = wire.WireId,
                Color = wire.Color,
                StripeColor = wire.StripeColor,
                StripePattern = wire.StripePattern.ToString(),
                Gauge = wire.Gauge,
                SignalType = wire.SignalType,
                Function = wire.Function,
                Waypoints = wire.Waypoints.ConvertAll(p => new PointData { X = p.X, Y = p.Y }),
                WaypointRadii = wire.WaypointRadii,
                CornerStyle = wire.CornerStyle.ToString(),
                FromSymbolId = wire.FromSymbolId?.ToString(),
                FromPinId = wire.FromPinId?.ToString(),
                ToSymbolId = wire.ToSymbolId?.ToString(),
                ToPinId = wire.ToPinId?.ToString(),
                TwistedPairGroupId = wire.TwistedPairGroupId?.ToString(),
                Labels = wire.Labels.ConvertAll(l => new WireLabelData
                {
                    Id = l.Id.ToString(),
                    Text = l.Text,
                    LabelType = l.LabelType.ToString(),
                    Position = new PointData { X = l.Position.X, Y = l.Position.Y },
                    SegmentIndex = l.SegmentIndex,
                    PositionT = l.PositionT,
                    Offset = new PointData { X = l.Offset.X, Y = l.Offset.Y },
                    FontSize = l.FontSize,
                    FontFamily = l.FontFamily,
                    FontWeight = l.FontWeight.ToString(),
                    Rotation = l.Rotation,
                    IsVisible = l.IsVisible,
                    DisplayMode = l.DisplayMode.ToString(),
                    TemplateId = l.TemplateId?.ToString()
                })
            };
            data.Wires.Add(wireData);
        }

        // Group membership is stored as the string form of each wire's GUID. This matches how the
        // wires' own Id values are written above.
        foreach (var group in schematic.TwistedPairGroups)
        {
            data.TwistedPairGroups.Add(new TwistedPairData
            {
                Id = group.Id.ToString(),
                Designator = group.Designator,
                WireIds = group.WireIds.ConvertAll(id => id.ToString()),
                TwistPitch = group.TwistPitch,
                LabelOffset = new PointData { X = group.LabelOffset.X, Y = group.LabelOffset.Y }
            });
        }

        return data;
    }

    /// <summary>
    /// Rebuilds model objects from the document. Every GUID and enum goes through TryParse with a
    /// fallback, so one bad value changes only that field and does not stop the load. Required IDs
    /// get a new GUID; optional links become null.
    /// </summary>
    private SchematicData ConvertSchematicDataBack(SchematicSheetData data)
    {
        var schematic = new SchematicData();

        foreach (var symData in data.Symbols)
        {
            var symbol = new SymbolInstance
            {
                Id = Guid.TryParse(symData.Id, out var id) ? id : Guid.NewGuid(),
                Type = Enum.TryParse<SymbolType>(symData.Type, out var t) ? t : SymbolType.Resistor,
                Designator = symData.Designator,
                Value = symData.Value,
                Position = new Point2D(symData.Position.X, symData.Position.Y),
                Rotation = symData.Rotation,
                SymbolScale = symData.Scale,
                IsFlipped = symData.IsFlipped,
                BodyFillColor = symData.BodyFillColor,
                BodyBorderColor = symData.BodyBorderColor,
                LabelOffset = new Point2D(symData.LabelOffset.X, symData.LabelOffset.Y),
                LabelFontSize = symData.LabelFontSize
            };

            // Pins are attached after the symbol is built. The pin fallbacks are Left orientation
            // and Passive type, and a connected-wire ID that does not parse becomes null.
            symbol.Pins = symData.Pins.ConvertAll(p => new PinInstance
            {
                Id = Guid.TryParse(p.Id, out var pinId) ? pinId : Guid.NewGuid(),
                Name = p.Name,
                Number = p.Number,
                Position = new Point2D(p.Position.X, p.Position.Y),
                Orientation = Enum.TryParse<PinOrientation>(p.Orientation, out var o) ? o : PinOrientation.Left,
                ElectricalType = Enum.TryParse<PinElectricalType>(p.ElectricalType, out var e) ? e : PinElectricalType.Passive,
                IsConnected = p.IsConnected,
                ConnectedWireId = Guid.TryParse(p.ConnectedWireId, out var wid) ? wid : null
            });

            schematic.Symbols.Add(symbol);
        }

        foreach (var wireData in data.Wires)
        {
            // Optional link IDs that fail to parse become null. The wire then loads without that
            // endpoint or group link rather than pointing somewhere wrong.
            var wire = new WireConnection
            {
                Id = Guid.TryParse(wireData.Id, out var id) ? id : Guid.NewGuid(),
                WireId = wireData.WireId,
                Color = wireData.Color,
                StripeColor = wireData.StripeColor,
                StripePattern = Enum.TryParse<StripePattern>(wireData.StripePattern, out var sp) ? sp : StripePattern.None,
                Gauge = wireData.Gauge,
                SignalType = wireData.SignalType,
                Function = wireData.Function,
                Waypoints = wireData.Waypoints.ConvertAll(p => new Point2D(p.X, p.Y)),
                WaypointRadii = wireData.WaypointRadii,
                CornerStyle = Enum.TryParse<CornerStyle>(wireData.CornerStyle, out var cs) ? cs : CornerStyle.Sharp,
                FromSymbolId = Guid.TryParse(wireData.FromSymbolId, out var fsid) ? fsid : null,
                FromPinId = Guid.TryParse(wireData.FromPinId, out var fpid) ? fpid : null,
                ToSymbolId = Guid.TryParse(wireData.ToSymbolId, out var tsid) ? tsid : null,
                ToPinId = Guid.TryParse(wireData.ToPinId, out var tpid) ? tpid : null,
                TwistedPairGroupId = Guid.TryParse(wireData.TwistedPairGroupId, out var tpgid) ? tpgid : null
            };

            // Unparseable label enum names fall back to WireId, Regular and Inline, the same
            // values the WireLabelData initializers use.
            wire.Labels = wireData.Labels.ConvertAll(ld => new WireLabel
            {
                Id = Guid.TryParse(ld.Id, out var lid) ? lid : Guid.NewGuid(),
                Text = ld.Text,
                LabelType = Enum.TryParse<WireLabelType>(ld.LabelType, out var lt) ? lt : WireLabelType.WireId,
                Position = new Point2D(ld.Position.X, ld.Position.Y),
                SegmentIndex = ld.SegmentIndex,
                PositionT = ld.PositionT,
                Offset = new Point2D(ld.Offset.X, ld.Offset.Y),
                FontSize = ld.FontSize,
                FontFamily = ld.FontFamily,
                FontWeight = Enum.TryParse<FontWeightOption>(ld.FontWeight, out var fw) ? fw : FontWeightOption.Regular,
                Rotation = ld.Rotation,
                IsVisible = ld.IsVisible,
                DisplayMode = Enum.TryParse<WireLabelDisplayMode>(ld.DisplayMode, out var dm) ? dm : WireLabelDisplayMode.Inline,
                TemplateId = Guid.TryParse(ld.TemplateId, out var tid) ? tid : null
            });

            schematic.Wires.Add(wire);
        }

        // Each group ID that does not parse keeps a placeholder entry instead of being dropped.
        // The list therefore has as many entries as the file listed.
        foreach (var groupData in data.TwistedPairGroups)
        {
            var group = new TwistedPairGroup
            {
                Id = Guid.TryParse(groupData.Id, out var id) ? id : Guid.NewGuid(),
                Designator = groupData.Designator,
                WireIds = groupData.WireIds.ConvertAll(idStr => Guid.TryParse(idStr, out var gid) ? gid : Guid.Empty),
                TwistPitch = groupData.TwistPitch,
                LabelOffset = new Point2D(groupData.LabelOffset.X, groupData.LabelOffset.Y)
            };
            schematic.TwistedPairGroups.Add(group);
        }

        return schematic;
    }

    private FormboardSheetData ConvertFormboardData(FormboardData formboard) => new();
    private FormboardData ConvertFormboardDataBack(FormboardSheetData data) => new();

    /// <summary>
    /// Copies each connector field straight across. The Id is the only field that is reformatted,
    /// and it is written as a string.
    /// </summary>
    private ConnectorData ConvertConnector(Connector connector) => new()
    {
        Id = connector.Id.ToString(),
        PartNumber = connector.PartNumber,
        Manufacturer = connector.Manufacturer,
        Type = connector.Type,
        Positions = connector.Positions,
        Description = connector.Description,
        Gender = connector.Gender,
        Pitch = connector.Pitch,
        Rows = connector.Rows,
        IsSealed = connector.IsSealed,
        VoltageRating = connector.VoltageRating,
        CurrentRating = connector.CurrentRating
    };

    /// <summary>
    /// Rebuilds a Connector from file data. An ID that does not parse is replaced with a new GUID,
    /// as it is for every other element.
    /// </summary>
    private Connector ConvertConnectorBack(ConnectorData data) => new()
    {
        Id = Guid.TryParse(data.Id, out var id) ? id : Guid.NewGuid(),
        PartNumber = data.PartNumber,
        Manufacturer = data.Manufacturer,
        Type = data.Type,
        Positions = data.Positions,
        Description = data.Description,
        Gender = data.Gender,
        Pitch = data.Pitch,
        Rows = data.Rows,
        IsSealed = data.IsSealed,
        VoltageRating = (int?)data.VoltageRating,
        CurrentRating = data.CurrentRating
    };

    #endregion
}
