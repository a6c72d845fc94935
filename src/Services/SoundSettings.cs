namespace IxdeLor.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

/// <summary>
/// The sounds played when zooming in and out. Sounds are stored by file name and resolved against
/// %windir%\Media on each lookup.
/// </summary>
public static class SoundSettings
{
    public const string DefaultZoomIn = "Windows Navigation Start.wav";
    public const string DefaultZoomOut = "Windows Minimize.wav";

    private static string _path = Path.Combine(AppStorage.Root, "sounds.json");
    private static Stored? _stored;

    public static event Action? Changed;

    private sealed class Stored
    {
        public bool Enabled { get; set; } = true;
        public string ZoomIn { get; set; } = DefaultZoomIn;
        public string ZoomOut { get; set; } = DefaultZoomOut;
    }

    /// <summary>
    /// Loaded on first access and kept until Save or UseStorage replaces it.
    /// </summary>
    private static Stored Current => _stored ??= Load(_path);

    public static bool Enabled => Current.Enabled;
    public static string ZoomIn => Current.ZoomIn;
    public static string ZoomOut => Current.ZoomOut;

    public static string MediaFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media");

    /// <summary>A saved name re-resolves against the current Media folder at each play; a name with a directory part is rejected.</summary>
    public static string? PathOf(string fileName)
        => string.IsNullOrWhiteSpace(fileName) || fileName != Path.GetFileName(fileName)
            ? null : Path.Combine(MediaFolder, fileName);

    /// <summary>Read per call rather than memoised, so sounds added or removed show without restarting the app.</summary>
    public static IReadOnlyList<string> Available()
    {
        try
        {
            // Sorted ignoring case. A missing Media folder throws DirectoryNotFoundException, an
            // IOException, and so gives an empty list.
            return Directory.EnumerateFiles(MediaFolder, "*.wav").Select(Path.GetFileName).Where(name => name != null)
                .OrderBy(name => name!, StringComparer.OrdinalIgnoreCase).ToList()!;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    public static string DisplayName(string fileName) => Path.GetFileNameWithoutExtension(fileName);

    public static void Save(bool enabled, string zoomIn, string zoomOut)
    {
        // Null names become empty strings. The in-memory settings change before the write, so a
        // failed write still keeps them for this session, and Changed still fires.
        _stored = new Stored { Enabled = enabled, ZoomIn = zoomIn ?? "", ZoomOut = zoomOut ?? "" };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(_stored));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        Changed?.Invoke();
    }

    private static Stored Load(string path)
    {
        try
        {
            // A file holding JSON null gives the defaults. Missing properties keep their
            // initializer values.
            if (File.Exists(path) && JsonSerializer.Deserialize<Stored>(File.ReadAllText(path)) is { } stored)
            {
                // An explicit null is turned into an empty string, not the default sound.
                stored.ZoomIn ??= "";
                stored.ZoomOut ??= "";
                return stored;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return new Stored();
    }

    internal static void UseStorage(string path)
    {
        _path = path;
        // Clearing the cache makes the next read load from the new path.
        _stored = null;
    }
}
