/*
 * Tests the tracking module's lifecycle of Init, Report and UnInit against a helper executable.
 * Each test gets its own object, and therefore its own temp directory and collecting logger. The
 * constructor clears the private static s_isInit through reflection, so Init runs again. Dispose
 * calls UnInit and then deletes the directory. Init is given two groups of app settings, each with
 * its own data directory under the temp directory, plus the folder to look in for the helper. The
 * first test expects the helper process to be started from that folder and events to land as JSON
 * lines in the first group's directory. The second test expects nothing to be written when the
 * helper is absent.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;
using KRLogModule;
using KRTrackReportModule;

namespace KRTrackReportModule.Tests;

/// <summary>
/// Runs against the KRShmq and KRInstallExternal stand-ins (stubs/), which the module's build puts beside this test.
/// </summary>
public class KRTrackReportTests : IDisposable
{
    /// <summary>
    /// Records each call as its level plus the unformatted template, for example "Information
    /// {trackData}", which the second test matches on. The lock is needed because the module may
    /// log from its own threads.
    /// </summary>
    private sealed class KRCollectingLogger : KRLogger
    {
        public readonly List<string> Lines = new();

        public override bool IsEnabled(KRLogLevel logLevel) => true;

        public override void Log(KRLogLevel logLevel, string message, object[]? args = null, string? tag = null, Exception? ex = null,
            string memberName = "", string filePath = "", int lineNumber = 0)
        {
            lock (Lines)
            {
                Lines.Add($"{logLevel} {message}");
            }
        }
    }

    /// <summary>
    /// A field initializer, so it runs for every test instance and gives each test its own
    /// directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("krtrack").FullName;
    private readonly KRCollectingLogger _logger = new();

    public KRTrackReportTests()
    {
        // the apps call Init once a process, and UnInit leaves the flag set: each test starts as a fresh process
        typeof(KRTrackReport).GetField("s_isInit", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        KRTrackReport.Logger = _logger;
    }

    public void Dispose()
    {
        // UnInit runs before the delete, so the helper is asked to stop before the directory it
        // writes into is removed.
        KRTrackReport.UnInit();
        Directory.Delete(_dir, true);
    }

    private void Init(string externalHelperPath)
    {
        KRTrackReport.Init("shushu-app", "http://127.0.0.1:9/track", "did-1", "key-1", Path.Combine(_dir, "shushu"),
            "kuro-app", "http://127.0.0.1:9/kuro", "did-1", "", Path.Combine(_dir, "kuro"), externalHelperPath);
    }

    [Fact]
    public void InitReportUnInitDeliversEventToHelperThenStopsIt()
    {
        // The full path lets the lookup below accept only a helper started from this test's output
        // folder.
        var helperPath = Path.Combine(AppContext.BaseDirectory, "KRInstallExternal.exe");
        Init(AppContext.BaseDirectory);
        // Single throws unless exactly one matching process exists. That proves Init started one
        // helper and only one.
        var helper = Process.GetProcesses().Single(p => p.Id != Environment.ProcessId && p.ProcessName.StartsWith("KRInstallExtern")
            && p.MainModule?.FileName == helperPath);
        // The payload has its own event_name. The assertions below expect the payload's value to
        // be written in place of the name given as the second argument.
        KRTrackReport.Report(new KRTrackReport.TrackReportData(40100, "starter_open",
            new Dictionary<string, object> { ["skin"] = "Haru", ["event_name"] = "starter_open_v2" }));

        var events = Path.Combine(_dir, "shushu", "track_events.jsonl");
        // Polls for up to 100 × 50 ms = 5 s for the helper to create the events file.
        for (var i = 0; i < 100 && !File.Exists(events); i++)
        {
            Thread.Sleep(50);
        }
        // Single requires that exactly one event line was written.
        var json = JsonNode.Parse(File.ReadLines(events).Single())!.AsObject();
        Assert.Equal(40100, (int)json["event_id"]!);
        Assert.Equal("starter_open_v2", (string)json["event_name"]!);
        Assert.Equal("Haru", (string)json["skin"]!);
        Assert.True((long)json["event_time_ms"]! > 0);
        // Time zone is expected as a whole-hour offset such as GMT+08:00 or GMT-05:00.
        Assert.Matches(@"^GMT[+-]\d\d:00$", (string)json["timezone"]!);
        Assert.True(json.ContainsKey("local_time"));

        // past the 2 s keep-alive limit, the helper's heartbeat answers keep the same helper running
        Thread.Sleep(2500);
        Assert.False(helper.HasExited);
        Assert.DoesNotContain(_logger.Lines, line => line.Contains("restart ExternalProcess"));

        KRTrackReport.UnInit();
        // WaitForExit returns false if the helper is still running after 5000 ms.
        Assert.True(helper.WaitForExit(5000));
    }

    [Fact]
    public void InitWithoutHelperLogsAndReportsNothing()
    {
        // An existing but empty folder, so Init finds no helper executable in it.
        Init(Directory.CreateDirectory(Path.Combine(_dir, "nohelper")).FullName);
        KRTrackReport.Report(new KRTrackReport.TrackReportData(40100, "starter_open", null));

        Assert.Contains("Error external helper not exist", _logger.Lines);
        // Report still logs the event before it would hand it on.
        Assert.Contains(_logger.Lines, line => line.StartsWith("Information {trackData}"));
        // The missing helper must be the only error logged.
        Assert.DoesNotContain(_logger.Lines, line => line.StartsWith("Error") && line != "Error external helper not exist");
        // No data directory is created for the first group when nothing can be delivered.
        Assert.False(Directory.Exists(Path.Combine(_dir, "shushu")));
    }
}
