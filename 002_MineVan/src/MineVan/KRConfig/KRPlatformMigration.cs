/*
 * Runs an incremental migration of an older launcher's data into the platform layout and records
 * its progress in a JSON marker file in the game cache directory. Execute loads the marker and
 * finds two sets of games: those not yet handled, and those that still need first CPS fields. For
 * unhandled games it tries to identify the upgrade source game through the registry or the install
 * directory name. It then copies cache and starter files without overwriting, migrates legacy
 * resources, and scans per-game registry entries for other old launchers to pull data from. Games
 * are keyed in the marker by their sub-key name, and games whose resources migrated feed the first
 * CPS catch-up. Most steps catch and log their own exceptions, so one failure does not stop the
 * rest.
 */
using MineVan.KRCps;
using MineVan.KRUserPreferenceSettings;
using KRLogModule;
using KRResources;
using KRSharedUtils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MineVan.KRConfig;

/// <summary>
/// 游戏盒子平台迁移工具。
/// 在启动器首次升级时执行一次，检测旧启动器游戏缓存并迁移 CPS 配置、用户偏好等数据。
/// 支持增量多游戏检测：跳过已处理游戏，仅处理新游戏。
/// </summary>
public static class KRPlatformMigration
{
    /// <summary>
    /// One logger shared by every static method in the class.
    /// </summary>
    private static readonly KRLogger s_logger = KRLog.Factory.CreateLogger("KRPlatformMigration");

    // ============================================================
    // 需复制的游戏缓存文件
    // ============================================================
    private static readonly string[] s_filesToCopy =
    [
        "RHI_setting.json",
        "RHI_cache.json",
        "Extend_command_cache.json",
        "Extend_command_preferences.json",
    ];

    /// <summary>
    /// The cached file goes to the identity-specific AppData folder, while the language file always
    /// goes to the default folder (see CopyStarterConfigFiles).
    /// </summary>
    private const string STARTER_CACHED_FILE = "kr_starter_cached.json";
    private const string STARTER_LANGUAGE_FILE = "kr_starter_language.json";

    /// <summary>
    /// Games whose GameIdentity equals GAME_IDENTITY_HARU (compared case-insensitively) use the
    /// haru AppData folder; every other game uses the default folder.
    /// </summary>
    private const string APPDATA_HARU_FOLDER = "KRInstall_haru";
    private const string APPDATA_DEFAULT_FOLDER = "MineVan";
    private const string GAME_IDENTITY_HARU = "haru";
    /// <summary>
    /// The marker lives directly in the game cache directory, and only a file with exactly this
    /// name is read as progress.
    /// </summary>
    private const string MARKER_FILE_NAME = "migration_v3.marker";
    /// <summary>
    /// Relative to the chosen registry root; each game has a sub-key named by BuildSubKeyName that
    /// may hold a SingleLauncherInstallPath value.
    /// </summary>
    private const string REGISTRY_MINEVAN_BASE = @"Software\gallara\MineVan";
    private const string DEFAULT_BUNDLE_NAME = "default";
    private const string DEFAULT_RESOURCE_PACK_NAME = "default";
    /// <summary>
    /// MatchType values set by DetectUpgradeSourceGame: a registry match with or without an install
    /// dir from the local preference, a match by leaf directory name, or no match.
    /// </summary>
    private const string MATCH_TYPE_REGISTRY_WITH_PREFERENCE = "registry_with_preference";
    private const string MATCH_TYPE_REGISTRY_ONLY = "registry_only";
    private const string MATCH_TYPE_INSTALL_DIR_NAME = "install_dir_name";
    private const string MATCH_TYPE_UNRESOLVED = "unresolved";

    /// <summary>
    /// Result of DetectUpgradeSourceGame; InstallDir is read before any matching, so it can be set
    /// even when Game is null.
    /// </summary>
    internal sealed class UpgradeSourceGameDetectionResult
    {
        public KRGameConfig? Game { get; init; }

        public string? InstallDir { get; init; }

        public string MatchType { get; init; } = MATCH_TYPE_UNRESOLVED;

        /// <summary>
        /// True exactly when some game was matched, whatever the MatchType.
        /// </summary>
        public bool IsResolved => Game != null;
    }

    /// <summary>
    /// Local mirror of the service's migration target; it defaults to bundle "default" with the
    /// single resource pack "default".
    /// </summary>
    internal sealed class LegacyResourceMigrationTarget
    {
        public string BundleName { get; init; } = DEFAULT_BUNDLE_NAME;

        public List<string> ResourcePacks { get; init; } = [DEFAULT_RESOURCE_PACK_NAME];
    }

    /// <summary>
    /// The same string serves as the registry sub-key name and as the marker key. For example,
    /// GameIdentity "haru", GameId "1001" and ResId "2002" give "haru_1001_default_2002".
    /// </summary>
    internal static string BuildSubKeyName(KRGameConfig game)
    {
        return $"{game.GameIdentity}_{game.GameId}_{DEFAULT_RESOURCE_PACK_NAME}_{game.ResId}";
    }

    /// <summary>
    /// Delegates the decision to KRLegacyResourceMigrationService and only copies its bundle name
    /// and pack list into the local type.
    /// </summary>
    internal static LegacyResourceMigrationTarget ResolveLegacyResourceMigrationTarget(KRGameConfig game)
    {
        KRLegacyResourceMigrationTarget migrationTarget = KRLegacyResourceMigrationService.ResolveTarget(game);
        return new LegacyResourceMigrationTarget
        {
            BundleName = migrationTarget.BundleName,
            ResourcePacks = migrationTarget.ResourcePacks,
        };
    }

    /// <summary>
    /// Needs both a non-empty installDirPath in kr_game_temp.bin and a game whose registry launcher
    /// path equals launcherRootDir after normalization, compared case-insensitively. The first such
    /// game in list order wins. The install dir is handed back as read, without normalization. Any
    /// exception gives null.
    /// </summary>
    internal static KRGameConfig? TryMatchGameFromLocalPreference(
        string gameCacheDir,
        List<KRGameConfig> games,
        string launcherRootDir,
        RegistryKey registryRoot,
        string registryBasePath,
        out string? matchedInstallDir)
    {
        // Set first so the out value is defined on every return path, including the early ones and
        // the catch.
        matchedInstallDir = null;
        try
        {
            string localPreferencePath = PathUtils.Normalize(PathUtils.Combine(gameCacheDir, "kr_game_temp.bin"), null);
            if (!File.Exists(localPreferencePath)) return null;

            var oldData = ReadUserPreferenceBin(localPreferencePath);
            if (oldData == null || !oldData.TryGetValue("installDirPath", out var installDirObj))
            {
                return null;
            }

            // Dictionary values come back as JsonElement; ToString yields the plain text for a
            // JSON string.
            string? detectedInstallDir = installDirObj?.ToString();
            if (string.IsNullOrEmpty(detectedInstallDir))
            {
                return null;
            }

            // Normalized once so each registry value is compared in the same form.
            string normalizedLauncherDir = PathUtils.Normalize(launcherRootDir, null);

            foreach (var game in games)
            {
                string subKeyName = BuildSubKeyName(game);
                string? regPath = ReadRegistryLauncherPath(subKeyName, registryRoot, registryBasePath);
                // Games with no sub-key or no launcher path value cannot match and are skipped.
                if (string.IsNullOrEmpty(regPath)) continue;
                if (string.Equals(PathUtils.Normalize(regPath, null), normalizedLauncherDir, StringComparison.OrdinalIgnoreCase))
                {
                    s_logger.LogInformation("Pre-detection matched via registry: subKey '{SubKey}' -> GameId={GameId}", subKeyName, game.GameId);
                    matchedInstallDir = detectedInstallDir;
                    return game;
                }
            }

            s_logger.LogInformation("Pre-detection: no registry SingleLauncherInstallPath matched current launcher dir '{Dir}'", normalizedLauncherDir);
            return null;
        }
        catch (Exception ex)
        {
            s_logger.LogWarning("TryMatchGameFromLocalPreference failed: {Message}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The registry match is tried before the directory-name match, and the install dir is attached
    /// to every result. Example: a registry match with a null install dir gives registry_only, and
    /// one with a non-null install dir gives registry_with_preference.
    /// </summary>
    internal static UpgradeSourceGameDetectionResult DetectUpgradeSourceGame(
        string gameCacheDir,
        List<KRGameConfig> games,
        string launcherRootDir,
        RegistryKey registryRoot,
        string registryBasePath)
    {
        // Null when kr_game_temp.bin is missing, cannot be decoded, or has no non-empty
        // installDirPath.
        var installDir = ReadInstallDirFromLocalPreference(gameCacheDir);

        var matchedGameByRegistry = MatchGameByRegistry(games, launcherRootDir, registryRoot, registryBasePath);
        if (matchedGameByRegistry != null)
        {
            return new UpgradeSourceGameDetectionResult
            {
                Game = matchedGameByRegistry,
                InstallDir = installDir,
                MatchType = string.IsNullOrEmpty(installDir) ? MATCH_TYPE_REGISTRY_ONLY : MATCH_TYPE_REGISTRY_WITH_PREFERENCE,
            };
        }

        // Reached only when no registry match was found; a null install dir makes this return null
        // as well.
        var matchedGameByInstallDir = MatchGameByInstallDirName(games, installDir);
        if (matchedGameByInstallDir != null)
        {
            return new UpgradeSourceGameDetectionResult
            {
                Game = matchedGameByInstallDir,
                InstallDir = installDir,
                MatchType = MATCH_TYPE_INSTALL_DIR_NAME,
            };
        }

        // Game is left null, so IsResolved is false, but the install dir is still passed back to
        // the caller.
        return new UpgradeSourceGameDetectionResult
        {
            InstallDir = installDir,
            MatchType = MATCH_TYPE_UNRESOLVED,
        };
    }

    // ============================================================
    // 主入口
    // ============================================================
    public static void Execute(MineVanAppInfo launcherAppInfo, MineVanConfig launcherConfig, MigrationOptions? options = null)
    {
        // An exception that escapes to the outer catch skips both SaveMarker calls, so the stored
        // marker is unchanged and the same pending work repeats on the next launch.
        try
        {
            // Each MigrationOptions field overrides one source. With null options the values come
            // from the app info, HKCU, REGISTRY_MINEVAN_BASE and the roaming AppData folder.
            string gameCacheDir = options?.GameCacheDirPath ?? launcherAppInfo.LauncherGameCacheDirPath;
            string launcherRootDirPath = options?.LauncherRootDirPath ?? launcherAppInfo.LauncherRootDirPath;
            RegistryKey registryRoot = options?.RegistryRoot ?? Registry.CurrentUser;
            string registryBasePath = options?.RegistryBasePath ?? REGISTRY_MINEVAN_BASE;
            string appDataRoot = options?.AppDataRootDirPath ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // 0. 标记文件检查
            string markerPath = PathUtils.Normalize(PathUtils.Combine(gameCacheDir,MARKER_FILE_NAME), null);

            // 1. 加载可下载游戏配置表 & 多游戏遍历
            var games = launcherConfig.GameConfigArray;

            // 2. 加载 marker
            MigrationMarker marker = LoadMarkerOrNew(markerPath);
            // A game is pending when its sub-key name is not in HandledGameKeys. First CPS
            // candidates must also be in MigratedGames, be absent from FirstCpsHandledGameKeys,
            // and have the CPS config switch on.
            var pendingGames = GetPendingGames(marker, games);
            var pendingFirstCpsGames = GetPendingFirstCpsGames(marker, games, launcherConfig);

            // 3. 检查是否需要执行任何操作（迁移或补充首次CPS信息）
            if (pendingGames.Count == 0 && pendingFirstCpsGames.Count == 0)
            {
                // Returns before anything is written, so a fully handled marker is never
                // rewritten.
                s_logger.LogInformation("All configured games already handled, skip migration and first CPS");
                return;
            }

            // 标记：是否需要更新 marker（如果只有首次 CPS 信息补充，初始为 true）
            bool markerDirty = pendingGames.Count == 0;

            // 3. 处理常规配置的游戏迁移（检测启动器迁移和字段补充）
            if (pendingGames.Count > 0)
            {
                // Local cache evidence exists if any of the four cache files sits directly in the
                // game cache root.
                bool hasLocalUserPreference = s_filesToCopy.Any(fileName =>
                    File.Exists(PathUtils.Normalize(PathUtils.Combine(gameCacheDir, fileName), null)));
                // Only pending games are searched, so a game handled on an earlier launch cannot
                // be chosen as the upgrade source again.
                var upgradeSourceDetection = DetectUpgradeSourceGame(gameCacheDir, pendingGames, launcherRootDirPath, registryRoot, registryBasePath);
                // The upgrade path needs local evidence: either cache files or an install dir.
                // With neither, branch A is skipped even if the registry matches.
                var shouldRunUpgradeMigration = hasLocalUserPreference || !string.IsNullOrEmpty(upgradeSourceDetection.InstallDir);

                // A) 升级迁移检查
                if (upgradeSourceDetection.IsResolved && shouldRunUpgradeMigration)
                {
                    // Non-null here because IsResolved was checked in the condition above.
                    var resolvedGame = upgradeSourceDetection.Game!;

                    // Filled only when empty, so the first recorded source type and source game
                    // survive later runs.
                    if (string.IsNullOrEmpty(marker.SourceType))
                    {
                        marker.SourceType = "upgrade";
                    }

                    if (string.IsNullOrEmpty(marker.SourceGameId))
                    {
                        marker.SourceGameId = resolvedGame.GameId;
                    }

                    s_logger.LogInformation(
                        "Upgrade source matched: GameId={GameId}, MatchType={MatchType}",
                        resolvedGame.GameId,
                        upgradeSourceDetection.MatchType);

                    // 升级迁移本地缓存（RHI json、命令json和偏好）
                    CopyGameCacheFiles(gameCacheDir, gameCacheDir, resolvedGame.GameId);

                    // 升级迁移启动配置 (Starter 配置，端口和语言)
                    string starterAppId = upgradeSourceDetection.MatchType == MATCH_TYPE_REGISTRY_ONLY
                        ? launcherConfig.AppId
                        : resolvedGame.ResId;
                    // The C{appId} folder name uses the launcher's AppId when the match was
                    // registry_only, and the game's ResId otherwise.
                    CopyStarterConfigFiles(resolvedGame, appDataRoot, starterAppId);

                    // InstallDir can be null here, for example after a registry_only match
                    // triggered by cache files; MigrateLegacyGameResources then falls back to the
                    // stored installDirPath preference. Only a true result adds the game to
                    // MigratedGames, which is what makes it eligible for the first CPS fill.
                    if (MigrateLegacyGameResources(resolvedGame, upgradeSourceDetection.InstallDir!))
                    {
                        AddMigratedGame(marker, resolvedGame.GameId);
                    }
                    else
                    {
                        s_logger.LogWarning("Legacy resource migration failed for {GameId}, marker will still be saved to keep upgrade migration one-shot", resolvedGame.GameId);
                    }

                    // Marked handled whether or not resources migrated, so branch A runs at most
                    // once per game.
                    MarkGameHandled(marker, resolvedGame);
                }
                else if (shouldRunUpgradeMigration)
                {
                    // Evidence exists but no game matched: the source type is recorded and nothing
                    // is copied, and every pending game still goes through the discovery loop
                    // below.
                    if (string.IsNullOrEmpty(marker.SourceType))
                    {
                        marker.SourceType = "upgrade";
                    }

                    s_logger.LogWarning(
                        "Upgrade source unresolved for current launcher dir '{Dir}', skip local cache migration",
                        PathUtils.Normalize(launcherRootDirPath, null));
                }

                // B) Fresh run 发现
                foreach (var game in pendingGames)
                {
                    // Skips the game resolved in branch A and any game marked earlier in this
                    // loop.
                    if (IsGameHandled(marker, game)) continue;

                    try
                    {
                        // No registry value, or a path that no longer exists, means there is
                        // nothing to pull; marking the game handled means later launches do not
                        // check it again.
                        string? oldLauncherPath = ReadRegistryLauncherPath(BuildSubKeyName(game), registryRoot, registryBasePath);
                        if (string.IsNullOrEmpty(oldLauncherPath) || !Directory.Exists(oldLauncherPath))
                        {
                            MarkGameHandled(marker, game);
                            continue;
                        }

                        // 跳过自身（迁移前的 launcherRootDir）
                        if (string.Equals(
                            PathUtils.Normalize(oldLauncherPath, null),
                            PathUtils.Normalize(launcherRootDirPath, null),
                            StringComparison.OrdinalIgnoreCase))
                        {
                            // The registry points at this launcher itself, whose cache is already
                            // the target, so there is nothing to copy.
                            MarkGameHandled(marker, game);
                            continue;
                        }

                        // An old launcher keeps its cache in kr_game_cache under its root; a
                        // missing folder ends the attempt for this game.
                        string oldGameCacheDir = PathUtils.Normalize(PathUtils.Combine(oldLauncherPath, "kr_game_cache"), null);
                        if (!Directory.Exists(oldGameCacheDir))
                        {
                            MarkGameHandled(marker, game);
                            continue;
                        }

                        s_logger.LogInformation("Scenario B: discovered old launcher for {GameId} at {Path}", game.GameId, oldLauncherPath);
                        // Keyed by GameId; a later discovery of the same GameId replaces the
                        // stored path.
                        marker.DiscoveredGames[game.GameId] = oldLauncherPath;

                        // 迁移旧缓存过来（不覆盖已有文件，如 first_* 字段）
                        CopyGameCacheFiles(oldGameCacheDir, gameCacheDir, game.GameId);

                        // 迁移 userPreference.plist
                        if (MigrateUserPreference(oldGameCacheDir, game))
                        {
                            // MigrateUserPreference also returns true when the old launcher has no
                            // preference file or no install dir, so such a game is still counted
                            // as migrated.
                            AddMigratedGame(marker, game.GameId);
                        }

                        // Successful discoveries are marked too, so the old launcher's data is
                        // copied only once.
                        MarkGameHandled(marker, game);
                    }
                    catch (Exception ex)
                    {
                        // Only the message is logged; the next line marks the game handled anyway.
                        s_logger.LogWarning("Failed to discover/migrate game {GameId}: {Message}", game.GameId, ex.Message);
                        // 即使失败也标记已处理，避免反复尝试
                        MarkGameHandled(marker, game);
                    }
                }

                // Kept from the first run that set it; "O" is the round-trip ISO 8601 format,
                // which includes the offset.
                if (string.IsNullOrEmpty(marker.MigratedAt))
                {
                    marker.MigratedAt = DateTimeOffset.Now.ToString("O");
                }
                // Set to fresh_discover only when neither branch A nor the unresolved-source
                // branch recorded a type.
                if (string.IsNullOrEmpty(marker.SourceType))
                {
                    marker.SourceType = "fresh_discover";
                }

                // 迁移启动自启注册表键：将旧的游戏相关 Run 键删除，写入平台统一 Run 键
                MigrateAutoStartRegistry(games, launcherConfig.LauncherAutoStartRegName, launcherAppInfo.LauncherJumperExePath, options?.AutoStartRunKey);

                // 保存常规处理的 marker
                markerDirty = SaveMarker(markerPath, marker, gameCacheDir);
                // A failed save leaves markerDirty false, so the first CPS fill is skipped rather
                // than run against progress that is not on disk.
                if (!markerDirty)
                {
                    s_logger.LogWarning("Skip first CPS fill because migration marker was not saved");
                }
            }
            else
            {
                // Only first CPS work is pending; markerDirty was already true, so step 4 runs.
                s_logger.LogInformation("Migration already handled, run pending first CPS catch-up only");
            }

            // 4. 补充首次 CPS 信息：处理尚未处理的游戏
            if (markerDirty)
            {
                // 重新获取最新的 pending 列表（包含了刚迁移或发现的游戏）
                pendingFirstCpsGames = GetPendingFirstCpsGames(marker, games, launcherConfig);
                // The list was recomputed just above, so it includes games added to MigratedGames
                // during this run. The marker is saved again only if at least one new key was
                // recorded.
                if (FillFirstCpsFieldsForPendingGames(marker, pendingFirstCpsGames))
                {
                    // 保存更新后的 handled keys
                    if (!SaveMarker(markerPath, marker, gameCacheDir))
                    {
                        // Only logged; on the next launch the same games are found pending and the
                        // fill is retried.
                        s_logger.LogWarning("Failed to save first CPS handled game keys");
                    }
                }
            }

            // 5. 迁移逻辑已执行，失败也会写标记避免每次启动重试
            s_logger.LogInformation("Migration completed, migratedGames={Games}", string.Join(",", marker.MigratedGames));
        }
        catch (Exception ex)
        {
            // Catch-all for the whole run; it keeps migration from breaking launcher start-up.
            s_logger.LogWarning("Migration failed (will retry next launch): {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Calls the helper once for the whole list, then checks each game's CPS JSON on disk and
    /// records only games whose three fields are all present. Returns true if any new key was
    /// added; an empty list returns false without calling the helper.
    /// </summary>
    private static bool FillFirstCpsFieldsForPendingGames(MigrationMarker marker, List<KRGameConfig> games)
    {
        if (games.Count == 0) return false;

        KRFirstCpsHelper.FillFirstCpsFieldsIfNeeded(games);

        bool changed = false;
        foreach (var game in games)
        {
            if (HasCompleteFirstCpsFields(game.GameId))
            {
                changed |= MarkFirstCpsHandled(marker, game);
            }
            else
            {
                s_logger.LogWarning("First CPS fields are still incomplete for {GameId}, will retry later", game.GameId);
            }
        }

        return changed;
    }

    // ============================================================
    // 检查点判断
    // ============================================================
    private static MigrationMarker LoadMarkerOrNew(string markerPath)
    {
        try
        {
            // A missing, unparsable or null marker, or one with Version below 1, yields a fresh
            // marker, and every configured game becomes pending again.
            if (!File.Exists(markerPath)) return new MigrationMarker();
            string json = File.ReadAllText(markerPath);
            var marker = JsonUtils.Deserialize<MigrationMarker>(json);
            if (marker == null || marker.Version < 1) return new MigrationMarker();
            // The stored JSON may lack some collections; filling them lets later code enumerate
            // and add without null checks.
            EnsureMarkerCollections(marker);
            return marker;
        }
        catch
        {
            return new MigrationMarker();
        }
    }

    /// <summary>
    /// Null-coalescing assignment keeps any existing list and only replaces null ones.
    /// </summary>
    private static void EnsureMarkerCollections(MigrationMarker marker)
    {
        marker.MigratedGames ??= [];
        marker.DiscoveredGames ??= [];
        marker.HandledGameKeys ??= [];
        marker.FirstCpsHandledGameKeys ??= [];
    }

    /// <summary>
    /// 获取尚未处理的游戏列表（增量处理）。
    /// </summary>
    private static List<KRGameConfig> GetPendingGames(MigrationMarker marker, List<KRGameConfig> games)
    {
        EnsureMarkerCollections(marker);
        // Case-insensitive, the same comparison MarkGameHandled uses when adding keys.
        var handled = new HashSet<string>(marker.HandledGameKeys, StringComparer.OrdinalIgnoreCase);
        return [.. games.Where(game => !handled.Contains(BuildSubKeyName(game)))];
    }

    /// <summary>
    /// 获取需要补充首次CPS信息的游戏列表（满足条件且未处理的游戏）。
    /// </summary>
    private static List<KRGameConfig> GetPendingFirstCpsGames(MigrationMarker marker, List<KRGameConfig> games, MineVanConfig launcherConfig)
    {
        EnsureMarkerCollections(marker);

        // 只有开启了上报配置才需要补充 first_* 字段
        if (launcherConfig.EnableSourceCpsConfig != "1")
        {
            return [];
        }

        // MigratedGames holds GameIds, while FirstCpsHandledGameKeys holds sub-key names; each set
        // is matched against the matching form.
        var migratedGameIds = new HashSet<string>(marker.MigratedGames, StringComparer.OrdinalIgnoreCase);
        var firstCpsHandled = new HashSet<string>(marker.FirstCpsHandledGameKeys, StringComparer.OrdinalIgnoreCase);

        return [.. games
            .Where(game => migratedGameIds.Contains(game.GameId))
            .Where(game => !firstCpsHandled.Contains(BuildSubKeyName(game)))];
    }

    private static bool IsGameHandled(MigrationMarker marker, KRGameConfig game)
    {
        EnsureMarkerCollections(marker);
        var gameKey = BuildSubKeyName(game);
        // A linear, case-insensitive scan of the stored keys.
        return marker.HandledGameKeys.Any(key => string.Equals(key, gameKey, StringComparison.OrdinalIgnoreCase));
    }

    private static void MarkGameHandled(MigrationMarker marker, KRGameConfig game)
    {
        EnsureMarkerCollections(marker);
        var gameKey = BuildSubKeyName(game);
        // Adds the key only once, ignoring case, so repeated marking keeps the list free of
        // duplicates.
        if (!marker.HandledGameKeys.Any(key => string.Equals(key, gameKey, StringComparison.OrdinalIgnoreCase)))
        {
            marker.HandledGameKeys.Add(gameKey);
        }
    }

    /// <summary>
    /// Returns true only when the key was newly added; FillFirstCpsFieldsForPendingGames uses this
    /// to decide whether to save.
    /// </summary>
    private static bool MarkFirstCpsHandled(MigrationMarker marker, KRGameConfig game)
    {
        EnsureMarkerCollections(marker);
        var gameKey = BuildSubKeyName(game);
        if (marker.FirstCpsHandledGameKeys.Any(key => string.Equals(key, gameKey, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        marker.FirstCpsHandledGameKeys.Add(gameKey);
        return true;
    }

    private static void AddMigratedGame(MigrationMarker marker, string gameId)
    {
        EnsureMarkerCollections(marker);
        // Deduplicated by GameId, ignoring case.
        if (!marker.MigratedGames.Any(id => string.Equals(id, gameId, StringComparison.OrdinalIgnoreCase)))
        {
            marker.MigratedGames.Add(gameId);
        }
    }

    /// <summary>
    /// 验证游戏是否已配置首次CPS信息。
    /// 当前CPS资源保存在AppData，而不是游戏图标目录。
    /// </summary>
    private static bool HasCompleteFirstCpsFields(string gameId)
    {
        try
        {
            // Resolved under the real AppData folder, not options.AppDataRootDirPath. Any read or
            // parse failure is logged and counts as incomplete.
            string cpsJsonPath = GetAppDataGameFilePath(gameId, "kr_cps_pkgid.json");
            if (!File.Exists(cpsJsonPath)) return false;

            // A root that is not a JSON object, such as an array, a literal or the literal null,
            // counts as incomplete.
            if (JsonNode.Parse(File.ReadAllText(cpsJsonPath)) is not JsonObject root)
            {
                return false;
            }

            return HasStringField(root, "first_game_id")
                && HasStringField(root, "first_pkg_id")
                && HasStringField(root, "first_ad_number");
        }
        catch (Exception ex)
        {
            s_logger.LogWarning("Failed to verify first CPS fields for {GameId}: {Message}", gameId, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// GetValue&lt;string&gt; throws for non-string values such as numbers, and the catch turns
    /// that into false. An explicit JSON null gives a null node and also false, but an empty string
    /// counts as present.
    /// </summary>
    private static bool HasStringField(JsonObject root, string fieldName)
    {
        try
        {
            return root.TryGetPropertyValue(fieldName, out JsonNode? fieldNode)
                && fieldNode?.GetValue<string>() != null;
        }
        catch
        {
            return false;
        }
    }

    private static string GetAppDataGameFilePath(string gameId, string fileName)
    {
        // Example: gameId "1001" with file "x.json" gives AppData\KR_1001\x.json.
        string appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return PathUtils.Normalize(PathUtils.Combine(appDataDir, $"KR_{gameId}", fileName), null);
    }

    // ============================================================
    // 单目录多基地发现方法
    // ============================================================

    /// <summary>
    /// 从旧启动器的 kr_game_cache/kr_game_temp.bin 中读取 installDirPath。
    /// </summary>
    private static string? ReadInstallDirFromLocalPreference(string gameCacheDir)
    {
        // Same decoding as TryMatchGameFromLocalPreference, but here the returned path is
        // normalized.
        string localPreferencePath = PathUtils.Normalize(PathUtils.Combine(gameCacheDir, "kr_game_temp.bin"), null);
        if (!File.Exists(localPreferencePath)) return null;

        var oldData = ReadUserPreferenceBin(localPreferencePath);
        if (oldData == null || !oldData.TryGetValue("installDirPath", out var installDirObj))
        {
            return null;
        }

        // Dictionary values are JsonElement; ToString gives the plain text for a JSON string, and
        // an empty value is treated as absent.
        string? installDirPath = installDirObj?.ToString();
        if (string.IsNullOrEmpty(installDirPath))
        {
            return null;
        }

        return PathUtils.Normalize(installDirPath, null);
    }

    /// <summary>
    /// 通过注册表 SingleLauncherInstallPath 匹配游戏（主方案）。
    /// 遍历所有游戏的注册表子键，匹配当前启动器根目录。
    /// </summary>
    private static KRGameConfig? MatchGameByRegistry(
        List<KRGameConfig> games,
        string launcherRootDirPath,
        RegistryKey registryRoot,
        string registryBasePath)
    {
        // Returns the first game in list order whose registry path equals the launcher root. A
        // failure on one game is logged and the loop moves on to the next.
        string normalizedLauncherDir = PathUtils.Normalize(launcherRootDirPath, null);

        foreach (var game in games)
        {
            try
            {
                string subKeyName = BuildSubKeyName(game);
                string? registryValue = ReadRegistryLauncherPath(subKeyName, registryRoot, registryBasePath);

                if (string.IsNullOrEmpty(registryValue)) continue;

                string normalizedRegistryValue = PathUtils.Normalize(registryValue, null);

                if (string.Equals(normalizedRegistryValue, normalizedLauncherDir, StringComparison.OrdinalIgnoreCase))
                {
                    return game;
                }
            }
            catch (Exception ex)
            {
                s_logger.LogWarning("Registry lookup failed for {GameId}: {Message}", game.GameId, ex.Message);
            }
        }

        return null;
    }

    /// <summary>
    /// 通过安装目录最后一级目录名匹配 GamesBasic.json 的 game_dir_name。
    /// 仅依赖 installDirPath 字符串末级文件夹名，不访问文件系统。
    /// </summary>
    private static KRGameConfig? MatchGameByInstallDirName(List<KRGameConfig> games, string? installDir)
    {
        // Only the last path segment is compared. Exactly one match returns that game; no match or
        // several matches (the latter logged) return null.
        string? installDirName = GetLeafDirName(installDir);
        if (string.IsNullOrEmpty(installDirName)) return null;

        var matchedGames = games
            .Where(game => string.Equals(game.GameDirName, installDirName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (matchedGames.Count == 1)
        {
            s_logger.LogInformation(
                "Upgrade source matched via installDirPath directory name: GameId={GameId}, DirName={DirName}",
                matchedGames[0].GameId,
                installDirName);
            return matchedGames[0];
        }

        if (matchedGames.Count > 1)
        {
            s_logger.LogWarning(
                "InstallDirPath directory name '{DirName}' matched multiple games: {GameIds}",
                installDirName,
                string.Join(",", matchedGames.Select(game => game.GameId)));
        }

        return null;
    }

    private static string? GetLeafDirName(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;

        var normalized = PathUtils.Normalize(path, null);
        // Without trimming, Path.GetFileName of a path ending in a separator returns an empty
        // string. For example, "D:\Games\Foo\" becomes "D:\Games\Foo" and then "Foo".
        var trimmed = normalized.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return Path.GetFileName(trimmed);
    }

    /// <summary>
    /// 判定"主游戏"：通过注册表 SingleLauncherInstallPath 匹配。
    /// 遍历所有游戏的注册表子键，匹配当前启动器根目录。
    /// </summary>
    private static string? DetectPrimaryGame(
        string launcherRootDirPath,
        List<KRGameConfig> games,
        RegistryKey registryRoot,
        string registryBasePath)
    {
        // Same rule as MatchGameByRegistry, but returns only the GameId, or null.
        return MatchGameByRegistry(games, launcherRootDirPath, registryRoot, registryBasePath)?.GameId;
    }

    /// <summary>
    /// 读取注册表中 SingleLauncherInstallPath 值。
    /// </summary>
    private static string? ReadRegistryLauncherPath(string subKeyName, RegistryKey registryRoot, string registryBasePath)
    {
        try
        {
            // OpenSubKey opens the key read-only and returns null when the key is missing; the "as
            // string" cast gives null for non-string values such as DWORDs.
            string subKeyPath = registryBasePath + @"\" + subKeyName;
            using var key = registryRoot.OpenSubKey(subKeyPath);
            return key?.GetValue("SingleLauncherInstallPath") as string;
        }
        catch (Exception ex)
        {
            // Access or other registry errors are logged and treated as "no launcher path".
            s_logger.LogWarning("ReadRegistryLauncherPath failed for {SubKey}: {Message}", subKeyName, ex.Message);
            return null;
        }
    }

    // ============================================================
    // 文件迁移方法 — kr_game_cache/{GameId}/
    // ============================================================

    private static void CopyGameCacheFiles(string sourceDir, string targetRootDir, string gameId)
    {
        // The target is {targetRootDir}\{gameId}. In branch A the source and target root are the
        // same directory, so root-level files are copied into the per-game subfolder and the
        // originals stay in place.
        string targetGameCacheDir = PathUtils.Normalize(PathUtils.Combine(targetRootDir,gameId), null);
        FileUtils.EnsureDir(targetGameCacheDir);

        foreach (var fileName in s_filesToCopy)
        {
            string sourceFile = PathUtils.Normalize(PathUtils.Combine(sourceDir,fileName), null);
            string targetFile = PathUtils.Normalize(PathUtils.Combine(targetGameCacheDir,fileName), null);

            // Missing source files are skipped silently; there is no error for them.
            if (!File.Exists(sourceFile)) continue;
            {
                // 核心：启动器缓存目录只补缺，不覆盖已存在的（如 RHI_cache.json 中的 first_* 标记）
                if (!File.Exists(targetFile))
                {
                    try
                    {
                        // File.Copy without the overwrite flag throws if the target exists; the
                        // catch logs that, or any other I/O failure, and moves on to the next
                        // file.
                        File.Copy(sourceFile, targetFile);
                        s_logger.LogInformation("Copied {FileName} -> {GameId}", fileName, gameId);
                    }
                    catch (Exception ex)
                    {
                        s_logger.LogWarning("Failed to copy {FileName} for {GameId}: {Message}",
                            fileName, gameId, ex.Message);
                    }
                }
            }
        }
    }

    // ============================================================
    // AppData 游戏缓存路径复制（启动引导程序的所有AppData缓存都应该复制一份）
    // ============================================================

    /// <summary>
    /// 将旧启动器的引导程序缓存文件复制到新托盘的引导程序缓存目录。
    /// 源文件位于：AppData\{APPDATA_HARU_FOLDER or APPDATA_DEFAULT_FOLDER}\{GameId}\C{appId}\
    /// 目标文件位于：AppData\{APPDATA_HARU_FOLDER or APPDATA_DEFAULT_FOLDER}\C{appId}\ 与 AppData\{APPDATA_DEFAULT_FOLDER}\C{appId}\
    /// 与 KR_ 游戏缓存复制时机一致：迁移时直接用旧启动器的 appId 拼出路径
    /// </summary>
    private static void CopyStarterConfigFiles(KRGameConfig game, string appDataRoot, string appId)
    {
        try
        {
            // Example: appId "2002" gives the folder name "C2002".
            string appIdCacheFolder = $"C{appId}";

            // The folder is chosen by GameIdentity, ignoring case.
            string sourceFolder = string.Equals(game.GameIdentity, GAME_IDENTITY_HARU, StringComparison.OrdinalIgnoreCase)
                ? APPDATA_HARU_FOLDER
                : APPDATA_DEFAULT_FOLDER;

            // Example: identity haru, GameId "1001", appId "2002" gives source
            // AppData\KRInstall_haru\1001\C2002, cached-file target AppData\KRInstall_haru\C2002
            // and language target AppData\MineVan\C2002. For other identities both targets fall
            // under MineVan.
            string sourceAppIdDir_NEW = PathUtils.Normalize(PathUtils.Combine(PathUtils.Combine(appDataRoot, sourceFolder, game.GameId), appIdCacheFolder), null);
            string targetAppIdDir_NEW = PathUtils.Normalize(PathUtils.Combine(appDataRoot, sourceFolder, appIdCacheFolder), null);
            string targetAppIdDir_OLD = PathUtils.Normalize(PathUtils.Combine(appDataRoot, APPDATA_DEFAULT_FOLDER, appIdCacheFolder), null);

            // Both files come from the same source folder but go to different targets, and each
            // copy is skipped on its own if its target already exists.
            CopyStarterFile(sourceAppIdDir_NEW, targetAppIdDir_NEW, STARTER_CACHED_FILE, game.GameId);
            CopyStarterFile(sourceAppIdDir_NEW, targetAppIdDir_OLD, STARTER_LANGUAGE_FILE, game.GameId);
        }
        catch (Exception ex)
        {
            s_logger.LogWarning("CopyStarterConfigFiles failed for {GameId}: {Message}", game.GameId, ex.Message);
        }
    }

    /// <summary>
    /// 复制单个starter配置文件，仅当源文件存在且目标文件不存在时才复制（绝对不覆盖已有文件）。
    /// </summary>
    private static void CopyStarterFile(string sourceDir, string targetDir, string fileName, string gameId)
    {
        string sourcePath = PathUtils.Normalize(PathUtils.Combine(sourceDir,fileName), null);
        string targetPath = PathUtils.Normalize(PathUtils.Combine(targetDir,fileName), null);

        // A missing source file returns quietly, with no log entry.
        if (!File.Exists(sourcePath)) return;

        // 绝对不覆盖已存在的启动引导程序缓存文件
        if (File.Exists(targetPath)) return;

        try
        {
            // The target folder is created only when a copy will actually be attempted.
            FileUtils.EnsureDir(targetDir);
            File.Copy(sourcePath, targetPath);
            s_logger.LogInformation("Copied starter {FileName} from {GameId} dir -> platform path", fileName, gameId);
        }
        catch (Exception ex)
        {
            s_logger.LogWarning("Failed to copy starter {FileName} for {GameId}: {Message}", fileName, gameId, ex.Message);
        }
    }

    // ============================================================
    //  userPreference.plist 迁移
    // ============================================================
    
    private static bool MigrateUserPreference(string oldGameCacheDir, KRGameConfig game)
    {
        // Returns true when there is nothing to migrate, such as no file, an undecodable file or
        // no install dir. It returns false only when legacy resource migration fails or an
        // exception escapes.
        try
        {
            string localPreferencePath = PathUtils.Normalize(PathUtils.Combine(oldGameCacheDir, "kr_game_temp.bin"), null);
            if (!File.Exists(localPreferencePath)) return true;

            var oldData = ReadUserPreferenceBin(localPreferencePath);
            if (oldData == null) return true;

            // installDirPath 迁移到 resources 数组
            if (oldData.TryGetValue("installDirPath", out var installDirObj))
            {
                string? installDirPath = installDirObj?.ToString();
                if (!string.IsNullOrEmpty(installDirPath))
                {
                    // currentVersion is optional; when absent, null is passed and the service
                    // decides how to handle it.
                    string? legacyVersion = oldData.TryGetValue("currentVersion", out var currentVersionObj)
                        ? currentVersionObj?.ToString()
                        : null;
                    return MigrateLegacyGameResources(game, installDirPath, legacyVersion);
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            s_logger.LogWarning("MigrateUserPreference failed for {GameId}: {Message}", game.GameId, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Resolves the target bundle first, then falls back to the stored installDirPath preference
    /// when none is given, and returns true when no install dir is known at all. A failed directory
    /// migration returns false.
    /// </summary>
    private static bool MigrateLegacyGameResources(
        KRGameConfig game,
        string? explicitInstallDir = null,
        string? explicitLegacyVersion = null)
    {
        LegacyResourceMigrationTarget migrationTarget = ResolveLegacyResourceMigrationTarget(game);
        string? installDirPath = explicitInstallDir;

        if (string.IsNullOrEmpty(installDirPath))
        {
            installDirPath = KRUserPreference.Instance.ReadUserPreference("installDirPath");
        }

        if (string.IsNullOrEmpty(installDirPath)) return true;

        var migrationResult = KRLegacyResourceMigrationService.MigrateDirectory(
            game,
            installDirPath,
            explicitLegacyVersion);
        if (!migrationResult.Success)
        {
            return false;
        }

        // Success also requires a resources entry for this ResId and bundle, either existing or
        // newly added, with a non-empty install path.
        return !string.IsNullOrEmpty(UpsertInstallDirResource(
            game.ResId,
            migrationTarget.BundleName,
            installDirPath));
    }

    /// <summary>
    /// Insert-only upsert into the "resources" preference list, matching on ResId plus bundle and
    /// treating an empty BundleName as "default". Example: a stored entry {ResId "2002", BundleName
    /// ""} matches bundleName "default", so its path is returned and nothing is written.
    /// </summary>
    private static string? UpsertInstallDirResource(
        string resId,
        string bundleName,
        string? explicitInstallDir = null)
    {
        try
        {
            var pref = KRUserPreference.Instance;

            string? resourcesJson = pref.ReadUserPreference("resources");
            List<KRResUserCache>? resources = null;

            if (!string.IsNullOrEmpty(resourcesJson))
            {
                // The "as" cast turns any result that is not a list into null, which the next line
                // replaces with an empty list.
                resources = JsonUtils.SafeDeserialize<List<KRResUserCache>>(resourcesJson) as List<KRResUserCache>;
            }

            // Starting from an empty list means a missing or unreadable stored value is replaced
            // by this one-entry list when the result is written back.
            resources ??= [];

            var existing = resources.FirstOrDefault(r =>
                r.ResId == resId
                && (string.IsNullOrEmpty(r.BundleName) ? DEFAULT_BUNDLE_NAME : r.BundleName) == bundleName);

            if (existing != null)
            {
                // An existing entry wins even if its path differs from the install dir found now,
                // so reruns never add a duplicate.
                return existing.InstallDirPath;
            }

            string? installDirPath = explicitInstallDir;
            if (string.IsNullOrEmpty(installDirPath))
            {
                installDirPath = pref.ReadUserPreference("installDirPath");
            }

            if (string.IsNullOrEmpty(installDirPath))
            {
                return null;
            }

            resources.Add(new KRResUserCache(resId, installDirPath, bundleName));
            // The whole list is serialized and written back under the same preference key.
            pref.UpdateUserPreference("resources", JsonUtils.SafeSerialize(resources));
            
            s_logger.LogInformation("Migrated installDirPath to resources array for resId={ResId}, bundleName={BundleName}", resId, bundleName);
            return installDirPath;
        }
        catch (Exception ex)
        {
            s_logger.LogWarning("MigrateInstallDirToResources failed for resId={ResId}: {Message}", resId, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Shorthand for the default bundle; the resulting path is discarded.
    /// </summary>
    private static void MigrateInstallDirToResources(string resId, string? explicitInstallDir = null)
    {
        UpsertInstallDirResource(resId, DEFAULT_BUNDLE_NAME, explicitInstallDir);
    }

    /// <summary>
    /// Reads Base64 text, XORs every byte with the fixed value 99, and parses the UTF-8 result as a
    /// JSON object. Any failure (I/O, bad Base64, bad JSON) is logged and returns null.
    /// </summary>
    private static Dictionary<string, object>? ReadUserPreferenceBin(string binPath)
    {
        try
        {
            string base64 = File.ReadAllText(binPath);
            // An empty file returns null before any decoding.
            if (string.IsNullOrEmpty(base64)) return null;

            byte[] encrypted = Convert.FromBase64String(base64);
            byte[] decrypted = new byte[encrypted.Length];
            for (int i = 0; i < encrypted.Length; i++)
            {
                decrypted[i] = (byte)(encrypted[i] ^ 99);
            }

            string json = Encoding.UTF8.GetString(decrypted);
            // Values come back as JsonElement; a JSON null literal yields a null dictionary, which
            // callers treat like a missing file.
            return JsonSerializer.Deserialize<Dictionary<string, object>>(json);
        }
        catch (Exception ex)
        {
            s_logger.LogWarning("ReadUserPreferenceBin failed: {Message}", ex.Message);
            return null;
        }
    }

    // ============================================================
    // 自启注册表迁移 — 将旧游戏Run键替换为平台注册表键
    // ============================================================
    
    internal static void MigrateAutoStartRegistry(
        List<KRGameConfig> games,
        string platformRegName,
        string launcherJumperExePath,
        RegistryKey? runKey = null)
    {
        // A caller-supplied runKey is used as-is and not disposed here; otherwise the HKCU Run key
        // is opened writable, and a failed open returns early.
        try
        {
            RegistryKey? openedRunKey = null;
            RegistryKey? effectiveRunKey = runKey;
            if (effectiveRunKey == null)
            {
                openedRunKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
                effectiveRunKey = openedRunKey;
            }

            if (effectiveRunKey == null)
            {
                s_logger.LogWarning("MigrateAutoStartRegistry: cannot open Run key");
                return;
            }

            // A using statement accepts null, so only a key opened in this method is disposed.
            using (openedRunKey)
            {
                bool migrated = false;

                // 删除所有游戏相关的旧 Run 键
                foreach (var game in games)
                {
                    // Old entries are named MineVan_{GameId}_{ResId}, for example
                    // MineVan_1001_2002; a name equal to the platform entry is skipped so it is
                    // not deleted.
                    var oldRegKey = "MineVan_" + game.GameId + "_" + game.ResId;
                    if (!string.Equals(oldRegKey, platformRegName, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // Only values that exist are deleted; a failure on one entry is logged
                            // and the loop continues with the next game.
                            if (effectiveRunKey.GetValue(oldRegKey) != null)
                            {
                                effectiveRunKey.DeleteValue(oldRegKey);
                                migrated = true;
                                s_logger.LogInformation("MigrateAutoStartRegistry: deleted old auto-start entry '{OldKey}'", oldRegKey);
                            }
                        }
                        catch (Exception ex)
                        {
                            s_logger.LogWarning("MigrateAutoStartRegistry: failed to delete old key '{OldKey}': {Message}", oldRegKey, ex.Message);
                        }
                    }
                }

                // 写入平台级统一注册表键
                if (migrated)
                {
                    try
                    {
                        // The platform entry is written only after at least one old entry was
                        // deleted. The exe path is quoted so a path with spaces is read as one
                        // command, and SetValue replaces any existing platform value.
                        string cmdValue = "\"" + launcherJumperExePath + "\"";
                        effectiveRunKey.SetValue(platformRegName, cmdValue);
                        s_logger.LogInformation("MigrateAutoStartRegistry: wrote platform auto-start '{Key}' -> '{Path}'",
                            platformRegName, cmdValue);
                    }
                    catch (Exception ex)
                    {
                        s_logger.LogWarning("MigrateAutoStartRegistry: failed to write platform key '{Key}': {Message}",
                            platformRegName, ex.Message);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            s_logger.LogWarning("MigrateAutoStartRegistry failed: {Message}", ex.Message);
        }
    }

    // ============================================================
    // Marker 文件操作
    // ============================================================

    private static bool SaveMarker(string markerPath, MigrationMarker marker, string gameCacheDir)
    {
        // Fills null collections before serializing, creates the cache directory that holds the
        // marker, and rewrites the whole file. It returns false on any failure, and Execute uses
        // that result to decide whether the first CPS fill may run.
        try
        {
            EnsureMarkerCollections(marker);
            FileUtils.EnsureDir(gameCacheDir);
            string json = JsonUtils.Serialize(marker);
            File.WriteAllText(markerPath, json);
            return true;
        }
        catch (Exception ex)
        {
            s_logger.LogWarning("SaveMarker failed: {Message}", ex.Message);
            return false;
        }
    }
}
