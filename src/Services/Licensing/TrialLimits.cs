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

public static class TrialLimits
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

    /// <summary>
    /// Raised when the user asks to subscribe from a refused action. It is an event so a
    /// caller without a window can still offer unlocking.
    /// </summary>
    public static event Action? SubscribeRequested;

    /// <summary>
    /// Refuse a restricted action and offer to subscribe; true means the caller must return
    /// before the filename picker, printer command, or any other irreversible step.
    /// </summary>
    public static bool Refuse(string action, System.Windows.Window? owner = null)
    {
        // Outside the trial nothing is shown, and the caller proceeds.
        if (!Active) return false;

        // With no owner given, the main window is used; it may be null.
        owner ??= System.Windows.Application.Current?.MainWindow;
        var choice = Views.ThemedMessageBox.Show(
            $"{action} is turned off during the free trial.\n\n" +
            "You can keep designing, and your project stays open. Subscribe to save, " +
            "export and print it.\n\nSubscribe now?",
            "Free Trial", System.Windows.MessageBoxButton.YesNo, owner);
        // Only Yes raises SubscribeRequested; either answer still refuses the action.
        if (choice == System.Windows.MessageBoxResult.Yes) SubscribeRequested?.Invoke();
        return true;
    }
}
