namespace IxdeLor.Services.Licensing;

/// <summary>
/// A free trial can be used to try every part of the program, but saving, exporting and
/// printing are turned off. Every such entry point checks this before anything is opened.
/// </summary>
public sealed class TrialRestrictedException : InvalidOperationException
{
    public TrialRestrictedException(string action) : base(
        $"{action} is turned off during the free trial. Subscribe to turn it on; the project stays open while you do.")
    {
    }
}

public static partial class TrialLimits
{
    // Lets the trial state be pinned, e.g. for tests.
    public static Func<bool>? Override { get; set; }

    /// <summary>
    /// Override, when set, takes precedence over the session.
    /// </summary>
    public static bool Active => Override?.Invoke() ?? LicenseService.Instance.Session.IsTrial;

    /// <summary>
    /// E.g. 90 000 000 ms, just over one day, gives 2; zero or negative gives 0.
    /// </summary>
    public static int DaysLeft => DaysLeftFor(LicenseService.Instance.Session.TrialRemainingMs);

    // ⌈ms ÷ 86 400 000⌉, so the last partial day still counts as one.
    public static int DaysLeftFor(long remainingMs)
        => remainingMs <= 0 ? 0 : (int)Math.Ceiling(remainingMs / 86_400_000.0);

    /// <summary>
    /// Zero or fewer days shows the text with no count.
    /// </summary>
    public static string BannerText(int daysLeft) => daysLeft switch
    {
        > 1 => $"Free trial: {daysLeft} days left. Saving, exporting and printing are turned off.",
        1 => "Free trial: last day. Saving, exporting and printing are turned off.",
        _ => "Free trial. Saving, exporting and printing are turned off.",
    };

    public static void ThrowIfActive(string action)
    {
        // Throws without prompting; Refuse is the variant that asks the user.
        if (Active) throw new TrialRestrictedException(action);
    }
}
