/*
 * Installs two bundles of one game into the same folder, uninstalls the one that is not the
 * default and checks what goes and what stays. Its files, its install record entry, its pack
 * version file and its package type preference go. The default bundle and a stray file written
 * after both installs stay.
 */
using KRResources;
using MineVan.KRConfig;

namespace MineVan.Tests;

public class KRUninstallTests
{
    [Fact]
    public void Uninstall_RemovesTheBundlesFilesAndRecords_AndLeavesTheRestOfTheFolder()
    {
        var game = KRRepairGames.Uninstall;
        game.Serve();
        var dir = game.DefaultInstallDir;
        // Both Install calls read and extend the same install record and resource record, so the
        // folder holds both bundles in one set of records.
        game.Install(dir);
        game.Install(dir, "hd");
        File.WriteAllText(Path.Combine(dir, "paks/notes.txt"), "the player's own file");
        var module = game.CheckedModule(new KRResUpdateModuleManager(), "hd");
        var gameConfig = MineVanConfig.Get().GetGameConfig(game.GameId)!;
        // The default bundle is also installed, so hd is not the last one, which matches
        // isLastBundle: false below.
        Assert.False(KRGameInstallLocator.IsLastInstalledBundle(gameConfig, "hd"));
        Assert.True(module.SetPackageType("min"));

        var result = new KRGameUninstaller(gameConfig, "hd", module.GetGameServerConfig()!).Execute(isLastBundle: false);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.False(Directory.Exists(Path.Combine(dir, "paks/hd")));
        Assert.False(File.Exists(Path.Combine(dir, KRResourceConfig.PACK_VERSION_DIR, "hd.json")));
        Assert.Equal(["default"], KRInstalledConfig.Get(Path.Combine(dir, KRResourceConfig.LAUNCHER_DOWNLOAD_CONFIG))!.Bundles.Keys);
        Assert.Equal(["bin/game.dat", "paks/base.pak"],
            KRGameResourceRecord.Get(Path.Combine(dir, KRResourceConfig.LOCAL_INDEX_FILE_NAME))!.Resource.Select(f => f.Path).Order());
        Assert.Equal("base", File.ReadAllText(Path.Combine(dir, "paks/base.pak")));
        Assert.True(File.Exists(Path.Combine(dir, "paks/notes.txt")));
        Assert.True(File.Exists(Path.Combine(dir, KRResourceConfig.PACK_VERSION_DIR, "main.json")));
        Assert.Null(KRPackageTypePreference.Read(game.ResId, "hd"));
    }
}
