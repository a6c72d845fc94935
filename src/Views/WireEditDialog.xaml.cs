/*
 * A WPF window that edits one formboard wire: its number, endpoints and pins, colours, gauge, wire
 * type, signal function, labels and branch routing. It can also step through a sequence of wires
 * on the page. On load the controls are filled from the wire and the whole form is snapshotted as
 * a string. When navigating, that snapshot is compared with the current form; if it differs,
 * TrySave runs first, then the next wire is loaded and ConnectionChanged is raised. TrySave checks
 * the wire number, splice signals and endpoints before it writes anything back, then rebuilds the
 * labels, reroutes when asked and marks the view model as having unsaved changes. The From/To rows
 * can be shown swapped, and _rowsReversed maps them back to start/end when saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxdeLor.Models;
using IxdeLor.ViewModels;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    public partial class WireEditDialog : Window
    {
        /// <summary>
        /// The wire being edited. Navigate replaces it, so every read of a wire field refers to the
        /// connection currently on screen.
        /// </summary>
        private FormboardWire _wire;
        /// <summary>
        /// Delegate returned by WireColorPicker.Attach on the first load. Later loads call it to
        /// push the new wire's colours instead of attaching the picker again.
        /// </summary>
        private Action<string, string> _showColors;
        private readonly FormboardViewModel _viewModel;
        /// <summary>
        /// One checkbox per branch node, rebuilt by PopulateBranchNodeList; each Tag holds its
        /// BranchNode.
        /// </summary>
        private readonly List<CheckBox> _branchCheckBoxes = new();
        /// <summary>
        /// Ids of the branches that were ticked when the wire was loaded; ApplyBranchRouting
        /// compares the current ticks against this set.
        /// </summary>
        private HashSet<Guid> _initialBranchIds = new();
        /// <summary>
        /// Set by FollowHarnessRoute_Click and reset when navigating, so a request for the harness
        /// route never carries over to another wire.
        /// </summary>
        private bool _rebuildBranchRoute;

        // Connections on the page, in the order given
        private readonly IReadOnlyList<FormboardWire> _sequence;
        /// <summary>
        /// Endpoint id the dialog was opened from; when null, the rows are never shown reversed.
        /// </summary>
        private readonly Guid? _originId;
        /// <summary>
        /// FormState snapshot taken right after a wire was loaded; Navigate compares against it to
        /// detect edits.
        /// </summary>
        private string _loadedState = "";
        /// <summary>
        /// ViewReversed as captured when the endpoint combos were filled. TryApplyEndpointEdits
        /// uses this value, not a fresh one, so rows map back the same way they were laid out even
        /// after endpoints change.
        /// </summary>
        private bool _rowsReversed;
        /// <summary>
        /// While true, the endpoint SelectionChanged handlers do nothing, so setting selections
        /// from code does not wipe the pin combos.
        /// </summary>
        private bool _endpointsLoading;

        /// <summary>
        /// The wire now shown, which changes on each navigation.
        /// </summary>
        public FormboardWire CurrentWire => _wire;
        /// <summary>
        /// Raised after a navigation with the newly shown wire and whether the previous wire had
        /// edits that were saved first.
        /// </summary>
        public event Action<FormboardWire, bool> ConnectionChanged;

        /// <summary>
        /// Combo item for an endpoint choice. Each instance created here sets exactly one of Node,
        /// Splice or LooseEnd.
        /// </summary>
        private sealed class EndpointChoice
        {
            public FormboardNode Node;
            public FormboardSplice Splice;
            public FormboardLooseEnd LooseEnd;
            /// <summary>
            /// Id of whichever target is set, or Guid.Empty when none is.
            /// </summary>
            public Guid Id => Node?.Id ?? Splice?.Id ?? LooseEnd?.Id ?? Guid.Empty;
            public string Label = "";
            /// <summary>
            /// The combo displays items through ToString, so this yields Label.
            /// </summary>
            public override string ToString() => Label;
        }

        /// <summary>
        /// True when the dialog is showing the wire's connections from the other
        /// end, so the From/To roles are swapped relative to the stored wire.
        /// </summary>
        private bool ViewReversed
        {
            get
            {
                // With no origin there is nothing to be reversed from.
                if (_originId is not { } origin) return false;

                // A loose end wins over a splice, and a splice over a node, the same precedence
                // ApplyEndpoint uses to identify the current endpoint.
                Guid? wireStart = _wire.StartLooseEnd?.Id ?? _wire.StartSplice?.Id ?? _wire.StartNode?.Id;
                Guid? wireEnd = _wire.EndLooseEnd?.Id ?? _wire.EndSplice?.Id ?? _wire.EndNode?.Id;

                // Reversed only when the origin is the end and not also the start, so a wire whose
                // two ends are both the origin stays in stored order.
                return wireEnd == origin && wireStart != origin;
            }
        }

        /// <summary>
        /// Set by every successful TrySave, including saves made while navigating, so it can be
        /// true even when the dialog ends with Cancel.
        /// </summary>
        public bool WasSaved { get; private set; }

        /// <summary>
        /// The order matters: wire types must be in their combo before LoadFromWire selects one,
        /// and the snapshot is taken last so it reflects the fully loaded form.
        /// </summary>
        public WireEditDialog(FormboardWire wire, FormboardViewModel viewModel,
            IReadOnlyList<FormboardWire>? sequence = null, Guid? originId = null)
        {
            InitializeComponent();
            _wire = wire;
            _viewModel = viewModel;
            _originId = originId;
            // A null sequence becomes empty, which keeps the navigation panel hidden.
            _sequence = sequence ?? Array.Empty<FormboardWire>();

            PopulateWireTypes();
            LoadFromWire();
            PopulateBranchNodeList();
            UpdateNavigation();
            _loadedState = FormState();

            // Ctrl+Left/Right steps through the page regardless of which
            // control has focus; the TextBoxes would otherwise eat the arrows
            PreviewKeyDown += (_, e) =>
            {
                // Only plain Ctrl counts, because the modifiers must equal Control exactly;
                // Ctrl+Shift+Left is left to the focused control.
                if (Keyboard.Modifiers != ModifierKeys.Control || NavigationPanel.Visibility != Visibility.Visible)
                    return;
                // WPF reports some key presses as Key.System with the real key in SystemKey, so
                // that is unwrapped first.
                Key key = e.Key == Key.System ? e.SystemKey : e.Key;
                if (key == Key.Left && PreviousConnectionButton.IsEnabled)
                {
                    // Marking the event handled keeps the arrow from also reaching the focused
                    // TextBox.
                    e.Handled = true;
                    Navigate(-1);
                }
                else if (key == Key.Right && NextConnectionButton.IsEnabled)
                {
                    e.Handled = true;
                    Navigate(1);
                }
            };
        }

        /// <summary>
        /// Leaves the panel as it is when the wire is not in the sequence or there is only one
        /// connection. For index 0 of 3 it shows "1 of 3" with Previous disabled and Next enabled.
        /// </summary>
        private void UpdateNavigation()
        {
            int idx = IndexInSequence();
            if (idx < 0 || _sequence.Count < 2) return;

            NavigationPanel.Visibility = Visibility.Visible;
            NavigationPositionText.Text = $"{idx + 1} of {_sequence.Count}";
            PreviousConnectionButton.IsEnabled = idx > 0;
            NextConnectionButton.IsEnabled = idx < _sequence.Count - 1;
        }

        /// <summary>
        /// Matches by reference, not by Id, so the wire must be the same object held in _sequence.
        /// </summary>
        private int IndexInSequence()
        {
            for (int i = 0; i < _sequence.Count; i++)
                if (ReferenceEquals(_sequence[i], _wire)) return i;
            return -1;
        }

        /// <summary>
        /// Captures everything the user has typed, so navigation can tell whether
        /// there are unsaved changes before switching to another connection.
        /// </summary>
        private string FormState()
        {
            // The string only has to be compared with an earlier one, so its format is never
            // parsed.
            var state = new System.Text.StringBuilder();
            ReadInputs(this, state);
            return state.ToString();
        }

        /// <summary>
        /// Walks the logical tree depth-first and appends each TextBox text, ComboBox index and
        /// text, and ToggleButton state (CheckBox included), each followed by a unit-separator
        /// character. The tree order is fixed, so two snapshots of the same form compare equal.
        /// </summary>
        private static void ReadInputs(DependencyObject parent, System.Text.StringBuilder state)
        {
            foreach (object child in LogicalTreeHelper.GetChildren(parent))
            {
                if (child is not DependencyObject depObj) continue;

                switch (depObj)
                {
                    case TextBox textBox:
                        state.Append(textBox.Text).Append('\u001F');
                        break;
                    case ComboBox comboBox:
                        state.Append(comboBox.SelectedIndex).Append('|').Append(comboBox.Text).Append('\u001F');
                        // The continue skips the recursion below, so a ComboBox's items are not
                        // read as inputs of their own.
                        continue;
                    case System.Windows.Controls.Primitives.ToggleButton toggle:
                        state.Append(toggle.IsChecked).Append('\u001F');
                        break;
                }

                // Recurses into containers and also into TextBox and toggle content, which can
                // hold further inputs.
                ReadInputs(depObj, state);
            }
        }

        private void PreviousConnection_Click(object sender, RoutedEventArgs e) => Navigate(-1);
        private void NextConnection_Click(object sender, RoutedEventArgs e) => Navigate(1);

        /// <summary>
        /// For example, at index 2 with step -1 the target is 1; a target outside the sequence does
        /// nothing. If there are edits and saving fails, the dialog stays on the current wire.
        /// </summary>
        private void Navigate(int step)
        {
            int target = IndexInSequence() + step;
            if (target < 0 || target >= _sequence.Count) return;

            bool hadChanges = FormState() != _loadedState;
            if (hadChanges)
            {
                // Edits are saved before switching to another connection
                if (!TrySave()) return;
            }

            _wire = _sequence[target];
            // Reset so a harness-route request made for the previous wire is not applied to this
            // one.
            _rebuildBranchRoute = false;
            LoadFromWire();
            PopulateBranchNodeList();
            UpdateNavigation();
            // A fresh snapshot, so the newly loaded values do not count as edits.
            _loadedState = FormState();

            ConnectionChanged?.Invoke(_wire, hadChanges);
        }

        /// <summary>
        /// Index 0 is "Unspecified" with a null Tag. SelectWireType and TrySave both treat it as
        /// "no wire type".
        /// </summary>
        private void PopulateWireTypes()
        {
            WireTypeCombo.Items.Clear();
            WireTypeCombo.Items.Add(new ComboBoxItem { Content = "Unspecified", Tag = null });
            foreach (var wt in ConnectorLibraryService.Instance.WireTypes)
            {
                WireTypeCombo.Items.Add(new ComboBoxItem { Content = wt.Name, Tag = wt.Id });
            }
        }

        private void LoadFromWire()
        {
            WireIdBox.Text = _wire.WireId;

            // Endpoints are filled before the colours so the pin combos match the new wire before
            // anything else is shown.
            PopulateEndpointCombos();

            // The first load attaches the colour picker; later loads only update the colours it
            // shows.
            if (_showColors == null)
                _showColors = WireColorPicker.Attach(this, ColorCombo, StripeCombo, _wire.Color, _wire.StripeColor);
            else
                _showColors(_wire.Color, _wire.StripeColor);

            GaugeCombo.Text = _wire.Gauge;
            SelectWireType(_wire.WireTypeId);
            FunctionBox.Text = _wire.WireFunction;
            SpliceSignalOverrideCheck.IsChecked = _wire.AllowSpliceSignalMismatch;
            SplineCheck.IsChecked = _wire.IsSpline;

            LoadLabelSettings();
            UpdateWirePreview();
        }

        /// <summary>
        /// Only visible labels count as ticked; hidden labels of a type leave the box unticked.
        /// </summary>
        private void LoadLabelSettings()
        {
            // Detect if each label type is currently displayed
            LabelWireId.IsChecked = _wire.Labels.Any(l => l.LabelType == WireLabelType.WireId && l.IsVisible);
            LabelColorCode.IsChecked = _wire.Labels.Any(l => l.LabelType == WireLabelType.Color && l.IsVisible);
            LabelGauge.IsChecked = _wire.Labels.Any(l => l.LabelType == WireLabelType.Gauge && l.IsVisible);
            LabelSignal.IsChecked = _wire.Labels.Any(l => l.LabelType == WireLabelType.Signal && l.IsVisible);

            // For custom text, find the first visible custom label
            var customLabel = _wire.Labels.FirstOrDefault(l => l.LabelType == WireLabelType.Custom && l.IsVisible);
            LabelCustom.IsChecked = customLabel != null;
            CustomLabelBox.Text = customLabel?.Text ?? "";
        }

        private void LabelToggle_Changed(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Falls back to "Unspecified" when the id is null or no longer in the library. Saving
        /// after that fallback writes a null wire type.
        /// </summary>
        private void SelectWireType(Guid? wireTypeId)
        {
            if (wireTypeId == null)
            {
                WireTypeCombo.SelectedIndex = 0;
                return;
            }

            for (int i = 0; i < WireTypeCombo.Items.Count; i++)
            {
                if (WireTypeCombo.Items[i] is ComboBoxItem item && item.Tag is Guid id && id == wireTypeId)
                {
                    WireTypeCombo.SelectedIndex = i;
                    return;
                }
            }
            WireTypeCombo.SelectedIndex = 0;
        }

        #region Wire Preview

        private void ColorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateWirePreview();
        }

        private void StripeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateWirePreview();
        }

        private void UpdateWirePreview()
        {
            // Returns early when the preview element is not yet available, as selection events can
            // fire during InitializeComponent.
            if (WirePreviewBase == null) return;

            var baseColor = WireColorPicker.SelectedName(ColorCombo);
            // An empty colour selection is previewed as black.
            if (baseColor.Length == 0) baseColor = "Black";

            WirePreviewBase.Background = new System.Windows.Media.SolidColorBrush(WireColorNameToColor(baseColor));

            // Show stripe band only if a valid, different stripe color is set
            var stripeColor = WireColorPicker.SelectedName(StripeCombo);
            // The comparison ignores case, so a stripe of "red" on a "Red" base shows no band.
            if (!string.IsNullOrEmpty(stripeColor) && !stripeColor.Equals(baseColor, StringComparison.OrdinalIgnoreCase))
            {
                WirePreviewStripe.Background = new System.Windows.Media.SolidColorBrush(WireColorNameToColor(stripeColor));
            }
            else
            {
                // Transparent stripe = no band visible
                WirePreviewStripe.Background = System.Windows.Media.Brushes.Transparent;
            }
        }

        /// <summary>
        /// Maps a colour name to a hex string through the canvas, then turns the hex into a WPF
        /// Color.
        /// </summary>
        private static System.Windows.Media.Color WireColorNameToColor(string name)
        {
            return FormboardCanvas.ColorFromHexStatic(FormboardCanvas.GetWireColorHex(name));
        }

        #endregion

        /// <summary>
        /// Setting DialogResult to true closes the dialog; a failed save leaves it open.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (TrySave())
                DialogResult = true;
        }

        /// <summary>
        /// Checks run in order: wire number, splice signal, then endpoints. Each check returns
        /// false before any wire field is written, so a failed save leaves the wire unchanged.
        /// </summary>
        private bool TrySave()
        {
            // A non-null result is the message to show; the trimmed text is checked against all
            // wires in the view model.
            string idError = WireIdentityPolicy.RenameError(_wire, WireIdBox.Text.Trim(), _viewModel.Wires);
            if (idError != null)
            {
                ThemedMessageBox.Show(idError, "Wire number", MessageBoxButton.OK, this);
                return false;
            }

            string newFunction = FunctionBox.Text.Trim();
            bool overrideForce = SpliceSignalOverrideCheck.IsChecked == true;

            // Validate: if this wire has a function and is at spliced endpoints,
            // check that the splice doesn't already have a different function
            if (!string.IsNullOrEmpty(newFunction) && !overrideForce)
            {
                var conflict = CheckSpliceFunctionConflict(newFunction);
                if (conflict != null)
                {
                    ThemedMessageBox.Show($"{conflict}\n\nTo keep this function anyway, tick \"Override splice signal check\" under Function and save again.",
                        "Signal Conflict", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }

            // The splice check above looked at the splices the wire was attached to before this
            // edit, because endpoint changes are only written here.
            if (!TryApplyEndpointEdits())
                return false;

            _wire.WireId = WireIdBox.Text.Trim();
            var baseColor = WireColorPicker.SelectedName(ColorCombo);
            // An empty base colour keeps the stored colour, while an empty stripe selection clears
            // the stripe.
            if (baseColor.Length > 0)
                _wire.Color = baseColor;
            _wire.StripeColor = WireColorPicker.SelectedName(StripeCombo);
            _wire.Gauge = GaugeCombo.Text.Trim();
            if (WireTypeCombo.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag is Guid id)
                _wire.WireTypeId = id;
            else
                _wire.WireTypeId = null;
            _wire.WireFunction = newFunction;
            _wire.AllowSpliceSignalMismatch = overrideForce;
            _wire.IsSpline = SplineCheck.IsChecked ?? false;

            // Build wire labels from toggle checkboxes
            BuildLabelsFromToggles();

            // Routing comes last, after the endpoints have been applied.
            ApplyBranchRouting();

            _viewModel.HasUnsavedChanges = true;
            WasSaved = true;
            return true;
        }

        /// <summary>
        /// Replaces the whole label list. Each ticked label sits at the middle of the wire
        /// (PositionT 0.5) and stacks upward in steps of 12. For example, with Wire ID and Gauge
        /// ticked, Wire ID sits at offset -15 and Gauge at -27. The signal label is skipped when
        /// the function is empty, and the custom label when its text is blank.
        /// </summary>
        private void BuildLabelsFromToggles()
        {
            var labels = new List<WireLabel>();
            double yOffset = 0;

            if (LabelWireId.IsChecked == true)
            {
                labels.Add(new WireLabel
                {
                    LabelType = WireLabelType.WireId,
                    Text = _wire.WireId,
                    PositionT = 0.5,
                    Offset = new Point2D(0, -15 - yOffset)
                });
                yOffset += 12;
            }

            if (LabelColorCode.IsChecked == true)
            {
                // For example, "Red/White" with a stripe and plain "Red" without one.
                var colorText = string.IsNullOrEmpty(_wire.StripeColor)
                    ? _wire.Color
                    : $"{_wire.Color}/{_wire.StripeColor}";
                labels.Add(new WireLabel
                {
                    LabelType = WireLabelType.Color,
                    Text = colorText,
                    PositionT = 0.5,
                    Offset = new Point2D(0, -15 - yOffset)
                });
                yOffset += 12;
            }

            if (LabelGauge.IsChecked == true)
            {
                labels.Add(new WireLabel
                {
                    LabelType = WireLabelType.Gauge,
                    Text = _wire.Gauge,
                    PositionT = 0.5,
                    Offset = new Point2D(0, -15 - yOffset)
                });
                yOffset += 12;
            }

            if (LabelSignal.IsChecked == true && !string.IsNullOrEmpty(_wire.WireFunction))
            {
                labels.Add(new WireLabel
                {
                    LabelType = WireLabelType.Signal,
                    Text = _wire.WireFunction,
                    PositionT = 0.5,
                    Offset = new Point2D(0, -15 - yOffset)
                });
                yOffset += 12;
            }

            // Custom is always last, so no offset step follows it.
            if (LabelCustom.IsChecked == true && !string.IsNullOrWhiteSpace(CustomLabelBox.Text))
            {
                labels.Add(new WireLabel
                {
                    LabelType = WireLabelType.Custom,
                    Text = CustomLabelBox.Text.Trim(),
                    PositionT = 0.5,
                    Offset = new Point2D(0, -15 - yOffset)
                });
            }

            _wire.Labels = labels;
        }

        /// <summary>
        /// Checks if the proposed function conflicts with splices on this wire's endpoints.
        /// Returns an error message if conflict found, null if OK.
        /// </summary>
        private string? CheckSpliceFunctionConflict(string newFunction)
        {
            foreach (var splice in _viewModel.Splices)
            {
                // Check if this wire connects at this splice
                bool wireAtSplice = splice.Connections.Any(c => c.WireId == _wire.Id);
                if (!wireAtSplice) continue;

                // Splice has a function — must match
                if (!string.IsNullOrEmpty(splice.SpliceFunction) && splice.SpliceFunction != newFunction)
                {
                    return $"Cannot change signal to '{newFunction}' at splice '{splice.Designator}' " +
                           $"which has signal '{splice.SpliceFunction}'. All wires at a splice must carry the same signal.";
                }

                // All other wires at this splice must have the same function (if they have one)
                foreach (var conn in splice.Connections)
                {
                    if (conn.WireId == _wire.Id) continue;
                    // A connection whose wire is not in the view model is skipped.
                    var otherWire = _viewModel.Wires.FirstOrDefault(w => w.Id == conn.WireId);
                    if (otherWire == null) continue;

                    if (!otherWire.AllowSpliceSignalMismatch &&
                        !string.IsNullOrEmpty(otherWire.WireFunction) &&
                        otherWire.WireFunction != newFunction)
                    {
                        return $"Cannot change signal to '{newFunction}' at splice '{splice.Designator}'. " +
                               $"Other wires at this splice have signal '{otherWire.WireFunction}'. " +
                               $"All wires at a splice must carry the same signal.";
                    }
                }
            }

            return null; // no conflict
        }

        #region Branch Routing

        /// <summary>
        /// A branch counts as active when it is parented to this wire, lists this wire among its
        /// connected branches, or has a waypoint within 2 units of it on both axes. For example,
        /// waypoint (100.5, 49) against a branch at (101, 50) counts.
        /// </summary>
        private void PopulateBranchNodeList()
        {
            _branchCheckBoxes.Clear();
            // Both the tracking list and the panel are cleared, so they hold the same checkboxes.
            BranchNodeCheckList.Children.Clear();

            var allNodes = _viewModel.BranchNodes.ToList();
            if (allNodes.Count == 0)
            {
                BranchRoutingInfo.Text = "No branch nodes on formboard.";
                return;
            }

            // Build set of branch IDs this wire is currently parented to or passes through
            var activeBranchIds = new HashSet<Guid>();

            foreach (var branch in allNodes)
            {
                if (branch.ParentWireId == _wire.Id || branch.ConnectedBranches.Contains(_wire.Id))
                {
                    activeBranchIds.Add(branch.Id);
                }
                else
                {
                    // Check if any waypoint is near this branch position
                    bool nearBranch = _wire.Waypoints.Any(wp =>
                        Math.Abs(wp.X - branch.Position.X) < 2 && Math.Abs(wp.Y - branch.Position.Y) < 2);
                    if (nearBranch)
                        activeBranchIds.Add(branch.Id);
                }
            }

            BranchRoutingInfo.Text = $"Route through ({activeBranchIds.Count}/{allNodes.Count} selected):";
            // A copy, so ticking boxes later does not change the baseline ApplyBranchRouting
            // compares against.
            _initialBranchIds = new HashSet<Guid>(activeBranchIds);

            foreach (var branch in allNodes)
            {
                // The label shows the name and rounded position, for example "B1 (120, 45)". The
                // Tag carries the branch for ApplyBranchRouting.
                var cb = new CheckBox
                {
                    Content = $"{branch.Name} ({branch.Position.X:F0}, {branch.Position.Y:F0})",
                    FontSize = 11,
                    Margin = new Thickness(0, 0, 0, 4),
                    Tag = branch,
                    IsChecked = activeBranchIds.Contains(branch.Id)
                };
                _branchCheckBoxes.Add(cb);
                BranchNodeCheckList.Children.Add(cb);
            }
        }

        // Only set when the user explicitly asks for the whole harness route.
        // Otherwise saving a wire's name or colour would silently regenerate
        // every segment the harness view generated for it.
        private void FollowHarnessRoute_Click(object sender, RoutedEventArgs e)
        {
            // Only sets the flag; the route is applied by ApplyBranchRouting during the next
            // successful save.
            _rebuildBranchRoute = true;
            BranchRoutingInfo.Text = "The harness route will be applied when you save.";
        }

        /// <summary>
        /// Gathers the ticked branches from their Tags and reroutes through the view model only
        /// when the set differs from the one loaded or the harness route was requested.
        /// </summary>
        private void ApplyBranchRouting()
        {
            var selectedBranches = _branchCheckBoxes
                .Where(cb => cb.IsChecked == true)
                .Select(cb => (BranchNode)cb.Tag!)
                .ToList();

            // Skip re-routing when nothing changed and the user is not asking for
            // the harness route — re-routing from here would regenerate every
            // segment the harness view generated over the top.
            bool branchesChanged = !_initialBranchIds.SetEquals(selectedBranches.Select(b => b.Id));
            if (!_rebuildBranchRoute && !branchesChanged)
                return;

            _viewModel.RouteWireThroughBranches(_wire, selectedBranches, true);
        }

        #endregion

        #region Endpoint editing

        /// <summary>
        /// The stored start goes into the From row normally and into the To row when reversed. The
        /// pin combos are then filled with the stored pin, and a splice pin label wins over a
        /// connector pin number.
        /// </summary>
        private void PopulateEndpointCombos()
        {
            _rowsReversed = ViewReversed;

            ComboBox fromEndpointRow, fromPinRow, toEndpointRow, toPinRow;
            if (!_rowsReversed) { fromEndpointRow = FromEndpointCombo; fromPinRow = FromPinCombo; }
            else { fromEndpointRow = ToEndpointCombo; fromPinRow = ToPinCombo; }
            if (!_rowsReversed) { toEndpointRow = ToEndpointCombo; toPinRow = ToPinCombo; }
            else { toEndpointRow = FromEndpointCombo; toPinRow = FromPinCombo; }

            // Stops the SelectionChanged handlers from clearing the pins while selections are set
            // here; the finally block lifts the flag even if filling throws.
            _endpointsLoading = true;
            try
            {
                FillEndpointCombo(fromEndpointRow,
                    _wire.StartLooseEnd, _wire.StartSplice, _wire.StartNode);
                FillEndpointCombo(toEndpointRow,
                    _wire.EndLooseEnd, _wire.EndSplice, _wire.EndNode);
            }
            finally { _endpointsLoading = false; }

            RefreshPinCombo(fromEndpointRow, fromPinRow, _wire.StartSplicePin ?? _wire.StartPin?.Number);
            RefreshPinCombo(toEndpointRow, toPinRow, _wire.EndSplicePin ?? _wire.EndPin?.Number);
        }

        /// <summary>
        /// Lists every node, then every splice, each sorted by designator ignoring case. A loose
        /// end is only added when it is the current endpoint. Selection prefers the loose end, then
        /// the splice, then the node, matching ViewReversed. Nothing is selected when no item
        /// matches.
        /// </summary>
        private void FillEndpointCombo(ComboBox combo, FormboardLooseEnd? currentLoose,
            FormboardSplice? currentSplice, FormboardNode? currentNode)
        {
            combo.Items.Clear();
            EndpointChoice? selected = null;

            foreach (var node in _viewModel.Nodes.OrderBy(n => n.Designator, StringComparer.OrdinalIgnoreCase))
            {
                var choice = new EndpointChoice { Node = node, Label = node.Designator };
                combo.Items.Add(choice);
                if (currentLoose == null && currentSplice == null && currentNode?.Id == node.Id)
                    selected = choice;
            }

            foreach (var splice in _viewModel.Splices.OrderBy(s => s.Designator, StringComparer.OrdinalIgnoreCase))
            {
                var choice = new EndpointChoice { Splice = splice, Label = $"{splice.Designator}   (splice)" };
                combo.Items.Add(choice);
                if (currentLoose == null && currentSplice?.Id == splice.Id)
                    selected = choice;
            }

            if (currentLoose != null)
            {
                var choice = new EndpointChoice { LooseEnd = currentLoose, Label = $"{currentLoose.Designator}   (loose end)" };
                combo.Items.Add(choice);
                selected = choice;
            }

            combo.SelectedItem = selected;
        }

        /// <summary>
        /// For a node, this offers the connector's pins in numeric order; non-numeric numbers sort
        /// as 999, so "1", "10", "A" stay in that order and the stable sort keeps ties as they
        /// were. For a splice, it offers the distinct labels already used. A loose end, or no
        /// selection, disables the combo and shows "-".
        /// </summary>
        private void RefreshPinCombo(ComboBox endpointCombo, ComboBox pinCombo, string? currentPin)
        {
            pinCombo.Items.Clear();

            if (endpointCombo.SelectedItem is EndpointChoice { Node: not null } choice)
            {
                foreach (var pin in choice.Node.Connector?.Pins
                    .OrderBy(p => int.TryParse(p.Number, out int n) ? n : 999) ?? Enumerable.Empty<ConnectorPin>())
                {
                    pinCombo.Items.Add(new ComboBoxItem
                    {
                        Content = pin.Number,
                        Tag = pin,
                        ToolTip = string.IsNullOrWhiteSpace(pin.Name) ? null : pin.Name
                    });
                }
                pinCombo.IsEnabled = true;
                // A null current pin, as passed when the user picks another endpoint, leaves the
                // text empty so a pin must be chosen.
                pinCombo.Text = currentPin ?? "";
            }
            else if (endpointCombo.SelectedItem is EndpointChoice { Splice: not null } splice)
            {
                // A splice pin needs no pin definition, so offer the labels
                // already used at the splice as quick picks. The combo stays
                // editable for adding another entry on the same splice.
                foreach (var used in splice.Splice!.Connections.Select(c => c.PinLabel)
                    .Where(l => !string.IsNullOrWhiteSpace(l)).Distinct())
                {
                    pinCombo.Items.Add(new ComboBoxItem { Content = used, Tag = used });
                }
                pinCombo.IsEnabled = true;
                // A splice with no stored label defaults to "1", the same default ApplyEndpoint
                // uses.
                pinCombo.Text = currentPin ?? "1";
            }
            else
            {
                pinCombo.IsEnabled = false;
                pinCombo.Text = "-";
            }
        }

        private void FromEndpointCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Passes no pin, so choosing another endpoint clears the old pin text.
            if (!_endpointsLoading) RefreshPinCombo(FromEndpointCombo, FromPinCombo, null);
        }

        private void ToEndpointCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_endpointsLoading) RefreshPinCombo(ToEndpointCombo, ToPinCombo, null);
        }

        /// <summary>
        /// Works on the visible rows. Each combo holds its own EndpointChoice objects, so the ends
        /// are matched by Id in each combo's own items, and the pin texts are swapped as typed.
        /// </summary>
        private void SwapEnds_Click(object sender, RoutedEventArgs e)
        {
            var fromChoice = FromEndpointCombo.SelectedItem as EndpointChoice;
            var toChoice = ToEndpointCombo.SelectedItem as EndpointChoice;
            string fromPin = FromPinCombo.Text;
            string toPin = ToPinCombo.Text;

            _endpointsLoading = true;
            try
            {
                FromEndpointCombo.SelectedItem = FromEndpointCombo.Items.OfType<EndpointChoice>()
                    .FirstOrDefault(c => c.Id == (toChoice?.Id ?? Guid.Empty));
                ToEndpointCombo.SelectedItem = ToEndpointCombo.Items.OfType<EndpointChoice>()
                    .FirstOrDefault(c => c.Id == (fromChoice?.Id ?? Guid.Empty));

                // A loose end cannot end up on both ends; put it back where the
                // user had it
                if (FromEndpointCombo.SelectedItem == null && toChoice?.LooseEnd != null)
                {
                    // A loose end exists only in the combo that listed it, so the same choice
                    // object is added to the other combo.
                    FromEndpointCombo.Items.Add(toChoice);
                    FromEndpointCombo.SelectedItem = toChoice;
                }
                if (ToEndpointCombo.SelectedItem == null && fromChoice?.LooseEnd != null)
                {
                    ToEndpointCombo.Items.Add(fromChoice);
                    ToEndpointCombo.SelectedItem = fromChoice;
                }
            }
            finally { _endpointsLoading = false; }

            // The flag is already cleared here, and the pins are set explicitly with each other's
            // old text.
            RefreshPinCombo(FromEndpointCombo, FromPinCombo, toPin);
            RefreshPinCombo(ToEndpointCombo, ToPinCombo, fromPin);
        }

        /// <summary>
        /// Uses the selected item's connector pin number or splice label. Otherwise it takes the
        /// first token of the typed text, which gives "" for empty text.
        /// </summary>
        private static string PinTextOf(ComboBox pinCombo)
        {
            if (pinCombo.SelectedItem is ComboBoxItem { Tag: ConnectorPin pin })
                return pin.Number;
            if (pinCombo.SelectedItem is ComboBoxItem { Tag: string label })
                return label;

            // First token of any typed text, so for "7 (BRN) 1mm" the number
            // before the space wins
            return (pinCombo.Text ?? "").Trim().Split(' ', 2)[0];
        }

        /// <summary>
        /// Maps the visible rows back to start and end through _rowsReversed, and names the visible
        /// row in messages. It checks that both ends are chosen, that connector ends have a pin,
        /// and that the two ends are not the same pin. It warns about pins used by other wires
        /// before applying both ends. Every false return happens before anything is written.
        /// </summary>
        private bool TryApplyEndpointEdits()
        {
            ComboBox fromEndpointRow, fromPinRow, toEndpointRow, toPinRow;
            if (!_rowsReversed) { fromEndpointRow = FromEndpointCombo; fromPinRow = FromPinCombo; }
            else { fromEndpointRow = ToEndpointCombo; fromPinRow = ToPinCombo; }
            if (!_rowsReversed) { toEndpointRow = ToEndpointCombo; toPinRow = ToPinCombo; }
            else { toEndpointRow = FromEndpointCombo; toPinRow = FromPinCombo; }
            string fromLabel = _rowsReversed ? "To" : "From", toLabel = _rowsReversed ? "From" : "To";

            var fromChoice = fromEndpointRow.SelectedItem as EndpointChoice;
            var toChoice = toEndpointRow.SelectedItem as EndpointChoice;

            if (fromChoice == null || toChoice == null)
            {
                ThemedMessageBox.Show("Choose a connector or splice for both ends of the wire.", "Edit Connection",
                    MessageBoxButton.OK, this);
                return false;
            }

            string fromPin = PinTextOf(fromPinRow), toPin = PinTextOf(toPinRow);

            if (fromChoice.Node != null && string.IsNullOrWhiteSpace(fromPin))
            {
                ThemedMessageBox.Show($"Choose a pin on {fromChoice.Node.Designator} for the {fromLabel} end.",
                    "Edit Connection", MessageBoxButton.OK, this);
                return false;
            }
            if (toChoice.Node != null && string.IsNullOrWhiteSpace(toPin))
            {
                ThemedMessageBox.Show($"Choose a pin on {toChoice.Node.Designator} for the {toLabel} end.",
                    "Edit Connection", MessageBoxButton.OK, this);
                return false;
            }

            // A wire from a pin to the same pin of the same connector is not a
            // wire at all, it is a node-to-node link and an anomaly
            if (fromChoice.Node != null && toChoice.Node != null
                && fromChoice.Node.Id == toChoice.Node.Id && fromPin == toPin)
            {
                ThemedMessageBox.Show("Both ends of the wire land on the same pin.", "Edit Connection",
                    MessageBoxButton.OK, this);
                return false;
            }

            var usedWarnings = new List<string>();
            // Ignores splices and loose ends, and ignores staying on the pin the wire already has.
            // Otherwise it reports the first other wire that uses that node and pin at either of
            // its ends.
            void noteIfUsedElsewhere(EndpointChoice c, string pin, FormboardNode? currentNode, string? currentPin)
            {
                if (c.Node == null) return;
                // Staying on the exact pin the wire already has
                if (currentNode?.Id == c.Node.Id && currentPin == pin) return;

                var other = _viewModel.Wires.FirstOrDefault(w =>
                    w.Id != _wire.Id &&
                    ((w.StartNode?.Id == c.Node.Id && w.StartPin?.Number == pin) ||
                     (w.EndNode?.Id == c.Node.Id && w.EndPin?.Number == pin)));
                if (other != null)
                    usedWarnings.Add($"{c.Node.Designator}-{pin} is already used by wire {other.WireId}.");
            }
            // The current node is passed only when the stored start really is a connector, so a
            // node reference left beside a splice or loose end does not hide the warning.
            noteIfUsedElsewhere(fromChoice, fromPin, _wire.StartSplice == null && _wire.StartLooseEnd == null ? _wire.StartNode : null, _wire.StartPin?.Number);
            noteIfUsedElsewhere(toChoice, toPin, _wire.EndSplice == null && _wire.EndLooseEnd == null ? _wire.EndNode : null, _wire.EndPin?.Number);

            // Only Yes goes on; any other answer cancels the save.
            if (usedWarnings.Count > 0 &&
                ThemedMessageBox.Show(string.Join("\n", usedWarnings) + "\n\nConnect anyway?", "Pin already used",
                    MessageBoxButton.YesNo, this) != MessageBoxResult.Yes)
            {
                return false;
            }

            // The non-short-circuit | makes sure both ends are applied even when the start already
            // changed.
            bool changed = ApplyEndpoint(isStart: true, fromChoice, fromPin) |
                           ApplyEndpoint(isStart: false, toChoice, toPin);

            // The old routing no longer fits the new endpoints, so it is dropped
            if (changed)
            {
                // Only an endpoint change clears the routing; a pin change on the same connector
                // keeps the waypoints.
                _wire.Waypoints = new List<Point2D>();
                _wire.SegmentSplines.Clear();
                _wire.RoutingNodes.Clear();
                _wire.SegmentLengthConstraints.Clear();
                _wire.SegmentAngleConstraints.Clear();
                _wire.SegmentLabelOffsets.Clear();
                _wire.LegLengthConstraints.Clear();
                _wire.LegLabelOffsets.Clear();
            }
            return true;
        }

        /// <summary>
        /// Returns true when the endpoint target changes, compared by id with loose end, splice,
        /// node precedence. A pin change alone on the same target is not counted. Before setting
        /// the new target, it detaches the wire from its old splice and removes an old loose end
        /// that no other wire uses. The chosen kind of endpoint is set and the other two kinds are
        /// cleared.
        /// </summary>
        private bool ApplyEndpoint(bool isStart, EndpointChoice choice, string pin)
        {
            var currentNode = isStart ? _wire.StartNode : _wire.EndNode;
            var currentSplice = isStart ? _wire.StartSplice : _wire.EndSplice;
            // The loose end before this edit, whose reference has to come off the
            // canvas when it no longer ends up on any wire
            var oldLoose = isStart ? _wire.StartLooseEnd : _wire.EndLooseEnd;

            // Guid.Empty on the left means the end had no target at all.
            bool changed = (oldLoose?.Id ?? currentSplice?.Id ?? currentNode?.Id ?? Guid.Empty) != choice.Id;
            var otherSplice = isStart ? _wire.EndSplice : _wire.StartSplice;

            // Drop this wire from whatever splice it was attached to before
            if (currentSplice != null && (changed || (isStart ? _wire.StartSplicePin : _wire.EndSplicePin) != pin))
            {
                // This also runs for a pin-only change on the same splice; the splice branch below
                // then adds the entry back with the new label.
                currentSplice.Connections.RemoveAll(c => c.WireId == _wire.Id);
                // The other end, already on this splice, keeps an entry under its own label.
                if (changed && otherSplice?.Id == currentSplice.Id)
                    currentSplice.Connections.Add(new SpliceConnection { WireId = _wire.Id, PinLabel = (isStart ? _wire.EndSplicePin : _wire.StartSplicePin) ?? "1" });
            }

            // A loose end that no wire uses any more is removed along with the
            // last wire that used it
            if (oldLoose != null && changed && (isStart ? _wire.EndLooseEnd : _wire.StartLooseEnd)?.Id != oldLoose.Id
                && !_viewModel.Wires.Any(w =>
                    w.Id != _wire.Id &&
                    (w.StartLooseEnd?.Id == oldLoose.Id || w.EndLooseEnd?.Id == oldLoose.Id)))
            {
                // For example, when SwapEnds moves loose end L from start to end, the start pass
                // removes L here and the end pass adds it back below.
                _viewModel.LooseEnds.Remove(oldLoose);
                _viewModel.Data.LooseEnds.Remove(oldLoose);
            }

            if (choice.Node != null)
            {
                // A pin missing from the connector definition gets a new ConnectorPin holding only
                // the typed number, so typed pins are accepted.
                var pinDefinition = choice.Node.Connector?.Pins.FirstOrDefault(p => p.Number == pin)
                    ?? new ConnectorPin { Number = pin };

                if (isStart)
                {
                    _wire.StartNode = choice.Node;
                    _wire.StartPin = pinDefinition;
                    _wire.StartSplice = null;
                    _wire.StartSplicePin = null;
                    _wire.StartLooseEnd = null;
                }
                else
                {
                    _wire.EndNode = choice.Node;
                    _wire.EndPin = pinDefinition;
                    _wire.EndSplice = null;
                    _wire.EndSplicePin = null;
                    _wire.EndLooseEnd = null;
                }
            }
            else if (choice.Splice != null)
            {
                // A blank splice pin becomes "1".
                string splicePin = string.IsNullOrWhiteSpace(pin) ? "1" : pin;
                if (isStart)
                {
                    _wire.StartNode = null;
                    _wire.StartPin = null;
                    _wire.StartSplice = choice.Splice;
                    _wire.StartSplicePin = splicePin;
                    _wire.StartLooseEnd = null;
                }
                else
                {
                    _wire.EndNode = null;
                    _wire.EndPin = null;
                    _wire.EndSplice = choice.Splice;
                    _wire.EndSplicePin = splicePin;
                    _wire.EndLooseEnd = null;
                }

                // Adds an entry only when the wire has none at this splice, so a wire with both
                // ends on one splice keeps a single entry.
                if (!choice.Splice.Connections.Any(c => c.WireId == _wire.Id))
                {
                    choice.Splice.Connections.Add(new SpliceConnection { WireId = _wire.Id, PinLabel = splicePin });
                }
            }
            else if (choice.LooseEnd != null)
            {
                // Adds the loose end back to both collections if they lack it, for example after
                // the other end's pass removed it.
                if (!_viewModel.LooseEnds.Contains(choice.LooseEnd))
                    _viewModel.LooseEnds.Add(choice.LooseEnd);
                if (!_viewModel.Data.LooseEnds.Contains(choice.LooseEnd))
                    _viewModel.Data.LooseEnds.Add(choice.LooseEnd);
                if (isStart)
                {
                    _wire.StartNode = null;
                    _wire.StartPin = null;
                    _wire.StartSplice = null;
                    _wire.StartSplicePin = null;
                    _wire.StartLooseEnd = choice.LooseEnd;
                }
                else
                {
                    _wire.EndNode = null;
                    _wire.EndPin = null;
                    _wire.EndSplice = null;
                    _wire.EndSplicePin = null;
                    _wire.EndLooseEnd = choice.LooseEnd;
                }
            }

            return changed;
        }

        #endregion

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Saves already made while navigating stay on their wires, and WasSaved still reports
            // them.
            DialogResult = false;
        }
    }
}
