/*
 * Runs KRUpdateWorker end to end against a KRPackageServer and checks the stages it reports, the
 * files it leaves and its final error. Run collects every stage and progress event through
 * handlers attached before Start. Its Ended event is set by the worker's StopedAction, which
 * WaitForEnd waits on with a 60 second limit.
 */
using System.Collections.Concurrent;
using MineVanUpdater.KRCommon;

namespace MineVanUpdater.Tests;

/// <summary>
/// Each run goes the way App runs it: the launcher's arguments through KRAppParamParser, then a
/// KRUpdateWorker built from the parsed parameters, started, and followed through its events.
/// </summary>
public class KRUpdateWorkerTests
{
    private static readonly TimeSpan s_runTimeout = TimeSpan.FromSeconds(60);

    private sealed class Run
    {
        public required KRUpdateWorker Worker { get; init; }
        public ConcurrentQueue<(KRUpdateStage Stage, KRUpdateStageStatus Status, KRError Error)> Stages { get; } = new();
        public ConcurrentQueue<(KRUpdateStage Stage, long Total, long Current)> Progress { get; } = new();
        public ManualResetEventSlim Ended { get; } = new();
        /// <summary>
        /// Set by each stage event so progress events, which carry no stage, are tagged with the
        /// latest one.
        /// </summary>
        public KRUpdateStage CurrentStage;

        public bool Saw(KRUpdateStage stage) => Stages.Any(s => s.Stage == stage);
    }

    private static Run StartRun(Dictionary<string, string> args)
    {
        var param = KRAppParamParser.Parse(args);
        Assert.True(param.UpdateParam.IsValid());
        // Declared before the worker so StopedAction can capture it; it is assigned before Start,
        // so the action sees a Run.
        Run? run = null;
        var worker = new KRUpdateWorker(param.UpdateParam, param.ExperimentParam)
        {
            StopedAction = () => run!.Ended.Set(),
        };
        run = new Run { Worker = worker };
        worker.StageStatusChanged += (_, e) =>
        {
            run.CurrentStage = e.Stage;
            // A stage event without a result is recorded as NO_ERROR.
            run.Stages.Enqueue((e.Stage, e.Status, e.Result?.Error ?? KRError.NO_ERROR));
        };
        worker.ProgressChanged += (_, e) => run.Progress.Enqueue((run.CurrentStage, e.Total, e.Current));
        worker.Start();
        return run;
    }

    private static void WaitForEnd(Run run)
    {
        Assert.True(run.Ended.Wait(s_runTimeout), "the update run did not end");
    }

    /// <summary>
    /// Each packaged file must sit under UnzipPath/1.2.0 byte for byte, and the jumper and
    /// uninstaller must also sit at UnzipPath itself.
    /// </summary>
    private static void AssertInstalled(KRPackageServer server)
    {
        foreach (var (name, bytes) in server.Files)
        {
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(server.UnzipPath, KRPackageServer.Version, name)));
        }
        Assert.Equal(server.Files["MineVanJumper.exe"], File.ReadAllBytes(Path.Combine(server.UnzipPath, "MineVanJumper.exe")));
        Assert.Equal(server.Files["MineVanUninstall.exe"], File.ReadAllBytes(Path.Combine(server.UnzipPath, "MineVanUninstall.exe")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task UpdateRun_DownloadsUnzipsVerifiesAndReplaces(bool enableCdnSelect)
    {
        await using var server = new KRPackageServer();
        // One live CDN with weight 0; the theory covers the run both with and without CDN
        // selection.
        var run = StartRun(server.LauncherArgs([(server.BaseUrl, 0)], enableCdnSelect, cdnTestDuration: 2000));
        WaitForEnd(run);

        // Drops PROCESSING events to keep one end status per stage. PRECHECK is expected to fail
        // with PRE_CHECK_ERROR on the empty UnzipPath, and the run still goes on to download.
        var done = run.Stages.Where(s => s.Status != KRUpdateStageStatus.PROCESSING).ToList();
        Assert.Equal(
        [
            (KRUpdateStage.PRECHECK, KRUpdateStageStatus.FAILED, KRError.PRE_CHECK_ERROR),
            (KRUpdateStage.DOWNLOAD, KRUpdateStageStatus.SUCCESSFUL, KRError.NO_ERROR),
            (KRUpdateStage.DECOMPRESS, KRUpdateStageStatus.SUCCESSFUL, KRError.NO_ERROR),
            (KRUpdateStage.VERIFICATION, KRUpdateStageStatus.SUCCESSFUL, KRError.NO_ERROR),
            (KRUpdateStage.REPLACE, KRUpdateStageStatus.SUCCESSFUL, KRError.NO_ERROR),
            (KRUpdateStage.FINISHING, KRUpdateStageStatus.SUCCESSFUL, KRError.NO_ERROR),
            (KRUpdateStage.FINISHED, KRUpdateStageStatus.SUCCESSFUL, KRError.NO_ERROR),
        ], done);
        AssertInstalled(server);
        // The last unpack progress must reach its total.
        var unzipped = run.Progress.Last(p => p.Stage == KRUpdateStage.DECOMPRESS);
        Assert.Equal(unzipped.Total, unzipped.Current);
        // After success the downloaded package is gone from the updater's cache.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(typeof(KRUpdateWorker).Assembly.Location)!, "UpdaterCache", server.Md5)));
    }

    [Fact]
    public async Task UpdateRun_AlreadyUnpackedVersionSkipsTheDownload()
    {
        await using var server = new KRPackageServer();
        // A first full run leaves version 1.2.0 unpacked; deleting the root jumper then gives the
        // second run something to restore.
        WaitForEnd(StartRun(server.LauncherArgs([(server.BaseUrl, 0)], enableCdnSelect: true)));
        File.Delete(Path.Combine(server.UnzipPath, "MineVanJumper.exe"));

        // A dead CDN makes any download attempt fail, so success here, with the jumper back at
        // UnzipPath, shows the run used the unpacked version.
        var run = StartRun(server.LauncherArgs([(KRPackageServer.DeadUrl(), 0)], enableCdnSelect: true));
        WaitForEnd(run);

        Assert.Contains((KRUpdateStage.PRECHECK, KRUpdateStageStatus.SUCCESSFUL, KRError.NO_ERROR), run.Stages);
        Assert.False(run.Saw(KRUpdateStage.DOWNLOAD));
        Assert.Contains((KRUpdateStage.FINISHED, KRUpdateStageStatus.SUCCESSFUL, KRError.NO_ERROR), run.Stages);
        AssertInstalled(server);
    }

    [Fact]
    public async Task UpdateRun_WrongMd5FailsTheDownloadStage()
    {
        await using var server = new KRPackageServer();
        // A checksum that does not match the served zip.
        var run = StartRun(server.LauncherArgs([(server.BaseUrl, 0)], enableCdnSelect: true, cdnTestDuration: 2000, md5: new string('0', 32)));
        WaitForEnd(run);

        Assert.Equal((KRUpdateStage.DOWNLOAD, KRUpdateStageStatus.FAILED, KRError.CHECK_FILE_MD5_FAILED), run.Stages.Last());
        Assert.Equal(KRError.CHECK_FILE_MD5_FAILED, run.Worker.Result.Error);
        Assert.False(run.Saw(KRUpdateStage.DECOMPRESS));
        // No version folder is created when the download is rejected.
        Assert.False(Directory.Exists(Path.Combine(server.UnzipPath, KRPackageServer.Version)));
    }

    [Fact]
    public async Task UpdateRun_DeadFirstCdnFallsBackToTheNext()
    {
        await using var server = new KRPackageServer();
        // The live server's trial is cut at 100 ms before its response starts, so both trials
        // score on their penalty alone: the dead server ranks first and the live one is its backup.
        server.ResponseDelay = 500;
        var run = StartRun(server.LauncherArgs([(KRPackageServer.DeadUrl(), 0), (server.BaseUrl, 1000)], enableCdnSelect: true, cdnTestDuration: 100));
        WaitForEnd(run);

        // Success shows the download moved on to the live backup after the dead first pick.
        Assert.Contains((KRUpdateStage.DOWNLOAD, KRUpdateStageStatus.SUCCESSFUL, KRError.NO_ERROR), run.Stages);
        Assert.Contains((KRUpdateStage.FINISHED, KRUpdateStageStatus.SUCCESSFUL, KRError.NO_ERROR), run.Stages);
        AssertInstalled(server);
    }

    [Fact]
    public async Task Stop_DuringDownloadEndsTheRun()
    {
        await using var server = new KRPackageServer();
        // Every response hangs until aborted, so the run stays in its download.
        server.ResponseDelay = Timeout.Infinite;
        var run = StartRun(server.LauncherArgs([(server.BaseUrl, 0)], enableCdnSelect: true));
        // Stop is sent only once a request has reached the server.
        Assert.True(await server.RequestSeen.WaitAsync(s_runTimeout));

        run.Worker.Stop();
        WaitForEnd(run);

        Assert.Equal(KRError.OPERATION_CANCELED, run.Worker.Result.Error);
        Assert.False(run.Saw(KRUpdateStage.DECOMPRESS));
    }
}
