/*
 * Checks that Init, one PrintLog and one ReportException leave exactly one report file and a log
 * under the workspace's CrashSight folder, holding the given version, user, exception, extras and
 * log line.
 */
using KRCrashReportModule;

namespace KRCrashReportModule.Tests;

/// <summary>
/// Runs against the CrashSight64 stand-in (stubs/CrashSight64), which the module's build puts beside this test.
/// </summary>
public class KRCrashReportTests
{
    [Fact]
    public void InitThenReportExceptionWritesReportUnderWorkspace()
    {
        var workspace = Path.Combine(Path.GetTempPath(), "krcrash-" + Guid.NewGuid().ToString("N"));
        KRCrashReport.Init("http://127.0.0.1/crash", "app-id", "1.2.3", "user-1", false, workspace);
        KRCrashReport.PrintLog(KRCrashReport.LogSeverity.Info, "KeyInfo", "App: 100% MineVan");
        Exception thrown;
        // Throwing and catching gives the exception a stack trace that starts in this test method,
        // which the stack assertion relies on. An exception that is only constructed has no trace.
        try
        {
            throw new InvalidOperationException("disk is gone");
        }
        catch (Exception ex)
        {
            thrown = ex;
        }
        KRCrashReport.ReportException(thrown, new Dictionary<string, string> { ["scene"] = "update" });

        var dir = Path.Combine(workspace, "CrashSight");
        var report = File.ReadAllText(Directory.GetFiles(dir, "report_*.txt").Single());
        Assert.Contains("version: 1.2.3\nuser_id: user-1\n", report);
        Assert.Contains("name: System.InvalidOperationException\nmessage: disk is gone\n", report);
        // The HResult entry, InvalidOperationException's own code, is expected after the caller's
        // "scene" extra.
        Assert.Contains("extras: {\"scene\":\"update\",\"HResult\":\"-2146233079\"}", report);
        Assert.Contains($"stack:\nSystem.InvalidOperationException: disk is gone\n   at {GetType().FullName}.{nameof(InitThenReportExceptionWritesReportUnderWorkspace)}", report);
        // Info severity appears as [2] in CrashSight.log.
        Assert.Contains("[2][KeyInfo] App: 100% MineVan", File.ReadAllText(Path.Combine(dir, "CrashSight.log")));
        Directory.Delete(workspace, true);
    }
}
