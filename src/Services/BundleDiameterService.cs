using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Outer diameters of wires and of the bundles they form, in millimetres. A bundle is taken as
/// round wires packed at 75 % fill: D = √(Σd² / 0.75).
/// </summary>
public static class BundleDiameterService
{
    private const double PackingFill = 0.75;
    private const double DefaultOuterDiameterMm = 2.0;   // 18 AWG thin-wall

    // Thin-wall (GXL / FLRY-B) outer diameters.
    private static readonly Dictionary<int, double> AwgOuterDiameterMm = new()
    {
        [30] = 0.9, [28] = 1.0, [26] = 1.1, [24] = 1.3, [22] = 1.5, [20] = 1.7, [18] = 2.0,
        [16] = 2.2, [14] = 2.5, [12] = 3.0, [10] = 3.6, [8] = 4.6, [6] = 5.8, [4] = 7.0,
        [2] = 8.4, [1] = 9.3, [0] = 10.5,
    };

    private static readonly (double Mm2, double OdMm)[] MetricOuterDiameterMm =
    {
        (0.13, 1.0), (0.22, 1.2), (0.35, 1.3), (0.5, 1.6), (0.75, 1.9), (1.0, 2.1), (1.5, 2.4),
        (2.5, 3.0), (4.0, 3.7), (6.0, 4.3), (10.0, 6.0), (16.0, 7.2), (25.0, 8.7), (35.0, 10.0),
        (50.0, 12.0),
    };

    /// <summary>
    /// Outer diameter for a gauge such as "18 AWG", "AWG-16", "0.5 mm²" or a bare "18"
    /// (AWG, for whole numbers up to 40) or "0.75" (mm²). Null, blank or unknown gauges give
    /// the 18 AWG diameter.
    /// </summary>
    public static double WireOuterDiameterMm(string? gauge)
    {
        if (string.IsNullOrWhiteSpace(gauge)) return DefaultOuterDiameterMm;
        string g = gauge.Trim();
        var number = Regex.Match(g, @"\d+(?:[.,]\d+)?");
        if (!number.Success) return DefaultOuterDiameterMm;
        double value = double.Parse(number.Value.Replace(',', '.'), CultureInfo.InvariantCulture);
        bool metric = g.Contains("mm", StringComparison.OrdinalIgnoreCase)
                      || (!g.Contains("AWG", StringComparison.OrdinalIgnoreCase)
                          && (value != Math.Floor(value) || value > 40));
        if (!metric)
        {
            if (g.Contains("/0")) return AwgOuterDiameterMm[0];
            int awg = (int)value;
            if (AwgOuterDiameterMm.TryGetValue(awg, out var od)) return od;
            // Odd gauges sit between their even neighbours.
            if (AwgOuterDiameterMm.TryGetValue(awg - 1, out var a) && AwgOuterDiameterMm.TryGetValue(awg + 1, out var b))
                return (a + b) / 2;
            return DefaultOuterDiameterMm;
        }
        // Metric sizes interpolate between the table's neighbours.
        if (value <= MetricOuterDiameterMm[0].Mm2) return MetricOuterDiameterMm[0].OdMm;
        for (int i = 1; i < MetricOuterDiameterMm.Length; i++)
        {
            var (hiArea, hiOd) = MetricOuterDiameterMm[i];
            if (value > hiArea) continue;
            var (loArea, loOd) = MetricOuterDiameterMm[i - 1];
            return loOd + (hiOd - loOd) * (value - loArea) / (hiArea - loArea);
        }
        return MetricOuterDiameterMm[^1].OdMm;
    }

    /// <summary>Bundle diameter of wires with these outer diameters; one wire is its own diameter, none is 0.</summary>
    public static double BundleDiameterMm(IEnumerable<double> outerDiametersMm)
    {
        var diameters = outerDiametersMm.Where(d => d > 0 && double.IsFinite(d)).ToList();
        if (diameters.Count == 0) return 0;
        if (diameters.Count == 1) return diameters[0];
        return Math.Sqrt(diameters.Sum(d => d * d) / PackingFill);
    }

    public static double BundleDiameterMm(IEnumerable<FormboardWire> wires)
        => BundleDiameterMm(wires.Select(w => WireOuterDiameterMm(w.Gauge)));

    /// <summary>
    /// The diameter a covering on segments [startSegment, endSegment) of a wire must hold: the
    /// thickest bundle the wire runs in along that stretch, at least the wire itself.
    /// </summary>
    public static double CoveringBundleDiameterMm(FormboardWire wire, IEnumerable<FormboardWire> allWires,
        IEnumerable<MergedWireSegment>? mergedSegments, int startSegment, int endSegment)
    {
        double result = WireOuterDiameterMm(wire.Gauge);
        if (mergedSegments == null) return result;
        var byId = new Dictionary<Guid, FormboardWire>();
        foreach (var w in allWires) byId.TryAdd(w.Id, w);
        foreach (var segment in mergedSegments)
        {
            if (!segment.SegmentIndices.TryGetValue(wire.Id, out int index)) continue;
            if (index < startSegment || index >= Math.Max(endSegment, startSegment + 1)) continue;
            var bundle = segment.WireIds.Select(id => byId.TryGetValue(id, out var w) ? w : null)
                .Where(w => w != null).Select(w => w!);
            result = Math.Max(result, BundleDiameterMm(bundle));
        }
        return result;
    }

    public static double MmToInches(double mm) => mm / 25.4;

    /// <summary>A diameter in the sheet's unit: "6.4 mm", "0.64 cm" or "0.25 in".</summary>
    public static string Format(double mm, LengthUnit unit) => unit switch
    {
        LengthUnit.Millimeters => mm.ToString("0.0", CultureInfo.CurrentCulture) + " mm",
        LengthUnit.Centimeters => (mm / 10).ToString("0.00", CultureInfo.CurrentCulture) + " cm",
        _ => MmToInches(mm).ToString("0.00", CultureInfo.CurrentCulture) + " in",
    };
}

/// <summary>Sizes a label sleeve for the wires under a point.</summary>
public static class BundleSizeEstimator
{
    /// <summary>Bundle diameter in inches of wires with these gauges.</summary>
    public static double EstimateBundleDia(IEnumerable<string> gauges)
        => BundleDiameterService.MmToInches(
            BundleDiameterService.BundleDiameterMm(gauges.Select(BundleDiameterService.WireOuterDiameterMm)));

    /// <summary>
    /// The smallest catalogue sleeve whose wire range holds the bundle, else the smallest that
    /// is large enough; null when none is.
    /// </summary>
    public static LabelCatalogPart? SuggestSleeve(IEnumerable<LabelCatalogPart> parts, double bundleDiaIn)
    {
        if (bundleDiaIn <= 0) return null;
        var sleeves = parts.Where(p => p.MaxWireDiaIn > 0).ToList();
        return sleeves.Where(p => p.MinWireDiaIn <= bundleDiaIn && bundleDiaIn <= p.MaxWireDiaIn)
                   .OrderBy(p => p.MaxWireDiaIn).FirstOrDefault()
               ?? sleeves.Where(p => p.MaxWireDiaIn >= bundleDiaIn).OrderBy(p => p.MaxWireDiaIn).FirstOrDefault();
    }
}
