using System.IO;
using System.Security.Cryptography;
using IxdeLor.Models;

namespace IxdeLor.Services
{
    /// <summary>
    /// Per-project local library of user-supplied images (logos, stamps, etc.) that can
    /// be placed onto any sheet's Graphics layer. Each project gets its own subfolder.
    /// </summary>
    public static class ProjectImageLibraryService
    {
        /// <summary>
        /// Every folder lookup follows this property, so it must be set before listing or saving.
        /// Otherwise images go to the id folder or to "unsaved".
        /// </summary>
        public static Project? ActiveProject { get; set; }

        public static string GetLibraryFolder()
        {
            // For example, C:\Jobs\Door.vhproj uses C:\Jobs\Door Images. Before the first save,
            // images go to a folder named by the project id, and nothing here moves them later.
            if (ActiveProject is { FilePath: { Length: > 0 } path })
                return Path.Combine(Path.GetDirectoryName(path) ?? "",
                    Path.GetFileNameWithoutExtension(path) + " Images");
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "IxdeLor", "ProjectImages", ActiveProject?.Id.ToString() ?? "unsaved");
        }

        public static List<string> ListImages()
        {
            try
            {
                var dir = GetLibraryFolder();
                if (!Directory.Exists(dir)) return new List<string>();
                // Extensions are matched case-insensitively, newest write first.
                return Directory.EnumerateFiles(dir)
                    .Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Stores <paramref name="data"/> in the project's library folder under a name
        /// derived from <paramref name="sourceName"/>, de-duplicating identical content.
        /// Returns the full path, or null when <paramref name="data"/> is empty/unusable.
        /// </summary>
        public static string? SaveImage(byte[]? data, string? sourceName)
        {
            if (data is not { Length: > 0 }) return null;
            try
            {
                var dir = GetLibraryFolder();
                Directory.CreateDirectory(dir);

                // Identical content already in the library? Reuse it instead of copying again.
                var hash = SHA256.HashData(data);
                foreach (var existing in ListImages())
                {
                    var existingFi = new FileInfo(existing);
                    // Comparing length first means only files of the same size are read and
                    // hashed.
                    if (existingFi.Length == data.Length &&
                        SHA256.HashData(File.ReadAllBytes(existing)).AsSpan().SequenceEqual(hash))
                        return existing;
                }

                var stem = Path.GetFileNameWithoutExtension(sourceName ?? "");
                if (string.IsNullOrWhiteSpace(stem)) stem = "Image";
                // Invalid file name characters become '_', and a blank name becomes "Image".
                foreach (var c in Path.GetInvalidFileNameChars()) stem = stem.Replace(c, '_');

                var ext = Path.GetExtension(sourceName ?? "").ToLowerInvariant();
                // Any other extension is stored as .png, whatever the bytes are.
                if (!ImageExtensions.Contains(ext)) ext = ".png";

                var candidate = Path.Combine(dir, stem + ext);
                // Numbering starts at 2: Logo.png, then Logo (2).png, then Logo (3).png.
                for (int n = 2; File.Exists(candidate); n++)
                    candidate = Path.Combine(dir, $"{stem} ({n}){ext}");

                File.WriteAllBytes(candidate, data);
                return candidate;
            }
            catch
            {
                // Any IO failure returns null, the same as empty input.
                return null;
            }
        }

        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tiff" };
    }
}
