using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Windows;
using Newtonsoft.Json;
using IxdeLor.Helpers;
using IxdeLor.Models;

namespace IxdeLor.Services;

public class ConnectorLibraryService
{
    private static ConnectorLibraryService? _instance;
    public static ConnectorLibraryService Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    // The second null check is made inside the lock, so two threads racing past
                    // the outer check still create only one instance.
                    _instance ??= new ConnectorLibraryService();
                }
            }
            return _instance;
        }
    }

    private readonly string _libraryPath;
    /// <summary>
    /// Which wire attribute template new projects start with. Kept at the service level
    /// (not on the active project) so it is never disturbed by project switching.
    /// </summary>
    public Guid? DefaultWireAttributeTemplateId { get; set; }
    /// <summary>
    /// Which branch-label style new projects start with. Service-level, like
    /// DefaultWireAttributeTemplateId, so it survives a project switch.
    /// </summary>
    public Guid? DefaultBranchLabelStyleId { get; set; }
    /// <summary>Name of the style new branch labels start with (the default style).</summary>
    public string? LastBranchLabelStyleName =>
        BranchLabelStyles.FirstOrDefault(s => s.Id == DefaultBranchLabelStyleId)?.Name;

    /// <summary>
    /// True once the one-time leader-line reset has run.
    /// </summary>
    private bool _leaderLineStylesReset;
    private static object _lock = new();

    /// <summary>
    /// Kicks off reading and parsing the library file on a background thread. Called once at
    /// app startup (App.OnStartup) so that by the time the first frame renders, the parsed
    /// library is already waiting in _preloadTask and the constructor just consumes it instead
    /// of doing the file read + JSON parse + connector dedupe (~200 ms on a full library) on
    /// the UI thread.
    /// </summary>
    public static Task PreloadAsync()
    {
        // Later calls return the same task, so the file is read at most once through this path.
        if (_preloadTask == null)
        {
            _preloadTask = Task.Run(() => ReadLibraryData(GetLibraryPath()));
        }
        return _preloadTask;
    }

    // v2.2.2 renamed the shared library file; the old connector_library.json
    // is still read when it is the more recently saved one.
    public static string LibraryFilePath =>
        Path.Combine(AppStorage.Root, "connector_library_v2.json");

    public static string LegacyLibraryFilePath =>
        Path.Combine(AppStorage.Root, "connector_library.json");

    private static string GetLibraryPath() => LibraryFilePath;

    /// <summary>
    /// Reads and parses a library file.
    /// </summary>
    private static LibraryData? ParseLibraryFile(string path)
    {
        using var reader = File.OpenText(path);
        using var jsonReader = new JsonTextReader(reader);

        // An empty file or a JSON null yields null rather than an exception. A malformed file
        // throws to the caller.
        return JsonSerializer.Create(LibraryJsonContract.Settings)
            .Deserialize<LibraryData>(jsonReader);
    }

    // Static so the constructor can read it on a background thread without an instance yet.
    private static Task<LibraryData?>? _preloadTask;

    /// <summary>True when the library in memory came from the pre-v2.2.2 file.</summary>
    private static volatile bool _loadedFromLegacyFile;

    /// <summary>True when the library file could not be read or copied aside; saving is then skipped.</summary>
    private static volatile bool _libraryReadFailed;

    /// <summary>
    /// Connectors in the last saved library file (the new file if present, otherwise
    /// the legacy one). Returns nothing when neither file exists.
    /// </summary>
    internal static IReadOnlyList<Connector> ReadConnectorSnapshot()
    {
        // The new file is preferred whenever it exists, whatever the write times, unlike the load
        // path.
        string path = File.Exists(LibraryFilePath)
            ? LibraryFilePath
            : LegacyLibraryFilePath;
        if (!File.Exists(path)) return Array.Empty<Connector>();
        return ParseLibraryFile(path)?.Connectors ?? new List<Connector>();
    }

    // Changed from a plain List<T> to ObservableCollection<T>: we only ever mutate
    // these collection members in place (Add/Remove/Clear), never reassign the
    // properties, so the collections are never null. This also lets MainWindow bind
    // ConnectorsPanel.ItemsSource directly instead of wrapping the List in a brand
    // new ObservableCollection (an O(n) copy everywhere MainWindow refreshed its own
    // view, e.g. every library change and Firestore sync completion).
    public ObservableCollection<Connector> Connectors { get; } = new();
    public ObservableCollection<WireTypeDefinition> WireTypes { get; } = new();
    public ObservableCollection<WireColorEntry> WireColors { get; } = new();
    public ObservableCollection<Connector> RecentConnectors { get; } = new();
    public ObservableCollection<Connector> FavoriteConnectors { get; } = new();
    public ObservableCollection<CoveringProfile> CoveringProfiles { get; } = new();
    public ObservableCollection<SavedComponentStyle> SavedComponentStyles { get; } = new();
    public ObservableCollection<SymbolTemplate> SymbolTemplates { get; } = new();
    public ObservableCollection<Guid> SchematicToolbarTemplateIds { get; } = new();
    public ObservableCollection<WireAttributeTemplate> WireAttributeTemplates { get; } = new();
    public ObservableCollection<BranchLabelStyle> BranchLabelStyles { get; } = new();
    public ObservableCollection<LabelCatalogPart> LabelCatalogParts { get; } = new();
    public LabelBadgeStyle LabelBadge { get; set; } = new();

    private ConnectorLibraryService()
    {
        _libraryPath = GetLibraryPath();
        // Ensure directory exists
        try { Directory.CreateDirectory(Path.GetDirectoryName(_libraryPath)!); } catch (Exception) { }

        // Keep only the three newest loose connector_library.backup-*.json copies
        // and delete the rest.
        try
        {
            var dir = Path.GetDirectoryName(_libraryPath);
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir, "connector_library.backup-*.json")
                             .OrderByDescending(File.GetLastWriteTime).Skip(3))
                    try { File.Delete(f); } catch { }
        }
        catch { }
        LoadLibrary();
        // Sync starts only after LoadLibrary has filled the collections. The task is not awaited,
        // so construction does not wait for the network.
        _ = FirestoreSyncService.Instance.InitializeAndSyncAsync(this);
    }

    public void RequestSave()
    {
        // Cancel any pending save
        _debounceSaveTimer?.Dispose();
        // Schedule a new save in 500ms
        _debounceSaveTimer = new System.Threading.Timer(_ => {
            try
            {
                // The timer fires on a thread-pool thread, so the save is marshalled to the UI
                // thread. It is skipped when there is no Application.
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => {
                    SaveLibrary();
                }));
            }
            catch { }
        }, null, 500, System.Threading.Timeout.Infinite);
    }

    public void AddConnectors(IEnumerable<Connector> connectors, bool replaceExisting = false)
    {
        int added = 0;
        int updated = 0;
        int skipped = 0;

        // Index existing part numbers up front. The old code looped all connectors for
        // every new connector (O(n*m)) and cleared the library when replaceExisting
        // was true before the existing-part scan, which made duplicate replacement
        // impossible. First match wins, matching the old FirstOrDefault scan order.
        var existingIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < Connectors.Count; i++)
        {
            var key = Connectors[i].PartNumber;
            if (!string.IsNullOrEmpty(key) && !existingIndex.ContainsKey(key))
                existingIndex[key] = i;
        }

        foreach (var connector in connectors)
        {
            string key = connector.PartNumber ?? "";
            if (key.Length > 0 && existingIndex.TryGetValue(key, out int existingIndex0))
            {
                if (replaceExisting)
                {
                    // Swap in place at the existing position; the index still points at
                    // the right slot if a later new connector reuses the same part number.
                    Connectors[existingIndex0] = connector;
                    updated++;
                }
                else
                {
                    skipped++;
                }
            }
            else
            {
                // New part numbers are indexed as they are added, so duplicates within one batch
                // are handled too. For example, adding "A" then "a" to an empty library adds "A"
                // and then skips "a", or replaces it when replaceExisting is true.
                if (key.Length > 0)
                    existingIndex[key] = Connectors.Count;
                Connectors.Add(connector);
                added++;
            }
        }

        SaveLibrary();
    }

    public void AddWireTypes(IEnumerable<WireTypeDefinition> wireTypes, bool replaceExisting = false)
    {
        int added = 0;
        int updated = 0;
        int skipped = 0;

        foreach (var wireType in wireTypes)
        {
            // Each added wire type is in WireTypes for the next iteration, so same-name entries
            // later in the batch are skipped or replace the earlier one.
            var existing = WireTypes.FirstOrDefault(w => w.Name.Equals(wireType.Name, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                if (replaceExisting)
                {
                    var index = WireTypes.IndexOf(existing);
                    WireTypes[index] = wireType;
                    updated++;
                }
                else
                {
                    skipped++;
                }
            }
            else
            {
                WireTypes.Add(wireType);
                added++;
            }
        }

        SaveLibrary();
    }

    public void AddWireColors(IEnumerable<WireColorEntry> colors, bool replaceExisting = false)
    {
        int added = 0;
        int updated = 0;
        int skipped = 0;

        foreach (var color in colors)
        {
            var existing = WireColors.FirstOrDefault(c => c.Name.Equals(color.Name, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                if (replaceExisting)
                {
                    var index = WireColors.IndexOf(existing);
                    WireColors[index] = color;
                    updated++;
                }
                else
                {
                    skipped++;
                }
            }
            else
            {
                WireColors.Add(color);
                added++;
            }
        }

        SaveLibrary();
    }

    public IEnumerable<Connector> SearchConnectors(string searchTerm)
    {
        // A blank term returns the live collection itself, not a copy.
        if (string.IsNullOrWhiteSpace(searchTerm))
            return Connectors;

        return Connectors.Where(c =>
            ConnectorLibraryDuplicates.PartNumberContains(c.PartNumber, searchTerm) ||
            c.Description.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
            c.Manufacturer.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
            c.Tags?.Any(t => t.Contains(searchTerm, StringComparison.OrdinalIgnoreCase)) == true);
    }

    public void AddToRecent(Connector connector)
    {
        var existing = RecentConnectors.FirstOrDefault(c => c.Id == connector.Id);
        if (existing != null)
            RecentConnectors.Remove(existing);

        RecentConnectors.Insert(0, connector);

        // The list is capped at 20 entries, newest first, and the oldest are dropped from the end.
        while (RecentConnectors.Count > 20)
        {
            RecentConnectors.RemoveAt(RecentConnectors.Count - 1);
        }

        // This shares the timer with RequestSave, so whichever call came last decides whether the
        // pending save waits 500 ms or 2000 ms.
        _debounceSaveTimer?.Dispose();
        _debounceSaveTimer = new System.Threading.Timer(_ => {
            try
            {
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => {
                    SaveLibrary();
                }));
            }
            catch { }
        }, null, 2000, System.Threading.Timeout.Infinite);
    }

    public void ToggleFavorite(Connector connector)
    {
        var existing = FavoriteConnectors.FirstOrDefault(c => c.Id == connector.Id);
        if (existing != null)
        {
            FavoriteConnectors.Remove(existing);
        }
        else
        {
            FavoriteConnectors.Add(connector);
        }
        // This save is debounced, unlike the immediate saves in the template methods.
        RequestSave();
    }

    public void UpsertSymbolTemplate(SymbolTemplate template)
    {
        var existing = SymbolTemplates.FirstOrDefault(t => t.Id == template.Id);
        if (existing != null)
        {
            var index = SymbolTemplates.IndexOf(existing);
            SymbolTemplates[index] = template;
        }
        else
        {
            SymbolTemplates.Add(template);
        }
        SaveLibrary();
    }

    public void RemoveSymbolTemplate(SymbolTemplate template)
    {
        SymbolTemplates.Remove(template);
        SaveLibrary();
    }

    /// <summary>
    /// Resolve a template by id, preferring the open project's embedded copy and
    /// falling back to the library for ids the project doesn't reference.
    /// This lets two libraries hold same-Id templates with different definitions
    /// without clobbering each other (project copy stays authoritative for
    /// elements placed in it), while project-less lookups (library editing,
    /// templates surviving project round-trips) still resolve.
    /// </summary>
    public SymbolTemplate? GetSymbolTemplate(Guid id)
    {
        var project = ProjectImageLibraryService.ActiveProject;
        var embedded = project?.EmbeddedSymbolTemplates
            .FirstOrDefault(t => t.Id == id);
        // The open project's embedded copy wins over a library template that has the same Id.
        return embedded ?? SymbolTemplates.FirstOrDefault(t => t.Id == id);
    }

    public void AddSchematicToolbarTemplate(Guid templateId)
    {
        // Ids are kept unique, and the library is saved only when the list actually changes.
        if (!SchematicToolbarTemplateIds.Contains(templateId))
        {
            SchematicToolbarTemplateIds.Add(templateId);
            SaveLibrary();
        }
    }

    public void RemoveSchematicToolbarTemplate(Guid templateId)
    {
        if (SchematicToolbarTemplateIds.Remove(templateId))
        {
            SaveLibrary();
        }
    }

    public void ClearConnectors()
    {
        Connectors.Clear();
        SaveLibrary();
    }

    /// <summary>
    /// Replaces the duplicate connectors captured in a merge plan with the single
    /// merged keeper, removes them from every saved list (recents, favorites,
    /// library), and persists. Keeper occupies the first removed slot if it existed
    /// in the library, otherwise appends. Call only after the batch check is
    /// confirmed — projects already embedding the duplicates are left untouched.
    /// </summary>
    public void ApplyConnectorMerge(ConnectorMergePlan plan)
    {
        var merged = plan.Merged;
        merged.UpdatedAt = DateTime.Now;
        var removed = plan.RemovedIds;

        int keeperSlot = -1;
        // The keeper is replaced at its own position and keeps its order. When it is not in the
        // library, the merged connector is appended.
        for (int i = 0; i < Connectors.Count; i++)
        {
            if (Connectors[i].Id == plan.KeeperId) { keeperSlot = i; break; }
        }
        if (keeperSlot >= 0)
            Connectors[keeperSlot] = merged;
        else
            Connectors.Add(merged);

        // Iterate a snapshot so removal doesn't fight the live collection (the old code
        // nested LINQ .Contains over the same RecentConnectors/FavoriteConnectors lists).
        foreach (var conn in Connectors.Where(c => removed.Contains(c.Id)).ToList())
            Connectors.Remove(conn);

        // Entries for removed ids are pointed at the keeper. RedirectSideLists then swaps in the
        // live merged object and drops any duplicate that results.
        RedirectSideLists(id => removed.Contains(id) ? plan.KeeperId : id);

        SaveLibrary();
    }

    /// <summary>
    /// Remote merge: remove the connectors another computer already merged away,
    /// but only those whose resolved keeper is present in this library, and point
    /// Recent/Favorites entries at the keeper. Returns the number of connectors
    /// removed. See ConnectorMergeAlias.cs.
    /// </summary>
    public int ApplyConnectorMergeAliases(IReadOnlyDictionary<Guid, Guid> aliases)
    {
        if (aliases.Count == 0) return 0;

        var present = Connectors.Select(c => c.Id).ToHashSet();
        // An id is retired only when it is in this library and its resolved keeper is also
        // present. Otherwise the connector stays, so nothing is removed without its replacement
        // being here.
        var retired = aliases.Keys
            .Where(present.Contains)
            .Where(id => ConnectorMergeAliases.Resolve(id, aliases) is Guid keeper
                         && present.Contains(keeper))
            .ToHashSet();
        if (retired.Count == 0) return 0;

        foreach (var conn in Connectors.Where(c => retired.Contains(c.Id)).ToList())
            Connectors.Remove(conn);

        // Ids that Resolve returns nothing for keep their own id.
        RedirectSideLists(id => ConnectorMergeAliases.Resolve(id, aliases) ?? id);
        RequestSave();
        return retired.Count;
    }

    /// <summary>
    /// Rewrites Recent/Favorites entries through a redirect function, keeping the
    /// first occurrence per target. Collections are only rewritten when the content
    /// actually changes, so no-op syncs don't churn bindings or save loops.
    /// </summary>
    private void RedirectSideLists(Func<Guid, Guid> redirect)
    {
        var byId = new Dictionary<Guid, Connector>();
        // When Ids repeat, the first connector in library order is the one side lists point to.
        foreach (var c in Connectors) byId.TryAdd(c.Id, c);

        foreach (var list in new[] { RecentConnectors, FavoriteConnectors })
        {
            var rebuilt = new List<Connector>();
            var seen = new HashSet<Guid>();
            foreach (var conn in list)
            {
                var target = redirect(conn.Id);
                // An entry is kept only when its target is in Connectors, so Recent and Favorites
                // entries missing from the library are dropped. seen keeps the first entry per
                // target while preserving order.
                if (byId.TryGetValue(target, out var live) && seen.Add(target))
                    rebuilt.Add(live);
            }
            // The lists are compared by reference and order. An unchanged list is not cleared,
            // which avoids collection-change notifications.
            if (rebuilt.Count == list.Count
                && rebuilt.Zip(list).All(p => ReferenceEquals(p.First, p.Second)))
                continue; // no change
            list.Clear();
            foreach (var c in rebuilt) list.Add(c);
        }
    }

    public void Save()
    {
        // Invalidate the static catalog cache since the library has changed
        WireColorCatalog.Invalidate();

        SaveLibrary();
    }

    private class LibraryData
    {
        public List<Connector>? Connectors { get; set; }
        public List<WireTypeDefinition>? WireTypes { get; set; }
        public List<WireColorEntry>? WireColors { get; set; }
        public List<Connector>? RecentConnectors { get; set; }
        public List<Connector>? FavoriteConnectors { get; set; }
        public List<CoveringProfile>? CoveringProfiles { get; set; }
        public List<SavedComponentStyle>? SavedComponentStyles { get; set; }
        public List<WireAttributeTemplate>? WireAttributeTemplates { get; set; }
        public List<SymbolTemplate>? SymbolTemplates { get; set; }
        public List<Guid>? SchematicToolbarTemplateIds { get; set; }
        public List<BranchLabelStyle>? BranchLabelStyles { get; set; }
        public List<LabelCatalogPart>? LabelCatalogParts { get; set; }
        /// <summary>
        /// Files without this field read as false, so the leader-line reset runs once for them.
        /// </summary>
        public bool LeaderLineStylesReset { get; set; } = false;
        public LabelBadgeStyle? LabelBadge { get; set; }
        public Guid? DefaultWireAttributeTemplateId { get; set; }
        public Guid? DefaultBranchLabelStyleId { get; set; }
    }

    /// <summary>File I/O only, safe on a background thread (no WPF object access).</summary>
    private static LibraryData? ReadLibraryData(string path)
    {
        try
        {
            // The legacy file is looked up next to the given path rather than at
            // LegacyLibraryFilePath, so both files are always taken from one directory.
            var legacyPath = Path.Combine(Path.GetDirectoryName(path)!,
                Path.GetFileName(LegacyLibraryFilePath));
            // A missing new file counts as a fresh start. The starter copy is seeded at the legacy
            // path, the branch below then reads it, and LoadLibrary later saves it to the new
            // file. When there is neither a seed nor a legacy file, null is returned and the
            // built-in defaults are used.
            bool fresh = !File.Exists(path);
            if (fresh)
                EnsureSeedLibrary(legacyPath);

            // v2.2.2 compatibility: an older build that hits a locked new file
            // keeps writing the legacy one. Prefer the legacy file only when it
            // was saved AFTER the new one (or the new one doesn't exist).
            if (File.Exists(legacyPath) &&
                (fresh || File.GetLastWriteTimeUtc(legacyPath) >
                          File.GetLastWriteTimeUtc(path)))
            {
                if (!fresh)
                    LogService.Info("ConnectorLibrary",
                        "An older build saved the library more recently; reading its file");
                path = legacyPath;
                _loadedFromLegacyFile = true;
            }
            else if (fresh)
                return null;

            var libraryData = ParseLibraryFile(path);
            if (libraryData != null)
            {
                // Defensive: drop duplicate pin numbers in every connector list,
                // keeping the first pin with each number.
                DeduplicateConnectorPins(libraryData.Connectors);
                DeduplicateConnectorPins(libraryData.RecentConnectors);
                DeduplicateConnectorPins(libraryData.FavoriteConnectors);
            }

            return libraryData;
        }
        catch (Exception ex)
        {
            LogService.Error("ConnectorLibrary", "Library load failed", ex);
            // Keep a copy of the unreadable file, since the next save replaces it.
            try
            {
                if (File.Exists(path))
                    File.Copy(path, Path.Combine(Path.GetDirectoryName(path)!,
                        $"connector_library.unreadable-{DateTime.Now:yyyyMMdd-HHmmss}.json"));
            }
            catch (Exception copyEx)
            {
                _libraryReadFailed = true;
                LogService.Error("ConnectorLibrary",
                    "Unreadable library could not be copied; saving is disabled for this session", copyEx);
            }
        }
        return null;
    }

    /// <summary>
    /// First run: if this computer's library is missing but the app ships a starter
    /// library, copy it into place once. Nothing is overwritten.
    /// </summary>
    private static void EnsureSeedLibrary(string libraryPath)
    {
        try
        {
            // Nothing is overwritten. File.Copy below would also throw if the file appeared in
            // between, and the catch logs that.
            if (File.Exists(libraryPath)) return;

            // Field lesson (v2.3.0): a computer that ran an early build of v2.3.0
            // still holds the parent folder's connector_library.json. If THAT file
            // exists, seeding the starter would hide the user's custom connectors.
            // Leave any library that is present at the old path alone.
            var oldPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "IxdeLor", "connector_library.json");
            if (File.Exists(oldPath)) return;

            var seed = Path.Combine(AppContext.BaseDirectory, "SeedData", "connector_library.json");
            if (!File.Exists(seed)) return;

            Directory.CreateDirectory(Path.GetDirectoryName(libraryPath)!);
            File.Copy(seed, libraryPath);
            LogService.Info("ConnectorLibrary", "First run: starter library seeded");
        }
        catch (Exception ex)
        {
            LogService.Error("ConnectorLibrary", "Starter library seed failed", ex);
        }
    }

    /// <summary>Applies loaded data to the live collections. UI thread only.</summary>
    private void LoadLibrary()
    {
        try
        {
            // Consume the file read + JSON parse that PreloadAsync() started at app startup.
            var libraryData = _preloadTask != null
                ? _preloadTask.GetAwaiter().GetResult()
                : ReadLibraryData(_libraryPath);

            if (libraryData != null)
            {
                BulkLoad(Connectors, libraryData.Connectors);
                BulkLoad(WireTypes, libraryData.WireTypes);
                BulkLoad(WireColors, libraryData.WireColors);
                BulkLoad(RecentConnectors, libraryData.RecentConnectors);
                BulkLoad(FavoriteConnectors, libraryData.FavoriteConnectors);
                BulkLoad(CoveringProfiles, libraryData.CoveringProfiles);
                BulkLoad(SavedComponentStyles, libraryData.SavedComponentStyles);
                BulkLoad(WireAttributeTemplates, libraryData.WireAttributeTemplates);
                BulkLoad(SymbolTemplates, libraryData.SymbolTemplates);
                BulkLoad(SchematicToolbarTemplateIds, libraryData.SchematicToolbarTemplateIds);
                BulkLoad(BranchLabelStyles, libraryData.BranchLabelStyles);
                BulkLoad(LabelCatalogParts, libraryData.LabelCatalogParts);
                _leaderLineStylesReset = libraryData.LeaderLineStylesReset;

                // A null badge in the file keeps the default LabelBadgeStyle instance.
                if (libraryData.LabelBadge != null) LabelBadge = libraryData.LabelBadge;

                // Downgrade migration: v2.3.x briefly made the badge a pale yellow
                // tab. Restore the v2.2.5 appearance (white, black border and text)
                // unless someone deliberately recolored it afterwards.
                if (LabelBadge.BackgroundColor == "#FFF9C4" &&
                    LabelBadge.BorderColor == "#B4A03C" &&
                    LabelBadge.TextColor == "#5A4B14")
                {
                    LabelBadge.BackgroundColor = "#FFFFFF";
                    LabelBadge.BorderColor = "#000000";
                    LabelBadge.TextColor = "#000000";
                }
                DefaultWireAttributeTemplateId = libraryData.DefaultWireAttributeTemplateId;
                DefaultBranchLabelStyleId = libraryData.DefaultBranchLabelStyleId;
            }

            // If no templates, create default ones
            if (WireAttributeTemplates.Count == 0)
            {
                foreach (var template in WireAttributeTemplate.DefaultTemplates)
                {
                    WireAttributeTemplates.Add(template);
                }
                // The default is looked up by name rather than by IsDefault, since
                // more than one built-in template may ship with IsDefault = true.
                var functionTemplate = WireAttributeTemplate.FindByName("Function");
                if (functionTemplate != null)
                    DefaultWireAttributeTemplateId = functionTemplate.Id;
            }

            // If no branch label styles, seed the built-ins. Deliberately does not
            // write to disk: the next save persists this.
            if (BranchLabelStyles.Count == 0)
            {
                foreach (var style in BranchLabelStyle.DefaultStyles)
                    BranchLabelStyles.Add(style);
                DefaultBranchLabelStyleId = BranchLabelStyles.FirstOrDefault()?.Id;
            }
            else
            {
                // v2.2: built-in style renames/swaps (left to right: Flag Tag, Heat
                // Shrink Sleeve). Matched by BaseStyle so a hand-renamed user style
                // can never be clobbered, and a style deleted in between is untouched.
                var sleeveByBase = BranchLabelStyles.FirstOrDefault(
                    s => s.Name == "Heat Shrink Sleeve" && s.BaseStyle == "Flag");
                var flagByBase = BranchLabelStyles.FirstOrDefault(
                    s => s.Name == "Flag Tag" && s.BaseStyle == "Sleeve");
                if (sleeveByBase != null) sleeveByBase.Name = "Flag Tag";
                if (flagByBase != null) flagByBase.Name = "Heat Shrink Sleeve";

                // One-time (v2.2): leader lines draw from the attached wire's
                // END, which no connect path reliably sets, so a leftover
                // stored value made every new label stick out toward the sheet
                // origin. Reset to label-only once; if a user re-enables it,
                // putting it on the wire afterward makes it work.
                if (!_leaderLineStylesReset)
                {
                    foreach (var s in BranchLabelStyles) s.ShowLeaderLine = false;
                    _leaderLineStylesReset = true;
                }
            }

            // If no label parts, seed the built-ins.
            if (LabelCatalogParts.Count == 0)
            {
                foreach (var p in LabelCatalogPart.DefaultParts) LabelCatalogParts.Add(p);
            }
            else
            {
                // 0.3.11: Flag clips gained a measured print area; sync it onto
                // built-ins that never had one. A user edit (nonzero) is left alone.
                foreach (var flag in LabelCatalogParts
                             .Where(p => p.IsBuiltIn && p.BaseStyle == "Flag"
                                                     && p.PrintAreaWidthIn <= 0))
                {
                    var def = LabelCatalogPart.DefaultParts
                        .FirstOrDefault(d => d.PartNumber == flag.PartNumber);
                    if (def is { })
                    {
                        flag.PrintAreaWidthIn = def.PrintAreaWidthIn;
                        flag.PrintAreaHeightIn = def.PrintAreaHeightIn;
                    }
                }
            }
        }
        catch (Exception)
        {
        } // ignore load errors, create fresh library

        // A library read from the legacy file is saved straight away to the new
        // file (which also moves embedded connector images to the image store).
        if (_loadedFromLegacyFile && Connectors.Count > 0)
        {
            _loadedFromLegacyFile = false;
            LogService.Info("ConnectorLibrary", "Converting the library to the image store format");
            SaveLibrary();
        }
    }

    private static void BulkLoad<T>(ObservableCollection<T> target, List<T>? source)
    {
        // The target is always cleared first, so a null or empty source leaves it empty.
        target.Clear();
        if (source == null || source.Count == 0) return;
        foreach (var item in source) target.Add(item);
    }

    private static void DeduplicateConnectorPins(List<Connector>? connectors)
    {
        if (connectors == null)
            return;

        int dropped = 0;

        foreach (var conn in connectors)
        {
            if (conn.PinConfiguration == null || conn.PinConfiguration.Count == 0)
                continue;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var deduped = new List<ConnectorPin>();

            foreach (var pin in conn.PinConfiguration)
            {
                if (seen.Add(pin.Number))
                    deduped.Add(pin);
            }

            // The pin list is replaced only when something was dropped.
            if (deduped.Count < conn.PinConfiguration.Count)
            {
                int removed = conn.PinConfiguration.Count - deduped.Count;
                dropped += removed;
                conn.PinConfiguration = deduped;
            }
        }
    }

    private void SaveLibrary()
    {
        // A library file that could not be read nor copied aside is never overwritten.
        if (_libraryReadFailed) return;
        // Build the snapshot on the UI thread: everything the background write reads
        // afterwards is a detached plain-list copy of the ObservableCollections, so the
        // write can never be affected by later collection mutation. No
        // ObservableCollection or other WPF object is touched on the write thread.
        var libraryData = new LibraryData
        {
            Connectors = Connectors.ToList(),
            WireTypes = WireTypes.ToList(),
            WireColors = WireColors.ToList(),
            RecentConnectors = RecentConnectors.ToList(),
            FavoriteConnectors = FavoriteConnectors.ToList(),
            CoveringProfiles = CoveringProfiles.ToList(),
            SavedComponentStyles = SavedComponentStyles.ToList(),
            WireAttributeTemplates = WireAttributeTemplates.ToList(),
            SymbolTemplates = SymbolTemplates.ToList(),
            SchematicToolbarTemplateIds = SchematicToolbarTemplateIds.ToList(),
            BranchLabelStyles = BranchLabelStyles.ToList(),
            LabelCatalogParts = LabelCatalogParts.ToList(),
            LeaderLineStylesReset = _leaderLineStylesReset,
            // Settings-only (never pushed to Firestore): written out intact, not stripped.
            LabelBadge = LabelBadge,
            DefaultWireAttributeTemplateId = DefaultWireAttributeTemplateId,
            DefaultBranchLabelStyleId = DefaultBranchLabelStyleId
        };
        // This is the same list the file will hold, so the cloud push matches the saved content.
        var connectorsSnapshot = libraryData.Connectors; // same reference the file holds

        // Coalesce: only one core at a time. A save requested while one runs just
        // records a follow-up, so save N+1 always starts after save N finishes.
        if (System.Threading.Interlocked.Exchange(ref _backgroundSaveRunning, 1) == 1)
        {
            _saveRequestedWhileRunning = true;
            return;
        }

        _ = Task.Run(() => SaveLibraryCore(libraryData, connectorsSnapshot));
    }

    private void SaveLibraryCore(LibraryData libraryData, List<Connector> connectorsSnapshot)
    {
        try
        {
            var dir = Path.GetDirectoryName(_libraryPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Promote embedded images to the image store before serializing; the JSON
            // then stays small and unchanged images are not rewritten. Mutates the
            // private snapshot (plain list, nothing else enumerates it) and then
            // serializes it: the live collections are only ever touched on the UI
            // thread, so no other thread enumerates them mid-serialize.
            foreach (var list in new IEnumerable<Connector>?[]
                     { libraryData.Connectors, libraryData.RecentConnectors, libraryData.FavoriteConnectors })
                if (list != null)
                    foreach (var conn in list)
                        conn.MoveImagesToStore();
            var json = JsonConvert.SerializeObject(libraryData, Formatting.Indented, LibraryJsonContract.Settings);

            // v2.7.1: atomic replace writing a .tmp first, so a save that fails
            // mid-write can never truncate the only copy of the library.
            var tmpPath = _libraryPath + ".tmp";
            // The full text goes to the .tmp file first, and the move with overwrite then replaces
            // the library. A failure while writing leaves the previous library file as it was.
            File.WriteAllText(tmpPath, json);
            File.Move(tmpPath, _libraryPath, overwrite: true);

            // This runs only after the file is in place, so the set of referenced images matches
            // what is on disk. An exception above skips both the sweep and the cloud push.
            RemoveUnreferencedImagesOnce(libraryData);

            // This pushes the same list object that was serialized, so the cloud receives exactly
            // the connectors written to the file.
            FirestoreSyncService.Instance.QueuePushConnectors(connectorsSnapshot);
        }
        catch (Exception ex)
        {
            LogService.Error("ConnectorLibrary", "Library save failed", ex);
        }
        finally
        {
            // The running flag is released before the follow-up is posted, so the posted
            // SaveLibrary can claim it. If it were posted first, it could see 1, set the follow-up
            // flag again and never run.
            System.Threading.Interlocked.Exchange(ref _backgroundSaveRunning, 0);
            if (_saveRequestedWhileRunning)
            {
                _saveRequestedWhileRunning = false;
                // The follow-up goes through the dispatcher because SaveLibrary reads the
                // ObservableCollections, which are only touched on the UI thread. When
                // Application.Current is null the follow-up is dropped.
                try { Application.Current?.Dispatcher.BeginInvoke(new Action(SaveLibrary)); }
                catch { }
            }
        }
    }

    private int _backgroundSaveRunning; // 0/1, Interlocked

    private volatile bool _saveRequestedWhileRunning;
    private System.Threading.Timer? _debounceSaveTimer;
    private int _imageCleanupDone; // 0/1: image-file sweep runs once per session

    /// <summary>One-time image-file sweep: the move-based storage can strand files
    /// if a save ever fails, so images that no library connector references and that
    /// are older than a week are removed once per session.</summary>
    private void RemoveUnreferencedImagesOnce(LibraryData data)
    {
        // With no connectors nothing would be referenced, and every image older than the age limit
        // would qualify for removal. Returning here also leaves the once-flag unset, so a later
        // save that does hold connectors still runs the sweep.
        if (data.Connectors == null || data.Connectors.Count == 0) return;
        // The Interlocked exchange makes this run at most once per service instance, even when
        // background saves overlap.
        if (System.Threading.Interlocked.Exchange(ref _imageCleanupDone, 1) == 1) return;

        var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var list in new[]
                 { data.Connectors, data.RecentConnectors, data.FavoriteConnectors })
            if (list != null)
                foreach (var conn in list)
                    foreach (var name in conn.ImageRefs()) referenced.Add(name);

        // Only files older than seven days are removed, so an image written by a save that is
        // still in progress is kept.
        int removed = ConnectorImageStore.Default
            .RemoveUnreferenced(referenced, TimeSpan.FromDays(7));
        if (removed > 0)
            LogService.Info("ConnectorLibrary", $"Removed {removed} unused library image file(s)");
    }

    /// <summary>One-time offline conversion used by tools/ConvertLibrary.</summary>
    internal static void ConvertLibraryFile(string source, string destination)
    {
        // An unreadable-as-null source becomes an empty library in the destination.
        var data = ParseLibraryFile(source) ?? new LibraryData();
        foreach (var list in new[] { data.Connectors, data.RecentConnectors, data.FavoriteConnectors })
            if (list != null)
                foreach (var conn in list)
                    conn.MoveImagesToStore();
        AtomicFile.WriteAllText(destination,
            JsonConvert.SerializeObject(data, Formatting.Indented, LibraryJsonContract.Settings));
    }

    internal static List<Connector> ReadConnectors(string path) =>
        ParseLibraryFile(path)?.Connectors ?? new List<Connector>();
}
