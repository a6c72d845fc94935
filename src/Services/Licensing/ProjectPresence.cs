using System.Net.Http.Json;

namespace IxdeLor.Services.Licensing;

/// <summary>
/// Holds at most one disposable presence. A generation counter lets a late continuation
/// tell whether the ticket it started with is still current.
/// </summary>
public sealed class PresenceSlot<T> where T : class, IDisposable
{
    long _generation;

    public T? Current { get; private set; }

    /// <summary>
    /// Starts a new generation and returns its ticket; only mutate shared state while
    /// <see cref="IsCurrent"/> holds for that ticket.
    /// </summary>
    public long Begin() => ++_generation;

    /// <summary>
    /// A ticket taken before a later Begin or Release no longer matches.
    /// </summary>
    public bool IsCurrent(long ticket) => ticket == _generation;

    /// <summary>
    /// Drops whatever's in the slot without publishing anything.
    /// The generation is bumped before the value is cleared and disposed.
    /// </summary>
    public void Release()
    {
        // Bumping first makes a continuation holding the old ticket see it as stale before the
        // value is cleared and disposed.
        _generation++;
        var dead = Current;
        Current = null;
        dead?.Dispose();
    }

    /// <summary>
    /// Replaces the current value, disposing the previous one; adopting the value
    /// already held does nothing.
    /// </summary>
    public void Adopt(T value)
    {
        // Without this check, Release would dispose the very value about to be stored.
        if (ReferenceEquals(Current, value)) return;
        Release();
        Current = value;
    }
}

/// <summary>
/// Declares this client as editing a project, and reads back which other machines do.
/// A call that comes back "can't tell" still proceeds rather than blocking.
/// </summary>
public sealed class ProjectPresence : IDisposable
{
    const int RequestTimeoutMs = 6_000;

    readonly string _projectId;
    readonly string _fileName;
    readonly string _sessionId = Guid.NewGuid().ToString("N");
    readonly HashSet<string> _known = new();
    readonly CancellationTokenSource _stop = new();
    bool _disposed;

    /// <summary>
    /// The entries on display right now.
    /// </summary>
    public IReadOnlyList<OpenElsewhere> Others { get; private set; } = Array.Empty<OpenElsewhere>();

    /// <summary>
    /// Raised when a renew reports machines that weren't seen before.
    /// </summary>
    public event Action<IReadOnlyList<OpenElsewhere>>? NewcomersSeen;

    ProjectPresence(Guid projectId, string fileName)
    {
        // The id is always sent in hyphenated lower-case form.
        _projectId = projectId.ToString("D").ToLowerInvariant();
        _fileName = fileName;
    }

    public static async Task<ProjectPresence> RegisterAsync(Guid projectId, string fileName)
    {
        var p = new ProjectPresence(projectId, fileName);
        // The first answer seeds _known, so machines already open at registration never raise
        // NewcomersSeen.
        p.Others = await p.SendAsync("open");
        foreach (var o in p.Others) p._known.Add(o.Key);
        if (!_exitHooked && System.Windows.Application.Current is { } app)
        {
            // Hooked once per process, so every live presence is released on exit.
            _exitHooked = true;
            app.Exit += (_, _) => ReleaseAllAtExit();
        }
        _live.Add(p);
        // Not awaited; the loop ends through the token or the _disposed check once Dispose runs.
        _ = p.RenewLoopAsync();
        return p;
    }

    // Close only names the session; open and renew also describe this machine.
    object Request(string action)
        => action == "close"
            ? new { action, projectId = _projectId, sessionId = _sessionId }
            : new { action, projectId = _projectId, sessionId = _sessionId,
                    platform = "windows", machineName = Environment.MachineName,
                    fileName = _fileName };

    async Task<IReadOnlyList<OpenElsewhere>> SendAsync(string action)
        => OpenElsewhere.Parse(await LicenseService.Instance.CallAsync(LicenseConfig.PresenceEndpoint, Request(action), RequestTimeoutMs));

    async Task RenewLoopAsync()
    {
        try
        {
            while (!_disposed)
            {
                // Cancelling the token during the wait ends the loop through
                // OperationCanceledException.
                await Task.Delay(60_000, _stop.Token);
                // The request itself isn't canceled, so check again after it returns
                // to raise no event after Dispose.
                var others = await SendAsync("renew");
                if (_disposed) return;
                Others = others;
                // _known.Add is false for a key already seen, so only first sightings pass. Keys
                // are never removed, so a machine that leaves and returns isn't reported again.
                var fresh = others.Where(o => _known.Add(o.Key)).ToList();
                if (fresh.Count > 0) NewcomersSeen?.Invoke(fresh);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Dispose()
    {
        // Repeated calls send close only once.
        if (_disposed) return;
        _disposed = true;
        _stop.Cancel();
        _live.Remove(this);
        // Not awaited; Dispose returns without waiting for the server.
        _ = SendAsync("close");
    }

    /// <summary>
    /// Best-effort close on every live presence before the process goes, hooked to
    /// <c>Application.Exit</c>.
    /// </summary>
    static void ReleaseAllAtExit()
    {
        // Copy, then clear, so the list isn't changed while the closes run.
        var pending = _live.ToArray();
        _live.Clear();
        if (pending.Length == 0) return;
        // Marking each presence disposed and cancelling its delay stops any further renew from
        // raising events.
        foreach (var p in pending) { p._disposed = true; p._stop.Cancel(); }
        try
        {
            // Runs off the dispatcher thread and waits at most 3s, so exit isn't
            // held up by the network.
            Task.Run(() => Task.WhenAll(pending.Select(p => p.SendAsync("close")))).Wait(3_000);
        }
        catch { }
    }

    static bool _exitHooked;
    // Every presence this process currently holds, released at exit.
    static readonly List<ProjectPresence> _live = new();

}
