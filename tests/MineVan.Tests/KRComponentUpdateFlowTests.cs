/*
 * Drives the component update flow end to end against the local test server. ServePackage builds a
 * zip of the runtime files and its check list, publishes it under its own MD5, and publishes a
 * launcher config that advertises it. It also leaves half the package in the download cache, so
 * the download has to resume. ResetInstall clears the unzip folder and writes a one-entry check
 * list for the version. StartRun starts a flow, records its stage and progress events, and blocks
 * until it ends. The tests cover a full update followed by a rerun that finds it done, a download
 * rejected on MD5, and a verification that fails on a missing file.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using MineVan.KRComponentUpdate.KRCommon;
using MineVan.KRComponentUpdate.KRFlow;
using MineVan.KRConfig;

namespace MineVan.Tests;

/// <summary>
/// The WebView2 runtime update as App starts it: a KRComponentUpdateFlow that fetches the
/// experiment config from the launcher config URL, then downloads, unzips and verifies the
/// runtime package and merges its check list into the version's. Config and package are served
/// by KRTestServer.
/// </summary>
public class KRComponentUpdateFlowTests
{
    /// <summary>
    /// Upper bound on how long StartRun waits for one flow to end.
    /// </summary>
    private static readonly TimeSpan s_runTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Relative path inside the package mapped to file content. The happy path also uses it as the
    /// check list.
    /// </summary>
    private static readonly Dictionary<string, string> s_runtimeFiles = new()
    {
        ["msedgewebview2.exe"] = "runtime exe",
        ["EBWebView/x64/EmbeddedBrowserWebView.dll"] = "browser dll",
        ["Locales/en-US.pak"] = "locale pack",
    };

    /// <summary>
    /// The folder of the running launcher version under the test launcher root. The runtime is
    /// unzipped into it.
    /// </summary>
    private static string VersionDir => Path.Combine(KRTestLauncher.RootDir, MineVanAppInfo.Get().Version);

    private static string UnzipDir => Path.Combine(VersionDir, "KRWebViewRuntime");

    /// <summary>
    /// State shared with the flow's event handlers, which may run on other threads, hence the
    /// concurrent queues. Ended is set once the run is over.
    /// </summary>
    private sealed class Run
    {
        public required KRComponentUpdateFlow Flow { get; init; }
        public ConcurrentQueue<(KRComponentUpdateStage Stage, KRComponentUpdateStageStatus Status, KRError Error)> Stages { get; } = new();
        public ConcurrentQueue<(KRComponentUpdateStage Stage, long Total, long Current)> Progress { get; } = new();
        public ManualResetEventSlim Ended { get; } = new();
        /// <summary>
        /// Progress events carry no stage, so each one is tagged with the stage most recently
        /// reported.
        /// </summary>
        public KRComponentUpdateStage CurrentStage;

        /// <summary>
        /// Matches any status, PROCESSING included.
        /// </summary>
        public bool Saw(KRComponentUpdateStage stage) => Stages.Any(s => s.Stage == stage);
    }

    /// <summary>
    /// Zips the runtime files with a check list (one explicit folder entry, the other folders
    /// only in entry names) and serves it with an experiment config naming it; returns the
    /// download cache path, where half the package already lies.
    /// </summary>
    private static string ServePackage(Dictionary<string, string> checkList, string? md5 = null)
    {
        // Check-list entries hold an upper-case hex MD5 and the byte length of each file's UTF-8
        // content.
        var checkListJson = new JsonObject();
        foreach (var (name, text) in checkList)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            checkListJson[name] = new JsonObject { ["md5"] = Convert.ToHexString(MD5.HashData(bytes)), ["size"] = bytes.Length };
        }
        var checkListBytes = System.Text.Encoding.UTF8.GetBytes(checkListJson.ToJsonString());

        using var zipStream = new MemoryStream();
        using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
        {
            // An entry ending in "/" is a folder entry. The other folders exist only as prefixes
            // of file names.
            zip.CreateEntry("Locales/");
            foreach (var (name, text) in s_runtimeFiles)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
            using var listStream = zip.CreateEntry("filechecklist.json").Open();
            listStream.Write(checkListBytes);
        }
        var package = zipStream.ToArray();
        // Lower-case hex MD5 of the whole zip. It names the file on the CDN, and by default it is
        // also the hash the config advertises.
        var packageMd5 = Convert.ToHexStringLower(MD5.HashData(package));
        KRTestServer.Put($"cdn/webview/{packageMd5}.zip", package);

        // A caller-supplied md5 changes only what the config claims, not the URL, so the real
        // package is still downloaded and then fails the hash check.
        md5 ??= packageMd5;
        KRTestServer.Put("launcher/config.json", new JsonObject
        {
            ["default"] = new JsonObject
            {
                ["cdnList"] = new JsonArray(new JsonObject { ["url"] = KRTestServer.Url("cdn"), ["K1"] = 1, ["K2"] = 1, ["P"] = 0 }),
            },
            ["experiment"] = new JsonObject
            {
                ["componentList"] = new JsonArray(new JsonObject
                {
                    ["Id"] = "KRWebViewRuntime",
                    ["path"] = $"webview/{packageMd5}.zip",
                    ["md5"] = md5,
                    ["size"] = package.Length,
                    ["fileCheckListMd5"] = Convert.ToHexString(MD5.HashData(checkListBytes)),
                    ["version"] = "120.0.2210.91",
                }),
                ["webView2BlackList"] = new JsonArray("109.0.1518.78"),
            },
        }.ToJsonString());

        // The cache file is named after the advertised md5 and sits in UpdaterCache beside the
        // flow's assembly.
        var cachePath = Path.Combine(Path.GetDirectoryName(typeof(KRComponentUpdateFlow).Assembly.Location)!, "UpdaterCache", md5);
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
        // A download cut short earlier: the worker resumes it.
        File.WriteAllBytes(cachePath, package[..(package.Length / 2)]);
        return cachePath;
    }

    /// <summary>
    /// loaded and webView2Version go straight to the flow. The blacklist test passes a version that
    /// is listed in the served config.
    /// </summary>
    private static Run StartRun(bool loaded = false, string webView2Version = "")
    {
        KRTestLauncher.EnsureInit();
        var run = new Run { Flow = new KRComponentUpdateFlow(loaded, webView2Version) };
        run.Flow.StageStatusChanged += (_, e) =>
        {
            run.CurrentStage = e.Stage;
            run.Stages.Enqueue((e.Stage, e.Status, e.Result?.Error ?? KRError.NO_ERROR));
            // A failed PRECHECK does not end the run, because the flow goes on to download. Any
            // other failure ends it, and so does FINISH.
            bool failed = e.Status == KRComponentUpdateStageStatus.FAILED && e.Stage != KRComponentUpdateStage.PRECHECK;
            if (failed || e.Stage == KRComponentUpdateStage.FINISH)
            {
                run.Ended.Set();
            }
        };
        run.Flow.ProgressChanged += (_, e) => run.Progress.Enqueue((run.CurrentStage, e.Total, e.Current));
        run.Flow.Start();
        // Start returns before the flow is done, so the test blocks here for up to 60 s.
        Assert.True(run.Ended.Wait(s_runTimeout), "the component update did not end");
        return run;
    }

    private static void ResetInstall()
    {
        KRTestLauncher.EnsureInit();
        if (Directory.Exists(UnzipDir))
        {
            Directory.Delete(UnzipDir, true);
        }
        Directory.CreateDirectory(VersionDir);
        // A version check list with a single entry, so the merge result can be told apart from it.
        File.WriteAllText(Path.Combine(VersionDir, "filechecklist.json"), """{"MineVan.exe":{"md5":"00","size":"1"}}""");
    }

    [Fact]
    public void Update_DownloadsUnzipsVerifiesAndMergesTheCheckList_ThenPrecheckFindsItDone()
    {
        ResetInstall();
        var cachePath = ServePackage(s_runtimeFiles);

        var run = StartRun();

        // Statuses other than PROCESSING, in order. The expected list has no entries for download,
        // unzip or verification, so those stages may report only PROCESSING here.
        var done = run.Stages.Where(s => s.Status != KRComponentUpdateStageStatus.PROCESSING).ToList();
        Assert.Equal(
        [
            (KRComponentUpdateStage.FETCH, KRComponentUpdateStageStatus.SUCCESSFUL, KRError.NO_ERROR),
            (KRComponentUpdateStage.PRECHECK, KRComponentUpdateStageStatus.FAILED, KRError.PRE_CHECK_ERROR),
            (KRComponentUpdateStage.FINISHED, KRComponentUpdateStageStatus.SUCCESSFUL, KRError.NO_ERROR),
            (KRComponentUpdateStage.MERGE, KRComponentUpdateStageStatus.SUCCESSFUL, KRError.NO_ERROR),
            (KRComponentUpdateStage.FINISH, KRComponentUpdateStageStatus.SUCCESSFUL, KRError.NO_ERROR),
        ], done);
        Assert.True(run.Saw(KRComponentUpdateStage.VERIFICATION));
        foreach (var (name, text) in s_runtimeFiles)
        {
            Assert.Equal(text, File.ReadAllText(Path.Combine(UnzipDir, name)));
        }
        // The last unzip progress report must show all of the package unpacked.
        var unzipped = run.Progress.Last(p => p.Stage == KRComponentUpdateStage.DECOMPRESS);
        Assert.Equal(unzipped.Total, unzipped.Current);
        // The resumed and completed download is removed from the cache once installed.
        Assert.False(File.Exists(cachePath));

        var versionCheckList = JsonNode.Parse(File.ReadAllText(Path.Combine(VersionDir, "filechecklist.json")))!.AsObject();
        // Merged list: the runtime's files and its own filechecklist.json, prefixed with
        // KRWebViewRuntime, plus the version's original entry. The bare "Locales/" folder entry is
        // not expected. Separators are normalized and the names sorted ordinally, so path style
        // and order do not matter.
        Assert.Equal(
            ["KRWebViewRuntime/EBWebView/x64/EmbeddedBrowserWebView.dll", "KRWebViewRuntime/Locales/en-US.pak",
                "KRWebViewRuntime/filechecklist.json", "KRWebViewRuntime/msedgewebview2.exe", "MineVan.exe"],
            versionCheckList.Select(p => p.Key.Replace('\\', '/')).Order(StringComparer.Ordinal));

        // A second run against the installed runtime.
        var again = StartRun();

        // No PRECHECK failure appears this time, so the run goes from fetch straight to the
        // finishing stages.
        Assert.Equal(
        [
            (KRComponentUpdateStage.FETCH, KRComponentUpdateStageStatus.SUCCESSFUL, KRError.NO_ERROR),
            (KRComponentUpdateStage.FINISHED, KRComponentUpdateStageStatus.SUCCESSFUL, KRError.NO_ERROR),
            (KRComponentUpdateStage.MERGE, KRComponentUpdateStageStatus.SUCCESSFUL, KRError.NO_ERROR),
            (KRComponentUpdateStage.FINISH, KRComponentUpdateStageStatus.SUCCESSFUL, KRError.NO_ERROR),
        ], again.Stages.Where(s => s.Status != KRComponentUpdateStageStatus.PROCESSING));
        Assert.True(again.Saw(KRComponentUpdateStage.PRECHECK));
        // A passing precheck means the package is not downloaded again.
        Assert.False(again.Saw(KRComponentUpdateStage.DOWNLOAD));
    }

    [Fact]
    public void Update_OfABlacklistedRuntimeWithAWrongPackageMd5FailsAtDownload()
    {
        ResetInstall();
        // The advertised hash does not match the package, so the downloaded file cannot pass the
        // MD5 check.
        ServePackage(s_runtimeFiles, md5: new string('0', 32));

        // The installed runtime is loaded and its version is on the served blacklist, so an update
        // is required.
        var run = StartRun(loaded: true, webView2Version: "109.0.1518.78");

        Assert.Equal((KRComponentUpdateStage.DOWNLOAD, KRComponentUpdateStageStatus.FAILED, KRError.CHECK_FILE_MD5_FAILED), run.Stages.Last());
        // The flow's own result carries the same error that the last stage event reported.
        Assert.Equal(KRError.CHECK_FILE_MD5_FAILED, run.Flow.Result.Error);
        Assert.False(run.Saw(KRComponentUpdateStage.DECOMPRESS));
        // The runtime subfolder is absent, so nothing was unzipped.
        Assert.False(Directory.Exists(Path.Combine(UnzipDir, "EBWebView")));
    }

    [Fact]
    public void Update_WithACheckListNamingAMissingFileFailsAtVerify()
    {
        ResetInstall();
        // The check list names a file that the zip does not contain.
        ServePackage(new Dictionary<string, string>(s_runtimeFiles) { ["EBWebView/x64/missing.dll"] = "not shipped" });

        var run = StartRun();

        Assert.Equal((KRComponentUpdateStage.VERIFICATION, KRComponentUpdateStageStatus.FAILED, KRError.CHECK_FILE_MD5_FAILED), run.Stages.Last());
        Assert.False(run.Saw(KRComponentUpdateStage.MERGE));
        // The version's check list is left as ResetInstall wrote it, with no runtime entries.
        Assert.DoesNotContain("KRWebViewRuntime", File.ReadAllText(Path.Combine(VersionDir, "filechecklist.json")));
    }
}
