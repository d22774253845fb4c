using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace MineVan.Tests;

/// <summary>
/// The server side of one test game, served by KRTestServer under games/&lt;gameId&gt;/: its entry in
/// the launcher config, its game config (config.json, one "default" bundle of one "default" pack),
/// and per version an index file and the resource files it lists. The game installs to
/// &lt;launcher root&gt;/Game&lt;gameId&gt;.
/// </summary>
internal sealed class KRTestGameResources
{
    public const string ExeName = "Game.exe";

    public KRTestGameResources(string gameId)
    {
        GameId = gameId;
    }

    public string GameId { get; }

    public string ConfigPath => $"games/{GameId}/config.json";

    public string InstallDir => Path.Combine(KRTestLauncher.RootDir, "Game" + GameId);

    /// <summary>
    /// The game's entry in the launcher config: every required field, its config URLs on KRTestServer.
    /// </summary>
    public JsonObject LauncherEntry()
    {
        return new JsonObject
        {
            ["gameId"] = GameId,
            ["pkgId"] = "pkg" + GameId,
            ["resId"] = "res" + GameId,
            ["gameName"] = new JsonObject { ["en"] = "Game " + GameId },
            ["gameIdentity"] = "game" + GameId,
            ["gameDirName"] = "Game" + GameId,
            ["gameExeName"] = ExeName,
            ["gameLogPath"] = "",
            ["defaultFingerPrints"] = new JsonArray(),
            ["configUrl"] = KRTestServer.Url(ConfigPath),
            ["backUpConfigUrl"] = KRTestServer.Url(ConfigPath),
            ["keyFileCheckList"] = new JsonArray(),
            ["enableGameRestarting"] = "0",
            ["gameRestartingLockFilePath"] = "",
        };
    }

    /// <summary>
    /// Serves the files of a version with their index (deleteFiles as given) and returns the
    /// version's resource pack entry for the game config.
    /// </summary>
    public JsonObject Pack(string version, IReadOnlyDictionary<string, byte[]> files, params string[] deleteFiles)
    {
        string dir = $"games/{GameId}/{version}";
        var index = new JsonObject { ["resource"] = Entries(dir + "/res", files) };
        if (deleteFiles.Length > 0)
        {
            index["deleteFiles"] = new JsonArray(deleteFiles.Select(f => (JsonNode?)f).ToArray());
        }
        return PackNode(version, dir + "/index.json", index, dir, "res", files.Values.Sum(f => (long)f.Length));
    }

    /// <summary>
    /// Adds to a pack a zipConfig whose index lists one .krzip archive holding the given files.
    /// </summary>
    public JsonObject WithZip(JsonObject pack, IReadOnlyDictionary<string, byte[]> files)
    {
        string version = pack["version"]!.GetValue<string>();
        string dir = $"games/{GameId}/{version}";
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            foreach (var (path, data) in files)
            {
                using var entry = archive.CreateEntry(path).Open();
                entry.Write(data);
            }
        }
        var zipFiles = new Dictionary<string, byte[]> { ["update.krzip"] = zip.ToArray() };
        var index = new JsonObject
        {
            ["resource"] = Entries(dir + "/zip", zipFiles),
            ["zipInfos"] = new JsonArray(new JsonObject { ["dest"] = "update.krzip", ["entries"] = Entries(null, files) }),
        };
        pack["zipConfig"] = PackNode(version, dir + "/zip.json", index, dir, "zip", zip.Length);
        return pack;
    }

    /// <summary>
    /// Writes the game config: the main pack, and a predownload section when given.
    /// </summary>
    public void PutConfig(JsonObject pack, JsonObject? predownloadPack = null)
    {
        var config = Config(pack);
        // Downloads this small skip the CDN speed test, which would take 3 s per CDN.
        config["config"] = new JsonObject
        {
            ["experiment"] = new JsonObject { ["download"] = new JsonObject { ["cdnSelectSkipSize"] = "1" } },
        };
        if (predownloadPack != null)
        {
            config["predownload"] = Config(predownloadPack);
        }
        KRTestServer.Put(ConfigPath, config.ToJsonString());
    }

    public static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

    public static string Md5(byte[] data) => Convert.ToHexStringLower(MD5.HashData(data));

    private static JsonObject Config(JsonObject pack)
    {
        return new JsonObject
        {
            ["cdnList"] = new JsonArray(new JsonObject { ["url"] = KRTestServer.BaseUrl, ["K1"] = 1, ["K2"] = 1, ["P"] = 0 }),
            ["bundles"] = new JsonObject { ["default"] = new JsonObject { ["resourcePacks"] = new JsonArray("default") } },
            ["resourcePacks"] = new JsonObject { ["default"] = pack.DeepClone() },
        };
    }

    /// <summary>
    /// Index entries of the files; they are served under servedDir when it is given.
    /// </summary>
    private static JsonArray Entries(string? servedDir, IReadOnlyDictionary<string, byte[]> files)
    {
        var entries = new JsonArray();
        foreach (var (path, data) in files)
        {
            if (servedDir != null)
            {
                KRTestServer.Put($"{servedDir}/{path}", data);
            }
            entries.Add(new JsonObject { ["dest"] = path, ["size"] = data.Length, ["md5"] = Md5(data) });
        }
        return entries;
    }

    private static JsonObject PackNode(string version, string indexPath, JsonObject index, string baseUrl, string folder, long size)
    {
        byte[] indexBytes = Text(index.ToJsonString());
        KRTestServer.Put(indexPath, indexBytes);
        return new JsonObject
        {
            ["version"] = version,
            ["indexFile"] = indexPath,
            ["indexFileMd5"] = Md5(indexBytes),
            ["baseUrl"] = baseUrl,
            ["folder"] = folder,
            ["size"] = size,
            ["unCompressSize"] = size,
        };
    }
}
