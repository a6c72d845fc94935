using IxdeLor.Models;
using IxdeLor.Services;
using Xunit;

namespace IxdeLor.Tests.Formboard;

public class CoveringTests
{
    [Fact]
    public void ACoveringTooSmallForTheBundleIsFlaggedAndDrawnAtItsOwnSize()
    {
        // A 6 mm bundle is 0.236 in: a 1/4 in loom holds at most 0.2 in, a 3/8 in one 0.3 in.
        var fit = CoveringFitService.Evaluate(CoveringType.SplitLoom, "1/4", 6, metric: true);

        Assert.False(fit.Fits);
        Assert.Equal("3/8", fit.RecommendedSize);
        Assert.Contains("use 3/8\"", fit.Message);
        Assert.Equal(18, CoveringDimensions.DiameterPoints(CoveringType.SplitLoom, "1/4", 6), 6);
        // Without a size, split loom is drawn at the size that holds the bundle, braid at bundle / fill.
        Assert.Equal(27, CoveringDimensions.DiameterPoints(CoveringType.SplitLoom, null, 6), 6);
        Assert.Equal(6 / 25.4 / 0.8 * 72, CoveringDimensions.DiameterPoints(CoveringType.Braided, null, 6), 6);
    }

    [Fact]
    public void SizeLabelsReadFractionsAndUnitsAndRefuseZeroOrBrokenOnes()
    {
        Assert.Equal(1.5, CoveringFitService.NominalInches("1-1/2"));
        Assert.Equal(0.5, CoveringFitService.NominalInches("0,5 in"));
        Assert.Null(CoveringFitService.NominalInches("0"));
        Assert.Null(CoveringFitService.NominalInches("1/0"));
        Assert.Null(CoveringFitService.NominalInches("loom"));
    }

    [Fact]
    public void TapeAndAnUnreadableSizeGetNoVerdictButKeepTheRecommendation()
    {
        var tape = CoveringFitService.Evaluate(CoveringType.Tape, "1/4", 6, metric: false);
        var blank = CoveringFitService.Evaluate(CoveringType.HeatShrink, "", 6, metric: false);

        Assert.Null(tape.Fits);
        Assert.Equal("", tape.Message);
        Assert.Null(blank.Fits);
        Assert.Equal("3/8", blank.RecommendedSize);
        Assert.Contains("recommended size 3/8\"", blank.Message);
    }

    [Fact]
    public void DefaultStandOffsApplyOnlyToANewCoveringAndAreCappedAtHalfThePath()
    {
        var presets = new CoveringOffsetPresets { DefaultStartInches = 1, DefaultEndInches = 4 };
        var fresh = new WireCovering();
        var edited = new WireCovering { StartOffset = 0.1 };

        presets.ApplyDefaultsTo(fresh, 288);
        presets.ApplyDefaultsTo(edited, 288);

        // 1 in on a 4 in (288 pt) run is a quarter; 4 in would pass the middle and stops at it.
        Assert.Equal(0.25, fresh.StartOffset, 6);
        Assert.Equal(0.5, fresh.EndOffset, 6);
        Assert.Equal(0.1, edited.StartOffset);
        Assert.Equal(0, edited.EndOffset);
    }

    [Fact]
    public void AFractionWithATwoDigitNumeratorIsNotSplitIntoAWholeNumber()
    {
        Assert.Equal(0.9375, CoveringFitService.NominalInches("15/16"));
        Assert.Equal(1.5, CoveringFitService.NominalInches("1 1/2"));
    }
}
