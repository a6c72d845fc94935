using System.Text.RegularExpressions;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>One multi-wire node pin, with the wires that terminate at it.</summary>
public sealed class MultiWirePin
{
    public FormboardNode Node { get; init; } = null!;
    public string PinNumber { get; init; } = string.Empty;
    public List<FormboardWire> Wires { get; init; } = new();
    public string Label => $"{Node.Designator} pin {PinNumber}";
}

public sealed class PinToSpliceConversion
{
    public FormboardSplice Splice { get; init; } = null!;
    /// <summary>The new wire that runs from the pin out to the splice.</summary>
    public FormboardWire Pigtail { get; init; } = null!;
    /// <summary>The wires, now ending in the splice instead of at the pin.</summary>
    public List<FormboardWire> Reterminated { get; init; } = new();
}

/// <summary>
/// Finds node pins at which more than one wire terminates and converts each into a splice:
/// a single new wire runs from the pin to the splice, and the wires that shared the pin are
/// re-terminated at the splice instead.
/// </summary>
public static class MultiWirePinService
{
    /// <summary>Points between the node and the new splice.</summary>
    public const double SpliceOffsetPoints = 90.0;

    /// <summary>
    /// Finds every multi-wire pin, ready to convert. Matches on pin number (or pin name when
    /// there is no number). Wire ends at splices or loose ends are not counted.
    /// </summary>
    public static List<MultiWirePin> Find(FormboardData data)
    {
        // Lookup by Id, so a node held in data.Nodes is preferred over a wire's own node
        // reference. ToDictionary throws if two nodes share an Id.
        var nodeById = data.Nodes.ToDictionary(n => n.Id);
        var groups = new Dictionary<(Guid NodeId, string Pin), List<FormboardWire>>();

        // Records one wire end under its (node, pin key). An end attached to a splice or loose end
        // is skipped even when a node is also set, matching IsAtPin.
        void collect(FormboardWire wire, FormboardNode? node, ConnectorPin? pin, FormboardSplice? splice, FormboardLooseEnd? looseEnd)
        {
            if (node is null || splice is not null || looseEnd is not null) return;
            string? key = PinKey(pin);
            // An end whose pin has neither number nor name cannot be grouped and is ignored.
            if (key is null) return;
            var k = (node.Id, key);
            if (!groups.TryGetValue(k, out var list)) groups[k] = list = new List<FormboardWire>();
            // A wire with both ends on the same pin is listed once, so on its own it never makes
            // that pin multi-wire.
            if (!list.Contains(wire)) list.Add(wire);
        }

        foreach (var wire in data.Wires)
        {
            collect(wire, wire.StartNode, wire.StartPin, wire.StartSplice, wire.StartLooseEnd);
            collect(wire, wire.EndNode, wire.EndPin, wire.EndSplice, wire.EndLooseEnd);
        }

        var result = new List<MultiWirePin>();
        foreach (var kv in groups)
        {
            // A pin counts only when at least two distinct wires end at it.
            if (kv.Value.Count < 2) continue;
            // If the node is not in data.Nodes, it is taken from whichever end of the first wire
            // carries the matching Id.
            if (!nodeById.TryGetValue(kv.Key.NodeId, out var node))
                node = kv.Value[0].StartNode?.Id == kv.Key.NodeId ? kv.Value[0].StartNode : kv.Value[0].EndNode;
            if (node is null) continue;
            result.Add(new MultiWirePin { Node = node, PinNumber = kv.Key.Pin, Wires = kv.Value });
        }

        // Natural order, so J2 pin 9 comes before J10 pin 10.
        return result
            .OrderBy(g => g.Node.Designator, NaturalComparer.Instance)
            .ThenBy(g => g.PinNumber, NaturalComparer.Instance)
            .ToList();
    }

    /// <summary>
    /// Compares the leading non-digits, then the first digit run as a number, then the rest. So
    /// "J2" &lt; "J10", and "j3" equals "J3". If either string has no digit run, the whole strings
    /// are compared ordinally, ignoring case. A digit run too long for long makes Parse throw.
    /// </summary>
    private sealed class NaturalComparer : IComparer<string>
    {
        public static readonly NaturalComparer Instance = new();
        public int Compare(string? a, string? b)
        {
            a ??= ""; b ??= "";
            var ma = Regex.Match(a, @"^(\D*)(\d+)(.*)$");
            var mb = Regex.Match(b, @"^(\D*)(\d+)(.*)$");
            if (ma.Success && mb.Success)
            {
                int c = string.Compare(ma.Groups[1].Value, mb.Groups[1].Value, StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c;
                c = long.Parse(ma.Groups[2].Value).CompareTo(long.Parse(mb.Groups[2].Value));
                if (c != 0) return c;
                return string.Compare(ma.Groups[3].Value, mb.Groups[3].Value, StringComparison.OrdinalIgnoreCase);
            }
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Makes a splice of the wires at <paramref name="group"/>'s pin. Returns what was made; <paramref name="data"/> is updated.</summary>
    public static PinToSpliceConversion ConvertToSplice(FormboardData data, MultiWirePin group)
    {
        if (group.Wires.Count == 0) throw new ArgumentException("No wires on the pin", nameof(group));

        var node = group.Node;
        // Prefer the connector's own pin with the same key, then the pin on the first wire's
        // matching end. Only as a last resort is a new pin made, carrying the key as both number
        // and name.
        var pin = node.Connector?.Pins.FirstOrDefault(p => PinKey(p) == group.PinNumber)
                  ?? (IsAtPin(group.Wires[0], start: true, node, group.PinNumber) ? group.Wires[0].StartPin : group.Wires[0].EndPin)
                  ?? new ConnectorPin { Number = group.PinNumber, Name = group.PinNumber };

        // WireCount includes the pigtail, so three shared wires give 4.
        var splice = new FormboardSplice
        {
            Position = SplicePosition(node, group),
            Designator = NextSpliceDesignator(data),
            Type = data.DefaultSpliceType,
            WireCount = group.Wires.Count + 1,
            SpliceFunction = group.Wires[0].WireFunction ?? string.Empty,
        };

        // The pigtail from the pin out to the splice takes the first wire's colour, gauge and
        // function, and the node's insertion depth at the pin.
        var first = group.Wires[0];
        var pigtail = new FormboardWire
        {
            WireId = WireIdentityPolicy.NextNumber(data.Wires.Select(w => w.WireId)),
            StartNode = node, StartPin = pin,
            EndNode = null, EndSplice = splice, EndSplicePin = "1",
            Color = first.Color, StripeColor = first.StripeColor, Gauge = first.Gauge, WireFunction = first.WireFunction,
            StartInsertionDepth = node.InsertionDepthPts,
        };
        // The pigtail holds splice pin 1; the re-terminated wires take 2, 3, … in group order.
        splice.Connections.Add(new SpliceConnection { WireId = pigtail.Id, PinLabel = "1" });

        var reterminated = new List<FormboardWire>();
        // Labels advance only for wires actually moved, so they stay consecutive.
        int n = 2;
        foreach (var wire in group.Wires)
        {
            string label = n.ToString();
            // The start is tested first; a wire with both ends at this pin has only its start
            // moved.
            if (IsAtPin(wire, start: true, node, group.PinNumber))
            {
                wire.StartNode = null; wire.StartPin = null; wire.StartSplice = splice;
                // A splice end has no insertion depth, so it is reset to 0.
                wire.StartSplicePin = label; wire.StartInsertionDepth = 0;
            }
            else if (IsAtPin(wire, start: false, node, group.PinNumber))
            {
                wire.EndNode = null; wire.EndPin = null; wire.EndSplice = splice;
                wire.EndSplicePin = label; wire.EndInsertionDepth = 0;
            }
            else continue;
            splice.Connections.Add(new SpliceConnection { WireId = wire.Id, PinLabel = label });
            reterminated.Add(wire);
            n++;
        }

        data.Splices.Add(splice);
        data.Wires.Add(pigtail);
        return new PinToSpliceConversion { Splice = splice, Pigtail = pigtail, Reterminated = reterminated };
    }

    /// <summary>Drops a wire and any splice connections to it. Returns false if it wasn't there.</summary>
    public static bool RemoveWire(FormboardData data, FormboardWire wire)
    {
        if (!data.Wires.Remove(wire)) return false;
        // Connections refer to wires by Id, so every splice is swept.
        foreach (var s in data.Splices) s.Connections.RemoveAll(c => c.WireId == wire.Id);
        return true;
    }

    /// <summary>The far end of a wire: either a splice, a node and pin, or "?".</summary>
    public static string FarEnd(FormboardWire wire, FormboardNode node, string pinNumber)
    {
        // If the wire is not at the pin at its start, its end is taken to be the one at the pin.
        bool start = IsAtPin(wire, start: true, node, pinNumber);
        var other = start ? wire.EndNode : wire.StartNode;
        var otherPin = start ? wire.EndPin : wire.StartPin;
        var otherSplice = start ? wire.EndSplice : wire.StartSplice;
        var otherLoose = start ? wire.EndLooseEnd : wire.StartLooseEnd;
        // A splice wins over a loose end, which wins over a node. A node end reads as "J1.3", or
        // just "J1" when its pin has no key.
        if (otherSplice is not null) return otherSplice.Designator;
        if (otherLoose is not null) return otherLoose.Designator;
        if (other is not null) { string? k = PinKey(otherPin); return k is null ? other.Designator : other.Designator + "." + k; }
        return "?";
    }

    /// <summary>
    /// Whether this end of a wire is a plain connection to <paramref name="node"/> and pin. A
    /// wire to a splice, a loose end or another node is not.
    /// </summary>
    public static bool IsAtPin(FormboardWire wire, bool start, FormboardNode node, string pinNumber)
    {
        var n = start ? wire.StartNode : wire.EndNode;
        var sp = start ? wire.StartSplice : wire.EndSplice;
        var loose = start ? wire.StartLooseEnd : wire.EndLooseEnd;
        var p = start ? wire.StartPin : wire.EndPin;
        // Nodes match by Id; pins match by trimmed key, case-sensitively.
        return n is not null && sp is null && loose is null && n.Id == node.Id && PinKey(p) == pinNumber;
    }

    /// <summary>
    /// Pin number when present, otherwise the name, both trimmed; null when both are blank.
    /// </summary>
    private static string? PinKey(ConnectorPin? pin)
    {
        if (pin is null) return null;
        if (!string.IsNullOrWhiteSpace(pin.Number)) return pin.Number.Trim();
        if (!string.IsNullOrWhiteSpace(pin.Name)) return pin.Name.Trim();
        return null;
    }

    // ---------- Where the new splice goes ----------

    /// <summary>
    /// SpliceOffsetPoints along the direction the wires leave the node, taken as a
    /// unit-length average so two wires going different ways land between them.
    ///
    /// The next point along a wire is its first waypoint from the node's side; a wire with no
    /// waypoints uses the position of whatever its far end is attached to.
    /// </summary>
    private static Point2D SplicePosition(FormboardNode node, MultiWirePin group)
    {
        // Example: one wire heading +X and one heading +Y sum to (1,1), magnitude 1.414. The
        // splice then lands about 63.6 points along each axis from the node.
        double dx = 0, dy = 0;
        foreach (var wire in group.Wires)
        {
            var next = NextPointAway(wire, node, group.PinNumber);
            if (next is null) continue;
            double wx = next.Value.X - node.Position.X;
            double wy = next.Value.Y - node.Position.Y;
            double len = Math.Sqrt(wx * wx + wy * wy);
            // A next point on top of the node gives no direction and is skipped.
            if (len < 1e-6) continue;
            dx += wx / len;
            dy += wy / len;
        }
        double mag = Math.Sqrt(dx * dx + dy * dy);
        // With no usable direction, or directions that cancel (two wires leaving opposite ways),
        // the splice goes 90 points along +Y.
        if (mag < 1e-6) { dx = 0; dy = 1; mag = 1; }
        return new Point2D(node.Position.X + dx / mag * SpliceOffsetPoints,
                           node.Position.Y + dy / mag * SpliceOffsetPoints);
    }

    private static Point2D? NextPointAway(FormboardWire wire, FormboardNode node, string pinNumber)
    {
        bool atStart = IsAtPin(wire, start: true, node, pinNumber);
        // Waypoints run from start to end, so the node's neighbour is the first waypoint when the
        // pin is at the start and the last otherwise.
        if (wire.Waypoints.Count > 0)
            return atStart ? wire.Waypoints[0] : wire.Waypoints[^1];
        var other = atStart ? wire.EndNode : wire.StartNode;
        var otherSplice = atStart ? wire.EndSplice : wire.StartSplice;
        var otherLoose = atStart ? wire.EndLooseEnd : wire.StartLooseEnd;
        if (otherSplice is not null) return otherSplice.Position;
        if (otherLoose is not null) return otherLoose.Position;
        if (other is not null) return other.Position;
        return null;
    }

    /// <summary>
    /// Next designator clear of splices, nodes and loose ends. Uses the prefix SP when the
    /// file's splices already use SP and none use plain S; otherwise S. Numbers are checked
    /// across all of them, so no two things, even of different kinds, carry the same one.
    /// </summary>
    public static string NextSpliceDesignator(FormboardData data)
    {
        // Designators of all three kinds share one case-insensitive pool, so a node named S1
        // pushes the splice to S2.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in data.Splices) taken.Add(s.Designator);
        foreach (var n in data.Nodes) taken.Add(n.Designator);
        foreach (var l in data.LooseEnds) taken.Add(l.Designator);
        // Prefix is SP only when some splice is SP<number> and none is S<number>; with no splices
        // it is S. For example, SP1 and SP2 give SP3.
        string prefix = !data.Splices.Any(s => Regex.IsMatch(s.Designator ?? "", @"^SP\d+$", RegexOptions.IgnoreCase))
                     || data.Splices.Any(s => Regex.IsMatch(s.Designator ?? "", @"^S\d+$", RegexOptions.IgnoreCase))
            ? "S" : "SP";
        for (int i = 1; ; i++)
        {
            var candidate = prefix + i;
            if (!taken.Contains(candidate)) return candidate;
        }
    }
}
