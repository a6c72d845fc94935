using System;
using System.IO;
using System.Text;

namespace IxdeLor.Services;

/// <summary>
/// The program's log, <c>ixdelor.log</c> in AppStorage.Root, and the crash reports written next
/// to it under <c>CrashReports</c>. Logging never throws: a failed write is dropped.
/// </summary>
public static class LogService
{
    private static readonly object _lock = new();

    public static string LogPath => Path.Combine(AppStorage.Root, "ixdelor.log");
    private static string CrashFolder => Path.Combine(AppStorage.Root, "CrashReports");

    public static void Info(string category, string message) => Write("INFO", category, message, null);

    public static void Warn(string category, string message) => Write("WARN", category, message, null);

    public static void Error(string category, string message, Exception? ex = null) => Write("ERROR", category, message, ex);

    /// <summary>
    /// Writes the whole exception, with the program and system versions, to its own file so a
    /// user can send it with a problem report. Returns the file's path, or null when it could not
    /// be written.
    /// </summary>
    public static string? WriteCrashReport(string source, Exception? ex)
    {
        Write("ERROR", "Crash", "Unhandled exception (" + source + ")", ex);
        try
        {
            Directory.CreateDirectory(CrashFolder);
            var path = Path.Combine(CrashFolder, $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt");
            var report = new StringBuilder()
                .AppendLine("IxdeLor crash report")
                .AppendLine("Time:    " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
                .AppendLine("Source:  " + source)
                .AppendLine("Version: " + typeof(LogService).Assembly.GetName().Version)
                .AppendLine("OS:      " + Environment.OSVersion)
                .AppendLine("Runtime: " + Environment.Version)
                .AppendLine()
                .AppendLine(ex?.ToString() ?? "(no exception object)");
            File.WriteAllText(path, report.ToString());
            return path;
        }
        catch
        {
            return null;
        }
    }

    private static void Write(string level, string category, string message, Exception? ex)
    {
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(AppStorage.Root);
                try
                {
                    // Over 1,000,000 bytes the log becomes the single .old file, replacing any
                    // previous one.
                    var info = new FileInfo(LogPath);
                    if (info.Exists && info.Length > 1_000_000)
                        File.Move(LogPath, LogPath + ".old", overwrite: true);
                }
                catch { }
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{category}] {message}";
                if (ex != null) line += Environment.NewLine + ex;
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }
        catch { }
    }
}
