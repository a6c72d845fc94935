/*
 * Edits a DimensionAnnotation in place: the constructor copies its fields into the controls, and
 * only OK writes the controls back through ApplyToDimension before closing with DialogResult true.
 * Cancel closes with false and leaves the annotation untouched. Delete, after a Yes confirmation,
 * also closes with true but sets WasDeleted without applying any edits, so a caller has to check
 * WasDeleted before treating a true result as an edit.
 */
using System.Windows;
using System.Windows.Controls;

namespace IxdeLor.Views
{
    public partial class DimensionEditDialog : Window
    {
        public Models.DimensionAnnotation Dimension { get; private set; } = null!;
        public bool WasDeleted { get; private set; }

        public DimensionEditDialog(Models.DimensionAnnotation dimension)
        {
            InitializeComponent();
            Dimension = dimension;
            LoadFromDimension(dimension);
        }

        private void LoadFromDimension(Models.DimensionAnnotation d)
        {
            OverrideTextBox.Text = d.OverrideText ?? "";

            SelectComboByContent(UnitsCombo, d.Units);
            // Combo items are matched by exact content text, so DecimalPlaces 2 selects the item
            // "2"; with no match, the combo keeps whatever it already had selected.
            SelectComboByContent(DecimalPlacesCombo, d.DecimalPlaces.ToString());
            // F0 rounds, so a size of 10.6 shows as "11" and is stored as 11 when OK is pressed.
            FontSizeBox.Text = d.FontSize.ToString("F0");
            // Colors round-trip through names, so an unlisted hex loads as Black and is written
            // back as "#000000" on OK.
            SelectComboByContent(ColorCombo, HexToColorName(d.Color));
            SelectComboByContent(ArrowStyleCombo, d.ArrowStyle.ToString());

            ArrowSizeSlider.Value = d.ArrowSize;
            OffsetSlider.Value = d.Offset;
            FlipCheckBox.IsChecked = d.IsFlipped;

            UpdateSliderLabels();
        }

        private void ApplyToDimension()
        {
            // Blank or whitespace-only text clears the override to null; other text is stored
            // untrimmed.
            Dimension.OverrideText = string.IsNullOrWhiteSpace(OverrideTextBox.Text)
                                      ? null : OverrideTextBox.Text;

            if (UnitsCombo.SelectedItem is ComboBoxItem ui)
                Dimension.Units = ui.Content?.ToString() ?? "mm";

            if (DecimalPlacesCombo.SelectedItem is ComboBoxItem di &&
                int.TryParse(di.Content?.ToString(), out var dp))
                Dimension.DecimalPlaces = dp;

            // Unlike the DXF dialog, this parse uses the current culture; zero, negative or
            // unparsable sizes keep the previous value.
            if (double.TryParse(FontSizeBox.Text, out var fs) && fs > 0)
                Dimension.FontSize = fs;

            Dimension.Color = GetSelectedColorHex();

            if (ArrowStyleCombo.SelectedItem is ComboBoxItem ai &&
                Enum.TryParse<Models.ArrowStyle>(ai.Content?.ToString() ?? "Filled", out var arrowStyle))
                Dimension.ArrowStyle = arrowStyle;

            Dimension.ArrowSize = ArrowSizeSlider.Value;
            Dimension.Offset = OffsetSlider.Value;
            Dimension.IsFlipped = FlipCheckBox.IsChecked ?? false;
        }

        private string GetSelectedColorHex()
        {
            if (ColorCombo.SelectedItem is not ComboBoxItem item)
                return "#000000";

            return item.Content?.ToString() switch
            {
                "Black" => "#000000",
                "Dark Gray" => "#555555",
                "Red" => "#FF3B30",
                "Blue" => "#007AFF",
                "Green" => "#34C759",
                _ => "#000000"
            };
        }

        private static string HexToColorName(string hex)
        {
            // Upper-casing makes the match case-insensitive, so "#ff3b30" maps to Red.
            return hex.ToUpperInvariant() switch
            {
                "#000000" => "Black",
                "#555555" => "Dark Gray",
                "#FF3B30" => "Red",
                "#007AFF" => "Blue",
                "#34C759" => "Green",
                _ => "Black"
            };
        }

        private void UpdateSliderLabels()
        {
            // Returns early while either label is still null, so slider value changes raised
            // before both labels exist are ignored.
            if (ArrowSizeText == null || OffsetText == null) return;
            // The cast truncates, so 7.9 displays as "7px".
            ArrowSizeText.Text = $"{(int)ArrowSizeSlider.Value}px";
            OffsetText.Text = $"{(int)OffsetSlider.Value}px";
        }

        private static void SelectComboByContent(ComboBox combo, string content)
        {
            foreach (var item in combo.Items)
            {
                if (item is ComboBoxItem cbi && cbi.Content?.ToString() == content)
                {
                    combo.SelectedItem = cbi;
                    return;
                }
            }
        }

        private void ArrowSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateSliderLabels();
        }

        private void OffsetSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateSliderLabels();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyToDimension();
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var result = ThemedMessageBox.Show(
                "Delete this dimension?",
                "Delete",
                MessageBoxButton.YesNo,
                this);
            if (result == MessageBoxResult.Yes)
            {
                // Edits made in the dialog are not applied on this path.
                WasDeleted = true;
                DialogResult = true;
            }
        }
    }
}
