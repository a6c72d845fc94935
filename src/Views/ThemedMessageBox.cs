using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace IxdeLor.Views;

/// <summary>
/// The program's message box: the stock MessageBox's buttons and results in a window that takes
/// the current theme's colours.
/// </summary>
public static class ThemedMessageBox
{
    public static MessageBoxResult Show(string message, string title, MessageBoxButton button, MessageBoxImage image)
        => Show(null, message, title, button, image);

    public static MessageBoxResult Show(string message, string title, MessageBoxButton button = MessageBoxButton.OK, Window? owner = null)
        => Show(owner, message, title, button, MessageBoxImage.None);

    public static MessageBoxResult Show(Window? owner, string message, string title, MessageBoxButton button, MessageBoxImage image)
    {
        var box = new MessageWindow(message, title, button, image);
        owner ??= DefaultOwner();
        // Only a window already on screen can own another.
        if (owner is { IsVisible: true })
        {
            box.Owner = owner;
            box.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        box.ShowDialog();
        return box.Result;
    }

    /// <summary>The active window, else the main window, when it is on screen.</summary>
    private static Window? DefaultOwner()
    {
        var app = Application.Current;
        if (app == null) return null;
        var active = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible);
        return active ?? (app.MainWindow is { IsVisible: true } main ? main : null);
    }

    private sealed class MessageWindow : Window
    {
        public MessageBoxResult Result { get; private set; }

        public MessageWindow(string message, string title, MessageBoxButton button, MessageBoxImage image)
        {
            Title = title;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            MinWidth = 320;
            MaxWidth = 560;
            FontFamily = new FontFamily("Segoe UI");
            SetResourceReference(BackgroundProperty, "SurfaceSecondary");
            SetResourceReference(ForegroundProperty, "TextPrimary");

            // Closing with the title bar's X counts as the button that backs out.
            Result = button switch
            {
                MessageBoxButton.OK => MessageBoxResult.OK,
                MessageBoxButton.YesNo => MessageBoxResult.No,
                _ => MessageBoxResult.Cancel,
            };

            var root = new DockPanel { Margin = new Thickness(20, 18, 20, 16) };

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0),
            };
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);

            void AddButton(string text, MessageBoxResult result, bool isDefault, bool isCancel)
            {
                var b = new Button
                {
                    Content = text,
                    MinWidth = 84,
                    Padding = new Thickness(12, 4, 12, 4),
                    Margin = new Thickness(8, 0, 0, 0),
                    IsDefault = isDefault,
                    IsCancel = isCancel,
                };
                b.Click += (_, _) => { Result = result; DialogResult = true; };
                buttons.Children.Add(b);
            }

            switch (button)
            {
                case MessageBoxButton.OKCancel:
                    AddButton("OK", MessageBoxResult.OK, true, false);
                    AddButton("Cancel", MessageBoxResult.Cancel, false, true);
                    break;
                case MessageBoxButton.YesNo:
                    AddButton("Yes", MessageBoxResult.Yes, true, false);
                    AddButton("No", MessageBoxResult.No, false, true);
                    break;
                case MessageBoxButton.YesNoCancel:
                    AddButton("Yes", MessageBoxResult.Yes, true, false);
                    AddButton("No", MessageBoxResult.No, false, false);
                    AddButton("Cancel", MessageBoxResult.Cancel, false, true);
                    break;
                default:
                    AddButton("OK", MessageBoxResult.OK, true, true);
                    break;
            }

            var body = new DockPanel();
            string? glyph = image switch
            {
                MessageBoxImage.Error => "\uEA39",
                MessageBoxImage.Warning => "\uE7BA",
                MessageBoxImage.Question => "\uE9CE",
                MessageBoxImage.Information => "\uE946",
                _ => null,
            };
            if (glyph != null)
            {
                var icon = new TextBlock
                {
                    Text = glyph,
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 26,
                    Margin = new Thickness(0, 0, 14, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                    Foreground = image switch
                    {
                        MessageBoxImage.Error => new SolidColorBrush(Color.FromRgb(0xE5, 0x48, 0x4D)),
                        MessageBoxImage.Warning => new SolidColorBrush(Color.FromRgb(0xF2, 0xA6, 0x1E)),
                        _ => null,
                    },
                };
                if (icon.Foreground == null) icon.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                DockPanel.SetDock(icon, Dock.Left);
                body.Children.Add(icon);
            }
            var text = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                MaxWidth = 460,
                VerticalAlignment = VerticalAlignment.Center,
            };
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            body.Children.Add(text);
            root.Children.Add(body);

            Content = root;
            // Ctrl+C copies the message, as in the stock box.
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    try { Clipboard.SetText(title + Environment.NewLine + Environment.NewLine + message); } catch { }
                }
            };
        }
    }
}
