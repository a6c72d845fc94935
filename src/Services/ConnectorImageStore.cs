/*
 * Stores connector photos as files named by the SHA-256 hex of their bytes, with a byte-budgeted
 * most-recently-used memory cache in front. Put writes the file through a temporary name and then
 * caches the bytes. Get answers from the cache, or reads the file and caches it.
 * RemoveUnreferenced deletes old files not in a given set and drops them from the cache. The cache
 * dictionary, the recency list and the byte total change together under one lock.
 */
using System.IO;
using System.Security.Cryptography;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>Content-addressed store for connector reference photos.</summary>
public sealed class ConnectorImageStore
{
    /// <summary>
    /// Overrides Default for the current async flow and the flows it starts, so a scope can use its
    /// own folder.
    /// </summary>
    private static readonly AsyncLocal<ConnectorImageStore?> _scoped = new();
    private static ConnectorImageStore? _default;

    /// <summary>The store set for the current async context, else the shared store in the app folder.</summary>
    public static ConnectorImageStore Default => _scoped.Value ?? (_default ??= new(Path.Combine(AppStorage.Root, "LibraryImages")));
    internal static void UseForCurrentContext(ConnectorImageStore store) => _scoped.Value = store;

    public string Folder { get; }
    public int DiskReads { get; private set; }
    private readonly object _gate = new();
    /// <summary>
    /// Maps each cached hash to its node in the recency list, which runs newest first.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<(string Hash, byte[] Data)>> _cache = new(StringComparer.Ordinal);
    private readonly LinkedList<(string Hash, byte[] Data)> _recent = new();
    private readonly long _cacheBudget;
    /// <summary>
    /// Sum of all cached array lengths, kept within the budget by Remember.
    /// </summary>
    private long _cachedBytes;

    public ConnectorImageStore(string folder, long cacheBudgetBytes = 16L * 1024 * 1024)
    { Folder = folder; _cacheBudget = cacheBudgetBytes; }

    public static string HashOf(byte[] data) =>
        Convert.ToHexString(SHA256.HashData(data));

    /// <summary>
    /// Get and Contains accept only 64 hex digits, so no separator or dot reaches Path.Combine.
    /// </summary>
    private static bool IsHash(string value) =>
        value is not null && value.Length == 64 && value.All(Uri.IsHexDigit);

    public string PathOf(string hash) => Path.Combine(Folder, hash + ".img");

    public bool Contains(string hash) => IsHash(hash) && File.Exists(PathOf(hash));

    /// <summary>Stores the image bytes as given under their content hash and returns the hash;
    /// identical images are stored once.</summary>
    public string Put(byte[] data)
    {
        string hash = HashOf(data);
        string path = PathOf(hash);
        // A file of equal length is taken as the same content and left alone; otherwise it is
        // rewritten.
        if (!File.Exists(path) || new FileInfo(path).Length != data.Length)
        {
            Directory.CreateDirectory(Folder);
            // Moving a uniquely named temp file into place means readers never see a half-written
            // image.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, data);
                File.Move(temp, path, overwrite: true);
            }
            finally
            {
                // Deletes the temp file only when the move did not happen; cleanup errors are
                // swallowed.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }
        // The caller's array is cached as is and later returned by Get, so it must stay unchanged.
        Remember(hash, data);
        return hash;
    }

    public byte[]? Get(string hash)
    {
        if (!IsHash(hash)) return null;
        lock (_gate)
        {
            if (_cache.TryGetValue(hash, out var node))
            {
                _recent.Remove(node);
                _recent.AddFirst(node);
                return node.Value.Data;
            }
        }
        byte[] bytes;
        try
        {
            string path = PathOf(hash);
            if (!File.Exists(path)) return null;
            // Reading outside the lock keeps slow disk access from blocking cache hits.
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex)
        {
            LogService.Error("ConnectorImageStore", "Could not read image " + hash, ex);
            return null;
        }
        lock (_gate) DiskReads++;
        Remember(hash, bytes);
        return bytes;
    }

    private void Remember(string hash, byte[] data)
    {
        // An image larger than the whole budget is never cached.
        if (data.Length > _cacheBudget) return;
        lock (_gate)
        {
            // An entry already cached moves to the front and keeps its stored array.
            if (_cache.TryGetValue(hash, out var existing))
            {
                _recent.Remove(existing);
                _recent.AddFirst(existing);
                return;
            }
            _cache[hash] = _recent.AddFirst((hash, data));
            _cachedBytes += data.Length;
            // Evicts oldest first until the total fits: with a 16 MiB budget holding 15 MiB,
            // adding 3 MiB gives 18 MiB, so old entries go until at most 16 MiB remain.
            while (_cachedBytes > _cacheBudget)
            {
                var node = _recent.Last;
                // Never evicts the entry just added at the front.
                if (node is null || ReferenceEquals(node, _recent.First)) break;
                _recent.RemoveLast();
                _cache.Remove(node.Value.Hash);
                _cachedBytes -= node.Value.Data.Length;
            }
        }
    }

    /// <summary>Removes only files that are not referenced and older than the given age. Newer
    /// files are kept so an image written during cleanup is not lost.</summary>
    public int RemoveUnreferenced(ISet<string> referenced, TimeSpan minimumAge)
    {
        int removed = 0;
        try
        {
            if (!Directory.Exists(Folder)) return 0;
            // Unreferenced files written after this moment are kept.
            DateTime cutoff = DateTime.UtcNow - minimumAge;
            foreach (string file in Directory.EnumerateFiles(Folder, "*.img"))
            {
                string hash = Path.GetFileNameWithoutExtension(file);
                if (referenced.Contains(hash)) continue;
                try
                {
                    if (File.GetLastWriteTimeUtc(file) > cutoff) continue;
                    File.Delete(file);
                    removed++;
                    // Evicting the entry keeps Get from returning a deleted image.
                    lock (_gate)
                        if (_cache.Remove(hash, out var node))
                        {
                            _recent.Remove(node);
                            _cachedBytes -= node.Value.Data.Length;
                        }
                }
                catch { }
            }
        }
        catch (Exception ex) { LogService.Error("ConnectorImageStore", "Image cleanup failed", ex); }
        return removed;
    }
}
