using System.Text.Json.Nodes;
using MineVan.KRConfig;

namespace MineVan.Tests;

/// <summary>
/// Starts the launcher's config once per test process, the way App_Startup does: a launcher root
/// folder with the plain kr_game_cache/KRConfig.json, and the shipped Assets/KRApp.conf copied
/// beside the process, where it must exist (its content is never read while the plain config is
/// there). The first Init is given a config without "appId"; its error is kept for the test,
/// then the full config loads.
/// </summary>
internal static class KRTestLauncher
{
    public static string RootDir { get; } = Path.Combine(Path.GetTempPath(), "minevan-root-" + Guid.NewGuid().ToString("N"));

    public static Exception? InitErrorWithoutAppId { get; }

    static KRTestLauncher()
    {
        var assetsDir = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath)!, "Assets");
        var appConfPath = Path.Combine(assetsDir, "KRApp.conf");
        if (!File.Exists(appConfPath))
        {
            bool createdDir = !Directory.Exists(assetsDir);
            Directory.CreateDirectory(assetsDir);
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                File.Delete(appConfPath);
                if (createdDir)
                {
                    Directory.Delete(assetsDir);
                }
            };
        }
        // The shipped file, also over one that another test run left there.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", "KRApp.conf"), appConfPath, true);

        // The launcher keeps its per-user files under the roaming application data folder, which
        // is $XDG_CONFIG_HOME on Linux: it is pointed under the temp root for the run.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(RootDir, "appdata")).FullName);

        var cacheConfigPath = Path.Combine(RootDir, "kr_game_cache", "KRConfig.json");
        Directory.CreateDirectory(Path.GetDirectoryName(cacheConfigPath)!);
        MineVanAppInfo.Init(RootDir);

        var config = Config();
        config.Remove("appId");
        File.WriteAllText(cacheConfigPath, config.ToJsonString());
        try
        {
            MineVanConfig.Init();
        }
        catch (Exception ex)
        {
            InitErrorWithoutAppId = ex;
        }

        File.WriteAllText(cacheConfigPath, Config().ToJsonString());
        MineVanConfig.Init();
    }

    public static void EnsureInit()
    {
    }

    /// <summary>
    /// Every required field of the launcher config; its URLs point at this machine.
    /// </summary>
    public static JsonObject Config()
    {
        return new JsonObject
        {
            ["appId"] = "10001",
            ["test_appId"] = "20002",
            ["appKey"] = "test-key",
            ["launcherName"] = new JsonObject { ["en"] = "MineVan" },
            ["feappMD5"] = "",
            ["launcherConfigUrl"] = KRTestServer.Url("launcher/config.json"),
            ["launcherBackUpConfigUrl"] = KRTestServer.Url("launcher/backup.json"),
            ["launcherSingleInstanceKey"] = "MineVanTests",
            ["exitAfterGameStarted"] = "0",
            ["showStartupOption"] = "1",
            ["hideLauncherOptionVisible"] = "1",
            ["enableDetectRuntimeEnvironment"] = "0",
            ["enableReportAdParameters"] = "0",
            ["isCPSPackage"] = "1",
            ["enableSourceCpsConfig"] = "1",
            ["gameId"] = "110003",
            ["pkgId"] = "launcher-pkg",
            ["launcherAutoStartRegName"] = "MineVanTests",
            ["uninstallRegName"] = "MineVanTests",
            ["supportLanguageArrays"] = new JsonArray("en"),
            ["defaultLanguage"] = "en",
            ["termsOfServiceUrl"] = new JsonObject { ["en"] = KRTestServer.Url("terms") },
            ["privacyUrl"] = new JsonObject { ["en"] = KRTestServer.Url("privacy") },
            ["games"] = KRTestGames.All(),
            ["crashSightAppId"] = "",
            ["crashSightServerUrl"] = "",
            ["shushuAppId"] = "",
            ["shushuServerUrl"] = "",
            ["shushuPublicKey"] = "",
            ["ixvetoDataAppId"] = "",
            ["ixvetoDataServerUrl"] = "",
            ["ixvetoDataPublicKey"] = "",
        };
    }
}

/// <summary>
/// The games of the test launcher config, which loads once per process: each test file that needs
/// games of its own adds them in its part of this class.
/// </summary>
internal static partial class KRTestGames
{
    public static JsonArray All()
    {
        var games = new JsonArray();
        AddUpdateGames(games);
        AddRepairGames(games);
        AddLauncherGames(games);
        return games;
    }

    static partial void AddUpdateGames(JsonArray games);

    static partial void AddRepairGames(JsonArray games);

    static partial void AddLauncherGames(JsonArray games);
}
