using System.IO;
using System.Text.Json;

namespace IxdeLor.Services;

/// <summary>One card the Inspector can show.</summary>
public sealed record InspectorCardInfo(string Id, string Title, string Description, string Glyph,
    string Group, InspectorCardScope Scope = InspectorCardScope.Both);

/// <summary>
/// Which cards the Inspector shows, and in what order.
///
/// Kept per user in the application's data folder, together with which cards are folded, a
/// saved default layout and a note per project.
/// </summary>
public static class InspectorCards
{
    public const string Sheet = "sheet";
    public const string Shortcuts = "shortcuts";
    public const string Tips = "tips";
    public const string Stats = "stats";
    public const string Gauges = "gauges";
    public const string Status = "status";
    public const string Find = "find";
    public const string Review = "review";
    public const string Checkpoints = "checkpoints";
    public const string Actions = "actions";
    public const string Notes = "notes";
    public const string Recent = "recent";

    public const string GuidesGroup = "Guides";
    public const string SheetGroup = "This sheet";
    public const string WorkbenchGroup = "From the Workbench";
    public const string ProjectGroup = "Project";

    public static event Action? Changed;

    /// <summary>
    /// Linear search with ordinal, case-sensitive id comparison, so "Sheet" is not the "sheet"
    /// card.
    /// </summary>
    public static InspectorCardInfo? Info(string id) => Catalog.FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// Loaded on first use; UseStorage clears it so the next access reads the new path.
    /// </summary>
    private static Stored Current => _stored ??= Load(_path);

    /// <summary>
    /// The cards the user chose, in the order they are stacked.
    ///
    /// Read and write through <see cref="Normalize"/>: an unknown id is dropped and a repeat is
    /// taken once.
    /// </summary>
    public static IReadOnlyList<string> Shown => Current.Cards!;

    /// <summary>
    /// Whether a card is folded to its header alone.
    ///
    /// Kept apart from which cards are shown, so folding a card never removes it.
    /// </summary>
    public static bool IsCollapsed(string id) => Current.Collapsed!.Contains(id);

    /// <summary>The ids a caller hands over that name a known card, in their order, each taken once.</summary>
    public static List<string> Normalize(IEnumerable<string>? ids)
    {
        var keep = new List<string>();
        foreach (var id in ids ?? Enumerable.Empty<string>())
            if (id != null && Info(id) != null && !keep.Contains(id)) keep.Add(id);
        return keep;
    }

    public static void Save(IEnumerable<string> cards)
    {
        // The file is written before Changed fires, so listeners that reread the layout see what
        // is saved.
        Current.Cards = Normalize(cards);
        Write();
        Changed?.Invoke();
    }

    /// <summary>
    /// The user's own default layout, or null when their starting layout is the built-in one.
    /// </summary>
    public static IReadOnlyList<string>? CustomDefaults => Current.Defaults;

    /// <summary>The default layout actually in effect: the user's save or the built-in one.</summary>
    public static IReadOnlyList<string> Defaults => Current.Defaults ?? DefaultCards;

    /// <summary>Saves a layout as the default, or clears the saved default with null.</summary>
    public static void SetCustomDefaults(IEnumerable<string>? cards)
    {
        // Changed is not raised, because the shown layout is untouched until RestoreDefaults.
        Current.Defaults = cards == null ? null : Normalize(cards);
        Write();
    }

    /// <summary>Shows the default layout: the user's saved default or the built-in one.</summary>
    public static void RestoreDefaults() => Save(Defaults);

    /// <summary>
    /// An id that is not shown still rewrites the file and raises Changed.
    /// </summary>
    public static void Hide(string id) => Save(Shown.Where(card => card != id));

    /// <summary>Swaps a card with a neighbour. False when there is nowhere left to go.</summary>
    public static bool Move(string id, int step)
    {
        var cards = Shown.ToList();
        int at = cards.IndexOf(id), to = at + step;
        // Stepping off either end returns false without saving, e.g. step -1 on the first card.
        if (at < 0 || to < 0 || to >= cards.Count) return false;
        (cards[at], cards[to]) = (cards[to], cards[at]);
        Save(cards);
        return true;
    }

    public static void SetCollapsed(string id, bool collapsed)
    {
        var set = Current.Collapsed!;
        // Returning early when nothing changes avoids a write. Ids here need not be in Shown.
        if (collapsed == set.Contains(id)) return;
        if (collapsed) set.Add(id);
        else set.Remove(id);
        Write();
    }

    // ---- Notes: per project, on this machine only ---------------------------------------

    /// <summary>
    /// The note kept for a project, empty when there is none.
    ///
    /// Keyed by the project id rather than its path, so moving or renaming the project does not
    /// detach its notes.
    /// </summary>
    public static string NotesFor(Guid project) => Notebook.TryGetValue(project.ToString("D"), out var note) ? note : "";

    public static void SaveNotes(Guid project, string text)
    {
        var key = project.ToString("D");
        text = (text ?? "").TrimEnd();
        // Trimmed before the length cap, so a note is at most 20000 characters.
        if (text.Length > MaxNoteLength) text = text[..MaxNoteLength];
        // An unchanged note causes no write.
        if (NotesFor(project) == text) return;

        Notebook.Remove(key);
        // Empty text leaves the key removed, which deletes the note rather than storing an empty
        // string.
        if (text.Length > 0) Notebook[key] = text;
        while (Notebook.Count > MaxNotedProjects) Notebook.Remove(Notebook.Keys.First(k => k != key));
        TryWrite(NotesPath, JsonSerializer.Serialize(Notebook));
    }

    private static Dictionary<string, string> Notebook => _notes ??= Read();

    private static Dictionary<string, string>? _notes;

    private const int MaxNotedProjects = 200;
    private const int MaxNoteLength = 20000;

    /// <summary>
    /// Sits beside the layout file, so UseStorage moves both together.
    /// </summary>
    private static string NotesPath => Path.Combine(Path.GetDirectoryName(_path)!, "card-notes.json");

    private static Dictionary<string, string> Read()
    {
        try
        {
            if (File.Exists(NotesPath))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(NotesPath)) ?? new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        return new();
    }

    // A failed write is never worth a dialog.
    private static void Write() => TryWrite(_path, JsonSerializer.Serialize(Current));
    private static void TryWrite(string path, string json)
    {
        try
        {
            // The path must include a directory; the folder is created if it is missing.
            var folder = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(folder);
            AtomicFile.WriteAllText(path, json);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // A damaged file falls back rather than failing the launch.
    //
    // A field that is absent means the file predates it, and that gets the default layout. A
    // field that is present and empty is a choice: removing every card, or collapsing them all,
    // and must survive a restart.
    private static Stored Load(string path)
    {
        Stored? data = null;
        try
        {
            if (File.Exists(path)) data = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        data ??= new Stored();

        // Defaults is normalized first because Cards falls back to it on the next line.
        if (data.Defaults != null) data.Defaults = Normalize(data.Defaults);
        // With Cards absent, a saved default [stats, find] becomes the shown layout. A copy is
        // taken so later saves of Cards never alter Defaults.
        data.Cards = data.Cards != null ? Normalize(data.Cards) : ((IReadOnlyList<string>?)data.Defaults ?? DefaultCards).ToList();
        // An absent Collapsed comes out as an empty list, so IsCollapsed and SetCollapsed can rely
        // on it being non-null.
        data.Collapsed = Normalize(data.Collapsed);
        return data;
    }

    /// <summary>Every card the Inspector can show.</summary>
    public static IReadOnlyList<InspectorCardInfo> Catalog { get; } =
    [
        new(Sheet, "Sheet", "The open sheet's name and type, with the Sheet Settings button.", "\uE8A5", SheetGroup),
        new(Shortcuts, "Keyboard Shortcuts", "The keys and mouse moves for the workspace you are in.", "\uE765", GuidesGroup),
        new(Tips, "Tips & Tricks", "One tip at a time for the workspace you are in.", "\uEA80", GuidesGroup),
        new(Stats, "Sheet at a Glance", "Counts of connectors, wires and splices, and the total wire length.", "\uE9D9", SheetGroup),
        new(Gauges, "Wires by Gauge", "How many wires of each gauge are on the sheet.", "\uE9E9", SheetGroup),
        new(Status, "Drawing Status", "Draft, Preliminary or Released, the revision, and the Revision Manager.", "\uE7C1", SheetGroup),
        new(Find, "Find a Wire", "Search every sheet by wire number, signal, connector or colour and jump to the wire.", "\uE721", WorkbenchGroup),
        new(Review, "Review Findings", "Errors and warnings from the Workbench review; click one to go to it.", "\uE9D5", WorkbenchGroup),
        new(Checkpoints, "Checkpoints", "The latest recovery checkpoint and a button to save one now.", "\uE81C", WorkbenchGroup),
        new(Actions, "Quick Actions", "Export PDF, Print, Design Rules Check and the Workbench, one click each.", "\uE945", ProjectGroup),
        new(Notes, "Project Notes", "A scratch pad for this project. Kept on this computer, not in the project file.", "\uE70B", ProjectGroup),
        new(Recent, "Recent Projects", "Your last few projects, one click to open.", "\uE823", ProjectGroup),
    ];

    /// <summary>The layout before anyone has chosen one.</summary>
    public static IReadOnlyList<string> DefaultCards { get; } =
    [
        Shortcuts, Tips, Sheet,
    ];

    // Points the layout and the notes at another file and drops what was loaded.
    internal static void UseStorage(string path) { _path = path; _stored = null; _notes = null; }
    private static string _path = Path.Combine(AppStorage.Root, "inspector-cards.json");

    private static Stored? _stored;

    /// <summary>
    /// The layout on disk.
    ///
    /// A null field is one the file lacks; Load settles what that means in one place.
    /// </summary>
    private sealed class Stored
    {
        public List<string>? Cards { get; set; } = null;
        public List<string>? Collapsed { get; set; } = null;
        public List<string>? Defaults { get; set; } = null;
    }
}
