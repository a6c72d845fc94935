/*
 * Keeps the most recently opened file paths, newest first and capped at MaxRecentFiles, as a JSON
 * array under the local application data folder. Every call rereads the file and drops paths whose
 * files are gone, so each save also prunes them.
 */
using System.IO;
using Newtonsoft.Json;

namespace IxdeLor.Services
{
    public class RecentFilesService
    {
        private const string RecentFilesKey = "RecentFiles";
        private const int MaxRecentFiles = 10;
        private readonly string _settingsPath;

        public RecentFilesService()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var vhFolder = Path.Combine(appData, "IxdeLor");
            Directory.CreateDirectory(vhFolder);
            _settingsPath = Path.Combine(vhFolder, "recent_files.json");
        }

        public List<string> GetRecentFiles()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    var json = File.ReadAllText(_settingsPath);
                    var files = JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
                    return files.Where(File.Exists).ToList();
                }
            }
            catch { }
            return new List<string>();
        }

        public void AddRecentFile(string filePath)
        {
            var recentFiles = GetRecentFiles();
            // Removing before inserting moves a reopened path to the front instead of duplicating
            // it: with [a, b, c], adding b gives [b, a, c].
            recentFiles.Remove(filePath);
            recentFiles.Insert(0, filePath);

            // With 10 entries, adding a new path x makes 11 entries, and Take keeps the first 10,
            // so the oldest falls off.
            if (recentFiles.Count > MaxRecentFiles)
                recentFiles = recentFiles.Take(MaxRecentFiles).ToList();

            SaveRecentFiles(recentFiles);
        }

        public void RemoveRecentFile(string filePath)
        {
            var recentFiles = GetRecentFiles();
            recentFiles.Remove(filePath);
            // Unlike Unpin, this saves even when the path was absent, which still rewrites the
            // file with the pruned list.
            SaveRecentFiles(recentFiles);
        }

        public void ClearRecentFiles()
        {
            SaveRecentFiles(new List<string>());
        }

        private void SaveRecentFiles(List<string> files)
        {
            try
            {
                var json = JsonConvert.SerializeObject(files, Formatting.Indented);
                AtomicFile.WriteAllText(_settingsPath, json);
            }
            catch { }
        }
    }
}
