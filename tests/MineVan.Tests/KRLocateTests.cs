using KRResources;

namespace MineVan.Tests;

/// <summary>
/// Locating an install behind the folder picker and the game exe's certificate check, which need
/// Windows. That check is what refuses an empty folder (code 2); past it, a folder without an
/// install record is taken for a repair.
/// </summary>
public class KRLocateTests
{
    [Fact]
    public void Locate_TakesAFolderHoldingTheGame_AndRefusesOneHoldingABundleItDoesNotAccept()
    {
        var game = KRRepairGames.Locate;
        game.Serve();
        var module = game.CheckedModule(new KRResUpdateModuleManager());

        var found = Path.Combine(KRTestLauncher.RootDir, "g10-locate-elsewhere");
        game.Install(found);
        var result = module.MigrateLocateGameDir(found);
        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("default", result.DetectedBundle);
        Assert.Equal(["main"], result.ReusablePacks);
        Assert.Equal(KRResUpdateModule.REDIRECT_GAME_DIR_NO_ERROR, KRResUpdateModule.MapLocateErrorCode(result.ErrorType));

        var empty = Directory.CreateDirectory(Path.Combine(KRTestLauncher.RootDir, "g10-locate-empty")).FullName;
        result = module.MigrateLocateGameDir(empty);
        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(KRLocateProtocolType.UnknownMetadata, result.ProtocolType);

        var other = Path.Combine(KRTestLauncher.RootDir, "g10-locate-other");
        game.Install(other, "hd");
        result = module.MigrateLocateGameDir(other);
        Assert.False(result.Success);
        Assert.Equal(KRResUpdateModule.REDIRECT_GAME_DIR_BUNDLE_INCOMPATIBLE, KRResUpdateModule.MapLocateErrorCode(result.ErrorType));
    }
}
