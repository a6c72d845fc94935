using System;
using System.Collections.Generic;
using System.Linq;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Helpers;

/// <summary>
/// The wire colours a user can pick: the stock colours plus those added or re-shaded in the
/// connector library. The library's name → hex map is cached until <see cref="Invalidate"/>.
/// Normalize, which needs no library, is in WireColorCatalog.Hex.cs.
/// </summary>
public static partial class WireColorCatalog
{
    private static Dictionary<string, string>? _libraryHex;
    private static List<string>? _libraryNames;

    /// <summary>Drops the cached library colours; the next lookup reads the library again.</summary>
    public static void Invalidate()
    {
        _libraryHex = null;
        _libraryNames = null;
    }

    private static void EnsureLoaded()
    {
        if (_libraryHex != null && _libraryNames != null) return;
        var hex = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();
        foreach (var entry in ConnectorLibraryService.Instance.WireColors.OrderBy(c => c.DisplayOrder))
        {
            // Striped entries describe a pair of colours, not one picker colour.
            if (entry.IsStriped || string.IsNullOrWhiteSpace(entry.Name)) continue;
            if (hex.ContainsKey(entry.Name)) continue;
            hex[entry.Name] = entry.HexColor;
            names.Add(entry.Name);
        }
        _libraryHex = hex;
        _libraryNames = names;
    }

    /// <summary>The library's shade of a colour name as "#RRGGBB", or null when the library has no such colour.</summary>
    public static string? LibraryHex(string? colorName)
    {
        if (string.IsNullOrWhiteSpace(colorName)) return null;
        EnsureLoaded();
        return _libraryHex!.TryGetValue(colorName.Trim(), out var hex) ? Normalize(hex) : null;
    }

    /// <summary>
    /// The shades a colour name ships with (library default, colour-code table and Japanese OEM
    /// set), as six hex digits. Empty for a name that is not a stock colour.
    /// </summary>
    public static List<string> StockHexes(string? colorName)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(colorName)) return result;
        void Add(string? hex)
        {
            var n = Normalize(hex).TrimStart('#');
            if (n.Length == 6 && !result.Contains(n, StringComparer.OrdinalIgnoreCase)) result.Add(n);
        }
        string name = colorName.Trim();
        foreach (var entry in WireColorAbbreviations.Palette.Where(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            Add(entry.Hex);
        foreach (var entry in WireColorAbbreviations.ToyotaPalette.Where(c => c.ColorName.Equals(name, StringComparison.OrdinalIgnoreCase)))
            Add(entry.Hex);
        foreach (var info in WireColorCode.PickerColors().Where(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            Add(info.HexValue);
        return result;
    }

    /// <summary>
    /// The owner's own shade of a built-in colour: the library's hex when it differs from both the
    /// built-in value and every stock shade of that name, else null.
    /// </summary>
    public static string? CustomisedHex(string colorName, string builtInHex)
    {
        var library = LibraryHex(colorName);
        if (library == null) return null;
        if (Normalize(library) == Normalize(builtInHex)) return null;
        if (StockHexes(colorName).Contains(library.TrimStart('#'), StringComparer.OrdinalIgnoreCase)) return null;
        return library;
    }

    /// <summary>
    /// Names for a colour menu: the library colours in display order, then the default and the
    /// wire's current colour when the library lacks them, so both can be shown and checked.
    /// </summary>
    public static List<string> PickerNames(string defaultName, string? currentColor)
    {
        EnsureLoaded();
        var names = new List<string>(_libraryNames!);
        if (names.Count == 0)
            names.AddRange(WireColorAbbreviations.Palette.Select(c => c.Name));
        if (!names.Contains(defaultName, StringComparer.OrdinalIgnoreCase))
            names.Add(defaultName);
        if (!string.IsNullOrWhiteSpace(currentColor) && !currentColor.StartsWith('#')
            && !names.Contains(currentColor, StringComparer.OrdinalIgnoreCase))
            names.Add(currentColor);
        return names;
    }
}
