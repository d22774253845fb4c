using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using KRResources;

namespace MineVan.Tests;

/// <summary>
/// A game of the test launcher config for the repair, check, locate, folder, uninstall and package
/// type tests: one resource pack per bundle, its server config, index and files served by
/// KRTestServer under game10/&lt;gameId&gt;/, and an install folder that Install lays out the way a
/// finished download leaves it.
/// </summary>
internal sealed class KRTestInstalledGame
{
    public string GameId { get; }
    public string ResId => GameId + "-res";
    public string GameDirName => GameId + "-dir";
    public string ExeName => "Game.exe";
    public string PackageStatePath { get; init; } = "";
    public string Experiment { get; init; } = "";

    /// <summary>
    /// Bundle name → its one pack, the pack's version, the bundle's dir name and the pack's files
    /// (path → content). "default" lives in GameDirName; packs go into the config in this order.
    /// </summary>
    public Dictionary<string, (string Pack, string Version, string DirName, Dictionary<string, string> Files)> Bundles { get; } = new();

    /// <summary>
    /// A newer version of the default bundle's pack offered for predownload, if any.
    /// </summary>
    public (string Version, Dictionary<string, string> Files)? Predownload { get; init; }

    /// <summary>
    /// Tag → path prefixes of the index's tagGroups; empty for an index without tags.
    /// </summary>
    public Dictionary<string, string[]> TagPrefixes { get; init; } = new();

    public KRTestInstalledGame(string gameId, Dictionary<string, string> files)
    {
        GameId = gameId;
        Bundles["default"] = ("main", "1.0.0", GameDirName, files);
    }

    public string ServerPath(string path) => $"game10/{GameId}/{path}";

    public string CdnUrl => KRTestServer.Url(ServerPath("cdn"));

    public string DefaultInstallDir => Path.Combine(KRTestLauncher.RootDir, GameDirName);

    public static string Md5(string content) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(content)));

    /// <summary>
    /// The game's entry of the launcher config.
    /// </summary>
    public JsonObject LauncherEntry()
    {
        var bundles = new JsonArray();
        foreach (var (name, bundle) in Bundles.Where(b => b.Key != "default"))
        {
            bundles.Add(new JsonObject
            {
                ["name"] = name,
                ["displayName"] = new JsonObject { ["en"] = name },
                ["bundleDirName"] = bundle.DirName,
            });
        }
        return new JsonObject
        {
            ["gameId"] = GameId,
            ["pkgId"] = GameId,
            ["resId"] = ResId,
            ["gameName"] = new JsonObject { ["en"] = GameId },
            ["gameIdentity"] = GameId,
            ["gameDirName"] = GameDirName,
            ["gameExeName"] = ExeName,
            ["gameLogPath"] = "logs",
            ["defaultFingerPrints"] = new JsonArray(),
            ["configUrl"] = KRTestServer.Url(ServerPath("config.json")),
            ["backUpConfigUrl"] = KRTestServer.Url(ServerPath("config.json")),
            ["keyFileCheckList"] = new JsonArray(),
            ["enableGameRestarting"] = "0",
            ["gameRestartingLockFilePath"] = "",
            ["packageStatePath"] = PackageStatePath,
            ["bundles"] = bundles,
        };
    }

    /// <summary>
    /// Writes the server config, each pack's index and files under the test server; the CDN list
    /// is CdnUrl alone unless given (url and weight "P" of each).
    /// </summary>
    public void Serve(params (string Url, int Weight)[] cdns)
    {
        var packs = new JsonObject();
        var bundles = new JsonObject();
        foreach (var (name, bundle) in Bundles)
        {
            packs[bundle.Pack] = PackConfig(bundle.Pack, bundle.Version, bundle.Files);
            bundles[name] = new JsonObject { ["resourcePacks"] = new JsonArray(bundle.Pack) };
        }
        var cdnList = new JsonArray();
        foreach (var (url, weight) in cdns.Length > 0 ? cdns : [(CdnUrl, 10)])
        {
            cdnList.Add(new JsonObject { ["url"] = url, ["K1"] = 1, ["K2"] = 1, ["P"] = weight });
        }
        var config = new JsonObject
        {
            ["cdnList"] = cdnList,
            ["bundles"] = bundles,
            ["resourcePacks"] = packs,
            ["config"] = new JsonObject { ["keyFileCheckSwitch"] = 0 },
        };
        if (Predownload is var (version, files))
        {
            var pack = Bundles["default"].Pack;
            config["predownload"] = new JsonObject
            {
                ["bundles"] = new JsonObject { ["default"] = new JsonObject { ["resourcePacks"] = new JsonArray(pack) } },
                ["resourcePacks"] = new JsonObject { [pack] = PackConfig(pack, version, files) },
            };
        }
        if (Experiment != "")
        {
            config["config"]!["experiment"] = JsonNode.Parse(Experiment);
        }
        KRTestServer.Put(ServerPath("config.json"), config.ToJsonString());
    }

    /// <summary>
    /// Serves a pack's index and files at cdn/&lt;pack&gt;/&lt;version&gt;/ and gives its config entry.
    /// </summary>
    private JsonObject PackConfig(string pack, string version, Dictionary<string, string> files)
    {
        string index = IndexJson(files);
        KRTestServer.Put(ServerPath($"cdn/{pack}/{version}/index.json"), index);
        foreach (var (path, content) in files)
        {
            KRTestServer.Put(ServerPath($"cdn/{pack}/{version}/files/{path}"), content);
        }
        long size = files.Values.Sum(c => (long)Encoding.UTF8.GetByteCount(c));
        return new JsonObject
        {
            ["version"] = version,
            ["indexFile"] = $"{pack}/{version}/index.json",
            ["indexFileMd5"] = Md5(index),
            ["baseUrl"] = $"{pack}/{version}",
            ["folder"] = "files",
            ["size"] = size,
            ["unCompressSize"] = size,
        };
    }

    private string IndexJson(Dictionary<string, string> files)
    {
        var resource = new JsonArray();
        foreach (var (path, content) in files)
        {
            resource.Add(new JsonObject { ["dest"] = path, ["size"] = Encoding.UTF8.GetByteCount(content), ["md5"] = Md5(content) });
        }
        var index = new JsonObject { ["resource"] = resource };
        if (TagPrefixes.Count > 0)
        {
            var tagGroups = new JsonObject();
            foreach (var (tag, prefixes) in TagPrefixes)
            {
                tagGroups[tag] = new JsonObject { ["prefixes"] = new JsonArray(prefixes.Select(p => (JsonNode)p).ToArray()) };
            }
            index["tagGroups"] = tagGroups;
        }
        return index.ToJsonString();
    }

    /// <summary>
    /// Lays out a finished install of the bundle in dir: its files and exe, the install record
    /// (launcherDownloadConfig.json), the pack version file and LocalGameResources.json.
    /// </summary>
    public void Install(string dir, string bundleName = "default")
    {
        var bundle = Bundles[bundleName];
        Directory.CreateDirectory(dir);
        foreach (var (path, content) in bundle.Files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path))!);
            File.WriteAllText(Path.Combine(dir, path), content);
        }
        File.WriteAllText(Path.Combine(dir, ExeName), "exe");

        var installed = KRInstalledConfig.Get(Path.Combine(dir, KRResourceConfig.LAUNCHER_DOWNLOAD_CONFIG)) ?? new KRInstalledConfig { AppId = ResId };
        var entry = installed.GetOrCreateBundle(bundleName);
        entry.Version = bundle.Version;
        entry.ResourcePacks = [bundle.Pack];
        KRInstalledConfig.Save(installed, Path.Combine(dir, KRResourceConfig.LAUNCHER_DOWNLOAD_CONFIG));

        Directory.CreateDirectory(Path.Combine(dir, KRResourceConfig.PACK_VERSION_DIR));
        File.WriteAllText(Path.Combine(dir, KRResourceConfig.PACK_VERSION_DIR, bundle.Pack + ".json"),
            new JsonObject { ["packName"] = bundle.Pack, ["version"] = bundle.Version }.ToJsonString());

        var recordPath = Path.Combine(dir, KRResourceConfig.LOCAL_INDEX_FILE_NAME);
        var record = KRGameResourceRecord.Get(recordPath) ?? new KRGameResourceRecord();
        record.UpdateResource(bundle.Files.Select(f => new KRFileInfo { Path = f.Key, Size = Encoding.UTF8.GetByteCount(f.Value), Md5 = Md5(f.Value) }).ToList());
        KRGameResourceRecord.Save(record, recordPath);
    }

    /// <summary>
    /// A module as KRWebViewController gets it, after a check for update (which loads the server
    /// config and the update info that repair and the pre-launch check work from).
    /// </summary>
    public KRResUpdateModule CheckedModule(KRResUpdateModuleManager manager, string bundleName = "default")
    {
        KRTestLauncher.EnsureInit();
        var module = manager.CreateResUpdateModule(GameId, bundleName);
        CheckUpdate(module);
        manager.SetResUpdateModule(GameId, bundleName, module);
        return module;
    }

    /// <summary>
    /// The state a check for update gives (KRResState).
    /// </summary>
    public static int CheckUpdate(KRResUpdateModule module)
    {
        var result = Wait<KRCheckUpdateResult>(done => module.CheckUpdate(r => done(r)));
        Assert.True(result.Succ, result.ErrorMessage);
        return result.StateInfo!.State;
    }

    /// <summary>
    /// Runs an asynchronous call and waits for the value it hands to its callback.
    /// </summary>
    public static T Wait<T>(Action<Action<T>> start, int seconds = 30)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        start(value => tcs.TrySetResult(value));
        Assert.True(tcs.Task.Wait(TimeSpan.FromSeconds(seconds)), "no callback in time");
        return tcs.Task.Result;
    }
}
