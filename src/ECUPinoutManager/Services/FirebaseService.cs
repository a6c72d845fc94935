using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ECUPinoutManager.Models;
using Google.Cloud.Firestore;
using IxdeLor.Services;
using IxdeLor.Services.Licensing;
using IxdeLor.Stubs;

namespace ECUPinoutManager.Services
{
    /// <summary>
    /// The pinout manager's cloud login, and cloud copies of its projects and settings. Accounts
    /// go to the sign-in service; projects and settings are documents under users/{uid} in the
    /// Firestore project that Config names.
    /// </summary>
    public class FirebaseService
    {
        public static FirebaseService Instance { get; } = new FirebaseService();

        private readonly string _configPath = Path.Combine(AppStorage.PinoutRoot, "firebase_config.json");
        private readonly string _credentialsPath = Path.Combine(AppStorage.PinoutRoot, "cloud_login.json");
        private FirestoreDb? _db;

        /// <summary>Cloud actions need both an API key and a project id.</summary>
        public FirebaseConfig Config { get; private set; }
        public AccountCredential? CurrentUser { get; private set; }
        public bool IsLoggedIn => CurrentUser != null;

        public event EventHandler? AuthStateChanged;
        public event EventHandler<string>? SyncStatusChanged;

        private FirebaseService()
        {
            Config = Read<FirebaseConfig>(_configPath) ?? new FirebaseConfig();
        }

        /// <summary>Keeps the cloud settings chosen in Settings for later runs.</summary>
        public void SaveConfig(FirebaseConfig config)
        {
            Config = config;
            _db = null;
            Write(_configPath, config);
        }

        public Task<(bool success, string message)> LoginAsync(string email, string password) =>
            AdoptAsync(SignInStandIn.SignInAsync(email, password));

        public Task<(bool success, string message)> RegisterAsync(string email, string password, string displayName) =>
            AdoptAsync(SignInStandIn.CreateAccountAsync(email, password, displayName));

        public async Task<(bool success, string message)> ResetPasswordAsync(string email)
        {
            var error = await SignInStandIn.SendPasswordResetAsync(email);
            return (error == null, error ?? "");
        }

        /// <summary>Signs in again with the login saved by the last run, if any.</summary>
        public async Task TryRestoreSessionAsync()
        {
            var saved = Read<SavedCredentials>(_credentialsPath);
            if (string.IsNullOrEmpty(saved?.RefreshToken)) return;
            var (credential, _) = await SignInStandIn.RefreshAsync(saved.RefreshToken);
            if (credential == null)
            {
                Forget();
                return;
            }
            SetUser(credential);
        }

        public void Logout()
        {
            CurrentUser = null;
            Forget();
            AuthStateChanged?.Invoke(this, EventArgs.Empty);
        }

        private async Task<(bool success, string message)> AdoptAsync(Task<(AccountCredential? Credential, string? Error)> signIn)
        {
            var (credential, error) = await signIn;
            if (credential == null) return (false, error ?? "Sign-in failed.");
            SetUser(credential);
            return (true, "");
        }

        private void SetUser(AccountCredential credential)
        {
            CurrentUser = credential;
            Write(_credentialsPath, new SavedCredentials { Email = credential.User.Info.Email, RefreshToken = credential.User.RefreshToken });
            AuthStateChanged?.Invoke(this, EventArgs.Empty);
        }

        public async Task<(bool success, string message)> SaveProjectToCloudAsync(Project project)
        {
            if (!IsLoggedIn) return (false, "Sign in to the cloud first.");
            // A cloud copy is a save, so the free trial refuses it like any other.
            if (TrialLimits.Active) return (false, new TrialRestrictedException("Saving").Message);
            try
            {
                SyncStatusChanged?.Invoke(this, "Syncing...");
                var document = (await UserAsync()).Collection("projects").Document(project.Id.ToString());
                var stored = await document.GetSnapshotAsync();
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                long created = stored.Exists && stored.TryGetValue("createdAt", out long c) ? c : now;
                await document.SetAsync(new Dictionary<string, object>
                {
                    ["id"] = project.Id.ToString(),
                    ["userId"] = CurrentUser!.User.Info.Uid,
                    ["title"] = project.Title ?? "",
                    ["application"] = project.Application ?? "",
                    ["jsonData"] = JsonSerializer.Serialize(project),
                    ["lastModified"] = now,
                    ["createdAt"] = created
                });
                SyncStatusChanged?.Invoke(this, "Synced");
                return (true, "");
            }
            catch (Exception ex)
            {
                SyncStatusChanged?.Invoke(this, "Sync failed");
                return (false, ex.Message);
            }
        }

        /// <summary>The signed-in account's cloud projects, newest first.</summary>
        public async Task<List<CloudProject>> GetCloudProjectsAsync()
        {
            if (!IsLoggedIn) return new List<CloudProject>();
            var snapshot = await (await UserAsync()).Collection("projects").GetSnapshotAsync();
            return snapshot.Documents.Select(d => new CloudProject
            {
                Id = d.Id,
                UserId = Field<string>(d, "userId"),
                Title = Field<string>(d, "title"),
                Application = Field<string>(d, "application"),
                JsonData = Field<string>(d, "jsonData"),
                LastModified = Field<long>(d, "lastModified"),
                CreatedAt = Field<long>(d, "createdAt")
            }).OrderByDescending(p => p.LastModified).ToList();
        }

        /// <summary>Reads the project from the listed JSON, or fetches it by id when that is empty.</summary>
        public async Task<Project?> DownloadProjectAsync(string? id, string? jsonData)
        {
            try
            {
                if (string.IsNullOrEmpty(jsonData) && IsLoggedIn && !string.IsNullOrEmpty(id))
                    jsonData = Field<string>(await (await UserAsync()).Collection("projects").Document(id).GetSnapshotAsync(), "jsonData");
                return string.IsNullOrEmpty(jsonData) ? null : JsonSerializer.Deserialize<Project>(jsonData);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public async Task<(bool success, string message)> SaveSettingsToCloudAsync(AppSettings settings)
        {
            if (!IsLoggedIn) return (false, "Sign in to the cloud first.");
            try
            {
                await (await UserAsync()).Collection("settings").Document("app")
                    .SetAsync(new Dictionary<string, object> { ["json"] = JsonSerializer.Serialize(settings) });
                return (true, "");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        public async Task<AppSettings?> GetCloudSettingsAsync()
        {
            if (!IsLoggedIn) return null;
            var json = Field<string>(await (await UserAsync()).Collection("settings").Document("app").GetSnapshotAsync(), "json");
            try
            {
                return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<AppSettings>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private async Task<DocumentReference> UserAsync()
        {
            _db ??= await new FirestoreDbBuilder { ProjectId = Config.ProjectId }.BuildAsync();
            return _db.Collection("users").Document(CurrentUser!.User.Info.Uid);
        }

        private static T? Field<T>(DocumentSnapshot document, string name) =>
            document.Exists && document.TryGetValue(name, out T value) ? value : default;

        private static T? Read<T>(string path) where T : class
        {
            try
            {
                return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static void Write<T>(string path, T value)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(value));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        private void Forget()
        {
            try { File.Delete(_credentialsPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
