// Stand-in for the e-mail and password sign-in service (the hosted account service behind
// LicenseConfig.ApiKey, also the pinout manager's cloud login). Accounts are kept in a JSON file on
// this machine, with salted password hashes; no e-mail is ever sent. Signing in grants no licence:
// the seat is still asked of the licence server, whose stand-in refuses every seat.
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxdeLor.Stubs;

public sealed record AccountInfo(string Uid, string Email, string DisplayName);

public sealed record AccountUser(AccountInfo Info, string IdToken, string RefreshToken);

public sealed record AccountCredential(AccountUser User);

public static class SignInStandIn
{
    public static string Folder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxdeLor", "SignInStandIn");

    private static readonly object _lock = new();

    private sealed class Account
    {
        public string Uid { get; set; } = "";
        public string Email { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Salt { get; set; } = "";
        public string Hash { get; set; } = "";
        public string RefreshToken { get; set; } = "";
    }

    /// <summary>
    /// Each method here finishes its work synchronously under the lock and returns a task that is
    /// already complete.
    /// </summary>
    public static Task<(AccountCredential? Credential, string? Error)> CreateAccountAsync(
        string email, string password, string? displayName = null)
    {
        lock (_lock)
        {
            email = email.Trim();
            if (!email.Contains('@')) return Done(null, "Enter a valid e-mail address.");
            if (password.Length < 6) return Done(null, "The password must be at least 6 characters.");
            var accounts = Load();
            if (accounts.Any(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase)))
                return Done(null, "An account with this e-mail address already exists.");
            var salt = RandomNumberGenerator.GetBytes(16);
            var account = new Account
            {
                Uid = Token(14),
                Email = email,
                DisplayName = string.IsNullOrWhiteSpace(displayName) ? email.Split('@')[0] : displayName.Trim(),
                Salt = Convert.ToBase64String(salt),
                Hash = Hash(password, salt),
                RefreshToken = Token(32)
            };
            accounts.Add(account);
            Save(accounts);
            return Done(Credential(account), null);
        }
    }

    public static Task<(AccountCredential? Credential, string? Error)> SignInAsync(string email, string password)
    {
        lock (_lock)
        {
            var account = Load().FirstOrDefault(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
            if (account == null || !CryptographicOperations.FixedTimeEquals(
                    Convert.FromBase64String(account.Hash),
                    Convert.FromBase64String(Hash(password, Convert.FromBase64String(account.Salt)))))
                return Done(null, "The e-mail address or password is incorrect.");
            return Done(Credential(account), null);
        }
    }

    /// <summary>Signs in again with the refresh token of an earlier sign-in.</summary>
    public static Task<(AccountCredential? Credential, string? Error)> RefreshAsync(string refreshToken)
    {
        lock (_lock)
        {
            var account = Load().FirstOrDefault(a => a.RefreshToken.Length > 0 && a.RefreshToken == refreshToken);
            return account == null
                ? Done(null, "This sign-in has expired. Sign in again.")
                : Done(Credential(account), null);
        }
    }

    /// <summary>Returns the error to show; this machine sends no e-mail.</summary>
    public static Task<string?> SendPasswordResetAsync(string email)
    {
        lock (_lock)
        {
            var known = Load().Any(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
            return Task.FromResult<string?>(known
                ? "No e-mail can be sent from this computer, so the password can't be reset here."
                : "No account uses this e-mail address.");
        }
    }

    /// <summary>
    /// The ID token is fresh random hex on every call and holds no claims, so nothing can verify or
    /// decode it the way a signed token would be read.
    /// </summary>
    private static AccountCredential Credential(Account a) =>
        new(new AccountUser(new AccountInfo(a.Uid, a.Email, a.DisplayName), Token(32), a.RefreshToken));

    private static Task<(AccountCredential?, string?)> Done(AccountCredential? credential, string? error) =>
        Task.FromResult((credential, error));

    private static string Token(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    private static string Hash(string password, byte[] salt) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 100_000, HashAlgorithmName.SHA256, 32));

    private static string FilePath => Path.Combine(Folder, "accounts.json");

    private static List<Account> Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    private static void Save(List<Account> accounts)
    {
        Directory.CreateDirectory(Folder);
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(accounts));
        File.Move(temp, FilePath, overwrite: true);
    }
}
