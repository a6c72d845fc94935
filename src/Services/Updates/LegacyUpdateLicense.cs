/*
 * Reads license_cache.dat, decrypts it with DPAPI for the current user and deserializes it from
 * JSON. Any failure yields null.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
namespace IxdeLor.Services.Updates;
internal sealed class LegacyUpdateLicense {
 public static LegacyUpdateLicense? Read() { try { return JsonSerializer.Deserialize<LegacyUpdateLicense>(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(AppStorage.Root,"license_cache.dat")),null,DataProtectionScope.CurrentUser)); } catch { return null; } }
 public string Status { get; set; } = "";
 public bool LifetimeUpdates { get; set; }
 public DateTime? UpdatesUntil { get; set; }
}
