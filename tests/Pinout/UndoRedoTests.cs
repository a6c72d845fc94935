/*
 * Checks UndoRedoManager's snapshot stacks. SaveState records a copy of the project, Undo returns
 * an earlier copy and makes the current state redoable, Redo returns it, and a new SaveState
 * clears redo. At most fifty states are kept.
 */
using ECUPinoutManager.Models;
using ECUPinoutManager.Services;
using Xunit;

namespace IxdeLor.Tests.Pinout;

public class UndoRedoTests
{
    [Fact]
    public void UndoRestoresTheSnapshot_RedoReturnsTheEdit_AndANewEditDropsRedo()
    {
        var manager = new UndoRedoManager();
        var project = new Project { Title = "BEFORE" };
        project.Connectors.Add(new Connector { Name = "C1" });
        project.Connectors[0].Pins.Add(new Pin { PinNumber = "1", WireColor = "BLK" });

        manager.SaveState(project);
        manager.SaveState(project); // an unchanged state is not stacked twice
        project.Title = "AFTER";
        project.Connectors[0].Pins[0].WireColor = "RED";

        // Undo takes the current project and returns the snapshot copy, keeping the same Id. The
        // current project becomes the redo state.
        var undone = manager.Undo(project);
        Assert.Equal("BEFORE", undone.Title);
        Assert.Equal("BLK", undone.Connectors[0].Pins[0].WireColor);
        Assert.Equal(project.Id, undone.Id);
        // Only one snapshot was stacked, so after one Undo nothing is left to undo.
        Assert.False(manager.CanUndo);
        Assert.True(manager.CanRedo);

        var redone = manager.Redo(undone);
        Assert.Equal("AFTER", redone.Title);
        Assert.Equal("RED", redone.Connectors[0].Pins[0].WireColor);
        Assert.True(manager.CanUndo);

        // A new edit drops what could be redone.
        manager.SaveState(manager.Undo(redone));
        Assert.False(manager.CanRedo);
    }

    [Fact]
    public void OnlyTheLastFiftyStatesAreKept()
    {
        var manager = new UndoRedoManager();
        var project = new Project();
        // Saves T0 through T59. Keeping fifty leaves T10 through T59, so fifty undos end at T10.
        for (int i = 0; i < 60; i++)
        {
            project.Title = "T" + i;
            manager.SaveState(project);
        }
        int steps = 0;
        while (manager.CanUndo) { project = manager.Undo(project); steps++; }
        Assert.Equal(50, steps);
        Assert.Equal("T10", project.Title);
    }
}
