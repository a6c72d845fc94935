/*
 * Describes one wire-marker stock part with sizes in inches, and builds the built-in catalog. Two
 * private factories fill in the fields shared by sleeves and by flag clips, and DefaultParts calls
 * them to make new objects on each read. The JsonIgnore properties are worked out from the stored
 * sizes each time they are read and are not saved.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace IxdeLor.Models
{
    /// <summary>
    /// A wire-marker stock part (heat-shrink sleeve or flag clip) in the label catalog. Sizes are in
    /// inches; the Effective sizes are the printable band in points (72 to the inch).
    /// </summary>
    public class LabelCatalogPart
    {
        /// <summary>
        /// Each new object gets a fresh Guid, and Clone keeps it, so a clone has the same Id as its
        /// source.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string PartNumber { get; set; } = "";
        public string Series { get; set; } = "";
        public string Family { get; set; } = "PermaSleeve";
        /// <summary>"Sleeve" or "Flag", matching BranchLabelStyle.BaseStyle.</summary>
        public string BaseStyle { get; set; } = "Sleeve";
        public string Printers { get; set; } = "";
        public string Description { get; set; } = "";
        public string Equivalents { get; set; } = "";
        public string Color { get; set; } = "White";
        public double LabelWidthIn { get; set; }
        public double LabelHeightIn { get; set; }
        /// <summary>0 = unset; the whole label is printable.</summary>
        public double PrintAreaWidthIn { get; set; }
        /// <summary>
        /// EffectiveHeightPts checks this for being above 0, so 0 or a negative value falls back to
        /// LabelHeightIn.
        /// </summary>
        public double PrintAreaHeightIn { get; set; }
        public double SleeveDiaIn { get; set; }
        public double MinWireDiaIn { get; set; }
        public double MaxWireDiaIn { get; set; }
        public string GaugeRange { get; set; } = "";
        public bool IsBuiltIn { get; set; }

        /// <summary>
        /// When Description is empty the part number is shown alone.
        /// </summary>
        [JsonIgnore]
        public string DisplayName => string.IsNullOrEmpty(Description) ? PartNumber : PartNumber + "  ·  " + Description;
        /// <summary>
        /// Example: a 1.0 in flag with a 0.9 in print width gives 0.9 × 72 = 64.8 pts, while a
        /// 0.125 in sleeve has no print width and uses its 0.196 in label width, giving 14.112 pts.
        /// </summary>
        [JsonIgnore]
        public double EffectiveWidthPts => (PrintAreaWidthIn > 0 ? PrintAreaWidthIn : LabelWidthIn) * 72.0;
        [JsonIgnore]
        public double EffectiveHeightPts => (PrintAreaHeightIn > 0 ? PrintAreaHeightIn : LabelHeightIn) * 72.0;

        /// <summary>
        /// Every member is a value type or a string, so the shallow copy shares nothing that can be
        /// changed in place.
        /// </summary>
        public LabelCatalogPart Clone() => (LabelCatalogPart)MemberwiseClone();

        /// <summary>
        /// The print-area sizes stay 0, so the whole face prints. Example: a dia of 0.250 gives π ×
        /// 0.25 / 2 = 0.3927, rounded to 0.393 in wide, and the height is fixed at 1 in.
        /// </summary>
        private static LabelCatalogPart Sleeve(string pn, double dia, double minWire, double maxWire, string gauges) => new()
        {
            PartNumber = pn,
            Series = "HX",
            Family = "PermaSleeve",
            BaseStyle = "Sleeve",
            Printers = "BBP33, i7100, BMP71",
            Description = $"Heat-shrink sleeve {dia:0.###}\" dia, white",
            SleeveDiaIn = dia,
            // The printable face of a flattened sleeve is half its circumference.
            LabelWidthIn = Math.Round(Math.PI * dia / 2, 3),
            LabelHeightIn = 1.0,
            MinWireDiaIn = minWire,
            MaxWireDiaIn = maxWire,
            GaugeRange = gauges,
            IsBuiltIn = true,
        };

        /// <summary>
        /// Every flag is given the same 0.1–0.5 in wire range whatever its size, and GaugeRange
        /// stays empty.
        /// </summary>
        private static LabelCatalogPart Flag(string pn, double w, double h, double printW, double printH) => new()
        {
            PartNumber = pn,
            Series = "Flag",
            Family = "Flag Clip",
            BaseStyle = "Flag",
            Printers = "BBP33, i7100, BMP71",
            Description = $"Flag clip label {w:0.###}\" × {h:0.###}\"",
            LabelWidthIn = w,
            LabelHeightIn = h,
            PrintAreaWidthIn = printW,
            PrintAreaHeightIn = printH,
            MinWireDiaIn = 0.1,
            MaxWireDiaIn = 0.5,
            IsBuiltIn = true,
        };

        /// <summary>The built-in seed parts; each read builds new objects.</summary>
        public static List<LabelCatalogPart> DefaultParts => new()
        {
            Sleeve("HX-125-1-WT", 0.125, 0.045, 0.11, "24–20 AWG"),
            Sleeve("HX-187-1-WT", 0.187, 0.065, 0.17, "22–16 AWG"),
            Sleeve("HX-250-1-WT", 0.250, 0.085, 0.23, "18–12 AWG"),
            Sleeve("HX-375-1-WT", 0.375, 0.125, 0.34, "14–8 AWG"),
            Sleeve("HX-500-1-WT", 0.500, 0.170, 0.46, "10–4 AWG"),
            Sleeve("HX-750-1-WT", 0.750, 0.250, 0.69, "bundles"),
            Sleeve("HX-1000-1-WT", 1.000, 0.330, 0.92, "bundles"),
            Flag("FLAG-100-050", 1.0, 0.5, 0.9, 0.4),
            Flag("FLAG-150-075", 1.5, 0.75, 1.35, 0.65),
        };
    }
}
