/*
 * Runs the launcher's own jobs from their real entry points, against the test launcher root and
 * the local config server. The jobs are the self-update check and its updater arguments, the
 * config fetchers, the legacy migration, CPS field filling, language choice, settings from the
 * page, game start arguments and old-version cleanup. Each test calls KRTestLauncher.EnsureInit
 * first. Server answers come from KRTestServer.Put or from handlers in KRTestServer.Handlers.
 * Anything process-wide that a test changes is put back in finally: handlers, cultures, the
 * tracking logger, the download speed limit and the command line. The helpers at the end build
 * server configs, game entries and page commands. KRTrackCapture picks tracking events out of log
 * calls. KRTestGames adds the four games these tests rely on.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using KRLogModule;
using KRResources;
using KRTrackReportModule;
using Microsoft.AspNetCore.Http;
using MineVan.KRConfig;
using MineVan.KRCps;
using MineVan.KRExtendCommand;
using MineVan.KRLanguageSettings;
using MineVan.KRSelfUpdate;
using MineVan.KRUserPreferenceSettings;
using MineVan.KRWebView;
using MineVan.KRWebView.Model;

namespace MineVan.Tests;

/// <summary>
/// The launcher's own jobs, each from where the launcher starts it, against the test launcher
/// root and the local config server.
/// </summary>
public class KRLauncherJobsTests
{
    [Fact]
    public void SelfUpdateCheck_TakesTheBackupConfigWhenTheMainFails_AndPassesTheResourceInTheUpdatersForm()
    {
        KRTestLauncher.EnsureInit();
        // The main config answers 500, which sends the checker to the backup URL. The handler is
        // removed in finally so later tests reach the main config again.
        KRTestServer.Handlers["/launcher/config.json"] = Status(500);
        KRTestServer.Put("launcher/backup.json", ServerConfig("99.0.0").ToJsonString());
        try
        {
            MineVan.KRSelfUpdate.KRCheckUpdateResult? result = null;
            using var done = new ManualResetEventSlim();
            // The callback may run on another thread, so the result is handed over through the
            // event and read only after Wait succeeds.
            new KRSelfUpdater().CheckUpdate(2, TimeSpan.FromSeconds(5), r => { result = r; done.Set(); });
            Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
            Assert.Equal(0, result!.ErrorCode);
            // The backup offers version 99.0.0, which the test expects to count as newer.
            Assert.True(result.NeedUpdate);

            // The updater's arguments, built as ExecUpdate builds them and read back the way the
            // updater reads them (key/value pairs, structured values as Base64 of UTF-8 JSON).
            using var updater = new KRUpdaterProcessBuilder()
                .AddResource(result.Resource)
                .AddLogDirParam(MineVanConfig.Get().LogDirPath)
                .AddLanguageParam(new KRLanguage().getSelLanguageCode())
                .AddSkinParam(KRUpdaterSkinResolver.Resolve())
                .AddTrackReportParam()
                .AddExperimentParam(result.ServerConfig.Experiment.UpdaterExperiment)
                .Build();
            Assert.Equal(MineVanAppInfo.Get().UpdaterExePath, updater.StartInfo.FileName);
            var args = updater.StartInfo.ArgumentList;
            var options = new Dictionary<string, string>();
            // Arguments come in pairs: an even index is the option and the next one is its value.
            // A trailing option with no value maps to "".
            for (int i = 0; i < args.Count; i += 2)
            {
                options[args[i]] = i + 1 < args.Count ? args[i + 1] : "";
            }
            Assert.Equal(MineVanAppInfo.Get().Version, options["--updateFrom"]);
            Assert.Equal("en", options["--lang"]);
            Assert.Equal("Platform", options["--skin"]);
            Assert.Equal(MineVanConfig.Get().LogDirPath, options["--logDir"]);

            // Carries the CDN list and resource as ServerConfig defines them, plus the launcher
            // root as the folder to unzip into.
            var data = Decode(options["--data"]);
            var cdn = data.GetProperty("cdnList")[0];
            Assert.Equal(KRTestServer.Url("cdn/"), cdn.GetProperty("url").GetString());
            Assert.Equal((1, 2, 100), (cdn.GetProperty("K1").GetInt32(), cdn.GetProperty("K2").GetInt32(), cdn.GetProperty("P").GetInt32()));
            var resource = data.GetProperty("resource");
            Assert.Equal("launcher/MineVan_99.0.0.zip", resource.GetProperty("path").GetString());
            Assert.Equal("0123456789abcdef0123456789abcdef", resource.GetProperty("md5").GetString());
            Assert.Equal(4096, resource.GetProperty("size").GetInt64());
            Assert.Equal("99.0.0", resource.GetProperty("version").GetString());
            Assert.Equal("fedcba9876543210fedcba9876543210", resource.GetProperty("fileCheckListMd5").GetString());
            Assert.Equal(KRTestLauncher.RootDir, data.GetProperty("unzipPath").GetString());

            var experiment = Decode(options["--experiment"]);
            // Copied from the config's experiment.updater object.
            Assert.False(experiment.GetProperty("enableCDNSelect").GetBoolean());
            Assert.Equal(1500, experiment.GetProperty("CDNTestDuration").GetInt32());

            // The updater takes every tracking field as a JSON string, or drops them all.
            var track = Decode(options["--trackReport"]);
            foreach (var key in new[] { "shushuAppId", "shushuServerUrl", "shushuAccountId", "shushuPublicKey", "shushuDataBaseDirPath",
                         "ixvetoDataAppId", "ixvetoDataServerUrl", "ixvetoDataAccountId", "ixvetoDataPublicKey", "ixvetoDataDataBaseDirPath",
                         "appId", "gameId", "gameName", "deviceName", "did", "uuid", "winUuid", "firstDiskSerialNum" })
            {
                // Every listed field must be present and typed as a JSON string.
                Assert.Equal(JsonValueKind.String, track.GetProperty(key).ValueKind);
            }
        }
        finally
        {
            KRTestServer.Handlers.TryRemove("/launcher/config.json", out _);
        }
    }

    [Fact]
    public void ConfigFetchers_ReturnTheParsedConfig_AndFailWithTheResponsesCode()
    {
        KRTestLauncher.EnsureInit();
        string? grayQuery = null;
        // The gray handler records its query string, then wraps ServerConfig in the
        // code/message/data envelope.
        KRTestServer.Handlers["/launcher/gray"] = context =>
        {
            grayQuery = context.Request.QueryString.Value;
            return context.Response.WriteAsync(new JsonObject { ["code"] = 0, ["message"] = "", ["data"] = ServerConfig("99.1.0") }.ToJsonString());
        };
        KRTestServer.Handlers["/launcher/gray-denied"] = context =>
            context.Response.WriteAsync(new JsonObject { ["code"] = 40301, ["message"] = "not in gray", ["data"] = null }.ToJsonString());
        var experimentConfig = ServerConfig("99.0.0");
        // The main config is extended with one runtime component and a blacklist for the
        // experiment fetcher to parse.
        experimentConfig["experiment"]!["componentList"] = new JsonArray(new JsonObject
        {
            ["Id"] = "KRWebViewRuntime", ["path"] = "runtime/KRWebViewRuntime.zip", ["md5"] = "00112233445566778899aabbccddeeff",
            ["size"] = 1024, ["fileCheckListMd5"] = "ffeeddccbbaa99887766554433221100", ["version"] = "120.0.1.0"
        });
        experimentConfig["experiment"]!["webView2BlackList"] = new JsonArray("119.0.0.0");
        KRTestServer.Put("launcher/config.json", experimentConfig.ToJsonString());
        try
        {
            var gray = MineVanServerGrayConfigFetcher.Fetch(KRTestServer.Url("launcher/gray"));
            Assert.Equal(0, gray.ErrorCode);
            Assert.Equal("99.1.0", gray.Data!.LauncherResource.ResourceInfo.Version);
            // The fetcher adds these parameters to the query itself.
            Assert.Contains("appId=20002_test-key", grayQuery);
            Assert.Contains("identify=installer", grayQuery);

            var denied = MineVanServerGrayConfigFetcher.Fetch(KRTestServer.Url("launcher/gray-denied"));
            // The fetcher passes on the envelope's code and message and leaves Data null.
            Assert.Equal((40301, "not in gray"), (denied.ErrorCode, denied.ErrorMessage));
            Assert.Null(denied.Data);

            var experiment = MineVanExperimentConfigFetcher.Fetch(0, TimeSpan.FromSeconds(5));
            Assert.Equal(0, experiment.ErrorCode);
            var component = Assert.Single(experiment.Data!.Experiment!.ComponentList!);
            Assert.Equal(("KRWebViewRuntime", "120.0.1.0", 1024L), (component.Id, component.Version, component.Size));
            Assert.Equal(["119.0.0.0"], experiment.Data.Experiment.WebView2BlackList);

            // Main and backup both answer 503.
            KRTestServer.Handlers["/launcher/config.json"] = Status(503);
            KRTestServer.Handlers["/launcher/backup.json"] = Status(503);
            // The returned error code is that HTTP status.
            Assert.Equal(503, MineVanExperimentConfigFetcher.Fetch(0, TimeSpan.FromSeconds(5)).ErrorCode);
        }
        finally
        {
            // Removing the handlers for these paths keeps the shared server clean for other tests.
            foreach (var path in new[] { "/launcher/gray", "/launcher/gray-denied", "/launcher/config.json", "/launcher/backup.json" })
            {
                KRTestServer.Handlers.TryRemove(path, out _);
            }
        }
    }

    [Fact]
    public void PlatformMigration_MovesALegacyInstallOver_AndTheMarkerStopsASecondRun()
    {
        KRTestLauncher.EnsureInit();
        var root = Directory.CreateTempSubdirectory("minevan-legacy-").FullName;
        var cacheDir = Directory.CreateDirectory(Path.Combine(root, "kr_game_cache")).FullName;
        var appDataDir = Path.Combine(root, "appdata");
        // The legacy layout, built from scratch in a fresh temp folder: a game cache folder, an
        // app data root, and an install folder.
        var installDir = Directory.CreateDirectory(Path.Combine(root, "Games", "I11Legacy")).FullName;
        // The old launcher's files: RHI and command caches, its preference holding the install
        // folder, its starter files, and the install's own download config.
        File.WriteAllText(Path.Combine(cacheDir, "RHI_setting.json"), "{\"cmdOption\":\"-dx12\",\"set\":1}");
        File.WriteAllText(Path.Combine(cacheDir, "Extend_command_preferences.json"), "{\"fps\":1}");
        // The install path is stored as JSON, with each UTF-8 byte XORed with 99 and the result
        // Base64-encoded. The migration has to reverse both steps to find the install.
        File.WriteAllText(Path.Combine(cacheDir, "kr_game_temp.bin"),
            Convert.ToBase64String(Encoding.UTF8.GetBytes(new JsonObject { ["installDirPath"] = installDir }.ToJsonString()).Select(b => (byte)(b ^ 99)).ToArray()));
        // The starter files sit under MineVan/<game id>/C<game id>.
        var starterDir = Directory.CreateDirectory(Path.Combine(appDataDir, "MineVan", "110002", "C110002")).FullName;
        File.WriteAllText(Path.Combine(starterDir, "kr_starter_language.json"), "{\"language\":\"en\"}");
        File.WriteAllText(Path.Combine(installDir, "launcherDownloadConfig.json"), "{\"appId\":\"110002\",\"version\":\"1.2.0\",\"state\":\"\"}");
        var options = new MigrationOptions { GameCacheDirPath = cacheDir, LauncherRootDirPath = root, AppDataRootDirPath = appDataDir };
        var game = MineVanConfig.Get().GetGameConfig("110002")!;

        KRPlatformMigration.Execute(MineVanAppInfo.Get(), MineVanConfig.Get(), options);

        // Cache files are moved into a per-game subfolder named by the game id.
        var migratedRhi = Path.Combine(cacheDir, "110002", "RHI_setting.json");
        Assert.True(File.Exists(migratedRhi));
        Assert.True(File.Exists(Path.Combine(cacheDir, "110002", "Extend_command_preferences.json")));
        // Starter files move up one level, losing the bare game-id folder.
        Assert.True(File.Exists(Path.Combine(appDataDir, "MineVan", "C110002", "kr_starter_language.json")));
        // The install is found again through the launcher's preference, now with its bundle.
        Assert.Equal(installDir, KRGameInstallLocator.GetBundleInstallDir(game));
        Assert.Contains("default", KRGameInstallLocator.GetInstalledBundleNames(game));
        // The old flat download config is read back as a bundle named default, and a per-bundle
        // file is written for it.
        Assert.Equal("1.2.0", KRInstalledConfig.Get(Path.Combine(installDir, "launcherDownloadConfig.json"))!.GetBundle("default")!.Version);
        Assert.True(File.Exists(Path.Combine(installDir, "launcherDownloadConfig", "default.json")));
        // The marker records how the migration ran and which games it moved.
        var marker = JsonNode.Parse(File.ReadAllText(Path.Combine(cacheDir, "migration_v3.marker")))!;
        Assert.Equal("upgrade", marker["sourceType"]!.GetValue<string>());
        Assert.Contains("110002", marker["migratedGames"]!.AsArray().Select(n => n!.GetValue<string>()));

        // Deleting a migrated file and running again shows the marker stops a second run, because
        // nothing is copied back.
        File.Delete(migratedRhi);
        KRPlatformMigration.Execute(MineVanAppInfo.Get(), MineVanConfig.Get(), options);
        Assert.False(File.Exists(migratedRhi));
    }

    [Fact]
    public void CpsFields_AreFilledFromTheGameConfigWhenEmpty_AndLeftAloneWhenSet()
    {
        KRTestLauncher.EnsureInit();
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var emptyDir = Directory.CreateDirectory(Path.Combine(appData, "KR_110003")).FullName;
        var setDir = Directory.CreateDirectory(Path.Combine(appData, "KR_110004")).FullName;
        // File.Delete does not throw when the file is missing, so a rerun starts from empty either
        // way.
        File.Delete(Path.Combine(emptyDir, "kr_cps_pkgid.json"));
        File.Delete(Path.Combine(emptyDir, "kr_gchild.json"));
        // Every field is already set for 110004, so its files must stay exactly as written.
        var setPkg = "{\"pkgid\":\"sdk-pkg\",\"ad_number\":\"ad-7\",\"first_game_id\":\"100\",\"first_pkg_id\":\"p0\",\"first_ad_number\":\"a0\"}";
        File.WriteAllText(Path.Combine(setDir, "kr_cps_pkgid.json"), setPkg);
        File.WriteAllText(Path.Combine(setDir, "kr_gchild.json"), "{\"gchild\":\"gc\"}");

        KRCpsHelper.FillCpsFieldsIfNeeded();
        KRFirstCpsHelper.FillFirstCpsFieldsIfNeeded(MineVanConfig.Get().GameConfigArray.Where(g => g.GameId is "110003" or "110004"));

        // Taken from the game config, whose pkgId Game builds as "pkg-" plus the id. The ad number
        // and gclid stay empty.
        Assert.Equal("pkg-110003", KRCpsHelper.GetPkgId("110003"));
        Assert.Equal("", KRCpsHelper.GetAdNumber("110003"));
        Assert.Equal("", KRCpsHelper.GetGclid("110003"));
        // Without an earlier launcher, the first package is the launcher's own.
        Assert.Equal(("110003", "launcher-pkg", ""),
            (KRCpsHelper.GetFirstGameId("110003"), KRCpsHelper.GetFirstPkgId("110003"), KRCpsHelper.GetFirstAdNumber("110003")));
        // Compared as text, so even a rewrite with the same values would fail.
        Assert.Equal(setPkg, File.ReadAllText(Path.Combine(setDir, "kr_cps_pkgid.json")));
        Assert.Equal("{\"gchild\":\"gc\"}", File.ReadAllText(Path.Combine(setDir, "kr_gchild.json")));
    }

    [Fact]
    public void Language_ReadsTheSavedChoice_ElseTheSystemLanguage_ElseTheDefault()
    {
        KRTestLauncher.EnsureInit();
        // The config's supported-language list is shared, so zh-Hans is added only for this test
        // and removed in finally.
        var supported = MineVanConfig.Get().SupportLanguagesArray;
        var culture = CultureInfo.CurrentCulture;
        var languageFile = Path.Combine(Directory.CreateDirectory(MineVanConfig.Get().AppDataDirPath).FullName, "kr_starter_language.json");
        supported.Add("zh-Hans");
        try
        {
            File.Delete(languageFile);
            CultureInfo.CurrentCulture = new CultureInfo("zh-CN");
            // With no saved file, a zh-CN system culture maps to the supported code zh-Hans.
            Assert.Equal("zh-Hans", new KRLanguage().getSelLanguageCode());
            CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
            // fr-FR has no supported match, so the default code en is used.
            Assert.Equal("en", new KRLanguage().getSelLanguageCode());

            new KRLanguage().setSelLanguageCode("zh-Hans");
            // A saved choice is read back ahead of the system culture.
            Assert.Equal("zh-Hans", new KRLanguage().getSelLanguageCode());
        }
        finally
        {
            supported.Remove("zh-Hans");
            CultureInfo.CurrentCulture = culture;
            File.Delete(languageFile);
        }
    }

    [Fact]
    public void LauncherSettings_WhatThePageSetsIsWhatTheLauncherReadsBack()
    {
        KRTestLauncher.EnsureInit();
        var events = new KRTrackCapture();
        // The current tracking logger is kept so it can be restored after capture.
        var trackLogger = KRTrackReport.Logger;
        KRTrackReport.Logger = events;
        try
        {
            KRWebViewController.Instance.OnSetLauncherSettings(Command("kr_set_launcher_settings", new JsonObject
            {
                ["speedLimit"] = "2048",
                ["speedLimitEnabled"] = "1",
                ["exit"] = "true",
                ["hideLauncherAfterExitGame"] = "1",
                ["continueDownloadDuringGame"] = "1",
                ["sidebarGames"] = new JsonArray(new JsonObject { ["gameIdentity"] = "i11launch" }, new JsonObject { ["gameIdentity"] = "i11legacy" }),
                ["activeGameScope"] = new JsonObject { ["gameIdentity"] = "i11launch", ["gameId"] = "110001", ["bundleName"] = "default" },
            }));

            // KB in the preference, MB in the downloader.
            Assert.Equal(2.0, KRDownloader.KRDownloader.GetInstance().GetLimitSpeed());
            // The preference keeps the page's string unchanged.
            Assert.Equal("2048", KRWebViewController.ReadEffectiveSpeedLimitPreference());
            // The scope's game is recorded as the recent game for its identity.
            var uiState = KRPlatformUiState.Load()!;
            Assert.Equal("110001", uiState.RecentGames["i11launch"].GameId);

            // The setting_status the launcher reports once its window has loaded reads them all.
            KRWebViewController.Instance.ReportFirstSettingStatus();
            // Waits for the first-open setting_status event by its id. Events that do not match
            // are consumed and dropped.
            var status = events.WaitFor(e => e.EventId == 40804 && Equals(e.Payload!["is_first_open"], "true"));
            // The page's exit value "true" is reported as quitapp.
            Assert.Equal("quitapp", status["close_maininterface_after"]);
            // The 2048 preference is reported as 2048 × 1024 = 2097152.
            Assert.Equal(2048.0 * 1024, status["speedLimit_after"]);
            Assert.Equal("1", status["speedLimitEnabled_after"]);
            // The string "1" saved for hide-after-exit is reported as the boolean true.
            Assert.Equal(true, status["quitGameNoshow_after"]);
            Assert.Equal("1", status["continueDownloadDuringGame_after"]);
            // List and object settings are reported as compact JSON strings.
            Assert.Equal("[{\"gameIdentity\":\"i11launch\"},{\"gameIdentity\":\"i11legacy\"}]", status["sidebarGames_after"]);
            Assert.Equal("{\"gameIdentity\":\"i11launch\",\"gameId\":\"110001\",\"bundleName\":\"default\"}", status["activeGameScope_after"]);
        }
        finally
        {
            KRTrackReport.Logger = trackLogger;
            // The downloader is shared by the process: its limit is lifted again.
            KRWebViewController.Instance.OnSetLauncherSettings(Command("kr_set_launcher_settings", new JsonObject { ["speedLimitEnabled"] = "0" }));
        }
    }

    [Fact]
    public void StartGameProcess_PassesTheChosenRhiOptionBundleArgsAndCommands_WithoutTheLaunchersOwnArguments()
    {
        KRTestLauncher.EnsureInit();
        // Game 110001 is the one KRTestGames gives the bundle arguments "-bundleArg" and "two
        // words".
        var module = new KRResUpdateModuleManager().CreateResUpdateModule("110001");
        var gameDir = Directory.CreateDirectory(module.GetGameDirPath()).FullName;
        var argsFile = Path.Combine(gameDir, "args.txt");
        File.Delete(argsFile);
        var exe = Path.Combine(gameDir, "launch.exe");
        // The fake game is a shell script. It prints each argument on its own line to a temp file
        // and then renames it, so args.txt only appears once it is complete.
        File.WriteAllText(exe, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.tmp\" && mv \"$0.tmp\" \"$(dirname \"$0\")/args.txt\"\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // What the game's update check leaves in its cache: the server's RHI options and the
        // game's extend commands.
        var resourceConfig = module.GetResourceConfig();
        // RHI switch on, with -dx11 hidden and -dx12 shown.
        KRRHIConfig.Save(new KRRHIConfig
        {
            RHIOptionSwitch = 1,
            RHIOptionList = [new KRRHIOption { CmdOption = "-dx11", IsShow = 0 }, new KRRHIOption { CmdOption = "-dx12", IsShow = 1 }]
        }, resourceConfig.GameExtInfo!.RhiCachePath);
        // Command switch on. In the server's config, fps starts disabled and log enabled; the
        // player's choices below flip both.
        KRExtendCommandManager.Get(resourceConfig.KrGameCacheDirPath).SaveExtendCommandConfig(new KRExtendCommandConfig
        {
            CommandSwitch = 1,
            CommandList = [new KRExtendCommand.KRExtendCommand { Id = "fps", Cmd = "-fps120", Enable = 0 }, new KRExtendCommand.KRExtendCommand { Id = "log", Cmd = "-log", Enable = 1 }]
        });
        // The player's choices, as kr_set_rhi_info and kr_alter_command save them.
        module.SetRHIConfigInfo("-dx12", 1);
        module.AlterExtendCommand("fps", true);
        module.AlterExtendCommand("log", false);
        // The chosen RHI option reads back as enabled.
        Assert.True(module.GetRHIConfigInfos().Single(o => o.CmdOption == "-dx12").Enable);
        // After the player's changes, fps is enabled and log is disabled, the reverse of the saved
        // config.
        Assert.Equal([1, 0], module.GetExtendCommandSet().Select(c => c.Enable));

        // The launcher was opened from a link to this game, right after updating itself.
        var commandLine = typeof(Environment).GetField("s_commandLineArgs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        var startArgs = Environment.GetCommandLineArgs();
        // Launcher options, a link to the game, and one plain flag, -windowed.
        commandLine.SetValue(null, new[] { startArgs[0], "--LauncherRootDir", KRTestLauncher.RootDir, "--updateFrom", "0.9.0",
            "--game", "i11launch", "IxvetoLauncher.20002://open?game=i11launch", "-windowed" });
        try
        {
            bool? started = null;
            // The test reads started right after the call, so the success callback is expected to
            // have run by then.
            module.StartGameProcess((success, _, _) => started = success, _ => { }, _ => { });
            Assert.True(started);
            Assert.True(SpinWait.SpinUntil(() => File.Exists(argsFile), TimeSpan.FromSeconds(10)));
            // Expected order: the chosen RHI option, then the bundle args with "two words" kept as
            // one argument, then the enabled command, then -windowed. The launcher's own options
            // and the link are dropped.
            Assert.Equal(["-dx12", "-bundleArg", "two words", "-fps120", "-windowed"], File.ReadAllLines(argsFile));
        }
        finally
        {
            commandLine.SetValue(null, startArgs);
        }
    }

    [Fact]
    public void VersionCleaner_RemovesTheListedFilesOfTheVersionUpdatedFrom_AndLeavesOtherFolders()
    {
        KRTestLauncher.EnsureInit();
        var root = MineVanAppInfo.Get().LauncherRootDirPath;
        var current = Directory.CreateDirectory(Path.Combine(root, MineVanAppInfo.Get().Version)).FullName;
        var old = Path.Combine(root, "0.9.0");
        // The old version gets a listed file in a subfolder and an unlisted KRWebViewRuntime
        // folder. Both versions get the same check list.
        Directory.CreateDirectory(Path.Combine(old, "sub"));
        Directory.CreateDirectory(Path.Combine(old, "KRWebViewRuntime"));
        foreach (var dir in new[] { old, current })
        {
            File.WriteAllText(Path.Combine(dir, "MineVan.dll"), "dll");
            File.WriteAllText(Path.Combine(dir, "filechecklist.json"), "{\"MineVan.dll\":{\"md5\":\"\",\"size\":3},\"sub/a.dat\":{\"md5\":\"\",\"size\":1}}");
        }
        File.WriteAllText(Path.Combine(old, "sub", "a.dat"), "a");
        var gameCacheSub = Directory.CreateDirectory(Path.Combine(root, "kr_game_cache", "i11-empty")).FullName;

        // The whole 0.9.0 folder is expected to disappear, including the folder its check list
        // does not name. The current version is left untouched.
        MineVanResourceCleaner.RemoveSpecifyVersionResource("0.9.0");
        // A folder that is not a version: its subfolder must survive.
        MineVanResourceCleaner.RemoveSpecifyVersionResource("kr_game_cache");

        Assert.False(Directory.Exists(old));
        Assert.True(File.Exists(Path.Combine(current, "MineVan.dll")));
        Assert.True(Directory.Exists(gameCacheSub));
    }

    /// <summary>
    /// A handler that answers with only the given status and an empty body.
    /// </summary>
    private static Func<HttpContext, Task> Status(int statusCode)
    {
        return context =>
        {
            context.Response.StatusCode = statusCode;
            return Task.CompletedTask;
        };
    }

    /// <summary>
    /// A launcher server config with one CDN and a launcher package of the given version.
    /// </summary>
    private static JsonObject ServerConfig(string version)
    {
        // The CDN entry and resource values are fixed, so tests can compare them after they have
        // passed through the updater's arguments. Only the package path and version follow the
        // argument.
        return new JsonObject
        {
            ["default"] = new JsonObject
            {
                ["cdnList"] = new JsonArray(new JsonObject { ["url"] = KRTestServer.Url("cdn/"), ["K1"] = 1, ["K2"] = 2, ["P"] = 100 }),
                ["resource"] = new JsonObject
                {
                    ["path"] = $"launcher/MineVan_{version}.zip", ["md5"] = "0123456789abcdef0123456789abcdef", ["size"] = 4096,
                    ["fileCheckListMd5"] = "fedcba9876543210fedcba9876543210", ["version"] = version
                },
                ["changelog"] = new JsonObject { ["en"] = "New launcher" },
            },
            ["experiment"] = new JsonObject { ["updater"] = new JsonObject { ["enableCDNSelect"] = false, ["CDNTestDuration"] = 1500 } },
            ["crashInitSwitch"] = 0,
        };
    }

    /// <summary>
    /// Reverses the updater argument encoding: Base64, then UTF-8 JSON.
    /// </summary>
    private static JsonElement Decode(string base64)
    {
        return JsonDocument.Parse(Convert.FromBase64String(base64)).RootElement;
    }

    /// <summary>
    /// A page command as KRWebViewJSHandler hands it on: params as a JSON object string.
    /// </summary>
    private static KRH5CallClientModel Command(string eventId, JsonObject parameters)
    {
        // Params is the parameter object serialized to a string, not a nested object.
        return new KRH5CallClientModel { EventId = eventId, CbId = 1, Params = parameters.ToJsonString() };
    }

    internal static JsonObject Game(string gameId, string dirName, params string[] launchArgs)
    {
        // A minimal game entry. The identity is the folder name in lower case, the pkgId is "pkg-"
        // plus the id, the config URLs point at the test server, and there is one default bundle
        // carrying the given launch args.
        return new JsonObject
        {
            ["gameId"] = gameId,
            ["pkgId"] = "pkg-" + gameId,
            ["resId"] = gameId,
            ["gameName"] = new JsonObject { ["en"] = dirName },
            ["gameIdentity"] = dirName.ToLowerInvariant(),
            ["gameDirName"] = dirName,
            ["gameExeName"] = "launch.exe",
            ["gameLogPath"] = "logs",
            ["defaultFingerPrints"] = new JsonArray(),
            ["configUrl"] = KRTestServer.Url($"games/{gameId}/config.json"),
            ["backUpConfigUrl"] = KRTestServer.Url($"games/{gameId}/backup.json"),
            ["keyFileCheckList"] = new JsonArray(),
            ["enableGameRestarting"] = "0",
            ["gameRestartingLockFilePath"] = "restarting.lock",
            ["bundles"] = new JsonArray(new JsonObject
            {
                ["name"] = "default",
                ["displayName"] = new JsonObject { ["en"] = dirName },
                ["bundleDirName"] = dirName,
                ["launchArgs"] = new JsonArray(launchArgs.Select(a => (JsonNode?)a).ToArray()),
            }),
        };
    }

    /// <summary>
    /// Collects the tracking events KRTrackReport logs (it logs each one before sending it).
    /// </summary>
    private sealed class KRTrackCapture : KRLogger
    {
        private readonly BlockingCollection<KRTrackReport.TrackReportData> _events = new();

        public override bool IsEnabled(KRLogLevel logLevel) => true;

        public override void Log(KRLogLevel logLevel, string message, object[]? args = null, string? tag = null, Exception? ex = null,
            string memberName = "", string filePath = "", int lineNumber = 0)
        {
            // Only calls whose argument array holds exactly one TrackReportData are kept. Other
            // log lines are ignored.
            if (args is [KRTrackReport.TrackReportData data])
            {
                _events.Add(data);
            }
        }

        /// <summary>
        /// Takes events in arrival order and discards those that do not match. Each wait is up to
        /// 10 s, so it gives up once 10 s pass with no new event.
        /// </summary>
        public Dictionary<string, object> WaitFor(Func<KRTrackReport.TrackReportData, bool> match)
        {
            while (_events.TryTake(out var data, TimeSpan.FromSeconds(10)))
            {
                if (match(data))
                {
                    return data.Payload!;
                }
            }
            throw new TimeoutException("No matching tracking event");
        }
    }
}

internal static partial class KRTestGames
{
    /// <summary>
    /// Games used by the tests above: 110001 for start arguments, 110002 for migration, and 110003
    /// and 110004 for CPS filling.
    /// </summary>
    static partial void AddLauncherGames(JsonArray games)
    {
        games.Add(KRLauncherJobsTests.Game("110001", "I11Launch", "-bundleArg", "two words"));
        games.Add(KRLauncherJobsTests.Game("110002", "I11Legacy"));
        games.Add(KRLauncherJobsTests.Game("110003", "I11CpsNew"));
        games.Add(KRLauncherJobsTests.Game("110004", "I11CpsSet"));
    }
}
