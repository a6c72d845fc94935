using IxdeLor.Services.Licensing;
using Xunit;

namespace IxdeLor.Tests.Licensing;

public class LicenseGateTests
{
    // The tests run off Windows, where the program's own monotonic clock is not available.
    private static LicenseService Start(string folder) => new(folder, () => Environment.TickCount64);

    [Fact]
    public async Task StartupStaysGatedAgainstTheRefusingLicenceServer()
    {
        _ = LocalStandIns.Functions;
        var folder = LocalStandIns.TempFolder();

        var first = Start(folder);
        Assert.Equal(LicenseState.Unsigned, await first.EvaluateAtStartupAsync());
        Assert.Null(await first.CreateAccountAsync($"{Guid.NewGuid():N}@example.com", "long enough"));
        Assert.Equal(SeatState.SubscriptionRequired, first.Session.State);

        // The next start signs in again by itself, asks for the seat and is refused.
        var next = Start(folder);
        Assert.Equal(LicenseState.Blocked, await next.EvaluateAtStartupAsync());
        Assert.False(next.CanUseWorkspace);
        Assert.Equal(first.Email, next.Email);
        Assert.Equal("An active IxdeLor subscription is required for this account.", next.BlockedReason);
    }

    [Fact]
    public async Task SignOutForgetsTheSavedSignIn()
    {
        _ = LocalStandIns.Functions;
        var folder = LocalStandIns.TempFolder();
        var service = Start(folder);
        var email = $"{Guid.NewGuid():N}@example.com";
        Assert.Null(await service.CreateAccountAsync(email, "long enough"));

        service.SignOut();

        // A new service on the same folder finds no saved sign-in, so it starts unsigned.
        Assert.Equal(LicenseState.Unsigned, await Start(folder).EvaluateAtStartupAsync());
    }
}
