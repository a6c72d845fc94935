/*
 * Checks the connector table rows built from a node's wires. Rows sort by pin with numbers before
 * letters, and a wired pin missing from the configuration still gets a row. Free pins show dashes,
 * gauges lose their AWG suffix while metric sizes stay as written, and the pin type comes from the
 * connector's configuration. Without a configuration, free pins are numbered 1 to the connector's
 * position count. WireOn builds a wire from the given node and pin to pin 9 on the shared J2 node,
 * carrying a Power copy of the pin.
 */
using IxdeLor.Models;
using IxdeLor.Services;
using Xunit;

namespace IxdeLor.Tests.Formboard;

/// <summary>The connector table rows the canvas shows and the PDF prints.</summary>
public class ConnectionTableRowTests
{
    /// <summary>
    /// Every wire shares this far end, so each row's destination reads J2-9.
    /// </summary>
    private static readonly FormboardNode Far = new() { Designator = "J2" };

    private static FormboardWire WireOn(FormboardNode node, string pin, string wireId, string gauge) => new()
    {
        WireId = wireId, Gauge = gauge,
        StartNode = node, StartPin = new ConnectorPin { Number = pin, Type = ConnectorPinType.Power },
        EndNode = Far, EndPin = new ConnectorPin { Number = "9" }
    };

    [Fact]
    public void ConfiguredPinsStandInPinOrderWithFreePinsAmongThemAndTheGaugeWithoutAwg()
    {
        var node = new FormboardNode { Designator = "J1", Connector = new Connector
        {
            PinConfiguration = new() { new() { Number = "A" }, new() { Number = "10" }, new() { Number = "1", Type = ConnectorPinType.Ground }, new() { Number = "2" } }
        } };
        // Pin 5 is wired but not configured: it still gets its row, in order.
        var wires = new[] { WireOn(node, "10", "W1", "20 AWG"), WireOn(node, "5", "W2", "0.5 mm²"), WireOn(node, "2", "W3", "18 AWG") };

        var rows = HarnessTables.ConnectorTableRows(wires, node, showFreePins: true);

        Assert.Equal(new[] { "1", "2", "5", "10", "A" }, rows.Select(r => r.Pin));
        Assert.Equal(new[] { false, true, true, true, false }, rows.Select(r => r.Connected));
        Assert.Equal(new[] { "—", "W3", "W2", "W1", "—" }, rows.Select(r => r.WireId));
        Assert.Equal(new[] { "—", "18", "0.5 mm²", "20", "—" }, rows.Select(r => r.Gauge));
        Assert.Equal("J2-9", rows[1].Destination);
        // A row takes its configured pin's type, not the wire's copy of the pin.
        Assert.Equal(new ConnectorPinType?[] { ConnectorPinType.Ground, ConnectorPinType.Signal, ConnectorPinType.Power, ConnectorPinType.Signal, ConnectorPinType.Signal },
            rows.Select(r => r.PinType));
        // Without free pins only the wired rows stay.
        Assert.Equal(new[] { "2", "5", "10" }, HarnessTables.ConnectorTableRows(wires, node, showFreePins: false).Select(r => r.Pin));
    }

    [Fact]
    public void WithoutAPinConfigurationFreePinsAreOneToTotalPinsSortedAmongTheWiredOnes()
    {
        // Positions is text, and "4" yields free pins 1 to 4 among the wired ones.
        var node = new FormboardNode { Designator = "J1", Connector = new Connector { Positions = "4" } };
        var wires = new[] { WireOn(node, "3", "W1", "22 AWG"), WireOn(node, "1", "W2", "22 AWG") };

        var rows = HarnessTables.ConnectorTableRows(wires, node, showFreePins: true);

        Assert.Equal(new[] { "1", "2", "3", "4" }, rows.Select(r => r.Pin));
        Assert.Equal(new[] { "W2", "—", "W1", "—" }, rows.Select(r => r.WireId));
        Assert.Equal(new[] { "22", "—", "22", "—" }, rows.Select(r => r.Gauge));
    }
}
