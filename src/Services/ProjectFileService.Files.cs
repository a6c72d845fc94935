/*
 * Reads and writes whole projects as JSON, along with single sheets, recovery copies and
 * timestamped backups. Saving checks the trial limit, rebases links to the new path, stamps
 * FilePath and ModifiedAt, stores each connector's display size and each wire's sampled route
 * points, then serializes and writes the file atomically. The async save works on a deep snapshot
 * off the UI thread, while the synchronous save writes those values into the live project. Loading
 * deserializes, upgrades printed layouts, sets FilePath and repairs each formboard: shared node,
 * splice and loose-end instances, duplicate pins, and connectors matched against the library.
 */
using Newtonsoft.Json;
using System.IO;
using System.Text;
using IxdeLor.Models;

namespace IxdeLor.Services
{
    /// <summary>
    /// Loading, saving and repairing project files. These members reach the layout, library and
    /// geometry services, which need WPF; the serializer itself is in ProjectFileService.cs.
    /// </summary>
    public partial class ProjectFileService
    {
        /// <summary>
        /// Deserialize a project and upgrade the printed layout of every sheet's formboard.
        /// </summary>
        public static Project? Deserialize(string json)
        {
            // A null result skips the layout upgrade and is returned as is, so callers must handle
            // null.
            var project = JsonConvert.DeserializeObject<Project>(json, _jsonSettings);
            if (project is not null)
                foreach (var sheet in project.Sheets)
                    if (sheet.FormboardData is { } data)
                        RapidHarnessImportService.UpgradePrintedLayout(data);
            return project;
        }

        public async Task SaveProjectAsync(Project project, string filePath)
        {
            // The trial check runs before anything touches the project, so a refused save leaves
            // links, FilePath and ModifiedAt unchanged.
            Services.Licensing.TrialLimits.ThrowIfActive("Saving");
            // Links are rebased while project.FilePath still holds the previous path, since
            // FilePath is only stamped on the next line.
            PinoutProjectsService.RebaseLinks(project, filePath);

            project.FilePath = filePath;
            project.ModifiedAt = DateTime.Now;

            // Deep-copy the project together with its templates so the geometry capture
            // and JSON serialization below can run off the UI thread.
            var snapshot = HarnessSnapshot.Capture(project);

            // The background job writes display sizes and route points into the snapshot only, and
            // looks templates up among the snapshot's own templates rather than the library
            // singleton.
            var json = await Task.Run(() =>
            {
                // Record the displayed size of each node head and virtual connector view.
                CaptureDisplaySizes(snapshot.Project,
                    id => snapshot.Templates.FirstOrDefault(t => t.Id == id));
                ComputeWireRoutePoints(snapshot.Project);
                return Serialize(snapshot.Project);
            });
            // The write starts only after the background job has produced the full JSON text.
            await AtomicFile.WriteAllTextAsync(filePath, json, Encoding.UTF8);
        }

        /// <summary>
        /// Write a recovery copy without touching the project's identity — no link rebase,
        /// no FilePath or ModifiedAt stamp. The deep snapshot keeps the write isolated
        /// from the live model.
        /// </summary>
        public void SaveRecoveryCopy(Project project, string filePath)
        {
            Services.Licensing.TrialLimits.ThrowIfActive("Saving");
            var snapshot = HarnessSnapshot.Capture(project);
            CaptureDisplaySizes(snapshot.Project,
                id => snapshot.Templates.FirstOrDefault(t => t.Id == id));
            ComputeWireRoutePoints(snapshot.Project);
            // The target folder may not exist yet; CreateDirectory leaves an existing one as it
            // is.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            AtomicFile.WriteAllText(filePath, Serialize(snapshot.Project), Encoding.UTF8);
        }

        /// <summary>
        /// Runs wholly on the calling thread and writes display sizes and route points into the
        /// live project, with templates taken from the library singleton.
        /// </summary>
        public void SaveProject(Project project, string filePath)
        {
            Services.Licensing.TrialLimits.ThrowIfActive("Saving");
            PinoutProjectsService.RebaseLinks(project, filePath);

            project.FilePath = filePath;
            project.ModifiedAt = DateTime.Now;
            // Same display-size capture as SaveProjectAsync.
            CaptureDisplaySizes(project, ConnectorLibraryService.Instance.GetSymbolTemplate);
            ComputeWireRoutePoints(project);
            var json = JsonConvert.SerializeObject(project, _jsonSettings);
            AtomicFile.WriteAllText(filePath, json, Encoding.UTF8);
        }

        /// <summary>
        /// Resolve, for every connector node head and every extra connector view whose
        /// display size is missing or stale, its geometry via HarnessNodeGeometry.
        /// Failures are ignored and leave the current geometry in place.
        /// </summary>
        public static void CaptureDisplaySizes(Project project,
            Func<Guid, SymbolTemplate?> template)
        {
            // A size is resolved when it is missing, not positive in both dimensions, or its
            // stored key no longer matches the key computed now; a node at 0 by 40, for example,
            // is resolved again.
            foreach (var sheet in project.Sheets)
            {
                if (sheet.FormboardData is not { } data) continue;
                foreach (var node in data.Nodes)
                {
                    // Nodes without a connector are skipped entirely, their extra views included.
                    if (node.Connector == null) continue;

                    // Node primary head
                    if (node.DisplaySize is not { Width: > 0, Height: > 0 } ||
                        node.DisplaySizeKey != HarnessNodeGeometry.DisplaySizeKey(node))
                        { try { HarnessNodeGeometry.Resolve(
                                   node, node.TemplateId is { } tid ? template(tid) : null); } catch { } }

                    foreach (var view in node.ExtraViews)
                    {
                        if (view.DisplaySize is { Width: > 0, Height: > 0 } &&
                            view.DisplaySizeKey == HarnessNodeGeometry.DisplaySizeKey(view))
                            continue;
                        try
                        {
                            // Extra views get the default template argument, never the lookup
                            // passed in.
                            HarnessNodeGeometry.ResolveExtraView(node, view, default);
                        }
                        catch
                        {
                            // Leave DisplaySize as it is.
                        }
                    }
                }
            }
        }

        public async Task<Project?> LoadProjectAsync(string filePath)
        {
            // The missing-file check runs before the library singleton is touched or any work is
            // queued.
            if (!File.Exists(filePath))
                throw new FileNotFoundException("Project file not found", filePath);

            // Touch the connector library singleton before the formboard is restored.
            _ = ConnectorLibraryService.Instance;

            // Read, deserialize and repair off the UI thread.
            var project = await Task.Run(() =>
            {
                var json = File.ReadAllText(filePath, Encoding.UTF8);
                var p = Deserialize(json);
                if (p is not null)
                {
                    // FilePath is set before the repairs run, so they see the project's location.
                    p.FilePath = filePath;
                    RepairFormboardNodes(p);
                    RepairImportedConnectorPins(p);
                }
                return p;
            });

            return project;
        }

        /// <summary>
        /// Synchronous load on the calling thread; it runs the formboard repair but not the
        /// imported connector pin repair the async load adds.
        /// </summary>
        public Project? LoadProject(string filePath)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException("Project file not found", filePath);

            var json = File.ReadAllText(filePath, Encoding.UTF8);
            var project = Deserialize(json);
            if (project is not null)
            {
                project.FilePath = filePath;
                RepairFormboardNodes(project);
            }
            return project;
        }

        /// <summary>
        /// Sample each wire's route points along the merged trunk segments of its sheet.
        /// </summary>
        public static void ComputeWireRoutePoints(Project project)
        {
            foreach (var sheet in project.Sheets)
            {
                var data = sheet.FormboardData;
                if (data == null) continue;

                // Merged segments are computed once per sheet and shared by every wire's sampling
                // below.
                var segments = MergedSegmentService.Compute(
                    data.Wires,
                    data.BranchNodes,
                    data.StubOutLength);

                foreach (var wire in data.Wires)
                {
                    var graphPoints = wire.GetVisualPoints(data.StubOutLength);
                    // Each wire's route points are replaced outright, from its visual points at
                    // the sheet's stub-out length.
                    wire.RoutePoints = MergedSegmentService.SampleWirePath(
                        graphPoints, wire, segments, 16);
                }
            }
        }

        private static void RepairFormboardNodes(Project project)
        {
            foreach (var sheet in project.Sheets)
            {
                var data = sheet.FormboardData;
                // Sheets with no wires skip every repair step below, including the presentation
                // upgrade and the pin de-duplication.
                if (data is null || data.Wires.Count == 0) continue;

                RouteImportPresentation.Apply(sheet);

                // Recover nodes that are only referenced by wires.
                var referencedNodes = new Dictionary<Guid, FormboardNode>();
                foreach (var node in data.Nodes)
                    referencedNodes.TryAdd(node.Id, node);
                foreach (var wire in data.Wires)
                {
                    if (wire.StartNode is not null)
                        referencedNodes.TryAdd(wire.StartNode.Id, wire.StartNode);
                    if (wire.EndNode is not null)
                        referencedNodes.TryAdd(wire.EndNode.Id, wire.EndNode);
                }
                // With an empty node list and two wires ending on separate copies of node X, X is
                // added once, as the first copy seen.
                if (data.Nodes.Count == 0 && referencedNodes.Count > 0)
                    data.Nodes.AddRange(referencedNodes.Values);

                // The indexer lets a later node with a repeated id replace an earlier one here,
                // while the loose-end map below keeps the first.
                var nodesById = new Dictionary<Guid, FormboardNode>();
                foreach (var node in data.Nodes)
                    nodesById[node.Id] = node;

                var splicesById = new Dictionary<Guid, FormboardSplice>();
                foreach (var splice in data.Splices)
                    splicesById[splice.Id] = splice;

                var looseEndsById = new Dictionary<Guid, FormboardLooseEnd>();
                foreach (var le in data.LooseEnds)
                    looseEndsById.TryAdd(le.Id, le);

                foreach (var wire in data.Wires)
                {
                    // TryAdd succeeds only for an id not yet known, so a loose end referenced only
                    // by wires is appended once, however many wires use it.
                    if (wire.StartLooseEnd is not null && looseEndsById.TryAdd(wire.StartLooseEnd.Id, wire.StartLooseEnd))
                        data.LooseEnds.Add(wire.StartLooseEnd);
                    if (wire.EndLooseEnd is not null && looseEndsById.TryAdd(wire.EndLooseEnd.Id, wire.EndLooseEnd))
                        data.LooseEnds.Add(wire.EndLooseEnd);
                }

                foreach (var wire in data.Wires)
                {
                    // Each endpoint is replaced by the listed instance with the same id, so the
                    // wire and the list share one object; an id not found keeps the wire's own
                    // reference.
                    if (wire.StartNode != null && nodesById.TryGetValue(wire.StartNode.Id, out var startNode))
                        wire.StartNode = startNode;
                    if (wire.EndNode != null && nodesById.TryGetValue(wire.EndNode.Id, out var endNode))
                        wire.EndNode = endNode;
                    if (wire.StartSplice != null && splicesById.TryGetValue(wire.StartSplice.Id, out var startSplice))
                        wire.StartSplice = startSplice;
                    if (wire.EndSplice != null && splicesById.TryGetValue(wire.EndSplice.Id, out var endSplice))
                        wire.EndSplice = endSplice;
                    if (wire.StartLooseEnd != null && looseEndsById.TryGetValue(wire.StartLooseEnd.Id, out var startLooseEnd))
                        wire.StartLooseEnd = startLooseEnd;
                    if (wire.EndLooseEnd != null && looseEndsById.TryGetValue(wire.EndLooseEnd.Id, out var endLooseEnd))
                        wire.EndLooseEnd = endLooseEnd;
                }

                foreach (var node in data.Nodes)
                {
                    var pins = node.Connector?.PinConfiguration;
                    if (pins is null || pins.Count == 0) continue;
                    var seen = new HashSet<Guid>();
                    // Walking backward keeps indices of unvisited pins valid after RemoveAt and
                    // keeps the last copy of each id: ids A, B, A become B, A.
                    for (int i = pins.Count - 1; i >= 0; i--)
                        if (!seen.Add(pins[i].Id)) pins.RemoveAt(i);
                }
            }
            // Runs after relinking, so connectors swapped on listed nodes are also seen through
            // the wires that now share them.
            ReconcileConnectorsWithLibrary(project);
        }

        /// <summary>
        /// Swap embedded connector definitions for the library's copies with the same id,
        /// unless the embedded definition is preferred (see <see cref="PreferEmbeddedConnector"/>).
        /// </summary>
        private static void ReconcileConnectorsWithLibrary(Project project)
        {
            var library = ConnectorLibraryService.Instance;
            // An empty library returns at once, which also skips EnsureViewHasImage for every
            // node.
            if (library.Connectors.Count == 0) return;

            // If the library holds two connectors with one id, the later one wins.
            var byId = new Dictionary<Guid, Connector>(library.Connectors.Count);
            foreach (var c in library.Connectors) byId[c.Id] = c;

            // No swap when the node already holds the library instance or the embedded definition
            // is preferred.
            bool Swap(Connector embedded, Connector lib)
                => !ReferenceEquals(embedded, lib)
                   && !PreferEmbeddedConnector(embedded, lib);

            foreach (var sheet in project.Sheets)
            {
                var data = sheet.FormboardData;
                if (data is null) continue;
                foreach (var node in data.Nodes)
                {
                    if (node.Connector is null) continue;
                    if (byId.TryGetValue(node.Connector.Id, out var libConn) &&
                        Swap(node.Connector, libConn))
                        node.Connector = libConn;
                    // Runs for each node with a connector, swapped or not.
                    HarnessNodeGeometry.EnsureViewHasImage(node);
                }
                foreach (var wire in data.Wires)
                {
                    // Wire endpoints are checked too, covering endpoint nodes whose id was not
                    // found in the node list and so kept their own instance.
                    if (wire.StartNode?.Connector is not null &&
                        byId.TryGetValue(wire.StartNode.Connector.Id, out var startConn) &&
                        Swap(wire.StartNode.Connector, startConn))
                        wire.StartNode.Connector = startConn;
                    if (wire.EndNode?.Connector is not null &&
                        byId.TryGetValue(wire.EndNode.Connector.Id, out var endConn) &&
                        Swap(wire.EndNode.Connector, endConn))
                        wire.EndNode.Connector = endConn;
                }
            }
        }

        public async Task ExportSheetAsync(FormboardSheet sheet, string filePath)
        {
            // The sheet is written as it stands, with no display-size or route-point capture.
            var json = JsonConvert.SerializeObject(sheet, _jsonSettings);
            await AtomicFile.WriteAllTextAsync(filePath, json, Encoding.UTF8);
        }

        public async Task<FormboardSheet?> ImportSheetAsync(string filePath)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException("Sheet file not found", filePath);

            var json = await File.ReadAllTextAsync(filePath, Encoding.UTF8);
            // The imported sheet gets no layout upgrade or repair, and a literal null in the file
            // yields null.
            return JsonConvert.DeserializeObject<FormboardSheet>(json, _jsonSettings);
        }

        public void CreateBackup(string filePath)
        {
            // With no existing file there is nothing to back up, so the call does nothing.
            if (!File.Exists(filePath)) return;

            // A path with no directory part gives an empty string, so the backups folder is
            // resolved relative to the current directory.
            var backupDir = Path.Combine(Path.GetDirectoryName(filePath) ?? "", "backups");
            Directory.CreateDirectory(backupDir);

            // The name has one-second resolution; a second backup within the same second
            // overwrites the first, as overwrite is true.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var backupName = $"{Path.GetFileNameWithoutExtension(filePath)}_{timestamp}{ProjectFileExtension}";
            var backupPath = Path.Combine(backupDir, backupName);

            File.Copy(filePath, backupPath, overwrite: true);
            CleanupOldBackups(backupDir, keepCount: 10);
        }

        private void CleanupOldBackups(string backupDir, int keepCount)
        {
            // Every file with the project extension in the folder counts, newest by creation time
            // first; all past the first keepCount are deleted.
            var files = Directory.GetFiles(backupDir, $"*{ProjectFileExtension}")
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.CreationTime)
                .Skip(keepCount)
                .ToList();

            foreach (var file in files)
            {
                // A file that cannot be deleted is left in place and the rest are still tried.
                try { file.Delete(); } catch { }
            }
        }

        public bool IsValidProjectFile(string filePath)
        {
            try
            {
                // Any read or parse exception means invalid; success needs a non-null project with
                // a non-empty Id, and no upgrade or repair runs.
                var json = File.ReadAllText(filePath, Encoding.UTF8);
                var project = JsonConvert.DeserializeObject<Project>(json, _jsonSettings);
                return project is not null && project.Id != Guid.Empty;
            }
            catch
            {
                return false;
            }
        }
    }
}
