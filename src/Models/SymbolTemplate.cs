using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace IxdeLor.Models
{
    /// <summary>
    /// A reusable symbol template: image data, pins placed relative to a chosen
    /// origin, and an optional relay recipe.
    /// </summary>
    public class SymbolTemplate
    {
        /// <summary>
        /// Every new instance gets a fresh id, so a copy built by constructing a new template keeps
        /// the same identity only if Id is assigned.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string PartNumber { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public SymbolType Category { get; set; } = SymbolType.RingTerminal;
        public byte[]? ImageData { get; set; }
        public double DisplayWidth { get; set; } = 60;
        public double DisplayHeight { get; set; } = 40;
        /// <summary>
        /// Pins are placed relative to this point, so moving the origin shifts where every pin sits
        /// on the symbol.
        /// </summary>
        public double OriginX { get; set; }
        public double OriginY { get; set; }
        public double Rotation { get; set; }
        public List<TemplatePin> Pins { get; set; } = new List<TemplatePin>();
        public RelayRecipe? RelayRecipe { get; set; }
    }

    /// <summary>
    /// Wire color codes used throughout the automotive industry for wire harnesses.
    /// Supports single colors (R, W) and striped wires (Y/R = yellow with red stripe).
    /// </summary>
    public static class WireColorCode
    {
        public record ColorInfo(string Name, string HexValue, string Letter, string ThreeLetter);

        /// <summary>
        /// The fallback switch in Resolve looks these up by letter, and AllColorCodes lists colors
        /// in this order.
        /// </summary>
        private static readonly List<ColorInfo> StandardColors = new()
        {
            new("Black", "000000", "K", "BLK"), new("Brown", "996633", "N", "BRN"),
            new("Red", "FF373B", "R", "RED"), new("Orange", "FF8D28", "O", "ORG"),
            new("Yellow", "FFCC00", "Y", "YEL"), new("Green", "33C758", "G", "GRN"),
            new("Blue", "0088FF", "L", "BLU"), new("Violet", "8000FF", "V", "VIO"),
            new("Gray", "8E8E93", "S", "GRY"), new("White", "FFFFFF", "W", "WHT"),
            new("Pink", "FF66B2", "P", "PNK"), new("Tan", "D2B48C", "T", "TAN"),
        };

        /// <summary>
        /// These are not in the lookup dictionaries; Resolve scans them after the dictionaries
        /// miss. The switch takes Light Blue by position, so reordering this list changes what "Sky
        /// Blue" resolves to.
        /// </summary>
        private static readonly List<ColorInfo> ExtraColors = new()
        {
            new("Light Green", "90EE90", "LG", "LGN"),
            new("Light Blue", "ADD8E6", "SB", "LBL"),
        };

        /// <summary>
        /// Case-insensitive, so "k", "blk" and "black" all resolve. ToDictionary throws on a
        /// duplicate key, so letters, three-letter codes and names must each be unique among the
        /// standard colors.
        /// </summary>
        private static readonly Dictionary<string, ColorInfo> ByLetter = StandardColors
            .ToDictionary(c => c.Letter, c => c, StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ColorInfo> ByThreeLetter = StandardColors
            .ToDictionary(c => c.ThreeLetter, c => c, StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ColorInfo> ByName = StandardColors
            .ToDictionary(c => c.Name, c => c, StringComparer.OrdinalIgnoreCase);

        /// <summary>Resolves any accepted code form (letter, 3-letter, name) to a full color.</summary>
        private static ColorInfo? Resolve(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            code = code.Trim();
            // Lookup order is letter, three-letter code, name, extras, then the aliases below; the
            // first match wins.
            if (ByLetter.TryGetValue(code, out var c)) return c;
            if (ByThreeLetter.TryGetValue(code, out c)) return c;
            if (ByName.TryGetValue(code, out c)) return c;
            // In the aliases "B" resolves to Black and "GR" to Gray, since Blue is "L" and Green
            // is "G" here.
            foreach (var extra in ExtraColors)
                if (code.Equals(extra.Letter, System.StringComparison.OrdinalIgnoreCase) ||
                    code.Equals(extra.ThreeLetter, System.StringComparison.OrdinalIgnoreCase) ||
                    code.Equals(extra.Name, System.StringComparison.OrdinalIgnoreCase))
                    return extra;
            // Box/table fallback strings ("B", "Sky Blue", "BN", "RD", ...).
            return code.ToUpperInvariant() switch
            {
                "B" => ByLetter["K"],
                "SKY BLUE" => ExtraColors[1],
                "BK" or "BLK" => ByLetter["K"],
                "BN" or "BR" => ByLetter["N"],
                "RD" => ByLetter["R"],
                "OR" or "OG" => ByLetter["O"],
                "YL" or "YW" => ByLetter["Y"],
                "GN" => ByLetter["G"],
                "BL" or "BU" => ByLetter["L"],
                "PU" or "VI" or "PUR" => ByLetter["V"],
                "GR" or "GY" => ByLetter["S"],
                "WH" or "WT" => ByLetter["W"],
                "PK" or "PI" or "PNK" => ByLetter["P"],
                "TN" => ByLetter["T"],
                _ => null
            };
        }

        public static (string ColorName, string HexValue, string? StripeHexValue) Decode(string code)
        {
            // Empty input shows as "Unknown" in gray with no stripe.
            if (string.IsNullOrWhiteSpace(code))
                return ("Unknown", "808080", null);

            code = code.Trim();

            // Stripe code: "YEL/RED" (Vision form) or "BRN-BLU" (legacy form).
            if (code.Contains('/') || code.Contains('-'))
            {
                // Split at most once, at the first '/' or '-': "Y/R/G" gives base "Y" and stripe
                // "R/G", which does not resolve.
                var parts = code.Split(new[] { '/', '-' }, 2);
                var baseInfo = Resolve(parts[0].Trim());
                var stripeInfo = Resolve(parts[1].Trim());
                // An unrecognized part keeps its own text as its name and gets gray 808080.
                // "YEL/RED" returns ("Yellow with Red Stripe", "FFCC00", "FF373B").
                var colorName = baseInfo?.Name ?? parts[0].Trim();
                var stripeColorName = stripeInfo?.Name ?? parts[1].Trim();
                var baseHex = baseInfo?.HexValue ?? "808080";
                var stripeHex = stripeInfo?.HexValue ?? "808080";
                return ($"{colorName} with {stripeColorName} Stripe", baseHex, stripeHex);
            }

            if (Resolve(code) is { } single)
                return (single.Name, single.HexValue, null);

            // Unknown - display the text itself.
            return (code, "808080", null);
        }

        /// <summary>
        /// Infers the Vision single-letter code from a color name like "Blue" or "Yellow with Red Stripe".
        /// </summary>
        public static string Encode(string colorName)
        {
            if (string.IsNullOrWhiteSpace(colorName)) return "";

            colorName = colorName.Trim();

            // "Base with Stripe Stripe" -> "X/Y"
            var withIdx = colorName.IndexOf(" with ", System.StringComparison.OrdinalIgnoreCase);
            // The index must be above zero, so a name that starts with " with " is treated as a
            // single color.
            if (withIdx > 0)
            {
                var baseName = colorName[..withIdx].Trim();
                // 6 is the length of " with " and 7 below is the length of " Stripe"; "Yellow with
                // Red Stripe" encodes to "Y/R".
                var stripeName = colorName[(withIdx + 6)..].Trim();

                // Remove " Stripe" suffix if present
                if (stripeName.EndsWith(" Stripe", System.StringComparison.OrdinalIgnoreCase))
                    stripeName = stripeName[..^7].Trim();

                // Find codes by exact name (case-insensitive), accepting 3-letter aliases too.
                var baseInfo = Resolve(baseName) ?? FindByName(baseName);
                var stripeInfo = Resolve(stripeName) ?? FindByName(stripeName);

                var baseCode = baseInfo?.Letter ?? baseName;
                var stripeCode = stripeInfo?.Letter ?? stripeName;

                return $"{baseCode}/{stripeCode}";
            }

            // Single color; unknown names pass through unchanged.
            return (Resolve(colorName) ?? FindByName(colorName))?.Letter ?? colorName;
        }

        private static ColorInfo? FindByName(string name) =>
            StandardColors.FirstOrDefault(c => c.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase));

        /// <summary>Returns the 1-character letter code for a color (K, R, W, ...).</summary>
        public static string GetLetterCode(string colorNameOrAbbrev) =>
            Resolve(colorNameOrAbbrev)?.Letter ?? colorNameOrAbbrev;

        /// <summary>Returns the 3-character code for a color (BLK, RED, WHT, ...).</summary>
        public static string GetThreeLetterCode(string colorNameOrAbbrev) =>
            Resolve(colorNameOrAbbrev)?.ThreeLetter ?? colorNameOrAbbrev;

        /// <summary>
        /// Unrecognized input gets the same gray that Decode uses.
        /// </summary>
        public static string GetHexValue(string colorNameOrAbbrev) =>
            Resolve(colorNameOrAbbrev)?.HexValue ?? "808080";

        public static string GetColorName(string abbrev) =>
            Resolve(abbrev)?.Name ?? abbrev;

        /// <summary>
        /// 12 single letters, then 12 x 11 = 132 base/stripe pairs, 144 codes in all. A color is
        /// never striped with itself, and the extras are left out.
        /// </summary>
        public static List<string> AllColorCodes()
        {
            var codes = new List<string>();

            // Single letters
            foreach (var c in StandardColors)
                codes.Add(c.Letter);

            // Striped combos (Vision form: BASE/STRIPE)
            foreach (var bodyCol in StandardColors)
                foreach (var stripeCol in StandardColors)
                    if (bodyCol.Letter != stripeCol.Letter)
                        codes.Add($"{bodyCol.Letter}/{stripeCol.Letter}");

            return codes;
        }

        /// <summary>
        /// The color palette offered by the wire color picker: the 12 standard
        /// colors plus the extras.
        /// </summary>
        public static List<ColorInfo> PickerColors()
        {
            // A new list on every call, so callers can change it without touching StandardColors;
            // it holds 14 entries.
            var colors = new List<ColorInfo>(StandardColors);
            colors.AddRange(ExtraColors);   // Light Green, Light Blue
            return colors;
        }

        /// <summary>
        /// Converts a single-letter / stripe (Vision form) wire color code into
        /// a normalized form. Accepts any code form; null if the code is unrecognized.
        /// </summary>
        public static string? Normalize(string? code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            // At most two parts, and each must resolve or the result is null. "BRN-BLU" gives
            // "N/L" and "y" gives "Y".
            var parts = code.Trim().Split(new[] { '/', '-' }, 2)
                           .Select(p => Resolve(p.Trim()))
                           .ToList();
            if (parts.Any(r => r == null))
                return null;
            return string.Join("/", parts.Select(r => r!.Letter));
        }

        /// <summary>
        /// Converts a color name/code to the Japanese wire color code (from Toyota palette).
        /// Supports single colors and stripes; null if any part is unrecognized.
        /// </summary>
        public static string? JapaneseCode(string? code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;

            var parts = code.Trim().Split(new[] { '/', '-' }, 2);
            var japaneseCodes = new List<string>();

            foreach (var part in parts)
            {
                var info = Resolve(part.Trim());
                // Any unrecognized part makes the whole result null rather than a partial code.
                if (info == null) return null;

                // Match on the canonical color name.
                var jpInfo = IxdeLor.Helpers.WireColorAbbreviations.ToyotaPalette
                    .FirstOrDefault(c => c.ColorName.Equals(info.Name, System.StringComparison.OrdinalIgnoreCase));
                // A palette color with no Japanese code also stops the conversion with null.
                if (jpInfo.JapaneseCode == null) return null;
                japaneseCodes.Add(jpInfo.JapaneseCode);
            }

            // Joined with '-', unlike the '/' used by Normalize and AnsiCode.
            return string.Join("-", japaneseCodes);
        }

        /// <summary>
        /// Converts a normalized (Vision) or legacy (BASE-STRIPE) color code to the
        /// ANSI/industry composite form ("BLK/BRN"; "BLK" for a single color).
        /// Null if unrecognized.
        /// </summary>
        public static string? AnsiCode(string? code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            // Splits the same way as Normalize: "K" gives "BLK" and "YEL-RED" gives "YEL/RED".
            var parts = code.Trim().Split(new[] { '/', '-' }, 2)
                           .Select(p => Resolve(p.Trim()))
                           .ToList();
            if (parts.Any(r => r == null))
                return null;
            return string.Join("/", parts.Select(r => r!.ThreeLetter));
        }

        /// <summary>All standard base colors (12 total).</summary>
        public static List<ColorInfo> AllStandardColors() => new(StandardColors);
    }
}
