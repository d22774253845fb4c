/*
 * Registers a set of installed test games in the launcher config and drives repairs against them.
 * RunRepair is the shared runner: it resets the module's repair flow, starts Repair, collects
 * every reported state under a lock and waits for the final result. The tests tamper with an
 * installed game, then assert on files and end states. Some also hold or throttle server handlers
 * to make a repair meet a predownload or a pause/stop.
 */
using System.Text.Json.Nodes;
using KRResources;

namespace MineVan.Tests;

internal static partial class KRTestGames
{
    /// <summary>
    /// Implements the KRTestGames partial hook, adding one launcher entry for each game in
    /// KRRepairGames.All.
    /// </summary>
    static partial void AddRepairGames(JsonArray games)
    {
        foreach (var game in KRRepairGames.All)
        {
            games.Add(game.LauncherEntry());
        }
    }
}

/// <summary>
/// The games of the repair tests, in the launcher config from the start of the process.
/// </summary>
internal static class KRRepairGames
{
    // Repair also deletes .pak files under data/ that the index doesn't list.
    public static readonly KRTestInstalledGame Repair = new("g10-repair", new()
    {
        ["data/a.pak"] = "alpha alpha alpha",
        ["data/b.pak"] = "bravo bravo",
        ["c.txt"] = "charlie",
    })
    {
        // The integrity list is itself a JSON string inside the experiment JSON: recursive scan of
        // data/ for .pak files only.
        Experiment = """{"repair": {"directoryIntegrityCheckList": "[{\"directory\": \"data\", \"extensions\": [\"pak\"], \"recursive\": true}]"}}""",
    };

    // The pre-launch check runs on bundle "hd", whose pack is not the config's first.
    public static readonly KRTestInstalledGame Check = new("g10-check", new() { ["main.pak"] = "main pack" })
    {
        Bundles =
        {
            ["hd"] = ("hd", "2.0.0", "g10-check-hd", new() { ["hd/t1.pak"] = "texture one", ["hd/t2.pak"] = "texture two" }),
        },
    };

    public static readonly KRTestInstalledGame Locate = new("g10-locate", new() { ["bin/game.dat"] = "game data" })
    {
        Bundles = { ["hd"] = ("hd", "1.0.0", "g10-locate-hd", new() { ["hd/t.pak"] = "texture" }) },
    };

    public static readonly KRTestInstalledGame SetDir = new("g10-setdir", new() { ["bin/game.dat"] = "game data" });

    // Bundle "hd" shares the default bundle's folder.
    public static readonly KRTestInstalledGame Uninstall = new("g10-uninstall", new() { ["bin/game.dat"] = "game data", ["paks/base.pak"] = "base" })
    {
        Bundles = { ["hd"] = ("hd", "1.0.0", "g10-uninstall-dir", new() { ["paks/hd/t1.pak"] = "texture one", ["paks/hd/t2.pak"] = "texture two" }) },
    };

    // The index tags base/ as the "min" tier.
    public static readonly KRTestInstalledGame PackageType = new("g10-pkgtype", new() { ["base/core.pak"] = "core core core", ["hd/t.pak"] = "hd texture" })
    {
        PackageStatePath = "Saved/package_state.json",
        TagPrefixes = { ["min"] = ["base/"] },
    };

    // Three CDNs scored by a formula from the experiment config: alive ones first, by weight.
    public static readonly KRTestInstalledGame Cdn = new("g10-cdn", new() { ["big.pak"] = string.Concat(Enumerable.Repeat("0123456789abcdef", 4096)) })
    {
        // Each candidate's score is (speed > 0) * 1000 + weight, sorted descending; a live CDN of
        // weight 5 scores 1005 and beats a dead one of weight 900, which scores 900.
        Experiment = """
            {"download": {"downloadCdnSelectTestDuration": "300", "CdnScoreCfg": "{\"UsedCandidate\": \"alive-by-weight\", \"Candidates\": [{\"Name\": \"alive-by-weight\", \"Order\": \"desc\", \"Output\": \"score\", \"Steps\": [{\"Let\": \"alive\", \"Op\": \"gt\", \"A\": \"speed\", \"B\": 0}, {\"Let\": \"boost\", \"Op\": \"mul\", \"A\": \"alive\", \"B\": 1000}, {\"Let\": \"score\", \"Op\": \"add\", \"A\": \"boost\", \"B\": \"weight\"}]}]}"}}
            """,
    };

    // Offers version 1.1.0 for predownload.
    public static readonly KRTestInstalledGame Predownload = new("g10-predownload", new() { ["bin/game.dat"] = "game data" })
    {
        Predownload = ("1.1.0", new() { ["bin/game.dat"] = "game data 1.1" }),
    };

    public static readonly KRTestInstalledGame PausedPredownload = new("g10-predownload-paused", new() { ["bin/game.dat"] = "game data" })
    {
        // The 1.1.0 file is "game data 1.1 " repeated 4096 times, 57,344 bytes.
        Predownload = ("1.1.0", new() { ["bin/game.dat"] = string.Concat(Enumerable.Repeat("game data 1.1 ", 4096)) }),
    };

    /// <summary>
    /// big.pak is 16 characters × 4096 = 65,536 bytes.
    /// </summary>
    public static readonly KRTestInstalledGame PausedRepair = new("g10-repair-pause", new() { ["big.pak"] = string.Concat(Enumerable.Repeat("0123456789abcdef", 4096)) })
    {
        Experiment = """{"download": {"downloadCdnSelectTestDuration": "300"}}""",
    };

    /// <summary>
    /// AddRepairGames walks this array, so a game left out of it gets no launcher entry.
    /// </summary>
    public static KRTestInstalledGame[] All => [Repair, Check, Locate, SetDir, Uninstall, PackageType, Cdn, Predownload, PausedPredownload, PausedRepair];
}

public class KRRepairTests
{
    /// <summary>
    /// Runs a repair as the controller does (on a reset repair flow); gives the states reported,
    /// the total size the file check reported, and the result.
    /// </summary>
    internal static (List<int> States, long CheckedSize, KRUpdateResult Result) RunRepair(KRResUpdateModule module)
    {
        var states = new List<int>();
        long checkedSize = 0;
        // Tests call this twice on one module, so each run starts from a reset flow.
        module.ResetRepairFlow();
        // Wait passes the lambda a completion callback; Repair's result callback forwards its
        // result through it.
        var result = KRTestInstalledGame.Wait<KRUpdateResult>(done => module.Repair((state, progress) =>
        {
            // Progress callbacks may come from another thread; the lock guards both the list and
            // checkedSize.
            lock (states)
            {
                states.Add(state);
                // Only CHECK reports overwrite checkedSize, so it keeps the total from the last
                // check report.
                checkedSize = state == KRRepairState.CHECK ? progress.TotalSize : checkedSize;
            }
        }, r => done(r)));
        return (states, checkedSize, result);
    }

    [Fact]
    public void Repair_RestoresAChangedAndAMissingFileFromTheCdn_ThenFindsAllValid()
    {
        var game = KRRepairGames.Repair;
        game.Serve();
        game.Install(game.DefaultInstallDir);
        // Same 17-character length as the served text, so only a content check, not a size check,
        // flags it.
        File.WriteAllText(Path.Combine(game.DefaultInstallDir, "data/a.pak"), "alpha alpha ALPHA");
        File.Delete(Path.Combine(game.DefaultInstallDir, "c.txt"));
        // stray.pak is a .pak under data/ that the index doesn't list and should be deleted;
        // notes.txt has another extension and must survive.
        File.WriteAllText(Path.Combine(game.DefaultInstallDir, "data/stray.pak"), "stray");
        File.WriteAllText(Path.Combine(game.DefaultInstallDir, "data/notes.txt"), "kept");

        var module = game.CheckedModule(new KRResUpdateModuleManager());
        var (states, _, result) = RunRepair(module);

        // KRWebViewController reads state 6 as "repaired" (and toasts it), 8 as "all files valid".
        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(6, result.State);
        Assert.Equal("alpha alpha alpha", File.ReadAllText(Path.Combine(game.DefaultInstallDir, "data/a.pak")));
        Assert.Equal("charlie", File.ReadAllText(Path.Combine(game.DefaultInstallDir, "c.txt")));
        Assert.False(File.Exists(Path.Combine(game.DefaultInstallDir, "data/stray.pak")));
        Assert.True(File.Exists(Path.Combine(game.DefaultInstallDir, "data/notes.txt")));
        // A DOWNLOADING state shows the restored files came from the CDN.
        Assert.Contains(KRRepairState.DOWNLOADING, states);

        (_, _, result) = RunRepair(module);
        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(8, result.State);
    }

    [Fact]
    public void Repair_WhileAPredownloadPrepares_StartsOnceThePredownloadStops()
    {
        var game = KRRepairGames.Predownload;
        game.Serve();
        game.Install(game.DefaultInstallDir);
        var module = game.CheckedModule(new KRResUpdateModuleManager());
        // The predownload's index, cached by the check, is fetched again and held on the server.
        File.Delete(Path.Combine(game.DefaultInstallDir, "launcherDownload/main/1.1.0", KRResourceConfig.INDEX_FILE_NAME));
        var fetched = new ManualResetEventSlim();
        var release = new TaskCompletionSource();
        // The handler signals the fetch, then holds the request until release and answers 503,
        // keeping the predownload in its preparing step while the repair starts.
        KRTestServer.Handlers["/" + game.ServerPath("cdn/main/1.1.0/index.json")] = async context =>
        {
            fetched.Set();
            await release.Task;
            context.Response.StatusCode = 503;
        };
        try
        {
            module.PreDownload((_, _) => { }, _ => { });
            // Ensures the predownload really is preparing before the repair is requested.
            Assert.True(fetched.Wait(TimeSpan.FromSeconds(10)));

            var (_, _, result) = RunRepair(module);
            // All valid shows the repair checked the installed 1.0.0 files, untouched by the
            // predownload.
            Assert.Equal(KRRepairState.COMPLETE_CHECK_ALL_VALID, result.State);
        }
        finally
        {
            // Frees the held request even if an assertion failed.
            release.SetResult();
        }
    }

    [Fact]
    public void Repair_AfterAPredownloadPausedInItsCdnTest_StartsOnceThePredownloadStops()
    {
        var game = KRRepairGames.PausedPredownload;
        game.Serve();
        game.Install(game.DefaultInstallDir);
        var module = game.CheckedModule(new KRResUpdateModuleManager());
        var content = System.Text.Encoding.UTF8.GetBytes(game.Predownload!.Value.Files["bin/game.dat"]);
        var requests = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // The predownload's file trickles in, so its CDN speed test is running when paused.
        KRTestServer.Handlers["/" + game.ServerPath("cdn/main/1.1.0/files/bin/game.dat")] = KRCdnChoiceTests.Mirror("cdn", content, requests, _ => (false, true));

        module.PreDownload((_, _) => { }, _ => { });
        // The first request to the mirror means the predownload's CDN test is under way.
        Assert.True(SpinWait.SpinUntil(() => !requests.IsEmpty, TimeSpan.FromSeconds(10)));
        module.PausePreDownload();

        var (_, _, result) = RunRepair(module);
        Assert.Equal(KRRepairState.COMPLETE_CHECK_ALL_VALID, result.State);
    }

    [Fact]
    public void Repair_PausedInItsDownload_WaitsUntilResumed_AndAStoppedOneReportsNothing()
    {
        var game = KRRepairGames.PausedRepair;
        game.Serve();
        game.Install(game.DefaultInstallDir);
        var file = Path.Combine(game.DefaultInstallDir, "big.pak");
        File.Delete(file);
        var content = File.ReadAllBytes(Path.Combine(KRTestServer.Root, game.ServerPath("cdn/main/1.0.0/files/big.pak")));
        var requests = new System.Collections.Concurrent.ConcurrentQueue<string>();
        bool trickle = true;
        // The lambda reads trickle on each call, with Volatile because the server runs it on
        // another thread.
        KRTestServer.Handlers["/" + game.ServerPath("cdn/main/1.0.0/files/big.pak")] = KRCdnChoiceTests.Mirror("cdn", content, requests, _ => (false, Volatile.Read(ref trickle)));
        var module = game.CheckedModule(new KRResUpdateModuleManager());

        // A fresh TaskCompletionSource per run; RunContinuationsAsynchronously keeps waiters off
        // the thread that calls back, and TrySetResult ignores any later call.
        Task<KRUpdateResult> StartRepair()
        {
            var done = new TaskCompletionSource<KRUpdateResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            module.ResetRepairFlow();
            module.Repair((_, _) => { }, r => done.TrySetResult(r));
            return done.Task;
        }

        // Paused while its download trickles in, it goes no further once the CDN serves in full.
        var repair = StartRepair();
        // Exactly one request means the repair's download of big.pak has begun.
        Assert.True(SpinWait.SpinUntil(() => requests.Count == 1, TimeSpan.FromSeconds(10)));
        module.PauseRepair();
        // From here the CDN serves in full, so only the pause can keep the repair from finishing.
        Volatile.Write(ref trickle, false);
        // No result within a second shows the pause is holding.
        Assert.False(repair.Wait(TimeSpan.FromSeconds(1)));
        module.ResumeRepair();
        Assert.True(repair.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(KRRepairState.COMPLETE, repair.Result.State);
        // The restored file matches the served bytes exactly.
        Assert.Equal(content, File.ReadAllBytes(file));

        // Stopped (as the page's stop_repair does) while its download trickles in, it ends silently.
        File.Delete(file);
        Volatile.Write(ref trickle, true);
        // Counting earlier requests lets the wait detect the new run's first one.
        int before = requests.Count;
        repair = StartRepair();
        Assert.True(SpinWait.SpinUntil(() => requests.Count > before, TimeSpan.FromSeconds(10)));
        // Resetting the flow mid-download acts as the stop.
        module.ResetRepairFlow();
        Volatile.Write(ref trickle, false);
        // Neither a result nor a written file appears once the stopped run's download could
        // finish.
        Assert.False(repair.Wait(TimeSpan.FromSeconds(1)));
        Assert.False(File.Exists(file));
    }
}
