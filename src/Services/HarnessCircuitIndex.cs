/*
 * Builds a searchable connectivity index over every schematic and formboard sheet in a project
 * snapshot. The constructor turns each sheet wire into a uniform wire record with two resolved
 * endpoints, each carrying a string id built from upper-case GUIDs. It then links wire ends and
 * project workflow links into an undirected endpoint graph. Trace walks that graph to find every
 * wire electrically joined to a given wire. Search filters wires by text. Review combines per-wire
 * data checks, per-sheet duplicate checks, signal-name agreement across traced components and link
 * checks into one severity-ordered list.
 */
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>Uniform cross-sheet wire and endpoint graph.</summary>
public sealed class HarnessCircuitIndex
{
    public IReadOnlyList<HarnessCircuitWire> Wires { get; }
    public IReadOnlyList<HarnessPart> Parts { get; }

    /// <summary>
    /// Formats a GUID in hyphenated "D" form and upper-cases it, so the same id always yields the
    /// same text for ordinal keys.
    /// </summary>
    static string U(Guid id) => id.ToString("D").ToUpperInvariant();
    /// <summary>
    /// Keyed by endpoint id; wires that share an endpoint id share one entry, and the last wire
    /// written wins.
    /// </summary>
    public Dictionary<string, HarnessEndpoint> Endpoints { get; } = new(StringComparer.Ordinal);
    readonly Dictionary<string, HarnessCircuitWire> _wireById = new(StringComparer.Ordinal);
    /// <summary>
    /// _adjacency maps an endpoint id to the endpoint ids it is joined to, in both directions.
    /// _endpointWires maps a valid endpoint id to the ids of the wires that touch it.
    /// </summary>
    readonly Dictionary<string, HashSet<string>> _adjacency = new(StringComparer.Ordinal), _endpointWires = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds each wire's search text, upper-cased once so Search can use ordinal comparisons.
    /// </summary>
    readonly Dictionary<string, string> _search = new(StringComparer.Ordinal);

    public HarnessCircuitIndex(HarnessSnapshot snapshot)
    {
        var wires = new List<HarnessCircuitWire>();
        var parts = new List<HarnessPart>();
        var project = snapshot.Project;
        foreach (var sheet in project.Sheets)
        {
            if (sheet.SheetType == SheetType.Schematic && sheet.SchematicData is { } data)
            {
                // Grouping before ToDictionary keeps the first entry for a repeated id instead of
                // throwing on a duplicate key.
                var symbols = data.Symbols.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
                var splices = data.Splices.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
                // A symbol counts as a part if it is a connector or is bound to a project
                // connector; the connector's part number and manufacturer take precedence over the
                // symbol's own values.
                foreach (var symbol in data.Symbols.Where(s => s.Type == SymbolType.Connector || s.ConnectorId.HasValue))
                {
                    var connector = project.Connectors.FirstOrDefault(c => c.Id == symbol.ConnectorId);
                    parts.Add(new(new(sheet.Id, symbol.Id, "symbol"), sheet.Name, symbol.Designator, connector?.PartNumber ?? symbol.Value, connector?.Manufacturer ?? symbol.Manufacturer, symbol.Position));
                }
                foreach (var wire in data.Wires)
                {
                    // Schematic wires carry no length, so the last argument is null.
                    wires.Add(new(new(sheet.Id, wire.Id, "wire"), sheet.Name, wire.WireId, wire.Signal, wire.Function, wire.Gauge, wire.Color,
                        wire.StripeColor ?? "", Endpoint(true), Endpoint(false), null));
                    HarnessEndpoint Endpoint(bool start)
                    {
                        var symbolId = start ? wire.FromSymbolId : wire.ToSymbolId;
                        var pinId = start ? wire.FromPinId : wire.ToPinId;
                        var spliceId = start ? wire.FromSpliceId : wire.ToSpliceId;
                        if (symbolId != null && symbols.TryGetValue(symbolId.Value, out var symbol))
                        {
                            var pin = symbol.Pins.FirstOrDefault(p => p.Id == pinId);
                            var junction = symbol.Type is SymbolType.Junction or SymbolType.BondingPoint or SymbolType.Ground;
                            // Junction, bonding-point and ground symbols collapse all pins into
                            // one "junction" id, so every wire landing on such a symbol meets at
                            // one graph node.
                            var stable = $"{U(sheet.Id)}/{U(symbol.Id)}/{(junction ? "junction" : pinId is { } p ? U(p) : "missing")}";
                            // The endpoint is valid for a junction or a found pin; a symbol whose
                            // pin cannot be found yields pin number "?" and an invalid endpoint.
                            return new(stable, new(sheet.Id, symbol.Id, "symbol"), symbol.Designator, junction ? "" : pin?.Number ?? "?", symbol.Position, junction || pin is not null);
                        }
                        if (spliceId != null && splices.TryGetValue(spliceId.Value, out var splice))
                            return new($"{U(sheet.Id)}/splice/{U(splice.Id)}", new(sheet.Id, splice.Id, "splice"), splice.Name, "", splice.Position, true);
                        // Unresolved ends get an id unique to the wire and end (true/false), so
                        // they never share a node with anything; the position is the first or last
                        // waypoint.
                        return new($"{U(sheet.Id)}/dangling/{U(wire.Id)}/{start.ToString().ToLowerInvariant()}", new(sheet.Id, wire.Id, "wire"), "Unconnected", "",
                            start ? wire.Waypoints.FirstOrDefault() : wire.Waypoints.LastOrDefault(), false);
                    }
                }
            }
            else if (sheet.FormboardData is { } board)
            {
                var nodes = board.Nodes.GroupBy(n => n.Id).ToDictionary(g => g.Key, g => g.First());
                foreach (var node in board.Nodes)
                    parts.Add(new(new(sheet.Id, node.Id, "node"), sheet.Name, node.Designator, node.EffectivePartNumber,
                        node.Connector?.Manufacturer ?? "", node.Position));
                foreach (var wire in board.Wires)
                {
                    double? length = null;
                    // Converts points to millimetres at 72 points and 25.4 mm per inch, e.g. 720
                    // points gives 254 mm; any exception leaves the length null.
                    try { length = LengthService.WireLengthPoints(wire) * 25.4 / 72; } catch { }
                    wires.Add(new(new(sheet.Id, wire.Id, "wire"), sheet.Name, wire.WireId, wire.WireFunction, wire.WireFunction,
                        wire.Gauge, wire.Color, wire.StripeColor ?? "", Endpoint(true), Endpoint(false), length));
                    HarnessEndpoint Endpoint(bool start)
                    {
                        var loose = start ? wire.StartLooseEnd : wire.EndLooseEnd;
                        var splice = start ? wire.StartSplice : wire.EndSplice;
                        var embedded = start ? wire.StartNode : wire.EndNode;
                        var pin = start ? wire.StartPin : wire.EndPin;
                        // A loose end always maps to a junction id; it is valid only if the board
                        // still lists a loose end with that id, whose designator and position are
                        // preferred.
                        if (loose is not null)
                        {
                            var actual = board.LooseEnds.FirstOrDefault(l => l.Id == loose.Id);
                            return new(U(sheet.Id) + "/" + U(loose.Id) + "/junction", new(sheet.Id, loose.Id, "looseEnd"),
                                actual?.Designator ?? loose.Designator, "", actual?.Position ?? loose.Position, actual is not null);
                        }
                        // Resolves a splice on the board by the wire's splice id, by the embedded
                        // node's id, or by a "Splice"-type node with the same designator. If none
                        // matches, it falls back to the wire's own splice reference, which is then
                        // marked invalid.
                        splice = board.Splices.FirstOrDefault(s => s.Id == splice?.Id || s.Id == embedded?.Id || embedded?.Connector?.Type == "Splice" && s.Designator == embedded.Designator) ?? splice;
                        if (splice is not null)
                            return new(U(sheet.Id) + "/splice/" + U(splice.Id), new(sheet.Id, splice.Id, "splice"), splice.Designator, "", splice.Position,
                                board.Splices.Any(s => s.Id == splice.Id));
                        // The node and pin must both be found for validity. The pin is matched by
                        // id first, then by pin number, so a pin with a changed id still resolves.
                        var node = embedded is not null && nodes.TryGetValue(embedded.Id, out var real) ? real : null;
                        var actualPin = node?.Connector?.Pins?.FirstOrDefault(p => p.Id == pin?.Id) ??
                            node?.Connector?.Pins?.FirstOrDefault(p => pin is not null && p.Number == pin.Number);
                        // Without a resolved pin the id includes the wire id and end, so such
                        // endpoints stay isolated instead of merging.
                        var stable = actualPin is not null ? U(actualPin.Id) : $"missing-{U(wire.Id)}-{start.ToString().ToLowerInvariant()}";
                        return new($"{U(sheet.Id)}/{U(embedded?.Id ?? Guid.Empty)}/{stable}", new(sheet.Id, embedded?.Id ?? wire.Id, "node"),
                            node?.Designator ?? embedded?.Designator ?? "Unconnected", actualPin?.Number ?? "?", node?.Position ?? embedded?.Position ?? Point2D.Zero, node is not null && actualPin is not null);
                    }
                }
            }
        }
        Wires = wires; Parts = parts;
        // Endpoints are indexed before the graph is built; only valid endpoints get wire sets. A
        // wire joins its two ends only when both ends are valid.
        foreach (var w in wires)
        {
            _wireById[w.Id] = w; _search[w.Id] = w.SearchText.ToUpperInvariant();
            foreach (var e in new[] { w.From, w.To }) { Endpoints[e.Id] = e; if (e.Valid) Add(_endpointWires, e.Id, w.Id); }
            if (w.From.Valid && w.To.Valid) Join(w.From.Id, w.To.Id);
        }
        // Workflow links connect endpoints across sheets, but only when both ids resolve to valid
        // endpoints from this snapshot.
        foreach (var link in project.IxdeLorWorkflow.Links)
            if (Endpoints.TryGetValue(link.First, out var a) && a.Valid && Endpoints.TryGetValue(link.Second, out var b) && b.Valid)
                Join(link.First, link.Second);
    }

    /// <summary>
    /// Creates the ordinal set on first use, then adds the value; adding a duplicate is a no-op.
    /// </summary>
    static void Add(Dictionary<string, HashSet<string>> map, string key, string value)
    {
        if (!map.TryGetValue(key, out var set)) map[key] = set = new(StringComparer.Ordinal);
        set.Add(value);
    }

    void Join(string a, string b) { Add(_adjacency, a, b); Add(_adjacency, b, a); }

    /// <summary>
    /// Depth-first walk from both ends of the wire, collecting every wire touching any reached
    /// endpoint. An unknown id returns an empty set, while the start wire is always included even
    /// if its ends are invalid. Example: A joins X–Y and B joins Y–Z; tracing A visits X and Y,
    /// gains B from Y, then pushes Z and returns A and B.
    /// </summary>
    public HashSet<HarnessItemKey> Trace(string wireId)
    {
        if (!_wireById.TryGetValue(wireId, out var start)) return [];
        var wires = new HashSet<string>(StringComparer.Ordinal) { wireId };
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var pending = new Stack<string>([start.From.Id, start.To.Id]);
        while (pending.TryPop(out var endpoint))
        {
            // The visited set stops cycles from looping and skips endpoints pushed more than once.
            if (!visited.Add(endpoint)) continue;
            if (_endpointWires.TryGetValue(endpoint, out var touching)) wires.UnionWith(touching);
            if (_adjacency.TryGetValue(endpoint, out var peers)) foreach (var peer in peers) pending.Push(peer);
        }
        return wires.Select(id => _wireById[id].Key).ToHashSet();
    }

    public List<HarnessCircuitWire> Search(string query)
    {
        // Splits on any whitespace. Every term must appear as a substring, so an empty or blank
        // query returns all wires.
        var words = query.ToUpperInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return Wires.Where(w => words.All(t => _search[w.Id].Contains(t, StringComparison.Ordinal))).ToList();
    }

    public List<HarnessReviewIssue> Review(HarnessWorkflowSettings settings)
    {
        var issues = new List<HarnessReviewIssue>();
        void Issue(string severity, string title, string message, params HarnessItemKey[] keys) => issues.Add(new(severity, title, message, keys));
        foreach (var wire in Wires)
        {
            if (!wire.From.Valid || !wire.To.Valid)
                Issue("Error", "Unresolved endpoint", $"{wire.Number}: {wire.From.Label} → {wire.To.Label}. Repair the missing reference before relying on continuity.", wire.Key);
            if (string.IsNullOrWhiteSpace(wire.Number)) Issue("Warning", "Missing wire number", "Preview active-sheet wire-number repairs.", wire.Key);
            if (string.IsNullOrWhiteSpace(wire.Gauge)) Issue("Warning", "Missing wire gauge", "Specify the conductor gauge.", wire.Key);
            // A wire with no stored assessment is checked against a default one, which reports the
            // missing terminal and unevaluated ratings.
            var assessment = settings.WireAssessments.GetValueOrDefault(wire.Id) ?? new();
            if (string.IsNullOrWhiteSpace(assessment.TerminalPart)) Issue("Warning", "Terminal not specified", "Record the terminal part number.", wire.Key);
            if (assessment.SealRequired && string.IsNullOrWhiteSpace(assessment.SealPart))
                Issue("Warning", "Required seal missing", "Record the required seal part number.", wire.Key);
            // Any supplied negative or non-finite value is an error and suppresses all rating
            // checks; values left null are allowed here.
            if (new[] { assessment.CurrentAmps, assessment.AllowedAmps, assessment.FuseAmps, assessment.LoopLengthMetres, assessment.ResistanceOhmsPerMetre,
                assessment.MaxDropVolts, assessment.ConductorAreaMM2, assessment.TerminalMinMM2, assessment.TerminalMaxMM2 }.Any(v => v is { } n && (!double.IsFinite(n) || n < 0)))
                Issue("Error", "Invalid electrical assumptions", "Use finite, nonnegative values.", wire.Key);
            else if (string.IsNullOrWhiteSpace(assessment.Source))
                Issue("Unknown", "Electrical ratings not evaluated", "Provide a rating source and applicable installation assumptions.", wire.Key);
            else
            {
                if (assessment.CurrentAmps is null || assessment.AllowedAmps is null)
                    Issue("Unknown", "Current check incomplete", "Supply current and the applicable installation limit.", wire.Key);
                else if (assessment.AllowedAmps <= 0) Issue("Error", "Invalid current assumptions", "The allowed current must be positive.", wire.Key);
                else if (assessment.CurrentAmps > assessment.AllowedAmps)
                    Issue("Error", "Current exceeds supplied limit", $"{assessment.CurrentAmps} A exceeds {assessment.AllowedAmps} A. Source: {assessment.Source}", wire.Key);
                if (assessment.FuseAmps is not null && assessment.AllowedAmps is not null && assessment.FuseAmps > assessment.AllowedAmps)
                    Issue("Warning", "Protection needs review", "Fuse rating exceeds the supplied conductor limit. Review the device time/current curve.", wire.Key);
                if (assessment.CurrentAmps is not null && assessment.LoopLengthMetres is not null && assessment.ResistanceOhmsPerMetre is not null && assessment.MaxDropVolts is not null)
                {
                    // Drop is current × loop length × resistance per metre, e.g. 10 A × 2 m × 0.01
                    // Ω/m = 0.2 V, which warns against a 0.1 V limit.
                    var drop = assessment.CurrentAmps.Value * assessment.LoopLengthMetres.Value * assessment.ResistanceOhmsPerMetre.Value;
                    if (assessment.MaxDropVolts <= 0) Issue("Error", "Invalid voltage-drop assumptions", "Supply a positive voltage-drop limit.", wire.Key);
                    else if (drop > assessment.MaxDropVolts) Issue("Warning", "Voltage drop exceeds supplied limit", $"{drop:F3} V exceeds {assessment.MaxDropVolts} V. Source: {assessment.Source}", wire.Key);
                }
                else Issue("Unknown", "Voltage-drop check incomplete", "Supply current, total loop length, resistance/metre and allowed drop.", wire.Key);
                if (assessment.ConductorAreaMM2 is not null && assessment.TerminalMinMM2 is not null && assessment.TerminalMaxMM2 is not null)
                {
                    // Zero area, zero minimum or a maximum below the minimum is an error before
                    // any fit check is made.
                    if (assessment.ConductorAreaMM2 <= 0 || assessment.TerminalMinMM2 <= 0 || assessment.TerminalMaxMM2 < assessment.TerminalMinMM2)
                        Issue("Error", "Invalid terminal range", "Supply positive area and an ordered terminal range.", wire.Key);
                    else if (assessment.ConductorAreaMM2 < assessment.TerminalMinMM2 || assessment.ConductorAreaMM2 > assessment.TerminalMaxMM2)
                        Issue("Error", "Terminal and conductor mismatch", "Conductor area is outside the supplied terminal range.", wire.Key);
                }
                else Issue("Unknown", "Terminal fit not evaluated", "Supply conductor area and terminal conductor range.", wire.Key);
            }
        }
        // Duplicates are counted per sheet, comparing the keys WireIdentityPolicy.Key gives, so
        // one issue lists every clashing wire.
        foreach (var group in Wires.Where(w => !string.IsNullOrWhiteSpace(w.Number)).GroupBy(w => (w.Key.Sheet, WireIdentityPolicy.Key(w.Number))).Where(g => g.Count() > 1))
            Issue("Error", "Duplicate wire number", $"{group.First().Number} occurs {group.Count()} times on this sheet.", group.Select(w => w.Key).ToArray());
        foreach (var group in Parts.Where(p => !string.IsNullOrWhiteSpace(p.Designator)).GroupBy(p => (p.Key.Sheet, WireIdentityPolicy.Key(p.Designator))).Where(g => g.Count() > 1))
            Issue("Error", "Duplicate designator", $"{group.First().Designator} occurs {group.Count()} times on this sheet.", group.Select(p => p.Key).ToArray());
        foreach (var part in Parts.Where(p => string.IsNullOrWhiteSpace(p.PartNumber)))
            Issue("Warning", "Missing part number", part.Designator + " has no purchasing part number.", part.Key);
        var reviewed = new HashSet<HarnessItemKey>();
        // Where is lazy and sees reviewed as it grows, so each connected component is traced and
        // reported only once.
        foreach (var wire in Wires.Where(w => !reviewed.Contains(w.Key)))
        {
            var component = Trace(wire.Id);
            reviewed.UnionWith(component);
            // Signals are trimmed, blanks are ignored and case is ignored, so "GND" and "gnd "
            // count as the same name.
            var signals = component.Select(k => _wireById[k.Id].Signal.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (signals.Length > 1) Issue("Warning", "Connected signal names disagree", string.Join(", ", signals), component.ToArray());
        }
        // These links come from the settings passed in. Any link whose either end is missing or
        // invalid is reported with no item keys.
        foreach (var link in settings.Links)
            if (!Endpoints.TryGetValue(link.First, out var a) || !a.Valid || !Endpoints.TryGetValue(link.Second, out var b) || !b.Valid)
                Issue("Error", "Broken cross-sheet link", "A linked endpoint no longer resolves. Remove or recreate the link.");
        // Errors first, then warnings, then every other severity; ties are sorted by title and
        // otherwise keep their insertion order.
        return issues.OrderBy(i => i.Severity switch { "Error" => 0, "Warning" => 1, _ => 2 }).ThenBy(i => i.Title).ToList();
    }
}
