/*
 * Pins the diameter and length figures: single wire sizes read from gauge text, bundle size from
 * wire sizes, unit conversions, and the text shown for a length in a given unit.
 */
using System;
using System.Globalization;
using IxdeLor.Models;
using IxdeLor.Services;
using Xunit;

namespace IxdeLor.Tests.Core;

public class MeasureTests
{
    [Fact]
    public void WireAndBundleDiameters()
    {
        Assert.Equal(2.0, BundleDiameterService.WireOuterDiameterMm("18 AWG"));
        // A bare 18 is expected to give the same 2.0 mm as 18 AWG, and a null size falls back to
        // that same 2.0 mm.
        Assert.Equal(2.0, BundleDiameterService.WireOuterDiameterMm("18"));
        Assert.Equal(1.6, BundleDiameterService.WireOuterDiameterMm("0.5 mm²"));
        Assert.Equal(1.9, BundleDiameterService.WireOuterDiameterMm("0.75"), 6);
        Assert.Equal(2.0, BundleDiameterService.WireOuterDiameterMm(null));

        // Three 2 mm wires at 75 % fill: √(3·4 / 0.75) = 4 mm. One wire is its own size.
        Assert.Equal(4.0, BundleDiameterService.BundleDiameterMm(new[] { 2.0, 2.0, 2.0 }), 9);
        Assert.Equal(2.5, BundleDiameterService.BundleDiameterMm(new[] { 2.5 }));
        // An empty bundle measures 0 rather than failing on a division or a square root.
        Assert.Equal(0, BundleDiameterService.BundleDiameterMm(Array.Empty<double>()));
    }

    [Fact]
    public void LengthConversionsAndDisplay()
    {
        var culture = CultureInfo.CurrentCulture;
        // The invariant culture makes the expected strings use '.' as the decimal mark; the
        // finally block puts back the caller's culture, so later tests on the same thread don't
        // inherit this one.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            // 864 points is 864 / 72 = 12 in, which is 1.0 ft.
            Assert.Equal(12, LengthService.ConvertLength(1, LengthUnit.Feet, LengthUnit.Inches), 9);
            Assert.Equal(2.54, LengthService.ConvertLength(25.4, LengthUnit.Millimeters, LengthUnit.Centimeters), 9);
            // Drawing lengths are points, 72 to the inch.
            Assert.Equal("1.0 ft", LengthService.FormatPoints(864, LengthUnit.Feet));
            Assert.Equal("2.00 in", LengthService.FormatLength(2, LengthUnit.Inches, 2));
            // 6.35 mm is 6.35 / 25.4 = 0.25 in, while in millimetres the same value is rounded to
            // one decimal, giving 6.4.
            Assert.Equal("0.25 in", BundleDiameterService.Format(6.35, LengthUnit.Inches));
            Assert.Equal("6.4 mm", BundleDiameterService.Format(6.35, LengthUnit.Millimeters));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
