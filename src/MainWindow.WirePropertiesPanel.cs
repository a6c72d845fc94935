/*
 * Backs the main window's properties panel for wires, symbols and connector pins, and also handles
 * the print command. When a wire is loaded, the editor controls are filled while
 * _isLoadingWireProperties is set, and a snapshot of the wire's editable values is taken. Each
 * wire handler then writes its control's value straight into the selected schematic or formboard
 * wire, chosen by _isFormboardView. It sets IsModified, redraws that canvas and shows the pending
 * bar. Because edits are live, Save only moves the snapshot to the current values and Cancel
 * writes the snapshot back.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.Views;

namespace IxdeLor
{
    public partial class MainWindow : Window
    {
        // ====== Wire Properties ======

        /// <summary>
        /// Describes a wire endpoint in formboard terms — node + pin, splice, or
        /// free-floating when both are null.
        /// </summary>
        private static string DescribeFormboardEndpoint(FormboardNode node, ConnectorPin pin,
            FormboardSplice splice, string splicePin)
        {
            // A splice takes precedence over a node, so an end with both set is described by its
            // splice; splice "SP1" with pin "A" reads "SP1 · A".
            if (splice != null)
            {
                return string.IsNullOrEmpty(splicePin)
                    ? splice.Designator
                    : $"{splice.Designator} · {splicePin}";
            }
            // Without a pin the node designator stands alone; with pin number 3 on node "J1" the
            // text reads "J1 · Pin 3".
            if (node != null)
            {
                return pin == null ? node.Designator : $"{node.Designator} · Pin {pin.Number}";
            }
            // Neither a splice nor a node is set, so this end of the wire is free-floating.
            return "—";
        }

        /// <summary>
        /// Resolves ids by searching the current schematic's Symbols; a splice id is searched in
        /// that same list and is used only when symbolId is null. Any failed step (no schematic, no
        /// id, no matching symbol) yields "—".
        /// </summary>
        private string DescribeSchematicEndpoint(Guid? symbolId, Guid? pinId, Guid? spliceId)
        {
            var sch = _viewModel.SchematicViewModel;
            if (sch == null) return "—";
            var symbolGuid = symbolId ?? spliceId;
            if (symbolGuid == null) return "—";

            var sym = sch.Symbols.FirstOrDefault(s => s.Id == symbolGuid.Value);
            if (sym == null) return "—";

            // The pin is searched only among the resolved symbol's pins, so a pin id that isn't
            // there falls back to the bare designator.
            var pin = pinId != null ? sym.Pins.FirstOrDefault(p => p.Id == pinId.Value) : null;
            return pin == null ? sym.Designator : $"{sym.Designator} · Pin {pin.Number}";
        }


        /// <summary>
        /// Fills the wire editor from a formboard wire and records the snapshot that Cancel
        /// restores. Clearing the schematic snapshot makes Save, Cancel and MarkWirePending act on
        /// this one. Every control write below fires its change handler, and the loading flag turns
        /// each of them into a no-op until it is cleared at the end.
        /// </summary>
        private void LoadFormboardWireProperties(FormboardWire wire)
        {
            _isLoadingWireProperties = true;
            _wireSchSnapshot = null;
            _wireFbSnapshot = new WireFbSnapshot(
                wire.WireId, wire.Color, wire.StripeColor, wire.Gauge,
                wire.WireFunction, wire.IsSpline, wire.WireTypeId);
            // A freshly loaded wire starts with no unsaved edits.
            WirePendingPanel.Visibility = Visibility.Collapsed;
            WireIdBox.Text = wire.WireId;
            WireFromText.Text = DescribeFormboardEndpoint(
                wire.StartNode, wire.StartPin, wire.StartSplice, wire.StartSplicePin);
            WireToText.Text = DescribeFormboardEndpoint(
                wire.EndNode, wire.EndPin, wire.EndSplice, wire.EndSplicePin);
            WireFunctionBox.Text = wire.WireFunction;
            WireNotesBox.Text = ""; // formboard wires have no notes field

            // Length
            var lengthUnit = _viewModel.FormboardViewModel?.Data.LengthUnit ?? LengthUnit.Inches;
            // The unit falls back to inches when no formboard view model exists. A wire with no
            // measurable length shows "—".
            var wireLen = LengthService.WireLengthPoints(wire);
            WireLengthValueText.Text = wireLen.HasValue
                ? LengthService.FormatPoints(wireLen.Value, lengthUnit) : "—";
            // The hint only explains the figure; with or without a constraint, the value shown
            // above is the routed length from WireLengthPoints.
            WireLengthHintText.Text = wire.LengthConstraint != null
                ? $"Constrained to {LengthService.FormatPoints(wire.LengthConstraint.TargetLength, lengthUnit)}; as routed on this formboard"
                : "As routed on this formboard (waypoints, insertion depths included)";

            // Color is matched by display name; a name outside the palette is appended to the
            // combo so it can still be shown.
            SelectComboByName(WireColorCombo, wire.Color);
            // Selects the first item whose text starts with the stored gauge, so "2" would also
            // match an item beginning "20". A null or empty gauge matches the first item, and no
            // match leaves the previous selection in place.
            foreach (ComboBoxItem item in WireGaugeCombo.Items)
            {
                if (item.Content?.ToString()?.StartsWith(wire.Gauge ?? "") == true)
                {
                    WireGaugeCombo.SelectedItem = item;
                    break;
                }
            }
            // The checkbox mirrors whether a stripe name is stored; with none, the stripe combo is
            // cleared so it doesn't show a stale color from the last wire.
            WireStripeCheck.IsChecked = !string.IsNullOrEmpty(wire.StripeColor);
            if (!string.IsNullOrEmpty(wire.StripeColor))
                SelectComboByName(WireStripeColorCombo, wire.StripeColor);
            else
                WireStripeColorCombo.SelectedItem = null;
            WireSplineCheck.IsChecked = wire.IsSpline;
            // Corner fillets are a schematic-only setting, so the checkbox is hidden for formboard
            // wires.
            WireFilletCheck.Visibility = Visibility.Collapsed;
            _isLoadingWireProperties = false;
        }

        /// <summary>
        /// Cross-drawing lookup for the wire editor's Length row: the formatted
        /// length and sheet name of a formboard wire with this Wire ID.
        /// Returns (null, null) when no formboard wire with a defined length
        /// (a pin-to-pin extent) carries the ID.
        /// </summary>
        private (string Length, string Sheet) FormboardLengthForWireId(string wireId)
        {
            // A blank ID could never be matched meaningfully, so it returns early, as does a
            // missing project.
            if (string.IsNullOrWhiteSpace(wireId) || _viewModel.CurrentProject == null)
                return (null, null);
            // IDs are compared trimmed and case-insensitively: " w12 " finds a formboard wire
            // stored as "W12".
            string wanted = wireId.Trim();

            // Sheets are scanned in project order and the first hit with a length wins, so an ID
            // used on several sheets reports the earliest one. Only the first matching wire on
            // each sheet is tried; if it has no length, the search moves on to the next sheet.
            foreach (var s in _viewModel.CurrentProject.Sheets)
            {
                var data = s.FormboardData;
                if (data == null) continue;
                var wire = data.Wires.FirstOrDefault(w =>
                    string.Equals(w.WireId?.Trim(), wanted, StringComparison.OrdinalIgnoreCase));
                if (wire == null) continue;

                // The length is formatted in that sheet's own unit, not the unit of the formboard
                // currently open.
                double? l = LengthService.WireLengthPoints(wire);
                if (l.HasValue)
                    return (LengthService.FormatPoints(l.Value, data.LengthUnit), s.Name);
            }
            return (null, null);
        }

        /// <summary>
        /// Selects the item whose text equals name, ignoring case. A null or empty name clears the
        /// selection, and the selection handlers ignore that because they require a ComboBoxItem.
        /// </summary>
        private static void SelectComboByName(ComboBox combo, string name)
        {
            if (string.IsNullOrEmpty(name)) { combo.SelectedItem = null; return; }

            foreach (ComboBoxItem item in combo.Items)
            {
                if (string.Equals(item.Content?.ToString(), name, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }

            // Not in the palette (imported wire with its own color name) — add it
            // to the list so the wire still shows its actual color in the editor.
            var added = new ComboBoxItem { Content = name };
            // Appended items carry no Tag hex, and they last only until PopulateWireColorCombos
            // clears the lists.
            combo.Items.Add(added);
            combo.SelectedItem = added;
        }

        // Populate the full wire color palette. Each entry carries its hex in
        // Tag and the color label as its content.
        private void PopulateWireColorCombos()
        {
            // Clearing first means repeated calls don't duplicate entries; it also drops any names
            // appended by SelectComboByName.
            WireColorCombo.Items.Clear();
            WireStripeColorCombo.Items.Clear();
            // The third element of each palette tuple is not used here.
            foreach (var (label, hex, _) in Helpers.WireColorAbbreviations.Palette)
            {
                // Schematic wires read the Tag (hex "A1B2C3" becomes "#A1B2C3") while formboard
                // wires read the label, so every item carries both.
                WireColorCombo.Items.Add(new ComboBoxItem { Content = label, Tag = "#" + hex });
                WireStripeColorCombo.Items.Add(new ComboBoxItem { Content = label, Tag = "#" + hex });
            }
        }

        // Wire property change handlers
        private void WireColorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The loading flag keeps the programmatic selection done by a loader from writing back
            // or marking the drawing modified; the other wire handlers use the same guard.
            if (_viewModel == null || _isLoadingWireProperties) return;
            if (WireColorCombo.SelectedItem is not ComboBoxItem item) return;

            // Schematic wires take the Tag's hex string. An appended item has no Tag, so picking
            // one changes nothing here, though MarkWirePending still runs below.
            if (!_isFormboardView)
            {
                var hexColor = item.Tag?.ToString();
                var wire = _viewModel.SchematicViewModel?.SelectedWire;
                if (wire != null && hexColor != null)
                {
                    wire.Color = hexColor;
                    _viewModel.IsModified = true;
                    SchematicCanvas.RefreshCanvas();
                }
            }
            else
            {
                // FormboardWire.Color holds the color's display name.
                var label = item.Content?.ToString();
                var wire = _viewModel.FormboardViewModel?.SelectedWire;
                if (wire != null && !string.IsNullOrEmpty(label))
                {
                    wire.Color = label;
                    _viewModel.IsModified = true;
                    FormboardCanvas.RefreshCanvas();
                }
            }
            // Runs even when no wire changed; MarkWirePending decides for itself whether the bar
            // appears.
            MarkWirePending();
        }

        private void WireGaugeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_viewModel == null || _isLoadingWireProperties) return;
            if (WireGaugeCombo.SelectedItem is not ComboBoxItem item) return;
            // The item's whole text is stored as the gauge. This can be longer than the stored
            // prefix that matched it when the wire was loaded.
            var gauge = item.Content?.ToString();
            if (gauge == null) return;

            if (!_isFormboardView)
            {
                var wire = _viewModel.SchematicViewModel?.SelectedWire;
                if (wire != null)
                {
                    wire.Gauge = gauge;
                    _viewModel.IsModified = true;
                    SchematicCanvas.RefreshCanvas();
                }
            }
            else
            {
                var wire = _viewModel.FormboardViewModel?.SelectedWire;
                if (wire != null)
                {
                    wire.Gauge = gauge;
                    _viewModel.IsModified = true;
                    FormboardCanvas.RefreshCanvas();
                }
            }
            MarkWirePending();
        }

        private void WireTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_viewModel == null || _isLoadingWireProperties) return;
            if (WireTypeCombo.SelectedItem is not ComboBoxItem item) return;

            // A Tag that isn't a Guid clears the type, so an item without one removes the wire's
            // type assignment.
            Guid? typeId = item.Tag is Guid g ? g : (Guid?)null;

            if (!_isFormboardView)
            {
                var wire = _viewModel.SchematicViewModel?.SelectedWire;
                if (wire != null)
                {
                    wire.WireTypeId = typeId;
                    _viewModel.IsModified = true;
                    SchematicCanvas.RefreshCanvas();
                }
            }
            else
            {
                var wire = _viewModel.FormboardViewModel?.SelectedWire;
                if (wire != null)
                {
                    wire.WireTypeId = typeId;
                    _viewModel.IsModified = true;
                    FormboardCanvas.RefreshCanvas();
                }
            }
            MarkWirePending();
        }

        private void WireFunctionBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_viewModel == null || _isLoadingWireProperties) return;

            if (!_isFormboardView)
            {
                var wire = _viewModel.SchematicViewModel?.SelectedWire;
                if (wire != null)
                {
                    // The text is written on every keystroke, so the function propagates through
                    // the splice bundle as it is typed.
                    wire.Function = WireFunctionBox.Text;
                    _viewModel.IsModified = true;
                    // A splice's function belongs to its whole bundle — carry the
                    // change through to every wire of the bundle
                    SchematicCanvas.PropagateFunctionThroughSplices(wire);
                    SchematicCanvas.RefreshCanvas();
                }
            }
            else
            {
                // In the formboard view only the selected wire's function changes; nothing is
                // carried to other wires.
                var wire = _viewModel.FormboardViewModel?.SelectedWire;
                if (wire != null)
                {
                    wire.WireFunction = WireFunctionBox.Text;
                    _viewModel.IsModified = true;
                    FormboardCanvas.RefreshCanvas();
                }
            }
            MarkWirePending();
        }

        /// <summary>
        /// Notes exist only on schematic wires. In the formboard view the text is not stored, but
        /// the pending bar still appears.
        /// </summary>
        private void WireNotesBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_viewModel == null || _isLoadingWireProperties) return;
            if (!_isFormboardView)
            {
                var wire = _viewModel.SchematicViewModel?.SelectedWire;
                if (wire != null)
                {
                    wire.Notes = WireNotesBox.Text;
                    _viewModel.IsModified = true;
                }
            }
            MarkWirePending();
        }

        /// <summary>
        /// Edits the twisted-pair group that contains the selected wire rather than the wire
        /// itself; a wire outside any group makes this a no-op. This bypasses MarkWirePending, so
        /// Save and Cancel don't cover it.
        /// </summary>
        private void TwistedPairDesignator_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_viewModel == null || _isLoadingWireProperties) return;
            var wire = _viewModel.SchematicViewModel?.SelectedWire;
            if (wire == null) return;

            var group = _viewModel.SchematicViewModel?.GetTwistedPairGroup(wire.Id);
            if (group != null)
            {
                group.Designator = TwistedPairDesignatorBox.Text;
                SchematicCanvas.RefreshCanvas();
            }
        }

        private void TwistDensity_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_viewModel == null || _isLoadingWireProperties) return;
            var wire = _viewModel.SchematicViewModel?.SelectedWire;
            if (wire == null) return;

            var group = _viewModel.SchematicViewModel?.GetTwistedPairGroup(wire.Id);
            if (group != null && TwistDensityCombo.SelectedItem is ComboBoxItem item)
            {
                // The Tag must parse as a positive number: Tag "4" gives a pitch of 72 / 4 = 18,
                // while "0" or non-numeric text leaves the pitch unchanged.
                if (double.TryParse(item.Tag?.ToString(), out double twistsPerInch) && twistsPerInch > 0)
                {
                    // Convert twists per inch to twist pitch
                    group.TwistPitch = 72.0 / twistsPerInch;
                    SchematicCanvas.RefreshCanvas();
                }
            }
        }

        /// <summary>
        /// Ungroups the pair that holds the selected wire, then rebuilds the properties panel so
        /// the twisted-pair controls reflect the removal.
        /// </summary>
        private void RemoveTwistedPair_Click(object sender, RoutedEventArgs e)
        {
            var wire = _viewModel?.SchematicViewModel?.SelectedWire;
            if (wire == null) return;

            if (wire.TwistedPairGroupId != null)
            {
                _viewModel?.SchematicViewModel?.RemoveTwistedPair(wire.TwistedPairGroupId.Value);
                SchematicCanvas.RefreshCanvas();
                UpdatePropertiesPanel();
            }
        }

        /// <summary>
        /// Schematic wires get a hex stripe and clear it to null; formboard wires get the name
        /// "White" and clear it to an empty string. Each format matches what that model's stripe
        /// color handler writes.
        /// </summary>
        private void WireStripeCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null || _isLoadingWireProperties) return;
            bool hasStripe = WireStripeCheck.IsChecked == true;

            if (!_isFormboardView)
            {
                var wire = _viewModel.SchematicViewModel?.SelectedWire;
                if (wire != null)
                {
                    wire.StripeColor = hasStripe ? "#FFFFFF" : null;
                    _viewModel.IsModified = true;
                    SchematicCanvas.RefreshCanvas();
                }
            }
            else
            {
                var wire = _viewModel.FormboardViewModel?.SelectedWire;
                if (wire != null)
                {
                    wire.StripeColor = hasStripe ? "White" : "";
                    // Selecting the item fires WireStripeColorCombo_SelectionChanged, which writes
                    // the item's label back to the wire, so the stored name follows the palette's
                    // spelling.
                    if (hasStripe)
                        SelectComboByName(WireStripeColorCombo, "White");
                    _viewModel.IsModified = true;
                    FormboardCanvas.RefreshCanvas();
                }
            }
            MarkWirePending();
        }

        private void WireStripeColorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_viewModel == null || _isLoadingWireProperties) return;
            // A cleared combo leaves the stripe as it is.
            if (WireStripeColorCombo.SelectedItem is not ComboBoxItem item) return;

            if (!_isFormboardView)
            {
                var hexColor = item.Tag?.ToString();
                var wire = _viewModel.SchematicViewModel?.SelectedWire;
                if (wire != null && hexColor != null)
                {
                    wire.StripeColor = hexColor;
                    _viewModel.IsModified = true;
                    SchematicCanvas.RefreshCanvas();
                }
            }
            else
            {
                // See WireColorCombo_SelectionChanged: store the display name.
                var label = item.Content?.ToString();
                var wire = _viewModel.FormboardViewModel?.SelectedWire;
                if (wire != null && !string.IsNullOrEmpty(label))
                {
                    wire.StripeColor = label;
                    _viewModel.IsModified = true;
                    FormboardCanvas.RefreshCanvas();
                }
            }
            MarkWirePending();
        }

        private void WireSplineCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null || _isLoadingWireProperties) return;
            // Both wire models have IsSpline, so the two branches differ only in which model and
            // canvas they touch.
            bool isSpline = WireSplineCheck.IsChecked == true;
            if (!_isFormboardView)
            {
                var wire = _viewModel.SchematicViewModel?.SelectedWire;
                if (wire != null)
                {
                    wire.IsSpline = isSpline;
                    _viewModel.IsModified = true;
                    SchematicCanvas.RefreshCanvas();
                }
            }
            else
            {
                var wire = _viewModel.FormboardViewModel?.SelectedWire;
                if (wire != null)
                {
                    wire.IsSpline = isSpline;
                    _viewModel.IsModified = true;
                    FormboardCanvas.RefreshCanvas();
                }
            }
            MarkWirePending();
        }

        private void WireFilletCheck_Changed(object sender, RoutedEventArgs e)
        {
            // Fillet corners apply only to schematic wires. In the formboard view this returns
            // before anything is marked pending.
            if (_viewModel == null || _isLoadingWireProperties || _isFormboardView) return;
            var wire = _viewModel.SchematicViewModel?.SelectedWire;
            if (wire != null)
            {
                // Unchecking maps back to Sharp, so turning the box off removes the fillet.
                wire.CornerStyle = WireFilletCheck.IsChecked == true ? CornerStyle.Fillet : CornerStyle.Sharp;
                _viewModel.IsModified = true;
                SchematicCanvas.RefreshCanvas();
            }
            MarkWirePending();
        }

        /// <summary>
        /// Shows the Save/Cancel bar only outside loading, and only once a loader or Save has taken
        /// a snapshot; with both snapshots null, Cancel would have nothing to restore.
        /// </summary>
        private void MarkWirePending()
        {
            if (_isLoadingWireProperties) return;
            // Only mark pending if a wire is selected (save actions apply to a wire).
            if (_wireSchSnapshot == null && _wireFbSnapshot == null) return;
            WirePendingPanel.Visibility = Visibility.Visible;
        }

        /// <summary>Enter saves any pending wire edit.</summary>
        private void WirePropertyBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter is acted on, so other keys reach the box normally. Saving commits the
            // snapshot, clearing focus ends editing in the box, and marking the event handled
            // stops Enter from travelling further.
            if (e.Key != Key.Enter) return;
            SaveWireChanges_Click(sender, e);
            Keyboard.ClearFocus();
            e.Handled = true;
        }

        /// <summary>
        /// The edits are already on the wire, so saving only re-snapshots its current values as the
        /// new restore point. With no selected wire the old snapshot stays, but the bar is hidden
        /// either way.
        /// </summary>
        private void SaveWireChanges_Click(object sender, RoutedEventArgs e)
        {
            if (!_isFormboardView)
            {
                var wire = _viewModel?.SchematicViewModel?.SelectedWire;
                if (wire != null)
                    _wireSchSnapshot = new WireSchSnapshot(
                        wire.WireId, wire.Color, wire.StripeColor, wire.Gauge,
                        wire.Function, wire.Notes, wire.IsSpline, wire.WireTypeId);
            }
            else
            {
                var wire = _viewModel?.FormboardViewModel?.SelectedWire;
                if (wire != null)
                    _wireFbSnapshot = new WireFbSnapshot(
                        wire.WireId, wire.Color, wire.StripeColor, wire.Gauge,
                        wire.WireFunction, wire.IsSpline, wire.WireTypeId);
            }
            WirePendingPanel.Visibility = Visibility.Collapsed;
        }

        private void CancelWireChanges_Click(object sender, RoutedEventArgs e)
        {
            // Restores only from the snapshot that belongs to the active view; a snapshot from the
            // other view is ignored.
            if (!_isFormboardView && _wireSchSnapshot != null)
            {
                var wire = _viewModel?.SchematicViewModel?.SelectedWire;
                if (wire != null)
                {
                    var s = _wireSchSnapshot;
                    wire.Color = s.Color;
                    wire.StripeColor = s.StripeColor;
                    wire.Gauge = s.Gauge;
                    wire.Function = s.Function;
                    wire.Notes = s.Notes;
                    wire.IsSpline = s.IsSpline;
                    wire.WireTypeId = s.WireTypeId;
                    // Carry the restored function back through the wire's
                    // splice bundle
                    SchematicCanvas.PropagateFunctionThroughSplices(wire);
                    // Reloading the editor makes the controls show the restored values.
                    LoadWireProperties(wire);
                    SchematicCanvas.RefreshCanvas();
                }
            }
            else if (_isFormboardView && _wireFbSnapshot != null)
            {
                var wire = _viewModel?.FormboardViewModel?.SelectedWire;
                if (wire != null)
                {
                    var s = _wireFbSnapshot;
                    wire.Color = s.Color;
                    wire.StripeColor = s.StripeColor;
                    wire.Gauge = s.Gauge;
                    wire.WireFunction = s.WireFunction;
                    wire.IsSpline = s.IsSpline;
                    wire.WireTypeId = s.WireTypeId;
                    // The loader takes a fresh snapshot of the restored values and hides the
                    // pending bar.
                    LoadFormboardWireProperties(wire);
                    FormboardCanvas.RefreshCanvas();
                }
            }
            // The bar is hidden even when there was no snapshot to restore.
            WirePendingPanel.Visibility = Visibility.Collapsed;
        }

        // ====== Symbol Properties ======

        private void SymbolScaleSlider_ValueChanged(object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            // Skipped while the panel sets the slider itself, as SetDefaultSymbolSize_Click does.
            if (_isLoadingSymbolProperties) return;
            var symbol = PanelSymbol;
            if (symbol == null) return;
            // The scale is rounded to two decimals, so 1.237 becomes 1.24.
            symbol.SymbolScale = Math.Round(SymbolScaleSlider.Value, 2);
            _viewModel.IsModified = true;
            SchematicCanvas.RefreshCanvas();
        }

        /// <summary>
        /// Bake the current (possibly modified) scale into the symbol's loaded
        /// template and reset the instance to 100% — making the modified
        /// size the default for every instance that uses it.
        /// </summary>
        private void SetDefaultSymbolSize_Click(object sender, RoutedEventArgs e)
        {
            // Needs a symbol linked to a library template; symbols without one, or whose template
            // the library doesn't return, are left alone.
            var symbol = PanelSymbol;
            if (symbol == null || symbol.TemplateId == null) return;

            var template = ConnectorLibraryService.Instance.GetSymbolTemplate(symbol.TemplateId.Value);
            if (template == null) return;

            // Modified size = current body × current scale (pins already sit on
            // the scaled body, so both move together and stay attached)
            template.DisplayWidth = Math.Max(1, template.DisplayWidth * symbol.SymbolScale);

            // Reset the instance to 100% before saving the template.
            symbol.SymbolScale = 1.0;
            // The template now holds, for example, 40 × 1.5 = 60 (never below 1) and the instance
            // scale is 1, so this symbol draws at the same size as before.
            ConnectorLibraryService.Instance.UpsertSymbolTemplate(template);
            // The flag stops SymbolScaleSlider_ValueChanged from writing the slider's 1.0 back and
            // marking the drawing modified.
            _isLoadingSymbolProperties = true;
            SymbolScaleSlider.Value = 1.0;
            _isLoadingSymbolProperties = false;
            SchematicCanvas.RefreshCanvas();
            _viewModel.StatusMessage = $"'{template.Name}' default size updated";
        }

        private void RotateSymbol90_Click(object sender, RoutedEventArgs e)
        {
            RotatePanelSymbol(90);
        }

        private void RotateSymbol180_Click(object sender, RoutedEventArgs e)
        {
            RotatePanelSymbol(180);
        }

        /// <summary>
        /// A canvas selection is rotated through RotateSelectedCommand. Otherwise the panel's
        /// symbol is turned directly and wraps at 360, so 270 + 180 gives 90.
        /// </summary>
        private void RotatePanelSymbol(double degrees)
        {
            if (_viewModel.SchematicViewModel?.SelectedSymbol != null)
                _viewModel.SchematicViewModel.RotateSelectedCommand.Execute(degrees);
            else if (PanelSymbol is SymbolInstance symbol)
                symbol.Rotation = (symbol.Rotation + degrees) % 360;
            SchematicCanvas.RefreshCanvas();
            UpdatePropertiesPanel();   // sync the Rotation box with the symbol
        }

        private void FlipSymbol_Click(object sender, RoutedEventArgs e)
        {
            var symbol = PanelSymbol;
            if (symbol == null) return;
            // Toggles the mirror state; a second click restores it.
            symbol.IsFlipped = !symbol.IsFlipped;
            SchematicCanvas.RefreshCanvas();
        }

        // ====== Connector Pin Editing ======

        private void AddConnectorPin_Click(object sender, RoutedEventArgs e)
        {
            var node = _viewModel.FormboardViewModel?.SelectedNode;
            // Only a selected node that has a connector can take pins.
            if (node?.Connector == null) return;

            EditConnectorNode(node.Id, "Add connector pin", n =>
            {
                var pins = n.Connector.PinConfiguration ?? new System.Collections.Generic.List<ConnectorPin>();
                // Picks the lowest positive number not yet used: pins "1", "2", "4" get "3".
                // Non-numeric pin numbers never collide with the candidate.
                int nextNumber = 1;
                while (pins.Any(p => p.Number == nextNumber.ToString())) nextNumber++;
                pins.Add(new ConnectorPin { Number = nextNumber.ToString() });
                // Assigning the list back covers a connector that had none, and Positions is kept
                // equal to the pin count as text.
                n.Connector.PinConfiguration = pins;
                n.Connector.Positions = pins.Count.ToString();
            });
        }

        private void RemoveConnectorPin_Click(object sender, RoutedEventArgs e)
        {
            var node = _viewModel.FormboardViewModel?.SelectedNode;
            var pins = node?.Connector?.PinConfiguration;
            // The list's selected index is used directly as an index into PinConfiguration, so the
            // list must show the pins in the same order.
            if (pins == null || pins.Count == 0 || ConnectorPinsList.SelectedIndex < 0) return;

            // The Id is captured before the edit, so the removal targets that pin by identity
            // rather than by a position that could shift.
            var pinId = pins[ConnectorPinsList.SelectedIndex].Id;
            EditConnectorNode(node.Id, "Remove connector pin", n =>
            {
                n.Connector.PinConfiguration.RemoveAll(p => p.Id == pinId);
                // As in AddConnectorPin_Click, Positions follows the new pin count.
                n.Connector.Positions = n.Connector.PinConfiguration.Count.ToString();
            });
        }

        // ====== Segment Wire Management ======

        private void AddSegmentWire_Click(object sender, RoutedEventArgs e)
        {
            // Only shows a prompt; nothing is added to the segment here.
            ThemedMessageBox.Show(
                "Select a wire to add to this segment.",
                "Add Wire to Segment", MessageBoxButton.OK, this);
        }

        private void RemoveSegmentWire_Click(object sender, RoutedEventArgs e)
        {
        }

        // ====== Print Command Handler ======

        private void Print_Click(object sender, ExecutedRoutedEventArgs e)
        {
            // Stops before any dialog when the trial limits refuse printing.
            if (Services.Licensing.TrialLimits.Refuse("Printing", this)) return;
            // The formboard data may be null; the dialog also receives the active sheet.
            var dlg = new PrintConfigDialog(_viewModel.FormboardViewModel?.Data, _viewModel.ActiveSheet)
            {
                Owner = this
            };

            // A cancelled dialog, or one without export options, ends the command with nothing
            // changed.
            if (dlg.ShowDialog() != true || dlg.ExportOptions == null) return;

            // Toggle the status watermark before rendering
            if (DrawingRelease.SetPrintWatermark(_viewModel.ActiveSheet, dlg.IncludeStatusWatermark))
                _viewModel.IsModified = true;

            // The watermark was already set on the sheet so that it is part of the render.
            // IsModified is raised only when SetPrintWatermark reports a change.
            var opts = dlg.ExportOptions;

            try
            {
                _viewModel.StatusMessage = "Generating print output...";
                // The PDF goes to the temp folder, named with the current time to the second, so
                // two prints within one second share a path.
                string temp = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    $"IxdeLor_Print_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");

                var exportService = new PdfExportService();
                // A sheet with schematic data prints as a schematic, any other sheet prints as a
                // formboard, and no active sheet ends with a message.
                if (_viewModel.ActiveSheet?.SchematicData != null)
                {
                    exportService.ExportSchematic(
                        _viewModel.ActiveSheet.SchematicData, temp, opts,
                        _viewModel.ActiveSheet.Width, _viewModel.ActiveSheet.Height,
                        _viewModel.ActiveSheet);
                }
                else if (_viewModel.ActiveSheet != null)
                {
                    exportService.ExportFormboard(_viewModel.ActiveSheet, temp, opts);
                }
                else
                {
                    ThemedMessageBox.Show("No sheet to print.", "Print", MessageBoxButton.OK, this);
                    return;
                }

                // The PDF is opened with the shell's default handler, which serves as the print
                // preview.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = temp,
                    UseShellExecute = true
                });

                _viewModel.StatusMessage = "Print preview opened";
            }
            catch (Exception ex)
            {
                // Failures in export or in opening the file are reported to the user rather than
                // propagated, and the status line records the failure.
                ThemedMessageBox.Show(
                    $"Error generating print output: {ex.Message}",
                    "Print Error", MessageBoxButton.OK, this);
                _viewModel.StatusMessage = "Print failed";
            }
        }
    }
}
