/*
 * Checks a JSON release manifest for versions newer than the running assembly and filters them by
 * the cached license's update entitlement. It can download an installer and check its SHA-256, and
 * keeps a small JSON state file with the last check time and a skipped version. UpdateConfig
 * supplies the manifest address. The singleton's constructor starts the local feed when the
 * manifest address points at it. CheckAsync records a successful check in the state file, and
 * ShouldCheckAtStartup compares that time against the configured interval.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxdeLor.Services.Licensing;
namespace IxdeLor.Services.Updates;

public static class UpdateConfig
{
    /// <summary>
    /// The manifest's address is a setting: the IXDELOR_UPDATE_FEED environment variable. Unset,
    /// it is the feed this machine serves (the stand-in in stubs/), from the UpdateFeed folder.
    /// </summary>
    public const string LocalFeed = "http://localhost:47615/";
    public static string LocalFeedFolder => Path.Combine(AppStorage.Root, "UpdateFeed");
    /// <summary>
    /// Any non-empty environment value wins as given. Otherwise the address is LocalFeed plus
    /// "updates/" plus the manifest name.
    /// </summary>
    public static string ManifestUrl => Environment.GetEnvironmentVariable("IXDELOR_UPDATE_FEED") is { Length: > 0 } url
        ? url : LocalFeed + "updates/" + IxdeLor.Stubs.UpdateFeedStandIn.ManifestName;
    public const string PurchaseUrl = "https://store.example/pricing.html";
    public const string RenewUrl = "https://store.example/pricing.html#renew";
    /// <summary>
    /// With 0, ShouldCheckAtStartup is true whenever configured and the recorded check time is not
    /// in the future.
    /// </summary>
    public const int StartupCheckIntervalHours = 0;
    /// <summary>
    /// Only an address beginning with "SET-" counts as unconfigured, and the same rule applies to
    /// the two store URLs below.
    /// </summary>
    public static bool IsConfigured => !ManifestUrl.StartsWith("SET-");
    public static bool HasPurchaseUrl => !PurchaseUrl.StartsWith("SET-");
    public static bool HasRenewUrl => !RenewUrl.StartsWith("SET-");
}

public sealed class ReleaseInfo
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public DateTime Released { get; set; }
    public long SizeBytes { get; set; }
    public string? Sha256 { get; set; }
    public string? Notes { get; set; }
    public string? NotesUrl { get; set; }
    public bool Mandatory { get; set; }

    /// <summary>
    /// Null when System.Version cannot parse the string. For example "1.2.3" parses but
    /// "1.2.3-beta" does not, and CheckAsync ignores such releases.
    /// </summary>
    public Version? SemVer => System.Version.TryParse(Version, out var v) ? v : null;
    /// <summary>
    /// Example: 52,428,800 bytes gives "50 MB". A zero or negative size gives an empty string.
    /// </summary>
    public string SizeDisplay => SizeBytes <= 0 ? "" : $"{SizeBytes / 1024.0 / 1024.0:F0} MB";
}

public sealed class UpdateCheckResult
{
    public UpdateStatus Status { get; init; }
    public ReleaseInfo? Available { get; init; }         // when UpdateAvailable
    public ReleaseInfo? BeyondEntitlement { get; init; }  // newer release the user can't have
    public string? Error { get; init; }                   // when CheckFailed
}

public sealed class UpdateService
{
    public static UpdateService Instance => _instance.Value;
    /// <summary>
    /// Lazy defers construction, and the constructor's feed start, until the first Instance access,
    /// and builds it only once across threads.
    /// </summary>
    private static readonly Lazy<UpdateService> _instance = new(() => new UpdateService());

    /// <summary>
    /// Shared by manifest fetches and installer downloads, with a 20-second timeout.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string _statePath = Path.Combine(AppStorage.Root, "update_state.json");

    private UpdateService()
    {
        // Compared case-insensitively, so the local feed starts only when the manifest address
        // begins with LocalFeed, which includes the case where the environment variable is unset.
        if (UpdateConfig.ManifestUrl.StartsWith(UpdateConfig.LocalFeed, StringComparison.OrdinalIgnoreCase))
            IxdeLor.Stubs.UpdateFeedStandIn.Start(UpdateConfig.LocalFeed, UpdateConfig.LocalFeedFolder);
    }

    public static Version CurrentVersion =>
        typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);

    public static string CurrentVersionDisplay
    {
        get { var v = CurrentVersion; return $"{v.Major}.{v.Minor}.{v.Build}"; }
    }

    /// <summary>Fetch the release manifest and decide. Never throws — failures come
    /// back as CheckFailed so a flaky network can never break the app.</summary>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        // Returns before any network access.
        if (!UpdateConfig.IsConfigured) return new UpdateCheckResult { Status = UpdateStatus.NotConfigured };

        List<ReleaseInfo> manifest;
        try
        {
            // Any exception here, including cancellation or malformed JSON from ParseManifest,
            // becomes CheckFailed, and the last check time is left unchanged.
            var json = await _http.GetStringAsync(UpdateConfig.ManifestUrl, ct);
            manifest = ParseManifest(json);
        }
        catch (Exception ex)
        {
            LogService.Warn("Update", "Check failed: " + ex.Message);
            return new UpdateCheckResult { Status = UpdateStatus.CheckFailed, Error = ex.Message };
        }
        // Recorded only after a successful fetch and parse, so an up-to-date result also counts as
        // a check.
        TouchLastChecked();
        var current = CurrentVersion;
        // Sorted newest first, so index 0 is the newest release above the current version.
        var newer = manifest.Where(r => r.SemVer != null && r.SemVer > current).OrderByDescending(r => r.SemVer).ToList();
        if (newer.Count == 0) return new UpdateCheckResult { Status = UpdateStatus.UpToDate };
        // Where keeps the descending order, so entitled[0] is the newest release the license
        // allows. IsEntitledTo rereads the license file for each release.
        var entitled = newer.Where(IsEntitledTo).ToList();
        // Example: current 1.0, with 1.1 entitled and 1.2 released after UpdatesUntil. Available
        // is 1.1 and BeyondEntitlement is 1.2.
        if (entitled.Count > 0)
            return new UpdateCheckResult
            {
                Status = UpdateStatus.UpdateAvailable,
                Available = entitled[0],
                BeyondEntitlement = newer[0].SemVer > entitled[0].SemVer ? newer[0] : null
            };
        // Reached only when every newer release lies outside the entitlement.
        return new UpdateCheckResult { Status = UpdateStatus.BlockedByEntitlement, BeyondEntitlement = newer[0] };
    }

    private static bool IsEntitledTo(ReleaseInfo release)
    {
        var license = LegacyUpdateLicense.Read();
        // With no readable license, every release counts as entitled.
        return license == null || IsReleaseEntitled(release.Released, license.LifetimeUpdates, license.Status, license.UpdatesUntil);
    }
    public static bool IsReleaseEntitled(DateTime releasedUtc, bool lifetimeUpdates, string? licenseStatus, DateTime? updatesUntil)
    {
        // Lifetime updates or a "trial" status (any case) allow every release.
        if (lifetimeUpdates || string.Equals(licenseStatus, "trial", StringComparison.OrdinalIgnoreCase)) return true;
        // A null UpdatesUntil allows everything. Otherwise both dates are compared in UTC, so a
        // release one day after UpdatesUntil is refused.
        return updatesUntil == null || releasedUtc.ToUniversalTime() <= updatesUntil.Value.ToUniversalTime();
    }

    /// <summary>Parse the manifest. Lenient: entries without version+url are skipped.</summary>
    public static List<ReleaseInfo> ParseManifest(string json)
    {
        var result = new List<ReleaseInfo>();
        using var doc = JsonDocument.Parse(json);
        // A missing "releases" property yields an empty list, which CheckAsync reports as up to
        // date.
        if (!doc.RootElement.TryGetProperty("releases", out var releases)) return result;

        foreach (var r in releases.EnumerateArray())
        {
            // Missing or non-string values become "", so a numeric "version": 2 makes the entry
            // invalid and it is skipped.
            string Str(string name) =>
                r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

            var info = new ReleaseInfo
            {
                Version = Str("version"),
                Url = Str("url"),
                Sha256 = Str("sha256") is { Length: > 0 } h ? h : null,
                Notes = Str("notes") is { Length: > 0 } n ? n : null,
                NotesUrl = Str("notesUrl") is { Length: > 0 } nu ? nu : null,
                Mandatory = r.TryGetProperty("mandatory", out var m) && m.ValueKind == JsonValueKind.True,
                SizeBytes = r.TryGetProperty("sizeBytes", out var s) && s.TryGetInt64(out var sz) ? sz : 0
            };
            // Parsed with the current culture and converted to UTC. When it is missing or
            // unparseable, Released stays DateTime.MinValue, which passes any UpdatesUntil
            // comparison.
            if (r.TryGetProperty("released", out var rel) &&
                DateTime.TryParse(rel.GetString(), out var d))
                info.Released = d.ToUniversalTime();

            // Entries missing either field are dropped only after all fields are read.
            if (!string.IsNullOrEmpty(info.Version) && !string.IsNullOrEmpty(info.Url))
                result.Add(info);
        }
        return result;
    }

    /// <summary>Download a release installer, streaming to disk with progress,
    /// then verify its SHA256 when the manifest provided one. Returns the local
    /// path, or null on failure/cancel.</summary>
    public async Task<string?> DownloadAsync(ReleaseInfo release, IProgress<double>? progress = null,
                                             CancellationToken ct = default)
    {
        try
        {
            var dir = Path.Combine(AppStorage.Root, "Updates");
            Directory.CreateDirectory(dir);
            // Takes the last segment of the URL path, so a path ending /dl/App.msix gives
            // App.msix. A path ending in "/" gives an empty name and uses the fallback. A relative
            // URL throws, and the catch returns null.
            var fileName = Path.GetFileName(new Uri(release.Url).LocalPath);
            if (string.IsNullOrWhiteSpace(fileName)) fileName = "IxdeLor_" + release.Version + ".msix";
            var target = Path.Combine(dir, fileName);

            using (var resp = await _http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                // Content-Length is preferred, then the manifest size. When neither is positive,
                // no progress is reported.
                var total = resp.Content.Headers.ContentLength ?? release.SizeBytes;
                await using var src = await resp.Content.ReadAsStreamAsync(ct);
                // File.Create overwrites an earlier download of the same name.
                await using var dst = File.Create(target);
                var buffer = new byte[81920];
                long read = 0; int n;
                while ((n = await src.ReadAsync(buffer, ct)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                    read += n;
                    if (total > 0) progress?.Report((double)read / total);
                }
            }
            // Runs after the using block has closed the file. The hash is checked only when the
            // manifest gave one, ignoring dashes and case.
            if (!string.IsNullOrEmpty(release.Sha256) && !VerifyHash(target, release.Sha256))
            {
                LogService.Error("Update", "Hash mismatch on " + fileName + " — download discarded");
                try { File.Delete(target); } catch { }
                return null;
            }
            // Deletes every other file in Updates, so only the latest download stays. Delete
            // failures are ignored.
            PruneOldDownloads(dir, keep: target);
            LogService.Info("Update", "Downloaded " + release.Version + " to " + target);
            return target;
        }
        catch (Exception ex)
        {
            // Cancellation also ends here with null, and a partly written file may remain until
            // the next successful download prunes it.
            LogService.Error("Update", "Download failed", ex);
            return null;
        }
    }

    /// <summary>Silent arguments for the Windows installer package. MSIX installation does not
    /// accept EXE-style silent switches.</summary>
    public static string InstallerArguments(string packagePath)
    {
        // Any extension other than .exe, such as .msix, gets no arguments.
        if (!Path.GetExtension(packagePath).Equals(".exe", StringComparison.OrdinalIgnoreCase))
            return "";
        return "/SILENT /CLOSEAPPLICATIONS /NORESTART /SP- /RELAUNCH=1";
    }

    private static bool VerifyHash(string path, string expectedHex)
    {
        try
        {
            using var sha = SHA256.Create();
            using var stream = File.OpenRead(path);
            var actual = Convert.ToHexString(sha.ComputeHash(stream));
            return string.Equals(actual, expectedHex.Replace("-", ""), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static void PruneOldDownloads(string dir, string keep)
    {
        try
        {
            foreach (var f in Directory.GetFiles(dir))
                if (!string.Equals(f, keep, StringComparison.OrdinalIgnoreCase))
                    try { File.Delete(f); } catch { }
        }
        catch { }
    }

    // ----- update state (last check, skipped version) -----

    private sealed class UpdateState
    {
        public DateTime LastCheckedUtc { get; set; }
        public string? SkippedVersion { get; set; }
    }

    /// <summary>
    /// A missing, unreadable or unparseable file gives a default state with LastCheckedUtc at
    /// MinValue, so a startup check is due.
    /// </summary>
    private UpdateState ReadState()
    {
        try
        {
            if (File.Exists(_statePath))
                return JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(_statePath)) ?? new UpdateState();
        }
        catch { }
        return new UpdateState();
    }

    private void WriteState(UpdateState state)
    {
        // Write errors are swallowed, so the state is best-effort.
        try { AtomicFile.WriteAllText(_statePath, JsonSerializer.Serialize(state)); } catch { }
    }

    private void TouchLastChecked()
    {
        // Read-modify-write keeps the SkippedVersion while updating the time; SkipVersion likewise
        // keeps the time.
        var state = ReadState(); state.LastCheckedUtc = DateTime.UtcNow; WriteState(state);
    }

    public void SkipVersion(string version)
    {
        var state = ReadState(); state.SkippedVersion = version; WriteState(state);
    }

    /// <summary>
    /// Compared as exact strings ignoring case, so "1.2" and "1.2.0" are different versions.
    /// </summary>
    public bool IsSkipped(string version) =>
        string.Equals(ReadState().SkippedVersion, version, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when a startup auto-check should run now.</summary>
    public bool ShouldCheckAtStartup() =>
        UpdateConfig.IsConfigured &&
        (DateTime.UtcNow - ReadState().LastCheckedUtc).TotalHours >= UpdateConfig.StartupCheckIntervalHours;
}
