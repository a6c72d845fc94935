/*
 * Produces a per-user machine identity: a random 64-character lowercase hex string, kept
 * DPAPI-protected for the current user in a file named from a SHA-256 hash of the user id. Later
 * calls return the stored value. Read accepts a stored value only if it decrypts and has the right
 * shape. For creates and writes a new value when none is readable. LicenseClock exposes the system
 * tick count.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace IxdeLor.Services.Licensing;
public static class ComputerIdentity {
 public static string For(string userId)=>For(userId,AppStorage.Root);
 /// <summary>
 /// The file name uses the first 24 hex characters of the hash. CreateNew fails if another process
 /// wrote the file first; the racer's value is then returned if readable, otherwise the file is
 /// overwritten. On any I/O, access or crypto failure the fresh value is still returned but not
 /// saved, so a later call can produce a different identity.
 /// </summary>
 public static string For(string userId,string directory){var file=Path.Combine(directory,"computer_identity_"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("wireharnessdesigner\n"+userId))).Substring(0,24).ToLowerInvariant()+".dat");var existing=Read(file);if(existing!=null)return existing;var fresh=Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();try{Directory.CreateDirectory(directory);var bytes=ProtectedData.Protect(Encoding.ASCII.GetBytes(fresh),null,DataProtectionScope.CurrentUser);try{using var f=new FileStream(file,FileMode.CreateNew,FileAccess.Write,FileShare.None);f.Write(bytes);}catch(IOException) when(File.Exists(file)){var raced=Read(file);if(raced!=null)return raced;File.WriteAllBytes(file,bytes);}}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or CryptographicException){}return fresh;}
 /// <summary>
 /// Returns null unless the decrypted text is exactly 64 characters of 0-9 or a-f, so a corrupt,
 /// foreign or uppercase file counts as absent.
 /// </summary>
 private static string? Read(string path){try{if(!File.Exists(path))return null;var s=Encoding.ASCII.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.CurrentUser));return s.Length==64&&s.All(c=>(c is>='0' and<='9')||(c is>='a' and<='f'))?s:null;}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or CryptographicException){return null;}}
}
/// <summary>
/// The checked cast throws OverflowException rather than going negative if the tick count exceeds
/// long.MaxValue.
/// </summary>
internal static class LicenseClock { [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern ulong GetTickCount64(); internal static long Milliseconds=>checked((long)GetTickCount64()); }
