/*
 * Exports and imports connector libraries as UTF-8 JSON Lines. Write streams a header object
 * (format, version, count, favourites) and then one connector object per line into a temporary
 * file, and moves it over the target only after every line has been flushed to disk. Read streams
 * the lines back, checking the header first and then each connector through ReadConnector, rejects
 * duplicate ids and count mismatches, and can hand each connector to a callback. ReadNew calls
 * Read twice so that nothing is collected until the whole file has passed, then keeps only unknown
 * ids; ImportInto adds those, merges favourites and saves once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Durable import/export archive for complete parametric components. Stored as UTF-8 JSON Lines:
/// a versioned header followed by one connector document per line. The schema covers the serializable
/// CloudConnector members so symbols, images, pins, geometry, ratings and provenance survive export and import.
/// </summary>
public static class ComponentLibraryArchive
{
  /// <summary>
  /// Read compares the header's format string for exact equality, so any other value makes the
  /// whole file Invalid.
  /// </summary>
  public const string Format = "ixdelor-component-library";
  /// <summary>
  /// Read requires the header version to equal this exactly, so a file with version 2, or 0, is
  /// rejected as Unsupported rather than being read on a best-effort basis.
  /// </summary>
  public const int Version = 1;
  public const string Extension = ".vhlibrary";
  /// <summary>
  /// Epoch for createdAt and updatedAt, which are stored as seconds since this UTC instant; for
  /// example 2001-01-02 00:00 UTC is written as 86400.
  /// </summary>
  private static readonly DateTime ReferenceDate = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
  /// <summary>
  /// Used by Read's StreamReader; because BOM detection is also enabled, a file that carries a byte
  /// order mark is still accepted.
  /// </summary>
  private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

  /// <summary>
  /// Validation failures surface as this type with a user-facing message, while I/O errors and
  /// cancellation propagate as their own exception types.
  /// </summary>
  public sealed class ArchiveException(string message) : Exception(message);

  private static ArchiveException Invalid() => new("This is not a IxdeLor component library.");
  private static ArchiveException Unsupported() => new("This library was saved in a newer format. Update IxdeLor to import it.");
  private static ArchiveException Incomplete() => new("The library file is incomplete or damaged. Export it again from the original installation.");
  private static ArchiveException Duplicate() => new("The library contains conflicting component identifiers.");

  public static void Write(IEnumerable<Connector> connectors, IEnumerable<Guid> favorites,
    string path, CancellationToken cancel = default)
  {
    // Materialised once so that the header count and the number of connector lines come from the
    // same sequence.
    var list = connectors.ToList();
    // The unique temporary name sits beside the target, so the final move stays in the same
    // directory; FileMode.CreateNew fails instead of reusing an existing file.
    var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try
    {
      using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024))
      {
        // The header writer is disposed before the newline is written, which flushes its buffered
        // JSON into the stream first; otherwise the separator could land ahead of the header
        // bytes.
        using (var header = new Utf8JsonWriter(stream))
        {
          header.WriteStartObject();
          header.WriteString("format", Format);
          header.WriteNumber("version", Version);
          header.WriteNumber("count", list.Count);
          header.WriteStartArray("favorites");
          // Favourites are de-duplicated and written in uppercase, but they are not checked
          // against the exported connector ids.
          foreach (var id in favorites.Distinct()) header.WriteStringValue(Upper(id));
          header.WriteEndArray();
          header.WriteEndObject();
        }
        // Utf8JsonWriter writes compact JSON by default and escapes control characters inside
        // strings, so each object occupies exactly one line and this byte separates the records.
        stream.WriteByte((byte)'\n');
        var ids = new HashSet<Guid>();
        foreach (var connector in list)
        {
          cancel.ThrowIfCancellationRequested();
          // A repeated id aborts the whole export; the finally block removes the partial temporary
          // file and leaves the target untouched.
          if (!ids.Add(connector.Id)) throw Duplicate();
          // A fresh writer is created for every record because a single Utf8JsonWriter accepts
          // only one top-level JSON value.
          using (var writer = new Utf8JsonWriter(stream))
            WriteConnector(writer, connector);
          stream.WriteByte((byte)'\n');
        }
        // Flushing to disk before the move means the target is replaced only by a fully persisted
        // file.
        stream.Flush(flushToDisk: true);
      }
      // After a successful move the temporary path no longer exists, so the cleanup in the finally
      // block has nothing to delete.
      File.Move(temporaryPath, path, overwrite: true);
    }
    finally
    {
      // Runs on failure or cancellation; an IOException during deletion is swallowed so that the
      // exception which caused the failure is the one that propagates.
      try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch (IOException) { }
    }
  }

  /// <summary>
  /// Default hyphenated GUID form in uppercase; Guid.TryParse on the read side ignores case.
  /// </summary>
  private static string Upper(Guid id) => id.ToString().ToUpperInvariant();
  /// <summary>
  /// ToUniversalTime treats Local and Unspecified values as local time before the subtraction, so
  /// the stored seconds are always relative to UTC.
  /// </summary>
  private static double Seconds(DateTime t) => (t.ToUniversalTime() - ReferenceDate).TotalSeconds;

  /// <summary>
  /// Most fields come from the CloudConnector projection, including images; operating temperature,
  /// timestamps, row configurations and dimensions are read from the Connector itself. Required
  /// strings are written as "" when null, while optional values are omitted when absent so that
  /// ReadConnector falls back to its defaults.
  /// </summary>
  internal static void WriteConnector(Utf8JsonWriter w, Connector c)
  {
    var d = CloudConnector.From(c, includeImages: true);
    w.WriteStartObject();
    w.WriteString("id", d.id);
    w.WriteString("partNumber", d.partNumber ?? "");
    w.WriteString("manufacturer", d.manufacturer ?? "");
    w.WriteString("type", d.type);
    w.WriteString("positions", d.positions ?? "");
    w.WriteString("description", d.description ?? "");
    w.WriteString("gender", d.gender);
    // JSON has no NaN or infinity, so required numbers are coerced through Finite, while optional
    // numbers go through WriteNumber, which drops them.
    w.WriteNumber("pitch", Finite(d.pitch));
    w.WriteNumber("rows", d.rows);
    w.WriteBoolean("isSealed", d.isSealed);
    WriteImage(w, "imageData", d.imageData);
    WriteImage(w, "frontImageData", d.frontImageData);
    WriteImage(w, "sideImageData", d.sideImageData);
    WriteImage(w, "isometricImageData", d.isometricImageData);
    WriteString(w, "mountingType", d.mountingType);
    WriteString(w, "termination", d.termination);
    WriteString(w, "orientation", d.orientation);
    WriteString(w, "color", d.color);
    WriteString(w, "material", d.material);
    // ReadConnector reads this back through Int, which truncates toward zero, so a stored 12.5
    // returns as 12.
    if (d.voltageRating is { } voltage) w.WriteNumber("voltageRating", voltage);
    WriteNumber(w, "currentRating", d.currentRating);
    WriteNumber(w, "defaultImageScale", d.defaultImageScale);
    WriteString(w, "defaultImageView", d.defaultImageView);
    WriteString(w, "wireEntrySide", d.wireEntrySide);
    WriteString(w, "wireEntrySideFront", d.wireEntrySideFront);
    WriteString(w, "wireEntrySideSide", d.wireEntrySideSide);
    WriteString(w, "wireEntrySideIsometric", d.wireEntrySideIsometric);
    WriteString(w, "series", d.series);
    WriteNumber(w, "defaultDesignatorOffsetW", d.defaultDesignatorOffsetW);
    WriteNumber(w, "defaultDesignatorOffsetH", d.defaultDesignatorOffsetH);
    WriteNumber(w, "defaultPartNumberOffsetW", d.defaultPartNumberOffsetW);
    WriteNumber(w, "defaultPartNumberOffsetH", d.defaultPartNumberOffsetH);
    WriteNumber(w, "defaultManufacturerOffsetW", d.defaultManufacturerOffsetW);
    WriteNumber(w, "defaultManufacturerOffsetH", d.defaultManufacturerOffsetH);
    if (d.usePinDiagramOnSchematic is { } pins) w.WriteBoolean("usePinDiagramOnSchematic", pins);
    if (c.OperatingTemp is { } temp)
    {
      w.WriteStartObject("operatingTemp");
      w.WriteNumber("min", Finite(temp.Min));
      w.WriteNumber("max", Finite(temp.Max));
      // A missing unit is written as °C, the same default the reader applies.
      w.WriteString("unit", temp.Unit ?? "°C");
      w.WriteEndObject();
    }
    WriteString(w, "datasheet", d.datasheet);
    if (d.tags != null)
    {
      w.WriteStartArray("tags");
      foreach (var tag in d.tags) w.WriteStringValue(tag ?? "");
      w.WriteEndArray();
    }
    WriteString(w, "source", d.source);
    WriteNumber(w, "price", d.price);
    if (d.stock is { } stock) w.WriteNumber("stock", stock);
    // Timestamps are always written; the reader substitutes the current time only when a value is
    // missing or out of range.
    w.WriteNumber("createdAt", Seconds(c.CreatedAt));
    w.WriteNumber("updatedAt", Seconds(c.UpdatedAt));
    if (d.pinConfiguration != null)
    {
      w.WriteStartArray("pinConfiguration");
      foreach (var pin in d.pinConfiguration)
      {
        w.WriteStartObject();
        w.WriteString("id", pin.id);
        w.WriteString("number", pin.number ?? "");
        w.WriteString("name", pin.name ?? "");
        w.WriteString("type", pin.type);
        w.WriteString("direction", pin.direction);
        WriteString(w, "description", pin.description);
        if (pin.layoutRow is { } row) w.WriteNumber("layoutRow", row);
        if (pin.layoutColumn is { } column) w.WriteNumber("layoutColumn", column);
        // Missing or non-finite scales are written as 1; on read, values of zero or below are also
        // replaced with 1.
        w.WriteNumber("widthScale", Finite(pin.widthScale ?? 1, 1));
        w.WriteNumber("heightScale", Finite(pin.heightScale ?? 1, 1));
        // Each entry is keyed by name and written as a two-number array [x, y]; the reader
        // additionally accepts {x, y} objects.
        if (pin.imagePositions is { Count: > 0 })
        {
          w.WriteStartObject("imagePositions");
          foreach (var (key, point) in pin.imagePositions)
          {
            w.WriteStartArray(key);
            w.WriteNumberValue(Finite(point.x));
            w.WriteNumberValue(Finite(point.y));
            w.WriteEndArray();
          }
          w.WriteEndObject();
        }
        w.WriteEndObject();
      }
      w.WriteEndArray();
    }
    if (c.RowConfigurations != null)
    {
      w.WriteStartArray("rowConfigurations");
      foreach (var row in c.RowConfigurations)
      {
        w.WriteStartObject();
        // Row ids are uppercased here; the reader gives an unparsable id a fresh Guid.
        w.WriteString("id", Upper(row.Id));
        w.WriteNumber("pinCount", row.PinCount);
        w.WriteNumber("startIndex", row.StartIndex);
        w.WriteStartArray("gaps");
        foreach (var gap in row.Gaps) w.WriteNumberValue(gap);
        w.WriteEndArray();
        // The enum is stored by name, and the reader parses it back with Enum.TryParse, falling
        // back to Center.
        w.WriteString("alignment", row.Alignment.ToString());
        w.WriteEndObject();
      }
      w.WriteEndArray();
    }
    if (c.Dimensions is { } dimensions)
    {
      w.WriteStartObject("dimensions");
      WriteNumber(w, "length", dimensions.Length);
      WriteNumber(w, "width", dimensions.Width);
      WriteNumber(w, "height", dimensions.Height);
      WriteNumber(w, "pinLength", dimensions.PinLength);
      w.WriteString("unit", dimensions.Unit ?? "mm");
      w.WriteEndObject();
    }
    WriteNumber(w, "originDefaultX", d.originDefaultX);
    WriteNumber(w, "originDefaultY", d.originDefaultY);
    WriteNumber(w, "originFrontX", d.originFrontX);
    WriteNumber(w, "originFrontY", d.originFrontY);
    WriteNumber(w, "originSideX", d.originSideX);
    WriteNumber(w, "originSideY", d.originSideY);
    WriteNumber(w, "originIsometricX", d.originIsometricX);
    WriteNumber(w, "originIsometricY", d.originIsometricY);
    if (d.frontIsFaceView is { } face) w.WriteBoolean("frontIsFaceView", face);
    w.WriteEndObject();
  }

  /// <summary>
  /// A non-finite value becomes the fallback; for example NaN with the default fallback becomes 0.
  /// </summary>
  private static double Finite(double value, double fallback = 0) => double.IsFinite(value) ? value : fallback;

  // ----------------------------------------------------------------- read

  public sealed record Inspection(int Count, HashSet<Guid> Favorites, HashSet<Guid> Ids);

  /// <summary>
  /// The first non-blank line must be the header and every later non-blank line a connector. visit
  /// runs for each connector as soon as its own line passes, so callbacks may already have run when
  /// a later line throws; ReadNew therefore does a callback-free pass first. The result carries the
  /// header count, the favourites and every id that was read.
  /// </summary>
  public static Inspection Read(string path, Action<Connector>? visit = null, CancellationToken cancel = default)
  {
    using var reader = new StreamReader(path, Utf8, detectEncodingFromByteOrderMarks: true, bufferSize: 64 * 1024);
    int? expected = null;
    var favorites = new HashSet<Guid>();
    var ids = new HashSet<Guid>();
    string? line;
    while ((line = reader.ReadLine()) != null)
    {
      cancel.ThrowIfCancellationRequested();
      // Blank lines are tolerated anywhere, including between records.
      if (line.Length == 0) continue;
      if (expected == null)
      {
        try
        {
          using var document = JsonDocument.Parse(line);
          var root = document.RootElement;
          // The header must be an object with the exact format string, a non-negative integer
          // count and an integer version; any other shape is reported as Invalid.
          if (root.ValueKind != JsonValueKind.Object || Str(root, "format") != Format ||
              Int(root, "count") is not { } count || count < 0 || Int(root, "version") is not { } schema)
            throw Invalid();
          if (schema != Version) throw Unsupported();
          // Favourites are optional, and entries that are not GUID strings are silently dropped
          // rather than failing the import.
          if (root.TryGetProperty("favorites", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var element in list.EnumerateArray())
              if (element.ValueKind == JsonValueKind.String && Guid.TryParse(element.GetString(), out var id))
                favorites.Add(id);
          expected = count;
        }
        catch (JsonException) { throw Invalid(); }
        // An ArchiveException thrown inside the try is not a JsonException, so Unsupported and
        // Invalid reach the caller unchanged.
        continue;
      }
      Connector? connector;
      try
      {
        using var document = JsonDocument.Parse(line);
        connector = ReadConnector(document.RootElement);
      }
      catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException) { connector = null; }
      if (connector == null) throw Incomplete();
      if (!ids.Add(connector.Id)) throw Duplicate();
      visit?.Invoke(connector);
    }
    // A file that is empty or contains only blank lines has no header and is rejected as Invalid.
    if (expected == null) throw Invalid();
    // For example, a header count of 3 with only 2 connector lines, or with 4, is rejected as
    // Incomplete.
    if (expected != ids.Count) throw Incomplete();
    return new Inspection(expected.Value, favorites, ids);
  }

  // Unknown properties are ignored and missing optional properties keep model defaults. This is what
  // provides forward compatibility without weakening type/range validation of known fields.
  private static string? Str(JsonElement e, string name) =>
    e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
  /// <summary>
  /// A value that is missing, is not a JSON number, or does not yield a finite double is treated as
  /// absent.
  /// </summary>
  private static double? Num(JsonElement e, string name) =>
    e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) && double.IsFinite(number) ? number : null;
  /// <summary>
  /// The value is range-checked against int and then cast, which truncates toward zero: 2.9 becomes
  /// 2 and -2.9 becomes -2.
  /// </summary>
  private static int? Int(JsonElement e, string name) => Num(e, name) is { } number && number is >= int.MinValue and <= int.MaxValue ? (int)number : null;
  /// <summary>
  /// Only JSON true and false count; the string "true" is treated as absent.
  /// </summary>
  private static bool? Flag(JsonElement e, string name) =>
    e.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;
  /// <summary>
  /// An empty string maps to null, so an empty image does not round-trip; malformed base64 throws
  /// FormatException, which Read reports as Incomplete.
  /// </summary>
  private static byte[]? Bin(JsonElement e, string name) => Str(e, name) is { Length: > 0 } value ? Convert.FromBase64String(value) : null;
  /// <summary>
  /// The bound of 3e10 seconds, about 950 years either side of 2001, keeps AddSeconds inside
  /// DateTime's range. A missing or out-of-range value becomes the current local time, and the
  /// result is converted to local time.
  /// </summary>
  private static DateTime Date(JsonElement e, string name) => Num(e, name) is { } value && Math.Abs(value) < 3e10
    ? ReferenceDate.AddSeconds(value).ToLocalTime() : DateTime.Now;

  /// <summary>
  /// Returns null when the element is not an object, when the id is not a GUID, or when a pin entry
  /// is not an object; Read treats each of these as Incomplete. The CloudConnector is built with
  /// the same defaults the writer substitutes, then converted, after which the fields written
  /// directly from Connector are restored.
  /// </summary>
  internal static Connector? ReadConnector(JsonElement e)
  {
    if (e.ValueKind != JsonValueKind.Object || !Guid.TryParse(Str(e, "id"), out var id)) return null;
    var c = new CloudConnector
    {
      id = id.ToString(),
      partNumber = Str(e, "partNumber") ?? "",
      manufacturer = Str(e, "manufacturer") ?? "",
      type = Str(e, "type") ?? "",
      positions = Str(e, "positions") ?? "",
      description = Str(e, "description") ?? "",
      gender = Str(e, "gender") ?? "",
      pitch = Num(e, "pitch") ?? 0,
      rows = Int(e, "rows") ?? 1,
      isSealed = Flag(e, "isSealed") ?? false,
      imageData = Bin(e, "imageData"),
      frontImageData = Bin(e, "frontImageData"),
      sideImageData = Bin(e, "sideImageData"),
      isometricImageData = Bin(e, "isometricImageData"),
      defaultImageScale = Num(e, "defaultImageScale"),
      defaultImageView = Str(e, "defaultImageView"),
      defaultDesignatorOffsetW = Num(e, "defaultDesignatorOffsetW"),
      defaultDesignatorOffsetH = Num(e, "defaultDesignatorOffsetH"),
      defaultPartNumberOffsetW = Num(e, "defaultPartNumberOffsetW"),
      defaultPartNumberOffsetH = Num(e, "defaultPartNumberOffsetH"),
      defaultManufacturerOffsetW = Num(e, "defaultManufacturerOffsetW"),
      defaultManufacturerOffsetH = Num(e, "defaultManufacturerOffsetH"),
      originDefaultX = Num(e, "originDefaultX"), originDefaultY = Num(e, "originDefaultY"),
      originFrontX = Num(e, "originFrontX"), originFrontY = Num(e, "originFrontY"),
      originSideX = Num(e, "originSideX"), originSideY = Num(e, "originSideY"),
      originIsometricX = Num(e, "originIsometricX"), originIsometricY = Num(e, "originIsometricY"),
      usePinDiagramOnSchematic = Flag(e, "usePinDiagramOnSchematic"),
      series = Str(e, "series"),
      source = Str(e, "source"),
      wireEntrySide = Str(e, "wireEntrySide"),
      wireEntrySideFront = Str(e, "wireEntrySideFront"),
      wireEntrySideSide = Str(e, "wireEntrySideSide"),
      wireEntrySideIsometric = Str(e, "wireEntrySideIsometric"),
      frontIsFaceView = Flag(e, "frontIsFaceView"),
      mountingType = Str(e, "mountingType"),
      termination = Str(e, "termination"),
      orientation = Str(e, "orientation"),
      color = Str(e, "color"),
      material = Str(e, "material"),
      voltageRating = Int(e, "voltageRating") is { } voltage ? voltage : null,
      currentRating = Num(e, "currentRating"),
      datasheet = Str(e, "datasheet"),
      price = Num(e, "price"),
      stock = Int(e, "stock") is { } stock ? stock : null,
    };
    var cloud = c;
    if (e.TryGetProperty("tags", out var tags) && tags.ValueKind == JsonValueKind.Array)
      cloud.tags = tags.EnumerateArray().Where(t => t.ValueKind == JsonValueKind.String).Select(t => t.GetString()!).ToList();
    if (e.TryGetProperty("pinConfiguration", out var pins) && pins.ValueKind == JsonValueKind.Array)
    {
      cloud.pinConfiguration = new();
      foreach (var item in pins.EnumerateArray())
      {
        // A single malformed pin rejects the whole connector, unlike row entries, which are
        // skipped.
        if (item.ValueKind != JsonValueKind.Object) return null;
        var pin = new CloudPin
        {
          id = Str(item, "id"),
          number = Str(item, "number") ?? "",
          name = Str(item, "name") ?? "",
          type = Str(item, "type") ?? "Signal",
          direction = Str(item, "direction") ?? "Bidirectional",
          description = Str(item, "description"),
          layoutRow = Int(item, "layoutRow"),
          layoutColumn = Int(item, "layoutColumn"),
          widthScale = Num(item, "widthScale") is { } width && width > 0 ? width : 1,
          heightScale = Num(item, "heightScale") is { } height && height > 0 ? height : 1,
        };
        if (item.TryGetProperty("imagePositions", out var positions) && positions.ValueKind == JsonValueKind.Object)
        {
          var parsed = new Dictionary<string, CloudPoint>();
          foreach (var property in positions.EnumerateObject())
            if (Point(property.Value) is { } point) parsed[property.Name] = point;
          if (parsed.Count > 0) pin.imagePositions = parsed;
        }
        cloud.pinConfiguration.Add(pin);
      }
    }
    // The timestamps are assigned after conversion, so they override whatever ToConnector
    // produced.
    var result = cloud.ToConnector();
    result.CreatedAt = Date(e, "createdAt");
    result.UpdatedAt = Date(e, "updatedAt");
    // Both min and max must be finite numbers; otherwise the operating temperature is left unset.
    if (e.TryGetProperty("operatingTemp", out var temp) && temp.ValueKind == JsonValueKind.Object &&
        Num(temp, "min") is { } min && Num(temp, "max") is { } max)
      result.OperatingTemp = new TemperatureRange { Min = min, Max = max, Unit = Str(temp, "unit") ?? "°C" };
    if (e.TryGetProperty("dimensions", out var dims) && dims.ValueKind == JsonValueKind.Object)
      result.Dimensions = new ConnectorDimensions
      {
        Length = Num(dims, "length"), Width = Num(dims, "width"), Height = Num(dims, "height"),
        PinLength = Num(dims, "pinLength"), Unit = Str(dims, "unit") ?? "mm",
      };
    if (e.TryGetProperty("rowConfigurations", out var rows) && rows.ValueKind == JsonValueKind.Array)
    {
      result.RowConfigurations = new();
      foreach (var item in rows.EnumerateArray())
      {
        // Non-object row entries are skipped rather than rejecting the connector.
        if (item.ValueKind != JsonValueKind.Object) continue;
        var row = new RowConfiguration
        {
          Id = Guid.TryParse(Str(item, "id"), out var rowId) ? rowId : Guid.NewGuid(),
          PinCount = Int(item, "pinCount") ?? 0,
          StartIndex = Int(item, "startIndex") ?? 0,
          Alignment = Enum.TryParse<RowAlignment>(Str(item, "alignment"), out var alignment) ? alignment : RowAlignment.Center,
        };
        if (item.TryGetProperty("gaps", out var gaps) && gaps.ValueKind == JsonValueKind.Array)
          foreach (var gap in gaps.EnumerateArray())
            if (gap.ValueKind == JsonValueKind.Number && gap.TryGetInt32(out var value)) row.Gaps.Add(value);
        result.RowConfigurations.Add(row);
      }
    }
    return result;
  }

  /// <summary>
  /// Accepts the array form [x, y] produced by the writer, or an object with lower- or upper-case x
  /// and y keys; any other shape yields null.
  /// </summary>
  private static CloudPoint? Point(JsonElement v)
  {
    if (v.ValueKind == JsonValueKind.Array && v.GetArrayLength() == 2 &&
        v[0].ValueKind == JsonValueKind.Number && v[1].ValueKind == JsonValueKind.Number)
      return new CloudPoint { x = v[0].GetDouble(), y = v[1].GetDouble() };
    if (v.ValueKind == JsonValueKind.Object && (Num(v, "x") ?? Num(v, "X")) is { } x && (Num(v, "y") ?? Num(v, "Y")) is { } y)
      return new CloudPoint { x = x, y = y };
    return null;
  }

  // ------------------------------------------------------- library import

  /// <summary>Adds recognised components and favourite bindings before one save operation.</summary>
  public static int ImportInto(ConnectorLibraryService library, string path, CancellationToken cancel = default)
  {
    // The existing ids are passed as known, so only unseen components come back; any validation
    // failure throws here, before the library is modified.
    var (added, inspection) = ReadNew(path, library.Connectors.Select(c => c.Id), cancel);
    foreach (var connector in added)
      library.Connectors.Add(connector);
    // Imported favourite ids are matched against every connector in the library, including ones
    // that already existed, and this set prevents the same connector from being added to the
    // favourites twice.
    var existingFavorites = library.FavoriteConnectors.Select(c => c.Id).ToHashSet();
    var changed = added.Count > 0;
    foreach (var connector in library.Connectors)
      if (inspection.Favorites.Contains(connector.Id) && existingFavorites.Add(connector.Id))
      {
        library.FavoriteConnectors.Add(connector);
        changed = true;
      }
    // Saves once, and only if components or favourites were added; the return value counts
    // components only.
    if (changed) library.Save();
    return added.Count;
  }

  /// <summary>Two streaming passes: validate completely, then add only genuinely new components.</summary>
  public static (List<Connector> Added, Inspection Inspection) ReadNew(
    string path, IEnumerable<Guid> known, CancellationToken cancel = default)
  {
    // The first pass validates the entire file without a callback, so a damaged line throws before
    // anything is collected.
    var inspection = Read(path, cancel: cancel);
    // Seeded with the known ids, so the second pass keeps only connectors whose ids were not
    // already present.
    var seen = known.ToHashSet();
    var added = new List<Connector>();
    Read(path, connector =>
    {
      if (seen.Add(connector.Id)) added.Add(connector);
    }, cancel);
    return (added, inspection);
  }

  private static void WriteString(Utf8JsonWriter w, string name, string? value)
  {
    // Null values are omitted entirely, and the reader then applies its defaults.
    if (value != null) w.WriteString(name, value);
  }

  private static void WriteNumber(Utf8JsonWriter w, string name, double? value)
  {
    // Null and non-finite values are omitted, because JSON cannot represent NaN or infinity.
    if (value is { } number && double.IsFinite(number)) w.WriteNumber(name, number);
  }

  private static void WriteImage(Utf8JsonWriter w, string name, byte[]? value)
  {
    // Null and empty arrays are both omitted, so both read back as null.
    if (value is { Length: > 0 }) w.WriteBase64String(name, value);
  }
}
