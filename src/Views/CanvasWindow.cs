/*
 * Creates a dark standalone window whose grid stacks an empty CanvasHost under a Fit View control
 * pinned to the top-right. Callers put the canvas into CanvasHost and subscribe to the two events.
 * A click on the control raises FitViewRequested. Closing the window raises UserClosedWindow,
 * except when the close comes from CloseProgrammatically.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace IxdeLor.Views;

/// <summary>
/// Standalone window that hosts the formboard canvas (<see cref="CanvasHost"/>)
/// with a Fit View button in its top-right corner.
/// </summary>
public class CanvasWindow : Window
{
    /// <summary>
    /// Added to the grid before the button, so the button is drawn on top of whatever is placed
    /// here.
    /// </summary>
    public Grid CanvasHost { get; } = new();
    public event Action? UserClosedWindow;
    public event Action? FitViewRequested;

    /// <summary>
    /// Set only by CloseProgrammatically and never reset.
    /// </summary>
    private bool _closingProgrammatically;

    public CanvasWindow()
    {
        Title = "IxdeLor — Canvas";
        Background = new SolidColorBrush(Color.FromRgb(0x1B, 0x1B, 0x1D));
        // Manual placement: the window opens wherever Left and Top are set, instead of being
        // centred.
        WindowStartupLocation = WindowStartupLocation.Manual;
        ShowInTaskbar = true;

        var layout = new Grid();
        layout.Children.Add(CanvasHost);

        var fitContent = new StackPanel { Orientation = Orientation.Horizontal };
        // The font family lists a fallback so the icon glyph resolves with either icon font
        // installed.
        fitContent.Children.Add(new TextBlock
        {
            Text = "\uE9A6",
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 13,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 7, 0)
        });
        fitContent.Children.Add(new TextBlock
        {
            Text = "Fit View",
            FontSize = 12,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        });

        // A styled Border stands in for a button, so hover and click are wired by hand below.
        var fitButton = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xB3, 0x1C, 0x1C, 0x1F)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 8, 14, 8),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 14, 14, 0),
            Cursor = Cursors.Hand,
            Child = fitContent
        };
        fitButton.MouseEnter += (s, e) => fitButton.Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x2A, 0x2A, 0x2F));
        // This must repeat the initial background colour exactly, or leaving the control would not
        // restore its resting look.
        fitButton.MouseLeave += (s, e) => fitButton.Background = new SolidColorBrush(Color.FromArgb(0xB3, 0x1C, 0x1C, 0x1F));
        fitButton.MouseLeftButtonDown += (s, e) =>
        {
            FitViewRequested?.Invoke();
            // Marks the mouse-down as handled so the handlers of parent elements do not also act
            // on it as it bubbles up.
            e.Handled = true;
        };
        
        layout.Children.Add(fitButton);
        Content = layout;

        // Closing fires for both user closes and Close() calls; the flag is how the two cases are
        // told apart.
        Closing += (_, e) =>
        {
            if (!_closingProgrammatically)
            {
                UserClosedWindow?.Invoke();
            }
        };
    }

    public void CloseProgrammatically()
    {
        // Must be set before Close(), because the Closing handler runs inside that call.
        _closingProgrammatically = true;
        Close();
    }
}
