using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace IxdeLor.Services
{
    /// <summary>
    /// Keeps what a project's card shows, so a list of projects does not have to open and
    /// draw every project each time it is shown.
    ///
    /// For each project a small PNG picture is stored beside a copy of its counts, keyed by
    /// the project's path. Renders of the same project are throttled by
    /// <see cref="MinimumRenderInterval"/>.
    /// </summary>
    public class ProjectCardStore
    {
        /// <summary>
        /// The folder the cards are kept in.
        /// </summary>
        public string Directory { get; }

        /// <summary>Raised after a summary or a picture has been stored.</summary>
        public event Action Changed;

        /// <summary>The least time between two renders of the same project.</summary>
        public TimeSpan MinimumRenderInterval { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Render times are held in memory only, so after a restart every project is due again.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastRender = new Dictionary<string, DateTime>();

        public ProjectCardStore(string directory = null)
        {
            Directory = directory ?? Path.Combine(AppStorage.Root, "ProjectCards");
        }

        /// <summary>
        /// A file-name-safe key for a project path; paths that differ only in case or
        /// surrounding white space share one key.
        /// </summary>
        public string Key(string path) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((path ?? "").Trim().ToUpperInvariant())))
                .ToLowerInvariant();

        /// <summary>
        /// Both files of a card are named by the same key and differ only by extension. Remove
        /// relies on that.
        /// </summary>
        private string SummaryPath(string key) => Path.Combine(Directory, key + ".json");
        public string ThumbnailPath(string path) => Path.Combine(Directory, Key(path) + ".png");

        public ProjectCardSummary Summary(string path)
        {
            // Unreadable or malformed JSON counts the same as no card: the result is null.
            try
            {
                string file = SummaryPath(Key(path));
                return File.Exists(file)
                    ? JsonConvert.DeserializeObject<ProjectCardSummary>(File.ReadAllText(file))
                    : null;
            }
            catch
            {
                return null;
            }
        }

        public bool HasThumbnail(string path) => File.Exists(ThumbnailPath(path));

        public void Store(ProjectCardSummary summary, string path)
        {
            try
            {
                System.IO.Directory.CreateDirectory(Directory);
                AtomicFile.WriteAllText(SummaryPath(Key(path)), JsonConvert.SerializeObject(summary));
            }
            catch
            {
            }

            // Raised even when the write failed, since failures are swallowed.
            Changed?.Invoke();
        }

        public void StoreThumbnail(byte[] png, string path)
        {
            try
            {
                System.IO.Directory.CreateDirectory(Directory);
                string target = ThumbnailPath(path);
                // The picture is written to a uniquely named file beside the target, then moved
                // over it. Readers see the old picture or the new one, never a partial file, and
                // two writers never share a temp file.
                string tmp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(tmp, png);
                File.Move(tmp, target, overwrite: true);
            }
            catch
            {
            }

            Changed?.Invoke();
        }

        public void Remove(string path)
        {
            string key = Key(path);
            try { File.Delete(SummaryPath(key)); } catch { }
            try { File.Delete(ThumbnailPath(path)); } catch { }
            // Forgetting the render time makes the next ShouldRender true.
            _lastRender.Remove(key);
        }

        /// <summary>
        /// True when a project is worth drawing now: it was not rendered within
        /// <see cref="MinimumRenderInterval"/>, or its picture is missing.
        /// </summary>
        public bool ShouldRender(string path, DateTime? now = null)
        {
            // Within the interval a render is due only when the picture is missing. A project
            // never marked is always due.
            if (_lastRender.TryGetValue(Key(path), out var last)
                && (now ?? DateTime.Now) - last < MinimumRenderInterval)
            {
                return !HasThumbnail(path);
            }

            return true;
        }

        /// <summary>
        /// ShouldRender records nothing. Call this after a render so the throttle applies.
        /// </summary>
        public void MarkRendered(string path, DateTime? now = null) =>
            _lastRender[Key(path)] = now ?? DateTime.Now;

        public static ProjectCardStore Shared { get; set; } = new ProjectCardStore(null);
    }
}
