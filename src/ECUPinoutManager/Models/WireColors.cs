using System;
using System.Collections.Generic;
using System.Linq;
using IxdeLor.Models;

namespace ECUPinoutManager.Models
{
    /// <summary>
    /// The wire colour codes offered in the WIRE COLOR dropdown, and the fill colours the Excel
    /// export paints for a code such as "BLK/WHT" (base colour, then stripe). Both come from the
    /// program's own colour codes (<see cref="WireColorCode"/>).
    /// </summary>
    public static class WireColors
    {
        /// <summary>Dropdown entries, in display order.</summary>
        public static List<string> Abbreviations { get; } = WireColorCode.PickerColors().Select(c => c.ThreeLetter).ToList();

        /// <summary>
        /// Hex fills for a wire colour: the part before the first '/' (or '-') is the base colour,
        /// the next part the stripe. Any code form WireColorCode reads is accepted. An unknown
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

        private static string? HexFor(string code) =>
            WireColorCode.Normalize(code) is { } letter ? "#" + WireColorCode.GetHexValue(letter) : null;
    }
}
