using System;
using System.Collections.Generic;
using System.Linq;
using IxdeLor.Models;

namespace IxdeLor.Models
{
    /// <summary>
    /// Represents a wire color as it appears on a specific drawing.
    /// Supports striped wires with a base color and secondary stripe color.
    /// </summary>
    public class WireColorEntry
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string HexColor { get; set; } = string.Empty;
        public string Abbreviation { get; set; } = string.Empty;
        public int DisplayOrder { get; set; }

        /// <summary>
        /// Whether this is a striped wire (has a secondary stripe color).
        /// </summary>
        public bool IsStriped { get; set; }

        /// <summary>
        /// Secondary stripe color hex (only used when IsStriped = true).
        /// Example: White stripe on Black wire = StripeHexColor = "FFFFFF"
        /// </summary>
        public string? StripeHexColor { get; set; }

        /// <summary>
        /// Secondary stripe color abbreviation (only used when IsStriped = true).
        /// Example: "WHT" for white stripe
        /// </summary>
        public string? StripeAbbreviation { get; set; }

        /// <summary>
        /// Full abbreviation for display, including stripe if applicable.
        /// Example: "BLK/WHT" for Black with White stripe
        /// </summary>
        public string FullAbbreviation => IsStriped && !string.IsNullOrEmpty(StripeAbbreviation)
            ? $"{Abbreviation}/{StripeAbbreviation}"
            : Abbreviation;

        /// <summary>
        /// Full name for display, including stripe if applicable.
        /// Example: "Black with White Stripe"
        /// </summary>
        public string FullName => IsStriped && !string.IsNullOrEmpty(StripeAbbreviation)
            ? $"{Name} with {GetColorNameFromAbbreviation(StripeAbbreviation)} Stripe"
            : Name;

        /// <summary>
        /// Creates a striped wire color entry.
        /// </summary>
        public static WireColorEntry CreateStriped(string baseColor, string stripeColor, int order)
        {
            // Unknown codes are kept as typed for Name and Abbreviation, with 000000 for the base
            // and FFFFFF for the stripe. Example: "RED" and "blk" give Red, FF373B, with stripe
            // BLK 000000.
            var baseEntry = GetBaseColorByAbbreviation(baseColor);
            var stripeEntry = GetBaseColorByAbbreviation(stripeColor);

            return new WireColorEntry
            {
                Name = baseEntry?.Name ?? baseColor,
                HexColor = baseEntry?.HexColor ?? "000000",
                Abbreviation = baseEntry?.Abbreviation ?? baseColor,
                IsStriped = true,
                StripeHexColor = stripeEntry?.HexColor ?? "FFFFFF",
                StripeAbbreviation = stripeEntry?.Abbreviation ?? stripeColor,
                DisplayOrder = order
            };
        }

        /// <summary>
        /// Parses a color code string (e.g., "BLK/WHT") into a WireColorEntry.
        /// </summary>
        public static WireColorEntry? ParseColorCode(string colorCode, int order = 0)
        {
            // Checks run in a fixed order: slash form, "Stripe" text, WireColorCode.Decode, base
            // table, then a gray fallback. A null or empty code returns null.
            if (string.IsNullOrEmpty(colorCode)) return null;

            // Check for striped format: "BLK/WHT" or "RED/BLK"
            if (colorCode.Contains('/'))
            {
                // Only exactly two parts count as striped, so "A/B/C" falls through and is handled
                // as one whole code. Parts are trimmed, so "BLK / WHT" works.
                var parts = colorCode.Split('/');
                if (parts.Length == 2)
                {
                    return CreateStriped(parts[0].Trim(), parts[1].Trim(), order);
                }
            }

            // Check for "with X Stripe" format
            if (colorCode.Contains("Stripe", StringComparison.OrdinalIgnoreCase))
            {
                // Names are tried longest first, so a longer name wins if another is its prefix.
                // Text must follow the name: "Red Stripe" leaves "Red", matches nothing here and
                // falls through.
                var cleaned = colorCode.Replace("Stripe", "", StringComparison.OrdinalIgnoreCase).Trim();
                // Try to match against known colors
                foreach (var color in BaseColors.Select(c => c.Name).OrderByDescending(n => n.Length))
                {
                    if (cleaned.StartsWith(color, StringComparison.OrdinalIgnoreCase) && 
                        cleaned.Length > color.Length)
                    {
                        var stripeColor = cleaned.Substring(color.Length).Trim();
                        if (stripeColor.StartsWith("with ", StringComparison.OrdinalIgnoreCase))
                            stripeColor = stripeColor.Substring(5).Trim();
                        var stripeAbbrev = GetBaseColorByName(stripeColor)?.Abbreviation ?? stripeColor;
                        return CreateStriped(GetBaseColorByName(color)!.Abbreviation, stripeAbbrev, order);
                    }
                }
            }

            // Non-striped: look up in WireColorCode for hex
            var (name, hex, _) = WireColorCode.Decode(colorCode);
            // Decode's answer is used unless it echoes the input with hex 808080, which this
            // method takes as not recognised.
            if (name != colorCode || hex != "808080")
            {
                return new WireColorEntry
                {
                    Name = name,
                    HexColor = hex,
                    Abbreviation = WireColorCode.GetThreeLetterCode(colorCode),
                    DisplayOrder = order
                };
            }

            // Try base color match (by abbreviation OR name)
            var baseMatch = GetBaseColorByAbbreviation(colorCode) ?? GetBaseColorByName(colorCode);
            // Abbreviation lookup, aliases included, runs before name lookup. A code reaching the
            // fallback keeps its text as Name and gets gray 808080, with its first three
            // characters upper-cased as Abbreviation ("abcd" → "ABC").
            if (baseMatch != null)
            {
                return new WireColorEntry
                {
                    Name = baseMatch.Name,
                    HexColor = baseMatch.HexColor,
                    Abbreviation = baseMatch.Abbreviation,
                    DisplayOrder = order
                };
            }

            // Unknown color - keep original, generate abbreviation
            return new WireColorEntry
            {
                Name = colorCode,
                HexColor = "808080",
                Abbreviation = colorCode.Length <= 3 ? colorCode.ToUpper() : colorCode.Substring(0, 3).ToUpper(),
                DisplayOrder = order
            };
        }

        /// <summary>
        /// Legacy abbreviation aliases: maps 1-2 letter abbreviations to canonical names.
        /// </summary>
        private static readonly Dictionary<string, string> AbbreviationAliases = 
            new(StringComparer.OrdinalIgnoreCase)
            {
                { "K", "BLK" }, { "W", "WHT" }, { "R", "RED" }, { "G", "GRN" },
                { "L", "BLU" }, { "Y", "YEL" }, { "O", "ORG" }, { "P", "PNK" },
                { "N", "BRN" }, { "S", "GRY" }, { "V", "VIO" }, { "T", "TAN" },
                { "LG", "LGN" }, { "DG", "GRY" }, { "GR", "GRY" }, { "PUR", "VIO" }
            };

        /// <summary>
        /// Matches case-insensitively against three-letter abbreviations, then through the alias
        /// table, e.g. "k" → BLK → Black and "DG" → GRY → Gray. Returns null when nothing matches.
        /// The argument must be non-null because ToUpperInvariant is called on it.
        /// </summary>
        private static WireColorEntry? GetBaseColorByAbbreviation(string abbrev)
        {
            var upper = abbrev.ToUpperInvariant();
            return BaseColors.FirstOrDefault(c => 
                c.Abbreviation.Equals(upper, StringComparison.OrdinalIgnoreCase) ||
                (AbbreviationAliases.TryGetValue(upper, out var alias) && 
                 c.Abbreviation.Equals(alias, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// A whole-name, case-insensitive match: "light blue" finds Light Blue, but "LightBlue"
        /// does not.
        /// </summary>
        private static WireColorEntry? GetBaseColorByName(string name)
        {
            return BaseColors.FirstOrDefault(c => 
                c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Falls back to the abbreviation itself, so FullName shows "with XYZ Stripe" for an
        /// unknown stripe code.
        /// </summary>
        private static string GetColorNameFromAbbreviation(string abbrev)
        {
            return GetBaseColorByAbbreviation(abbrev)?.Name ?? abbrev;
        }

        /// <summary>
        /// Default colors for a new drawing (industry standard wire colors).
        /// </summary>
        public static List<WireColorEntry> DefaultColors =>
            BaseColors.Select((c, i) => new WireColorEntry
            {
                Name = c.Name,
                HexColor = c.HexColor,
                Abbreviation = c.Abbreviation,
                DisplayOrder = i
            }).ToList();

        /// <summary>
        /// Builds an abbreviation lookup keyed by hex color value.
        /// </summary>
        public static Dictionary<string, string> DefaultAbbreviationMap =>
            BaseColors.ToDictionary(c => c.HexColor, c => c.Abbreviation, 
                StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// List order sets DisplayOrder in DefaultColors. Hex values have no '#' and must stay
        /// unique, because DefaultAbbreviationMap uses ToDictionary, which throws on a duplicate
        /// key.
        /// </summary>
        private static readonly List<WireColorEntry> BaseColors = new()
        {
            new() { Name = "Black", HexColor = "000000", Abbreviation = "BLK" },
            new() { Name = "Brown", HexColor = "996633", Abbreviation = "BRN" },
            new() { Name = "Red", HexColor = "FF373B", Abbreviation = "RED" },
            new() { Name = "Orange", HexColor = "FF8D28", Abbreviation = "ORG" },
            new() { Name = "Yellow", HexColor = "FFCC00", Abbreviation = "YEL" },
            new() { Name = "Green", HexColor = "33C758", Abbreviation = "GRN" },
            new() { Name = "Blue", HexColor = "0088FF", Abbreviation = "BLU" },
            new() { Name = "Violet", HexColor = "8000FF", Abbreviation = "VIO" },
            new() { Name = "Gray", HexColor = "8E8E93", Abbreviation = "GRY" },
            new() { Name = "White", HexColor = "FFFFFF", Abbreviation = "WHT" },
            new() { Name = "Pink", HexColor = "FF66B2", Abbreviation = "PNK" },
            new() { Name = "Tan", HexColor = "D2B48C", Abbreviation = "TAN" },
            new() { Name = "Silver", HexColor = "C0C0C0", Abbreviation = "SLV" },
            new() { Name = "Light Blue", HexColor = "ADD8E6", Abbreviation = "LBL" },
            new() { Name = "Light Green", HexColor = "90EE90", Abbreviation = "LGN" },
            new() { Name = "Gold", HexColor = "FFD700", Abbreviation = "GLD" },
            new() { Name = "Teal", HexColor = "008080", Abbreviation = "TEA" },
            new() { Name = "Navy", HexColor = "000080", Abbreviation = "NVY" },
        };
    }
}
