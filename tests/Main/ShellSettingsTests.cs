/*
 * Tests shell state that is saved and read back at start. The layout is saved to and loaded from
 * AppStorage.Root. The Inspector card list and per-project notes live in a file chosen with
 * UseStorage. The third-party notices are parsed into components, and the Quick Start lesson index
 * is read. InspectorCards is static, so each test calls UseStorage on its own temp file first, and
 * MainStorage keeps these tests from running in parallel.
 */
using System.Text.Json;
using IxdeLor.Services;
using Xunit;

namespace IxdeLor.Tests.Main;

/// <summary>
/// What the shell keeps between runs and reads at start: the workspace layout, the Inspector
/// cards, the acknowledgements file and the Quick Start index.
/// </summary>
[Collection("MainStorage")]
public class ShellSettingsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("ixdelor-main-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void WorkspaceLayout_RoundTrips_ClampsStoredWidths_AndFallsBackOnADamagedFile()
    {
        // Out-of-range widths go in as given; Load is expected to clamp them, 999 down to 420 and
        // 10 up to 240.
        WorkspaceLayoutService.Save(new WorkspaceLayoutState
        {
            NavigationCollapsed = true, InspectorVisible = false, BrowserWidth = 999, InspectorWidth = 10
        });
        var loaded = WorkspaceLayoutService.Load();
        Assert.True(loaded.NavigationCollapsed);
        Assert.False(loaded.InspectorVisible);
        Assert.Equal(420, loaded.BrowserWidth);
        Assert.Equal(240, loaded.InspectorWidth);

        // Overwriting the layout file with broken JSON makes Load return defaults instead of
        // throwing.
        File.WriteAllText(Path.Combine(AppStorage.Root, "workspace-layout.json"), "{ not json");
        var fallback = WorkspaceLayoutService.Load();
        Assert.False(fallback.NavigationCollapsed);
        Assert.Equal(240, fallback.BrowserWidth);
    }

    [Fact]
    public void InspectorCards_KeepKnownCardsOnce_MoveWithinBounds_AndAnEmptyChoiceSurvivesARestart()
    {
        var file = Path.Combine(_root, "inspector-cards.json");
        InspectorCards.UseStorage(file);
        Assert.Equal(InspectorCards.DefaultCards, InspectorCards.Shown);

        // The unknown id and the repeated Stats are dropped, and the first-seen order is kept.
        InspectorCards.Save(new[] { InspectorCards.Stats, "no-such-card", InspectorCards.Stats, InspectorCards.Find });
        Assert.Equal(new[] { InspectorCards.Stats, InspectorCards.Find }, InspectorCards.Shown);
        // Moving Find up once puts it first. A second move would pass the top, so it returns false
        // and changes nothing.
        Assert.True(InspectorCards.Move(InspectorCards.Find, -1));
        Assert.False(InspectorCards.Move(InspectorCards.Find, -1));
        Assert.Equal(new[] { InspectorCards.Find, InspectorCards.Stats }, InspectorCards.Shown);

        // The current order becomes the custom defaults, then an empty choice is saved. Reloading
        // the same file shows the empty list survives instead of falling back to defaults, and
        // RestoreDefaults brings back the custom order.
        InspectorCards.SetCustomDefaults(InspectorCards.Shown);
        InspectorCards.Save(Array.Empty<string>());
        InspectorCards.UseStorage(file);
        Assert.Empty(InspectorCards.Shown);
        InspectorCards.RestoreDefaults();
        Assert.Equal(new[] { InspectorCards.Find, InspectorCards.Stats }, InspectorCards.Shown);
    }

    [Fact]
    public void InspectorCards_ANewNoteBeyondTheCapIsKept()
    {
        InspectorCards.UseStorage(Path.Combine(_root, "inspector-cards.json"));
        // 202 projects each save a note; the last one saved must still be found, so any trimming
        // to a cap must not remove the newest note.
        var projects = Enumerable.Range(0, 202).Select(_ => Guid.NewGuid()).ToList();
        foreach (var project in projects) InspectorCards.SaveNotes(project, "note");
        Assert.Equal("note", InspectorCards.NotesFor(projects[^1]));
    }

    [Fact]
    public void Acknowledgements_SplitTheNoticesIntoComponentsWithTheirLicences()
    {
        var rule = new string('-', 40);
        var notices = string.Join("\r\n", "Text before the first heading.",
            rule, "Components licensed under the MIT License", rule, "  Alpha  Copyright (c) A", "  Beta", "", "MIT text",
            rule, "Components licensed under the Apache License, Version 2.0", rule, "  Gamma  Copyright (c) G", "", "Apache text",
            rule, "SIL Open Font License 1.1", rule, "  Fonts", "  Copyright (c) F", "", "Font text",
            rule, "Notes", rule, "A plain note.");

        var components = ThirdPartyNotices.Parse(notices);

        Assert.Equal(new[]
        {
            ("Alpha", "MIT", "Copyright (c) A", "MIT text"), ("Beta", "MIT", "", "MIT text"),
            ("Gamma", "Apache 2.0", "Copyright (c) G", "Apache text"),
            ("Fonts", "SIL Open Font License 1.1", "Copyright (c) F", "Font text"), ("Notes", "", "", "A plain note."),
        }, components.Select(c => (c.Name, c.Licence, c.Copyright, c.Text)));

        // Walks up from the test binaries to the folder that holds src/THIRD-PARTY-NOTICES.txt, so
        // the real notices file is parsed too.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "THIRD-PARTY-NOTICES.txt"))) dir = dir.Parent;
        var shipped = ThirdPartyNotices.Parse(File.ReadAllText(Path.Combine(dir!.FullName, "src", "THIRD-PARTY-NOTICES.txt")));
        // The shipped file parses: it names components, each with its licence.
        Assert.NotEmpty(shipped);
        Assert.DoesNotContain(shipped, c => c.Licence == "");
    }

    [Fact]
    public void QuickStart_ReadsAnyCasedIndex_FindsTheStepInForce_AndTreatsDamageAsNoLessons()
    {
        // The property names are serialized in upper case to show the index is read regardless of
        // case.
        var lessons = QuickStartLesson.Parse(JsonSerializer.Serialize(new[]
        {
            new { ID = "first", TITLE = "First board", VIDEO = "first", STEPS = new[] { new { START = 2.0, CAPTION = "Place" }, new { START = 10.0, CAPTION = "Route" } } }
        }));
        var lesson = Assert.Single(lessons);
        Assert.Equal("First board", lesson.Title);
        // StepAt picks the step in force at a time. At 0 seconds, before the first step's 2-second
        // start, the first step is still returned; 9.9 is still Place and 24 is Route.
        Assert.Equal("Place", lesson.StepAt(0)!.Caption);
        Assert.Equal("Place", lesson.StepAt(9.9)!.Caption);
        Assert.Equal("Route", lesson.StepAt(24)!.Caption);
        // Truncated JSON and a JSON null both give an empty list rather than an exception.
        Assert.Empty(QuickStartLesson.Parse("[ {"));
        Assert.Empty(QuickStartLesson.Parse("null"));
    }
}
