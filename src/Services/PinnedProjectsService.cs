/*
 * Keeps the user's pinned project file paths as an indented JSON array in a file under the local
 * application data folder. Nothing is cached: Pin, Unpin and IsPinned each start from GetPinned,
 * which reads the file again. Pin and Unpin write back through Save only when the list actually
 * changes.
 */
using System.IO;
using Newtonsoft.Json;

namespace IxdeLor.Services
{
    /// <summary>
    /// Persists pinned local project file paths (JSON beside other IxdeLor user state).
    /// </summary>
    public class PinnedProjectsService
    {
        private readonly string _settingsPath;

        public PinnedProjectsService()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var vhFolder = Path.Combine(appData, "IxdeLor");
            Directory.CreateDirectory(vhFolder);
            _settingsPath = Path.Combine(vhFolder, "pinned_projects.json");
        }

        public List<string> GetPinned()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    var json = File.ReadAllText(_settingsPath);
                    var list = JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
                    // Paths whose files no longer exist are dropped on every read, and the next
                    // save writes the shortened list. A missing, unreadable or malformed file
                    // gives an empty list.
                    return list.Where(File.Exists).ToList();
                }
            }
            catch { }

            return new List<string>();
        }

        public void Pin(string filePath)
        {
            var pinned = GetPinned();
            // Matching is exact and case-sensitive, so two spellings of one path can both be
            // pinned.
            if (pinned.Contains(filePath)) return;
            pinned.Add(filePath);
            Save(pinned);
        }

        public void Unpin(string filePath)
        {
            var pinned = GetPinned();
            if (!pinned.Remove(filePath)) return;
            Save(pinned);
        }

        public bool IsPinned(string filePath)
        {
            return GetPinned().Contains(filePath);
        }

        private void Save(List<string> files)
        {
            try
            {
                var json = JsonConvert.SerializeObject(files, Formatting.Indented);
                // Save swallows any exception, so a failed write is never reported to the caller.
                AtomicFile.WriteAllText(_settingsPath, json);
            }
            catch { }
        }
    }
}
