/*
 * Checks that LogService.WriteCrashReport writes a report under AppStorage.Root that holds the
 * context text, the exception type, its message and its stack trace, and that it adds a [Crash]
 * entry to the log file.
 */
using System;
using System.IO;
using IxdeLor.Services;
using Xunit;

namespace IxdeLor.Tests.Core;

/// <summary>
/// xUnit runs the classes of one collection one at a time, so the other MainStorage tests don't
/// write to the same storage and log while this one reads them.
/// </summary>
[Collection("MainStorage")]
public class LogServiceTests
{
    [Fact]
    public void CrashReport_IsWrittenUnderAppStorage_WithTheWholeException_AndLogged()
    {
        var marker = "crash-test-" + Guid.NewGuid();
        Exception thrown;
        // The exception is thrown and caught rather than only constructed, so it has a stack
        // trace; the trace names this test method, which the report is later checked to contain.
        try { throw new InvalidOperationException(marker); }
        catch (Exception ex) { thrown = ex; }

        var path = LogService.WriteCrashReport("UI thread", thrown);

        Assert.NotNull(path);
        Assert.StartsWith(AppStorage.Root, path);
        var report = File.ReadAllText(path!);
        Assert.Contains("UI thread", report);
        Assert.Contains("InvalidOperationException: " + marker, report);
        Assert.Contains(nameof(CrashReport_IsWrittenUnderAppStorage_WithTheWholeException_AndLogged), report);
        Assert.Contains("[Crash]", File.ReadAllText(LogService.LogPath));
        Assert.Contains(marker, File.ReadAllText(LogService.LogPath));
    }
}
