/*
 * Converts the app's Connector and ConnectorPin models to and from Firestore documents.
 * CloudConnector.From flattens a Connector into primitive fields, fills defaults and can leave out
 * images, and ToConnector rebuilds the model. When rebuilding, split width/height and x/y fields
 * become Size2D or Point2D values only when both halves are present. Pins are stored as a list of
 * CloudPin, each with its own From and ToConnectorPin pair, and pin image positions are CloudPoint
 * values handled by CloudPointConverter. Reading is lenient: an id that is not a Guid gets a new
 * Guid, enum text that is not recognised falls back to a default, and a point that cannot be read
 * becomes (0, 0).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Google.Cloud.Firestore;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Field-for-field shape of a connector document. Every property carries
/// an explicit Firestore name so the wire format never depends on member
/// renaming.
/// </summary>
[FirestoreData]
public class CloudConnector   // class (not record) → parameterless ctor for converter
{
    /// <summary>
    /// Holds the Guid in uppercase text as From writes it. ToConnector accepts any string here and
    /// creates a new Guid when this one does not parse.
    /// </summary>
    [FirestoreProperty("id")] public string id { get; set; } = null!;
    [FirestoreProperty("partNumber")] public string partNumber { get; set; } = "";
    [FirestoreProperty("manufacturer")] public string manufacturer { get; set; } = "";
    [FirestoreProperty("type")] public string type { get; set; } = "";
    [FirestoreProperty("positions")] public string positions { get; set; } = "";
    [FirestoreProperty("description")] public string description { get; set; } = "";
    [FirestoreProperty("gender")] public string gender { get; set; } = "";
    /// <summary>
    /// These three are non-nullable, so they are always written. From writes rows as 1 when the
    /// model holds 0, so a stored 0 only comes from some other writer.
    /// </summary>
    [FirestoreProperty("pitch")] public double pitch { get; set; }
    [FirestoreProperty("rows")] public int rows { get; set; }
    [FirestoreProperty("isSealed")] public bool isSealed { get; set; }

    /// <summary>
    /// All four image arrays are null when From runs with includeImages false. A connector read
    /// back from such a document has no images.
    /// </summary>
    [FirestoreProperty("imageData")] public byte[]? imageData { get; set; }
    [FirestoreProperty("frontImageData")] public byte[]? frontImageData { get; set; }
    [FirestoreProperty("sideImageData")] public byte[]? sideImageData { get; set; }
    [FirestoreProperty("isometricImageData")] public byte[]? isometricImageData { get; set; }

    /// <summary>
    /// Null here stands for a scale of 1.0. From writes null when the model value is within 0.001
    /// of 1.0, so 1.0005 becomes null while 1.25 is kept. ToConnector turns null back into 1.0.
    /// </summary>
    [FirestoreProperty("defaultImageScale")] public double? defaultImageScale { get; set; }
    [FirestoreProperty("defaultImageView")] public string? defaultImageView { get; set; }

    /// <summary>
    /// Each offset is split into a W and H pair. ToConnector rebuilds a Size2D only when both
    /// halves are non-null, so a lone W is dropped.
    /// </summary>
    [FirestoreProperty("defaultDesignatorOffsetW")] public double? defaultDesignatorOffsetW { get; set; }
    [FirestoreProperty("defaultDesignatorOffsetH")] public double? defaultDesignatorOffsetH { get; set; }
    [FirestoreProperty("defaultPartNumberOffsetW")] public double? defaultPartNumberOffsetW { get; set; }
    [FirestoreProperty("defaultPartNumberOffsetH")] public double? defaultPartNumberOffsetH { get; set; }
    [FirestoreProperty("defaultManufacturerOffsetW")] public double? defaultManufacturerOffsetW { get; set; }
    [FirestoreProperty("defaultManufacturerOffsetH")] public double? defaultManufacturerOffsetH { get; set; }

    /// <summary>
    /// Each view's origin is stored as an X and Y pair, which is null when the model has no origin
    /// for that view. The Origin helper pairs them again on read.
    /// </summary>
    [FirestoreProperty("originDefaultX")] public double? originDefaultX { get; set; }
    [FirestoreProperty("originDefaultY")] public double? originDefaultY { get; set; }
    [FirestoreProperty("originFrontX")] public double? originFrontX { get; set; }
    [FirestoreProperty("originFrontY")] public double? originFrontY { get; set; }
    [FirestoreProperty("originSideX")] public double? originSideX { get; set; }
    [FirestoreProperty("originSideY")] public double? originSideY { get; set; }
    [FirestoreProperty("originIsometricX")] public double? originIsometricX { get; set; }
    [FirestoreProperty("originIsometricY")] public double? originIsometricY { get; set; }

    /// <summary>
    /// From writes this only when the flag is true and stores null otherwise. ToConnector reads
    /// null as false, so the flag survives the round trip without storing false values.
    /// </summary>
    [FirestoreProperty("usePinDiagramOnSchematic")] public bool? usePinDiagramOnSchematic { get; set; }
    [FirestoreProperty("series")] public string? series { get; set; }
    [FirestoreProperty("source")] public string? source { get; set; }
    [FirestoreProperty("wireEntrySide")] public string? wireEntrySide { get; set; }
    [FirestoreProperty("wireEntrySideFront")] public string? wireEntrySideFront { get; set; }
    [FirestoreProperty("wireEntrySideSide")] public string? wireEntrySideSide { get; set; }
    [FirestoreProperty("wireEntrySideIsometric")] public string? wireEntrySideIsometric { get; set; }
    [FirestoreProperty("frontIsFaceView")] public bool? frontIsFaceView { get; set; }
    [FirestoreProperty("mountingType")] public string? mountingType { get; set; }
    [FirestoreProperty("termination")] public string? termination { get; set; }
    [FirestoreProperty("orientation")] public string? orientation { get; set; }
    [FirestoreProperty("color")] public string? color { get; set; }
    [FirestoreProperty("material")] public string? material { get; set; }
    /// <summary>
    /// Firestore integers are 64-bit, so these two are long here. ToConnector casts them to the
    /// model's int? values.
    /// </summary>
    [FirestoreProperty("voltageRating")] public long? voltageRating { get; set; }
    [FirestoreProperty("currentRating")] public double? currentRating { get; set; }
    [FirestoreProperty("datasheet")] public string? datasheet { get; set; }
    [FirestoreProperty("tags")] public List<string>? tags { get; set; }
    [FirestoreProperty("price")] public double? price { get; set; }
    [FirestoreProperty("stock")] public long? stock { get; set; }
    /// <summary>
    /// When From runs with writeMetadata false, both timestamps stay at default(Timestamp), so two
    /// copies with the same content compare equal. ToConnector does not read either timestamp back.
    /// </summary>
    [FirestoreProperty("createdAt")] public Timestamp createdAt { get; set; }
    [FirestoreProperty("updatedAt")] public Timestamp updatedAt { get; set; }

    /// <summary>
    /// Stored as a list of nested pin maps, built by CloudPin.From and read by ToConnectorPin.
    /// </summary>
    [FirestoreProperty("pinConfiguration")] public List<CloudPin>? pinConfiguration { get; set; }

    // ------------------------------------------------------------------ map

    /// <summary>
    /// With writeMetadata false both timestamps stay unset, for hashing the content alone.
    /// </summary>
    public static CloudConnector From(Connector c, bool includeImages = true, bool writeMetadata = true) => new()
    {
        id = c.Id.ToString().ToUpperInvariant(),
        partNumber = c.PartNumber,
        manufacturer = c.Manufacturer,
        type = string.IsNullOrEmpty(c.Type) ? "Connector" : c.Type,
        positions = c.Positions,
        description = c.Description,
        gender = string.IsNullOrEmpty(c.Gender) ? "N/A" : c.Gender,
        pitch = c.Pitch,
        rows = c.Rows == 0 ? 1 : c.Rows,
        isSealed = c.IsSealed,
        imageData = includeImages ? c.ImageData : null,
        frontImageData = includeImages ? c.FrontImageData : null,
        sideImageData = includeImages ? c.SideImageData : null,
        isometricImageData = includeImages ? c.IsometricImageData : null,
        defaultImageScale = Math.Abs(c.DefaultImageScale - 1.0) > 0.001 ? c.DefaultImageScale : null,
        defaultImageView = c.DefaultImageView,
        defaultDesignatorOffsetW = c.DefaultDesignatorOffset?.Width,
        defaultDesignatorOffsetH = c.DefaultDesignatorOffset?.Height,
        defaultPartNumberOffsetW = c.DefaultPartNumberOffset?.Width,
        defaultPartNumberOffsetH = c.DefaultPartNumberOffset?.Height,
        defaultManufacturerOffsetW = c.DefaultManufacturerOffset?.Width,
        defaultManufacturerOffsetH = c.DefaultManufacturerOffset?.Height,
        originDefaultX = c.OriginDefault?.X,
        originDefaultY = c.OriginDefault?.Y,
        originFrontX = c.OriginFront?.X,
        originFrontY = c.OriginFront?.Y,
        originSideX = c.OriginSide?.X,
        originSideY = c.OriginSide?.Y,
        originIsometricX = c.OriginIsometric?.X,
        originIsometricY = c.OriginIsometric?.Y,
        usePinDiagramOnSchematic = c.UsePinDiagramOnSchematic ? true : null,
        series = c.Series,
        source = string.IsNullOrEmpty(c.Source) ? null : c.Source,
        wireEntrySide = c.WireEntrySide,
        wireEntrySideFront = c.WireEntrySideFront,
        wireEntrySideSide = c.WireEntrySideSide,
        wireEntrySideIsometric = c.WireEntrySideIsometric,
        frontIsFaceView = c.FrontIsFaceView,
        mountingType = c.MountingType,
        termination = c.Termination,
        orientation = c.Orientation,
        color = c.Color,
        material = c.Material,
        voltageRating = c.VoltageRating,
        currentRating = c.CurrentRating,
        datasheet = c.Datasheet,
        tags = c.Tags,
        price = c.Price,
        stock = c.Stock,
        createdAt = writeMetadata ? Timestamp.FromDateTime(DateTime.UtcNow) : default,
        updatedAt = writeMetadata ? Timestamp.FromDateTime(DateTime.UtcNow) : default,
        pinConfiguration = c.PinConfiguration?.Select(CloudPin.From).ToList()
    };

    /// <summary>
    /// Reverses From, but it does not undo the defaults From filled in. For example, a type written
    /// as "Connector" because it was empty comes back as "Connector", not empty. If the id does not
    /// parse, each call gives the connector a different new Guid.
    /// </summary>
    public Connector ToConnector() => new Connector
    {
        Id = Guid.TryParse(id, out var guid) ? guid : Guid.NewGuid(),
        PartNumber = partNumber,
        Manufacturer = manufacturer,
        Type = type,
        Positions = positions,
        Description = description,
        Gender = gender,
        Pitch = pitch,
        Rows = rows,
        IsSealed = isSealed,
        ImageData = imageData,
        FrontImageData = frontImageData,
        SideImageData = sideImageData,
        IsometricImageData = isometricImageData,
        DefaultImageScale = defaultImageScale ?? 1.0,
        DefaultImageView = defaultImageView,
        DefaultDesignatorOffset = defaultDesignatorOffsetW.HasValue && defaultDesignatorOffsetH.HasValue
            ? new Size2D(defaultDesignatorOffsetW.Value, defaultDesignatorOffsetH.Value) : null,
        DefaultPartNumberOffset = defaultPartNumberOffsetW.HasValue && defaultPartNumberOffsetH.HasValue
            ? new Size2D(defaultPartNumberOffsetW.Value, defaultPartNumberOffsetH.Value) : null,
        DefaultManufacturerOffset = defaultManufacturerOffsetW.HasValue && defaultManufacturerOffsetH.HasValue
            ? new Size2D(defaultManufacturerOffsetW.Value, defaultManufacturerOffsetH.Value) : null,
        OriginDefault = Origin(originDefaultX, originDefaultY),
        OriginFront = Origin(originFrontX, originFrontY),
        OriginSide = Origin(originSideX, originSideY),
        OriginIsometric = Origin(originIsometricX, originIsometricY),
        UsePinDiagramOnSchematic = usePinDiagramOnSchematic ?? false,
        Series = series,
        Source = source,
        WireEntrySide = wireEntrySide,
        WireEntrySideFront = wireEntrySideFront,
        WireEntrySideSide = wireEntrySideSide,
        WireEntrySideIsometric = wireEntrySideIsometric,
        FrontIsFaceView = frontIsFaceView,
        MountingType = mountingType,
        Termination = termination,
        Orientation = orientation,
        Color = color,
        Material = material,
        VoltageRating = voltageRating.HasValue ? (int?)voltageRating.Value : null,
        CurrentRating = currentRating,
        Datasheet = datasheet,
        Tags = tags,
        Price = price,
        Stock = stock.HasValue ? (int?)stock.Value : null,
        PinConfiguration = pinConfiguration?.Select(p => p.ToConnectorPin()).ToList()
    };

    /// <summary>
    /// Returns null unless both coordinates are present. For example, x = 3 with y null gives null,
    /// not (3, 0).
    /// </summary>
    private static Point2D? Origin(double? x, double? y) =>
        x.HasValue && y.HasValue ? new Point2D(x.Value, y.Value) : null;
}

/// <summary>
/// One entry of a connector's pinConfiguration list. The string defaults match the fallbacks that
/// ToConnectorPin uses for text it cannot parse.
/// </summary>
[FirestoreData]
public class CloudPin
{
    [FirestoreProperty("id")] public string id { get; set; } = null!;
    [FirestoreProperty("number")] public string number { get; set; } = "";
    [FirestoreProperty("name")] public string name { get; set; } = "";
    /// <summary>
    /// Holds the enum name, except that NotConnected is stored as the spaced text "Not Connected".
    /// </summary>
    [FirestoreProperty("type")] public string type { get; set; } = "Signal";
    [FirestoreProperty("direction")] public string direction { get; set; } = "Bidirectional";
    [FirestoreProperty("description")] public string? description { get; set; }
    [FirestoreProperty("layoutRow")] public int? layoutRow { get; set; }
    [FirestoreProperty("layoutColumn")] public int? layoutColumn { get; set; }
    [FirestoreProperty("widthScale")] public double? widthScale { get; set; }
    [FirestoreProperty("heightScale")] public double? heightScale { get; set; }
    /// <summary>
    /// Each CloudPoint value is written by its converter as an [x, y] array, not as a map. From
    /// stores an empty dictionary as null.
    /// </summary>
    [FirestoreProperty("imagePositions")] public Dictionary<string, CloudPoint>? imagePositions { get; set; }

    /// <summary>
    /// Writes the pin id as an uppercase Guid and maps NotConnected to "Not Connected". Any other
    /// pin type is written with ToString. An empty ImagePositions is written as null, so no empty
    /// map is stored.
    /// </summary>
    public static CloudPin From(ConnectorPin p) => new()
    {
        id = p.Id.ToString().ToUpperInvariant(),
        number = p.Number,
        name = p.Name,
        type = p.Type == ConnectorPinType.NotConnected ? "Not Connected" : p.Type.ToString(),
        direction = p.Direction.ToString(),
        description = p.Description,
        layoutRow = p.LayoutRow,
        layoutColumn = p.LayoutColumn,
        widthScale = p.WidthScale,
        heightScale = p.HeightScale,
        imagePositions = p.ImagePositions is { Count: > 0 }
            ? p.ImagePositions.ToDictionary(kv => kv.Key, kv => new CloudPoint { x = kv.Value.X, y = kv.Value.Y })
            : null
    };

    /// <summary>
    /// Checks "Not Connected" before Enum.TryParse because the space stops that text from parsing
    /// as an enum name. Type text that does not parse becomes Signal, and direction text that does
    /// not parse becomes Bidirectional. Missing scales read as 1.0, and an empty or missing
    /// imagePositions map reads as null.
    /// </summary>
    public ConnectorPin ToConnectorPin() => new()
    {
        Id = Guid.TryParse(id, out var guid) ? guid : Guid.NewGuid(),
        Number = number,
        Name = name,
        Type = type == "Not Connected" ? ConnectorPinType.NotConnected
             : Enum.TryParse<ConnectorPinType>(type, out var t) ? t : ConnectorPinType.Signal,
        Direction = Enum.TryParse<PinDirection>(direction, out var d) ? d : PinDirection.Bidirectional,
        Description = description,
        LayoutRow = layoutRow,
        LayoutColumn = layoutColumn,
        WidthScale = widthScale ?? 1.0,
        HeightScale = heightScale ?? 1.0,
        ImagePositions = imagePositions is { Count: > 0 }
            ? imagePositions.ToDictionary(kv => kv.Key, kv => new Point2D(kv.Value.x, kv.Value.y))
            : null
    };
}

/// <summary>
/// A 2D point. The converter writes it as a two-element array [x, y] and
/// reads either that array form or a map {x, y}, tolerating numbers in
/// whatever provider type they arrive as.
/// </summary>
[FirestoreData(ConverterType = typeof(CloudPointConverter))]
public class CloudPoint
{
    /// <summary>
    /// These properties have no FirestoreProperty attributes because CloudPointConverter reads and
    /// writes the point on its own.
    /// </summary>
    public double x { get; set; }
    public double y { get; set; }
}

public class CloudPointConverter : IFirestoreConverter<CloudPoint>
{
    /// <summary>
    /// Writes the point as a two-element list, so stored points are arrays rather than maps.
    /// </summary>
    public object ToFirestore(CloudPoint value) => new List<object> { value.x, value.y };

    public CloudPoint FromFirestore(object value) => Read(value);

    /// <summary>
    /// Tries the map form first, then any non-string sequence, and otherwise returns (0, 0).
    /// Because it is public and static, callers can read a raw Firestore value into a point without
    /// going through the converter.
    /// </summary>
    public static CloudPoint Read(object? value)
    {
        // A missing key reads as 0 through Num. For example, {x: 2} becomes (2, 0).
        if (value is IDictionary<string, object> dict)
            return new CloudPoint
            {
                x = Num(dict.TryGetValue("x", out var x) ? x : null),
                y = Num(dict.TryGetValue("y", out var y) ? y : null)
            };
        // Strings are excluded because a string is itself an IEnumerable of characters and would
        // otherwise be read as a point.
        if (value is IEnumerable e and not string)
        {
            // Only the first two items are used, so [1, 2, 3] reads as (1, 2). A one-element or
            // empty list skips the next line and falls through to (0, 0).
            var items = e.Cast<object?>().Take(2).ToList();
            if (items.Count == 2) return new CloudPoint { x = Num(items[0]), y = Num(items[1]) };
        }
        return new CloudPoint();
    }

    internal static double Num(object? o)
    {
        try { return o == null ? 0 : Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture); }
        catch { return 0; }
    }
}
