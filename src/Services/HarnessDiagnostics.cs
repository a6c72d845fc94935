/*
 * Keeps a bounded in-memory log of timings and watches the UI thread for stalls. A dispatcher
 * timer stores a shared timestamp every 500 ms. A thread-pool timer checks that timestamp every
 * second and logs one "UI heartbeat delayed" entry once it is over three seconds old. The next
 * tick clears the flag, so a later stall is logged again. Record and Measure add to the log under
 * a lock, Recent and Export read it newest first, and SampleProcessAsync polls process memory and
 * per-thread CPU time on its own.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace IxdeLor.Services;

public sealed record HarnessTiming(DateTime Time, string Operation, double Milliseconds);
public sealed record HarnessThreadSample(int Id, double CpuMilliseconds, string State);
public sealed record HarnessProcessSample(DateTime Time, long WorkingSetBytes, IReadOnlyList<HarnessThreadSample> Threads);

public sealed class HarnessDiagnostics : IDisposable
{
    /// <summary>
    /// The parameterless DispatcherTimer attaches to the dispatcher of whichever thread first
    /// touches Shared, so that thread's responsiveness is the one being watched.
    /// </summary>
    public static HarnessDiagnostics Shared { get; } = new();
    private readonly DispatcherTimer _heartbeat;
    private readonly Timer _watchdog;
    private long _lastHeartbeat = Stopwatch.GetTimestamp();
    private bool _reportedStall;
    private readonly object _gate = new();
    private readonly Queue<HarnessTiming> _recent = new();

    public HarnessDiagnostics()
    {
        _heartbeat = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _heartbeat.Tick += (_, _) =>
        {
            // This is written on the dispatcher thread and read on the timer thread, so both sides
            // use Interlocked to keep the 64-bit value whole.
            Interlocked.Exchange(ref _lastHeartbeat, Stopwatch.GetTimestamp());
            _reportedStall = false;
        };
        _heartbeat.Start();
        _watchdog = new Timer(_ =>
        {
            var elapsed = Stopwatch.GetElapsedTime(Interlocked.Read(in _lastHeartbeat)).TotalMilliseconds;
            if (elapsed > 3_000 && !_reportedStall)
            {
                _reportedStall = true;
                Record("UI heartbeat delayed", elapsed);
            }
        }, null, 1000, 1000);
    }

    public void Record(string operation, double milliseconds)
    {
        lock (_gate)
        {
            _recent.Enqueue(new HarnessTiming(DateTime.UtcNow, operation, milliseconds));
            while (_recent.Count > 200) _recent.Dequeue();
        }
    }

    public T Measure<T>(string operation, Func<T> action)
    {
        var stopwatch = Stopwatch.StartNew();
        // The duration is recorded even when action throws, and the exception still propagates to
        // the caller.
        try { return action(); }
        finally { Record(operation, stopwatch.Elapsed.TotalMilliseconds); }
    }

    public List<HarnessTiming> Recent()
    {
        // The snapshot is copied while the lock is held. Reversing the queue puts the newest entry
        // first.
        lock (_gate) return _recent.Reverse().ToList();
    }

    public void Export(string path)
        => File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(Recent(), Newtonsoft.Json.Formatting.Indented));

    public static async Task<List<HarnessProcessSample>> SampleProcessAsync(CancellationToken token = default)
    {
        var samples = new List<HarnessProcessSample>();
        using var process = Process.GetCurrentProcess();
        // Twenty-five passes with 200 ms pauses give about five seconds of samples. Cancellation
        // is checked before each pass and also during each delay.
        for (var index = 0; index < 25; index++)
        {
            token.ThrowIfCancellationRequested();
            process.Refresh();
            var threads = new List<HarnessThreadSample>();
            foreach (ProcessThread thread in process.Threads)
            {
                using (thread)
                {
                    // A thread that exits or can't be read between enumeration and access is left
                    // out, and the rest of the sample is still kept.
                    try { threads.Add(new HarnessThreadSample(thread.Id, thread.TotalProcessorTime.TotalMilliseconds, thread.ThreadState.ToString())); }
                    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
                }
            }
            samples.Add(new HarnessProcessSample(DateTime.UtcNow, process.WorkingSet64, threads));
            await Task.Delay(200, token).ConfigureAwait(false);
        }
        return samples;
    }

    public void Dispose()
    {
        _heartbeat.Stop();
        _watchdog.Dispose();
    }
}
