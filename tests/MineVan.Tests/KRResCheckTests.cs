/*
 * Checks that CheckResValid passes a freshly installed "hd" bundle and, after one of its files is
 * rewritten, fails with the file MD5 mismatch code and that file's path. RunCheck turns the result
 * callback into a returned tuple.
 */
using KRResources;

namespace MineVan.Tests;

public class KRResCheckTests
{
    private static (bool Success, int Code, string Message, string? Path) RunCheck(KRResUpdateModule module)
    {
        return KRTestInstalledGame.Wait<(bool, int, string, string?)>(done =>
            module.CheckResValid(_ => { }, (success, code, message, path) => done((success, code, message, path))));
    }

    [Fact]
    public void CheckResValid_PassesAnIntactBundle_AndFailsAChangedFileWithItsCode()
    {
        var game = KRRepairGames.Check;
        game.Serve();
        var dir = Path.Combine(KRTestLauncher.RootDir, "g10-check-hd");
        game.Install(dir, "hd");
        var module = game.CheckedModule(new KRResUpdateModuleManager(), "hd");

        // A check that ran answers with no message; a skipped one says why.
        Assert.Equal((true, 0, "", null), RunCheck(module));

        var changed = Path.Combine(dir, "hd/t2.pak");
        File.WriteAllText(changed, "texture TWO");
        // The timestamp moves a minute ahead, so it differs from the installed file's even if the
        // rewrite lands within the file system's timestamp resolution.
        File.SetLastWriteTimeUtc(changed, DateTime.UtcNow.AddMinutes(1));
        var (success, code, _, path) = RunCheck(module);
        Assert.Equal((false, KRResourceError.CHUNK_CHECK_ERROR_FILE_MD5_NOT_MATCH, "hd/t2.pak"), (success, code, path));
    }
}
