/*
 * Drives the schematic side of the main window's sidebar. It switches which sidebar panel is
 * visible, rebuilds the components and wires lists from the schematic view model, and pops the
 * settings panel out into a floating window. The list refreshes project the view model's Symbols,
 * Wires and Splices into SchComponentItem and SchWireItem rows, and selecting a row pushes the
 * choice back into the view model or the canvas. The wire filter and search text live in fields
 * that are reapplied on every refresh, so the search, filter, edit and delete handlers all end by
 * calling RefreshSchematicWiresList. While the settings panel is hosted in the floating window,
 * the sidebar handlers skip collapsing it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using IxdeLor.Models;
using IxdeLor.ViewModels;
using IxdeLor.Views;
using IxdeLor.Services;

namespace IxdeLor;

/// <summary>
/// Main application window hosting the schematic and formboard editors.
/// </summary>
public partial class MainWindow : Window
{
/// <summary>
/// In formboard view the sheet settings handler takes over. Past that early return _isFormboardView
/// is false, so the two ternaries pick SchSettingsPanel and "Schematic Properties", and the stats
/// refresh calls UpdateSchematicSettingsStats.
/// </summary>
private void SettingsGear_Click(object sender, RoutedEventArgs e)
{
    if (_isFormboardView)
    {
        SheetSettings_Click(sender, e);
        return;
    }

    // Only one settings window exists at a time; a repeat click brings the open one forward
    // instead of creating another.
    if (_settingsWindow != null) { _settingsWindow.Activate(); return; }
    if (_isLibraryView) return;

    var settingsPanel = _isFormboardView ? SettingsPanel : SchSettingsPanel;
    var title = _isFormboardView ? "Formboard Properties" : "Schematic Properties";

    if (_isFormboardView) UpdateSettingsStats(); else UpdateSchematicSettingsStats();

    // A WPF element can have only one logical parent, so the panel is removed from its sidebar
    // container before it becomes the window's Content. The container is remembered so Closed can
    // put the panel back; if the parent is not a Panel, the home is null and the panel is not
    // re-added on close.
    _settingsPanelHome = settingsPanel.Parent as Panel;
    _settingsPanelHome?.Children.Remove(settingsPanel);
    _openSettingsPanel = settingsPanel;
    settingsPanel.Visibility = Visibility.Visible;

    // DataContext is copied so bindings inside the moved panel keep resolving against the same
    // view model once the panel leaves this window's tree.
    _settingsWindow = new Window
    {
        Title = title,
        Owner = this,
        Width = 420,
        Height = 760,
        MinWidth = 360,
        MinHeight = 400,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        Background = (Brush)FindResource("SurfacePrimary"),
        ShowInTaskbar = false,
        DataContext = this.DataContext,
        Content = settingsPanel
    };
    // On close the window reference is cleared first, so the next gear click builds a new window.
    // The panel is detached from the closing window before being re-added to its home, which
    // avoids the one-parent rule. It is collapsed so it stays hidden until its tab is chosen
    // again.
    _settingsWindow.Closed += (s, args) =>
    {
        _settingsWindow = null;

        if (_openSettingsPanel != null)
        {
            if (s is Window w) w.Content = null;
            _openSettingsPanel.Visibility = Visibility.Collapsed;
            _settingsPanelHome?.Children.Add(_openSettingsPanel);
            _openSettingsPanel = null;
            _settingsPanelHome = null;
        }
    };
    _settingsWindow.Show();
}

/// <summary>
/// Collapses the formboard panels and two schematic panels, then shows the one named by tab.
/// SettingsPanel is left alone while it is hosted in the floating settings window, so switching
/// tabs does not blank that window.
/// </summary>
private void ShowSidebarPanel(string tab)
    {
        SheetsPanel.Visibility = Visibility.Collapsed;
        ConnectorsPanel.Visibility = Visibility.Collapsed;
        SymbolsPanel.Visibility = Visibility.Collapsed;
        FormboardConnectorsPanel.Visibility = Visibility.Collapsed;
        WiresPanel.Visibility = Visibility.Collapsed;
        SplicesPanel.Visibility = Visibility.Collapsed;
        CoveringsPanel.Visibility = Visibility.Collapsed;
        BranchNodesPanel.Visibility = Visibility.Collapsed;
        ElementsPanel.Visibility = Visibility.Collapsed;
        if (_openSettingsPanel != SettingsPanel) SettingsPanel.Visibility = Visibility.Collapsed;
        SchComponentsPanel.Visibility = Visibility.Collapsed;
        SchWiresPanel.Visibility = Visibility.Collapsed;

        // Only "Sheets", "Elements" and "Settings" are recognised; any other tab value leaves
        // every listed panel collapsed. Elements and Settings reload their contents each time they
        // are shown.
        switch (tab)
        {
            case "Sheets":
                SheetsPanel.Visibility = Visibility.Visible;
                break;
            case "Elements":
                ElementsPanel.Visibility = Visibility.Visible;
                RefreshElementsPanel();
                break;
            case "Settings":
                SettingsPanel.Visibility = Visibility.Visible;
                UpdateSettingsStats();
                break;
        }
    }

    /// <summary>
    /// The clicked tab is identified by comparing sender with the tab controls, so each new tab
    /// needs its own branch here. SheetsPanel is shared between the formboard and schematic
    /// sidebars.
    /// </summary>
    private void SchematicSidebarTab_Click(object sender, RoutedEventArgs e)
    {
        // Hide all Formboard panels
        SheetsPanel.Visibility = Visibility.Collapsed;
        FormboardConnectorsPanel.Visibility = Visibility.Collapsed;
        WiresPanel.Visibility = Visibility.Collapsed;
        SplicesPanel.Visibility = Visibility.Collapsed;
        CoveringsPanel.Visibility = Visibility.Collapsed;
        SettingsPanel.Visibility = Visibility.Collapsed;
        ConnectorsPanel.Visibility = Visibility.Collapsed;
        SymbolsPanel.Visibility = Visibility.Collapsed;

        // Hide all Schematic panels
        SchComponentsPanel.Visibility = Visibility.Collapsed;
        SchSymbolsPanel.Visibility = Visibility.Collapsed;
        SchWiresPanel.Visibility = Visibility.Collapsed;
        // The schematic settings panel is skipped while it is popped out, so its floating window
        // keeps showing content.
        if (_openSettingsPanel != SchSettingsPanel) SchSettingsPanel.Visibility = Visibility.Collapsed;

        // Show the selected panel
        if (sender == SchTabSheets)
            SheetsPanel.Visibility = Visibility.Visible;
        else if (sender == SchTabComponents)
        {
            SchComponentsPanel.Visibility = Visibility.Visible;
            RefreshSchematicComponentsList();
        }
        else if (sender == SchTabSymbols)
        {
            SchSymbolsPanel.Visibility = Visibility.Visible;
            RefreshSchematicTemplateButtons();
        }
        else if (sender == SchTabWires)
        {
            SchWiresPanel.Visibility = Visibility.Visible;
            RefreshSchematicWiresList();
        }
        else if (sender == SchTabSettings)
        {
            SchSettingsPanel.Visibility = Visibility.Visible;
            UpdateSchematicSettingsStats();
        }
    }

    /// <summary>
    /// Rebuilds the component rows sorted by designator and reselects the view model's current
    /// symbol if it is still present. The suppress flag keeps that programmatic selection from
    /// reaching SchComponentsList_SelectionChanged, which would otherwise clear selections and
    /// recenter the canvas. The flag is reset in finally so an exception cannot leave the list
    /// permanently unresponsive.
    /// </summary>
    private void RefreshSchematicComponentsList()
    {
        if (_viewModel?.SchematicViewModel == null) return;

        // Display text example: Designator "R1" with Value "10k" gives "R1  (10k)", and an empty
        // or null Value gives just "R1".
        var items = _viewModel.SchematicViewModel.Symbols
            .OrderBy(s => s.Designator)
            .Select(s => new SchComponentItem
            {
                Id = s.Id,
                TypeIcon = GetComponentTypeIcon(s.Type),
                DisplayText = s.Designator + (string.IsNullOrEmpty(s.Value) ? "" : $"  ({s.Value})")
            })
            .ToList();

        var selectedSymbolId = _viewModel.SchematicViewModel.SelectedSymbol?.Id;

        _suppressComponentsListSelection = true;
        try
        {
            SchComponentsList.ItemsSource = items;
            if (selectedSymbolId.HasValue)
            {
                var itemToSelect = items.FirstOrDefault(i => i.Id == selectedSymbolId.Value);
                if (itemToSelect != null) SchComponentsList.SelectedItem = itemToSelect;
            }
        }
        finally { _suppressComponentsListSelection = false; }
    }

    /// <summary>
    /// Maps a symbol type to the short badge shown in the components list. Several types share a
    /// letter (Diode and LED both give "D"), and any type without an arm, such as Junction, shows
    /// "?".
    /// </summary>
    private string GetComponentTypeIcon(SymbolType type) => type switch
    {
        SymbolType.Resistor => "R",
        SymbolType.Capacitor => "C",
        SymbolType.Inductor => "L",
        SymbolType.Diode or SymbolType.LED => "D",
        SymbolType.TransistorNPN or SymbolType.TransistorPNP or SymbolType.MOSFET => "Q",
        SymbolType.Connector => "J",
        SymbolType.LooseEnd => "LE",
        SymbolType.Power => "V+",
        SymbolType.Ground => "G",
        SymbolType.Switch or SymbolType.Pushbutton => "S",
        SymbolType.Relay => "K",
        SymbolType.Motor => "M",
        SymbolType.Battery => "B",
        SymbolType.Splice => "SP",
        SymbolType.CustomBlock => "U",
        _ => "?"
    };

    /// <summary>
    /// Turns a list click into a canvas selection: it clears all selections, sets SelectedSymbol,
    /// adds the id to SelectedSymbolIds and centers the view. A row whose symbol has been removed
    /// since the last refresh matches nothing, and the click is ignored.
    /// </summary>
    private void SchComponentsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressComponentsListSelection) return;
        if (SchComponentsList.SelectedItem is SchComponentItem item)
        {
            if (_viewModel?.SchematicViewModel != null)
            {
                var symbol = _viewModel.SchematicViewModel.Symbols.FirstOrDefault(s => s.Id == item.Id);
                if (symbol != null)
                {
                    _viewModel.SchematicViewModel.ClearAllSelections();
                    _viewModel.SchematicViewModel.SelectedSymbol = symbol;
                    _viewModel.SchematicViewModel.SelectedSymbolIds.Add(symbol.Id);
                    // Center the canvas on the selected symbol
                    SchematicCanvas.CenterOnSymbol(symbol);
                }
            }
        }
    }

    /// <summary>
    /// Applies the function filter first and then the search text. The search is a case-insensitive
    /// substring match against WireId, Function, Signal, Gauge and Label, and null fields simply do
    /// not match. Example: searching "gnd" keeps a wire whose Signal is "GND_1" even if its WireId
    /// does not contain it.
    /// </summary>
    private void RefreshSchematicWiresList()
    {
        if (_viewModel?.SchematicViewModel == null) return;
        var schVm = _viewModel.SchematicViewModel;

        IEnumerable<WireConnection> filtered = schVm.Wires;

        if (_schWireFilter == SchWireListFilter.WithFunction)
            filtered = filtered.Where(w => !string.IsNullOrEmpty(w.Function));
        else if (_schWireFilter == SchWireListFilter.NoFunction)
            filtered = filtered.Where(w => string.IsNullOrEmpty(w.Function));

        if (!string.IsNullOrEmpty(_schWireSearch))
        {
            var q = _schWireSearch;
            filtered = filtered.Where(w =>
                (w.WireId?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (w.Function?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (w.Signal?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (w.Gauge?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (w.Label?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        var items = filtered
            .OrderBy(w => w.WireId)
            .Select(w =>
            {
                // An empty color falls back to "#000000". A string ColorConverter cannot parse
                // throws, and the catch turns that into black, so one bad color never breaks the
                // whole list.
                var hex = string.IsNullOrEmpty(w.Color) ? "#000000" : w.Color;
                Color color;
                try
                {
                    color = (Color)ColorConverter.ConvertFromString(hex);
                }
                catch
                {
                    color = Colors.Black;
                }

                var routeInfo = BuildWireRouteInfo(w, schVm);

                // Determine if this is a splice wire (connected to a Splice or Junction node)
                var isSpliceWire = false;
                // A wire counts as a splice wire if either end symbol has type Splice or Junction.
                // The To side is only checked when the From side did not already match, and an end
                // attached by FromSpliceId or ToSpliceId alone is not flagged here.
                if (w.FromSymbolId.HasValue)
                {
                    var fromSym = schVm.Symbols.FirstOrDefault(s => s.Id == w.FromSymbolId.Value);
                    if (fromSym != null && (fromSym.Type == SymbolType.Splice || fromSym.Type == SymbolType.Junction))
                        isSpliceWire = true;
                }
                if (!isSpliceWire && w.ToSymbolId.HasValue)
                {
                    var toSym = schVm.Symbols.FirstOrDefault(s => s.Id == w.ToSymbolId.Value);
                    if (toSym != null && (toSym.Type == SymbolType.Splice || toSym.Type == SymbolType.Junction))
                        isSpliceWire = true;
                }

                return new SchWireItem
                {
                    Id = w.Id,
                DisplayText = w.WireId,
                Signal = w.Signal,
                RouteInfo = routeInfo,
                    WireColor = color,
                    IsSpliceWire = isSpliceWire
                };
            })
            .ToList();

        SchWiresList.ItemsSource = items;

        // Count text example: 12 wires with 5 passing the filter shows "5 of 12 wires", and an
        // unfiltered single wire shows "1 wire". If a search still matches every wire, the plain
        // total form is shown.
        var total = schVm.Wires.Count;
        if (items.Count == total)
            SchWireCountText.Text = $"{total} wire{(total == 1 ? "" : "s")}";
        else
            SchWireCountText.Text = $"{items.Count} of {total} wires";
    }

    /// <summary>
    /// Builds a "from → to" label such as "J1:3 → Splice:S2". A symbol id takes precedence over a
    /// splice id on each end, and a null pin Name falls back to the pin Number. An end whose symbol
    /// id does not resolve stays "?" even if a splice id is also set, and an unresolved splice
    /// shows the bare word "Splice".
    /// </summary>
    private static string BuildWireRouteInfo(WireConnection wire, SchematicViewModel schVm)
    {
        string from = "?", to = "?";
        if (wire.FromSymbolId.HasValue)
        {
            var sym = schVm.Symbols.FirstOrDefault(s => s.Id == wire.FromSymbolId.Value);
            if (sym != null)
            {
                var pinName = "";
                if (wire.FromPinId.HasValue)
                {
                    var pin = sym.Pins.FirstOrDefault(p => p.Id == wire.FromPinId.Value);
                    pinName = pin?.Name ?? pin?.Number ?? "";
                }
                from = string.IsNullOrEmpty(pinName) ? sym.Designator : $"{sym.Designator}:{pinName}";
            }
        }
        else if (wire.FromSpliceId.HasValue)
        {
            var sp = schVm.Splices.FirstOrDefault(s => s.Id == wire.FromSpliceId.Value);
            from = sp != null ? $"Splice:{sp.Name}" : "Splice";
        }

        if (wire.ToSymbolId.HasValue)
        {
            var sym = schVm.Symbols.FirstOrDefault(s => s.Id == wire.ToSymbolId.Value);
            if (sym != null)
            {
                var pinName = "";
                if (wire.ToPinId.HasValue)
                {
                    var pin = sym.Pins.FirstOrDefault(p => p.Id == wire.ToPinId.Value);
                    pinName = pin?.Name ?? pin?.Number ?? "";
                }
                to = string.IsNullOrEmpty(pinName) ? sym.Designator : $"{sym.Designator}:{pinName}";
            }
        }
        else if (wire.ToSpliceId.HasValue)
        {
            var sp = schVm.Splices.FirstOrDefault(s => s.Id == wire.ToSpliceId.Value);
            to = sp != null ? $"Splice:{sp.Name}" : "Splice";
        }

        return $"{from} → {to}";
    }

    /// <summary>
    /// Only highlights the wire on the canvas; the view model's selection is not changed.
    /// </summary>
    private void SchWiresList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SchWiresList.SelectedItem is SchWireItem item)
        {
            if (_viewModel?.SchematicViewModel != null)
            {
                SchematicCanvas.HighlightWire(item.Id);
            }
        }
    }

    /// <summary>
    /// The search text is trimmed and the list is rebuilt on every keystroke. If the box is
    /// missing, the search becomes empty rather than throwing.
    /// </summary>
    private void SchWireSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        _schWireSearch = SchWireSearchBox?.Text?.Trim() ?? string.Empty;
        RefreshSchematicWiresList();
    }

    /// <summary>
    /// A click from any other sender keeps the previous filter but still refreshes the list.
    /// </summary>
    private void SchWireFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender == SchWireFilterAll) _schWireFilter = SchWireListFilter.All;
        else if (sender == SchWireFilterWithFunc) _schWireFilter = SchWireListFilter.WithFunction;
        else if (sender == SchWireFilterNoFunc) _schWireFilter = SchWireListFilter.NoFunction;
        RefreshSchematicWiresList();
    }

    /// <summary>
    /// The old Function is captured before the dialog edits the wire, so the code can tell
    /// afterwards whether it changed. Propagation through splices runs before RefreshCanvas so the
    /// redraw reflects it. The signal-conflict warning runs after both refreshes and only when
    /// Function actually changed.
    /// </summary>
    private void SchWiresList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SchWiresList.SelectedItem is SchWireItem item)
        {
            if (_viewModel?.SchematicViewModel != null)
            {
                var wire = _viewModel.SchematicViewModel.Wires.FirstOrDefault(w => w.Id == item.Id);
                if (wire != null)
                {
                    var oldFunction = wire.Function;
                    var dialog = new SchematicWirePropertiesDialog(wire) { Owner = this };
                    if (dialog.ShowDialog() == true && dialog.WasApplied)
                    {
                        if (wire.Function != oldFunction)
                            SchematicCanvas.PropagateFunctionThroughSplices(wire);
                        SchematicCanvas.RefreshCanvas();
                        RefreshSchematicWiresList();
                        if (wire.Function != oldFunction)
                            SchematicCanvas.WarnOnSignalConflict(wire);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The menu is rebuilt each time it opens, so its closures capture the wire selected right now.
    /// Setting e.Handled cancels the opening when there is no selected row, no schematic, or the
    /// row's wire has been removed.
    /// </summary>
    private void SchWiresList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (SchWiresList.SelectedItem is not SchWireItem item || _viewModel?.SchematicViewModel == null)
        {
            e.Handled = true;
            return;
        }

        var wire = _viewModel.SchematicViewModel.Wires.FirstOrDefault(w => w.Id == item.Id);
        if (wire == null) { e.Handled = true; return; }

        var contextMenu = SchWiresList.ContextMenu;
        if (contextMenu == null) return;

        contextMenu.Items.Clear();

        var propertiesItem = new MenuItem { Header = "Edit Wire Properties..." };
        // Repeats the double-click edit flow for the captured wire: compare Function, propagate,
        // refresh the canvas and list, then warn on a changed Function.
        propertiesItem.Click += (s, ev) =>
        {
            var oldFunction2 = wire.Function;
            var dialog = new SchematicWirePropertiesDialog(wire) { Owner = this };
            if (dialog.ShowDialog() == true && dialog.WasApplied)
            {
                if (wire.Function != oldFunction2)
                    SchematicCanvas.PropagateFunctionThroughSplices(wire);
                SchematicCanvas.RefreshCanvas();
                RefreshSchematicWiresList();
                if (wire.Function != oldFunction2)
                    SchematicCanvas.WarnOnSignalConflict(wire);
            }
        };
        contextMenu.Items.Add(propertiesItem);

        var renumberItem = new MenuItem { Header = "Renumber Wires..." };
        renumberItem.Click += RenumberWires_Click;
        contextMenu.Items.Add(renumberItem);

        contextMenu.Items.Add(new Separator());

        // Deletion goes through the view model's DeleteSelectedCommand by making this wire the
        // SelectedWire first. The canvas and list are then refreshed so the removed row
        // disappears.
        var deleteItem = new MenuItem { Header = "Delete Wire" };
        deleteItem.Click += (s, ev) =>
        {
            _viewModel.SchematicViewModel.SelectedWire = wire;
            _viewModel.SchematicViewModel.DeleteSelectedCommand.Execute(null);
            SchematicCanvas.RefreshCanvas();
            RefreshSchematicWiresList();
        };
        contextMenu.Items.Add(deleteItem);
    }

    /// <summary>
    /// Copies the counts and the active sheet's schematic defaults into the settings controls. Each
    /// style enum is used directly as a combo index, so the order of the combo items must match the
    /// enum order. Indexes are assigned only when they differ from the current value, which leaves
    /// unchanged combos untouched.
    /// </summary>
    private void UpdateSchematicSettingsStats()
    {
        if (_viewModel?.SchematicViewModel == null) return;

        var schVm = _viewModel.SchematicViewModel;
        SchStatsSymbolCount.Text = schVm.Symbols.Count.ToString();
        SchStatsWireCount.Text = schVm.Wires.Count.ToString();
        SchStatsSpliceCount.Text = schVm.Splices.Count.ToString();

        // Read from the SchematicData settings
        var sheet = GetActiveSheet();

        // Drawing zones checkbox from FormboardData
        if (SchShowDrawingZonesCheck != null && sheet?.FormboardData != null)
            SchShowDrawingZonesCheck.IsChecked = sheet.FormboardData.ShowDrawingZones;

        var schematicData = sheet?.SchematicData;
        if (schematicData != null)
        {
            if (SchDefaultPinStyleCombo != null && SchDefaultPinStyleCombo.SelectedIndex != (int)schematicData.DefaultPinStyle)
                SchDefaultPinStyleCombo.SelectedIndex = (int)schematicData.DefaultPinStyle;
            if (SchDefaultBlockStyleCombo != null && SchDefaultBlockStyleCombo.SelectedIndex != (int)schematicData.DefaultBlockStyle)
                SchDefaultBlockStyleCombo.SelectedIndex = (int)schematicData.DefaultBlockStyle;
            if (SchDefaultConnectorStyleCombo != null && SchDefaultConnectorStyleCombo.SelectedIndex != (int)schematicData.DefaultConnectorStyle)
                SchDefaultConnectorStyleCombo.SelectedIndex = (int)schematicData.DefaultConnectorStyle;
            if (SchDefaultRingTermStyleCombo != null && SchDefaultRingTermStyleCombo.SelectedIndex != (int)schematicData.DefaultRingTerminalStyle)
                SchDefaultRingTermStyleCombo.SelectedIndex = (int)schematicData.DefaultRingTerminalStyle;
            if (SchDefaultShowMfrCheck != null)
                SchDefaultShowMfrCheck.IsChecked = schematicData.DefaultShowManufacturer;
        }

        // Read from ProjectSettings.ColorCodeStandard (authoritative)
        if (SchColorCodeStandardCombo != null)
        {
            // Toyota selects index 1 and every other standard selects index 0. The value comes
            // from the project settings rather than the sheet.
            var standard = _viewModel.CurrentProject.Settings.ColorCodeStandard;
            SchColorCodeStandardCombo.SelectedIndex = standard == ColorCodeStandard.Toyota ? 1 : 0;
        }
    }
}
