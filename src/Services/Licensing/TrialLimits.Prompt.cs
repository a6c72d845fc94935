namespace IxdeLor.Services.Licensing;

/// <summary>
/// The part of TrialLimits that asks the user, kept apart from the rules so that those need no WPF.
/// </summary>
public static partial class TrialLimits
{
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
