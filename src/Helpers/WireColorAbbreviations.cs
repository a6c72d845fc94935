using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IxdeLor.Models;

namespace IxdeLor.Helpers;

/// <summary>
/// Wire colour codes as printed on drawings: the three-letter ANSI/SAE form ("BLK/WHT") and the
/// Japanese OEM form ("B-W") used under the Toyota standard. Hex values carry no '#'.
/// </summary>
public static class WireColorAbbreviations
{
    /// <summary>The standard wire colours, in the library's default order.</summary>
    public static readonly IReadOnlyList<(string Name, string Hex, string Abbreviation)> Palette =
        WireColorEntry.DefaultColors.Select(c => (c.Name, c.HexColor, c.Abbreviation)).ToList();

    /// <summary>The Japanese OEM colour set with its letter codes.</summary>
    public static readonly IReadOnlyList<(string ColorName, string Hex, string JapaneseCode)> ToyotaPalette =
        new List<(string, string, string)>
        {
            ("Black", "000000", "B"),
            ("White", "FFFFFF", "W"),
            ("Red", "FF373B", "R"),
            ("Green", "33C758", "G"),
            ("Yellow", "FFCC00", "Y"),
            ("Brown", "996633", "BR"),
            ("Blue", "0088FF", "L"),
            ("Gray", "8E8E93", "GR"),
            ("Orange", "FF8D28", "O"),
            ("Pink", "FF66B2", "P"),
            ("Violet", "8000FF", "V"),
            ("Light Green", "90EE90", "LG"),
            ("Light Blue", "ADD8E6", "SB"),
        };

    /// <summary>
    /// The abbreviation of the palette colour nearest to a hex value ('#' optional), so shades
    /// that differ slightly share one code. Empty when the value is not a hex colour.
    /// </summary>
    public static string FindAbbreviation(string hex)
        => NearestEntry(hex) is { } entry ? entry.Abbreviation : string.Empty;

    /// <summary>Code for a wire drawn in hex colours, e.g. "#000000" + "#FFFFFF" gives "BLK/WHT".</summary>
    public static string FormatWireColor(string hex, string? stripeHex, ColorCodeStandard standard)
    {
        string baseName = NearestEntry(hex)?.Name ?? string.Empty;
        string? stripeName = string.IsNullOrWhiteSpace(stripeHex) ? null : NearestEntry(stripeHex)?.Name;
        return Format(baseName, stripeName, standard);
    }

    /// <summary>
    /// Code for a wire whose colours are stored by name ("Black"), by code ("BLK", "K") or as hex.
    /// Empty for an empty colour; an unknown name gives its first three letters.
    /// </summary>
    public static string FormatWireColorByName(string? colorName, string? stripeColorName, ColorCodeStandard standard)
    {
        if (string.IsNullOrWhiteSpace(colorName)) return string.Empty;
        string? stripe = string.IsNullOrWhiteSpace(stripeColorName)
                         || stripeColorName.Trim().Equals("None", StringComparison.OrdinalIgnoreCase)
            ? null : Canonical(stripeColorName.Trim());
        return Format(Canonical(colorName.Trim()), stripe, standard);
    }

    private static string Format(string baseName, string? stripeName, ColorCodeStandard standard)
    {
        if (baseName.Length == 0) return string.Empty;
        bool toyota = standard == ColorCodeStandard.Toyota;
        string code = Code(baseName, toyota);
        // A stripe the same as the base is not a stripe.
        if (stripeName == null || stripeName.Equals(baseName, StringComparison.OrdinalIgnoreCase))
            return code;
        return code + (toyota ? "-" : "/") + Code(stripeName, toyota);
    }

    private static string Code(string name, bool toyota)
    {
        if (toyota)
        {
            var jp = ToyotaPalette.FirstOrDefault(c => c.ColorName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (jp.JapaneseCode != null) return jp.JapaneseCode;
        }
        var entry = Palette.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (entry.Abbreviation != null) return entry.Abbreviation;
        return name.Length >= 3 ? name.Substring(0, 3).ToUpperInvariant() : name.ToUpperInvariant();
    }

    /// <summary>A palette name for a stored colour value, or the value itself when none matches.</summary>
    private static string Canonical(string value)
    {
        if (value.StartsWith('#'))
            return NearestEntry(value)?.Name ?? value;
        var byName = Palette.FirstOrDefault(c => c.Name.Equals(value, StringComparison.OrdinalIgnoreCase)
                                                 || c.Abbreviation.Equals(value, StringComparison.OrdinalIgnoreCase));
        if (byName.Name != null) return byName.Name;
        var jp = ToyotaPalette.FirstOrDefault(c => c.JapaneseCode.Equals(value, StringComparison.OrdinalIgnoreCase));
        if (jp.ColorName != null) return jp.ColorName;
        // Letter codes and aliases ("K", "GY", "Sky Blue") resolve through the shared decoder.
        var (decoded, _, stripe) = WireColorCode.Decode(value);
        if (stripe == null && Palette.Any(c => c.Name.Equals(decoded, StringComparison.OrdinalIgnoreCase)))
            return decoded;
        return value;
    }

    private static (string Name, string Hex, string Abbreviation)? NearestEntry(string? hex)
    {
        if (!TryParseHex(hex, out int r, out int g, out int b)) return null;
        (string, string, string)? best = null;
        double bestDistance = double.MaxValue;
        foreach (var entry in Palette)
        {
            if (!TryParseHex(entry.Hex, out int er, out int eg, out int eb)) continue;
            double d = Math.Pow(r - er, 2) + Math.Pow(g - eg, 2) + Math.Pow(b - eb, 2);
            if (d < bestDistance)
            {
                bestDistance = d;
                best = entry;
            }
        }
        return best;
    }

    private static bool TryParseHex(string? hex, out int r, out int g, out int b)
    {
        r = g = b = 0;
        var s = WireColorCatalog.Normalize(hex).TrimStart('#');
        // #AARRGGBB keeps its colour part.
        if (s.Length == 8) s = s.Substring(2);
        if (s.Length != 6 || !int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value))
            return false;
        r = (value >> 16) & 0xFF;
        g = (value >> 8) & 0xFF;
        b = value & 0xFF;
        return true;
    }
}
