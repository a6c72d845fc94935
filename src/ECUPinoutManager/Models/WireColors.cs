using System;
using System.Collections.Generic;
using System.Linq;

namespace ECUPinoutManager.Models
{
    /// <summary>
    /// The wire colour codes offered in the WIRE COLOR dropdown, and the fill colours the Excel
    /// export paints for a code such as "BLK/WHT" (base colour, then stripe).
    /// </summary>
    public static class WireColors
    {
        private static readonly (string Code, string Name, string Hex)[] _colors =
        {
            ("BLK", "BLACK", "#000000"),
            ("WHT", "WHITE", "#FFFFFF"),
            ("RED", "RED", "#FF0000"),
            ("GRN", "GREEN", "#008000"),
            ("BLU", "BLUE", "#0000FF"),
            ("YEL", "YELLOW", "#FFFF00"),
            ("ORN", "ORANGE", "#FFA500"),
            ("BRN", "BROWN", "#8B4513"),
            ("GRY", "GRAY", "#808080"),
            ("VIO", "VIOLET", "#8F00FF"),
            ("PPL", "PURPLE", "#800080"),
            ("PNK", "PINK", "#FFC0CB"),
            ("TAN", "TAN", "#D2B48C"),
            ("LT GRN", "LIGHT GREEN", "#90EE90"),
            ("DK GRN", "DARK GREEN", "#006400"),
            ("LT BLU", "LIGHT BLUE", "#ADD8E6"),
            ("DK BLU", "DARK BLUE", "#00008B"),
        };

        /// <summary>Dropdown entries, in display order.</summary>
        public static List<string> Abbreviations { get; } = _colors.Select(c => c.Code).ToList();

        /// <summary>
        /// Hex fills for a wire colour: the part before the first '/' (or '-') is the base colour,
        /// the next part the stripe. Codes and full names are both read, in any case. An unknown
        /// base gives (null, null); an unknown or absent stripe gives a null second value.
        /// </summary>
        public static (string? PrimaryHex, string? SecondaryHex) GetStripeColors(string? wireColor)
        {
            if (string.IsNullOrWhiteSpace(wireColor)) return (null, null);
            var parts = wireColor.Split(new[] { '/', '-' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0) return (null, null);
            var primary = HexFor(parts[0]);
            if (primary == null) return (null, null);
            return (primary, parts.Length > 1 ? HexFor(parts[1]) : null);
        }

        private static string? HexFor(string token)
        {
            foreach (var c in _colors)
            {
                if (string.Equals(c.Code, token, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(c.Name, token, StringComparison.OrdinalIgnoreCase))
                    return c.Hex;
            }
            return null;
        }
    }
}
