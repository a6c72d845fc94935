using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using IxdeLor.Stubs;

namespace IxdeLor.Services.Licensing;

/// <summary>
/// The signed-in account and its seat. Sign-in goes to the account service; the seat, project
/// presence, the verification e-mail and the checkout go to the licence functions at
/// <see cref="LicenseConfig.Functions"/>. Use of the workspace follows the seat alone.
/// </summary>
public sealed class LicenseService
{
    private static readonly Lazy<LicenseService> _instance = new(() =>
    {
        // Unless the setting names another server, the licence functions are this machine's
        // stand-ins, started here.
        if (LicenseConfig.Functions == LicenseConfig.LocalFunctions)
        {
            LicenseServerStandIn.Start(LicenseConfig.LocalFunctions);
            CheckoutStandIn.Start(LicenseConfig.LocalFunctions);
        }
        return new LicenseService(AppStorage.Root, identity: ComputerIdentity.For);
    });

    public static LicenseService Instance => _instance.Value;

    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly string _signInPath;
    private readonly Func<long> _now;
    private string? _idToken;
    private bool _trialRequested;
    private string? _error;
    private long _lastCheck;

    public LicenseService(string folder, Func<long>? now = null, Func<string, string>? identity = null)
    {
        _signInPath = Path.Combine(folder, "license_signin.json");
        _now = now ?? (() => LicenseClock.Milliseconds);
        Session = new LicenseSession(ExchangeAsync, _now, TimeSpan.FromMilliseconds(LicenseConfig.RequestTimeoutMs), identity);
    }

    public LicenseSession Session { get; }
    public string Email { get; private set; } = "";
    public string? UserId => Session.UserId;
    public bool CanUseWorkspace => Session.CanUseWorkspace;

    public LicenseState State => Session.UserId is null ? LicenseState.Unsigned
        : CanUseWorkspace ? LicenseState.Active : LicenseState.Blocked;

    /// <summary>The last sign-in or server error, else what the seat's state says.</summary>
    public string BlockedReason => _error ?? Session.Message;

    /// <summary>Raised after every seat check, sign-in and sign-out.</summary>
    public event EventHandler? LicenseChanged;

    /// <summary>
    /// Signs in again with the sign-in saved by the last run, if any, and asks for this PC's seat.
    /// </summary>
    public async Task<LicenseState> EvaluateAtStartupAsync()
    {
        var refreshToken = ReadSavedSignIn();
        if (refreshToken is null) return LicenseState.Unsigned;
        var (credential, error) = await SignInStandIn.RefreshAsync(refreshToken);
        if (credential is null)
        {
            ForgetSignIn();
            _error = error;
            return LicenseState.Unsigned;
        }
        return await AdoptAsync(credential);
    }

    /// <summary>Returns the error to show, or null once signed in (the seat may still be refused).</summary>
    public async Task<string?> SignInAsync(string email, string password)
    {
        var (credential, error) = await SignInStandIn.SignInAsync(email, password);
        if (credential is null) return _error = error;
        await AdoptAsync(credential);
        return null;
    }

    public async Task<string?> CreateAccountAsync(string email, string password)
    {
        var (credential, error) = await SignInStandIn.CreateAccountAsync(email, password);
        if (credential is null) return _error = error;
        await AdoptAsync(credential);
        return null;
    }

    public Task<string?> SendPasswordResetAsync(string email) => SignInStandIn.SendPasswordResetAsync(email);

    private async Task<LicenseState> AdoptAsync(AccountCredential credential)
    {
        _idToken = credential.User.IdToken;
        Email = credential.User.Info.Email;
        Session.SetUser(credential.User.Info.Uid);
        SaveSignIn(credential.User.Info.Email, credential.User.RefreshToken);
        return await CheckSeatAsync();
    }

    /// <summary>
    /// Asks the licence server for this PC's seat: transfer moves the account's seat here, resume
    /// asks again after the seat was transferred away, trial starts the free trial.
    /// </summary>
    public async Task<LicenseState> CheckSeatAsync(bool transfer = false, bool resume = false, bool trial = false)
    {
        _error = null;
        _trialRequested = trial;
        try { await Session.CheckAsync(transfer, resume); }
        finally { _trialRequested = false; }
        _lastCheck = _now();
        LicenseChanged?.Invoke(this, EventArgs.Empty);
        return State;
    }

    /// <summary>The heartbeat: renews the seat while the workspace is open.</summary>
    public async Task<RuntimeCheck> RevalidateAsync()
    {
        if (_now() < _lastCheck)
        {
            Session.Suspend();
            LicenseChanged?.Invoke(this, EventArgs.Empty);
            return RuntimeCheck.ClockConflict;
        }
        await CheckSeatAsync();
        return Session.CanUseWorkspace && Session.State == SeatState.Active ? RuntimeCheck.Valid
            : Session.State is SeatState.Offline or SeatState.Unavailable ? RuntimeCheck.Offline
            : RuntimeCheck.StaleSeat;
    }

    public void SignOut()
    {
        Session.SetUser(null);
        _idToken = null;
        _error = null;
        Email = "";
        ForgetSignIn();
        LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Calls one licence function with the body as its data and returns the reply text; "" when
    /// it can't be reached or refuses, so the caller goes on as if it can't tell.
    /// </summary>
    public async Task<string> CallAsync(string url, object body, int timeoutMs)
    {
        var (ok, text) = await PostAsync(url, body, timeoutMs);
        return ok ? text : "";
    }

    public async Task<(PaddleCheckout? checkout, string? error)> PrepareCheckoutAsync(string plan)
    {
        var (_, text) = await PostAsync(LicenseConfig.CheckoutEndpoint, new { plan }, LicenseConfig.RequestTimeoutMs);
        var checkout = PaddleCheckout.Parse(text);
        return checkout != null
            ? (checkout, null)
            : (null, PaddleCheckout.RefusalMessage(text) ?? "Checkout is not available right now.");
    }

    /// <summary>Returns the error to show, or null once the e-mail was sent.</summary>
    public async Task<string?> SendVerificationEmailAsync()
    {
        var (ok, _) = await PostAsync(LicenseConfig.VerificationEmailEndpoint, new { }, LicenseConfig.RequestTimeoutMs);
        return ok ? null : "The verification e-mail could not be sent. Try again later.";
    }

    /// <summary>
    /// The pinout manager joins the licence this copy already holds; its window handle is not
    /// needed for that.
    /// </summary>
    public async Task InitializeAsync(IntPtr owner)
    {
        if (Session.UserId is null) await EvaluateAtStartupAsync();
    }

    public bool CanUseFeature(ProFeature feature) => CanUseWorkspace;

    public bool CanAddConnector(int currentCount) => CanUseFeature(ProFeature.UnlimitedConnectors);

    private async Task<SeatReply> ExchangeAsync(string userId, string sessionId, string action, CancellationToken token)
    {
        using var request = SeatHttp.CreateRequest(_idToken ?? "", sessionId, action, _trialRequested);
        return SeatReply.Parse(await SeatHttp.SendAsync(_http, request, token));
    }

    private async Task<(bool ok, string text)> PostAsync(string url, object body, int timeoutMs)
    {
        if (_idToken is null) return (false, "");
        try
        {
            using var timeout = new CancellationTokenSource(timeoutMs);
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _idToken) },
                Content = new StringContent(JsonSerializer.Serialize(new { data = body }), Encoding.UTF8, "application/json")
            };
            using var response = await _http.SendAsync(request, timeout.Token);
            return (response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync(timeout.Token));
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return (false, "");
        }
    }

    private sealed record SavedSignIn(string Email, string RefreshToken);

    private string? ReadSavedSignIn()
    {
        try
        {
            if (!File.Exists(_signInPath)) return null;
            var saved = JsonSerializer.Deserialize<SavedSignIn>(File.ReadAllText(_signInPath));
            if (saved is null || string.IsNullOrEmpty(saved.RefreshToken)) return null;
            Email = saved.Email ?? "";
            return saved.RefreshToken;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void SaveSignIn(string email, string refreshToken)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_signInPath)!);
            File.WriteAllText(_signInPath, JsonSerializer.Serialize(new SavedSignIn(email, refreshToken)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void ForgetSignIn()
    {
        try { File.Delete(_signInPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
