namespace MineVan.KRConfig {
    /// <summary>
    /// CrashSightConfig 类
    /// </summary>
    public class KRCrashSightConfig {

        /// <summary>
        /// CrashServerUrl
        /// </summary>
        public required string CrashServerUrl { get; init; }

        /// <summary>
        /// AppId
        /// </summary>
        public required string AppId { get; init; }

        /// <summary>
        /// Version
        /// </summary>
        public required string Version { get; init; }

        /// <summary>
        /// UserId
        /// </summary>
        public required string UserId { get; init; }

        /// <summary>
        /// EnableDebug
        /// </summary>
        public required bool EnableDebug { get; init; }

        /// <summary>
        /// Workspace
        /// </summary>
        public required string Workspace { get; init; }

        /// <summary>
        /// Private, so instances can only come from Get, which fills every required member.
        /// </summary>
        private KRCrashSightConfig() {
        }

        /// <summary>
        /// 获取实例
        /// </summary>
        public static KRCrashSightConfig Get(string exeIdentity) {
            // Throws if MineVanAppInfo.Init has not run yet, so crash reporting can only be set
            // up after the launcher paths are known.
            var appInfo = MineVanAppInfo.Get();
            var config = MineVanConfig.Get();
            var version = "MineVan_" + appInfo.Version + "_" + config.AppId;
            // The first disk serial number is used as the user id, so reports group by machine,
            // not by account.
            var deviceId = global::KRUtils.DeviceUtils.GetFirstDiskSerialNum();
            // Each exe identity gets its own subfolder under the shared workspace, so separate
            // processes keep their reports apart.
            var workspace = KRSharedUtils.PathUtils.Normalize(KRSharedUtils.PathUtils.Combine(config.LauncherCrashSightWorkSpacePath, exeIdentity));
            return new KRCrashSightConfig {
                CrashServerUrl = config.CrashSightServerUrl,
                AppId = config.CrashSightAppId,
                Version = version,
                UserId = deviceId,
                EnableDebug = false,
                Workspace = workspace
            };
        }
    }
}
