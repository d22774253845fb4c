/*
 * Holds the launcher's process-wide paths and identity, built once by Init and read elsewhere
 * through Get. Init derives the paths from the running executable's location, from assembly
 * metadata keys naming the updater, patcher and jumper executables, and from a launcher root
 * directory that must exist. Get throws until Init has succeeded. A second Init call is ignored,
 * so the first root directory passed stays in effect. A missing assembly version or metadata key
 * makes Init throw and leaves the instance unset.
 */
using System;
using System.IO;
using System.Reflection;
using KRSharedUtils;
using KRUtils;

namespace MineVan.KRConfig {
    /// <summary>
    /// 启动器的启动信息。
    /// </summary>
    public class MineVanAppInfo {

        /// <summary>
        /// Set once by a successful Init and never cleared afterwards.
        /// </summary>
        private static MineVanAppInfo? s_instance;

        /// <summary>
        /// 启动器版本
        /// </summary>
        public required string Version { get; init; }

        /// <summary>
        /// 启动器工作目录
        /// </summary>
        public string WorkingDirectoryPath {
            // Read on each access rather than stored, so it reflects later changes to the
            // process's current directory; a failure to read it yields an empty string.
            get {
                try {
                    return Environment.CurrentDirectory;
                } catch (Exception) {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// 启动器信息创建时刻.
        /// </summary>
        public DateTimeOffset StartTime { get; } = DateTimeOffset.Now;

        /// <summary>
        /// 当前启动器进程的pid.
        /// </summary>
        public int ProcessId { get; } = Environment.ProcessId;

        /// <summary>
        /// 启动器 exe 路径
        /// </summary>
        public required string ExePath { get; init; }

        /// <summary>
        /// 启动器 exe 父目录
        /// </summary>
        public required string ExeDirPath { get; init; }

        /// <summary>
        /// 启动器 exe 更新器路径
        /// </summary>
        public required string UpdaterExePath { get; init; }

        /// <summary>
        /// hpatchz
        /// </summary>
        public required string HPatchZExePath { get; init; }

        /// <summary>
        /// 启动器 exe Assets 目录路径
        /// </summary>
        public required string ExeAssetsDirPath { get; init; }

        /// <summary>
        /// 启动器根目录
        /// </summary>
        public required string LauncherRootDirPath { get; init; }

        /// <summary>
        /// 启动器跳转器 exe 路径（由目录拼接计算）
        /// </summary>
        public required string LauncherJumperExePath { get; init; }

        /// <summary>
        /// 启动器游戏缓存根目录 kr_game_cache
        /// </summary>
        public required string LauncherGameCacheDirPath { get; init; }

        /// <summary>
        /// 返回单个游戏资源缓存目录 kr_game_cache/&lt;gameId&gt;.
        /// </summary>
        public string GetGameCacheDirPath(string gameId) {
            // For a launcher root R, gameId "g1" resolves to R/kr_game_cache/g1 after
            // normalization.
            return PathUtils.Normalize(PathUtils.Combine(LauncherGameCacheDirPath, gameId));
        }

        /// <summary>
        /// 启动器 WebViewRuntime 目录 KRWebViewRuntime
        /// </summary>
        public required string LauncherWebViewRuntimePath { get; init; }

        /// <summary>
        /// fonts
        /// </summary>
        public required string FontFilePath { get; init; }

        /// <summary>
        /// Private so instances come only from Init, with every required path filled in.
        /// </summary>
        private MineVanAppInfo() {
        }

        /// <summary>
        /// 获取启动器信息.
        /// </summary>
        public static MineVanAppInfo Get() {
            // Init must have run first; otherwise this throws KR_APP_INFO_NOT_INIT rather than
            // returning null.
            if (s_instance == null) {
                throw new KRException.MineVanInvalidException(MineVanError.KR_APP_INFO_NOT_INIT, "MineVanAppInfo has not been initialized.");
            }
            return s_instance;
        }

        /// <summary>
        /// init instance
        /// </summary>
        public static void Init(string launcherRootDir) {
            if (s_instance != null) {
                return;
            }

            // The assembly version becomes Version, which KRCrashSightConfig folds into its
            // crash-report version string; a missing version aborts Init.
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            if (string.IsNullOrWhiteSpace(version)) {
                throw new KRException.MineVanInvalidException(MineVanError.KR_APP_INFO_ASSEMBLY_VERSION_EMPTY, "Assembly version is not set.");
            }
            // ProcessPath can be null; then exePath and exeDirPath become empty and the later
            // paths are combined from that empty directory.
            var exePath = Environment.ProcessPath ?? string.Empty;
            var exeDirPath = PathUtils.GetParentDir(exePath) ?? string.Empty;
            var exeAssetsDirPath = PathUtils.Normalize(PathUtils.Combine(exeDirPath, "Assets"));
            // NullableConvert throws the given exception when the metadata key is absent, so a
            // build without UpdaterAssemblyName fails here; ".exe" is appended after Combine, to
            // the final path.
            var updaterExePath = PathUtils.Normalize(PathUtils.Combine(exeDirPath, NullableConvert(
                GetExeMetadata("UpdaterAssemblyName"),
                    new KRException.MineVanInvalidException(MineVanError.KR_APP_INFO_ASSEMBLY_METADATA_INVALID, "Meta property UpdaterAssemblyName is invalid.")
                )) + ".exe");
            var hPatchZExePath = PathUtils.Normalize(PathUtils.Combine(exeDirPath, NullableConvert(
                GetExeMetadata("HPatchZAssemblyName"),
                    new KRException.MineVanInvalidException(MineVanError.KR_APP_INFO_ASSEMBLY_METADATA_INVALID, "Meta property HPatchZAssemblyName is invalid.")
                )) + ".exe");

            // With no root given, the root is the exe directory's parent, e.g. an exe at
            // R/bin/launcher.exe gives root R; the root is stored without Normalize, unlike the
            // other paths.
            if (string.IsNullOrEmpty(launcherRootDir)) {
                launcherRootDir = PathUtils.GetParentDir(exeDirPath);
            }
            // Checked only after the updater and patcher paths, so a missing metadata key for
            // either is reported before an invalid root.
            if (!Directory.Exists(launcherRootDir)) {
                throw new KRException.MineVanInvalidException(MineVanError.KR_APP_INFO_LAUNCHER_ROOT_DIR_INVALID, "Launcher root dir is not exist: " + launcherRootDir);
            }

            var launcherGameCacheDirPath = PathUtils.Normalize(PathUtils.Combine(launcherRootDir, "kr_game_cache"));
            // Unlike the updater and patcher, the jumper executable sits under the launcher root,
            // not beside the launcher exe.
            var launcherJumperExePath = PathUtils.Normalize(PathUtils.Combine(launcherRootDir, NullableConvert(
                GetExeMetadata("JumperAssemblyName"),
                    new KRException.MineVanInvalidException(MineVanError.KR_APP_INFO_ASSEMBLY_METADATA_INVALID, "Meta property JumperAssemblyName is invalid.")
                )) + ".exe");
            // WebView Runtime 位于 exe 同级的 "KRWebViewRuntime" 目录
            var launcherWebViewRuntimePath = PathUtils.Normalize(PathUtils.Combine(exeDirPath, "KRWebViewRuntime"));

            s_instance = new MineVanAppInfo {
                Version = version,
                ExePath = exePath,
                ExeDirPath = exeDirPath,
                UpdaterExePath = updaterExePath,
                HPatchZExePath = hPatchZExePath,
                ExeAssetsDirPath = exeAssetsDirPath,
                LauncherRootDirPath = launcherRootDir,
                LauncherJumperExePath = launcherJumperExePath,
                LauncherGameCacheDirPath = launcherGameCacheDirPath,
                LauncherWebViewRuntimePath = launcherWebViewRuntimePath,
                FontFilePath = PathUtils.Normalize(PathUtils.Combine(exeDirPath, "Fonts"))
            };
        }

        /// <summary>
        /// Safe read the "Metadata" data.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>Null if Not exist.</returns>
        public static string? GetExeMetadata(string key) {
            // Null, empty or whitespace keys throw ArgumentException; an unknown key returns null,
            // and the first attribute whose key matches case-sensitively wins.
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            var data = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>();
            foreach (var meta in data) {
                if (meta.Key == key) {
                    return meta.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// 赋值，为空则抛异常.
        /// </summary>
        static T NullableConvert<T>(T? input, Exception nullException) {
            // Returns the input unchanged when present; the caller builds the exception
            // beforehand, so it is created even when not thrown.
            if (input == null) {
                throw nullException;
            }

            return input;
        }

    }
}
