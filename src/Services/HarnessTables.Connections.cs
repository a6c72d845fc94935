using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>One row of a connector's connection table: a wire end on a pin, or a free pin (no wire).</summary>
public sealed record ConnectorTableRow(string Pin, string Destination, string WireId, string? Color, string? StripeColor,
    string Gauge, string Function, FormboardWire? Wire, ConnectorPinType? PinType)
{
    /// <summary>False for a free pin, whose row draws grey and gets no colour code.</summary>
    public bool Connected => Wire != null;
}

/// <summary>The wire ends of a harness and the connection-table rows built from them; needs no WPF.</summary>
public static partial class HarnessTables
{
    /// <summary>Display designator and pin for one end of a wire: the loose end's or splice's
    /// designator, else the connector's; the pin is "LOOSE" for a loose end, the splice pin for a
    /// splice, else the connector pin number.</summary>
    public static (string designator, string pin) WireEndpoint(FormboardWire w, bool start)
    {
        // An unattached ZUKEN end falls back to the source's own designator and pin names.
        if ((start ? w.StartLooseEnd == null && w.StartSplice == null && w.StartNode == null
                   : w.EndLooseEnd == null && w.EndSplice == null && w.EndNode == null)
            && w.ZukenSource is { } source)
        {
            // Both the designator and the pin come from the imported source, even if one of them
            // is empty.
            return start
                ? (source.FromDesignator, source.FromPin)
                : (source.ToDesignator, source.ToPin);
        }

        static string LiveDesignator(FormboardNode? node) => node?.Designator ?? "";
        static string LivePin(ConnectorPin? pin) => pin?.Number ?? "";
        if (start)
        {
            // A loose end wins over a splice, and a splice over a connector. An end with none of
            // them reads as an empty designator.
            string designator = w.StartLooseEnd?.Designator
                ?? w.StartSplice?.Designator
                ?? LiveDesignator(w.StartNode);
            // The pin follows the same order as the designator, so a loose end never reports a
            // splice or connector pin.
            string pin = w.StartLooseEnd != null ? "LOOSE"
                : w.StartSplice != null ? (w.StartSplicePin ?? "")
                : LivePin(w.StartPin);
            return (designator, pin);
        }
        else
        {
            string designator = w.EndLooseEnd?.Designator
                ?? w.EndSplice?.Designator
                ?? LiveDesignator(w.EndNode);
            string pin = w.EndLooseEnd != null ? "LOOSE"
                : w.EndSplice != null ? (w.EndSplicePin ?? "")
                : LivePin(w.EndPin);
            return (designator, pin);
        }
    }

    /// <summary>Every wire end that lands directly on the given connector, with its pin. Ends at a
    /// splice or a loose end are skipped.</summary>
    internal static IEnumerable<(FormboardWire wire, bool start, ConnectorPin? pin)> ConnectorEndpoints(
        IEnumerable<FormboardWire> wires, Guid nodeId)
    {
        foreach (var wire in wires)
        {
            // A connector can still be set on an end that also has a splice or loose end. Such
            // ends belong to the splice or loose end, so they are not counted here.
            if (wire.StartNode?.Id == nodeId && wire.StartSplice == null && wire.StartLooseEnd == null)
                yield return (wire, true, wire.StartPin);
            if (wire.EndNode?.Id == nodeId && wire.EndSplice == null && wire.EndLooseEnd == null)
                yield return (wire, false, wire.EndPin);
        }
    }
    /// <summary>A short description of where one end of a wire goes: the designator of a splice or
    /// loose end, or designator-pin for a connector. A connector end without a pin shows "?" as
    /// its pin, and an end with nothing known reads as a dash.</summary>
    internal static string ConnectionDestination(FormboardWire wire, bool start)
    {
        var (designator, pin) = WireEndpoint(wire, start);
        // Splice and loose-end ends show only their designator and never a pin.
        bool spliced = start ? wire.StartLooseEnd != null || wire.StartSplice != null
                             : wire.EndLooseEnd != null || wire.EndSplice != null;
        if (spliced) return string.IsNullOrEmpty(designator) ? "—" : designator;

        bool connectorEnd = start ? wire.StartNode != null : wire.EndNode != null;
        // "?" is used only when a connector is actually set. An unattached end filled from an
        // imported source keeps its empty pin.
        if (connectorEnd && string.IsNullOrEmpty(pin)) pin = "?";

        if (string.IsNullOrEmpty(designator) && string.IsNullOrEmpty(pin)) return "—";
        // For example, designator J1 with pin 3 gives "J1-3", and a designator with no pin gives
        // just "J1".
        return designator + (string.IsNullOrEmpty(pin) ? "" : "-" + pin);
    }

    /// <summary>
    /// The rows of a connector's connection table, one rule for the canvas and the PDF. With a pin
    /// configuration, its pins and any wired pin it lacks stand in pin order, each with its wire
    /// ends, or as a free row when free pins are shown; without one, the wire ends and the free
    /// pins 1..TotalPins are sorted by pin.
    /// </summary>
    public static List<ConnectorTableRow> ConnectorTableRows(IEnumerable<FormboardWire> wires, FormboardNode node, bool showFreePins)
    {
        var rows = new List<ConnectorTableRow>();
        var eps = ConnectorEndpoints(wires, node.Id).ToList();
        // The destination is the wire's opposite end from this connector. The " AWG" suffix is
        // stripped for the narrow gauge column; a missing gauge or function shows "—".
        ConnectorTableRow Wired(FormboardWire w, bool isFrom, string pinNum, ConnectorPinType? type) =>
            new(pinNum, ConnectionDestination(w, !isFrom), w.WireId ?? "", w.Color, w.StripeColor,
                w.Gauge?.Replace(" AWG", "") ?? "—", !string.IsNullOrEmpty(w.WireFunction) ? w.WireFunction : "—", w, type);
        static ConnectorTableRow Free(string pinNum, ConnectorPinType? type) => new(pinNum, "—", "—", null, null, "—", "—", null, type);

        var allConfigPins = node.Connector?.PinConfiguration;
        if (allConfigPins != null && allConfigPins.Count > 0)
        {
            // Wire pins missing from the configuration are appended after it, and DistinctBy
            // keeps the first entry per Number, so a configured pin wins over a wire pin with
            // the same number.
            allConfigPins = allConfigPins.Concat(eps.Select(e => e.pin).OfType<ConnectorPin>()).DistinctBy(p => p.Number).ToList();
            // Numeric pins sort by value and the rest sort after them as 9999, so "2", "10",
            // "A" comes out in that order; a pin literally numbered 9999 ties with non-numeric
            // ones. Ends without a pin have no row here.
            foreach (var pin in allConfigPins.OrderBy(p => int.TryParse(p.Number, out int n) ? n : 9999).ThenBy(p => p.Number).ToList())
            {
                var wiresForPin = eps.Where(e => e.pin?.Number == pin.Number).ToList();
                foreach (var (w, isFrom, _) in wiresForPin)
                    rows.Add(Wired(w, isFrom, pin.Number, pin.Type));
                if (wiresForPin.Count == 0 && showFreePins)
                    rows.Add(Free(pin.Number, pin.Type));
            }
            return rows;
        }

        // Fallback for no config
        var seen = new HashSet<string>();
        foreach (var (w, isFrom, pin) in eps)
        {
            // Endpoints with no pin are listed under "—" rather than dropped.
            string pinNum = pin?.Number ?? "—";
            seen.Add(pinNum);
            rows.Add(Wired(w, isFrom, pinNum, pin?.Type));
        }
        // Unconnected pins are assumed to be numbered 1..TotalPins; a TotalPins of zero or less
        // adds none.
        if (showFreePins)
            for (int pin = 1; pin <= (node.Connector?.TotalPins ?? 0); pin++)
                if (!seen.Contains(pin.ToString()))
                    rows.Add(Free(pin.ToString(), null));
        // Both pins numeric compare by value, otherwise case-insensitive ordinal; List.Sort is
        // unstable, so rows sharing a pin may not keep endpoint order.
        rows.Sort((a, b) => int.TryParse(a.Pin, out int ia) && int.TryParse(b.Pin, out int ib)
            ? ia.CompareTo(ib) : string.Compare(a.Pin, b.Pin, StringComparison.OrdinalIgnoreCase));
        return rows;
    }
}
