/*
 * Records, at game launch, the game, bundle and resource-pack versions involved, for attaching to
 * tracking events. KRTrackGameContextFactory builds a KRTrackGameContext from one of two sources.
 * The first is the update info's per-pack versions. The second, a fallback, is the server config's
 * pack list for the bundle plus versions read locally. Game fields come from the launcher config.
 * KRTrackVersionResolver reduces the pack list to one aggregated version: the highest target
 * version wins, then the highest local version, then the pack name.
 */
using MineVan.KRConfig;
using MineVan.KRSelfUpdate;
using KRLogModule;
using KRResources;
using System.Collections.Generic;
using System.Linq;

namespace MineVan.KRTrack;

/// <summary>
/// 单个资源包在游戏启动瞬间的快照
/// </summary>
public sealed class KRTrackResourcePackVersion
{
    /// <summary>
    /// Required, because the final tie-break compares it.
    /// </summary>
    public required string PackName { get; init; }
    public string Version { get; init; } = "";
    public string TargetVersion { get; init; } = "";
}

/// <summary>
/// 对多资源包场景聚合出的游戏主版本语义
/// </summary>
public sealed class KRTrackAggregatedVersion
{
    public string Version { get; init; } = "";
    public string TargetVersion { get; init; } = "";
    public string ResourcePackName { get; init; } = "";
}

/// <summary>
/// 聚合策略：选取 TargetVersion 最大项
/// 取目标版本最新者既兼容单资源包场景（数组退化为单项），也兼容多资源包场景（并列的主包 / 语音包等）。
/// 同时并列时取 PackName 字典序最小的那一项作为确定性兜底，保证不同启动环境下报表一致。
/// </summary>
public static class KRTrackVersionResolver
{
    /// <summary>
    /// A single linear pass keeps the best pack seen so far. For packs A (target 1.2, local 1.1)
    /// and B (target 1.3, local 1.0), B is chosen on target alone. An empty list gives all-empty
    /// strings.
    /// </summary>
    public static KRTrackAggregatedVersion Resolve(IReadOnlyList<KRTrackResourcePackVersion> resourcePacks)
    {
        if (resourcePacks.Count == 0)
        {
            return new KRTrackAggregatedVersion();
        }

        var selected = resourcePacks[0];
        for (var i = 1; i < resourcePacks.Count; i++)
        {
            var candidate = resourcePacks[i];
            // The strict > keeps the earlier pack only when Compare returns 0, which happens only
            // for names that are equal ignoring case.
            if (Compare(candidate, selected) > 0)
            {
                selected = candidate;
            }
        }

        return new KRTrackAggregatedVersion
        {
            Version = selected.Version,
            TargetVersion = selected.TargetVersion,
            ResourcePackName = selected.PackName
        };
    }

    /// <summary>
    /// 版本比较：先比 TargetVersion，再比 Version，最后按 PackName 字典序做确定性兜底。
    /// TargetVersion/Version 若格式异常触发 VersionUtils.Compare 异常，退化到字符串序比较。
    /// </summary>
    private static int Compare(KRTrackResourcePackVersion left, KRTrackResourcePackVersion right)
    {
        var targetCmp = SafeCompareVersion(left.TargetVersion, right.TargetVersion);
        if (targetCmp != 0)
        {
            return targetCmp;
        }

        var localCmp = SafeCompareVersion(left.Version, right.Version);
        if (localCmp != 0)
        {
            return localCmp;
        }

        // Negated so the alphabetically smaller name ranks higher. With equal versions, "main"
        // against "voice" gives a negative raw result, and the negation makes "main" win whatever
        // the list order.
        return -System.StringComparer.OrdinalIgnoreCase.Compare(left.PackName, right.PackName);
    }

    /// <summary>
    /// Only FormatException and OverflowException are caught here; any other exception from
    /// VersionUtils.Compare passes up through Resolve.
    /// </summary>
    private static int SafeCompareVersion(string left, string right)
    {
        try
        {
            return KRSharedUtils.VersionUtils.Compare(left, right);
        }
        catch (System.FormatException)
        {
            // A non-empty version outranks an empty one, e.g. "1.0" beats "".
            var leftHasValue = !string.IsNullOrEmpty(left);
            var rightHasValue = !string.IsNullOrEmpty(right);
            if (leftHasValue != rightHasValue)
            {
                return leftHasValue ? 1 : -1;
            }

            // Both empty or both non-empty: plain case-insensitive character order. So "1.10"
            // ranks below "1.9", because '1' sorts before '9'.
            return System.StringComparer.OrdinalIgnoreCase.Compare(left, right);
        }
        catch (System.OverflowException)
        {
            // Plain string order with no empty-value rule, though an empty string still sorts
            // first.
            return System.StringComparer.OrdinalIgnoreCase.Compare(left, right);
        }
    }
}

/// <summary>
/// 游戏启动时刻的埋点上下文快照
/// 主要字段：GameId/GameName/ResId：游戏级；BundleName：游戏 bundle 名；ResourcePacks/AggregatedVersion：游戏主版本；IsPackageTypeAware / ResDirPath / PackageStateRelativePath：用于在 GetData 阶段读取 launcher_package_type 与 game_package_type。
/// </summary>
public sealed class KRTrackGameContext
{
    public string GameId { get; init; } = "";
    public string GameName { get; init; } = "";
    public string ResId { get; init; } = "";
    public string BundleName { get; init; } = "";
    public IReadOnlyList<KRTrackResourcePackVersion> ResourcePacks { get; init; } = System.Array.Empty<KRTrackResourcePackVersion>();
    /// <summary>
    /// Recomputed on every read, so callers should read it once per use.
    /// </summary>
    public KRTrackAggregatedVersion AggregatedVersion => KRTrackVersionResolver.Resolve(ResourcePacks);

    /// <summary>
    /// 资源系统是否支持包类型，仅在此标志为 true 时附加 launcher_package_type / game_package_type。
    /// </summary>
    public bool IsPackageTypeAware { get; init; }

    /// <summary>
    /// 游戏资源目录绝对路径，供 launcher_package_type / game_package_type 读取。
    /// </summary>
    public string ResDirPath { get; init; } = "";

    /// <summary>
    /// 包状态文件相对游戏根目录的路径，沿用游戏配置的 PackageStatePath。
    /// </summary>
    public string PackageStateRelativePath { get; init; } = "";
}

/// <summary>
/// 工厂：把启动时刻的 KRResourceConfig / KRUpdateInfo 转换为埋点上下文
/// </summary>
public static class KRTrackGameContextFactory
{
    /// <summary>
    /// 由 KRUpdateInfo.PackUpdateInfos 构建。
    /// </summary>
    public static KRTrackGameContext FromUpdateInfo(KRResourceConfig resourceConfig, KRUpdateInfo updateInfo)
    {
        // Null PackUpdateInfos gives an empty pack list. The pack's LocalVersion becomes Version,
        // and its Version becomes TargetVersion.
        var packInfos = updateInfo.PackUpdateInfos?
            .Select(pack => new KRTrackResourcePackVersion
            {
                PackName = pack.PackName,
                Version = pack.LocalVersion,
                TargetVersion = pack.Version
            })
            .ToList() ?? new List<KRTrackResourcePackVersion>();

        return Create(resourceConfig, packInfos);
    }

    /// <summary>
    /// 不依赖 KRUpdateInfo 的兜底路径：从 KRResourceConfig 的服务端配置与本地包版本重建。
    /// </summary>
    public static KRTrackGameContext FromResourceConfig(KRResourceConfig resourceConfig)
    {
        var packInfos = new List<KRTrackResourcePackVersion>();

        var serverConfig = resourceConfig.KRGameServerConfig;
        // If the server config, its bundles, its packs or the bundle entry is missing, no packs
        // are added and a context is still returned.
        if (serverConfig?.Bundles != null &&
            serverConfig.ResourcePacks != null &&
            serverConfig.Bundles.TryGetValue(resourceConfig.BundleName, out var bundle))
        {
            foreach (var packName in bundle.ResourcePacks)
            {
                // A pack named by the bundle but missing from ResourcePacks is skipped.
                if (serverConfig.ResourcePacks.TryGetValue(packName, out var packConfig))
                {
                    packInfos.Add(new KRTrackResourcePackVersion
                    {
                        PackName = packName,
                        Version = resourceConfig.ReadPackVersion(packName),
                        TargetVersion = packConfig.Version
                    });
                }
            }
        }

        return Create(resourceConfig, packInfos);
    }

    private static KRTrackGameContext Create(
        KRResourceConfig resourceConfig,
        IReadOnlyList<KRTrackResourcePackVersion> resourcePacks)
    {
        // Without GameExtInfo the game id is empty, and GameName and PackageStateRelativePath then
        // fall back to "" if no config is found.
        var gameId = resourceConfig.GameExtInfo?.GameId ?? "";
        var gameConfig = KRConfig.MineVanConfig.Get().GetGameConfig(gameId);

        bool packageTypeAware;
        // Any exception counts as not package-type aware, so package-type fields are left out of
        // events.
        try
        {
            packageTypeAware = resourceConfig.IsPackageTypeAware();
        }
        catch
        {
            packageTypeAware = false;
        }

        return new KRTrackGameContext
        {
            GameId = gameId,
            GameName = gameConfig?.GameIdentity ?? "",
            ResId = resourceConfig.ResId,
            BundleName = resourceConfig.BundleName,
            ResourcePacks = resourcePacks,
            IsPackageTypeAware = packageTypeAware,
            ResDirPath = resourceConfig.ResDirPath,
            PackageStateRelativePath = gameConfig?.PackageStatePath ?? ""
        };
    }
}
