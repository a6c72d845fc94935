using IxdeLor.Services;
using IxdeLor.Services.Licensing;
using Xunit;

namespace IxdeLor.Tests.Licensing;

// Pinning the trial state is process-wide, so nothing else may run meanwhile.
[CollectionDefinition("pinned trial", DisableParallelization = true)]
public class PinnedTrialCollection;

[Collection("pinned trial")]
public class TrialLimitsTests
{
    [Fact]
    public void TheTrialRefusesSavingAndExporting()
    {
        TrialLimits.Override = () => true;
        try
        {
            // A refused save leaves the project and the disk as they were.
            var project = new CrossPlatformFileService.CrossPlatformProject();
            var stamped = project.Header.ModifiedAt;
            var path = Path.Combine(LocalStandIns.TempFolder(), "refused.vhp");
            Assert.Throws<TrialRestrictedException>(() => new CrossPlatformFileService().SaveProject(project, path));
            Assert.Equal(stamped, project.Header.ModifiedAt);
            Assert.False(File.Exists(path));
            var refusal = Assert.Throws<TrialRestrictedException>(() => TrialLimits.ThrowIfActive("Exporting"));
            Assert.StartsWith("Exporting is turned off during the free trial.", refusal.Message);

            TrialLimits.Override = () => false;
            new CrossPlatformFileService().SaveProject(project, path);
            Assert.True(File.Exists(path));
        }
        finally
        {
            TrialLimits.Override = null;
        }
    }

    [Fact]
    public void DaysLeftCountsTheLastPartialDayAsOne()
    {
        Assert.Equal(0, TrialLimits.DaysLeftFor(0));
        Assert.Equal(0, TrialLimits.DaysLeftFor(-5));
        Assert.Equal(1, TrialLimits.DaysLeftFor(1));
        Assert.Equal(1, TrialLimits.DaysLeftFor(86_400_000));
        Assert.Equal(2, TrialLimits.DaysLeftFor(90_000_000));
        Assert.StartsWith("Free trial: 2 days left.", TrialLimits.BannerText(2));
        Assert.StartsWith("Free trial: last day.", TrialLimits.BannerText(1));
        Assert.StartsWith("Free trial. Saving", TrialLimits.BannerText(0));
    }
}
