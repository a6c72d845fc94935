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
        var file = Path.Combine(AppStorage.Root, "workspace-layout.json");
        var before = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            WorkspaceLayoutService.Save(new WorkspaceLayoutState
            {
                NavigationCollapsed = true, InspectorVisible = false, BrowserWidth = 999, InspectorWidth = 10
            });
            var loaded = WorkspaceLayoutService.Load();
            Assert.True(loaded.NavigationCollapsed);
            Assert.False(loaded.InspectorVisible);
            Assert.Equal(420, loaded.BrowserWidth);
            Assert.Equal(240, loaded.InspectorWidth);

            File.WriteAllText(file, "{ not json");
            var fallback = WorkspaceLayoutService.Load();
            Assert.False(fallback.NavigationCollapsed);
            Assert.Equal(240, fallback.BrowserWidth);
        }
        finally
        {
            if (before == null) File.Delete(file); else File.WriteAllText(file, before);
        }
    }

    [Fact]
    public void InspectorCards_KeepKnownCardsOnce_MoveWithinBounds_AndAnEmptyChoiceSurvivesARestart()
    {
        var file = Path.Combine(_root, "inspector-cards.json");
        InspectorCards.UseStorage(file);
        Assert.Equal(InspectorCards.DefaultCards, InspectorCards.Shown);

        InspectorCards.Save(new[] { InspectorCards.Stats, "no-such-card", InspectorCards.Stats, InspectorCards.Find });
        Assert.Equal(new[] { InspectorCards.Stats, InspectorCards.Find }, InspectorCards.Shown);
        Assert.True(InspectorCards.Move(InspectorCards.Find, -1));
        Assert.False(InspectorCards.Move(InspectorCards.Find, -1));
        Assert.Equal(new[] { InspectorCards.Find, InspectorCards.Stats }, InspectorCards.Shown);

        InspectorCards.SetCustomDefaults(InspectorCards.Shown);
        InspectorCards.Save(Array.Empty<string>());
        InspectorCards.UseStorage(file);
        Assert.Empty(InspectorCards.Shown);
        InspectorCards.RestoreDefaults();
        Assert.Equal(new[] { InspectorCards.Find, InspectorCards.Stats }, InspectorCards.Shown);
    }

    [Fact]
    public void Acknowledgements_ReadEveryComponentAndItsLicenceFromTheShippedNotices()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "THIRD-PARTY-NOTICES.txt"))) dir = dir.Parent;
        Assert.NotNull(dir);
        var components = ThirdPartyNotices.Parse(File.ReadAllText(Path.Combine(dir!.FullName, "src", "THIRD-PARTY-NOTICES.txt")));

        var json = Assert.Single(components, c => c.Name == "Newtonsoft.Json");
        Assert.Equal("MIT", json.Licence);
        Assert.Equal("Copyright (c) 2007 James Newton-King", json.Copyright);
        Assert.Contains("Permission is hereby granted", json.Text);
        Assert.Equal("Apache 2.0", Assert.Single(components, c => c.Name == "SixLabors.ImageSharp").Licence);
        Assert.Equal("SIL Open Font License 1.1", Assert.Single(components, c => c.Name.StartsWith("Liberation Fonts")).Licence);
        Assert.Equal(9, components.Count);
    }

    [Fact]
    public void QuickStart_ReadsAnyCasedIndex_FindsTheStepInForce_AndTreatsDamageAsNoLessons()
    {
        var lessons = QuickStartLesson.Parse(JsonSerializer.Serialize(new[]
        {
            new { ID = "first", TITLE = "First board", VIDEO = "first", STEPS = new[] { new { START = 2.0, CAPTION = "Place" }, new { START = 10.0, CAPTION = "Route" } } }
        }));
        var lesson = Assert.Single(lessons);
        Assert.Equal("First board", lesson.Title);
        Assert.Equal("Place", lesson.StepAt(0)!.Caption);
        Assert.Equal("Place", lesson.StepAt(9.9)!.Caption);
        Assert.Equal("Route", lesson.StepAt(24)!.Caption);
        Assert.Empty(QuickStartLesson.Parse("[ {"));
        Assert.Empty(QuickStartLesson.Parse("null"));
    }
}
