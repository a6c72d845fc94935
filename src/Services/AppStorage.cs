using System;
using System.IO;

namespace IxdeLor.Services
{
    /// <summary>
    /// Local storage in one folder: <c>%LocalAppData%\IxdeLor</c>.
    ///
    /// <para>
    /// Also handles one-time migration from the old locations:
    /// <list type="bullet">
    ///   <item><c>%AppData%\IxdeLor</c></item>
    ///   <item><c>%AppData%\FenlaTixPinoutManager</c></item>
    ///   <item><c>%AppData%\ECUPinoutManager</c></item>
    /// </list>
    /// </para>
    /// </summary>
    public static class AppStorage
    {
        /// <summary>Root folder for all local storage.</summary>
        public static string Root { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IxdeLor");

        /// <summary>Pinout pool location (under the unified root).</summary>
        public static string PinoutRoot { get; } = Path.Combine(Root, "PinoutManager");

        /// <summary>
        /// Migrate any data still living in the pre-unification folders into the unified root.
        /// Idempotent: only moves items that don't already exist at the destination, and only
        /// removes the legacy folder when it ends up empty. Safe to call from every launch.
        /// </summary>
        public static void MigrateLegacyStorage()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The old IxdeLor root moves into Root first. Both pinout folders then merge into the
            // same PinoutRoot, and on a name clash the FenlaTixPinoutManager copy wins because it
            // moves first.
            MigrateFolder(Path.Combine(appData, "IxdeLor"), Root);
            MigrateFolder(Path.Combine(appData, "FenlaTixPinoutManager"), PinoutRoot);
            MigrateFolder(Path.Combine(appData, "ECUPinoutManager"), PinoutRoot);
        }

        private static void MigrateFolder(string oldDir, string newDir)
        {
            try
            {
                if (!Directory.Exists(oldDir)) return;

                Directory.CreateDirectory(newDir);
                int moved = 0;

                // Files — one-by-one so partial failures are isolated
                foreach (string file in Directory.EnumerateFiles(oldDir))
                {
                    string dest = Path.Combine(newDir, Path.GetFileName(file));
                    if (File.Exists(dest)) continue; // already migrated; leave the old one in place
                    try { File.Move(file, dest); moved++; }
                    catch { /* leave it; next launch will retry */ }
                }

                // Sub-folders — just move them as units
                foreach (string sub in Directory.EnumerateDirectories(oldDir))
                {
                    string dest = Path.Combine(newDir, Path.GetFileName(sub));
                    // An existing destination folder is skipped whole, not merged, so its contents
                    // stay in the old location.
                    if (Directory.Exists(dest)) continue;
                    try { Directory.Move(sub, dest); moved++; }
                    catch { }
                }

                // Remove old folder if everything moved out
                if (!Directory.EnumerateFileSystemEntries(oldDir).GetEnumerator().MoveNext())
                {
                    // Non-recursive delete succeeds only on an empty folder, so anything skipped
                    // above keeps the old folder for the next launch.
                    try { Directory.Delete(oldDir); } catch { }
                }

                // A moved sub-folder counts as one entry, whatever it contains.
                if (moved > 0)
                    LogService.Info("Storage", $"Migrated {moved} entries from {oldDir} to {newDir}");
            }
            catch (Exception ex)
            {
                // Each folder has its own try, so a failure here is logged and the remaining
                // folders still migrate.
                LogService.Error("Storage", $"Legacy storage migration failed for {oldDir}", ex);
            }
        }
    }
}
