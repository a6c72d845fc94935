/*
 * Reads a project from the CT.Application COM automation server into an in-memory source model and
 * hands it to ZukenSourceBuilder to produce an import result. It also supplies geometry helpers
 * that turn routed harness fragments into branch nodes and bundle coverings. ImportAsync runs
 * ImportInternal on a dedicated STA thread; ImportInternal attaches to or starts the server, makes
 * sure the requested project is the active job, then calls ImportSourceProject, which walks
 * devices, sheets, symbols, connections and net segments through a few reusable COM handles
 * repositioned with SetId. Late-bound calls go through Invoke or the ByRef helpers, and
 * ReadSourceIds, ReadSourceLocation and ReadSourceArray throw InvalidDataException on mismatched
 * counts or missing values. HarnessSkeleton builds a snapped node graph from line fragments and
 * routes through it, and ApplySkeletonTopology consumes those routes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using IxdeLor.Models;
using System.Runtime.InteropServices;
using System.Threading;

namespace IxdeLor.Services;

public partial class ZukenProjectImportService
{
    /// <summary>
    /// The same ProgID is used to test registration, to create a new instance, and to find a
    /// running one, first by CLSID and then by a Running Object Table moniker display name.
    /// </summary>
    private const string ProgId = "CT.Application";
    /// <summary>
    /// Points per millimetre, 72 / 25.4 ≈ 2.835; the sheet drawing size and the covering search
    /// tolerances multiply millimetre values by it.
    /// </summary>
    private const double ZukenUnitsToPoints = 72.0 / 25.4;

    /// <summary>
    /// Used only by the Running Object Table fallback in TryGetRunningInstance; like the other
    /// ole32/oleaut32 imports here it returns an HRESULT, where 0 means success.
    /// </summary>
    [DllImport("ole32.dll")]
    private static extern int GetRunningObjectTable(int reserved, out System.Runtime.InteropServices.ComTypes.IRunningObjectTable prot);

    [DllImport("ole32.dll")]
    private static extern int CreateBindCtx(int reserved, out System.Runtime.InteropServices.ComTypes.IBindCtx ppbc);

    /// <summary>
    /// CLSIDFromProgID and GetActiveObject form the fast path: resolve the ProgID to a CLSID, then
    /// ask COM for the object registered as active for that class.
    /// </summary>
    [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
    private static extern int CLSIDFromProgID(string progId, out Guid clsid);

    [DllImport("oleaut32.dll")]
    private static extern int GetActiveObject(ref Guid clsid, IntPtr reserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object obj);

    /// <summary>
    /// Case-insensitive table that MapZukenColor consults for each half of a colour code; several
    /// codes share a name, e.g. "B", "K", "BK" and "BLK" all become "Black", and a code not listed
    /// passes through trimmed.
    /// </summary>
    private static readonly Dictionary<string, string> ZukenColorNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["B"] = "Black", ["K"] = "Black", ["BK"] = "Black", ["BLK"] = "Black",
        ["W"] = "White", ["WH"] = "White", ["WHT"] = "White",
        ["R"] = "Red", ["RD"] = "Red", ["RED"] = "Red",
        ["G"] = "Green", ["GN"] = "Green", ["GRN"] = "Green", ["DG"] = "Green",
        ["L"] = "Blue", ["BU"] = "Blue", ["BL"] = "Blue", ["BLU"] = "Blue",
        ["Y"] = "Yellow", ["YE"] = "Yellow", ["YEL"] = "Yellow",
        ["O"] = "Orange", ["OR"] = "Orange", ["ORG"] = "Orange",
        ["BR"] = "Brown", ["BN"] = "Brown", ["BRN"] = "Brown",
        ["GR"] = "Gray", ["GY"] = "Gray", ["GRY"] = "Gray", ["S"] = "Gray",
        ["P"] = "Pink", ["PK"] = "Pink", ["PNK"] = "Pink",
        ["V"] = "Violet", ["VI"] = "Violet", ["VT"] = "Violet",
        ["PU"] = "Purple",
        ["LG"] = "Light Green",
        ["LB"] = "Light Blue", ["SB"] = "Light Blue",
        ["T"] = "Tan", ["TN"] = "Tan", ["BE"] = "Tan",
    };

    /// <summary>True when the CT.Application ProgID exists (E3.series installed).</summary>
    public static bool IsAvailable()
    {
        // Only checks that the ProgID is registered; it neither starts the server nor checks that
        // an instance can actually be created.
        return Type.GetTypeFromProgID(ProgId) != null;
    }

    /// <summary>
    /// Imports a Zuken E3.series project (.e3s) into a IxdeLor project payload.
    /// </summary>
    /// <param name="e3sPath">Path to the .e3s project file</param>
    /// <param name="progress">Progress reporter</param>
    /// <param name="connectorLibrary">Connector library for configurator matching (passed in-memory).
    /// COM imports are executed on a dedicated STA thread; the configurator must
    /// therefore receive its library snapshot here rather than via global state.
    /// When null, the persisted connector library snapshot is used.</param>
    public Task<ZukenImportResult> ImportAsync(
        string e3sPath,
        IProgress<string>? progress = null,
        IReadOnlyList<Connector>? connectorLibrary = null)
    {
        // RunContinuationsAsynchronously keeps code awaiting the returned task from running inline
        // on the STA import thread at the moment the result is set.
        var tcs = new TaskCompletionSource<ZukenImportResult>(TaskCreationOptions.RunContinuationsAsynchronously);

        var thread = new System.Threading.Thread(() =>
        {
            try
            {
                // The fallback connector snapshot is read on the worker thread and inside the try,
                // so a failure reading it is also reported as a failed result.
                var result = ImportInternal(e3sPath, progress, connectorLibrary ?? ConnectorLibraryService.ReadConnectorSnapshot());
                tcs.TrySetResult(result);
            }
            catch (Exception ex)
            {
                // Exceptions are turned into a result with Success false, so the returned task
                // completes normally and never faults; callers must check Success and Message.
                tcs.TrySetResult(new ZukenImportResult
                {
                    Success = false,
                    Schematic = null,
                    Message = "Import failed: " + ex.Message
                });
            }
        });

        // The apartment state has to be set before Start; every COM call of the import runs on
        // this STA thread. IsBackground lets the process exit without waiting for an import still
        // in progress.
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        thread.IsBackground = true;
        thread.Name = "ZukenComImport";
        thread.Start();

        return tcs.Task;
    }

    /// <summary>
    /// Acquires the server, makes the requested project the active job, delegates the reading to
    /// ImportSourceProject, and always tears down what it set up. startedHere and projectOpenedHere
    /// record ownership so the finally block closes or quits only what this call created; an
    /// instance or project that was already running or open is left as it was.
    /// </summary>
    private ZukenImportResult ImportInternal(string e3sPath, IProgress<string>? progress,
        IReadOnlyList<Connector> connectorLibrary)
    {
        object? callerApp = null;
        object? jobObj = null;
        bool startedHere = false;
        bool projectOpenedHere = false;

        try
        {
            // ── 1. Acquire an E3 instance ───────────────────────────────
            // Prefer ATTACHING to an already-running E3.series; only start a new
            // automation instance when none is running.
            progress?.Report("Looking for a running E3.series instance...");

            // True only when an existing instance was found; it later decides whether a different
            // active project is an error and whether the open project can be reused instead of
            // calling Open.
            bool appAttachedDirectly = false;
            callerApp = TryGetRunningInstance(ProgId);
            if (callerApp != null)
            {
                appAttachedDirectly = true;
                progress?.Report("Attached to running E3.series instance.");
            }
            else
            {
                progress?.Report("No running E3.series found, starting a new instance...");
                var progType = Type.GetTypeFromProgID(ProgId)
                    ?? throw new InvalidOperationException(
                        "CT.Application COM ProgID is not registered. Is E3.series installed?");
                callerApp = Activator.CreateInstance(progType);
                if (callerApp == null)
                    throw new InvalidOperationException(
                        "Could not instantiate CT.Application. Tip: open E3.series manually " +
                        "first, then try the import again -- IxdeLor will attach to the " +
                        "running instance.");
                startedHere = true;
                progress?.Report("Started new E3.series instance.");
            }

            // If this call CREATED the instance, disable interactive dialogs and
            // suppress E3's own message boxes.
            if (startedHere)
            {
                // Applied only to an instance started here, so a running user session keeps its
                // own dialog and message settings; failures are ignored because the import can
                // proceed without them.
                try { Invoke(callerApp!, "SetEnableInteractiveDialogs", 0); } catch { }
                try { Invoke(callerApp!, "SuppressMessages", 1, 1); } catch { }
            }

            // ── 2. Attach to (or open) the selected project ─────────────
            progress?.Report("Opening project file...");

            // The job object is the handle to the server's current project; its name is compared
            // with the requested file before anything is opened.
            jobObj = Invoke(callerApp!, "CreateJobObject");
            if (jobObj == null) throw new InvalidOperationException("CreateJobObject returned null.");

            // Reuse the already-open project when we attached to a running E3 that
            // has it open. Only open if the target isn't already the active job.
            string jobName = TryGetString(jobObj, "GetName");
            string targetName = Path.GetFileNameWithoutExtension(e3sPath);
            // Either the bare file name or the name with extension counts as a match, ignoring
            // case; for "Harness.e3s" both "Harness" and "Harness.e3s" match.
            bool activeJobMatches = string.Equals(jobName, targetName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(jobName, Path.GetFileName(e3sPath), StringComparison.OrdinalIgnoreCase);

            // When attached to a running instance that already holds a named project, that project
            // must be the requested one in the same directory; otherwise the import stops before
            // Open is called, so the user's open project is never replaced.
            if (appAttachedDirectly && !string.IsNullOrWhiteSpace(jobName))
            {
                if (!activeJobMatches || !SameProjectDirectory(TryGetString(jobObj, "GetPath"), e3sPath))
                    throw new InvalidOperationException(
                        $"E3 has a different project open ('{jobName}'). Open the selected project in E3 before importing it; the existing project was left unchanged.");
            }

            // Starting at 1 lets the reuse branch pass the later opened == 0 check without calling
            // Open.
            int opened = 1; // 1 = job was already open / became open
            if (appAttachedDirectly && !string.IsNullOrEmpty(jobName) && activeJobMatches)
            {
                projectOpenedHere = false;
                progress?.Report($"  using the project already open in E3: {jobName}");
            }
            else
            {
                // Open's integer return is the success signal: 0 is failure, and any non-zero
                // value marks the project as opened here so the finally block closes it again.
                opened = ConvertToInt(Invoke(jobObj, "Open", e3sPath));
                projectOpenedHere = opened != 0;
            }

            if (opened == 0)
            {
                // Both values come through TryGetString and may be empty; the detail suffix is
                // added only when at least one of them has text.
                string errCode = TryGetString(callerApp!, "GetLastErrorCode");
                string errStr = TryGetString(callerApp!, "GetLastErrorString");
                string detail = (string.IsNullOrEmpty(errCode) && string.IsNullOrEmpty(errStr))
                    ? "" : $" (E3 error: {errCode} {errStr})";
                throw new InvalidOperationException(
                    $"Job.Open returned 0 -- E3 could not open '{e3sPath}'.{detail}\n\n" +
                    "Likely causes:\n" +
                    " - License feature not available on your dongle (e.g. E3.cable required to open .e3s cable projects). Check the FlexNet popup if it appears.\n" +
                    " - The project file is already open in another E3 instance — close it first.\n" +
                    " - The .e3s file is from a newer E3 version than the one installed.");
            }

            // The active job's name and directory are checked again after opening, because a
            // successful Open alone does not show which project the instance now holds; a blank
            // name also fails this check.
            string openedName = TryGetString(jobObj, "GetName");
            string targetFile = Path.GetFileNameWithoutExtension(e3sPath);
            if (string.IsNullOrWhiteSpace(openedName)
                || (!string.Equals(openedName, targetFile, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(openedName, Path.GetFileName(e3sPath), StringComparison.OrdinalIgnoreCase)
                    || !SameProjectDirectory(TryGetString(jobObj, "GetPath"), e3sPath)))
            {
                throw new InvalidOperationException(
                    $"E3 opened project '{openedName}' but '{targetFile}' was requested. " +
                    "A stale E3.series automation instance is holding a different project — close all E3.series windows (check Task Manager for hidden ones) and re-import.");
            }

            progress?.Report($"  opened project: {(string.IsNullOrEmpty(openedName) ? targetFile : openedName)}");

            // Reached only once the active job is confirmed to be the requested file; all reading
            // happens while jobObj and callerApp are still alive, before the finally block
            // releases them.
            return ImportSourceProject(jobObj, e3sPath, progress, connectorLibrary);
        }
        catch (Exception ex)
        {
            // Any exception from acquiring, opening or reading ends up here as a failed result
            // carrying the exception message; the finally block still runs afterwards.
            return new ZukenImportResult
            {
                Success = false,
                Schematic = null,
                Message = "Import failed: " + ex.Message
            };
        }
        finally
        {
            // Release COM objects
            if (jobObj != null)
            {
                // Close the project only if this import opened it.
                if (projectOpenedHere)
                {
                    // Close is tried only for a project this call opened, and its failure is
                    // ignored so the release and Quit below still run.
                    try { Invoke(jobObj, "Close"); } catch { }
                }
                try { System.Runtime.InteropServices.Marshal.ReleaseComObject(jobObj); } catch { }
            }
            if (callerApp != null)
            {
                // Quit the instance only if this import started it.
                if (startedHere)
                {
                    // Quit is sent only to an instance this call created, so an attached user
                    // session keeps running with its project.
                    try { Invoke(callerApp, "Quit"); } catch { }
                }
                try { System.Runtime.InteropServices.Marshal.ReleaseComObject(callerApp); } catch { }
            }

            // Force GC to release COM handles
            GC.Collect();
            // Blocks until finalizers queued by the collection above have run, so wrappers that
            // are no longer referenced drop their COM references before the thread ends.
            GC.WaitForPendingFinalizers();
        }
    }

    /// <summary>
    /// True when the directory reported by the job equals the requested file's directory once both
    /// are made absolute and stripped of trailing separators, ignoring case; "C:\Proj\" and
    /// "C:\Proj\Harness.e3s" match. A blank directory never matches.
    /// </summary>
    private static bool SameProjectDirectory(string directory, string requestedFile)
        => !string.IsNullOrWhiteSpace(directory)
           && string.Equals(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                            Path.GetDirectoryName(Path.GetFullPath(requestedFile))?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Attaches to an E3.series instance that is ALREADY RUNNING. Uses GetActiveObject
    /// first, then enumerates the Running Object Table for a 'CT.Application' moniker.
    /// </summary>
    private static object? TryGetRunningInstance(string progId)
    {
        // Fast path: direct ROT lookup by CLSID.
        try
        {
            // The fast path returns only when both calls report 0 and an object came back; any
            // other outcome, including an exception, falls through to the ROT enumeration.
            if (CLSIDFromProgID(progId, out Guid clsid) == 0)
            {
                if (GetActiveObject(ref clsid, IntPtr.Zero, out object? obj) == 0 && obj != null)
                    return obj;
            }
        }
        catch { /* fall through to ROT enumeration */ }

        // Fallback: enumerate the ROT for a matching moniker display name.
        System.Runtime.InteropServices.ComTypes.IRunningObjectTable? rot = null;
        System.Runtime.InteropServices.ComTypes.IEnumMoniker? enumMon = null;
        try
        {
            // Without a Running Object Table or its enumerator there is nothing to search, so null
            // is returned and the caller starts a new instance.
            if (GetRunningObjectTable(0, out rot) != 0 || rot == null) return null;
            rot.EnumRunning(out enumMon);
            if (enumMon == null) return null;

            enumMon.Reset();
            var monikers = new System.Runtime.InteropServices.ComTypes.IMoniker[1];
            IntPtr fetched = IntPtr.Zero;

            // Next returns 0 while it fetched a moniker; any other result ends the loop, and null
            // is returned when no moniker matched.
            while (enumMon.Next(1, monikers, fetched) == 0)
            {
                System.Runtime.InteropServices.ComTypes.IMoniker? moniker = monikers[0];
                if (moniker == null) continue;
                string? name = null;
                try
                {
                    // A fresh bind context is created for each moniker only to read its display
                    // name and is released right after; a moniker whose name cannot be read is
                    // skipped.
                    CreateBindCtx(0, out var bindCtx);
                    if (bindCtx != null)
                    {
                        moniker.GetDisplayName(bindCtx, null, out name);
                        Marshal.ReleaseComObject(bindCtx);
                    }
                }
                catch { }

                // A case-insensitive substring test of the display name against the ProgID; the
                // first running object whose moniker name contains it is returned.
                if (!string.IsNullOrEmpty(name)
                    && name.IndexOf(progId, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        rot.GetObject(moniker, out object obj);
                        Marshal.ReleaseComObject(moniker);
                        return obj;
                    }
                    catch { }
                }
                // Each non-matching moniker, and a matching one whose GetObject failed, is
                // released before the next one is fetched.
                Marshal.ReleaseComObject(moniker);
            }
            return null;
        }
        catch { return null; }
        finally
        {
            // Runs on every path, including the early returns, so the enumerator and the table are
            // always released.
            if (enumMon != null) Marshal.ReleaseComObject(enumMon);
            if (rot != null) Marshal.ReleaseComObject(rot);
        }
    }

    /// <summary>
    /// Late-bound call through reflection on the COM object's runtime type with arguments passed by
    /// value; COM errors surface as exceptions for the caller to handle.
    /// </summary>
    private static object? Invoke(object comObj, string method, params object?[] args)
    {
        return comObj.GetType().InvokeMember(method,
            BindingFlags.InvokeMethod, null, comObj, args);
    }

    /// <summary>
    /// Calls a COM method whose single parameter is declared ByRef and returns the
    /// value written into it. The argument buffer is passed with parameter-modifier
    /// IsByRef set for that slot.
    /// Returns the populated output (index 0 of the buffer) and sets
    /// <paramref name="returnValue"/> to the method's Int32 return code.
    /// </summary>
    private static object? InvokeWithOutParam(object comObj, string method, out int returnValue)
    {
        var args = new object?[1]; // index 0 = the ByRef output
        var paramModifiers = new ParameterModifier[1];
        // Marking slot 0 ByRef makes the marshaler copy the value the COM method writes back into
        // args[0], which is what this method returns.
        paramModifiers[0] = new ParameterModifier(1);
        paramModifiers[0][0] = true; // arg 0 is ByRef

        var result = comObj.GetType().InvokeMember(method,
            BindingFlags.InvokeMethod, null, comObj, args, paramModifiers, null, null);
        // A null or non-numeric return becomes 0 through ConvertToInt, which callers read as
        // failure.
        returnValue = ConvertToInt(result);
        return args[0];
    }

    /// <summary>
    /// Like <see cref="InvokeWithOutParam"/> but for an E3 method that returns SEVERAL
    /// values through ByRef parameters; a buffer slot is passed for each of them.
    /// </summary>
    /// <param name="comObj">The COM object hosting the method.</param>
    /// <param name="method">E3 method name (e.g. "GetDrawingArea").</param>
    /// <param name="paramCount">Number of ByRef out parameters.</param>
    /// <param name="returnValue">The method's Int32 return code.</param>
    /// <returns>
    /// The populated output buffer, one slot per parameter. Read the slots with
    /// <see cref="ConvertToInt"/> / <see cref="ToIntArray"/> depending on the declared type.
    /// </returns>
    private static object?[] InvokeWithOutParams(object comObj, string method, int paramCount, out int returnValue)
    {
        var args = new object?[paramCount]; // one slot per ByRef output
        var paramModifier = new ParameterModifier(paramCount);
        // Every slot is ByRef, e.g. four for GetDrawingArea or five for GetSchemaLocation; the
        // slots start as null and are filled by the call.
        for (int i = 0; i < paramCount; i++)
            paramModifier[i] = true; // all outputs are ByRef

        // InvokeMember takes an array of modifiers, but one ParameterModifier describes all
        // argument slots, so the array holds exactly one.
        var paramModifiers = new ParameterModifier[1];
        paramModifiers[0] = paramModifier;

        var result = comObj.GetType().InvokeMember(method,
            BindingFlags.InvokeMethod, null, comObj, args, paramModifiers, null, null);
        returnValue = ConvertToInt(result);
        return args;
    }

    /// <summary>
    /// Creates branch nodes where three or more routed cables share a junction
    /// vertex, then applies bundle coverings to each cable leg between branch
    /// nodes from the nearby tube/tape fragments.
    /// </summary>
    internal static void ApplySkeletonTopology(
        FormboardData formboard,
        List<(FormboardWire Wire, HarnessSkeleton.RouteResult Route)> skeletonRoutedWires,
        List<(Point2D A, Point2D B, int Kind)> canvasFrags,
        bool preferTips, IProgress<string>? progress)
    {
        // ---- detect shared geometry junctions across all cables ----
        var junctions = new Dictionary<(int, int), (Point2D P, List<FormboardWire> Wires)>();
        // Only route points flagged as skeleton junctions are collected; they are keyed on
        // coordinates rounded to 0.1 unit, so (12.34, 5.67) becomes key (123, 57), and each wire
        // is listed once per key even if its route passes there twice.
        foreach (var (wire, route) in skeletonRoutedWires)
        {
            for (int i = 0; i < route.Points.Count; i++)
            {
                if (!route.JunctionFlags[i])
                {
                    continue;
                }

                var p = route.Points[i];
                var key = ((int)Math.Round(p.X * 10.0), (int)Math.Round(p.Y * 10.0));
                if (!junctions.TryGetValue(key, out var jn))
                {
                    junctions[key] = jn = (p, new List<FormboardWire>());
                }

                if (!jn.Wires.Contains(wire))
                {
                    jn.Wires.Add(wire);
                }
            }
        }

        int bpCounter = 1;
        var dedupe = 56.69291338582678; // BP sites stay ≥ 20mm apart
        var bpSites = new List<Point2D>();
        // Junctions are visited most-shared first, so when two candidates lie closer than the
        // dedupe distance, the one with more cables gets the branch node.
        foreach (var (p, wires) in junctions.Values.OrderByDescending(e => e.Wires.Count))
        {
            // A physical branch node marks where a trunk separates into twigs or
            // legs: it is shared by three or more cables. A two-cable corner is a
            // geometry vertex, not a branch node.
            if (wires.Count < 3) continue;
            if (bpSites.Any(m => Distance(m, p) < dedupe)) continue;

            // The cables must also leave this vertex in more than two directions.
            var neighbours = new HashSet<(int, int)>();
            // For each cable the first waypoint within 0.01 of the junction supplies its previous
            // and next waypoints, rounded to whole units; cables that all pass straight through
            // give only two distinct neighbours and the junction is skipped.
            foreach (var w in wires)
            {
                for (int i = 0; i < w.Waypoints.Count; i++)
                {
                    if (Math.Abs(w.Waypoints[i].X - p.X) > 0.01 || Math.Abs(w.Waypoints[i].Y - p.Y) > 0.01)
                        continue;
                    if (i > 0)
                        neighbours.Add(((int)Math.Round(w.Waypoints[i - 1].X), (int)Math.Round(w.Waypoints[i - 1].Y)));
                    if (i < w.Waypoints.Count - 1)
                        neighbours.Add(((int)Math.Round(w.Waypoints[i + 1].X), (int)Math.Round(w.Waypoints[i + 1].Y)));
                    break;
                }
            }
            if (neighbours.Count <= 2) continue;

            // The branch's principal trunk continues through the node; every other
            // cable joining there is a connected branch leg.
            var principal = wires.OrderByDescending(w => PathLength(w.Waypoints)).First();
            // Branch nodes are numbered BP1, BP2 and so on in creation order; the cable with the
            // longest waypoint path becomes the parent and every other cable at the junction is
            // recorded as a connected branch.
            var bp = new BranchNode { Position = p, Name = $"BP{bpCounter}", Label = $"BP{bpCounter}", ParentWireId = principal.Id };
            foreach (var w in wires)
                if (!ReferenceEquals(w, principal))
                    bp.ConnectedBranches.Add(w.Id);
            formboard.BranchNodes.Add(bp);
            bpSites.Add(p);
            bpCounter++;
        }
        if (bpCounter > 1)
            progress?.Report($"  created {bpCounter - 1} branch nodes at bundle junctions");

        // Apply coverings per leg; legs are bounded by the branch nodes each cable
        // passes through. A range already covered by a longer cable is skipped.
        var coveredSamples = new List<Point2D>();
        double coveredRadius = 42.51968503937008; // 15mm
        int coveringApplied = 0;
        // Cables are handled longest first, so the coveredSamples check lets the longest cable
        // claim a covered stretch before shorter cables that run along it.
        foreach (var (wire, route) in skeletonRoutedWires.OrderByDescending(t => PathLength(t.Wire.Waypoints)))
        {
            var boundaries = new List<int>();
            // A boundary is any waypoint index within 1 unit on both axes of a branch node; the
            // inner break adds each index at most once even when several nodes are near it.
            for (int i = 0; i < wire.Waypoints.Count; i++)
            {
                foreach (var bn in formboard.BranchNodes)
                {
                    if (Math.Abs(wire.Waypoints[i].X - bn.Position.X) < 1.0 &&
                        Math.Abs(wire.Waypoints[i].Y - bn.Position.Y) < 1.0)
                    {
                        boundaries.Add(i);
                        break;
                    }
                }
            }

            int leg = 0;
            int recordedLeg = 0;
            // The last waypoint index is appended so the final leg runs to the cable end; a
            // boundary at or before the current leg start, such as index 0, is skipped without
            // advancing the leg counter.
            foreach (int boundary in boundaries.Concat(new[] { wire.Waypoints.Count - 1 }))
            {
                if (boundary <= leg)
                    continue;

                // Measure which covering kind lies along this leg
                var coveringOrientation = new Dictionary<int, double>();
                var totalDist = 0.0;
                // Each segment of the leg is sampled at its midpoint and its length is credited to
                // the nearest covering kind, with kind 0 when none lies within the tolerance of 60
                // mm (preferTips) or 15 mm, converted to points.
                for (int ci = leg; ci < boundary && ci < route.Points.Count - 1; ci++)
                {
                    var segDist = Distance(route.Points[ci], route.Points[ci + 1]);
                    totalDist += segDist;
                    var mid = new Point2D(
                        (route.Points[ci].X + route.Points[ci + 1].X) / 2.0,
                        (route.Points[ci].Y + route.Points[ci + 1].Y) / 2.0);
                    var tol = (preferTips ? 60 : 15) * ZukenUnitsToPoints;
                    var kind = NearestCoveringKind(canvasFrags, mid, tol);
                    coveringOrientation[kind] = coveringOrientation.TryGetValue(kind, out var existing)
                        ? existing + segDist : segDist;
                }
                // The dominant covering is the non-zero kind with the most length, and it must
                // cover at least 30% of the leg: on a 100-unit leg, 35 units near tape qualifies,
                // 25 does not. With no non-zero kind, FirstOrDefault yields Kind 0 and nothing is
                // applied.
                var dominant = coveringOrientation.Where(kv => kv.Key != 0)
                    .OrderByDescending(kv => kv.Value).Select(kv => (Kind: kv.Key, Length: kv.Value))
                    .FirstOrDefault();
                if (dominant.Kind != 0 && totalDist > 0 && dominant.Length / totalDist >= 0.3)
                {
                    // The leg's midpoint along its path is tested against midpoints already
                    // covered by earlier, longer cables; within 15 mm of one, the leg is treated
                    // as already covered.
                    var markPt = MidpointAlong(route.Points, leg, boundary);
                    if (!coveredSamples.Any(c => (c.X - markPt.X) * (c.X - markPt.X) + (c.Y - markPt.Y) * (c.Y - markPt.Y)
                                                 <= coveredRadius * coveredRadius))
                    {
                        // Kinds 1, 5 and 6 map to tape, spiral and heat shrink; every other
                        // non-zero kind becomes split loom, and kinds 2, 3 and 4 also set its
                        // size.
                        var kindType = dominant.Kind switch
                        {
                            1 => CoveringType.Tape,
                            5 => CoveringType.Spiral,
                            6 => CoveringType.HeatShrink,
                            _ => CoveringType.SplitLoom,
                        };
                        // All coverings of a cable share the key "{Id}:0"; LegIndex tells the legs
                        // apart. recordedLeg counts every leg of positive length, so it stays
                        // aligned with the leg order even when earlier legs got no covering.
                        var covKey = $"{wire.Id}:0";
                        var newCov = WireCovering.CreateDefault(kindType);
                        if (dominant.Kind == 2) newCov.Size = "1/4";
                        else if (dominant.Kind == 3) newCov.Size = "1/2";
                        else if (dominant.Kind == 4) newCov.Size = "3/4";
                        newCov.LegIndex = recordedLeg;
                        newCov.ShowLabel = false;
                        if (!formboard.SegmentCoverings.TryGetValue(covKey, out var covList))
                            formboard.SegmentCoverings[covKey] = covList = new List<WireCovering>();
                        covList.Add(newCov);
                        coveringApplied++;
                        // Mark every source segment in this range as covered
                        for (int ci = leg; ci < boundary; ci++)
                        {
                            coveredSamples.Add(new Point2D(
                                (route.Points[ci].X + route.Points[ci + 1].X) / 2.0,
                                (route.Points[ci].Y + route.Points[ci + 1].Y) / 2.0));
                        }
                    }
                }
                // The next leg starts where this one ended, whether or not a covering was applied.
                leg = boundary;
                recordedLeg++;
            }
        }
        if (coveringApplied > 0)
            progress?.Report($"  applied {coveringApplied} bundle covering(s) from tube/tape symbols");
    }

    /// <summary>Transforms source polyline coordinates into sheet space.</summary>
    private static List<Point2D> TransformPolyline(double[] xs, double[] ys, double sheetX1, double sheetY2)
    {
        return ZukenGeometry.Transform(xs, ys, sheetX1, sheetY2);
    }

    /// <summary>Chains polyline segments (each stored in stroke order) end-to-end from
    /// the endpoint nearest <paramref name="start"/> to the one nearest
    /// <paramref name="end"/>.</summary>
    private static List<Point2D> ChainPolylines(List<List<Point2D>> polylines, Point2D start, Point2D end)
    {
        return ZukenGeometry.Chain(polylines, start, end);
    }

    /// <summary>Parses the rotation out of a string like "ROTATE_ANGLE_90".</summary>
    private static double ParseRotation(object? rotationArg)
    {
        // Skips leading characters up to the first digit, '-' or '.', then the remaining text must
        // parse as an invariant-culture number: "ROTATE_ANGLE_90" gives 90, while null, blank
        // text, text without digits, or text after the number gives 0.
        var s = rotationArg?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(s)) return 0;
        int i = 0;
        while (i < s.Length && !(char.IsDigit(s[i]) || s[i] == '-' || s[i] == '.')) i++;
        return double.TryParse(s[i..], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0;
    }

    /// <summary>Finds an embedded connector's device id: first via its real pin ids
    /// (fast, handles multi-pin connectors), with a SetId(original pin id) fallback
    /// for type-symbol views whose embedded pin ids are invalid placeholders.</summary>
    private static int ResolveSymbolDevice(
        object symbolObj,
        object pinObj,
        Dictionary<int, int> pinIdToDevId)
    {
        try
        {
            // The symbol's device pin ids are tried in order, and the first one that is a known
            // pin id decides the device.
            var rawDevPinIds = InvokeWithOutParam(symbolObj, "GetDevicePinIds",
                out var devPinCount);
            var devPinIds = ToIntArray(rawDevPinIds);
            for (int d = 0; d < devPinIds.Length; d++)
            {
                int id = devPinIds[d];
                if (pinIdToDevId.TryGetValue(id, out int devId))
                    return devId;
                try
                {
                    // Otherwise the shared pin handle is moved to that id and its original id
                    // looked up; the handle is left on the last id tried, so callers reselect it
                    // before reading any pin.
                    Invoke(pinObj, "SetId", id);
                    int orig = ConvertToInt(Invoke(pinObj, "GetOriginalId"));
                    if (orig != 0 && pinIdToDevId.TryGetValue(orig, out int devId2))
                        return devId2;
                }
                catch { }
            }
        }
        catch { }
        // 0 when no pin maps to a known device or a call throws; 0 is never a device key, because
        // ReadSourceIds drops ids of 0 or less.
        return 0;
    }

    /// <summary>Maps an E3 colour code (BR/BU/BK/RD/WH/…, possibly "X/S" dual-coloured)
    /// to a display name IxdeLor colour matching understands, plus the
    /// second colour of a dual-coloured code.</summary>
    private static (string colour, string? supp1) MapZukenColor(string code)
    {
        static string Map(string p) =>
            ZukenColorNames.TryGetValue(p.Trim(), out var n) ? n : p.Trim();

        if (string.IsNullOrWhiteSpace(code))
            return ("", null);

        // Splits at the first '/' only: "BK/RD" gives ("Black", "Red"), while "GN/YE/X" has a
        // second part "YE/X" that is not in the table and is returned as is.
        var parts = code.Split('/', 2);
        var colour = Map(parts[0]);
        var supp1 = parts.Length > 1 ? Map(parts[1]) : null;
        return (colour, supp1);
    }


    // E3.series reports cross-section as "AWG24" (no space); the renderer's wire
    // gauge parser expects "24 AWG". Normalise so trunk spec tables classify it.
    private static string NormalizeGauge(string gauge)
    {
        gauge = gauge.Trim();
        // "AWG24" becomes "24 AWG" and "awg 20.5" becomes "20.5 AWG"; anything else, such as a
        // metric cross-section, is returned trimmed but otherwise unchanged.
        var m = System.Text.RegularExpressions.Regex.Match(gauge, @"^AWG\s*(\d+(?:\.\d+)?)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value + " AWG" : gauge;
    }

    /// <summary>Safely invokes a 0-arg method and returns the string result.</summary>
    private static string TryGetString(object comObj, string method)
    {
        // A thrown exception and a null result both become an empty string, so callers cannot tell
        // a failed call from an empty value.
        try { return Invoke(comObj, method)?.ToString() ?? string.Empty; }
        catch { return string.Empty; }
    }

    /// <summary>Converts a COM method return value (Int32 on this marshaler) to int.</summary>
    private static int ConvertToInt(object? value)
    {
        if (value == null) return 0;
        // Values that cannot be converted become 0, which callers treat as failure or as not
        // found.
        try { return Convert.ToInt32(value); } catch { return 0; }
    }

    /// <summary>
    /// Converts an E3 ID-array [Out] parameter to int[], dropping id 0 (E3 uses 0
    /// as an invalid/separator ID in these arrays). A value that is not an array
    /// yields an empty result.
    /// </summary>
    private static int[] ToIntArray(object? rawArray)
    {
        if (rawArray is System.Array arr)
        {
            if (arr.Length == 0) return Array.Empty<int>();
            var result = new List<int>(arr.Length);
            // COM arrays need not start at index 0, so the loop runs from the array's own lower to
            // upper bound; nulls, unconvertible values and zeros are dropped.
            int lower = arr.GetLowerBound(0), upper = arr.GetUpperBound(0);
            for (int i = lower; i <= upper; i++)
            {
                var val = arr.GetValue(i);
                if (val == null) continue;
                int id;
                try { id = Convert.ToInt32(val); } catch { continue; }
                if (id != 0) result.Add(id);
            }
            return result.ToArray();
        }
        return Array.Empty<int>();
    }

    /// <summary>
    /// A case-insensitive substring test, so type names such as "CONVOLUTED TUBE" or "Heat Shrink"
    /// count as coverings.
    /// </summary>
    private static bool IsPathCoveringSymbol(string typeName)
        => new[] { "TUB", "TAPE", "SPIRAL", "SHRINK", "CONVOLUT", "SLEEV", "LOOM" }
            .Any(k => typeName.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);

    private static double Distance(Point2D a, Point2D b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Like TransformPolyline and ChainPolylines, this forwards to ZukenGeometry without changing
    /// its arguments or result.
    /// </summary>
    private static List<Point2D> MatchDrawnPath(List<List<Point2D>> paths, Point2D start, Point2D end, double tol)
    {
        return ZukenGeometry.Match(paths, start, end, tol);
    }

    private static double PathLength(List<Point2D> pts)
    {
        double length = 0;
        // Sum of the straight segment lengths; a list with fewer than two points gives 0.
        for (int i = 0; i < pts.Count - 1; i++)
            length += Distance(pts[i], pts[i + 1]);
        return length;
    }

    /// <summary>Returns the kind of the nearest covering fragment (non-zero kind)
    /// within <paramref name="maxDist"/> of <paramref name="p"/>, or 0.</summary>
    private static int NearestCoveringKind(List<(Point2D A, Point2D B, int Kind)> frags, Point2D p, double maxDist)
    {
        // Starting the best distance at maxDist squared means only fragments strictly closer than
        // maxDist can win, and kind 0 is returned when none does.
        double bestSq = maxDist * maxDist;
        int bestKind = 0;
        foreach (var (a, b, kind) in frags)
        {
            if (kind == 0) continue;
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double lenSq = dx * dx + dy * dy;
            // The point is projected onto the fragment and clamped to its ends: for fragment
            // (0,0)-(10,0), p = (5,3) gives t = 0.5 and distance 3, and p = (14,3) clamps to t = 1
            // and distance 5. A zero-length fragment is measured from A.
            double t = lenSq < 1e-9 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq, 0, 1);
            double ex = p.X - (a.X + dx * t);
            double ey = p.Y - (a.Y + dy * t);
            double distSq = ex * ex + ey * ey;
            if (distSq < bestSq)
            {
                bestSq = distSq;
                bestKind = kind;
            }
        }
        return bestKind;
    }

    /// <summary>Point halfway along the polyline between indices
    /// <paramref name="start"/> and <paramref name="end"/>.</summary>
    private static Point2D MidpointAlong(List<Point2D> pts, int start, int end)
    {
        // For points (0,0), (10,0), (10,10) with start 0 and end 2 the total is 20 and half is 10,
        // reached at the end of the first segment, giving (10,0). Zero-length segments are never
        // chosen; if all are, the end point, clamped to the list, is returned.
        double total = 0;
        for (int i = start; i < end; i++)
            total += Distance(pts[i], pts[i + 1]);
        double half = total / 2;
        double walked = 0;
        for (int i = start; i < end; i++)
        {
            double seg = Distance(pts[i], pts[i + 1]);
            if (walked + seg >= half && seg > 1e-9)
            {
                double t = (half - walked) / seg;
                return new Point2D(pts[i].X + (pts[i + 1].X - pts[i].X) * t,
                                   pts[i].Y + (pts[i + 1].Y - pts[i].Y) * t);
            }
            walked += seg;
        }
        return pts[Math.Min(end, pts.Count - 1)];
    }

    /// <summary>
    /// Builds a ZukenSourceProject in the unit system GetMeasure reports, converting coordinates
    /// and lengths to millimetres with factor. One COM handle per object kind is reused and
    /// repositioned by SetSourceId, so the reading order matters; handles made through Create are
    /// released in reverse order in the finally block whether reading succeeds or throws.
    /// Exceptions not caught here reach ImportInternal and end as a failed import.
    /// </summary>
    private ZukenImportResult ImportSourceProject(object job, string path, IProgress<string>? progress,
        IReadOnlyList<Connector> connectorLibrary)
    {
        var source = new ZukenSourceProject { Path = path, Units = RequiredString(job, "GetMeasure") };
        double factor = ZukenGeometry.MillimetresPerUnit(source.Units);
        var handles = new List<object>();

        object Create(string method)
        {
            // A null handle stops the import; each handle is registered for release as soon as it
            // exists.
            var handle = Invoke(job, method) ?? throw new InvalidDataException(method + " returned no object.");
            handles.Add(handle);
            return handle;
        }

        // Records an issue in the source report and echoes it on progress, so callers see review
        // items while the import runs.
        void Issue(string code, string message, int? sheet = null, int? id = null)
        {
            source.Report.Issues.Add(new ZukenImportIssue { Code = code, Message = message, SheetId = sheet, ObjectId = id });
            progress?.Report("Review: " + message);
        }

        // Throws through RequiredDouble when the raw value is missing or not finite, so a bad
        // sheet bound aborts the import instead of producing a zero-sized sheet.
        double Scaled(object? raw) => RequiredDouble(raw) * factor;

        try
        {
            progress?.Report("Reading source in " + source.Units + "; preserving sheet coordinates and source lengths.");
            var device = Create("CreateDeviceObject");
            var pin = Create("CreatePinObject");
            var sheet = Create("CreateSheetObject");
            var symbol = Create("CreateSymbolObject");
            var connection = Create("CreateConnectionObject");
            var segment = Create("CreateNetSegmentObject");
            var connectLine = Create("CreateConnectLineObject");
            var text = Create("CreateTextObject");

            // ── Devices and their pins ──
            var pinIdToDevId = new Dictionary<int, int>();
            // pinIdToDevId maps each pin id to the device that listed it; a pin id listed under
            // two devices ends up mapped to the one read last.
            foreach (int deviceId in ReadSourceIds(job, "GetAllDeviceIds"))
            {
                SetSourceId(device, deviceId);
                var sourceDevice = new ZukenSourceDevice
                {
                    Id = deviceId,
                    Name = TryGetString(device, "GetName"),
                    Part = TryGetString(device, "GetComponentName")
                };
                sourceDevice.ComponentName = sourceDevice.Part;
                // A non-blank MfgPN attribute replaces Part, while ComponentName keeps the
                // component name either way.
                var mfgPart = Convert.ToString(Invoke(device, "GetAttributeValue", "MfgPN")) ?? "";
                if (!string.IsNullOrWhiteSpace(mfgPart))
                    sourceDevice.Part = mfgPart.Trim();
                sourceDevice.Function = Convert.ToString(Invoke(device, "GetAttributeValue", "Function")) ?? "";
                // Splices are recognised only by a device name starting with "-SP", ignoring case.
                sourceDevice.Splice = sourceDevice.Name.StartsWith("-SP", StringComparison.OrdinalIgnoreCase);
                foreach (int pinId in ReadSourceIds(device, "GetAllPinIds"))
                {
                    SetSourceId(pin, pinId);
                    sourceDevice.Pins[pinId] = TryGetString(pin, "GetName");
                    pinIdToDevId[pinId] = deviceId;
                }
                source.Devices[deviceId] = sourceDevice;
            }

            // ── Sheets, including those only reachable through placed symbols or embedding ──
            var sheetIds = ReadSourceIds(job, "GetAllSheetIds").ToHashSet();
            var symbolsBySheet = new Dictionary<int, List<int>>();
            foreach (int symbolId in ReadSourceIds(job, "GetSymbolIds"))
            {
                SetSourceId(symbol, symbolId);
                var location = ReadSourceLocation(symbol);
                if (location.HasValue)
                {
                    int locationSheet = location.Value.Item1;
                    sheetIds.Add(locationSheet);
                    if (!symbolsBySheet.TryGetValue(locationSheet, out var sheetSymbols))
                        symbolsBySheet[locationSheet] = sheetSymbols = new List<int>();
                    sheetSymbols.Add(symbolId);
                }
            }

            // Breadth-first search over embedded sheets; HashSet.Add guards each enqueue, so every
            // sheet is visited once and nested embedded sheets are found as well.
            var pending = new Queue<int>(sheetIds);
            while (pending.TryDequeue(out int pendingSheet))
            {
                SetSourceId(sheet, pendingSheet);
                foreach (int embedded in ReadSourceIds(sheet, "GetEmbeddedSheetIds"))
                {
                    if (sheetIds.Add(embedded))
                        pending.Enqueue(embedded);
                }
            }
            if (sheetIds.Count == 0)
                throw new InvalidDataException("E3 returned no source sheets; the project may not be open.");

            progress?.Report($"Found {source.Devices.Count} devices, {symbolsBySheet.Sum(g => g.Value.Count)} placed symbols, and {sheetIds.Count} sheets/regions.");

            // Sheets are read in ascending id order, which is also the order of source.Sheets.
            foreach (int sheetId in sheetIds.OrderBy(id => id))
            {
                SetSourceId(sheet, sheetId);
                // Clipboard parts get no sheet entry and none of their symbols are read.
                if (ConvertToInt(Invoke(sheet, "IsClipboardPart")) == 1)
                    continue;

                // GetDrawingArea writes two corners; Min and Max ensure Left ≤ Right and Bottom ≤
                // Top whatever the corner order, and a result of 0 or less aborts the whole
                // import.
                var area = InvokeWithOutParams(sheet, "GetDrawingArea", 4, out int areaResult);
                if (areaResult <= 0)
                    throw new InvalidDataException($"Unable to read bounds of sheet {sheetId}.");

                var sourceSheet = new ZukenSourceSheet
                {
                    Id = sheetId,
                    Name = TryGetString(sheet, "GetName"),
                    ParentId = ConvertToInt(Invoke(sheet, "GetParentSheetId")),
                    IsFormboard = ConvertToInt(Invoke(sheet, "IsFormboard")) == 1,
                    Left = Math.Min(Scaled(area[0]), Scaled(area[2])),
                    Right = Math.Max(Scaled(area[0]), Scaled(area[2])),
                    Bottom = Math.Min(Scaled(area[1]), Scaled(area[3])),
                    Top = Math.Max(Scaled(area[1]), Scaled(area[3]))
                };
                source.Sheets.Add(sourceSheet);
                progress?.Report($"Reading sheet '{sourceSheet.Name}' ({sheetId}) independently.");

                // The union of the sheet's symbol lists and the symbols located on it,
                // deduplicated so each symbol is read once per sheet.
                var sheetSymbolIds = ReadSourceIds(sheet, "GetSymbolIds")
                    .Concat(ReadSourceIds(sheet, "GetInsideSymbolIds"))
                    .Concat(symbolsBySheet.GetValueOrDefault(sheetId) ?? new List<int>())
                    .Distinct()
                    .ToArray();
                foreach (int symbolId in sheetSymbolIds)
                {
                    // A failure in one symbol becomes a SymbolRead issue and reading moves on to
                    // the next symbol.
                    try
                    {
                        SetSourceId(symbol, symbolId);
                        var location = ReadSourceLocation(symbol);
                        // The symbol must sit on this very sheet; one that appears in this sheet's
                        // lists but is located elsewhere is reported and skipped here.
                        if (!location.HasValue || location.Value.Item1 != sheetId)
                        {
                            Issue("SymbolLocation", $"Symbol {symbolId} has no valid location on sheet {sheetId}.", sheetId, symbolId);
                            continue;
                        }

                        // The target object id is used when it is a known device; otherwise the
                        // device is looked up through the symbol's pins.
                        int deviceId = ConvertToInt(Invoke(symbol, "GetTargetObjectId"));
                        if (!source.Devices.ContainsKey(deviceId))
                            deviceId = ResolveSymbolDevice(symbol, pin, pinIdToDevId);

                        string typeName = TryGetString(symbol, "GetSymbolTypeName");
                        if (string.IsNullOrEmpty(typeName))
                            typeName = TryGetString(symbol, "GetTypeName");

                        // Wire tags become labels and never placements: their visible texts
                        // (GetVisibility 1) are joined with spaces and positioned at the symbol's
                        // location.
                        if (typeName.Contains("WIRE TAG", StringComparison.OrdinalIgnoreCase))
                        {
                            var texts = new List<string>();
                            foreach (int textId in ReadSourceIds(symbol, "GetTextIds"))
                            {
                                SetSourceId(text, textId);
                                if (ConvertToInt(Invoke(text, "GetVisibility")) != 1)
                                    continue;
                                string value = TryGetString(text, "GetText");
                                if (!string.IsNullOrWhiteSpace(value))
                                    texts.Add(value);
                            }
                            if (texts.Count > 0)
                            {
                                sourceSheet.Labels.Add(new ZukenSourceLabel
                                {
                                    Id = symbolId,
                                    Text = string.Join(" ", texts),
                                    Position = new Point2D(location.Value.Item2 * factor, location.Value.Item3 * factor),
                                    Rotation = ParseRotation(TryGetString(symbol, "GetRotation"))
                                });
                            }
                            else
                            {
                                Issue("LabelText", $"Wire tag {symbolId} has no readable visible text.", sheetId, symbolId);
                            }
                            continue;
                        }

                        // Protection and covering symbols are recorded before the device check, so
                        // they are kept even when they have no device.
                        if (ConvertToInt(Invoke(symbol, "IsProtection")) == 1 || IsPathCoveringSymbol(typeName))
                        {
                            source.Coverings[symbolId] = new ZukenSourceCovering { Id = symbolId, Name = typeName };
                            continue;
                        }

                        if (!source.Devices.ContainsKey(deviceId))
                        {
                            Issue("UnmappedSymbol", $"Symbol {symbolId} ({typeName}) has no device identity; its graphic is not an electrical connection.", sheetId, symbolId);
                            continue;
                        }

                        string rotation = TryGetString(symbol, "GetRotation");
                        var placement = new ZukenSourcePlacement
                        {
                            Id = symbolId,
                            DeviceId = deviceId,
                            TypeName = typeName,
                            SymbolType = ConvertToInt(Invoke(symbol, "GetSymbolType")),
                            Position = new Point2D(location.Value.Item2 * factor, location.Value.Item3 * factor),
                            Rotation = ParseRotation(rotation)
                        };
                        // Any letter in the rotation text raises a SymbolMirroring issue, but the
                        // placement is still added with the numeric rotation.
                        if (rotation.Any(char.IsLetter))
                            Issue("SymbolMirroring", $"Symbol {symbolId} uses rotation/mirroring '{rotation}'; pin positions are preserved but native symbol artwork needs review.", sheetId, symbolId);

                        var devicePins = source.Devices[deviceId].Pins;
                        foreach (int symbolPinId in ReadSourceIds(symbol, "GetDevicePinIds"))
                        {
                            SetSourceId(pin, symbolPinId);
                            // A symbol's pin ids may not be device pin ids; an unknown one is
                            // mapped through GetOriginalId, and pins that do not belong to the
                            // placement's device are skipped.
                            int pinId = pinIdToDevId.ContainsKey(symbolPinId)
                                ? symbolPinId
                                : ConvertToInt(Invoke(pin, "GetOriginalId"));
                            if (!devicePins.ContainsKey(pinId))
                                continue;
                            var pinLocation = ReadSourceLocation(pin);
                            if (pinLocation.HasValue && pinLocation.Value.Item1 == sheetId)
                                placement.PinLocations[pinId] = new Point2D(pinLocation.Value.Item2 * factor, pinLocation.Value.Item3 * factor);
                        }
                        // Device pins still without a location are read directly, and only
                        // positions on this sheet are kept.
                        foreach (int pinId in devicePins.Keys.Where(pid => !placement.PinLocations.ContainsKey(pid)))
                        {
                            SetSourceId(pin, pinId);
                            var pinLocation = ReadSourceLocation(pin);
                            if (pinLocation.HasValue && pinLocation.Value.Item1 == sheetId)
                                placement.PinLocations[pinId] = new Point2D(pinLocation.Value.Item2 * factor, pinLocation.Value.Item3 * factor);
                        }
                        sourceSheet.Placements.Add(placement);
                    }
                    catch (Exception ex)
                    {
                        Issue("SymbolRead", $"Symbol {symbolId}: {ex.GetBaseException().Message}", sheetId, symbolId);
                    }
                }
            }

            // ── Connections, cores and net segments ──
            progress?.Report("Reading source connections, native segments, and conductor/manufacturing lengths.");
            // One object per net segment id, shared by every connection that references it; all
            // entries later go into source.Segments.
            var segmentCache = new Dictionary<int, ZukenSourceSegment>();

            // Reads from whatever core the pin handle is set to: a negative value raises an issue
            // and gives null, zero gives null silently, and a positive value is scaled to
            // millimetres.
            double? ReadLength(string method, int core)
            {
                try
                {
                    double value = RequiredDouble(Invoke(pin, method));
                    if (value < 0)
                        Issue("InvalidLength", $"Core {core}: {method} returned error/variable-length code {value}.", null, core);
                    return value > 0 ? value * factor : null;
                }
                catch (Exception ex)
                {
                    Issue("LengthRead", $"Core {core}: {method}: {ex.GetBaseException().Message}", null, core);
                    return null;
                }
            }

            ZukenSourceSegment ReadSegment(int segId)
            {
                if (segmentCache.TryGetValue(segId, out var cached))
                    return cached;

                // The entry is cached before reading, so after a failure the unsupported entry
                // stays cached and its issue is raised only once.
                var read = new ZukenSourceSegment { Id = segId, Supported = false };
                segmentCache[segId] = read;
                try
                {
                    SetSourceId(segment, segId);
                    // GetLineSegments writes the sheet id, the x and y arrays and per-point curve
                    // flags, and returns the point count.
                    var coords = InvokeWithOutParams(segment, "GetLineSegments", 4, out int count);
                    if (count <= 0)
                        throw new InvalidDataException("No source coordinates returned.");
                    read.SheetId = ConvertToInt(coords[0]);
                    var xs = ReadSourceArray(coords[1], count);
                    var ys = ReadSourceArray(coords[2], count);
                    var curveFlags = ReadSourceArray(coords[3], count);
                    read.Points = xs.Select((x, i) => new Point2D(x * factor, ys[i] * factor)).ToList();
                    read.IsCurve = curveFlags.Any(t => t != 0);
                    // A segment counts as supported only with at least two points and no curve
                    // flags; curved ones wait for the SVG export step below.
                    read.Supported = read.Points.Count >= 2 && !read.IsCurve;
                    read.ConnectedSymbolIds = ReadSourceIds(segment, "GetConnectedSymbolIds").ToList();
                    // Node positions are kept only when they lie on the segment's own sheet.
                    foreach (int nodeId in ReadSourceIds(segment, "GetNodeIds"))
                    {
                        SetSourceId(pin, nodeId);
                        var nodeLocation = ReadSourceLocation(pin);
                        if (nodeLocation.HasValue && nodeLocation.Value.Item1 == read.SheetId)
                            read.Nodes[nodeId] = new Point2D(nodeLocation.Value.Item2 * factor, nodeLocation.Value.Item3 * factor);
                    }
                    // Covering ids come from the protection symbols of each connect line,
                    // deduplicated afterwards.
                    foreach (int lineId in ReadSourceIds(segment, "GetConnectLineIds"))
                    {
                        SetSourceId(connectLine, lineId);
                        read.CoveringIds.AddRange(ReadSourceIds(connectLine, "GetProtectionSymbolIds"));
                    }
                    read.CoveringIds = read.CoveringIds.Distinct().ToList();
                }
                catch (Exception ex)
                {
                    Issue("SegmentRead", $"Net segment {segId}: {ex.GetBaseException().Message}",
                        read.SheetId <= 0 ? null : read.SheetId, segId);
                }
                return read;
            }

            var connectionsByCore = new Dictionary<int, ZukenSourceConnection>();
            foreach (int connectionId in ReadSourceIds(job, "GetConnectionIds"))
            {
                SetSourceId(connection, connectionId);
                var pinIds = ReadSourceIds(connection, "GetPinIds").ToList();
                string signal = TryGetString(connection, "GetSignalName");
                var segments = new List<ZukenSourceSegment>();
                foreach (int segmentId in ReadSourceIds(connection, "GetNetSegmentIds"))
                    segments.Add(ReadSegment(segmentId));

                var coreIds = ReadSourceIds(connection, "GetCoreIds");
                // A connection without cores is processed once as core 0, keeping its own pins and
                // segments with CoreId null.
                foreach (int core in coreIds.Length == 0 ? new int[1] : coreIds)
                {
                    // A core already seen through an earlier connection only gains this connection
                    // id, so each core yields one entry.
                    if (core != 0 && connectionsByCore.TryGetValue(core, out var existing))
                    {
                        existing.ConnectionIds.Add(connectionId);
                        continue;
                    }

                    var sourceConnection = new ZukenSourceConnection
                    {
                        Id = connectionId,
                        CoreId = core != 0 ? core : null,
                        Signal = signal,
                        PinIds = new List<int>(pinIds),
                        Name = signal
                    };
                    sourceConnection.ConnectionIds.Add(connectionId);
                    sourceConnection.Segments.AddRange(segments);

                    if (core != 0)
                    {
                        try
                        {
                            // Core details override the connection's: its name, colour and gauge,
                            // both lengths, the two end pins when both are positive, and the
                            // core's own segment list replacing the connection's. On failure,
                            // whatever was set so far stays and an issue is added.
                            SetSourceId(pin, core);
                            sourceConnection.Name = TryGetString(pin, "GetName");
                            sourceConnection.Colour = TryGetString(pin, "GetColourDescription");
                            sourceConnection.Gauge = NormalizeGauge(TryGetString(pin, "GetCrossSectionDescription"));
                            sourceConnection.ConductorLengthMm = ReadLength("GetLength", core);
                            sourceConnection.ManufacturingLengthMm = ReadLength("GetCoreManufacturingLength", core);
                            int firstEnd = ConvertToInt(Invoke(pin, "GetEndPinId", 1, 1));
                            int secondEnd = ConvertToInt(Invoke(pin, "GetEndPinId", 2, 1));
                            if (firstEnd > 0 && secondEnd > 0)
                                sourceConnection.PinIds = new List<int> { firstEnd, secondEnd };
                            var coreSegmentIds = ReadCoreSegmentIds(pin);
                            sourceConnection.Segments.Clear();
                            sourceConnection.Segments.AddRange(coreSegmentIds.Select(ReadSegment));
                        }
                        catch (Exception ex)
                        {
                            Issue("CoreRead", $"Core {core}: {ex.GetBaseException().Message}", null, core);
                        }
                    }

                    source.Connections.Add(sourceConnection);
                    if (core != 0)
                        connectionsByCore.Add(core, sourceConnection);
                }
            }

            // A second pass picks up segments not referenced by any connection; the cache prevents
            // reading a segment twice.
            foreach (var sourceSheet in source.Sheets)
            {
                SetSourceId(sheet, sourceSheet.Id);
                foreach (int segmentId in ReadSourceIds(sheet, "GetNetSegmentIds")
                             .Concat(ReadSourceIds(sheet, "GetInsideNetSegmentIds")).Distinct())
                    ReadSegment(segmentId);
            }
            // Every cached segment is added once, including those that failed to read.
            source.Segments.AddRange(segmentCache.Values);

            // ── Resolve curved segments from the exported sheet drawing ──
            foreach (var topSheet in source.Sheets.Where(s => s.ParentId <= 0))
            {
                // Each top-level sheet (ParentId ≤ 0) gets its own temporary directory; the export
                // must return 0 and produce exactly one SVG file, or a CurveExport issue is
                // raised.
                string exportDir = Path.Combine(Path.GetTempPath(), $"vh_e3_routes_{Guid.NewGuid():N}");
                Directory.CreateDirectory(exportDir);
                try
                {
                    progress?.Report("Converting source curves on '" + topSheet.Name + "' to native wire segments.");
                    var sheetArg = new object[] { 0, topSheet.Id };
                    int exported = ConvertToInt(Invoke(job, "ExportSVGBySheetEx", Path.Combine(exportDir, "routes"), sheetArg, 1));
                    var files = Directory.GetFiles(exportDir, "*.svg");
                    if (exported != 0 || files.Length != 1)
                        throw new InvalidDataException($"Curve export returned {exported}, {files.Length} files.");
                    // All cached segments are passed, not only those of this sheet.
                    ZukenSvgSegments.Resolve(segmentCache.Values.ToList(), ZukenSvgSegments.Read(files[0]));
                    // The same export is kept as the sheet's original drawing, sized to the page
                    // in points (the sheet bounds are already in millimetres).
                    try
                    {
                        // Sheet bounds are in millimetres, so a 420 × 297 mm sheet gives a drawing
                        // of about 1190.6 × 841.9 points.
                        topSheet.Drawing = ZukenSvgDrawing.Create(File.ReadAllText(files[0]),
                            (topSheet.Right - topSheet.Left) * ZukenUnitsToPoints,
                            (topSheet.Top - topSheet.Bottom) * ZukenUnitsToPoints);
                    }
                    catch (Exception ex)
                    {
                        Issue("SourceDrawing", ex.GetBaseException().Message, topSheet.Id);
                    }
                }
                catch (Exception ex)
                {
                    Issue("CurveExport", ex.GetBaseException().Message, topSheet.Id);
                }
                finally
                {
                    // The temporary files and directory are removed whether the export succeeded
                    // or not.
                    foreach (string file in Directory.GetFiles(exportDir))
                        File.Delete(file);
                    Directory.Delete(exportDir);
                }
            }

            // Segments still marked unsupported after the export step are each reported for
            // review.
            foreach (var unsupported in segmentCache.Values.Where(s => !s.Supported))
                Issue("SegmentRead", $"Segment {unsupported.Id}: no identity-matched curve within export accuracy. Route requires review.", unsupported.SheetId, unsupported.Id);

            // Issues raised through Issue were already reported; of the builder's issues only
            // these three codes are echoed on progress.
            var importResult = ZukenSourceBuilder.Build(source, connectorLibrary);
            importResult.SourceProject = source;
            foreach (var issue in importResult.Report.Issues.Where(i =>
                         i.Code is "UnresolvedRoute" or "UnresolvedLength" or "UnplacedConnection"))
                progress?.Report("Review: " + issue.Message);
            progress?.Report(importResult.Message);
            return importResult;
        }
        finally
        {
            foreach (var handle in handles.AsEnumerable().Reverse())
            {
                if (Marshal.IsComObject(handle))
                    Marshal.ReleaseComObject(handle);
            }
        }
    }

    /// <summary>
    /// Internal entry point to MapZukenColor for code outside this class.
    /// </summary>
    internal static (string, string?) DecodeColour(string code) => MapZukenColor(code);

    /// <summary>
    /// Converts with the invariant culture, so "2.5" reads as 2.5 whatever the locale; null, NaN
    /// and infinity throw InvalidDataException.
    /// </summary>
    internal static double RequiredDouble(object? value)
    {
        if (value == null)
            throw new InvalidDataException("Missing numeric source value.");
        double result = Convert.ToDouble(value, CultureInfo.InvariantCulture);
        if (!double.IsFinite(result))
            throw new InvalidDataException("Non-finite numeric source value.");
        return result;
    }

    /// <summary>
    /// Only a null result throws; an empty string is accepted as a value.
    /// </summary>
    private static string RequiredString(object obj, string method)
        => Convert.ToString(Invoke(obj, method), CultureInfo.InvariantCulture)
           ?? throw new InvalidDataException(method + " returned no value.");

    /// <summary>
    /// A return of 0 or less means the selection failed; throwing here keeps later reads from
    /// running against the object the handle pointed at before.
    /// </summary>
    private static void SetSourceId(object obj, int id)
    {
        if (ConvertToInt(Invoke(obj, "SetId", id)) <= 0)
            throw new InvalidDataException($"Unable to select E3 object {id}.");
    }

    /// <summary>
    /// The reported count must match the number of positive ids exactly: a count of 3 with only two
    /// positive ids in the array throws, as does a negative count.
    /// </summary>
    private static int[] ReadSourceIds(object obj, string method)
    {
        var raw = InvokeWithOutParam(obj, method, out int count);
        if (count < 0)
            throw new InvalidDataException($"{method} returned {count}.");
        var ids = ToIntArray(raw).Where(id => id > 0).ToArray();
        if (ids.Length != count)
            throw new InvalidDataException($"{method}: returned {ids.Length} IDs for count {count}.");
        return ids;
    }

    /// <summary>
    /// Where a symbol, pin or node sits: its sheet id and x, y in source units, from
    /// GetSchemaLocation (x, y, grid, column and row are its ByRef outputs; the return value is
    /// the sheet id). Null when the object is not placed on any sheet or its position is not a
    /// finite number.
    /// </summary>
    private static (int, double, double)? ReadSourceLocation(object obj)
    {
        // Of the five outputs only x and y are used; the method's return value is the sheet id,
        // and 0 or less means the object is not placed.
        var outputs = InvokeWithOutParams(obj, "GetSchemaLocation", 5, out int sheetId);
        if (sheetId <= 0)
            return null;
        try
        {
            return (sheetId, RequiredDouble(outputs[0]), RequiredDouble(outputs[1]));
        }
        catch (Exception ex) when (ex is InvalidDataException or FormatException or InvalidCastException)
        {
            return null;
        }
    }

    /// <summary>
    /// Slot 0 is passed by value as 0 and slots 1 to 4 are ByRef; only slot 4 is read as the id
    /// array. A negative count throws, 0 gives an empty array, and the ids are filtered to
    /// positive, distinct values.
    /// </summary>
    internal static int[] ReadCoreSegmentIds(object pin)
    {
        var args = new object?[] { 0, null, null, null, null };
        var modifier = new ParameterModifier(5);
        for (int i = 1; i < 5; i++)
            modifier[i] = true;
        int count = ConvertToInt(pin.GetType().InvokeMember("GetAllNetSegmentIds",
            BindingFlags.InvokeMethod, null, pin, args, new[] { modifier }, CultureInfo.InvariantCulture, null));
        if (count < 0)
            throw new InvalidDataException("Unable to read wire representations.");
        if (count == 0)
            return Array.Empty<int>();
        if (args[4] is not Array ids)
            throw new InvalidDataException("Missing wire representation array.");
        return ids.Cast<object>().Select(ConvertToInt).Where(id => id > 0).Distinct().ToArray();
    }

    /// <summary>
    /// The array may hold count or count + 1 elements; in the latter case its first slot is
    /// skipped, so count 3 with a 4-element array starting at 0 reads indices 1 to 3. Each value
    /// must be non-null and finite.
    /// </summary>
    internal static double[] ReadSourceArray(object? raw, int count)
    {
        if (raw is not Array values || values.Rank != 1 || count < 0
            || (values.Length != count && values.Length != count + 1))
            throw new InvalidDataException("Source array does not match the reported coordinate count.");
        int first = values.GetLowerBound(0) + (values.Length == count + 1 ? 1 : 0);
        return Enumerable.Range(first, count).Select(i => RequiredDouble(values.GetValue(i))).ToArray();
    }

    /// <summary>
    /// Undirected graph of line fragments whose endpoints are snapped into shared nodes, used to
    /// route between points and to flag junction points along a route.
    /// </summary>
    internal sealed class HarnessSkeleton
    {
        private readonly List<(Point2D A, Point2D B, int Kind)> _fragments;
        private readonly List<Point2D> _nodes = new();
        /// <summary>
        /// Adjacency sets per node index; a fragment whose two ends snap to the same node links
        /// that node to itself.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> _links = new();
        private HarnessSkeleton(List<(Point2D A, Point2D B, int Kind)> fragments)
        {
            _fragments = new(fragments);
            foreach (var fragment in fragments)
            {
                var a = Node(fragment.A);
                var b = Node(fragment.B);
                if (!_links.TryGetValue(a, out var aLinks)) _links[a] = aLinks = new();
                if (!_links.TryGetValue(b, out var bLinks)) _links[b] = bLinks = new();
                aLinks.Add(b); bLinks.Add(a);
            }
            // Breadth-first search counts connected components; every node has a links entry
            // because nodes are created only from fragment endpoints.
            var seen = new HashSet<int>();
            for (int i = 0; i < _nodes.Count; i++)
            {
                if (!seen.Add(i)) continue;
                var queue = new Queue<int>();
                ComponentCount++; queue.Enqueue(i);
                while (queue.Count > 0)
                    foreach (var next in _links[queue.Dequeue()])
                        if (seen.Add(next)) queue.Enqueue(next);
            }
        }
        /// <summary>
        /// Returns the first existing node within the join tolerance, else adds a new one; the
        /// linear search makes snapping depend on the order in which fragments arrive.
        /// </summary>
        private int Node(Point2D point)
        {
            const double snap = ZukenGeometry.JoinTolerancePoints;
            int found = _nodes.FindIndex(p => p.DistanceTo(point) <= snap);
            if (found >= 0) return found;
            _nodes.Add(point);
            return _nodes.Count - 1;
        }

        public int NodeCount => _nodes.Count;
        public int ComponentCount { get; }
        public bool PreferTips { get; set; }
        public static HarnessSkeleton Build(List<(Point2D A, Point2D B, int Kind)> frags,
            double unitPtsPerMm, double bendKeepDeg = 0, double bridgeShortMm = 0,
            double bridgeLongMm = 0, double linkMm = 0, double tangentMm = 0)
        {
            // Throws on a non-finite or non-positive scale, and returns null when there are no
            // fragments or any endpoint is not finite.
            if (!double.IsFinite(unitPtsPerMm) || unitPtsPerMm <= 0) throw new ArgumentOutOfRangeException(nameof(unitPtsPerMm));
            return frags.Count == 0 || frags.Any(f => !ZukenGeometry.Finite(f.A) || !ZukenGeometry.Finite(f.B))
                ? null : new HarnessSkeleton(frags);
        }

        public RouteResult Route(Point2D start, Point2D end)
        {
            // The fragments are chained as two-point polylines; a chain of fewer than two points
            // gives no route.
            var points = ZukenGeometry.Chain(_fragments.Select(f => new List<Point2D> { f.A, f.B }).ToList(), start, end);
            if (points.Count < 2) return null;
            var result = new RouteResult();
            result.Points.AddRange(points);
            foreach (var point in points)
            {
                // A point is a junction when the node it snaps to links to three or more distinct
                // nodes; a point near no node is not.
                var node = _nodes.FindIndex(p => p.DistanceTo(point) <= ZukenGeometry.JoinTolerancePoints);
                result.JunctionFlags.Add(node>=0 && _links[node].Count >= 3);
            }
            for (int i = 1; i < points.Count; i++)
            {
                // The first fragment joining the two consecutive points in either direction
                // supplies the kind; when none does, the default tuple gives kind 0.
                var frag = _fragments.FirstOrDefault(f => f.A.DistanceTo(points[i - 1]) <= ZukenGeometry.JoinTolerancePoints && f.B.DistanceTo(points[i]) <= ZukenGeometry.JoinTolerancePoints || f.B.DistanceTo(points[i - 1]) <= ZukenGeometry.JoinTolerancePoints && f.A.DistanceTo(points[i]) <= ZukenGeometry.JoinTolerancePoints);
                result.SegmentKinds.Add(frag.Kind);
            }
            return result;
        }
        /// <summary>A route through the skeleton: its points, whether each point is a
        /// junction of three or more fragments, and the covering kind of each
        /// traversed fragment (0 = none).</summary>
        public sealed class RouteResult
        {
            public List<Point2D> Points { get; } = new();
            /// <summary>
            /// JunctionFlags is index-aligned with Points, while SegmentKinds has one entry fewer:
            /// entry i describes the step from Points[i] to Points[i + 1].
            /// </summary>
            public List<bool> JunctionFlags { get; } = new();
            public List<int> SegmentKinds { get; } = new();
        }
    }
}
