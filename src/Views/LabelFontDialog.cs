/*
 * A modal window, built entirely in code, that edits a label's font family, size and weight,
 * starting from the values passed in. The constructor copies those inputs into the three Selected
 * properties, so after Cancel or closing the window the caller reads back the originals. OK copies
 * the two combo boxes and the slider into those properties and sets DialogResult to true. Cancel
 * sets it to false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using IxdeLor.Models;

namespace IxdeLor.Views
{
    public class LabelFontDialog : Window
    {
        private readonly ComboBox _fontFamilyCombo;
        private readonly Slider _fontSizeSlider;
        private readonly TextBlock _fontSizeLabel;
        private readonly ComboBox _fontWeightCombo;

        public LabelFontDialog(string fontFamily, double fontSize, FontWeightOption fontWeight)
        {
            SelectedFontFamily = fontFamily;
            SelectedFontSize = fontSize;
            SelectedFontWeight = fontWeight;
            Title = "Edit Label Font";
            Width = 320;
            Height = 250;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;

            var stack = new StackPanel { Margin = new Thickness(16) };

            // Font family
            stack.Children.Add(new TextBlock { Text = "Font Family", FontSize = 11, Margin = new Thickness(0, 0, 0, 4) });
            _fontFamilyCombo = new ComboBox { FontSize = 11, Margin = new Thickness(0, 0, 0, 12) };
            var families = new[] { "Segoe UI", "Arial", "Ubuntu Mono", "Courier New", "Times New Roman", "Consolas" };
            // If the incoming family is not one of the six listed (the match ignores case), the
            // combo falls back to Segoe UI, and pressing OK then replaces the original family with
            // Segoe UI.
            var selectedFamilyIndex = 0;
            for (int i = 0; i < families.Length; i++)
            {
                _fontFamilyCombo.Items.Add(new ComboBoxItem { Content = families[i] });
                if (string.Equals(families[i], fontFamily, StringComparison.OrdinalIgnoreCase))
                    selectedFamilyIndex = i;
            }
            _fontFamilyCombo.SelectedIndex = selectedFamilyIndex;
            stack.Children.Add(_fontFamilyCombo);

            // Font size
            var sizeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            sizeRow.Children.Add(new TextBlock { Text = "Font Size: ", FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
            _fontSizeLabel = new TextBlock { Text = $"{fontSize:F0}", FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            sizeRow.Children.Add(_fontSizeLabel);
            stack.Children.Add(sizeRow);

            // WPF's RangeBase keeps Value within Minimum and Maximum, so a starting size such as
            // 30 sits at 24. The label still reads 30 until the slider moves, but OK returns 24.
            _fontSizeSlider = new Slider
            {
                Minimum = 6, Maximum = 24, Value = fontSize, TickFrequency = 1, IsSnapToTickEnabled = true,
                Margin = new Thickness(0, 0, 0, 12)
            };
            // The label follows the slider as a whole number; F0 rounds any fractional value for
            // display only.
            _fontSizeSlider.ValueChanged += (s, e) => _fontSizeLabel.Text = $"{_fontSizeSlider.Value:F0}";
            stack.Children.Add(_fontSizeSlider);

            // Font weight
            stack.Children.Add(new TextBlock { Text = "Font Weight", FontSize = 11, Margin = new Thickness(0, 0, 0, 4) });
            _fontWeightCombo = new ComboBox { FontSize = 11, Margin = new Thickness(0, 0, 0, 16) };
            var weightNames = new[] { "Regular", "SemiBold", "Bold" };
            var weightValues = new[] { FontWeightOption.Regular, FontWeightOption.SemiBold, FontWeightOption.Bold };
            // An incoming weight that matches none of the three options shows as Regular.
            var selectedWeightIndex = 0;
            for (int i = 0; i < weightNames.Length; i++)
            {
                _fontWeightCombo.Items.Add(new ComboBoxItem { Content = weightNames[i] });
                if (weightValues[i] == fontWeight)
                    selectedWeightIndex = i;
            }
            _fontWeightCombo.SelectedIndex = selectedWeightIndex;
            stack.Children.Add(_fontWeightCombo);

            // Buttons
            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var cancelBtn = new Button { Content = "Cancel", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 8, 0) };
            // Setting DialogResult on a window shown with ShowDialog closes it and leaves the
            // Selected properties at their constructor values.
            cancelBtn.Click += (s, e) => { DialogResult = false; };
            btnRow.Children.Add(cancelBtn);
            var okBtn = new Button { Content = "OK", Padding = new Thickness(16, 6, 16, 6), IsDefault = true };
            okBtn.Click += (s, e) =>
            {
                // The family is only overwritten when an item is selected; the item's Content is
                // the string taken from the families array.
                if (_fontFamilyCombo.SelectedItem is ComboBoxItem cbi)
                    SelectedFontFamily = cbi.Content.ToString()!;
                SelectedFontSize = _fontSizeSlider.Value;
                var weightIdx = _fontWeightCombo.SelectedIndex;
                // An index outside the three options, such as -1 when nothing is selected, gives
                // Bold, not the Regular fallback used when the combo was filled.
                SelectedFontWeight = weightIdx >= 0 && weightIdx < weightValues.Length ? weightValues[weightIdx] : FontWeightOption.Bold;
                DialogResult = true;
            };
            btnRow.Children.Add(okBtn);
            stack.Children.Add(btnRow);

            Content = stack;
        }

        /// <summary>
        /// These hold the constructor inputs until OK overwrites them.
        /// </summary>
        public string SelectedFontFamily { get; private set; }
        public double SelectedFontSize { get; private set; }
        public FontWeightOption SelectedFontWeight { get; private set; }
    }
}
