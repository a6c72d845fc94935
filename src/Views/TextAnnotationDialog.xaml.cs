/*
 * Creates or edits a formboard text annotation through a modal dialog. The parameterless
 * constructor starts from a fresh annotation; the other takes the caller's annotation, loads its
 * fields into the controls and shows the Delete button. On OK, non-empty text is required, and
 * then ApplyToAnnotation writes the controls back into that same object; Cancel writes nothing.
 * Colors are stored as hex strings but shown as names, converted both ways by paired lookup tables
 * that must stay in step with each other and with the combo item labels.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxdeLor.Models;

namespace IxdeLor.Views;

public partial class TextAnnotationDialog : Window
{
    public FormboardAnnotation Annotation { get; private set; }
    public bool WasDeleted { get; private set; }

    public TextAnnotationDialog()
    {
        InitializeComponent();
        Annotation = new FormboardAnnotation();
        AnnotationTextBox.Focus();
    }

    public TextAnnotationDialog(FormboardAnnotation existing)
    {
        InitializeComponent();
        // Keeps the caller's own instance, so OK changes it in place rather than producing a copy.
        Annotation = existing;
        DeleteButton.Visibility = Visibility.Visible;
        Title = "Edit Text Annotation";
        LoadFromAnnotation(existing);
        AnnotationTextBox.Focus();
    }

    // ════════════════════════════════════════════ Load / Apply

    private void LoadFromAnnotation(FormboardAnnotation a)
    {
        AnnotationTextBox.Text = a.Text;

        // Font family
        SelectComboByContent(FontFamilyCombo, a.FontFamily);

        // Font size
        FontSizeCombo.Text = a.FontSize.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);

        // Weight / style / underline
        BoldToggle.IsChecked = a.FontWeight == "Bold";
        // FontWeight holds a single value, so at most one of Bold and Italic comes back checked.
        ItalicToggle.IsChecked = a.FontWeight == "Italic";
        UnderlineToggle.IsChecked = a.IsUnderline;

        // Text color
        var label = HexToColorName(a.TextColor);
        // Unknown hex values map to Black here, so after OK they are stored as #1D1D1F.
        SelectComboByContent(TextColorCombo, label);
        UpdateTextColorPreview();

        // Border
        SelectComboByContent(BorderStyleCombo, a.BorderStyle);
        BorderWidthSlider.Value = a.BorderWidth;
        CornerRadiusSlider.Value = a.CornerRadius;
        PaddingSlider.Value = a.Padding;
        UpdateSliderLabels();

        // Background
        var bgLabel = HexToBackgroundName(a.BackgroundColor);
        // Unrecognized backgrounds select None and are saved back as transparent.
        SelectComboByContent(BackgroundCombo, bgLabel);

        // Alignment
        SelectComboByContent(TextAlignCombo, a.TextAlignment ?? "Center");

        // A null alignment selects Center, the same fallback used when writing the value back.
        SelectComboByContent(VerticalAlignCombo, a.VerticalAlignment ?? "Center");

        // Rotation
        var rotText = a.Rotation == 0 ? "0°" : $"{a.Rotation}°";
        // A rotation such as 90 becomes "90°"; a value with no matching item, such as 45.5, leaves
        // the combo's earlier selection in place.
        SelectComboByContent(RotationCombo, rotText);
    }

    private void ApplyToAnnotation()
    {
        Annotation.Text = AnnotationTextBox.Text;

        // A combo with no selection leaves the annotation's existing value untouched; the same
        // holds for border style, both alignments and rotation.
        if (FontFamilyCombo.SelectedItem is ComboBoxItem ff)
            Annotation.FontFamily = ff.Content.ToString() ?? "Ubuntu Mono";

        // Parse font size — combo is editable, so read .Text directly
        var sizeStr = (FontSizeCombo.Text ?? "").Trim();
        // Tries the current culture first, then the invariant culture, so both "10,5" under a
        // comma-decimal culture and "10.5" parse. Zero, negative or unparsable text keeps the old
        // size, and 800 is clamped to 500.
        if (double.TryParse(sizeStr, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out var sz) ||
            double.TryParse(sizeStr, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out sz))
        {
            if (sz > 0) Annotation.FontSize = Math.Clamp(sz, 1, 500);
        }

        // Weight
        if (BoldToggle.IsChecked == true) Annotation.FontWeight = "Bold";
        else if (ItalicToggle.IsChecked == true) Annotation.FontWeight = "Italic";
        else Annotation.FontWeight = "Regular";

        Annotation.IsUnderline = UnderlineToggle.IsChecked == true;

        // Text color
        Annotation.TextColor = GetSelectedTextColorHex();

        // Border
        if (BorderStyleCombo.SelectedItem is ComboBoxItem bs)
        {
            var style = bs.Content.ToString() ?? "None";
            Annotation.BorderStyle = style;
            // Border color is not chosen by the user: it is transparent for None, and otherwise
            // the same hex used for Black text.
            Annotation.BorderColor = style == "None" ? "transparent" : "#1D1D1F";
        }
        // Slider values are written even when the border style is None.
        Annotation.BorderWidth = BorderWidthSlider.Value;
        Annotation.CornerRadius = CornerRadiusSlider.Value;
        Annotation.Padding = PaddingSlider.Value;

        // Background
        Annotation.BackgroundColor = GetSelectedBackgroundHex();

        // Alignment
        if (TextAlignCombo.SelectedItem is ComboBoxItem alignItem)
            Annotation.TextAlignment = alignItem.Content.ToString() ?? "Center";

        // Vertical alignment
        if (VerticalAlignCombo.SelectedItem is ComboBoxItem vAlignItem)
            Annotation.VerticalAlignment = vAlignItem.Content.ToString() ?? "Center";

        // Rotation
        if (RotationCombo.SelectedItem is ComboBoxItem rotItem)
        {
            // Strips the degree sign, so "180°" becomes "180"; an unparsable label leaves Rotation
            // unchanged.
            var rotStr = rotItem.Content.ToString()?.Replace("°", "") ?? "0";
            if (double.TryParse(rotStr, out var rot))
                Annotation.Rotation = rot;
        }
    }

    // ════════════════════════════════════════════ Color helpers

    private string GetSelectedTextColorHex()
    {
        // No selection falls back to the Black hex, as does any label missing from the table.
        if (TextColorCombo.SelectedItem is not ComboBoxItem item)
            return "#1D1D1F";
        return item.Content.ToString() switch
        {
            "Black" => "#1D1D1F",
            "Dark Gray" => "#555555",
            "Gray" => "#86868B",
            "Red" => "#FF3B30",
            "Blue" => "#007AFF",
            "Green" => "#34C759",
            "Orange" => "#FF9500",
            "White" => "#FFFFFF",
            _ => "#1D1D1F"
        };
    }

    private string GetSelectedBackgroundHex()
    {
        // No selection, or any unlisted label, gives transparent.
        if (BackgroundCombo.SelectedItem is not ComboBoxItem item)
            return "transparent";
        return item.Content.ToString() switch
        {
            "None" => "transparent",
            "White" => "#FFFFFF",
            "Light Yellow" => "#FFFDE7",
            "Light Blue" => "#E3F2FD",
            "Light Cyan" => "#CCFFFF",
            "Light Green" => "#E8F5E9",
            "Light Gray" => "#F5F5F7",
            _ => "transparent"
        };
    }

    /// <summary>
    /// Upper-casing first makes the match case-insensitive, so "#ff3b30" still maps to Red, and
    /// "auto" also shows as Black.
    /// </summary>
    private static string HexToColorName(string hex) => hex.ToUpperInvariant() switch
    {
        "#1D1D1F" or "AUTO" => "Black",
        "#555555" => "Dark Gray",
        "#86868B" => "Gray",
        "#FF3B30" => "Red",
        "#007AFF" => "Blue",
        "#34C759" => "Green",
        "#FF9500" => "Orange",
        "#FFFFFF" => "White",
        _ => "Black"
    };

    private static string HexToBackgroundName(string hex) => hex.ToUpperInvariant() switch
    {
        "TRANSPARENT" => "None",
        "#FFFFFF" => "White",
        "#FFFDE7" => "Light Yellow",
        "#E3F2FD" => "Light Blue",
        "#CCFFFF" => "Light Cyan",
        "#E8F5E9" => "Light Green",
        "#F5F5F7" => "Light Gray",
        _ => "None"
    };

    private void UpdateTextColorPreview()
    {
        try
        {
            var hex = GetSelectedTextColorHex();
            // ColorConverter throws on text it cannot parse; the catch then shows black instead of
            // letting the exception escape.
            TextColorPreview.Background =
                new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        }
        catch
        {
            TextColorPreview.Background = System.Windows.Media.Brushes.Black;
        }
    }

    /// <summary>
    /// Compares each item's content string exactly; if nothing matches, the previous selection is
    /// kept.
    /// </summary>
    private static void SelectComboByContent(ComboBox combo, string content)
    {
        foreach (var item in combo.Items)
        {
            if (item is ComboBoxItem cbi && cbi.Content.ToString() == content)
            {
                combo.SelectedItem = cbi;
                return;
            }
        }
    }

    // ════════════════════════════════════════════ Event handlers

    private void TextColorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => UpdateTextColorPreview();

    private void BorderWidthSlider_ValueChanged(object sender,
        System.Windows.RoutedPropertyChangedEventArgs<double> e) => UpdateSliderLabels();

    private void CornerRadiusSlider_ValueChanged(object sender,
        System.Windows.RoutedPropertyChangedEventArgs<double> e) => UpdateSliderLabels();

    private void PaddingSlider_ValueChanged(object sender,
        System.Windows.RoutedPropertyChangedEventArgs<double> e) => UpdateSliderLabels();

    private void UpdateSliderLabels()
    {
        // ValueChanged can fire while InitializeComponent is still setting slider values, before
        // the label fields are assigned; this guard skips that early call.
        if (BorderWidthText == null) return;
        BorderWidthText.Text = $"{BorderWidthSlider.Value:F1}pt";
        // Width keeps one decimal, so 1.26 shows as "1.3pt", while the radius and padding casts
        // truncate, so 4.9 shows as "4pt".
        CornerRadiusText.Text = $"{(int)CornerRadiusSlider.Value}pt";
        PaddingText.Text = $"{(int)PaddingSlider.Value}pt";
    }

    private void TextColorPreview_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicking the swatch steps to the next color, and wraps from the last item back to the
        // first.
        if (TextColorCombo.SelectedIndex < TextColorCombo.Items.Count - 1)
            TextColorCombo.SelectedIndex++;
        else
            TextColorCombo.SelectedIndex = 0;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only text is rejected before anything is written, so the annotation stays
        // unchanged.
        if (string.IsNullOrWhiteSpace(AnnotationTextBox.Text))
        {
            ThemedMessageBox.Show("Please enter some text.", "Text Required",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            AnnotationTextBox.Focus();
            return;
        }

        ApplyToAnnotation();
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is applied, so an existing annotation keeps all its values.
        DialogResult = false;
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        var result = ThemedMessageBox.Show("Delete this text annotation?", "Delete",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes)
        {
            // Delete also returns true, so callers must check WasDeleted before treating the
            // result as an edit; Annotation itself is left unmodified.
            WasDeleted = true;
            DialogResult = true;
        }
    }
}
