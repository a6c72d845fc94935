/*
 * Drives the main window's inspector panel and the shape-tool menu. Selection changes in the
 * schematic or formboard view model call UpdatePropertiesPanel, which collapses every panel, picks
 * one by a fixed priority and fills its fields from the selected object. Edit handlers write
 * values back to the object shown and redraw the canvas. While fields are being filled, the
 * _isLoadingSymbolProperties and _isLoadingTableProperties flags are set, so the change handlers
 * fired by that filling return without writing anything. _pictureSymbolInPanel and
 * _schematicSummarySymbol record which symbol the inspector and the connector summary refer to.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using IxdeLor.Views;
using IxdeLor.ViewModels;
using IxdeLor.Models;



namespace IxdeLor
{
    public partial class MainWindow : Window
    {
        // ── View switching ──────────────────────────────────────────
        private void SyncToolbarButtons(string tool)
        {
            // Every button is set on each call, so the previously checked button is cleared when
            // the tool changes. Names are compared exactly, so a tool name matching none of these
            // leaves all buttons unchecked.
            SelectToolBtn.IsChecked = tool == "Select";
            WireToolBtn.IsChecked = tool == "Wire";
            SpliceToolBtn.IsChecked = tool == "Splice";
            DimensionToolBtn.IsChecked = tool == "Dimension";
            ArrowToolBtn.IsChecked = tool == "Arrow";
            TextToolBtn.IsChecked = tool == "Text";
            NoteToolBtn.IsChecked = tool == "Note";
            LabelToolBtn.IsChecked = tool == "BranchLabel";
            ImageToolBtn.IsChecked = tool == "Image";
            PaintAttrToolBtn.IsChecked = tool == "PaintAttributes";
            // One button covers every shape kind: any tool whose name begins with "Shape", such as
            // "ShapePrintPage", checks it.
            ShapeToolBtn.IsChecked = tool.StartsWith("Shape");
            BranchToolBtn.IsChecked = tool == "Branch";
        }

        private void ShapeToolBtn_Click(object sender, RoutedEventArgs e)
        {
            // Clicking toggles the button; restore its checked state from the
            // current tool before opening, so the button stays unchecked until
            // a shape tool is actually chosen.
            ShapeToolBtn.IsChecked = _viewModel.CurrentTool.StartsWith("Shape");
            // With no menu attached there is nothing to open, but the checked state has already
            // been restored.
            if (ShapeToolBtn.ContextMenu == null) return;
            // The cloud, fixture and print-page entries are shown or collapsed together, depending
            // only on whether the formboard view is active.
            var visibility = _isFormboardView ? Visibility.Visible : Visibility.Collapsed;
            ShapeCloudItem.Visibility = visibility;
            ShapeFixtureSeparator.Visibility = visibility;
            ShapeFixtureHeader.Visibility = visibility;
            ShapeHolderItem.Visibility = visibility;
            ShapeForkItem.Visibility = visibility;
            ShapeNailItem.Visibility = visibility;
            // PrintPage is a formboard-only element — show the toggle there,
            // hide it in the schematic.
            ShapeShowPrintPagesItem.Visibility = visibility;
            ShapePrintPageSeparator.Visibility = visibility;
            ShapePrintPageItem.Visibility = visibility;
            // The toggle is re-read from the canvas each time the menu opens. It is disabled when
            // there are no print pages, so the overlay can't be switched on with nothing to show.
            ShapeShowPrintPagesItem.IsChecked = FormboardCanvas.PrintPagesVisible;
            ShapeShowPrintPagesItem.IsEnabled = FormboardCanvas.PrintPageCount > 0;
            // The menu is opened in code on a left click rather than by a right click, so its
            // target and placement are set here so that it drops down under the button.
            ShapeToolBtn.ContextMenu.PlacementTarget = ShapeToolBtn;
            ShapeToolBtn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            ShapeToolBtn.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Passes the menu item's current checked state straight to the canvas overlay.
        /// </summary>
        private void ShowPrintPages_Click(object sender, RoutedEventArgs e)
        {
            FormboardCanvas.SetPrintPagesVisible(ShapeShowPrintPagesItem.IsChecked);
        }

        private void SetUpPrintPages_Click(object sender, RoutedEventArgs e)
        {
            // Print pages only exist on a formboard sheet, so from the schematic the user is told
            // to open the formboard and no tool is changed.
            if (!_isFormboardView)
            {
                ThemedMessageBox.Show(
                    "Print pages are drawn on a formboard sheet. Open the formboard first.",
                    "Print Wizard", MessageBoxButton.OK, this);
                return;
            }
            // Make sure the overlay is showing, then switch to the print-page tool.
            FormboardCanvas.SetPrintPagesVisible(true);
            // This tool name begins with "Shape", so the shape button treats it as one of its
            // kinds.
            _viewModel.SetToolCommand.Execute("ShapePrintPage");
        }

        /// <summary>
        /// Menu items whose Tag isn't a string are ignored, leaving the current tool as it was.
        /// </summary>
        private void ShapeKind_Click(object sender, RoutedEventArgs e)
        {
            // Activate the shape tool for the kind named in the menu item's tag.
            if (sender is MenuItem mi && mi.Tag is string tool)
                _viewModel.SetToolCommand.Execute(tool);
        }

        /// <summary>
        /// Only changes to the selected symbol or wire rebuild the panel. All other schematic
        /// property notifications are ignored here.
        /// </summary>
        private void SchematicViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IxdeLor.ViewModels.SchematicViewModel.SelectedSymbol) ||
                e.PropertyName == nameof(IxdeLor.ViewModels.SchematicViewModel.SelectedWire))
            {
                UpdatePropertiesPanel();
            }
        }

        private void FormboardViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any of the four formboard selection properties rebuilds the panel.
            // UpdateFormboardPropertiesPanel decides which one wins when several are set.
            if (e.PropertyName == nameof(IxdeLor.ViewModels.FormboardViewModel.SelectedNode) ||
                e.PropertyName == nameof(IxdeLor.ViewModels.FormboardViewModel.SelectedWire) ||
                e.PropertyName == nameof(IxdeLor.ViewModels.FormboardViewModel.SelectedSplice) ||
                e.PropertyName == nameof(IxdeLor.ViewModels.FormboardViewModel.SelectedConnectionTable))
            {
                UpdatePropertiesPanel();
            }
            // Each change to HasUnsavedChanges also refreshes the formboard wire list and the
            // settings statistics.
            if (e.PropertyName == nameof(IxdeLor.ViewModels.FormboardViewModel.HasUnsavedChanges))
            {
                RefreshFormboardWiresList();
                UpdateSettingsStats();
            }
        }

        // ── Properties Panel ────────────────────────────────────────
        private void UpdatePropertiesPanel()
        {
            // Hide all panels
            NoSelectionPanel.Visibility = Visibility.Collapsed;
            PlacementPropertiesPanel.Visibility = Visibility.Collapsed;
            SymbolPropertiesPanel.Visibility = Visibility.Collapsed;
            SchematicConnectorSummary.Visibility = Visibility.Collapsed;
            WirePropertiesPanel.Visibility = Visibility.Collapsed;
            ConnectorPropertiesPanel.Visibility = Visibility.Collapsed;
            SplicePropertiesPanel.Visibility = Visibility.Collapsed;
            SegmentPropertiesPanel.Visibility = Visibility.Collapsed;
            TablePropertiesPanel.Visibility = Visibility.Collapsed;

            // Because every panel was collapsed above, each branch only has to make its own panel
            // visible. The schematic branch may also show the connector summary next to the symbol
            // panel.
            if (_isFormboardView)
            {
                UpdateFormboardPropertiesPanel();
            }
            else
            {
                UpdateSchematicPropertiesPanel();
            }

            // The stacked database-content panel refreshes with the selection
            // regardless of whether we're on a schematic or formboard sheet.
            QueueInspectorCards(false);
        }

        /// <summary>
        /// The symbol currently shown in the inspector — the selected one,
        /// or the connector-image symbol held outside the schematic selection.
        /// </summary>
        private IxdeLor.Models.SymbolInstance? PanelSymbol =>
            _viewModel?.SchematicViewModel?.SelectedSymbol ?? _pictureSymbolInPanel;

        /// <summary>
        /// Priority order: a placement in progress, then the selected symbol, then the selected
        /// wire, then the connector-image symbol, otherwise the no-selection panel.
        /// </summary>
        private void UpdateSchematicPropertiesPanel()
        {
            // Cleared on every refresh so that PanelSymbol stops pointing at an old picture symbol
            // once the selection moves on. It is set again only in the connector-image branch
            // below.
            _pictureSymbolInPanel = null;
            var vm = _viewModel.SchematicViewModel;
            if (vm == null) { NoSelectionPanel.Visibility = Visibility.Visible; return; }

            // While a symbol is being placed, show only its placement panel.
            if (!_isFormboardView && SchematicCanvas.PlacementDraft is { } draft)
            {
                PlacementPropertiesPanel.Visibility = Visibility.Visible;
                LoadPlacementDraft(draft);
                return;
            }

            // If both a symbol and a wire are selected, the symbol wins.
            if (vm.SelectedSymbol != null)
            {
                SymbolPropertiesPanel.Visibility = Visibility.Visible;
                LoadSymbolProperties(vm.SelectedSymbol);
            }
            else if (vm.SelectedWire != null)
            {
                WirePropertiesPanel.Visibility = Visibility.Visible;
                LoadWireProperties(vm.SelectedWire);
            }
            // The connector-image symbol isn't part of the schematic selection;
            // the canvas exposes it via SelectedConnectorImageSymbol, so show
            // the same inspector for it.
            else if (!_isFormboardView && SchematicCanvas.SelectedConnectorImageSymbol is { } picture)
            {
                // Stored so that PanelSymbol, which the edit handlers use to write changes back,
                // resolves to this symbol even though SelectedSymbol is null.
                _pictureSymbolInPanel = picture;
                SymbolPropertiesPanel.Visibility = Visibility.Visible;
                LoadSymbolProperties(picture);
            }
            else
            {
                NoSelectionPanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Priority order: connector node, then splice, then wire, then connection table, otherwise
        /// the no-selection panel.
        /// </summary>
        private void UpdateFormboardPropertiesPanel()
        {
            var vm = _viewModel.FormboardViewModel;
            if (vm == null) { NoSelectionPanel.Visibility = Visibility.Visible; return; }

            if (vm.SelectedNode != null)
            {
                ConnectorPropertiesPanel.Visibility = Visibility.Visible;
                LoadConnectorProperties(vm.SelectedNode);
            }
            else if (vm.SelectedSplice != null)
            {
                SplicePropertiesPanel.Visibility = Visibility.Visible;
                LoadSpliceProperties(vm.SelectedSplice);
            }
            else if (vm.SelectedWire != null)
            {
                WirePropertiesPanel.Visibility = Visibility.Visible;
                LoadFormboardWireProperties(vm.SelectedWire);
            }
            else if (vm.SelectedConnectionTable != null)
            {
                TablePropertiesPanel.Visibility = Visibility.Visible;
                LoadTableProperties(vm.SelectedConnectionTable);
            }
            else
            {
                NoSelectionPanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Fills the table panel's summary from the table's owner: a splice found by SpliceId, or a
        /// connector node found by id with a designator fallback. Table values are used wherever
        /// the owner or one of its fields is missing.
        /// </summary>
        private void LoadTableProperties(ConnectionTable table)
        {
            var vm = _viewModel.FormboardViewModel;
            if (vm == null) return;
            // Set so that TableColumn_Changed ignores the checkbox changes made below. The finally
            // block clears it even if a lookup throws.
            _isLoadingTableProperties = true;
            try
            {
                string? owner = table.ConnectorDesignator;
                string? pn = table.ConnectorPartNumber;
                // Starts empty so that a table whose owner can't be resolved shows "—" for
                // manufacturer.
                string? manufacturer = "";
                string? type = table.ConnectorFunction;
                // Stays "—" unless a resolved splice, or a connector with at least one pin,
                // supplies a count.
                string cavity = "—";
                int wireCount;

                if (table.SpliceId is Guid spliceId)
                {
                    var splice = vm.Splices.FirstOrDefault(s => s.Id == spliceId);
                    // If the splice id no longer matches a splice, the designator stored on the
                    // table is shown instead.
                    owner = splice?.Designator ?? table.ConnectorDesignator;
                    if (splice != null)
                    {
                        pn = splice.PartNumber;
                        type = splice.SpliceFunction;
                        // For splices, the manufacturer line shows the splice type's display name
                        // followed by " splice".
                        manufacturer = splice.Type.DisplayName() + " splice";
                        // For splices, the cavity field shows the splice's own WireCount. The
                        // wire-count field below counts the formboard wires that reference this
                        // splice.
                        cavity = splice.WireCount.ToString();
                    }
                    wireCount = vm.Wires.Count(w => w.Splice?.Id == spliceId);
                }
                else
                {
                    // Looks up by id first. If no node has that id, the first node whose
                    // designator matches the table's is used.
                    var node = vm.Nodes.FirstOrDefault(n => n.Id == table.ConnectorId)
                        ?? vm.Nodes.FirstOrDefault(n => n.Designator == table.ConnectorDesignator);
                    owner = node?.Designator ?? table.ConnectorDesignator;
                    var conn = node?.Connector;
                    if (conn != null)
                    {
                        pn = conn.PartNumber;
                        manufacturer = conn.Manufacturer;
                        int pins = conn.Pins?.Count ?? 0;
                        // A connector with a null or empty pin list leaves the cavity at "—". For
                        // example, 12 pins gives "12".
                        if (pins > 0) cavity = pins.ToString();
                    }
                    // The node's Function replaces the table's ConnectorFunction only when it is
                    // non-empty.
                    if (node != null && !String.IsNullOrEmpty(node.Function)) type = node.Function;
                    // Each wire is tested once, so a wire with both ends on this node counts as
                    // one. With no resolved node the count is 0.
                    wireCount = node == null ? 0
                        : vm.Wires.Count(w => w.StartNode?.Id == node.Id || w.EndNode?.Id == node.Id);
                }

                // An unknown owner shows "?" in the chip. The text fields show "—" when empty.
                TableOwnerChipText.Text = string.IsNullOrEmpty(owner) ? "?" : owner;
                TablePartNumberText.Text = string.IsNullOrEmpty(pn) ? "—" : pn;
                TableManufacturerText.Text = string.IsNullOrEmpty(manufacturer) ? "—" : manufacturer;
                TableFunctionText.Text = string.IsNullOrEmpty(type) ? "—" : type;
                TableCavityText.Text = cavity;
                TableWireCountText.Text = wireCount.ToString();

                // The checkboxes mirror the table's column flags. Their Changed events are ignored
                // because the loading flag is set.
                TColPinCheck.IsChecked = table.ShowPinNumber;
                TColPinNameCheck.IsChecked = table.ShowPinName;
                TColWireCheck.IsChecked = table.ShowWireNumber;
                TColColorCheck.IsChecked = table.ShowWireColor;
                TColGaugeCheck.IsChecked = table.ShowWireGauge;
                TColDestCheck.IsChecked = table.ShowDestination;
                TColFunctionCheck.IsChecked = table.ShowFunction;
                TColLengthCheck.IsChecked = table.ShowLength;
                TColUnconnectedCheck.IsChecked = table.ShowUnconnectedPins;
            }
            finally
            {
                _isLoadingTableProperties = false;
            }
        }

        /// <summary>
        /// Any checkbox in the TABLE panel changed. While the panel is being
        /// populated (LoadTableProperties) the handler bails so we don't
        /// feed back into ourselves. Otherwise commit the new column flags
        /// to the selected table, mark the project modified and persist the
        /// table settings on the formboard canvas.
        /// </summary>
        private void TableColumn_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoadingTableProperties) return;
            var vm = _viewModel?.FormboardViewModel;
            var table = vm?.SelectedConnectionTable;
            if (vm is null || table is null) return;

            // Every flag is rewritten from its checkbox, not only the one that changed. An
            // indeterminate (null) checkbox counts as off.
            table.ShowPinNumber = TColPinCheck.IsChecked == true;
            table.ShowPinName = TColPinNameCheck.IsChecked == true;
            table.ShowWireNumber = TColWireCheck.IsChecked == true;
            table.ShowWireColor = TColColorCheck.IsChecked == true;
            table.ShowWireGauge = TColGaugeCheck.IsChecked == true;
            table.ShowDestination = TColDestCheck.IsChecked == true;
            table.ShowFunction = TColFunctionCheck.IsChecked == true;
            table.ShowLength = TColLengthCheck.IsChecked == true;
            table.ShowUnconnectedPins = TColUnconnectedCheck.IsChecked == true;

            _viewModel.IsModified = true;
            // The project is marked modified before the table's settings are persisted through the
            // formboard canvas.
            FormboardCanvas.PersistTableSettings(table);
        }

        private void TableConfigureColumns_Click(object sender, RoutedEventArgs e)
        {
            var table = _viewModel?.FormboardViewModel?.SelectedConnectionTable;
            if (table == null) return;
            // After the canvas changes the columns, the panel is reloaded so the checkboxes match
            // the table's updated flags.
            FormboardCanvas.ConfigureTableColumns(table);
            LoadTableProperties(table);
        }

        private void OpenTableStyling()
        {
            // Sets _sheetSettingsOnTablesTab, then runs the sheet-settings click handler directly
            // with a new event-args object.
            _sheetSettingsOnTablesTab = true;
            SheetSettings_Click(this, new RoutedEventArgs());
        }

        private void TableStyling_Click(object sender, RoutedEventArgs e) => OpenTableStyling();

        /// <summary>
        /// Selects the table's owner, using the same splice-or-node lookup as LoadTableProperties.
        /// Nodes and splices outrank tables in UpdateFormboardPropertiesPanel, so when the panel
        /// refreshes it shows the owner.
        /// </summary>
        private void TableOpenOwner_Click(object sender, RoutedEventArgs e)
        {
            var vm = _viewModel?.FormboardViewModel;
            var table = vm?.SelectedConnectionTable;
            if (vm is null || table is null) return;

            if (table.SpliceId is Guid spliceId)
            {
                var splice = vm.Splices.FirstOrDefault(s => s.Id == spliceId);
                if (splice is not null) vm.SelectSplice(splice);
            }
            else
            {
                // Id match first, then designator. If neither resolves, the selection is left
                // unchanged.
                var node = vm.Nodes.FirstOrDefault(n => n.Id == table.ConnectorId)
                           ?? vm.Nodes.FirstOrDefault(n => n.Designator == table.ConnectorDesignator);
                if (node is not null) vm.SelectNode(node);
            }
        }

        /// <summary>
        /// Hides the table by clearing the owner's ShowConnectionTable flag; no table object is
        /// removed here.
        /// </summary>
        private void TableHide_Click(object sender, RoutedEventArgs e)
        {
            var vm = _viewModel?.FormboardViewModel;
            var table = vm?.SelectedConnectionTable;
            if (vm is null || table is null) return;

            if (table.SpliceId is Guid spliceId)
            {
                var splice = vm.Splices.FirstOrDefault(s => s.Id == spliceId);
                // A splice table is hidden through the splice's own flag. If the splice id no
                // longer resolves, nothing is turned off.
                if (splice is not null) splice.ShowConnectionTable = false;
            }
            else
            {
                // Turn off the owning connector's table, falling back to a
                // designator match when the id doesn't resolve.
                var node = vm.Nodes.FirstOrDefault(n => n.Id == table.ConnectorId)
                           ?? vm.Nodes.FirstOrDefault(n => n.Designator == table.ConnectorDesignator);
                if (node is not null) node.ShowConnectionTable = false;
            }

            // Marks the project modified, clears the selection so nothing still refers to the
            // hidden table, and redraws the formboard.
            _viewModel.IsModified = true;
            vm.ClearSelection();
            FormboardCanvas.RefreshCanvas();
        }

        // The "edit this reusable connector" link on the inspector summary —
        // the connector from SchematicCanvas.DefinedConnectorFor — opens in the
        // connector library rather than being edited in place.
        private void SchematicConnectorSummary_EditRequested(object? sender, EventArgs e)
        {
            // _schematicSummarySymbol is null whenever the summary is hidden, so the link does
            // nothing then.
            var anchor = _schematicSummarySymbol;
            if (anchor == null) return;
            SchematicCanvas.EditConnectorInLibrary(anchor);
            // The panel is rebuilt after the library edit so the summary shows the connector's
            // current data.
            UpdatePropertiesPanel();
        }

        /// <summary>
        /// Show the reusable-connector summary when the selection references one,
        /// otherwise clear it. Returns true when it was shown.
        /// </summary>
        private bool ShowSchematicConnectorSummary(IxdeLor.Models.SymbolInstance symbol)
        {
            // Only Connector symbols are looked up; any other type leaves the summary hidden.
            var connector = symbol.Type == IxdeLor.Models.SymbolType.Connector
                ? SchematicCanvas.DefinedConnectorFor(symbol)
                : null;
            SchematicConnectorSummary.Visibility = connector != null ? Visibility.Visible : Visibility.Collapsed;
            // Remembered for the edit link, and cleared whenever no reusable connector is found.
            _schematicSummarySymbol = connector != null ? symbol : null;
            if (connector == null) return false;
            SchematicConnectorSummary.ShowSchematicConnector(symbol, connector, _viewModel.SchematicViewModel);
            return true;
        }

        private void LoadSymbolProperties(IxdeLor.Models.SymbolInstance symbol)
        {
            // Runs before the loading flag is set; it only touches the summary control and
            // _schematicSummarySymbol.
            ShowSchematicConnectorSummary(symbol);
            // Suppresses the template and type SelectionChanged handlers while the combos are
            // cleared and refilled below, so loading doesn't write back to the symbol.
            _isLoadingSymbolProperties = true;
            SymbolDesignatorBox.Text = symbol.Designator;
            SymbolValueBox.Text = symbol.Value;
            // Positions are shown to one decimal place; for example, 12.345 appears as "12.3".
            SymbolXBox.Text = symbol.Position.X.ToString("F1");
            SymbolYBox.Text = symbol.Position.Y.ToString("F1");
            SymbolRotationSlider.Value = symbol.Rotation;
            SymbolScaleSlider.Value = symbol.SymbolScale;
            // "Set Default Size" only applies when a template exists to
            // inherit from; pure hard-coded shapes have no size to reset
            // to.
            SetDefaultSymbolSizeBtn.Visibility = symbol.TemplateId.HasValue
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Populate splice/junction types
            SymbolTypeCombo.Items.Clear();
            // Splices and junctions get one tagged item per SpliceType value, with the symbol's
            // current type preselected.
            if (symbol.Type == SymbolType.Splice || symbol.Type == SymbolType.Junction)
            {
                foreach (SpliceType st in Enum.GetValues(typeof(SpliceType)))
                {
                    string displayName = st.DisplayName();
                    var item = new ComboBoxItem { Content = displayName, Tag = st };
                    SymbolTypeCombo.Items.Add(item);
                    if (st == symbol.SpliceType) SymbolTypeCombo.SelectedItem = item;
                }
            }
            else
            {
                // Other types get a single untagged item. SymbolTypeCombo_SelectionChanged ignores
                // it because its Tag isn't a SpliceType.
                var item = new ComboBoxItem { Content = symbol.Type.ToString() };
                SymbolTypeCombo.Items.Add(item);
                SymbolTypeCombo.SelectedIndex = 0;
                SymbolTypeCombo.IsEnabled = false;
            }
            // This final assignment decides the enabled state: the combo is enabled only for
            // splices and junctions.
            SymbolTypeCombo.IsEnabled = symbol.Type == SymbolType.Splice || symbol.Type == SymbolType.Junction;

            // Function override for splices, junctions, connectors and
            // custom blocks.
            bool showFnOverride = symbol.Type == SymbolType.Splice
                               || symbol.Type == SymbolType.Junction
                               || symbol.Type == SymbolType.Connector
                               || symbol.Type == SymbolType.CustomBlock;
            // Splices, junctions, connectors and custom blocks show the function-label box. Other
            // types hide it and leave its text unchanged.
            SpliceFunctionPanel.Visibility = showFnOverride ? Visibility.Visible : Visibility.Collapsed;
            if (showFnOverride) SymbolFunctionBox.Text = symbol.FunctionLabel;

            // Manufacturer field — connectors and custom blocks only.
            bool isSplice = symbol.Type == SymbolType.Connector
                         || symbol.Type == SymbolType.CustomBlock;
            // Only connectors and custom blocks show the manufacturer box and the
            // show-manufacturer checkbox.
            SymbolManufacturerPanel.Visibility = isSplice ? Visibility.Visible : Visibility.Collapsed;
            if (isSplice)
            {
                SymbolManufacturerBox.Text = symbol.Manufacturer;
                ShowManufacturerCheck.IsChecked = symbol.ShowManufacturer;
            }

            // Populate the template picker. Lists every template of the
            // matching category, plus a blank entry so the user can drop
            // the binding and fall back to the built-in shape.
            PopulateSymbolTemplateCombo(symbol);

            // Cleared only after the template picker is filled, so its preselection doesn't rebind
            // the template.
            _isLoadingSymbolProperties = false;
        }

        /// <summary>
        /// Fill the symbol's template picker with every template whose
        /// Category matches symbol.Type. Preselects the symbol's
        /// current TemplateId (or "(None)" if unset / unmatched).
        /// </summary>
        private void PopulateSymbolTemplateCombo(IxdeLor.Models.SymbolInstance symbol)
        {
            SymbolTemplateCombo.Items.Clear();
            // Candidates come from the shared connector library's SymbolTemplates; only those
            // whose Category equals the symbol's Type are listed, ordered by Name.
            var lib = IxdeLor.Services.ConnectorLibraryService.Instance;

            // The null Tag lets SymbolTemplateCombo_SelectionChanged turn this choice into a
            // cleared TemplateId.
            var blank = new ComboBoxItem { Content = "(None — built-in shape)", Tag = null };
            SymbolTemplateCombo.Items.Add(blank);
            ComboBoxItem? selected = symbol.TemplateId == null ? blank : null;

            foreach (var t in lib.SymbolTemplates
                .Where(t => t.Category == symbol.Type)
                .OrderBy(t => t.Name))
            {
                // Templates with a part number show both values; for example, Name "Relay" with
                // PartNumber "R-1" becomes "Relay  ·  R-1".
                string label = string.IsNullOrWhiteSpace(t.PartNumber)
                    ? t.Name
                    : $"{t.Name}  ·  {t.PartNumber}";
                var item = new ComboBoxItem { Content = label, Tag = t.Id };
                SymbolTemplateCombo.Items.Add(item);
                if (symbol.TemplateId is Guid id && id == t.Id) selected = item;
            }

            // If TemplateId names a template missing from this category, "(None)" is shown. The
            // symbol keeps its TemplateId, because the loading flag blocks write-back.
            SymbolTemplateCombo.SelectedItem = selected ?? blank;
        }

        private void SymbolTemplateCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoadingSymbolProperties) return;
            var sym = PanelSymbol;
            if (sym == null) return;
            if (SymbolTemplateCombo.SelectedItem is ComboBoxItem item)
            {
                // The blank entry's null Tag gives null here, so choosing it clears the binding.
                var tid = item.Tag as Guid?;
                // Writes and redraws only when the choice actually differs from the current
                // binding.
                if (sym.TemplateId != tid)
                {
                    sym.TemplateId = tid;
                    SchematicCanvas.RefreshCanvas();
                }
            }
        }

        private void OpenSymbolTemplateLibrary_Click(object sender, RoutedEventArgs e)
        {
            // Switches to the library view first, then opens its symbol-templates tab if the
            // designer exists.
            SwitchToLibrary_Click(this, new RoutedEventArgs());
            LibraryDesigner?.ShowSymbolTemplatesTab();
        }

        private void SymbolTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoadingSymbolProperties) return;
            var sym = PanelSymbol;
            if (sym == null) return;
            // Only tagged SpliceType items are applied; the single untagged item shown for other
            // symbol types is ignored.
            if (SymbolTypeCombo.SelectedItem is ComboBoxItem item && item.Tag is SpliceType st)
            {
                sym.SpliceType = st;
                // The schematic is redrawn after the change so the new splice type is shown on the
                // canvas.
                SchematicCanvas.RefreshCanvas();
            }
        }
    }
}
