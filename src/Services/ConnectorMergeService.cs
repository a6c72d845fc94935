/*
 * Applies a reviewed merge plan. It refuses while cloud sync is starting and checks that every
 * original still matches the library's current copy. It then writes a JSON backup of the
 * originals, commits the plan to the cloud when sync is enabled, and applies the plan to the local
 * library. The checks run before anything is written, and the backup is written before any change
 * to the cloud or the library. It returns a message for the user that names the backup path.
 */
using System.IO;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;

namespace IxdeLor.Services;

public static class ConnectorMergeService
{
    private const int BackupsToKeep = 20;

    /// <summary>Where pre-merge copies of the merged source records are written.</summary>
    public static string BackupDirectory => Path.Combine(AppStorage.Root, "LibraryMergeBackups");

    public static async Task<string> MergeAsync(ConnectorMergePlan plan)
    {
        var library = ConnectorLibraryService.Instance;
        var sync = FirestoreSyncService.Instance;
        if (sync.IsStarting)
        {
            throw new ConnectorMergeException(
                "Cloud sync is still starting. Try again in a moment. Nothing was merged.");
        }

        // Any record missing from the library or edited since the review opened aborts the merge
        // before the backup or any other write.
        foreach (var original in plan.Originals)
        {
            var current = library.Connectors.FirstOrDefault(c => c.Id == original.Id);
            if (current == null || !ConnectorMergePlan.SameRevision(current, original))
            {
                throw new ConnectorMergeException(
                    "An entry changed while this review was open. Close the review and open it again.");
            }
        }

        string backupPath = WriteBackup(plan);

        if (sync.IsEnabled)
        {
            // The current favorite ids are captured before the commit and passed along with the
            // plan.
            var restoreFavorites = library.FavoriteConnectors.Select(c => c.Id).ToList();
            await sync.CommitMergeAsync(plan, restoreFavorites);
        }

        var app = Application.Current;
        if (app != null)
        {
            // The library is updated on the UI thread when an application exists; otherwise the
            // call is made directly.
            app.Dispatcher.Invoke(() => library.ApplyConnectorMerge(plan));
        }
        else
        {
            library.ApplyConnectorMerge(plan);
        }
        string where = sync.IsEnabled
            ? "in the library and the cloud"
            : "in the local library (cloud sync is off)";
        return $"Merged {plan.Originals.Count} entries into one {where}.\n\n" +
               $"Original records and artwork were backed up to:\n{backupPath}";
    }

    /// <summary>
    /// Writes a pre-merge copy of the source records to the backup directory through a
    /// temporary file, then trims the directory to the newest backups.
    /// </summary>
    private static string WriteBackup(ConnectorMergePlan plan)
    {
        Directory.CreateDirectory(BackupDirectory);
        string path = Path.Combine(
            BackupDirectory,
            $"{DateTime.Now:yyyyMMdd-HHmmss}-{plan.KeeperId:N}.json");

        // Writing to a temporary file and then moving it means the final path only ever holds a
        // complete backup.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonConvert.SerializeObject(plan.Originals, Formatting.Indented));
        File.Move(tmp, path, overwrite: true);

        try
        {
            // Keeps the 20 newest .json files by last write time and deletes the rest; errors are
            // swallowed, so a failed trim never fails the merge.
            foreach (string stale in Directory
                         .GetFiles(BackupDirectory, "*.json")
                         .OrderByDescending(File.GetLastWriteTime)
                         .Skip(BackupsToKeep))
            {
                try { File.Delete(stale); } catch { }
            }
        }
        catch
        {
        }
        return path;
    }
}
