/*
 * Asks for one line of text in a small window whose colours come from theme resources. InputText
 * starts as the initial text and is overwritten with the box's text only when OK is clicked, so
 * after Cancel or a close it still holds the starting value. OK is the default button and Cancel
 * the cancel button, so Enter and Escape act on them too.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IxdeLor.Views;

/// <summary>A one-line text prompt in the current theme. <see cref="InputText"/> holds the text after OK.</summary>
public class InputDialog : Window
{
    private readonly TextBox _input;

    public string InputText { get; private set; }

    public InputDialog(string title, string prompt, string initialText = "")
    {
        // A null initial text becomes empty, so InputText is never null.
        InputText = initialText ?? "";
        Title = title;
        Width = 400;
        // The width is fixed, while the height grows to fit a wrapped prompt.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI");
        // Resource references rather than fixed brushes, so the colours follow the theme resources
        // if they change while the dialog is open.
        SetResourceReference(BackgroundProperty, "SurfaceSecondary");

        var panel = new StackPanel { Margin = new Thickness(16) };
        var label = new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        label.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        panel.Children.Add(label);

        _input = new TextBox { Text = InputText, Padding = new Thickness(6, 4, 6, 4) };
        _input.SetResourceReference(BackgroundProperty, "InputBgBrush");
        _input.SetResourceReference(ForegroundProperty, "TextPrimary");
        _input.SetResourceReference(BorderBrushProperty, "ControlBorderBrush");
        _input.SetResourceReference(TextBox.CaretBrushProperty, "TextPrimary");
        panel.Children.Add(_input);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        var ok = new Button { Content = "OK", MinWidth = 80, Padding = new Thickness(10, 3, 10, 3), IsDefault = true };
        var cancel = new Button { Content = "Cancel", MinWidth = 80, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
        ok.Click += (_, _) =>
        {
            InputText = _input.Text;
            // Setting DialogResult closes the window and makes ShowDialog return true; this only
            // works when the dialog was opened with ShowDialog.
            DialogResult = true;
        };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        Content = panel;

        // The whole text starts selected, so typing replaces it.
        Loaded += (_, _) =>
        {
            _input.Focus();
            _input.SelectAll();
        };
    }
}
