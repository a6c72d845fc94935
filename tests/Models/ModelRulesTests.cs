/*
 * Tests model rules that need no drawing: pin placement on turned and scaled symbols and on custom
 * blocks, which sheet becomes active as sheets are removed, the revision cloud's outline and flag,
 * branch label content through System.Text.Json, and the default label styles.
 */
using System.Text.Json;
using IxdeLor.Models;
using IxdeLor.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxdeLor.Tests.ModelTests;

public class ModelRulesTests
{
    [Fact]
    public void PinPositionFollowsTheSymbolsScaleAndRotation()
    {
        var symbol = new SymbolInstance { Position = new Point2D(100, 50), SymbolScale = 2, Rotation = 90 };
        var pin = new PinInstance { Position = new Point2D(-30, 0) };

        // The pin offset scaled by 2 is (-60, 0). Turned 90 degrees it is (0, -60), and added to
        // the symbol's position it gives (100, -10).
        var at = symbol.AbsolutePinPosition(pin);

        Assert.Equal(100, at.X, 9);
        Assert.Equal(-10, at.Y, 9);
    }

    [Fact]
    public void BlockPinsAreSpreadAlongTheirSides()
    {
        var block = new SymbolInstance
        {
            Type = SymbolType.CustomBlock,
            Pins =
            {
                new PinInstance { Orientation = PinOrientation.Left }, new PinInstance { Orientation = PinOrientation.Left },
                new PinInstance { Orientation = PinOrientation.Left }, new PinInstance { Orientation = PinOrientation.Left },
                new PinInstance { Orientation = PinOrientation.Right },
                new PinInstance { Orientation = PinOrientation.Bottom }, new PinInstance { Orientation = PinOrientation.Bottom },
                new PinInstance { Orientation = PinOrientation.Bottom }, new PinInstance { Orientation = PinOrientation.Bottom }
            }
        };

        block.RepositionCustomBlockPins();

        // Four left pins make the block 100 high; four bottom pins widen it to 100.
        Assert.Equal(new[] { -50.0, -50, -50, -50 }, block.Pins.Take(4).Select(p => p.Position.X));
        Assert.Equal(new[] { -30.0, -10, 10, 30 }, block.Pins.Take(4).Select(p => p.Position.Y));
        // The single right pin sits in the middle of the right side.
        Assert.Equal(new Point2D(50, 0), block.Pins[4].Position);
        Assert.Equal(new[] { -30.0, -10, 10, 30 }, block.Pins.Skip(5).Select(p => p.Position.X));
        Assert.All(block.Pins.Skip(5), p => Assert.Equal(50, p.Position.Y));
    }

    [Fact]
    public void RemovingTheActiveSheetActivatesTheOneInItsPlace()
    {
        var project = new Project();
        var a = project.CreateSheet(SheetType.Schematic);
        var b = project.CreateSheet(SheetType.Formboard);
        var c = project.CreateSheet(SheetType.Schematic, "Last");

        // Unnamed sheets are numbered by their place, and the last sheet created is the active
        // one.
        Assert.Equal(new[] { "Sheet 1", "Sheet 2", "Last" }, project.Sheets.Select(s => s.Name));
        Assert.Same(c, project.ActiveSheet);
        // A formboard sheet carries no schematic data.
        Assert.Null(b.SchematicData);

        project.ActiveSheetId = b.Id;
        Assert.True(project.RemoveSheet(b.Id));
        // Removing the active middle sheet activates the one that moves into its place. Removing
        // the last sheet falls back to the sheet before it.
        Assert.Same(c, project.ActiveSheet);
        Assert.True(project.RemoveSheet(c.Id));
        Assert.Same(a, project.ActiveSheet);
        // A sheet already removed is not found again, and removing the only sheet leaves none
        // active.
        Assert.False(project.RemoveSheet(c.Id));
        Assert.True(project.RemoveSheet(a.Id));
        Assert.Null(project.ActiveSheetId);
        Assert.Null(project.ActiveSheet);
    }

    [Fact]
    public void RevisionCloudOutlineGoesRoundTheBoxAndCloses()
    {
        // The box spans x 10 to 110 and y 20 to 60. The outline starts at its top-left corner and
        // the last arc ends there.
        var (start, arcs) = RevisionCloud.Outline(10, 20, 100, 40);

        Assert.Equal(new Point2D(10, 20), start);
        Assert.Equal(start, arcs[^1].End);
        // Every control point bulges outside the box.
        Assert.All(arcs, a => Assert.True(a.Control.X < 10 || a.Control.X > 110 || a.Control.Y < 20 || a.Control.Y > 60));
        // The flag stands on the box's top-right corner, above the arcs.
        var cloud = RevisionCloud.Create(new Point2D(110, 60), new Point2D(10, 20), null);
        // With no label given, the first cloud is labelled A.
        Assert.Equal("A", cloud.Label);
        Assert.All(RevisionCloud.Flag(cloud), p => Assert.True(p.Y <= 20 - RevisionCloud.Bulge));
        // Count counts the cloud but not the plain shape annotation.
        Assert.Equal(1, RevisionCloud.Count(new[] { cloud, new ShapeAnnotation() }));
    }

    [Fact]
    public void LabelContentTravelsAsPlainJsonThroughSystemTextJson()
    {
        // The content is a Newtonsoft JArray, but the System.Text.Json output must hold it as an
        // ordinary JSON array, and a null comes back as null.
        var label = new BranchLabel { ContentElements = JArray.Parse("[{\"kind\":\"text\",\"value\":\"TO ECU\"}]") };

        var json = JsonSerializer.Serialize(label);
        var back = JsonSerializer.Deserialize<BranchLabel>(json)!;

        Assert.Contains("\"ContentElements\":[{\"kind\":\"text\",\"value\":\"TO ECU\"}]", json);
        Assert.True(JToken.DeepEquals(label.ContentElements, back.ContentElements));
        Assert.Null(JsonSerializer.Deserialize<BranchLabel>("{\"ContentElements\":null}")!.ContentElements);
    }

    [Fact]
    public void EachDefaultLabelStyleDrawsTheKindItIsNamedFor()
    {
        var flag = new BranchLabel();
        var sleeve = new BranchLabel();

        // Single fails the test if a style name is missing or appears twice.
        BranchLabelStyle.DefaultStyles.Single(s => s.Name == "Flag Tag").ApplyTo(flag);
        BranchLabelStyle.DefaultStyles.Single(s => s.Name == "Heat Shrink Sleeve").ApplyTo(sleeve);

        Assert.Equal("Flag", flag.LabelStyle);
        Assert.Equal("Sleeve", sleeve.LabelStyle);
    }
}
