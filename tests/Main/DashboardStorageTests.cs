/*
 * Tests the dashboard's persisted lists and project cards against temporary folders. A module
 * initializer points XDG_DATA_HOME at a fresh temp folder before any test runs, and the
 * MainStorage collection turns off parallel runs for the classes that join it. Each test instance
 * gets its own root folder, deleted in Dispose. Project writes small project files there, so a
 * test can make a list drop an entry simply by deleting its file.
 */
using System.Runtime.CompilerServices;
using IxdeLor.Models;
using IxdeLor.Services;
using Xunit;

namespace IxdeLor.Tests.Main;

/// <summary>
/// The tests that read or write the user's local data folder (AppStorage.Root and the dashboard's
/// lists). AppStorage.Root is read once, so the folder is pointed at a temporary one before any
/// test starts, and these tests run by themselves.
/// </summary>
[CollectionDefinition("MainStorage", DisableParallelization = true)]
public class MainStorageCollection
{
    /// <summary>
    /// ModuleInitializer makes this run as the test assembly loads, ahead of any code that reads
    /// the storage root.
    /// </summary>
    [ModuleInitializer]
    internal static void UseATemporaryDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("ixdelor-data-").FullName);
}

/// <summary>The dashboard's lists: recent files, pinned projects, folder roots and the project cards.</summary>
[Collection("MainStorage")]
public class DashboardStorageTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test has its own folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("ixdelor-main-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string Project(string name)
    {
        var path = Path.Combine(_root, name + ".vhproj");
        // Only the file's existence matters to these tests; deleting it is how they check that
        // missing paths are dropped.
        File.WriteAllText(path, "{}");
        return path;
    }

    [Fact]
    public void RecentFiles_KeepTheTenNewest_MoveAReopenedOneToTheFront_AndForgetMissingFiles()
    {
        var files = Enumerable.Range(1, 12).Select(i => Project("p" + i)).ToList();
        var recent = new RecentFilesService();
        foreach (var f in files) recent.AddRecentFile(f);

        // A fresh service instance reads the same list, which shows it was persisted. Twelve adds
        // leave ten entries, newest first, with the two oldest gone.
        var list = new RecentFilesService().GetRecentFiles();
        Assert.Equal(10, list.Count);
        Assert.Equal(files[11], list[0]);
        Assert.DoesNotContain(files[0], list);

        // Re-adding a listed path moves it to the front without a second copy.
        recent.AddRecentFile(files[5]);
        list = recent.GetRecentFiles();
        Assert.Equal(files[5], list[0]);
        Assert.Single(list, f => f == files[5]);

        // A deleted file disappears from the next read with no explicit remove.
        File.Delete(files[11]);
        Assert.DoesNotContain(files[11], recent.GetRecentFiles());

        recent.RemoveRecentFile(files[10]);
        Assert.DoesNotContain(files[10], recent.GetRecentFiles());
        recent.ClearRecentFiles();
        Assert.Empty(recent.GetRecentFiles());
    }

    [Fact]
    public void PinnedProjects_PinOnceInOrder_UnpinAndDropMovedFiles()
    {
        var a = Project("a");
        var b = Project("b");
        var pins = new PinnedProjectsService();
        pins.Pin(b);
        pins.Pin(a);
        // Pinning b again neither moves nor duplicates it, so the order stays that of the first
        // pins.
        pins.Pin(b);
        Assert.Equal(new[] { b, a }, new PinnedProjectsService().GetPinned());
        Assert.True(pins.IsPinned(a));

        pins.Unpin(a);
        Assert.False(pins.IsPinned(a));
        // a is already unpinned, so deleting b's file leaves the list empty.
        File.Delete(b);
        Assert.Empty(pins.GetPinned());
    }

    [Fact]
    public void FolderRoots_AreKeptOnce_AndAFolderThatIsGoneIsDropped()
    {
        var first = Directory.CreateDirectory(Path.Combine(_root, "boards")).FullName;
        var second = Directory.CreateDirectory(Path.Combine(_root, "archive")).FullName;
        var roots = new FolderRootsService();
        roots.AddRoot(first);
        // The second add of the same folder is ignored.
        roots.AddRoot(first);
        roots.AddRoot(second);
        Assert.Equal(new[] { first, second }, new FolderRootsService().GetRoots());

        Directory.Delete(second);
        Assert.Equal(new[] { first }, roots.GetRoots());
        roots.RemoveRoot(first);
        Assert.Empty(roots.GetRoots());
    }

    [Fact]
    public void ProjectCard_IsFoundUnderAnySpellingOfItsPath_CountsTheFormboards_AndIsForgottenOnRemove()
    {
        var project = new Project();
        var board = new FormboardSheet { SheetType = SheetType.Formboard, FormboardData = new FormboardData() };
        board.FormboardData.Nodes.Add(new FormboardNode());
        board.FormboardData.Nodes.Add(new FormboardNode());
        board.FormboardData.Wires.Add(new FormboardWire());
        // The board has two nodes and one wire, and the schematic adds a sheet but no connector
        // count. The revision " B " is trimmed when it becomes the label.
        board.FormboardData.TitleBlock.Revision = " B ";
        var schematic = new FormboardSheet { SheetType = SheetType.Schematic, SchematicData = new SchematicData() };
        schematic.SchematicData.Symbols.Add(new SymbolInstance());
        project.Sheets.Add(board);
        project.Sheets.Add(schematic);
        project.ActiveSheetId = board.Id;

        var store = new ProjectCardStore(Path.Combine(_root, "cards"));
        var path = Path.Combine(_root, "Harness.vhproj");
        store.Store(ProjectCardSummary.From(project), path);

        // A lookup with extra spaces and upper case still finds the card, so paths match after
        // trimming and without regard to case.
        var card = store.Summary("  " + path.ToUpperInvariant() + " ");
        Assert.NotNull(card);
        Assert.Equal("2 connectors · 1 wire · 2 sheets", card!.Counts);
        Assert.Equal("Rev B", card.RevisionLabel);

        store.Remove(path);
        Assert.Null(store.Summary(path));
    }

    [Fact]
    public void ProjectCard_RendersAgainOnlyAfterTheIntervalOrWhenThePictureIsMissing()
    {
        var store = new ProjectCardStore(Path.Combine(_root, "cards"));
        var path = Path.Combine(_root, "Harness.vhproj");
        var t0 = new DateTime(2024, 5, 1, 12, 0, 0);
        // A path that was never rendered needs rendering.
        Assert.True(store.ShouldRender(path, t0));

        store.MarkRendered(path, t0);
        Assert.True(store.ShouldRender(path, t0.AddSeconds(5)));    // rendered, but no picture was written
        store.StoreThumbnail(new byte[] { 1, 2, 3 }, path);
        Assert.False(store.ShouldRender(path, t0.AddSeconds(5)));
        // Once a picture exists, rendering waits for the interval to pass: 5 seconds later is too
        // soon, and 31 seconds is past it.
        Assert.True(store.ShouldRender(path, t0.AddSeconds(31)));
    }
}
