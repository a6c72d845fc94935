using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.ViewModels;

public partial class FormboardViewModel : ObservableObject
{
    private FormboardData _formboardData;

    [ObservableProperty]
    private string _currentToolMode = "Select";

    [ObservableProperty]
    private string _projectName = string.Empty;

    [ObservableProperty]
    private string _defaultWireGauge = "18 AWG";

    [ObservableProperty]
    private string _defaultWireColor = "Black";

    [ObservableProperty]
    private double _defaultConnectorScale = 1.0;

    [ObservableProperty]
    private bool _defaultShowConnectionTables = true;

    // Auto-increment counters for new connection endpoints. Node ids are
    // user-typed and may be the same across many components (several "1"s
    // for pin 1), so a number is assigned at creation and never reused.
    private int _nextConnectorNumber = 1;
    private int _nextSpliceNumber = 1;
    private int _nextLooseEndNumber = 1;

    /// <summary>
    /// Move a connection table by a delta — its auto X/Y nudge, or a user
    /// drag of the free table. Auto tables (derived from a wire end)
    /// store the offset on the owning node/splice; user tables move their
    /// own anchor. Once moved the table no longer follows its component.
    /// </summary>
    private void MoveTableBy(Guid tableId, double dx, double dy)
    {
        // Auto tables are checked first through their derived ids: nodes, then splices, and only
        // then free user tables. An id that matches none of them is ignored.
        var node = Nodes.FirstOrDefault(n => IxdeLor.Views.FormboardCanvas.AutoTableId(n.Id) == tableId);
        if (node != null)
        {
            node.TableOffset = new Size2D(node.TableOffset.Width + dx, node.TableOffset.Height + dy);
            return;
        }
        var splice = Splices.FirstOrDefault(s => IxdeLor.Views.FormboardCanvas.AutoTableId(s.Id) == tableId);
        if (splice != null)
        {
            splice.TableOffset = new Size2D(splice.TableOffset.Width + dx, splice.TableOffset.Height + dy);
            return;
        }
        var t = ConnectionTables.FirstOrDefault(x => x.Id == tableId);
        if (t != null)
            t.Position = new Point2D(t.Position.X + dx, t.Position.Y + dy);
    }

    /// <summary>
    /// Nudge one of a component's MFG labels (designator / part number /
    /// manufacturer) by a delta, stored on the owning node as an
    /// offset from its auto-stacked position.
    /// </summary>
    private void MoveLabelBy(Guid nodeId, string kind, double dx, double dy)
    {
        var node = Nodes.FirstOrDefault(n => n.Id == nodeId);
        if (node == null) return;
        // An unrecognised kind is ignored without an error.
        switch (kind)
        {
            case "designator":
                node.DesignatorOffset = new Size2D(node.DesignatorOffset.Width + dx, node.DesignatorOffset.Height + dy);
                break;
            case "partnumber":
                node.PartNumberOffset = new Size2D(node.PartNumberOffset.Width + dx, node.PartNumberOffset.Height + dy);
                break;
            case "manufacturer":
                node.ManufacturerOffset = new Size2D(node.ManufacturerOffset.Width + dx, node.ManufacturerOffset.Height + dy);
                break;
        }
    }

    /// <summary>
    /// Route a wire part-way through selected harness branches: rebuild its
    /// polyline via <see cref="FormboardBranchRouter"/> (runs parallel to the
    /// chosen branches' groups, with branch connections and group entrances)
    /// and record a single undo entry for the whole gesture.
    /// </summary>
    public void RouteWireThroughBranches(FormboardWire wire, IEnumerable<BranchNode> selected,
        bool recordUndo = true)
    {
        // Snapshot the wire before Build and ApplyRoutedLine change it. The undo callback restores
        // from these copies.
        List<Point2D> oldPoints = wire.Waypoints.ToList();
        var oldFlags = new Dictionary<int, bool>(wire.SegmentSplines);
        bool oldSpline = wire.IsSpline;
        HashSet<Guid> oldMembership = BranchNodes.Where(b => b.ConnectedBranches.Contains(wire.Id))
            .Select(b => b.Id).ToHashSet();

        FormboardBranchRouter.Route route = FormboardBranchRouter.Build(wire, Wires, BranchNodes, selected);

        // Skip the port entry/exit points ApplyRoutedLine adds itself; keep
        // the mid-span detour bends so each branch overlay can pick its
        // range out of the flat list (FormboardBranchRouter.WaypointRange).
        var newPoints = route.Points.Skip(1).SkipLast(1).ToList();
        // Only curved segments are stored, keyed by segment index. For example, [false, true,
        // true] becomes {1: true, 2: true}, and straight segments have no entry.
        var newFlags = route.CurvedSegments
            .Select((curved, index) => (curved, index))
            .Where(s => s.curved)
            .ToDictionary(s => s.index, _ => true);
        // Read after Build and before ApplyRoutedLine, so it reflects any branch membership
        // changes Build makes. oldMembership is read before Build.
        HashSet<Guid> newMembership = BranchNodes
            .Where(b => b.ConnectedBranches.Contains(wire.Id))
            .Select(b => b.Id).ToHashSet();

        // No undo entry here, so the whole gesture is recorded only once, by the entry below.
        FormboardOps.ApplyRoutedLine(this, "Change Wire Line", wire, newPoints, newFlags,
            recordUndo: false, branchMembership: newMembership);

        if (recordUndo)
        {
            UndoManager.RegisterAction(new UndoAction
            {
                Type = UndoActionType.WorkbenchEdit,
                Description = "Route wire through harness branches",
                UndoCallback = () =>
                {
                    // Fresh collections on every undo and redo, so the live wire never shares a
                    // list with the captured snapshot and the edit can be repeated any number of
                    // times.
                    wire.Waypoints = new List<Point2D>(oldPoints);
                    wire.SegmentSplines = new Dictionary<int, bool>(oldFlags);
                    wire.IsSpline = oldSpline;
                    SyncWireToBranches(wire, oldMembership);
                },
                RedoCallback = () =>
                {
                    wire.Waypoints = new List<Point2D>(newPoints);
                    wire.SegmentSplines = new Dictionary<int, bool>(newFlags);
                    // Spline mode is on when at least one segment is curved.
                    wire.IsSpline = wire.SegmentSplines.Values.Contains(true);
                    SyncWireToBranches(wire, newMembership);
                }
            });
        }
    }

    /// <summary>
    /// Recomputed on every read from the current wires.
    /// </summary>
    public double TotalWireLength => Wires.Sum(w => w.CalculatedLength);

    public ObservableCollection<FormboardNode> Nodes { get; } = new();
    public HarnessWireCollection<FormboardWire> Wires { get; } = new();
    public ObservableCollection<FormboardSplice> Splices { get; } = new();
    public ObservableCollection<FormboardLooseEnd> LooseEnds { get; } = new();
    public ObservableCollection<BranchNode> BranchNodes { get; } = new();
    public ObservableCollection<DimensionAnnotation> Dimensions { get; } = new();
    public ObservableCollection<ArrowAnnotation> Arrows { get; } = new();
    public ObservableCollection<ShapeAnnotation> Shapes { get; } = new();
    public ObservableCollection<FormboardAnnotation> Annotations { get; } = new();
    public ObservableCollection<BranchLabel> BranchLabels { get; } = new();
    public ObservableCollection<FormboardNote> Notes { get; } = new();
    public ObservableCollection<FormboardImage> Images { get; } = new();
    public ObservableCollection<ConnectionTable> ConnectionTables { get; } = new();
    public ObservableCollection<DrawnWireSegment> DrawnWireSegments { get; } = new();

    // Connector system
    public ObservableCollection<FormboardConnector> Connectors { get; } = new();
    public ObservableCollection<FormboardWireSegment> Segments { get; } = new();
    public ObservableCollection<WireTypeDefinition> WireTypes { get; } = new();

    [ObservableProperty]
    private FormboardNode? _selectedNode;

    [ObservableProperty]
    private FormboardWire? _selectedWire;

    [ObservableProperty]
    private FormboardSplice? _selectedSplice;

    [ObservableProperty]
    private FormboardLooseEnd? _selectedLooseEnd;

    [ObservableProperty]
    private ConnectionTable? _selectedConnectionTable;

    [ObservableProperty]
    private BranchNode? _selectedBranchNode;

    [ObservableProperty]
    private FormboardAnnotation? _selectedAnnotation;

    [ObservableProperty]
    private object? _selectedObject;

    [ObservableProperty]
    private FormboardConnector? _selectedConnector;

    [ObservableProperty]
    private FormboardWireSegment? _selectedSegment;

    [ObservableProperty]
    private bool _hasUnsavedChanges;

    [ObservableProperty]
    private Guid? _highlightedWireId;

    /// <summary>
    /// Project-level unit for distance displays (zoom, wire/drawing lengths).
    /// Every project carries one (default inches) so reopening a project
    /// restores its unit instead of a persisted app-wide preference.
    /// </summary>
    [ObservableProperty]
    private LengthUnit _lengthUnit = LengthUnit.Inch;

    /// <summary>
    /// Form-board theme: dark-grey surface for long design and review
    /// sessions, light by default. A view concern — canvas surface + floating
    /// panels follow it — but, like LengthUnit, stored with the project so it
    /// survives save/reopen.
    /// </summary>
    [ObservableProperty]
    private bool _isDarkTheme;

    private Dictionary<Guid, FormboardWire>? _wireById;

    /// <summary>
    /// Callback invoked after the view model modifies its data (add/delete/move),
    /// so the owner can trigger a save.
    /// </summary>
    public Action? OnModified;

    /// <summary>Callback invoked after loading wholly-new data (Open) so the view resyncs.</summary>
    public Action<FormboardData>? OnDataReplaced;

    /// <summary>Centralised undo/redo service with action history.</summary>
    public UndoManager UndoManager { get; } = new();

    /// <summary>Returns the backing FormboardData for this workbench project.</summary>
    public FormboardData Data => _formboardData;

    public FormboardViewModel(FormboardData? data = null)
    {
        // Subscribed before LoadFromData so wires added during the load also clear the id cache.
        // Any add, remove or reset of Wires drops the cache, and the next GetWireById rebuilds it.
        Wires.CollectionChanged += (_, __) => _wireById = null;
        _formboardData = data ?? new FormboardData();
        // The lambda reads _formboardData when it is called, not when it is set, so it still
        // points at the current data if the field is later replaced.
        Wires.Backing = () => _formboardData.Wires;
        LoadFromData();

        UndoManager.StateChanged += (_, _) => OnModified?.Invoke();
    }

    public FormboardWire GetWireById(Guid? id)
    {
        // Returns null, despite the non-nullable return type, for a null id or an id with no wire,
        // so callers must check the result.
        if (id == null) return null!;
        if (_wireById == null)
        {
            // The cache is rebuilt lazily, once per change to Wires. If two wires share an Id, the
            // later one in Wires wins.
            _wireById = new Dictionary<Guid, FormboardWire>(Wires.Count);
            foreach (var wire in Wires)
                _wireById[wire.Id] = wire;
        }
        return _wireById.TryGetValue(id.Value, out var found) ? found : null!;
    }

    private void SyncBranchWaypoints(BranchNode branch, Point2D oldPos, Point2D newPos)
    {
        var connectedWires = new List<FormboardWire>();
        if (branch.ParentWireId.HasValue)
        {
            // A parent id that matches no wire is skipped.
            var parent = Wires.FirstOrDefault(w => w.Id == branch.ParentWireId);
            if (parent != null) connectedWires.Add(parent);
        }
        foreach (var bwId in branch.ConnectedBranches)
        {
            var bw = Wires.FirstOrDefault(w => w.Id == bwId);
            if (bw != null) connectedWires.Add(bw);
        }

        foreach (var wire in connectedWires)
        {
            for (int i = 0; i < wire.Waypoints.Count; i++)
            {
                // Only the first waypoint within 15 units of the old branch position moves, once
                // per connected wire. Other waypoints are left alone.
                if (wire.Waypoints[i].DistanceTo(oldPos) < 15.0)
                {
                    wire.Waypoints[i] = newPos;
                    break;
                }
            }
        }
    }

    public void Undo()
    {
        // Restore passes are undo/redo itself, not new edits — keep the wire
        // registry identities so live bindings survive.
        using var _ = WireIdentityPolicy.RestoreScope();
        var action = UndoManager.Undo();
        if (action == null) return;

        if (action.Type == UndoActionType.BatchAction && action.BatchActions != null)
        {
            // Batch parts are undone last-to-first so each one sees the state it left behind. Redo
            // replays them first-to-last.
            for (int i = action.BatchActions.Count - 1; i >= 0; i--)
            {
                PerformUndo(action.BatchActions[i]);
            }
        }
        else
        {
            PerformUndo(action);
        }
    }

    public void Redo()
    {
        using var _ = WireIdentityPolicy.RestoreScope();
        var action = UndoManager.Redo();
        if (action == null) return;

        if (action.Type == UndoActionType.BatchAction && action.BatchActions != null)
        {
            foreach (var subAction in action.BatchActions)
            {
                PerformRedo(subAction);
            }
        }
        else
        {
            PerformRedo(action);
        }
    }
}
