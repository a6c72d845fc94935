using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using IxdeLor.Services;

namespace IxdeLor.Models
{
    #region SchematicData

    /// <summary>
    /// One schematic sheet's drawing contents and defaults. Every collection starts non-null, so
    /// items can be added to a new instance without null checks.
    /// </summary>
    public class SchematicData
    {
        public List<SymbolInstance> Symbols { get; set; } = new();
        public List<WireConnection> Wires { get; set; } = new();
        /// <summary>Legacy splice dots; new splices are splice symbols.</summary>
        public List<SchematicSplice> Splices { get; set; } = new();
        public List<TextAnnotation> TextAnnotations { get; set; } = new();
        public List<SchematicImage> Images { get; set; } = new();
        public List<DimensionAnnotation> Dimensions { get; set; } = new();
        public List<ShapeAnnotation> Shapes { get; set; } = new();
        public List<TwistedPairGroup> TwistedPairGroups { get; set; } = new();

        /// <summary>
        /// Next number per designator prefix ("R" → 3 means R3 is next). Stored with the sheet, so
        /// numbering carries on after a reload.
        /// </summary>
        public Dictionary<string, int> NextDesignatorNumbers { get; set; } = new();

        public TitleBlockData TitleBlockData { get; set; } = new();
        /// <summary>Raw image bytes of this sheet's own logo, or null for none.</summary>
        public byte[]? CompanyLogo { get; set; }
        public SheetSize SheetSize { get; set; } = SheetSize.AnsiC;
        public SheetOrientation SheetOrientation { get; set; } = SheetOrientation.Landscape;

        // Defaults for newly placed symbols
        public PinStyle DefaultPinStyle { get; set; }
        public BlockStyle DefaultBlockStyle { get; set; }
        public ConnectorStyle DefaultConnectorStyle { get; set; }
        public RingTerminalStyle DefaultRingTerminalStyle { get; set; }
        public bool DefaultShowManufacturer { get; set; } = true;
        public string DefaultFontFamily { get; set; } = "Ubuntu Mono";
        public double DefaultFontSize { get; set; } = 12;
        public FontWeightOption DefaultFontWeight { get; set; } = FontWeightOption.Regular;

        /// <summary>Corner radius of filleted wires; zero or less means the 10-unit default.</summary>
        public double WireCornerRadius { get; set; } = 10;

        // Zuken import data (deterministic, from parsed files)
        public Zuken.ZukenImportReport? ZukenImport { get; set; }
        public Zuken.ZukenSourceDrawing? ZukenDrawing { get; set; }
    }

    /// <summary>
    /// Title-block text of a schematic sheet (and of a formboard's printed sheet). Strings start
    /// empty, never null.
    /// </summary>
    public class TitleBlockData
    {
        public string ProjectName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string DrawingNumber { get; set; } = string.Empty;
        public string Revision { get; set; } = "A";
        public string DrawnBy { get; set; } = string.Empty;
        public string CheckedBy { get; set; } = string.Empty;
        public string ApprovedBy { get; set; } = string.Empty;
        public DateTime DateCreated { get; set; } = DateTime.Now;
        public string SheetNumber { get; set; } = "1";
        public string SheetTotal { get; set; } = "1";
        public List<RevisionEntry> Revisions { get; set; } = new();
    }

    #endregion

    #region Symbols and pins

    /// <summary>
    /// A placed schematic symbol. Pin positions are offsets from Position in unscaled, unrotated
    /// symbol units; <see cref="AbsolutePinPosition"/> turns them into sheet coordinates.
    /// </summary>
    public class SymbolInstance
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public SymbolType Type { get; set; }
        public Guid? TemplateId { get; set; }
        /// <summary>The library connector this symbol stands for, if any.</summary>
        public Guid? ConnectorId { get; set; }
        public ZukenPlacementSource? ZukenSource { get; set; }
        public string Designator { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string FunctionLabel { get; set; } = string.Empty;
        public string CustomText { get; set; } = string.Empty;
        public Point2D Position { get; set; }
        /// <summary>Degrees, clockwise on screen.</summary>
        public double Rotation { get; set; }
        public bool IsFlipped { get; set; }
        public double SymbolScale { get; set; } = 1.0;
        public SymbolSizeMode SizeMode { get; set; }
        public bool AboveWires { get; set; }
        public List<PinInstance> Pins { get; set; } = new();
        /// <summary>Free key/value data, e.g. "notes" or "pinDiagramView".</summary>
        public Dictionary<string, string> CustomProperties { get; set; } = new();

        // Styles
        public PinStyle PinStyle { get; set; }
        public BlockStyle BlockStyle { get; set; }
        public ConnectorStyle ConnectorStyle { get; set; }
        public RingTerminalStyle RingTerminalStyle { get; set; }
        public SpliceType SpliceType { get; set; }
        public RelayVariant RelayVariant { get; set; }
        public string BodyFillColor { get; set; } = "#FFFFFF";
        public string BodyBorderColor { get; set; } = "#000000";
        public double BodyBorderWidth { get; set; } = 2;

        // Labels
        public string LabelFontFamily { get; set; } = "Ubuntu Mono";
        public double LabelFontSize { get; set; } = 12;
        public FontWeightOption LabelFontWeight { get; set; } = FontWeightOption.Regular;
        public Point2D LabelOffset { get; set; }
        public Point2D ValueOffset { get; set; }
        public Point2D ManufacturerOffset { get; set; }
        public Point2D NotesOffset { get; set; }
        public bool ShowManufacturer { get; set; } = true;
        public bool ShowNotes { get; set; } = true;

        // Connector photo beside the symbol
        public bool ShowConnectorImage { get; set; } = true;
        public ConnectorViewType ConnectorImageViewType { get; set; }
        public Point2D ConnectorImageOffset { get; set; }
        public double ConnectorImageScale { get; set; } = 1.0;
        public Size2D? ConnectorImageDisplaySize { get; set; }
        public string? ConnectorImageDisplaySizeKey { get; set; }

        /// <summary>Drawing imported with the symbol (KiCad); replaces the built-in body.</summary>
        public ImportedSymbolArtwork? ImportedArtwork { get; set; }

        /// <summary>Where the manufacturer label sits, relative to Position.</summary>
        public Point2D ManufacturerLabelOffset() => ManufacturerOffset;

        /// <summary>
        /// The pin's sheet position: its offset scaled by SymbolScale and turned by Rotation about
        /// Position. Example: offset (-30, 0) at scale 1 and 90° gives Position + (0, -30).
        /// </summary>
        public Point2D AbsolutePinPosition(PinInstance pin)
        {
            double angle = Rotation * Math.PI / 180.0;
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            double x = pin.Position.X * SymbolScale, y = pin.Position.Y * SymbolScale;
            return new Point2D(Position.X + x * cos - y * sin, Position.Y + x * sin + y * cos);
        }

        /// <summary>
        /// Lays the pins out on the block's edges by orientation, 20 units apart and centred on
        /// each side. The block is max(60, 20 × (pins on top or bottom + 1)) wide and
        /// max(40, 20 × (pins on left or right + 1)) high, as the canvas draws it, so four left
        /// pins land at x -30, y -30/-10/10/30.
        /// </summary>
        public void RepositionCustomBlockPins()
        {
            const double spacing = 20;
            var sides = Pins.GroupBy(p => p.Orientation switch
            {
                PinOrientation.Right => PinOrientation.Right,
                PinOrientation.Top => PinOrientation.Top,
                PinOrientation.Bottom => PinOrientation.Bottom,
                _ => PinOrientation.Left
            }).ToDictionary(g => g.Key, g => g.ToList());
            int Count(PinOrientation o) => sides.TryGetValue(o, out var l) ? l.Count : 0;
            double halfW = Math.Max(60, (Math.Max(Count(PinOrientation.Top), Count(PinOrientation.Bottom)) + 1) * spacing) / 2;
            double halfH = Math.Max(40, (Math.Max(Count(PinOrientation.Left), Count(PinOrientation.Right)) + 1) * spacing) / 2;
            foreach (var (side, pins) in sides)
            {
                for (int i = 0; i < pins.Count; i++)
                {
                    double along = (i - (pins.Count - 1) / 2.0) * spacing;
                    pins[i].Position = side switch
                    {
                        PinOrientation.Right => new Point2D(halfW, along),
                        PinOrientation.Top => new Point2D(along, -halfH),
                        PinOrientation.Bottom => new Point2D(along, halfH),
                        _ => new Point2D(-halfW, along)
                    };
                }
            }
        }
    }

    /// <summary>A pin of a placed symbol; Position is relative to the symbol's origin.</summary>
    public class PinInstance
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string Number { get; set; } = string.Empty;
        public Point2D Position { get; set; }
        public PinOrientation Orientation { get; set; }
        public PinElectricalType ElectricalType { get; set; }
        public bool IsConnected { get; set; }
        public Guid? ConnectedWireId { get; set; }
        /// <summary>Drag offset of the pin's name label from its default spot.</summary>
        public Point2D LabelOffset { get; set; }
    }

    /// <summary>A pin of a symbol template, relative to the template origin.</summary>
    public class TemplatePin
    {
        public string Name { get; set; } = string.Empty;
        public Point2D Position { get; set; }
        public PinOrientation Orientation { get; set; }
    }

    /// <summary>How a relay template's body and pins are generated.</summary>
    public class RelayRecipe
    {
        public int PoleCount { get; set; } = 1;
        public RelayThrowType ThrowType { get; set; } = RelayThrowType.SPDT;
        public RelayCoilType CoilType { get; set; } = RelayCoilType.Single;
        public RelayPinLabelStyle LabelStyle { get; set; } = RelayPinLabelStyle.Generic;
    }

    /// <summary>
    /// Line drawing imported with a symbol, in symbol units around the symbol's origin.
    /// </summary>
    public class ImportedSymbolArtwork
    {
        public List<ImportedArtworkStroke> Strokes { get; set; } = new();
        public List<ImportedArtworkLabel> Labels { get; set; } = new();

        /// <summary>
        /// The box, centred on the origin, that holds every stroke point and label position:
        /// twice the largest |x| by twice the largest |y|.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public Size2D Size
        {
            get
            {
                var points = Strokes.SelectMany(s => s.Points).Concat(Labels.Select(l => l.Position)).ToList();
                if (points.Count == 0) return new Size2D(0, 0);
                return new Size2D(2 * points.Max(p => Math.Abs(p.X)), 2 * points.Max(p => Math.Abs(p.Y)));
            }
        }
    }

    public class ImportedArtworkStroke
    {
        public List<Point2D> Points { get; set; } = new();
        public double Width { get; set; } = 0.5;
        public bool Closed { get; set; }
        /// <summary>Null for no fill, "background" for white, anything else for black.</summary>
        public string? Fill { get; set; }
    }

    public class ImportedArtworkLabel
    {
        public string Text { get; set; } = string.Empty;
        public Point2D Position { get; set; }
        /// <summary>Font size in symbol units.</summary>
        public double Size { get; set; } = 2.8;
        /// <summary>Pin-number labels show only while pin numbers are shown.</summary>
        public bool PinLabel { get; set; }
        /// <summary>Degrees, about the label's own centre.</summary>
        public double Rotation { get; set; }
    }

    /// <summary>A saved look for symbols of one type, applied from the symbol's menu.</summary>
    public class SavedComponentStyle
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public SymbolType TargetType { get; set; }
        public string BodyFillColor { get; set; } = "#FFFFFF";
        public string BodyBorderColor { get; set; } = "#000000";
        public double BodyBorderWidth { get; set; } = 2;
        public PinStyle PinStyle { get; set; }
        public BlockStyle BlockStyle { get; set; }
        public ConnectorStyle ConnectorStyle { get; set; }
        public RingTerminalStyle RingTerminalStyle { get; set; }
        public string LabelFontFamily { get; set; } = "Ubuntu Mono";
        public double LabelFontSize { get; set; } = 12;
    }

    #endregion

    #region Wires

    /// <summary>A wire with a sheet-unique number; both wire families implement it.</summary>
    public interface INamedHarnessWire
    {
        Guid Id { get; }
        string WireId { get; set; }
    }

    /// <summary>
    /// A schematic wire. Waypoints run from the start end to the finish end; each end may attach to
    /// a symbol pin or a splice.
    /// </summary>
    public class WireConnection : INamedHarnessWire
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Zuken.ZukenWireSource? ZukenSource { get; set; }
        private string _wireId = string.Empty;
        public string WireId
        {
            get => _wireId;
            set
            {
                // Same rule as FormboardWire: checked against the wire's sheet before it is kept.
                WireIdentityPolicy.ValidateChange(this, value);
                _wireId = value ?? string.Empty;
            }
        }
        public Guid? WireTypeId { get; set; }

        public string Color { get; set; } = "#000000";
        public string? StripeColor { get; set; }
        public StripePattern StripePattern { get; set; }
        public string Gauge { get; set; } = "18 AWG";
        public string Signal { get; set; } = string.Empty;
        /// <summary>Free text, not an enum, so any value loads unchanged.</summary>
        public string SignalType { get; set; } = "Signal";
        public string Function { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public bool SignalMismatchBypassed { get; set; }

        // Routing
        public List<Point2D> Waypoints { get; set; } = new();
        /// <summary>Per-waypoint fillet radius; empty means the sheet default everywhere.</summary>
        public List<double> WaypointRadii { get; set; } = new();
        public CornerStyle CornerStyle { get; set; }
        public bool IsSpline { get; set; }

        // Ends
        public Guid? FromSymbolId { get; set; }
        public Guid? FromPinId { get; set; }
        public Guid? FromSpliceId { get; set; }
        public Guid? ToSymbolId { get; set; }
        public Guid? ToPinId { get; set; }
        public Guid? ToSpliceId { get; set; }
        public Guid? TwistedPairGroupId { get; set; }

        // Labels
        public List<WireLabel> Labels { get; set; } = new();
        /// <summary>Offsets of the automatic id and attribute labels (see WireLabelFrame).</summary>
        public Point2D LabelOffset { get; set; }
        public Point2D AttributeLabelOffset { get; set; }
        /// <summary>True once the two offsets above are stored in the first segment's frame.</summary>
        public bool AutoLabelOffsetsInWireFrame { get; set; }
    }

    /// <summary>A label riding on a wire segment, at PositionT (0..1) along it plus Offset.</summary>
    public class WireLabel
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid? TemplateId { get; set; }
        public string Text { get; set; } = string.Empty;
        public WireLabelType LabelType { get; set; }
        public WireLabelDisplayMode DisplayMode { get; set; }
        public Point2D Position { get; set; }
        public int SegmentIndex { get; set; }
        public double PositionT { get; set; } = 0.5;
        public Point2D Offset { get; set; } = new Point2D(0, -15);
        /// <summary>True once Offset is stored in the segment's frame (see WireLabelFrame).</summary>
        public bool OffsetInWireFrame { get; set; }
        public double FontSize { get; set; } = 10;
        public string FontFamily { get; set; } = "Ubuntu Mono";
        public FontWeightOption FontWeight { get; set; } = FontWeightOption.Regular;
        public double Rotation { get; set; }
        /// <summary>On the formboard, turn the label with its wire instead of using Rotation.</summary>
        public bool FormboardFollowWireAngle { get; set; }
        public bool IsVisible { get; set; } = true;

        /// <summary>The wire-number label a wire without labels of its own shows, on the canvas and in the PDF.</summary>
        public static WireLabel DefaultWireNumber() => new() { LabelType = WireLabelType.WireId, FontSize = 9 };
    }

    /// <summary>Wires twisted together, drawn with a twist callout.</summary>
    public class TwistedPairGroup
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Designator { get; set; } = string.Empty;
        public List<Guid> WireIds { get; set; } = new();
        /// <summary>Length of one twist in drawing units.</summary>
        public double TwistPitch { get; set; } = 50;
        public double TwistAmplitude { get; set; } = 8;
        public Point2D LabelOffset { get; set; }
    }

    /// <summary>A legacy splice dot; converted to a splice symbol when touched.</summary>
    public class SchematicSplice
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public Point2D Position { get; set; }
        public Size2D LabelOffset { get; set; }
    }

    #endregion

    #region Annotations and images

    /// <summary>A text box on a schematic sheet, optionally holding a table.</summary>
    public class TextAnnotation
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Text { get; set; } = string.Empty;
        public Point2D Position { get; set; }
        public Size2D Size { get; set; } = new Size2D(120, 30);
        public double Rotation { get; set; }
        public double FontSize { get; set; } = 12;
        public string FontFamily { get; set; } = "Ubuntu Mono";
        public FontWeightOption FontWeight { get; set; } = FontWeightOption.Regular;
        public bool IsUnderline { get; set; }
        public string Color { get; set; } = "#000000";
        /// <summary>"#00000000" is transparent.</summary>
        public string BackgroundColor { get; set; } = "#00000000";
        public string BorderColor { get; set; } = "#00000000";
        public BorderStyle BorderStyle { get; set; }
        public double BorderWidth { get; set; } = 1;
        public double CornerRadius { get; set; }
        public double Padding { get; set; } = 4;
        public double Opacity { get; set; } = 1.0;
        public TextAlignmentOption TextAlignment { get; set; }
        public VerticalAlignmentOption VerticalAlignment { get; set; }
        /// <summary>When set, the annotation shows this table instead of Text.</summary>
        public SheetTable? Table { get; set; }
    }

    /// <summary>A picture on a schematic sheet, centred on Position.</summary>
    public class SchematicImage
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public byte[] ImageData { get; set; } = Array.Empty<byte>();
        public byte[]? LightImageData { get; set; }
        public byte[]? DarkImageData { get; set; }
        public Guid? LibraryImageId { get; set; }
        public Point2D Position { get; set; }
        public Size2D Size { get; set; } = new Size2D(200, 200);
        public double Rotation { get; set; }
        public double Opacity { get; set; } = 1.0;
        public bool AboveWires { get; set; }
        public bool AboveSymbols { get; set; }

        /// <summary>The theme's own copy when it has one, otherwise ImageData.</summary>
        public byte[] ResolvedImageData(bool isDark = false)
        {
            byte[]? preferred = isDark ? DarkImageData : LightImageData;
            return preferred is { Length: > 0 } ? preferred : ImageData;
        }
    }

    #endregion
}
