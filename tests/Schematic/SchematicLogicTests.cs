using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.Views;
using Xunit;

namespace IxdeLor.Tests.Schematic;

/// <summary>The WPF-free logic the schematic editor's jobs rest on.</summary>
public class SchematicLogicTests
{
    private static (SymbolInstance Symbol, PinInstance Pin) Block(double x, double y, PinOrientation side, double pinX)
    {
        var pin = new PinInstance { Number = "1", Position = new Point2D(pinX, 0), Orientation = side };
        var symbol = new SymbolInstance { Type = SymbolType.Connector, Position = new Point2D(x, y), Pins = { pin } };
        return (symbol, pin);
    }

    /// <summary>Redraw Wires: a diagonal wire between two pins becomes an orthogonal route that
    /// leaves each pin straight out of its side.</summary>
    [Fact]
    public void RouteAll_turns_a_diagonal_wire_into_an_orthogonal_route_off_both_pins()
    {
        var (a, pa) = Block(0, 0, PinOrientation.Right, 30);
        var (b, pb) = Block(200, 100, PinOrientation.Left, -30);
        var wire = new WireConnection
        {
            FromSymbolId = a.Id, FromPinId = pa.Id, ToSymbolId = b.Id, ToPinId = pb.Id,
            Waypoints = { new Point2D(30, 0), new Point2D(170, 100) }
        };
        var data = new SchematicData();
        data.Symbols.Add(a);
        data.Symbols.Add(b);
        data.Wires.Add(wire);
        Assert.True(SchematicWireRouter.IsDiagonal(wire));

        int routed = SchematicWireRouter.RouteAll(data, SchematicWireRouter.IsDiagonal);

        Assert.Equal(1, routed);
        Assert.False(SchematicWireRouter.IsDiagonal(wire));
        var w = wire.Waypoints;
        Assert.Equal(new Point2D(30, 0), w[0]);
        Assert.Equal(new Point2D(170, 100), w[^1]);
        // The first leg runs right out of A's right-hand pin, the last arrives at B from its left.
        Assert.True(w[1].X > w[0].X && w[1].Y == w[0].Y);
        Assert.True(w[^2].X < w[^1].X && w[^2].Y == w[^1].Y);
    }

    /// <summary>A wire end on a symbol turned a quarter takes its exit from the turned side,
    /// and an end on a missing symbol leaves the wire as it was.</summary>
    [Fact]
    public void Route_ends_follow_symbol_rotation_and_unresolved_ends_are_left_alone()
    {
        var (a, pa) = Block(0, 0, PinOrientation.Right, 30);
        a.Rotation = 90;
        Assert.Equal(PinOrientation.Bottom, SchematicWireRouter.EffectivePinOrientation(pa, a.Rotation));
        Assert.Equal(PinOrientation.Top, SchematicWireRouter.EffectivePinOrientation(pa, -90));

        var data = new SchematicData();
        data.Symbols.Add(a);
        var end = SchematicWireRouter.ResolveEnd(data, new WireConnection { FromSymbolId = a.Id, FromPinId = pa.Id }, true);
        Assert.NotNull(end);
        Assert.Equal(0, end!.Value.Point.X, 6);
        Assert.Equal(30, end.Value.Point.Y, 6);
        Assert.Equal((0d, 1d), end.Value.Exit!.Value);

        var loose = new WireConnection
        {
            FromSymbolId = a.Id, FromPinId = pa.Id, ToSymbolId = Guid.NewGuid(),
            Waypoints = { new Point2D(0, 30), new Point2D(50, 80) }
        };
        data.Wires.Add(loose);
        Assert.Equal(0, SchematicWireRouter.RouteAll(data));
        Assert.Equal(2, loose.Waypoints.Count);
    }

    /// <summary>Rename components: renumbering goes in natural order, separately per prefix.</summary>
    [Fact]
    public void Renumber_orders_naturally_and_numbers_each_prefix_on_its_own()
    {
        var names = new[] { "C10", "W4", "C2", "c07", "W1", "C" };
        var result = DesignatorOrder.Renumber(names, n => n).ToDictionary(r => r.Item, r => r.Number);

        Assert.Equal("C1", result["C2"]);
        Assert.Equal("C2", result["C10"]);
        Assert.Equal("W1", result["W1"]);
        Assert.Equal("W2", result["W4"]);
        Assert.Equal("c1", result["c07"]);
        Assert.Equal("C", result["C"]);
        Assert.True(DesignatorOrder.Natural.Compare("C2", "C12") < 0);
        Assert.True(DesignatorOrder.Natural.Compare("C7", "c07") != 0);
    }

    /// <summary>Update a placed connector from the library: kept pins keep their identity and
    /// wiring, a new pin continues the run, and a dropped pin a wire still uses survives.</summary>
    [Fact]
    public void Pin_sync_keeps_wired_pins_places_new_ones_and_keeps_referenced_dropped_ones()
    {
        var wireId = Guid.NewGuid();
        var existing = new List<PinInstance>
        {
            new() { Number = "9", Position = new Point2D(-40, 60), Orientation = PinOrientation.Left, IsConnected = true },
            new() { Number = "1", Position = new Point2D(-40, 0), Orientation = PinOrientation.Left, IsConnected = true, ConnectedWireId = wireId },
            new() { Number = "2", Position = new Point2D(-40, 20), Orientation = PinOrientation.Left },
        };
        var desired = new List<PinInstance>
        {
            new() { Number = "1", Name = "PWR" },
            new() { Number = "2", Name = "GND" },
            new() { Number = "3", Name = "SIG" },
        };

        var merged = ConnectorSymbolPinSync.Merge(existing, desired, id => id == existing[0].Id, preserveGeometry: true);

        Assert.Equal(existing[1].Id, merged[0].Id);
        Assert.Equal(existing[2].Id, merged[1].Id);
        Assert.True(merged[0].IsConnected);
        Assert.Equal(wireId, merged[0].ConnectedWireId);
        Assert.Equal(new Point2D(-40, 0), merged[0].Position);
        // The new pin continues the kept left-hand run one step past its far end.
        Assert.NotEqual(existing[0].Id, merged[2].Id);
        Assert.Equal(new Point2D(-40, 40), merged[2].Position);
        Assert.Equal(PinOrientation.Left, merged[2].Orientation);
        // Pin 9 is gone from the part, but a wire still uses it, so it stays.
        Assert.Equal(existing[0].Id, merged[3].Id);
        Assert.Equal(4, merged.Count);
    }

    /// <summary>A pin added ahead of the kept ones in the part is new: it takes no kept pin's
    /// slot, so each kept pin keeps its identity and wire.</summary>
    [Fact]
    public void Pin_sync_gives_a_pin_inserted_first_no_kept_pins_identity()
    {
        var existing = new List<PinInstance> { new() { Number = "1" }, new() { Number = "2" } };
        var desired = new List<PinInstance> { new() { Number = "A" }, new() { Number = "1" }, new() { Number = "2" } };

        var merged = ConnectorSymbolPinSync.Merge(existing, desired, _ => false, preserveGeometry: false);

        Assert.DoesNotContain(merged[0].Id, existing.Select(p => p.Id));
        Assert.Equal(existing[0].Id, merged[1].Id);
        Assert.Equal(existing[1].Id, merged[2].Id);
    }

    /// <summary>Resizing a placed image by a corner keeps the opposite corner still and never
    /// shrinks it below the minimum.</summary>
    [Fact]
    public void Image_corner_resize_keeps_the_opposite_corner_and_the_minimum()
    {
        var (size, centre) = ImageResizeMath.Resize(ResizeHandle.BottomRight, 40, 20,
            new Size2D(100, 50), new Point2D(500, 300));
        Assert.Equal(140, size.Width, 6);
        Assert.Equal(70, size.Height, 6);
        // Top-left corner stays at (450, 275).
        Assert.Equal(450, centre.X - size.Width / 2, 6);
        Assert.Equal(275, centre.Y - size.Height / 2, 6);

        var (small, _) = ImageResizeMath.Resize(ResizeHandle.TopLeft, 500, 500,
            new Size2D(100, 50), new Point2D(500, 300));
        Assert.Equal(20, small.Width, 6);
        Assert.Equal(20, small.Height, 6);
    }

    /// <summary>Sheet settings' "apply to existing symbols": a style that doesn't apply to a symbol's
    /// type (a resistor's connector style, a splice's pins or manufacturer) neither counts it nor changes it.</summary>
    [Fact]
    public void Restyle_counts_only_the_parts_that_apply_to_each_symbol_type()
    {
        var data = new SchematicData { DefaultConnectorStyle = ConnectorStyle.Circular };
        var resistor = new SymbolInstance { Type = SymbolType.Resistor, ConnectorStyle = ConnectorStyle.DSub };
        var connector = new SymbolInstance { Type = SymbolType.Connector, ConnectorStyle = ConnectorStyle.DSub };
        var symbols = new[] { resistor, connector };

        Assert.Equal(1, SchematicDefaultStyles.CountDiffering(data, symbols, SchematicStyleParts.ConnectorStyle));
        Assert.Equal(1, SchematicDefaultStyles.Apply(data, symbols, SchematicStyleParts.ConnectorStyle));
        Assert.Equal(ConnectorStyle.Circular, connector.ConnectorStyle);
        Assert.Equal(ConnectorStyle.DSub, resistor.ConnectorStyle);

        // Splices draw no pins and no manufacturer, so neither part counts or changes them.
        var splice = new SymbolInstance { Type = SymbolType.Splice, PinStyle = PinStyle.Square, ShowManufacturer = false };
        connector.ShowManufacturer = false;
        var parts = SchematicStyleParts.PinStyle | SchematicStyleParts.ShowManufacturer;
        Assert.Equal(1, SchematicDefaultStyles.CountDiffering(data, new[] { splice, connector }, parts));
        Assert.Equal(1, SchematicDefaultStyles.Apply(data, new[] { splice, connector }, parts));
        Assert.True(connector.ShowManufacturer);
        Assert.Equal(PinStyle.Square, splice.PinStyle);
        Assert.False(splice.ShowManufacturer);
    }

    /// <summary>Dragging the corner before a fixed end past its stub keeps both of its segments
    /// orthogonal: the free neighbour follows the clamped corner.</summary>
    [Fact]
    public void Dragging_a_bend_into_a_fixed_ends_stub_keeps_the_route_orthogonal()
    {
        var intoHorizontal = new List<Point2D> { new(-50, 0), new(0, 0), new(0, 50), new(100, 50) };
        Assert.True(WireRouteEditing.DragBend(intoHorizontal, 2, new Point2D(95, 60), false, true));
        Assert.Equal(new Point2D[] { new(-50, 0), new(80, 0), new(80, 50), new(100, 50) }, intoHorizontal);

        var intoVertical = new List<Point2D> { new(0, -50), new(0, 0), new(100, 0), new(100, 50) };
        Assert.True(WireRouteEditing.DragBend(intoVertical, 2, new Point2D(110, 40), false, true));
        Assert.Equal(new Point2D[] { new(0, -50), new(0, 30), new(100, 30), new(100, 50) }, intoVertical);
    }
}
