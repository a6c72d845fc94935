/*
 * Checks the wire-colour abbreviation helpers. Every palette entry must give the same code whether
 * it is looked up by hex, formatted from a '#'-prefixed hex, or formatted from its name or its own
 * code. Further cases pin down how stripes join under each standard, how off-white resolves, how
 * case-insensitive names and single-letter codes decode, and that blank or unknown input gives
 * empty text. The last case parses a 'base with stripe' phrase into a colour entry.
 */
using IxdeLor.Helpers;
using IxdeLor.Models;
using Xunit;

namespace IxdeLor.Tests.Core;

public class WireColorTests
{
    [Fact]
    public void EveryPaletteColour_RoundTripsThroughHexNameAndCode()
    {
        // Each palette tuple is (name, hex without '#', abbreviation). A null or empty stripe must
        // leave just the base code, and the name and code forms must agree under the three
        // standards tried.
        foreach (var (name, hex, abbreviation) in WireColorAbbreviations.Palette)
        {
            Assert.Equal(abbreviation, WireColorAbbreviations.FindAbbreviation(hex));
            // FindAbbreviation is given the bare hex while FormatWireColor is given the '#' form,
            // so both spellings must resolve to the same entry.
            Assert.Equal(abbreviation, WireColorAbbreviations.FormatWireColor("#" + hex, null, ColorCodeStandard.ANSI_NEMA));
            Assert.Equal(abbreviation, WireColorAbbreviations.FormatWireColorByName(name, "", ColorCodeStandard.Vision));
            // Passing the abbreviation itself as the name checks that codes decode back to
            // themselves.
            Assert.Equal(abbreviation, WireColorAbbreviations.FormatWireColorByName(abbreviation, null, ColorCodeStandard.SAE));
        }
        // Every Japanese OEM colour is one the shared decoder knows, so codes convert both ways.
        foreach (var (name, _, code) in WireColorAbbreviations.ToyotaPalette)
            Assert.Equal(code, WireColorCode.JapaneseCode(name));
    }

    [Fact]
    public void Stripes_NearShades_AndStandards()
    {
        // The standard chooses the layout. ANSI/NEMA and Vision join three-letter codes with '/',
        // while Toyota joins one-letter codes with '-'.
        Assert.Equal("YEL/RED", WireColorAbbreviations.FormatWireColorByName("Yellow", "Red", ColorCodeStandard.ANSI_NEMA));
        Assert.Equal("Y-R", WireColorAbbreviations.FormatWireColorByName("Yellow", "Red", ColorCodeStandard.Toyota));
        // An off-white stripe is expected to resolve to WHT, the same code that pure white gets.
        Assert.Equal("BLK/WHT", WireColorAbbreviations.FormatWireColor("#000000", "#F2F2F2", ColorCodeStandard.Vision));
        Assert.Equal("B-W", WireColorAbbreviations.FormatWireColor("#000000", "#FFFFFF", ColorCodeStandard.Toyota));
        // A stripe the same as its base, or "None", is no stripe; letter codes decode.
        Assert.Equal("RED", WireColorAbbreviations.FormatWireColorByName("red", "RED", ColorCodeStandard.ANSI_NEMA));
        // 'G' is read as the letter code for green, and a 'None' stripe is dropped.
        Assert.Equal("GRN", WireColorAbbreviations.FormatWireColorByName("G", "None", ColorCodeStandard.ANSI_NEMA));
        Assert.Equal("WHT", WireColorAbbreviations.FindAbbreviation("f2f2f2"));
        // Text that is neither hex nor a colour name yields an empty string rather than an
        // exception.
        Assert.Equal("", WireColorAbbreviations.FindAbbreviation("not a colour"));
        Assert.Equal("", WireColorAbbreviations.FormatWireColorByName("", null, ColorCodeStandard.Toyota));
        Assert.Equal("MAG", WireColorAbbreviations.FormatWireColorByName("Magenta", null, ColorCodeStandard.ANSI_NEMA));
    }

    [Fact]
    public void StripeText_ResolvesBaseAndStripeByName()
    {
        // ParseColorCode returns a nullable entry. The '!' asserts that this phrase parses, so a
        // null result would fail at the property reads below.
        var entry = WireColorEntry.ParseColorCode("Blue with White Stripe")!;

        Assert.Equal("0088FF", entry.HexColor);
        Assert.Equal("FFFFFF", entry.StripeHexColor);
        Assert.Equal("BLU/WHT", entry.FullAbbreviation);
    }
}
