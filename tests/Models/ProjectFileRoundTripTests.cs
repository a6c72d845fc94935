/*
 * Round-trips a project through ProjectFileService. SampleProject builds one schematic sheet and
 * one formboard sheet, each holding many kinds of item. The tests serialize the project and read
 * it back, deep-copy it, read a file that names a disallowed type, and restore a wire from a
 * fragment. The formboard wire refers to the very node, pin and splice held in the sheet's lists,
 * so the tests check these stay one shared object after reading instead of becoming separate
 * copies.
 */
using IxdeLor.Models;
using IxdeLor.Services;
using Newtonsoft.Json;
using Xunit;

namespace IxdeLor.Tests.ModelTests;

public class ProjectFileRoundTripTests
{
    /// <summary>A project with one schematic and one formboard sheet, a few items on each.</summary>
    private static Project SampleProject()
    {
        // A customer and the Toyota colour code are set so that project-level settings are written
        // too.
        var project = new Project { Name = "Loom", Author = "QA", Customer = new ProjectCustomer { Name = "Acme" } };
        project.Settings.ColorCodeStandard = ColorCodeStandard.Toyota;

        var schematic = project.CreateSheet(SheetType.Schematic, "Wiring");
        var data = schematic.SchematicData!;
        // J1 carries non-default enums, a custom property and one pin, and the wire below refers
        // to both J1 and that pin by Id.
        var j1 = new SymbolInstance
        {
            Type = SymbolType.Connector, Designator = "J1", Position = new Point2D(100, 200), Rotation = 90,
            ConnectorStyle = ConnectorStyle.DSub, LabelFontWeight = FontWeightOption.Bold,
            CustomProperties = { ["notes"] = "keep dry" },
            Pins = { new PinInstance { Name = "1", Position = new Point2D(-30, 0), Orientation = PinOrientation.Left } }
        };
        var r1 = new SymbolInstance { Type = SymbolType.Resistor, Designator = "R1", Value = "10k", Position = new Point2D(300, 200),
            Pins = { new PinInstance { Name = "1", Position = new Point2D(-38, 0) } } };
        data.Symbols.AddRange(new[] { j1, r1 });
        // Two waypoints with one radius and a freely placed label with an offset give route
        // details that must survive the round trip.
        var wire = new WireConnection
        {
            WireId = "W1", Color = "RED", Gauge = "20 AWG", StripePattern = StripePattern.Spiral, CornerStyle = CornerStyle.Fillet,
            FromSymbolId = j1.Id, FromPinId = j1.Pins[0].Id, ToSymbolId = r1.Id, ToPinId = r1.Pins[0].Id,
            Waypoints = { new Point2D(100, 170), new Point2D(262, 200) }, WaypointRadii = { 5 },
            Labels = { new WireLabel { Text = "W1", LabelType = WireLabelType.Combined, DisplayMode = WireLabelDisplayMode.Free, Offset = new Point2D(3, -9) } }
        };
        data.Wires.Add(wire);
        // The twisted pair refers to the wire only by its Id.
        data.TwistedPairGroups.Add(new TwistedPairGroup { Designator = "TP1", WireIds = { wire.Id } });
        data.TextAnnotations.Add(new TextAnnotation { Text = "NOTE", TextAlignment = TextAlignmentOption.Justify, BorderStyle = BorderStyle.Dashed,
            Table = new SheetTable() });
        data.Images.Add(new SchematicImage { ImageData = new byte[] { 1, 2, 3 }, Size = new Size2D(40, 20), AboveWires = true });
        data.Dimensions.Add(new DimensionAnnotation { Start = new Point2D(0, 0), End = new Point2D(144, 0) });
        // The revision cloud goes in the ordinary shape list, so RevisionCloud.IsCloud must still
        // recognise it after reading.
        data.Shapes.Add(RevisionCloud.Create(new Point2D(10, 10), new Point2D(90, 60), "B"));
        data.NextDesignatorNumbers["J"] = 2;
        data.TitleBlockData.DrawingNumber = "D-100";

        var board = project.CreateSheet(SheetType.Formboard, "Board");
        var fb = board.FormboardData!;
        // This one pin object is both in the connector's PinConfiguration and the wire's StartPin,
        // which is what the Assert.Same checks rely on.
        var pin = new ConnectorPin { Number = "1", Name = "PWR", Type = ConnectorPinType.Power };
        var node = new FormboardNode
        {
            Designator = "J1", Position = new Point2D(50, 50), SelectedViewType = ConnectorViewType.Side,
            Connector = new Connector { PartNumber = "DT04-2P", Type = "Connector", PinConfiguration = new List<ConnectorPin> { pin } },
            PerViewFlipH = { [ConnectorViewType.Front] = true }
        };
        var splice = new FormboardSplice { Designator = "SP1", Position = new Point2D(400, 50), Type = SpliceType.Solder };
        // Segment 0 is locked at 150. The free segment runs from the waypoint (200,80) to the
        // splice at (400,50), which is where the expected length's second term comes from.
        var fbWire = new FormboardWire
        {
            WireId = "W1", Gauge = "20 AWG", StartNode = node, StartPin = pin, EndSplice = splice,
            Waypoints = { new Point2D(200, 80) }, SegmentLengthConstraints = { [0] = 150 },
            Labels = { new WireLabel { Text = "PWR" } }
        };
        // The splice connection names the wire by Id while the wire holds the splice object, so
        // the link is written in both directions.
        splice.Connections.Add(new SpliceConnection { WireId = fbWire.Id, PinLabel = "L1" });
        fb.Nodes.Add(node);
        fb.Splices.Add(splice);
        fb.Wires.Add(fbWire);
        // The conductor, manufacturing and drawing lengths all differ, so the expected 120 shows
        // which one CalculatedLength uses.
        fb.Wires.Add(new FormboardWire { WireId = "W2",
            ZukenSource = new ZukenWireSource { ConductorLengthPoints = 100, ManufacturingLengthPoints = 120, DrawingLengthPoints = 40 } });
        fb.BranchNodes.Add(new BranchNode { Position = new Point2D(200, 80), ParentWireId = fbWire.Id,
            DimensionConstraint = new BranchDimensionConstraint { ReferencePoint = BranchReferencePoint.FromEnd, Distance = 12 } });
        fb.Notes.Add(new FormboardNote { Text = "Tape here", BorderStyle = NoteBorderStyle.Dotted, TextAlignment = NoteTextAlignment.Right });
        fb.Images.Add(new FormboardImage { ImageData = new byte[] { 9 } });
        fb.ConnectionTables.Add(new ConnectionTable { ConnectorId = node.Id, ListOption = ConnectionTableListOption.Splice });
        fb.SegmentCoverings["seg-1"] = new List<WireCovering> { new() { Type = CoveringType.HeatShrink } };
        fb.LengthUnit = LengthUnit.Millimeters;

        // The active sheet is the schematic, which reads back as the sheet named Wiring.
        project.ActiveSheetId = schematic.Id;
        return project;
    }

    [Fact]
    public void SavedProjectReadsBackWithEverythingItHeld()
    {
        var project = SampleProject();
        var json = ProjectFileService.Serialize(project);
        var loaded = ProjectFileService.DeserializeFragment<Project>(json)!;

        // Written again, the loaded project gives the same file: nothing was dropped on reading.
        Assert.Equal(json, ProjectFileService.Serialize(loaded));
        // Enums are written by name, so reordering an enum never changes what a file means.
        Assert.Contains("\"FromEnd\"", json);
        // One enum from the formboard branch constraint and one from the schematic wire are both
        // found by name.
        Assert.Contains("\"Spiral\"", json);

        Assert.Equal("Wiring", loaded.ActiveSheet!.Name);
        var data = loaded.Sheets[0].SchematicData!;
        Assert.Equal(new Point2D(100, 200), data.Symbols[0].Position);
        Assert.Equal("keep dry", data.Symbols[0].CustomProperties["notes"]);
        // The wire's pin Id equals the symbol's pin Id, so Ids are read back as written rather
        // than made anew.
        Assert.Equal(data.Symbols[0].Pins[0].Id, data.Wires[0].FromPinId);
        Assert.Equal(WireLabelDisplayMode.Free, data.Wires[0].Labels[0].DisplayMode);
        Assert.Equal(new byte[] { 1, 2, 3 }, data.Images[0].ImageData);
        Assert.True(RevisionCloud.IsCloud(data.Shapes[0]));
        Assert.Equal("B", data.Shapes[0].Label);

        var fb = loaded.Sheets[1].FormboardData!;
        var wire = fb.Wires[0];
        // Objects met twice are written once and read back as one instance, so the wire's ends
        // are the very node, pin and splice of the sheet's lists.
        Assert.Same(fb.Nodes[0], wire.StartNode);
        Assert.Same(fb.Nodes[0].Connector.PinConfiguration[0], wire.StartPin);
        Assert.Same(fb.Splices[0], wire.EndSplice);
        // The locked first segment counts 150; the second is measured (200,80) → (400,50).
        Assert.Equal(150 + Math.Sqrt(200 * 200 + 30 * 30), wire.CalculatedLength, 6);
        // An imported wire is as long as its source's cut length, not its drawn length.
        Assert.Equal(120, fb.Wires[1].CalculatedLength);
        // A dictionary keyed by an enum comes back with its entry.
        Assert.True(fb.Nodes[0].PerViewFlipH[ConnectorViewType.Front]);
        Assert.Equal(CoveringType.HeatShrink, fb.SegmentCoverings["seg-1"][0].Type);
    }

    [Fact]
    public void DeepCopyIsIndependentOfTheOriginal()
    {
        var project = SampleProject();
        // Changing a pin and a node in the copy must leave the original's positions untouched.
        var copy = ProjectFileService.DeepCopy(project);

        copy.Sheets[0].SchematicData!.Symbols[0].Pins[0].Position = new Point2D(1, 1);
        copy.Sheets[1].FormboardData!.Nodes[0].Position = new Point2D(-5, -5);

        Assert.Equal(new Point2D(-30, 0), project.Sheets[0].SchematicData!.Symbols[0].Pins[0].Position);
        Assert.Equal(new Point2D(50, 50), project.Sheets[1].FormboardData!.Nodes[0].Position);
        // Within the copy the wire still shares its node with the node list.
        Assert.Equal(new Point2D(-5, -5), copy.Sheets[1].FormboardData!.Wires[0].StartNode!.Position);
    }

    [Fact]
    public void FileNamingAForeignTypeIsRefused()
    {
        // Sheets is given a $type naming a list of object, which is outside the types a project
        // file may name.
        var json = "{\"Name\":\"x\",\"Sheets\":{\"$type\":\"System.Collections.Generic.List`1[[System.Object, System.Private.CoreLib]], System.Private.CoreLib\",\"$values\":[]}}";
        var refusal = Assert.Throws<JsonSerializationException>(() => ProjectFileService.DeserializeFragment<Project>(json));
        // The allow-list refuses it, before Newtonsoft would find the list unfit for Sheets.
        Assert.Contains("disallowed type", refusal.InnerException?.Message);
    }

    [Fact]
    public void AppliedWireFragmentRestoresTheRouteAndKeepsTheEnds()
    {
        var fb = SampleProject().Sheets[1].FormboardData!;
        var wire = fb.Wires[0];
        // The wire's state is captured as a fragment before its route is overwritten.
        var before = ProjectFileService.SerializeFragment(wire);
        wire.Waypoints.Clear();
        wire.Waypoints.Add(new Point2D(7, 7));

        // Applying the fragment puts back the saved waypoint, while the wire's ends stay the same
        // node and pin objects from the sheet rather than new copies read from the JSON.
        ProjectFileService.ApplyWireFragment(wire, before);

        Assert.Equal(new[] { new Point2D(200, 80) }, wire.Waypoints);
        Assert.Same(fb.Nodes[0], wire.StartNode);
        Assert.Same(fb.Nodes[0].Connector.PinConfiguration[0], wire.StartPin);
    }
}
