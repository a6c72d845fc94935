using System.IO;
using ECUPinoutManager.Models;
using ECUPinoutManager.Services;
using ECUPinoutManager.Views;
using Microsoft.Win32;
using IxdeLor.Models;
using Window = System.Windows.Window;
using Application = System.Windows.Application;
using WindowState = System.Windows.WindowState;

namespace IxdeLor.Services;

/// <summary>One resolved reference from a Vision project out to a Pinout Manager project.</summary>
public sealed class PinoutProjectLink
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public bool Exists { get; set; }
}

/// <summary>
/// Project-level links out to Pinout Manager (.pm) projects.
///
/// A reference, never a copy: the Vision project stores only the paths of the
/// linked Pinout Manager projects.
/// </summary>
public static class PinoutProjectsService
{
    /// <summary>File dialog filter for picking Pinout Manager projects.</summary>
    public const string FileFilter =
        "Pinout Manager Projects (*.pm)|*.pm|All Files (*.*)|*.*";

    /// <summary>The project's links with their files' current state.</summary>
    public static List<PinoutProjectLink> GetLinks(IxdeLor.Models.Project project)
    {
        List<PinoutProjectLink> links = [];
        if (project?.PinoutProjectFiles is not null)
            foreach (string stored in project.PinoutProjectFiles)
            {
                // Blank entries are skipped, so the returned list can be shorter than
                // PinoutProjectFiles and its indices need not line up with it.
                if (string.IsNullOrWhiteSpace(stored)) continue;
                string full = Resolve(project, stored);
                links.Add(new PinoutProjectLink
                {
                    Name = System.IO.Path.GetFileNameWithoutExtension(full),
                    Path = full,
                    Exists = File.Exists(full),
                });
            }
        return links;
    }

    /// <summary>
    /// Links a project, stored relative to the .vhp when it is on the same drive (so
    /// a moved/zipped project still resolves), absolute otherwise or while the project
    /// has not been saved yet. False when it is already linked.
    /// </summary>
    public static bool Add(IxdeLor.Models.Project project, string filePath)
    {
        if (project is null || string.IsNullOrWhiteSpace(filePath)) return false;
        string full = System.IO.Path.GetFullPath(filePath);
        // Duplicates are judged on resolved absolute paths, ignoring case, so the same file stored
        // once relative and once absolute still counts as linked.
        if (GetLinks(project).Any(l =>
                string.Equals(l.Path, full, StringComparison.OrdinalIgnoreCase)))
            return false;
        // Whether this is stored relative depends on the project's FilePath at this moment; an
        // unsaved project stores the absolute path.
        project.PinoutProjectFiles.Add(Store(project, full));
        return true;
    }

    public static bool Remove(IxdeLor.Models.Project project, string filePath)
    {
        if (project?.PinoutProjectFiles is null || string.IsNullOrWhiteSpace(filePath))
            return false;
        string full = System.IO.Path.GetFullPath(filePath);
        // Every stored entry that resolves to the file is removed, however it was spelled; true
        // when at least one went.
        return project.PinoutProjectFiles.RemoveAll(s =>
            string.Equals(Resolve(project, s), full, StringComparison.OrdinalIgnoreCase)) > 0;
    }

    /// <summary>A stored path back to an absolute one (resolution is against the .vhp).</summary>
    public static string Resolve(IxdeLor.Models.Project project, string stored)
    {
        if (System.IO.Path.IsPathRooted(stored)) return System.IO.Path.GetFullPath(stored);
        string? dir = ProjectDirectory(project);
        // With no project directory, a relative entry resolves against the process's current
        // directory.
        return System.IO.Path.GetFullPath(dir is null
            ? stored : System.IO.Path.Combine(dir, stored));
    }

    public static string? ProjectDirectory(IxdeLor.Models.Project project) =>
        string.IsNullOrEmpty(project?.FilePath)
            ? null
            : System.IO.Path.GetDirectoryName(project.FilePath);

    /// <summary>
    /// Re-expresses every link relative to a new .vhp location before a save or Save As.
    /// Stored relative links resolve against the .vhp, which means Save As to another
    /// folder would strand them. Links on another drive stay absolute.
    /// </summary>
    public static void RebaseLinks(IxdeLor.Models.Project project, string newFilePath)
    {
        if (project?.PinoutProjectFiles is null || project.PinoutProjectFiles.Count == 0)
            return;
        if (string.IsNullOrWhiteSpace(newFilePath)) return;
        string? newDir;
        // A path GetFullPath rejects leaves the links as they are.
        try { newDir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(newFilePath)); }
        catch { return; }
        if (string.IsNullOrEmpty(newDir)) return;

        List<string> rebased = [];
        foreach (string stored in project.PinoutProjectFiles)
        {
            if (string.IsNullOrWhiteSpace(stored)) continue;
            string full;
            // Resolve works from project.FilePath, so this must run while it still names the old
            // location. Once it names the new one, relative links resolve against the new folder
            // and are stored back unchanged.
            try { full = Resolve(project, stored); }
            catch { rebased.Add(stored); continue; }
            rebased.Add(StoreRelativeTo(newDir, full));
        }
        // The rebuilt list drops blank entries.
        project.PinoutProjectFiles = rebased;
    }

    private static string Store(IxdeLor.Models.Project project, string fullPath)
    {
        string? dir = ProjectDirectory(project);
        return dir is null ? fullPath : StoreRelativeTo(dir, fullPath);
    }

    private static string StoreRelativeTo(string dir, string fullPath)
    {
        try
        {
            // For example, dir C:\Jobs\A and file C:\Jobs\Pinouts\x.pm give ..\Pinouts\x.pm.
            string rel = System.IO.Path.GetRelativePath(dir, fullPath);
            if (!System.IO.Path.IsPathRooted(rel)) return rel; // different drive: keep absolute
        }
        catch { }
        return fullPath;
    }

    /// <summary>
    /// Focuses a Pinout Manager window already open, otherwise starts one owned by the
    /// caller's window and shows it. A file is loaded into the window unless it is
    /// already the project Pinout Manager has open.
    /// </summary>
    public static ECUPinoutManager.Views.MainWindow? Open(Window? owner, string? filePath = null)
    {
        // Only the first open Pinout Manager window is used; this method never creates a second
        // while one exists.
        ECUPinoutManager.Views.MainWindow? w = Application.Current.Windows.OfType<ECUPinoutManager.Views.MainWindow>().FirstOrDefault();
        if (w is null)
        {
            // Owner is set only when the window is created here; a window already open keeps its
            // original owner.
            w = new ECUPinoutManager.Views.MainWindow { Owner = owner };
            w.Show();
        }
        else
        {
            // A minimized window is restored before activation so it comes into view.
            if (w.WindowState == WindowState.Minimized)
                w.WindowState = WindowState.Normal;
            w.Activate();
        }

        if (!string.IsNullOrEmpty(filePath))
        {
            ECUPinoutManager.Models.Project? open = ECUPinoutManager.Services.ProjectService.Instance.CurrentProject;
            // The comparison is on the path text, ignoring case, so another spelling of the same
            // file loads it again.
            if (open is null
                || !string.Equals(open.FilePath, filePath, StringComparison.OrdinalIgnoreCase))
                w.OpenProjectFile(filePath);
        }
        return w;
    }

    /// <summary>
    /// Asks an open Pinout Manager window whether its owner may close; true when no
    /// such window is open.
    /// </summary>
    public static bool ConfirmPinoutWindowClose()
    {
        ECUPinoutManager.Views.MainWindow? w = Application.Current.Windows.OfType<ECUPinoutManager.Views.MainWindow>().FirstOrDefault();
        return w is null || w.ApproveOwnerClose();
    }

    /// <summary>The approval ConfirmPinoutWindowClose obtained, taken back.</summary>
    public static void CancelPinoutWindowClose() =>
        Application.Current.Windows.OfType<ECUPinoutManager.Views.MainWindow>().FirstOrDefault()
            ?.CancelOwnerClose();
}
