/*
 * Enforces a licence seat while the workspace runs. A 500 ms dispatcher timer, a hook ahead of all
 * input and a power-resume handler each ask LicenseService whether the workspace may still be
 * used. Once it may not, the monitor stops itself and raises AccessLost with the reason and user
 * id. Each heartbeat interval it also revalidates the seat, then raises StatusChanged and Checked.
 * A generation counter, bumped by Start and Stop, lets a revalidation that finishes after a stop
 * drop its result.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace IxdeLor.Services.Licensing;

public sealed class LicenseMonitor
{
    public static LicenseMonitor Instance { get; } = new();
    /// <summary>
    /// _lastCheckTicks holds the LicenseClock time at which the last check began, and _checking
    /// keeps revalidations from overlapping.
    /// </summary>
    private DispatcherTimer? _timer; private long _lastCheckTicks; private long _generation; private bool _checking;
    public bool IsRunning => _timer != null;
    public bool IsOffline => LicenseService.Instance.Session.State == SeatState.Offline;
    public event Action<string, string>? AccessLost;
    public event Action<string?>? StatusChanged;
    public event Action? Checked;
    private LicenseMonitor() { }

    public void CheckNow()
    {
        // Ignored while stopped, so no check can begin after Stop.
        if (_timer is null) return;
        _ = CheckAsync();
    }
    public void Start()
    {
        if (_timer != null) return;
        _generation++;
        _lastCheckTicks = LicenseClock.Milliseconds;
        _timer = new DispatcherTimer(DispatcherPriority.Send) { Interval = TimeSpan.FromMilliseconds(500) };
        // Start ends with EnsureAccess, so an already unusable seat stops the monitor at once.
        _timer.Tick += OnTick; InputManager.Current.PreProcessInput += BeforeInput; SystemEvents.PowerModeChanged += OnPowerModeChanged; _timer.Start(); EnsureAccess();
    }
    public void Stop()
    {
        _generation++;
        _timer?.Stop();
        _timer = null;
        _checking = false;
        InputManager.Current.PreProcessInput -= BeforeInput;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        LicenseService.Instance.Session.CancelCheck();
        StatusChanged?.Invoke(null);
    }

    private void OnTick(object? sender, EventArgs e)
    {
        if (!EnsureAccess()) return;
        // Example: a check began at 10,000 ms and this tick runs at 70,000 ms, so the gap of
        // 60,000 reaches HeartbeatMs and a new check starts.
        if (LicenseClock.Milliseconds - _lastCheckTicks >= LicenseConfig.HeartbeatMs) _ = CheckAsync();
    }
    private void BeforeInput(object sender, PreProcessInputEventArgs e)
    {
        if (_timer is null || LicenseService.Instance.CanUseWorkspace) return;
        // The input is swallowed, and the stop and AccessLost are posted to the dispatcher rather
        // than run during input processing.
        e.Cancel();
        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, () => { EnsureAccess(); });
    }
    private bool EnsureAccess()
    {
        if (_timer is null) return false;
        var s = LicenseService.Instance;
        // A lapsed grant is expired before CanUseWorkspace is read, so it counts at once.
        s.Session.ExpireIfNeeded();
        if (s.CanUseWorkspace) return true;
        // The reason and user id are captured before Stop cancels the session check.
        string uid = s.UserId, reason = s.BlockedReason;
        Stop();
        AccessLost?.Invoke(reason, uid);
        return false;
    }

    public void NoteActivation()
    {
        if (EnsureAccess() && ShouldRecheckOnActivation(_lastCheckTicks, LicenseClock.Milliseconds)) _ = CheckAsync();
    }
    // Rechecks even after monotonic time goes backwards.
    public static bool ShouldRecheckOnActivation(long last, long now) => last == 0 || now < last || now - last >= LicenseConfig.HeartbeatMs;
    public static bool WithdrawsAccess(RuntimeCheck result) => result is RuntimeCheck.StaleSeat or RuntimeCheck.ClockConflict;
    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode != PowerModes.Resume) return;
        Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Send, () => { if (EnsureAccess()) _ = CheckAsync(); });
    }
    private async System.Threading.Tasks.Task CheckAsync()
    {
        if (_checking || _timer is null) return;
        // The timestamp is taken at the start, so the heartbeat is measured from when a check
        // began.
        long epoch = _generation; _checking = true; _lastCheckTicks = LicenseClock.Milliseconds;
        // The finally block clears _checking only in the same generation, because a Start after
        // Stop may already have begun its own check.
        try
        {
            await LicenseService.Instance.RevalidateAsync();
            // If Stop or a restart bumped the generation during the await, the result is dropped
            // without raising events.
            if (epoch != _generation || _timer is null) return;
            StatusChanged?.Invoke(IsOffline ? LicenseService.Instance.BlockedReason : null);
            Checked?.Invoke();
            EnsureAccess();
        }
        finally { if (epoch == _generation) _checking = false; }
    }
}
