/*
 * Edits one formboard connector node in a modal window. The constructor takes the length unit from
 * the view model's data, then fills every field from the node. Apply writes the fields back. A
 * connector chosen with the change button is only held as pending. It is swapped in on Apply,
 * after both the designator check and the replacement check pass. Writes go through the host's
 * edit callback when one is supplied. Otherwise the node is changed directly and the view model is
 * marked unsaved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxdeLor.Models;
using IxdeLor.ViewModels;
using Window = System.Windows.Window;

namespace IxdeLor.Views
{
    /// <summary>
    /// Dialog for editing connector properties with all available fields
    /// </summary>
    public partial class ConnectorPropertiesDialog : Window
    {
        private readonly FormboardNode _node;
        private readonly FormboardViewModel? _viewModel;
        private readonly Action<Action<FormboardNode, FormboardData>>? _applyEdit;
        /// <summary>
        /// Stays inches when no view model or data is supplied; the depth conversions and the unit
        /// label both read it.
        /// </summary>
        private LengthUnit _unit = LengthUnit.Inches;

        public ConnectorPropertiesDialog(
            FormboardNode node,
            FormboardViewModel? viewModel = null,
            Action<Action<FormboardNode, FormboardData>>? applyEdit = null)
        {
            InitializeComponent();
            _node = node;
            _viewModel = viewModel;
            _applyEdit = applyEdit;

            if (_viewModel?.Data != null)
            {
                _unit = _viewModel.Data.LengthUnit;
            }

            // Runs after _unit is set, so the loaded insertion depth is converted in the board's
            // unit rather than the inches default.
            LoadNodeData();
        }

        private void LoadNodeData()
        {
            // Connector info
            var pinCount = _node.Connector?.Pins?.Count ?? 0;
            ConnectorInfoText.Text = $"{_node.Connector?.PartNumber ?? "Unknown"} - {pinCount} pins";

            // Basic Info
            DesignatorBox.Text = _node.Designator;
            ShowConnectorBodyCheck.IsChecked = _node.ShowBody;
            LocationBox.Text = _node.Location;
            ViewNumberBox.Text = _node.ViewNumber;

            // Bill of Materials
            PartNumberBox.Text = _node.PartNumberOverride ?? _node.Connector?.PartNumber ?? "";
            ComponentGroupBox.Text = _node.ComponentGroup;
            CostBox.Text = _node.Cost;
            FunctionBox.Text = _node.Function;

            // Insertion Depth in display unit
            var insertionDepthInUnit = PtsToDisplayUnit(_node.InsertionDepthPts);
            // Zero or negative depths display as "0"; otherwise two decimals, e.g. 36 pts in
            // inches gives "0.50".
            InsertionDepthBox.Text = insertionDepthInUnit > 0 ? insertionDepthInUnit.ToString("F2") : "0";
            // Apply writes the depth only when this text was edited, so rounding cannot drift an
            // untouched value: 10 pts shows as "0.14" in, which would reload as 10.08 pts.
            _loadedInsertionDepthText = InsertionDepthBox.Text;
            InsertionUnitLabel.Text = _unit switch
            {
                LengthUnit.Millimeters => "mm",
                LengthUnit.Centimeters => "cm",
                LengthUnit.Feet => "ft",
                _ => "in"
            };

            // Connector Info
            SealedCheck.IsChecked = _node.Connector?.IsSealed ?? false;
            PinCountText.Text = $"Total Pins: {pinCount}";

            // Wire count
            if (_viewModel != null)
            {
                // A wire with both ends on this node is counted once, not twice.
                var connectedWires = _viewModel.Wires.Where(w =>
                    w.StartNode?.Id == _node.Id || w.EndNode?.Id == _node.Id).ToList();
                ConnectedWiresText.Text = $"Connected Wires: {connectedWires.Count}";
            }
        }

        /// <summary>
        /// Returns true without a view model. Otherwise a duplicate shows the message and returns
        /// false, and any other case hides the message box.
        /// </summary>
        private bool ValidateDesignator()
        {
            if (_viewModel == null) return true;

            var newDesig = DesignatorBox.Text.Trim();
            if (string.IsNullOrEmpty(newDesig)) return true; // Empty designators are allowed

            // Check for duplicates (excluding this node); an unchanged designator is not re-checked
            var existingNode = newDesig == _node.Designator.Trim()
                ? null
                : _viewModel.Nodes.FirstOrDefault(n =>
                    n.Id != _node.Id &&
                    string.Equals(n.Designator, newDesig, StringComparison.OrdinalIgnoreCase));

            if (existingNode != null)
            {
                ValidationText.Text = $"Duplicate designator: '{newDesig}' is already used by another connector.";
                ValidationBorder.Visibility = Visibility.Visible;
                return false;
            }

            ValidationBorder.Visibility = Visibility.Collapsed;
            return true;
        }

        /// <summary>
        /// Prefers the PinConfiguration count when it is non-empty and falls back to PositionCount;
        /// a null connector gives 0.
        /// </summary>
        private static int PinCountOf(Connector? c) =>
            c == null ? 0 : (c.PinConfiguration?.Count > 0 ? c.PinConfiguration.Count : c.PositionCount);

        /// <summary>
        /// Counts distinct pin Ids of this node used at any wire end; a pin shared by several wires
        /// counts once.
        /// </summary>
        private int WiredPinCount()
        {
            if (_viewModel == null) return 0;
            var pins = new HashSet<Guid>();
            foreach (var w in _viewModel.Wires)
            {
                if (w.StartNode?.Id == _node.Id && w.StartPin != null) pins.Add(w.StartPin.Id);
                if (w.EndNode?.Id == _node.Id && w.EndPin != null) pins.Add(w.EndPin.Id);
            }
            return pins.Count;
        }

        /// <summary>
        /// Opens the connector part match popup. The chosen connector is held as
        /// a pending edit; it is applied by Apply.
        /// </summary>
        private void ChangeConnector_Click(object sender, RoutedEventArgs e)
        {
            // Uses the pending pick when there is one, so a second change is compared against the
            // first pick rather than the node's stored connector.
            var current = _pendingConnector ?? _node.Connector;
            var dialog = new ChangeConnectorDialog(PinCountOf(current), current?.Id, WiredPinCount())
            {
                Owner = this
            };
            if (dialog.ShowDialog() == true && dialog.SelectedConnector != null)
            {
                _pendingConnector = dialog.SelectedConnector;
                // Choosing a new connector turns body display on.
                ShowConnectorBodyCheck.IsChecked = true;
                var pins = _pendingConnector.Pins?.Count ?? 0;
                ConnectorInfoText.Text = $"{_pendingConnector.PartNumber ?? "Unknown"} - {pins} pins (pending — click Apply)";
                // Setting the part number box to the new part number means Apply finds it equal to
                // the swapped connector's part number and clears the override.
                PartNumberBox.Text = _pendingConnector.PartNumber ?? "";
                SealedCheck.IsChecked = _pendingConnector.IsSealed;
                PinCountText.Text = $"Total Pins: {pins}";
            }
        }
        
        /// <summary>
        /// Stays null until a pick is confirmed; Apply swaps the connector only when it is set.
        /// </summary>
        private Connector? _pendingConnector;
        private string? _loadedInsertionDepthText;

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Both checks run before doEdit, so a failure leaves the node and board untouched and
            // the dialog open.
            if (!ValidateDesignator())
                return;

            // A pending connector swap must pass validation before anything changes.
            if (_pendingConnector != null && _viewModel != null)
            {
                // A null result means the swap is accepted; any text is shown in the same message
                // box as designator errors.
                var validation = IxdeLor.Services.FormboardConnectorReplacement
                    .Validate(_viewModel.Data, _node, _pendingConnector);
                if (validation != null)
                {
                    ValidationText.Text = validation;
                    ValidationBorder.Visibility = Visibility.Visible;
                    return;
                }
            }

            // Delegate all mutations to the host's edit funnel. Falls back to
            // direct mutation when no funnel was supplied.
            var doEdit = _applyEdit ?? ((Action<FormboardNode, FormboardData> action) =>
            {
                // Without a view model the action gets a new FormboardData instead of a real
                // board, so the wire and table loops below see only that object.
                action(_node, _viewModel?.Data ?? new FormboardData());
                if (_viewModel != null)
                    _viewModel.HasUnsavedChanges = true;
            });

            doEdit((node, board) =>
            {
                // The swap comes first, so the part-number comparison and the sealed flag below
                // act on the new connector.
                if (_pendingConnector != null)
                    IxdeLor.Services.FormboardConnectorReplacement.Apply(board, node, _pendingConnector);

                // Basic Info
                node.Designator = DesignatorBox.Text.Trim();
                node.ShowBody = ShowConnectorBodyCheck.IsChecked ?? false;
                node.Location = LocationBox.Text.Trim();
                node.ViewNumber = ViewNumberBox.Text.Trim();

                // Bill of Materials
                var partNumber = PartNumberBox.Text.Trim();
                node.PartNumberOverride = partNumber == node.Connector?.PartNumber ? null : partNumber;
                node.ComponentGroup = ComponentGroupBox.Text.Trim();
                node.Cost = CostBox.Text.Trim();
                node.Function = FunctionBox.Text.Trim();

                // Insertion depth (display unit → pts)
                if (InsertionDepthBox.Text != _loadedInsertionDepthText
                    && double.TryParse(InsertionDepthBox.Text.Trim(), out var insertionDepth)
                    && insertionDepth >= 0)
                {
                    // Text left as loaded, or that fails to parse, or is negative, leaves the stored depth as it was.
                    node.InsertionDepthPts = DisplayUnitToPts(insertionDepth);
                }

                // Connector info
                if (node.Connector != null)
                {
                    // Only when the flag really changes is the connector replaced by
                    // HarnessSnapshot.Copy's result before IsSealed is set; an unchanged flag
                    // keeps the existing reference.
                    if (node.Connector.IsSealed != (SealedCheck.IsChecked ?? false))
                        node.Connector = IxdeLor.Services.HarnessSnapshot.Copy(node.Connector);
                    node.Connector.IsSealed = SealedCheck.IsChecked ?? false;
                }

                // Update any connections to/from this node
                foreach (var wire in board.Wires)
                {
                    // Each wire end on this node is repointed to this node and given its insertion
                    // depth; a wire looping to itself gets both.
                    if (wire.StartNode?.Id == node.Id)
                    {
                        wire.StartNode = node;
                        wire.StartInsertionDepth = node.InsertionDepthPts;
                    }
                    if (wire.EndNode?.Id == node.Id)
                    {
                        wire.EndNode = node;
                        wire.EndInsertionDepth = node.InsertionDepthPts;
                    }
                }

                // Refresh the metadata of any connection table owned by this connector.
                foreach (var table in board.ConnectionTables.Where(t => t.ConnectorId == node.Id))
                    IxdeLor.Services.ConnectionTablePresentation.RefreshMetadata(board, table);
            });

            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Points are 1/72 inch: 72 pts gives 1 in, 1/12 ft, 2.54 cm or 25.4 mm.
        /// </summary>
        private double PtsToDisplayUnit(double pts)
        {
            return _unit switch
            {
                LengthUnit.Inches => pts / 72.0,
                LengthUnit.Feet => pts / 72.0 / 12.0,
                LengthUnit.Centimeters => pts / 72.0 * 2.54,
                LengthUnit.Millimeters => pts / 72.0 * 25.4,
                _ => pts / 72.0
            };
        }

        /// <summary>
        /// Inverse of PtsToDisplayUnit, e.g. 10 mm gives 10 / 25.4 * 72 ≈ 28.35 pts.
        /// </summary>
        private double DisplayUnitToPts(double value)
        {
            return _unit switch
            {
                LengthUnit.Inches => value * 72.0,
                LengthUnit.Feet => value * 72.0 * 12.0,
                LengthUnit.Centimeters => value / 2.54 * 72.0,
                LengthUnit.Millimeters => value / 25.4 * 72.0,
                _ => value * 72.0
            };
        }
    }
}
