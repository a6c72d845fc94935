using System.IO;
using Newtonsoft.Json;

namespace IxdeLor.Services
{
    /// <summary>
    /// Persists user-chosen root folders for the Open dialog. Unlike Recent Files (capped at 10),
    /// roots are unlimited and deliberately added.
    /// </summary>
    public class FolderRootsService
    {
        private readonly string _settingsPath;

        public FolderRootsService()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var vhFolder = Path.Combine(appData, "IxdeLor");
            Directory.CreateDirectory(vhFolder);
            _settingsPath = Path.Combine(vhFolder, "folder_roots.json");
        }

        /// <summary>
        /// Roots on an unavailable drive are dropped here, and the next add or remove saves the
        /// list without them.
        /// </summary>
        public List<string> GetRoots()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    var json = File.ReadAllText(_settingsPath);
                    var dirs = JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
                    return dirs.Where(Directory.Exists).ToList(); // silently drop moved/deleted ones
                }
            }
            catch { }
            return new List<string>();
        }

        public void AddRoot(string path)
        {
            var roots = GetRoots();
            // Matching is by exact string, so "C:\A" and "C:\A\" are kept as two roots.
            if (roots.Contains(path)) return;
            roots.Add(path); // unlimited — it's a persistent favourites list, not a history cap
            Save(roots);
        }

        public void RemoveRoot(string path)
        {
            var roots = GetRoots();
            // Nothing is written when the path was not a root.
            if (!roots.Remove(path)) return;
            Save(roots);
        }

        private void Save(List<string> dirs)
        {
            try
            {
                var json = JsonConvert.SerializeObject(dirs, Formatting.Indented);
                AtomicFile.WriteAllText(_settingsPath, json);
            }
            catch { }
        }
    }
}
