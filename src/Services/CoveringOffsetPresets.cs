using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Editable presets of the Covering Tab's Start/End stand-off distances, plus the
/// optional default Start/End values (in inches) for the next added covering.
/// </summary>
public class CoveringOffsetPresets
{
    /// <summary>Preset stand-off distances in inches.</summary>
    public List<double> Inches { get; set; } = new() { 0.25, 0.5, 0.75, 1.0, 1.5, 2.0 };
    /// <summary>Preset stand-off distances in millimetres.</summary>
    public List<double> Millimeters { get; set; } = new() { 5, 10, 15, 20, 25, 50 };

    /// <summary>
    /// Start/End stand-off defaults, in inches, applied to a newly added covering.
    /// Null = no default (blank). Stored in inches regardless of the display unit.
    /// </summary>
    public double? DefaultStartInches { get; set; }
    public double? DefaultEndInches { get; set; }

    /// <summary>True when at least one default stand-off is configured.</summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool HasDefaultOffsets => DefaultStartInches.HasValue || DefaultEndInches.HasValue;

    /// <summary>
    /// Apply the configured Start/End defaults to a covering whose offsets are still
    /// zero (newly added). A covering that already carries an offset is left untouched
    /// so an edited covering keeps its distances.
    /// </summary>
    public void ApplyDefaultsTo(WireCovering covering, double pathLengthPx)
    {
        // Paths shorter than one pixel are skipped, which avoids a zero or tiny divisor.
        if (!HasDefaultOffsets || pathLengthPx < 1) return;
        // Defaults are applied only when both offsets are still zero.
        if (covering.StartOffset > 0 || covering.EndOffset > 0) return;
        if (DefaultStartInches is double s)
            covering.StartOffset = Math.Clamp(s * 72.0 / pathLengthPx, 0.0, 0.5);
        if (DefaultEndInches is double e)
            covering.EndOffset = Math.Clamp(e * 72.0 / pathLengthPx, 0.0, 0.5);
    }

    private static string SettingsPath => Path.Combine(AppStorage.Root, "covering_offset_presets.json");

    private static CoveringOffsetPresets? _current;
    /// <summary>
    /// The file is loaded on first access. After that, Save replaces the cached instance.
    /// </summary>
    public static CoveringOffsetPresets Current => _current ??= Load();

    public static CoveringOffsetPresets Load()
    {
        // Any read or parse failure, or a file holding JSON null, falls back to the built-in
        // presets.
        try
        {
            if (File.Exists(SettingsPath))
                return Newtonsoft.Json.JsonConvert.DeserializeObject<CoveringOffsetPresets>(File.ReadAllText(SettingsPath))
                       ?? new CoveringOffsetPresets();
        }
        catch { }
        return new CoveringOffsetPresets();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        AtomicFile.WriteAllText(SettingsPath, Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented));
        _current = this;
    }

    public List<double> ValuesFor(bool metric) => metric ? Millimeters : Inches;

    /// <summary>Adds a value (ignored when it is already present). Returns true when added.</summary>
    public bool Add(double value, bool metric)
    {
        // Zero is accepted, but negative, NaN and infinite values are rejected.
        if (value < 0 || double.IsNaN(value) || double.IsInfinity(value)) return false;
        var list = ValuesFor(metric);
        // Values within 1e-6 count as duplicates.
        if (list.Any(v => Math.Abs(v - value) < 0.000001)) return false;
        list.Add(value);
        list.Sort();
        return true;
    }

    /// <summary>
    /// Replaces the whole list. Unreadable entries are dropped, and empty text clears the list.
    /// </summary>
    public void SetFromText(string text, bool metric)
    {
        var parsed = ParseList(text);
        var list = ValuesFor(metric);
        list.Clear();
        list.AddRange(parsed);
    }

    public static List<double> ParseList(string text)
    {
        // Space and comma both separate entries. So "1 1/2" yields 1 and 0.5, and "1,5" yields 1
        // and 5.
        var values = (text ?? "")
            .Split(new[] { ',', ';', ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => TryParseNumber(t, out var v) ? v : double.NaN)
            .Where(v => !double.IsNaN(v) && v >= 0)
            .ToList();
        // Distinct here uses exact equality, unlike the tolerance in Add.
        return values.Distinct().OrderBy(v => v).ToList();
    }

    public static string FormatList(IEnumerable<double> values) =>
        string.Join(", ", values.Select(FormatNumber));

    /// <summary>
    /// Uses at most three decimals and no trailing zeros: 1.0 becomes "1" and 0.3333 becomes
    /// "0.333".
    /// </summary>
    public static string FormatNumber(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Lenient number parser: accepts 1.5, 1,5, 1 1/2 and 1/4, with an optional
    /// in/mm/"/% suffix (stripped — the unit is chosen by the mm/in toggle).
    /// </summary>
    public static bool TryParseNumber(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Lower-casing first lets "IN" and "MM" be stripped too. The units are removed wherever
        // they appear, not only as a suffix.
        var s = text.Trim().ToLowerInvariant()
            .Replace("in", "").Replace("mm", "").Replace("\"", "").Replace("%", "").Trim();
        if (s.Length == 0) return false;

        // Fraction, optionally with a leading whole number: "1 1/2" or "1/4"
        var frac = Regex.Match(s, @"^(?:(\d+)(?=[\s-]))?[\s-]*(\d+)/(\d+)$");
        if (frac.Success)
        {
            double whole = frac.Groups[1].Success ? double.Parse(frac.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
            double num = double.Parse(frac.Groups[2].Value, CultureInfo.InvariantCulture);
            double den = double.Parse(frac.Groups[3].Value, CultureInfo.InvariantCulture);
            // "1/0" is rejected.
            if (den <= 0) return false;
            value = whole + num / den;
            return true;
        }
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;
        // NumberStyles.Float has no thousands separator, so "1,5" fails the line above and is read
        // here as 1.5.
        if (double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;
        return false;
    }
}
