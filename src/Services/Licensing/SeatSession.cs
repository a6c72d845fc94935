/*
 * Holds a per-computer license seat through a session endpoint and tracks whether the workspace
 * may be used. SeatHttp builds a POST request with a bearer token and a JSON action body. It reads
 * the reply under a size cap and turns HTTP failures into transient or rejected exceptions.
 * LicenseSession runs checks through an injected Exchange delegate and maps each SeatReply to a
 * SeatState and a time-limited grant, measured on an injectable millisecond clock. A generation
 * counter and the current CancellationTokenSource let SetUser, Suspend or CancelCheck discard a
 * reply that is still in flight.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxdeLor.Services.Licensing;

internal static class SeatHttp
{
    /// <summary>
    /// The 32 KiB limit is checked against a declared Content-Length and again while the body
    /// streams.
    /// </summary>
    internal const int MaximumResponseBytes = 32 * 1024;

    internal static HttpRequestMessage CreateRequest(string idToken, string sessionId, string action,
        bool trial = false)
    {
        return new HttpRequestMessage(HttpMethod.Post, LicenseConfig.SessionEndpoint)
        {
            Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", idToken) },
            Content = new StringContent(RequestBody(sessionId, action, trial), Encoding.UTF8, "application/json")
        };
    }

    /// <summary>
    /// The body has the shape {"data":{action, sessionId, platform}}. The trial flag is added only
    /// when requested and is never sent as false.
    /// </summary>
    internal static string RequestBody(string sessionId, string action, bool trial) => trial
        ? JsonSerializer.Serialize(new { data = new { action, sessionId, platform = "windows", trial = true } })
        : JsonSerializer.Serialize(new { data = new { action, sessionId, platform = "windows" } });

    internal static async Task<string> SendAsync(HttpClient http, HttpRequestMessage request,
        CancellationToken token)
    {
        using HttpResponseMessage response = await http
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).WaitAsync(token);
        if (!response.IsSuccessStatusCode)
        {
            // Server errors, 408 and 429 raise SeatUnavailableException, which CheckAsync treats
            // as transient. Every other failure carries its status code in a
            // SeatRejectedException.
            bool transient = (int)response.StatusCode >= 500
                             || response.StatusCode is System.Net.HttpStatusCode.RequestTimeout
                                or System.Net.HttpStatusCode.TooManyRequests;
            if (transient) throw new SeatUnavailableException();
            throw new SeatRejectedException((int)response.StatusCode);
        }

        long? declared = response.Content.Headers.ContentLength;
        if (declared > MaximumResponseBytes) throw new SeatRejectedException();
        await using Stream stream = await response.Content.ReadAsStreamAsync(token);
        using var buffer = new MemoryStream();
        byte[] chunk = new byte[4096];
        int count;
        while ((count = await stream.ReadAsync(chunk, token).AsTask().WaitAsync(token)) > 0)
        {
            // The check runs before each write. A body of exactly 32768 bytes passes, but one more
            // byte throws, even when no Content-Length was sent.
            if (buffer.Length + count > MaximumResponseBytes) throw new SeatRejectedException();
            buffer.Write(chunk, 0, count);
        }

        return Encoding.UTF8.GetString(buffer.ToArray());
    }
}

public sealed record SeatReply(string Status, long ValidForMs = 0, long HeartbeatMs = 0,
    long RetryAfterMs = 0, string? Platform = null, bool Trial = false, long TrialRemainingMs = 0)
{
    /// <summary>
    /// A missing "result" or "status" makes GetProperty throw. Absent numbers read as 0. Trial is
    /// set only by a literal true, and trial time is clamped to at least 0 and forced to 0 outside
    /// a trial.
    /// </summary>
    public static SeatReply Parse(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement result = document.RootElement.GetProperty("result");
        long Number(string name) => result.TryGetProperty(name, out JsonElement value)
            ? value.GetInt64() : 0;
        string status = result.GetProperty("status").GetString() ?? "";
        bool trial = result.TryGetProperty("trial", out JsonElement t) && t.ValueKind == JsonValueKind.True;
        return new SeatReply(
            status,
            Number("validForMs"),
            Number("heartbeatMs"),
            Number("retryAfterMs"),
            result.TryGetProperty("platform", out JsonElement platform) ? platform.GetString() : null,
            trial,
            trial ? Math.Max(0, Number("trialRemainingMs")) : 0);
    }
}

public sealed class SeatUnavailableException : Exception;

public sealed class SeatRejectedException(int statusCode = 0) : Exception
{
    public int StatusCode { get; } = statusCode;
}

public sealed class LicenseSession
{
    public delegate Task<SeatReply> Exchange(string userId, string sessionId, string action, CancellationToken token);
    private readonly Func<long> _now;
    private readonly Exchange _exchange;
    private readonly TimeSpan _timeout;
    private string _sessionId = NewSessionId();
    private CancellationTokenSource? _request;
    /// <summary>
    /// CancelCheck increments this, and so do SetUser and Suspend through it. A check that sees a
    /// different value after its await drops its reply.
    /// </summary>
    private long _generation;
    private long? _started;
    /// <summary>
    /// The end of the usable grant, already shortened by a 10-second margin. Null means no grant is
    /// held.
    /// </summary>
    private long? _deadline;
    /// <summary>
    /// ShouldRecheckAvailability stays false until the clock reaches this time, after an occupied
    /// or transferring reply.
    /// </summary>
    private long _availabilityCheckAt;
    private readonly Func<string, string>? _identity;
    private bool _trial;
    private long? _trialEnds;

    public LicenseSession(Exchange exchange, Func<long>? now = null, TimeSpan? timeout = null,
        Func<string, string>? identity = null)
    {
        _exchange = exchange;
        _identity = identity;
        _now = now ?? (() => LicenseClock.Milliseconds);
        _timeout = timeout ?? TimeSpan.FromSeconds(20);
    }

    public string? UserId { get; private set; }
    public SeatState State { get; private set; }
    public string? OtherPlatform { get; private set; }
    public bool IsChecking => _request is not null;
    public bool ShouldRecheckAvailability => UserId is not null && !IsChecking
        && State is SeatState.Occupied or SeatState.Transferring && _now() >= _availabilityCheckAt;
    public long RemainingMs => !CanUseWorkspace ? 0 : Math.Max(0, _deadline!.Value - _now());

    public bool IsTrial => UserId is not null && (_trial || State == SeatState.TrialEnded);
    public long TrialRemainingMs => !_trial || _trialEnds is null ? 0 : Math.Max(0, _trialEnds.Value - _now());

    /// <summary>
    /// Offline still allows work until the deadline. A clock reading earlier than _started denies
    /// it.
    /// </summary>
    public bool CanUseWorkspace => UserId is not null && State is SeatState.Active or SeatState.Offline
                                   && _started is long started && _now() >= started
                                   && _deadline is long deadline && _now() < deadline;

    public string Message => State switch
    {
        SeatState.Active => "This PC is using your license.",
        SeatState.Offline => "Reconnecting to your license. Editing will pause if the connection is not restored shortly.",
        SeatState.Occupied => "Your account's available computer sessions are in use. Close IxdeLor on another " + (OtherPlatform == "windows" ? "PC" : "Mac") + ", or transfer a session to this PC. A closed session can take up to five minutes to expire.",
        SeatState.Transferring => "Transferring to this PC. The previous computer's session can take up to five minutes to expire.",
        SeatState.Transferred => "Your license was transferred to another computer. Your work is preserved on this PC.",
        SeatState.SubscriptionRequired => "An active IxdeLor subscription is required for this account.",
        SeatState.TrialEnded => "Your free trial has ended. Subscribe to keep using IxdeLor and to save, export and print your work.",
        SeatState.EmailUnverified => "Check your email for a verification link from IxdeLor and open it (look in spam or junk too). Then start your free trial.",
        SeatState.AccountUnavailable => "This account could not be authorized. Sign in again or contact support.",
        SeatState.Checking => "Checking your license…",
        SeatState.SignedOut => "Sign in with your IxdeLor project account to continue.",
        _ => "Connect to the internet to validate your license and resume editing."
    };

    /// <summary>
    /// Produces 32 random bytes as 64 lowercase hex characters.
    /// </summary>
    private static string NewSessionId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public void SetUser(string? userId)
    {
        // Setting the same user is a no-op, so the current grant and session id are kept.
        if (UserId == userId) return;
        CancelCheck();
        ClearGrant();
        _trial = false; _trialEnds = null;
        UserId = userId;
        // With an identity function the session id comes from the user id. Otherwise each change
        // of user gets a fresh random id.
        _sessionId = userId is not null && _identity is not null ? _identity(userId) : NewSessionId();
        OtherPlatform = null;
        State = userId is null ? SeatState.SignedOut : SeatState.Checking;
    }

    public void CancelCheck()
    {
        _generation++;
        CancellationTokenSource? request = _request;
        _request = null;
        request?.Cancel();
    }

    public void Suspend()
    {
        CancelCheck();
        ClearGrant();
        State = UserId is null ? SeatState.SignedOut : SeatState.Unavailable;
    }

    /// <summary>
    /// A held grant that can no longer be used becomes Unavailable. An Offline session ends here
    /// once its deadline passes without a renewal.
    /// </summary>
    public void ExpireIfNeeded()
    {
        if (_deadline is not null && !CanUseWorkspace)
        {
            ClearGrant();
            State = SeatState.Unavailable;
        }
    }

    public async Task CheckAsync(bool transfer = false, bool resume = false)
    {
        ExpireIfNeeded();
        // Skips the check when signed out or already checking. After a transfer away, it runs only
        // if the caller asks to transfer or resume.
        if (UserId is null || IsChecking || (State == SeatState.Transferred && !transfer && !resume)) return;
        long epoch = _generation;
        long started = _now();
        string userId = UserId;
        // The source times out after _timeout, 20 seconds by default. The resulting cancellation
        // counts as transient in the catch below.
        using var request = new CancellationTokenSource(_timeout);
        _request = request;
        try
        {
            SeatReply reply = await _exchange(userId, _sessionId,
                transfer ? "transfer" : _deadline is not null ? "renew" : "acquire",
                request.Token).WaitAsync(request.Token);
            // A newer generation or request means the session changed during the await, so this
            // reply must not touch state.
            if (epoch != _generation || !ReferenceEquals(_request, request)) return;
            if (reply.Status == "active")
            {
                // Accepts ValidForMs above 10 000 up to 300 000 and a heartbeat above 0 up to 60
                // 000, and only if the reply arrived before the shortened deadline. Example:
                // started at 1 000 with ValidForMs 60 000 gives a deadline of 51 000, so a reply
                // seen at 51 000 is rejected. A rejection throws, and the catch below turns it
                // into AccountUnavailable.
                if (reply.ValidForMs is <= 10_000 or > 300_000 || reply.HeartbeatMs is <= 0 or > 60_000
                    || _now() < started || _now() - started >= reply.ValidForMs - 10_000)
                    throw new SeatRejectedException();
                _started = started;
                // checked makes an overflow throw, which the catch below also turns into
                // AccountUnavailable.
                _deadline = checked(started + reply.ValidForMs - 10_000);
                State = SeatState.Active;
                OtherPlatform = null;
                _trial = reply.Trial;
                _trialEnds = reply.Trial ? started + reply.TrialRemainingMs : null;
                return;
            }

            ClearGrant();
            State = reply.Status switch
            {
                "occupied" when reply.Platform is "mac" or "windows" => SeatState.Occupied,
                "transferring" => SeatState.Transferring,
                "transferred" => SeatState.Transferred,
                "subscriptionRequired" => SeatState.SubscriptionRequired,
                "trialEnded" => SeatState.TrialEnded,
                "emailUnverified" => SeatState.EmailUnverified,
                _ => SeatState.AccountUnavailable
            };
            OtherPlatform = reply.Platform;
            if (State == SeatState.TrialEnded) { _trial = true; _trialEnds = null; }
            // Clamps the retry hint to 5 to 30 seconds: 0 becomes 5 000 and 60 000 becomes 30 000.
            _availabilityCheckAt = _now() + Math.Clamp(reply.RetryAfterMs, 5_000, 30_000);
        }
        catch (Exception error)
        {
            if (epoch != _generation || !ReferenceEquals(_request, request)) return;
            bool transient = error is SeatUnavailableException or OperationCanceledException
                or HttpRequestException;
            // A timeout or network failure keeps a still-valid grant as Offline. Otherwise the
            // grant is dropped, and any non-transient error means AccountUnavailable.
            if (transient && CanUseWorkspace) { State = SeatState.Offline; return; }
            ClearGrant();
            State = transient ? SeatState.Unavailable : SeatState.AccountUnavailable;
        }
        finally
        {
            // Cancelling releases any wait still tied to this token. _request is cleared only if
            // it still refers to this check and not a newer one.
            request.Cancel();
            if (ReferenceEquals(_request, request)) _request = null;
        }
    }

    private void ClearGrant() => (_started, _deadline) = (null, null);
}
