/*
 * Checks the launcher config that KRTestLauncher loads once per process: the error kept from the
 * load without appId, the app paths, and the values the test environment picks.
 */
using KRException;
using MineVan.KRConfig;

namespace MineVan.Tests;

public class MineVanConfigTests
{
    [Fact]
    public void InitLoadsPlainCacheConfigAndRejectsOneMissingARequiredField()
    {
        // Only makes sure KRTestLauncher's static constructor has run, which makes both Init
        // calls.
        KRTestLauncher.EnsureInit();

        var error = Assert.IsType<MineVanInvalidException>(KRTestLauncher.InitErrorWithoutAppId);
        Assert.Equal(MineVanError.KR_APP_CONFIG_INVALID, error.HResult);

        var appInfo = MineVanAppInfo.Get();
        Assert.Equal(Path.Combine(KRTestLauncher.RootDir, "kr_game_cache"), appInfo.LauncherGameCacheDirPath);
        Assert.Equal("MineVanUpdater.exe", Path.GetFileName(appInfo.UpdaterExePath));

        // The plain cache config marks a test environment, whose test_ values win.
        var config = MineVanConfig.Get();
        Assert.True(config.IsTestEnv);
        Assert.Equal("20002", config.AppId);
        Assert.Equal("test-key", config.AppKey);
        Assert.Equal(["en"], config.SupportLanguagesArray);
    }
}
