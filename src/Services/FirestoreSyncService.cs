using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Google.Cloud.Firestore;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Optional cloud sync. When enabled, the connector library is mirrored to a shared Firestore
/// database so every computer sees the same entries.
/// </summary>
/// <remarks>
/// Sync failures don't disturb local use — when unavailable the app falls back to the local copy.
///
/// How it works:
/// - The app builds its own users/{uid}/connectors/{id} path.
/// - Each connector lives in its own document keyed by its internal GUID, identical on every computer.
/// - Changed documents are pulled into the local library and local-only entries are uploaded,
///   so no manual "import" step is needed.
/// </remarks>
public class FirestoreSyncService
{
    public static FirestoreSyncService Instance { get; } = new();
    private static readonly object _logLock = new();

    private FirestoreDb? _db;
    private string? _userId;
    private bool _initialized;
    private readonly object _stateLock = new();
    private SyncState _state = new();
    private bool _isApplyingCloud;
    private int _syncNowRunning;
    private int _lastPullChanged;
    private int _lastPullDeleted;
    private List<string> _lastPullSkipped = new();
    private volatile bool _signaturesDirty;

    /// <summary>True while the startup sync is still connecting — lets other entry points wait for the cloud's
    /// merge redirects before touching connectors.</summary>
    public bool IsStarting { get; private set; } = true;
    public bool IsEnabled => _initialized;
    public bool IsApplyingCloud => _isApplyingCloud;

    /// <summary>Retired connector id → survivor id decided by a merge (mirror of the cloud's connectorMergeAliases).</summary>
    public IReadOnlyDictionary<Guid, Guid> MergeAliases
    {
        get { lock (_stateLock) return ConnectorMergeAliases.Decode(_state.aliases); }
    }

    private DocumentReference LibrarySettings =>
        _db!.Collection("users").Document(_userId!).Collection("librarySettings").Document("settings");

    private static string AppDataDir => AppStorage.Root;

    private static string ConfigPath => Path.Combine(AppDataDir, "firestore_sync.json");

    private static string StatePath => Path.Combine(AppDataDir, "firestore_sync_state.json");

    private static string LogPath => Path.Combine(AppDataDir, "firestore_sync.log");

    private static void Log(string message)
    {
        try
        {
            lock (_logLock)
            {
                try
                {
                    var info = new FileInfo(LogPath);
                    // Over 1,000,000 bytes the log becomes the single .old file, replacing any
                    // previous one, so at most about two logs' worth is kept.
                    if (info.Exists && info.Length > 1_000_000)
                        File.Move(LogPath, LogPath + ".old", overwrite: true);
                }
                catch { }
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.f} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }

    /// <summary>Reads the local sync config, connects to Firestore and runs the startup sync.</summary>

    public async Task InitializeAndSyncAsync(ConnectorLibraryService library)
    {
        try
        {
            if (!File.Exists(ConfigPath))
            {
                Log("No config — sync disabled");
                return;
            }
            var config = JsonConvert.DeserializeObject<SyncConfig>(File.ReadAllText(ConfigPath));
            // All three settings are required. Missing any of them disables sync rather than
            // failing later.
            if (config?.projectId == null || config.userId == null || config.credentialsPath == null)
            {
                Log("Incomplete config — sync disabled");
                return;
            }
            if (!File.Exists(config.credentialsPath))
            {
                // Stale-path backstop: locate the key by filename in the known locations,
                // repair the config, and carry on.
                string fileName = Path.GetFileName(config.credentialsPath);
                string[] fallbacks =
                {
                    Path.Combine(AppDataDir, fileName),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "IxdeLor", fileName),
                };
                string? found = fallbacks.FirstOrDefault(File.Exists);
                if (found == null)
                {
                    Log($"Credentials not found at {config.credentialsPath} (also tried {string.Join(", ", fallbacks)}) — sync disabled");
                    return;
                }
                Log($"Credentials path in config is stale ({config.credentialsPath}); using {found}");
                config.credentialsPath = found;
                try
                {
                    // A failed rewrite only means the fallback search runs again next start.
                    File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(config, Formatting.Indented));
                }
                catch (Exception e)
                {
                    Log($"Could not rewrite config: {e.Message}");
                }
            }

            // Keep the gRPC channel off HTTP/3.
            AppContext.SetSwitch("System.Net.SocketsHttpHandler.Http3Support", false);
            // Google's application-default credentials read this variable, so it must be set
            // before BuildAsync.
            Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", config.credentialsPath);

            _db = await new FirestoreDbBuilder
            {
                ProjectId = config.projectId
            }.BuildAsync();
            _userId = config.userId;

            // State is loaded before sync is marked enabled, so no push runs against an empty
            // state.
            LoadState();
            _initialized = true;

            await SyncConnectorsAsync(library);
            Log("Startup sync complete");
        }
        catch (Exception e)
        {
            Log($"Initialize failed: {e.Message}");
            // Clearing this turns every push, delete and merge into a no-op or refusal for the
            // rest of the session.
            _initialized = false;
        }
        finally
        {
            // Never leave save paths waiting on the cloud handshake, however it ended.
            IsStarting = false;
        }
    }

    /// <summary>Runs a two-way sync on demand (the Library tab's Sync Now button).
    /// Refused while the startup sync is still running so the two can't interleave.</summary>
    public async Task<(bool Success, string Error, int Pulled, int Removed, IReadOnlyList<string> Skipped)> SyncNowAsync(
        ConnectorLibraryService library)
    {
        IReadOnlyList<string> none = Array.Empty<string>();

        if (IsStarting)
        {
            return (false, "The library is still connecting to the cloud. Try again in a moment.", 0, 0, none);
        }
        if (!_initialized)
        {
            return (false, "Cloud sync is not running on this computer, so there is nothing to sync with.", 0, 0, none);
        }
        // Only one manual sync can run at a time. The flag is cleared in finally however the sync
        // ends.
        if (Interlocked.Exchange(ref _syncNowRunning, 1) == 1)
        {
            return (false, "A library sync is already running.", 0, 0, none);
        }

        try
        {
            _lastPullChanged = _lastPullDeleted = 0;
            Log("Manual sync requested");
            // The sync runs off the caller's thread. Its library work goes through
            // Dispatcher.Invoke.
            await Task.Run(() => SyncConnectorsAsync(library));
            Log("Manual sync complete");
            return (true, "", _lastPullChanged, _lastPullDeleted, _lastPullSkipped);
        }
        catch (Exception e)
        {
            Log($"Manual sync failed: {e.Message}");
            return (false, $"The library could not be synced: {e.Message}", 0, 0, none);
        }
        finally
        {
            Interlocked.Exchange(ref _syncNowRunning, 0);
        }
    }

    private CollectionReference Connectors =>
        _db!.Collection("users").Document(_userId!).Collection("connectors");

    /// <summary>Cheap watermark pull (one field per doc) plus a throttled backfill
    /// for anything the cloud doesn't have yet.</summary>

    private async Task SyncConnectorsAsync(ConnectorLibraryService library)
    {
        if (!_initialized) return;
        await RefreshMergeAliasesAsync();

        Log("Connected — scanning cloud collection");
        // Only updatedAt is fetched per document, keeping the scan cheap however large the records
        // are.
        var snapshot = await Connectors.Select("updatedAt").GetSnapshotAsync();
        var cloudStamps = new Dictionary<string, long>();
        foreach (var document in snapshot.Documents)
        {
            long stamp = 0;
            try
            {
                if (document.TryGetValue("updatedAt", out Timestamp ts)) stamp = CloudTicks(ts);
            }
            catch { }
            cloudStamps[document.Id] = stamp;
        }

        // Pull only documents that are new or changed since we last saw them.
        List<string> changed;
        List<string> deletedInCloud;
        lock (_stateLock)
        {
            // A document is pulled when we have never seen it or its stamp differs from the one
            // recorded. A document with no readable updatedAt has stamp 0, so it is pulled once
            // and then matches.
            changed = cloudStamps.Where(kv => !_state.pulled.TryGetValue(kv.Key, out long seen) || seen != kv.Value)
                .Select(kv => kv.Key).ToList();
            // Ids we once pulled or pushed that are absent from the cloud now were deleted
            // elsewhere. Only ids recorded in pulled can be detected this way.
            deletedInCloud = _state.pulled.Keys.Where(id => !cloudStamps.ContainsKey(id)).ToList();
        }

        var fetched = new List<(string docId, long stamp, Connector connector)>();
        var skipped = new List<string>();
        foreach (var docId in changed)
        {
            try
            {
                var document = await Connectors.Document(docId).GetSnapshotAsync();
                // A document deleted between the scan and this read is neither applied nor
                // recorded.
                if (!document.Exists) continue;
                var dto = document.ConvertTo<CloudConnector>();
                fetched.Add((docId, cloudStamps[docId], dto.ToConnector()));
            }
            catch (Exception e)
            {
                Log($"Skipping doc {docId}: {e.Message}");
                // Skipped documents are not recorded in pulled, so the next sync tries them again.
                skipped.Add(docId);
            }
        }

        // Name unreadable records by part number where a local copy can tell us what they were —
        // a bare document id tells the operator nothing.
        if (skipped.Count > 0 && System.Windows.Application.Current is { } app)
        {
            // The library's collection is read on the UI thread, as everywhere else in this class.
            skipped = app.Dispatcher.Invoke(() => skipped.Select(docId =>
            {
                if (Guid.TryParse(docId, out var guid))
                {
                    var known = library.Connectors.FirstOrDefault(c => c.Id == guid);
                    if (known != null && !string.IsNullOrWhiteSpace(known.PartNumber))
                        return known.PartNumber;
                }
                return docId;
            }).ToList());
        }
        _lastPullSkipped = skipped;

        if (fetched.Count > 0 || deletedInCloud.Count > 0)
        {
            // While this is set, QueuePushConnectors drops requests, so the save requested below
            // does not upload the records just pulled.
            _isApplyingCloud = true;
            try
            {
                if (System.Windows.Application.Current == null) return;
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var index = new Dictionary<Guid, int>();
                    // Maps id to list position. New entries are added to the index too, so a later
                    // record with the same id replaces the entry instead of adding a second one.
                    for (int i = 0; i < library.Connectors.Count; i++) index[library.Connectors[i].Id] = i;

                    foreach (var (docId, stamp, connector) in fetched)
                    {
                        if (index.TryGetValue(connector.Id, out int at))
                        {
                            // Fields the cloud document doesn't carry mustn't reset to defaults.
                            PreserveLocalOnlyFields(connector, library.Connectors[at]);
                            // Replacing in place keeps the entry at its position in the list.
                            library.Connectors[at] = connector;
                        }
                        else
                        {
                            index[connector.Id] = library.Connectors.Count;
                            library.Connectors.Add(connector);
                        }
                    }

                    foreach (var docId in deletedInCloud)
                    {
                        if (Guid.TryParse(docId, out var guid))
                        {
                            var existing = library.Connectors.FirstOrDefault(c => c.Id == guid);
                            if (existing != null) library.Connectors.Remove(existing);
                        }
                    }

                    library.RequestSave();
                });
            }
            finally
            {
                _isApplyingCloud = false;
            }
        }

        // Redirects last: any entry a merge removed is dropped now, so later stages can't re-push it.
        var aliases = MergeAliases;
        if (aliases.Count > 0 && System.Windows.Application.Current != null)
        {
            _isApplyingCloud = true;
            try
            {
                int removed = System.Windows.Application.Current.Dispatcher.Invoke(
                    () => library.ApplyConnectorMergeAliases(aliases));
                if (removed > 0) Log($"Merge redirects: removed {removed} retired connector(s)");
            }
            finally
            {
                _isApplyingCloud = false;
            }
        }

        lock (_stateLock)
        {
            foreach (var (docId, stamp, _) in fetched) _state.pulled[docId] = stamp;
            foreach (var docId in deletedInCloud)
            {
                _state.pulled.Remove(docId);
                _state.pushed.Remove(docId);
                _state.signatures.Remove(docId);
            }
        }
        SaveState();
        _lastPullChanged = fetched.Count;
        _lastPullDeleted = deletedInCloud.Count;
        Log($"Pull: {fetched.Count} new/changed, {deletedInCloud.Count} deleted, {cloudStamps.Count} total in cloud");

        if (System.Windows.Application.Current == null) return;
        // Cloud document ids are upper-case GUID strings, so local ids are compared in that form.
        // Retired ids are left out so a merged-away entry is never uploaded again.
        var localOnly = System.Windows.Application.Current.Dispatcher.Invoke(() =>
            library.Connectors.Where(c => !cloudStamps.ContainsKey(c.Id.ToString().ToUpperInvariant())
                && !aliases.ContainsKey(c.Id)).ToList());
        if (localOnly.Count == 0) return;

        Log($"Backfill: {localOnly.Count} local-only connectors to upload");
        int done = 0;
        // At most four uploads are in flight at once.
        var throttle = new SemaphoreSlim(4);
        await Task.WhenAll(localOnly.Select(async connector =>
        {
            await throttle.WaitAsync();
            try
            {
                await PushConnectorAsync(connector);
            }
            catch (Exception e)
            {
                Log($"Push {connector.PartNumber} failed: {e.Message}");
            }
            finally
            {
                throttle.Release();
                int n = Interlocked.Increment(ref done);
                // State is saved every 100 connectors so an interrupted backfill keeps most of its
                // progress.
                if (n % 100 == 0)
                {
                    SaveState();
                    Log($"Backfill {n}/{localOnly.Count}");
                }
            }
        }));
        SaveState();
        Log($"Backfill complete: {done}/{localOnly.Count}");
    }

    /// <summary>Fire-and-forget upload after a save. Keeps the signature memory in the state file
    /// in step with what the hash path already proved identical, so this walk stays cheap.</summary>
    public void QueuePushConnectors(IEnumerable<Connector> connectors)
    {
        // The list is copied now, so later changes to the caller's sequence don't affect the
        // background walk.
        if (!_initialized || _isApplyingCloud) return;
        var snapshot = connectors.ToList();
        _ = Task.Run(async () =>
        {
            bool any = false;
            foreach (var connector in snapshot)
            {
                try
                {
                    any |= await PushConnectorAsync(connector);
                }
                catch (Exception e)
                {
                    Log($"Push {connector.PartNumber} failed: {e.Message}");
                }
            }
            // The state file is written only when something was uploaded or a signature was newly
            // recorded.
            if (any || _signaturesDirty)
            {
                _signaturesDirty = false;
                SaveState();
            }
        });
    }

    /// <summary>Uploads a connector only if it differs from what we last uploaded.
    /// Returns whether an upload actually went to the cloud.</summary>
    public async Task<bool> PushConnectorAsync(Connector connector)
    {
        if (!_initialized) return false;
        // A retired id must never create a document — that would resurrect the deleted duplicate.
        lock (_stateLock) { if (_state.aliases.ContainsKey(connector.Id.ToString().ToUpperInvariant())) return false; }

        var docId = connector.Id.ToString().ToUpperInvariant();
        // Cheap pre-check: when no image is inline and the content and every image ref are unchanged,
        // the JSON hash below cannot tell us anything new — skip re-serializing and hashing the images.
        var signature = Signature(connector);
        if (signature != null)
        {
            lock (_stateLock)
                if (_state.signatures.TryGetValue(docId, out string? old) && old == signature) return false;
        }

        var dto = CloudConnector.From(connector);
        // Every image a connector refers to must exist locally before it goes up;
        // otherwise it would render blank on every other computer, so keep it local only.
        foreach (ConnectorViewType type in Enum.GetValues<ConnectorViewType>())
        {
            if (connector.GetImageRef(type) == null) continue;
            var bytes = connector.GetViewImageData(type);
            if (bytes == null || bytes.Length <= 0)
            {
                Log($"{connector.PartNumber}: a library image file is missing on this computer — not uploaded");
                return false;
            }
        }

        int totalSize = (dto.imageData?.Length ?? 0) + (dto.frontImageData?.Length ?? 0)
            + (dto.sideImageData?.Length ?? 0) + (dto.isometricImageData?.Length ?? 0);

        // Firestore caps a document at 1 MiB. 900,000 bytes of image data leaves room for the
        // other fields. Example: four images of 250,000 bytes total 1,000,000, so the record stays
        // local.
        if (totalSize > 900_000)
        {
            Log($"{connector.PartNumber}: images ~{totalSize / 1024}KB exceed the document limit — kept local only");
            RememberSignature(docId, signature); // the local copy is authoritative; don't re-evaluate
            return false;
        }

        // createdAt and updatedAt are left out of the hash, so a save that only moves the
        // timestamps is not uploaded.
        var hash = Hash(dto);
        lock (_stateLock)
            if (_state.pushed.TryGetValue(docId, out string? old) && old == hash)
            {
                // Content matches what the cloud already has:
                // remember the signature so the cheap path covers it from now on.
                if (signature != null
                    && (!_state.signatures.TryGetValue(docId, out string? known) || known != signature))
                {
                    _state.signatures[docId] = signature;
                    _signaturesDirty = true;
                }
                return false;
            }

        await Connectors.Document(docId).SetAsync(dto);

        lock (_stateLock)
        {
            _state.pushed[docId] = hash;
            // Recording the stamp we just wrote, truncated the same way the scan truncates, makes
            // the next scan see this document as unchanged, so our own upload is not pulled
            // straight back.
            _state.pulled[docId] = CloudTicks(dto.updatedAt);
            if (signature != null) _state.signatures[docId] = signature;
            else _state.signatures.Remove(docId);
        }
        return true;
    }

    /// <summary>Records the signature without touching the cloud, so the cheap path skips this connector next time.</summary>
    private void RememberSignature(string docId, string? signature)
    {
        if (signature == null) return;
        lock (_stateLock)
        {
            if (_state.signatures.TryGetValue(docId, out string? old) && old == signature) return;
            _state.signatures[docId] = signature;
            _signaturesDirty = true;
        }
    }

    /// <summary>Hash of the upload without metadata plus every view's image ref,
    /// or null when an image still lives inline and needs the JSON hash path.</summary>
    private static string? Signature(Connector connector)
    {
        var sb = new StringBuilder(Hash(CloudConnector.From(connector, writeMetadata: false)));
        foreach (ConnectorViewType type in Enum.GetValues<ConnectorViewType>())
        {
            // Any inline image makes the signature unusable, so the whole connector goes through
            // the JSON hash path.
            if (connector.HasInlineImage(type)) return null;
            // The result reads hash|ref|ref|..., one segment per view type, with "-" where a view
            // has no image ref.
            sb.Append('|').Append(connector.GetImageRef(type) ?? "-");
        }
        return sb.ToString();
    }

    /// <summary>Removes a connector from the cloud (library record only, by its GUID).</summary>
    public async Task DeleteConnectorAsync(Guid id)
    {
        if (!_initialized) return;
        var docId = id.ToString().ToUpperInvariant();
        // The cloud delete runs first. If it throws, the local state still describes the document.
        await Connectors.Document(docId).DeleteAsync();
        lock (_stateLock)
        {
            _state.signatures.Remove(docId);
            _state.pushed.Remove(docId);
            _state.pulled.Remove(docId);
        }
        SaveState();
    }

    /// <summary>Re-reads connectorMergeAliases from the cloud.</summary>
    private async Task RefreshMergeAliasesAsync()
    {
        try
        {
            var snapshot = await LibrarySettings.GetSnapshotAsync();
            var aliases = snapshot.Exists
                && snapshot.TryGetValue(ConnectorMergeAliases.FieldName, out Dictionary<string, object>? raw)
                ? ConnectorMergeAliases.Decode(raw) : new Dictionary<Guid, Guid>();
            // The cloud's alias set replaces ours wholesale. If the read fails, the previously
            // saved aliases stay in force.
            lock (_stateLock) _state.aliases = ConnectorMergeAliases.Encode(aliases);
            SaveState();
            if (aliases.Count > 0) Log($"Merge redirects: {aliases.Count} retired id(s) known");
        }
        catch (Exception e)
        {
            Log($"Could not read merge redirects: {e.Message}");
        }
    }

    /// <summary>True when the record holds local edits its cloud document doesn't — a merge committed then
    /// could be overwritten by that document the moment one computer saves again.</summary>
    public bool HasUnsyncedEdits(Connector connector)
    {
        if (!_initialized) return false;
        var docId = connector.Id.ToString().ToUpperInvariant();
        lock (_stateLock)
            return _state.pushed.TryGetValue(docId, out string? pushed)
                && pushed != Hash(CloudConnector.From(connector));
    }

    /// <summary>Commits one planned merge in a single transaction: replaces the keeper with the merged
    /// record, deletes the removed records, and adds redirects + favourite-id remapping — all or nothing.</summary>
    public async Task<Dictionary<Guid, Guid>> CommitMergeAsync(ConnectorMergePlan plan,
        IEnumerable<Guid> localFavoriteIds)
    {
        if (!_initialized || _db == null)
            throw new ConnectorMergeException("Cloud sync is not connected. Nothing was merged.");
        foreach (var original in plan.Originals)
        {
            if (HasUnsyncedEdits(original))
                throw new ConnectorMergeException(
                    "These entries still have unsynced edits. Wait for them to upload (save the library), then retry.");
        }

        var merged = plan.Merged;
        // Set before building the DTO so the uploaded updatedAt is the merge time.
        merged.UpdatedAt = DateTime.Now;
        var dto = CloudConnector.From(merged);
        int totalSize = (dto.imageData?.Length ?? 0) + (dto.frontImageData?.Length ?? 0)
            + (dto.sideImageData?.Length ?? 0) + (dto.isometricImageData?.Length ?? 0);
        if (totalSize > 900_000)
            throw new ConnectorMergeException(
                "The combined artwork is too large for one cloud record. Choose smaller artwork before merging. Nothing was removed.");

        var favorites = localFavoriteIds.ToHashSet();
        Dictionary<string, long> pulledSnapshot;
        // Copied out of the lock because Firestore may run the transaction callback more than
        // once. Every attempt then compares against the same stamps we held when the merge was
        // reviewed.
        lock (_stateLock) pulledSnapshot = new Dictionary<string, long>(_state.pulled);
        string keeperDocId = plan.KeeperId.ToString().ToUpperInvariant();

        var committedAliases = await _db.RunTransactionAsync(async tx =>
        {
            // Firestore transactions need every read before any write, so the settings document
            // and each original are read before the Set and Delete calls below.
            var settingsDoc = await tx.GetSnapshotAsync(LibrarySettings);
            var cloudAliases = settingsDoc.Exists
                && settingsDoc.TryGetValue(ConnectorMergeAliases.FieldName, out Dictionary<string, object>? raw)
                ? ConnectorMergeAliases.Decode(raw) : new Dictionary<Guid, Guid>();
            var cloudFavorites = settingsDoc.Exists
                && settingsDoc.TryGetValue("favoriteConnectorIds", out List<string>? fav)
                ? fav.Select(s => Guid.TryParse(s, out var g) ? g : Guid.Empty).Where(g => g != Guid.Empty).ToHashSet()
                : new HashSet<Guid>();

            foreach (var original in plan.Originals)
            {
                if (cloudAliases.ContainsKey(original.Id))
                    throw new ConnectorMergeException(
                        "An entry has already been merged on another device. Restart the app to refresh the library, then review again.");
                string docId = original.Id.ToString().ToUpperInvariant();
                var doc = await tx.GetSnapshotAsync(Connectors.Document(docId));
                if (!doc.Exists)
                    throw new ConnectorMergeException(
                        "An entry no longer exists in the cloud. Restart the app to refresh the library, then review again.");
                long stamp = 0;
                try
                {
                    if (doc.TryGetValue("updatedAt", out Timestamp ts)) stamp = CloudTicks(ts);
                }
                catch { }
                // If the cloud stamp differs from the one we last pulled, or we never pulled the
                // entry, someone changed it after the review. Merging would then discard their
                // edit.
                if (!pulledSnapshot.TryGetValue(docId, out long knownStamp) || knownStamp != stamp)
                    throw new ConnectorMergeException(
                        "The cloud has a different version of an entry. Restart the app to refresh the library, then review again. Nothing was merged.");
            }

            // Every removed id redirects straight to the keeper.
            foreach (var removedId in plan.RemovedIds) cloudAliases[removedId] = plan.KeeperId;

            // Favourites from the cloud and this computer are combined and redirected to
            // survivors. Ids that resolve to null are dropped, and Distinct collapses duplicates,
            // e.g. {A, K} with A→K becomes {K}.
            var remappedFavorites = cloudFavorites.Union(favorites)
                .Select(id => ConnectorMergeAliases.Resolve(id, cloudAliases))
                .Where(id => id.HasValue).Select(id => id!.Value).Distinct()
                .Select(id => id.ToString().ToUpperInvariant()).ToList();

            tx.Set(Connectors.Document(keeperDocId), dto);
            foreach (var removedId in plan.RemovedIds)
                tx.Delete(Connectors.Document(removedId.ToString().ToUpperInvariant()));
            // MergeAll leaves any other fields in the settings document untouched.
            tx.Set(LibrarySettings, new Dictionary<string, object>
            {
                [ConnectorMergeAliases.FieldName] = ConnectorMergeAliases.Encode(cloudAliases),
                ["favoriteConnectorIds"] = remappedFavorites
            }, SetOptions.MergeAll);
            return cloudAliases;
        });

        // Recording the keeper's hash and new stamp stops the next save from re-uploading it and
        // the next scan from pulling it back. Removed ids are forgotten entirely.
        lock (_stateLock)
        {
            // Signatures are dropped so the next push of the keeper goes through the full hash
            // path instead of the cheap check.
            _state.signatures.Remove(keeperDocId);
            foreach (var removed in plan.RemovedIds) _state.signatures.Remove(removed.ToString().ToUpperInvariant());
            _state.pushed[keeperDocId] = Hash(dto);
            _state.pulled[keeperDocId] = CloudTicks(dto.updatedAt);
            foreach (var removed in plan.RemovedIds)
            {
                string docId = removed.ToString().ToUpperInvariant();
                _state.pushed.Remove(docId);
                _state.pulled.Remove(docId);
            }
            _state.aliases = ConnectorMergeAliases.Encode(committedAliases);
        }
        SaveState();
        Log($"Merged {plan.Originals.Count} entries of {merged.PartNumber} into {keeperDocId}");
        return committedAliases;
    }

    // --- state ---

    private void LoadState()
    {
        try
        {
            if (File.Exists(StatePath))
            {
                var loaded = JsonConvert.DeserializeObject<SyncState>(File.ReadAllText(StatePath));
                // A file that deserializes to null keeps the fresh default state.
                if (loaded != null) _state = loaded;
            }
        }
        catch (Exception e)
        {
            Log($"Failed to load sync state ({e.Message}) — starting fresh");
            _state = new SyncState();
        }
    }

    private void SaveState()
    {
        try
        {
            string json;
            lock (_stateLock) json = JsonConvert.SerializeObject(_state);
            File.WriteAllText(StatePath, json);
        }
        catch (Exception e)
        {
            Log($"Failed to save sync state: {e.Message}");
        }
    }

    // --- helpers ---

    private class SyncConfig
    {
        public string? projectId { get; set; }
        public string? userId { get; set; }
        public string? credentialsPath { get; set; }
    }

    private class SyncState
    {
        public Dictionary<string, long> pulled { get; set; } = new();          // docId -> cloud updatedAt ticks
        public Dictionary<string, string> pushed { get; set; } = new();        // docId -> hash of what we uploaded
        public Dictionary<string, string> signatures { get; set; } = new();    // docId -> cheap image-ref signature
        public Dictionary<string, string> aliases { get; set; } = new();       // retired id -> survivor id
    }

    private static readonly string[] LateFields =
    {
        "originDefaultX", "originDefaultY", "originFrontX", "originFrontY",
        "originSideX", "originSideY", "originIsometricX", "originIsometricY",
        "usePinDiagramOnSchematic"
    };

    private static string Hash(CloudConnector dto)
    {
        var json = JObject.FromObject(dto);
        json.Remove("createdAt");
        json.Remove("updatedAt");
        // Fields added in later releases are left out of the hash while they are null —
        // otherwise their mere appearance in the model would rehash as a change and
        // write the same document back to the cloud.
        foreach (var field in LateFields)
            if (json[field]?.Type == JTokenType.Null) json.Remove(field);
        if (json["pinConfiguration"] is JArray configuration)
            foreach (var pin in configuration.OfType<JObject>())
                if (pin["imagePositions"]?.Type == JTokenType.Null) pin.Remove("imagePositions");
        var normalized = json.ToString(Formatting.None);
        // Upper-case hex SHA-256 of the compact JSON. The same model yields the same property
        // order, so equal content hashes equally.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }

    internal static long CloudTicks(Timestamp ts)
    {
        // Firestore stores microsecond-precision timestamps, .NET ticks are 100ns — truncate
        // so a pull→push round trip compares equal.
        long ticks = ts.ToDateTime().Ticks;
        // Example: 638000000000004567 ticks becomes 638000000000004560, dropping the
        // sub-microsecond 7.
        return ticks - (ticks % 10);
    }

    /// <summary>
    /// Some fields may be missing from a cloud document — the WireEntrySide* options, the face-view flag,
    /// the origins, operating temperature, row configurations and dimensions. The shared CloudConnector
    /// model then hands us null, and accepting that would wipe a local value, so the local value is kept.
    /// CreatedAt always comes from the local copy.
    /// </summary>
    public static void PreserveLocalOnlyFields(Connector incoming, Connector local)
    {
        incoming.WireEntrySide ??= local.WireEntrySide;
        incoming.WireEntrySideFront ??= local.WireEntrySideFront;
        incoming.WireEntrySideSide ??= local.WireEntrySideSide;
        incoming.WireEntrySideIsometric ??= local.WireEntrySideIsometric;
        incoming.FrontIsFaceView ??= local.FrontIsFaceView;
        incoming.OriginDefault ??= local.OriginDefault;
        incoming.OriginFront ??= local.OriginFront;
        incoming.OriginSide ??= local.OriginSide;
        incoming.OriginIsometric ??= local.OriginIsometric;
        incoming.OperatingTemp ??= local.OperatingTemp;
        incoming.RowConfigurations ??= local.RowConfigurations;
        incoming.Dimensions ??= local.Dimensions;
        // The local creation date is authoritative — never replace it with the cloud's.
        incoming.CreatedAt = local.CreatedAt;
        // An older device's model doesn't carry this flag, so a save from it must not switch it back off.
        incoming.UsePinDiagramOnSchematic |= local.UsePinDiagramOnSchematic;
        if (incoming.PinConfiguration != null && local.PinConfiguration != null)
            foreach (var pin in incoming.PinConfiguration)
                if (pin.ImagePositions == null || pin.ImagePositions.Count <= 0)
                {
                    var localPin = local.PinConfiguration.FirstOrDefault(p => p.Id == pin.Id);
                    if (localPin?.ImagePositions is { Count: > 0 } saved)
                        pin.ImagePositions = new Dictionary<string, Point2D>(saved);
                }
    }
}
