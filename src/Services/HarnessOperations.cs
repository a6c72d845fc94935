/*
 * Provides in-place editing operations on the active sheet of a harness snapshot: wire
 * renumbering, bulk wire property edits, aligning or distributing items, label resizing, and
 * re-linking formboard wire endpoints. Each operation that takes a snapshot finds its sheet
 * through Active. Input problems are reported as InvalidOperationException with a user-facing
 * message. Align finishes by calling SynchronizeEndpoints, so formboard wires point at the node,
 * splice, loose-end and pin objects currently held in the sheet's lists.
 */
namespace IxdeLor.Services;

using System.Windows.Media;
using IxdeLor.Models;

/// <summary>Editing operations on the active sheet of a harness project.</summary>
public static class HarnessOperations
{
    public static void RepairNumbers(HarnessSnapshot snapshot)
    {
        // The wires are materialized once, so the same set is both passed to Repairs and updated;
        // a wire with no entry in the repair map keeps its current WireId.
        var wires = WireIdentityPolicy.Wires(Active(snapshot)).ToArray();
        var repairs = WireIdentityPolicy.Repairs(wires);
        foreach (var wire in wires)
            if (repairs.TryGetValue(wire.Id, out var number)) wire.WireId = number;
    }

    /// <summary>
    /// Returns the first sheet whose Id equals ActiveSheetId, and throws when no sheet matches.
    /// </summary>
    public static FormboardSheet Active(HarnessSnapshot snapshot)
        => snapshot.Project.Sheets.FirstOrDefault(s => s.Id == snapshot.ActiveSheetId) ?? throw new InvalidOperationException("Select a sheet first.");

    public static void EditWires(HarnessSnapshot snapshot, IEnumerable<HarnessItemKey> selection,
        string gauge, string color, string function)
    {
        // Only "wire" keys count, and the set collapses duplicate keys.
        var keys = selection.Where(k => k.Kind == "wire").ToHashSet();
        if (keys.Count == 0) throw new InvalidOperationException("Select one or more wires first.");
        // Any key from another sheet rejects the whole edit before anything is changed.
        if (keys.Any(k => k.Sheet != snapshot.ActiveSheetId)) throw new InvalidOperationException("Select wires from the active sheet for one bulk edit.");
        string? normalizedColor = null;
        // A blank color leaves wire colors unchanged.
        if (!string.IsNullOrWhiteSpace(color))
        {
            try
            {
                // Any parse failure becomes the user message below. The result drops alpha, so
                // "red" and "#80FF0000" both become "#FF0000".
                var c = (Color)ColorConverter.ConvertFromString(color.Trim());
                normalizedColor = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            }
            catch
            {
                throw new InvalidOperationException("Enter a recognized color name or a #RRGGBB color.");
            }
        }

        var sheet = Active(snapshot);
        // Schematic and formboard wires are matched by the same (sheet, wire id, "wire") key, so a
        // wire id present in both views is edited in both.
        foreach (var wire in sheet.SchematicData?.Wires ?? [])
        {
            if (!keys.Contains(new HarnessItemKey(sheet.Id, wire.Id, "wire"))) continue;
            // Blank gauge or function values leave the field untouched; other values are stored
            // trimmed.
            if (!string.IsNullOrWhiteSpace(gauge)) wire.Gauge = gauge.Trim();
            if (normalizedColor is not null) wire.Color = normalizedColor;
            if (!string.IsNullOrWhiteSpace(function)) wire.Function = function.Trim();
        }
        foreach (var wire in sheet.FormboardData?.Wires ?? [])
        {
            if (!keys.Contains(new HarnessItemKey(sheet.Id, wire.Id, "wire"))) continue;
            if (!string.IsNullOrWhiteSpace(gauge)) wire.Gauge = gauge.Trim();
            // Formboard wires store the normalized hex only when the user typed a # value; a typed
            // name such as " red " is kept as "red" while the schematic wire gets "#FF0000".
            if (normalizedColor is not null) wire.Color = color!.Trim().StartsWith('#') ? normalizedColor : color.Trim();
            if (!string.IsNullOrWhiteSpace(function)) wire.WireFunction = function.Trim();
        }
    }

    public static void Align(HarnessSnapshot snapshot, IEnumerable<HarnessItemKey> selection, string mode)
    {
        var sheet = Active(snapshot);
        // Each entry pairs an item's absolute position with a setter that converts an absolute
        // point back into the form the model stores: a position, or an offset from its anchor.
        var items = new List<(Point2D Position, Action<Point2D> Move)>();
        // Distinct stops a duplicated key from being counted or moved twice.
        foreach (var key in selection.Distinct())
        {
            // Throwing here happens before any item has moved, because all moves run after this
            // loop.
            if (key.Sheet != sheet.Id) throw new InvalidOperationException("Align items on one active sheet at a time.");
            // A symbol match takes precedence over a node with the same id. Keys matching neither
            // are skipped and do not count toward the minimum.
            var symbol = sheet.SchematicData?.Symbols.FirstOrDefault(s => s.Id == key.Item);
            var node = sheet.FormboardData?.Nodes.FirstOrDefault(n => n.Id == key.Item);
            if (symbol is not null)
            {
                // A photo's absolute point is symbol position plus ConnectorImageOffset; the
                // setter subtracts the position to store an offset again.
                if (key.Kind == "photo")
                    items.Add((new Point2D(symbol.Position.X + symbol.ConnectorImageOffset.X, symbol.Position.Y + symbol.ConnectorImageOffset.Y), p =>
                        symbol.ConnectorImageOffset = new Point2D(p.X - symbol.Position.X, p.Y - symbol.Position.Y)));
                else if (key.Kind.StartsWith("label:", StringComparison.Ordinal))
                {
                    // Strips the "label:" prefix. The match below is case-sensitive, and any
                    // unknown name falls through to ValueOffset.
                    var label = key.Kind[6..];
                    var offset = label == "Designator" ? symbol.LabelOffset :
                        label == "Manufacturer" ? symbol.ManufacturerOffset :
                        label == "Notes" ? symbol.NotesOffset : symbol.ValueOffset;
                    // Example: symbol at (100,50) with offset (10,-5) gives a label at (110,45);
                    // moving it to X=120 stores offset (20,-5).
                    items.Add((new Point2D(symbol.Position.X + offset.X, symbol.Position.Y + offset.Y), p =>
                    {
                        var offset = new Point2D(p.X - symbol.Position.X, p.Y - symbol.Position.Y);
                        switch (label)
                        {
                            case "Designator": symbol.LabelOffset = offset; break;
                            case "Manufacturer": symbol.ManufacturerOffset = offset; break;
                            case "Notes": symbol.NotesOffset = offset; break;
                            default: symbol.ValueOffset = offset; break;
                        }
                    }));
                }
                else items.Add((symbol.Position, p => symbol.Position = p));
            }
            else if (node is not null)
            {
                if (key.Kind.StartsWith("label:", StringComparison.Ordinal))
                {
                    // Lowercasing makes node label names case-insensitive; any unknown name maps
                    // to PartNumberOffset.
                    var label = key.Kind[6..].ToLowerInvariant();
                    var offset = label == "designator" ? node.DesignatorOffset :
                        label == "manufacturer" ? node.ManufacturerOffset : node.PartNumberOffset;
                    var template = snapshot.Templates.FirstOrDefault(t => t.Id == node.TemplateId);
                    // Node label offsets are relative to the label centre resolved from the node
                    // and its template, which may be null when no template matches. The centre is
                    // captured once and reused by the setter.
                    var center = HarnessNodeGeometry.Resolve(node, template).LabelCenter;
                    items.Add((new Point2D(center.X + offset.Width, center.Y + offset.Height), p =>
                    {
                        var offset = new Size2D(p.X - center.X, p.Y - center.Y);
                        switch (label)
                        {
                            case "designator": node.DesignatorOffset = offset; break;
                            case "manufacturer": node.ManufacturerOffset = offset; break;
                            default: node.PartNumberOffset = offset; break;
                        }
                    }));
                }
                else items.Add((node.Position, p => node.Position = p));
            }
        }
        // The list has to reach the count checked below before any move is made.
        var distribute = mode.StartsWith("Distribute", StringComparison.Ordinal);
        if (items.Count < (distribute ? 3 : 2))
            throw new InvalidOperationException(distribute
                ? "Select at least three items to distribute."
                : "Select at least two components, photos, or labels.");
        // Only modes that mention "horizontally", plus Left and Right, work on X; every other mode
        // works on Y.
        var horizontal = mode.Contains("horizontally", StringComparison.OrdinalIgnoreCase) || mode is "Left" or "Right";
        if (distribute)
        {
            // Items are sorted along the axis. The first and last stay fixed, and the interior
            // items are spaced evenly between them in their existing order.
            var ordered = items.OrderBy(t => horizontal ? t.Position.X : t.Position.Y).ToArray();
            var start = horizontal ? ordered[0].Position.X : ordered[0].Position.Y;
            var end = horizontal ? ordered[^1].Position.X : ordered[^1].Position.Y;
            for (var i = 1; i < ordered.Length - 1; i++)
            {
                // Example: X values 0, 10, 40, 90 give start 0 and end 90, so the second item
                // moves to 30 and the third to 60.
                var value = start + (end - start) * i / (ordered.Length - 1);
                ordered[i].Move(horizontal
                    ? new Point2D(value, ordered[i].Position.Y)
                    : new Point2D(ordered[i].Position.X, value));
            }
            SynchronizeEndpoints(sheet);
            return;
        }
        var values = items.Select(t => horizontal ? t.Position.X : t.Position.Y).ToArray();
        // Left or Top take the minimum and Right or Bottom the maximum; any other mode takes the
        // mean, so X values 10, 20, 60 align to 30.
        var aligned = mode is "Left" or "Top" ? values.Min() : mode is "Right" or "Bottom" ? values.Max() : values.Average();
        foreach (var item in items)
            item.Move(horizontal ? new Point2D(aligned, item.Position.Y) : new Point2D(item.Position.X, aligned));
        SynchronizeEndpoints(sheet);
    }

    public static void ResizeLabels(HarnessSnapshot snapshot, IEnumerable<HarnessItemKey> keys, double size)
    {
        // Accepts finite sizes from 4 to 144 inclusive; NaN and infinities are rejected.
        if (!double.IsFinite(size) || size is < 4 or > 144)
            throw new InvalidOperationException("Enter a label size between 4 and 144 points.");
        var sheet = Active(snapshot);
        var changed = 0;
        foreach (var key in keys)
        {
            // Unlike Align, keys from other sheets are skipped silently. Key kinds are ignored, so
            // any key naming a symbol or node sets that item's single LabelFontSize.
            if (key.Sheet != sheet.Id) continue;
            var symbol = sheet.SchematicData?.Symbols.FirstOrDefault(s => s.Id == key.Item);
            var node = sheet.FormboardData?.Nodes.FirstOrDefault(s => s.Id == key.Item);
            if (symbol is not null) { symbol.LabelFontSize = size; changed++; }
            if (node is not null) { node.LabelFontSize = size; changed++; }
        }
        // A zero count means nothing was modified, so this error leaves the sheet untouched.
        if (changed == 0) throw new InvalidOperationException("Select components or their labels first.");
    }

    /// <summary>
    /// Replaces each wire endpoint reference with the object of the same Id in the sheet's current
    /// lists, keeping the old reference when none matches; sheets without formboard data are left
    /// alone.
    /// </summary>
    public static void SynchronizeEndpoints(FormboardSheet sheet)
    {
        var data = sheet.FormboardData;
        if (data is null) return;
        foreach (var wire in data.Wires)
        {
            if (wire.StartNode is not null) wire.StartNode = data.Nodes.FirstOrDefault(n => n.Id == wire.StartNode.Id) ?? wire.StartNode;
            if (wire.EndNode is not null) wire.EndNode = data.Nodes.FirstOrDefault(n => n.Id == wire.EndNode.Id) ?? wire.EndNode;
            if (wire.StartSplice is not null) wire.StartSplice = data.Splices.FirstOrDefault(s => s.Id == wire.StartSplice.Id) ?? wire.StartSplice;
            if (wire.EndSplice is not null) wire.EndSplice = data.Splices.FirstOrDefault(s => s.Id == wire.EndSplice.Id) ?? wire.EndSplice;
            if (wire.StartLooseEnd is not null) wire.StartLooseEnd = data.LooseEnds.FirstOrDefault(l => l.Id == wire.StartLooseEnd.Id) ?? wire.StartLooseEnd;
            if (wire.EndLooseEnd is not null) wire.EndLooseEnd = data.LooseEnds.FirstOrDefault(l => l.Id == wire.EndLooseEnd.Id) ?? wire.EndLooseEnd;
            // Pins are resolved after nodes, so the lookup uses the connector of the re-linked
            // node.
            if (wire.StartNode?.Connector is not null && wire.StartPin is not null) wire.StartPin = wire.StartNode.Connector.Pins.FirstOrDefault(p => p.Id == wire.StartPin.Id) ?? wire.StartPin;
            if (wire.EndNode?.Connector is not null && wire.EndPin is not null) wire.EndPin = wire.EndNode.Connector.Pins.FirstOrDefault(p => p.Id == wire.EndPin.Id) ?? wire.EndPin;
        }
    }
}
