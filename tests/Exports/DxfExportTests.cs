/*
 * Writes a DXF file from a small formboard and reads it back as raw group-code/value pairs to
 * check its structure. The checks cover the version string, the order of sections and tables, the
 * required named objects, unique handles below $HANDSEED, model-space ownership of every entity,
 * and the geometry of a covering outline and the title block. Pairs splits the file into pairs,
 * Records groups them at each 0 code, and Values pulls the numbers for one code. A second test
 * checks that merged-segment computation keeps a loose-ended branch out of its parent wire's runs.
 */
using System.Globalization;
using IxdeLor.Models;
using IxdeLor.Services;
using Xunit;

namespace IxdeLor.Tests.Exports;

public class DxfExportTests
{
    /// <summary>The file as (group code, value) pairs.</summary>
    private static List<(int Code, string Value)> Pairs(string path)
    {
        // DXF alternates a group-code line with a value line, and the integer halving drops any
        // odd trailing line. Codes are trimmed because they may be space-padded, while values keep
        // their text exactly as written.
        var lines = File.ReadAllLines(path);
        return Enumerable.Range(0, lines.Length / 2)
            .Select(i => (int.Parse(lines[2 * i].Trim(), CultureInfo.InvariantCulture), lines[2 * i + 1])).ToList();
    }

    /// <summary>Each record (a 0 group and the groups up to the next 0) with its groups.</summary>
    private static List<(string Type, List<(int Code, string Value)> Groups)> Records(List<(int Code, string Value)> pairs)
    {
        // Each 0 group opens a new record, and the groups after it are appended to the latest
        // record. The first pair must therefore be a 0 group, or records[^1] would have nothing to
        // index.
        var records = new List<(string, List<(int, string)>)>();
        foreach (var pair in pairs)
            if (pair.Code == 0) records.Add((pair.Value, new()));
            else records[^1].Item2.Add(pair);
        return records;
    }

    /// <summary>
    /// Values are parsed with the invariant culture because DXF writes decimals with a point.
    /// </summary>
    private static IEnumerable<double> Values(List<(int Code, string Value)> groups, int code) =>
        groups.Where(g => g.Code == code).Select(g => double.Parse(g.Value, CultureInfo.InvariantCulture));

    [Fact]
    public void A2000ExportHasTheVersionsStructureAndTheCoveringsOutline()
    {
        // A 10 in wire between two loose ends, with a 1/2 in split loom over its middle 80%, on a
        // custom 600 × 400 mm sheet.
        var wire = new FormboardWire
        {
            StartLooseEnd = new FormboardLooseEnd { Position = new Point2D(0, 0) },
            EndLooseEnd = new FormboardLooseEnd { Position = new Point2D(720, 0) },
        };
        var data = new FormboardData
        {
            PrintSize = FormboardPrintSize.Custom, LengthUnit = LengthUnit.Millimeters,
            CustomWidth = 600, CustomHeight = 400, Orientation = SheetOrientation.Landscape,
        };
        data.Wires.Add(wire);
        // Coverings are keyed as "wire id:segment index", and segment 0 is the whole straight run
        // here. An offset of 0.1 at each end leaves the middle 80% covered.
        data.SegmentCoverings[$"{wire.Id}:0"] = new List<WireCovering>
        {
            new() { Type = CoveringType.SplitLoom, Size = "1/2", StartOffset = 0.1, EndOffset = 0.1, Label = "LOOM 1/2", ShowLabel = true },
        };
        // A unique temp name keeps parallel runs apart, and the finally block deletes the file
        // even when an assertion fails.
        var path = Path.Combine(Path.GetTempPath(), $"ixdelor-{Guid.NewGuid():N}.dxf");
        try
        {
            new DXFExportService(new DXFExportConfiguration { DxfVersion = "AC1015" }).Export(data, path);
            var pairs = Pairs(path);
            var records = Records(pairs);

            Assert.Equal((0, "EOF"), pairs[^1]);
            // AC1015 is the DXF version code for AutoCAD 2000, which the configuration requested.
            Assert.Contains((1, "AC1015"), pairs);
            // Section names are the values that directly follow each (0, SECTION) pair.
            Assert.Equal(new[] { "HEADER", "CLASSES", "TABLES", "BLOCKS", "ENTITIES", "OBJECTS" },
                pairs.Where((p, i) => i > 0 && pairs[i - 1] == (0, "SECTION")).Select(p => p.Value));
            // Each table's name is read from the first group of its TABLE record.
            Assert.Equal(new[] { "VPORT", "LTYPE", "LAYER", "STYLE", "VIEW", "UCS", "APPID", "DIMSTYLE", "BLOCK_RECORD" },
                records.Where(r => r.Type == "TABLE").Select(r => r.Groups[0].Value));
            foreach (var name in new[] { "*ACTIVE", "ByBlock", "ByLayer", "STANDARD", "ACAD", "*Model_Space", "*Paper_Space", "COVERINGS" })
                Assert.Contains((2, name), pairs);
            Assert.Contains((3, "ACAD_GROUP"), pairs);

            // Every handle is unique and below the seed; every entity belongs to *Model_Space.
            var handles = pairs.Where((p, i) => (p.Code == 5 || p.Code == 105) && pairs[i - 1] != (9, "$HANDSEED"))
                .Select(p => Convert.ToInt32(p.Value, 16)).ToList();
            Assert.Equal(handles.Count, handles.Distinct().Count());
            // The seed is hex, and every real handle must lie below it so that new handles can be
            // allocated from the seed upward.
            int seed = Convert.ToInt32(pairs[pairs.IndexOf((9, "$HANDSEED")) + 1].Value, 16);
            Assert.All(handles, h => Assert.True(h < seed));
            // The model-space block record's own handle is its first group, and each entity names
            // that handle as its owner through code 330.
            string modelSpace = records.First(r => r.Type == "BLOCK_RECORD" && r.Groups.Contains((2, "*Model_Space"))).Groups[0].Value;
            int entities = records.FindIndex(r => r.Type == "SECTION" && r.Groups[0].Value == "ENTITIES");
            // Entities are the records between the ENTITIES section header and its ENDSEC.
            var drawn = records.Skip(entities + 1).TakeWhile(r => r.Type != "ENDSEC").ToList();
            Assert.All(drawn, r => Assert.Contains((330, modelSpace), r.Groups));

            // The loom covers 1 to 9 in (25.4 to 228.6 mm), 1/2 in (12.7 mm) wide about the wire.
            var loom = Assert.Single(drawn, r => r.Groups.Contains((8, "COVERINGS"))).Groups;
            // A group 70 value of 1 marks the polyline as closed.
            Assert.Contains((70, "1"), loom);
            Assert.Equal(25.4, Values(loom, 10).Min(), 3);
            Assert.Equal(228.6, Values(loom, 10).Max(), 3);
            Assert.Equal(-6.35, Values(loom, 20).Min(), 3);
            Assert.Equal(6.35, Values(loom, 20).Max(), 3);
            Assert.Contains(drawn, r => r.Type == "TEXT" && r.Groups.Contains((1, "LOOM 1/2")));

            // The title block sits 420 pt (148.2 mm) in from the right edge of the 600 mm sheet.
            var titleBlock = drawn.First(r => r.Type == "LWPOLYLINE" && r.Groups.Contains((8, "TITLEBLOCK"))).Groups;
            // 420 pt × 25.4 / 72 ≈ 148.17 mm, so the block's left edge sits at about 451.83 mm.
            Assert.Equal(600 - 420 * 25.4 / 72, Values(titleBlock, 10).Min(), 3);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ABranchBetweenLooseEndsJoinsNoneOfItsParentsRuns()
    {
        // A wire between two loose ends and a branch leaving its middle, also between loose ends.
        var parent = new FormboardWire
        {
            StartLooseEnd = new FormboardLooseEnd { Position = new Point2D(0, 0) },
            EndLooseEnd = new FormboardLooseEnd { Position = new Point2D(200, 0) },
            Waypoints = { new Point2D(100, 0) },
        };
        var branch = new FormboardWire
        {
            StartLooseEnd = new FormboardLooseEnd { Position = new Point2D(100, 0) },
            EndLooseEnd = new FormboardLooseEnd { Position = new Point2D(100, 100) },
        };
        // The branch node sits on the parent's waypoint and lists the branch wire as connected,
        // yet both wires end at loose ends.
        var node = new BranchNode { Position = new Point2D(100, 0), ParentWireId = parent.Id, ConnectedBranches = { branch.Id } };

        var segments = MergedSegmentService.Compute(new[] { parent, branch }, new[] { node }, 0);

        // A segment listing both ids would mean the branch had been folded into one of the
        // parent's runs.
        Assert.DoesNotContain(segments, s => s.WireIds.Contains(parent.Id) && s.WireIds.Contains(branch.Id));
    }
}
