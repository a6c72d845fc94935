using System;
using System.Collections.Generic;
using System.Globalization;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Wire lengths and their display. Drawing lengths are points, 72 to the inch.
/// </summary>
public static class LengthService
{
    public const double PointsPerInch = 72.0;

    private static double InchesPer(LengthUnit unit) => unit switch
    {
        LengthUnit.Feet => 12.0,
        LengthUnit.Centimeters => 1 / 2.54,
        LengthUnit.Millimeters => 1 / 25.4,
        _ => 1.0,
    };

    private static string Suffix(LengthUnit unit) => unit switch
    {
        LengthUnit.Feet => "ft",
        LengthUnit.Centimeters => "cm",
        LengthUnit.Millimeters => "mm",
        _ => "in",
    };

    /// <summary>A length in one unit expressed in another.</summary>
    public static double ConvertLength(double value, LengthUnit from, LengthUnit to)
        => from == to ? value : value * InchesPer(from) / InchesPer(to);

    /// <summary>A length already in <paramref name="unit"/>, with its unit: "12.5 in".</summary>
    public static string FormatLength(double value, LengthUnit unit, int decimals = 1)
        => value.ToString("F" + Math.Max(0, decimals), CultureInfo.CurrentCulture) + " " + Suffix(unit);

    /// <summary>A length in points shown in <paramref name="unit"/>.</summary>
    public static string FormatPoints(double points, LengthUnit unit)
        => FormatLength(points / PointsPerInch / InchesPer(unit), unit);

    /// <summary>
    /// The wire's length as routed, in points (waypoints, locked segments and insertion depths
    /// included), or null when the wire does not run between two ends or has no length.
    /// </summary>
    public static double? WireLengthPoints(FormboardWire wire)
    {
        bool startSet = wire.StartLooseEnd != null || wire.StartSplice != null || wire.StartNode != null;
        bool endSet = wire.EndLooseEnd != null || wire.EndSplice != null || wire.EndNode != null;
        if (wire.ZukenSource == null && !(startSet && endSet)) return null;
        double length = wire.CalculatedLength;
        return double.IsFinite(length) ? length : null;
    }

    /// <summary>
    /// Length in points of the stretch from point <paramref name="startIndex"/> to point
    /// <paramref name="endIndex"/> of a wire's path, measured the way the wire's total is:
    /// locked segments count their locked length and spline segments 1.15 times the chord.
    /// </summary>
    public static double MeasuredSpanLength(FormboardWire wire, IReadOnlyList<Point2D> points, int startIndex, int endIndex)
    {
        double total = 0;
        int last = Math.Min(endIndex, points.Count - 1);
        for (int i = Math.Max(0, startIndex); i < last; i++)
        {
            if (wire.SegmentLengthConstraints.TryGetValue(i, out double locked))
            {
                total += locked;
                continue;
            }
            double chord = points[i].DistanceTo(points[i + 1]);
            bool spline = wire.IsSpline || (wire.SegmentSplines.TryGetValue(i, out var s) && s);
            total += spline ? chord * 1.15 : chord;
        }
        return total;
    }
}
