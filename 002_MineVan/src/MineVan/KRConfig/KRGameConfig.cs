using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace MineVan.KRConfig {

    /// <summary>
    /// 积木包 (bundle) 静态配置.
    /// </summary>
    public class KRGameBundleConfig {
        /// <summary>
        /// 积木包名 (如 "default", "mieliao").
        /// </summary>
        [JsonPropertyName("name")]
        public required string Name { get; init; }

        /// <summary>
        /// 多语言显示名, 键为语言代码 (如 "zh-Hans"、"en"), 值为对应语言的名称.
        /// </summary>
        [JsonPropertyName("displayName")]
        public required Dictionary<string, string> DisplayName { get; init; }

        /// <summary>
        /// 积木包的目录名.
        /// </summary>
        [JsonPropertyName("bundleDirName")]
        public required string BundleDirName { get; init; }

        /// <summary>
        /// 积木包启动时追加的额外启动参数（可为空）.
        /// 例如: ["-config=Config.mielconf", "-scriptpath=data-mieliao"].
        /// </summary>
        [JsonPropertyName("launchArgs")]
        public List<string>? LaunchArgs { get; init; }

        /// <summary>
        /// 允许该积木包跨边界定位 / 提升的来源积木包名列表 (可为空或空列表).
        /// 例如: ["default"].
        /// </summary>
        [JsonPropertyName("locateAcceptBundles")]
        public List<string>? LocateAcceptBundles { get; init; }
    }

    /// <summary>
    /// 遗留资源迁移配置。
    /// </summary>
    public class KRLegacyResourceMigrationConfig {

        /// <summary>
        /// 遗留资源绑定的积木包名。
        /// </summary>
        [JsonPropertyName("bundleName")]
        public string BundleName { get; init; } = "";

        /// <summary>
        /// 遗留资源包路径列表。
        /// </summary>
        [JsonPropertyName("resourcePacks")]
        public List<string>? ResourcePacks { get; init; }
    }

    /// <summary>
    /// Static configuration of one game, read from JSON. Required members must be present in the
    /// JSON, or deserialization fails.
    /// </summary>
    public class KRGameConfig {
        /// <summary>
        /// GameId.
        /// </summary>
        [JsonPropertyName("gameId")]
        public required string GameId { get; init; }

        /// <summary>
        /// PkgId.
        /// </summary>
        [JsonPropertyName("pkgId")]
        public required string PkgId { get; init; }

        /// <summary>
        /// ResId.
        /// </summary>
        [JsonPropertyName("resId")]
        public required string ResId { get; init; }

        /// <summary>
        /// The AppKey.
        /// </summary>
        [JsonPropertyName("appKey")]
        public string AppKey { get; init; } = string.Empty;

        /// <summary>
        /// The GameName.
        /// </summary>
        [JsonPropertyName("gameName")]
        public required Dictionary<string, string> GameName { get; init; }

        /// <summary>
        /// The GameIcon.
        /// </summary>
        [JsonPropertyName("gameIcon")]
        public string GameIcon { get; init; } = string.Empty;

        /// <summary>
        /// The GameIdentity.
        /// </summary>
        [JsonPropertyName("gameIdentity")]
        public required string GameIdentity { get; init; }

        /// <summary>
        /// The ServerCode.
        /// </summary>
        [JsonPropertyName("serverCode")]
        public string ServerCode { get; init; } = string.Empty;

        /// <summary>
        /// 游戏的目录名.
        /// </summary>
        [JsonPropertyName("gameDirName")]
        public required string GameDirName { get; init; }

        /// <summary>
        /// The GameExeName.
        /// </summary>
        [JsonPropertyName("gameExeName")]
        public required string GameExeName { get; init; }

        /// <summary>
        /// The EnableRoleComponent.
        /// </summary>
        [JsonPropertyName("enableRoleComponent")]
        public string EnableRoleComponent { get; init; } = "0";

        /// <summary>
        /// The GameScreenshotPath.
        /// </summary>
        [JsonPropertyName("gameScreenshotPath")]
        public string GameScreenshotPath { get; init; } = string.Empty;

        /// <summary>
        /// 默认启动的积木包名.
        /// </summary>
        [JsonPropertyName("defaultBundleName")]
        public string DefaultBundleName { get; init; } = string.Empty;

        /// <summary>
        /// The ClearThirdParty.
        /// </summary>
        [JsonPropertyName("clearThirdParty")]
        public string ClearThirdParty { get; init; } = string.Empty;

        /// <summary>
        /// The GameLogPath.
        /// </summary>
        [JsonPropertyName("gameLogPath")]
        public required string GameLogPath { get; init; }

        /// <summary>
        /// The DefaultFingerPrints.
        /// </summary>
        [JsonPropertyName("defaultFingerPrints")]
        public required List<string> DefaultFingerPrints { get; init; }

        /// <summary>
        /// 配置的CDN地址.
        /// </summary>
        [JsonPropertyName("configUrl")]
        public required string ConfigUrl { get; init; }

        /// <summary>
        /// 配置的备份CDN地址.
        /// </summary>
        [JsonPropertyName("backUpConfigUrl")]
        public required string BackUpConfigUrl { get; init; }

        /// <summary>
        /// The GameProfilePath.
        /// </summary>
        [JsonPropertyName("gameProfilePath")]
        public string GameProfilePath { get; init; } = string.Empty;

        /// <summary>
        /// The PackageStatePath.
        /// </summary>
        [JsonPropertyName("packageStatePath")]
        public string PackageStatePath { get; init; } = string.Empty;

        /// <summary>
        /// The ServerGameTitle.
        /// </summary>
        [JsonPropertyName("serverGameTitle")]
        public string ServerGameTitle { get; init; } = string.Empty;

        /// <summary>
        /// 关键文件相对路径列表.
        /// </summary>
        [JsonPropertyName("keyFileCheckList")]
        public required List<string> KeyFileCheckList { get; init; }

        /// <summary>
        /// 游戏重启是否启用.
        /// </summary>
        [JsonPropertyName("enableGameRestarting")]
        public required string EnableGameRestarting { get; init; }

        /// <summary>
        /// The GameRestartingLockFilePath.
        /// </summary>
        [JsonPropertyName("gameRestartingLockFilePath")]
        public required string GameRestartingLockFilePath { get; init; }

        /// <summary>
        /// 积木包的静态定义列表, 详见 KRGameBundleConfig.
        /// </summary>
        [JsonPropertyName("bundles")]
        public List<KRGameBundleConfig>? Bundles { get; init; }

        /// <summary>
        /// 遗留资源迁移配置，非积木包游戏默认为空.
        /// </summary>
        [JsonPropertyName("legacyResourceMigration")]
        public KRLegacyResourceMigrationConfig? LegacyResourceMigration { get; init; }

        /// <summary>
        /// 积木包推荐优先级，形式为Bundle名字列表.
        /// 例如: ["default", "mieliao", "client2"]
        /// </summary>
        [JsonPropertyName("bundleRecommendPriority")]
        public List<string>? BundleRecommendPriority { get; init; }

        /// <summary>
        /// ServerOrder
        /// </summary>
        [JsonPropertyName("serverOrder")]
        public int ServerOrder { get; init; }

        /// <summary>
        /// 获取游戏名称，按照languageCode传入的语言优先使用；若为空返回空字符串；若查询无效返回任意一个.
        /// </summary>
        /// <param name="languageCode">An optional language code used to retrieve the localized game name.</param>
        /// <returns>A string representing the game name.</returns>
        public string GetGameName(string languageCode) {
            // The guard is kept because JSON can still set the dictionary to an explicit null.
            if (GameName == null) {
                return string.Empty;
            }

            // 精确匹配
            if (!string.IsNullOrEmpty(languageCode) && GameName.TryGetValue(languageCode, out var gameName)) {
                return gameName;
            }

            // Fallback: the first value in enumeration order. Dictionary gives no promise about
            // that order, so which language comes back is not defined.
            foreach (var i in GameName.Values) {
                return i;
            }
            return string.Empty;
        }

        /// <summary>
        /// 按积木包名查找其静态配置 (大小写不敏感).
        /// </summary>
        /// <param name="bundleName">积木包名, 如 "default", "mieliao".</param>
        /// <returns>对应的 KRGameBundleConfig, 不存在时返回 null.</returns>
        public KRGameBundleConfig? GetBundleConfig(string bundleName) {
            // Whitespace names and a game with no bundles both give null instead of throwing.
            if (string.IsNullOrWhiteSpace(bundleName) || Bundles == null) {
                return null;
            }
            // The match ignores case, and the result carries the configured spelling of Name.
            return Bundles.FirstOrDefault(bundle => string.Equals(bundle.Name, bundleName, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 获取当前积木包允许跨边界定位 / 提升的积木包名列表.
        /// </summary>
        /// <param name="bundleName">当前积木包名.</param>
        /// <returns>当前积木包及其 locateAcceptBundles 中已配置积木包名；空配置时只返回当前积木包名.</returns>
        public IReadOnlyList<string> GetLocateAcceptedBundleNames(string bundleName) {
            // The result always starts with the current bundle, even when it is not configured.
            // Blank input gives an empty list.
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(bundleName)) {
                return result;
            }

            var bundleConfig = GetBundleConfig(bundleName);
            // When the bundle is known, the configured spelling is used; otherwise the input is
            // only trimmed. Example: " Mieliao " with a bundle named "mieliao" gives "mieliao".
            var currentBundleName = bundleConfig?.Name ?? bundleName.Trim();
            result.Add(currentBundleName);

            // With no locateAcceptBundles, only the bundle itself may be located from.
            if (bundleConfig?.LocateAcceptBundles == null) {
                return result;
            }

            // Entries that are null, blank or unknown are skipped, and duplicates are dropped
            // ignoring case, so the list only names bundles that exist.
            foreach (var configuredBundleName in bundleConfig.LocateAcceptBundles) {
                var normalizedBundleName = configuredBundleName?.Trim() ?? string.Empty;
                var configuredBundle = GetBundleConfig(normalizedBundleName);
                if (configuredBundle != null && !result.Contains(configuredBundle.Name, System.StringComparer.OrdinalIgnoreCase)) {
                    result.Add(configuredBundle.Name);
                }
            }
            return result;
        }

        /// <summary>
        /// 判断 sourceBundleName 是否属于 currentBundleName 允许的跨 Bundle 定位范围.
        /// </summary>
        /// <param name="currentBundleName">当前启动使用的积木包名.</param>
        /// <param name="sourceBundleName">候选来源积木包名，如 default.</param>
        /// <returns>允许时返回 true；否则返回 false.</returns>
        public bool CanLocateFromBundle(string currentBundleName, string sourceBundleName) {
            // Both names are compared ignoring case after trimming. Example: current "mieliao"
            // accepting ["default"] with source " DEFAULT " gives true.
            return !string.IsNullOrWhiteSpace(sourceBundleName) && GetLocateAcceptedBundleNames(currentBundleName).Contains(sourceBundleName.Trim(), System.StringComparer.OrdinalIgnoreCase);
        }
    }
}
