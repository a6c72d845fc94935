/*
 * Builds the formboard topology for one sheet from the imported project. Supported segments on the
 * sheet are gathered and deduplicated. A branch node is placed wherever routed wires meet at a
 * shared source node. Coverings are attached to the wire legs between those nodes. Any segment not
 * carried by a wire becomes a standalone formboard segment. Apply expects board.Wires to already
 * hold their ZukenSource spans and waypoints, and Convert maps a covering name to a type and size
 * by keyword.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using IxdeLor.Models;

namespace IxdeLor.Services;

public class ZukenDatabaseStats {
    public int TotalComponents { get; set; }
    public int ConnectorCount { get; set; }
    public int WireCount { get; set; }
    public int WireColorCount { get; set; }
    public int PinCount { get; set; }
    public string? Error { get; set; }
}

internal static class ZukenNativeTopology {
    public static void Apply(FormboardData board, ZukenSourceSheet sheet, ZukenSourceProject source,
        System.Func<Point2D, Point2D> canvas) {
        // Project-level and connection-level segments are merged and keyed by Id, keeping the
        // first copy. Every span of every wire must name a segment in this dictionary, because
        // later lookups index it directly.
        var segments = source.Segments.Concat(source.Connections.SelectMany(c => c.Segments))
            .Where(s => s.SheetId == sheet.Id && s.Supported)
            .GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
        var geometry = board.Wires.ToDictionary(w => w.Id, w => w.GetAllPoints());
        // A wire joins a node only if one of its spans' segments contains the node key and a
        // waypoint lies within JoinTolerancePoints of it. With three such wires, wires[0] becomes
        // the parent and the other two become connected branches.
        foreach (var sourceNode in segments.Values.SelectMany(s => s.Nodes).GroupBy(n => n.Key)) {
            var position = canvas(sourceNode.First().Value);
            var wires = board.Wires.Where(w => w.ZukenSource.Segments.Any(span => segments[span.SourceId].Nodes.ContainsKey(sourceNode.Key))
                && w.Waypoints.Any(p => p.DistanceTo(position) <= ZukenGeometry.JoinTolerancePoints)).ToList();
            if (wires.Count == 0) continue;
            board.BranchNodes.Add(new BranchNode {
                ZukenNodeId = sourceNode.Key, Position = position,
                ParentWireId = wires[0].Id,
                ConnectedBranches = wires.Skip(1).Select(w => w.Id).ToList()
            });
        }
        // This set records (segment, covering) pairs so a segment shared by several wires
        // contributes each covering only once.
        var applied = new HashSet<(int Segment, int Specification)>();
        foreach (var wire in board.Wires.Where(w => w.ZukenSource.RouteResolved)) {
            var points = geometry[wire.Id];
            // Leg boundaries are the first point, the last point, and any interior point near a
            // branch node on this wire. For example, five points with a node at index 2 give [0,
            // 2, 4], so leg 0 is 0..2 and leg 1 is 2..4.
            var boundaries = new List<int> { 0 };
            for (int i = 1; i < points.Count - 1; i++)
                if (board.BranchNodes.Any(b => (b.ParentWireId == wire.Id || b.ConnectedBranches.Contains(wire.Id))
                    && b.Position.DistanceTo(points[i]) <= ZukenGeometry.JoinTolerancePoints)) boundaries.Add(i);
            boundaries.Add(points.Count - 1);
            var coverings = new List<WireCovering>();
            foreach (var span in wire.ZukenSource.Segments) {
                var segment = segments[span.SourceId];
                if (segment.CoveringIds.Count == 0) continue;
                // A span must start on one boundary and end on the very next one. A span 0..4
                // against [0, 2, 4] fails because boundaries[1] is 2.
                int leg = boundaries.IndexOf(span.FirstPointIndex);
                if (leg < 0 || leg + 1 >= boundaries.Count || boundaries[leg + 1] != span.LastPointIndex) {
                    // Native E3 splits a covering exactly at formboard branch nodes.
                    // A span that crosses one cannot be assigned to either resulting
                    // physical leg, so withdraw the whole segment rather than move covering.
                    source.Report.Issues.Add(new ZukenImportIssue {
                        Code = "CoveringExtent", SheetId = sheet.Id, ObjectId = span.SourceId,
                        Message = $"Segment {span.SourceId}: covering boundaries do not match a native wire leg; covering requires review."
                    });
                    continue;
                }
                foreach (var id in segment.CoveringIds) {
                    // Covering ids missing from the project, or already applied for this segment,
                    // are skipped silently.
                    if (!source.Coverings.TryGetValue(id, out var native) || !applied.Add((segment.Id, id))) continue;
                    var covering = Convert(native);
                    if (covering == null) {
                        source.Report.Issues.Add(new ZukenImportIssue { Code = "CoveringType",
                            SheetId = sheet.Id, ObjectId = id,
                            Message = $"Covering {id} ({native.Name}) has no known native covering type." });
                        continue;
                    }
                    covering.LegIndex = leg;
                    coverings.Add(covering);
                }
            }
            // All legs share the key "wireId:0" and are told apart by LegIndex; assigning replaces
            // any earlier entry.
            if (coverings.Count > 0) board.SegmentCoverings[$"{wire.Id}:0"] = coverings;
        }
        var carried = board.Wires.SelectMany(w => w.ZukenSource.Segments).Select(s => s.SourceId).ToHashSet();
        // Segments referenced by no wire span are drawn as standalone paths with the first
        // covering that Convert accepts.
        foreach (var segment in segments.Values.Where(s => !carried.Contains(s.Id))) {
            var covering = segment.CoveringIds.Select(id => source.Coverings.GetValueOrDefault(id))
                .Where(c => c != null).Select(c => Convert(c!)).FirstOrDefault(c => c != null);
            board.Segments.Add(new FormboardWireSegment {
                ZukenSegmentId = segment.Id, Path = segment.Points.Select(canvas).ToList(),
                Covering = covering, ShowDimension = false
            });
        }
    }

    internal static WireCovering? Convert(ZukenSourceCovering source) {
        var text = source.Name.ToUpperInvariant();
        // The first matching keyword wins, so "CORRUGATED PVC" yields Corrugated, not Pvc.
        CoveringType type =
            text.Contains("CORRUGATED") || text.Contains("SPLIT LOOM") ? CoveringType.Corrugated :
            text.Contains("TAPE") ? CoveringType.Tubing :
            text.Contains("HEAT") && text.Contains("SHRINK") ? CoveringType.HeatShrink :
            text.Contains("BRAID") ? CoveringType.Braided :
            text.Contains("EXPANDABLE") ? CoveringType.ExpandableSheath :
            text.Contains("SPIRAL") ? CoveringType.WrapWeave :
            text.Contains("PVC") ? CoveringType.Pvc :
            text.Contains("FABRIC") ? CoveringType.Fabric :
            text.Contains("CONDUIT") ? CoveringType.Conduit : CoveringType.None;
        if (type == CoveringType.None) return null;
        var covering = WireCovering.CreateDefault(type);
        // The size accepts a leading whole number, a mixed fraction like 1-1/4, a fraction like
        // 3/4, or a decimal, followed by a space, quote or end. ".5 BRAID" gives "1/2", while "0.5
        // BRAID" keeps "0.5".
        var size = Regex.Match(text, @"^\s*(\d+(?:-\d+/\d+|/\d+)?|(?:\d*\.\d+))(?=\s|\""|$)");
        covering.Size = size.Success ? size.Groups[1].Value switch
        { ".25" => "1/4", ".5" => "1/2", ".75" => "3/4", var value => value } : null;
        covering.PartNumber = source.PartNumber;
        covering.Material = source.Material;
        // Label keeps the name's original case; only the keyword matching used the upper-cased
        // copy.
        covering.Label = source.Name;
        return covering;
    }
}
