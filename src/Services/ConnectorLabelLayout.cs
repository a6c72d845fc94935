using System.IO;
using Newtonsoft.Json;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// One label's placement: its offset from the connector's centre, plus the body's
/// half-extents at the moment that offset was chosen.
/// </summary>
public class LabelAnchor
{
    /// <summary>X offset from the connector centre.</summary>
    public double X { get; set; }
    /// <summary>Y offset from the connector centre.</summary>
    public double Y { get; set; }

    /// <summary>Body half-width the offset was chosen at; zero or less leaves X unscaled.</summary>
    public double RefHalfWidth { get; set; } = ConnectorLabelLayout.BuiltInHalfExtent;

    /// <summary>Body half-height the offset was chosen at; zero or less leaves Y unscaled.</summary>
    public double RefHalfHeight { get; set; } = ConnectorLabelLayout.BuiltInHalfExtent;

    /// <summary>
    /// A non-positive half-extent is replaced by 30, so a stored anchor always has a positive
    /// reference.
    /// </summary>
    public static LabelAnchor From(Size2D offset, double halfW, double halfH) => new()
    { X = offset.Width, Y = offset.Height, RefHalfWidth = halfW > 0 ? halfW : ConnectorLabelLayout.BuiltInHalfExtent, RefHalfHeight = halfH > 0 ? halfH : ConnectorLabelLayout.BuiltInHalfExtent };
}

/// <summary>
/// The user's default label placements, saved as JSON in the app folder.
/// </summary>
public class ConnectorLabelLayoutSettings
{
    /// <summary>
    /// Null means no captured default for that label; Pick then uses the built-in offset.
    /// </summary>
    public LabelAnchor Designator { get; set; }
    public LabelAnchor PartNumber { get; set; }
    public LabelAnchor Manufacturer { get; set; }

    /// <summary>Whether any label placement has been captured.</summary>
    [JsonIgnore] public bool HasLayout => Designator is not null || PartNumber is not null || Manufacturer is not null;

    private static string SettingsPath => Path.Combine(AppStorage.Root, "connector_label_layout.json");
    private static ConnectorLabelLayoutSettings? _current;

    /// <summary>
    /// Loaded from disk once; Save replaces the cached instance.
    /// </summary>
    public static ConnectorLabelLayoutSettings Current => _current ??= Load();

    /// <summary>
    /// A missing file, unreadable JSON or a JSON null all give empty settings, so every label uses
    /// its built-in offset.
    /// </summary>
    public static ConnectorLabelLayoutSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonConvert.DeserializeObject<ConnectorLabelLayoutSettings>(File.ReadAllText(SettingsPath)) ?? new();
        }
        catch { }
        return new();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        AtomicFile.WriteAllText(SettingsPath, JsonConvert.SerializeObject(this, Formatting.Indented));
        // Current now returns this instance.
        _current = this;
    }

    public void Clear()
    {
        // Only this instance changes; nothing is written until Save.
        Designator = null;
        PartNumber = null;
        Manufacturer = null;
    }
}

/// <summary>Default label offsets for form board connectors, rescaled to each body's size.</summary>
public static class ConnectorLabelLayout
{
    /// <summary>
    /// The three built-in offsets assume a body half-extent of 30.
    /// </summary>
    public static readonly Size2D BuiltInDesignator = new(0, -45);

    public static readonly Size2D BuiltInPartNumber = new(80, 12);

    public static readonly Size2D BuiltInManufacturer = new(80, -10);

    /// <summary>The body half-extent the built-in offsets were chosen at.</summary>
    public const double BuiltInHalfExtent = 30;

    /// <summary>Rescales one axis to a new body half-extent: an offset within the reference
    /// half-extent scales with the body, one beyond it keeps its distance past the body edge.</summary>
    public static double RescaleAxis(double value, double refHalf, double half)
    {
        // Example at refHalf 30, half 60: 20 becomes 40, 80 becomes 110 and −45 becomes −75. A
        // non-positive extent leaves the value unchanged.
        if (refHalf <= 0 || half <= 0) return value;
        double abs = Math.Abs(value);
        return abs <= refHalf ? value * (half / refHalf) : Math.Sign(value) * (half + (abs - refHalf));
    }

    /// <summary>Re-expresses a saved anchor for a body of the given half-extents.</summary>
    public static Size2D Rescale(LabelAnchor anchor, double halfW, double halfH) => new(
        RescaleAxis(anchor.X, anchor.RefHalfWidth, halfW),
        RescaleAxis(anchor.Y, anchor.RefHalfHeight, halfH));

    public static Size2D RescaleBuiltIn(Size2D builtIn, double halfW, double halfH) => new(
        RescaleAxis(builtIn.Width, BuiltInHalfExtent, halfW),
        RescaleAxis(builtIn.Height, BuiltInHalfExtent, halfH));

    /// <summary>Half-extents of the body's rendered footprint. Falls back to 45 times the node's
    /// image scale when nothing has been rendered yet.</summary>
    private static (double HalfW, double HalfH) BodyHalfExtents(FormboardNode node)
    {
        // The 0.01 floor keeps the fallback positive for a zero or negative scale. The fallback is
        // 45, not 30, so at scale 1 an unrendered body moves the built-in designator from −45 to
        // −60.
        double half = 45 * Math.Max(node.ImageScale, 0.01);
        return (node.RenderedHalfWidth > 0 ? node.RenderedHalfWidth : half,
            node.RenderedHalfHeight > 0 ? node.RenderedHalfHeight : half);
    }

    /// <summary>Picks a label's default: the user's own default, else the built-in anchor rescaled to the body.</summary>
    private static Size2D Pick(LabelAnchor? appDefault, Size2D builtIn, double halfW, double halfH) =>
        appDefault is null ? RescaleBuiltIn(builtIn, halfW, halfH) : Rescale(appDefault, halfW, halfH);

    /// <remarks>A connector's own default offsets win; otherwise the app default or built-in
    /// placement is rescaled to the body.</remarks>
    public static void ApplyDefaults(FormboardNode node, ConnectorLabelLayoutSettings? appDefault = null)
    {
        // The first call may load the settings file.
        appDefault ??= ConnectorLabelLayoutSettings.Current;
        var (halfW, halfH) = BodyHalfExtents(node);
        var c = node.Connector;
        // Each label falls back on its own. A connector offset wins outright, and a null connector
        // goes straight to the app default or built-in offset.
        node.DesignatorOffset = c?.DefaultDesignatorOffset ?? Pick(appDefault.Designator, BuiltInDesignator, halfW, halfH);
        node.PartNumberOffset = c?.DefaultPartNumberOffset ?? Pick(appDefault.PartNumber, BuiltInPartNumber, halfW, halfH);
        node.ManufacturerOffset = c?.DefaultManufacturerOffset ?? Pick(appDefault.Manufacturer, BuiltInManufacturer, halfW, halfH);
    }

    /// <summary>Applies the app defaults, deliberately ignoring any per-connector offset.</summary>
    public static void ApplyAppDefault(FormboardNode node, ConnectorLabelLayoutSettings? appDefault = null)
    {
        appDefault ??= ConnectorLabelLayoutSettings.Current;
        var (halfW, halfH) = BodyHalfExtents(node);
        node.DesignatorOffset = Pick(appDefault.Designator, BuiltInDesignator, halfW, halfH);
        node.PartNumberOffset = Pick(appDefault.PartNumber, BuiltInPartNumber, halfW, halfH);
        node.ManufacturerOffset = Pick(appDefault.Manufacturer, BuiltInManufacturer, halfW, halfH);
    }

    /// <summary>Saves the current layout as the default, recording the body size it was tuned at.</summary>
    public static void CaptureAsAppDefault(FormboardNode node, ConnectorLabelLayoutSettings settings)
    {
        // Records the half-extents used, so Rescale can map the offsets to other body sizes later.
        // These extents are always positive.
        var (halfW, halfH) = BodyHalfExtents(node);
        settings.Designator = LabelAnchor.From(node.DesignatorOffset, halfW, halfH);
        settings.PartNumber = LabelAnchor.From(node.PartNumberOffset, halfW, halfH);
        settings.Manufacturer = LabelAnchor.From(node.ManufacturerOffset, halfW, halfH);
    }

    /// <summary>Copies the three label offsets between nodes.</summary>
    public static void CopyOffsets(FormboardNode from, FormboardNode to)
    {
        // Copied raw, without rescaling, so bodies of different size keep the same absolute
        // offsets.
        to.DesignatorOffset = from.DesignatorOffset;
        to.PartNumberOffset = from.PartNumberOffset;
        to.ManufacturerOffset = from.ManufacturerOffset;
    }
}

/// <summary>Duplicate-part detection over the whole library, plus part-number folding and
/// search helpers.</summary>
public static class ConnectorLibraryDuplicates
{
    /// <summary>Maps each connector whose part key is shared with others to the size of its group.</summary>
    public static System.Collections.Generic.Dictionary<System.Guid, int> CountsById(System.Collections.Generic.IEnumerable<Connector> connectors)
    {
        var byPart = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<System.Guid>>();
        foreach (var c in connectors)
        {
            string key = PartKey(c.PartNumber);
            // An empty key (blank or "unknown") is never grouped.
            if (key.Length == 0) continue;
            // A set per key, so an Id listed twice counts once and cannot form a duplicate by
            // itself.
            if (!byPart.TryGetValue(key, out var ids)) byPart[key] = ids = new();
            ids.Add(c.Id);
        }
        var counts = new System.Collections.Generic.Dictionary<System.Guid, int>();
        foreach (var group in byPart.Values)
            if (group.Count >= 2)
                foreach (var id in group) counts[id] = group.Count;
        return counts;
    }

    /// <summary>True when both records resolve to the same part key.</summary>
    public static bool SamePart(Connector a, Connector b)
    {
        var key = PartKey(a.PartNumber);
        // Two empty keys never match.
        return key.Length > 0 && key == PartKey(b.PartNumber);
    }

    /// <summary>Distinct manufacturer names in the library, compared case-insensitively; the
    /// first spelling seen wins, in the order the records are given.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> Manufacturers(System.Collections.Generic.IEnumerable<Connector> records)
    {
        // Names are lowercased before they are added, so the default comparer is enough.
        var seen = new System.Collections.Generic.HashSet<string>();
        var result = new System.Collections.Generic.List<string>();
        foreach (var record in records)
        {
            string name = (record.Manufacturer ?? string.Empty).Trim();
            if (name.Length > 0 && seen.Add(name.ToLowerInvariant()))
                result.Add(name);
        }
        return result;
    }

    /// <summary>Trims and lowercases text (invariant culture) for comparison and search.</summary>
    public static string Normalize(string? value) => (value ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>The grouping identity for duplicate detection: case-insensitive and
    /// whitespace-insensitive, except that the placeholder <c>unknown</c> never matches.</summary>
    public static string PartKey(string? partNumber)
    {
        // Dashes are folded, then the text is trimmed and lowercased and all whitespace removed. "
        // AB – 12 " becomes "ab-12", and "UN KNOWN" becomes "unknown", which maps to empty.
        string key = string.Concat(Normalize(FoldDashes(partNumber)).Where(ch => !char.IsWhiteSpace(ch)));
        return key == "unknown" ? string.Empty : key;
    }

    /// <summary>
    /// Drops zero-width characters and folds dash variants to one ASCII hyphen.
    /// </summary>
    public static string FoldDashes(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var folded = new char[value.Length];
        int count = 0;
        foreach (char ch in value)
        {
            switch (ch)
            {
                // Zero-width characters and U+FEFF are dropped, so the result can be shorter than
                // the input.
                case '\u200B': case '\u200C': case '\u200D': case '\uFEFF': continue;
            }
            // The minus sign U+2212 is a math symbol, not dash punctuation, so it has to be named
            // explicitly.
            folded[count++] = ch is '−' or '﹣' or '－'
                || char.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.DashPunctuation ? '-' : ch;
        }
        return new string(folded, 0, count);
    }

    /// <summary>Folds dashes and trims, leaving the part number otherwise unchanged.</summary>
    public static string CanonicalPartNumber(string? value) => FoldDashes(value).Trim();

    /// <summary>Case-insensitive part-number search that treats dash variants as equal.</summary>
    public static bool PartNumberContains(string? partNumber, string? query) =>
        !string.IsNullOrEmpty(partNumber) && !string.IsNullOrEmpty(query)
        && FoldDashes(partNumber).Contains(FoldDashes(query), StringComparison.OrdinalIgnoreCase);
}
