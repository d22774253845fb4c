using MineVanUpdater.SkinRes;

namespace MineVan.KRConfig
{
    /// <summary>
    /// 选择传给 updater 的 -skin 皮肤名。
    ///
    /// 优先级(只读不写):
    ///   活跃游戏 skin > 配置中的安装包皮肤 > "Platform"
    ///
    /// 校验走 KRResourceFactory.IsSupportedSkin。
    /// </summary>
    public static class KRUpdaterSkinResolver
    {
        /// <summary>兜底皮肤名</summary>
        public const string DefaultSkin = "Platform";

        /// <summary>返回 -skin 使用的皮肤名;都不可用时落到 DefaultSkin</summary>
        public static string Resolve()
        {
            // 1. 读本地持久化状态
            var uiState = KRPlatformUiState.Load();
            // Load returns null on any read failure, so the state and its scope are both
            // null-checked before lookup.
            if (uiState?.ActiveGameScope != null
                && uiState.ActiveGameScope.TryGetValue("gameIdentity", out var rawId))
            {
                // The stored value is an object from JSON; ToString turns it into the identity
                // text, or null when the value itself is null.
                var gameIdentity = rawId?.ToString();
                if (KRResourceFactory.IsSupportedSkin(gameIdentity))
                {
                    return gameIdentity!;
                }
            }

            // 2. ActiveGameScope 为空/非法 -> 读本地配置的安装包皮肤
            var installed = MineVanConfig.Get().InstallPackageSkin;
            if (KRResourceFactory.IsSupportedSkin(installed))
            {
                return installed!;
            }

            // 3. 全空/都被 IsSupportedSkin 拒 -> 默认
            return DefaultSkin;
        }
    }
}
