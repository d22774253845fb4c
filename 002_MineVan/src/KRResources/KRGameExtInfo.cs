/*
 * Builds the file paths and identifiers for one game, once, in the constructor. The two fixed JSON
 * file names go under the config/cache directory, and the executable name goes under the resource
 * directory. Every property has a public setter, so callers can overwrite any value after
 * construction.
 */
using System.IO;
using MineVan.KRConfig;

namespace KRResources;

/// <summary>
/// 游戏额外输出信息，如exe目录，exe路径，exe名，游戏Id等
/// </summary>
public class KRGameExtInfo
{
    public static readonly string RHI_SETTING = "RHI_setting.json";

    public static readonly string RHI_CACHE = "RHI_cache.json";

    public string RhiSettingPath { get; set; }

    public string RhiCachePath { get; set; }

    public string GameExePath { get; set; }

    public string GameExeName { get; set; }

    public string GameId { get; set; }

    public string ServerCode { get; set; }

    public KRGameExtInfo(string configCacheDirPath, string resDirPath, string gameExeName, string gameId,
        string serverCode = "")
    {
        GameExeName = gameExeName;
        RhiSettingPath = Path.Combine(configCacheDirPath, RHI_SETTING);
        RhiCachePath = Path.Combine(configCacheDirPath, RHI_CACHE);
        GameExePath = Path.Combine(resDirPath, gameExeName);
        GameId = gameId;
        // ServerCode is an empty string when the caller omits it.
        ServerCode = serverCode;
    }
}
