/*
 * Edits one SymbolInstance in a modal window. The constructor copies the symbol's pins into a list
 * of PinEditItem rows and remembers which model pin each row came from, and LoadData then fills
 * the controls from the symbol. Until Apply, every edit lives only in the controls and in that row
 * list, so Cancel leaves the symbol untouched. Apply_Click writes the fields back, rebuilds the
 * pin collection by matching rows to their source pins, and sets WasApplied and DialogResult.
 * Saved component styles live in the shared ConnectorLibraryService, and saving or deleting one is
 * persisted at once, whether or not the dialog is later applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    public partial class SymbolPropertiesDialog : Window
    {
        /// <summary>
        /// The symbol being edited; only Apply_Click writes to it.
        /// </summary>
        private readonly SymbolInstance _symbol;
        /// <summary>
        /// Row list bound to PinsGrid. Add, remove, reverse and flip change only this list and its
        /// items, never the model pins, until Apply.
        /// </summary>
        private readonly List<PinEditItem> _pinItems;
        /// <summary>The model pin each edit item was made from (PinEditItem has reference equality).</summary>
        private readonly Dictionary<PinEditItem, PinInstance> _sourcePins;

        /// <summary>
        /// True only after Apply_Click has written the edits back to the symbol.
        /// </summary>
        public bool WasApplied { get; private set; }

        public SymbolPropertiesDialog(SymbolInstance symbol)
        {
            // Must run before LoadData, which writes to the named controls that
            // InitializeComponent creates.
            InitializeComponent();
            _symbol = symbol;
            // Each row copies a pin's name, its orientation as enum name text, and its connected
            // flag; Apply_Click parses the orientation text back with Enum.TryParse.
            _pinItems = symbol.Pins.Select(p => new PinEditItem
            {
                Name = p.Name,
                Orientation = p.Orientation.ToString(),
                IsConnected = p.IsConnected
            }).ToList();
            // Zip pairs rows and pins by position, so row i maps to Pins[i]. Rows added later by
            // AddPins have no entry, which is how Apply_Click tells new pins from existing ones.
            _sourcePins = _pinItems.Zip(symbol.Pins)
                .ToDictionary(x => x.First, x => x.Second);

            // The row list has to exist before this call because LoadData binds it to the grid.
            LoadData();
        }

        private void LoadData()
        {
            HeaderTitle.Text = $"{_symbol.Type} Properties";
            HeaderSubtitle.Text = $"{_symbol.Designator} — {_symbol.Pins.Count} pins";

            TypeText.Text = _symbol.Type.ToString();
            DesignatorBox.Text = _symbol.Designator;
            ValueBox.Text = _symbol.Value;

            // Rotation — map to a quarter-turn index
            int rotIdx = (int)(_symbol.Rotation / 90.0) % 4;
            // Truncating division then modulo gives a quarter-turn index. A negative result is
            // wrapped, so -90 gives -1 and becomes 3, while 270 gives 3 and 45 truncates to 0.
            if (rotIdx < 0) rotIdx += 4;
            // Index i stands for i times 90 degrees here and in Apply_Click, so the combo's items
            // must follow that order.
            RotationCombo.SelectedIndex = rotIdx;

            // F2 shows two decimals, so a scale of 1.5 appears as 1.50; Apply_Click parses it back
            // and ignores values that are not positive.
            ScaleBox.Text = _symbol.SymbolScale.ToString("F2");
            FlippedCheck.IsChecked = _symbol.IsFlipped;
            FunctionLabelBox.Text = _symbol.FunctionLabel;
            CustomTextBox.Text = _symbol.CustomText;

            // Part# and Manufacturer: prefer CustomProperties, fall back to Value
            if (_symbol.CustomProperties.TryGetValue("partNumber", out var pn))
                PartNumberBox.Text = pn;
            else if (!string.IsNullOrEmpty(_symbol.Value))
                PartNumberBox.Text = _symbol.Value;

            ManufacturerBox.Text = _symbol.Manufacturer;

            // Pin grid
            PinCountText.Text = $"{_pinItems.Count} pins — {_pinItems.Count(p => p.IsConnected)} connected";
            // The grid binds to the same list object the pin buttons modify, so RefreshPinGrid
            // only has to rebind it.
            PinsGrid.ItemsSource = _pinItems;

            // Show section for contextual symbol type
            ShowContextualStylePickers();

            // Shared pin style picker
            PinStyleCombo.SelectedIndex = (int)_symbol.PinStyle;

            // Colors
            FillColorBox.Text = _symbol.BodyFillColor;
            BorderColorBox.Text = _symbol.BodyBorderColor;
            ShowConnectorImageCheck.IsChecked = _symbol.ShowConnectorImage;
            BorderWidthBox.Text = _symbol.BodyBorderWidth.ToString("F1");
            FontSizeBox.Text = _symbol.LabelFontSize.ToString("F0");
            FontFamilyBox.Text = _symbol.LabelFontFamily;

            // Called directly because the TextChanged handlers below are attached after the
            // initial text is set, so loading the text does not refresh the previews by itself.
            UpdateColorPreviews();

            // Update previews on text change
            FillColorBox.TextChanged += (s, e) => UpdateColorPreviews();
            BorderColorBox.TextChanged += (s, e) => UpdateColorPreviews();

            // Saved styles
            RefreshSavedStylesList();

            // Notes
            if (_symbol.CustomProperties.TryGetValue("notes", out var notes))
                NotesBox.Text = notes;
        }

        private void ShowContextualStylePickers()
        {
            // Only the section matching the symbol's type is made visible; other types leave all
            // three sections as the XAML defines them. Each combo index is the enum value cast to
            // int, so combo items must follow the enum's order.
            switch (_symbol.Type)
            {
                case SymbolType.Connector:
                    ConnectorStyleSection.Visibility = Visibility.Visible;
                    ConnectorStyleCombo.SelectedIndex = (int)_symbol.ConnectorStyle;
                    break;
                case SymbolType.CustomBlock:
                    BlockStyleSection.Visibility = Visibility.Visible;
                    BlockStyleCombo.SelectedIndex = (int)_symbol.BlockStyle;
                    break;
                case SymbolType.RingTerminal:
                    RingTerminalStyleSection.Visibility = Visibility.Visible;
                    RingTerminalStyleCombo.SelectedIndex = (int)_symbol.RingTerminalStyle;
                    break;
            }
        }

        private void RefreshSavedStylesList()
        {
            // Rebuilt from the library each time. Connector and CustomBlock share one pool of
            // styles, while every other type sees only styles saved for exactly its type. Each
            // item keeps the style Id in Tag, which the load, save and delete handlers use to find
            // the style again.
            SavedStyleCombo.Items.Clear();
            bool connFamily = _symbol.Type == SymbolType.Connector || _symbol.Type == SymbolType.CustomBlock;
            foreach (var style in IxdeLor.Services.ConnectorLibraryService.Instance.SavedComponentStyles
                .Where(s => connFamily
                    ? (s.TargetType == SymbolType.Connector || s.TargetType == SymbolType.CustomBlock)
                    : s.TargetType == _symbol.Type)
                .OrderBy(s => s.Name)
                .ToList())
            {
                SavedStyleCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = style.Name, Tag = style.Id });
            }
            // Selects the alphabetically first name, so after a delete the selection moves to the
            // first remaining style, or to none if the list is empty.
            if (SavedStyleCombo.Items.Count > 0) SavedStyleCombo.SelectedIndex = 0;
        }

        private void SavedStyleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) { }

        private void LoadStyle_Click(object sender, RoutedEventArgs e)
        {
            // Taken both when nothing is selected and when the selected item's Tag is not a Guid.
            if (!(SavedStyleCombo.SelectedItem is System.Windows.Controls.ComboBoxItem selected) || !(selected.Tag is Guid styleId))
            {
                ThemedMessageBox.Show("Select a saved style first.", "No Style Selected", MessageBoxButton.OK, this);
                return;
            }

            var style = IxdeLor.Services.ConnectorLibraryService.Instance.SavedComponentStyles.FirstOrDefault(s => s.Id == styleId);
            // A style removed from the library since the list was built is ignored without a
            // message.
            if (style == null) return;

            // Only the controls change here; the symbol changes only if Apply is pressed
            // afterwards.
            FillColorBox.Text = style.BodyFillColor;
            BorderColorBox.Text = style.BodyBorderColor;
            BorderWidthBox.Text = style.BodyBorderWidth.ToString("F1");
            PinStyleCombo.SelectedIndex = (int)style.PinStyle;
            FontSizeBox.Text = style.LabelFontSize.ToString("F0");
            FontFamilyBox.Text = style.LabelFontFamily;

            // Cross-type load: map styles between Connector and CustomBlock
            switch (_symbol.Type)
            {
                // Cross-type loading maps by enum member name: a CustomBlock style's BlockStyle
                // becomes the ConnectorStyle with the same name, and if no such name exists the
                // combo keeps its current selection.
                case SymbolType.Connector:
                    if (style.TargetType == SymbolType.CustomBlock)
                    {
                        if (Enum.TryParse<ConnectorStyle>(style.BlockStyle.ToString(), out var connFromBlock))
                            ConnectorStyleCombo.SelectedIndex = (int)connFromBlock;
                    }
                    else
                    {
                        ConnectorStyleCombo.SelectedIndex = (int)style.ConnectorStyle;
                    }
                    break;
                // The same name mapping in the other direction, from ConnectorStyle to BlockStyle.
                case SymbolType.CustomBlock:
                    if (style.TargetType == SymbolType.Connector)
                    {
                        if (Enum.TryParse<BlockStyle>(style.ConnectorStyle.ToString(), out var blockFromConn))
                            BlockStyleCombo.SelectedIndex = (int)blockFromConn;
                    }
                    else
                    {
                        BlockStyleCombo.SelectedIndex = (int)style.BlockStyle;
                    }
                    break;
                // Ring terminal styles are only listed for ring terminals, so the style's own
                // RingTerminalStyle is used directly.
                case SymbolType.RingTerminal:
                    RingTerminalStyleCombo.SelectedIndex = (int)style.RingTerminalStyle;
                    break;
                default:
                    // Generic — no contextual style to load
                    break;
            }

            UpdateColorPreviews();
        }

        private void SaveStyle_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed, so a name made only of spaces counts as empty.
            string name = SaveStyleNameBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                ThemedMessageBox.Show("Enter a name for the style.", "Name Required", MessageBoxButton.OK, this);
                SaveStyleNameBox.Focus();
                return;
            }

            var svc = IxdeLor.Services.ConnectorLibraryService.Instance;
            // Names match case-insensitively, so "Main" and "main" count as the same style, but
            // only among styles whose TargetType equals this symbol's type exactly.
            var existing = svc.SavedComponentStyles.FirstOrDefault(s => s.TargetType == _symbol.Type && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                var result = ThemedMessageBox.Show($"A style named \"{name}\" already exists for {_symbol.Type}. Overwrite?", "Style Exists", MessageBoxButton.YesNo, this);
                if (result != MessageBoxResult.Yes) return;
                // Overwriting removes the old entry, and the new object built below is added in
                // its place instead of the old one being edited.
                svc.SavedComponentStyles.Remove(existing);
            }

            // An unparsable border width falls back to 2 and an unparsable font size to 12; an
            // unselected pin style combo gives the enum's default value.
            var style = new SavedComponentStyle
            {
                Name = name,
                TargetType = _symbol.Type,
                BodyFillColor = FillColorBox.Text.Trim(),
                BodyBorderColor = BorderColorBox.Text.Trim(),
                BodyBorderWidth = double.TryParse(BorderWidthBox.Text, out double bw) ? bw : 2,
                PinStyle = PinStyleCombo.SelectedIndex >= 0 ? (PinStyle)PinStyleCombo.SelectedIndex : default(PinStyle),
                LabelFontSize = double.TryParse(FontSizeBox.Text, out double bfs) ? bfs : 12,
                LabelFontFamily = FontFamilyBox.Text.Trim()
            };

            // Only the style enum matching the symbol's type is set; the other style fields keep
            // whatever the new object starts with.
            switch (_symbol.Type)
            {
                case SymbolType.Connector:
                    if (ConnectorStyleCombo.SelectedIndex >= 0)
                        style.ConnectorStyle = (ConnectorStyle)ConnectorStyleCombo.SelectedIndex;
                    break;
                case SymbolType.CustomBlock:
                    if (BlockStyleCombo.SelectedIndex >= 0)
                        style.BlockStyle = (BlockStyle)BlockStyleCombo.SelectedIndex;
                    break;
                case SymbolType.RingTerminal:
                    if (RingTerminalStyleCombo.SelectedIndex >= 0)
                        style.RingTerminalStyle = (RingTerminalStyle)RingTerminalStyleCombo.SelectedIndex;
                    break;
                default:
                    // Generic — only common properties
                    break;
            }

            svc.SavedComponentStyles.Add(style);
            // Persists the library right away, independent of Apply or Cancel.
            svc.Save();

            SaveStyleNameBox.Text = string.Empty;
            RefreshSavedStylesList();
            // Select the just-saved style by Id
            for (int i = 0; i < SavedStyleCombo.Items.Count; i++)
            {
                // The rebuild has just selected the first item, so this search moves the selection
                // to the new style, found by its Id because the list is re-sorted by name.
                if (SavedStyleCombo.Items[i] is System.Windows.Controls.ComboBoxItem item && item.Tag is Guid id && id == style.Id)
                {
                    SavedStyleCombo.SelectedIndex = i;
                    break;
                }
            }
        }

        private void DeleteStyle_Click(object sender, RoutedEventArgs e)
        {
            if (!(SavedStyleCombo.SelectedItem is System.Windows.Controls.ComboBoxItem selected) || !(selected.Tag is Guid styleId))
            {
                ThemedMessageBox.Show("Select a saved style first.", "No Style Selected", MessageBoxButton.OK, this);
                return;
            }

            var svc = IxdeLor.Services.ConnectorLibraryService.Instance;
            var style = svc.SavedComponentStyles.FirstOrDefault(s => s.Id == styleId);
            // A stale selection whose style no longer exists does nothing.
            if (style == null) return;

            var result = ThemedMessageBox.Show($"Delete style \"{style.Name}\"?", "Delete Style", MessageBoxButton.YesNo, this);
            if (result != MessageBoxResult.Yes) return;

            svc.SavedComponentStyles.Remove(style);
            // Like saving, the deletion is written to the library at once and is not undone by
            // Cancel.
            svc.Save();
            RefreshSavedStylesList();
        }

        // ── Color preview ────────────────────────────────────────

        private void UpdateColorPreviews()
        {
            // Fill preview
            try
            {
                // ColorConverter accepts named colors and hex forms. Text it cannot parse throws
                // and is caught, so the preview falls back to white for fill and black for border
                // instead of failing.
                FillColorPreview.Background = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(FillColorBox.Text));
            }
            catch
            {
                FillColorPreview.Background = Brushes.White;
            }

            // Border preview
            try
            {
                BorderColorPreview.Background = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(BorderColorBox.Text));
            }
            catch
            {
                BorderColorPreview.Background = Brushes.Black;
            }
        }

        // ── Add Pin (in-dialog) ──────────────────────────────────

        private string GetSelectedSide()
        {
            // The selected item's Content text becomes the orientation, so the side combo's items
            // must read exactly as PinOrientation names for Apply_Click to parse them. With
            // nothing selected it falls back to Left.
            return (AddPinSideCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Left";
        }

        private void AddPins(int count)
        {
            string side = GetSelectedSide();
            for (int i = 0; i < count; i++)
            {
                // Names follow the current row count, so with 4 rows, adding 5 pins creates pins
                // named 5 through 9.
                string name = $"{_pinItems.Count + 1}";
                _pinItems.Add(new PinEditItem
                {
                    Name = name,
                    Orientation = side,
                    IsConnected = false
                });
            }
            // New rows have no entry in _sourcePins, so Apply_Click creates fresh model pins for
            // them.
            RefreshPinGrid();
        }

        private void AddPin_Click(object sender, RoutedEventArgs e) => AddPins(1);
        private void AddPins5_Click(object sender, RoutedEventArgs e) => AddPins(5);
        private void AddPins10_Click(object sender, RoutedEventArgs e) => AddPins(10);

        private void RemovePin_Click(object sender, RoutedEventArgs e)
        {
            // Cast requires every selected grid item to be a PinEditItem.
            var selected = PinsGrid.SelectedItems.Cast<PinEditItem>().ToList();
            if (selected.Count == 0) return;

            // Warn about connected pins
            var connected = selected.Where(p => p.IsConnected).ToList();
            // The message only reports the connected pins. The unconnected ones in the same
            // selection are still removed below, so selecting 3 pins with 1 connected removes 2.
            if (connected.Count > 0)
            {
                ThemedMessageBox.Show(
                    $"Cannot remove {connected.Count} connected pin(s). Disconnect the wire(s) first.",
                    "Pin Connected", MessageBoxButton.OK, this);
            }

            // Remove only unconnected pins
            var removable = selected.Where(p => !p.IsConnected).ToList();
            foreach (var pin in removable)
                _pinItems.Remove(pin);

            if (removable.Count > 0) RefreshPinGrid();
        }

        // ── Pin Arrangement ─────────────────────────────────────

        private void ReversePins_Click(object sender, RoutedEventArgs e)
        {
            // Reverses the row list in place; Apply_Click then sees rows out of position relative
            // to the model pins and repositions them.
            _pinItems.Reverse();
            RefreshPinGrid();
        }

        private void FlipPinsH_Click(object sender, RoutedEventArgs e)
        {
            foreach (var pin in _pinItems)
            {
                // Only exact Left and Right text swaps; Top, Bottom and any other text stay as
                // they are.
                pin.Orientation = pin.Orientation switch
                {
                    "Left" => "Right",
                    "Right" => "Left",
                    _ => pin.Orientation
                };
            }
            RefreshPinGrid();
        }

        private void FlipPinsV_Click(object sender, RoutedEventArgs e)
        {
            foreach (var pin in _pinItems)
            {
                // The vertical counterpart: only exact Top and Bottom text swaps.
                pin.Orientation = pin.Orientation switch
                {
                    "Top" => "Bottom",
                    "Bottom" => "Top",
                    _ => pin.Orientation
                };
            }
            RefreshPinGrid();
        }

        private void RefreshPinGrid()
        {
            // Clearing ItemsSource first forces the grid to re-read the list, since a List<T>
            // raises no change notifications when items are added, removed or reordered.
            PinsGrid.ItemsSource = null;
            PinsGrid.ItemsSource = _pinItems;
            // Recounts connected rows, which keep the flag copied from the model.
            PinCountText.Text = $"{_pinItems.Count} pins — {_pinItems.Count(p => p.IsConnected)} connected";
        }

        // ── Apply & Cancel ──────────────────────────────────────

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Writes straight into the symbol. The dialog holds no copy to roll back, so once
            // Apply starts, every field below is overwritten.
            _symbol.Designator = DesignatorBox.Text.Trim();
            _symbol.Value = ValueBox.Text.Trim();

            // Rotation
            _symbol.Rotation = RotationCombo.SelectedIndex * 90.0;

            // Symbol scale
            if (double.TryParse(ScaleBox.Text, out double scale) && scale > 0)
                _symbol.SymbolScale = scale;

            // IsChecked is a nullable bool, so the indeterminate state counts as unchecked.
            _symbol.IsFlipped = FlippedCheck.IsChecked == true;
            _symbol.FunctionLabel = FunctionLabelBox.Text.Trim();
            _symbol.CustomText = CustomTextBox.Text.Trim();

            // Part# and Manufacturer
            var partNum = PartNumberBox.Text.Trim();
            // An empty part number removes the key instead of storing an empty string, so LoadData
            // falls back to Value next time.
            if (!string.IsNullOrEmpty(partNum))
                _symbol.CustomProperties["partNumber"] = partNum;
            else
                _symbol.CustomProperties.Remove("partNumber");

            _symbol.Manufacturer = ManufacturerBox.Text.Trim();

            // Apply pin changes — detect count or orientation changes for reposition
            bool orientationChanged = (_pinItems.Count == _symbol.Pins.Count == false);
            // The flag starts true when the row count differs from the model pin count. With equal
            // counts, the loop sets it when any row no longer maps to the model pin at its index
            // or its parsed orientation differs. After Reverse of 3 pins, row 0 maps to the old
            // Pins[2], so the flag is set.
            if (!orientationChanged)
            {
                for (int i = 0; i < _symbol.Pins.Count && i < _pinItems.Count; i++)
                {
                    // Orientation text that fails to parse is not counted as a change here.
                    if (!ReferenceEquals(_sourcePins.GetValueOrDefault(_pinItems[i]), _symbol.Pins[i])
                        || (Enum.TryParse<PinOrientation>(_pinItems[i].Orientation, out var newOri)
                        && newOri != _symbol.Pins[i].Orientation))
                    { orientationChanged = true; break; }
                }
            }
            // Pins are matched by identity. Each model pin takes the name and side of its own
            // edit item and keeps its own connections, and the model order follows the list.
            // Text that doesn't parse leaves that pin's orientation as it was.
            // Enum.TryParse is case-sensitive here and also accepts numeric text.
            var newPins = new List<PinInstance>();
            foreach (var item in _pinItems)
            {
                // Null means the row was added in this dialog and has no model pin yet.
                var pin = _sourcePins.GetValueOrDefault(item);
                if (pin == null)
                {
                    // A new pin gets the parsed side, or the enum default when the text does not
                    // parse, and starts at Point2D.Zero. A count change always sets the reposition
                    // flag, so the reposition step runs whenever pins were added.
                    PinOrientation orientation = Enum.TryParse<PinOrientation>(item.Orientation, out var newPinOri) ? newPinOri : default(PinOrientation);
                    pin = new PinInstance
                    {
                        Name = item.Name,
                        Position = Point2D.Zero,
                        Orientation = orientation
                    };
                }
                else
                {
                    // Existing pins are changed in place, so they keep their connections and
                    // position.
                    pin.Name = item.Name;
                    if (Enum.TryParse<PinOrientation>(item.Orientation, out var ori))
                        pin.Orientation = ori;
                }
                newPins.Add(pin);
            }

            // Pins removed in the dialog are dropped unless connected. Connected pins missing
            // from the list are kept at the end, so Pins.Count can end up larger than the list
            // shown in the dialog.
            newPins.AddRange(_symbol.Pins.Where(p => p.IsConnected && !newPins.Any(n => ReferenceEquals(n, p))).ToList());
            // The replacement list and the connected leftovers are both computed before clearing,
            // because they read the old contents of Pins; the collection itself is refilled rather
            // than replaced.
            _symbol.Pins.Clear();
            foreach (var pin in newPins)
                _symbol.Pins.Add(pin);

            // Reposition pins if orientations changed
            if (orientationChanged)
                _symbol.RepositionCustomBlockPins();

            // Apply contextual style pickers
            switch (_symbol.Type)
            {
                // The same index-to-enum casts as in SaveStyle_Click; a combo with no selection
                // leaves the symbol's style unchanged.
                case SymbolType.Connector:
                    if (ConnectorStyleCombo.SelectedIndex >= 0)
                        _symbol.ConnectorStyle = (ConnectorStyle)ConnectorStyleCombo.SelectedIndex;
                    break;
                case SymbolType.CustomBlock:
                    if (BlockStyleCombo.SelectedIndex >= 0)
                        _symbol.BlockStyle = (BlockStyle)BlockStyleCombo.SelectedIndex;
                    break;
                case SymbolType.RingTerminal:
                    if (RingTerminalStyleCombo.SelectedIndex >= 0)
                        _symbol.RingTerminalStyle = (RingTerminalStyle)RingTerminalStyleCombo.SelectedIndex;
                    break;
            }

            // Shared pin style
            if (PinStyleCombo.SelectedIndex >= 0)
                _symbol.PinStyle = (PinStyle)PinStyleCombo.SelectedIndex;

            // Connector image toggle
            _symbol.ShowConnectorImage = ShowConnectorImageCheck.IsChecked == true;

            // Auto-link ConnectorId from part number when image is enabled
            if (_symbol.ShowConnectorImage && !_symbol.ConnectorId.HasValue)
            {
                // Prefers a non-blank partNumber property and otherwise uses Value. The lookup
                // trims it, matches case-insensitively and takes the first library connector with
                // that part number. An existing ConnectorId is never replaced.
                string pn = _symbol.CustomProperties.TryGetValue("partNumber", out var cpPn) && !string.IsNullOrWhiteSpace(cpPn)
                    ? cpPn : _symbol.Value;
                if (!string.IsNullOrWhiteSpace(pn))
                {
                    var match = IxdeLor.Services.ConnectorLibraryService.Instance.Connectors
                        .FirstOrDefault(c => string.Equals(c.PartNumber, pn.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                        _symbol.ConnectorId = match.Id;
                }
            }

            // Colors
            _symbol.BodyFillColor = FillColorBox.Text.Trim();
            // Colors are stored as the trimmed text, whether or not the preview could parse them.
            _symbol.BodyBorderColor = BorderColorBox.Text.Trim();

            // A negative or unparsable border width keeps the old value, while zero is accepted;
            // the font size below must be above zero.
            if (double.TryParse(BorderWidthBox.Text, out double bw) && bw >= 0)
                _symbol.BodyBorderWidth = bw;

            if (double.TryParse(FontSizeBox.Text, out double fs) && fs > 0)
                _symbol.LabelFontSize = fs;

            _symbol.LabelFontFamily = FontFamilyBox.Text.Trim();

            // Notes
            var notes = NotesBox.Text.Trim();
            // As with the part number, empty notes remove the key.
            if (!string.IsNullOrEmpty(notes))
                _symbol.CustomProperties["notes"] = notes;
            else
                _symbol.CustomProperties.Remove("notes");

            WasApplied = true;
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }

        // ── Color Picker ────────────────────────────────────────

        private void FillColorPreview_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The picker starts from the current text. Cancelling it returns null and leaves the
            // box unchanged, while a chosen value goes through TextChanged and refreshes the
            // preview.
            string current = FillColorBox.Text.Trim();
            var result = ShowColorPickerDialog(current);
            if (result != null)
                FillColorBox.Text = result;
        }

        private void BorderColorPreview_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            string current = BorderColorBox.Text.Trim();
            var result = ShowColorPickerDialog(current);
            if (result != null)
                BorderColorBox.Text = result;
        }

        private string ShowColorPickerDialog(string currentHex)
        {
            var dialog = new IxdeLor.Views.ColorPickerDialog(currentHex);
            dialog.Owner = this;
            // Owner is set so the picker stays above this dialog; only an accepted picker returns
            // its SelectedHex.
            return dialog.ShowDialog() == true ? dialog.SelectedHex : null;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without touching the symbol; style library changes that were already saved
            // stay saved.
            DialogResult = false;
        }
    }
}
