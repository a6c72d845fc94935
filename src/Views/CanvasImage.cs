using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace IxdeLor.Views;

/// <summary>
/// <see cref="Image"/> that has no UI-Automation peer, for the same reason as
/// <see cref="CanvasText"/>.
/// </summary>
public class CanvasImage : Image
{
    /// <summary>
    /// Returning null keeps the image out of the UI Automation tree.
    /// </summary>
    protected override AutomationPeer? OnCreateAutomationPeer() => null;
}
