using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxdeLor.Services;
using Newtonsoft.Json;

namespace IxdeLor.Models
{
    /// <summary>
    /// Master connector type (the reusable "template" definition).
    /// </summary>
    public partial class Connector : IEquatable<Connector>
    {
        /// <summary>Wire-entry opening faces the right edge of the (un-rotated) body — the default.</summary>
        public const string EntryRight = "Right";
        /// <summary>Wire-entry opening faces the left edge of the (un-rotated) body.</summary>
        public const string EntryLeft = "Left";
        /// <summary>Wire-entry opening faces the top edge of the (un-rotated) body.</summary>
        public const string EntryTop = "Top";
        /// <summary>Wire-entry opening faces the bottom edge of the (un-rotated) body.</summary>
        public const string EntryBottom = "Bottom";

        /// <summary>
        /// A new Guid is created per instance. Deserialising overwrites it with the saved Id.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        public string PartNumber { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;

        public string Type { get; set; } = string.Empty;
        public string Positions { get; set; } = string.Empty;
        public double Pitch { get; set; }

        public string Description { get; set; } = string.Empty;

        public int Rows { get; set; }

        public string Gender { get; set; } = string.Empty;

        /// <summary>True when the connector is a sealed/waterproof part.</summary>
        public bool IsSealed { get; set; }

        /// <summary>Where the part is used: "Schematic", "Physical" or both; null when unset.</summary>
        public string? LocationType { get; set; }

        /// <summary>How many times the part has been placed from the library.</summary>
        public int Popularity { get; set; }

        /// <summary>Rank for the library's "most used" sort: the placement count.</summary>
        [JsonIgnore]
        public double SortScore => Popularity;

        /// <summary>True for board-mounted headers (Type "Header"), false for wire connectors.</summary>
        [JsonIgnore]
        public bool IsHeader => string.Equals(Type, "Header", StringComparison.OrdinalIgnoreCase);

        public double DefaultImageScale { get; set; } = 1d;

        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime UpdatedAt { get; set; } = DateTime.Now;

        private readonly ImageSlot _mainImage = new ImageSlot();
        private readonly ImageSlot _frontImage = new ImageSlot();
        private readonly ImageSlot _sideImage = new ImageSlot();
        private readonly ImageSlot _isometricImage = new ImageSlot();

        /// <summary>
        /// Unknown enum values map to null. Read, Write and Has assume a non-null slot, so only
        /// public members that check for null pass arbitrary views on to them.
        /// </summary>
        private ImageSlot Slot(ConnectorViewType view) => view switch
        {
            ConnectorViewType.Front => _frontImage,
            ConnectorViewType.Side => _sideImage,
            ConnectorViewType.Isometric => _isometricImage,
            ConnectorViewType.Main => _mainImage,
            _ => null
        };

        /// <summary>
        /// Data and reference are read together under the lock so the pair is consistent. The store
        /// fetch runs after the lock is released. A parked image is fetched through the store on
        /// every read and is not kept in the slot.
        /// </summary>
        private static byte[] Read(ImageSlot slot)
        {
            byte[] data;
            string reference;
            lock (slot)
            {
                data = slot.Data;
                reference = slot.Ref;
            }
            if (data != null) return data;
            if (reference == null) return null;
            return ConnectorImageStore.Default.Get(reference);
        }

        private static void Write(ImageSlot slot, byte[] value)
        {
            lock (slot)
            {
                // Assigning null clears the slot completely, because the reference is dropped too.
                slot.Data = value;
                slot.Ref = null;     // an inline value wins over the store reference
            }
        }

        private static bool Has(ImageSlot slot)
        {
            // Inline bytes decide whenever they are present, and an empty array counts as no
            // image. Only a slot with null data falls back to whether a reference is set.
            lock (slot) return slot.Data != null ? slot.Data.Length > 0 : slot.Ref != null;
        }

        /// <summary>
        /// An identity for one slot's current bytes: the path reference while the bytes live in the store (equal
        /// references share one decoded image), the bytes themselves while they are inline.
        /// </summary>
        private static object Identity(ImageSlot slot)
        {
            // An inline array wins over a reference. Arrays compare by reference, so two arrays
            // with equal contents are separate identities and each is decoded once. Reference
            // strings compare by value.
            lock (slot) return (object)slot.Data ?? slot.Ref;
        }

        /// <summary>
        /// The getters return the store's bytes for a parked image, so callers always see bytes
        /// whether or not the image is inline.
        /// </summary>
        public byte[] ImageData { get => Read(_mainImage); set => Write(_mainImage, value); }
        public byte[] FrontImageData { get => Read(_frontImage); set => Write(_frontImage, value); }
        public byte[] SideImageData { get => Read(_sideImage); set => Write(_sideImage, value); }
        public byte[] IsometricImageData { get => Read(_isometricImage); set => Write(_isometricImage, value); }

        /// <summary>True when any view has a usable image — inline bytes or a path reference (connector images are
        /// never loaded just to answer this).</summary>
        [JsonIgnore] public bool HasAnyImage => Has(_mainImage) || Has(_frontImage) || Has(_sideImage) || Has(_isometricImage);

        /// <summary>The image's path reference, or null when it is not parked in the library store.</summary>
        public string GetImageRef(ConnectorViewType view)
        {
            var slot = Slot(view);
            if (slot == null) return null;
            // This is null while the bytes are inline, even if a reference string is still
            // present.
            lock (slot) return slot.Data == null ? slot.Ref : null;
        }

        /// <summary>Parks a view's image behind a path reference and lets the bytes go. An
        /// empty reference returns the view to inline bytes.</summary>
        public void SetImageRef(ConnectorViewType view, string reference)
        {
            var slot = Slot(view);
            if (slot == null) return;
            lock (slot)
            {
                // Null and empty both clear the reference. Data is touched only when a real
                // reference is set, and bytes dropped earlier are not brought back.
                slot.Ref = string.IsNullOrEmpty(reference) ? null : reference;
                if (slot.Ref != null) slot.Data = null;
            }
        }

        /// <summary>True only when the view still holds its full bytes inline.</summary>
        public bool HasInlineImage(ConnectorViewType view)
        {
            var slot = Slot(view);
            if (slot == null) return false;
            lock (slot) { var d = slot.Data; return d != null && d.Length > 0; }
        }

        /// <summary>Every store path reference held by this connector's views.</summary>
        public IEnumerable<string> ImageRefs()
        {
            foreach (var view in ImageViews)
            {
                var reference = GetImageRef(view);
                if (reference != null) yield return reference;
            }
        }
        /// <summary>What a slot's bytes are right now: its store path while parked in the store (the same file shows
        /// up wherever this part lands), the bytes themselves while inline, null with no image.</summary>
        public object ImageIdentity(ConnectorViewType view)
            => (view == ConnectorViewType.Main ? null : Slot(view) is { } slot ? Identity(slot) : null) ?? Identity(_mainImage);

        /// <summary>The view name this part prefers. The Side slot draws the part from the top and
        /// presents as "Top"; the Main slot presents as "Side".</summary>
        public string DefaultImageView { get; set; }

        /// <summary>Display name for an image view (the Side slot presents as "Top").</summary>
        public static string ViewDisplayName(ConnectorViewType view)
            => view == ConnectorViewType.Side ? "Top" : view == ConnectorViewType.Main ? "Side" : view.ToString();

        public byte[] GetViewImageData(ConnectorViewType view)
        {
            return view switch
            {
                ConnectorViewType.Front => FrontImageData,
                ConnectorViewType.Side => SideImageData,
                ConnectorViewType.Isometric => IsometricImageData,
                ConnectorViewType.Main => ImageData,
                _ => null
            };
        }

        /// <summary>The view to start on: the part's own preference if that image exists, else Front, Side,
        /// Isometric, Main in that order.</summary>
        public ConnectorViewType GetDefaultViewType()
        {
            // Null or unparsable text fails TryParse and falls through to the fixed order. Parsing
            // is against enum member names and is case-sensitive.
            if (Enum.TryParse<ConnectorViewType>(DefaultImageView, out var preferred) && HasViewImage(preferred))
                return preferred;
            foreach (var view in new[] { ConnectorViewType.Front, ConnectorViewType.Side, ConnectorViewType.Isometric, ConnectorViewType.Main })
                if (HasViewImage(view)) return view;
            // Front is returned even when no view has an image, so callers must still check
            // HasViewImage.
            return ConnectorViewType.Front;
        }

        /// <summary>Every view that has an image, the default view first — the BOM chart cycles
        /// just these, so the arrows never land on a blank image.</summary>
        public IEnumerable<ConnectorViewType> GetAvailableImageViews()
        {
            var main = GetDefaultViewType();
            // The default can be an imageless Front, and this check keeps it out of the list in
            // that case.
            if (HasViewImage(main)) yield return main;
            foreach (var view in Enum.GetValues<ConnectorViewType>())
                if (view != main && HasViewImage(view)) yield return view;
        }

        public string Series { get; set; }

        /// <summary>Where the part details come from.</summary>
        public string Source { get; set; }

        public Size2D? DefaultDesignatorOffset { get; set; }
        public Size2D? DefaultPartNumberOffset { get; set; }
        public Size2D? DefaultManufacturerOffset { get; set; }

        /// <summary><see cref="WireEntrySide"/> is the DEFAULT side — what every slot without its own value falls
        /// back to. The three per-slot fields (<see cref="WireEntrySideFront"/>/<see cref="WireEntrySideSide"/>/
        /// <see cref="WireEntrySideIsometric"/>) override it for their own image (see <see cref="EntrySideFor"/>).</summary>
        public string WireEntrySide { get; set; }
        public string WireEntrySideFront { get; set; }
        public string WireEntrySideSide { get; set; }
        public string WireEntrySideIsometric { get; set; }

        /// <summary>The wire-entry side for one view: the view's own value when the view has an image and a value,
        /// otherwise the default.</summary>
        public string EntrySideFor(ConnectorViewType view)
        {
            // A per-view value is ignored while its view has no image, but it stays stored and
            // takes effect again once an image is added. Main always uses the default.
            var own = HasViewImage(view) ? view switch
            {
                ConnectorViewType.Front => WireEntrySideFront,
                ConnectorViewType.Side => WireEntrySideSide,
                ConnectorViewType.Isometric => WireEntrySideIsometric,
                _ => null
            } : null;
            return own ?? WireEntrySide;
        }

        /// <summary>Sets the entry side for ONE view — its own field, unless that view has no image, in which case
        /// the default is set.</summary>
        public void SetEntrySide(ConnectorViewType view, string side)
        {
            // Main, and any view without an image, write the shared default, which changes every
            // view that has no override.
            if (!HasViewImage(view) || view == ConnectorViewType.Main) { WireEntrySide = side; return; }
            switch (view)
            {
                case ConnectorViewType.Front: WireEntrySideFront = side; break;
                case ConnectorViewType.Side: WireEntrySideSide = side; break;
                case ConnectorViewType.Isometric: WireEntrySideIsometric = side; break;
                default: WireEntrySide = side; break;
            }
        }

        /// <summary>Whether the Front image is a face view; unset counts as a face view.</summary>
        public bool? FrontIsFaceView { get; set; }

        /// <summary><c>true</c> when the view is a confirmed face view (see <see cref="FrontIsFaceView"/>).</summary>
        public bool IsFaceView(ConnectorViewType view) => view == ConnectorViewType.Front && Has(_frontImage)
            ? FrontIsFaceView ?? true : false;

        /// <summary>The side one quarter turn (clockwise or counter-clockwise) maps a wire-entry side onto.</summary>
        public static string RotateEntrySide(string side, bool clockwise) => (side ?? EntryRight) switch
        {
            EntryRight => clockwise ? EntryBottom : EntryTop,
            EntryBottom => clockwise ? EntryLeft : EntryRight,
            EntryLeft => clockwise ? EntryTop : EntryBottom,
            EntryTop => clockwise ? EntryRight : EntryLeft,
            _ => side
        };

        /// <summary>The side a mirror maps onto: horizontal swaps left↔right, vertical top↔bottom.</summary>
        public static string FlipEntrySide(string side, bool horizontal)
            => (side ?? EntryRight, horizontal) switch
            {
                (EntryRight, true) => EntryLeft,
                (EntryLeft, true) => EntryRight,
                (EntryTop, false) => EntryBottom,
                (EntryBottom, false) => EntryTop,
                _ => side
            };

        /// <summary>True only when the view's slot actually holds an image.</summary>
        public bool HasViewImage(ConnectorViewType view) => Slot(view) is { } slot && Has(slot);

        /// <summary>The wire-entry angle of the default side.</summary>
        [JsonIgnore]
        public double WireEntryAngle => EntryAngle(WireEntrySide);

        /// <summary>The wire-entry angle for a view: the default + per-slot override, snapped by EntryAngle.</summary>
        public double WireEntryAngleFor(ConnectorViewType view) => EntryAngle(EntrySideFor(view));

        /// <summary>The one side → angle map: Right=0°, Left=180°, Top=-90°, Bottom=+90°.</summary>
        private static double EntryAngle(string side) => (side ?? EntryRight) switch
        {
            EntryLeft => 180,
            EntryTop => -90,
            EntryBottom => 90,
            _ => 0
        };

        /// <summary>Wire-entry anchor on the connector body per view. Null when never set for that view.</summary>
        public Point2D? OriginDefault { get; set; }
        public Point2D? OriginFront { get; set; }
        public Point2D? OriginSide { get; set; }
        public Point2D? OriginIsometric { get; set; }

        public string MountingType { get; set; }
        public string Termination { get; set; }
        public string Orientation { get; set; }
        public string Color { get; set; }
        public string Material { get; set; }
        public int? VoltageRating { get; set; }
        public double? CurrentRating { get; set; }
        public TemperatureRange OperatingTemp { get; set; }
        public string Datasheet { get; set; }
        public List<string> Tags { get; set; }
        public double? Price { get; set; }
        public int? Stock { get; set; }

        public bool UsePinDiagramOnSchematic { get; set; }

        public List<ConnectorPin> PinConfiguration { get; set; }
        public List<RowConfiguration> RowConfigurations { get; set; }
        public ConnectorDimensions Dimensions { get; set; }

        [JsonIgnore]
        public int PositionCount => int.TryParse(Positions, out var positions) ? positions : 0;

        [JsonIgnore]
        public int TotalPins => PositionCount;

        [JsonIgnore]
        public string DisplayName => $"{Manufacturer} {PartNumber}";

        [JsonIgnore]	
        public List<ConnectorPin> Pins => PinConfiguration ?? new List<ConnectorPin>();

        // Types and mounting styles are suggestions, not a closed list.
        public static readonly string[] ConnectorTypes = { "Connector", "Header", "Socket", "Terminal", "Splice", "Relays", "Power Distribution Panel", "Other" };
        public static readonly string[] GenderOptions = { "Male", "Female", "N/A" };
        public static readonly string[] MountingTypes = { "Through Hole", "Surface Mount", "Panel Mount", "Wire Mount", "PCB Mount" };
        public static readonly string[] TerminationTypes = { "Solder", "Crimp", "IDC", "Screw", "Spring", "Press-fit" };

        /// <summary>One optional byte image plus its optional store path. The bytes stay the public contract (the
        /// getters load a reference's bytes from the store).</summary>
        private sealed class ImageSlot { public byte[] Data; public string Ref; }

        /// <summary>The four image slots, in the order store discovery walks them.</summary>
        private static readonly ConnectorViewType[] ImageViews =
            { ConnectorViewType.Main, ConnectorViewType.Front, ConnectorViewType.Side, ConnectorViewType.Isometric };

        /// <summary>
        /// The fallback runs from the per-view origin to OriginDefault to (0.5, 0.5). Main and any
        /// unknown view read OriginDefault directly.
        /// </summary>
        public Point2D GetOrigin(ConnectorViewType viewType) =>
            (viewType switch
            {
                ConnectorViewType.Front => OriginFront,
                ConnectorViewType.Side => OriginSide,
                ConnectorViewType.Isometric => OriginIsometric,
                _ => OriginDefault
            }) ?? OriginDefault ?? new Point2D(0.5, 0.5);

        /// <summary>
        /// Passing null clears the view's own origin, so GetOrigin falls back to the default again.
        /// </summary>
        public void SetOrigin(ConnectorViewType viewType, Point2D? origin)
        {
            switch (viewType)
            {
                case ConnectorViewType.Front: OriginFront = origin; break;
                case ConnectorViewType.Side: OriginSide = origin; break;
                case ConnectorViewType.Isometric: OriginIsometric = origin; break;
                default: OriginDefault = origin; break;
            }
        }

        public List<string> GeneratePinLabels()
        {
            var labels = new List<string>();
            // "12" yields the labels "1" to "12". A non-numeric or zero Positions yields an empty
            // list.
            for (int i = 1; i <= PositionCount; i++)
            {
                labels.Add(i.ToString());
            }
            return labels;
        }

        public bool IsCompatibleWith(Connector other)
        {
            // Mating parts must differ in gender, and pitch matches within 0.001. other must not
            // be null.
            return Gender != other.Gender &&
                   Positions == other.Positions &&
                   Math.Abs(Pitch - other.Pitch) < 0.001 &&
                   Type == other.Type;
        }

        /// <summary>
        /// Identity is the Id alone, so two copies with the same Id are equal whatever their
        /// contents. Id must not change while the object is a key in a set or dictionary.
        /// </summary>
        public bool Equals(Connector other)
        {
            return other != null && Id == other.Id;
        }

        public override bool Equals(object obj) => obj is Connector other && Equals(other);
        public override int GetHashCode() => Id.GetHashCode();
    }

    /// <summary>
    /// Temperature range for operation.
    /// </summary>
    public class TemperatureRange
    {
        public double Min { get; set; }
        public double Max { get; set; }
        public string Unit { get; set; } = "°C";

        /// <summary>
        /// The int casts truncate toward zero: Min = -40.7 prints as -40.
        /// </summary>
        public string DisplayString => $"{(int)Min}{Unit} to {(int)Max}{Unit}";
    }

    /// <summary>
    /// Individual pin configuration with type and function.
    /// </summary>
    public class ConnectorPin
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Number { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; }
        public ConnectorPinType Type { get; set; } = ConnectorPinType.Signal;
        public PinDirection Direction { get; set; } = PinDirection.Bidirectional;
        public Dictionary<string, Point2D> ImagePositions { get; set; }

        /// <summary>
        /// Scaling for this pin; 1.0 by default (also for older pin configs that lack this field).
        /// </summary>
        public double WidthScale { get; set; } = 1.0;
        public double HeightScale { get; set; } = 1.0;

        /// <summary>
        /// The pin's cell in the configured row layout — null until set.
        /// </summary>
        public int? LayoutRow { get; set; }
        public int? LayoutColumn { get; set; }

        /// <summary>
        /// ImagePositions being null gives null, but a null viewType throws when positions exist.
        /// </summary>
        public Point2D? GetImagePosition(string viewType) =>
            ImagePositions != null && ImagePositions.TryGetValue(viewType, out var pos) ? pos : null;
    }

    /// <summary>
    /// Row configuration for multi-row connectors.
    /// </summary>
    public class RowConfiguration
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int PinCount { get; set; }

        /// <summary>
        /// First pin index on this row.
        /// </summary>
        public int StartIndex { get; set; }

        /// <summary>
        /// CELL positions along this row (0-based) that are deliberately NOT a pin — a hole left
        /// vacant. Empty by default.
        /// </summary>
        public HashSet<int> Gaps { get; set; } = new();

        public RowAlignment Alignment { get; set; } = RowAlignment.Center;

    }

    /// <summary>
    /// Physical dimensions of the connector.
    /// </summary>
    public class ConnectorDimensions
    {
        /// <summary>
        /// The display unit the body dimensions are authored in; "mm" by default.
        /// </summary>
        public string Unit { get; set; } = "mm";
        public double? Length { get; set; }
        public double? Width { get; set; }
        public double? Height { get; set; }
        public double? PinLength { get; set; }
    }

    /// <summary>
    /// Print sizes for formboards/diagrams. Values are paper (short × long) in millimetres.
    /// </summary>
    public static class PrintSizeHelper
    {
        /// <summary>
        /// Custom and any unknown size share the 500 × 500 mm fallback.
        /// </summary>
        public static (double widthMm, double heightMm) GetDimensionsMm(FormboardPrintSize size) => size switch
        {
            FormboardPrintSize.AnsiA => (215.9, 279.4),   // 8.5" x 11"
            FormboardPrintSize.AnsiB => (279.4, 431.8),   // 11" x 17"
            FormboardPrintSize.AnsiC => (431.8, 558.8),   // 17" x 22"
            FormboardPrintSize.AnsiD => (558.8, 863.6),   // 22" x 34"
            FormboardPrintSize.AnsiE => (863.6, 1117.6),  // 34" x 44"
            _ => (500, 500) // Custom default
        };

        public static string GetDisplayName(FormboardPrintSize size) => size switch
        {
            FormboardPrintSize.AnsiA => "ANSI A (8.5\" × 11\")",
            FormboardPrintSize.AnsiB => "ANSI B (11\" × 17\")",
            FormboardPrintSize.AnsiC => "ANSI C (17\" × 22\")",
            FormboardPrintSize.AnsiD => "ANSI D (22\" × 34\")",
            FormboardPrintSize.AnsiE => "ANSI E (34\" × 44\")",
            FormboardPrintSize.Custom => "Custom",
            _ => size.ToString()
        };

        public static (double widthPt, double heightPt) GetPdfSizePoints(FormboardPrintSize size)
        {
            var (mmW, mmH) = GetDimensionsMm(size);
            // This constant is 72/25.4. For example, ANSI A at 215.9 × 279.4 mm becomes 612 × 792
            // pt.
            const double mmToPt = 2.834645669;   // PDF user space is points
            return (mmW * mmToPt, mmH * mmToPt);
        }
    }

    // =========================================================================
    // CONNECTOR EXTRACTION RESULT TYPES
    // =========================================================================

    /// <summary>
    /// Represents a connector extracted from an external source before selection.
    /// </summary>
    public class ExtractedConnector
    {
        // Basic identification
        public string PartNumber { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;

        // Technical specs
        public string Type { get; set; } = "Connector";          // maps to ConnectorType string
        public string Positions { get; set; } = string.Empty;   // maps to Connector.Positions
        public int Rows { get; set; } = 1;
        public string Gender { get; set; } = "Unknown";          // maps to Connector.Gender

        /// <summary>Ordered pin labels as extracted (e.g. "1","2",... or "A1","B2",…). Empty for parts
        /// that ship without a pinout.</summary>
        public List<string> PinConfiguration { get; set; } = new();

        // Physical measurements
        public double? PitchMm { get; set; }
        public bool? IsSealed { get; set; }
        public string MountingType { get; set; }

        // Electrical ratings
        public int? VoltageRating { get; set; }
        public double? CurrentRating { get; set; }
        public double? TempMinC { get; set; }
        public double? TempMaxC { get; set; }

        // UI / selection state
        public bool IsSelected { get; set; } = true;             // checked by default
        public bool IsDuplicate { get; set; }
        public bool Overwrite { get; set; }                       // only meaningful when IsDuplicate is true
        /// <summary>
        /// This is derived only from IsDuplicate. Overwrite does not change it.
        /// </summary>
        public string Status => IsDuplicate ? "Duplicate" : "New";
    }
}
