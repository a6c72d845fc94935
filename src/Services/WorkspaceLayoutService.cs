/*
 * Stores the workspace panel layout as indented JSON in a file under the app storage root. Load
 * returns defaults when the file is missing, deserializes to null or fails to read, and clamps
 * stored widths. Save swallows every failure, so layout persistence never interrupts the caller.
 */
using System.IO;
using System.Text.Json;

namespace IxdeLor.Services;

public sealed class WorkspaceLayoutState
{
    public bool NavigationCollapsed { get; set; }
    public bool BrowserVisible { get; set; } = true;
    public bool InspectorVisible { get; set; } = true;
    public double BrowserWidth { get; set; } = 240;
    public double InspectorWidth { get; set; } = 280;
}

public static class WorkspaceLayoutService
{
    private static readonly string SettingsPath = Path.Combine(AppStorage.Root, "workspace-layout.json");

    public static WorkspaceLayoutState Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return new WorkspaceLayoutState();
            }

            if (JsonSerializer.Deserialize<WorkspaceLayoutState>(File.ReadAllText(SettingsPath)) is not { } state)
            {
                return new WorkspaceLayoutState();
            }

            // Clamping keeps hand-edited values usable: a stored browser width of 500 loads as
            // 420, and 100 loads as 210.
            state.BrowserWidth = Math.Clamp(state.BrowserWidth, 210, 420);
            state.InspectorWidth = Math.Clamp(state.InspectorWidth, 240, 420);
            return state;
        }
        catch
        {
            return new WorkspaceLayoutState();
        }
    }

    public static void Save(WorkspaceLayoutState state)
    {
        try
        {
            // The storage folder is created first so the write does not fail on a fresh install.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            AtomicFile.WriteAllText(SettingsPath, JsonSerializer.Serialize(
                state, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
        }
    }
}
