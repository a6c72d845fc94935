/*
 * Binds a property panel to one SymbolInstance: assigning Symbol copies its fields into text boxes
 * and sliders, and each control's change handler writes the edited value back into that same
 * instance and raises SymbolChanged. The _isUpdating flag is held while UpdateFromSymbol fills the
 * controls, so the handlers neither write back nor fire the event during that fill. Pin editing is
 * shown only for Connector and CustomBlock symbols. Colors stay hex strings in the model and are
 * previewed through ParseColor, which falls back to white.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxdeLor.Models;

namespace IxdeLor.Views
{
    /// <summary>
    /// Simple row model holding a pin name, orientation text and a connection flag; the pin list in
    /// this panel is bound to PinInstance objects from the symbol.
    /// </summary>
    public class PinEditItem
    {
        public string Name { get; set; } = string.Empty;
        public string Orientation { get; set; } = string.Empty;
        public bool IsConnected { get; set; }
    }

    public partial class SymbolPropertiesPanel : UserControl
    {
        private SymbolInstance? _symbol;
        /// <summary>
        /// True only while UpdateFromSymbol runs; every edit handler checks it so control changes
        /// made by code are not treated as user edits.
        /// </summary>
        private bool _isUpdating = false;

        public event EventHandler? SymbolChanged;

        public SymbolPropertiesPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Assigning refills every control, even when the same instance is assigned again;
        /// assigning null disables the panel.
        /// </summary>
        public SymbolInstance? Symbol
        {
            get => _symbol;
            set
            {
                _symbol = value;
                UpdateFromSymbol();
            }
        }

        private void UpdateFromSymbol()
        {
            // Must be set before any control changes, because setting Text or a slider Value
            // raises TextChanged or ValueChanged at once; without it, filling the X box would make
            // Position_TextChanged parse the new X with the old symbol's Y and write that pair
            // back.
            _isUpdating = true;

            // The finally block clears the flag both on the null early return and if a control
            // assignment throws.
            try
            {
                if (_symbol == null)
                {
                    // The controls keep whatever the previous symbol showed; they are only
                    // disabled.
                    IsEnabled = false;
                    return;
                }

                IsEnabled = true;
                SymbolTypeText.Text = _symbol.Type.ToString();
                DesignatorTextBox.Text = _symbol.Designator;
                ValueTextBox.Text = _symbol.Value;
                // "F0" shows whole numbers, so a position of (12.6, 7.4) displays as "13" and "7";
                // editing only X to 20 then writes (20, 7), because both boxes are parsed again.
                PositionXTextBox.Text = _symbol.Position.X.ToString("F0");
                PositionYTextBox.Text = _symbol.Position.Y.ToString("F0");
                RotationSlider.Value = _symbol.Rotation;
                ScaleSlider.Value = _symbol.SymbolScale;
                FillColorTextBox.Text = _symbol.BodyFillColor;
                FillColorPreview.Background = new SolidColorBrush(ParseColor(_symbol.BodyFillColor));
                BorderColorTextBox.Text = _symbol.BodyBorderColor;
                BorderColorPreview.Background = new SolidColorBrush(ParseColor(_symbol.BodyBorderColor));
                BorderWidthSlider.Value = _symbol.BodyBorderWidth;
                FontSizeSlider.Value = _symbol.LabelFontSize;
                LabelOffsetXTextBox.Text = _symbol.LabelOffset.X.ToString("F0");
                LabelOffsetYTextBox.Text = _symbol.LabelOffset.Y.ToString("F0");

                // Show/hide pin section based on symbol type
                var showPins = _symbol.Type == SymbolType.Connector || _symbol.Type == SymbolType.CustomBlock;
                PinsSeparator.Visibility = showPins ? Visibility.Visible : Visibility.Collapsed;
                PinsHeader.Visibility = showPins ? Visibility.Visible : Visibility.Collapsed;
                PinListView.Visibility = showPins ? Visibility.Visible : Visibility.Collapsed;
                PinButtonsPanel.Visibility = showPins ? Visibility.Visible : Visibility.Collapsed;

                if (showPins)
                {
                    // For other types the list keeps its previous ItemsSource but stays collapsed.
                    PinListView.ItemsSource = _symbol.Pins;
                }
            }
            finally
            {
                _isUpdating = false;
            }
        }

        private void NotifySymbolChanged()
        {
            if (!_isUpdating)
            {
                SymbolChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void Designator_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_symbol != null && !_isUpdating)
            {
                _symbol.Designator = DesignatorTextBox.Text;
                NotifySymbolChanged();
            }
        }

        private void Value_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_symbol != null && !_isUpdating)
            {
                _symbol.Value = ValueTextBox.Text;
                NotifySymbolChanged();
            }
        }

        private void Position_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_symbol != null && !_isUpdating)
            {
                // Both boxes must parse; if either is empty or not a number, such as "1a", the
                // model keeps its previous position and no event fires. Parsing uses the current
                // culture.
                if (double.TryParse(PositionXTextBox.Text, out double x) &&
                    double.TryParse(PositionYTextBox.Text, out double y))
                {
                    _symbol.Position = new Point2D(x, y);
                    NotifySymbolChanged();
                }
            }
        }

        private void Rotation_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_symbol != null && !_isUpdating)
            {
                _symbol.Rotation = RotationSlider.Value;
                NotifySymbolChanged();
            }
        }

        private void Scale_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_symbol != null && !_isUpdating)
            {
                _symbol.SymbolScale = ScaleSlider.Value;
                NotifySymbolChanged();
            }
        }

        private void Rotate0_Click(object sender, RoutedEventArgs e) { SetRotation(0); }
        private void Rotate90_Click(object sender, RoutedEventArgs e) { SetRotation(90); }
        private void Rotate180_Click(object sender, RoutedEventArgs e) { SetRotation(180); }
        private void Rotate270_Click(object sender, RoutedEventArgs e) { SetRotation(270); }

        private void SetRotation(double degrees)
        {
            // Only moves the slider; the model update and the event come through
            // Rotation_ValueChanged. If the slider already holds that value, no ValueChanged is
            // raised and nothing is notified.
            RotationSlider.Value = degrees;
        }

        private void FillColor_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_symbol != null && !_isUpdating)
            {
                // The raw text is stored even when it is not a valid color; the preview then shows
                // white while the model keeps the text as typed.
                _symbol.BodyFillColor = FillColorTextBox.Text;
                FillColorPreview.Background = new SolidColorBrush(ParseColor(_symbol.BodyFillColor));
                NotifySymbolChanged();
            }
        }

        private void BorderColor_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_symbol != null && !_isUpdating)
            {
                _symbol.BodyBorderColor = BorderColorTextBox.Text;
                BorderColorPreview.Background = new SolidColorBrush(ParseColor(_symbol.BodyBorderColor));
                NotifySymbolChanged();
            }
        }

        private void FillColorPreview_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void BorderColorPreview_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void BorderWidth_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_symbol != null && !_isUpdating)
            {
                _symbol.BodyBorderWidth = BorderWidthSlider.Value;
                NotifySymbolChanged();
            }
        }

        private void FontSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_symbol != null && !_isUpdating)
            {
                _symbol.LabelFontSize = FontSizeSlider.Value;
                NotifySymbolChanged();
            }
        }

        private void LabelOffset_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_symbol != null && !_isUpdating)
            {
                // Same rule as position: both offset boxes must parse before the pair is written
                // back.
                if (double.TryParse(LabelOffsetXTextBox.Text, out double x) &&
                    double.TryParse(LabelOffsetYTextBox.Text, out double y))
                {
                    _symbol.LabelOffset = new Point2D(x, y);
                    NotifySymbolChanged();
                }
            }
        }

        private void AddPin_Click(object sender, RoutedEventArgs e)
        {
            if (_symbol != null && (_symbol.Type == SymbolType.Connector || _symbol.Type == SymbolType.CustomBlock))
            {
                // The name and offset follow the current count, so with three pins the new one is
                // named "4" at (-40, 60). After a removal the count shrinks, so a later name can
                // repeat an existing one.
                var newPin = new PinInstance
                {
                    Name = $"{_symbol.Pins.Count + 1}",
                    Position = new Point2D(-40, _symbol.Pins.Count * 20),
                    Orientation = PinOrientation.Left
                };
                _symbol.Pins.Add(newPin);
                // Reassigning the same list reference would not change the dependency property, so
                // the source is cleared first to make the ListView rebuild its rows.
                PinListView.ItemsSource = null;
                PinListView.ItemsSource = _symbol.Pins;
                NotifySymbolChanged();
            }
        }

        private void RemovePin_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no row is selected.
            if (_symbol != null && PinListView.SelectedItem is PinInstance pin)
            {
                _symbol.Pins.Remove(pin);
                PinListView.ItemsSource = null;
                PinListView.ItemsSource = _symbol.Pins;
                NotifySymbolChanged();
            }
        }

        /// <summary>
        /// TrimStart removes every leading '#'. Six hex digits give an opaque RGB color, and eight
        /// are read as ARGB with the alpha first: "#80FF0000" gives alpha 0x80 with full red. Any
        /// other length returns white, and so does a non-hex pair, because Convert.ToByte throws
        /// and the catch swallows it.
        /// </summary>
        private static Color ParseColor(string hex)
        {
            hex = hex.TrimStart('#');
            try
            {
                if (hex.Length == 6)
                {
                    return Color.FromRgb(
                        Convert.ToByte(hex.Substring(0, 2), 16),
                        Convert.ToByte(hex.Substring(2, 2), 16),
                        Convert.ToByte(hex.Substring(4, 2), 16));
                }
                else if (hex.Length == 8)
                {
                    return Color.FromArgb(
                        Convert.ToByte(hex.Substring(0, 2), 16),
                        Convert.ToByte(hex.Substring(2, 2), 16),
                        Convert.ToByte(hex.Substring(4, 2), 16),
                        Convert.ToByte(hex.Substring(6, 2), 16));
                }
            }
            catch { }
            // Fallback for unsupported lengths and for text that fails to parse.
            return Colors.White;
        }
    }
}
