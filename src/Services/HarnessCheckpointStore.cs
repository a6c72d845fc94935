/*
 * Stores project snapshots as checkpoint folders under a root directory and compares two snapshots
 * field by field. SaveAsync encodes and hashes a snapshot, then writes the payload and a JSON
 * metadata record into a folder named by a new GUID. List reads those metadata records back, and
 * LoadAsync reloads a payload after checking its hash and project id against the metadata. Only
 * saves pass through the semaphore; List and LoadAsync do not take it. Compare flattens each
 * project into keyed items and reports added, removed and changed fields as change records.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxdeLor.Models;

namespace IxdeLor.Services;

public sealed class HarnessCheckpointStore
{
    public string Root { get; }
    /// <summary>
    /// Single-slot gate, so a save runs its list, dedupe, write and prune steps without another
    /// save in between; otherwise two automatic saves could both see the same newest entry.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// With no root given, checkpoints go to IxdeLor/Checkpoints under the user's application data
    /// folder.
    /// </summary>
    public HarnessCheckpointStore(string? root = null) => Root = root ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxdeLor", "Checkpoints");

    public async Task<HarnessCheckpoint> SaveAsync(HarnessSnapshot snapshot, string label, bool automatic = false)
    {
        // Runs before waiting on the gate, so a refused save throws without queuing.
        Licensing.TrialLimits.ThrowIfActive("Saving a checkpoint");
        await _gate.WaitAsync();
        try
        {
            return await Task.Run(() =>
            {
                var bytes = snapshot.Encode();
                var hash = HarnessSnapshot.Digest(bytes);
                var existing = List(snapshot.ProjectId);
                // List returns entries newest first, so this compares with the newest checkpoint
                // of the project; an automatic save with the same hash returns it instead of
                // writing a duplicate, while manual saves always write.
                if (automatic && existing.FirstOrDefault()?.Sha256 == hash) return existing[0];
                var entry = new HarnessCheckpoint(Guid.NewGuid(), snapshot.ProjectId, snapshot.Project.Name, string.IsNullOrWhiteSpace(label) ? "Checkpoint" : label.Trim(), DateTime.UtcNow, automatic, hash);
                var folder = Folder(entry.Id);
                Directory.CreateDirectory(folder);
                // The payload is written before checkpoint.json; if writing fails, the folder has
                // no metadata and List skips it.
                AtomicFile.WriteAllText(Path.Combine(folder, "project.vhcheckpoint"), System.Text.Encoding.UTF8.GetString(bytes), new System.Text.UTF8Encoding(false));
                AtomicFile.WriteAllText(Path.Combine(folder, "checkpoint.json"), JsonConvert.SerializeObject(entry), new System.Text.UTF8Encoding(false));
                if (automatic)
                    foreach (var stale in existing.Where(e => e.Automatic).Skip(19)) Directory.Delete(Folder(stale.Id), true);
                return entry;
            });
        }
        finally { _gate.Release(); }
    }

    private string Folder(Guid id) => Path.Combine(Root, id.ToString("D"));

    public List<HarnessCheckpoint> List(Guid? projectId = null)
    {
        if (!Directory.Exists(Root)) return [];
        var entries = new List<HarnessCheckpoint>();
        foreach (var directory in Directory.EnumerateDirectories(Root))
        {
            // A folder counts only if its name is a GUID equal to the Id inside its metadata;
            // unreadable JSON is skipped silently.
            if (!Guid.TryParse(Path.GetFileName(directory), out var id)) continue;
            var index = Path.Combine(directory, "checkpoint.json");
            if (!File.Exists(index)) continue;
            try
            {
                var item = JsonConvert.DeserializeObject<HarnessCheckpoint>(File.ReadAllText(index));
                if (item is not null && item.Id == id && (!projectId.HasValue || item.ProjectId == projectId.Value)) entries.Add(item);
            }
            catch (JsonException) { }
        }
        return entries.OrderByDescending(e => e.Created).ToList();
    }

    public async Task<HarnessSnapshot> LoadAsync(HarnessCheckpoint entry)
    {
        var bytes = await File.ReadAllBytesAsync(Path.Combine(Folder(entry.Id), "project.vhcheckpoint"));
        // The hash is checked before decoding, so a damaged payload is refused rather than parsed.
        if (HarnessSnapshot.Digest(bytes) != entry.Sha256)
            throw new InvalidDataException("Checkpoint integrity check failed. Choose another checkpoint.");
        var snapshot = HarnessSnapshot.Decode(bytes);
        if (snapshot.ProjectId != entry.ProjectId)
            throw new InvalidDataException("Checkpoint project identity does not match its metadata.");
        return snapshot;
    }

    public static List<HarnessChange> Compare(HarnessSnapshot before, HarnessSnapshot after)
    {
        List<HarnessChange> changes = [];
        // Reports every property present on either side whose values differ; a property missing on
        // one side compares as null and is shown as an empty string.
        void CompareFields(string sheet, string item, JObject old, JObject current)
        {
            foreach (var field in old.Properties().Select(p => p.Name).Union(current.Properties().Select(p => p.Name)))
                if (!JToken.DeepEquals(old[field], current[field]))
                    changes.Add(new(sheet, item, field, Describe(old[field]), Describe(current[field]), null));
        }
        var oldItems = Objects(before.Project); var newItems = Objects(after.Project);
        foreach (var key in oldItems.Keys.Union(newItems.Keys))
        {
            oldItems.TryGetValue(key, out var old); newItems.TryGetValue(key, out var current);
            // An item present in only one snapshot gives a single Added or Removed record carrying
            // its name, not per-field records.
            if (old is null || current is null)
            {
                var changed = current ?? old!;
                changes.Add(new(changed.Sheet, changed.Name, old is null ? "Added" : "Removed", old?.Name ?? "", current?.Name ?? "", key));
                continue;
            }
            // "$id" and RoutePoints are excluded, so changes confined to them yield no record.
            foreach (var field in old.Data.Properties().Select(p => p.Name).Union(current.Data.Properties().Select(p => p.Name)))
                if (field is not ("$id" or "RoutePoints") && !JToken.DeepEquals(old.Data[field], current.Data[field]))
                    changes.Add(new(current.Sheet, current.Name, field, Describe(old.Data[field]), Describe(current.Data[field]), key));
        }
        // The workflow is compared as a whole and reported with compact JSON text of both sides.
        var oldWorkflow = JToken.FromObject(before.Project.IxdeLorWorkflow);
        var newWorkflow = JToken.FromObject(after.Project.IxdeLorWorkflow);
        if (!JToken.DeepEquals(oldWorkflow, newWorkflow))
            changes.Add(new("Project", "Workflow", "Engineering assumptions and links", oldWorkflow.ToString(Formatting.None), newWorkflow.ToString(Formatting.None), null));
        CompareFields("Project", "Settings", JObject.FromObject(before.Project.Settings), JObject.FromObject(after.Project.Settings));
        CompareFields("Project", "Document", ProjectFields(before.Project), ProjectFields(after.Project));
        var oldTemplates = JArray.FromObject(before.Templates);
        var newTemplates = JArray.FromObject(after.Templates);
        if (!JToken.DeepEquals(oldTemplates, newTemplates))
            changes.Add(new("Project", "Symbol templates", "Appearance", Describe(oldTemplates), Describe(newTemplates), null));
        CompareFields("Project", "Label badge", JObject.FromObject(before.LabelBadge), JObject.FromObject(after.LabelBadge));
        return changes;
    }

    private static JObject ProjectFields(Project project)
    {
        var data = JObject.FromObject(project);
        // Removes members compared elsewhere, plus file path, modification time and active sheet
        // id, so these never show as document changes.
        foreach (var name in new[] { "Sheets", "IxdeLorWorkflow", "Settings", "FilePath", "ModifiedAt", "ActiveSheetId" }) data.Remove(name);
        return data;
    }

    /// <summary>
    /// Each sheet yields a "sheet" item without its drawing data and a "drawing-settings" item,
    /// both keyed by the sheet id; every object with a parseable Id in an array of the schematic
    /// data, or of the formboard data when schematic is null, becomes its own item.
    /// </summary>
    private static Dictionary<HarnessItemKey, Item> Objects(Project project)
    {
        Dictionary<HarnessItemKey, Item> items = [];
        foreach (var sheet in project.Sheets)
        {
            var sheetObject = JObject.FromObject(sheet);
            sheetObject.Remove("SchematicData");
            sheetObject.Remove("FormboardData");
            items[new(sheet.Id, sheet.Id, "sheet")] = new(sheet.Name, "Sheet settings", sheetObject);
            var root = JObject.FromObject((object?)sheet.SchematicData ?? sheet.FormboardData ?? new object());
            var drawingSettings = (JObject)root.DeepClone();
            // Arrays of identified objects are dropped because those objects become separate
            // items; what remains is drawing-wide settings.
            foreach (var p in drawingSettings.Properties().Where(p => p.Value is JArray array && array.OfType<JObject>().Any(o => o["Id"] is not null)).ToArray()) p.Remove();
            items[new(sheet.Id, sheet.Id, "drawing-settings")] = new(sheet.Name, "Drawing settings", drawingSettings);
            foreach (var collection in root.Properties().Where(p => p.Value is JArray))
                foreach (var token in (JArray)collection.Value)
                {
                    if (token is not JObject data || !Guid.TryParse(data["Id"]?.ToString(), out var id)) continue;
                    // The display name falls back from Designator to WireId, Text, Name, then the
                    // collection name; a repeated key overwrites the earlier item.
                    items[new(sheet.Id, id, Kind(collection.Name))] = new(sheet.Name, data["Designator"]?.ToString() ?? data["WireId"]?.ToString() ?? data["Text"]?.ToString() ?? data["Name"]?.ToString() ?? collection.Name, data);
                }
        }
        return items;
    }

    /// <summary>
    /// Unknown collection names pass through unchanged as their own kind.
    /// </summary>
    internal static string Kind(string collection) => collection switch
    {
        "Symbols" => "symbol", "Nodes" => "node", "Wires" => "wire", "Splices" => "splice", "LooseEnds" => "looseEnd",
        "Images" => "image", "Notes" => "note", "TextAnnotations" or "Annotations" => "annotation", _ => collection
    };

    /// <summary>
    /// Objects and arrays are shown as "Content " plus the first 12 characters of the digest of
    /// their compact JSON; scalars show as text and null as empty.
    /// </summary>
    private static string Describe(JToken? token) => token is null ? "" : token.Type is JTokenType.Array or JTokenType.Object
        ? "Content " + HarnessSnapshot.Digest(System.Text.Encoding.UTF8.GetBytes(token.ToString(Formatting.None))).Substring(0, 12)
        : token.ToString();

    private sealed record Item(string Sheet, string Name, JObject Data);
}
