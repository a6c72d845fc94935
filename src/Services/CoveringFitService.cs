using System.Linq;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>Checks whether a covering's inner diameter is large enough for the bundle.</summary>
public static class CoveringFitService
{
    /// <summary>
    /// Maximum fill ratio: the bundle may take up at most 80% of the covering's
    /// inner diameter.
    /// </summary>
    public const double MaxFill = 0.8;

    /// <summary>Coverings the user specifies by inner/nominal diameter.</summary>
    public static bool HasInnerDiameter(CoveringType type) => type switch
    {
        CoveringType.SplitLoom or CoveringType.Braided or CoveringType.Expandable
            or CoveringType.HeatShrink or CoveringType.Corrugated or CoveringType.PvcTubing => true,
        _ => false,
    };

    /// <summary>
    /// Parses a nominal size label ("0.25", "1", "1-1/2") to inches, or null when it cannot.
    /// </summary>
    public static double? NominalInches(string? size)
    {
        // Rejects zero and negative sizes, so a usable nominal is always positive and the fill
        // division below never divides by zero.
        return CoveringOffsetPresets.TryParseNumber(size, out var inches) && inches > 0
            ? inches
            : null;
    }

    /// <summary>The smallest standard size whose inner diameter holds the bundle, or null.</summary>
    public static string? RecommendSize(double bundleInches)
    {
        // Returns the first listed size that passes, so it is the smallest only when StandardSizes
        // is in ascending order. For example, a 0.2 in bundle needs a nominal of at least 0.25 in,
        // because 0.25 × 0.8 = 0.2.
        return WireCovering.StandardSizes.FirstOrDefault(s =>
            NominalInches(s) is double inches && inches * MaxFill >= bundleInches);
    }

    /// <summary>
    /// Reports whether the bundle fits the chosen size. <paramref name="size"/> may be blank
    /// or non-standard, in which case only the recommendation is returned.
    /// </summary>
    public static FitResult Evaluate(CoveringType type, string? size, double bundleMm, bool metric)
    {
        var bundleInches = BundleDiameterService.MmToInches(bundleMm);
        var bundleText = metric ? $"{bundleMm:F1} mm" : $"{bundleInches:F3} in";
        var recommended = RecommendSize(bundleInches);
        var recommendedText = recommended != null ? recommended + "\"" : "larger than the standard sizes";
        // The recommendation is worked out before this return so the result carries it even when
        // there is no message. Fits stays null here.
        if (bundleMm <= 0 || !HasInnerDiameter(type))
            return new FitResult { BundleInches = bundleInches, RecommendedSize = recommended, Message = "" };

        var nominal = NominalInches(size);
        // A blank or unreadable size gives a recommendation only, and Fits stays null.
        if (nominal is not double inches)
            return new FitResult
            {
                BundleInches = bundleInches, RecommendedSize = recommended,
                Message = $"Bundle ≈ {bundleText} — recommended size {recommendedText}"
            };

        // A 0.5" covering holds a bundle of up to 0.4".
        var fits = inches * MaxFill >= bundleInches;
        // Fill is a ratio of diameters, not areas. A 0.3 in bundle in a 0.5 in covering is 60%.
        var fill = bundleInches / inches * 100;
        var message = fits
            ? $"Bundle ≈ {bundleText} fits {size}\" ({fill:F0}% fill)"
            : $"Bundle ≈ {bundleText} is too large for {size}\" ({fill:F0}% fill, max {MaxFill * 100:F0}%) — use {recommendedText}";
        return new FitResult
        {
            Fits = fits, BundleInches = bundleInches, NominalInches = inches,
            RecommendedSize = recommended, Message = message
        };
    }

    /// <summary>Result of a fit check, including the recommended size.</summary>
    public sealed class FitResult
    {
        /// <summary>True when it fits, false when it does not, null when unknown.</summary>
        public bool? Fits { get; init; }
        public string Message { get; init; } = "";
        /// <summary>Smallest standard size whose inner diameter holds the bundle, if any.</summary>
        public string? RecommendedSize { get; init; }
        public double BundleInches { get; init; }
        public double? NominalInches { get; init; }
    }
}
