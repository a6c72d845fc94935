using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxdeLor.Helpers;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    /// <summary>
    /// Properties panel for the currently selected wire.
    /// The panel is EDIT-BUFFERED. Setting the wire does not write into the wire
    /// model as a side effect — every value is staged in buffer properties and only
    /// committed when the bottom-right "Apply" button is pressed.
    /// </summary>
    public partial class WirePropertiesPanel : UserControl, INotifyPropertyChanged
    {
        private WireConnection? _wire;
        public event PropertyChangedEventHandler? PropertyChanged;

        // Emitted by Apply so the parent can refresh the canvas.
        public event EventHandler? WireChanged;

        // Wire ID
        private string _pWireId = "";

        // Edit-buffer backing fields.
        // Staged values — fed to the panel's TwoWay bindings, NOT the live wire.
        // Committed to the wire when the user clicks Apply, discarded on Discard.
        private string _pGauge = "";
        private string _pSignal = "";
        private string _pFunction = "";
        private string _pLabel = "";
        private string _pNotes = "";
        private string _pColorHex = "#000000";
        private string? _pStripeColorHex;
        private StripePattern _pStripePattern = StripePattern.None;

        /// <summary>
        /// DataContext is the panel itself, so every XAML binding resolves against the buffer
        /// properties below.
        /// </summary>
        public WirePropertiesPanel()
        {
            InitializeComponent();
            DataContext = this;
            // The palette must exist before the first selection is resolved; UpdateApplyState then
            // shows "No wire selected", since no wire is set yet.
            LoadAvailableColors();
            UpdateApplyState();
        }

        /// <summary>Selected wire to edit. Setting this swaps the buffer; it does NOT
        /// touch the wire model — commit happens on Apply.</summary>
        public WireConnection? Wire
        {
            get => _wire;
            set
            {
                _wire = value;
                // The palette is rebuilt before reseeding because ResolveSelectedColors matches
                // the staged hex against AvailableColors. If the combo boxes push a null selection
                // while the list is cleared, the colour setters ignore it and the staged hex stays
                // as it was.
                LoadAvailableColors();   // re-reads abbreviations from the library
                ReseedFromWire();
                OnPropertyChanged(nameof(Wire));
            }
        }

        private void ReseedFromWire()
        {
            if (_wire == null)
            {
                _pWireId = _pGauge = _pSignal = _pFunction = _pLabel = _pNotes = "";
                _pColorHex = "#000000";
                _pStripeColorHex = null;
                _pStripePattern = StripePattern.None;
            }
            else
            {
                _pWireId        = _wire.WireId ?? "";
                _pGauge         = _wire.Gauge ?? "";
                _pSignal        = _wire.Signal ?? "";
                _pFunction      = _wire.Function ?? "";
                // Fields are written directly rather than through the setters, so Function's
                // upper-casing is not applied to values read from the wire and no per-field Apply
                // check runs mid-reseed.
                _pLabel         = _wire.Label ?? "";
                _pNotes         = _wire.Notes ?? "";
                // A missing or empty colour is staged as black so ParseColor and FindColorMatch
                // always get a hex string.
                _pColorHex      = string.IsNullOrEmpty(_wire.Color) ? "#000000" : _wire.Color;
                _pStripeColorHex = _wire.StripeColor;
                _pStripePattern = _wire.StripePattern;
            }

            OnPropertyChanged(nameof(WireId));
            OnPropertyChanged(nameof(Gauge));
            OnPropertyChanged(nameof(Signal));
            OnPropertyChanged(nameof(Function));
            OnPropertyChanged(nameof(Label));
            OnPropertyChanged(nameof(Notes));
            OnPropertyChanged(nameof(HasStripe));
            OnPropertyChanged(nameof(StripePattern));
            OnPropertyChanged(nameof(ColorBrush));
            OnPropertyChanged(nameof(Labels));

            // Keep the colour dropdowns in sync with the staged color hex so picking
            //   a wire on the canvas seeds the dropdown with the wire's actual colour
            //   instead of leaving the previous wire's selection in place.
            ResolveSelectedColors();

            // New wire = clean buffer = Apply disabled.
            UpdateApplyState();
        }

        // ============================================================
        //  Buffer properties — TwoWay-bound by the XAML, edit-only
        // ============================================================

        public string WireId
        {
            get => _pWireId;
            // Notifying and re-checking Apply only on a real change keeps TwoWay bindings from
            // echoing the same value back.
            set { if (_pWireId != value) { _pWireId = value; OnPropertyChanged(nameof(WireId)); UpdateApplyState(); } }
        }
        public string Gauge
        {
            get => _pGauge;
            set { if (_pGauge != value) { _pGauge = value; OnPropertyChanged(nameof(Gauge)); UpdateApplyState(); } }
        }
        public string Signal
        {
            get => _pSignal;
            set { if (_pSignal != value) { _pSignal = value; OnPropertyChanged(nameof(Signal)); UpdateApplyState(); } }
        }
        public string Function
        {
            get => _pFunction;
            set
            {
                // Null becomes an empty string and the text is upper-cased, e.g. "gnd" is staged
                // as "GND". The comparison uses the coerced value.
                var coerced = value?.ToUpperInvariant() ?? "";
                if (_pFunction != coerced) { _pFunction = coerced; OnPropertyChanged(nameof(Function)); UpdateApplyState(); }
            }
        }
        public string Label
        {
            get => _pLabel;
            set { if (_pLabel != value) { _pLabel = value; OnPropertyChanged(nameof(Label)); UpdateApplyState(); } }
        }
        public string Notes
        {
            get => _pNotes;
            set { if (_pNotes != value) { _pNotes = value; OnPropertyChanged(nameof(Notes)); UpdateApplyState(); } }
        }

        public bool HasStripe
        {
            // Backed by presence of staged stripe color.
            get => !string.IsNullOrEmpty(_pStripeColorHex);
            set
            {
                // Turning the stripe on with no staged colour seeds red and Spiral. Turning it on
                // when a colour is already staged keeps that colour and pattern.
                if (value && string.IsNullOrEmpty(_pStripeColorHex))
                {
                    _pStripeColorHex = "#FF0000";
                    _pStripePattern = StripePattern.Spiral;
                }
                else if (!value)
                {
                    _pStripeColorHex = null;
                    _pStripePattern = StripePattern.None;
                }
                OnPropertyChanged(nameof(HasStripe));
                OnPropertyChanged(nameof(StripePattern));
                UpdateApplyState();
            }
        }

        public StripePattern StripePattern
        {
            get => _pStripePattern;
            // Changing the pattern never changes HasStripe; only the stripe colour decides it.
            set { if (_pStripePattern != value) { _pStripePattern = value; OnPropertyChanged(nameof(StripePattern)); UpdateApplyState(); } }
        }

        /// <summary>
        /// A new brush is built from the staged hex on every read, so raising ColorBrush is enough
        /// to refresh the swatch.
        /// </summary>
        public Brush ColorBrush => new SolidColorBrush(ParseColor(_pColorHex));

        /// <summary>
        /// Each read returns a new collection copied from the wire's list, so adds and removes only
        /// show after Labels is raised.
        /// </summary>
        public ObservableCollection<WireLabel> Labels => _wire == null ? new() : new(_wire.Labels);

        // ============================================================
        //  Wire colors (populates dropdowns)
        // ============================================================

        public ObservableCollection<ColorItem> AvailableColors { get; } = new();

        private ColorItem? _selectedColor;
        private ColorItem? _selectedStripeColor;

        /// <summary>
        /// Setter does not write to the live wire.
        /// Selecting a colour just stages it into the buffer (_pColorHex), and the
        /// canvas keeps its previous colour until the user clicks Apply.
        /// </summary>
        public ColorItem? SelectedColor
        {
            get => _selectedColor;
            set
            {
                _selectedColor = value;
                if (value != null)
                {
                    var hex = "#" + value.HexColor;
                    if (_pColorHex != hex)
                    {
                        _pColorHex = hex;
                        OnPropertyChanged(nameof(ColorBrush));
                        UpdateApplyState();
                    }
                }
                OnPropertyChanged(nameof(SelectedColor));
            }
        }

        /// <summary>Same edit-buffered model as <see cref="SelectedColor"/>.</summary>
        public ColorItem? SelectedStripeColor
        {
            get => _selectedStripeColor;
            set
            {
                _selectedStripeColor = value;
                // A stripe colour is only staged while the stripe is on, and a null selection
                // never clears it.
                if (value != null && HasStripe)
                {
                    var hex = "#" + value.HexColor;
                    if (_pStripeColorHex != hex) { _pStripeColorHex = hex; UpdateApplyState(); }
                }
                OnPropertyChanged(nameof(SelectedStripeColor));
            }
        }

        /// <summary>Fills the dropdowns from the standard palette, taking each
        /// colour's abbreviation from the library where it defines one.</summary>
        private void LoadAvailableColors()
        {
            AvailableColors.Clear();
            // Library names match palette names case-insensitively. A later library entry with the
            // same name overwrites an earlier one, and palette colours the library lacks keep
            // their default abbreviation.
            var abbrevMap = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var wc in ConnectorLibraryService.Instance.WireColors)
                abbrevMap[wc.Name] = wc.Abbreviation;

            foreach (var (name, hex, defAbbrev) in WireColorAbbreviations.Palette)
            {
                AvailableColors.Add(new ColorItem
                {
                    Name         = name,
                    HexColor     = hex,
                    Abbreviation = abbrevMap.TryGetValue(name, out var ab) ? ab : defAbbrev,
                });
            }
        }

        /// <summary>Match the staged hex against the dropdown items so each
        /// box reflects the staged value.</summary>
        private void ResolveSelectedColors()
        {
            _selectedColor = FindColorMatch(_pColorHex);
            _selectedStripeColor = string.IsNullOrEmpty(_pStripeColorHex) ? null : FindColorMatch(_pStripeColorHex);
            OnPropertyChanged(nameof(SelectedColor));
            OnPropertyChanged(nameof(SelectedStripeColor));
        }

        private ColorItem? FindColorMatch(string hex)
        {
            // The first pass is an exact hex match ignoring '#' and case; the first palette entry
            // with that hex wins.
            var target = hex.TrimStart('#').ToUpperInvariant();
            foreach (var c in AvailableColors)
                if (c.HexColor.ToUpperInvariant() == target) return c;

            // The fallback maps a hex outside the palette to the entry sharing its abbreviation.
            // If that also fails the dropdown is left blank.
            var abbr = WireColorAbbreviations.FindAbbreviation(target);
            foreach (var c in AvailableColors)
                if (c.Abbreviation == abbr) return c;

            return null;
        }

        // ============================================================
        //  Apply / Discard / Dirty-state
        // ============================================================

        private bool IsDirty()
        {
            // With no wire the buffer is never dirty, so Apply and Discard stay disabled.
            if (_wire == null) return false;
            return _pWireId        != (_wire.WireId ?? "")
                || _pGauge         != (_wire.Gauge ?? "")
                || _pSignal        != (_wire.Signal ?? "")
                || _pFunction      != (_wire.Function ?? "")
                || _pLabel         != (_wire.Label ?? "")
                || _pNotes         != (_wire.Notes ?? "")
                || !string.Equals(_pColorHex, _wire.Color, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(_pStripeColorHex ?? "", _wire.StripeColor ?? "", StringComparison.OrdinalIgnoreCase)
                || _pStripePattern  != _wire.StripePattern;
        }

        private void UpdateApplyState()
        {
            bool dirty = IsDirty();
            // The null checks let this run even if a named element has not been created yet.
            if (ApplyButton != null)   ApplyButton.IsEnabled   = dirty && _wire != null;
            if (DiscardButton != null) DiscardButton.IsEnabled = dirty && _wire != null;
            if (StatusText != null)
            {
                StatusText.Text = _wire == null
                    ? "No wire selected"
                    : (dirty ? "Unsaved changes" : "All changes saved");
                StatusText.Foreground = dirty
                    ? new SolidColorBrush(Color.FromRgb(0xCC, 0x88, 0x00))
                    : (Brush)FindResource("TextSecondary");
            }
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // Validation runs before any field is written, so a veto leaves both the wire and the
            // staged edits untouched for correction.
            if (_wire == null) return;

            // If this edit renames the wire, let the identity policy veto the
            // change before anything is written.
            try
            {
                WireIdentityPolicy.ValidateChange(_wire, _pWireId);
            }
            catch (WireIdentityException ex)
            {
                ThemedMessageBox.Show(
                    ex.Message, "Wire number",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.Window.GetWindow(this));
                return;
            }

            _wire.WireId      = _pWireId;
            _wire.Gauge       = _pGauge;
            _wire.Signal      = _pSignal;
            _wire.Function    = _pFunction;
            _wire.Label       = _pLabel;
            _wire.Notes       = _pNotes;
            _wire.Color       = _pColorHex;
            _wire.StripeColor = _pStripeColorHex;
            _wire.StripePattern = _pStripePattern;

            // Notify the canvas so the wire is redrawn.
            WireChanged?.Invoke(this, EventArgs.Empty);

            // After the commit the buffer equals the wire, so this disables Apply and Discard. The
            // flash then replaces the status text.
            UpdateApplyState();

            // Brief "saved" flash so the user sees confirmation.
            FlashSavedConfirmation();
        }

        private void DiscardButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the scalar fields are reverted; label adds and removes were already written to
            // the wire.
            ReseedFromWire();   // throws away _pWireId etc. and re-pulls from wire
        }

        private void FlashSavedConfirmation()
        {
            if (StatusText == null) return;
            StatusText.Text = "✓ Saved";
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x6A, 0xC8, 0x6A));

            // After 1.6 seconds the timer stops itself and restores the normal status text.
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.6)
            };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                UpdateApplyState();
            };
            timer.Start();
        }

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private static Color ParseColor(string hex)
        {
            // Only six hex digits are parsed, e.g. "#1A2B3C" gives R 26, G 43, B 60. Any other
            // length gives black, and a non-hex digit makes Convert.ToByte throw FormatException.
            hex = hex.TrimStart('#');
            if (hex.Length == 6)
            {
                return Color.FromRgb(
                    Convert.ToByte(hex.Substring(0, 2), 16),
                    Convert.ToByte(hex.Substring(2, 2), 16),
                    Convert.ToByte(hex.Substring(4, 2), 16));
            }
            return Colors.Black;
        }

        private void ColorPreview_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        // ============================================================
        //  Wire labels (cut markers)
        // ============================================================

        /// <summary>Adds a new label at the midpoint of segment 0 of the current wire,
        /// pre-populated with the wire number. The user can then edit the text. The
        /// label is committed to the wire immediately (no Apply needed) because the
        /// label list is a collection — not a buffered scalar.</summary>
        private void AddLabel_Click(object sender, RoutedEventArgs e)
        {
            if (_wire == null) return;
            // The text copies the wire's committed number, not a staged but unapplied one.
            var lbl = new WireLabel
            {
                Text         = _wire.WireId,
                SegmentIndex = 0,
                PositionT    = 0.5,
                LabelType    = WireLabelType.WireId,
            };
            // The label goes straight onto the wire, and WireChanged is raised without Apply.
            _wire.Labels.Add(lbl);
            OnPropertyChanged(nameof(Labels));
            WireChanged?.Invoke(this, EventArgs.Empty);
        }

        private void RemoveLabel_Click(object sender, RoutedEventArgs e)
        {
            if (_wire == null) return;
            // The Tag carries the label Id bound in the item template; an Id no longer in the list
            // is ignored.
            if (sender is System.Windows.Controls.Button b && b.Tag is Guid labelId)
            {
                var lbl = _wire.Labels.Find(l => l.Id == labelId);
                if (lbl != null)
                {
                    _wire.Labels.Remove(lbl);
                    OnPropertyChanged(nameof(Labels));
                    WireChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }

    /// <summary>
    /// Color item for dropdown: a swatch, the canonical name, the hex value and
    /// the abbreviation.
    /// </summary>
    public class ColorItem
    {
        public string Name        { get; set; } = "";
        public string HexColor    { get; set; } = "";
        /// <summary>
        /// Canonical 2-letter <see cref="WireColorAbbreviations"/> code
        /// (RD, BK, GN, ...).
        /// </summary>
        public string Abbreviation { get; set; } = "";

        public Color ColorValue
        {
            get
            {
                // Parses the same way as ParseColor: six hex digits, anything else is black.
                var hex = HexColor.TrimStart('#');
                if (hex.Length == 6)
                    return Color.FromRgb(
                        Convert.ToByte(hex.Substring(0, 2), 16),
                        Convert.ToByte(hex.Substring(2, 2), 16),
                        Convert.ToByte(hex.Substring(4, 2), 16));
                return Colors.Black;
            }
        }
    }
}
