using System;
using System.Collections.Generic;

namespace IxdeLor.Services;

/// <summary>An edit that can do itself and take itself back.</summary>
public interface IUndoableCommand
{
    /// <summary>Shown as "Undo …" / "Redo …".</summary>
    string Description { get; }
    void Execute();
    void Undo();
}

/// <summary>
/// Command-based undo history for edits that are not tied to one sheet's editor.
/// </summary>
public class UndoRedoService
{
    private readonly Stack<IUndoableCommand> _undo = new();
    private readonly Stack<IUndoableCommand> _redo = new();

    public event EventHandler? StateChanged;

    /// <summary>Empty when there is nothing to undo.</summary>
    public string UndoDescription => _undo.Count > 0 ? _undo.Peek().Description : string.Empty;
    public string RedoDescription => _redo.Count > 0 ? _redo.Peek().Description : string.Empty;

    /// <summary>Runs the command and records it. A new command ends the redo history.</summary>
    public void Execute(IUndoableCommand command)
    {
        command.Execute();
        _undo.Push(command);
        _redo.Clear();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Undo()
    {
        if (_undo.Count == 0) return;
        var command = _undo.Pop();
        command.Undo();
        _redo.Push(command);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        var command = _redo.Pop();
        command.Execute();
        _undo.Push(command);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
