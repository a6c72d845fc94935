/*
 * Builds a small modal confirmation window in code that asks the user to affirm their right to
 * import a named file. The constructor is private, so the static Confirm method is the only way to
 * show it, and it sets the owner window. Continue starts disabled and is enabled and disabled by
 * the checkbox. Confirm returns true only after Continue is clicked; Cancel, Escape or closing the
 * window return false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IxdeLor.Views;

/// <summary>
/// Forces the importer to affirmatively confirm they own (or are licensed to
/// use) the data before a proprietary database file is ingested.
/// </summary>
public class ImportOwnershipDialog : Window
{
    /// <summary>
    /// Public constant, shown word for word as the body text of the dialog.
    /// </summary>
    public const string Statement =
        "I confirm this file contains my own data, or data I am licensed to use this " +
        "way, and I am importing it for my own use. The component library shipped " +
        "with Zuken E3.series / Harness Builder is Zuken's copyrighted content and " +
        "is not mine to import.";

    private ImportOwnershipDialog(string fileName)
    {
        Title = "Confirm Data Ownership";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        // CenterOwner depends on the Owner that Confirm assigns.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Resource references instead of fixed brushes let the themed colours follow resource
        // changes while the window is open.
        SetResourceReference(BackgroundProperty, "SurfacePrimary");
        SetResourceReference(ForegroundProperty, "TextPrimary");
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");

        var panel = new StackPanel { Margin = new Thickness(20) };
        var header = new TextBlock
        {
            Text = $"Importing \"{fileName}\"",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        };
        // Each text element sets its own foreground reference, because the header and body use
        // different theme keys.
        header.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        panel.Children.Add(header);

        var body = new TextBlock
        {
            Text = Statement,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 14),
        };
        body.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        panel.Children.Add(body);

        var check = new CheckBox
        {
            Content = new TextBlock
            {
                Text = "I own this data and have the right to import it.",
                TextWrapping = TextWrapping.Wrap,
            },
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 18),
        };
        check.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
        panel.Children.Add(check);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };

        var cancel = new Button
        {
            Content = "Cancel",
            Padding = new Thickness(20, 6, 20, 6),
            Margin = new Thickness(0, 0, 8, 0),
            IsCancel = true,
        };
        var ok = new Button
        {
            Content = "Continue",
            Padding = new Thickness(20, 6, 20, 6),
            IsDefault = true,
            IsEnabled = false,
        };

        check.Checked += (_, _) => ok.IsEnabled = true;
        // Unchecking disables Continue again, so the button's state always matches the checkbox.
        check.Unchecked += (_, _) => ok.IsEnabled = false;
        ok.Click += (_, _) =>
        {
            DialogResult = true;
            Close();
        };

        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        panel.Children.Add(buttons);

        Content = panel;
    }

    /// <summary>True only if the user explicitly confirmed ownership.</summary>
    public static bool Confirm(Window owner, string fileName)
    {
        var dlg = new ImportOwnershipDialog(fileName) { Owner = owner };
        // ShowDialog returns a nullable bool; both null and false count as not confirmed.
        return dlg.ShowDialog() == true;
    }
}
