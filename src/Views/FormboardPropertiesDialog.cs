/*
 * Lets the user edit a formboard's sheet size, orientation, length unit, default font and
 * drawing-zone visibility in a WPF dialog while the shared FormboardData stays unchanged until
 * Apply. The constructor copies the data into local fields and sets the controls with
 * _isInitializing raised, so change handlers stay quiet, then renders once. Each handler updates a
 * local field and refreshes the affected display. Apply validates any custom size and then writes
 * everything back through ApplySettings; Cancel only sets DialogResult. After the dialog closes,
 * callers read WasApplied and ShouldApplyToExisting.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxdeLor.Models;

namespace IxdeLor.Views
{
    public partial class FormboardPropertiesDialog : Window
    {
        /// <summary>
        /// The target object, written only in ApplySettings, so cancelling leaves it exactly as it
        /// was passed in.
        /// </summary>
        private readonly FormboardData _data;

        /// <summary>
        /// Pending edits live in these locals until Apply and are dropped on Cancel.
        /// </summary>
        private FormboardPrintSize _localPrintSize;
        private SheetOrientation _localOrientation;
        private LengthUnit _localUnit;
        private string _localFontFamily;
        private double _localFontSize;
        private string _localFontWeight;
        private bool _localShowDrawingZones;

        public bool WasApplied { get; private set; } = false;
        /// <summary>
        /// Stays true while the constructor sets IsChecked, Text and Value, so the Changed handlers
        /// those assignments raise return early instead of overwriting locals or rendering half-set
        /// controls.
        /// </summary>
        private bool _isInitializing = true;

        public FormboardPropertiesDialog(FormboardData data)
        {
            InitializeComponent();
            _data = data;

            _localPrintSize = data.PrintSize;
            _localOrientation = data.Orientation;
            _localUnit = data.LengthUnit;
            _localFontFamily = data.DefaultFont;
            _localFontSize = data.DefaultFontSize;
            _localFontWeight = data.DefaultFontWeight;
            _localShowDrawingZones = data.ShowDrawingZones;

            // This must run before the flag is cleared, or the handlers would react to the initial
            // values.
            InitializeControls();

            _isInitializing = false;
            // The handlers were suppressed during setup, so this one call performs the first full
            // render.
            UpdateDisplay();
        }

        private void InitializeControls()
        {
            // If a value has no case here, every size radio stays unchecked.
            switch (_localPrintSize)
            {
                case FormboardPrintSize.AnsiA: SizeAnsiA.IsChecked = true; break;
                case FormboardPrintSize.AnsiB: SizeAnsiB.IsChecked = true; break;
                case FormboardPrintSize.AnsiC: SizeAnsiC.IsChecked = true; break;
                case FormboardPrintSize.AnsiD: SizeAnsiD.IsChecked = true; break;
                case FormboardPrintSize.AnsiE: SizeAnsiE.IsChecked = true; break;
                case FormboardPrintSize.Custom: SizeCustom.IsChecked = true; break;
            }

            // The stored custom numbers are shown as they are; GetCurrentSize and ChangeLocalUnit
            // then read this text as being in the current local unit.
            CustomWidthBox.Text = _data.CustomWidth.ToString();
            CustomHeightBox.Text = _data.CustomHeight.ToString();

            // Matches the stored family against the item text exactly; with no match, the index
            // stays below zero and the first item is chosen instead.
            for (int i = 0; i < FontFamilyCombo.Items.Count; i++)
            {
                var item = FontFamilyCombo.Items[i] as ComboBoxItem;
                if (item?.Content?.ToString() == _localFontFamily)
                {
                    FontFamilyCombo.SelectedIndex = i;
                    break;
                }
            }
            if (FontFamilyCombo.SelectedIndex < 0)
                FontFamilyCombo.SelectedIndex = 0;

            FontSizeSlider.Value = _localFontSize;

            for (int i = 0; i < FontWeightCombo.Items.Count; i++)
            {
                var item = FontWeightCombo.Items[i] as ComboBoxItem;
                // Unlike the family search, the weight search ignores case. With no match, it
                // falls back to index 1.
                if (string.Equals(item?.Content?.ToString(), _localFontWeight, StringComparison.OrdinalIgnoreCase))
                {
                    FontWeightCombo.SelectedIndex = i;
                    break;
                }
            }
            if (FontWeightCombo.SelectedIndex < 0)
                FontWeightCombo.SelectedIndex = 1;

            if (_localShowDrawingZones)
                ZonesShowRadio.IsChecked = true;
            else
                ZonesHideRadio.IsChecked = true;
        }

        private void DrawingZones_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            // Any radio change, on either button, sets the flag from the state of the Show radio.
            _localShowDrawingZones = ZonesShowRadio.IsChecked == true;
        }

        private void UpdateDisplay()
        {
            UpdateSizeDetails();
            UpdateOrientationButtons();
            UpdateUnitButtons();

            CustomSizePanel.Visibility = (_localPrintSize == FormboardPrintSize.Custom)
                ? Visibility.Visible : Visibility.Collapsed;

            // Only the custom-size unit captions change; the stored numbers are not converted
            // here.
            string unit = (_localUnit == LengthUnit.Millimeters) ? "mm" : "in";
            CustomWidthUnit.Text = unit;
            CustomHeightUnit.Text = unit;

            UpdateCurrentSizeDisplay();
            UpdateFontPreview();
        }

        /// <summary>
        /// The two arrays are paired by index, so each preset label shows its fixed millimetre
        /// size, or that size divided by 25.4 (254 mm shows as 10.0").
        /// </summary>
        private void UpdateSizeDetails()
        {
            var sizes = new[]
            {
                FormboardPrintSize.AnsiA, FormboardPrintSize.AnsiB, FormboardPrintSize.AnsiC,
                FormboardPrintSize.AnsiD, FormboardPrintSize.AnsiE
            };

            var labels = new[] { SizeAnsiADetail, SizeAnsiBDetail, SizeAnsiCDetail, SizeAnsiDDetail, SizeAnsiEDetail };

            for (int i = 0; i < sizes.Length; i++)
            {
                var (wMm, hMm) = PrintSizeHelper.GetDimensionsMm(sizes[i]);

                if (_localUnit == LengthUnit.Millimeters)
                    labels[i].Text = $"{wMm:F0} × {hMm:F0} mm";
                else
                    labels[i].Text = $"{wMm / 25.4:F1} × {hMm / 25.4:F1}\"";
            }
        }

        /// <summary>
        /// The selected button gets a filled highlight and white text, and the other is reset to a
        /// plain background; both are set each time, so repeated calls stay consistent.
        /// </summary>
        private void UpdateOrientationButtons()
        {
            if (_localOrientation == SheetOrientation.Portrait)
            {
                PortraitButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007AFF"));
                PortraitButton.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007AFF"));
                SetChildrenForeground(PortraitButton, Brushes.White);

                LandscapeButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0F0F0"));
                LandscapeButton.BorderBrush = Brushes.Transparent;
                SetChildrenForeground(LandscapeButton, Brushes.Black);
            }
            else
            {
                LandscapeButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007AFF"));
                LandscapeButton.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007AFF"));
                SetChildrenForeground(LandscapeButton, Brushes.White);

                PortraitButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0F0F0"));
                PortraitButton.BorderBrush = Brushes.Transparent;
                SetChildrenForeground(PortraitButton, Brushes.Black);
            }
        }

        private void UpdateUnitButtons()
        {
            if (_localUnit == LengthUnit.Inches)
            {
                InchesButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007AFF"));
                InchesButton.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007AFF"));
                SetChildrenForeground(InchesButton, Brushes.White);

                MillimetersButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0F0F0"));
                MillimetersButton.BorderBrush = Brushes.Transparent;
                SetChildrenForeground(MillimetersButton, Brushes.Black);
            }
            else
            {
                MillimetersButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007AFF"));
                MillimetersButton.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007AFF"));
                SetChildrenForeground(MillimetersButton, Brushes.White);

                InchesButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0F0F0"));
                InchesButton.BorderBrush = Brushes.Transparent;
                SetChildrenForeground(InchesButton, Brushes.Black);
            }
        }

        /// <summary>
        /// Recolours only TextBlocks that sit directly in a StackPanel child of the border; any
        /// other layout is left untouched.
        /// </summary>
        private void SetChildrenForeground(Border border, Brush brush)
        {
            if (border.Child is StackPanel sp)
            {
                foreach (var child in sp.Children)
                    if (child is TextBlock tb)
                        tb.Foreground = brush;
            }
        }

        private void UpdateCurrentSizeDisplay()
        {
            // The size comes back in millimetres and is converted to inches here for display only.
            var (w, h) = GetCurrentSize();

            if (_localUnit == LengthUnit.Millimeters)
                CurrentSizeDisplay.Text = $"Width: {w:F0}mm × Height: {h:F0}mm";
            else
                CurrentSizeDisplay.Text = $"Width: {w / 25.4:F1}\" × Height: {h / 25.4:F1}\"";

            OrientationLabel.Text = _localOrientation == SheetOrientation.Landscape ? "(Landscape)" : "(Portrait)";
        }

        /// <summary>
        /// Returns millimetres with the orientation applied. For custom sizes, unreadable or
        /// non-positive text becomes 500 in the current unit, so 500 in becomes 12700 mm. Landscape
        /// puts the larger side first and portrait the smaller, so 200 × 300 gives (300, 200) in
        /// landscape whatever order was typed.
        /// </summary>
        private (double width, double height) GetCurrentSize()
        {
            double w, h;

            if (_localPrintSize == FormboardPrintSize.Custom)
            {
                // On failure TryParse sets the out value to 0, which the checks below replace with
                // 500.
                double.TryParse(CustomWidthBox.Text, out w);
                double.TryParse(CustomHeightBox.Text, out h);
                if (w <= 0) w = 500;
                if (h <= 0) h = 500;

                if (_localUnit == LengthUnit.Inches)
                {
                    w *= 25.4;
                    h *= 25.4;
                }
            }
            else
            {
                (w, h) = PrintSizeHelper.GetDimensionsMm(_localPrintSize);
            }

            if (_localOrientation == SheetOrientation.Landscape)
                return (Math.Max(w, h), Math.Min(w, h));

            return (Math.Min(w, h), Math.Max(w, h));
        }

        private void UpdateFontPreview()
        {
            // If the preview element is missing, the method returns without changing anything.
            if (FontPreview == null) return;

            // When no family item is selected, a fixed default family is used; ApplySettings uses
            // the same fallback.
            string family = (FontFamilyCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Ubuntu Mono";
            double size = FontSizeSlider.Value;
            FontWeight weight = GetSelectedFontWeight();

            FontPreview.FontFamily = new FontFamily(family);
            FontPreview.FontSize = size;
            FontPreview.FontWeight = weight;

            FontSizeLabel.Text = $"{size:F0} pt";
        }

        private FontWeight GetSelectedFontWeight()
        {
            // Converts the combo label to a WPF weight; "Regular" and any unrecognised text map to
            // Normal.
            string w = (FontWeightCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Regular";

            switch (w)
            {
                case "Light": return FontWeights.Light;
                case "Medium": return FontWeights.Medium;
                case "SemiBold": return FontWeights.SemiBold;
                case "Bold": return FontWeights.Bold;
                default: return FontWeights.Normal;
            }
        }

        /// <summary>
        /// Reads whichever radio is checked; if none is, the previous size is kept and the display
        /// is still refreshed.
        /// </summary>
        private void PrintSize_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;

            if (SizeAnsiA.IsChecked == true)
                _localPrintSize = FormboardPrintSize.AnsiA;
            else if (SizeAnsiB.IsChecked == true)
                _localPrintSize = FormboardPrintSize.AnsiB;
            else if (SizeAnsiC.IsChecked == true)
                _localPrintSize = FormboardPrintSize.AnsiC;
            else if (SizeAnsiD.IsChecked == true)
                _localPrintSize = FormboardPrintSize.AnsiD;
            else if (SizeAnsiE.IsChecked == true)
                _localPrintSize = FormboardPrintSize.AnsiE;
            else if (SizeCustom.IsChecked == true)
                _localPrintSize = FormboardPrintSize.Custom;

            UpdateDisplay();
        }

        private void CustomSize_Changed(object sender, TextChangedEventArgs e)
        {
            if (_isInitializing) return;
            // Typing changes only the computed size line, because GetCurrentSize reads the boxes
            // live.
            UpdateCurrentSizeDisplay();
        }

        private void Portrait_Click(object sender, MouseButtonEventArgs e)
        {
            _localOrientation = SheetOrientation.Portrait;
            UpdateDisplay();
        }

        private void Landscape_Click(object sender, MouseButtonEventArgs e)
        {
            _localOrientation = SheetOrientation.Landscape;
            UpdateDisplay();
        }

        private void Inches_Click(object sender, MouseButtonEventArgs e)
        {
            ChangeLocalUnit(LengthUnit.Inches);
        }

        private void Millimeters_Click(object sender, MouseButtonEventArgs e)
        {
            ChangeLocalUnit(LengthUnit.Millimeters);
        }

        /// <summary>
        /// The custom boxes are converted while _localUnit still holds the old unit, so the same
        /// physical size is kept; assigning the new unit first would convert from the wrong unit.
        /// Text that does not parse is left as it is.
        /// </summary>
        private void ChangeLocalUnit(LengthUnit next)
        {
            if (double.TryParse(CustomWidthBox.Text, out double w))
                CustomWidthBox.Text = Services.LengthService.ConvertLength(w, _localUnit, next).ToString("F4");

            if (double.TryParse(CustomHeightBox.Text, out double h))
                CustomHeightBox.Text = Services.LengthService.ConvertLength(h, _localUnit, next).ToString("F4");

            _localUnit = next;
            UpdateDisplay();
        }

        private void FontSetting_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            UpdateFontPreview();
        }

        private void FontSetting_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing) return;
            UpdateFontPreview();
        }

        /// <summary>
        /// Preset sizes always pass. A custom size must parse as positive numbers and meet a
        /// minimum in the current unit: 3.5 in fails against 4.0, and 100 mm passes.
        /// </summary>
        private bool ValidateCustomSize()
        {
            if (_localPrintSize != FormboardPrintSize.Custom)
                return true;

            if (!double.TryParse(CustomWidthBox.Text, out double w) ||
                !double.TryParse(CustomHeightBox.Text, out double h) ||
                w <= 0 || h <= 0)
            {
                ThemedMessageBox.Show("Please enter valid width and height values.",
                    "Invalid Custom Size", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // The minimum is read in the unit currently shown, so switching units changes which
            // number applies.
            double min = _localUnit == LengthUnit.Inches ? 4.0 : 100.0;
            if (w < min || h < min)
            {
                ThemedMessageBox.Show(
                    $"Minimum size is {min} {(_localUnit == LengthUnit.Inches ? "inches" : "mm")}.",
                    "Invalid Custom Size", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Font settings are read from the controls rather than from the local font fields, which
        /// are only used to preselect items. Custom width and height are stored as the numbers
        /// typed, in the current unit.
        /// </summary>
        private void ApplySettings()
        {
            _data.PrintSize = _localPrintSize;
            _data.Orientation = _localOrientation;
            // The unit is written through SheetMeasurementSettings rather than assigned directly.
            Services.SheetMeasurementSettings.Apply(_data, _localUnit);

            if (_localPrintSize == FormboardPrintSize.Custom)
            {
                // Validation has already run in Apply_Click, but the 500 fallback below matches
                // GetCurrentSize in case this is reached with bad text.
                double.TryParse(CustomWidthBox.Text, out double w);
                double.TryParse(CustomHeightBox.Text, out double h);
                _data.CustomWidth = w > 0 ? w : 500;
                _data.CustomHeight = h > 0 ? h : 500;
            }

            _data.DefaultFont = (FontFamilyCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Ubuntu Mono";
            _data.DefaultFontSize = FontSizeSlider.Value;
            _data.DefaultFontWeight = (FontWeightCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Regular";
            _data.ShowDrawingZones = _localShowDrawingZones;

            // Lets the caller tell, after closing, whether FormboardData was changed.
            WasApplied = true;
        }

        /// <summary>
        /// Reads the checkbox each time it is accessed, so its value after closing reflects the
        /// final check state.
        /// </summary>
        public bool ShouldApplyToExisting => ApplyToExistingCheck.IsChecked == true;

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // On failure a warning has already been shown; returning here keeps the dialog open
            // with the edits intact.
            if (!ValidateCustomSize())
                return;

            ApplySettings();
            // Setting DialogResult closes a dialog shown with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is written back, so the data keeps its original values and WasApplied stays
            // false.
            DialogResult = false;
        }
    }
}
