/*
 * Extracts part of the active harness sheet into a stand-alone subassembly, inserts such a
 * subassembly into another snapshot, and keeps subassemblies as JSON files. Capture prunes a
 * copied snapshot down to the active sheet and the selected items, plus wires and groups fully
 * attached to them, then encodes it. Insert decodes that snapshot and gives its own objects new
 * GUIDs by rewriting the project JSON. It then makes designators and wire ids unique against the
 * destination, shifts positions by the offsets and appends the result to the target's active
 * sheet. Save and List store and read modules under Root.
 */
using System.IO;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using IxdeLor.Models;

namespace IxdeLor.Services;

public static class HarnessSubassemblyService
{
    /// <summary>
    /// Per-user folder under the application data path; only Save creates it, and List returns an
    /// empty list while it is missing.
    /// </summary>
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxdeLor", "Subassemblies");

    /// <summary>
    /// Prunes source.Copy(), not source, and ignores selection keys for other sheets. Throws
    /// InvalidOperationException for a blank name, an empty selection on the active sheet, a sheet
    /// with no drawing data, or when no owning item survives.
    /// </summary>
    public static HarnessSubassembly Capture(HarnessSnapshot source, IEnumerable<HarnessItemKey> selection, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Enter a subassembly name.");
        var snapshot = source.Copy();
        var sheet = HarnessOperations.Active(snapshot);
        var ids = selection.Where(k => k.Sheet == sheet.Id).Select(k => k.Item).ToHashSet();
        if (ids.Count == 0) throw new InvalidOperationException("Select components on the active sheet first.");
        // The module carries only this sheet and an empty workflow.
        snapshot.Project.Sheets = [sheet];
        snapshot.Project.IxdeLorWorkflow = new();
        int count;
        var schematic = sheet.SchematicData;
        if (schematic != null)
        {
            schematic.Symbols.RemoveAll(s => !ids.Contains(s.Id));
            schematic.Splices.RemoveAll(s => !ids.Contains(s.Id));
            var owners = schematic.Symbols.Select(s => s.Id).Concat(schematic.Splices.Select(s => s.Id)).ToHashSet();
            // A wire survives only if both ends resolve to a kept symbol or splice; an end with
            // neither is looked up as Guid.Empty.
            schematic.Wires.RemoveAll(w => (!owners.Contains(w.FromSymbolId ?? w.FromSpliceId ?? Guid.Empty) || !owners.Contains(w.ToSymbolId ?? w.ToSpliceId ?? Guid.Empty)));
            var wireIds = schematic.Wires.Select(w => w.Id).ToHashSet();
            // Drops a group that lost any wire or has fewer than two, e.g. a pair whose second
            // wire ran to an unselected symbol.
            schematic.TwistedPairGroups.RemoveAll(g => g.WireIds.Count < 2 || g.WireIds.Any(id => !wireIds.Contains(id)));
            schematic.TextAnnotations.RemoveAll(a => !ids.Contains(a.Id));
            schematic.Images.RemoveAll(i => !ids.Contains(i.Id));
            schematic.Dimensions.Clear();
            // Pins on kept symbols that pointed at a dropped wire are reset, so the module holds
            // no reference to a wire it lacks.
            foreach (var pin in schematic.Symbols.SelectMany(s => s.Pins).Where(p => p.ConnectedWireId != null && !wireIds.Contains(p.ConnectedWireId.Value)))
            {
                pin.ConnectedWireId = null;
                pin.IsConnected = false;
            }
            // Only symbols and splices count; wires, text and images do not.
            count = owners.Count;
        }
        else
        {
            var formboard = sheet.FormboardData;
            if (formboard == null) throw new InvalidOperationException("The selected sheet has no drawing data.");
            foreach (var wire in formboard.Wires)
            {
                // Loose ends follow the item at the other end of their wire. Example: a wire with
                // StartLooseEnd L and EndNode N, N selected: Owner(wire, false) is N, so L joins
                // ids.
                if (wire.StartLooseEnd != null && ids.Contains(Owner(wire, false))) ids.Add(wire.StartLooseEnd.Id);
                if (wire.EndLooseEnd != null && ids.Contains(Owner(wire, true))) ids.Add(wire.EndLooseEnd.Id);
            }
            formboard.Nodes.RemoveAll(n => !ids.Contains(n.Id));
            formboard.Splices.RemoveAll(s => !ids.Contains(s.Id));
            formboard.LooseEnds.RemoveAll(l => !ids.Contains(l.Id));
            var owners = formboard.Nodes.Select(n => n.Id).Concat(formboard.Splices.Select(s => s.Id)).Concat(formboard.LooseEnds.Select(l => l.Id)).ToHashSet();
            // Owner resolves each end; both must be among kept nodes, splices or loose ends.
            formboard.Wires.RemoveAll(w => !owners.Contains(Owner(w, true)) || !owners.Contains(Owner(w, false)));
            var formboardWireIds = formboard.Wires.Select(w => w.Id).ToHashSet();
            // Splice connections to dropped wires are removed as well.
            foreach (var splice in formboard.Splices) splice.Connections.RemoveAll(c => !formboardWireIds.Contains(c.WireId));
            formboard.Notes.RemoveAll(n => !ids.Contains(n.Id));
            formboard.Annotations.RemoveAll(a => !ids.Contains(a.Id));
            formboard.Images.RemoveAll(i => !ids.Contains(i.Id));
            // The listed layout collections are emptied rather than filtered, so none of them
            // reach a module.
            formboard.Dimensions.Clear();
            formboard.BranchNodes.Clear();
            formboard.BranchLabels.Clear();
            formboard.DrawnWireSegments.Clear();
            formboard.ConnectionTables.Clear();
            formboard.Arrows.Clear();
            formboard.Shapes.Clear();
            formboard.Connectors.Clear();
            formboard.Segments.Clear();
            // Keeps a covering when its key starts with the text of a kept wire id,
            // case-insensitively; Insert later renames such keys by the GUID before ':'.
            formboard.SegmentCoverings = formboard.SegmentCoverings.Where(p => formboardWireIds.Any(id => p.Key.StartsWith(id.ToString(), StringComparison.OrdinalIgnoreCase))).ToDictionary(p => p.Key, p => p.Value);
            count = owners.Count;
        }
        // Reached when the selection held only text, notes, annotations or images.
        if (count == 0) throw new InvalidOperationException("Select at least one component for the subassembly.");
        // Stores a new id, the trimmed name, the sheet type Insert checks, the encoded snapshot,
        // the owner count and the wire count of the pruned sheet.
        return new(Guid.NewGuid(), name.Trim(), sheet.SheetType, snapshot.Encode(), count, WireIdentityPolicy.Wires(sheet).Count());
    }

    /// <summary>
    /// Prefers loose end, then splice, then node; Guid.Empty when that end has none.
    /// </summary>
    private static Guid Owner(FormboardWire wire, bool start) => start ? wire.StartLooseEnd?.Id ?? wire.StartSplice?.Id ?? wire.StartNode?.Id ?? Guid.Empty : wire.EndLooseEnd?.Id ?? wire.EndSplice?.Id ?? wire.EndNode?.Id ?? Guid.Empty;

    /// <summary>
    /// Mutates target: its active sheet gains the module's items, and its project and templates may
    /// gain connectors and templates. Offsets must be finite and the sheet types must match.
    /// </summary>
    public static void Insert(HarnessSubassembly module, HarnessSnapshot target, double x, double y)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y)) throw new InvalidOperationException("Enter finite insertion offsets.");
        var destination = HarnessOperations.Active(target);
        if (destination.SheetType != module.Type) throw new InvalidOperationException("Insert the module on a sheet of the same type.");
        var clone = HarnessSnapshot.Decode(module.Snapshot);
        var imported = HarnessOperations.Active(clone);
        // Only ids gathered here get new GUIDs; every other id keeps its value.
        var owned = new HashSet<Guid>();
        // Assigned only after renumbering; Name must not run before that.
        List<string> names;
        // Example: (10, 5) with x = 100, y = -20 becomes (110, -15).
        Point2D Move(Point2D p) => new(p.X + x, p.Y + y);
        string Name(string value)
        {
            // Adding each result means two imported items sharing a designator also end up
            // distinct.
            var name = WireIdentityPolicy.Unique(value, names);
            names.Add(name);
            return name;
        }
        // Collect walks each item in depth, so nested objects with an Id are renumbered too.
        if (imported.SchematicData is { } schematic)
            foreach (var item in schematic.Symbols.Cast<object>().Concat(schematic.Splices).Concat(schematic.Wires).Concat(schematic.Images).Concat(schematic.TextAnnotations).Concat(schematic.TwistedPairGroups)) Collect(item);
        else if (imported.FormboardData is { } form)
        {
            // Nodes, splices and loose ends contribute only their own ids; notes, annotations and
            // images are walked in depth.
            foreach (var id in form.Nodes.Select(n => n.Id).Concat(form.Splices.Select(s => s.Id)).Concat(form.LooseEnds.Select(l => l.Id))) owned.Add(id);
            foreach (var item in form.Notes.Cast<object>().Concat(form.Annotations).Concat(form.Images))
                Collect(item);
            foreach (var wire in form.Wires)
            {
                owned.Add(wire.Id);
                foreach (var label in wire.Labels) owned.Add(label.Id);
            }
        }
        // One fresh GUID per owned id, reused for every occurrence so references stay consistent.
        var replacements = owned.ToDictionary(id => id, _ => Guid.NewGuid());
        // Rewriting the serialized project changes each owned id and every reference to it in one
        // pass.
        var json = JObject.Parse(ProjectFileService.Serialize(clone.Project));
        foreach (var value in json.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.String).ToArray())
        {
            // Any string value that parses as an owned GUID is replaced in hyphenated "D" form.
            if (Guid.TryParse(value.Value<string>(), out var id) && replacements.TryGetValue(id, out var replacement)) value.Value = replacement.ToString("D");
        }
        foreach (var property in json.Descendants().OfType<JProperty>().ToArray())
        {
            // Dictionary keys serialize as property names, so names are renumbered too; only the
            // text before the first ':' is tested and the rest kept. ToArray is needed because
            // Replace edits the tree being walked.
            var raw = property.Name.Split(':')[0];
            if (Guid.TryParse(raw, out var id) && replacements.TryGetValue(id, out var replacement)) property.Replace(new JProperty(replacement.ToString("D") + property.Name[raw.Length..], property.Value));
        }
        // imported now holds the renumbered sheet; clone keeps the old ids.
        imported = ProjectFileService.Deserialize(json.ToString()).ActiveSheet;
        // Existing schematic symbol designators and splice names, or formboard node, splice and
        // loose-end designators, seed the clash list.
        names = destination.SchematicData?.Symbols.Select(s => s.Designator).Concat(destination.SchematicData.Splices.Select(s => s.Name)).ToList()
            ?? destination.FormboardData.Nodes.Select(n => n.Designator).Concat(destination.FormboardData.Splices.Select(s => s.Designator)).Concat(destination.FormboardData.LooseEnds.Select(l => l.Designator)).ToList();
        var wireNames = WireIdentityPolicy.Wires(destination).Select(w => w.WireId).ToList();
        // Each imported wire id is made unique against the destination and earlier imported wires.
        foreach (var wire in WireIdentityPolicy.Wires(imported))
        {
            wire.WireId = WireIdentityPolicy.Unique(wire.WireId, wireNames);
            wireNames.Add(wire.WireId);
        }
        // Items are shifted and renamed before being appended, so clashes are checked against
        // destination names plus those already assigned.
        if (imported.SchematicData is { } importedSchematic && destination.SchematicData is { } destinationSchematic)
        {
            foreach (var symbol in importedSchematic.Symbols) { symbol.Position = Move(symbol.Position); symbol.Designator = Name(symbol.Designator); }
            foreach (var splice in importedSchematic.Splices) { splice.Position = Move(splice.Position); splice.Name = Name(splice.Name); }
            foreach (var wire in importedSchematic.Wires) wire.Waypoints = wire.Waypoints.Select(Move).ToList();
            foreach (var annotation in importedSchematic.TextAnnotations) annotation.Position = Move(annotation.Position);
            foreach (var image in importedSchematic.Images) image.Position = Move(image.Position);
            destinationSchematic.Symbols.AddRange(importedSchematic.Symbols);
            destinationSchematic.Splices.AddRange(importedSchematic.Splices);
            destinationSchematic.Wires.AddRange(importedSchematic.Wires);
            destinationSchematic.TextAnnotations.AddRange(importedSchematic.TextAnnotations);
            destinationSchematic.Images.AddRange(importedSchematic.Images);
            destinationSchematic.TwistedPairGroups.AddRange(importedSchematic.TwistedPairGroups);
        }
        else if (imported.FormboardData is { } importedForm && destination.FormboardData is { } destinationForm)
        {
            foreach (var n in importedForm.Nodes) { n.Position = Move(n.Position); n.Designator = Name(n.Designator); }
            foreach (var s in importedForm.Splices) { s.Position = Move(s.Position); s.Designator = Name(s.Designator); }
            foreach (var l in importedForm.LooseEnds) { l.Position = Move(l.Position); l.Designator = Name(l.Designator); }
            foreach (var wire in importedForm.Wires) { wire.Waypoints = wire.Waypoints.Select(Move).ToList(); wire.RoutingNodes = wire.RoutingNodes.Select(Move).ToList(); }
            foreach (var annotation in importedForm.Annotations) annotation.Position = Move(annotation.Position);
            foreach (var note in importedForm.Notes) note.Position = Move(note.Position);
            foreach (var image in importedForm.Images) image.Position = Move(image.Position);
            destinationForm.Nodes.AddRange(importedForm.Nodes); destinationForm.Splices.AddRange(importedForm.Splices); destinationForm.LooseEnds.AddRange(importedForm.LooseEnds); destinationForm.Wires.AddRange(importedForm.Wires); destinationForm.Notes.AddRange(importedForm.Notes); destinationForm.Images.AddRange(importedForm.Images); destinationForm.Annotations.AddRange(importedForm.Annotations);
            // An existing covering with the same key is overwritten.
            foreach (var item in importedForm.SegmentCoverings) destinationForm.SegmentCoverings[item.Key] = item.Value;
            // Runs after all imported formboard items are in destination.
            HarnessOperations.SynchronizeEndpoints(destination);
        }
        // Serializes item with Json.NET and adds each property named "Id", at any depth, whose
        // value parses as a GUID.
        void Collect(object item) { foreach (var p in JObject.FromObject(item).DescendantsAndSelf().OfType<JProperty>().Where(p => p.Name == "Id")) if (Guid.TryParse(p.Value.ToString(), out var id)) owned.Add(id); }
        // Connectors and templates are added only when target has none with the same Id, so
        // inserting a module twice does not duplicate them; they keep their original ids.
        foreach (var connector in clone.Project.Connectors.Where(c => target.Project.Connectors.All(x => x.Id != c.Id))) target.Project.Connectors.Add(connector);
        foreach (var template in clone.Templates.Where(t => target.Templates.All(x => x.Id != t.Id))) target.Templates.Add(template);
    }

    /// <summary>
    /// The file is named by module.Id, so saving the same module again replaces it; written as
    /// UTF-8 without a byte order mark.
    /// </summary>
    public static void Save(HarnessSubassembly module) { Directory.CreateDirectory(Root); AtomicFile.WriteAllText(Path.Combine(Root, module.Id + ".vhmodule"), JsonConvert.SerializeObject(module), new UTF8Encoding(false)); }
    /// <summary>
    /// Files that deserialize to null are dropped by OfType; the rest are sorted by Name with the
    /// default string comparer.
    /// </summary>
    public static List<HarnessSubassembly> List() => Directory.Exists(Root) ? Directory.GetFiles(Root, "*.vhmodule").Select(p => JsonConvert.DeserializeObject<HarnessSubassembly>(File.ReadAllText(p))).OfType<HarnessSubassembly>().OrderBy(m => m.Name).ToList() : [];
}
