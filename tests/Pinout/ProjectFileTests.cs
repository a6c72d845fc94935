/*
 * Checks saving and reopening project files, the Excel and PDF exports, and the trial refusal.
 * Everything goes through the shared ProjectService.Instance and the static TrialLimits.Override.
 * SampleProject builds its project through the service, so SaveProject(path) writes that project
 * without it being passed in. Each test sets the override before acting and clears it in finally.
 * PinnedTrialCollection disables parallel runs so two tests never set the override at once. Tests
 * that load or save remove their temp path from the recent-projects list again, so it doesn't keep
 * pointing at deleted files.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using ECUPinoutManager.Models;
using ECUPinoutManager.Services;
using IxdeLor.Services.Licensing;
using Xunit;

namespace IxdeLor.Tests.Pinout;

// Pinning the trial state is process-wide, so nothing else may run meanwhile.
[CollectionDefinition("pinned trial", DisableParallelization = true)]
public class PinnedTrialCollection;

/// <summary>Saving, reopening and exporting go through the trial gate, so these run with it pinned.</summary>
[Collection("pinned trial")]
public class ProjectFileTests
{
    // A 1x1 PNG.
    private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";

    /// <summary>
    /// Unique temp file name with the given extension, so runs never share a file.
    /// </summary>
    private static string TempPath(string ext) => Path.Combine(Path.GetTempPath(), $"pinout-{Guid.NewGuid():N}{ext}");

    /// <summary>
    /// NewProject makes this the service's current project, which SaveProject later writes.
    /// AddPinRange adds pins "1" and "2", and AddPin adds "10". That makes Pins[2] pin "10" and
    /// leaves pin 2 blank.
    /// </summary>
    private static Project SampleProject()
    {
        var service = ProjectService.Instance;
        var project = service.NewProject();
        project.Title = "SWAP";
        project.Application = "2005 Silvia";
        project.Author = "Sam";
        project.ConversionEngine = "LS3";
        var connector = service.AddConnector("ECU-A", "Main plug");
        connector.Location = "Kick panel";
        connector.ConnectorNotes = "Gray";
        connector.FrontViewImage = Png;
        service.AddPinRange(connector, 1, 2);
        // "10" sorts after "2" only in numeric order, so the export tests can tell numeric order
        // from plain string order.
        service.AddPin(connector, "10");
        connector.Pins[0].WireColor = "BLK/WHT";
        connector.Pins[0].Function = "GND";
        connector.Pins[2].WireColor = "RED";
        connector.Pins[2].Function = "IGN";
        return project;
    }

    [Fact]
    public void ASavedProjectReopensWithItsConnectorsAndPins()
    {
        var path = TempPath(".pm");
        TrialLimits.Override = () => false;
        try
        {
            var service = ProjectService.Instance;
            var saved = SampleProject();
            // SaveProject takes only a path and writes the current project built by SampleProject.
            service.SaveProject(path);
            // The file starts with the four ASCII bytes "PMGR", so it is not bare JSON.
            Assert.Equal("PMGR", Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 4));

            // Closing first makes LoadProject build a fresh object, which is why the NotSame
            // assert holds.
            service.CloseProject();
            var loaded = service.LoadProject(path);

            Assert.NotSame(saved, loaded);
            // The Id survives the round trip even though the object is new.
            Assert.Equal(saved.Id, loaded.Id);
            Assert.Equal(("SWAP", "2005 Silvia", "Sam", "LS3"), (loaded.Title, loaded.Application, loaded.Author, loaded.ConversionEngine));
            Assert.Equal(path, loaded.FilePath);
            var connector = Assert.Single(loaded.Connectors);
            Assert.Equal(("ECU-A", "Main plug", "Kick panel", "Gray", Png),
                (connector.Name, connector.Description, connector.Location, connector.ConnectorNotes, connector.FrontViewImage));
            Assert.Equal(new[] { "1", "2", "10" }, connector.Pins.Select(p => p.PinNumber));
            Assert.Equal(("BLK/WHT", "GND"), (connector.Pins[0].WireColor, connector.Pins[0].Function));
            // A just-loaded project has no unsaved changes, and its path heads the recent list.
            Assert.False(service.HasUnsavedChanges);
            Assert.Equal(path, service.GetRecentProjects()[0].FilePath);
        }
        finally
        {
            TrialLimits.Override = null;
            // Removes the temp path from the recent list so it doesn't keep an entry for a deleted
            // file.
            ProjectService.Instance.RemoveFromRecentProjects(path);
            File.Delete(path);
        }
    }

    [Fact]
    public void APlainJsonProjectFileStillOpens()
    {
        var path = TempPath(".json");
        try
        {
            var project = new Project { Title = "OLD" };
            project.Connectors.Add(new Connector { Name = "C1" });
            // A Project serialized as bare JSON, without the leading marker, must still load.
            File.WriteAllText(path, JsonSerializer.Serialize(project));

            var loaded = ProjectService.Instance.LoadProject(path);
            Assert.Equal("OLD", loaded.Title);
            Assert.Equal("C1", Assert.Single(loaded.Connectors).Name);
        }
        finally
        {
            ProjectService.Instance.RemoveFromRecentProjects(path);
            File.Delete(path);
        }
    }

    [Fact]
    public void TheExportListsEachConnectorsPinsInNumberOrderWithTheirColours()
    {
        var path = TempPath(".xlsx");
        TrialLimits.Override = () => false;
        try
        {
            ExportService.ExportProjectToExcel(path, SampleProject());

            using var wb = new XLWorkbook(path);
            var ws = wb.Worksheet(1);
            // The title cell reads the project's Application followed by " ECU Pinout".
            Assert.Equal("2005 Silvia ECU Pinout", ws.Cell(1, 1).GetString());
            // Finds the connector header and the table header by their text in column 1. The table
            // must come after the header.
            var header = ws.Column(1).CellsUsed().First(c => c.GetString() == "CONNECTOR: ECU-A").Address.RowNumber;
            int table = ws.Column(1).CellsUsed().First(c => c.GetString() == "PIN #").Address.RowNumber;
            Assert.True(table > header);
            // The three rows under PIN # are "1", "2", "10", which is numeric order.
            Assert.Equal(new[] { "1", "2", "10" }, new[] { 1, 2, 3 }.Select(i => ws.Cell(table + i, 1).GetString()));
            Assert.Equal("BLK/WHT", ws.Cell(table + 1, 2).GetString());
            Assert.Equal("GND", ws.Cell(table + 1, 4).GetString());
            // The BLK/WHT pin's colour swatch gets a black fill with white text. The RED pin's
            // swatch gets the fill asserted two lines down.
            Assert.Equal(XLColor.FromHtml("#000000"), ws.Cell(table + 1, 3).Style.Fill.BackgroundColor);
            Assert.Equal(XLColor.FromHtml("#FFFFFF"), ws.Cell(table + 1, 3).Style.Font.FontColor);
            Assert.Equal(XLColor.FromHtml("#FF373B"), ws.Cell(table + 3, 3).Style.Fill.BackgroundColor);
            // Only the front view is set, so exactly one picture is exported.
            Assert.Single(ws.Pictures);
        }
        finally
        {
            TrialLimits.Override = null;
            File.Delete(path);
        }
    }

    [Fact]
    public void ThePdfExportCarriesTheProjectAndEachConnectorsPinTable()
    {
        var path = TempPath(".pdf");
        TrialLimits.Override = () => false;
        try
        {
            ExportService.ExportProjectToPdf(path, SampleProject());

            using var pdf = UglyToad.PdfPig.PdfDocument.Open(path);
            var page = pdf.GetPage(1);
            var text = page.Text;
            Assert.Contains("2005 Silvia ECU Pinout", text);
            Assert.Contains("CONNECTOR: ECU-A", text);
            // Groups words by their rounded bottom edge into lines. PDF y grows upward, so sorting
            // in descending order lists lines from the top, and each line joins its words from
            // left to right.
            var lines = page.GetWords().GroupBy(w => Math.Round(w.BoundingBox.Bottom)).OrderByDescending(g => g.Key)
                .Select(g => string.Join(" ", g.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text))).ToList();
            Assert.Contains("Location: Kick panel", lines);
            // Under the table's header the pins run in number order, each row with its colour and function.
            int header = lines.IndexOf("PIN # WIRE COLOR FUNCTION SYSTEM NOTES");
            // Pin 2 has no colour or function, so its line is just "2". The notes line follows
            // straight after the last pin.
            Assert.Equal(new[] { "1 BLK/WHT GND", "2", "10 RED IGN", "Notes: Gray" }, lines.Skip(header + 1).Take(4));
            Assert.Single(page.GetImages());
        }
        finally
        {
            TrialLimits.Override = null;
            File.Delete(path);
        }
    }

    [Fact]
    public void ThePdfExportWrapsLongTextsAndGrowsTheirRows()
    {
        var path = TempPath(".pdf");
        TrialLimits.Override = () => false;
        try
        {
            var project = SampleProject();
            var connector = project.Connectors[0];
            // Thirty words with a line break among them.
            string Long(string prefix) => string.Concat(Enumerable.Range(1, 30).Select(i => $"{prefix}{i}{(i == 15 ? '\n' : ' ')}"));
            (connector.Pins[1].Function, connector.Pins[1].Notes, connector.ConnectorNotes) = (Long("fn"), Long("pn"), Long("cn"));
            ExportService.ExportProjectToPdf(path, project);

            using var pdf = UglyToad.PdfPig.PdfDocument.Open(path);
            var words = pdf.GetPage(1).GetWords().ToList();
            foreach (var prefix in new[] { "fn", "pn", "cn" })
                Assert.All(Enumerable.Range(1, 30), i => Assert.Single(words, w => w.Text == $"{prefix}{i}"));
            // The next pin's row starts below the wrapped function and note.
            Assert.True(words.Single(w => w.Text == "10").BoundingBox.Top
                < words.Where(w => w.Text.StartsWith("fn") || w.Text.StartsWith("pn")).Min(w => w.BoundingBox.Bottom));
        }
        finally
        {
            TrialLimits.Override = null;
            File.Delete(path);
        }
    }

    [Fact]
    public void InATrialNeitherSaveNorExportWritesAFile()
    {
        var pm = TempPath(".pm");
        var xlsx = TempPath(".xlsx");
        var pdf = TempPath(".pdf");
        // An override of true acts as a trial, so every write should be refused.
        TrialLimits.Override = () => true;
        try
        {
            var project = SampleProject();
            Assert.Throws<TrialRestrictedException>(() => ProjectService.Instance.SaveProject(pm));
            var refusal = Assert.Throws<TrialRestrictedException>(() => ExportService.ExportProjectToExcel(xlsx, project));
            Assert.StartsWith("Exporting is turned off during the free trial.", refusal.Message);
            Assert.Throws<TrialRestrictedException>(() => ExportService.ExportProjectToPdf(pdf, project));
            // None of the three refusals leaves a file behind.
            Assert.False(File.Exists(pm));
            Assert.False(File.Exists(xlsx));
            Assert.False(File.Exists(pdf));
        }
        finally
        {
            // Only the override needs clearing, since the asserts show no file was written.
            TrialLimits.Override = null;
        }
    }
}
