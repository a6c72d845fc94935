using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Single source of truth for drawing a covering's stand-off boundaries in the editor
/// and the unrolled pattern, plus the coverings whose size is a physical diameter.
/// </summary>
public static class CoveringDimensions
{
    /// <summary>PDF points per inch.</summary>
    public const double PointsPerInch = 72.0;

    /// <summary>
    /// Coverings that hold the wire inside a tube of a given diameter — woven, expandable
    /// and spiral types whose size is the tube's inner or nominal diameter.
    /// </summary>
    public static bool UsesPhysicalDiameter(CoveringType type) => type switch
    {
        CoveringType.SplitLoom or CoveringType.Braided or CoveringType.Expandable => true,
        _ => false,
    };

    /// <summary>
    /// Diameter (drawing points) of the outer boundaries of one covering:
    /// <list type="bullet">
    /// <item><description>
    /// A covering with a readable size uses that nominal diameter, so the boundaries and
    /// the label always show the same inches.
    /// </description></item>
    /// <item><description>
    /// Otherwise the bundle's OD (or a single wire's OD when the bundle is unknown) is
    /// divided by the 0.8 fill ratio.
    /// </description></item>
    /// <item><description>
    /// Split loom without a size is drawn at the smallest standard size that holds the
    /// bundle, when there is one.
    /// </description></item>
    /// </list>
    /// </summary>
    public static double DiameterPoints(CoveringType type, string? size, double bundleDiameterMm)
    {
        // A label with a huge exponent can parse to infinity. Such a size falls through to the
        // bundle-based width.
        if (CoveringFitService.NominalInches(size) is double nominal && double.IsFinite(nominal))
            return nominal * PointsPerInch;

        // NaN, infinite, zero and negative bundle diameters are all replaced by one wire's OD.
        if (!double.IsFinite(bundleDiameterMm) || bundleDiameterMm <= 0)
            bundleDiameterMm = BundleDiameterService.WireOuterDiameterMm(null);
        var inches = bundleDiameterMm / 25.4;
        // CoveringFitService.MaxFill is 0.8. An 8 mm bundle is 0.315 in, which gives
        // 0.394 in.
        var inchesPerUnit = inches / CoveringFitService.MaxFill;
        // When no standard size holds the bundle, split loom keeps the divided width.
        if (type == CoveringType.SplitLoom
            && CoveringFitService.NominalInches(CoveringFitService.RecommendSize(inches)) is double next)
            inchesPerUnit = next;
        // A 0.5 in covering is 36 points wide.
        return inchesPerUnit * PointsPerInch;
    }
}
