using System.Windows;
using System.Windows.Controls;
using IxdeLor.Services;

namespace IxdeLor.Views;

/// <summary>
/// The third-party components IxdeLor ships with, read from THIRD-PARTY-NOTICES.txt beside the
/// program: one row per component, its licence text beside the list.
/// </summary>
public class AcknowledgementsWindow : Window
{
    public AcknowledgementsWindow()
    {
        Title = "Acknowledgements";
        Width = 760;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "SurfacePrimary");
        SetResourceReference(ForegroundProperty, "TextPrimary");

        var notices = ThirdPartyNotices.ReadAll();
        var components = ThirdPartyNotices.Parse(notices ?? "");

        var text = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 11,
            Text = notices == null ? "The notices file was not found:\n" + ThirdPartyNotices.FilePath : ""
        };
        var list = new ListBox { Width = 250, Margin = new Thickness(0, 0, 12, 0) };
        foreach (var component in components)
            list.Items.Add(new ListBoxItem
            {
                Content = component.Licence.Length > 0 ? $"{component.Name} — {component.Licence}" : component.Name,
                Tag = component
            });
        list.SelectionChanged += (_, _) =>
        {
            if ((list.SelectedItem as ListBoxItem)?.Tag is AcknowledgedComponent c)
                text.Text = (c.Copyright.Length > 0 ? c.Copyright + "\n\n" : "") + c.Text;
        };
        if (list.Items.Count > 0) list.SelectedIndex = 0;

        var close = new Button { Content = "Close", Padding = new Thickness(16, 6, 16, 6), IsCancel = true, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        close.Click += (_, _) => Close();

        var root = new DockPanel { Margin = new Thickness(16) };
        var heading = new TextBlock { Text = "IxdeLor is built with these components. Thank you to their authors.", Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(heading, Dock.Top);
        DockPanel.SetDock(close, Dock.Bottom);
        DockPanel.SetDock(list, Dock.Left);
        root.Children.Add(heading);
        root.Children.Add(close);
        root.Children.Add(list);
        root.Children.Add(text);
        Content = root;
    }
}
