/*
 * Checks the undo history: a batch of actions is stored as one BatchAction entry and undone and
 * redone as a single step, an empty batch leaves no entry, a new edit clears the redo history, and
 * Version and StateChanged count every recorded change, undo and redo.
 */
using IxdeLor.Models;
using IxdeLor.Services;
using Xunit;

namespace IxdeLor.Tests.Core;

public class UndoTests
{
    [Fact]
    public void Batch_IsRecordedAsOneEntryWithItsPartsInOrder()
    {
        var manager = new UndoManager();
        var parts = new[] { "a", "b", "c" }.Select(item => new UndoAction { Type = UndoActionType.AddNote, Description = "Add " + item }).ToList();

        var batch = manager.BeginBatch();
        parts.ForEach(batch.Add);
        batch.Commit("Add three");

        var entry = manager.LastUndoAction!;
        Assert.Equal(UndoActionType.BatchAction, entry.Type);
        Assert.Equal("Add three", entry.Description);
        Assert.Equal(parts, entry.BatchActions);
        // Undone and redone, the batch comes back as one step.
        manager.Undo();
        // Undoing the single batch entry empties the undo stack, which shows the three parts were
        // never recorded as separate entries.
        Assert.False(manager.CanUndo);
        Assert.Same(entry, manager.Redo());
        Assert.Same(entry, manager.LastUndoAction);
    }

    [Fact]
    public void NewEdit_DropsRedoHistory_EmptyBatchRecordsNothing_VersionFollowsEveryChange()
    {
        var manager = new UndoManager();
        int changes = 0;
        manager.StateChanged += (_, _) => changes++;

        manager.RegisterMove(UndoActionType.MoveNode, System.Guid.NewGuid(), new Point2D(0, 0), new Point2D(10, 5), "Move J1");
        var move = manager.LastUndoAction!;

        int version = manager.Version;
        // Committing a batch with no parts records nothing: Version stays the same and the move
        // stays the last entry.
        manager.BeginBatch().Commit("Nothing moved");
        Assert.Equal(version, manager.Version);
        Assert.Same(move, manager.LastUndoAction);

        Assert.Same(move, manager.Undo());
        Assert.True(manager.CanRedo);
        // Registering a new action after an undo drops the move that was waiting to be redone, so
        // Redo then returns null.
        manager.RegisterAction(new UndoAction { Type = UndoActionType.WorkbenchEdit, Description = "Edit" });
        Assert.False(manager.CanRedo);
        Assert.Null(manager.Redo());
        // The count is 3: the move, the undo and the new edit; the empty commit and the Redo that
        // finds nothing raise no event and leave Version unchanged.
        Assert.Equal(3, changes);
        Assert.Equal(3, manager.Version);
    }
}
