/*
 * Edits one schematic wire's properties in a modal dialog. The constructor fills the colour,
 * stripe, gauge and wire-type lists, then LoadData selects entries matching the wire, so the lists
 * must be filled before loading. Colour items carry "#"+hex in Tag, wire-type items carry the
 * type's Guid, and the selection is matched back to those tags. Apply_Click checks the new wire
 * number before writing anything, copies the trimmed fields onto the same WireConnection instance
 * and closes with DialogResult true; Cancel writes nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxdeLor.Helpers;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views;

public partial class SchematicWirePropertiesDialog : Window
{
    /// <summary>
    /// Display order of the gauge list; a stored gauge is matched against these strings ignoring
    /// case.
    /// </summary>
    private static readonly string[] StandardGauges =
        ["10 AWG", "12 AWG", "14 AWG", "16 AWG", "18 AWG", "20 AWG", "22 AWG", "24 AWG", "26 AWG"];

    private readonly WireConnection _wire;
    /// <summary>
    /// Set only by Apply_Click, just before the dialog closes with a true result.
    /// </summary>
    public bool WasApplied { get; private set; }

    public SchematicWirePropertiesDialog(WireConnection wire)
    {
        InitializeComponent();
        _wire = wire;

        PopulateColorCombos();
        PopulateGaugeCombo();
        PopulateWireTypeCombo();
        LoadData();
    }

    /// <summary>
    /// Starts empty so it is never null, even if the library has no wire types.
    /// </summary>
    private IReadOnlyList<WireTypeDefinition> _wireTypes = Array.Empty<WireTypeDefinition>();

    private void PopulateColorCombos()
    {
        // Pull editable abbreviations from the connector library so a
        // tech can override e.g. WHT -> WH without touching code.
        var libraryAbbr = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Library entries are keyed by colour name ignoring case, so "white" overrides the
        // palette's "White"; a later duplicate name wins.
        foreach (var c in ConnectorLibraryService.Instance.WireColors)
            libraryAbbr[c.Name] = c.Abbreviation;

        // Palette names and hex values stay fixed; only the abbreviation comes from the library
        // when the name is found there.
        var palette = WireColorAbbreviations.Palette
            .Select(p => (Name: p.Name, Hex: p.Hex,
                          Abbr: libraryAbbr.TryGetValue(p.Name, out var abbr) ? abbr : p.Abbreviation))
            .ToArray();

        foreach (var (name, hex, abbr) in palette)
            ColorCombo.Items.Add(CreateColorItem(name, hex, abbr));

        // The "None" item has an empty Tag, which Apply_Click turns into a null StripeColor.
        var noneItem = new ComboBoxItem
        {
            Tag = "",
            Content = new TextBlock
            {
                Text = "None",
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99)),
            }
        };
        // "None" must stay at index 0, because LoadData selects index 0 for a wire without a
        // stripe.
        StripeCombo.Items.Add(noneItem);

        foreach (var (name, hex, abbr) in palette)
            StripeCombo.Items.Add(CreateColorItem(name, hex, abbr));
    }

    private static ComboBoxItem CreateColorItem(string name, string hex, string abbr)
    {
        var swatch = new System.Windows.Shapes.Rectangle
        {
            Width = 16, Height = 16, RadiusX = 2, RadiusY = 2,
            Fill = BrushFromHex(hex),
            Stroke = new SolidColorBrush(Colors.Gray),
            StrokeThickness = 0.5,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var label = new TextBlock
        {
            Text = $"{name} ({abbr})",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        panel.Children.Add(swatch);
        panel.Children.Add(label);

        // The "#" prefix is added here, so Tag values are "#"+hex whatever the palette string
        // holds.
        return new ComboBoxItem
        {
            Content = panel,
            Tag = "#" + hex,
        };
    }

    private static SolidColorBrush BrushFromHex(string hex)
    {
        try
        {
            var h = hex.Replace("#", "");
            // Only the first six hex digits are read, so "FF8000" gives r=255, g=128, b=0 and any
            // extra digits are ignored.
            if (h.Length >= 6)
            {
                var r = Convert.ToByte(h.Substring(0, 2), 16);
                var g = Convert.ToByte(h.Substring(2, 2), 16);
                var b = Convert.ToByte(h.Substring(4, 2), 16);
                return new SolidColorBrush(Color.FromRgb(r, g, b));
            }
        }
        catch { }
        // Reached for strings shorter than six digits or digits that fail to parse; the swatch
        // then shows black.
        return System.Windows.Media.Brushes.Black ?? new SolidColorBrush(Colors.Black);
    }

    private void PopulateGaugeCombo()
    {
        foreach (var g in StandardGauges)
            GaugeCombo.Items.Add(g);
    }

    private void PopulateWireTypeCombo()
    {
        // A missing service or list leaves only the "(None)" entry.
        _wireTypes = ConnectorLibraryService.Instance?.WireTypes?.ToList()
                     ?? new List<WireTypeDefinition>();

        // "None" entry — clears Wire.WireTypeId.
        WireTypeCombo.Items.Add(new ComboBoxItem
        {
            Content = "(None)",
            Tag = null
        });

        foreach (var t in _wireTypes)
        {
            var display = string.IsNullOrEmpty(t.Description)
                ? t.Name
                : $"{t.Name} — {t.Description}";
            WireTypeCombo.Items.Add(new ComboBoxItem
            {
                Content = display,
                Tag = t.Id
            });
        }
    }

    private void LoadData()
    {
        HeaderSubtitle.Text = $"{_wire.WireId} — {_wire.Waypoints.Count} waypoints";

        WireIdBox.Text = _wire.WireId;
        SignalBox.Text = _wire.Signal;
        FunctionBox.Text = _wire.Function;
        NotesBox.Text = _wire.Notes;

        SelectColorByHex(ColorCombo, _wire.Color, 0);

        // Stripe: select matching color or "None"
        if (string.IsNullOrWhiteSpace(_wire.StripeColor))
            StripeCombo.SelectedIndex = 0; // "None"
        else
            SelectColorByHex(StripeCombo, _wire.StripeColor, 0);

        // Gauge — try to match from standards list, else set as editable text
        bool gaugeMatched = false;
        if (!string.IsNullOrWhiteSpace(_wire.Gauge))
        {
            for (int i = 0; i < GaugeCombo.Items.Count; i++)
            {
                // Items here are plain strings, so a stored "12 awg" selects "12 AWG".
                if (string.Equals(GaugeCombo.Items[i]?.ToString(), _wire.Gauge, StringComparison.OrdinalIgnoreCase))
                {
                    GaugeCombo.SelectedIndex = i;
                    gaugeMatched = true;
                    break;
                }
            }
            // A non-standard gauge is kept as the combo's text, and Apply_Click reads
            // GaugeCombo.Text, so it survives a round trip.
            if (!gaugeMatched)
                GaugeCombo.Text = _wire.Gauge;
        }

        // Signal type
        string[] signalTypes = ["Signal", "Power", "Ground", "Bus", "Data"];
        // The index found here is applied directly to SignalTypeCombo, so that combo's items must
        // be in this same order. Without a match the selection is left as it is.
        for (int i = 0; i < signalTypes.Length; i++)
        {
            if (string.Equals(_wire.SignalType, signalTypes[i], StringComparison.OrdinalIgnoreCase))
            {
                SignalTypeCombo.SelectedIndex = i;
                break;
            }
        }

        // Wire type — find the ComboBoxItem whose Tag matches the wire's
        // WireTypeId. Items[0] is "(None)" with Tag = null; the rest carry
        // their type's Id as a Guid.
        if (_wire.WireTypeId.HasValue)
        {
            for (int i = 0; i < WireTypeCombo.Items.Count; i++)
            {
                // Skips any item that is not a ComboBoxItem instead of failing on the cast.
                if (WireTypeCombo.Items[i] is not ComboBoxItem item) continue;
                // If no item carries this Guid, nothing is selected, and Apply_Click will then
                // clear WireTypeId.
                if (item.Tag is Guid gid && gid == _wire.WireTypeId.Value)
                {
                    WireTypeCombo.SelectedIndex = i;
                    break;
                }
            }
        }
        else
        {
            WireTypeCombo.SelectedIndex = 0;
        }
    }

    private void SelectColorByHex(ComboBox combo, string hex, int fallbackIndex)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            combo.SelectedIndex = fallbackIndex;
            return;
        }

        // The "#" is removed from both sides and case is ignored, so "#ff0000" matches a Tag of
        // "#FF0000".
        string searchHex = hex.Replace("#", "").ToUpperInvariant();

        // Try exact hex match against ComboBoxItem.Tag
        for (int i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ComboBoxItem item &&
                item.Tag is string tag &&
                tag.Replace("#", "").Equals(searchHex, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = i;
                return;
            }
        }

        // Try abbreviation match
        string abbr = WireColorAbbreviations.FindAbbreviation(hex);
        // Second pass: when no exact hex matches, the first item whose tag gives the same
        // abbreviation as the stored colour is selected.
        for (int i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ComboBoxItem item &&
                item.Tag is string tag)
            {
                string itemAbbr = WireColorAbbreviations.FindAbbreviation(tag);
                if (itemAbbr == abbr)
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
        }

        // No match found
        combo.SelectedIndex = fallbackIndex;
    }

    private void ColorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    private string GetSelectedHex(ComboBox combo)
    {
        // Returns the raw Tag, which for the stripe list may be the empty "None" tag.
        if (combo.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            return tag;
        // With nothing selected the wire is saved as black.
        return "#000000";
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // WireId is the permanent number — changing it is blocked once the
        // wire is locked in pricing (part tree / BOM). WireIdBox is readonly
        // while locked, so this guard only bites on a genuine edit.
        try { WireIdentityPolicy.ValidateChange(_wire, WireIdBox.Text.Trim()); }
        catch (WireIdentityException ex)
        {
            // Returns before any field is written, so a rejected number leaves the wire unchanged.
            ThemedMessageBox.Show(ex.Message, "Wire number", MessageBoxButton.OK, this);
            return;
        }
        _wire.WireId = WireIdBox.Text.Trim();
        _wire.Signal = SignalBox.Text.Trim();
        _wire.Function = FunctionBox.Text.Trim();
        _wire.Color = GetSelectedHex(ColorCombo);
        _wire.Gauge = GaugeCombo.Text.Trim();
        _wire.Notes = NotesBox.Text.Trim();

        // Stripe color
        string stripeHex = GetSelectedHex(StripeCombo);
        // Only the empty "None" tag becomes null; if no stripe item is selected, the "#000000"
        // default is stored as a black stripe.
        _wire.StripeColor = string.IsNullOrWhiteSpace(stripeHex) ? null : stripeHex;

        // Signal type
        if (SignalTypeCombo.SelectedItem is ComboBoxItem sigItem)
            _wire.SignalType = sigItem.Content?.ToString() ?? "Signal";

        // Wire type (guid). Item 0 = "(None)" with Tag null = clear.
        _wire.WireTypeId = WireTypeCombo.SelectedItem is ComboBoxItem wtItem && wtItem.Tag is Guid gid
            ? gid
            : null;

        WasApplied = true;
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
