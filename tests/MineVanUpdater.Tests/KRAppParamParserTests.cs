/*
 * Feeds KRAppParamParser argument sets like those the launcher passes and checks where each value
 * lands: first a full set with the optional log, crash and track arguments, then a data blob
 * without its resource.
 */
using System.Text.Json.Nodes;
using MineVanUpdater.KRTrack;

namespace MineVanUpdater.Tests;

public class KRAppParamParserTests
{
    [Fact]
    public async Task Parse_ReadsTheArgumentsAsTheLauncherBuildsThem()
    {
        // The server is used only for its package values; disposing it deletes its temp root.
        await using var server = new KRPackageServer();
        // The CDN URL is not served here: only its weight P of 3 is checked below.
        var args = server.LauncherArgs([("http://127.0.0.1:1/a", 3)], enableCdnSelect: false, cdnTestDuration: 1500);
        args["--logDir"] = "/tmp/logs";
        args["--crashSight"] = KRPackageServer.Base64(new JsonObject
        {
            { "crashServerUrl", "http://127.0.0.1/crash" }, { "appId", "app" }, { "version", "MineVan_1.1.0_x" },
            { "userId", "user" }, { "enableDebug", "1" }, { "workspace", "/tmp/ws" }
        });
        var track = new JsonObject();
        // Each track field gets its own name plus -value, so a value read back shows which field
        // it came from.
        foreach (var key in new[] { "shushuAppId", "shushuServerUrl", "shushuAccountId", "shushuPublicKey", "shushuDataBaseDirPath",
                     "ixvetoDataAppId", "ixvetoDataServerUrl", "ixvetoDataAccountId", "ixvetoDataPublicKey", "ixvetoDataDataBaseDirPath",
                     "gameName", "gameId", "appId", "deviceName", "did", "uuid", "winUuid", "firstDiskSerialNum" })
        {
            track[key] = key + "-value";
        }
        args["--trackReport"] = KRPackageServer.Base64(track);

        var param = KRAppParamParser.Parse(args);

        Assert.True(param.UpdateParam.IsValid());
        Assert.Equal(KRPackageServer.PackagePath, param.UpdateParam.Resource.Path);
        Assert.Equal(server.Md5, param.UpdateParam.Resource.Md5);
        Assert.Equal(server.Size, param.UpdateParam.Resource.Size);
        Assert.Equal(KRPackageServer.Version, param.UpdateParam.Resource.Version);
        Assert.Equal(server.FileCheckListMd5, param.UpdateParam.Resource.FileCheckListMd5);
        Assert.Equal(server.UnzipPath, param.UpdateParam.UnzipPath);
        Assert.Equal(3, Assert.Single(param.UpdateParam.CdnList).P);
        Assert.False(param.ExperimentParam.EnableCDNSelect);
        Assert.Equal(1500, param.ExperimentParam.CDNTestDuration);
        // Lang, updateFrom and skin are the fixed values LauncherArgs writes; logDir is the one
        // added above.
        Assert.Equal(("en-US", "1.1.0", "Aki", "/tmp/logs"), (param.Lang, param.UpdateFrom, param.Skin, param.LogDir));
        Assert.Equal("http://127.0.0.1/crash", param.CrashSightParam.CrashServerUrl);
        Assert.Equal(("app", "MineVan_1.1.0_x", "user", "1", "/tmp/ws"),
            (param.CrashSightParam.AppId, param.CrashSightParam.Version, param.CrashSightParam.UserId, param.CrashSightParam.EnableDebug, param.CrashSightParam.Workspace));
        // Track values land in static members of KRTrackReportEvent, shared by the whole test
        // process.
        Assert.Equal("ixvetoDataDataBaseDirPath-value", KRTrackReportEvent.IxvetoDataDataBaseDirPath);
        Assert.Equal("firstDiskSerialNum-value", KRTrackReportEvent.FirstDiskSerialNum);
    }

    [Fact]
    public void Parse_DataWithoutResourceIsInvalid()
    {
        // Same data shape as LauncherArgs builds, minus the resource object.
        var data = new JsonObject
        {
            { "cdnList", new JsonArray(new JsonObject { ["url"] = "http://127.0.0.1:1/", ["K1"] = 1, ["K2"] = 1, ["P"] = 0 }) },
            { "unzipPath", "/tmp/launcher" }
        };

        var param = KRAppParamParser.Parse(new Dictionary<string, string> { ["--data"] = KRPackageServer.Base64(data) });

        // The CDN list is still read when the resource is missing; only the validity check fails.
        Assert.Single(param.UpdateParam.CdnList);
        Assert.False(param.UpdateParam.IsValid());
    }
}
