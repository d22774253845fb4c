/*
 * Finds a game's bundle by exact, case-sensitive name and returns a new copy of its launch
 * arguments, so callers may change the list without touching the configuration.
 */
using System.Collections.Generic;
using System.Linq;
using KRUtils;

namespace MineVan.KRConfig {
    /// <summary>
    /// 积木包启动额外参数解析器：根据
    /// launcherGameConfig.bundles[*].launchArgs 汇总出该游戏本次启动需要内联的启动参数。
    /// </summary>
    public static class KRBundleLaunchArgsResolver {
        public static List<string> Resolve(string gameId, string bundleName) {
            if (string.IsNullOrEmpty(gameId) || string.IsNullOrEmpty(bundleName)) {
                return new List<string>();
            }
            var gameConfig = MineVanConfig.Get().GetGameConfig(gameId);
            var bundle = gameConfig?.Bundles?.FirstOrDefault(b => b.Name == bundleName);
            var args = bundle?.LaunchArgs;
            // Empty ids, an unknown game or bundle, or absent arguments all give an empty list.
            if (args == null) {
                return new List<string>();
            }
            return new List<string>(args);
        }
    }
}
