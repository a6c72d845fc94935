/*
 * Shows a colour picker whose red, green and blue sliders, hex text box and preset swatches stay
 * in step, and returns the chosen text as SelectedHex when OK is pressed. Each input writes to the
 * others. The two flags mark which side is currently writing: the slider handler ignores changes
 * made from the hex side, and the text handler ignores text produced by the sliders, which
 * prevents a feedback loop. UpdatePreview always redraws from the slider values, so the preview
 * shows the last colour that parsed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace IxdeLor.Views
{
    public partial class ColorPickerDialog : Window
    {
        /// <summary>
        /// Keeps this default unless OK is pressed.
        /// </summary>
        public string SelectedHex { get; private set; } = "#000000";
        private bool _updatingFromSliders;
        private bool _updatingFromHex;

        public ColorPickerDialog(string initialHex)
        {
            InitializeComponent();
            BuildPresets();

            // Parse initial color
            try
            {
                // If the initial string does not parse, the catch falls back to white.
                var color = (Color)ColorConverter.ConvertFromString(initialHex);
                // The flag stops Slider_ValueChanged from rewriting the text box before the
                // initial string is placed in it.
                _updatingFromHex = true;
                SliderR.Value = color.R;
                SliderG.Value = color.G;
                SliderB.Value = color.B;
                _updatingFromHex = false;
                HexInput.Text = initialHex.StartsWith("#") ? initialHex : "#" + initialHex;
                UpdatePreview();
            }
            catch
            {
                HexInput.Text = "#FFFFFF";
                SliderR.Value = 255;
                SliderG.Value = 255;
                SliderB.Value = 255;
                UpdatePreview();
            }
        }

        // ── Preset swatches ──────────────────────────────────────────────────
        private static readonly string[] PresetColors =
        {
            // Grayscale
            "#FFFFFF", "#C0C0C0", "#808080", "#404040", "#000000",
            // Reds
            "#FF0000", "#CC0000", "#990000", "#660000", "#330000",
            // Oranges
            "#FF6600", "#FF9900", "#FFCC00", "#FFFF00", "#CCFF00",
            // Greens
            "#00FF00", "#00CC00", "#009900", "#006600", "#003300",
            // Cyans
            "#00FFFF", "#00CCCC", "#0099CC", "#0066CC", "#0033CC",
            // Blues, purples, pinks and pastels
            "#0000FF", "#0000CC", "#000099", "#000066", "#000033",
            "#9900FF", "#9900CC", "#990099", "#CC00CC", "#FF00FF",
            "#FF99CC", "#FFCCCC", "#FFFFCC", "#CCFFCC", "#CCFFFF",
        };

        /// <summary>
        /// Each swatch carries its hex string in Tag, so the click handler reads it back without a
        /// lookup.
        /// </summary>
        private void BuildPresets()
        {
            foreach (var hex in PresetColors)
            {
                var swatch = new Border
                {
                    Width = 24, Height = 24,
                    Margin = new Thickness(2),
                    CornerRadius = new CornerRadius(3),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(80, 80, 80)),
                    BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = hex
                };
                try { swatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
                catch { swatch.Background = Brushes.White; }

                swatch.MouseLeftButtonDown += PresetColor_Click;
                PresetPanel.Children.Add(swatch);
            }
        }

        private void PresetColor_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border { Tag: string hex })
            {
                // The flag stops each slider assignment from regenerating the text. Setting the
                // text afterward runs HexInput_TextChanged, which parses the same value again.
                _updatingFromHex = true;
                try
                {
                    var c = (Color)ColorConverter.ConvertFromString(hex);
                    SliderR.Value = c.R;
                    SliderG.Value = c.G;
                    SliderB.Value = c.B;
                }
                catch { }
                _updatingFromHex = false;
                HexInput.Text = hex;
                UpdatePreview();
            }
        }

        // ── Event handlers ───────────────────────────────────────────────────
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_updatingFromHex) return;
            _updatingFromSliders = true;
            // The casts truncate the slider doubles, so 127.9 becomes 127. X2 writes each channel
            // as two uppercase hex digits, so 255, 128, 0 gives "#FF8000".
            byte r = (byte)SliderR.Value, g = (byte)SliderG.Value, b = (byte)SliderB.Value;
            HexInput.Text = $"#{r:X2}{g:X2}{b:X2}";
            _updatingFromSliders = false;
            UpdatePreview();
        }

        private void HexInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text written by Slider_ValueChanged already matches the sliders, so parsing it again
            // is skipped.
            if (_updatingFromSliders) return;
            try
            {
                // Any string ColorConverter accepts works here, including colour names. Only R, G
                // and B are copied, so an alpha channel is dropped. Partial input that throws
                // leaves the sliders at the last valid colour.
                var color = (Color)ColorConverter.ConvertFromString(HexInput.Text);
                _updatingFromHex = true;
                SliderR.Value = color.R;
                SliderG.Value = color.G;
                SliderB.Value = color.B;
                _updatingFromHex = false;
                UpdatePreview();
            }
            catch { /* invalid hex while typing — ignore */ }
        }

        private void UpdatePreview()
        {
            // Reading the sliders rather than the text means half-typed input never blanks the
            // preview.
            byte r = (byte)SliderR.Value, g = (byte)SliderG.Value, b = (byte)SliderB.Value;
            ColorPreview.Background = new SolidColorBrush(Color.FromRgb(r, g, b));
            ValR.Text = r.ToString();
            ValG.Text = g.ToString();
            ValB.Text = b.ToString();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // The typed text is returned as is rather than rebuilt from the sliders, so it keeps
            // the user's form, such as a colour name.
            SelectedHex = HexInput.Text.Trim();
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
