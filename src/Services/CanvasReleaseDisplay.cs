namespace IxdeLor.Services;

using System;

/// <summary>
/// Whether the canvases show a released drawing's watermark and stamp. A user preference, not
/// part of any drawing; printing has its own per-sheet switch.
/// </summary>
public static class CanvasReleaseDisplay
{
    private const string Key = "CanvasShowReleaseMarks";

    /// <summary>Raised after <see cref="Show"/> changes, so open canvases repaint.</summary>
    public static event Action? Changed;

    public static bool Show
    {
        get => UiPreferences.GetBool(Key, true);
        set
        {
            if (Show == value) return;
            UiPreferences.SetBool(Key, value);
            Changed?.Invoke();
        }
    }
}
