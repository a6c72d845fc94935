using System;
using System.Collections.Generic;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>The kind of formboard edit an undo entry reverses. The view model's undo engine
/// switches on it when an entry carries a snapshot instead of callbacks.</summary>
public enum UndoActionType
{
    AddNode, DeleteNode, MoveNode,
    AddSplice, DeleteSplice, MoveSplice,
    AddLooseEnd, DeleteLooseEnd, MoveLooseEnd,
    AddBranch, DeleteBranch, MoveBranch,
    AddWire, DeleteWire, ModifyWire, UpdateConnection,
    AddAnnotation, DeleteAnnotation, MoveAnnotation,
    AddBranchLabel, MoveBranchLabel, MoveLabel,
    AddCovering, RemoveCovering,
    AddDimension, DeleteDimension,
    AddArrow, DeleteArrow,
    AddShape, DeleteShape,
    AddImage, DeleteImage, MoveImage, UpdateImage,
    AddNote, DeleteNote, MoveNote,
    MoveTable,
    WorkbenchEdit,
    /// <summary>Several entries committed together; see <see cref="UndoAction.BatchActions"/>.</summary>
    BatchAction,
}

/// <summary>What a snapshot-based entry needs to put an element back: positions for moves,
/// serialized states for edits, adds and deletes.</summary>
public class UndoSnapshot
{
    public Guid ElementId { get; set; }
    public Point2D? OldPosition { get; set; }
    public Point2D? NewPosition { get; set; }
    /// <summary>True when the element's table moved with it, so its offset stays as it is.</summary>
    public bool TableRides { get; set; }
    public string? OldState { get; set; }
    public string? NewState { get; set; }
    /// <summary>Covering segment key, or the label kind for a label shift.</summary>
    public string? SegmentKey { get; set; }
    /// <summary>Serialized wires, by id, as they stood before the edit.</summary>
    public Dictionary<Guid, string>? AffectedWireStates { get; set; }
}

/// <summary>One entry of the formboard's undo history. Callbacks, when set, are run instead of
/// the snapshot.</summary>
public class UndoAction
{
    public UndoActionType Type { get; set; }
    public string Description { get; set; } = "";
    public UndoSnapshot Snapshot { get; set; } = new();
    public Action? UndoCallback { get; set; }
    public Action? RedoCallback { get; set; }
    /// <summary>The parts of a <see cref="UndoActionType.BatchAction"/>, in the order they were done.</summary>
    public List<UndoAction>? BatchActions { get; set; }
}

/// <summary>
/// The formboard's undo and redo stacks. It only keeps the history: Undo and Redo hand back the
/// entry to reverse or replay, and the view model applies it.
/// </summary>
public class UndoManager
{
    private readonly Stack<UndoAction> _undo = new();
    private readonly Stack<UndoAction> _redo = new();

    /// <summary>Raised after every change to either stack.</summary>
    public event EventHandler? StateChanged;

    /// <summary>Bumps on every change to the stacks, so a caller can tell that an edit, undo or
    /// redo went through since it last looked.</summary>
    public int Version { get; private set; }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>The entry the next Undo would reverse, or null.</summary>
    public UndoAction? LastUndoAction => _undo.Count > 0 ? _undo.Peek() : null;

    /// <summary>Records an edit that has already been made. A new edit ends the redo history.</summary>
    public void RegisterAction(UndoAction action)
    {
        _undo.Push(action);
        _redo.Clear();
        Changed();
    }

    /// <summary>Records an element moved from one position to another.</summary>
    public void RegisterMove(UndoActionType type, Guid elementId, Point2D oldPosition, Point2D newPosition,
        string description, bool tableRides = false)
    {
        RegisterAction(new UndoAction
        {
            Type = type,
            Description = description,
            Snapshot = new UndoSnapshot
            {
                ElementId = elementId,
                OldPosition = oldPosition,
                NewPosition = newPosition,
                TableRides = tableRides,
            },
        });
    }

    /// <summary>Starts collecting entries that one Undo reverses together.</summary>
    public BatchUndoCollector BeginBatch() => new(this);

    /// <summary>Moves the newest entry to the redo stack and returns it for reversing.</summary>
    public UndoAction? Undo()
    {
        if (_undo.Count == 0) return null;
        var action = _undo.Pop();
        _redo.Push(action);
        Changed();
        return action;
    }

    /// <summary>Moves the newest undone entry back to the undo stack and returns it for replaying.</summary>
    public UndoAction? Redo()
    {
        if (_redo.Count == 0) return null;
        var action = _redo.Pop();
        _undo.Push(action);
        Changed();
        return action;
    }

    private void Changed()
    {
        Version++;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>Gathers the entries of a multi-part edit; Commit records them as one batch entry.</summary>
public class BatchUndoCollector
{
    private readonly UndoManager _manager;
    private readonly List<UndoAction> _actions = new();

    internal BatchUndoCollector(UndoManager manager) => _manager = manager;

    public void Add(UndoAction action) => _actions.Add(action);

    /// <summary>Records the collected entries under one description. An empty batch records nothing.</summary>
    public void Commit(string description)
    {
        if (_actions.Count == 0) return;
        _manager.RegisterAction(new UndoAction
        {
            Type = UndoActionType.BatchAction,
            Description = description,
            BatchActions = new List<UndoAction>(_actions),
        });
        _actions.Clear();
    }
}
