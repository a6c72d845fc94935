/*
 * Turns a RapidHarness JSON design into a FormboardData and reports the outcome as a
 * RapidHarnessImportResult. ImportFromJson makes one pass per element kind in a fixed order:
 * connectors, branch points and splices, loose ends, connections, then tables and the printed
 * layout. Each pass records its elements in dictionaries keyed by source vertex id, so the
 * connection pass can look up the ends it joins. Vertex positions and edge layout points are read
 * up front to route each wire. Last, the board is sized from the drawing template's page, or from
 * the bounds of its content when the template gives no page.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Connector = IxdeLor.Models.Connector;
using ConnectorPin = IxdeLor.Models.ConnectorPin;
using ConnectorViewType = IxdeLor.Models.ConnectorViewType;
using FormboardAnnotation = IxdeLor.Models.FormboardAnnotation;
using FormboardData = IxdeLor.Models.FormboardData;
using FormboardImage = IxdeLor.Models.FormboardImage;
using FormboardLooseEnd = IxdeLor.Models.FormboardLooseEnd;
using FormboardNode = IxdeLor.Models.FormboardNode;
using FormboardPrintSize = IxdeLor.Models.FormboardPrintSize;
using FormboardSplice = IxdeLor.Models.FormboardSplice;
using FormboardWire = IxdeLor.Models.FormboardWire;
using LengthUnit = IxdeLor.Models.LengthUnit;
using LooseEndTermination = IxdeLor.Models.LooseEndTermination;
using Point2D = IxdeLor.Models.Point2D;
using Size2D = IxdeLor.Models.Size2D;
using SheetOrientation = IxdeLor.Models.SheetOrientation;

namespace IxdeLor.Services;

/// <summary>
/// Imports a RapidHarness design (.json) into a formboard: connectors, splices,
/// loose ends, wires, connection tables, pictures, text and notes.
///
/// Source coordinates are scaled by 0.75 to points. Length unit defaults to inches.
/// </summary>
public class RapidHarnessImportService
{
    /// <summary>
    /// Set once in the constructor and never changed; when null, BuildLibraryLookup reads
    /// ConnectorLibraryService.Instance at each import instead.
    /// </summary>
    private readonly IReadOnlyList<Connector>? _library;

    public RapidHarnessImportService(IEnumerable<Connector>? library = null)
    {
        // The sequence is materialised here, so later changes to the caller's enumerable do not
        // affect imports; null stays null.
        _library = library?.ToList();
    }

    /// <summary>
    /// Runs the read and parse on the thread pool. Any exception, including the
    /// InvalidDataException from ImportFromJson, comes back as a result with Success false rather
    /// than as a faulted task.
    /// </summary>
    public Task<RapidHarnessImportResult> ImportAsync(string jsonPath, IProgress<string>? progress = null)
    {
        return Task.Run(() =>
        {
            try
            {
                progress?.Report($"Reading {Path.GetFileName(jsonPath)}...");
                var json = File.ReadAllText(jsonPath);
                // Calling ImportFromJson directly does not catch exceptions; only this wrapper
                // does.
                return ImportFromJson(json, progress);
            }
            catch (Exception ex)
            {
                return new RapidHarnessImportResult { Success = false, Message = $"Import failed: {ex.Message}" };
            }
        });
    }

    /// <summary>
    /// Each pass below adds to fb and to a vertex-keyed dictionary that a later pass reads. The
    /// order matters: connections can only attach to connectors, splices and loose ends already
    /// built, and table placement needs every element's position. Returns Success true only when at
    /// least one connector, splice or loose end was created.
    /// </summary>
    public RapidHarnessImportResult ImportFromJson(string json, IProgress<string>? progress = null)
    {
        var file = JObject.Parse(json);
        // A JSON file without a contentData object is rejected at once; every other missing array
        // below is read as empty.
        var content = file["contentData"] as JObject ?? throw new InvalidDataException("Not a RapidHarness design (no 'contentData').");
        var cache = file["contentCache"] as JObject ?? new JObject();
        var format = (int?)file["contentData"]?["format"] ?? 0;

        var fb = new FormboardData
        {
            LengthUnit = LengthUnit.Inches,
            ShowWireColors = true
        };
        // nodes, splices and looseEnds map source vertex ids to the elements built from them;
        // AttachEndpoint and the table passes resolve endpoint and table owner ids through them.
        var nodes = new Dictionary<string, FormboardNode>(); // vertexId -> node
        var splices = new Dictionary<string, FormboardSplice>(); // vertexId -> splice
        var looseEnds = new Dictionary<string, FormboardLooseEnd>();
        // Keyed by FormboardNode.Id rather than by vertex, so AttachEndpoint can find the pin map
        // of whichever node it resolved.
        var nodePinsByCavity = new Dictionary<Guid, Dictionary<string, ConnectorPin>>();
        var vertexPos = BuildVertexPositions(content);
        var edges = BuildEdgeLookup(content);
        var library = BuildLibraryLookup();
        // One definition is kept per key: a library part number for matched parts, or a snapshot
        // id (or part number) for stubs. Instances of the same part therefore share one Connector
        // object.
        var stubs = new Dictionary<string, Connector>(StringComparer.OrdinalIgnoreCase); // partNumber|design-snapshot -> definition
        var warnings = new List<string>();

        progress?.Report("Building connectors...");
        int matched = 0;

        foreach (var jc in content["connectors"] as JArray ?? new JArray())
        {
            var vertex = (string?)jc["vertexId"];
            // A connector without a vertex id cannot be an endpoint of any connection and is
            // skipped entirely.
            if (vertex is null) { continue; }

            var offset = ParseOffset((string?)jc["offset"]);
            // The designator is read from the object's own referenceDesignator property; a plain
            // string value here gives "" through Prop.
            var designator = (string?)Prop(jc["referenceDesignator"], "referenceDesignator") ?? "";
            var rotation = (double?)jc["historicalRotationAngle"] ?? 0;
            var definitionRef = (string?)jc["connectorDesignVersionSnapshotId"];
            var part = ResolveCacheContent(cache, definitionRef);
            // When the cached snapshot has no part number, the designator stands in. So an
            // unresolvable connector "J1" is looked up and cached under "J1".
            var partNumber = (string?)Prop(part?["dvProperties"], "partNumber") ?? designator;

            Connector connector;
            // An empty part number never matches the library and always goes to the stub branch.
            if (partNumber.Length > 0 && library.TryGetValue(partNumber, out var match))
            {
                if (!stubs.TryGetValue(partNumber, out connector!))
                {
                    // The DeepCopy result is stored under the part number, so the second and later
                    // connectors with that part reuse this same object and its pin list.
                    stubs[partNumber] = connector = ProjectFileService.DeepCopy(match);
                }
                // Counts connector instances, not distinct parts: three connectors of one matched
                // part add 3.
                matched++;
            }
            else
            {
                // No unique library match: a stub built from the source
                // definition keeps its pins. Cached per source snapshot.
                var stubKey = definitionRef ?? partNumber;
                // Keying by snapshot id keeps two different source definitions apart even when
                // they share a part number.
                if (!stubs.TryGetValue(stubKey, out connector!))
                {
                    stubs[stubKey] = connector = BuildStubConnector(partNumber, part, jc);
                }
                // One warning is added per connector instance, even when its stub came from the
                // cache.
                warnings.Add($"{designator} ({partNumber}): no unique library match. Source pins were retained; use Change Connector to choose a library part.");
            }

            // The vertex offset is the default position; a displayed connector picture overrides
            // both position and rotation.
            var position = offset;
            double imageScale = 1;
            var displayed = FirstDisplayedImage(jc["connectorImages"]);
            if (displayed is not null)
            {
                position = ParseOffset((string?)displayed["offset"]);
                rotation = (double?)displayed["rotationAngle"] ?? 0;
                var size = ParseOffset((string?)displayed["size"]); // width,height
                var diameter = Math.Max(size.X, size.Y);
                // A size of 1 or less in both axes keeps scale 1. Otherwise the larger side is
                // divided by DefaultImageExtent and clamped to 0.25..6: a picture twice that
                // extent gives 2, and one ten times it gives 6.
                if (diameter > 1)
                {
                    // The view drawing's intrinsic diameter is 90 pt.
                    imageScale = Math.Clamp(diameter / HarnessNodeGeometry.DefaultImageExtent, 0.25, 6.0);
                }
            }
            var node = new FormboardNode
            {
                Connector = connector,
                Position = position,
                Rotation = rotation,
                ImageScale = imageScale,
                AutoRotate = false,
                Designator = designator,
            };
            fb.Nodes.Add(node);
            // A repeated vertex id would replace the earlier entry, so connections resolve only to
            // the last connector on that vertex.
            nodes[vertex] = node;
            var pins = new Dictionary<string, ConnectorPin>(StringComparer.OrdinalIgnoreCase);
            foreach (var pin in connector.PinConfiguration ?? [])
            {
                // Pins are keyed by Number, or by Name when Number is empty, without regard to
                // case. When two pins share a key, the later pin wins.
                pins[string.IsNullOrEmpty(pin.Number) ? pin.Name : pin.Number] = pin;
            }
            nodePinsByCavity[node.Id] = pins;
        }

        progress?.Report("Building splices and branch points...");
        foreach (var jb in content["branchPoints"] as JArray ?? new JArray())
        {
            var offset = ParseOffset((string?)jb["offset"]);
            var splicesAtBranch = jb["splices"] as JArray ?? new JArray();
            // Branch points are kept only in this form when they carry no splices; a branch with
            // splices yields splices and no branch node.
            if (splicesAtBranch.Count == 0)
            {
                // A branch point without splices becomes a plain branch node.
                fb.BranchNodes.Add(new IxdeLor.Models.BranchNode { Position = offset });
                continue;
            }
            foreach (var js in splicesAtBranch)
            {
                // Each splice on the branch is placed at the branch's own offset, so several
                // splices on one branch coincide until moved.
                var vertex = (string?)js["vertexId"];
                if (vertex is null) { continue; }
                var part = ResolveCacheContent(cache, (string?)js["designVersionSnapshotId"]);
                var splice = new FormboardSplice
                {
                    Position = offset,
                    Designator = (string?)js["referenceDesignator"] ?? "",
                    PartNumber = (string?)part?["dvProperties"]?["partNumber"] ?? "",
                };
                fb.Splices.Add(splice);
                splices[vertex] = splice;
            }
        }

        progress?.Report("Building loose ends...");
        // Categories are processed in this order, which fixes the numbering of generated
        // designators.
        var looseCategories = new (string Key, LooseEndTermination Termination)[]
        {
            ("looseWireEnds", LooseEndTermination.Bare),
            ("ferrules", LooseEndTermination.Ferrule),
            ("ringTerminals", LooseEndTermination.RingTerminal),
            ("spadeTerminals", LooseEndTermination.SpadeTerminal),
            ("quickConnectTerminals", LooseEndTermination.QuickConnect),
        };
        // Incremented for every loose end in every category, including those with a source
        // designator. A third loose end without a designator is therefore named "LE3" even if the
        // first two had names.
        int looseCounter = 1;
        foreach (var category in looseCategories)
        {
            foreach (var jl in content[category.Key] as JArray ?? new JArray())
            {
                var vertex = (string?)jl["vertexId"];
                if (vertex is null) { continue; }
                var part = ResolveCacheContent(cache, (string?)jl["designVersionSnapshotId"]);
                var designatorToken = jl["referenceDesignator"];
                // The designator may be an object with a referenceDesignator property or a plain
                // string; the object form is tried first.
                var designator = (string?)Prop(designatorToken, "referenceDesignator")
                                 ?? (designatorToken as JValue)?.Value as string;
                var le = new FormboardLooseEnd
                {
                    Position = vertexPos.TryGetValue(vertex, out var p) ? p : new Point2D(0, 0),
                    Designator = !string.IsNullOrEmpty(designator) ? designator : $"LE{looseCounter}",
                    Termination = category.Termination,
                    PartNumber = (string?)Prop(part?["dvProperties"], "partNumber") ?? "",
                };
                looseCounter++;
                fb.LooseEnds.Add(le);
                looseEnds[vertex] = le;
            }
        }

        progress?.Report("Building connections...");
        int unresolved = 0;
        foreach (var conn in content["connections"] as JArray ?? new JArray())
        {
            var from = conn["fromConnectionEndpoint"] as JObject;
            var to = conn["toConnectionEndpoint"] as JObject;
            // A connection lacking either endpoint object is counted as unresolved and produces no
            // wire.
            if (from is null || to is null) { unresolved++; continue; }

            var wire = new FormboardWire
            {
                WireFunction = (string?)conn["connectionNotes"] ?? "",
            };
            // The && means the to-endpoint is tried only if the from-endpoint attached; a failed
            // from-endpoint leaves the wire untouched.
            bool attached = AttachEndpoint(wire, from, true, nodes, splices, looseEnds, nodePinsByCavity)
                            && AttachEndpoint(wire, to, false, nodes, splices, looseEnds, nodePinsByCavity);
            if (!attached)
            {
                // If the start attached to a splice but the end failed, the start already added a
                // SpliceConnection. It is removed again and WireCount recomputed, so the splice
                // does not count a wire that was never added. A failed end adds nothing, so no
                // cleanup is needed for it.
                if (wire.StartSplice is { } startSplice
                    && startSplice.Connections.LastOrDefault(c => c.WireId == wire.Id) is { } orphan)
                {
                    startSplice.Connections.Remove(orphan);
                    startSplice.WireCount = startSplice.Connections.Count;
                }
                unresolved++; continue;
            }

            var wireName = (string?)Prop(conn["conductor"], "wireName");
            // The conductor's wire name doubles as the wire id and as the key ApplyWireSpec uses
            // to find the wire's color and gauge.
            wire.WireId = wireName ?? "";
            ApplyWireSpec(wire, wireName, content, cache);
            // Waypoints follow the vertex chain from the start endpoint through
            // nonTerminalVertices to the end endpoint (see BuildWaypoints).
            wire.Waypoints = BuildWaypoints(
                EndpointVertexId(from), conn["nonTerminalVertices"] as JArray, EndpointVertexId(to), vertexPos, edges);
            fb.Wires.Add(wire);
        }

        progress?.Report("Placing connection tables...");
        // Null when the drawing template gives no positive width and height; OnPage then treats
        // every point as on the page.
        var page = ReadPageSize(content, cache);
        // A drawing whose connectors lie off the page, or whose pictures sit far
        // from their vertices, is a wire-table board: tables and pictures only.
        bool tableBoard = IsConnectionTableBoard(content, page)
                          || MedianPictureToVertexGap(content) > 450;
        // On a wire-table board the wires are kept for their connections but hidden, and their
        // routing is discarded.
        if (tableBoard)
        {
            fb.ShowWires = false;
            foreach (var wire in fb.Wires) { wire.Waypoints = []; }
            progress?.Report($"  wire-table board (no drawn bundle): wires hidden, tables and pictures placed as drawn; "
                             + $"{fb.Wires.Sum(w => w.Waypoints.Count)} routing waypoints kept");
        }
        // Must run after all nodes and splices exist, since it sets their table offsets relative
        // to their current positions.
        ApplyTablePlacement(content, nodes, splices, wireTableBoard: tableBoard);
        // Runs after ApplyTablePlacement and can overwrite the positions and table visibility it
        // set, especially on a wire-table board.
        ImportPrintedLayout(content, cache, fb, nodes, splices, looseEnds, page, tableBoard);

        // With a page, coordinates are kept as drawn. Without one, NormalizeAndSize shifts
        // everything to a one-inch margin and returns the content's size.
        var (width, height) = page is Size2D pageSize
            ? (pageSize.Width, pageSize.Height)
            : NormalizeAndSize(fb);
        fb.PrintSize = FormboardPrintSize.Custom;
        fb.CustomWidth = width / LengthService.PointsPerInch;
        fb.CustomHeight = height / LengthService.PointsPerInch;
        // A square sheet counts as portrait.
        fb.Orientation = width > height ? SheetOrientation.Landscape : SheetOrientation.Portrait;
        // Wires or branch nodes alone do not count as a successful import.
        bool ok = fb.Nodes.Count > 0 || fb.LooseEnds.Count > 0 || fb.Splices.Count > 0;
        return new RapidHarnessImportResult
        {
            Success = ok,
            Message = ok
                ? $"{fb.Nodes.Count} connectors ({matched} library-matched), {fb.Wires.Count} wires, {fb.Splices.Count} splices, {fb.LooseEnds.Count} loose ends, {fb.BranchNodes.Count} branch points" + (unresolved > 0 ? $"; {unresolved} unresolved connections skipped" : "")
                : "No connectors, splices, or loose ends found in design.",
            Formboard = fb,
            FormboardNodeCount = fb.Nodes.Count,
            FormboardWireCount = fb.Wires.Count,
            FormboardSpliceCount = fb.Splices.Count,
            BranchNodeCount = fb.BranchNodes.Count,
            UnresolvedConnectionCount = unresolved,
            LibraryMatchCount = matched,
            Warnings = warnings,
            FormboardSheetWidthPts = width,
            FormboardSheetHeightPts = height,
        };
    }

    /// <summary>
    /// Sets each connector's and splice's table offset and visibility from the
    /// design's connection tables, keyed by the first owner vertex id.
    /// </summary>
    /// <param name="wireTableBoard">On a wire-table board a splice is placed
    /// directly above its table.</param>
    private static void ApplyTablePlacement(JObject content,
        Dictionary<string, FormboardNode> nodesByVertex,
        Dictionary<string, FormboardSplice> splicesByVertex, bool wireTableBoard)
    {
        // Each table belongs to the element whose vertex id comes first in "ids"; tables with no
        // ids are skipped.
        foreach (var jt in content["connectionTables"] as JArray ?? new JArray())
        {
            var ids = jt["ids"] as JArray;
            var subject = ids is { Count: > 0 } ? (string?)ids[0] : null;
            if (subject is null) { continue; }
            var offset = ParseOffset((string?)jt["offset"]);
            // A missing isVisible flag counts as visible.
            bool visible = (bool?)jt["isVisible"] ?? true;
            if (nodesByVertex.TryGetValue(subject, out var node))
            {
                // TableOffset is stored relative to the node: a table at (300,200) for a node at
                // (100,150) gives (200,50).
                node.TableOffset = new Size2D(offset.X - node.Position.X, offset.Y - node.Position.Y);
                node.ShowConnectionTable = visible;
            }
            else if (splicesByVertex.TryGetValue(subject, out var splice))
            {
                if (wireTableBoard)
                {
                    // The splice moves up from the table point by TableHalfExtent.Height plus 30,
                    // and TableOffset undoes that move. The table point itself stays where it was
                    // drawn.
                    splice.Position = new Point2D(offset.X, offset.Y - TableHalfExtent.Height - 30);
                    splice.TableOffset = new Size2D(0, TableHalfExtent.Height + 30);
                }
                else
                {
                    // A table whose owner is neither a connector nor a splice, such as a loose
                    // end, gets no offset here.
                    splice.TableOffset = new Size2D(offset.X - splice.Position.X, offset.Y - splice.Position.Y);
                }
                splice.ShowConnectionTable = visible;
            }
        }
    }

    /// <summary>
    /// Resolves one side of a connection (fromConnectionEndpoint/toConnectionEndpoint)
    /// to the connector, splice or loose end it targets.
    /// </summary>
    private static bool AttachEndpoint(IxdeLor.Models.FormboardWire wire, JObject ep, bool isStart,
        Dictionary<string, FormboardNode> nodesByVertex,
        Dictionary<string, FormboardSplice> splicesByVertex,
        Dictionary<string, FormboardLooseEnd> looseEndsByVertex,
        Dictionary<Guid, Dictionary<string, ConnectorPin>> nodePinsByCavity)
    {
        // A missing cavity name becomes "", which never creates a new pin below.
        var cavity = (string?)ep["cavityName"] ?? "";
        var connectorVertex = NonEmpty((string?)ep["connectorId"]);
        var spliceVertex = NonEmpty((string?)ep["spliceId"]);

        // Connector ids take precedence over splice ids, which take precedence over loose-end ids;
        // the first kind found in the lookup wins.
        if (connectorVertex is not null && nodesByVertex.TryGetValue(connectorVertex, out var node))
        {
            ConnectorPin? pin = null;
            if (nodePinsByCavity.TryGetValue(node.Id, out var byCavity))
            {
                // byCavity ignores case; the fallback search by Number below is case-sensitive. It
                // finds pins added to a shared definition after this node's map was built.
                byCavity.TryGetValue(cavity, out pin);
            }
            pin ??= node.Connector.PinConfiguration?.FirstOrDefault(p => p.Number == cavity);
            if (pin is null && !string.IsNullOrEmpty(cavity))
            {
                // The cavity is missing from the definition: add it so the
                // connection still resolves.
                pin = new ConnectorPin { Number = cavity, Name = cavity };
                (node.Connector.PinConfiguration ??= []).Add(pin);
                if (byCavity is not null)
                {
                    byCavity[cavity] = pin;
                }
            }
            // A connector endpoint attaches even when pin stays null (empty cavity); the wire then
            // has a node but no pin on that side.
            if (isStart)
            {
                wire.StartNode = node;
                wire.StartPin = pin;
            }
            else
            {
                wire.EndNode = node;
                wire.EndPin = pin;
            }
            return true;
        }

        if (spliceVertex is not null && splicesByVertex.TryGetValue(spliceVertex, out var splice))
        {
            if (isStart)
            {
                wire.StartSplice = splice;
                wire.StartSplicePin = cavity;
            }
            else
            {
                wire.EndSplice = splice;
                wire.EndSplicePin = cavity;
            }
            // Each attachment adds one SpliceConnection, so WireCount matches the number of wire
            // ends on the splice, including both ends of a wire that starts and ends on it.
            splice.Connections.Add(new IxdeLor.Models.SpliceConnection { WireId = wire.Id, PinLabel = cavity });
            splice.WireCount = splice.Connections.Count;
            return true;
        }

        // The loose-end id fields are tried in this order; the first non-empty one is the only one
        // looked up.
        var looseId = NonEmpty((string?)ep["looseWireEndId"]) ?? NonEmpty((string?)ep["ringTerminalId"])
                      ?? NonEmpty((string?)ep["ferruleId"]) ?? NonEmpty((string?)ep["spadeTerminalId"])
                      ?? NonEmpty((string?)ep["quickConnectTerminalId"]);
        if (looseId is not null && looseEndsByVertex.TryGetValue(looseId, out var looseEnd))
        {
            if (isStart)
            {
                wire.StartLooseEnd = looseEnd;
            }
            else
            {
                wire.EndLooseEnd = looseEnd;
            }
            return true;
        }

        // Reached when no id is set or none names an element built by an earlier pass, for example
        // a resistor or diode endpoint.
        return false;
    }

    /// <summary>
    /// Copies color, stripe color and gauge (amount + unit) from the wire's
    /// cached spec.
    /// </summary>
    private static void ApplyWireSpec(IxdeLor.Models.FormboardWire wire, string? wireName, JObject? content, JObject cache)
    {
        // Wires without a conductor name keep their default color, stripe and gauge.
        if (string.IsNullOrEmpty(wireName)) { return; }
        var wires = content?["wires"] as JArray;
        // Only the first wire entry with a matching reference designator is used.
        var wireEntry = wires?.FirstOrDefault(w => (string?)Prop(w, "referenceDesignator") == wireName);
        var spec = ResolveCacheContent(cache, (string?)Prop(wireEntry, "designVersionSnapshotId"));
        if (spec is null) { return; }
        var color = (string?)Prop(spec["primaryColor"], "name");
        if (!string.IsNullOrEmpty(color)) { wire.Color = color; }
        // Only the first stripe color is taken.
        var stripe = (string?)Prop((spec["stripeColors"] as JArray)?.FirstOrDefault(), "name");
        if (!string.IsNullOrEmpty(stripe)) { wire.StripeColor = stripe; }
        var size = (double?)Prop(spec["wireSize"], "amount");
        var unit = (string?)Prop(spec["wireSize"], "unit") ?? "AWG";
        // The amount is formatted with at most two decimals: 22.0 with no unit gives "22 AWG", 0.5
        // with unit "mm2" gives "0.5 mm2". No gauge is set when the amount is missing.
        if (size.HasValue) { wire.Gauge = $"{size.Value:0.##} {unit}"; }
    }

    /// <summary>
    /// Minimal definition for a part with no unique library match. Pins come
    /// from the source design snapshot's cavities, or else are numbered from
    /// the instance's contacts.
    /// </summary>
    private static Connector BuildStubConnector(string partNumber, JObject? partContent, JToken? jc)
    {
        var pins = new List<ConnectorPin>();
        // Cavities from the cached snapshot win; contacts are used only when the snapshot has no
        // cavities array.
        if (partContent?["cavities"] is JArray cavities)
        {
            foreach (var cav in cavities)
            {
                pins.Add(new ConnectorPin { Number = (string?)cav["name"] ?? "", Name = (string?)cav["name"] ?? "" });
            }
        }
        else if (jc?["contacts"] is JArray contacts)
        {
            int i = 1;
            // Number reads i before Name increments it, so both are equal: three contacts give
            // pins "1","2","3".
            foreach (var _ in contacts) { pins.Add(new ConnectorPin { Number = i.ToString(), Name = i++.ToString() }); }
        }
        return new Connector
        {
            PartNumber = partNumber,
            Manufacturer = (string?)partContent?["dvProperties"]?["manufacturer"] ?? "",
            Description = (string?)partContent?["dvProperties"]?["description"] ?? "",
            Positions = pins.Count.ToString(),
            PinConfiguration = pins.Count > 0 ? pins : null,
        };
    }

    /// <summary>
    /// Part-number lookup over the given library, or the loaded connector
    /// library. Part numbers shared by more than one connector are left out.
    /// </summary>
    private Dictionary<string, Connector> BuildLibraryLookup()
    {
        var map = new Dictionary<string, Connector>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // An exception anywhere in this block, including while reading the global library,
            // leaves the map as built so far, often empty.
            var pool = _library ?? ConnectorLibraryService.Instance.Connectors.ToList();
            // Grouping trims and ignores case, so "ABC-1 " and "abc-1" fall into one group. Blank
            // part numbers are ignored.
            foreach (var group in pool.Where(c => !string.IsNullOrWhiteSpace(c.PartNumber)).GroupBy(c => c.PartNumber.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                // Entries that repeat the same connector Id collapse to one. Only a group left
                // with exactly one connector becomes a match, so ambiguous part numbers fall back
                // to stubs.
                var distinct = group.DistinctBy(c => c.Id).ToList();
                if (distinct.Count == 1)
                {
                    map[group.Key] = distinct[0];
                }
            }
        }
        catch
        {
            // Library not available - everything resolves to stub connectors.
        }
        return map;
    }

    /// <summary>contentCache is keyed by snapshot id.</summary>
    private static JObject? ResolveCacheContent(JObject cache, string? snapshotId)
    {
        if (string.IsNullOrEmpty(snapshotId)) { return null; }
        // Returns null when the id is not in the cache or its entry has no object under "content".
        return Prop(cache[snapshotId], "content") as JObject;
    }

    /// <summary>
    /// Median distance between each connector's vertex and its displayed picture.
    /// </summary>
    private static double MedianPictureToVertexGap(JObject content)
    {
        var gaps = new List<double>();
        foreach (var jc in content["connectors"] as JArray ?? new JArray())
        {
            var displayed = FirstDisplayedImage(jc["connectorImages"]);
            if (displayed is null) { continue; }
            var at = ParseOffset((string?)jc["offset"]);
            var image = ParseOffset((string?)displayed["offset"]);
            // Both points are already scaled by ParseOffset, so the gap is in points.
            gaps.Add(Math.Sqrt((at.X - image.X) * (at.X - image.X) + (at.Y - image.Y) * (at.Y - image.Y)));
        }
        if (gaps.Count == 0) { return 0; }
        // For an even count the upper middle value is taken: gaps 10, 20, 30, 40 give 30.
        // Connectors without pictures are not counted.
        gaps.Sort();
        return gaps[gaps.Count / 2];
    }

    /// <summary>The element's displayed picture, or its first one.</summary>
    private static JObject? FirstDisplayedImage(JToken? images)
    {
        if (images is not JArray array || array.Count == 0) { return null; }
        foreach (var image in array)
        {
            // A missing isDisplayed flag counts as displayed.
            if (image is JObject candidate && ((bool?)candidate["isDisplayed"] ?? true))
            {
                return candidate;
            }
        }
        // When no picture is marked displayed, the first array element is returned, or null if it
        // is not an object.
        return array[0] as JObject;
    }

    /// <summary>"x,y" in source units -> points (scaled by 0.75); an unparsable part is 0.</summary>
    private static Point2D ParseOffset(string? offset)
    {
        if (string.IsNullOrEmpty(offset)) { return Point2D.Zero; }
        var parts = offset.Split(',');
        // Anything other than exactly two comma-separated parts, such as "1,2,3", gives the
        // origin.
        if (parts.Length != 2)
        {
            return Point2D.Zero;
        }
        // A failed parse leaves that coordinate at 0: "12.5,abc" gives (9.375, 0) after scaling.
        double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x);
        double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y);
        return new Point2D(x * RhUnitsToPoints, y * RhUnitsToPoints);
    }

    /// <summary>
    /// Shifts all content so it starts one inch from the sheet edge and returns
    /// the resulting sheet size in points.
    /// </summary>
    private static (double Width, double Height) NormalizeAndSize(FormboardData fb)
    {
        // Collects every point that must fit on the sheet, then shifts all elements by one common
        // vector.
        var xs = new List<double>();
        var ys = new List<double>();
        void Add(Point2D p) { xs.Add(p.X); ys.Add(p.Y); }
        // An element with a visible table also counts the table's extent.
        void AddTable(Point2D pos, Size2D tableOffset, bool showTable)
        {
            Add(pos);
            if (!showTable) { return; }
            var point = new Point2D(pos.X + tableOffset.Width, pos.Y + tableOffset.Height);
            // The table point plus TableHalfExtent on each side is counted as the table's extent.
            Add(new Point2D(point.X - TableHalfExtent.Width, point.Y - TableHalfExtent.Height));
            Add(new Point2D(point.X + TableHalfExtent.Width, point.Y + TableHalfExtent.Height));
        }
        foreach (var n in fb.Nodes) { AddTable(n.Position, n.TableOffset, n.ShowConnectionTable); }
        foreach (var s in fb.Splices) { AddTable(s.Position, s.TableOffset, s.ShowConnectionTable); }
        foreach (var le in fb.LooseEnds) { Add(le.Position); }
        foreach (var bk in fb.BranchNodes) { Add(bk.Position); }
        foreach (var tb in fb.ConnectionTables) { Add(tb.Position); }
        foreach (var a in fb.Annotations)
        {
            Add(a.Position);
            // An annotation with a Size counts from its Position to Position plus Size.
            if (a.Size is { } s) { Add(new Point2D(a.Position.X + s.Width, a.Position.Y + s.Height)); }
        }
        foreach (var im in fb.Images)
        {
            // Images are counted by their unrotated box around their center.
            Add(new Point2D(im.Position.X - im.Size.Width / 2, im.Position.Y - im.Size.Height / 2));
            Add(new Point2D(im.Position.X + im.Size.Width / 2, im.Position.Y + im.Size.Height / 2));
        }
        foreach (var wire in fb.Wires)
        {
            foreach (var wp in wire.Waypoints) { Add(wp); }
        }
        if (xs.Count == 0)
        {
            // With nothing placed, the fixed 612 by 792 point size is returned and nothing is
            // shifted.
            return (612, 792);
        }
        const double margin = LengthService.PointsPerInch;
        double minX = xs.Min(), minY = ys.Min();
        double width = xs.Max() - minX + 2 * margin, height = ys.Max() - minY + 2 * margin;
        // Example with PointsPerInch as the margin m: content spanning x 50..450 is shifted by
        // m−50 and gives width 400 + 2m.
        var shift = new Point2D(margin - minX, margin - minY);
        foreach (var n in fb.Nodes) { n.Position += shift; }
        foreach (var s in fb.Splices) { s.Position += shift; }
        foreach (var le in fb.LooseEnds) { le.Position += shift; }
        foreach (var bk in fb.BranchNodes) { bk.Position += shift; }
        foreach (var tb in fb.ConnectionTables) { tb.Position += shift; }
        foreach (var a in fb.Annotations) { a.Position += shift; }
        foreach (var im in fb.Images) { im.Position += shift; }
        // Waypoints are rebuilt as a new list rather than shifted in place.
        foreach (var wire in fb.Wires) { wire.Waypoints = wire.Waypoints.Select(p => p + shift).ToList(); }
        return (width, height);
    }

    private static string? NonEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    /// <summary>Null-safe property access on a JToken's inner JObject payload.</summary>
    private static JToken? Prop(JToken? token, string key) => (token as JObject)?[key];

    /// <summary>The graph vertex an endpoint object belongs to, whatever its type.</summary>
    private static string? EndpointVertexId(JObject? ep)
    {
        if (ep is null) { return null; }
        // Ids are tried in this order. Unlike AttachEndpoint, resistor and diode ids are included,
        // so routing can start or end at them.
        foreach (var key in new[] { "connectorId", "spliceId", "ringTerminalId", "looseWireEndId",
            "ferruleId", "quickConnectTerminalId", "spadeTerminalId", "resistorId", "diodeId" })
        {
            var id = NonEmpty((string?)ep[key]);
            if (id is not null) { return id; }
        }
        return null;
    }

    /// <summary>
    /// Maps each vertex id to a position in points. Entries read later replace earlier ones for the
    /// same id, so the loose-end categories win over connectors and branches.
    /// </summary>
    private static Dictionary<string, Point2D> BuildVertexPositions(JObject content)
    {
        var map = new Dictionary<string, Point2D>();
        foreach (var jc in content["connectors"] as JArray ?? new JArray())
        {
            Add((string?)jc["vertexId"], ParseOffset((string?)jc["offset"]));
        }
        foreach (var jb in content["branchPoints"] as JArray ?? new JArray())
        {
            var offset = ParseOffset((string?)jb["offset"]);
            Add((string?)jb["vertexId"], offset);
            // Splices, resistors and diodes on a branch take the branch's position.
            foreach (var key in new[] { "splices", "resistors", "diodes" })
            foreach (var js in jb[key] as JArray ?? new JArray())
            {
                Add((string?)js["vertexId"], offset);
            }
        }
        foreach (var key in new[] { "ferrules", "looseWireEnds", "quickConnectTerminals", "ringTerminals", "spadeTerminals" })
        {
            foreach (var item in content[key] as JArray ?? new JArray())
            {
                Add((string?)item["vertexId"], ParseOffset((string?)item["offset"]));
            }
        }
        return map;

        void Add(string? id, Point2D p)
        {
            // Items with no vertex id are left out.
            if (!string.IsNullOrEmpty(id)) { map[id] = p; }
        }
    }

    /// <summary>
    /// An edge between two vertices with its layout points, stored in the
    /// direction from <see cref="V1"/>.
    /// </summary>
    private sealed class RhEdge
    {
        public RhEdge(string v1, string v2, List<Point2D> layoutPoints)
        {
            V1 = v1;
            V2 = v2;
            LayoutPoints = layoutPoints;
        }

        public string V1 { get; }

        public string V2 { get; }

        public List<Point2D> LayoutPoints { get; }

        /// <summary>Layout points ordered to start at the <paramref name="from"/> vertex's end.</summary>
        public IEnumerable<Point2D> LayoutOrientedFrom(string from)
        {
            if (LayoutPoints.Count == 0) { return LayoutPoints; }
            // Any value other than V1, not only V2, gets the reversed order.
            return from == V1 ? LayoutPoints : Enumerable.Reverse(LayoutPoints);
        }
    }

    private static Dictionary<string, RhEdge> BuildEdgeLookup(JObject content)
    {
        var map = new Dictionary<string, RhEdge>();
        foreach (var edge in content["edges"] as JArray ?? new JArray())
        {
            var v1 = (string?)edge["v1"];
            var v2 = (string?)edge["v2"];
            // Edges missing either end are skipped; a later edge between the same two vertices
            // replaces an earlier one.
            if (v1 is null || v2 is null) { continue; }
            var points = new List<Point2D>();
            foreach (var lp in edge["layoutPoints"] as JArray ?? new JArray())
            {
                points.Add(ParseOffset((string?)lp));
            }
            map[EdgeKey(v1, v2)] = new RhEdge(v1, v2, points);
        }
        return map;
    }

    private static string EdgeKey(string a, string b) =>
        string.CompareOrdinal(a, b) <= 0 ? $"{a}|{b}" : $"{b}|{a}";

    /// <summary>
    /// For a chain A, X, B the result is the layout points of edge A–X oriented from A, then X's
    /// position, then those of X–B oriented from X. The positions of A and B themselves are not
    /// added, since the wire's ends sit on its endpoints. Pairs with no stored edge add only the
    /// intermediate position.
    /// </summary>
    private static List<Point2D> BuildWaypoints(string? fromVtx, JArray? nonTerminal, string? toVtx,
        Dictionary<string, Point2D> positions, Dictionary<string, RhEdge> edges)
    {
        var sequence = new List<string> { fromVtx! };
        foreach (var v in nonTerminal ?? new JArray())
        {
            sequence.Add((string)v!);
        }
        sequence.Add(toVtx!);
        var waypoints = new List<Point2D>();
        for (int i = 0; i < sequence.Count - 1; i++)
        {
            var prev = sequence[i];
            var next = sequence[i + 1];
            if (prev is not null && next is not null && edges.TryGetValue(EdgeKey(prev, next), out var edge))
            {
                waypoints.AddRange(edge.LayoutOrientedFrom(prev));
            }
            // Only intermediate vertices add their own position; the last pair stops before the
            // end vertex.
            if (i < sequence.Count - 2 && next is not null && positions.TryGetValue(next, out var p))
            {
                waypoints.Add(p);
            }
        }
        return waypoints;
    }

    /// <summary>
    /// True when the page is known, more than half of the connectors lie off
    /// the page, and at least one visible connection table lies on it.
    /// </summary>
    private static bool IsConnectionTableBoard(JObject content, Size2D? page)
    {
        if (page is null) { return false; }
        var nodes = (content["connectors"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        // "More than half" uses integer division: with 5 connectors, 3 or more must lie off the
        // page.
        if (nodes.Count > 0 && nodes.Count(n => !OnPage(ParseOffset((string?)n["offset"]), page)) > nodes.Count / 2)
        {
            // A board with most connectors off the page still counts only if at least one visible
            // table is on the page.
            return (content["connectionTables"] as JArray ?? new JArray()).Any(t =>
                ((bool?)t["isVisible"] ?? true) && OnPage(ParseOffset((string?)t["offset"]), page));
        }
        return false;
    }

    private static byte[]? ImageBytes(JObject cache, JToken image)
    {
        var fileId = (string?)image["imageFileContentId"];
        // The picture data is base64 text stored in the cache under the image's file content id.
        var text = fileId is null ? null : (string?)cache[fileId]?["fileContent"];
        if (string.IsNullOrEmpty(text)) { return null; }
        try { return Convert.FromBase64String(text); }
        catch (FormatException) { return null; }
    }

    private static void ImportPrintedLayout(JObject content, JObject cache, IxdeLor.Models.FormboardData fb,
        Dictionary<string, FormboardNode> nodes, Dictionary<string, FormboardSplice> splices,
        Dictionary<string, FormboardLooseEnd> looseEnds, Size2D? page, bool tableBoard)
    {
        // Marks the board as already in the newest layout, so UpgradePrintedLayout leaves it
        // alone.
        fb.RapidHarnessLayoutVersion = 3;
        // Only pictures on the page are imported; with no page, every picture is.
        var images = (content["images"] as JArray ?? new JArray()).OfType<JObject>().Where(i => OnPage(ParseOffset((string?)i["offset"]), page)).ToList();
        var usedImages = new HashSet<JObject>();
        // Used only on a wire-table board, to reach a table owner's source connector and its
        // cached part.
        var byVertex = (content["connectors"] as JArray ?? new JArray()).OfType<JObject>().ToDictionary(n => (string?)n["vertexId"]!);
        var texts = (content["rhTexts"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        // Only visible tables on the page become ConnectionTables; hidden or off-page ones produce
        // nothing.
        var printedTables = (content["connectionTables"] as JArray ?? new JArray()).OfType<JObject>().Where(t => ((bool?)t["isVisible"] ?? true) && OnPage(ParseOffset((string?)t["offset"]), page)).ToList();
        // On a wire-table board the drawn elements are hidden; only the
        // printed tables and pictures are laid out.
        if (tableBoard)
        {
            fb.ShowWires = false;
            fb.ShowWireCountLabels = false;
            // Branch points off the page are dropped; on-page ones stay.
            fb.BranchNodes.RemoveAll(b => !OnPage(b.Position, page));
            foreach (var node in nodes.Values)
            {
                node.ShowBody = false;
                node.ShowConnectionTable = false;
                node.ShowPartNumber = node.ShowManufacturer = node.ShowDesignator = false;
            }
            foreach (var splice in splices.Values)
            {
                splice.ShowSpliceSymbol = false;
                splice.ShowConnectionTable = false;
            }
            foreach (var looseEnd in looseEnds.Values)
            {
                looseEnd.ShowConnectionTable = false;
                // Loose ends drawn on the page keep their label and symbol; those off the page
                // hide them.
                if (!OnPage(looseEnd.Position, page))
                {
                    looseEnd.ShowLabel = looseEnd.ShowSymbol = false;
                }
            }
        }
        foreach (var printed in printedTables)
        {
            var owner = (string?)printed["ids"]?.FirstOrDefault();
            if (owner is null) { continue; }
            nodes.TryGetValue(owner, out var node);
            splices.TryGetValue(owner, out var splice);
            looseEnds.TryGetValue(owner, out var looseEnd);
            // Tables whose owner is not a connector, splice or loose end built earlier are
            // skipped.
            if (node is null && splice is null && looseEnd is null) { continue; }
            var topLeft = ParseOffset((string?)printed["offset"]);
            var table = ConnectionTablePresentation.Create(fb, node, splice, looseEnd);
            // When a table with the same Id already exists, such as a second table for one owner,
            // this one gets a fresh Id. It is then not passed through Place.
            var isNew = !fb.ConnectionTables.Any(t => t.Id == table.Id);
            if (!isNew) { table.Id = Guid.NewGuid(); }
            // Row configuration 3 shows unconnected pins.
            table.ShowUnconnectedPins = (int?)printed["rowConfiguration"] == 3;
            // Only included columns count; their type ids are matched by suffix or substring to
            // the table's show flags.
            var columns = (printed["orderedTableColumns"] as JArray ?? new JArray())
                .Where(c => (bool?)c["isIncluded"] ?? false)
                .Select(c => (string?)c["tableColumnTypeContent"]?["id"] ?? "")
                .ToList();
            // With no included columns, the flags set by ConnectionTablePresentation.Create are
            // kept.
            if (columns.Count > 0)
            {
                table.ShowPinNumber = columns.Any(c => c.EndsWith("FromConnectorCavity"));
                table.ShowDestination = columns.Any(c => c.EndsWith("_To"));
                table.ShowWireNumber = columns.Any(c => c.EndsWith("ConductorName"));
                table.ShowWireColor = columns.Any(c => c.Contains("Color"));
                table.ShowWireGauge = columns.Any(c => c.Contains("Size") || c.Contains("Gauge"));
                table.ShowFunction = columns.Any(c => c.Contains("Note"));
                table.ShowLength = columns.Any(c => c.EndsWith("_Length"));
            }
            var measure = ConnectionTableLayout.Measure(fb, table);
            var width = measure.Width;
            var height = measure.Height;
            // The source offset is the table's top-left corner; the table stores its center, so
            // half the measured size is added.
            table.Position = new Point2D(topLeft.X + width / 2, topLeft.Y + height / 2);
            fb.ConnectionTables.Add(table);
            if (node is not null)
            {
                node.ShowUnconnectedPins = table.ShowUnconnectedPins;
                if (tableBoard)
                {
                    var def = byVertex[owner];
                    var part = ResolveCacheContent(cache, (string?)def["connectorDesignVersionSnapshotId"]);
                    var imageIds = (part?["images"] as JArray ?? new JArray()).Select(i => (string?)i["image"]?["imageFileContentId"]).Where(i => i is not null).ToHashSet();
                    // Look for the picture in the table's column, below the
                    // table and above the next table row; the part's own
                    // images come first.
                    var columnCenter = table.Position.X;
                    // The search band ends at the nearest table whose top lies more than 40 below
                    // this one. Without such a table it ends at the page height, or 500 below when
                    // there is no page.
                    var nextRow = (from t in printedTables select ParseOffset((string?)t["offset"]).Y)
                        .Where(y => y > topLeft.Y + 40).DefaultIfEmpty(page is { } sheet ? sheet.Height : topLeft.Y + 500).Min();
                    // Candidates are unused pictures below the table's top, above the band's end,
                    // and within half the table width of its center. Pictures of the owner's own
                    // part come first (true before false), then the nearest horizontally, then the
                    // highest.
                    var fit = images.Where(i => !usedImages.Contains(i))
                        .Select(i => (image: i, position: ParseOffset((string?)i["offset"])))
                        .Where(i => i.position.Y > topLeft.Y && i.position.Y < nextRow
                                    && Math.Abs(i.position.X - columnCenter) < width / 2)
                        .OrderByDescending(i => imageIds.Contains((string?)i.image["imageFileContentId"]))
                        .ThenBy(i => Math.Abs(i.position.X - columnCenter))
                        .ThenBy(i => i.position.Y)
                        .ToList();
                    // Default position when no picture is found: centered under the table, 24
                    // below its bottom.
                    node.Position = new Point2D(columnCenter, topLeft.Y + height + 24);
                    // An empty list gives a default tuple whose image is null.
                    var printedPicture = fit.FirstOrDefault().image;
                    if (printedPicture is not null && ImageBytes(cache, printedPicture) is { } pictureBytes)
                    {
                        // Marking the picture used keeps it from also becoming a free image or
                        // another connector's picture.
                        usedImages.Add(printedPicture);
                        node.Position = ParseOffset((string?)printedPicture["offset"]);
                        node.Rotation = (double?)printedPicture["rotationAngle"] ?? 0;
                        node.AutoRotate = false;
                        node.ImageOverrideData = pictureBytes;
                        node.ImageOverrideView = ConnectorViewType.Front;
                        node.SelectedViewType = ConnectorViewType.Front;
                        var footprint = ParseOffset((string?)printedPicture["size"]);
                        // Unlike the connector pass, this scale is not clamped.
                        node.ImageScale = Math.Max(footprint.X, footprint.Y) / HarnessNodeGeometry.DefaultImageExtent;
                        node.DisplaySize = new Size2D(footprint.X, footprint.Y);
                        node.DisplaySizeKey = HarnessNodeGeometry.DisplaySizeKey(node);
                        node.ShowBody = true;
                    }
                    else if (FirstDisplayedImage(def["connectorImages"]) is { } displayedFallback
                             && ((bool?)displayedFallback["isDisplayed"] ?? true)
                             && OnPage(ParseOffset((string?)displayedFallback["offset"]), page))
                    {
                        node.Position = ParseOffset((string?)displayedFallback["offset"]);
                        node.Rotation = (double?)displayedFallback["rotationAngle"] ?? 0;
                        node.AutoRotate = false;
                        node.SelectedViewType = ConnectorViewType.Front;
                        var footprint = ParseOffset((string?)displayedFallback["size"]);
                        // A footprint of 1pt or less keeps the default picture size.
                        if (Math.Max(footprint.X, footprint.Y) > 1)
                        {
                            node.ImageScale = Math.Max(footprint.X, footprint.Y) / HarnessNodeGeometry.DefaultImageExtent;
                            node.DisplaySize = new Size2D(footprint.X, footprint.Y);
                            node.DisplaySizeKey = HarnessNodeGeometry.DisplaySizeKey(node);
                        }
                        // Use the part's own image for the displayed picture.
                        var ownId = (string?)displayedFallback["connectorDesignVersionImageId"];
                        var ownImage = (part?["images"] as JArray ?? new JArray())
                            .FirstOrDefault(i => (string?)i["id"] == ownId)?["image"];
                        if (ownImage is not null && ImageBytes(cache, ownImage) is { } ownBytes)
                        {
                            node.ImageOverrideData = ownBytes;
                            node.ImageOverrideView = ConnectorViewType.Front;
                        }
                        node.ShowBody = true;
                    }
                }
            }
            if (splice is not null)
            {
                if (tableBoard)
                {
                    // Splices and loose ends on a wire-table board sit 8 above the table's top
                    // edge, centered on it.
                    splice.Position = new Point2D(table.Position.X, topLeft.Y - 8);
                }
            }
            if (looseEnd is not null && tableBoard)
            {
                looseEnd.Position = new Point2D(table.Position.X, topLeft.Y - 8);
            }
            if (tableBoard)
            {
                var neighbors = printedTables.Select(t => ParseOffset((string?)t["offset"]))
                    .Where(p => Math.Abs(p.Y - topLeft.Y) < 20 && p.X > topLeft.X + 1);
                // Right limit: 12 left of the nearest table starting to the right on the same row
                // (tops within 20). Without one, the page width is used, or the table's own right
                // edge when there is no page.
                double rightLimit = (from p in neighbors select p.X - 12).DefaultIfEmpty(page is { } pw ? pw.Width : topLeft.X + width).Min();
                var below = printedTables.Select(t => ParseOffset((string?)t["offset"]))
                    .Where(p => p.Y > topLeft.Y + 20 && Math.Abs(p.X - topLeft.X) < width / 2);
                // Bottom limit: 24 above the nearest table more than 20 lower whose left edge is
                // within half a width. Otherwise the page height or the table's own bottom.
                double bottom = (from p in below select p.Y - 24).DefaultIfEmpty(page is { } pg ? pg.Height : topLeft.Y + height).Min();
                // A picture below the table also limits the table's height.
                if (node is { ShowBody: true, DisplaySize: { } kickVisual } && node.Position.Y > topLeft.Y)
                {
                    // Stops 12 above the top of the picture's display box.
                    bottom = Math.Min(bottom, node.Position.Y - kickVisual.Height / 2 - 12);
                }
                // Shrink the table to the space up to its right neighbor and the element below.
                table.Scale = Math.Clamp(Math.Min(1, Math.Min((rightLimit - topLeft.X) / width, (bottom - topLeft.Y) / height)), 0.1, 1);
                measure = ConnectionTableLayout.Measure(fb, table);
                // Re-measuring at the new scale and re-centering keeps the top-left corner where
                // it was drawn.
                table.Position = new Point2D(topLeft.X + measure.Width / 2, topLeft.Y + measure.Height / 2);
            }
            if (isNew) { ConnectionTablePresentation.Place(fb, table, table.Position); }
            if (tableBoard && isNew && node is { ShowBody: true })
            {
                node.ShowManufacturer = node.ShowPartNumber = true;
                if (node.DisplaySize is { } v)
                {
                    node.RenderedHalfWidth = v.Width / 2;
                    node.RenderedHalfHeight = v.Height / 2;
                    try
                    {
                        var drawn = HarnessNodeGeometry.Resolve(node, null).Image;
                        if (drawn is { PixelWidth: > 0, PixelHeight: > 0 })
                        {
                            // Fits the drawn image inside DisplaySize without distortion: a 100×50
                            // box and a 200×200 pixel image give stretch 0.25, so half extents of
                            // 25 by 25.
                            var stretch = Math.Min(v.Width / drawn.PixelWidth, v.Height / drawn.PixelHeight);
                            node.RenderedHalfWidth = drawn.PixelWidth * stretch / 2;
                            node.RenderedHalfHeight = drawn.PixelHeight * stretch / 2;
                        }
                    }
                    catch (Exception)
                    {
                        // No image to fit; keep the display size.
                    }
                }
                ConnectorLabelLayout.ApplyAppDefault(node, null);
            }
            if (((bool?)printed["showTitle"] ?? true) && tableBoard && isNew && node is { ShowBody: true })
            {
                // The designator sits just above the table's top-left corner.
                node.ShowDesignator = true;
                // The offset is stored relative to the node: 3.2 per designator character, at
                // least one, so "J12" adds 9.6 to the x offset.
                var designatorWidth = Math.Max(1, node.Designator?.Length ?? 0) * 3.2;
                node.DesignatorOffset = new Size2D(
                    topLeft.X + 2.25 + designatorWidth - node.Position.X,
                    topLeft.Y - 8 - node.Position.Y);
            }
            else if (((bool?)printed["showTitle"] ?? true))
            {
                // Otherwise the title is a text annotation above the table.
                fb.Annotations.Add(new FormboardAnnotation
                {
                    Text = table.ConnectorDesignator,
                    Position = new Point2D(topLeft.X + 2.25, topLeft.Y - 15),
                    FontSize = 10.5,
                    FontFamily = "Segoe UI",
                    Padding = 0,
                });
            }
        }
        // Runs only after every table is added, since the shared scale depends on all of them.
        if (tableBoard) { UseOneTableSize(fb); }
        foreach (var image in images.Where(i => !usedImages.Contains(i)))
        {
            // Pictures without decodable data are dropped.
            if (ImageBytes(cache, image) is not { } bytes) { continue; }
            var footprint = ParseOffset((string?)image["size"]);
            fb.Images.Add(new IxdeLor.Models.FormboardImage
            {
                ImageData = bytes,
                Position = ParseOffset((string?)image["offset"]),
                Size = new Size2D(footprint.X, footprint.Y),
                Rotation = (double?)image["rotationAngle"] ?? 0,
            });
        }
        foreach (var text in texts.Where(t => OnPage(ParseOffset((string?)t["offset"]), page)))
        {
            // The source offset is the text's center; the annotation's Position is its top-left
            // corner.
            var drawn = ParseOffset((string?)text["offset"]);
            var size = ParseOffset((string?)text["size"]);
            fb.Annotations.Add(new FormboardAnnotation
            {
                Text = (string?)text["text"] ?? "",
                Position = new Point2D(drawn.X - size.X / 2, drawn.Y - size.Y / 2),
                Size = size.X > 0 && size.Y > 0 ? new Size2D(size.X, size.Y) : null,
                TextAlignment = (string?)text["textAlignment"] ?? "Center",
                FontSize = ((double?)text["fontSize"] ?? 12) * RhUnitsToPoints,
                FontFamily = (string?)text["fontFamily"] ?? "Segoe UI",
                FontWeight = ((bool?)text["isBolded"] ?? false) ? "Bold" : "Regular",
                Rotation = (double?)text["rotationAngle"] ?? 0,
                TextColor = (string?)text["textColor"] ?? "#000000",
                BackgroundColor = (string?)text["fillColor"] ?? "transparent",
                BorderColor = (string?)text["borderColor"] ?? "transparent",
                BorderWidth = ((double?)text["borderThickness"] ?? 0) * RhUnitsToPoints,
                BorderStyle = "Solid",
                CornerRadius = 0,
                Padding = 0
            });
        }
        if (content["notesTable"] is JObject notes &&
            notes["topLevelNotesTableSettings"] is JObject settings &&
            ((bool?)settings["isVisible"] ?? false))
        {
            var center = ParseOffset((string?)settings["offset"]);
            var size = ParseOffset((string?)settings["size"]);
            if (OnPage(center, page) && size.X > 0 && size.Y > 0)
            {
                // The notes table becomes one framed text annotation; its offset is the frame center.
                fb.Annotations.Add(new FormboardAnnotation
                {
                    Text = "Notes\n" + string.Join("\n", (notes["notesTableRows"] as JArray ?? new JArray()).Select((row, index) => $"{index + 1}. {(string?)row["text"]}")),
                    Position = new Point2D(center.X - size.X / 2, center.Y - size.Y / 2),
                    Size = new Size2D(size.X, size.Y),
                    FontFamily = "Segoe UI",
                    FontSize = 9,
                    TextAlignment = "Left",
                    Padding = 4,
                    CornerRadius = 0,
                    BorderStyle = "Solid",
                    BorderColor = "#000000",
                    BorderWidth = 1 * RhUnitsToPoints
                });
            }
        }
    }

    /// <summary>
    /// Applied by ParseOffset to every coordinate and size, and to text sizes and border widths.
    /// </summary>
    private const double RhUnitsToPoints = 0.75; // 96 dots/inch -> 72 pt/inch
    /// <summary>
    /// Used as half the width and height of a table when bounding content, and for the gap between
    /// a splice and its table on wire-table boards.
    /// </summary>
    private static readonly Size2D TableHalfExtent = new(170, 120);

    /// <summary>
    /// Brings a board imported with an older layout to version 3. Version 2 only needs the shared
    /// table scale. Version 1 first converts stored table sizes to scales and then does the same.
    /// Any other version is left unchanged.
    /// </summary>
    internal static void UpgradePrintedLayout(FormboardData fb)
    {
        if (fb.RapidHarnessLayoutVersion == 2) { UpgradeToOneTableSize(fb); }
        if (fb.RapidHarnessLayoutVersion != 1) { return; }
        // Version 1 stored each table's drawn size; turn it into a scale on the
        // default layout and keep the table's top-left corner.
        foreach (var table in fb.ConnectionTables)
        {
            // Measured before the layout is reset, so it is the table's old drawn size.
            var visual = ConnectionTableLayout.Measure(fb, table);
            var legacyCenter = table.Position;
            var legacyOrigin = new Point2D(legacyCenter.X - visual.Width / 2,
                legacyCenter.Y - visual.Height / 2);
            table.UseCustomLayout = false;
            table.FontFamily = fb.ConnectionTableFont;
            table.ShowWireColorName = true;
            table.Scale = 1;
            var unscaled = ConnectionTableLayout.Measure(fb, table);
            // The fit scale is the smaller ratio of old to new size: old 150×80 against new
            // 200×100 gives min(0.75, 0.8) = 0.75.
            table.Scale = Math.Clamp(Math.Min(visual.Width / unscaled.Width,
                visual.Height / unscaled.Height), 0.1, 1);
            var scaled = ConnectionTableLayout.Measure(fb, table);
            var ownerId = table.SpliceId ?? table.LooseEndId ?? table.ConnectorId;
            // The owner-derived Id is given only when the owner has exactly one table, since two
            // tables cannot share it.
            if (ownerId != Guid.Empty && fb.ConnectionTables.Count(t =>
                    (t.SpliceId ?? t.LooseEndId ?? t.ConnectorId) == ownerId) == 1)
            {
                table.Id = ConnectionTablePresentation.TableId(ownerId);
            }
            ConnectionTablePresentation.Place(fb, table, new Point2D(
                legacyOrigin.X + scaled.Width / 2, legacyOrigin.Y + scaled.Height / 2));
        }
        fb.RapidHarnessLayoutVersion = 2;
        UpgradeToOneTableSize(fb);
    }

    /// <summary>
    /// UseOneTableSize must run before the version is set, so a failure leaves version 2 to be
    /// retried.
    /// </summary>
    private static void UpgradeToOneTableSize(FormboardData fb)
    {
        UseOneTableSize(fb);
        fb.RapidHarnessLayoutVersion = 3;
    }

    /// <summary>
    /// Gives every connection table one shared scale: the tenth-percentile of
    /// the tables' natural scales, rounded to two places and clamped to
    /// 0.1..1. Each table keeps its top-left corner.
    /// </summary>
    internal static void UseOneTableSize(FormboardData fb)
    {
        var naturalScales = fb.ConnectionTables
            .Select(ConnectionTableLayout.Scale)
            .OrderBy(scale => scale)
            .ToList();
        if (naturalScales.Count == 0) { return; }
        // The index is the floor of a tenth of the count: 10 tables take the second-smallest
        // natural scale, 5 tables the smallest. Rounding and clamping follow.
        var tableScale = Math.Clamp(Math.Round(naturalScales[(int)(naturalScales.Count * 0.1)], 2), 0.1, 1.0);
        foreach (var tableLayout in fb.ConnectionTables)
        {
            var natural = ConnectionTableLayout.Measure(fb, tableLayout);
            // The top-left is taken at the table's current scale, before it changes.
            var legacyOrigin = new Point2D(tableLayout.Position.X - natural.Width / 2,
                tableLayout.Position.Y - natural.Height / 2);
            tableLayout.Scale = tableScale;
            var visual = ConnectionTableLayout.Measure(fb, tableLayout);
            var ownerId = tableLayout.SpliceId ?? tableLayout.LooseEndId ?? tableLayout.ConnectorId;
            // Tables carrying their owner's derived Id are positioned through
            // ConnectionTablePresentation.Place; others only get a new Position.
            if (ownerId != Guid.Empty && tableLayout.Id == ConnectionTablePresentation.TableId(ownerId))
            {
                ConnectionTablePresentation.Place(fb, tableLayout, new Point2D(
                    legacyOrigin.X + visual.Width / 2, legacyOrigin.Y + visual.Height / 2));
            }
            else
            {
                tableLayout.Position = new Point2D(legacyOrigin.X + visual.Width / 2, legacyOrigin.Y + visual.Height / 2);
            }
        }
        // Stored so later tables can use the same scale.
        fb.DefaultTableScale = tableScale;
    }

    private static Size2D? ReadPageSize(JObject content, JObject cache)
    {
        var template = ResolveCacheContent(cache, (string?)content["drawingTemplate"]?["designVersionSnapshotId"]);
        double width = DimensionInPoints(template?["width"]);
        double height = DimensionInPoints(template?["height"]);
        // Either dimension missing, zero or in an unknown unit means no page.
        return width > 0 && height > 0 ? new Size2D(width, height) : null;
    }

    /// <summary>
    /// With no page every point counts as on it; the edges are inclusive.
    /// </summary>
    private static bool OnPage(Point2D point, Size2D? page) =>
        page is not { } size || (point.X >= 0 && point.Y >= 0 && point.X <= size.Width && point.Y <= size.Height);

    /// <summary>
    /// Converts an {amount, unit} dimension (in, mm, cm or pt) to points;
    /// any other unit gives 0.
    /// </summary>
    internal static double DimensionInPoints(JToken? value)
    {
        double amount = (double?)Prop(value, "amount") ?? 0;
        // Unit matching ignores case, so "MM" works; a missing unit gives 0, as does a missing
        // amount.
        return (((string?)Prop(value, "unit"))?.ToLowerInvariant()) switch
        {
            "in" => amount * LengthService.PointsPerInch,
            "mm" => amount * LengthService.PointsPerInch / 25.4,
            "cm" => amount * LengthService.PointsPerInch / 2.54,
            "pt" => amount,
            _ => 0
        };
    }
}

public class RapidHarnessImportResult
{
    /// <summary>
    /// False when the file could not be read or parsed, or when no connector, splice or loose end
    /// was found.
    /// </summary>
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Set whenever ImportFromJson completes, even when Success is false; null when an exception
    /// was caught.
    /// </summary>
    public IxdeLor.Models.FormboardData? Formboard { get; set; }
    public int FormboardNodeCount { get; set; }
    public int FormboardWireCount { get; set; }
    public int FormboardSpliceCount { get; set; }
    public int BranchNodeCount { get; set; }
    /// <summary>
    /// Connections dropped because an endpoint was missing or did not resolve.
    /// </summary>
    public int UnresolvedConnectionCount { get; set; }
    public int LibraryMatchCount { get; set; }
    public List<string> Warnings { get; set; } = [];
    /// <summary>
    /// The sheet size in points: the page size when the template gives one, otherwise the
    /// normalized content bounds plus margins.
    /// </summary>
    public double? FormboardSheetWidthPts { get; set; }
    public double? FormboardSheetHeightPts { get; set; }
}
