/*
 * Checks that SetResDirPath points an already checked module at a folder where the game was
 * installed later, so its next check reads ENTER_GAME. It also checks that a module from a new
 * manager starts in that folder.
 */
using KRResources;

namespace MineVan.Tests;

public class KRSetResDirTests
{
    [Fact]
    public void SetResDirPath_SavesTheFolder_AndTheNextCheckUsesIt()
    {
        var game = KRRepairGames.SetDir;
        game.Serve();
        var module = game.CheckedModule(new KRResUpdateModuleManager());
        Assert.Equal(KRResState.DOWNLOAD, KRTestInstalledGame.CheckUpdate(module));

        var moved = Path.Combine(KRTestLauncher.RootDir, "g10-setdir-moved");
        game.Install(moved);
        module.SetResDirPath(moved);

        Assert.Equal(KRResState.ENTER_GAME, KRTestInstalledGame.CheckUpdate(module));
        // A module made later, as after a restart, starts from the saved folder.
        Assert.Equal(moved, new KRResUpdateModuleManager().CreateResUpdateModule(game.GameId).GetGameDirPath());
    }
}
