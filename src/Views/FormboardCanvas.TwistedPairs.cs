/*
 * Builds the board's context-menu entries for twisted pairs and for connection highlighting, and
 * gives the workstation window its entry points into the canvas's tables, dialogs and selection. A
 * wire that is already in a pair gets entries to place its callout, change its twist rate or
 * remove it. Otherwise the wire gets one entry per candidate partner, and choosing one creates the
 * pair and goes straight to placing its callout through BeginPlaceTwistCallout, which leaves a
 * built SheetTable in _pendingSheetTable with the Note tool active. The highlight trace set
 * _workbenchTrace is shared by the highlight methods, IsWorkbenchWireHighlighted and
 * RefreshSelection. The workstation methods set _dialogOwnerOverride for the length of one call,
 * so that DialogOwner parents dialogs to the workstation window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

public partial class FormboardCanvas
{
    /// <summary>
    /// Adds a "Twisted Pair" submenu to the menu, or nothing when there is no view model. Which
    /// branch runs depends on whether TwistedPairOf finds a pair for this wire.
    /// </summary>
    private void AppendTwistedPairMenu(ContextMenu menu, FormboardWire wire)
    {
        if (_viewModel == null)
            return;

        var group = new MenuItem { Header = "Twisted Pair" };
        var pair = _viewModel.TwistedPairOf(wire.Id);

        if (pair != null)
        {
            var placeMenu = new MenuItem
            {
                Header = $"Place Twisted Pair #{pair.Number} Callout",
                FontWeight = FontWeights.SemiBold,
                ToolTip = "Click the board where the callout should go. It lists the pair's connections and twist rate."
            };
            placeMenu.Click += (_, _) => BeginPlaceTwistCallout(pair);
            group.Items.Add(placeMenu);

            // One checkable item per preset, followed by an "Other..." entry for free input.
            var turnsMenu = new MenuItem { Header = "Turns per Foot" };
            foreach (var turns in TwistedPairCallout.TurnPresets)
            {
                var value = turns;
                var item = new MenuItem
                {
                    Header = value.ToString("0.##", CultureInfo.CurrentCulture),
                    IsCheckable = true,
                    IsChecked = Math.Abs(pair.TurnsPerFoot - value) < 0.005
                };
                item.Click += (_, _) =>
                {
                    _viewModel?.SetTwistedPairTurns(pair, value);
                    RefreshCanvas();
                };
                turnsMenu.Items.Add(item);
            }
            turnsMenu.Items.Add(new Separator());

            var customTurns = new MenuItem { Header = "Other..." };
            customTurns.Click += (_, _) =>
            {
                // The dialog is pre-filled using the current culture and parsed back with the same
                // culture, so the decimal separator round-trips.
                var dialog = new InputDialog("Twist Rate", "Turns (360°) per foot:",
                    pair.TurnsPerFoot.ToString("0.##", CultureInfo.CurrentCulture))
                {
                    Owner = Window.GetWindow(this)
                };
                // Cancelling the dialog changes nothing and shows no message.
                if (!dialog.ShowDialog().GetValueOrDefault())
                    return;
                // Accepts only values in the range greater than 0 up to 1000. Text that does not
                // parse, or a value outside that range, shows the message and leaves the pair
                // unchanged.
                if (!double.TryParse(dialog.InputText, NumberStyles.Float,
                        CultureInfo.CurrentCulture, out var turns) || turns <= 0 || turns > 1000)
                {
                    ThemedMessageBox.Show("Enter a number of turns per foot greater than zero.",
                        "Twist Rate", owner: Window.GetWindow(this));
                    return;
                }
                _viewModel?.SetTwistedPairTurns(pair, turns);
                RefreshCanvas();
            };
            turnsMenu.Items.Add(customTurns);
            group.Items.Add(turnsMenu);

            group.Items.Add(new Separator());
            var removeItem = new MenuItem
            {
                Header = $"Remove Twisted Pair #{pair.Number}",
                ToolTip = "The wires stay; a callout already on the board stays as plain text you can delete."
            };
            removeItem.Click += (_, _) =>
            {
                _viewModel?.RemoveTwistedPair(pair);
                RefreshCanvas();
            };
            group.Items.Add(removeItem);
        }
        else
        {
            group.ToolTip = "Mark this wire and another as twisted together, then place a callout for the pair.";
            // When there are no candidates, a single disabled item explains why and the loop below
            // adds nothing.
            var partners = TwistPartners(wire);
            if (partners.Count == 0)
                group.Items.Add(new MenuItem
                    { Header = "No other free wire shares a connector with this one", IsEnabled = false });

            foreach (var mate in partners.Take(TwistPartnerLimit))
            {
                // Partners with a wire id are labelled "Wire <id>" plus their connection; partners
                // without one show only the connection text.
                var label = string.IsNullOrWhiteSpace(mate.WireId)
                    ? TwistedPairCallout.Connection(mate)
                    : "Wire " + mate.WireId + "   " + TwistedPairCallout.Connection(mate);
                // WPF treats a single underscore in a MenuItem header as an access-key marker, so
                // underscores are doubled to display them literally.
                var item = new MenuItem { Header = "Twist with " + label.Replace("_", "__") };
                item.Click += (_, _) =>
                {
                    // The release lock is checked when the item is clicked, not when the menu is
                    // built, so a lock set after the menu opened still refuses the change.
                    if (_releaseLocked)
                    {
                        ReleaseLockRefused?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                    // If AddTwistedPair returns null, or the view model is gone, no callout
                    // placement starts. Otherwise the new pair goes straight into placement.
                    var added = _viewModel?.AddTwistedPair(new[] { wire.Id, mate.Id });
                    if (added != null)
                        BeginPlaceTwistCallout(added);
                };
                group.Items.Add(item);
            }

            // Reports the partners beyond the cap. For example, 12 partners with a limit of 8
            // would show "and 4 more".
            if (partners.Count > TwistPartnerLimit)
                group.Items.Add(new MenuItem
                {
                    Header = $"and {partners.Count - TwistPartnerLimit} more: right-click the other wire instead",
                    IsEnabled = false
                });
        }

        menu.Items.Add(group);
    }

    /// <summary>
    /// Arms callout placement for a pair. A pair whose callout would have no lines does nothing.
    /// Under the release lock, the refusal event is raised instead of switching tools.
    /// </summary>
    private void BeginPlaceTwistCallout(FormboardTwistedPair pair)
    {
        var table = BuildTwistCallout(pair);
        if (table == null)
            return;
        if (_releaseLocked)
        {
            ReleaseLockRefused?.Invoke(this, EventArgs.Empty);
            return;
        }
        // The tool is switched before the table is stored, and the indicator tells the user to
        // click to place the callout or press Esc to cancel.
        SetTool("Note");
        _pendingSheetTable = table;
        ShowToolIndicator($"Twisted Pair #{pair.Number} callout — click to place it; Esc to cancel");
    }

    /// <summary>
    /// Returns null when there is no view model or the pair yields no callout lines. Otherwise the
    /// table is built from the pair's id, number, lines and turns, and its columns are fitted to
    /// the current field values.
    /// </summary>
    private SheetTable? BuildTwistCallout(FormboardTwistedPair pair)
    {
        if (_viewModel == null)
            return null;
        var lines = TwistedPairCallout.Lines(pair, _viewModel.Data);
        if (lines.Count == 0)
            return null;
        var table = TwistedPairCallout.Build(pair.Id, pair.Number, lines, pair.TurnsPerFoot);
        SheetTableVisual.AutoFitColumns(table, SheetTableFieldValues());
        return table;
    }

    /// <summary>
    /// Refreshes an existing callout table from its pair, using the pair id read back from the
    /// table itself. Tables with no pair id, pairs no longer in Data, and pairs with no lines are
    /// left untouched, which is how a callout stays as plain text after its pair is removed.
    /// </summary>
    private void SyncTwistCallout(SheetTable table)
    {
        if (_viewModel == null)
            return;
        var pairId = TwistedPairCallout.PairIdOf(table);
        if (pairId == null)
            return;
        var pair = _viewModel.Data.TwistedPairs.FirstOrDefault(p => p.Id == pairId.Value);
        if (pair == null)
            return;
        var lines = TwistedPairCallout.Lines(pair, _viewModel.Data);
        if (lines.Count == 0)
            return;
        // Columns are refitted only when Fill reports that it changed the table.
        if (TwistedPairCallout.Fill(table, pair.Number, lines, pair.TurnsPerFoot))
            SheetTableVisual.AutoFitColumns(table, SheetTableFieldValues());
    }

    /// <summary>
    /// Resolves the wire by id against the view model's wire list and edits that instance,
    /// returning if the id is no longer present.
    /// </summary>
    private void ShowEditWireFunctionDialog(FormboardWire wire)
    {
        var currentWire = _viewModel?.Wires.FirstOrDefault(w => w.Id == wire.Id);
        if (currentWire == null)
            return;

        var dialog = new EditWireFunctionDialog(currentWire, _viewModel!)
        {
            Owner = DialogOwner
        };
        // The canvas is redrawn only when the dialog is confirmed and SetWireFunction reports a
        // change.
        if (dialog.ShowDialog() == true && _viewModel!.SetWireFunction(currentWire, dialog.ResultFunction))
            RefreshCanvas();
    }

    /// <summary>
    /// A wire counts as highlighted if it is the single highlighted wire or a member of the
    /// connection trace.
    /// </summary>
    private bool IsWorkbenchWireHighlighted(Guid id) => _highlightedWireId == id || _workbenchTrace.Contains(id);

    /// <summary>
    /// Lights up the given wires.
    /// </summary>
    public void SetWorkbenchTrace(IEnumerable<Guid> ids)
    {
        // Clearing before the union makes the call replace the trace rather than add to it. An
        // empty sequence clears every trace highlight.
        _workbenchTrace.Clear();
        _workbenchTrace.UnionWith(ids);
        RefreshSelection();
    }

    /// <summary>
    /// True while any highlight is on screen.
    /// </summary>
    public bool HasConnectionHighlights => _workbenchTrace.Count > 0;

    /// <summary>
    /// Lights up every wire terminating on a component connector.
    /// </summary>
    public void HighlightConnectionsOf(FormboardNode node)
    {
        // Matches wires at either end. With no view model, the empty sequence clears the trace.
        SetWorkbenchTrace(_viewModel?.Wires
            .Where(w => w.StartNode?.Id == node.Id || w.EndNode?.Id == node.Id)
            .Select(w => w.Id) ?? Enumerable.Empty<Guid>());
    }

    /// <summary>
    /// Same as <see cref="HighlightConnectionsOf(FormboardNode)"/>, for a splice.
    /// </summary>
    public void HighlightConnectionsOf(FormboardSplice splice)
    {
        SetWorkbenchTrace(_viewModel?.Wires
            .Where(w => w.StartSplice?.Id == splice.Id || w.EndSplice?.Id == splice.Id)
            .Select(w => w.Id) ?? Enumerable.Empty<Guid>());
    }

    /// <summary>
    /// Drops every Highlight Connections trace.
    /// </summary>
    public void ClearConnectionHighlights()
    {
        // Returning early when the trace is already empty avoids a needless selection refresh.
        if (_workbenchTrace.Count == 0)
            return;
        _workbenchTrace.Clear();
        RefreshSelection();
    }

    private void AppendHighlightConnectionItems(ContextMenu menu, FormboardNode? node, FormboardSplice? splice)
    {
        // Counts wires with the same end-matching rule that HighlightConnectionsOf uses, so the
        // number in the header equals the number of wires the item will light. The count is 0 when
        // neither a node nor a splice is given.
        var partners = node != null
            ? _viewModel?.Wires.Count(w => w.StartNode?.Id == node.Id || w.EndNode?.Id == node.Id) ?? 0
            : splice != null
                ? _viewModel?.Wires.Count(w => w.StartSplice?.Id == splice.Id || w.EndSplice?.Id == splice.Id) ?? 0
                : 0;

        var onTheBoard = partners > 0;
        // With a count of 0, the item is shown but disabled and carries no count.
        var highlightItem = new MenuItem
        {
            Header = onTheBoard ? $"Highlight All Connections ({partners})" : "Highlight All Connections",
            IsEnabled = onTheBoard
        };
        highlightItem.Click += (_, _) =>
        {
            if (node != null)
                HighlightConnectionsOf(node);
            else if (splice != null)
                HighlightConnectionsOf(splice);
        };
        menu.Items.Add(highlightItem);

        // The clear entry appears only while a trace is active.
        if (HasConnectionHighlights)
        {
            var clearItem = new MenuItem { Header = "Clear Highlights", InputGestureText = "Esc" };
            clearItem.Click += (_, _) => ClearConnectionHighlights();
            menu.Items.Add(clearItem);
        }
    }

    /// <summary>
    /// Uses the owner set by a workstation call while one is in progress, and otherwise the window
    /// that hosts the canvas.
    /// </summary>
    private Window DialogOwner => _dialogOwnerOverride ?? Window.GetWindow(this);

    /// <summary>
    /// The connection table behind the workstation's edit grid: the connector's
    /// materialized auto table, else its saved table, else a freshly built one.
    /// </summary>
    private ConnectionTable WorkstationTableFor(FormboardNode node)
    {
        var table = FindMaterializedAutoTable(node.Id)
                    ?? _viewModel!.ConnectionTables.FirstOrDefault(t =>
                        t.ConnectorId == node.Id && t.SpliceId == null && t.LooseEndId == null);

        if (table == null)
            return ConnectionTablePresentation.Create(_viewModel!.Data, node, null, null);

        // Only the connector's auto table takes its ShowUnconnectedPins setting from the node, so
        // the grid follows the connector's own setting; saved tables keep theirs.
        if (table.Id == AutoTableId(node.Id))
            table.ShowUnconnectedPins = node.ShowUnconnectedPins;

        return table;
    }

    /// <summary>
    /// Returns the table's columns and one row per entry from GetWiresForConnectionTable, with
    /// cells in column order keyed by each header. Both lists are empty when there is no view
    /// model.
    /// </summary>
    public (List<(string Header, string Key)> Columns, List<WorkstationTableRow> Rows) WorkstationTable(FormboardNode node)
    {
        if (_viewModel == null)
            return (new List<(string, string)>(), new List<WorkstationTableRow>());
        var table = WorkstationTableFor(node);
        var headers = TableColumns(table);
        var rows = new List<WorkstationTableRow>();
        foreach (var info in GetWiresForConnectionTable(table))
        {
            // A swatch needs both a wire and a colour. A stripe is shown only when it differs from
            // the main colour, so a red wire with a red stripe shows as solid red.
            bool colored = info.HasWire && info.Color != null;
            bool striped = colored && !string.IsNullOrEmpty(info.StripeColor) && info.StripeColor != info.Color;
            rows.Add(new WorkstationTableRow
            {
                Wire = info.HasWire ? info.Wire : null,
                Cells = headers.Select(h => GetConnectionTableValue(info, h.Key)).ToList(),
                ColorBrush = colored ? GetCachedHexBrush(GetWireColorHex(info.Color)) : null,
                StripeBrush = striped ? GetCachedHexBrush(GetWireColorHex(info.StripeColor)) : null
            });
        }
        return (headers, rows);
    }

    /// <summary>
    /// Makes this wire the single highlighted wire. The view centres on the connector's drawn
    /// connection table when TablesLayer holds one, and on the connector itself otherwise.
    /// </summary>
    public void SelectWireAtConnector(Guid wireId, FormboardNode connector)
    {
        ClearMultiSelection();
        _highlightedWireId = wireId;
        var auto = TablesLayer.Children.OfType<FrameworkElement>()
            .Select(v => v.Tag).OfType<ConnectionTable>()
            .FirstOrDefault(t => t.ConnectorId == connector.Id && t.SpliceId == null && t.LooseEndId == null);
        CenterOnPosition(auto?.Position ?? connector.Position);
        RefreshSelection();
    }

    public void ShowConnectorPropertiesFor(FormboardNode node, System.Windows.Window owner)
    {
        // The override is cleared in finally, so an exception inside the dialog cannot leave later
        // board dialogs parented to the workstation window.
        _dialogOwnerOverride = owner;
        try
        {
            ShowConnectorDetailsDialog(node);
        }
        finally
        {
            _dialogOwnerOverride = null!;
        }
    }

    public void EditConnectorInLibraryFor(FormboardNode node, System.Windows.Window owner)
    {
        _dialogOwnerOverride = owner;
        try
        {
            EditNodeConnectorInLibrary(node, null);
        }
        finally
        {
            _dialogOwnerOverride = null!;
        }
    }

    /// <summary>
    /// Double-clicking a workstation row: a connection row edits the
    /// connection; the footer row adds one.
    /// </summary>
    public void ActivateWorkstationRow(FormboardWire? wire, FormboardNode connector, System.Windows.Window owner)
    {
        _dialogOwnerOverride = owner;
        try
        {
            if (wire != null)
                EditConnection(wire, null, null);
            else
                ShowAddConnectionDialog(connector);
        }
        finally
        {
            _dialogOwnerOverride = null!;
        }
    }

    /// <summary>
    /// The workstation's right-click menu for a connection row and/or its
    /// connector. <paramref name="changed"/> runs when a deletion landed so the
    /// workstation can retarget or close.
    /// </summary>
    public ContextMenu CreateWorkstationMenu(FormboardWire? wire, FormboardNode? connector,
        System.Windows.Window owner, Action changed)
    {
        // Returns null when there is no view model or nothing to act on, so callers must handle a
        // null menu.
        if (_viewModel == null || wire == null && connector == null)
            return null;
        var menu = new ContextMenu();
        // Uses the connector's saved table, or otherwise an unsaved placeholder that carries only
        // the connector id. The table is null when no connector is given.
        var table = connector == null ? null : _viewModel.ConnectionTables
            .FirstOrDefault(t => t.ConnectorId == connector.Id && t.SpliceId == null && t.LooseEndId == null)
            ?? new ConnectionTable { ConnectorId = connector.Id };

        // Local helper that optionally adds a separator first, marks destructive items, and wires
        // the click to the given action.
        void Add(string header, Action run, bool separatorAbove = false, bool danger = false, bool enabled = true)
        {
            if (separatorAbove)
                menu.Items.Add(new Separator());
            MenuItem item = new MenuItem { Header = header, IsEnabled = enabled };
            if (danger)
                ContextMenuStyling.MarkDanger(item);
            item.Click += (_, _) => run();
            menu.Items.Add(item);
        }

        if (wire != null)
        {
            Add("Go to next", () => QuickGoTo(wire, connector), enabled: false);
            menu.Items.Add(new Separator());
            Add("Edit Connection...", () => EditConnection(wire, table, connector?.Id), true);
            Add("Edit Wire Function...", () => ShowEditWireFunctionDialog(wire));

            var customColumns = table?.CustomColumns;
            if (customColumns != null && customColumns.Count > 0)
                Add("Edit Custom Fields...", () =>
                {
                    // CustomAttributes is created on demand so the dialog edits the wire's own
                    // dictionary. Changes are committed only when the dialog is confirmed.
                    var customDialog = new CustomFieldsDialog(wire.CustomAttributes ?? (wire.CustomAttributes = new()), customColumns)
                    {
                        Owner = owner
                    };
                    if (customDialog.ShowDialog() == true)
                        Commit();
                });
        }

        if (connector != null)
        {
            if (wire != null)
                menu.Items.Add(new Separator());
            Add("Add Connection...", () => ShowAddConnectionDialog(connector), wire == null, enabled: true);
            Add("Connector Properties...", () => ShowConnectorDetailsDialog(connector));
            AppendHighlightConnectionItems(menu, connector, null);
        }

        if (wire != null)
        {
            menu.Items.Add(new Separator());
            // The wire is removed and committed before changed runs, so the workstation sees the
            // board without the wire when it retargets.
            Add("Delete Connection", () =>
            {
                RemoveWireFromBoard(wire);
                Commit();
                changed();
            }, separatorAbove: false, danger: true);
        }

        return menu;
    }

    /// <summary>
    /// The cut/copy/move/group payload for whatever the board has selected on
    /// <paramref name="sheet"/>. The shared selection sets and the single-item
    /// <c>SelectedNode</c>/<c>SelectedWire</c> properties are read together.
    /// </summary>
    public HashSet<HarnessItemKey> WorkbenchSelection(Guid sheet)
    {
        // Builds one key per selected id, tagged with a kind string. Label selections use "label:"
        // followed by the field the label shows.
        var keys = new HashSet<HarnessItemKey>();
        void Add(IEnumerable<Guid> ids, string kind)
        {
            foreach (var id in ids)
                keys.Add(new HarnessItemKey(sheet, id, kind));
        }
        Add(_selectedNodes, "component");
        Add(_selectedSplices, "splice");
        Add(_selectedMarqueeWires, "wire");
        Add(_selectedImages, "image");
        Add(_selectedNotes, "note");
        Add(_selectedAnnotations, "annotation");
        Add(_selectedDesignators, "label:Designator");
        Add(_selectedPartNumbers, "label:PartNumber");
        Add(_selectedManufacturers, "label:Manufacturer");
        // The single-item selections and the highlighted wire are added alongside the
        // multi-selection sets, so an item selected in any of these ways is part of the payload.
        var node = _viewModel?.SelectedNode;
        if (node != null)
            keys.Add(new HarnessItemKey(sheet, node.Id, "component"));
        var wire = _viewModel?.SelectedWire;
        if (wire != null)
            keys.Add(new HarnessItemKey(sheet, wire.Id, "wire"));
        if (_highlightedWireId != Guid.Empty)
            keys.Add(new HarnessItemKey(sheet, _highlightedWireId, "wire"));
        return keys;
    }
}
