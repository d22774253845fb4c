/*
 * Drives KRResUpdateModule end to end against KRTestServer, with eleven test games that
 * KRTestGames.AddUpdateGames adds to the launcher config. Each test takes its own entry of Games,
 * serves versions through KRTestGameResources, and runs CheckUpdate so the module is registered in
 * the per-instance manager. It then submits update or predownload jobs to the shared KRTaskStack
 * singleton through Submit. Callbacks are turned into tasks with TaskCompletionSource and awaited
 * for at most 30 seconds. Because the stack is process wide, the constructor cancels any leftover
 * task before each test.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;
using KRResources;
using KRResources.Queue;
using Microsoft.AspNetCore.Http;

namespace MineVan.Tests;

internal static partial class KRTestGames
{
    /// <summary>
    /// The partial hook adds one launcher config entry for each game in Games, so every id the
    /// tests use appears in the launcher's games array.
    /// </summary>
    static partial void AddUpdateGames(JsonArray games)
    {
        foreach (var game in KRResUpdateModuleTests.Games)
        {
            games.Add(game.LauncherEntry());
        }
    }
}

/// <summary>
/// The check-for-update, install/update, pause/resume/stop and predownload jobs, called on
/// KRResUpdateModule the way KRWebViewController calls them: the check on a fresh module that is
/// then registered, the update and predownload through KRTaskStack on the registered module.
/// </summary>
public class KRResUpdateModuleTests
{
    /// <summary>
    /// This is the upper bound for every wait on a result, a progress report or the half-sent
    /// signal.
    /// </summary>
    private static readonly TimeSpan s_wait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Ids run from 9101 to 9111, and each test uses a different index, so the tests never share a
    /// served path or an install folder.
    /// </summary>
    internal static readonly KRTestGameResources[] Games = Enumerable.Range(9101, 11).Select(id => new KRTestGameResources(id.ToString())).ToArray();

    /// <summary>
    /// xUnit makes a new instance for each test, so module registrations do not carry over from one
    /// test to the next.
    /// </summary>
    private readonly KRResUpdateModuleManager _manager = new();

    public KRResUpdateModuleTests()
    {
        KRTestLauncher.EnsureInit();
        // A test that failed half way leaves no task behind to block the next one.
        KRTaskStack.Instance.CancelAll();
    }

    /// <summary>
    /// Game.exe is always included, and each content is tagged with its version. For example,
    /// Files("2.0", "a.pak") gives a.pak the bytes of "a.pak of 2.0", so one path always differs in
    /// bytes and MD5 between versions.
    /// </summary>
    private static Dictionary<string, byte[]> Files(string version, params string[] paths)
    {
        var files = new Dictionary<string, byte[]> { [KRTestGameResources.ExeName] = KRTestGameResources.Text("exe " + version) };
        foreach (var path in paths)
        {
            files[path] = KRTestGameResources.Text($"{path} of {version}");
        }
        return files;
    }

    private static T Wait<T>(Task<T> task)
    {
        // A timeout fails the test with a message instead of blocking it forever.
        Assert.True(task.Wait(s_wait), "no result in time");
        return task.Result;
    }

    /// <summary>
    /// As OnCheckUpdateStatus: a fresh module checks, and it is registered when none that checked
    /// is, when the state is "update", or on a first predownload.
    /// </summary>
    private KRCheckUpdateResult CheckUpdate(KRTestGameResources game, TimeSpan? timeout = null)
    {
        // The new module is not registered yet. Whether it replaces the registered one depends on
        // the result.
        var module = _manager.CreateResUpdateModule(game.GameId);
        var done = new TaskCompletionSource<KRCheckUpdateResult>();
        module.CheckUpdate(result => done.SetResult(result), timeout);
        var result = Wait(done.Task);
        var state = result.StateInfo;
        var previous = _manager.GetResUpdateModule(game.GameId);
        // The module is registered only after a successful check that has state info, and only
        // when one of these holds: no registered module has a server config yet, the state is
        // UPDATE, or a first predownload is enabled. A failed check, as in the timeout test,
        // leaves the manager unchanged.
        if (result.Succ && state != null && (previous?.GetGameServerConfig() == null || state.State == KRResState.UPDATE || (state.IsFirstPreDownload && state.EnablePreDownload)))
        {
            // The replaced module's flows are reset before the new one takes its place.
            previous?.ResetAllFlow();
            _manager.SetResUpdateModule(game.GameId, "default", module);
        }
        return result;
    }

    private KRCheckUpdateResult CheckLocalState(KRResUpdateModule module)
    {
        var done = new TaskCompletionSource<KRCheckUpdateResult>();
        module.CheckLocalState(result => done.SetResult(result));
        return Wait(done.Task);
    }

    /// <summary>
    /// As OnUpdate and OnPreDownload: a task on KRTaskStack runs the job on the registered module
    /// and frees the stack with its result.
    /// </summary>
    private Task<KRUpdateResult> Submit(KRTestGameResources game, KRTaskType type, ConcurrentQueue<(int State, KRUpdateProgressInfo Info)>? progress = null)
    {
        // RunContinuationsAsynchronously keeps the waiting test code from running inline on the
        // module's callback thread inside OnResult.
        var done = new TaskCompletionSource<KRUpdateResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The variable is declared before the lambdas so OnResult can name its own task. It is
        // assigned before SubmitTask can run it.
        KRTaskItem? task = null;
        void OnResult(KRUpdateResult result)
        {
            // The stack is freed before the result is published. By the time a test sees the
            // result, GetCurrentTask no longer returns this task, as the install test asserts.
            KRTaskStack.Instance.OnCurrentTaskFinished(task!);
            done.SetResult(result);
        }
        void OnProgress(int state, KRUpdateProgressInfo info) => progress?.Enqueue((state, info));
        // The first action runs the job on whichever module is registered at run time. The second
        // resets all of that module's flows when the stack stops the task.
        task = new KRTaskItem(game.GameId, "default", type, null!, () =>
        {
            var module = _manager.GetResUpdateModule(game.GameId)!;
            if (type == KRTaskType.UPDATE)
            {
                // An update resets its flow before each run, while a predownload starts without a
                // reset.
                module.ResetUpdateFlow();
                module.Update(OnProgress, OnResult);
            }
            else
            {
                module.PreDownload(OnProgress, OnResult);
            }
        }, () => _manager.GetResUpdateModule(game.GameId)?.ResetAllFlow());
        // The task starts at once here, because the constructor's CancelAll leaves the stack idle.
        KRTaskStack.Instance.SubmitTask(task);
        return done.Task;
    }

    private JsonObject Install(KRTestGameResources game, Dictionary<string, byte[]> files)
    {
        var pack = game.Pack("1.0", files);
        game.PutConfig(pack);
        // A first check must report DOWNLOAD, meaning nothing is installed yet, and then the
        // update must succeed.
        Assert.Equal(KRResState.DOWNLOAD, CheckUpdate(game).StateInfo!.State);
        Assert.True(Wait(Submit(game, KRTaskType.UPDATE)).Success);
        return pack;
    }

    private static void AssertInstalled(KRTestGameResources game, Dictionary<string, byte[]> files)
    {
        foreach (var (path, data) in files)
        {
            // The MD5 of each expected file is compared with that of the file under the install
            // folder.
            Assert.Equal(KRTestGameResources.Md5(data), KRTestGameResources.Md5(File.ReadAllBytes(Path.Combine(game.InstallDir, path))));
        }
    }

    [Fact]
    public void CheckUpdateReportsAnInstallThenUpToDateThenAnUpdate()
    {
        var game = Games[0];
        var files = Files("1.0", "data/a.pak");
        game.PutConfig(game.Pack("1.0", files));

        var state = CheckUpdate(game).StateInfo!;
        Assert.Equal(KRResState.DOWNLOAD, state.State);
        Assert.Equal("1.0", state.NewVersion);
        // The size is the byte total of all served files, Game.exe included, because Pack puts
        // that sum into the pack's size.
        Assert.Equal(files.Values.Sum(f => f.Length), state.Size);

        Assert.True(Wait(Submit(game, KRTaskType.UPDATE)).Success);
        state = CheckUpdate(game).StateInfo!;
        Assert.Equal(KRResState.ENTER_GAME, state.State);
        Assert.Equal("1.0", state.UsingVersion);

        // Serving 2.0 over the installed 1.0 must turn the state to UPDATE and report 2.0 as the
        // new version.
        game.PutConfig(game.Pack("2.0", Files("2.0", "data/a.pak")));
        state = CheckUpdate(game).StateInfo!;
        Assert.Equal(KRResState.UPDATE, state.State);
        Assert.Equal("2.0", state.NewVersion);
    }

    [Fact]
    public void CheckLocalStateAnswersFromTheLastCheckWithoutTheServer()
    {
        var game = Games[1];
        // A module that never checked has no earlier result to answer from, so it fails with
        // CHECK_LOCAL_STATE_FAIL.
        var beforeCheck = CheckLocalState(_manager.CreateResUpdateModule(game.GameId));
        Assert.False(beforeCheck.Succ);
        Assert.Equal(KRResourceError.CHECK_LOCAL_STATE_FAIL, beforeCheck.ErrorCode);

        Install(game, Files("1.0"));
        // From here on the config answers 503. An unchanged request count below shows that no
        // request was made and the state came from the last check.
        KRTestServer.Handlers["/" + game.ConfigPath] = context => Task.FromResult(context.Response.StatusCode = 503);
        int requests = KRTestServer.Requests.Count;
        try
        {
            var result = CheckLocalState(_manager.GetResUpdateModule(game.GameId)!);
            Assert.True(result.Succ);
            Assert.Equal(KRResState.ENTER_GAME, result.StateInfo!.State);
            Assert.Equal(requests, KRTestServer.Requests.Count);
        }
        finally
        {
            // The handler is removed even when an assertion fails, so the override does not
            // outlive the test.
            KRTestServer.Handlers.TryRemove("/" + game.ConfigPath, out _);
        }
    }

    [Fact]
    public void InstallMovesEveryFileWithItsMd5AndWritesTheRecords()
    {
        var game = Games[2];
        var files = Files("1.0", "data/a.pak", "data/sub/b.pak");
        game.PutConfig(game.Pack("1.0", files));
        CheckUpdate(game);

        var progress = new ConcurrentQueue<(int State, KRUpdateProgressInfo Info)>();
        var result = Wait(Submit(game, KRTaskType.UPDATE, progress));

        Assert.True(result.Success);
        Assert.Equal(KRUpdateState.COMPLETE, result.State);
        Assert.Null(KRTaskStack.Instance.GetCurrentTask());
        AssertInstalled(game, files);
        // The local index lists exactly the installed paths. The launcher download config and the
        // resource config both record 1.0 for the default bundle.
        var record = KRGameResourceRecord.Get(Path.Combine(game.InstallDir, KRResourceConfig.LOCAL_INDEX_FILE_NAME))!;
        Assert.Equal(files.Keys.Order(), record.Resource.Select(f => f.Path).Order());
        Assert.Equal("1.0", KRInstalledConfig.Get(Path.Combine(game.InstallDir, KRResourceConfig.LAUNCHER_DOWNLOAD_CONFIG))!.GetBundle("default")!.Version);
        Assert.Equal("1.0", _manager.GetResUpdateModule(game.GameId)!.GetResourceConfig().ReadPackVersion("default"));
        // One DOWNLOADING report must cover all the bytes. The MOVE report at 100 percent is
        // polled with SpinUntil rather than checked at once.
        Assert.Contains(progress, p => p.State == KRUpdateState.DOWNLOADING && p.Info.CompletedSize == files.Values.Sum(f => f.Length));
        Assert.True(SpinWait.SpinUntil(() => progress.Any(p => p.State == KRUpdateState.MOVE && p.Info.ProgressPercentage == 100), s_wait));
    }

    [Fact]
    public void UpdateReplacesTheFilesOfANewerVersionServedPlainly()
    {
        var game = Games[3];
        Install(game, Files("1.0", "a.pak", "old.pak"));

        var files = Files("2.0", "a.pak", "new.pak");
        // Version 2.0 keeps a.pak, adds new.pak and lists old.pak in deleteFiles, so after the
        // update old.pak must be gone from the install folder.
        game.PutConfig(game.Pack("2.0", files, "old.pak"));
        Assert.Equal(KRResState.UPDATE, CheckUpdate(game).StateInfo!.State);
        Assert.True(Wait(Submit(game, KRTaskType.UPDATE)).Success);

        AssertInstalled(game, files);
        Assert.False(File.Exists(Path.Combine(game.InstallDir, "old.pak")));
        Assert.Equal(KRResState.ENTER_GAME, CheckUpdate(game).StateInfo!.State);
    }

    [Fact]
    public void UpdateUnpacksAChangeThatComesAsAZip()
    {
        var game = Games[4];
        var oldFiles = Files("1.0", "a.pak");
        Install(game, oldFiles);

        // The zip holds only the new a.pak. Game.exe must therefore keep its 1.0 bytes, and the
        // downloaded update.krzip must not remain after unpacking.
        var changed = new Dictionary<string, byte[]> { ["a.pak"] = KRTestGameResources.Text("a.pak of 2.0") };
        game.PutConfig(game.WithZip(game.Pack("2.0", Files("2.0", "a.pak")), changed));
        Assert.Equal(KRResState.UPDATE, CheckUpdate(game).StateInfo!.State);
        Assert.True(Wait(Submit(game, KRTaskType.UPDATE)).Success);

        AssertInstalled(game, changed);
        Assert.Equal(oldFiles[KRTestGameResources.ExeName], File.ReadAllBytes(Path.Combine(game.InstallDir, KRTestGameResources.ExeName)));
        Assert.False(File.Exists(Path.Combine(game.InstallDir, "update.krzip")));
        Assert.Equal(KRResState.ENTER_GAME, CheckUpdate(game).StateInfo!.State);
    }

    /// <summary>
    /// Serves half of a file (then sets halfSent), and the rest once the gate opens; a ranged
    /// answer, as the downloader asks for one.
    /// </summary>
    private static Func<HttpContext, Task> Gated(byte[] data, TaskCompletionSource halfSent, Task gate)
    {
        return async context =>
        {
            // The response starts at the first range's From, or at 0 when there is no Range
            // header. For the 262144-byte big.pak asked from 0, the range is 0-262143 and half is
            // 131072.
            long from = context.Request.GetTypedHeaders().Range?.Ranges.First().From ?? 0;
            context.Response.StatusCode = 206;
            context.Response.Headers.ContentRange = $"bytes {from}-{data.Length - 1}/{data.Length}";
            context.Response.ContentLength = data.Length - from;
            int half = (int)(data.Length - from) / 2;
            await context.Response.Body.WriteAsync(data.AsMemory((int)from, half));
            // The flush pushes the first half to the client before halfSent is set, so the test
            // moves on only once bytes have been sent.
            await context.Response.Body.FlushAsync();
            halfSent.TrySetResult();
            try
            {
                // This waits for the gate or for the client's abort. An abort ends the response
                // without the second half, and the cancellation is swallowed.
                await gate.WaitAsync(context.RequestAborted);
                await context.Response.Body.WriteAsync(data.AsMemory((int)from + half));
            }
            catch (OperationCanceledException)
            {
            }
        };
    }

    /// <summary>
    /// Starts an install whose big file waits at half way; returns once that half is sent.
    /// </summary>
    private Task<KRUpdateResult> StartGatedInstall(KRTestGameResources game, Dictionary<string, byte[]> files, Task gate)
    {
        // The random 256 KiB file goes into the caller's dictionary, so AssertInstalled checks it
        // as well.
        files["big.pak"] = new byte[256 * 1024];
        Random.Shared.NextBytes(files["big.pak"]);
        game.PutConfig(game.Pack("1.0", files));
        var halfSent = new TaskCompletionSource();
        // The handler is keyed by the path that Pack serves big.pak under for version 1.0.
        KRTestServer.Handlers[$"/games/{game.GameId}/1.0/res/big.pak"] = Gated(files["big.pak"], halfSent, gate);
        CheckUpdate(game);
        var update = Submit(game, KRTaskType.UPDATE);
        // The method returns only after half of big.pak has been sent, so a pause or stop acts on
        // a download that is in progress.
        Assert.True(halfSent.Task.Wait(s_wait));
        return update;
    }

    [Fact]
    public void PausedInstallWaitsUntilItResumes()
    {
        var game = Games[5];
        var files = Files("1.0");
        var gate = new TaskCompletionSource();
        var update = StartGatedInstall(game, files, gate.Task);
        var module = _manager.GetResUpdateModule(game.GameId)!;

        // The pause comes before the gate opens, so the rest of big.pak arrives while paused. No
        // result within one second shows that the job waits.
        module.Pause();
        gate.SetResult();
        Assert.False(update.Wait(1000));

        module.Resume();
        Assert.True(Wait(update).Success);
        AssertInstalled(game, files);
    }

    [Fact]
    public void StoppedInstallLeavesTheGameFolderUntouchedAndReadsAsInterrupted()
    {
        var game = Games[6];
        var files = Files("1.0");
        var gate = new TaskCompletionSource();
        var update = StartGatedInstall(game, files, gate.Task);
        var module = _manager.GetResUpdateModule(game.GameId)!;

        // As OnStop.
        module.ResetUpdateFlow();
        // Once the flow is reset and the stack freed, the pending Submit gets no result. Neither
        // any file nor the local index reaches the install folder, and the local state reads
        // CONTINUE_DOWNLOAD.
        KRTaskStack.Instance.NotifyCurrentTaskStopped();
        gate.SetResult();

        Assert.False(update.Wait(1000));
        Assert.Null(KRTaskStack.Instance.GetCurrentTask());
        Assert.All(files.Keys, path => Assert.False(File.Exists(Path.Combine(game.InstallDir, path))));
        Assert.False(File.Exists(Path.Combine(game.InstallDir, KRResourceConfig.LOCAL_INDEX_FILE_NAME)));
        Assert.Equal(KRResState.CONTINUE_DOWNLOAD, CheckLocalState(module).StateInfo!.State);
    }

    [Fact]
    public void PredownloadFetchesTheNextVersionThatTheLaterUpdateUses()
    {
        var game = Games[7];
        var installed = Install(game, Files("1.0", "a.pak"));
        var files = Files("2.0", "a.pak");
        var pack = game.Pack("2.0", files);
        // Version 1.0 stays the main pack, and 2.0 is offered as the predownload.
        game.PutConfig(installed, pack);

        var state = CheckUpdate(game).StateInfo!;
        Assert.True(state.EnablePreDownload);
        Assert.Equal("2.0", state.PreDownloadVersion);
        Assert.True(Wait(Submit(game, KRTaskType.PREDOWNLOAD)).Success);
        Assert.True(CheckUpdate(game).StateInfo!.PreDownloadComplete);

        // Now 2.0 becomes the main pack. After the request log is cleared, the update must fetch
        // no /res/ file, which shows the predownloaded files were used.
        game.PutConfig(pack);
        Assert.Equal(KRResState.UPDATE, CheckUpdate(game).StateInfo!.State);
        KRTestServer.Requests.Clear();
        Assert.True(Wait(Submit(game, KRTaskType.UPDATE)).Success);
        Assert.DoesNotContain(KRTestServer.Requests, path => path.Contains("/res/"));
        AssertInstalled(game, files);
    }

    [Fact]
    public void InstallFailsWithTheMd5ErrorWhenAFileDoesNotMatchItsIndex()
    {
        var game = Games[8];
        game.PutConfig(game.Pack("1.0", Files("1.0", "a.pak")));
        // The served a.pak bytes differ from the bytes whose MD5 is in the index, so the
        // downloaded file fails its check.
        KRTestServer.Put($"games/{game.GameId}/1.0/res/a.pak", KRTestGameResources.Text("a.pak of 1.X"));
        CheckUpdate(game);

        var result = Wait(Submit(game, KRTaskType.UPDATE));

        Assert.False(result.Success);
        Assert.Equal((int)KRDownloader.KRDownloadError.CHECK_MD5_FAILED, result.ErrorCode);
        // The failure is reported in the DOWNLOADING state, and a.pak never reaches the install
        // folder.
        Assert.Equal(KRUpdateState.DOWNLOADING, result.State);
        Assert.False(File.Exists(Path.Combine(game.InstallDir, "a.pak")));
    }

    [Fact]
    public void CheckUpdateFailsWithinItsTimeoutWhenTheConfigDoesNotAnswer()
    {
        var game = Games[9];
        // The config never answers. The delay ends only when the client aborts the request.
        KRTestServer.Handlers["/" + game.ConfigPath] = context => Task.Delay(Timeout.Infinite, context.RequestAborted);
        try
        {
            var watch = Stopwatch.StartNew();
            var result = CheckUpdate(game, TimeSpan.FromSeconds(2));

            // The runtime's timers may fire a little before the 2 s.
            Assert.InRange(watch.Elapsed, TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(8));
            Assert.False(result.Succ);
            // The error code is the HResult of OperationCanceledException. Because the check
            // failed, CheckUpdate registered no module.
            Assert.Equal(new OperationCanceledException().HResult, result.ErrorCode);
            Assert.Null(_manager.GetResUpdateModule(game.GameId));
        }
        finally
        {
            KRTestServer.Handlers.TryRemove("/" + game.ConfigPath, out _);
        }
    }

    [Fact]
    public void ALegacyInstallLocatedInPlaceMigratesToTheDefaultBundle()
    {
        var game = Games[10];
        var files = Files("1.0");
        game.PutConfig(game.Pack("1.0", files));
        Directory.CreateDirectory(game.InstallDir);
        // The files are written straight into the install folder, with no bundle record beside
        // them.
        foreach (var (path, data) in files)
        {
            File.WriteAllBytes(Path.Combine(game.InstallDir, path), data);
        }
        // The record of a launcher from before bundles: a download config with the version only.
        File.WriteAllText(Path.Combine(game.InstallDir, KRResourceConfig.LAUNCHER_DOWNLOAD_CONFIG), "{\"version\":\"1.0\"}");
        Assert.Equal(KRResState.DOWNLOAD, CheckUpdate(game).StateInfo!.State);

        // The located folder is migrated to the default bundle, after which a check must report
        // ENTER_GAME.
        var located = _manager.GetResUpdateModule(game.GameId)!.MigrateLocateGameDir(game.InstallDir);

        Assert.True(located.Success, located.ErrorMessage);
        Assert.Equal(KRResState.ENTER_GAME, CheckUpdate(game).StateInfo!.State);
    }
}
