using System.Collections.Generic;
using IxdeLor.Models;
using IxdeLor.Services;
using Xunit;

namespace IxdeLor.Tests.Core;

public class UndoTests
{
    // Applies an entry the way FormboardViewModel does: batch parts undone last to first and
    // redone first to last.
    private static void Undo(UndoManager manager)
    {
        var action = manager.Undo()!;
        if (action.Type == UndoActionType.BatchAction)
            for (int i = action.BatchActions!.Count - 1; i >= 0; i--) action.BatchActions[i].UndoCallback!();
        else action.UndoCallback!();
    }

    private static void Redo(UndoManager manager)
    {
        var action = manager.Redo()!;
        if (action.Type == UndoActionType.BatchAction)
            foreach (var part in action.BatchActions!) part.RedoCallback!();
        else action.RedoCallback!();
    }

    private static UndoAction Append(List<string> state, string item) => new()
    {
        Type = UndoActionType.AddNote,
        Description = "Add " + item,
        UndoCallback = () => state.RemoveAt(state.Count - 1),
        RedoCallback = () => state.Add(item),
    };

    [Fact]
    public void Batch_UndoesAsOneStep_AndRedoReplaysIt_InOrder()
    {
        var manager = new UndoManager();
        var state = new List<string> { "base" };

        var batch = manager.BeginBatch();
        foreach (var item in new[] { "a", "b", "c" })
        {
            state.Add(item);
            batch.Add(Append(state, item));
        }
        batch.Commit("Add three");
        Assert.Equal("Add three", manager.LastUndoAction!.Description);

        Undo(manager);
        Assert.Equal(new[] { "base" }, state);
        Assert.False(manager.CanUndo);
        Assert.True(manager.CanRedo);

        Redo(manager);
        Assert.Equal(new[] { "base", "a", "b", "c" }, state);

        // The redone batch is undoable again, and undoing it a second time restores the start.
        Undo(manager);
        Assert.Equal(new[] { "base" }, state);
    }

    [Fact]
    public void NewEdit_DropsRedoHistory_EmptyBatchRecordsNothing_VersionFollowsEveryChange()
    {
        var manager = new UndoManager();
        int changes = 0;
        manager.StateChanged += (_, _) => changes++;

        manager.RegisterMove(UndoActionType.MoveNode, System.Guid.NewGuid(), new Point2D(0, 0), new Point2D(10, 5), "Move J1");
        var move = manager.LastUndoAction!;
        Assert.Equal(new Point2D(0, 0), move.Snapshot.OldPosition);
        Assert.Equal(new Point2D(10, 5), move.Snapshot.NewPosition);

        int version = manager.Version;
        manager.BeginBatch().Commit("Nothing moved");
        Assert.Equal(version, manager.Version);
        Assert.Same(move, manager.LastUndoAction);

        Assert.Same(move, manager.Undo());
        Assert.True(manager.CanRedo);
        manager.RegisterAction(new UndoAction { Type = UndoActionType.WorkbenchEdit, Description = "Edit" });
        Assert.False(manager.CanRedo);
        Assert.Null(manager.Redo());
        Assert.Equal(3, changes);
        Assert.Equal(3, manager.Version);
    }

    private sealed class Rename : IUndoableCommand
    {
        private readonly List<string> _names;
        private readonly string _from, _to;
        public Rename(List<string> names, string from, string to) { _names = names; _from = from; _to = to; }
        public string Description => "Rename " + _from;
        public void Execute() => _names[_names.IndexOf(_from)] = _to;
        public void Undo() => _names[_names.IndexOf(_to)] = _from;
    }

    [Fact]
    public void UndoRedoService_RunsCommands_AndNamesTheNextStep()
    {
        var service = new UndoRedoService();
        var names = new List<string> { "J1" };
        service.Execute(new Rename(names, "J1", "J2"));
        Assert.Equal("J2", names[0]);
        Assert.Equal("Rename J1", service.UndoDescription);
        Assert.Equal("", service.RedoDescription);

        service.Undo();
        Assert.Equal("J1", names[0]);
        Assert.Equal("Rename J1", service.RedoDescription);
        service.Redo();
        Assert.Equal("J2", names[0]);
        Assert.Equal("", service.RedoDescription);
    }
}
