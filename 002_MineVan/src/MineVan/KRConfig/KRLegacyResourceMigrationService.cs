/*
 * Moves an install that uses the old single-bundle resource layout into a per-bundle, per-pack
 * layout. MigrateDirectory first resolves a target bundle and pack list from the game config,
 * falling back to "default"/"default". It then reads a snapshot of the legacy version and state
 * and moves the legacy cache directories under the pack's folder. When a legacy version is known,
 * it writes pack version files and records the bundle in the installed config. Otherwise it drops
 * an installed bundle entry that has no version. The first step that returns false ends the run
 * with a failed result.
 */
using KRLogModule;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KRResources;
using KRSharedUtils;

namespace MineVan.KRConfig
{
    internal static class KRLegacyResourceMigrationService
    {
        private static readonly KRLogger Logger = KRLog.Factory.CreateLogger(nameof(KRLegacyResourceMigrationService));
        /// <summary>
        /// Fallback names used by DefaultTarget. The default bundle name also counts as existing
        /// even when game.Bundles does not list it.
        /// </summary>
        private const string DefaultBundleName = "default";
        private const string DefaultResourcePackName = "default";

        /// <summary>
        /// Normalizes the configured target by trimming the bundle name and dropping blank packs.
        /// Packs are also trimmed and de-duplicated case-insensitively, keeping the first spelling
        /// in order, so [" Main", "main", "", "hd"] becomes ["Main", "hd"]. Any invalid part
        /// replaces the whole target with the default instead of keeping the valid parts.
        /// </summary>
        internal static KRLegacyResourceMigrationTarget ResolveTarget(KRGameConfig game)
        {
            KRLegacyResourceMigrationConfig? configured = game.LegacyResourceMigration;
            if (configured == null)
                return DefaultTarget();

            // A null bundle name becomes "", which fails IsSafePathSegment and so leads to the
            // fallback.
            string bundleName = configured.BundleName?.Trim() ?? "";
            List<string> resourcePacks = configured.ResourcePacks?
                .Where(pack => !string.IsNullOrWhiteSpace(pack))
                .Select(pack => pack.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();

            // The "== true" comparison treats a null Bundles list as "not found" rather than
            // throwing.
            bool bundleExists = string.Equals(bundleName, DefaultBundleName, StringComparison.OrdinalIgnoreCase) ||
                game.Bundles?.Any(bundle => string.Equals(bundle.Name, bundleName, StringComparison.OrdinalIgnoreCase)) == true;
            bool isValid = IsSafePathSegment(bundleName)
                && resourcePacks.Count > 0
                && resourcePacks.All(IsSafePathSegment);

            if (!bundleExists || !isValid)
            {
                Logger.LogWarning(
                    "Invalid legacyResourceMigration for GameId={GameId}, BundleName={BundleName}, ResourcePacks={ResourcePacks}; fallback to default",
                    new object[]
                    {
                        game.GameId,
                        bundleName,
                        string.Join(",", resourcePacks)
                    });
                return DefaultTarget();
            }

            return new KRLegacyResourceMigrationTarget
            {
                BundleName = bundleName,
                ResourcePacks = resourcePacks
            };
        }

        /// <summary>
        /// Builds a new list on every call, so a caller that changes ResourcePacks does not affect
        /// later defaults.
        /// </summary>
        private static KRLegacyResourceMigrationTarget DefaultTarget() => new KRLegacyResourceMigrationTarget
        {
            BundleName = DefaultBundleName,
            ResourcePacks = new List<string> { DefaultResourcePackName }
        };

        /// <summary>
        /// Steps run in a fixed order. The snapshot is read before TryCommitInstalledConfig
        /// rewrites the same installed config file, so it sees the pre-migration values. The cache
        /// move runs before the installed config is touched.
        /// </summary>
        internal static KRLegacyResourceMigrationResult MigrateDirectory(
            KRGameConfig game,
            string installDir,
            string? explicitLegacyVersion = null)
        {
            KRLegacyResourceMigrationTarget target = ResolveTarget(game);
            // A missing or blank install directory has nothing to migrate, so this counts as
            // success and still reports the resolved target.
            if (string.IsNullOrWhiteSpace(installDir) || !Directory.Exists(installDir))
            {
                return new KRLegacyResourceMigrationResult
                {
                    Success = true,
                    BundleName = target.BundleName,
                    ResourcePacks = target.ResourcePacks
                };
            }

            if (!TryReadMigrationSnapshot(installDir, target, explicitLegacyVersion, out KRLegacyResourceMigrationSnapshot snapshot))
                return Failure(target, "read legacy migration snapshot failed");

            if (!MigrateDownloadCache(installDir, target))
                return Failure(target, "migrate download cache failed");

            // With a known legacy version the bundle is recorded as installed. Without one, only a
            // leftover versionless bundle entry is removed.
            if (!string.IsNullOrEmpty(snapshot.LegacyVersion))
            {
                if (!TryWriteMissingPackVersions(installDir, target.ResourcePacks, snapshot.LegacyVersion))
                    return Failure(target, "write pack versions failed");

                if (!TryCommitInstalledConfig(installDir, game.ResId, target, snapshot))
                    return Failure(target, "migrate installed config failed");
            }
            else if (!TryRemoveEmptyTargetBundle(installDir, target.BundleName))
            {
                return Failure(target, "remove invalid empty installed bundle failed");
            }

            // Clears the "currentVersion" preference only after every step has succeeded, so a
            // failed run can still fall back to it next time.
            KRUserPreferenceSettings.KRUserPreference.Instance.UpdateUserPreference("currentVersion", null);

            return new KRLegacyResourceMigrationResult
            {
                Success = true,
                BundleName = target.BundleName,
                ResourcePacks = target.ResourcePacks,
                LegacyVersion = snapshot.LegacyVersion
            };
        }

        /// <summary>
        /// Carries the resolved target even on failure, so callers know which bundle and packs the
        /// run attempted.
        /// </summary>
        private static KRLegacyResourceMigrationResult Failure(
            KRLegacyResourceMigrationTarget target,
            string errorMessage)
        {
            return new KRLegacyResourceMigrationResult
            {
                Success = false,
                BundleName = target.BundleName,
                ResourcePacks = target.ResourcePacks,
                ErrorMessage = errorMessage
            };
        }

        /// <summary>
        /// Picks the legacy version from the first non-empty source, in this order: the installed
        /// target bundle, the explicit argument, the launcher download config, then the
        /// "currentVersion" preference. The state uses null-coalescing instead, so an empty-string
        /// state on an earlier source stops the chain. Both config types are read from the same
        /// file path.
        /// </summary>
        private static bool TryReadMigrationSnapshot(
            string installDir,
            KRLegacyResourceMigrationTarget target,
            string? explicitLegacyVersion,
            out KRLegacyResourceMigrationSnapshot snapshot)
        {
            string installConfigFilePath = PathUtils.Normalize(PathUtils.Combine(
                installDir, KRResourceConfig.LAUNCHER_DOWNLOAD_CONFIG), (char?)null);
            // The out value is assigned before the try block, so the exception path still returns
            // an empty snapshot.
            snapshot = new KRLegacyResourceMigrationSnapshot();
            try
            {
                MineVanDownloadConfig? launcherDownloadConfig = MineVanDownloadConfig.Get(installConfigFilePath);
                KRInstalledConfig? installedConfig = KRInstalledConfig.Get(installConfigFilePath);
                BundleInstalledInfo? targetInstalledBundle = installedConfig?.GetBundle(target.BundleName);
                string legacyVersion = targetInstalledBundle?.Version ?? "";

                if (string.IsNullOrEmpty(legacyVersion))
                    legacyVersion = explicitLegacyVersion ?? "";

                if (string.IsNullOrEmpty(legacyVersion))
                    legacyVersion = launcherDownloadConfig?.Version ?? "";

                if (string.IsNullOrEmpty(legacyVersion))
                {
                    legacyVersion = KRUserPreferenceSettings.KRUserPreference.Instance
                        .ReadUserPreference("currentVersion") ?? "";
                }

                snapshot = new KRLegacyResourceMigrationSnapshot
                {
                    LegacyVersion = legacyVersion,
                    LegacyState = targetInstalledBundle?.State ??
                        launcherDownloadConfig?.State ??
                        installedConfig?.State ??
                        ""
                };
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(
                    "ReadMigrationSnapshot failed for bundleName={BundleName}: {Message}",
                    new object[] { target.BundleName, ex.Message });
                return false;
            }
        }

        /// <summary>
        /// Writes a "&lt;pack&gt;.json" file holding the legacy version for each pack that lacks
        /// one. Existing files are left as they are, so repeated runs do not overwrite newer
        /// versions. An exception stops the remaining packs, but files already written stay on
        /// disk.
        /// </summary>
        private static bool TryWriteMissingPackVersions(
            string installDir,
            List<string> resourcePacks,
            string version)
        {
            try
            {
                string packVersionDir = PathUtils.Normalize(PathUtils.Combine(
                    installDir, KRResourceConfig.PACK_VERSION_DIR), (char?)null);
                KRSharedUtils.FileUtils.EnsureDir(packVersionDir);

                foreach (string pack in resourcePacks)
                {
                    string filePath = PathUtils.Normalize(PathUtils.Combine(
                        packVersionDir, pack + ".json"), (char?)null);
                    if (File.Exists(filePath))
                        continue;

                    KRSharedUtils.FileUtils.WriteAtomic(JsonUtils.Serialize(new PackVersionConfig
                    {
                        PackName = pack,
                        Version = version
                    }), filePath);
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(
                    "WriteMissingPackVersions failed for {InstallDir}: {Message}",
                    new object[] { installDir, ex.Message });
                return false;
            }
        }

        /// <summary>
        /// Leaves a target bundle that already has a version untouched, which makes repeated runs
        /// harmless. When Get returns null, a fresh config owned by resId is created. Top-level
        /// AppId, Version and State are filled only where empty, while the bundle's own fields are
        /// always overwritten.
        /// </summary>
        private static bool TryCommitInstalledConfig(
            string installDir,
            string resId,
            KRLegacyResourceMigrationTarget target,
            KRLegacyResourceMigrationSnapshot snapshot)
        {
            string installConfigFilePath = PathUtils.Normalize(PathUtils.Combine(
                installDir, KRResourceConfig.LAUNCHER_DOWNLOAD_CONFIG), (char?)null);
            try
            {
                KRInstalledConfig? installedConfig = KRInstalledConfig.Get(installConfigFilePath)
                    ?? new KRInstalledConfig { AppId = resId };

                BundleInstalledInfo? existingBundle = installedConfig.GetBundle(target.BundleName);
                if (existingBundle != null && !string.IsNullOrEmpty(existingBundle.Version))
                    return true;

                if (string.IsNullOrEmpty(installedConfig.AppId))
                    installedConfig.AppId = resId;
                if (string.IsNullOrEmpty(installedConfig.Version))
                    installedConfig.Version = snapshot.LegacyVersion;
                if (string.IsNullOrEmpty(installedConfig.State))
                    installedConfig.State = snapshot.LegacyState;

                BundleInstalledInfo bundle = installedConfig.GetOrCreateBundle(target.BundleName);
                bundle.Version = snapshot.LegacyVersion;
                bundle.State = snapshot.LegacyState;
                // Copies the pack list so the saved config does not share the target's list
                // instance.
                bundle.ResourcePacks = new List<string>(target.ResourcePacks);
                KRInstalledConfig.Save(installedConfig, installConfigFilePath);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(
                    "CommitInstalledConfig failed for resId={ResId}, bundleName={BundleName}: {Message}",
                    new object[] { resId, target.BundleName, ex.Message });
                return false;
            }
        }

        /// <summary>
        /// Used when no legacy version was found. It removes the target bundle entry only if that
        /// entry exists with an empty version. A missing file, config or bundle counts as success.
        /// </summary>
        private static bool TryRemoveEmptyTargetBundle(string installDir, string bundleName)
        {
            string installConfigFilePath = PathUtils.Normalize(PathUtils.Combine(
                installDir, KRResourceConfig.LAUNCHER_DOWNLOAD_CONFIG), (char?)null);
            if (!File.Exists(installConfigFilePath))
                return true;

            try
            {
                KRInstalledConfig? installedConfig = KRInstalledConfig.Get(installConfigFilePath);
                BundleInstalledInfo? existingBundle = installedConfig?.GetBundle(bundleName);
                if (installedConfig == null || existingBundle == null || !string.IsNullOrEmpty(existingBundle.Version))
                    return true;

                installedConfig.Bundles.Remove(bundleName);
                KRInstalledConfig.Save(installedConfig, installConfigFilePath);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(
                    "RemoveEmptyTargetBundle failed for bundleName={BundleName}: {Message}",
                    new object[] { bundleName, ex.Message });
                return false;
            }
        }

        /// <summary>
        /// Several cases succeed without doing anything: no legacy config file, no legacy version,
        /// a target with other than exactly one pack, or no cache directory. Unsafe cache names
        /// read from the config count as failure instead. Otherwise the main cache and the reuse
        /// cache are moved under legacySource/&lt;pack&gt;/, and per-bundle and per-pack state is
        /// recorded in the same legacy config, which is then saved.
        /// </summary>
        private static bool MigrateDownloadCache(string installDir, KRLegacyResourceMigrationTarget target)
        {
            string legacySource = PathUtils.Normalize(PathUtils.Combine(
                installDir, KRResourceConfig.LAUNCHER_DOWNLOAD), (char?)null);
            string legacyConfigPath = PathUtils.Normalize(PathUtils.Combine(
                legacySource, KRResourceConfig.LAUNCHER_DOWNLOAD_CONFIG), (char?)null);
            if (!File.Exists(legacyConfigPath))
                return true;

            try
            {
                MineVanDownloadConfig? legacyConfig = MineVanDownloadConfig.Get(legacyConfigPath);
                if (legacyConfig == null || string.IsNullOrEmpty(legacyConfig.Version))
                    return true;

                // With several packs there is no single pack folder to receive the cache, so the
                // cache is left where it is.
                if (target.ResourcePacks.Count != 1)
                    return true;

                string cacheDirName = legacyConfig.EffectiveCacheDirName;
                string reUseCacheDirName = legacyConfig.EffectiveReUseCacheDirName;
                if (!IsSafePathSegment(cacheDirName) ||
                    (!string.IsNullOrEmpty(reUseCacheDirName) && !IsSafePathSegment(reUseCacheDirName)))
                {
                    return false;
                }

                string resourcePack = target.ResourcePacks[0];
                // These checks run before any move because ReadLegacyPredownloadComplete reads the
                // config inside downloadRoot/cacheDirName, and that path no longer exists after
                // the move. A reuse cache with the same name as the main cache is excluded so the
                // same directory is not moved twice.
                bool cacheAvailable = LegacyCacheDirectoryExists(legacySource, resourcePack, cacheDirName);
                bool reUseCacheAvailable = !string.IsNullOrEmpty(reUseCacheDirName) &&
                    reUseCacheDirName != cacheDirName &&
                    LegacyCacheDirectoryExists(legacySource, resourcePack, reUseCacheDirName);
                bool predownloadComplete = cacheAvailable &&
                    ReadLegacyPredownloadComplete(legacySource, cacheDirName, legacyConfig.IsPreDownload);

                if (!cacheAvailable)
                    return true;

                if (!MoveLegacyCacheDirectory(legacySource, resourcePack, cacheDirName))
                    return false;
                if (reUseCacheAvailable && !MoveLegacyCacheDirectory(legacySource, resourcePack, reUseCacheDirName))
                    return false;

                BundleDownloadState targetBundleState = legacyConfig.GetOrCreateBundleState(target.BundleName);
                targetBundleState.State = legacyConfig.State;
                targetBundleState.IsPreDownload = legacyConfig.IsPreDownload;
                targetBundleState.IsPreDownloadComplete = predownloadComplete;
                PackDownloadState packState = legacyConfig.GetOrCreatePackState(resourcePack);
                packState.Version = legacyConfig.Version;
                // Records the raw CacheDirName rather than the effective name, stored as "" when
                // null.
                packState.CacheDirName = legacyConfig.CacheDirName ?? "";
                // An interrupted move in the legacy state is carried over as a moving flag on the
                // pack, together with the directory it refers to.
                if (string.Equals(legacyConfig.State, MineVanDownloadConfig.STATE_MOVING, StringComparison.Ordinal))
                {
                    packState.IsMoving = true;
                    packState.MovingCacheDirName = cacheDirName;
                }
                // The reuse fields are copied when the reuse cache shares the main directory or
                // its own directory was found. For example, main "a" with reuse "a" copies them,
                // while main "a" with a missing reuse "b" does not.
                if (reUseCacheDirName == cacheDirName || reUseCacheAvailable)
                {
                    packState.ReUseVersion = legacyConfig.ReUseVersion;
                    packState.ReUseCacheDirName = legacyConfig.ReUseCacheDirName ?? "";
                }

                MineVanDownloadConfig.Save(legacyConfig, legacyConfigPath);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("MigrateDownloadCache failed for {InstallDir}: {Message}", new object[] { installDir, ex.Message });
                return false;
            }
        }

        /// <summary>
        /// A cache counts as available either at the old root location or at its already-moved pack
        /// location, so an earlier partial run still qualifies.
        /// </summary>
        private static bool LegacyCacheDirectoryExists(string downloadRoot, string packName, string cacheDirName)
        {
            if (string.IsNullOrEmpty(cacheDirName))
                return false;

            string rootCachePath = GetSafeChildPath(downloadRoot, cacheDirName);
            string packCachePath = GetSafeChildPath(GetSafeChildPath(downloadRoot, packName), cacheDirName);
            return Directory.Exists(rootCachePath) || Directory.Exists(packCachePath);
        }

        /// <summary>
        /// If the root copy is gone, this succeeds only when the target already exists from an
        /// earlier move. If both copies exist it fails rather than merging them. The result
        /// reflects whether the target exists after Directory.Move.
        /// </summary>
        private static bool MoveLegacyCacheDirectory(string downloadRoot, string packName, string cacheDirName)
        {
            if (string.IsNullOrEmpty(cacheDirName))
                return false;

            string rootCachePath = GetSafeChildPath(downloadRoot, cacheDirName);
            string cachePackDir = GetSafeChildPath(downloadRoot, packName);
            string targetCachePath = GetSafeChildPath(cachePackDir, cacheDirName);

            if (!Directory.Exists(rootCachePath))
                return Directory.Exists(targetCachePath);

            if (Directory.Exists(targetCachePath))
                return false;

            // Removes these temp subfolders from the cache before it is moved, so they are not
            // carried into the pack folder.
            DeleteApplyTempDirectory(rootCachePath, "krzip_temp");
            DeleteApplyTempDirectory(rootCachePath, "krdiff_temp");

            KRSharedUtils.FileUtils.EnsureDir(cachePackDir);
            Directory.Move(rootCachePath, targetCachePath);
            return Directory.Exists(targetCachePath);
        }

        /// <summary>
        /// An empty name counts as success. The result is true only when the directory is absent
        /// after the delete.
        /// </summary>
        private static bool TryDeleteLegacyCacheDirectory(string downloadRoot, string cacheDirName)
        {
            if (string.IsNullOrEmpty(cacheDirName))
                return true;

            string cachePath = GetSafeChildPath(downloadRoot, cacheDirName);
            KRSharedUtils.FileUtils.DeleteDirectory(cachePath);
            return !Directory.Exists(cachePath);
        }

        /// <summary>
        /// Reports true only for a predownload whose cache-local config is in the download-complete
        /// state. Exceptions from reading that config reach MigrateDownloadCache's catch block.
        /// </summary>
        private static bool ReadLegacyPredownloadComplete(string downloadRoot, string cacheDirName, bool isPreDownload)
        {
            if (!isPreDownload || string.IsNullOrEmpty(cacheDirName))
                return false;

            string cachePath = GetSafeChildPath(downloadRoot, cacheDirName);
            string configPath = PathUtils.Normalize(PathUtils.Combine(
                cachePath, KRResourceConfig.LAUNCHER_DOWNLOAD_CONFIG), (char?)null);
            MineVanDownloadConfig? config = MineVanDownloadConfig.Get(configPath);
            return config?.State == MineVanDownloadConfig.STATE_DOWNLOAD_COMPLETE;
        }

        private static void DeleteApplyTempDirectory(string cacheDir, string tempDirName)
        {
            KRSharedUtils.FileUtils.DeleteDirectory(GetSafeChildPath(cacheDir, tempDirName));
        }

        /// <summary>
        /// Accepts only one plain name. "hd" passes, while "", " ", ".", "..", "a/b" and rooted
        /// paths fail. The final check also requires the value to equal its own file-name part.
        /// </summary>
        internal static bool IsSafePathSegment(string? value)
        {
            if (string.IsNullOrWhiteSpace(value) ||
                value == "." ||
                value == ".." ||
                Path.IsPathRooted(value) ||
                value.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) >= 0)
            {
                return false;
            }

            return Path.GetFileName(value) == value;
        }

        /// <summary>
        /// Throws instead of returning false. Callers run inside try blocks that turn the exception
        /// into a false result. The root gets exactly one trailing separator so the prefix check is
        /// exact: for root "C:\dl", "C:\dl\x" passes but "C:\dl2\x" does not. The comparison
        /// ignores case.
        /// </summary>
        private static string GetSafeChildPath(string root, string child)
        {
            if (!IsSafePathSegment(child))
                throw new InvalidOperationException("Invalid path segment: " + child);

            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                              Path.DirectorySeparatorChar;
            string fullChild = Path.GetFullPath(Path.Combine(fullRoot, child));
            if (!fullChild.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Path escapes root: " + child);

            return PathUtils.Normalize(fullChild, (char?)null);
        }
    }
}
