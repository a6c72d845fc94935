/*
 * Holds the editable state of a wiring schematic for the canvas and panels: a SchematicData model,
 * observable collections that mirror its symbol, wire, splice, annotation and dimension lists,
 * selection sets, and the in-progress wire drawing. Adds and removes of symbols, wires,
 * annotations and dimensions update the model list and its observable mirror together, and many
 * edits first push a JSON snapshot of the whole model through SaveUndoState. Undo and Redo swap
 * those snapshots in and rebuild the mirrors through LoadFromData, while label adds and
 * host-registered operations are kept as small reversible records instead. Geometry helpers
 * hit-test symbols, labels, wires and waypoints, split a wire at a new splice and merge the halves
 * back when the splice is deleted. Net walks over wire endpoints, passing through splices,
 * junctions and fuses, report power/ground conflicts and differing signal names, and designators
 * come from per-prefix counters stored in the model itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.ViewModels;

public partial class SchematicViewModel : ObservableObject
{
    /// <summary>
    /// Undo history, newest on top. Entries are JSON strings holding a whole-model snapshot,
    /// LabelAddOp records or ExternalUndoOp records; Undo and Redo dispatch on the entry's runtime
    /// type.
    /// </summary>
    private readonly Stack<object> _undoStack = new();
    /// <summary>
    /// Entries moved here by Undo, of the same three kinds. SaveUndoState, SaveLabelAddedUndo and
    /// RegisterExternalUndo all clear it, so a new edit ends the redo history.
    /// </summary>
    private readonly Stack<object> _redoStack = new();
    /// <summary>
    /// The live model. Undo, Redo and SetData replace this reference rather than editing it, so
    /// anything holding the old object stops seeing changes; Wires.Backing reads it through a
    /// lambda for that reason.
    /// </summary>
    private SchematicData _schematicData;
    /// <summary>
    /// Cap enforced by PushUndo: pushing a 51st entry drops the oldest one.
    /// </summary>
    private const int MaxUndoLevels = 50;

    /// <summary>Fired after a user edit that should mark the schematic dirty.</summary>
    public Action? OnModified;
    /// <summary>Fired after an undo/redo changes the data model; the host
    /// must rebind to the given SchematicData.</summary>
    public Action<SchematicData>? OnDataReplaced;

    /// <summary>
    /// The generated SelectedIds property raises PropertyChanged only when a new list is assigned,
    /// which is why ClearAllSelections assigns a fresh list instead of clearing this one.
    /// </summary>
    [ObservableProperty]
    private List<Guid> _selectedIds = new();
    /// <summary>
    /// Multi-selection sets, one per item kind. They are plain properties without change
    /// notification; DeleteSelectedCore consumes and clears the symbol, wire, annotation and
    /// dimension sets.
    /// </summary>
    public HashSet<Guid> SelectedSymbolIds { get; set; } = new();
    public HashSet<Guid> SelectedWireIds { get; set; } = new();
    public HashSet<Guid> SelectedAnnotationIds { get; set; } = new();
    public HashSet<Guid> SelectedImageIds { get; set; } = new();
    public HashSet<Guid> SelectedDimensionIds { get; set; } = new();
    public HashSet<Guid> SelectedWireLabelIds { get; set; } = new();

    /// <summary>
    /// Single selection, kept alongside SelectedSymbolIds. DeleteSelectedCore adds it to the ids it
    /// deletes, and DuplicateSelected prefers it over SelectedWire.
    /// </summary>
    [ObservableProperty]
    private SymbolInstance? _selectedSymbol;

    [ObservableProperty]
    private WireConnection? _selectedWire;

    /// <summary>
    /// Wire-drawing state driven by StartWire, AddWireWaypoint, EndWire and CancelWire; waypoints
    /// are accepted only while this is true.
    /// </summary>
    [ObservableProperty]
    private bool _isDrawingWire;

    /// <summary>
    /// Set by StartWire; EndWire builds a wire only when this is non-null as well as IsDrawingWire
    /// being true.
    /// </summary>
    [ObservableProperty]
    private Point2D? _wireStartPoint;

    /// <summary>
    /// Points collected while drawing. AddWireWaypoint appends to this list in place, and EndWire
    /// copies it before clearing it.
    /// </summary>
    [ObservableProperty]
    private List<Point2D> _currentWirePoints = new();

    [ObservableProperty]
    private string _currentToolMode = "Select";

    /// <summary>
    /// Type used by AddSymbol; it also picks the designator prefix and the default pin set.
    /// </summary>
    [ObservableProperty]
    private SymbolType _selectedSymbolType = SymbolType.Resistor;

    /// <summary>
    /// Copied into TemplateId of symbols created by AddSymbol, which makes SetupDefaultPins take
    /// the template's pins instead of the per-type defaults.
    /// </summary>
    [ObservableProperty]
    private Guid? _selectedSymbolTemplateId;

    /// <summary>
    /// Read by AddDimension: exactly "Inches" gives dimensions in "in"; any other value, including
    /// another casing such as "inches", gives "mm".
    /// </summary>
    public string DefaultUnits { get; set; } = "Inches";

    /// <summary>
    /// Observable mirrors of the model's lists, rebuilt by LoadFromData. Code that adds or removes
    /// items updates both the model list and the mirror, because only the model is serialized into
    /// undo snapshots.
    /// </summary>
    public ObservableCollection<SymbolInstance> Symbols { get; } = new();
    /// <summary>
    /// Given a Backing delegate in the constructor that always reads the current
    /// _schematicData.Wires.
    /// </summary>
    public HarnessWireCollection<WireConnection> Wires { get; } = new();
    public ObservableCollection<SchematicSplice> Splices { get; } = new();
    public ObservableCollection<TextAnnotation> Annotations { get; } = new();
    public ObservableCollection<DimensionAnnotation> Dimensions { get; } = new();

    /// <summary>
    /// Records an operation the caller has already carried out, given the actions that reverse and
    /// reapply it. Undo and Redo invoke those actions directly and take no JSON snapshot for such
    /// an entry.
    /// </summary>
    public void RegisterExternalUndo(Action undo, Action redo)
    {
        // A reversible record (ExternalUndoOp) for ops that have no
        // JSON snapshot equivalent.
        PushUndo(new ExternalUndoOp(undo, redo));
        // A new edit invalidates any redo history.
        _redoStack.Clear();
        OnModified?.Invoke();
    }

    public void ClearAllSelections()
    {
        // Clears both single-selection properties and every id set; the property setters raise
        // change notifications, the sets do not.
        SelectedSymbol = null;
        SelectedWire = null;
        SelectedSymbolIds.Clear();
        SelectedWireIds.Clear();
        SelectedAnnotationIds.Clear();
        SelectedImageIds.Clear();
        SelectedDimensionIds.Clear();
        SelectedWireLabelIds.Clear();
        // A new list is assigned so the generated setter raises PropertyChanged.
        SelectedIds = new List<Guid>();
    }

    /// <summary>The selected splice, when the single selected symbol is one.</summary>
    public Guid? SelectedSpliceId => SelectedSymbol?.Type == SymbolType.Splice ? SelectedSymbol.Id : null;

    /// <summary>Returns true if more than one symbol, or any other item, is selected.</summary>
    public bool HasMultiSelection =>
        SelectedSymbolIds.Count > 1 || SelectedWireIds.Count > 0 ||
        SelectedAnnotationIds.Count > 0 || SelectedImageIds.Count > 0 ||
        SelectedDimensionIds.Count > 0;

    /// <summary>
    /// Returns whichever model is current; after Undo, Redo or SetData this is a different object,
    /// so callers should read it again rather than keep it.
    /// </summary>
    public SchematicData Data => _schematicData;

    // O(1) ID lookups — rebuilt lazily when Symbols/Splices change
    private Dictionary<Guid, SymbolInstance>? _symbolById;
    /// <summary>
    /// Both caches are set to null by the CollectionChanged handlers wired in the constructor, so
    /// any add, remove or clear forces a rebuild on the next lookup.
    /// </summary>
    private Dictionary<Guid, SchematicSplice>? _spliceById;

    /// <summary>
    /// Builds the id map on first use after a change, then answers from it. If two symbols shared
    /// an id, the one later in Symbols would win; LoadFromData removes such duplicates before
    /// filling Symbols.
    /// </summary>
    public SymbolInstance? GetSymbolById(Guid id)
    {
        if (_symbolById is null)
        {
            _symbolById = new Dictionary<Guid, SymbolInstance>(Symbols.Count);
            foreach (var symbol in Symbols) _symbolById[symbol.Id] = symbol;
        }
        // An unknown id gives null rather than throwing.
        return _symbolById.TryGetValue(id, out var s) ? s : null;
    }

    /// <summary>
    /// Same lazy scheme as GetSymbolById, for legacy SchematicSplice items.
    /// </summary>
    public SchematicSplice? GetSpliceById(Guid id)
    {
        if (_spliceById is null)
        {
            _spliceById = new Dictionary<Guid, SchematicSplice>(Splices.Count);
            foreach (var splice in Splices) _spliceById[splice.Id] = splice;
        }
        return _spliceById.TryGetValue(id, out var sp) ? sp : null;
    }

    /// <summary>
    /// A null argument starts an empty schematic.
    /// </summary>
    public SchematicViewModel(SchematicData? data = null)
    {
        _schematicData = data ?? new SchematicData();
        // Hooked before the first fill, so every later change, including the Clear calls in
        // LoadFromData, drops the cached map.
        Symbols.CollectionChanged += (_, _) => _symbolById = null;
        Splices.CollectionChanged += (_, _) => _spliceById = null;
        // A lambda rather than the list itself, so the collection keeps following _schematicData
        // after Undo, Redo or SetData replace it.
        Wires.Backing = () => _schematicData.Wires;
        LoadFromData();
    }

    /// <summary>Replace the underlying data model entirely (used by undo/redo).</summary>
    public void SetData(SchematicData data)
    {
        // Preserve ID-based selections across replaces so the canvas doesn't reset.
        var selectedSymbolId = SelectedSymbol?.Id;
        var selectedWireId = SelectedWire?.Id;

        _schematicData = data;
        // LoadFromData rebuilds the mirrors from the new model, so the previously selected objects
        // are no longer in them; the ids captured above are used to find their counterparts.
        LoadFromData();

        // FirstOrDefault compares each id against a nullable id; with nothing selected before, no
        // symbol matches and the selection stays null.
        SelectedSymbol = Symbols.FirstOrDefault(s => s.Id == selectedSymbolId);
        SelectedWire = Wires.FirstOrDefault(w => w.Id == selectedWireId);
        // Ids absent from the new model are dropped; the annotation, image, dimension and label
        // sets are not filtered here.
        SelectedSymbolIds.IntersectWith(Symbols.Select(s => s.Id));
        SelectedWireIds.IntersectWith(Wires.Select(w => w.Id));
    }

    /// <summary>
    /// True only while LoadFromData refills the collections, so code reacting to collection changes
    /// can tell a reload apart from an edit.
    /// </summary>
    public bool IsBulkLoading { get; private set; }

    private void LoadFromData()
    {
        // The same restoring WireIdentityPolicy scope that Undo and Redo open is held for the
        // whole reload, so wires come back with the WireIds they were saved with.
        using var _ = WireIdentityPolicy.RestoreScope();
        IsBulkLoading = true;
        // The finally block resets the flag even if the reload throws.
        try { LoadFromDataCore(); }
        finally { IsBulkLoading = false; }
    }

    private void LoadFromDataCore()
    {
        // Clearing first means a reload never leaves items of the previous model behind.
        Symbols.Clear();
        Wires.Clear();
        Splices.Clear();
        Annotations.Clear();
        Dimensions.Clear();

        // Duplicates are removed from the model's own lists, not just from the mirrors, so loading
        // itself changes the model.
        DeduplicateById(_schematicData.Symbols);
        DeduplicateById(_schematicData.Wires);
        DeduplicateById(_schematicData.Splices);
        DeduplicateById(_schematicData.TextAnnotations);
        DeduplicateById(_schematicData.Dimensions);

        // Mirrors are filled in model order, the same order the Bring/Send methods rearrange.
        foreach (var symbol in _schematicData.Symbols)
            Symbols.Add(symbol);
        foreach (var wire in _schematicData.Wires)
            Wires.Add(wire);
        foreach (var splice in _schematicData.Splices)
            Splices.Add(splice);
        foreach (var annotation in _schematicData.TextAnnotations)
            Annotations.Add(annotation);
        foreach (var dim in _schematicData.Dimensions)
            Dimensions.Add(dim);
    }

    /// <summary>
    /// Keeps the first item for each Id and removes later ones, reading Id through reflection so
    /// one method serves every element type. For ids [A, B, A, C, B] the list becomes [A, B, C]. A
    /// type with no Id property is left unchanged.
    /// </summary>
    private static void DeduplicateById<T>(List<T> list) where T : class
    {
        var seen = new System.Collections.Generic.HashSet<Guid>();
        var idProp = typeof(T).GetProperty("Id");
        if (idProp is null) return;
        list.RemoveAll(item =>
        {
            var id = (Guid)(idProp.GetValue(item) ?? Guid.Empty);
            // HashSet.Add returns false for an id already seen, which marks that item for removal.
            return !seen.Add(id);
        });
    }

    #region Undo/Redo

    /// <summary>
    /// Must be called before the change it protects: it pushes a snapshot of the model as it is
    /// now, so Undo returns to the pre-edit state.
    /// </summary>
    public void SaveUndoState()
    {
        try
        {
            // Designator counters and twisted-pair groups are part of SchematicData, so a restored
            // snapshot brings them back along with symbols and wires.
            var json = System.Text.Json.JsonSerializer.Serialize(_schematicData);
            PushUndo(json);
            _redoStack.Clear();
        }
        catch { /* ignore serialization errors for undo */ }
        // OnModified fires even when serialization failed and nothing was pushed.
        OnModified?.Invoke();
    }

    /// <summary>
    /// Records one added wire label as a reversible LabelAddOp (undo
    /// removes it, redo reinserts it at its index). Used instead of a
    /// full-model snapshot when a label is added to an otherwise
    /// unchanged wire -- which makes Ctrl+Z undo exactly one label.
    /// Call immediately AFTER the label has been added to wire.Labels.
    /// </summary>
    public void SaveLabelAddedUndo(Guid wireId, WireLabel label)
    {
        // The label must already be in wire.Labels; an unknown wire or a label not found in it
        // records nothing.
        var wire = _schematicData.Wires.FirstOrDefault(w => w.Id == wireId);
        if (wire is null) return;
        // The index lets Redo put the label back in the same place. For labels [L0, L1, L2] with
        // L1 just added, the record stores 1.
        var index = wire.Labels.IndexOf(label);
        if (index < 0) return;

        PushUndo(new LabelAddOp(wireId, label, index));
        _redoStack.Clear();
        OnModified?.Invoke();
    }

    // Bumps on every change to the undo/redo stacks, so observers can
    // detect that the undo-available state changed.
    public int UndoVersion { get; private set; }

    /// <summary>
    /// Adds an entry and trims the stack to MaxUndoLevels. Stack enumeration runs newest to oldest,
    /// so the first loop copies the newest 50 into temp with the oldest of them on top; pushing
    /// temp back restores newest-on-top. With 51 entries, only the single oldest is lost.
    /// </summary>
    private void PushUndo(object entry)
    {
        // Bumped on every recorded edit so observers see a new version.
        UndoVersion++;
        _undoStack.Push(entry);
        if (_undoStack.Count > MaxUndoLevels)
        {
            var temp = new Stack<object>();
            var count = 0;
            foreach (var item in _undoStack)
            {
                if (count++ >= MaxUndoLevels) break;
                temp.Push(item);
            }
            _undoStack.Clear();
            foreach (var item in temp)
                _undoStack.Push(item);
        }
    }

    /// <summary>
    /// Pop the most recent N undo states, restoring them and discarding
    /// the matching redo entries, so an edit that turned out to be a no-op
    /// doesn't consume a real undo step.
    /// </summary>
    public void DiscardLastSteps(int steps)
    {
        // Stops early when the undo stack runs out, so asking for more steps than exist is
        // harmless. For a snapshot entry, each pass restores the previous snapshot and then
        // discards the snapshot Undo just saved for redo.
        for (int i = 0; i < steps && _undoStack.Count > 0; i++)
        {
            Undo();           // moves the top undo entry onto the redo stack
            // The guard keeps Pop from throwing on an empty redo stack.
            if (_redoStack.Count > 0)
                _redoStack.Pop(); // removes that redo entry too
        }
    }

    /// <summary>
    /// Both read the stack sizes directly; UndoVersion is what changes when either answer may have
    /// changed.
    /// </summary>
    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;

    /// <summary>
    /// Pops both stacks through a restoring WireIdentityPolicy scope: an
    /// undo/redo replaces the whole data model, so its old snapshot wire
    /// ids are restored verbatim instead of being renumbered.
    /// </summary>
    public void Undo()
    {
        // The scope is opened before the empty check, so it is also disposed on the early return.
        using var _ = WireIdentityPolicy.RestoreScope();
        if (_undoStack.Count == 0) return;

        // Bumped before the pop, so it changes even if restoring fails inside the try.
        UndoVersion++;
        try
        {
            // The entry is removed before its type is checked; an entry of any other type is
            // dropped without a redo record.
            var entry = _undoStack.Pop();

            // Ops without a JSON snapshot equivalent — deterministic reversible step.
            if (entry is ExternalUndoOp ext)
            {
                // The stored action does the real work; since the model object is not replaced,
                // OnModified is raised instead of OnDataReplaced.
                ext.Undo();
                _redoStack.Push(entry);
                OnModified?.Invoke();
                return;
            }
            // A single label add is undone in place, without a snapshot.
            if (entry is LabelAddOp add)
            {
                // Removed by reference; if the wire no longer exists, the record still moves to
                // the redo stack.
                var w = _schematicData.Wires.FirstOrDefault(x => x.Id == add.WireId);
                if (w is not null) w.Labels.Remove(add.Label);
                _redoStack.Push(add);
                // The same model object is passed, so the host rebinds even though only one wire's
                // labels changed.
                OnDataReplaced?.Invoke(_schematicData);
                return;
            }

            // Snapshot entries are JSON strings produced by SaveUndoState or by Redo.
            if (entry is not string previousState) return;

            // Save current state for redo
            var currentState = System.Text.Json.JsonSerializer.Serialize(_schematicData);
            // The state being left must be captured before the model is replaced, or Redo would
            // have nothing to return to.
            _redoStack.Push(currentState);

            // Restore previous state
            var restored = System.Text.Json.JsonSerializer.Deserialize<SchematicData>(previousState);
            if (restored is not null)
            {
                // Replace, reload, then notify: the host is told only after the mirrors hold the
                // restored model's items.
                _schematicData = restored;
                LoadFromData();
                OnDataReplaced?.Invoke(_schematicData);
            }
        }
        catch { /* ignore deserialization errors for undo */ }
    }

    /// <summary>
    /// Mirror image of Undo: pops the redo stack, applies the entry and pushes the matching undo
    /// record.
    /// </summary>
    public void Redo()
    {
        using var _ = WireIdentityPolicy.RestoreScope();
        if (_redoStack.Count == 0) return;

        UndoVersion++;
        try
        {
            var entry = _redoStack.Pop();

            if (entry is ExternalUndoOp ext)
            {
                ext.Redo();
                _undoStack.Push(entry);
                OnModified?.Invoke();
                return;
            }
            if (entry is LabelAddOp add)
            {
                var w = _schematicData.Wires.FirstOrDefault(x => x.Id == add.WireId);
                if (w is not null)
                {
                    // Clamping keeps Insert in range when labels were removed since the add:
                    // InsertIndex 3 on a wire with one label inserts at 1, the end of the list.
                    var index = Math.Clamp(add.InsertIndex, 0, w.Labels.Count);
                    w.Labels.Insert(index, add.Label);
                }
                _undoStack.Push(add);
                OnDataReplaced?.Invoke(_schematicData);
                return;
            }

            if (entry is not string nextState) return;

            // Save current state for undo
            var currentState = System.Text.Json.JsonSerializer.Serialize(_schematicData);
            // The state being left is saved for a later Undo before the newer snapshot replaces
            // it.
            _undoStack.Push(currentState);

            // Restore next state
            var restored = System.Text.Json.JsonSerializer.Deserialize<SchematicData>(nextState);
            if (restored is not null)
            {
                _schematicData = restored;
                LoadFromData();
                OnDataReplaced?.Invoke(_schematicData);
            }
        }
        catch { /* ignore deserialization errors for redo */ }
    }

    /// <summary>
    /// Record for a single label add; InsertIndex is where Redo reinserts the label.
    /// </summary>
    private record LabelAddOp(Guid WireId, WireLabel Label, int InsertIndex);
    private record LabelRemoveOp(Guid WireId, WireLabel Label, int InsertIndex);
    /// <summary>
    /// Holds caller-supplied actions; Undo and Redo invoke them as they are.
    /// </summary>
    private record ExternalUndoOp(Action Undo, Action Redo);

    #endregion

    #region Symbol Operations

    /// <summary>
    /// Creates a symbol of SelectedSymbolType at the position, styled from the model's defaults,
    /// and selects it. The snapshot is taken first, so GenerateDesignator's counter bump is also
    /// undone by Undo.
    /// </summary>
    [RelayCommand]
    private void AddSymbol(Point2D position)
    {
        SaveUndoState();

        var symbol = new SymbolInstance
        {
            Type = SelectedSymbolType,
            Position = position,
            Designator = GenerateDesignator(SelectedSymbolType),
            ShowManufacturer = _schematicData.DefaultShowManufacturer,
            PinStyle = _schematicData.DefaultPinStyle,
            BlockStyle = _schematicData.DefaultBlockStyle,
            ConnectorStyle = _schematicData.DefaultConnectorStyle,
            RingTerminalStyle = _schematicData.DefaultRingTerminalStyle,
            TemplateId = SelectedSymbolTemplateId
        };

        // Pins are set before the symbol is added, so handlers of Symbols' change events see it
        // with its pins.
        SetupDefaultPins(symbol);
        // Model list and mirror are updated together, as in the other adds and removes of this
        // class.
        _schematicData.Symbols.Add(symbol);
        Symbols.Add(symbol);
        SelectedSymbol = symbol;
    }

    /// <summary>Places a loose-end marker.</summary>
    public SymbolInstance PlaceLooseEnd(Point2D position, double rotation)
    {
        // Unlike AddSymbol, the marker is not selected and takes none of the model's default
        // styles; only type, position, rotation and designator are set.
        SaveUndoState();
        var symbol = new SymbolInstance
        {
            Type = SymbolType.LooseEnd,
            Position = position,
            Rotation = rotation,
            Designator = GenerateDesignator(SymbolType.LooseEnd)
        };
        SetupDefaultPins(symbol);
        _schematicData.Symbols.Add(symbol);
        Symbols.Add(symbol);
        return symbol;
    }

    /// <summary>
    /// One snapshot covers the whole deletion, so a single Undo restores every item removed.
    /// </summary>
    [RelayCommand]
    private void DeleteSelected()
    {
        SaveUndoState();
        DeleteSelectedCore();
    }

    /// <summary>
    /// Fire PropertyChanged for SelectedSymbol / SelectedWire without
    /// changing the value, so the properties panel refreshes after an
    /// action that changed the selected object in-place -- e.g. rotating it.
    /// </summary>
    public void NotifySelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedSymbol));
        OnPropertyChanged(nameof(SelectedWire));
    }

    /// <summary>
    /// Deletes the selected symbols, wires, text annotations and dimensions
    /// WITHOUT snapshotting undo, so callers can take a single snapshot
    /// for a larger operation.
    /// </summary>
    public void DeleteSelectedCore()
    {
        // Works on a copy of the id set joined with SelectedSymbol, so a symbol selected both ways
        // is handled once.
        var symbolIds = new System.Collections.Generic.HashSet<Guid>(SelectedSymbolIds);
        if (SelectedSymbol is not null) symbolIds.Add(SelectedSymbol.Id);
        foreach (var symbolId in symbolIds)
        {
            var symbol = Symbols.FirstOrDefault(s => s.Id == symbolId);
            // A stale id with no matching symbol is skipped.
            if (symbol is null) continue;

            // Splices and junctions go through DeleteSpliceAndRejoinWires, which joins a
            // pass-through pair of wires back into one instead of deleting it.
            if (symbol.Type == SymbolType.Splice || symbol.Type == SymbolType.Junction)
                DeleteSpliceAndRejoinWires(symbol);
            else
            {
                // ToList takes a copy because the loop removes from Wires while iterating. Every
                // wire touching the symbol is deleted, not just detached.
                foreach (var wire in Wires.Where(w => w.FromSymbolId == symbol.Id || w.ToSymbolId == symbol.Id).ToList())
                {
                    // Clears the pin flags at both ends before the wire disappears, so the far
                    // symbol's pin no longer shows as connected.
                    DisconnectWirePins(wire);
                    _schematicData.Wires.Remove(wire);
                    Wires.Remove(wire);
                }
                _schematicData.Symbols.Remove(symbol);
                Symbols.Remove(symbol);
            }
        }
        SelectedSymbol = null;
        SelectedSymbolIds.Clear();

        // Wires already removed with their symbol above are no longer in Wires and are skipped by
        // the null check below.
        var wireIds = new System.Collections.Generic.HashSet<Guid>(SelectedWireIds);
        if (SelectedWire is not null) wireIds.Add(SelectedWire.Id);
        foreach (var wireId in wireIds)
        {
            var wire = Wires.FirstOrDefault(w => w.Id == wireId);
            if (wire is null) continue;

            // Removing either member of a twisted pair breaks the pair
            // -- remove the whole group and free the survivor(s), not
            // just this one wire.
            if (wire.TwistedPairGroupId is Guid twistedGroupId)
            {
                // Example: a pair {W1, W2} with W1 deleted keeps one id, so W2's group id is
                // cleared and the group removed; a group of three losing one wire keeps the other
                // two grouped.
                var group = _schematicData.TwistedPairGroups.FirstOrDefault(g => g.Id == twistedGroupId);
                if (group is not null)
                {
                    group.WireIds.Remove(wireId);
                    if (group.WireIds.Count < 2)
                    {
                        foreach (var remainingId in group.WireIds)
                        {
                            var remaining = Wires.FirstOrDefault(w => w.Id == remainingId);
                            if (remaining is not null) remaining.TwistedPairGroupId = null;
                        }
                        _schematicData.TwistedPairGroups.Remove(group);
                    }
                }
            }

            DisconnectWirePins(wire);
            _schematicData.Wires.Remove(wire);
            Wires.Remove(wire);
        }
        SelectedWire = null;
        SelectedWireIds.Clear();

        // Selected text annotations.
        if (SelectedAnnotationIds.Count > 0)
        {
            // Annotations and dimensions have no connections, so they are simply removed from
            // model and mirror; ToList again protects the iteration.
            foreach (var ann in Annotations.Where(a => SelectedAnnotationIds.Contains(a.Id)).ToList())
            {
                _schematicData.TextAnnotations.Remove(ann);
                Annotations.Remove(ann);
            }
            SelectedAnnotationIds.Clear();
        }

        if (SelectedDimensionIds.Count > 0)
        {
            foreach (var dim in Dimensions.Where(d => SelectedDimensionIds.Contains(d.Id)).ToList())
            {
                _schematicData.Dimensions.Remove(dim);
                Dimensions.Remove(dim);
            }
            SelectedDimensionIds.Clear();
        }
    }

    [RelayCommand]
    private void RotateSelected(double degrees)
    {
        if (SelectedSymbol is null) return;
        // C#'s % keeps the sign of the left operand, so the result lies between -360 and 360: 270
        // + 180 gives 90, while 0 + -90 stays -90.
        SelectedSymbol.Rotation = (SelectedSymbol.Rotation + degrees) % 360;
        // Rotation changes in place, so PropertyChanged is raised by hand for views bound to
        // SelectedSymbol.
        OnPropertyChanged(nameof(SelectedSymbol));
    }

    /// <summary>
    /// Gives every symbol the same uniform scale. With scaleWires the wire ends on their pins
    /// follow the pins to where the new scale puts them; otherwise the canvas snaps them on its
    /// next draw. Callers save the undo state first.
    /// </summary>
    public void SetSymbolScale(IEnumerable<SymbolInstance> symbols, double scale, bool scaleWires)
    {
        // The input is copied first, so a lazy sequence is evaluated once. Each symbol switches to
        // SizeMode.Single with the given scale.
        foreach (var symbol in symbols.ToList())
        {
            symbol.SymbolScale = scale;
            symbol.SizeMode = SymbolSizeMode.Single;
            if (!scaleWires) continue;
            // Only wires with two or more waypoints are adjusted, so Waypoints[0] and
            // Waypoints[^1] both exist. The symbol id is tested inside each pin lambda, so a wire
            // not attached to this symbol finds no pin and is left alone.
            foreach (var wire in _schematicData.Wires.Where(w => w.Waypoints.Count >= 2))
            {
                var from = symbol.Pins.FirstOrDefault(p => wire.FromSymbolId == symbol.Id && p.Id == wire.FromPinId);
                // The first waypoint is the From end and the last is the To end; each snaps to the
                // pin's absolute position under the new scale.
                if (from != null) wire.Waypoints[0] = symbol.AbsolutePinPosition(from);
                var to = symbol.Pins.FirstOrDefault(p => wire.ToSymbolId == symbol.Id && p.Id == wire.ToPinId);
                if (to != null) wire.Waypoints[^1] = symbol.AbsolutePinPosition(to);
            }
        }
        // Raised once after all symbols are updated.
        OnModified?.Invoke();
    }

    #endregion

    #region Wire Operations

    [RelayCommand]
    private void StartWire(Point2D startPoint)
    {
        // Begins a drawing with the start point as the first collected point; AddWireWaypoint and
        // EndWire extend it, CancelWire discards it.
        IsDrawingWire = true;
        WireStartPoint = startPoint;
        CurrentWirePoints = new List<Point2D> { startPoint };
    }

    [RelayCommand]
    private void AddWireWaypoint(Point2D point)
    {
        if (!IsDrawingWire) return;
        // Appends to the current list in place.
        CurrentWirePoints.Add(point);
    }

    [RelayCommand]
    private void EndWire(Point2D endPoint)
    {
        if (IsDrawingWire && WireStartPoint is not null)
        {
            // The copy matters: CurrentWirePoints is cleared after this block, which would
            // otherwise empty the new wire's waypoints.
            var wire = new WireConnection
            {
                Waypoints = new List<Point2D>(CurrentWirePoints),
                WireId = GenerateWireId()
            };
            // The end point is appended after the copy, so the wire runs start, any waypoints,
            // end.
            wire.Waypoints.Add(endPoint);

            // Endpoints are matched to pins before the wire is stored; only ids on the wire are
            // set, the pins' IsConnected flags are not touched.
            FindAndConnectPins(wire);
            _schematicData.Wires.Add(wire);
            Wires.Add(wire);
        }

        // Drawing state is reset whether or not a wire was built, so EndWire without a start point
        // acts like CancelWire.
        IsDrawingWire = false;
        WireStartPoint = null;
        CurrentWirePoints.Clear();
    }

    [RelayCommand]
    private void CancelWire()
    {
        IsDrawingWire = false;
        WireStartPoint = null;
        CurrentWirePoints.Clear();
    }

    #endregion

    #region Duplicate Operations

    [RelayCommand]
    private void DuplicateSelected()
    {
        SaveUndoState();

        // A selected symbol takes precedence; the wire branch runs only when no symbol is
        // selected. Either copy is offset by 20 in X and Y.
        if (SelectedSymbol is not null)
        {
            // The copy gets a fresh designator from its type's counter, a new CustomProperties
            // dictionary and newly built pins marked unconnected, so editing it leaves the
            // original untouched.
            var newSymbol = new SymbolInstance
            {
                Type = SelectedSymbol.Type,
                Position = new Point2D(SelectedSymbol.Position.X + 20, SelectedSymbol.Position.Y + 20),
                Rotation = SelectedSymbol.Rotation,
                Designator = GenerateDesignator(SelectedSymbol.Type),
                Value = SelectedSymbol.Value,
                Manufacturer = SelectedSymbol.Manufacturer,
                ShowManufacturer = SelectedSymbol.ShowManufacturer,
                BlockStyle = SelectedSymbol.BlockStyle,
                ConnectorStyle = SelectedSymbol.ConnectorStyle,
                RingTerminalStyle = SelectedSymbol.RingTerminalStyle,
                LabelOffset = SelectedSymbol.LabelOffset,
                ValueOffset = SelectedSymbol.ValueOffset,
                BodyFillColor = SelectedSymbol.BodyFillColor,
                BodyBorderColor = SelectedSymbol.BodyBorderColor,
                BodyBorderWidth = SelectedSymbol.BodyBorderWidth,
                FunctionLabel = SelectedSymbol.FunctionLabel,
                CustomText = SelectedSymbol.CustomText,
                LabelFontSize = SelectedSymbol.LabelFontSize,
                LabelFontFamily = SelectedSymbol.LabelFontFamily,
                LabelFontWeight = SelectedSymbol.LabelFontWeight,
                SymbolScale = SelectedSymbol.SymbolScale,
                IsFlipped = SelectedSymbol.IsFlipped,
                CustomProperties = new Dictionary<string, string>(SelectedSymbol.CustomProperties),
                Pins = SelectedSymbol.Pins.Select(p => new PinInstance
                {
                    Name = p.Name,
                    Number = p.Number,
                    Position = p.Position,
                    Orientation = p.Orientation,
                    ElectricalType = p.ElectricalType,
                    LabelOffset = p.LabelOffset,
                    IsConnected = false
                }).ToList()
            };

            _schematicData.Symbols.Add(newSymbol);
            Symbols.Add(newSymbol);
            SelectedSymbol = newSymbol;
        }
        else if (SelectedWire is not null)
        {
            // The copied wire gets no From/To symbol or pin ids, so it starts unattached; it takes
            // a new WireId and its labels are rebuilt as new WireLabel objects.
            var newWire = new WireConnection
            {
                Waypoints = SelectedWire.Waypoints.Select(wp => new Point2D(wp.X + 20, wp.Y + 20)).ToList(),
                WaypointRadii = new List<double>(SelectedWire.WaypointRadii),
                WireId = GenerateWireId(),
                Color = SelectedWire.Color,
                StripeColor = SelectedWire.StripeColor,
                StripePattern = SelectedWire.StripePattern,
                Gauge = SelectedWire.Gauge,
                Signal = SelectedWire.Signal,
                SignalType = SelectedWire.SignalType,
                Function = SelectedWire.Function,
                Notes = SelectedWire.Notes,
                CornerStyle = SelectedWire.CornerStyle,
                WireTypeId = SelectedWire.WireTypeId,
                Labels = SelectedWire.Labels.Select(l => new WireLabel
                {
                    Text = l.Text,
                    SegmentIndex = l.SegmentIndex,
                    PositionT = l.PositionT,
                    Offset = l.Offset,
                    FontSize = l.FontSize,
                    FontFamily = l.FontFamily,
                    FontWeight = l.FontWeight,
                    Rotation = l.Rotation,
                    IsVisible = l.IsVisible,
                    LabelType = l.LabelType,
                    DisplayMode = l.DisplayMode
                }).ToList()
            };

            _schematicData.Wires.Add(newWire);
            Wires.Add(newWire);
            SelectedWire = newWire;
            SelectedSymbol = null;
        }
    }

    #endregion

    #region Annotation and Dimension Operations

    [RelayCommand]
    private void AddTextAnnotation(Point2D position)
    {
        SaveUndoState();

        // Placed with placeholder text; Position is the top-left corner of the box that
        // FindAnnotationAtPosition and HitTestAll test against.
        var annotation = new TextAnnotation
        {
            Position = position,
            Text = "New Text"
        };

        _schematicData.TextAnnotations.Add(annotation);
        Annotations.Add(annotation);
    }

    /// <summary>
    /// Creates a SymbolInstance (draft) from component library data WITHOUT
    /// adding it to the schematic -- used by the placement flow so the
    /// symbol can ride the cursor before being committed to a click point.
    /// </summary>
    public SymbolInstance CreatePlacementDraft(SymbolType type, Guid? templateId)
    {
        // Unlike AddSymbol, the draft also takes the model's default font size, family and weight,
        // and gets no designator, so PlaceDraft generates one when it is placed.
        var draft = new SymbolInstance
        {
            Type = type,
            ShowManufacturer = _schematicData.DefaultShowManufacturer,
            PinStyle = _schematicData.DefaultPinStyle,
            BlockStyle = _schematicData.DefaultBlockStyle,
            ConnectorStyle = _schematicData.DefaultConnectorStyle,
            RingTerminalStyle = _schematicData.DefaultRingTerminalStyle,
            LabelFontSize = _schematicData.DefaultFontSize,
            LabelFontFamily = _schematicData.DefaultFontFamily,
            LabelFontWeight = _schematicData.DefaultFontWeight,
            TemplateId = templateId
        };
        SetupDefaultPins(draft);
        return draft;
    }

    /// <summary>
    /// Clones a draft symbol (created by CreatePlacementDraft/library placement)
    /// into a real placed symbol -- new Id, fresh designator, unconnected pins --
    /// at the given position.
    /// </summary>
    public SymbolInstance PlaceDraft(SymbolInstance draft, Point2D position)
    {
        SaveUndoState();

        // A JSON round trip gives a deep copy, so one draft can be placed many times without
        // placed symbols sharing pins or properties.
        var placed = System.Text.Json.JsonSerializer.Deserialize<SymbolInstance>(
            System.Text.Json.JsonSerializer.Serialize(draft))!;
        // Fresh ids for the symbol and every pin keep the copies distinct, since wires refer to
        // symbols and pins by id.
        placed.Id = Guid.NewGuid();
        placed.Position = position;
        // A designator typed into the draft is kept after trimming; a blank one is generated,
        // after the undo snapshot, so Undo rolls the counter back.
        placed.Designator = string.IsNullOrWhiteSpace(draft.Designator)
            ? GenerateDesignator(draft.Type)
            : draft.Designator.Trim();
        foreach (var pin in placed.Pins)
        {
            pin.Id = Guid.NewGuid();
            pin.IsConnected = false;
            pin.ConnectedWireId = null;
        }

        _schematicData.Symbols.Add(placed);
        Symbols.Add(placed);
        SelectedSymbol = placed;
        return placed;
    }

    public void AddTextAnnotationDirect(TextAnnotation annotation)
    {
        // Adds an already built annotation as one undoable step.
        SaveUndoState();
        _schematicData.TextAnnotations.Add(annotation);
        Annotations.Add(annotation);
    }

    public void AddSymbolDirect(SymbolInstance symbol)
    {
        // Adds a fully built symbol as it is, with one snapshot; unlike PlaceDraft, its ids,
        // designator and pins are not changed.
        SaveUndoState();
        _schematicData.Symbols.Add(symbol);
        Symbols.Add(symbol);
        SelectedSymbol = symbol;
    }

    public void AddDimension(Point2D start, Point2D end)
    {
        SaveUndoState();

        // Units are fixed when the dimension is created; changing DefaultUnits later does not
        // alter existing dimensions.
        var dimension = new DimensionAnnotation
        {
            Start = start,
            End = end,
            Units = DefaultUnits == "Inches" ? "in" : "mm"
        };

        _schematicData.Dimensions.Add(dimension);
        Dimensions.Add(dimension);
    }

    public void DeleteDimension(DimensionAnnotation dimension)
    {
        SaveUndoState();
        _schematicData.Dimensions.Remove(dimension);
        Dimensions.Remove(dimension);
    }

    #endregion

    #region Splice Operations

    [RelayCommand]
    private void AddSplice(Point2D position)
    {
        SaveUndoState();

        // The splice has no pins: wires attach to it by symbol id with a null pin id, and
        // WiresJoinedAt and FindSignalConflict treat every wire on it as joined.
        var splice = new SymbolInstance
        {
            Type = SymbolType.Splice,
            Position = position,
            Designator = GenerateDesignator(SymbolType.Splice),
            Pins = new List<PinInstance>()
        };

        _schematicData.Symbols.Add(splice);
        Symbols.Add(splice);
    }

    #endregion

    #region Designator Generation

    /// <summary>
    /// Each prefix has its own counter in the model, starting at 1: R1, R2 and so on. Types sharing
    /// a prefix share the count, so a Diode and then an LED give D1 and D2.
    /// </summary>
    public string GenerateDesignator(SymbolType type)
    {
        var prefix = GetDesignatorPrefix(type);

        if (!_schematicData.NextDesignatorNumbers.ContainsKey(prefix))
        {
            // First use of a prefix seeds its counter.
            _schematicData.NextDesignatorNumbers[prefix] = 1;
        }

        var number = _schematicData.NextDesignatorNumbers[prefix];
        // The counter advances before the designator is returned; deleting a symbol does not lower
        // it, only restoring an earlier snapshot does.
        _schematicData.NextDesignatorNumbers[prefix] = number + 1;

        return $"{prefix}{number}";
    }

    /// <summary>
    /// Unlisted types fall back to "X". "TP" is also the key GenerateTwistedPairDesignator uses, so
    /// test points and twisted pairs draw from one counter.
    /// </summary>
    private string GetDesignatorPrefix(SymbolType type) => type switch
    {
        SymbolType.Power => "PWR",
        SymbolType.Ground => "GND",
        SymbolType.Battery => "BAT",
        SymbolType.Resistor => "R",
        SymbolType.Capacitor => "C",
        SymbolType.Inductor => "L",
        SymbolType.Fuse => "F",
        SymbolType.Diode => "D",
        SymbolType.LED => "D",
        SymbolType.TransistorNPN => "Q",
        SymbolType.TransistorPNP => "Q",
        SymbolType.MOSFET => "Q",
        SymbolType.Switch => "SW",
        SymbolType.Relay => "K",
        SymbolType.Pushbutton => "BTN",
        SymbolType.Motor => "M",
        SymbolType.Solenoid => "SOL",
        SymbolType.Connector => "J",
        SymbolType.CustomBlock => "U",
        SymbolType.Splice => "SP",
        SymbolType.Junction => "JP",
        SymbolType.TestPoint => "TP",
        SymbolType.RingTerminal => "RT",
        SymbolType.LooseEnd => "LE",
        _ => "X"
    };

    /// <summary>
    /// Wire ids are persisted identity: labels, pins, schematic splices and
    /// exported docs reference them. WireIdentityPolicy guarantees
    /// uniqueness at the source so no call site juggles it.
    /// </summary>
    public string GenerateWireId() =>
        WireIdentityPolicy.NextNumber(Wires.Select(w => w.WireId));

    #endregion

    #region Pin Operations

    /// <summary>
    /// Chooses the pin layout for a new symbol: the template's pins when TemplateId resolves to a
    /// template with pins, a single pin named "1" at the origin when it does not, and otherwise the
    /// per-type defaults.
    /// </summary>
    private void SetupDefaultPins(SymbolInstance symbol)
    {
        // A set template id always takes this branch, even if the lookup fails; the per-type
        // defaults are not used then.
        if (symbol.TemplateId.HasValue)
        {
            var template = ConnectorLibraryService.Instance.GetSymbolTemplate(symbol.TemplateId.Value);
            if (template is not null && template.Pins.Count > 0)
            {
                // Only name, position and orientation come from each template pin; every
                // PinInstance is new, so symbols never share pin objects with the template.
                symbol.Pins = template.Pins.Select(tp => new PinInstance
                {
                    Name = tp.Name,
                    Position = tp.Position,
                    Orientation = tp.Orientation
                }).ToList();
                return;
            }
            // Template not found or without pins - a single default pin
            symbol.Pins = new List<PinInstance>
            {
                new() { Name = "1", Position = Point2D.Zero, Orientation = PinOrientation.Right },
            };
            return;
        }

        // GetDefaultPins builds a new list on every call, so symbols never share pin objects with
        // each other.
        var pins = GetDefaultPins(symbol.Type);
        symbol.Pins = pins;

        // Reposition custom block pins by orientation
        if (symbol.Type == SymbolType.CustomBlock || symbol.Type == SymbolType.Connector)
            symbol.RepositionCustomBlockPins();
    }

    /// <summary>
    /// The canonical default pin set per symbol type, centralized so placement,
    /// reset-to-default and restore all use the same layout.
    /// </summary>
    internal static List<PinInstance> GetDefaultPins(SymbolType type) => type switch
    {
        SymbolType.Resistor or SymbolType.Capacitor or SymbolType.Inductor or
        SymbolType.Fuse or SymbolType.Diode => new List<PinInstance>
        {
            new() { Name = "1", Position = new Point2D(-38, 0), Orientation = PinOrientation.Left },
            new() { Name = "2", Position = new Point2D(38, 0), Orientation = PinOrientation.Right }
        },
        SymbolType.TransistorNPN or SymbolType.TransistorPNP => new List<PinInstance>
        {
            new() { Name = "B", Position = new Point2D(-33, 0), Orientation = PinOrientation.Left },
            new() { Name = "C", Position = new Point2D(33, -15), Orientation = PinOrientation.Right },
            new() { Name = "E", Position = new Point2D(33, 15), Orientation = PinOrientation.Right }
        },
        SymbolType.Connector => Enumerable.Range(1, 4).Select(i => new PinInstance
        {
            Name = i.ToString(),
            Position = new Point2D(-30, -30 + (i - 1) * 20),
            Orientation = PinOrientation.Left
        }).ToList(),
        SymbolType.CustomBlock => new List<PinInstance>
        {
            new() { Name = "1", Position = Point2D.Zero, Orientation = PinOrientation.Left },
            new() { Name = "2", Position = Point2D.Zero, Orientation = PinOrientation.Left },
            new() { Name = "3", Position = Point2D.Zero, Orientation = PinOrientation.Right },
            new() { Name = "4", Position = Point2D.Zero, Orientation = PinOrientation.Right }
        },
        SymbolType.Power => new List<PinInstance>
        {
            new() { Name = "VCC", Position = new Point2D(0, 23), Orientation = PinOrientation.Bottom, ElectricalType = PinElectricalType.Power }
        },
        SymbolType.Ground => new List<PinInstance>
        {
            new() { Name = "GND", Position = new Point2D(0, -23), Orientation = PinOrientation.Top, ElectricalType = PinElectricalType.Ground }
        },
        SymbolType.RingTerminal => new List<PinInstance>
        {
            new() { Name = "1", Position = new Point2D(30, 0), Orientation = PinOrientation.Right }
        },
        SymbolType.LooseEnd => new List<PinInstance>
        {
            new() { Name = "1", Position = new Point2D(-14, 0), Orientation = PinOrientation.Left }
        },
        _ => new List<PinInstance>
        {
            new() { Name = "1", Position = new Point2D(-30, 0), Orientation = PinOrientation.Left },
            new() { Name = "2", Position = new Point2D(30, 0), Orientation = PinOrientation.Right }
        }
    };

    #endregion

    #region Wire-Pin Connection

    /// <summary>
    /// Attaches the wire's first and last waypoints to pins within 15 units. The break leaves only
    /// the inner pin loop, so scanning continues over later symbols and the last symbol in Symbols
    /// with a pin in range wins; within one symbol, the first pin in range is kept.
    /// </summary>
    private void FindAndConnectPins(WireConnection wire)
    {
        // A wire needs two waypoints to have distinct ends.
        if (wire.Waypoints.Count < 2) return;

        var startPoint = wire.Waypoints.First();
        var endPoint = wire.Waypoints.Last();

        foreach (var symbol in Symbols)
        {
            foreach (var pin in symbol.Pins)
            {
                var pinPos = symbol.AbsolutePinPosition(pin);

                // The test is strict: a pin exactly 15 units away does not connect.
                if (pinPos.DistanceTo(startPoint) < 15)
                {
                    wire.FromSymbolId = symbol.Id;
                    wire.FromPinId = pin.Id;
                    break;
                }
            }
        }

        // The end point is matched in a separate pass, so both ends may land on pins of the same
        // symbol.
        foreach (var symbol in Symbols)
        {
            foreach (var pin in symbol.Pins)
            {
                var pinPos = symbol.AbsolutePinPosition(pin);

                if (pinPos.DistanceTo(endPoint) < 15)
                {
                    wire.ToSymbolId = symbol.Id;
                    wire.ToPinId = pin.Id;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Find a pin at a given position (for real-time wire connection preview).
    /// Returns the closest pin within tolerance, or null if none found.
    /// </summary>
    public (SymbolInstance symbol, PinInstance pin)? FindPinAtPosition(Point2D position, double tolerance = 15)
    {
        (SymbolInstance symbol, PinInstance pin)? closest = null;
        // Starting at the tolerance means only pins strictly closer qualify; each closer pin then
        // tightens the bound, so the nearest one overall is returned.
        var closestDist = tolerance;

        foreach (var symbol in Symbols)
        {
            // Splices and junctions are skipped; FindSpliceAtPosition handles them by center
            // distance instead.
            if (symbol.Type == SymbolType.Splice || symbol.Type == SymbolType.Junction) continue;

            foreach (var pin in symbol.Pins)
            {
                var pinPos = symbol.AbsolutePinPosition(pin);
                var dist = pinPos.DistanceTo(position);
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closest = (symbol, pin);
                }
            }
        }

        return closest;
    }

    // ---- Net-name conflict detection ---------------------------------
    // Joining two nets whose names or symbols carry different signal
    // classes (a power rail meeting a ground rail) is flagged.

    private enum SignalClass { Unknown, Power, Ground }

    // Ground names; checked before power, so a name that matches both
    // classifies as ground.
    private static readonly Regex GroundSignalPattern = new(
        @"GND|GROUND|EARTH|CHASSIS|(?<![A-Z0-9])(B|BAT|BATT)-(?![A-Z0-9])",
        RegexOptions.Compiled);

    // Power names: voltage levels, "+" rails, battery positive, and
    // ignition / accessory feeds.
    private static readonly Regex PowerSignalPattern = new(
        @"(?<![0-9.])(12V|24V|5V|3\.3V|3V3)" +
        @"|\+(12|24|5)(?![0-9])" +
        @"|(?<![A-Z0-9])B\+" +
        @"|VBAT|BATT|PWR|POWER|IGNITION|ACCESSORY" +
        @"|(?<![A-Z])IGN(?![A-Z])|(?<![A-Z])ACC(?![A-Z])",
        RegexOptions.Compiled);

    private static SignalClass ClassifySignalText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return SignalClass.Unknown;
        // Trimming and upper-casing make both patterns case-insensitive: "gnd" and " Gnd " both
        // classify as ground.
        string normalized = text.Trim().ToUpperInvariant();
        // Ground is tested first, so "BATT-" is ground even though its "BATT" also matches the
        // power pattern.
        if (GroundSignalPattern.IsMatch(normalized)) return SignalClass.Ground;
        // The lookarounds keep partial matches out: "SIGNAL" contains IGN but has a letter before
        // it, and "112V" has a digit before "12V", so neither counts as power.
        if (PowerSignalPattern.IsMatch(normalized)) return SignalClass.Power;
        return SignalClass.Unknown;
    }

    /// <summary>
    /// Every place a wire carries classifiable signal text:
    /// SignalType (the discrete Power/Ground wire type) first, then
    /// Function (display label), Signal (canonical name), Label (legacy).
    /// </summary>
    private static IEnumerable<(SignalClass cls, string source)> ClassifyWireSignal(WireConnection w)
    {
        // SignalType is compared as a whole word, ignoring case, rather than by pattern and yields
        // at most one entry; each text field can add one more, so a wire may yield several
        // classes.
        if (string.Equals(w.SignalType, "Power", StringComparison.OrdinalIgnoreCase))
            yield return (SignalClass.Power, Named(w, w.SignalType));
        else if (string.Equals(w.SignalType, "Ground", StringComparison.OrdinalIgnoreCase))
            yield return (SignalClass.Ground, Named(w, w.SignalType));
        // Null or blank fields classify as Unknown and yield nothing, so text! is non-null
        // wherever it is used.
        foreach (var text in new[] { w.Function, w.Signal, w.Label })
        {
            var cls = ClassifySignalText(text);
            if (cls is not SignalClass.Unknown)
                yield return (cls, Named(w, text!));
        }
    }

    /// <summary>
    /// Power/ground check for a wire -- walks the net the wire joins and
    /// returns the conflict message, or null.
    /// </summary>
    public string? FindSignalConflict(WireConnection startWire) =>
        FindSignalConflict(startWire, out _);

    /// <summary>
    /// All wires joined at one pin-or-splice endpoint (excluding the
    /// wire being placed/edited), with splice endpoints treated as permanent
    /// junctions.
    /// </summary>
    private List<WireConnection> WiresJoinedAt(Guid? symbolId, Guid? pinId, Guid without)
    {
        // Breadth-first walk from one wire end. At a splice or junction every wire on the symbol
        // joins; at any other symbol only wires on the same pin do. Each found wire's two ends are
        // queued, so the walk follows chains of wires sharing pins or splices but never crosses a
        // component from one pin to another.
        var result = new List<WireConnection>();
        // An unattached end joins nothing.
        if (symbolId is null) return result;
        // The excluded wire is never reported; every wire is visited once.
        var visited = new HashSet<Guid> { without };
        var queue = new Queue<(Guid? endSymbol, Guid? endPin)>();
        queue.Enqueue((symbolId, pinId));
        while (queue.Count > 0)
        {
            var (endSymbol, endPin) = queue.Dequeue();
            // Ends with no symbol, or naming a symbol not in Symbols, stop the walk there.
            if (endSymbol is null) continue;
            var sym = Symbols.FirstOrDefault(s => s.Id == endSymbol);
            if (sym is null) continue;
            // sensed marks ends where the pin does not matter.
            bool sensed = sym.Type is SymbolType.Splice or SymbolType.Junction;

            var candidates = Wires.Where(w => !visited.Contains(w.Id));
            foreach (var w in candidates)
            {
                // At an ordinary symbol an end with no pin id matches nothing. Example: wires A
                // and B on pin P1 of J1 and wire C on P2: the walk from A's end at P1 finds B but
                // not C.
                bool involves = sensed
                    ? w.FromSymbolId == endSymbol || w.ToSymbolId == endSymbol
                    : endPin is not null && (
                        (w.FromSymbolId == endSymbol && w.FromPinId == endPin) ||
                        (w.ToSymbolId == endSymbol && w.ToPinId == endPin));
                if (!involves) continue;
                // Marking a wire as visited when it is found keeps it reported once, even though
                // the end just processed is queued again and rescanned.
                visited.Add(w.Id);
                result.Add(w);
                queue.Enqueue((w.FromSymbolId, w.FromPinId));
                queue.Enqueue((w.ToSymbolId, w.ToPinId));
            }
        }
        return result;
    }

    /// <summary>Normalized signal name: trimmed, never null.</summary>
    private static string SignalName(string? text) => (text ?? string.Empty).Trim();

    /// <summary>Quoted name for messages, followed by the WireId when it has one.</summary>
    private static string Named(WireConnection w, string name) =>
        string.IsNullOrEmpty(w.WireId) ? $"\"{name}\"" : $"\"{name}\" (wire {w.WireId})";

    /// <summary>
    /// True when no wire joined at this wire's endpoints carries a
    /// function name (also when there are no such wires).
    /// </summary>
    public bool JoinsUnnamedNet(WireConnection wire)
    {
        // Both ends are walked separately with this wire excluded; a neighbor reachable from both
        // ends is simply checked twice.
        var neighbors = WiresJoinedAt(wire.FromSymbolId, wire.FromPinId, wire.Id)
            .Concat(WiresJoinedAt(wire.ToSymbolId, wire.ToPinId, wire.Id));
        // Names are trimmed, so whitespace-only Function values count as unnamed; All over an
        // empty sequence is true.
        return neighbors.All(w => SignalName(w.Function).Length == 0);
    }

    /// <summary>
    /// Returns a message when this wire and the wires it joins carry
    /// different names (compared case-insensitively) in Function or
    /// Signal, or null when they agree.
    /// </summary>
    public string? FindSignalNameMismatch(WireConnection wire)
    {
        // Walks each end with this wire excluded; the wire itself is appended after both nets
        // below.
        var fromNet = WiresJoinedAt(wire.FromSymbolId, wire.FromPinId, wire.Id);
        var toNet = WiresJoinedAt(wire.ToSymbolId, wire.ToPinId, wire.Id);
        // Function is checked before Signal; the first field holding two distinct names decides
        // the message.
        Func<WireConnection, string?>[] fields = [w => w.Function, w => w.Signal];

        foreach (var field in fields)
        {
            // GroupBy keeps groups in first-seen order with case-insensitive keys, so "IGN" and
            // "ign" count as one name. Names from the from-side net come first, then the to-side
            // net, then this wire.
            var touching = fromNet.Concat(toNet).Append(wire)
                .Where(w => SignalName(field(w)).Length > 0)
                .GroupBy(w => SignalName(field(w)), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
            // Example: Function "IGN" on wire W3 and "ACC" on W7 produce "IGN" (wire W3) and "ACC"
            // (wire W7) would be joined; with more than two names only the first two are reported.
            if (touching.Count > 1)
            {
                var left = touching[0];
                var right = touching[1];
                return $"{Named(left, SignalName(field(left)))} and " +
                       $"{Named(right, SignalName(field(right)))} would be joined";
            }
        }
        return null;
    }

    /// <summary>
    /// Whole-schematic scan for nets joining differing signal names, for the
    /// committing pass -- catches pre-existing mismatches the per-wire check
    /// misses. Returns (message, wires) per mismatched net.
    /// </summary>
    public List<(string message, List<WireConnection> wires)> FindAllSignalNameMismatches()
    {
        var result = new List<(string, List<WireConnection>)>();
        var visited = new HashSet<Guid>();
        foreach (var wire in Wires)
        {
            // Wires already reached as part of an earlier net are skipped, so each net is reported
            // at most once.
            if (!visited.Add(wire.Id)) continue;
            // Both walks and the Append can report the same wire, so GroupBy on Id keeps one copy
            // of each.
            var net = WiresJoinedAt(wire.FromSymbolId, wire.FromPinId, Guid.Empty)
                .Concat(WiresJoinedAt(wire.ToSymbolId, wire.ToPinId, Guid.Empty))
                .Append(wire)
                .GroupBy(w => w.Id)
                .Select(g => g.First())
                .ToList();
            foreach (var w in net) visited.Add(w.Id);
            Func<WireConnection, string?>[] fields = [w => w.Function, w => w.Signal];
            foreach (var field in fields)
            {
                var names = net
                    .Where(w => SignalName(field(w)).Length > 0)
                    .GroupBy(w => SignalName(field(w)), StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();
                // Unlike the per-wire check, every distinct name is listed, joined by commas, and
                // the whole net is returned as the affected wires.
                if (names.Count > 1)
                {
                    result.Add((
                        string.Join(", ", names.Select(w => Named(w, SignalName(field(w))))) + " are joined",
                        net));
                    // One message per net: Signal is not checked once Function has already
                    // mismatched.
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Whole-schematic scan for power/ground joins, for the committing
    /// pass -- connections can arise with no single wire-placement event
    /// to hang the per-wire check on, so the commit walks every net.
    /// Returns (message, conflicting wires) pairs, one per conflict found.
    /// </summary>
    public List<(string message, List<WireConnection> wires)> FindAllSignalConflicts()
    {
        var result = new List<(string, List<WireConnection>)>();
        var visitedWires = new HashSet<Guid>();
        foreach (var wire in Wires)
        {
            // Each net is walked once: the walk's visited set is merged in, so later wires of the
            // same net are skipped.
            if (visitedWires.Contains(wire.Id)) continue;
            // The private overload walks the whole net even after both kinds of evidence are
            // found, so net holds every wire of it.
            var conflict = FindSignalConflict(wire, out var net);
            visitedWires.UnionWith(net);
            // The conflicting wires returned are all wires of the net, in Wires order.
            if (conflict is not null)
                result.Add((conflict, Wires.Where(w => net.Contains(w.Id)).ToList()));
        }
        return result;
    }

    /// <summary>
    /// Whether the wire endpoint at pinId is a battery's positive terminal,
    /// which makes the battery power evidence for its net. Negative
    /// terminal names are ruled out first.
    /// </summary>
    private static bool IsPositiveBatteryPin(SymbolInstance symbol, Guid? pinId)
    {
        // A null or unknown pin id cannot be identified, so it is not treated as positive.
        var pin = symbol.Pins.FirstOrDefault(p => p.Id == pinId);
        if (pin is null) return false;
        var name = pin.Name.Trim().ToUpperInvariant();
        // Checks run in priority order: explicit negative names, explicit positive names, the
        // pin's ElectricalType, then the two-pin layout. A pin named "B-" but typed Power is
        // therefore still negative, and on a battery with pins "1" and "2" only pin "1" counts as
        // positive.
        if (name is "NEG" or "NEGATIVE" or "B-" or "BAT-" or "BATT-" or "-" or "−") return false;
        if (name is "+" or "POS" or "POSITIVE" or "B+" or "BAT+" or "BATT+") return true;
        if (pin.ElectricalType == PinElectricalType.Ground) return false;
        if (pin.ElectricalType == PinElectricalType.Power) return true;
        // canonical two-pin battery: pin 1 is the positive terminal
        return symbol.Pins.Count == 2 && name == "1" &&
               symbol.Pins.Any(p => p.Name == "2");
    }

    /// <summary>
    /// Walks the net this wire belongs to (through fuses and splices) and
    /// returns a message when it carries both power and ground evidence,
    /// naming the source of each; otherwise null. net receives the ids of
    /// the wires that were swept.
    /// </summary>
    private string? FindSignalConflict(WireConnection startWire, out System.Collections.Generic.HashSet<Guid> net)
    {
        // The first source found for each class is kept through ??=, so the message names the
        // earliest evidence in walk order.
        string? powerEvidence = null;
        string? groundEvidence = null;

        var visited = new HashSet<Guid> { startWire.Id };
        // net is the visited set itself, so it grows during the walk and holds every wire reached
        // when the method returns.
        net = visited;
        var queue = new Queue<WireConnection>();
        queue.Enqueue(startWire);
        // the starting wire's own names count as evidence
        foreach (var (cls, source) in ClassifyWireSignal(startWire))
        {
            if (cls == SignalClass.Power) powerEvidence ??= source;
            else if (cls == SignalClass.Ground) groundEvidence ??= source;
        }

        while (queue.Count > 0)
        {
            var w = queue.Dequeue();
            // Both ends of each wire are examined; the start wire's ends are handled the same way
            // when it is dequeued first.
            foreach (var (symbolId, pinId) in new[] { (w.FromSymbolId, w.FromPinId), (w.ToSymbolId, w.ToPinId) })
            {
                if (symbolId is null) continue;
                var symbol = Symbols.FirstOrDefault(s => s.Id == symbolId);
                if (symbol is null) continue;

                // Ground evidence comes from the symbol type alone; power comes from a Power
                // symbol, or from a battery only when this wire lands on its positive terminal, so
                // a wire on a battery's negative pin adds no power evidence.
                if (symbol.Type == SymbolType.Ground)
                    groundEvidence ??= $"ground symbol {symbol.Designator}";
                else if (symbol.Type == SymbolType.Power ||
                         (symbol.Type == SymbolType.Battery && IsPositiveBatteryPin(symbol, pinId)))
                    powerEvidence ??= $"power symbol {symbol.Designator}";

                // Current flows THROUGH a fuse and a splice, so every wire
                // on them belongs to the same net.
                bool passThrough = symbol.Type is SymbolType.Fuse or SymbolType.Splice
                    or SymbolType.Junction;
                // Splices and junctions contribute their FunctionLabel as evidence. Fuses pass
                // current through, but their pin names are not classified, because the branch
                // below requires a non-pass-through symbol.
                if (symbol.Type is SymbolType.Splice or SymbolType.Junction)
                {
                    var sym = symbol.FunctionLabel;
                    var cls = ClassifySignalText(sym);
                    var src = $"\"{sym}\" (splice {symbol.Designator})";
                    if (cls == SignalClass.Power) powerEvidence ??= src;
                    else if (cls == SignalClass.Ground) groundEvidence ??= src;
                }
                else if (!passThrough && pinId is not null)
                {
                    // At an ordinary component the pin name itself is evidence, such as a
                    // connector pin named "GND".
                    var pin = symbol.Pins.FirstOrDefault(p => p.Id == pinId);
                    if (pin is not null)
                    {
                        var cls = ClassifySignalText(pin.Name);
                        var src = $"\"{pin.Name}\" (pin {symbol.Designator}:{pin.Number})";
                        if (cls == SignalClass.Power) powerEvidence ??= src;
                        else if (cls == SignalClass.Ground) groundEvidence ??= src;
                    }
                }

                var pass = symbolId.Value;
                // At pass-through symbols every wire on the symbol joins the net; elsewhere only
                // wires on the same pin do, so the walk stops at components such as a resistor.
                // ToList fixes the neighbor set before visited is updated inside the loop.
                foreach (var neighbor in Wires.Where(nw => !visited.Contains(nw.Id) &&
                    (passThrough
                        ? nw.FromSymbolId == pass || nw.ToSymbolId == pass
                        : pinId is not null &&
                          ((nw.FromSymbolId == pass && nw.FromPinId == pinId) ||
                           (nw.ToSymbolId == pass && nw.ToPinId == pinId)))).ToList())
                {
                    // Each neighbor's own names are classified when it is first reached, then it
                    // is queued so its far end is explored.
                    visited.Add(neighbor.Id);
                    foreach (var (cls, source) in ClassifyWireSignal(neighbor))
                    {
                        if (cls == SignalClass.Power) powerEvidence ??= source;
                        else if (cls == SignalClass.Ground) groundEvidence ??= source;
                    }
                    queue.Enqueue(neighbor);
                }
            }
        }

        // Example: a wire with Function "+12V" and WireId W1 running through fuse F1 to a wire
        // ending on ground symbol GND1 gives "+12V" (wire W1) and ground symbol GND1 are
        // electrically joined.
        return powerEvidence is not null && groundEvidence is not null
            ? $"{powerEvidence} and {groundEvidence} are electrically joined"
            : null;
    }

    /// <summary>
    /// Find a splice at a given position.
    /// </summary>
    public SymbolInstance? FindSpliceAtPosition(Point2D position, double tolerance = 25)
    {
        // Splice and junction symbols are searched first, in Symbols order, and the first whose
        // center is strictly within tolerance is returned.
        foreach (var symbol in Symbols)
        {
            if (symbol.Type == SymbolType.Splice || symbol.Type == SymbolType.Junction)
            {
                var dist = symbol.Position.DistanceTo(position);
                if (dist < tolerance)
                {
                    return symbol;
                }
            }
        }

        // A legacy SchematicSplice in range is converted into a splice symbol on the spot, so this
        // lookup can change the model. ToList guards the loop, since conversion removes the item
        // from Splices.
        foreach (var splice in Splices.ToList())
        {
            var dist = splice.Position.DistanceTo(position);
            if (dist < tolerance)
            {
                return ConvertSpliceToSymbol(splice);
            }
        }

        return null;
    }

    /// <summary>
    /// Convert an old SchematicSplice to a SymbolInstance splice.
    /// </summary>
    public SymbolInstance ConvertSpliceToSymbol(SchematicSplice splice)
    {
        // The legacy Name becomes the designator when present; otherwise a new SP designator is
        // generated.
        var symbol = new SymbolInstance
        {
            Type = SymbolType.Splice,
            Position = splice.Position,
            Designator = !string.IsNullOrEmpty(splice.Name) ? splice.Name : GenerateDesignator(SymbolType.Splice),
            Pins = new List<PinInstance>()
        };
        // The symbol is added before the legacy splice is removed, and no undo snapshot is taken
        // here.
        _schematicData.Symbols.Add(symbol);
        Symbols.Add(symbol);
        _schematicData.Splices.Remove(splice);
        Splices.Remove(splice);
        return symbol;
    }

    /// <summary>
    /// Check if a specific pin on a symbol is already connected to any wire.
    /// </summary>
    public bool IsPinConnected(Guid symbolId, Guid pinId)
    {
        // Answers from the wires' endpoint ids rather than from the pin's IsConnected flag.
        return Wires.Any(w =>
            (w.FromSymbolId == symbolId && w.FromPinId == pinId) ||
            (w.ToSymbolId == symbolId && w.ToPinId == pinId));
    }

    #endregion

    #region Wire Segment Editing

    /// <summary>
    /// Returns the closest wire segment and its index (start waypoint index) within tolerance,
    /// or null if no segment is close enough. Callers insert a new waypoint at
    /// segmentIndex+1 to split that segment.
    /// </summary>
    public (WireConnection wire, int segmentIndex)? HitTestWireWithSegment(Point2D position, double tolerance = 10)
    {
        (WireConnection wire, int segmentIndex)? closest = null;
        // As in FindPinAtPosition, the bound starts at the tolerance and shrinks, so the nearest
        // segment across all wires wins and a segment exactly at the tolerance is not hit.
        var closestDist = tolerance;

        foreach (var wire in Wires)
        {
            // Segment i runs from waypoint i to i+1; a wire with fewer than two waypoints has no
            // segments.
            for (int i = 0; i < wire.Waypoints.Count - 1; i++)
            {
                var p1 = wire.Waypoints[i];
                var p2 = wire.Waypoints[i + 1];
                var d = DistanceToLineSegment(position, p1, p2);
                if (d < closestDist)
                {
                    closestDist = d;
                    closest = (wire, i);
                }
            }
        }

        return closest;
    }

    /// <summary>
    /// Returns the index of the segment under <paramref name="position"/> for
    /// an already-known wire (used by the wire-body drag, which has the wire
    /// but needs the segment index). <c>null</c> when the point is too far
    /// from every segment.
    /// </summary>
    public int? HitTestSegmentOnWire(WireConnection wire, Point2D position, double tolerance = 24)
    {
        // Checks only the given wire, with a wider default tolerance of 24.
        int? best = null;
        var bestDist = tolerance;
        for (int i = 0; i < wire.Waypoints.Count - 1; i++)
        {
            var d = DistanceToLineSegment(position, wire.Waypoints[i], wire.Waypoints[i + 1]);
            if (d < bestDist) { bestDist = d; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Create a splice on a wire at the given position.
    /// Splits the wire into two wires at the splice point; each original
    /// waypoint goes to exactly one of the two new wires.
    /// </summary>
    public SymbolInstance CreateSpliceOnWire(Guid wireId, Point2D splicePoint, int segmentIndex)
    {
        // The snapshot comes first, so one Undo restores the original wire and removes the splice.
        SaveUndoState();

        var wireIndex = _schematicData.Wires.FindIndex(w => w.Id == wireId);
        // An unknown wire id returns null, so callers must check the result.
        if (wireIndex < 0) return null!;

        var wire = _schematicData.Wires[wireIndex];

        // Snap splice point to lie exactly on the segment axis so the wire
        // ends up geometrically straight even if the pointer wasn't on it.
        if (segmentIndex < wire.Waypoints.Count - 1)
        {
            var p1 = wire.Waypoints[segmentIndex];
            var p2 = wire.Waypoints[segmentIndex + 1];

            // Only segments within 1 unit of horizontal or vertical are snapped; diagonal segments
            // keep the pointer position. Example: p1 (0, 100), p2 (200, 100.4) and a pointer at
            // (250, 90) give (200, 100), with Y taken from p1 and X clamped into 0..200.
            if (Math.Abs(p1.Y - p2.Y) < 1.0)
            {
                // Horizontal segment - snap Y to endpoint Y, clamp X within segment range.
                splicePoint = new Point2D(Math.Max(Math.Min(p1.X, p2.X), Math.Min(splicePoint.X, Math.Max(p1.X, p2.X))), p1.Y);
            }
            else if (Math.Abs(p1.X - p2.X) < 1.0)
            {
                // Vertical segment - snap X to endpoint X, clamp Y within segment range.
                splicePoint = new Point2D(p1.X, Math.Max(Math.Min(p1.Y, p2.Y), Math.Min(splicePoint.Y, Math.Max(p1.Y, p2.Y))));
            }
        }

        // Splice symbols are created without pins; both halves attach to it by symbol id alone.
        var splice = new SymbolInstance
        {
            Type = SymbolType.Splice,
            Position = splicePoint,
            Designator = GenerateDesignator(SymbolType.Splice),
            Pins = new List<PinInstance>()
        };
        _schematicData.Symbols.Add(splice);
        Symbols.Add(splice);

        // Segment 1: everything up to and including segIndex, then splice point.
        var waypoints1 = new List<Point2D>();
        // Example: waypoints [A, B, C, D] split on segment 1 (B to C) give [A, B, S] and [S, C,
        // D], where S is the splice point.
        for (int i = 0; i <= segmentIndex; i++)
            waypoints1.Add(wire.Waypoints[i]);
        waypoints1.Add(splicePoint);

        // Segment 2: starts at the splice point, then everything after segIndex.
        var waypoints2 = new List<Point2D>();
        waypoints2.Add(splicePoint);
        for (int i = segmentIndex + 1; i < wire.Waypoints.Count; i++)
            waypoints2.Add(wire.Waypoints[i]);

        // The splice-side ends attach to the new splice symbol, with no pin.
        var wire1 = new WireConnection
        {
            FromSymbolId = wire.FromSymbolId,
            FromPinId = wire.FromPinId,
            FromSpliceId = wire.FromSpliceId,
            ToSymbolId = splice.Id,
            ToPinId = null,
            Waypoints = waypoints1,
            WireId = WireIdentityPolicy.Unique(wire.WireId + "-1", Wires.Select(w => w.WireId)),
            Color = wire.Color,
            StripeColor = wire.StripeColor,
            StripePattern = wire.StripePattern,
            Gauge = wire.Gauge,
            Signal = wire.Signal,
            SignalType = wire.SignalType,
            Function = wire.Function,
            CornerStyle = wire.CornerStyle,
            WireTypeId = wire.WireTypeId,
        };
        // The far ends keep the original's symbol, pin and splice ids. The requested names are the
        // original WireId plus "-1" and "-2", such as W5-1 and W5-2, made unique against the
        // current ids, which still include the original.
        var wire2 = new WireConnection
        {
            FromSymbolId = splice.Id,
            FromPinId = null,
            ToSymbolId = wire.ToSymbolId,
            ToPinId = wire.ToPinId,
            ToSpliceId = wire.ToSpliceId,
            Waypoints = waypoints2,
            WireId = WireIdentityPolicy.Unique(wire.WireId + "-2", Wires.Select(w => w.WireId)),
            Color = wire.Color,
            StripeColor = wire.StripeColor,
            StripePattern = wire.StripePattern,
            Gauge = wire.Gauge,
            Signal = wire.Signal,
            SignalType = wire.SignalType,
            Function = wire.Function,
            CornerStyle = wire.CornerStyle,
            WireTypeId = wire.WireTypeId,
        };

        // The original is removed by index from the model and by reference from the mirror, then
        // both halves are added to each.
        _schematicData.Wires.RemoveAt(wireIndex);
        Wires.Remove(wire);
        _schematicData.Wires.Add(wire1);
        _schematicData.Wires.Add(wire2);
        Wires.Add(wire1);
        Wires.Add(wire2);

        return splice;
    }

    /// <summary>
    /// Delete a splice and rejoin the wires it connects.
    /// </summary>
    private void DeleteSpliceAndRejoinWires(SymbolInstance splice)
    {
        // Exactly two attached wires are merged back into one; any other count deletes every
        // attached wire along with the splice.
        var connectedWires = Wires.Where(w => w.FromSymbolId == splice.Id || w.ToSymbolId == splice.Id).ToList();

        if (connectedWires.Count == 2)
        {
            var w1 = connectedWires[0];
            var w2 = connectedWires[1];

            var mergedWaypoints = new List<Point2D>();
            Guid? mergedFrom = null, mergedFromPin = null, mergedFromSpliceId = null;
            Guid? mergedTo = null, mergedToPin = null, mergedToSpliceId = null;

            // w1 is oriented so the splice is at its end: if the splice is on its From side its
            // waypoints are reversed. Its last point, the splice point, is dropped; Math.Max keeps
            // at least one point of a one-point wire.
            if (w1.ToSymbolId == splice.Id)
            {
                mergedWaypoints.AddRange(w1.Waypoints.Take(Math.Max(1, w1.Waypoints.Count - 1)));
                mergedFrom = w1.FromSymbolId;
                mergedFromPin = w1.FromPinId;
                mergedFromSpliceId = w1.FromSpliceId;
            }
            else
            {
                var reversed = new List<Point2D>(w1.Waypoints);
                reversed.Reverse();
                mergedWaypoints.AddRange(reversed.Take(Math.Max(1, reversed.Count - 1)));
                mergedFrom = w1.ToSymbolId;
                mergedFromPin = w1.ToPinId;
                mergedFromSpliceId = w1.ToSpliceId;
            }

            // w2 is oriented so the splice is at its start, and its first point is skipped.
            // Example: [A, B, S] and [S, C, D] merge into [A, B, C, D], reversing
            // CreateSpliceOnWire's split.
            if (w2.FromSymbolId == splice.Id)
            {
                mergedWaypoints.AddRange(w2.Waypoints.Skip(1));
                mergedTo = w2.ToSymbolId;
                mergedToPin = w2.ToPinId;
                mergedToSpliceId = w2.ToSpliceId;
            }
            else
            {
                var reversed = new List<Point2D>(w2.Waypoints);
                reversed.Reverse();
                mergedWaypoints.AddRange(reversed.Skip(1));
                mergedTo = w2.FromSymbolId;
                mergedToPin = w2.FromPinId;
                mergedToSpliceId = w2.FromSpliceId;
            }

            // The merged wire takes w1's style and signal fields. Its WireId removes every "-1"
            // and "-2" from w1's name, so W5-1 asks for W5, made unique against all wires other
            // than the two halves.
            var merged = new WireConnection
            {
                FromSymbolId = mergedFrom,
                FromPinId = mergedFromPin,
                FromSpliceId = mergedFromSpliceId,
                ToSymbolId = mergedTo,
                ToPinId = mergedToPin,
                ToSpliceId = mergedToSpliceId,
                Waypoints = mergedWaypoints,
                WireId = WireIdentityPolicy.Unique(w1.WireId.Replace("-1", "").Replace("-2", ""), Wires.Where(w => w.Id != w1.Id && w.Id != w2.Id).Select(w => w.WireId)),
                Color = w1.Color,
                StripeColor = w1.StripeColor,
                StripePattern = w1.StripePattern,
                Gauge = w1.Gauge,
                Signal = w1.Signal,
                SignalType = w1.SignalType,
                Function = w1.Function,
                CornerStyle = w1.CornerStyle,
                WireTypeId = w1.WireTypeId,
            };

            // The halves are removed and their pins cleared before the merged wire is added; the
            // outer pins are then marked as connected to the merged wire.
            foreach (var w in connectedWires)
            {
                DisconnectWirePins(w);
                _schematicData.Wires.Remove(w);
                Wires.Remove(w);
            }

            _schematicData.Wires.Add(merged);
            Wires.Add(merged);

            // Update pin connection data for newly joined endpoints
            if (merged.FromSymbolId is not null && merged.FromPinId is not null)
            {
                var sym = Symbols.FirstOrDefault(s => s.Id == merged.FromSymbolId.Value);
                var pin = sym?.Pins.FirstOrDefault(p => p.Id == merged.FromPinId.Value);
                if (pin is not null) { pin.IsConnected = true; pin.ConnectedWireId = merged.Id; }
            }
            if (merged.ToSymbolId is not null && merged.ToPinId is not null)
            {
                var sym = Symbols.FirstOrDefault(s => s.Id == merged.ToSymbolId.Value);
                var pin = sym?.Pins.FirstOrDefault(p => p.Id == merged.ToPinId.Value);
                if (pin is not null) { pin.IsConnected = true; pin.ConnectedWireId = merged.Id; }
            }
        }
        else
        {
            foreach (var w in connectedWires)
            {
                DisconnectWirePins(w);
                _schematicData.Wires.Remove(w);
                Wires.Remove(w);
            }
        }

        _schematicData.Symbols.Remove(splice);
        Symbols.Remove(splice);
    }

    /// <summary>
    /// Creates a wire between explicitly given endpoints as one undoable step and marks each named
    /// pin as connected to it. The waypoints list is stored as given, not copied.
    /// </summary>
    public WireConnection CreateWireWithConnections(Guid? fromSymbolId, Guid? fromPinId,
        Guid? toSymbolId, Guid? toPinId, List<Point2D> waypoints)
    {
        SaveUndoState();

        var wire = new WireConnection
        {
            FromSymbolId = fromSymbolId,
            FromPinId = fromPinId,
            ToSymbolId = toSymbolId,
            ToPinId = toPinId,
            Waypoints = waypoints,
            WireId = GenerateWireId()
        };

        _schematicData.Wires.Add(wire);
        Wires.Add(wire);

        // A pin is marked only when both its symbol and pin ids are given and resolve;
        // ConnectedWireId holds one wire, the one attached most recently.
        if (fromSymbolId.HasValue && fromPinId.HasValue)
        {
            var symbol = Symbols.FirstOrDefault(s => s.Id == fromSymbolId.Value);
            var pin = symbol?.Pins.FirstOrDefault(p => p.Id == fromPinId.Value);
            if (pin is not null)
            {
                pin.IsConnected = true;
                pin.ConnectedWireId = wire.Id;
            }
        }
        if (toSymbolId.HasValue && toPinId.HasValue)
        {
            var symbol = Symbols.FirstOrDefault(s => s.Id == toSymbolId.Value);
            var pin = symbol?.Pins.FirstOrDefault(p => p.Id == toPinId.Value);
            if (pin is not null)
            {
                pin.IsConnected = true;
                pin.ConnectedWireId = wire.Id;
            }
        }

        return wire;
    }

    /// <summary>
    /// Clears IsConnected and ConnectedWireId on the pins at the wire's ends; an end without both
    /// ids, or whose symbol or pin is gone, is skipped.
    /// </summary>
    private void DisconnectWirePins(WireConnection wire)
    {
        if (wire.FromSymbolId is not null && wire.FromPinId is not null)
        {
            var symbol = Symbols.FirstOrDefault(s => s.Id == wire.FromSymbolId.Value);
            var pin = symbol?.Pins.FirstOrDefault(p => p.Id == wire.FromPinId.Value);
            if (pin is not null) { pin.IsConnected = false; pin.ConnectedWireId = null; }
        }
        if (wire.ToSymbolId is not null && wire.ToPinId is not null)
        {
            var symbol = Symbols.FirstOrDefault(s => s.Id == wire.ToSymbolId.Value);
            var pin = symbol?.Pins.FirstOrDefault(p => p.Id == wire.ToPinId.Value);
            if (pin is not null) { pin.IsConnected = false; pin.ConnectedWireId = null; }
        }
    }

    public void DeleteWaypoint(Guid wireId, int waypointIndex)
    {
        var wire = Wires.FirstOrDefault(w => w.Id == wireId);
        // Only interior waypoints can go, and only while the wire has more than two: with four
        // waypoints, indices 1 and 2 are removable and the end points stay.
        if (wire is null || wire.Waypoints.Count <= 2) return;
        if (waypointIndex <= 0 || waypointIndex >= wire.Waypoints.Count - 1) return;

        wire.Waypoints.RemoveAt(waypointIndex);
    }

    /// <summary>
    /// Makes the specified segment of a wire horizontal by setting its second
    /// endpoint's Y coordinate to match the first endpoint. When that endpoint
    /// is the wire's end, the attached symbol is moved along with it.
    /// </summary>
    public void MakeSegmentHorizontal(Guid wireId, int segmentIndex)
    {
        // The snapshot is taken before anything moves, so one Undo also restores a symbol moved
        // below.
        SaveUndoState();

        var wire = Wires.FirstOrDefault(w => w.Id == wireId);
        if (wire is null || segmentIndex < 0 || segmentIndex >= wire.Waypoints.Count - 1) return;

        var p1 = wire.Waypoints[segmentIndex];
        // Example: p1 (0, 100) and p2 (50, 130) give deltaY = -30; p2 becomes (50, 100), and if it
        // is the wire's last point, the To symbol moves up by 30.
        var p2 = wire.Waypoints[segmentIndex + 1];

        // Compute delta to move attached symbol by same amount
        var deltaY = p1.Y - p2.Y;

        // Set the end point's Y to match the start point's Y (make it horizontal)
        wire.Waypoints[segmentIndex + 1] = new Point2D(p2.X, p1.Y);

        // If this is the end of the wire, also move the attached symbol
        if (segmentIndex + 1 == wire.Waypoints.Count - 1)
        {
            if (wire.ToSymbolId.HasValue)
            {
                // This wire is excluded because its end was already placed; the symbol's other
                // wires are updated by MoveSymbolAndConnectedWires.
                MoveSymbolAndConnectedWires(wire.ToSymbolId.Value, 0, deltaY, wire.Id);
            }
        }
    }

    /// <summary>
    /// Makes the specified segment of a wire vertical by setting its X coordinate to match the first endpoint.
    /// Like MakeSegmentHorizontal, this also moves an attached symbol at the wire's end.
    /// </summary>
    public void MakeSegmentVertical(Guid wireId, int segmentIndex)
    {
        SaveUndoState();

        var wire = Wires.FirstOrDefault(w => w.Id == wireId);
        if (wire is null || segmentIndex < 0 || segmentIndex >= wire.Waypoints.Count - 1) return;

        var p1 = wire.Waypoints[segmentIndex];
        var p2 = wire.Waypoints[segmentIndex + 1];

        // Example: p1 (40, 0) and p2 (55, 80) give deltaX = -15; p2 becomes (40, 80), and an
        // attached To symbol shifts 15 to the left.
        var deltaX = p1.X - p2.X;

        // Set the end point's X to match the start point's X (make it vertical)
        wire.Waypoints[segmentIndex + 1] = new Point2D(p1.X, p2.Y);

        // If this is the end of the wire, also move the attached symbol
        if (segmentIndex + 1 == wire.Waypoints.Count - 1)
        {
            if (wire.ToSymbolId.HasValue)
            {
                MoveSymbolAndConnectedWires(wire.ToSymbolId.Value, deltaX, 0, wire.Id);
            }
        }
    }

    /// <summary>
    /// Moves a symbol and all wires connected to it, propagating the move.
    /// This ensures wires stay connected when a symbol is moved via waypoint adjustment.
    /// </summary>
    private void MoveSymbolAndConnectedWires(Guid symbolId, double dx, double dy, Guid excludeWireId)
    {
        var symbol = Symbols.FirstOrDefault(s => s.Id == symbolId);
        if (symbol is null) return;

        // The symbol moves first, so AbsolutePinPosition below reflects its new position.
        symbol.Position = new Point2D(symbol.Position.X + dx, symbol.Position.Y + dy);

        // Move all wires connected to this symbol (except the original one)
        foreach (var wire in Wires)
        {
            // The wire whose waypoint caused the move is skipped; the caller already set its
            // endpoint.
            if (wire.Id == excludeWireId) continue;
            if (wire.FromSymbolId == symbolId && wire.Waypoints.Count > 0)
            {
                var pin = wire.FromPinId is not null
                    ? symbol.Pins.FirstOrDefault(p => p.Id == wire.FromPinId.Value)
                    : null;
                // Pin-connected endpoints must stay glued to the moved symbol:
                // a generic +delta would split the pin wire from its pin.
                if (pin is not null)
                    wire.Waypoints[0] = symbol.AbsolutePinPosition(pin);
                else
                    wire.Waypoints[0] = new Point2D(wire.Waypoints[0].X + dx, wire.Waypoints[0].Y + dy);
            }
            // Because of the Count > 1 test, a one-point wire, whose single point is both ends, is
            // moved only through its From end.
            if (wire.ToSymbolId == symbolId && wire.Waypoints.Count > 1)
            {
                var lastIndex = wire.Waypoints.Count - 1;
                var pin = wire.ToPinId is not null
                    ? symbol.Pins.FirstOrDefault(p => p.Id == wire.ToPinId.Value)
                    : null;
                if (pin is not null)
                    wire.Waypoints[lastIndex] = symbol.AbsolutePinPosition(pin);
                else
                    wire.Waypoints[lastIndex] = new Point2D(wire.Waypoints[lastIndex].X + dx, wire.Waypoints[lastIndex].Y + dy);
            }
        }
    }

    #endregion

    #region Hit Testing

    public List<object> HitTestAll(Point2D position)
    {
        // Returns every item under the point, not just one: annotations, then symbols, then wires,
        // then images. Within annotations, symbols and images, later-drawn items come first, so
        // the top-most item of each kind leads.
        var results = new List<object>();

        // Check annotations from top to bottom
        for (int i = Annotations.Count - 1; i >= 0; i--)
        {
            var annotation = Annotations[i];
            // An annotation's Position is the top-left corner of its box;
            // System.Windows.Rect.Contains includes the edges.
            var bounds = new System.Windows.Rect(
                annotation.Position.X,
                annotation.Position.Y,
                annotation.Size.Width,
                annotation.Size.Height);

            if (bounds.Contains(new System.Windows.Point(position.X, position.Y)))
            {
                results.Add(annotation);
            }
        }

        // Check symbols from top to bottom
        for (int i = Symbols.Count - 1; i >= 0; i--)
        {
            var symbol = Symbols[i];
            var bounds = GetSymbolBoundsForHitTest(symbol);
            var localX = position.X - symbol.Position.X;
            var localY = position.Y - symbol.Position.Y;

            // The point is rotated by the negative of the symbol's angle into the symbol's own
            // frame. Example: a 70 by 30 symbol at (100, 100) rotated 90 degrees and point (100,
            // 130): local (0, 30) becomes (30, 0), inside the half-sizes 35 + 4 and 15 + 4, so it
            // is a hit.
            if (symbol.Rotation != 0)
            {
                var angle = -symbol.Rotation * Math.PI / 180;
                var cos = Math.Cos(angle);
                var sin = Math.Sin(angle);
                var newX = localX * cos - localY * sin;
                var newY = localX * sin + localY * cos;
                localX = newX;
                localY = newY;
            }

            // Bounds are centered on Position and padded by 4 units on each side.
            if (Math.Abs(localX) <= bounds.Width / 2 + 4 && Math.Abs(localY) <= bounds.Height / 2 + 4)
            {
                results.Add(symbol);
            }
        }

        // Check wires
        foreach (var wire in Wires)
        {
            for (int i = 0; i < wire.Waypoints.Count - 1; i++)
            {
                var p1 = wire.Waypoints[i];
                var p2 = wire.Waypoints[i + 1];

                var dist = DistanceToLineSegment(position, p1, p2);
                if (dist < 10)
                {
                    results.Add(wire);
                    // One entry per wire, even when several of its segments are near.
                    break;
                }
            }
        }

        // Check images last (so wires/symbols take priority on overlap)
        for (int i = _schematicData.Images.Count - 1; i >= 0; i--)
        {
            // Images are centered on their Position, unlike annotations, and are read straight
            // from the model because they have no observable mirror.
            var img = _schematicData.Images[i];
            var halfW = img.Size.Width / 2;
            var halfH = img.Size.Height / 2;
            if (Math.Abs(position.X - img.Position.X) <= halfW &&
                Math.Abs(position.Y - img.Position.Y) <= halfH)
                results.Add(img);
        }

        return results;
    }

    public SymbolInstance? HitTestSymbol(Point2D position, double tolerance = 20)
    {
        foreach (var symbol in Symbols)
        {
            var bounds = symbol.Position.DistanceTo(position);
            // A plain distance from the symbol's center, scaled: with tolerance 20 and SymbolScale
            // 1.5, anything under 30 units hits. The first match in Symbols order, the bottom-most
            // drawn, is returned.
            if (bounds < tolerance * symbol.SymbolScale)
            {
                return symbol;
            }
        }
        return null;
    }

    public WireConnection? HitTestWire(Point2D position, double tolerance = 10)
    {
        // Returns the first wire in Wires order with any segment strictly within tolerance, not
        // the nearest one.
        foreach (var wire in Wires)
        {
            for (int i = 0; i < wire.Waypoints.Count - 1; i++)
            {
                var p1 = wire.Waypoints[i];
                var p2 = wire.Waypoints[i + 1];

                var dist = DistanceToLineSegment(position, p1, p2);
                if (dist < tolerance)
                {
                    return wire;
                }
            }
        }
        return null;
    }

    private double DistanceToLineSegment(Point2D point, Point2D lineStart, Point2D lineEnd)
    {
        var px = point.X;
        var py = point.Y;
        var x1 = lineStart.X;
        var y1 = lineStart.Y;
        var x2 = lineEnd.X;
        var y2 = lineEnd.Y;

        var dx = x2 - x1;
        var dy = y2 - y1;

        var lengthSq = dx * dx + dy * dy;
        // A zero-length segment would divide by zero below, so it is measured as a point.
        if (lengthSq == 0) return point.DistanceTo(lineStart);

        // t is the point's projection onto the segment direction, clamped to 0..1 so the nearest
        // point stays on the segment. Example: segment (0, 0) to (10, 0): point (5, 5) gives t =
        // 0.5 and distance 5; point (15, 3) gives t = 1.5, clamped to 1, and distance from (10, 0)
        // of about 5.83.
        var t = Math.Max(0, Math.Min(1, ((px - x1) * dx + (py - y1) * dy) / lengthSq));
        var projection = new Point2D(x1 + t * dx, y1 + t * dy);

        return point.DistanceTo(projection);
    }

    #endregion

    /// <summary>Move a symbol to the end of the Symbols list so it renders on top of all other items.</summary>
    public void BringSymbolToFront(Guid symbolId)
    {
        var idx = _schematicData.Symbols.FindIndex(s => s.Id == symbolId);
        if (idx < 0) return;
        var sym = _schematicData.Symbols[idx];
        // AboveWires is set to true even when the symbol is already last and no reorder happens.
        sym.AboveWires = true;
        if (idx < _schematicData.Symbols.Count - 1)
        {
            _schematicData.Symbols.RemoveAt(idx);
            _schematicData.Symbols.Add(sym);
            // Symbols is rebuilt from the model to match the new order, which also drops the id
            // cache.
            ReloadSymbols();
        }
    }

    /// <summary>Move a symbol to the start of the Symbols list so it renders behind all other items.</summary>
    public void SendSymbolToBack(Guid symbolId)
    {
        var idx = _schematicData.Symbols.FindIndex(s => s.Id == symbolId);
        if (idx < 0) return;
        var sym = _schematicData.Symbols[idx];
        // AboveWires is cleared even when the symbol is already first.
        sym.AboveWires = false;
        if (idx > 0)
        {
            _schematicData.Symbols.RemoveAt(idx);
            _schematicData.Symbols.Insert(0, sym);
            ReloadSymbols();
        }
    }

    public void BringAnnotationToFront(Guid annotationId)
    {
        var idx = _schematicData.TextAnnotations.FindIndex(a => a.Id == annotationId);
        // Nothing to do when the annotation is missing or already last; otherwise it moves to the
        // end and Annotations is rebuilt.
        if (idx < 0 || idx == _schematicData.TextAnnotations.Count - 1) return;
        var ann = _schematicData.TextAnnotations[idx];
        _schematicData.TextAnnotations.RemoveAt(idx);
        _schematicData.TextAnnotations.Add(ann);
        ReloadAnnotations();
    }

    public void SendAnnotationToBack(Guid annotationId)
    {
        var idx = _schematicData.TextAnnotations.FindIndex(a => a.Id == annotationId);
        // idx <= 0 covers both not found (-1) and already first (0).
        if (idx <= 0) return;
        var ann = _schematicData.TextAnnotations[idx];
        _schematicData.TextAnnotations.RemoveAt(idx);
        _schematicData.TextAnnotations.Insert(0, ann);
        ReloadAnnotations();
    }

    public void BringImageToFront(Guid imageId)
    {
        var idx = _schematicData.Images.FindIndex(i => i.Id == imageId);
        // Images have no observable mirror, so reordering the model list is all that is needed.
        if (idx < 0 || idx == _schematicData.Images.Count - 1) return;
        var img = _schematicData.Images[idx];
        _schematicData.Images.RemoveAt(idx);
        _schematicData.Images.Add(img);
    }

    public void SendImageToBack(Guid imageId)
    {
        var idx = _schematicData.Images.FindIndex(i => i.Id == imageId);
        if (idx <= 0) return;
        var img = _schematicData.Images[idx];
        _schematicData.Images.RemoveAt(idx);
        _schematicData.Images.Insert(0, img);
    }

    private void ReloadSymbols()
    {
        // Rebuilds the mirror from the model after a reorder; the Clear resets the symbol id cache
        // through the CollectionChanged handler.
        Symbols.Clear();
        foreach (var s in _schematicData.Symbols) Symbols.Add(s);
    }

    private void ReloadAnnotations()
    {
        Annotations.Clear();
        foreach (var a in _schematicData.TextAnnotations) Annotations.Add(a);
    }

    #region Text Annotations

    public TextAnnotation? FindAnnotationAtPosition(Point2D position)
    {
        // Searched from the end of the list, so the top-most annotation under the point is
        // returned, using the same box as HitTestAll.
        for (int i = Annotations.Count - 1; i >= 0; i--)
        {
            var ann = Annotations[i];
            var bounds = new System.Windows.Rect(ann.Position.X, ann.Position.Y, ann.Size.Width, ann.Size.Height);
            if (bounds.Contains(new System.Windows.Point(position.X, position.Y)))
            {
                return ann;
            }
        }
        return null;
    }

    public void DuplicateAnnotation(TextAnnotation source)
    {
        // Copies the style fields and offsets the copy by 20 in X and Y; a table is cloned, so the
        // two annotations do not share it.
        var newAnnotation = new TextAnnotation
        {
            Position = new Point2D(source.Position.X + 20, source.Position.Y + 20),
            Text = source.Text,
            FontSize = source.FontSize,
            FontFamily = source.FontFamily,
            Color = source.Color,
            BackgroundColor = source.BackgroundColor,
            BorderColor = source.BorderColor,
            BorderStyle = source.BorderStyle,
            BorderWidth = source.BorderWidth,
            CornerRadius = source.CornerRadius,
            Padding = source.Padding,
            Opacity = source.Opacity,
            Rotation = source.Rotation,
            Size = source.Size,
            Table = source.Table?.Clone()
        };

        _schematicData.TextAnnotations.Add(newAnnotation);
        Annotations.Add(newAnnotation);
    }

    #endregion

    #region Component Labels

    /// <summary>
    /// Finds which label of a symbol lies under the point and returns its kind: "Manufacturer",
    /// "Value" or "Designator". Symbols are checked in list order and the first hit wins.
    /// </summary>
    public (SymbolInstance symbol, string labelType)? FindComponentLabel(Point2D position, double tolerance = 15)
    {
        // Check designator and value labels for all symbols
        foreach (var symbol in Symbols)
        {
            // Bounds already include SymbolScale, so label boxes follow the symbol's size.
            var bounds = GetSymbolBoundsForHitTest(symbol);

            // Transform position to symbol's local coordinate system
            // This accounts for rotation of the symbol
            var localX = position.X - symbol.Position.X;
            var localY = position.Y - symbol.Position.Y;

            // Apply inverse rotation if symbol is rotated
            if (symbol.Rotation != 0)
            {
                // Same inverse rotation as HitTestAll, giving coordinates in the symbol's
                // unrotated frame.
                var angleRad = -symbol.Rotation * Math.PI / 180;
                var cos = Math.Cos(angleRad);
                var sin = Math.Sin(angleRad);
                var rotLocalX = localX * cos - localY * sin;
                var rotLocalY = localX * sin + localY * cos;
                localX = rotLocalX;
                localY = rotLocalY;
            }

            // For these two types the boxes are tested in order manufacturer, value block,
            // designator, and the first box containing the point decides.
            if (symbol.Type == SymbolType.Connector || symbol.Type == SymbolType.CustomBlock)
            {
                // For connectors/custom blocks, labels are hit-tested unrotated
                var labelX = position.X - symbol.Position.X;
                var labelY = position.Y - symbol.Position.Y;
                var lineHeight = symbol.LabelFontSize + 2;
                var halfHeight = bounds.Height / 2;
                // Each label box is at least 80 wide, or the body width plus 20 if that is more: a
                // 70-wide connector gets 90.
                var labelWidth = Math.Max(80, bounds.Width + 20);
                var labelHeight = symbol.LabelFontSize + 10;

                // Check manufacturer label
                if (symbol.ShowManufacturer && !string.IsNullOrEmpty(symbol.Manufacturer))
                {
                    var labelY2 = halfHeight + symbol.ManufacturerOffset.Y + 4;
                    var manufacturerRect = new System.Windows.Rect(
                        symbol.ManufacturerOffset.X - labelWidth / 2,
                        labelY2 - 5,
                        labelWidth,
                        labelHeight);
                    if (manufacturerRect.Contains(new System.Windows.Point(labelX, labelY)))
                    {
                        return (symbol, "Manufacturer");
                    }
                }

                // Check the value block (part number, function label, custom text)
                var valueTextLines = new List<string>();
                // The first value line is Value, or the custom property "partNumber" when Value is
                // empty; FunctionLabel and CustomText follow when set.
                var partNumber = !string.IsNullOrEmpty(symbol.Value) ? symbol.Value
                    : (symbol.CustomProperties.TryGetValue("partNumber", out var pn) ? pn : null);
                if (!string.IsNullOrEmpty(partNumber)) valueTextLines.Add(partNumber);
                if (!string.IsNullOrEmpty(symbol.FunctionLabel)) valueTextLines.Add(symbol.FunctionLabel);
                if (!string.IsNullOrEmpty(symbol.CustomText)) valueTextLines.Add(symbol.CustomText);

                if (valueTextLines.Count > 0)
                {
                    var valueY = halfHeight + symbol.ValueOffset.Y + 4;
                    // Example: font size 10 gives 12 per line, so two lines make a box 24 + 10 =
                    // 34 tall, starting 5 above valueY.
                    var totalValueHeight = valueTextLines.Count * lineHeight;
                    var valueRect = new System.Windows.Rect(
                        symbol.ValueOffset.X - labelWidth / 2,
                        valueY - 5,
                        labelWidth,
                        totalValueHeight + 10);
                    if (valueRect.Contains(new System.Windows.Point(labelX, labelY)))
                    {
                        return (symbol, "Value");
                    }
                }

                // Check designator label
                if (!string.IsNullOrEmpty(symbol.Designator))
                {
                    // The designator box sits above the body. Example: body height 40, font size
                    // 10 and no offset give a top of -20 - 20 - 4 = -44 and a height of 20, so it
                    // spans -44 to -24.
                    var labelY2 = -halfHeight + symbol.LabelOffset.Y - (symbol.LabelFontSize + 10) - 4;
                    var designatorRect = new System.Windows.Rect(
                        symbol.LabelOffset.X - labelWidth / 2,
                        labelY2,
                        labelWidth,
                        labelHeight);
                    if (designatorRect.Contains(new System.Windows.Point(labelX, labelY)))
                    {
                        return (symbol, "Designator");
                    }
                }
            }
            else
            {
                // For other components, check above/below label positions
                double labelOffsetX;
                double labelOffsetY;

                // Ground, power, splice and junction symbols carry the designator below the body;
                // every other type here has it above.
                if (symbol.Type == SymbolType.Ground || symbol.Type == SymbolType.Power ||
                    symbol.Type == SymbolType.Splice || symbol.Type == SymbolType.Junction)
                {
                    labelOffsetX = symbol.LabelOffset.X - 30;
                    labelOffsetY = bounds.Height / 2 + symbol.LabelOffset.Y + 2;
                }
                else
                {
                    labelOffsetX = symbol.LabelOffset.X - 20;
                    // Example: a 30-tall resistor with zero LabelOffset gets a designator box
                    // whose top is 15 + 22 = 37 above the center.
                    labelOffsetY = symbol.LabelOffset.Y - bounds.Height / 2 - 22;
                }

                var designatorRect = new System.Windows.Rect(
                    labelOffsetX,
                    labelOffsetY,
                    Math.Max(80, bounds.Width + 20),
                    symbol.LabelFontSize + 10);

                if (designatorRect.Contains(new System.Windows.Point(localX, localY)))
                {
                    return (symbol, "Designator");
                }

                // Check value label (below the symbol)
                if (!string.IsNullOrEmpty(symbol.Value))
                {
                    // The value box sits below the body and is at least 100 wide.
                    var valueOffsetX = symbol.ValueOffset.X - 20;
                    var valueOffsetY = symbol.ValueOffset.Y + bounds.Height / 2 + 2;
                    var valueRect = new System.Windows.Rect(
                        valueOffsetX,
                        valueOffsetY,
                        Math.Max(100, bounds.Width + 20),
                        symbol.LabelFontSize + 10);

                    if (valueRect.Contains(new System.Windows.Point(localX, localY)))
                    {
                        return (symbol, "Value");
                    }
                }
            }
        }

        return null;
    }

    private System.Windows.Size GetSymbolBoundsForHitTest(SymbolInstance symbol)
    {
        // Returns the body's width and height already multiplied by SymbolScale; callers treat the
        // box as centered on Position.
        var scale = symbol.SymbolScale;

        // Connectors that store their physical pin-diagram size use it
        // instead of the pin-count estimate below.
        if (symbol.Type == SymbolType.Connector &&
            symbol.CustomProperties.TryGetValue("pinDiagramWidth", out var dw) &&
            symbol.CustomProperties.TryGetValue("pinDiagramHeight", out var dh) &&
            double.TryParse(dw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var pdw) &&
            double.TryParse(dh, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var pdh) &&
            pdw > 0 && pdh > 0)
        {
            // Reached only when both stored values parse with the invariant culture and are
            // positive; otherwise the estimates below are used.
            return new System.Windows.Size(pdw * scale, pdh * scale);
        }

        // Custom blocks: compute bounds from pin arrangement
        if (symbol.Type == SymbolType.CustomBlock)
        {
            var spacing = 20.0;
            int leftCount = 0, rightCount = 0, topCount = 0, bottomCount = 0;
            foreach (var pin in symbol.Pins)
            {
                switch (pin.Orientation)
                {
                    case PinOrientation.Left: leftCount++; break;
                    case PinOrientation.Right: rightCount++; break;
                    case PinOrientation.Top: topCount++; break;
                    case PinOrientation.Bottom: bottomCount++; break;
                }
            }
            var minW = 60.0;
            var minH = 40.0;
            // Each side fits its pins 20 apart plus one extra gap. Example: 4 left, 2 right and
            // none top or bottom give height max(40, 5 × 20) = 100 and width max(60, 20) = 60.
            var w = Math.Max(minW, (Math.Max(topCount, bottomCount) + 1) * spacing);
            var h = Math.Max(minH, (Math.Max(leftCount, rightCount) + 1) * spacing);
            return new System.Windows.Size(w * scale, h * scale);
        }

        // Fixed body sizes by type; a connector without a stored diagram size grows with its pin
        // count, 4 pins giving 70 by 100.
        return symbol.Type switch
        {
            SymbolType.Resistor or SymbolType.Inductor or SymbolType.Fuse =>
                new System.Windows.Size(70 * scale, 30 * scale),
            SymbolType.Capacitor =>
                new System.Windows.Size(70 * scale, 36 * scale),
            SymbolType.Diode or SymbolType.LED =>
                new System.Windows.Size(70 * scale, 30 * scale),
            SymbolType.Ground =>
                new System.Windows.Size(30 * scale, 30 * scale),
            SymbolType.Power =>
                new System.Windows.Size(26 * scale, 30 * scale),
            SymbolType.Connector =>
                new System.Windows.Size(70 * scale, Math.Max(50, (symbol.Pins.Count + 1) * 20) * scale),
            SymbolType.Splice or SymbolType.Junction =>
                new System.Windows.Size(20 * scale, 20 * scale),
            _ =>
                new System.Windows.Size(60 * scale, 40 * scale)
        };
    }

    #endregion

    #region Waypoint Operations

    public (WireConnection wire, int waypointIndex)? FindWaypointAtPosition(Point2D position, double tolerance = 12)
    {
        // Any waypoint counts, end points included, and the first one strictly within tolerance,
        // in wire order, is returned.
        foreach (var wire in Wires)
        {
            for (int i = 0; i < wire.Waypoints.Count; i++)
            {
                var wp = wire.Waypoints[i];
                if (wp.DistanceTo(position) < tolerance)
                {
                    return (wire, i);
                }
            }
        }
        return null;
    }

    private Point2D? GetWireLabelVisualPosition(Guid wireId, Guid labelId)
    {
        var wire = Wires.FirstOrDefault(w => w.Id == wireId);
        if (wire is null) return null;
        var label = wire.Labels.FirstOrDefault(l => l.Id == labelId);
        if (label is null) return null;
        // A label on a segment index the wire no longer has gets no position, and the align and
        // distribute methods leave it out.
        if (label.SegmentIndex < 0 || label.SegmentIndex >= wire.Waypoints.Count - 1) return null;
        var p1 = wire.Waypoints[label.SegmentIndex];
        var p2 = wire.Waypoints[label.SegmentIndex + 1];
        // Linear interpolation along the segment plus the label's offset. Example: segment (0, 0)
        // to (100, 0), PositionT 0.25 and Offset (0, -10) give (25, -10).
        var x = p1.X + (p2.X - p1.X) * label.PositionT + label.Offset.X;
        var y = p1.Y + (p2.Y - p1.Y) * label.PositionT + label.Offset.Y;
        return new Point2D(x, y);
    }

    public void AlignSelectedLabelsHorizontally(IEnumerable<(Guid wireId, Guid labelId)> selectedLabels)
    {
        var resolved = new List<(Guid wId, Guid lId, Point2D pos)>();
        foreach (var (wId, lId) in selectedLabels)
        {
            var vp = GetWireLabelVisualPosition(wId, lId);
            if (vp is not null) resolved.Add((wId, lId, vp.Value));
        }
        // Labels whose position cannot be resolved are ignored; fewer than two resolvable labels
        // leave everything unchanged.
        if (resolved.Count < 2) return;
        // Only Offset.Y changes, so each label keeps its place along its segment. Example: labels
        // at Y 10, 20 and 30 average 20 and move by +10, 0 and -10.
        var avgY = resolved.Average(lp => lp.pos.Y);
        foreach (var (wId, lId, pos) in resolved)
        {
            var w = Wires.FirstOrDefault(wire => wire.Id == wId);
            var l = w?.Labels.FirstOrDefault(lab => lab.Id == lId);
            if (l is not null)
                l.Offset = new Point2D(l.Offset.X, l.Offset.Y + (avgY - pos.Y));
        }
    }

    public void AlignSelectedLabelsVertically(IEnumerable<(Guid wireId, Guid labelId)> selectedLabels)
    {
        var resolved = new List<(Guid wId, Guid lId, Point2D pos)>();
        foreach (var (wId, lId) in selectedLabels)
        {
            var vp = GetWireLabelVisualPosition(wId, lId);
            if (vp is not null) resolved.Add((wId, lId, vp.Value));
        }
        if (resolved.Count < 2) return;
        // Same as the horizontal case on X: only Offset.X shifts, by the distance to the average
        // X.
        var avgX = resolved.Average(lp => lp.pos.X);
        foreach (var (wId, lId, pos) in resolved)
        {
            var w = Wires.FirstOrDefault(wire => wire.Id == wId);
            var l = w?.Labels.FirstOrDefault(lab => lab.Id == lId);
            if (l is not null)
                l.Offset = new Point2D(l.Offset.X + (avgX - pos.X), l.Offset.Y);
        }
    }

    public void DistributeSelectedLabelsHorizontally(IEnumerable<(Guid wireId, Guid labelId)> selectedLabels)
    {
        var resolved = new List<(Guid wId, Guid lId, Point2D pos)>();
        foreach (var (wId, lId) in selectedLabels)
        {
            var vp = GetWireLabelVisualPosition(wId, lId);
            if (vp is not null) resolved.Add((wId, lId, vp.Value));
        }
        // Needs three labels: the two extremes stay fixed and those between are spaced evenly.
        if (resolved.Count < 3) return;
        var sorted = resolved.OrderBy(lp => lp.pos.X).ToList();
        var first = sorted.First();
        var last = sorted.Last();
        var firstX = first.pos.X;
        // Example: X positions 0, 10 and 60 give spacing 30; the middle label's Offset.X grows by
        // 20 so it lands at 30.
        var spacing = (last.pos.X - firstX) / (sorted.Count - 1);
        for (int i = 1; i < sorted.Count - 1; i++)
        {
            var (wId, lId, pos) = sorted[i];
            var targetX = firstX + i * spacing;
            var w = Wires.FirstOrDefault(wire => wire.Id == wId);
            var l = w?.Labels.FirstOrDefault(lab => lab.Id == lId);
            if (l is not null)
                l.Offset = new Point2D(l.Offset.X + (targetX - pos.X), l.Offset.Y);
        }
    }

    public void DistributeSelectedLabelsVertically(IEnumerable<(Guid wireId, Guid labelId)> selectedLabels)
    {
        var resolved = new List<(Guid wId, Guid lId, Point2D pos)>();
        foreach (var (wId, lId) in selectedLabels)
        {
            var vp = GetWireLabelVisualPosition(wId, lId);
            if (vp is not null) resolved.Add((wId, lId, vp.Value));
        }
        if (resolved.Count < 3) return;
        var sorted = resolved.OrderBy(lp => lp.pos.Y).ToList();
        var first = sorted.First();
        var last = sorted.Last();
        var firstY = first.pos.Y;
        // Same rule on Y: sorted by visual Y, the ends stay fixed and middle labels move through
        // Offset.Y only.
        var spacing = (last.pos.Y - firstY) / (sorted.Count - 1);
        for (int i = 1; i < sorted.Count - 1; i++)
        {
            var (wId, lId, pos) = sorted[i];
            var targetY = firstY + i * spacing;
            var w = Wires.FirstOrDefault(wire => wire.Id == wId);
            var l = w?.Labels.FirstOrDefault(lab => lab.Id == lId);
            if (l is not null)
                l.Offset = new Point2D(l.Offset.X, l.Offset.Y + (targetY - pos.Y));
        }
    }

    #endregion
    #region Twisted Pair

    public TwistedPairGroup? CreateTwistedPair(IEnumerable<Guid> wireIds)
    {
        var ids = wireIds.ToList();
        if (ids.Count < 2) return null;
        // Refused when fewer than two ids are given or any listed wire already belongs to a group;
        // the undo snapshot is taken only after these checks pass.
        if (ids.Any(id => Wires.FirstOrDefault(w => w.Id == id)?.TwistedPairGroupId is not null))
            return null;

        SaveUndoState();
        var group = new TwistedPairGroup
        {
            WireIds = ids,
            Designator = GenerateTwistedPairDesignator()
        };
        // The group stores the wire ids and each found wire stores the group id;
        // DeleteSelectedCore and RemoveTwistedPair update both sides.
        _schematicData.TwistedPairGroups.Add(group);
        foreach (var id in ids)
        {
            var wire = Wires.FirstOrDefault(w => w.Id == id);
            if (wire is not null) wire.TwistedPairGroupId = group.Id;
        }
        return group;
    }

    public void RemoveTwistedPair(Guid groupId)
    {
        var group = _schematicData.TwistedPairGroups.FirstOrDefault(g => g.Id == groupId);
        if (group is null) return;

        // Clears the group id on every member still present, then drops the group.
        SaveUndoState();
        foreach (var wireId in group.WireIds)
        {
            var wire = Wires.FirstOrDefault(w => w.Id == wireId);
            if (wire is not null) wire.TwistedPairGroupId = null;
        }
        _schematicData.TwistedPairGroups.Remove(group);
    }

    public TwistedPairGroup? GetTwistedPairGroup(Guid wireId)
    {
        var wire = Wires.FirstOrDefault(w => w.Id == wireId);
        // Null when the wire is unknown, ungrouped, or points at a group no longer in the model.
        if (wire?.TwistedPairGroupId is not Guid groupId) return null;
        return _schematicData.TwistedPairGroups.FirstOrDefault(g => g.Id == groupId);
    }

    /// <summary>
    /// Same counter scheme as GenerateDesignator, under the key "TP".
    /// </summary>
    private string GenerateTwistedPairDesignator()
    {
        var prefix = "TP";
        if (!_schematicData.NextDesignatorNumbers.ContainsKey(prefix))
            _schematicData.NextDesignatorNumbers[prefix] = 1;
        var number = _schematicData.NextDesignatorNumbers[prefix];
        _schematicData.NextDesignatorNumbers[prefix] = number + 1;
        return $"{prefix}{number}";
    }

    #endregion

    #region Wire Renumbering

    /// <summary>
    /// Built fresh on every read, one entry per wire in Wires order; RenumberWires relies on that
    /// order to match names back to wires.
    /// </summary>
    public IReadOnlyList<WireRenumberEntry> WireRenumberEntries =>
        Wires.Select(w => new WireRenumberEntry(w.WireId, WireRenumbering.StartPosition(w, _schematicData))).ToArray();

    /// <summary>
    /// Renumbers every wire in <paramref name="order"/>, saving one undo
    /// snapshot first. Returns how many wires actually changed name, or -1
    /// when no numbering could be produced.
    /// </summary>
    public int RenumberWires(int start, WireNumberOrder order, string? prefix)
    {
        // A null numbering is reported as -1 with nothing changed.
        var names = WireRenumbering.Numbers(WireRenumberEntries, start, order, prefix);
        if (names is null) return -1;

        var ordered = Wires.ToArray();
        // Counts wires whose name differs at the same index. Example: W1, W3, W2 renumbered to W1,
        // W2, W3 gives 2.
        int changed = ordered.Count(w => w.WireId != names[Array.IndexOf(ordered, w)]);
        if (changed == 0) return 0;

        // When nothing differs there is no snapshot and no change, so a no-op renumber does not
        // use up an undo step.
        SaveUndoState();
        // Opened after the snapshot; inside the same restoring scope that Undo uses, the new names
        // are assigned as given.
        using var _ = WireIdentityPolicy.RestoreScope();
        for (int i = 0; i < ordered.Length; i++)
            ordered[i].WireId = names[i];
        return changed;
    }

    #endregion
}
