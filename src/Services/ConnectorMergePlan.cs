/*
 * Builds a merge of duplicate connector records that share a part number. Each record is
 * serialized to a JObject with one shared serializer. For every property outside the excluded set,
 * a value is taken from the keeper or from a reviewer's choice and written over a copy of the
 * keeper. Properties where the records disagree, or where the keeper has no value, become
 * ConnectorMergeField entries with one ConnectorMergeOption per record. Tags, CreatedAt,
 * PartNumber and Id are then set separately, and the JObject is read back into a Connector.
 * SameRevision lets callers confirm that the records have not changed since the plan was built.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// One selectable value for a field in the merge review.
/// </summary>
public sealed class ConnectorMergeOption
{
    public Guid Id { get; init; }
    public string Summary { get; init; } = "";
    public byte[]? ImageData { get; init; }
}

/// <summary>
/// A field offered for review: the selected entries disagree on it, or the keeper has no
/// value for it.
/// </summary>
public sealed class ConnectorMergeField
{
    /// <summary>The JSON property name.</summary>
    public string Key { get; init; } = "";
    public string Title { get; init; } = "";
    public IReadOnlyList<ConnectorMergeOption> Options { get; init; }
        = Array.Empty<ConnectorMergeOption>();
    public Guid SelectedId { get; init; }
    public bool IsConflict { get; init; }
}

public sealed class ConnectorMergeException : Exception
{
    public ConnectorMergeException(string message) : base(message) { }
}

/// <summary>
/// Consolidates duplicate library entries with the same part number into one surviving
/// entry. The reviewer picks which value survives for each field that differs.
/// </summary>
public sealed class ConnectorMergePlan
{
    /// <summary>
    /// Upper bound on the selection size, enforced by CanMerge.
    /// </summary>
    public const int MaxRecords = 100;

    /// <summary>
    /// Keys moved aside rather than blended. Tags are unioned into their own field.
    /// </summary>
    private static readonly HashSet<string> ExcludedKeys = new(StringComparer.Ordinal)
    {
        "Id", "CreatedAt", "UpdatedAt", "PartNumber", "Tags"
    };

    /// <summary>
    /// Enums become their names, so ToJson, SameRevision and the final read-back into Merged all
    /// use the same JSON shape.
    /// </summary>
    private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        Converters = { new StringEnumConverter() }
    });

    /// <summary>
    /// Display overrides for keys whose camel-case split would read poorly; every other key falls
    /// back to the regex in Title.
    /// </summary>
    private static readonly Dictionary<string, string> Titles = new(StringComparer.Ordinal)
    {
        ["ImageData"] = "Side artwork",
        ["FrontImageData"] = "Front artwork",
        ["SideImageData"] = "Top artwork",
        ["DefaultImageView"] = "Main view",
        ["IsometricImageData"] = "Isometric artwork",
        ["PinConfiguration"] = "Pin configuration",
        ["RowConfigurations"] = "Row layout",
        ["Positions"] = "Pin count",
        ["IsSealed"] = "Sealed",
        ["Source"] = "Source / provenance",
        ["UsePinDiagramOnSchematic"] = "Pin diagram on schematic"
    };

    public static bool SamePart(Connector a, Connector b) =>
        ConnectorLibraryDuplicates.SamePart(a, b);

    /// <summary>
    /// Needs two to MaxRecords records, all matching the first one's part, with no repeated id.
    /// Selecting the same record twice therefore fails the id count check.
    /// </summary>
    public static bool CanMerge(IReadOnlyList<Connector> records) =>
        records.Count >= 2 && records.Count <= MaxRecords &&
        records.All(r => SamePart(records[0], r)) &&
        records.Select(r => r.Id).Distinct().Count() == records.Count;

    public static JObject ToJson(Connector record) => JObject.FromObject(record, Serializer);

    /// <summary>
    /// True when two copies describe the same revision. Timestamps are excluded.
    /// </summary>
    public static bool SameRevision(Connector a, Connector b)
    {
        // Every property except the two timestamps takes part in the comparison, so any edit to
        // another field makes the copies differ.
        var left = ToJson(a);
        var right = ToJson(b);
        foreach (var key in new[] { "CreatedAt", "UpdatedAt" })
        {
            left.Remove(key);
            right.Remove(key);
        }
        return JToken.DeepEquals(left, right);
    }

    public IReadOnlyList<Connector> Originals { get; }
    public Guid KeeperId { get; }
    public Connector Merged { get; }

    /// <summary>The retired ids.</summary>
    public HashSet<Guid> RemovedIds =>
        Originals.Select(c => c.Id).Where(id => id != KeeperId).ToHashSet();

    /// <summary>Fields offered for review, in key order.</summary>
    public IReadOnlyList<ConnectorMergeField> Fields { get; }

    /// <summary>
    /// The keeper is <paramref name="keeperId"/>; its values come first, the other entries
    /// follow in order of their uppercase id string so the result is deterministic.
    /// </summary>
    public ConnectorMergePlan(
        IReadOnlyList<Connector> records,
        Guid keeperId,
        IReadOnlyDictionary<string, Guid>? choices = null)
    {
        // A keeper id that is not in the selection fails with the same message as an invalid
        // selection.
        var seed = records.FirstOrDefault(r => r.Id == keeperId);
        if (!CanMerge(records) || seed == null)
        {
            throw new ConnectorMergeException(
                $"Choose at least two entries with the same part number (up to {MaxRecords}).");
        }

        Originals = records.ToList();
        KeeperId = keeperId;
        // Maps a property name to the id of the record whose value should win for that property.
        choices ??= new Dictionary<string, Guid>();

        // The keeper comes first, so jsons[0] is always the keeper; the dropsValue test below
        // relies on that.
        var ordered = new List<Connector> { seed };
        ordered.AddRange(records.Where(r => r.Id != keeperId)
            .OrderBy(r => r.Id.ToString("D").ToUpperInvariant(), StringComparer.Ordinal));

        var jsons = ordered.Select(r => (r.Id, ToJson(r))).ToList();
        var merged = ToJson(seed);

        // The union of property names across all records, so a property present on only one copy
        // is still considered.
        var keys = jsons
            .SelectMany(v => v.Item2.Properties().Select(p => p.Name))
            .Where(k => !ExcludedKeys.Contains(k))
            .Distinct()
            .OrderBy(k => k, StringComparer.Ordinal)
            .ToList();

        var fields = new List<ConnectorMergeField>();

        foreach (var key in keys)
        {
            // Only records with a non-empty value remain, in keeper-first order, so candidates[0]
            // is the keeper whenever the keeper has a value.
            var candidates = jsons
                .Select(v => (v.Id, Value: v.Item2[key]))
                .Where(v => !IsEmpty(v.Value, key))
                .Select(v => (v.Id, v.Value))
                .ToList();

            // When every record is empty for this key, merged keeps the keeper's own value, such
            // as a zero pitch.
            if (candidates.Count == 0)
                continue;

            var first = candidates[0];
            // A choice is honored only if that record has a non-empty value here; otherwise the
            // first candidate wins. For example, a keeper with Pitch 0 and another record with
            // 2.54 yields 2.54.
            var chosen = choices.TryGetValue(key, out var c) && candidates.Any(v => v.Id == c)
                ? candidates.First(v => v.Id == c)
                : first;

            merged[key] = chosen.Value.DeepClone();

            // The comparison is against the first candidate, not the chosen one, so the conflict
            // flag does not depend on the reviewer's pick.
            bool differs = candidates.Any(v => !JToken.DeepEquals(v.Value, first.Value));
            // True when the keeper's value is empty, so a field is offered even when only one
            // record supplies a value.
            bool dropsValue = IsEmpty(jsons[0].Item2[key], key);
            if (!differs && !dropsValue)
                continue;

            // Keys ending in ImageData get decoded bytes for preview and a size summary instead of
            // the raw text.
            bool artwork = key.EndsWith("ImageData", StringComparison.Ordinal);
            fields.Add(new ConnectorMergeField
            {
                Key = key,
                Title = Title(key),
                Options = candidates.Select(v => new ConnectorMergeOption
                {
                    Id = v.Id,
                    Summary = Summary(v.Value, artwork),
                    ImageData = artwork ? DecodeBytes(v.Value) : null
                }).ToList(),
                SelectedId = chosen.Id,
                IsConflict = differs
            });
        }

        // Union of tags, case-insensitively deduplicated, original casing preserved.
        var tags = new List<string>();
        // Trimmed tags are deduplicated ignoring case, keeping the first spelling in keeper-first
        // order.
        var seenTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in ordered)
        {
            foreach (var tag in entry.Tags ?? new List<string>())
            {
                var trimmed = tag.Trim();
                if (trimmed.Length > 0 && seenTags.Add(trimmed))
                    tags.Add(trimmed);
            }
        }
        // An empty union is stored as null rather than as an empty list.
        merged["Tags"] = tags.Count > 0 ? JArray.FromObject(tags) : JValue.CreateNull();

        // Takes the earliest creation time of all records; UpdatedAt stays as the keeper's,
        // because merged started from the keeper.
        merged["CreatedAt"] = JToken.FromObject(ordered.Min(r => r.CreatedAt));
        merged["PartNumber"] = ConnectorLibraryDuplicates.CanonicalPartNumber(seed.PartNumber);
        merged["Id"] = JToken.FromObject(keeperId);

        // The id is set again on the built object after deserialization.
        Merged = merged.ToObject<Connector>(Serializer)
            ?? throw new ConnectorMergeException("The merged record could not be built.");
        Merged.Id = keeperId;
        Fields = fields;
    }

    /// <summary>
    /// Decodes a byte-array token, held either as raw bytes or as a Base64 string.
    /// </summary>
    private static byte[]? DecodeBytes(JToken value)
    {
        if (value.Type == JTokenType.Bytes)
            return (byte[])value;
        if (value.Type == JTokenType.String)
        {
            // Text that is not valid Base64 yields null instead of throwing, so Summary falls back
            // to a plain "Artwork" label.
            try { return Convert.FromBase64String((string)value!); }
            catch { return null; }
        }
        return null;
    }

    /// <summary>
    /// Null, blank text, empty arrays and objects, a "0" pin count, a zero pitch or row
    /// count and a default image scale of 1 all count as unset.
    /// </summary>
    private static bool IsEmpty(JToken? value, string key)
    {
        if (value == null || value.Type == JTokenType.Null || value.Type == JTokenType.Undefined)
            return true;
        switch (value.Type)
        {
            case JTokenType.String:
            {
                string text = (string?)value ?? "";
                if (string.IsNullOrWhiteSpace(text))
                    return true;
                // A zero pin count counts as unset only when it is stored as text.
                return key == "Positions" && text.Trim() == "0";
            }
            case JTokenType.Array:
                return !((JArray)value).HasValues;
            case JTokenType.Object:
                return !((JObject)value).HasValues;
            case JTokenType.Float:
            case JTokenType.Integer:
                // With DefaultImageScale at 1 on the keeper and 1.5 on another record, only 1.5 is
                // a candidate, so the merge takes 1.5 and offers the field.
                double number = (double)value;
                if (key == "Pitch" || key == "Rows")
                    return number == 0;
                return key == "DefaultImageScale" && Math.Abs(number - 1) < 1e-9;
            default:
                return false;
        }
    }

    /// <summary>
    /// Keys not in Titles are split at lower-to-upper boundaries: DefaultImageScale becomes
    /// "Default Image Scale".
    /// </summary>
    private static string Title(string key) =>
        Titles.TryGetValue(key, out var title) ? title : Regex.Replace(key, "([a-z0-9])([A-Z])", "$1 $2");

    private static string Summary(JToken value, bool artwork)
    {
        if (artwork)
        {
            var bytes = DecodeBytes(value);
            // Integer division with a floor of 1: 500 bytes shows as 1 KB, and 3000 bytes as 2 KB.
            return bytes != null ? $"Artwork ({Math.Max(1, bytes.Length / 1024)} KB)" : "Artwork";
        }
        if (value is JArray array)
        {
            // Each array item becomes a numbered line, summarized recursively.
            return string.Join("\n", array.Select((item, i) => $"{i + 1}. {Summary(item, false)}"));
        }
        if (value is JObject obj)
        {
            // Nested objects list their non-null properties except Id, sorted by name, with titled
            // labels.
            return string.Join(", ", obj.Properties()
                .Where(p => p.Name != "Id" && p.Value.Type != JTokenType.Null)
                .OrderBy(p => p.Name, StringComparer.Ordinal)
                .Select(p => $"{Title(p.Name)}: {Summary(p.Value, false)}"));
        }
        return value.Type == JTokenType.Null ? "" : value.ToString();
    }
}
