/*
 * Reads a package from a source path, writes its encoded form to a temporary snapshot file, and
 * sends it to exactly one USB-connected headset through adb. SendAsync finds adb with FindAdb and
 * runs every adb command through Run, which throws IOException on a nonzero exit or after 90
 * seconds. Nothing is copied unless the device is the only one in the "device" state, reports a
 * model containing "Quest", and has the app installed. The file is pushed under a ".partial" name,
 * its SHA-256 is checked on the device, and only then is it renamed, so the final name appears
 * only once the contents match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IxdeLor.ARExchange;

namespace IxdeLor.Services;

/// <summary>
/// Copies one validated AR package to the headset app's storage over USB debugging
/// using Android's platform-tools.
/// </summary>
public static class QuestPackageTransfer
{
    public static async Task SendAsync(string source)
    {
        var package = ArBoardPackage.Read(source);
        var adb = FindAdb();
        // The digest is computed from this snapshot rather than from the source, so the hash in
        // the remote name and the hash checked on the device both describe exactly the bytes that
        // are pushed.
        var snapshot = Path.Combine(Path.GetTempPath(), "vh-ar-" + Guid.NewGuid().ToString("N") + ".vhar");
        await File.WriteAllTextAsync(snapshot, package.Encode(), new UTF8Encoding(false));
        try
        {
        // Each line of "adb devices" is "serial<TAB>state"; requiring two fields and the state
        // "device" drops the header line as well as offline or unauthorised devices.
        var devices = (await Run(adb, "devices")).Split('\n')
            .Select(l => l.Trim().Split('\t')).Where(p => p.Length == 2 && p[1] == "device").Select(p => p[0]).ToArray();
        if (devices.Length != 1) throw new IOException("Connect one Quest by USB and accept USB debugging inside the headset. Close other Android device connections before sending.");
        var serial = devices[0];
        if (!(await Run(adb, "-s", serial, "shell", "getprop", "ro.product.model")).Contains("Quest", StringComparison.OrdinalIgnoreCase))
            throw new IOException("The connected Android device is not identified as a Quest.");
        if (!(await Run(adb, "-s", serial, "shell", "pm", "path", "com.IxdeLor.IxdeLorAR")).Contains("package:"))
            throw new IOException("Install IxdeLor AR on this headset first.");
        var bytes = await File.ReadAllBytesAsync(snapshot);
        var digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // The name is the board id in hyphenated form, then "-r" and the revision, then the first
        // 12 hex digits of the digest; revision 3 gives "<guid>-r3-<12 hex>.vhar". Guid.Parse
        // throws FormatException if BoardId is not a GUID.
        var remote = "/sdcard/Android/data/com.IxdeLor.IxdeLorAR/files/Formboards" + "/" + Guid.Parse(package.BoardId).ToString("D")
            + "-r" + package.Revision + "-" + digest[0..12] + ".vhar";
        var temporary = remote + ".partial";
        await Run(adb, "-s", serial, "shell", "mkdir", "-p", "/sdcard/Android/data/com.IxdeLor.IxdeLorAR/files/Formboards");
        await Run(adb, "-s", serial, "push", snapshot, temporary);
        // sha256sum prints the hex digest before the file name, so a case-insensitive prefix match
        // compares only the digest.
        if (!(await Run(adb, "-s", serial, "shell", "sha256sum", temporary)).StartsWith(digest, StringComparison.OrdinalIgnoreCase))
            throw new IOException("USB transfer verification failed. Retry sending the package.");
        await Run(adb, "-s", serial, "shell", "mv", temporary, remote);
        }
        finally { if (File.Exists(snapshot)) File.Delete(snapshot); }
    }

    /// <summary>
    /// Candidates are checked in order: ANDROID_SDK_ROOT when set, then the per-user Android SDK,
    /// then each editor install under Program Files, sorted by folder name in descending order. The
    /// first path that exists is returned.
    /// </summary>
    private static string FindAdb()
    {
        var candidates = new List<string>();
        var sdk = Environment.GetEnvironmentVariable("ANDROID_SDK_ROOT") ?? "";
        if (sdk.Length > 0) candidates.Add(Path.Combine(sdk, "platform-tools", "adb.exe"));
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Android", "Sdk", "platform-tools", "adb.exe"));
        var hub = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Unity", "Hub", "Editor");
        if (Directory.Exists(hub))
            candidates.AddRange(Directory.GetDirectories(hub).OrderByDescending(p => p)
                .Select(p => Path.Combine(p, "Editor", "Data", "PlaybackEngines", "AndroidPlayer", "SDK", "platform-tools", "adb.exe")));
        return candidates.FirstOrDefault(File.Exists) ?? throw new FileNotFoundException("Android platform-tools (ADB) could not be found. Install Android Build Support through Unity Hub or Android platform-tools.");
    }

    /// <summary>
    /// ArgumentList passes each argument separately, so serials and paths need no quoting.
    /// </summary>
    private static async Task<string> Run(string exe, params string[] arguments)
    {
        var info = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new IOException("Could not start USB transfer.");
        // Both streams start draining before the wait, so a child that fills one pipe cannot block
        // while nothing reads it.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        // On timeout the whole process tree is killed, which ends any child processes adb started.
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException) { process.Kill(entireProcessTree: true); throw new IOException("USB transfer timed out. Check the headset connection and retry."); }
        var text = await output; var message = await error;
        // The error text places stderr before stdout, and the returned output is trimmed.
        if (process.ExitCode != 0) throw new IOException("Quest USB command failed: " + message + text);
        return text.Trim();
    }
}
