/*
 * Checks UpdateService against a local feed that serves a folder of package files, and the rule
 * deciding whether a release falls within an update entitlement. The feed URL is set through the
 * environment before the shared Instance checks. The class joins the MainStorage collection, so it
 * never runs alongside the tests that use the app data folder.
 */
using IxdeLor.Services.Updates;
using IxdeLor.Stubs;
using Xunit;

namespace IxdeLor.Tests.Licensing;

[Collection("MainStorage")]
public class UpdateCheckTests
{
    [Fact]
    public async Task CheckForUpdatesReadsTheFeed()
    {
        var folder = LocalStandIns.TempFolder();
        var feed = LocalStandIns.FreeBase();
        UpdateFeedStandIn.Start(feed, folder);
        // The manifest URL is read from the environment, so it must be set before CheckAsync runs.
        Environment.SetEnvironmentVariable("IXDELOR_UPDATE_FEED", feed + "updates/" + UpdateFeedStandIn.ManifestName);

        File.WriteAllBytes(Path.Combine(folder, "IxdeLor_0.9.0.msix"), new byte[] { 1, 2, 3 });
        Assert.Equal(UpdateStatus.UpToDate, (await UpdateService.Instance.CheckAsync()).Status);

        File.WriteAllBytes(Path.Combine(folder, "IxdeLor_99.2.0.msix"), new byte[] { 4, 5, 6 });
        // 99.10.0 must win over 99.2.0, which shows versions are compared part by part as numbers,
        // not as text. The reported size is the three bytes written.
        File.WriteAllBytes(Path.Combine(folder, "IxdeLor_99.10.0.msix"), new byte[] { 7, 8, 9 });
        var result = await UpdateService.Instance.CheckAsync();
        Assert.Equal(UpdateStatus.UpdateAvailable, result.Status);
        Assert.Equal("99.10.0", result.Available!.Version);
        Assert.Equal(3, result.Available.SizeBytes);
    }

    [Fact]
    public void AReleaseAfterTheUpdatePeriodIsNotEntitled()
    {
        var until = new DateTime(2025, 6, 30, 0, 0, 0, DateTimeKind.Utc);
        // A release dated before the cut-off is entitled. One after it is entitled only when the
        // second argument is true or the status is Trial.
        Assert.True(UpdateService.IsReleaseEntitled(until.AddDays(-1), false, "active", until));
        Assert.False(UpdateService.IsReleaseEntitled(until.AddDays(1), false, "active", until));
        Assert.True(UpdateService.IsReleaseEntitled(until.AddDays(1), true, "active", until));
        Assert.True(UpdateService.IsReleaseEntitled(until.AddDays(1), false, "Trial", until));
    }
}
