using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace IxdeLor.Views;

/// <summary>
/// TextBlock that has no UI-Automation peer.
/// </summary>
public class CanvasText : TextBlock
{
    /// <summary>
    /// Returning null keeps this element out of the UI Automation tree.
    /// </summary>
    protected override AutomationPeer? OnCreateAutomationPeer() => null;

    /// <summary>
    /// Shrinks a font size in half-point steps to the largest size at which the
    /// text fits within 96% of <paramref name="width"/>; otherwise returns
    /// <paramref name="minimum"/>.
    /// </summary>
    public static double FitSize(string text, double preferred, double minimum,
        FontWeight weight, double width)
    {
        // The probe is never shown. Measuring it with unbounded space gives its single-line width.
        var probe = new CanvasText { Text = text, FontWeight = weight };
        // For preferred 14 and minimum 10, this tries 14, 13.5 and so on down to 10.5. The size 10
        // is returned without being measured.
        for (var size = preferred; size > minimum; size -= 0.5)
        {
            probe.FontSize = size;
            probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            if (probe.DesiredSize.Width <= width * 0.96) return size;
        }
        return minimum;
    }
}
