using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Media.Imaging;

namespace IxdeLor.Services;

/// <summary>
/// Images the user imports once and reuses, with a thumbnail each. Lives with the other machine
/// data in AppStorage.Root\ImageLibrary.
/// </summary>
public class ImageLibraryService
{
    /// <summary>
    /// Created on first use, which also creates the library folder and reads the index from disk.
    /// </summary>
    private static ImageLibraryService? _instance;
    public static ImageLibraryService Instance => _instance ??= new ImageLibraryService();

    private readonly string _folder;
    private readonly string _indexPath;

    public ObservableCollection<ImageLibraryEntry> Entries { get; } = new();

    // Keeping the thumbnail decode cached here stops it re-reading the same PNG each time.
    private readonly Dictionary<Guid, BitmapImage> _thumbCache = new();

    private ImageLibraryService()
    {
        _folder = Path.Combine(AppStorage.Root, "ImageLibrary");
        Directory.CreateDirectory(_folder);
        _indexPath = Path.Combine(_folder, "image_library.json");
        LoadIndex();
    }

    private void LoadIndex()
    {
        try
        {
            if (!File.Exists(_indexPath)) return;
            var list = System.Text.Json.JsonSerializer.Deserialize<List<ImageLibraryEntry>>(File.ReadAllText(_indexPath));
            if (list == null) return;
            // Sorted only here, at load; entries added later are appended at the end until the
            // next launch.
            foreach (var e in list.OrderBy(e => e.Category).ThenBy(e => e.Name))
                Entries.Add(e);
        }
        catch
        {
            // An unreadable index starts the library empty rather than aborting the app.
        }
    }

    private void SaveIndex()
    {
        try
        {
            AtomicFile.WriteAllText(_indexPath,
                System.Text.Json.JsonSerializer.Serialize(Entries.ToList(), new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Best-effort.
        }
    }

    /// Full-size image path for an entry.
    public string ImagePath(ImageLibraryEntry e) => Path.Combine(_folder, e.Id + e.FileExtension);
    private string ThumbPath(ImageLibraryEntry e) => Path.Combine(_folder, e.Id + "_thumb.png");

    /// The categories already in use plus a few that are always offered, so a part photo can be
    /// filed under "Part Photos" the first time even when nothing is in that category yet.
    public List<string> Categories()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Logos", "Part Photos", "Assembly", "Uncategorized" };
        foreach (var e in Entries)
            if (!string.IsNullOrWhiteSpace(e.Category)) seen.Add(e.Category);
        // Names differing only in case count as one, and the first spelling seen wins, so the four
        // built-in spellings take precedence over an entry's.
        return seen.OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// Adds an image to the library, copying its bytes in. Exact duplicates (same SHA-256) are
    /// not added a second time so repeatedly importing one logo doesn't litter the library.
    public ImageLibraryEntry Add(byte[] data, string name, string category = "Uncategorized", string extension = ".png")
    {
        // The comparison is an exact match on uppercase hex. A hit returns the stored entry
        // unchanged, so the new name, category and extension are ignored.
        var hash = Convert.ToHexString(SHA256.HashData(data));
        var existing = Entries.FirstOrDefault(e => e.Sha256 == hash);
        if (existing != null) return existing;

        // Decoding before any file is written means bytes WPF cannot read throw here, leaving
        // nothing on disk or in the index.
        var bmp = Decode(data);
        var entry = new ImageLibraryEntry
        {
            Name = string.IsNullOrWhiteSpace(name) ? "Image" : name.Trim(),
            Category = string.IsNullOrWhiteSpace(category) ? "Uncategorized" : category.Trim(),
            PixelWidth = bmp.PixelWidth,
            PixelHeight = bmp.PixelHeight,
            Sha256 = hash,
            FileExtension = NormalizeExtension(extension),
        };

        // The image is written before the index is saved, so an indexed entry never lacks its file
        // because of this call. A failed thumbnail is tolerated.
        File.WriteAllBytes(ImagePath(entry), data);
        WriteThumbnail(entry, data);
        Entries.Add(entry);
        SaveIndex();
        return entry;
    }

    private static string NormalizeExtension(string? ext)
    {
        if (string.IsNullOrWhiteSpace(ext)) return ".png";
        ext = ext.Trim().ToLowerInvariant();
        if (!ext.StartsWith('.')) ext = "." + ext;
        // Only the extensions Decode can round-trip; anything else gets a PNG, and the bytes are
        // stored as-is regardless (PNG on disk is fine, it just won't match an unexpected name).
        return ext is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif" ? ext : ".png";
    }

    internal static BitmapImage Decode(byte[] data, int? decodeWidth = null)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.StreamSource = new MemoryStream(data);
        bmp.CacheOption = BitmapCacheOption.OnLoad; // don't hold the stream open
        if (decodeWidth != null) bmp.DecodePixelWidth = decodeWidth.Value; // downsample for thumbs
        bmp.EndInit();
        // Frozen so it can be shared across threads and handed out from the cache without being
        // modified.
        bmp.Freeze();
        return bmp;
    }

    private void WriteThumbnail(ImageLibraryEntry entry, byte[] data)
    {
        try
        {
            // Only the width is fixed, so the aspect ratio is kept: a 1024x768 image gives a
            // 256x192 thumbnail.
            var thumb = Decode(data, decodeWidth: 256);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(thumb));
            using var fs = File.Create(ThumbPath(entry));
            encoder.Save(fs);
        }
        catch
        {
            // Missing thumbnail just shows a placeholder; not worth failing the import over.
        }
    }

    public byte[]? GetBytes(ImageLibraryEntry entry)
    {
        try
        {
            var path = ImagePath(entry);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch { return null; }
    }

    public BitmapImage? GetThumbnail(ImageLibraryEntry entry)
    {
        // Keyed by entry id and cleared only by Delete, so a thumbnail rewritten on disk is not
        // reread while cached.
        if (_thumbCache.TryGetValue(entry.Id, out var cached)) return cached;
        try
        {
            var thumbPath = ThumbPath(entry);
            if (!File.Exists(thumbPath))
            {
                var bytes = GetBytes(entry);
                if (bytes == null) return null;
                // If regenerating fails silently, the read below throws and the catch returns
                // null.
                WriteThumbnail(entry, bytes);
            }
            var bmp = Decode(File.ReadAllBytes(thumbPath));
            _thumbCache[entry.Id] = bmp;
            return bmp;
        }
        catch { return null; }
    }

    /// Saves the index after an entry was renamed or retagged in place.
    public void Update(ImageLibraryEntry entry) => SaveIndex();

    public void Delete(ImageLibraryEntry entry)
    {
        // File deletion errors are ignored, so the entry still leaves the index even if its files
        // remain.
        try { File.Delete(ImagePath(entry)); } catch { }
        try { File.Delete(ThumbPath(entry)); } catch { }
        _thumbCache.Remove(entry.Id);
        Entries.Remove(entry);
        SaveIndex();
    }
}
