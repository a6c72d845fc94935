/*
 * Backs the property-panel editors for schematic symbols, schematic wires, formboard connectors
 * and formboard splices. Each Load method fills the panel's controls from a model object while a
 * per-panel loading flag is set, so the change handlers ignore the events those assignments raise.
 * After loading, the handlers write user edits back to the model. Symbol text edits are batched
 * through one shared debounce timer. Connector edits go through EditConnectorNode with a
 * description string. Splice edits are written straight onto the selected splice, which is marked
 * unsaved, and the formboard canvas is redrawn.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxdeLor.Services;
using IxdeLor.Models;
using IxdeLor.ViewModels;
using IxdeLor.Views;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace IxdeLor
{
    /// <summary>
    /// Shared debounced refresh for the symbol-info panel's text boxes. Every
    /// keystroke just re-arms a short idle timer, and typing pauses for
    /// ~250 ms before the canvas / component list actually repaints.
    ///
    /// Symbol designator also changes a part's displayed name, so a designator
    /// edit needs the components list redone too — passed via
    /// <paramref name="refreshComponentsList"/> — not just the canvas.
    /// </summary>
    public partial class MainWindow
    {
        private void ScheduleSymbolPropertyRefresh(bool refreshComponentsList = false)
        {
            // The list flag is OR-ed rather than assigned, so a designator edit followed within
            // the idle window by a manufacturer edit still redraws the components list when the
            // timer finally fires.
            _symbolPropRefreshList |= refreshComponentsList;
            // The timer and its Tick handler are created only once. Later calls reuse them, so the
            // handler is never subscribed twice.
            if (_symbolPropRefreshTimer == null)
            {
                _symbolPropRefreshTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(250)
                };
                _symbolPropRefreshTimer.Tick += (_, _) =>
                {
                    // Stopping first makes each burst of keystrokes produce exactly one repaint,
                    // instead of one every 250 ms.
                    _symbolPropRefreshTimer!.Stop();
                    SchematicCanvas.RefreshCanvas();
                    if (_symbolPropRefreshList)
                        RefreshSchematicComponentsList();
                    // The flag is cleared only after the refresh, so the next burst starts with a
                    // canvas-only refresh unless a caller asks for the list again.
                    _symbolPropRefreshList = false;
                };
            }
            // Stop followed by Start restarts the full interval, which is how each keystroke
            // pushes the repaint back.
            _symbolPropRefreshTimer.Stop();
            _symbolPropRefreshTimer.Start();
        }

        private void SymbolFunctionBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Set while LoadSymbolProperties-style code fills the boxes, so programmatic text
            // assignments don't write back into the symbol.
            if (_isLoadingSymbolProperties) return;
            var symbol = PanelSymbol;
            if (symbol == null) return;
            symbol.FunctionLabel = SymbolFunctionBox.Text;

            // If this is a splice or junction, propagate the function to all connected wires
            if ((symbol.Type == SymbolType.Splice || symbol.Type == SymbolType.Junction) && _viewModel?.SchematicViewModel != null)
            {
                var spliceId = symbol.Id;
                // The matching wires are materialized with ToList before any wire is changed.
                // Every wire with either end on this splice or junction gets the new function, and
                // PropagateFunctionThroughSplices then continues from that wire.
                foreach (var wire in _viewModel.SchematicViewModel.Wires
                    .Where(w => w.FromSpliceId == spliceId || w.ToSpliceId == spliceId).ToList())
                {
                    wire.Function = symbol.FunctionLabel;
                    SchematicCanvas.PropagateFunctionThroughSplices(wire);
                }
            }

            ScheduleSymbolPropertyRefresh();
        }

        private void SymbolDesignatorBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isLoadingSymbolProperties) return;
            var symbol = PanelSymbol;
            if (symbol == null) return;
            symbol.Designator = SymbolDesignatorBox.Text;
            // Unlike function and manufacturer, designator and value edits also ask for the
            // components list to be rebuilt.
            ScheduleSymbolPropertyRefresh(refreshComponentsList: true);
        }

        private void SymbolValueBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isLoadingSymbolProperties) return;
            var symbol = PanelSymbol;
            if (symbol == null) return;
            symbol.Value = SymbolValueBox.Text;
            ScheduleSymbolPropertyRefresh(refreshComponentsList: true);
        }

        private void SymbolManufacturerBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isLoadingSymbolProperties) return;
            var symbol = PanelSymbol;
            if (symbol == null) return;
            symbol.Manufacturer = SymbolManufacturerBox.Text;
            ScheduleSymbolPropertyRefresh();
        }

        private void ShowManufacturerCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoadingSymbolProperties) return;
            var symbol = PanelSymbol;
            if (symbol == null) return;
            symbol.ShowManufacturer = ShowManufacturerCheck.IsChecked == true;
            // A checkbox change is a single discrete event, so it repaints immediately instead of
            // going through the debounce timer.
            SchematicCanvas.RefreshCanvas();
        }

        private void LoadWireProperties(WireConnection wire)
        {
            // Guards the wire-panel handlers while the controls below are filled. It is reset only
            // at the very end of this method.
            _isLoadingWireProperties = true;
            _wireFbSnapshot = null;
            // Snapshot the values so a blur-time Apply can skip the 10-control
            // re-binding + canvas refresh when nothing has actually changed.
            _wireSchSnapshot = new WireSchSnapshot(
                wire.WireId, wire.Color, wire.StripeColor, wire.Gauge,
                wire.Function, wire.Notes, wire.IsSpline, wire.WireTypeId);
            // Hides the pending-changes panel, since the controls now hold the wire's stored
            // values.
            WirePendingPanel.Visibility = Visibility.Collapsed;
            WireIdBox.Text = wire.WireId;
            WireFromText.Text = DescribeSchematicEndpoint(wire.FromSymbolId, wire.FromPinId, wire.FromSpliceId);
            WireToText.Text = DescribeSchematicEndpoint(wire.ToSymbolId, wire.ToPinId, wire.ToSpliceId);
            WireFunctionBox.Text = wire.Function;
            WireNotesBox.Text = wire.Notes;

            // Routed length: sum of the wire's legs on the formboard layout, when
            // the instance has been placed there. Applying a spec's length as a
            // target (MEASURE-mode start/end pins) lands in that same field.
            var (routedMm, routedBoard) = FormboardLengthForWireId(wire.WireId);
            // When the wire isn't placed on any formboard, the length shows a dash and the hint
            // says so.
            WireLengthValueText.Text = routedMm ?? "—";
            WireLengthHintText.Text = routedMm != null
                ? $"As routed on formboard “{routedBoard}”"
                : "Not routed on a formboard yet";

            // Set color combo
            foreach (ComboBoxItem item in WireColorCombo.Items)
            {
                // Matches on the item's Tag. If no item matches, the combo keeps whatever it had
                // selected before.
                if (item.Tag?.ToString() == wire.Color)
                {
                    WireColorCombo.SelectedItem = item;
                    break;
                }
            }
            // Set gauge combo - match by prefix since items now include the ISO area designation
            foreach (ComboBoxItem item in WireGaugeCombo.Items)
            {
                // Prefix match picks the first item whose text begins with the gauge string. Item
                // order therefore decides the result when one gauge label is a prefix of another.
                if (item.Content?.ToString()?.StartsWith(wire.Gauge ?? "") == true)
                {
                    WireGaugeCombo.SelectedItem = item;
                    break;
                }
            }
            // Set stripe
            WireStripeCheck.IsChecked = !string.IsNullOrEmpty(wire.StripeColor);
            // The stripe colour combo is only touched when the wire has a stripe. Otherwise it
            // keeps its previous selection, and only the checkbox is cleared.
            if (!string.IsNullOrEmpty(wire.StripeColor))
            {
                foreach (ComboBoxItem item in WireStripeColorCombo.Items)
                {
                    if (item.Tag?.ToString() == wire.StripeColor)
                    {
                        WireStripeColorCombo.SelectedItem = item;
                        break;
                    }
                }
            }

            // Set spline
            WireSplineCheck.IsChecked = wire.IsSpline;

            // Set fillet corners (always show for any wire)
            WireFilletCheck.Visibility = Visibility.Visible;
            WireFilletCheck.IsChecked = (wire.CornerStyle == Models.CornerStyle.Filleted);

            // Populate wire type combo from connector library
            WireTypeCombo.Items.Clear();
            // The wire-type list is rebuilt on every load, starting with a "(None)" entry whose
            // Tag is null, followed by each library wire type.
            var wireTypeItems = WireTypeCombo.Items;
            wireTypeItems.Add(new ComboBoxItem { Content = "(None)", Tag = null });
            var connLib = ConnectorLibraryService.Instance;
            if (connLib != null)
            {
                foreach (var wt in connLib.WireTypes)
                {
                    // The label is the bare name when there is no description, otherwise "Name —
                    // Description".
                    var label = string.IsNullOrEmpty(wt.Description) ? wt.Name : $"{wt.Name} — {wt.Description}";
                    wireTypeItems.Add(new ComboBoxItem { Content = label, Tag = wt.Id });
                }
            }
            // Select current wire type
            if (wire.WireTypeId.HasValue)
            {
                bool found = false;
                foreach (ComboBoxItem item in WireTypeCombo.Items)
                {
                    if (item.Tag is Guid g && g == wire.WireTypeId.Value)
                    {
                        WireTypeCombo.SelectedItem = item;
                        found = true;
                        break;
                    }
                }
                // A wire type ID that isn't in the library falls back to "(None)" rather than
                // leaving a stale selection.
                if (!found) WireTypeCombo.SelectedIndex = 0;
            }
            else
            {
                WireTypeCombo.SelectedIndex = 0;
            }

            // Show twisted pair section if this wire is part of a group
            var twpGroup = _viewModel?.SchematicViewModel?.GetTwistedPairGroup(wire.Id);
            if (twpGroup != null)
            {
                TwistedPairSection.Visibility = Visibility.Visible;
                TwistedPairDesignatorBox.Text = twpGroup.Designator;

                // Find the closest twist density preset for the current TPI
                double currentDensity = 72.0 / Math.Max(1.0, twpGroup.TwistPitch);
                int bestIdx = -1;
                double bestDist = double.MaxValue;
                // Picks the preset nearest the computed density by absolute difference. Items
                // whose Tag doesn't parse as a number are skipped. Because the comparison is
                // strict, a tie keeps the earlier item; for example, with presets 2 and 4 and a
                // density of 3, preset 2 wins.
                for (int di = 0; di < TwistDensityCombo.Items.Count; di++)
                {
                    if (TwistDensityCombo.Items[di] is ComboBoxItem ci &&
                        double.TryParse(ci.Tag?.ToString(), out double preset))
                    {
                        double dist = Math.Abs(preset - currentDensity);
                        if (dist < bestDist) { bestDist = dist; bestIdx = di; }
                    }
                }
                // If no preset parsed, the density combo keeps its prior selection.
                if (bestIdx >= 0) TwistDensityCombo.SelectedIndex = bestIdx;
            }
            else
            {
                TwistedPairSection.Visibility = Visibility.Collapsed;
            }

            _isLoadingWireProperties = false;
        }
        private void RefreshComponentCardsIfChanged()
        {
            var nodes = _viewModel.FormboardViewModel?.Nodes;
            // Builds a fingerprint from each node's designator, function and effective part
            // number, joined with control-character separators. The card list is only re-rendered
            // when one of those values, or the node set, differs from the last stamp. A null node
            // collection always yields the same fixed stamp.
            string stamp = nodes == null ? "" : string.Join("\u0001",
                nodes.Select(n => $"{n.Designator}\u0002{n.Function}\u0002{n.EffectivePartNumber}"));
            if (stamp == _componentCardsStamp) return;
            _componentCardsStamp = stamp;
            FormboardComponentCards.Items.Refresh();
        }
        private void LoadConnectorProperties(FormboardNode node)
        {
            // Cards, summary and Enter-key wiring run before the loading flag is raised; only the
            // control assignments after it need the guard.
            RefreshComponentCardsIfChanged();
            FormboardConnectorSummary.ShowConnector(node, _viewModel.FormboardViewModel);
            WireConnectorPropsEnterKeys();
            _isLoadingConnectorProperties = true;
            ConnectorDesignatorBox.Text = node.Designator;
            ConnectorPartNumberBox.Text = node.EffectivePartNumber;
            ConnectorManufacturerBox.Text = node.Connector?.Manufacturer ?? "";
            ConnectorDescriptionBox.Text = node.Connector?.Description ?? "";
            // Position is shown to one decimal place, so opening and re-applying can round a
            // stored coordinate to that precision.
            ConnectorXBox.Text = node.Position.X.ToString("F1");
            ConnectorYBox.Text = node.Position.Y.ToString("F1");
            ConnectorFunctionBox.Text = node.Function;
            ConnectorLocationBox.Text = node.Location;
            ConnectorGenderBox.Text = node.Connector?.Gender ?? "";
            ConnectorPinCountText.Text = $"{node.Connector?.Pins.Count ?? 0} pins";

            // View selector
            ConnectorImageViewCombo.DisplayMemberPath = "Label";
            // With SelectedValuePath set to View, SelectedValue reads and writes the enum value
            // itself, which ApplyConnectorProperties_Click relies on.
            ConnectorImageViewCombo.SelectedValuePath = "View";
            // The view list is rebuilt from every ConnectorViewType value each time, with labels
            // from ViewDisplayName.
            ConnectorImageViewCombo.ItemsSource = Enum.GetValues<ConnectorViewType>()
                .Select(view => new { View = view, Label = Models.Connector.ViewDisplayName(view) }).ToList();
            ConnectorImageViewCombo.SelectedValue = node.SelectedViewType;

            // The "G" format keeps full precision, so re-applying an unchanged scale or rotation
            // doesn't round it.
            ConnectorImageScaleBox.Text = node.ImageScale.ToString("G");
            ConnectorRotationBox.Text = node.Rotation.ToString("G");
            ConnectorAutoRotateCheck.IsChecked = node.AutoRotate;
            ConnectorFlipCheck.IsChecked = node.GetFlippedH();
            ConnectorUnconnectedCheck.IsChecked = node.ShowUnconnectedPins;
            ShowConnectionTableCheck.IsChecked = node.ShowConnectionTable;
            ShowDesignatorCheck.IsChecked = node.ShowDesignator;
            ShowPartNumberCheck.IsChecked = node.ShowPartNumber;
            ShowManufacturerConnCheck.IsChecked = node.ShowManufacturer;
            
            // Show pin list
            ConnectorPinsList.Items.Clear();
            if (node.Connector?.Pins != null)
            {
                foreach (var pin in node.Connector.Pins)
                    ConnectorPinsList.Items.Add($"Pin {pin.Number}: {pin.Name ?? "(unnamed)"}");
            }

            PopulateConnectorTemplateCombo(node);
            _isLoadingConnectorProperties = false;
        }
        private void PopulateConnectorTemplateCombo(FormboardNode node)
        {
            ConnectorTemplateCombo.Items.Clear();
            var lib = ConnectorLibraryService.Instance;
            // First entry: no template → canvas uses the Connector image.
            var noneItem = new ComboBoxItem { Content = "(None — use connector image)", Tag = (Guid?)null };
            ConnectorTemplateCombo.Items.Add(noneItem);
            // The "none" item starts as the selection when the node has no template. Otherwise a
            // match is searched for in the loop.
            ComboBoxItem? selected = node.TemplateId == null ? noneItem : null;
            // Only Connector-category templates are offered, sorted by name. The part number is
            // appended to the label when present.
            foreach (var t in lib.SymbolTemplates
                .Where(t => t.Category == SymbolType.Connector)
                .OrderBy(t => t.Name))
            {
                string label = string.IsNullOrWhiteSpace(t.PartNumber)
                    ? t.Name : $"{t.Name}  ·  {t.PartNumber}";
                var item = new ComboBoxItem { Content = label, Tag = (Guid?)t.Id };
                ConnectorTemplateCombo.Items.Add(item);
                if (node.TemplateId == t.Id) selected = item;
            }
            // If the node's template ID isn't among the listed templates, the combo falls back to
            // the "none" item.
            ConnectorTemplateCombo.SelectedItem = selected ?? noneItem;
        }
        private void ConnectorTemplateCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoadingConnectorProperties) return;
            var node = _viewModel?.FormboardViewModel?.SelectedNode;
            if (node == null) return;
            if (ConnectorTemplateCombo.SelectedItem is not ComboBoxItem ci) return;
            // The "none" item carries a null Guid? Tag, so choosing it clears the node's template.
            var newId = ci.Tag as Guid?;
            // The edit only runs when the choice actually differs, so reselecting the current
            // template records no edit.
            if (node.TemplateId != newId)
                EditConnectorNode(node.Id, "Change connector template", n => n.TemplateId = newId);
        }
        private void ConnectorCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoadingConnectorProperties) return;
            var node = _viewModel?.FormboardViewModel?.SelectedNode;
            if (node == null) return;

            // All four checkbox states are read here and written together in one edit. A change to
            // any one box therefore rewrites every visibility flag from the current UI.
            bool table = ShowConnectionTableCheck.IsChecked == true;
            bool designator = ShowDesignatorCheck.IsChecked == true;
            bool part = ShowPartNumberCheck.IsChecked == true;
            bool manufacturer = ShowManufacturerConnCheck.IsChecked == true;

            EditConnectorNode(node.Id, "Change connector visibility", n =>
            {
                n.ShowConnectionTable = table;
                n.ShowDesignator = designator;
                n.ShowPartNumber = part;
                n.ShowManufacturer = manufacturer;
            });
        }
        private void ApplyConnectorProperties_Click(object sender, RoutedEventArgs e)
        {
            var node = _viewModel?.FormboardViewModel?.SelectedNode;
            if (node == null) return;

            // Validate before entering the edit scope — we don't want to undo-record a rejected edit.
            if (!double.TryParse(ConnectorXBox.Text, out double x) || !double.IsFinite(x) ||
                !double.TryParse(ConnectorYBox.Text, out double y) || !double.IsFinite(y) ||
                !double.TryParse(ConnectorRotationBox.Text, out double rot) || !double.IsFinite(rot) ||
                !double.TryParse(ConnectorImageScaleBox.Text, out double scale) || !double.IsFinite(scale) || scale <= 0 || scale > 100)
            {
                ThemedMessageBox.Show("Enter valid coordinates, rotation, and an image scale greater than 0 and no more than 100.",
                    "Connector properties", MessageBoxButton.OK, this);
                return;
            }

            EditConnectorNode(node.Id, "Edit connector properties", n =>
            {
                n.Designator = ConnectorDesignatorBox.Text.Trim();
                // Store the override only when it differs from the connector's catalog part number.
                var pn = ConnectorPartNumberBox.Text.Trim();
                // The override is null when the typed text equals the catalog part number. For
                // example, catalog "ABC" with "ABC" typed stores null, while "ABC-1" is stored.
                // With no Connector the comparison is against null, so the trimmed text is always
                // stored.
                n.PartNumberOverride = pn == n.Connector?.PartNumber ? null : pn;
                if (n.Connector != null)
                {
                    // Filed during import / catalog matching; editable so the part
                    // pane doesn't show a blank Manufacturer row.
                    n.Connector.Manufacturer = ConnectorManufacturerBox.Text.Trim();
                    n.Connector.Description = ConnectorDescriptionBox.Text.Trim();
                    n.Connector.Gender = ConnectorGenderBox.Text.Trim();
                }
                n.Position = new Point2D(x, y);
                n.Function = ConnectorFunctionBox.Text.Trim();
                n.Location = ConnectorLocationBox.Text.Trim();
                n.ImageScale = scale;
                n.Rotation = rot;
                n.AutoRotate = ConnectorAutoRotateCheck.IsChecked == true;
                // If the view combo holds no enum value, the node keeps its current view instead
                // of being reset.
                n.SelectedViewType = ConnectorImageViewCombo.SelectedValue is ConnectorViewType view
                    ? view
                    : n.SelectedViewType;
                n.SetFlippedH(ConnectorFlipCheck.IsChecked == true);
                n.ShowUnconnectedPins = ConnectorUnconnectedCheck.IsChecked == true;
            });
        }
        private void WireConnectorPropsEnterKeys() {
            // The handlers are attached only once per window, guarded by the flag. Enter in the
            // designator, part number, manufacturer, X and Y boxes applies the whole form. The
            // Handled flag stops the key from going any further.
            if (_connectorPropsEnterWired) return;
            _connectorPropsEnterWired = true;
            foreach (var box in new[] { ConnectorDesignatorBox, ConnectorPartNumberBox, ConnectorManufacturerBox, ConnectorXBox, ConnectorYBox }) {
                box.KeyDown += (s, ke) => {
                    if (ke.Key == Key.Enter) { ApplyConnectorProperties_Click(s, ke); ke.Handled = true; }
                };
            }
        }
        private void LoadSpliceProperties(FormboardSplice splice)
        {
            _isLoadingSpliceProperties = true;

            SpliceDesignatorBox.Text = splice.Designator;
            SpliceFunctionBox.Text = splice.SpliceFunction;

            // Set type combo
            var typeTag = splice.Type.ToString();
            foreach (ComboBoxItem item in SpliceTypeCombo.Items)
            {
                if (item.Tag?.ToString() == typeTag)
                {
                    SpliceTypeCombo.SelectedItem = item;
                    break;
                }
            }

            // Falls back to Crimp when no formboard view model is present. The button either names
            // the current default or offers to make this splice's type the default.
            var defaultType = _viewModel?.FormboardViewModel?.Data.DefaultSpliceType ?? SpliceType.Crimp;
            SetDefaultSpliceTypeBtn.Content = splice.Type == defaultType
                ? "Default: " + defaultType.DisplayName()
                : "Set as Default";

            // Show attached wires
            SpliceWiresList.Items.Clear();
            var fbVm = _viewModel?.FormboardViewModel;
            if (fbVm != null)
            {
                // Lists each formboard wire that starts or ends on this splice, together with a
                // label for its far end.
                var attached = fbVm.Wires.Where(w => w.StartSplice?.Id == splice.Id || w.EndSplice?.Id == splice.Id).ToList();
                foreach (var w in attached)
                {
                    // When the splice is the wire's start, the far end is the end splice's
                    // designator, or the end node's designator and pin number. Otherwise the start
                    // side is used. A missing pin shows "?", and a missing node shows a dash.
                    var otherEnd = w.StartSplice?.Id == splice.Id
                        ? (w.EndSplice != null ? w.EndSplice.Designator : (w.EndNode != null ? $"{w.EndNode.Designator}-{w.EndPin?.Number ?? "?"}" : "—"))
                        : (w.StartNode != null ? $"{w.StartNode.Designator}-{w.StartPin?.Number ?? "?"}" : "—");
                    SpliceWiresList.Items.Add($"{w.WireId}  →  {otherEnd}  ({w.Gauge} {w.Color})");
                }
            }

            _isLoadingSpliceProperties = false;
        }
        private void SpliceDesignatorBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isLoadingSpliceProperties || _viewModel == null) return;
            var splice = _viewModel.FormboardViewModel?.SelectedSplice;
            if (splice == null) return;
            splice.Designator = SpliceDesignatorBox.Text;
            // Splice edits are written directly onto the selected splice and only mark the
            // document unsaved. They don't go through the connector edit path.
            _viewModel.FormboardViewModel.HasUnsavedChanges = true;
            FormboardCanvas.RefreshCanvas();
        }
        private void SpliceTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoadingSpliceProperties || _viewModel == null) return;
            var splice = _viewModel.FormboardViewModel?.SelectedSplice;
            if (splice == null) return;
            // The item's string Tag must parse to a SpliceType; a Tag that doesn't parse leaves
            // the splice unchanged.
            if (SpliceTypeCombo.SelectedItem is ComboBoxItem item && item.Tag is string tag
                && Enum.TryParse<SpliceType>(tag, out var newType))
            {
                splice.Type = newType;
                _viewModel.FormboardViewModel.HasUnsavedChanges = true;
                FormboardCanvas.RefreshCanvas();
            }
        }
        private void SetDefaultSpliceType_Click(object sender, RoutedEventArgs e)
        {
            var splice = _viewModel?.FormboardViewModel?.SelectedSplice;
            var vm = _viewModel?.FormboardViewModel;
            if (splice == null || vm == null) return;
            // Changes the formboard-wide default splice type to this splice's type and updates the
            // button label.
            vm.Data.DefaultSpliceType = splice.Type;
            vm.HasUnsavedChanges = true;
            SetDefaultSpliceTypeBtn.Content = "Default: " + splice.Type.DisplayName();
        }
        private void SpliceFunctionBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isLoadingSpliceProperties || _viewModel == null) return;
            var splice = _viewModel.FormboardViewModel?.SelectedSplice;
            if (splice == null) return;
            // Function edits only mark the document unsaved. The canvas is not redrawn here.
            splice.SpliceFunction = SpliceFunctionBox.Text;
            _viewModel.FormboardViewModel.HasUnsavedChanges = true;
        }
    }
}
