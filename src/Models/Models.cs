/*
 * Plain data models for the formboard drawing: connector pins, splices, loose ends, dimension and
 * arrow annotations, shapes, connection tables, text notes, images, branch labels with reusable
 * label styles, drawn wire segments and twisted pairs. Most types are property bags whose
 * initializers supply the defaults a newly placed element gets. Members derived from other
 * properties carry JsonIgnore, so only their source fields are written when the models are
 * serialized. The logic here converts a dimension's length to inches or millimetres, picks a
 * connection table's owner, chooses theme-specific image bytes, and links a BranchLabel to a
 * BranchLabelStyle. BranchLabelStyle.ApplyTo writes a StyleId that CurrentOf prefers over matching
 * on appearance.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxdeLor.Models
{
    #region FormboardPin

    /// <summary>A pin of a connector block drawn on the formboard.</summary>
    public class FormboardPin
    {
        public Point2D RelativePosition
        {
            get; set;
        } // relative to connector block origin
        /// <summary>
        /// Both connection ids are nullable, so a pin can exist with no wire or segment reference
        /// at all.
        /// </summary>
        public Guid? ConnectedWireId
        {
            get; set;
        }
        public Guid? ConnectedSegmentId
        {
            get; set;
        }
        /// <summary>
        /// Each new instance gets a fresh Guid from this initializer. Newtonsoft.Json overwrites it
        /// only when the stored JSON has an Id, so an object loaded without one gets a new identity
        /// on every load.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Number { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }

    #endregion

    #region FormboardSplice

    /// <summary>
    /// A splice/crimp connection point on the formboard where multiple wires join
    /// </summary>
    public class FormboardSplice
    {
        public ZukenPlacementSource? ZukenSource
        {
            get; set;
        }
        public Guid Id { get; set; } = Guid.NewGuid();
        public Point2D Position
        {
            get; set;
        }
        public string Designator { get; set; } = string.Empty;
        public string PartNumber { get; set; } = string.Empty;
        /// <summary>
        /// The two SpliceType values with custom text in SpliceTypeExtensions.DisplayName are
        /// UltrasonicWeld and HeatShrink; the Crimp default displays as its plain enum name.
        /// </summary>
        public SpliceType Type { get; set; } = SpliceType.Crimp;
        public double Size { get; set; } = 15;
        public string Color { get; set; } = "#FFD700";
        public bool ShowSpliceSymbol { get; set; } = true;
        /// <summary>
        /// WireCount is stored on its own, and this class does not derive it from Connections.Count
        /// or check it against that count.
        /// </summary>
        public int WireCount { get; set; } = 1;
        public List<SpliceConnection> Connections { get; set; } = new();
        public string SpliceFunction { get; set; } = string.Empty;
        public bool ShowConnectionTable { get; set; } = true;
        /// <summary>
        /// Default offsets place the label 35 units along negative Y and the connection table 80
        /// units along positive Y from the splice position.
        /// </summary>
        public Size2D LabelOffset { get; set; } = new Size2D(0, -35);
        public Size2D TableOffset { get; set; } = new Size2D(0, 80);
        public string LabelFontFamily { get; set; } = "Ubuntu Mono";
        public double LabelFontSize { get; set; } = 12;
        public string LabelFontWeight { get; set; } = "Regular";

        /// <summary>The connection table drawn as part of this splice; set by whoever draws it, never saved.</summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public ConnectionTable? Table { get; set; }
    }

    /// <summary>
    /// A wire joined at a splice
    /// </summary>
    public partial class SpliceConnection
    {
        /// <summary>
        /// WireId identifies the joined wire; PinLabel is free text shown for that wire and
        /// defaults to empty rather than null.
        /// </summary>
        public Guid WireId
        {
            get; set;
        }
        public string PinLabel { get; set; } = string.Empty;
    }

    #endregion

    #region FormboardLooseEnd

    /// <summary>
    /// A loose wire end on the formboard and how it is terminated
    /// </summary>
    public class FormboardLooseEnd
    {
        public ZukenPlacementSource? ZukenSource
        {
            get; set;
        }
        public Point2D Position
        {
            get; set;
        }
        public LooseEndTermination Termination
        {
            get; set;
        }
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Designator { get; set; } = string.Empty;
        public string PartNumber { get; set; } = string.Empty;
        public string Function { get; set; } = string.Empty;
        public double Size { get; set; } = 14;
        public bool ShowSymbol { get; set; } = true;
        public Size2D LabelOffset { get; set; } = new Size2D(0, -30);
        public string LabelFontFamily { get; set; } = "Ubuntu Mono";
        public double LabelFontSize { get; set; } = 12;
        public string LabelFontWeight { get; set; } = "Regular";
        public bool ShowLabel { get; set; } = true;
        public bool ShowConnectionTable { get; set; } = true;
    }

    /// <summary>
    /// Maps each termination to display text. Any value not listed falls through to ToString, so a
    /// new enum member shows its identifier until a case is added here.
    /// </summary>
    public static class LooseEndTerminationExtensions
    {
        public static string DisplayName(this LooseEndTermination t) => t switch
        {
            LooseEndTermination.Bare => "Bare (stripped)",
            LooseEndTermination.Tinned => "Tinned",
            LooseEndTermination.Ferrule => "Ferrule",
            LooseEndTermination.RingTerminal => "Ring Terminal",
            LooseEndTermination.SpadeTerminal => "Spade Terminal",
            LooseEndTermination.QuickConnect => "Quick Connect",
            _ => t.ToString()
        };
    }

    public static class SpliceTypeExtensions
    {
        /// <summary>
        /// Only two members get custom text, so SpliceType.Crimp yields "Crimp" through the
        /// ToString fallback.
        /// </summary>
        public static string DisplayName(this SpliceType type) => type switch
        {
            SpliceType.UltrasonicWeld => "Ultrasonic",
            SpliceType.HeatShrink => "Heat Shrink",
            _ => type.ToString()
        };
    }

    #endregion

    #region FormboardAnnotation

    /// <summary>
    /// A dimension annotation with extension lines and measurement text
    /// </summary>
    public class DimensionAnnotation
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Point2D Start
        {
            get; set;
        }
        public Point2D End
        {
            get; set;
        }
        public double Offset { get; set; } = 15; // distance from measured line
        /// <summary>
        /// No initializer, so a new annotation starts with the enum's zero value.
        /// </summary>
        public DimensionStyle Style { get; set; }
        public string Units { get; set; } = "mm";
        public int DecimalPlaces { get; set; } = 1;
        public double FontSize { get; set; } = 10;
        public string Color { get; set; } = "#000000";
        public ArrowStyle ArrowStyle { get; set; } = ArrowStyle.Filled;
        public double ArrowSize { get; set; } = 8;
        /// <summary>
        /// Straight-line length between Start and End in drawing units, as Point2D.DistanceTo
        /// returns it; it is recomputed on every read, and the model keeps no stored length.
        /// </summary>
        public double CalculatedValue => Start.DistanceTo(End);
        /// <summary>
        /// Treats drawing units as 72 per inch: "in" divides by 72, and any other Units string is
        /// converted to millimetres. For example, 144 units gives 2.0 when Units is "in" and 50.8
        /// otherwise. The comparison is exact and case-sensitive, so "IN" or "cm" are also shown as
        /// millimetres.
        /// </summary>
        public double MeasuredValue => Units == "in" ? CalculatedValue / 72.0 : CalculatedValue / 72.0 * 25.4;
        /// <summary>
        /// OverrideText wins whenever it is non-null, even when it is empty. Otherwise the value is
        /// formatted with DecimalPlaces digits: 50.8 with one place becomes "50.8 mm", and 2.0 in
        /// inches becomes 2.0 followed by a double-quote mark. The format uses the current culture,
        /// so the decimal separator can differ between machines.
        /// </summary>
        public string DisplayText => OverrideText
            ?? (Units == "in" ? $"{MeasuredValue.ToString($"F{DecimalPlaces}")}\"" : $"{MeasuredValue.ToString($"F{DecimalPlaces}")} mm");
        public Size2D LabelOffset { get; set; } = new Size2D(0, 0);
        /// <summary>
        /// Has no initializer, so it starts as null and DisplayText uses the computed measurement
        /// until text is assigned.
        /// </summary>
        public string OverrideText
        {
            get; set;
        }
        public bool IsFlipped
        {
            get; set;
        }
    }

    /// <summary>
    /// An arrow/leader line annotation. Start/End define a straight segment,
    /// or Waypoints (if non-empty) define a polyline instead.
    /// </summary>
    public class ArrowAnnotation
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Point2D Start
        {
            get; set;
        }
        public Point2D End
        {
            get; set;
        }
        public List<Point2D> Waypoints { get; set; } = new();
        public string Color { get; set; } = "#000000";
        public double StrokeWidth { get; set; } = 2;
        public double HeadSize { get; set; } = 12;
        public ArrowStyle HeadStyle { get; set; } = ArrowStyle.Filled;
        /// <summary>
        /// By default only the End point gets an arrowhead; setting this draws a second head at
        /// Start.
        /// </summary>
        public bool ShowTailHead { get; set; } = false;

        /// <summary>The tail end: another name for Start.</summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public Point2D ArrowTail { get => Start; set => Start = value; }

        /// <summary>The head end: another name for End.</summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public Point2D ArrowHead { get => End; set => End = value; }
    }

    #endregion

    #region FormboardGraphicTool - Shape annotations

    /// <summary>
    /// A freehand shape annotation
    /// </summary>
    public class ShapeAnnotation
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Kind is a free string, checked nowhere in this class, so renderers must handle values
        /// other than the default "Rectangle".
        /// </summary>
        public string Kind { get; set; } = "Rectangle";
        public Point2D Start
        {
            get; set;
        }
        public Point2D End
        {
            get; set;
        }
        /// <summary>
        /// Newtonsoft.Json leaves Label and LabelOffset out of the output while they are null, so
        /// files stay small for unlabeled shapes.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string Label
        {
            get; set;
        } = null;
        public string StrokeColor { get; set; } = "#000000";
        public string FillColor { get; set; } = ""; // empty = transparent / unfilled
        public double StrokeWidth { get; set; } = 2;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public Point2D? LabelOffset
        {
            get; set;
        } = null;
    }

    #endregion

    #region FormboardConnectionTable

    /// <summary>
    /// Connection table showing wire-to-pin relationships for a drawn connector
    /// </summary>
    public class ConnectionTable
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Point2D Position
        {
            get; set;
        }
        public Guid ConnectorId
        {
            get; set;
        } // Reference to the connector
        public string ConnectorDesignator { get; set; } = string.Empty;
        public string ConnectorPartNumber { get; set; } = string.Empty;
        public string ConnectorFunction { get; set; } = string.Empty;
        public Guid? SpliceId { get; set; }
        public Guid? LooseEndId { get; set; }

        /// <summary>
        /// What the table belongs to: a splice, else a loose end, else the connector node, the
        /// same precedence the layout code uses.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public (string Kind, Guid Id) Owner =>
            SpliceId is { } splice ? ("Splice", splice)
            : LooseEndId is { } looseEnd ? ("LooseEnd", looseEnd)
            : ("Connector", ConnectorId);

        /// <summary>
        /// Follows Owner's precedence. A table with both SpliceId and LooseEndId set reports the
        /// splice id, and ConnectorId is returned only when both are null.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public Guid OwnerId => Owner.Id;

        /// <summary>"Splice", "LooseEnd" or "Connector".</summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string OwnerKind => Owner.Kind;

        /// <summary>Connectors placed in this table's rows, in row order.</summary>
        public List<TablePlacedConnector> PlacedConnectors { get; set; } = new();

        /// <summary>
        /// Scale multiplies the table's drawn size; 1.0 is the natural size.
        /// </summary>
        public double Scale { get; set; } = 1.0;
        public bool UseCustomLayout { get; set; } = false;
        public bool ShowPinNumber { get; set; } = true;
        public bool ShowPinName { get; set; } = true;
        public bool ShowWireNumber { get; set; } = true;
        public bool ShowWireColor { get; set; } = true;
        public bool ShowWireGauge { get; set; } = true;
        public bool ShowDestination { get; set; } = true;
        public bool ShowFunction { get; set; } = true;
        public bool ShowWireColorName { get; set; } = true;
        public bool ShowLength { get; set; } = false;
        public bool ShowUnconnectedPins { get; set; } = false; // off by default
        public List<string> CustomColumns { get; set; } = new(); // Column names like "LENGTH", "CONSTRAINTS", etc.
        /// <summary>
        /// RowHeight is in drawing units and applies to every row.
        /// </summary>
        public double RowHeight { get; set; } = 20;
        public bool ShowGridLines { get; set; } = true;
        public string HeaderBackgroundColor { get; set; } = "#E0E0E0";
        public bool ShowFooter { get; set; } = true;
        public double BorderWidth { get; set; } = 1;
        public double TableBackgroundOpacity { get; set; } = 1.0;
        public string BorderColor { get; set; } = "#000000";
        public bool ShowPinTerminalSymbols { get; set; } = false;
        public bool ShowAlternatingRowColors { get; set; } = false;
        public string FontFamily { get; set; } = "Ubuntu Mono";
        public double FontSize { get; set; } = 10;
        public double CornerRadius { get; set; } = 0;

        /// <summary>Which connector, loose end, splice or harness this table lists.</summary>
        public ConnectionTableListOption ListOption { get; set; }

        /// <summary>
        /// SelectedTemplate is a template name held as a string; "Standard" is the default.
        /// </summary>
        public string SelectedTemplate { get; set; } = "Standard";

        /// <summary>Per-column widths.</summary>
        public double PinNumberWidth { get; set; } = 40;
        public double PinNameWidth { get; set; } = 80;
        public double WireNumberWidth { get; set; } = 60;
        public double WireColorWidth { get; set; } = 60;
        public double WireGaugeWidth { get; set; } = 50;
        public double DestinationWidth { get; set; } = 100;
        public double FunctionWidth { get; set; } = 80;
        /// <summary>
        /// With the default widths, all eight columns total 40+80+60+60+50+100+80+60 = 530 units.
        /// Length is hidden by default, so the visible width columns add up to 470.
        /// </summary>
        public double LengthWidth { get; set; } = 60;
    }

    #endregion

    #region FormboardNote

    /// <summary>
    /// A styled text annotation on the formboard, with customizable font, colors, borders, and background.
    /// </summary>
    public class FormboardAnnotation
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Point2D Position
        {
            get; set;
        }
        /// <summary>
        /// Nullable, unlike FormboardNote.Size, so an annotation can exist without an explicit box
        /// size.
        /// </summary>
        public Size2D? Size
        {
            get; set;
        }
        public string Text { get; set; } = string.Empty;
        public double FontSize { get; set; } = 14;
        public string FontWeight { get; set; } = "Regular";
        public string FontFamily { get; set; } = "Ubuntu Mono";
        public bool IsUnderline
        {
            get; set;
        }
        /// <summary>
        /// These color fields are plain strings that can hold keywords such as "auto" or
        /// "transparent" as well as hex values. BorderStyle here is also a string, whereas
        /// FormboardNote uses an enum.
        /// </summary>
        public string TextColor { get; set; } = "auto";
        public string BackgroundColor { get; set; } = "transparent";
        public string BorderColor { get; set; } = "transparent";
        public double BorderWidth { get; set; } = 1;
        public string BorderStyle { get; set; } = "None";
        public double CornerRadius { get; set; } = 4;
        public double Padding { get; set; } = 8;
        public string TextAlignment { get; set; } = "Center";
        public string VerticalAlignment { get; set; } = "Center";
        public double Rotation
        {
            get; set;
        }
    }

    /// <summary>
    /// A sticky note on the formboard, optionally holding a table.
    /// </summary>
    public class FormboardNote
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Point2D Position
        {
            get; set;
        }
        public string Text { get; set; } = string.Empty;
        /// <summary>
        /// A note always has a box size, 200 by 100 units by default.
        /// </summary>
        public Size2D Size { get; set; } = new Size2D(200, 100);
        public double FontSize { get; set; } = 14;
        public string FontFamily { get; set; } = "Ubuntu Mono";
        public string FontWeight { get; set; } = "Regular";
        public string TextColor { get; set; } = "#000000";
        public string BackgroundColor { get; set; } = "#FFFFCC";
        /// <summary>
        /// No initializer, so TextAlignment starts at the enum's zero value.
        /// </summary>
        public NoteTextAlignment TextAlignment
        {
            get; set;
        }
        public NoteBorderStyle BorderStyle { get; set; } = NoteBorderStyle.Solid;
        public string BorderColor { get; set; } = "#000000";
        public double BorderWidth { get; set; } = 1;
        public double CornerRadius { get; set; } = 4;
        public double Padding { get; set; } = 10;
        public double Opacity { get; set; } = 1.0;
        public double Rotation
        {
            get; set;
        }
        public bool IsLocked
        {
            get; set;
        }
        /// <summary>
        /// No initializer, so Table is null on a note that holds no table.
        /// </summary>
        public SheetTable Table
        {
            get; set;
        }

        /// <summary>Left edge of the note: Position.X.</summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public double X => Position.X;

        /// <summary>Top edge of the note: Position.Y.</summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public double Y => Position.Y;
    }

    /// <summary>
    /// A freehand image on the formboard, positioned, rotated and resized independently.
    /// </summary>
    public class FormboardImage
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Starts as an empty array rather than null, so ResolvedImageData never returns null as
        /// long as nothing assigns null here.
        /// </summary>
        public byte[] ImageData { get; set; } = Array.Empty<byte>();
        public Point2D Position { get; set; }
        public Size2D Size { get; set; } = new Size2D(200, 200);
        public double Rotation { get; set; } = 0;
        public double Opacity { get; set; } = 1.0;
        public double Scale { get; set; } = 1.0;
        /// <summary>
        /// LibraryImageId is nullable, so an image may have no library reference.
        /// </summary>
        public Guid? LibraryImageId { get; set; }
        public byte[]? LightImageData { get; set; }
        public byte[]? DarkImageData { get; set; }

        /// <summary>
        /// Resolves the right embedded bytes for the current theme, falling back to ImageData.
        /// </summary>
        public byte[] ResolvedImageData(bool isDark = false)
        {
            // Picks the dark bytes when isDark is true and the light bytes otherwise. A null or
            // empty choice falls back to ImageData, never to the other theme's variant. For
            // example, isDark=true with DarkImageData null returns ImageData even if
            // LightImageData is set.
            byte[] preferred = isDark ? DarkImageData : LightImageData;
            return preferred is { Length: > 0 } ? preferred : ImageData;
        }
    }

    #endregion

    #region BranchLabel Models

    /// <summary>
    /// A BranchLabel placed in the drawing canvas, representing a piece of tape/sleeving
    /// wrapped around a harness branch.
    /// </summary>
    public partial class BranchLabel
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string Designator { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public Point2D Position
        {
            get; set;
        }

        public double FontSize { get; set; } = 12;
        public string FontFamily { get; set; } = "Ubuntu Mono";
        public string FontWeight { get; set; } = "Regular";

        public string BackgroundColor { get; set; } = "#FFFFFF";
        public string BorderColor { get; set; } = "#000000";
        public string TextColor { get; set; } = "#000000";
        public double BorderWidth { get; set; } = 1;
        public double CornerRadius { get; set; } = 4;
        public double Padding { get; set; } = 10;

        public string BorderStyle { get; set; } = "Solid"; // Solid, Dash, None

        public bool ShowLeaderLine { get; set; } = false;
        public Point2D? LeaderLineEndPoint
        {
            get; set;
        }

        /// <summary>
        /// The 30 by 40 band defaults match the fallback BranchLabelStyle.ApplyTo uses when a style
        /// has no custom size.
        /// </summary>
        public double BandWidth { get; set; } = 30;
        public double BandHeight { get; set; } = 40;
        public double Rotation
        {
            get; set;
        }

        public double TextOffsetY { get; set; } = 0;
        public double TextOffsetX { get; set; } = 0;

        /// <summary>
        /// LabelSize is held as a fraction string such as "1/4", not as a number.
        /// </summary>
        public string LabelSize { get; set; } = "1/4";
        public string LabelStyle { get; set; } = "Flag";
        public string BradyPartNumber { get; set; } = "";

        /// <summary>
        /// Which BranchLabelStyle (if any) this instance was last applied from. Null when the
        /// label has no explicit style; then the style is recognized by matching its appearance.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public Guid? StyleId
        {
            get; set;
        }

        public double TextRotation { get; set; } = 0;

        /// <summary>
        /// Rounds to the nearest whole degree and reports true for any angle that is not a multiple
        /// of 180. For example, 90 and 270 give true, 180 and 0 give false, 89.6 rounds to 90 and
        /// gives true, and 45 also gives true.
        /// </summary>
        [JsonIgnore] public bool TextIsQuarterTurned => (int)Math.Round(TextRotation) % 180 != 0;

        public bool ShowDesignatorBadge { get; set; } = true;

        public bool FitText { get; set; } = false;

        public Size2D? BadgeOffset { get; set; } = null;

        /// <summary>
        /// AttachedSegmentId is a string, not a Guid, so comparing it with Guid ids needs a
        /// conversion; the attachment fields are nullable or defaulted on their own.
        /// </summary>
        public string? AttachedSegmentId { get; set; } = null;
        public double? AttachmentDistance { get; set; } = null;
        public bool AttachmentAnchorAtEnd { get; set; } = false;
        public double AttachmentOffset { get; set; } = 0.5;

        /// <summary>
        /// Text lines of the label, each either literal text or a wire attribute reference.
        /// </summary>
        [System.Text.Json.Serialization.JsonConverter(typeof(IxdeLor.Services.RawJsonArrayConverter))]
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public JArray? ContentElements
        {
            get; set;
        }

        /// <summary>Whether wire-attribute text is shown live (true) or as a static string (false).</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public bool? LiveContent
        {
            get; set;
        }

        public JObject? WireAttributeTemplate { get; set; }

        /// <summary>
        /// Computed on each read by BranchLabelAttribute.IsAttribute and never stored.
        /// </summary>
        [JsonIgnore] public bool IsAttribute => IxdeLor.Services.BranchLabelAttribute.IsAttribute(this);
    }

    /// <summary>
    /// Styling applied to a BranchLabel's attached designator/callout badge.
    /// </summary>
    public class LabelBadgeStyle
    {
        public bool Show { get; set; } = true;
        public double FontSize { get; set; } = 8;
        public string BackgroundColor { get; set; } = "#FFFFFF";
        public string BorderColor { get; set; } = "#000000";
        public string TextColor { get; set; } = "#000000";
    }

    /// <summary>
    /// A reusable, named snapshot of BranchLabel styling (colors/font/borders/band size/leader line/
    /// auto-Brady-size behavior) that can be applied to other labels. Identity fields (designator/name/
    /// description text content, rotation, attached segment) are not copied. With AutoSuggestBradySize,
    /// CustomWidth/CustomHeight/BradyPartNumber are not used for matching.
    /// </summary>
    public class BranchLabelStyle
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        /// <summary>
        /// BaseStyle below is written to the label's LabelStyle property, not to a property of the
        /// same name.
        /// </summary>
        public string Name { get; set; } = "New Style";

        // Core appearance (mirrors BranchLabel)
        public string BaseStyle { get; set; } = "Sleeve";
        public string BackgroundColor { get; set; } = "#FFFFFF";
        public string BorderColor { get; set; } = "#000000";
        public string TextColor { get; set; } = "#000000";
        public double BorderWidth { get; set; } = 1;
        public double CornerRadius { get; set; } = 4;
        public double Padding { get; set; } = 8;
        public string BorderStyle { get; set; } = "Solid";

        // Text
        public string FontFamily { get; set; } = "Ubuntu Mono";
        public double FontSize { get; set; } = 10;
        public string FontWeight { get; set; } = "Regular";
        /// <summary>
        /// TextTemplate is copied only by Clone; ApplyTo does not write it and LooksLike does not
        /// compare it.
        /// </summary>
        public string TextTemplate { get; set; } = "TO {DEST}";

        // Flag/Sleeve
        public string LabelSize { get; set; } = "1/4";

        // Leader line
        public bool ShowLeaderLine { get; set; } = false;

        // Manual/fit-text (0 = use the 30x40 default band size)
        public double CustomWidth { get; set; } = 0;
        public double CustomHeight { get; set; } = 0;
        public double TextOffsetY { get; set; } = 0;
        public bool FitText { get; set; } = false;

        // Brady/size
        public bool AutoSuggestBradySize { get; set; } = false;
        /// <summary>
        /// With AutoSuggestBradySize set, ApplyTo still copies BradyPartNumber, but LooksLike skips
        /// it. AutoSuggestBradySize itself is never copied onto a label.
        /// </summary>
        public string BradyPartNumber { get; set; } = "";

        /// <summary>
        /// Overwrites the label's styling in place, field by field. A CustomWidth or CustomHeight
        /// of zero or less falls back to 30 or 40, so CustomWidth 0 and CustomHeight 55 give a 30
        /// by 55 band. StyleId is set last, so later CurrentOf calls find this style by Id even
        /// after the label's appearance is edited.
        /// </summary>
        public void ApplyTo(BranchLabel label)
        {
            label.LabelStyle = BaseStyle;
            label.BackgroundColor = BackgroundColor;
            label.BorderColor = BorderColor;
            label.TextColor = TextColor;
            label.BorderWidth = BorderWidth;
            label.CornerRadius = CornerRadius;
            label.Padding = Padding;
            label.BorderStyle = BorderStyle;
            label.FontFamily = FontFamily;
            label.FontSize = FontSize;
            label.FontWeight = FontWeight;
            label.LabelSize = LabelSize;
            label.ShowLeaderLine = ShowLeaderLine;
            label.BandWidth = CustomWidth > 0 ? CustomWidth : 30;
            label.BandHeight = CustomHeight > 0 ? CustomHeight : 40;
            label.TextOffsetY = TextOffsetY;
            label.FitText = FitText;
            label.BradyPartNumber = BradyPartNumber;
            label.StyleId = Id; // explicit link — takes precedence over fuzzy matching on next load
        }

        /// <summary>
        /// Finds the style a label currently uses: by its StyleId if set, otherwise the first style it looks like.
        /// </summary>
        public static BranchLabelStyle? CurrentOf(BranchLabel label, IEnumerable<BranchLabelStyle> styles)
        {
            // Reuses the sequence when it is already a list and otherwise makes one copy, so the
            // lookups below do not enumerate the source twice.
            var list = styles as IList<BranchLabelStyle> ?? styles.ToList();
            // When StyleId is set but no style in the list has that Id, null is returned; there is
            // no fallback to matching by appearance.
            if (label.StyleId is { } id)
                return list.FirstOrDefault(s => s.Id == id);
            // Returns the first style that matches in enumeration order, so when two styles look
            // the same the earlier one wins.
            return list.FirstOrDefault(s => s.LooksLike(label));
        }

        public bool LooksLike(BranchLabel label)
        {
            // Numbers match within 0.01 absolute, so 10.005 matches 10 but 10.02 does not. Strings
            // compare case-insensitively with null treated as empty, so "solid" matches "Solid"
            // and null matches "".
            static bool Same(double a, double b) => Math.Abs(a - b) < 0.01;
            static bool Sh(string a, string b) => string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);

            // AutoSuggestBradySize short-circuits the band-size and part-number checks. Every
            // other compared field is one ApplyTo writes, with the same 30/40 fallback, so a label
            // matches its style right after ApplyTo. Name, Id, TextTemplate, rotation, TextOffsetX
            // and the content fields are not compared.
            return (AutoSuggestBradySize || (Same(label.BandWidth, CustomWidth > 0 ? CustomWidth : 30)
                        && Same(label.BandHeight, CustomHeight > 0 ? CustomHeight : 40)
                        && Sh(label.BradyPartNumber, BradyPartNumber)))
                && Sh(label.LabelStyle, BaseStyle)
                && Sh(label.BackgroundColor, BackgroundColor)
                && Sh(label.BorderColor, BorderColor)
                && Sh(label.TextColor, TextColor)
                && Same(label.BorderWidth, BorderWidth)
                && Same(label.CornerRadius, CornerRadius)
                && Same(label.Padding, Padding)
                && Sh(label.BorderStyle, BorderStyle)
                && Sh(label.FontFamily, FontFamily)
                && Same(label.FontSize, FontSize)
                && Sh(label.FontWeight, FontWeight)
                && Sh(label.LabelSize, LabelSize)
                && label.ShowLeaderLine == ShowLeaderLine
                && Same(label.TextOffsetY, TextOffsetY)
                && label.FitText == FitText;
        }

        /// <summary>
        /// Copies every settable property, including TextTemplate and AutoSuggestBradySize, under a
        /// new Id while keeping the same Name. The object is always created, so the result is never
        /// null despite the nullable return type.
        /// </summary>
        public BranchLabelStyle? Clone() => new()
        {
            Id = Guid.NewGuid(),
            Name = Name,
            BaseStyle = BaseStyle,
            BackgroundColor = BackgroundColor,
            BorderColor = BorderColor,
            TextColor = TextColor,
            BorderWidth = BorderWidth,
            CornerRadius = CornerRadius,
            Padding = Padding,
            BorderStyle = BorderStyle,
            FontFamily = FontFamily,
            FontSize = FontSize,
            FontWeight = FontWeight,
            LabelSize = LabelSize,
            ShowLeaderLine = ShowLeaderLine,
            CustomWidth = CustomWidth,
            CustomHeight = CustomHeight,
            TextOffsetY = TextOffsetY,
            FitText = FitText,
            BradyPartNumber = BradyPartNumber,
            AutoSuggestBradySize = AutoSuggestBradySize,
            TextTemplate = TextTemplate,
        };

        /// <summary>
        /// Ready-to-apply seed styles for a fresh project's label style list.
        /// </summary>
        public static List<BranchLabelStyle> DefaultStyles => new()
        {
            new BranchLabelStyle
            {
                // Each read of DefaultStyles builds a new list with new Guids, so the seed Ids
                // differ between calls. Fields not set here keep the class defaults; for example,
                // Flag Tag gets FontSize 10, Padding 8 and LabelSize "1/4".
                Name = "Flag Tag",
                BaseStyle = "Flag",
                CornerRadius = 7.0,
                FontWeight = "SemiBold",
                TextTemplate = "TO {DEST}",
            },
            new BranchLabelStyle
            {
                Name = "Heat Shrink Sleeve",
                BaseStyle = "Sleeve",
                FontFamily = "Ubuntu Mono",
                FontSize = 12,
                CornerRadius = 4.0,
                Padding = 10.0,
                LabelSize = "3/8",
                TextTemplate = "{DEST}",
            },
        };
    }

    #endregion

    #region Drawn Wire & Pin Offsets

    /// <summary>
    /// A user-drawn wire segment on the formboard
    /// </summary>
    public class DrawnWireSegment
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Point2D StartPoint
        {
            get; set;
        }
        public Point2D EndPoint
        {
            get; set;
        }
        /// <summary>
        /// Color defaults to a color name rather than a hex string, and Gauge is free text
        /// including its unit.
        /// </summary>
        public string Color { get; set; } = "Blue";
        public string Gauge { get; set; } = "18 AWG";
        public Size2D LabelOffset { get; set; } = new Size2D(0, 0); // Position of text label
        public List<WireCovering> Coverings { get; set; } = new();
        /// <summary>
        /// LengthConstraint is nullable, so a segment can carry no length limit.
        /// </summary>
        public double? LengthConstraint
        {
            get; set;
        }
    }

    /// <summary>
    /// Groups wires by their Guid ids into one numbered twisted pair. Number starts at 1 for every
    /// new instance and is not checked for uniqueness.
    /// </summary>
    public class FormboardTwistedPair
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; } = 1;
        public List<Guid> WireIds { get; set; } = new();
        /// <summary>
        /// TurnsPerFoot is a plain stored value; nothing in this class uses it to compute anything.
        /// </summary>
        public double TurnsPerFoot { get; set; } = 10;
    }

    #endregion
}
