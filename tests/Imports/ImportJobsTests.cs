/*
 * Groups import, design-check and release jobs. The KiCad tests parse S-expression schematic text
 * into a tree and read tags, escaped strings, positional values, points and numbers. They also
 * check that unclosed lists, unclosed strings and trailing text are refused with a message giving
 * the position. Board() builds a two-connector board that a design-rule test then seeds with a
 * second wire on a pin. The remaining tests copy a sheet from another project, walk a sheet
 * through release, a new revision and superseding, and strip revision suffixes from names.
 */
using IxdeLor.Models;
using IxdeLor.Services;
using Xunit;

namespace IxdeLor.Tests.Imports;

public class ImportJobsTests
{
    // ── KiCad: the schematic reader every KiCad import starts from ──

    private const string TwoResistors = """
        (kicad_sch (version 20230121) (generator eeschema)
          (paper "A4")
          (title_block (title "Divider \"v2\""))
          (lib_symbols
            (symbol "Device:R"
              (symbol "R_1_1"
                (pin passive line (at 0 3.81 270) (length 1.27) (number "1"))
                (pin passive line (at 0 -3.81 90) (length 1.27) (number "2")))))
          (wire (pts (xy 100 103.81) (xy 120 103.81)))
          ; two placed parts
          (symbol (lib_id "Device:R") (at 100 100 0) (property "Reference" "R1" (at 102.87 100 0)))
          (symbol (lib_id "Device:R") (at 120 100 90) (property "Reference" "R2" (at 122.87 100 0))))
        """;

    [Fact]
    public void KiCadSchematicTextIsReadIntoItsTree()
    {
        // Value(n) reads a list's n-th item with the tag at index 0, so Value(1) is the first
        // argument.
        var root = new SExpressionParser(TwoResistors).Parse();

        Assert.Equal("kicad_sch", root.Tag);
        // The escaped quotes inside the KiCad string come back unescaped.
        Assert.Equal("Divider \"v2\"", root.Child("title_block")!.Child("title")!.Value(1));
        Assert.Equal("Device:R", root.Child("lib_symbols")!.Child("symbol")!.Value(1));
        // Children gathers only the root's direct symbol lists, so the library symbol nested in
        // lib_symbols is left out, and the ';' line is skipped as a comment.
        var parts = root.Children("symbol").ToList();
        Assert.Equal(new[] { "R1", "R2" }, parts.Select(p => p.Child("property")!.Value(2)));
        // RequiredPoint reads the first two numbers of the named child, while Number(3) reads the
        // third, the rotation.
        Assert.Equal(new Point2D(120, 100), parts[1].RequiredPoint("at"));
        Assert.Equal(90, parts[1].Child("at")!.Number(3));
        var ends = root.Child("wire")!.Child("pts")!.Children("xy").Select(xy => xy.Point()).ToList();
        Assert.Equal(new[] { new Point2D(100, 103.81), new Point2D(120, 103.81) }, ends);
    }

    [Theory]
    [InlineData("(kicad_sch (paper \"A4\")", "Unclosed list")]
    [InlineData("(kicad_sch (title \"open)", "Unclosed quoted string")]
    [InlineData("(kicad_sch) (extra)", "Unexpected trailing content")]
    public void BrokenKiCadTextIsRefusedWithWhereItBroke(string text, string reason)
    {
        // Each message starts with the reason and gives a character offset, so the broken spot can
        // be found.
        var error = Assert.Throws<KiCadImportException>(() => new SExpressionParser(text).Parse());

        Assert.StartsWith(reason, error.Message);
        Assert.Contains("near character", error.Message);
    }

    [Fact]
    public void KiCadCoordinateThatIsMissingOrOutOfRangeIsRefused()
    {
        // The parser accepts 1e6 as a number, but RequiredPoint rejects it as a coordinate; a
        // missing 'size' child is refused too.
        var root = new SExpressionParser("(symbol (at 1e6 0) (uuid x))").Parse();

        Assert.Throws<KiCadImportException>(() => root.RequiredPoint("at"));
        Assert.Throws<KiCadImportException>(() => root.RequiredPoint("size"));
    }

    // ── Design-rule check: the multi-wire pin rule ──

    private static (FormboardData Board, FormboardNode J1, Connector Part) Board()
    {
        // Both nodes share this one connector part, so J1 and J2 use the same pin objects.
        var part = new Connector
        {
            PartNumber = "P-2",
            PinConfiguration = new List<ConnectorPin> { new() { Number = "1" }, new() { Number = "2" } }
        };
        var j1 = new FormboardNode { Designator = "J1", Connector = part };
        var j2 = new FormboardNode { Designator = "J2", Connector = part };
        var board = new FormboardData();
        board.Nodes.Add(j1);
        board.Nodes.Add(j2);
        // W1 joins pin 1 to pin 1 and W2 joins pin 2 to pin 2, leaving each pin with exactly one
        // wire.
        board.Wires.Add(new FormboardWire { WireId = "W1", StartNode = j1, StartPin = part.Pins[0], EndNode = j2, EndPin = part.Pins[0] });
        board.Wires.Add(new FormboardWire { WireId = "W2", StartNode = j1, StartPin = part.Pins[1], EndNode = j2, EndPin = part.Pins[1] });
        return (board, j1, part);
    }

    [Fact]
    public void DesignCheckFindsTwoWiresOnOnePinAndPassesACleanBoard()
    {
        var (board, j1, part) = Board();
        Assert.Empty(MultiWirePinService.Find(board));

        // Seeded fault: a third wire lands on J1 pin 1 beside W1.
        var loop = new FormboardWire { WireId = "W3", StartNode = j1, StartPin = part.Pins[0], EndNode = board.Nodes[1], EndPin = part.Pins[1] };
        board.Wires.Add(loop);

        var found = MultiWirePinService.Find(board);

        Assert.Equal(2, found.Count);
        var atJ1 = found[0];
        Assert.Equal("J1 pin 1", atJ1.Label);
        Assert.Equal(new[] { "W1", "W3" }, atJ1.Wires.Select(w => w.WireId));
        Assert.Equal("J2 pin 2", found[1].Label);
    }

    // ── Sheets from another project ──

    [Fact]
    public void SheetFromAnotherProjectArrivesUnderAFreeNameWithTheConnectorItUses()
    {
        var (board, _, part) = Board();
        var donor = new Project { Name = "Pump" };
        donor.Connectors.Add(part);
        // The target already holds a sheet named 'main', which counts as a clash despite the
        // different case, so the copy becomes 'Main (2)'.
        donor.Sheets.Add(new FormboardSheet { Name = "Main", SheetType = SheetType.FormBoard, FormboardData = board });
        var target = new Project();
        target.Sheets.Add(new FormboardSheet { Name = "main" });

        var result = SheetImportService.ImportSheet(target, donor, donor.Sheets[0]);

        Assert.Equal("Main (2)", result.Sheet.Name);
        Assert.Contains(result.Sheet, target.Sheets);
        Assert.NotEqual(donor.Sheets[0].Id, result.Sheet.Id);
        Assert.NotSame(board, result.Sheet.FormboardData);
        // The donor's connector is added to the target once. The second import at the end adds
        // none, because that connector is already there.
        Assert.Equal(1, result.ConnectorsAdded);
        Assert.Equal(part.Id, Assert.Single(target.Connectors).Id);
        // The copy's wires hold the copy's own nodes, so editing it leaves the donor alone.
        var copied = result.Sheet.FormboardData!;
        Assert.Same(copied.Nodes[0], copied.Wires[0].StartNode);
        Assert.Equal(0, SheetImportService.ImportSheet(target, donor, donor.Sheets[0]).ConnectorsAdded);
    }

    // ── Release and revisions ──

    [Fact]
    public void ReleaseIsRecordedOnTheSheetAndShownOnItsMarks()
    {
        var project = new Project();
        // A new sheet starts as a draft and carries the DRAFT watermark.
        var sheet = project.CreateSheet(SheetType.FormBoard, "Harness");
        sheet.FormboardData!.TitleBlock.DrawingNumber = "H-100";
        Assert.Equal("DRAFT", DrawingRelease.WatermarkText(sheet));

        // The releaser's name is trimmed before it is stored, and the first release adds revision
        // A to the title block.
        DrawingRelease.Release(sheet, " Ann ", at: new DateTime(2024, 5, 1, 9, 0, 0));

        Assert.True(DrawingRelease.IsLocked(sheet));
        Assert.Equal("Ann", sheet.ReleasedBy);
        var row = Assert.Single(sheet.FormboardData.TitleBlock.Revisions);
        Assert.Equal(("A", "Initial release", "Ann"), (row.Number, row.Description, row.ApprovedBy));
        Assert.Equal("RELEASED", DrawingRelease.Badge(sheet));
        // A released, current sheet shows no canvas watermark even with marks shown.
        Assert.Null(DrawingRelease.CanvasWatermarkText(sheet, marksShown: true));
        Assert.StartsWith("RELEASED  REV A  ", DrawingRelease.StampText(sheet));

        // A new revision is a draft copy beside it; releasing that supersedes Rev A.
        var revB = DrawingRelease.NewRevision(project, sheet);
        Assert.Equal(("Harness Rev B", "B", "DRAFT"), (revB.Name, DrawingRelease.RevisionOf(revB), DrawingRelease.WatermarkText(revB)));
        Assert.Equal(1, project.Sheets.IndexOf(revB));
        Assert.False(DrawingRelease.IsLocked(revB));
        DrawingRelease.Release(revB, "Bo");
        // The call returns the older released sheets it marked, here just Rev A.
        var superseded = DrawingRelease.SupersedeOlderReleases(project, revB);

        Assert.Same(sheet, Assert.Single(superseded));
        Assert.Equal("SUPERSEDED", DrawingRelease.Badge(sheet));
        Assert.Equal("SUPERSEDED", DrawingRelease.CanvasWatermarkText(sheet, marksShown: true));
        // With marks hidden, the canvas drops the SUPERSEDED watermark as well.
        Assert.Null(DrawingRelease.CanvasWatermarkText(sheet, marksShown: false));
        // For the old sheet, CurrentRelease points at the sheet that replaced it.
        Assert.Same(revB, DrawingRelease.CurrentRelease(project, sheet));
    }

    [Fact]
    public void BaseNameDropsOnlyAWholeRevisionSuffix()
    {
        // A name without a suffix stays unchanged.
        Assert.Equal("Preview", DrawingRelease.BaseName("Preview"));
        // Only the trailing suffix is removed, and the word before it stays.
        Assert.Equal("Harness Preview", DrawingRelease.BaseName("Harness Preview Rev B"));
        // The accepted suffixes vary in case, a dot after 'rev', brackets or parentheses, the full
        // word Revision, and a digit or letter with or without a space.
        foreach (var name in new[] { "Harness Rev A", "Harness rev.B", "Harness (Revision 3)", "Harness [rev 2]", "Harness Rev2", "Harness RevB" })
            Assert.Equal("Harness", DrawingRelease.BaseName(name));
    }
}
