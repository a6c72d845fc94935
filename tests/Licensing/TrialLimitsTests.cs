/*
 * Checks how trial time left in milliseconds becomes whole days, rounded up so any remaining part
 * of a day counts as one, and which banner text each day count picks.
 */
using IxdeLor.Services.Licensing;
using Xunit;

namespace IxdeLor.Tests.Licensing;

public class TrialLimitsTests
{
    [Fact]
    public void DaysLeftCountsTheLastPartialDayAsOne()
    {
        Assert.Equal(0, TrialLimits.DaysLeftFor(0));
        Assert.Equal(1, TrialLimits.DaysLeftFor(1));
        // Exactly 86,400,000 ms is one whole day and gives 1. 90,000,000 ms is a day plus an hour
        // and rounds up to 2.
        Assert.Equal(1, TrialLimits.DaysLeftFor(86_400_000));
        Assert.Equal(2, TrialLimits.DaysLeftFor(90_000_000));
        Assert.StartsWith("Free trial: 2 days left.", TrialLimits.BannerText(2));
        Assert.StartsWith("Free trial: last day.", TrialLimits.BannerText(1));
        Assert.StartsWith("Free trial. Saving", TrialLimits.BannerText(0));
    }
}
