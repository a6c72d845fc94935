/*
 * Builds one project with a single formboard sheet holding connector J1 and a wire leaving it,
 * then exercises the AR board package. The tests create a package from the saved project text and
 * a marker grid, encode and parse it back, issue a second revision against the first, and reject a
 * grid that does not fit the sheet. Saved() reads the shared fields on every call, so mutating
 * _connector between calls changes what gets serialized; the revision test depends on this.
 */
using IxdeLor.ARExchange;
using IxdeLor.Models;
using IxdeLor.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxdeLor.Tests.Exports;

public class ArPackageTests
{
    /// <summary>
    /// Kept as a field so a test can rename or move the connector after the first package is made.
    /// </summary>
    private readonly FormboardNode _connector = new() { Designator = "J1", Position = new Point2D(100, 100) };
    private readonly FormboardSheet _sheet;
    private readonly Project _project;

    public ArPackageTests()
    {
        var wire = new FormboardWire
        {
            StartNode = _connector,
            RoutePoints = new() { new Point2D(100, 100), new Point2D(300, 100) }
        };
        _sheet = new FormboardSheet
        {
            Name = "Main board", SheetType = SheetType.Formboard, Width = 792, Height = 612,
            FormboardData = new FormboardData { Nodes = { _connector }, Wires = { wire } }
        };
        _project = new Project { Name = "Demo", Sheets = new() { _sheet } };
    }

    /// <summary>
    /// Serialized fresh on each call so that the current state of the mutated objects is captured.
    /// </summary>
    private string Saved() => ProjectFileService.Serialize(_project);

    // The grid the PDF export prints on the 11 x 8.5 in sheet: 3 in spacing, 50 pt markers.
    private static string Markers(double width = 792, double height = 612) =>
        ArBoardPackage.MarkerGrid(width, height, 3 * 72, 50);

    [Fact]
    public void PackageOfASavedBoardReadsBack()
    {
        var package = ArBoardPackage.Create(Saved(), Saved(), _sheet.Id.ToString(), Markers(), "demo");

        var read = ArBoardPackage.Parse(package.Encode());

        Assert.Equal(1, read.Revision);
        Assert.Equal("Main board", read.Name);
        Assert.Equal(_sheet.Id.ToString(), read.SheetId);
        Assert.Equal(ArBoardPackage.Hash(Saved()), read.ProjectSha256);
        // For the 792 pt width at 216 pt (3 in) spacing, the marker JSON is expected to report 4
        // columns.
        Assert.Equal(4, (int)JObject.Parse(read.MarkerJson)["Cols"]!);
    }

    [Fact]
    public void RevisionKeepsThePrintedBaselineAndRefusesAMovedConnector()
    {
        var first = ArBoardPackage.Create(Saved(), Saved(), _sheet.Id.ToString(), Markers(), "demo");

        // Renaming a connector leaves its position alone, so the revision must keep the first
        // package's board id and print-geometry hash.
        _connector.Designator = "J1A";
        // The revision passes empty strings for the other project text, the marker grid and the
        // last argument, with the earlier package passed last; the revision number goes from 1 to
        // 2.
        var second = ArBoardPackage.Create(Saved(), "", _sheet.Id.ToString(), "", "", first);
        Assert.Equal(2, second.Revision);
        Assert.Equal(first.BoardId, second.BoardId);
        Assert.Equal(first.PrintGeometrySha256, second.PrintGeometrySha256);

        // Moving J1 by 40 pt changes the printed geometry, so Create must throw
        // InvalidDataException against the same baseline.
        _connector.Position = new Point2D(140, 100);
        Assert.Throws<InvalidDataException>(() =>
            ArBoardPackage.Create(Saved(), "", _sheet.Id.ToString(), "", "", first));
    }

    [Fact]
    public void MarkerGridMustMatchTheSheetAtActualSize()
    {
        // A grid built for a 1224 x 792 pt sheet does not match the 792 x 612 pt board and must be
        // refused.
        Assert.Throws<InvalidDataException>(() =>
            ArBoardPackage.Create(Saved(), Saved(), _sheet.Id.ToString(), Markers(1224, 792), "demo"));
    }
}
