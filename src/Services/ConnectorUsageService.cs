using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// A sheet that places a given connector — where, and by which designators.
/// A connector can be dropped on a sheet more than once under different
/// designators, so this carries the placing sheet's name AND every designator
/// it appears under.
/// </summary>
public sealed record ConnectorUsage(
    string ProjectName,
    string? FilePath,
    bool IsOpenProject,
    string SheetName,
    IReadOnlyList<string> Designators);

/// <summary>
/// Where connectors are used across Vision sheets. A placement matches by connector id
/// or by part number.
/// </summary>
public static class ConnectorUsageService
{
    /// <summary>Usage within a project already in memory, which may have unsaved changes.</summary>
    public static List<ConnectorUsage> InProject(Project project, Connector connector, bool isOpenProject)
    {
        // Same display-name rule as files on disk, so open and saved results read alike.
        var name = DisplayName(project.FilePath, project.Name);
        return Match(Index(project, name), project.FilePath, isOpenProject, connector);
    }

    /// <summary>
    /// Usage across every other project on disk. <paramref name="excludePath"/> is
    /// the open project, which <see cref="InProject"/> has already counted.
    /// </summary>
    public static Task<List<ConnectorUsage>> InFilesAsync(
        IEnumerable<string> paths,
        Connector connector,
        string? excludePath,
        CancellationToken cancellation = default)
    {
        // Paths are normalised and de-duplicated case-insensitively, so a file listed twice is
        // counted once and the open project is skipped however its path was spelled.
        var distinct = paths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(Path.GetFullPath)
            .Where(p => excludePath == null || !string.Equals(p, SafeFullPath(excludePath), StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Cancellation is checked between files, not during a single load.
        return Task.Run(() =>
        {
            var results = new List<ConnectorUsage>();
            foreach (var path in distinct)
            {
                cancellation.ThrowIfCancellationRequested();
                var index = LoadIndex(path);
                if (index != null) results.AddRange(Match(index, path, false, connector));
            }
            return results;
        }, cancellation);
    }

    // -- on-disk reads --------------------------------------------------------

    // A project file can be large; re-reading it on every refresh across a directory of
    // projects adds up. Keyed by path and invalidated on last-write time.
    private static readonly ConcurrentDictionary<string, (DateTime Stamp, ProjectIndex Index)> Cache
        = new(StringComparer.OrdinalIgnoreCase);

    private static ProjectIndex? LoadIndex(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // A cached index is reused only while the file's last-write time is unchanged.
            var stamp = File.GetLastWriteTimeUtc(path);
            if (Cache.TryGetValue(path, out var cached) && cached.Stamp == stamp)
                return cached.Index;

            var project = new ProjectFileService().LoadProject(path);
            if (project == null) return null;
            var index = Index(project, DisplayName(path, project.Name));
            // Concurrent callers may load the same file twice; the last write wins.
            Cache[path] = (stamp, index);
            return index;
        }
        catch
        {
            return null; // a project that fails to load is skipped, not reported
        }
    }

    // -- indexing -------------------------------------------------------------

    private sealed record Placement(Guid? ConnectorId, string PartKey, string Designator);
    private sealed record SheetIndex(string Name, IReadOnlyList<Placement> Placements);
    private sealed record ProjectIndex(string Name, IReadOnlyList<SheetIndex> Sheets);

    /// <summary>
    /// Sheets without any connector placement are left out of the index.
    /// </summary>
    private static ProjectIndex Index(Project project, string name)
    {
        var sheets = new List<SheetIndex>();
        foreach (var sheet in project.Sheets)
        {
            var placements = new List<Placement>();
            if (sheet.FormboardData != null)
                foreach (var node in sheet.FormboardData.Nodes)
                    if (node.Connector != null)
                        placements.Add(new Placement(node.Connector.Id,
                            ConnectorLibraryDuplicates.PartKey(node.Connector.PartNumber),
                            node.Designator));

            // A schematic places a connector as a symbol, not a formboard node.
            if (sheet.SchematicData != null)
                foreach (var symbol in sheet.SchematicData.Symbols)
                    if (symbol.Type == SymbolType.Connector)
                        placements.Add(new Placement(symbol.ConnectorId,
                            ConnectorLibraryDuplicates.PartKey(symbol.Value),
                            symbol.Designator));

            if (placements.Count > 0) sheets.Add(new SheetIndex(sheet.Name, placements));
        }
        return new ProjectIndex(name, sheets);
    }

    private static List<ConnectorUsage> Match(ProjectIndex index, string? filePath, bool isOpenProject, Connector connector)
    {
        var partKey = ConnectorLibraryDuplicates.PartKey(connector.PartNumber);
        var results = new List<ConnectorUsage>();
        foreach (var sheet in index.Sheets)
        {
            var designators = new List<string>();
            foreach (var p in sheet.Placements)
            {
                // A placement with no connector id never matches by id.
                var byId = p.ConnectorId == connector.Id;
                // An empty part key turns off part matching, so connectors with blank part numbers
                // do not all match each other.
                var byPart = partKey.Length > 0 && p.PartKey == partKey;
                if (!byId && !byPart) continue;
                // Blank designators collapse into one placeholder. Duplicates are dropped after
                // trimming, keeping first-seen order.
                var shown = string.IsNullOrWhiteSpace(p.Designator) ? "(no designator)" : p.Designator.Trim();
                if (!designators.Contains(shown)) designators.Add(shown);
            }
            // A sheet with no matching placement produces no usage entry.
            if (designators.Count > 0)
                results.Add(new ConnectorUsage(index.Name, filePath, isOpenProject, sheet.Name, designators));
        }
        return results;
    }

    private static string DisplayName(string? filePath, string projectName)
    {
        // The file name takes precedence over the stored project name.
        if (!string.IsNullOrWhiteSpace(filePath)) return Path.GetFileNameWithoutExtension(filePath)!;
        return string.IsNullOrWhiteSpace(projectName) ? "Untitled Project" : projectName;
    }

    private static string SafeFullPath(string path)
    {
        // If the path cannot be resolved, the raw string is used, so exclusion then compares it as
        // given.
        try { return Path.GetFullPath(path); } catch { return path; }
    }
}
