/*
 * Checks that the package tier set on the module decides which index entries a repair checks and
 * restores; hd/t.pak is deleted first so each run shows it: under "min" only the 14 bytes of
 * base/core.pak are checked, under "max" 14 + 10 = 24 and the file comes back.
 */
using KRResources;

namespace MineVan.Tests;

public class KRPackageTypeTests
{
    [Fact]
    public void SetPackageType_TheChosenTierFiltersTheIndex_AndTheSizesReportedFollowIt()
    {
        var game = KRRepairGames.PackageType;
        game.Serve();
        game.Install(game.DefaultInstallDir);
        File.Delete(Path.Combine(game.DefaultInstallDir, "hd/t.pak"));
        var module = game.CheckedModule(new KRResUpdateModuleManager());

        Assert.True(module.SetPackageType("min"));
        var (_, checkedSize, result) = KRRepairTests.RunRepair(module);
        Assert.Equal(KRRepairState.COMPLETE_CHECK_ALL_VALID, result.State);
        Assert.Equal("core core core".Length, checkedSize);
        // The "min" run leaves the deleted hd file missing rather than downloading it.
        Assert.False(File.Exists(Path.Combine(game.DefaultInstallDir, "hd/t.pak")));

        Assert.True(module.SetPackageType("max"));
        (_, checkedSize, result) = KRRepairTests.RunRepair(module);
        Assert.Equal(KRRepairState.COMPLETE, result.State);
        Assert.Equal("core core core".Length + "hd texture".Length, checkedSize);
        Assert.Equal("hd texture", File.ReadAllText(Path.Combine(game.DefaultInstallDir, "hd/t.pak")));
    }
}
