using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;
using UndoAction = IxdeLor.Services.UndoAction;

namespace IxdeLor.Views;

/// <summary>Connection-table rows, table and node menus, and the edits they start.</summary>
public partial class FormboardCanvas
{
    /// <summary>The owner, table and row a pin-terminal menu was opened on. Node is null for a splice row.</summary>
    private sealed record FormboardNodeTarget(ConnectionTable Table, FormboardNode? Node, ConnectionTableRow Row);

    /// <summary>
    /// Records one element's value before a multi-drag. At commit the current value is read
    /// again; an unchanged value gives no undo step, a changed one an undo/redo pair that writes
    /// the two values back.
    /// </summary>
    private void CaptureProp<T, TValue>(IEnumerable<T> items, Func<T, bool> match, Func<T, TValue> read,
        Action<T, TValue> write, Func<TValue, TValue, bool>? same = null) where T : class
    {
        var item = items.FirstOrDefault(match);
        if (item == null || _multiDragUndo == null) return;
        var before = read(item);
        same ??= (a, b) => EqualityComparer<TValue>.Default.Equals(a, b);
        _multiDragUndo.Add(() =>
        {
            var after = read(item);
            if (same(before, after)) return null!;
            return new UndoAction
            {
                Type = UndoActionType.WorkbenchEdit,
                Description = "Move selection",
                // No redraw here: the batch holds one entry per item, and whoever runs the undo
                // or redo redraws once, as for snapshot entries.
                UndoCallback = () => write(item, before),
                RedoCallback = () => write(item, after)
            };
        });
    }

    /// <summary>Deletes a label from its menu.</summary>
    private Action<BranchLabel>? BranchLabelToDelete => label =>
    {
        _viewModel?.DeleteBranchLabel(label);
        RefreshCanvas();
    };

    private void StraightenArrow(ArrowAnnotation arrow, bool horizontal, Point2D at)
    {
        if (_viewModel == null) return;
        ArrowPath.MakeAxisAligned(arrow, at, horizontal);
        _viewModel.HasUnsavedChanges = true;
        RefreshCanvas();
    }

    private void AddArrowWaypointAt(ArrowAnnotation arrow, Point2D at)
    {
        if (_viewModel == null) return;
        ArrowPath.AddWaypoint(arrow, at);
        _viewModel.HasUnsavedChanges = true;
        RefreshCanvas();
    }

    /// <summary>
    /// The rows of a connection table: a connector's as the PDF prints them (the rule both share),
    /// a splice's or loose end's one per wire end on it, ordered by pin.
    /// </summary>
    private List<ConnectionTableRow> GetWiresForConnectionTable(ConnectionTable table)
    {
        var rows = new List<ConnectionTableRow>();
        if (_viewModel == null) return rows;
        var wires = _viewModel.Wires;
        IEnumerable<(FormboardWire wire, bool start, ConnectorPin? pin)> ends;
        if (table.SpliceId is { } spliceId)
            ends = wires.SelectMany(w => new[] { (w, true), (w, false) })
                .Where(x => (x.Item2 ? x.w.StartSplice?.Id : x.w.EndSplice?.Id) == spliceId)
                .Select(x => (x.w, x.Item2, (ConnectorPin?)null));
        else if (table.LooseEndId is { } looseId)
            ends = wires.SelectMany(w => new[] { (w, true), (w, false) })
                .Where(x => (x.Item2 ? x.w.StartLooseEnd?.Id : x.w.EndLooseEnd?.Id) == looseId)
                .Select(x => (x.w, x.Item2, (ConnectorPin?)null));
        else
        {
            var node = _viewModel.Nodes.FirstOrDefault(n => n.Id == table.ConnectorId);
            if (node == null) return rows;
            return HarnessTables.ConnectorTableRows(wires, node, table.ShowUnconnectedPins).Select(r => new ConnectionTableRow
            {
                Pin = r.Pin, Destination = r.Destination, Color = r.Color, StripeColor = r.StripeColor, WireId = r.WireId,
                Gauge = r.Gauge, Function = r.Function, HasWire = r.Connected, Wire = r.Wire, PinType = r.PinType
            }).ToList();
        }

        foreach (var (wire, start, pin) in ends)
        {
            rows.Add(new ConnectionTableRow
            {
                Pin = HarnessTables.WireEndpoint(wire, start).pin,
                Destination = HarnessTables.ConnectionDestination(wire, !start),
                Color = wire.Color,
                StripeColor = wire.StripeColor,
                WireId = wire.WireId ?? "",
                Gauge = wire.Gauge ?? "",
                Function = wire.WireFunction ?? "",
                HasWire = true,
                Wire = wire,
                PinType = pin?.Type
            });
        }
        rows.Sort((a, b) => ComparePins(a.Pin, b.Pin));
        return rows;

        // Numeric pins sort by value (2 before 10); others by text.
        static int ComparePins(string a, string b) =>
            int.TryParse(a, out var x) && int.TryParse(b, out var y) ? x.CompareTo(y) : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The text a table column shows for a row, by column key.</summary>
    private string GetConnectionTableValue(ConnectionTableRow row, string key)
    {
        switch (key)
        {
            case "pin": return row.Pin;
            case "dest": return row.Destination;
            case "wire": return row.WireId;
            case "color": return row.HasWire && row.Color != null ? row.Color + (string.IsNullOrEmpty(row.StripeColor) ? "" : "/" + row.StripeColor) : "—";
            case "gauge": return row.Gauge;
            case "length": return row.Wire != null ? WireLengthText(row.Wire) : "";
            case "func": return row.Function;
            default:
                string? value = null;
                if (key.StartsWith("custom:", StringComparison.Ordinal))
                    row.Wire?.CustomFields?.TryGetValue(key.Substring("custom:".Length), out value);
                return value ?? "";
        }
    }

    /// <summary>Opens the wire editor for a connection; the table's rows give the editor its next/previous order.</summary>
    private void EditConnection(FormboardWire wire, ConnectionTable? table, Guid? originId)
    {
        if (_viewModel == null) return;
        var sequence = table == null ? null : GetWiresForConnectionTable(table).Where(r => r.Wire != null).Select(r => r.Wire!).ToList();
        var dialog = new WireEditDialog(wire, _viewModel, sequence, originId) { Owner = DialogOwner };
        if (dialog.ShowDialog() == true) Commit();
    }

    /// <summary>Jumps to the far end of the wire as seen from the connector; GoToNextConnection reads only the table's owner id.</summary>
    private void QuickGoTo(FormboardWire wire, FormboardNode? connector) =>
        GoToNextConnection(wire.Id, connector == null ? null! : new ConnectionTable { ConnectorId = connector.Id });

    private void RemoveWireFromBoard(FormboardWire wire)
    {
        var live = _viewModel?.Wires.FirstOrDefault(w => w.Id == wire.Id);
        if (live != null) _viewModel!.DeleteWire(live);
    }

    /// <summary>Marks the board changed and redraws it after an edit made from a menu or dialog.</summary>
    private void Commit()
    {
        if (_viewModel == null) return;
        _viewModel.HasUnsavedChanges = true;
        RefreshCanvas();
    }

    /// <summary>Writes a footer to the table's owner (and its other tables). Undo and redo redraw themselves.</summary>
    private void SetTableFooter(ConnectionTable table, ConnectionTableFooter footer, bool fromHistory)
    {
        if (_viewModel == null) return;
        ConnectionTablePresentation.Apply(_viewModel.Data, table, footer);
        if (fromHistory) return;
        _viewModel.HasUnsavedChanges = true;
        RefreshCanvas();
    }

    private void ConnectionTableRow_Click(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel == null || sender is not FrameworkElement { Tag: FormboardWire wire }) return;
        var table = TableOf(sender as DependencyObject);
        if (e.ClickCount == 2)
        {
            EditConnection(wire, table, table?.ConnectorId);
            e.Handled = true;
            return;
        }
        ClearMultiSelection();
        _viewModel.SelectWire(wire);
        _highlightedWireId = wire.Id;
        RefreshSelection();
        var node = table == null ? null : _viewModel.Nodes.FirstOrDefault(n => n.Id == table.ConnectorId);
        if (node != null) ConnectionRowPicked?.Invoke(wire, node);
        e.Handled = true;
    }

    /// <summary>Double-clicking a table's body brings its connector or splice into view.</summary>
    private void Table_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2 || sender is not FrameworkElement { Tag: ConnectionTable table }) return;
        LocateTableOwner(table);
        e.Handled = true;
    }

    private static ConnectionTable? TableOf(DependencyObject? element)
    {
        for (var current = element; current != null; current = VisualTreeHelper.GetParent(current))
            if (current is FrameworkElement { Tag: ConnectionTable table }) return table;
        return null;
    }

    /// <summary>A click on a free pin row offers a new connection from that connector.</summary>
    private void InjectPropertyBindings(MouseButtonEventArgs e, ConnectionTable table, FormboardNode node, ConnectionTableRow row)
    {
        if (e.ClickCount != 2) return;
        ShowAddConnectionDialog(node);
        e.Handled = true;
    }

    private void EditSpliceDetailsFromTable(FormboardSplice splice) => ShowEditSpliceDesignatorDialog(splice);

    private void ShowEditSpliceFunctionDialog(FormboardSplice splice)
    {
        if (_viewModel == null) return;
        var dialog = new InputDialog("Edit Splice Function", "Function:", splice.SpliceFunction ?? "") { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        var before = splice.SpliceFunction;
        var after = dialog.InputText.Trim();
        if (after == before) return;
        void Set(string? value) { splice.SpliceFunction = value ?? ""; _viewModel.HasUnsavedChanges = true; RefreshCanvas(); }
        Set(after);
        _viewModel.UndoManager.RegisterAction(new UndoAction
        {
            Type = UndoActionType.WorkbenchEdit,
            Description = "Edit splice function",
            UndoCallback = () => Set(before),
            RedoCallback = () => Set(after)
        });
    }

    /// <summary>Right-click menu of a placed connector.</summary>
    private ContextMenu CreateFormboardNodeContextMenu(FormboardNode node)
    {
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = string.IsNullOrEmpty(node.Designator) ? "Connector" : node.Designator, IsEnabled = false, FontWeight = FontWeights.SemiBold });
        menu.Items.Add(new Separator());

        var props = new MenuItem { Header = "Connector Properties...", FontWeight = FontWeights.SemiBold };
        props.Click += (s, e) => ShowConnectorDetailsDialog(node);
        menu.Items.Add(props);
        var add = new MenuItem { Header = "Add Connection..." };
        add.Click += (s, e) => ShowAddConnectionDialog(node);
        menu.Items.Add(add);
        var edit = new MenuItem { Header = "Edit in Library..." };
        edit.Click += (s, e) => EditNodeConnectorInLibrary(node, null);
        menu.Items.Add(edit);
        var update = new MenuItem { Header = "Update from Library" };
        update.Click += (s, e) => { if (UpdateNodeConnectorFromLibrary(node)) RefreshCanvas(); };
        menu.Items.Add(update);
        menu.Items.Add(new Separator());

        var table = new MenuItem { Header = "Show Connection Table", IsCheckable = true, IsChecked = node.ShowConnectionTable };
        table.Click += (s, e) => { node.ShowConnectionTable = !node.ShowConnectionTable; Commit(); };
        menu.Items.Add(table);
        menu.Items.Add(BuildLabelLayoutMenu(node));

        var views = new MenuItem { Header = "Extra Views" };
        foreach (ConnectorViewType viewType in Enum.GetValues(typeof(ConnectorViewType)))
        {
            if (viewType == node.SelectedViewType) continue;
            var type = viewType;
            var item = new MenuItem { Header = Connector.ViewDisplayName(type), IsCheckable = true, IsChecked = node.ExtraViews.Any(v => v.ViewType == type) };
            item.Click += (s, e) => ToggleExtraView(node, type);
            views.Items.Add(item);
        }
        menu.Items.Add(views);

        var size = new MenuItem { Header = "Size" };
        foreach (var scale in new[] { 0.5, 0.75, 1.0, 1.25, 1.5, 2.0 })
        {
            var s = scale;
            var item = new MenuItem { Header = $"{s * 100:0}%", IsCheckable = true, IsChecked = Math.Abs(node.ImageScale - s) < 0.001 };
            item.Click += (_, _) => SetConnectorSize(ConnectorSizeTargets(node), s);
            size.Items.Add(item);
        }
        menu.Items.Add(size);

        AppendHighlightConnectionItems(menu, node, null);
        menu.Items.Add(new Separator());
        menu.Items.Add(DeleteMenuItem(_selectedNodes.Contains(node.Id), () => _viewModel?.DeleteNode(node)));
        return menu;
    }

    /// <summary>Menus of the connection-table pieces.</summary>
    private CanvasTableMenus FormboardCanvasContextMenus => new(this);

    private sealed class CanvasTableMenus
    {
        private readonly FormboardCanvas _canvas;
        public CanvasTableMenus(FormboardCanvas canvas) => _canvas = canvas;

        /// <summary>A connection row: the wire's own menu.</summary>
        public ContextMenu CreateWire(FormboardWire wire) => _canvas.CreateFormboardWireContextMenu(wire);

        /// <summary>A free pin row: add a connection from its connector or splice.</summary>
        public ContextMenu CreatePinTerminal(FormboardNodeTarget target)
        {
            var menu = new ContextMenu();
            var add = new MenuItem { Header = "Add Connection..." };
            if (target.Node != null)
                add.Click += (s, e) => _canvas.ShowAddConnectionDialog(target.Node);
            else if (_canvas._viewModel?.Splices.FirstOrDefault(sp => sp.Id == target.Table.SpliceId) is { } splice)
                add.Click += (s, e) => _canvas.ShowAddConnectionDialogForSplice(splice);
            menu.Items.Add(add);
            return menu;
        }

        /// <summary>The table itself: footer, owner, styling.</summary>
        public ContextMenu CreateConnectionTableBorder(Border border)
        {
            var menu = new ContextMenu();
            if (border.Tag is not ConnectionTable table) return menu;
            var footer = new MenuItem { Header = "Edit Footer..." };
            footer.Click += (s, e) => _canvas.OpenTableFooterEditor(border);
            menu.Items.Add(footer);
            var locate = new MenuItem { Header = "Go to Owner" };
            locate.Click += (s, e) => _canvas.LocateTableOwner(table);
            menu.Items.Add(locate);
            var columns = new MenuItem { Header = "Use Board Column Defaults" };
            columns.Click += (s, e) => { _canvas.ApplyBoardColumnDefaults(table); _canvas.MaterializeTableSettings(table); _canvas.RefreshCanvas(); };
            menu.Items.Add(columns);
            var styling = new MenuItem { Header = "Connection Table Styling..." };
            styling.Click += (s, e) => _canvas.OpenTableStylingDialog();
            menu.Items.Add(styling);
            return menu;
        }
    }
}
