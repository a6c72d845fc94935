/*
 * Builds one new wire from a fixed source, which is either a connector node or a splice, to a
 * chosen destination. The destination can be another node's pin, a splice or a new loose end, and
 * the wire is added through FormboardViewModel. Each constructor runs PopulateFields, which fills
 * the FROM pin list and the TO connector list. Selection handlers then store the picked endpoints
 * in the _selected* fields and refresh the summary chips. Add_Click validates those fields,
 * creates the wire with AddWire, rewires its ends for splices or loose ends, and applies the wire
 * properties and optional branch routing. Callers read CreatedWire after the dialog closes with a
 * true DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

public partial class AddConnectionDialog : Window
{
    /// <summary>
    /// Exactly one of _sourceNode and _sourceSplice is set, depending on which constructor ran.
    /// Most branches below test which one is non-null.
    /// </summary>
    private readonly FormboardNode? _sourceNode;
    private readonly FormboardSplice? _sourceSplice;
    private readonly FormboardViewModel _viewModel;

    /// <summary>
    /// Stays null unless Add_Click reaches a create branch; it is set before DialogResult becomes
    /// true.
    /// </summary>
    public FormboardWire? CreatedWire { get; private set; }

    // Model entries for lists
    private class PinEntry
    {
        /// <summary>
        /// Pin is filled for connector pins and SplicePin for splice positions. Number is always
        /// set, so filtering and labels can rely on it.
        /// </summary>
        public ConnectorPin? Pin { get; set; }
        public string? SplicePin { get; set; }
        public string Number { get; set; } = "";
        public string? Name { get; set; }
        /// <summary>
        /// False when the position already carries a wire; such rows are shown dimmed and disabled.
        /// </summary>
        public bool IsAvailable { get; set; }
    }

    /// <summary>
    /// One row of the TO list. Each entry sets exactly one of Node, Splice or IsNewLooseEnd, and
    /// ToConnectorList_SelectionChanged branches on which one.
    /// </summary>
    private class ConnectorEntry
    {
        public FormboardNode? Node { get; set; }
        public FormboardSplice? Splice { get; set; }
        public bool IsNewLooseEnd { get; set; }
        public int AvailablePinCount { get; set; }
        public string Title { get; set; } = "";
        public string Detail { get; set; } = "";
        /// <summary>
        /// Matched case-insensitively by FilterToConnectors, so these words are what a user can
        /// search for.
        /// </summary>
        public string SearchText { get; set; } = "";
    }

    /// <summary>
    /// Full unfiltered lists; the Filter* methods rebuild the ListBox items from them on every
    /// keystroke.
    /// </summary>
    private List<PinEntry> _allFromPins = new();
    private List<ConnectorEntry> _allToConnectors = new();
    private List<PinEntry> _allToPins = new();

    // Selected state
    private ConnectorPin? _selectedFromPin;
    private string? _selectedFromSplicePin;
    private FormboardNode? _selectedDestNode;
    private FormboardSplice? _selectedDestSplice;
    private ConnectorPin? _selectedDestPin;
    private string? _selectedDestSplicePin;
    private bool _selectedDestIsLooseEnd;
    /// <summary>
    /// Remembers the function text this dialog wrote itself, so a later splice choice may replace
    /// it without overwriting text the user typed.
    /// </summary>
    private string? _autoFilledFunction;

    public AddConnectionDialog(FormboardNode sourceNode, FormboardViewModel viewModel)
    {
        InitializeComponent();
        // Wheel handling is hooked before the fields are set; it depends only on the list
        // controls.
        UseOneRowWheelScrolling(FromPinList, ToConnectorList, ToPinList);
        _sourceNode = sourceNode;
        _viewModel = viewModel;
        // Must run after _viewModel and the source are assigned, because it reads both.
        PopulateFields();
    }

    public AddConnectionDialog(FormboardSplice sourceSplice, FormboardViewModel viewModel)
    {
        InitializeComponent();
        UseOneRowWheelScrolling(FromPinList, ToConnectorList, ToPinList);
        _sourceSplice = sourceSplice;
        _viewModel = viewModel;
        PopulateFields();
    }

    private readonly List<CheckBox> _branchCheckBoxes = new();

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Caps the window at the work area height minus 20 and places it 10 px below the work area
        // top, so a tall dialog fits on small screens.
        double maxH = SystemParameters.WorkArea.Height - 20;
        if (Height > maxH)
        {
            Height = maxH;
            Top = SystemParameters.WorkArea.Top + 10;
        }
        FromPinSearch.Focus();
    }

    private void PopulateFields()
    {
        // Auto-numbering is on at start, so the ID box is locked until AutoNumberCheck is cleared.
        WireIdBox.Text = GenerateNextWireId();
        WireIdBox.IsEnabled = false;

        WireTypeCombo.Items.Clear();
        // A null Tag marks "Unspecified"; WireTypeCombo_SelectionChanged and Add_Click only act on
        // Guid tags, so this entry leaves the gauge alone and stores no type.
        WireTypeCombo.Items.Add(new ComboBoxItem { Content = "Unspecified", Tag = null });
        foreach (var wt in ConnectorLibraryService.Instance.WireTypes)
        {
            WireTypeCombo.Items.Add(new ComboBoxItem { Content = wt.Name, Tag = wt.Id });
        }
        WireTypeCombo.SelectedIndex = 0;

        // Wire color / stripe color pickers
        WireColorPicker.Attach(this, WireColorCombo, StripeColorCombo,
            defaultColor: "Black", defaultStripe: null);

        // Source line
        if (_sourceNode != null)
        {
            HeaderTitle.Text = $"Add Connection — {_sourceNode.Designator}";
            FromConnectorLabel.Text = _sourceNode.Designator;
            var connName = _sourceNode.Connector?.PartNumber ?? "Connector";
            var pinCount = _sourceNode.Connector?.Pins.Count ?? 0;
            FromConnectorDetail.Text = $"{connName}\n{pinCount} pins total";
        }
        else if (_sourceSplice != null)
        {
            HeaderTitle.Text = $"Add Connection — {_sourceSplice.Designator}";
            FromConnectorLabel.Text = _sourceSplice.Designator;
            FromConnectorDetail.Text = $"{_sourceSplice.Type.DisplayName()} Splice\n{_sourceSplice.WireCount} positions";
            // A splice source can carry a function, which is copied into the function box at once
            // when the box is empty.
            PrefillFunctionFromSplice(_sourceSplice);
        }

        // The order matters: the lists must exist before UpdateSummary reads the selections they
        // produce.
        PopulateFromPins();
        PopulateToConnectors();
        UpdateWirePreview();
        UpdateSummary();
    }

    private void PopulateFromPins()
    {
        _allFromPins.Clear();

        if (_sourceNode != null)
        {
            var pins = _sourceNode.Connector?.Pins ?? new List<ConnectorPin>();
            // Numeric pin numbers sort by value; anything non-numeric gets 999 and lands after
            // them. For example "10","2","A" becomes 2, 10, A, and OrderBy keeps the original
            // order among equal keys.
            foreach (var pin in pins.OrderBy(p => int.TryParse(p.Number, out int n) ? n : 999))
            {
                // A pin counts as used if any wire already ends on it, at either end.
                bool connected = IsPinConnected(_sourceNode, pin);
                _allFromPins.Add(new PinEntry
                {
                    Pin = pin,
                    Number = pin.Number,
                    Name = pin.Name,
                    IsAvailable = !connected
                });
            }
        }
        else if (_sourceSplice != null)
        {
            // Generate pin entries for splice positions
            for (int i = 1; i <= _sourceSplice.WireCount; i++)
            {
                // Splice positions are numbered from 1 to WireCount, and the label string is what
                // SpliceConnection.PinLabel is compared with.
                string pinLabel = i.ToString();
                
                // Check if a connection is already made at this position
                bool isConnected = _sourceSplice.Connections.Any(c => c.PinLabel == pinLabel);
                
                _allFromPins.Add(new PinEntry
                {
                    SplicePin = pinLabel,
                    Number = pinLabel,
                    Name = "",
                    IsAvailable = !isConnected
                });
            }
        }

        // An empty filter shows every entry and triggers the first-available auto-selection.
        FilterFromPins("");
    }

    private void FilterFromPins(string filter)
    {
        FromPinList.Items.Clear();
        // A blank filter uses the list itself; otherwise it matches the pin number or name
        // case-insensitively. For example "2" matches pins 2, 12 and 20.
        var query = string.IsNullOrWhiteSpace(filter)
            ? _allFromPins
            : _allFromPins.Where(p =>
                p.Number.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                (p.Name ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();

        foreach (var entry in query)
        {
            string label = FormatPinLabel(entry);
            var item = new ListBoxItem
            {
                Content = CreatePinContent(label, entry.IsAvailable),
                Tag = entry,
                IsEnabled = entry.IsAvailable
            };
            if (!entry.IsAvailable)
            {
                item.Opacity = 0.4;
            }
            FromPinList.Items.Add(item);
        }

        // Auto-select first available pin
        if (FromPinList.SelectedItem == null)
        {
            foreach (ListBoxItem item in FromPinList.Items)
            {
                if (item.IsEnabled)
                {
                    FromPinList.SelectedItem = item;
                    break;
                }
            }
        }
    }

    private void FromPinSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        FilterFromPins(FromPinSearch.Text);
    }

    private void FromPinList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Both are cleared first, so a row of the other kind, or no row, cannot leave a stale pin
        // behind.
        _selectedFromPin = null;
        _selectedFromSplicePin = null;
        if (FromPinList.SelectedItem is ListBoxItem item && item.Tag is PinEntry entry)
        {
            _selectedFromPin = entry.Pin;
            _selectedFromSplicePin = entry.SplicePin;
        }
        UpdateSummary();
    }

    private void PopulateToConnectors()
    {
        _allToConnectors.Clear();

        // Add nodes
        foreach (var node in _viewModel.Nodes.Where(n => _sourceNode == null || n.Id != _sourceNode.Id).OrderBy(n => NaturalKey(n.Designator), StringComparer.OrdinalIgnoreCase))
        {
            var pins = node.Connector?.Pins ?? new List<ConnectorPin>();
            int availablePins = pins.Count(p => !IsPinConnected(node, p));
            // Nodes with no free pin are left out of the list entirely.
            if (availablePins == 0) continue;

            string connName = node.Connector?.PartNumber ?? "Connector";
            _allToConnectors.Add(new ConnectorEntry
            {
                Node = node,
                AvailablePinCount = availablePins,
                Title = node.Designator,
                Detail = $"{connName} — {availablePins} avail",
                SearchText = $"{node.Designator} {connName} {node.Connector?.Manufacturer} {node.Function}"
            });
        }

        // Add splices
        foreach (var splice in _viewModel.Splices.Where(s => _sourceSplice == null || s.Id != _sourceSplice.Id).OrderBy(s => NaturalKey(s.Designator), StringComparer.OrdinalIgnoreCase))
        {
            _allToConnectors.Add(new ConnectorEntry
            {
                Splice = splice,
                AvailablePinCount = splice.WireCount - splice.Connections.Count,
                Title = splice.Designator,
                Detail = $"{splice.Type.DisplayName()} Splice",
                SearchText = $"{splice.Designator} splice {SpliceFunctionOf(splice)}"
            });
        }

        // Add "New Loose End" option
        _allToConnectors.Add(new ConnectorEntry
        {
            IsNewLooseEnd = true,
            AvailablePinCount = 1,
            Title = "Loose End (pigtail)",
            Detail = "Wire leaves the harness as a flying lead",
            SearchText = "loose end pigtail flying lead"
        });

        // Apply any search text already entered
        FilterToConnectors(ToConnectorSearch?.Text ?? "");
    }

    private void FilterToConnectors(string filter)
    {
        ToConnectorList.Items.Clear();
        // Trims the filter, so a search of only spaces shows every entry.
        string search = filter.Trim();

        foreach (var entry in _allToConnectors)
        {
            if (search.Length > 0 && !entry.SearchText.Contains(search, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = entry.Title,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimary")
            });
            panel.Children.Add(new TextBlock
            {
                Text = entry.Detail,
                FontSize = 9,
                Foreground = (System.Windows.Media.Brush)FindResource("TextSecondary")
            });

            var item = new ListBoxItem
            {
                Content = panel,
                Tag = entry
            };
            ToConnectorList.Items.Add(item);
        }

        // Auto-select the only result when filtering down to a single node
        if (search.Length > 0 && ToConnectorList.Items.Count == 1)
        {
            ToConnectorList.SelectedIndex = 0;
        }
    }

    private void ToConnectorSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        FilterToConnectors(ToConnectorSearch.Text);
    }

    // Zero-pads digit runs so "W2-4" sorts after "W2-3" and before "W2-10".
    private static string NaturalKey(string? s)
    {
        // Runs of digits are left-padded to six characters. For example "W2-10" becomes
        // "W000002-000010" and "W2-4" becomes "W000002-000004", which then compare correctly as
        // text. Runs longer than six digits keep their length.
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder();
        int i = 0;
        while (i < s.Length)
        {
            if (char.IsDigit(s[i]))
            {
                int start = i;
                while (i < s.Length && char.IsDigit(s[i])) i++;
                sb.Append(s.Substring(start, i - start).PadLeft(6, '0'));
            }
            else
            {
                sb.Append(s[i++]);
            }
        }
        return sb.ToString();
    }

    private string SpliceFunctionOf(FormboardSplice splice)
    {
        // An explicit SpliceFunction wins. Otherwise the first non-blank WireFunction among wires
        // on either end of the splice is used, in the view model's wire order, and "" if none
        // exists.
        if (!string.IsNullOrWhiteSpace(splice.SpliceFunction))
        {
            return splice.SpliceFunction;
        }
        return _viewModel.Wires
            .Where(w => w.StartSplice?.Id == splice.Id || w.EndSplice?.Id == splice.Id)
            .Select(w => w.WireFunction)
            .FirstOrDefault(fn => !string.IsNullOrWhiteSpace(fn)) ?? "";
    }

    private void PrefillFunctionFromSplice(FormboardSplice splice)
    {
        string function = SpliceFunctionOf(splice);
        if (string.IsNullOrWhiteSpace(function)) return;

        // Only overwrite an empty box or a value that was filled in automatically
        string current = WireFunctionBox.Text.Trim();
        // For example, if the box was auto-filled "GND" from one splice, choosing a splice with
        // "PWR" replaces it. If the user had typed "SIG" instead, the text stays because it
        // matches neither empty nor _autoFilledFunction.
        if (current.Length == 0 || string.Equals(current, _autoFilledFunction, StringComparison.OrdinalIgnoreCase))
        {
            WireFunctionBox.Text = function;
            _autoFilledFunction = function;
        }
    }

    private void ToConnectorList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // All destination state is reset before the new row is read, so switching from a node to a
        // splice cannot keep the old pin.
        _selectedDestNode = null;
        _selectedDestSplice = null;
        _selectedDestPin = null;
        _selectedDestSplicePin = null;
        _selectedDestIsLooseEnd = false;
        _allToPins.Clear();

        if (ToConnectorList.SelectedItem is ListBoxItem item && item.Tag is ConnectorEntry entry)
        {
            if (entry.Node != null)
            {
                _selectedDestNode = entry.Node;
                ToPinHeader.Text = $"{entry.Node.Designator} Pins";

                // Build pin entries
                var pins = entry.Node.Connector?.Pins ?? new List<ConnectorPin>();
                foreach (var pin in pins.OrderBy(p => int.TryParse(p.Number, out int n) ? n : 999))
                {
                    bool connected = IsPinConnected(entry.Node, pin);
                    // Pin rows for the TO side use the same numeric ordering and connected check
                    // as the FROM side.
                    _allToPins.Add(new PinEntry { Pin = pin, Number = pin.Number, Name = pin.Name, IsAvailable = !connected });
                }
                ToPinSearchHost.Visibility = Visibility.Visible;
            }
            else if (entry.Splice != null)
            {
                _selectedDestSplice = entry.Splice;
                // Choosing a destination splice can also fill the wire function, under the same
                // rule as a splice source.
                PrefillFunctionFromSplice(entry.Splice);
                // A splice destination always uses position "1". It is set here directly, matching
                // the Tag of the single row built below.
                _selectedDestSplicePin = "1"; // Default auto-connect

                ToPinHeader.Text = $"{entry.Splice.Designator ?? ""}";
                ToPinSearchHost.Visibility = Visibility.Collapsed;
                ToPinList.Items.Clear();
                var item2 = new ListBoxItem
                {
                    Content = CreatePinContent($"{entry.Splice.Type.DisplayName()} Splice — connect here", true),
                    Tag = new PinEntry { SplicePin = "1", Number = "1", IsAvailable = true },
                    IsSelected = true
                };
                ToPinList.Items.Add(item2);
                UpdateSummary();
                // The splice and loose-end branches fill the pin list themselves and return,
                // skipping FilterToPins, which would clear that list.
                return;
            }
            else if (entry.IsNewLooseEnd)
            {
                _selectedDestIsLooseEnd = true;
                ToPinHeader.Text = "Loose End";
                ToPinSearchHost.Visibility = Visibility.Collapsed;
                ToPinList.Items.Clear();
                var item3 = new ListBoxItem
                {
                    Content = CreatePinContent("Pigtail — wire ends as a flying lead", true),
                    Tag = new PinEntry { Number = "-", IsAvailable = true },
                    IsSelected = true
                };
                ToPinList.Items.Add(item3);
                UpdateSummary();
                return;
            }
        }
        else
        {
            ToPinHeader.Text = "Select a connector";
            ToPinSearchHost.Visibility = Visibility.Collapsed;
        }
        // Shows every pin of the chosen node, or empties the list when nothing is chosen. Unlike
        // the FROM list, no pin is auto-selected.
        FilterToPins("");
        UpdateSummary();
    }

    private void FilterToPins(string filter)
    {
        ToPinList.Items.Clear();
        var query = string.IsNullOrWhiteSpace(filter)
            ? _allToPins
            : _allToPins.Where(p =>
                p.Number.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                (p.Name ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();

        foreach (var entry in query)
        {
            string label = FormatPinLabel(entry);
            var item = new ListBoxItem
            {
                Content = CreatePinContent(label, entry.IsAvailable),
                Tag = entry,
                IsEnabled = entry.IsAvailable
            };
            if (!entry.IsAvailable)
            {
                item.Opacity = 0.4;
            }
            ToPinList.Items.Add(item);
        }
    }

    private void ToPinSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        FilterToPins(ToPinSearch.Text);
    }

    private void ToPinList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Cleared first so that deselecting, or choosing a disabled or tagless row, leaves no pin.
        _selectedDestPin = null;
        _selectedDestSplicePin = null;
        if (ToPinList.SelectedItem is ListBoxItem item && item.Tag is PinEntry entry)
        {
            _selectedDestPin = entry.Pin;
            _selectedDestSplicePin = entry.SplicePin;
        }
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // Any shown validation message is hidden as soon as a selection changes.
        ClearError();

        // Dual pill indicators
        string fromText = "";
        if (_sourceNode != null && _selectedFromPin != null)
        {
            fromText = $"{_sourceNode.Designator} · Pin {_selectedFromPin.Number}";
        }
        else if (_sourceSplice != null && _selectedFromSplicePin != null)
        {
            fromText = $"{_sourceSplice.Designator} · {_selectedFromSplicePin}";
        }

        string toText = "";
        // A destination splice or loose end is complete on its own; a destination node needs a pin
        // too, else the chip reads "select pin".
        if (_selectedDestNode != null && _selectedDestPin != null)
        {
            toText = $"{_selectedDestNode.Designator} · Pin {_selectedDestPin.Number}";
        }
        else if (_selectedDestSplice != null)
        {
            toText = $"{_selectedDestSplice.Designator}";
        }
        else if (_selectedDestIsLooseEnd)
        {
            toText = "Loose End (pigtail)";
        }
        else if (_selectedDestNode != null)
        {
            toText = $"{_selectedDestNode.Designator} · select pin";
        }

        SummaryPanel.Children.Clear();
        // With nothing chosen on either side, a hint replaces the chips. Otherwise both chips are
        // drawn, and an unfilled side shows "…" in outline style.
        if (string.IsNullOrEmpty(fromText) && string.IsNullOrEmpty(toText))
        {
            var tb = new TextBlock
            {
                Text = "Choose a source pin and a destination",
                FontSize = 10,
                Foreground = (System.Windows.Media.Brush)FindResource("TextSecondary"),
                VerticalAlignment = VerticalAlignment.Center
            };
            SummaryPanel.Children.Add(tb);
        }
        else
        {
            SummaryPanel.Children.Add(MakeChip(string.IsNullOrEmpty(fromText) ? "…" : fromText, !string.IsNullOrEmpty(fromText)));
            SummaryPanel.Children.Add(new TextBlock { Text = "→", FontSize = 12, Foreground = (System.Windows.Media.Brush)FindResource("TextSecondary"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) });
            SummaryPanel.Children.Add(MakeChip(string.IsNullOrEmpty(toText) ? "…" : toText, !string.IsNullOrEmpty(toText)));
        }
    }

    private Border MakeChip(string text, bool filled)
    {
        // A filled chip gets a tinted background and a stronger border; an unfilled chip has a
        // transparent background and a fainter border of the same hue.
        var border = new Border
        {
            Background = filled ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(26, 0, 122, 255)) : System.Windows.Media.Brushes.Transparent,
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(filled ? (byte)85 : (byte)51, 0, 122, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 3, 10, 3)
        };
        border.Child = new TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = filled ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = filled 
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 122, 255))
                : (System.Windows.Media.Brush)FindResource("TextSecondary")
        };
        return border;
    }

    // ---- Validation message ----

    private void ShowError(string message, Control? focusTarget = null)
    {
        ValidationText.Text = message;
        ValidationBar.Visibility = Visibility.Visible;
        // Only moves focus when a target is given; the splice-anchor errors in Add_Click pass
        // none.
        focusTarget?.Focus();
    }

    private void ClearError()
    {
        // The null check covers calls made while InitializeComponent is still building the window,
        // before ValidationBar exists.
        if (ValidationBar != null)
            ValidationBar.Visibility = Visibility.Collapsed;
    }

    // Scrolls the lists by one row per wheel notch instead of several.
    private static void UseOneRowWheelScrolling(params ListBox[] lists)
    {
        foreach (var list in lists)
        {
            // Accumulates partial deltas (e.g. from touchpads) until a full notch is reached
            int pending = 0;
            list.PreviewMouseWheel += (_, e) =>
            {
                var viewer = FindScrollViewer(list);
                // Returns without handling when nothing can scroll, so the wheel event keeps its
                // default behaviour.
                if (viewer == null || viewer.ScrollableHeight <= 0) return;
                // A change of direction throws away leftover delta, so a small back-scroll is not
                // cancelled by earlier forward movement.
                if (pending != 0 && Math.Sign(pending) != Math.Sign(e.Delta)) pending = 0;
                pending += e.Delta;
                // Integer division truncates toward zero. Three touchpad deltas of 40 give one row
                // on the third event, and -130 gives -1 row with -10 carried over.
                int rows = pending / 120;   // Windows notch
                if (rows != 0)
                {
                    pending -= rows * 120;
                    // A positive delta, the wheel rolled away from the user, lowers the offset by
                    // that many units and scrolls up; a negative delta scrolls down.
                    viewer.ScrollToVerticalOffset(viewer.VerticalOffset - rows);
                }
                // Marking the event handled stops the ListBox from also applying its own multi-row
                // scroll.
                e.Handled = true;
            };
        }
    }

    /// <summary>
    /// Searches the visual tree depth-first and returns the first ScrollViewer found, or null if
    /// there is none.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(System.Windows.DependencyObject parent)
    {
        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is ScrollViewer sv) return sv;
            var deeper = FindScrollViewer(child);
            if (deeper != null) return deeper;
        }
        return null;
    }

    private static string SelectedColorName(ComboBox combo, string fallback)
    {
        string name = WireColorPicker.SelectedName(combo);
        // An empty picker selection falls back to the given default, "Black" for the wire and
        // "None" for the stripe.
        return name.Length > 0 ? name : fallback;
    }

    // ---- Formatting ----

    private static string FormatPinLabel(PinEntry entry)
    {
        // For example, Number "3" with Name "CAN_H" gives "Pin 3 (CAN_H)". An empty name or one
        // equal to the number gives just "Pin 3", as every splice row does.
        if (string.IsNullOrEmpty(entry.Name) || entry.Name == entry.Number)
        {
            return $"Pin {entry.Number}";
        }
        return $"Pin {entry.Number} ({entry.Name})";
    }

    private System.Windows.UIElement CreatePinContent(string label, bool isAvailable)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // Available pins get an open green dot; connected pins get a filled grey dot, grey text
        // and a trailing "connected" tag.
        var dot = new TextBlock
        {
            Text = isAvailable ? "○" : "●",
            FontSize = 8,
            Foreground = isAvailable
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 199, 89))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(174, 174, 178)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        };
        var text = new TextBlock
        {
            Text = label,
            FontSize = 11,
            Foreground = isAvailable
                ? (System.Windows.Media.Brush)FindResource("TextPrimary")
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(174, 174, 178))
        };
        panel.Children.Add(dot);
        panel.Children.Add(text);
        if (!isAvailable)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "  connected",
                FontSize = 9,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(174, 174, 178)),
                VerticalAlignment = VerticalAlignment.Center
            });
        }
        return panel;
    }

    // ---- Events ----

    private void AutoNumberCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Returns early when the view model or ID box is not set yet, which is the case for any
        // event raised during InitializeComponent, before the constructor assigns _viewModel.
        if (_viewModel == null || WireIdBox == null) return;
        if (AutoNumberCheck.IsChecked == true)
        {
            // Turning auto-numbering back on discards any typed ID and recomputes the next free
            // number.
            WireIdBox.Text = GenerateNextWireId();
            WireIdBox.IsEnabled = false;
        }
        else
        {
            WireIdBox.IsEnabled = true;
            WireIdBox.Focus();
        }
    }

    private void WireColorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateWirePreview();
    private void StripeColorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateWirePreview();

    private void WireTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only entries with a Guid tag carry a library wire type. Choosing one with a DefaultGauge
        // selects that gauge; with no matching gauge entry the current gauge stays.
        if (WireTypeCombo.SelectedItem is ComboBoxItem item && item.Tag is Guid typeId)
        {
            var wt = ConnectorLibraryService.Instance.WireTypes.FirstOrDefault(w => w.Id == typeId);
            if (wt != null && !string.IsNullOrEmpty(wt.DefaultGauge))
            {
                SelectComboItemByContent(WireGaugeCombo, wt.DefaultGauge);
            }
        }
    }

    private void RouteThroughBranches_Changed(object sender, RoutedEventArgs e)
    {
        // Returns early when the view model or panel is not set yet, as for events raised during
        // InitializeComponent.
        if (_viewModel == null || BranchNodeListPanel == null) return;
        if (RouteThroughBranchesCheck.IsChecked == true)
        {
            BranchNodeListPanel.Visibility = Visibility.Visible;
            // The list is rebuilt each time the option is switched on, so earlier ticks are lost
            // after switching it off and on.
            PopulateBranchNodeList();
        }
        else
        {
            BranchNodeListPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void PopulateBranchNodeList()
    {
        _branchCheckBoxes.Clear();
        BranchNodeList.Items.Clear();

        var branches = _viewModel.BranchNodes.ToList();
        if (branches.Count == 0)
        {
            // With no branch nodes the list stays empty, so GetSelectedBranchNodes returns none
            // and Add_Click skips routing.
            BranchNodeInfo.Text = "No branch nodes on formboard. Add branch nodes first.";
            return;
        }

        BranchNodeInfo.Text = $"Select branch nodes to route through ({branches.Count} available):";

        foreach (var branch in branches)
        {
            var cb = new CheckBox
            {
                Content = $"{branch.Name} ({branch.Position.X:F0}, {branch.Position.Y:F0})",
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 4),
                Tag = branch
            };
            _branchCheckBoxes.Add(cb);
            BranchNodeList.Items.Add(cb);
        }
    }

    private List<BranchNode> GetSelectedBranchNodes()
    {
        // The result follows checkbox order, which is the view model's BranchNodes order, not the
        // order in which boxes were ticked.
        return _branchCheckBoxes
            .Where(cb => cb.IsChecked == true && cb.Tag is BranchNode)
            .Select(cb => (BranchNode)cb.Tag!)
            .ToList();
    }

    private void UpdateWirePreview()
    {
        // Returns early when the preview is not built yet; colour events can fire during
        // InitializeComponent.
        if (WirePreviewBase == null) return;
        string baseColor = SelectedColorName(WireColorCombo, "Black");
        WirePreviewBase.Background = new System.Windows.Media.SolidColorBrush(WireColorNameToColor(baseColor));

        string stripe = SelectedColorName(StripeColorCombo, "None");
        // A stripe is drawn only when one is chosen and it differs from the base colour; otherwise
        // the stripe layer is made transparent.
        if (!string.IsNullOrEmpty(stripe) && stripe != "None" && stripe != baseColor)
        {
            WirePreviewStripe.Background = new System.Windows.Media.SolidColorBrush(WireColorNameToColor(stripe));
        }
        else
        {
            WirePreviewStripe.Background = System.Windows.Media.Brushes.Transparent;
        }
    }

    private static System.Windows.Media.Color WireColorNameToColor(string name) =>
        FormboardCanvas.ColorFromHexStatic(FormboardCanvas.GetWireColorHex(name));

    // ---- Logic ----

    private bool IsPinConnected(FormboardNode node, ConnectorPin pin)
    {
        // Pins are matched by node Id and pin Number, not by object reference, at either end of
        // every existing wire.
        return _viewModel.Wires.Any(w =>
            (w.StartNode?.Id == node.Id && w.StartPin?.Number == pin.Number) ||
            (w.EndNode?.Id == node.Id && w.EndPin?.Number == pin.Number));
    }

    private string GenerateNextWireId() =>
        WireIdentityPolicy.NextNumber(_viewModel.Wires.Select(w => w.WireId));

    private static void SelectComboItemByContent(ComboBox combo, string content)
    {
        foreach (ComboBoxItem item in combo.Items)
        {
            // Matches the displayed text exactly, case included. When nothing matches, the current
            // selection is kept.
            if (item.Content?.ToString() == content)
            {
                combo.SelectedItem = item;
                return;
            }
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // Validate
        if (_sourceNode != null && _selectedFromPin == null)
        {
            ShowError("Select a source pin from the FROM list.", FromPinList);
            return;
        }
        if (_selectedDestNode == null && _selectedDestSplice == null && !_selectedDestIsLooseEnd)
        {
            ShowError("Select a destination connector.", ToConnectorList);
            return;
        }
        if (_selectedDestNode != null && _selectedDestPin == null)
        {
            ShowError("Select a destination pin.", ToPinList);
            return;
        }

        string wireId = WireIdBox.Text.Trim();
        // The second argument is null; a non-null result is the message shown to the user, and no
        // wire is created.
        string? idError = WireIdentityPolicy.Error(wireId, null, _viewModel.Wires);
        if (idError is not null)
        {
            ShowError(idError, WireIdBox);
            return;
        }

        string color = SelectedColorName(WireColorCombo, "Black");
        // With no gauge selected, the wire gets "18 AWG".
        string gauge = "18 AWG";
        if (WireGaugeCombo.SelectedItem is ComboBoxItem gaugeItem)
        {
            gauge = gaugeItem.Content?.ToString() ?? "18 AWG";
        }
        string stripe = SelectedColorName(StripeColorCombo, "None");
        // "None" is the picker's no-stripe choice and is stored as an empty string.
        if (stripe == "None") stripe = "";
        string wireFunction = WireFunctionBox.Text.Trim();

        Guid? wireTypeId = null;
        // "Unspecified" has a null Tag, so it leaves wireTypeId null.
        if (WireTypeCombo.SelectedItem is ComboBoxItem typeItem && typeItem.Tag is Guid tId)
        {
            wireTypeId = tId;
        }

        // ---- Create the wire ----
        if (_sourceNode != null && _selectedDestNode != null)
        {
            // Node -> Node
            CreatedWire = _viewModel.AddWire(_sourceNode, _selectedDestNode, _selectedFromPin, _selectedDestPin);
        }
        else if (_sourceNode != null && _selectedDestSplice != null)
        {
            // Node -> Splice
            // Create with the source node at both ends, then reconfigure the end to be the splice.
            CreatedWire = _viewModel.AddWire(_sourceNode, _sourceNode, _selectedFromPin, null); // Temporarily point BOTH at source node
            // AddWire got the source node as both ends; clearing EndNode and setting EndSplice
            // makes the splice the real end.
            CreatedWire.EndNode = null;
            CreatedWire.EndSplice = _selectedDestSplice;
            CreatedWire.EndSplicePin = _selectedDestSplicePin;
            // The splice also records which wire occupies position "1", so the next dialog shows
            // that position as connected.
            if (_selectedDestSplicePin != null)
            {
                _selectedDestSplice.Connections.Add(new SpliceConnection
                {
                    WireId = CreatedWire.Id,
                    PinLabel = _selectedDestSplicePin
                });
            }
        }
        else if (_sourceSplice != null && _selectedDestNode != null)
        {
            // Splice -> Node
            CreatedWire = _viewModel.AddWire(_selectedDestNode, _selectedDestNode, null, _selectedDestPin);
            // Here the destination node is the anchor passed to AddWire, and its start end is
            // swapped for the source splice.
            CreatedWire.StartNode = null;
            CreatedWire.StartSplice = _sourceSplice;
            CreatedWire.StartSplicePin = _selectedFromSplicePin;
            if (_selectedFromSplicePin != null)
            {
                _sourceSplice.Connections.Add(new SpliceConnection
                {
                    WireId = CreatedWire.Id,
                    PinLabel = _selectedFromSplicePin
                });
            }
        }
        else if (_sourceSplice != null && _selectedDestSplice != null)
        {
            // Splice -> Splice
            // A wire requires at least one node to anchor. If both are splices, anchor onto any available node.
            var anchorNode = _viewModel.Nodes.FirstOrDefault();
            if (anchorNode == null)
            {
                ShowError("Cannot create splice-to-splice connections without any connector nodes.");
                return;
            }
            // Both splices record the new wire's Id at their chosen position.
            CreatedWire = _viewModel.AddWire(anchorNode, anchorNode, null, null);
            CreatedWire.StartNode = null;
            CreatedWire.EndNode = null;
            CreatedWire.StartSplice = _sourceSplice;
            CreatedWire.StartSplicePin = _selectedFromSplicePin;
            CreatedWire.EndSplice = _selectedDestSplice;
            CreatedWire.EndSplicePin = _selectedDestSplicePin;

            if (_selectedFromSplicePin != null)
            {
                _sourceSplice.Connections.Add(new SpliceConnection
                {
                    WireId = CreatedWire.Id,
                    PinLabel = _selectedFromSplicePin
                });
            }
            if (_selectedDestSplicePin != null)
            {
                _selectedDestSplice.Connections.Add(new SpliceConnection
                {
                    WireId = CreatedWire.Id,
                    PinLabel = _selectedDestSplicePin
                });
            }
        }
        else if (_sourceNode != null && _selectedDestIsLooseEnd)
        {
            // Node -> Loose End
            var looseEnd = _viewModel.AddLooseEndAt(new Point2D(_sourceNode.Position.X + 120, _sourceNode.Position.Y));
            CreatedWire = _viewModel.AddWire(_sourceNode, _sourceNode, _selectedFromPin, null);
            CreatedWire.EndNode = null;
            CreatedWire.EndLooseEnd = looseEnd;
        }
        else if (_sourceSplice != null && _selectedDestIsLooseEnd)
        {
            // Splice -> Loose End
            var anchorNode = _viewModel.Nodes.FirstOrDefault();
            if (anchorNode == null)
            {
                ShowError("Cannot create this connection without any connector nodes on the board.");
                return;
            }
            // Uses the same placeholder anchor as splice-to-splice; the loose end starts 120 units
            // right of the splice.
            var looseEnd = _viewModel.AddLooseEndAt(new Point2D(_sourceSplice.Position.X + 120, _sourceSplice.Position.Y));
            CreatedWire = _viewModel.AddWire(anchorNode, anchorNode, null, null);
            CreatedWire.StartNode = null;
            CreatedWire.EndNode = null;
            CreatedWire.StartSplice = _sourceSplice;
            CreatedWire.StartSplicePin = _selectedFromSplicePin;
            CreatedWire.EndLooseEnd = looseEnd;
            if (_selectedFromSplicePin != null)
            {
                _sourceSplice.Connections.Add(new SpliceConnection
                {
                    WireId = CreatedWire.Id,
                    PinLabel = _selectedFromSplicePin
                });
            }
        }
        else
        {
            // Reached only if no branch above matched, in which case no wire is created.
            ShowError("Select a valid destination.", ToConnectorList);
            return;
        }

        // Apply properties
        if (CreatedWire != null)
        {
            // The properties are applied after the endpoints are fixed, the same way for every
            // branch.
            CreatedWire.WireId = wireId;
            CreatedWire.Color = color;
            CreatedWire.Gauge = gauge;
            CreatedWire.StripeColor = stripe;
            CreatedWire.WireFunction = wireFunction;
            CreatedWire.WireTypeId = wireTypeId;

            // Apply branch routing if checked
            if (RouteThroughBranchesCheck.IsChecked == true)
            {
                var selectedBranches = GetSelectedBranchNodes();
                if (selectedBranches.Count > 0)
                {
                    // Routing is applied only when the option is ticked and at least one branch is
                    // chosen.
                    _viewModel.RouteWireThroughBranches(CreatedWire, selectedBranches, false);
                }
            }
            
            // If it's a pigtail, re-extend it away from last point to maintain a 120px straight pigtail tail
            if (CreatedWire.EndLooseEnd != null && CreatedWire.Waypoints.Count > 0)
            {
                var last = CreatedWire.Waypoints[CreatedWire.Waypoints.Count - 1];
                // The direction of the tail comes from the last two waypoints. With only one
                // waypoint it comes from the start node or splice, and failing both it comes from
                // the waypoint itself, which gives zero length.
                var prev = CreatedWire.Waypoints.Count > 1 
                    ? CreatedWire.Waypoints[CreatedWire.Waypoints.Count - 2] 
                    : (CreatedWire.StartNode?.Position ?? CreatedWire.StartSplice?.Position ?? last);
                
                double dx = last.X - prev.X;
                double dy = last.Y - prev.Y;
                double d = Math.Sqrt(dx * dx + dy * dy);
                // A near-zero segment falls back to pointing right. For example, last (100,0) and
                // prev (0,0) give the unit vector (1,0), so the loose end moves to (220,0).
                double uX = d > 0.000001 ? dx / d : 1.0;
                double uY = d > 0.000001 ? dy / d : 0.0;
                
                CreatedWire.EndLooseEnd.Position = new Point2D(last.X + uX * 120.0, last.Y + uY * 120.0);
            }
        }

        // Only the success path sets DialogResult true, so callers can trust CreatedWire when it
        // is true.
        DialogResult = true;
        Close();
    }
}
