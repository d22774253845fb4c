/*
 * Decides whether a user-chosen game directory can be adopted as the install for the current
 * bundle, and then applies that decision. Analyze checks the path and the server bundle config,
 * reads the launcher download config inside the directory to classify it as new bundle protocol,
 * legacy protocol or unknown metadata, and builds a plan. Commit runs Analyze, performs legacy
 * migration when the plan asks for it and analyzes the migrated directory again, then writes a
 * bundle projection into the installed config when the located bundle differs from the current
 * one. Errors come back as plan or result objects; Commit turns exceptions raised inside its try
 * block into a ProjectionWriteFailed result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MineVan.KRConfig;
using KRSharedUtils;

namespace KRResources
{
    public sealed class KRGameLocateCompatibilityService
    {
        private readonly KRGameConfig _gameConfig;
        /// <summary>
        /// Key looked up in the server bundle table, and the name under which a projection is
        /// written into the installed config.
        /// </summary>
        private readonly string _currentBundleName;
        private readonly KRGameServerConfig _serverConfig;

        public KRGameLocateCompatibilityService(
            KRGameConfig gameConfig,
            string currentBundleName,
            KRGameServerConfig serverConfig)
        {
            _gameConfig = gameConfig;
            _currentBundleName = currentBundleName;
            _serverConfig = serverConfig;
        }

        /// <summary>
        /// Checks run in a fixed order (path, server bundle config, directory metadata), so the
        /// first failing stage decides the error type. The returned plan is what Commit acts on.
        /// </summary>
        public KRGameLocatePlan Analyze(string selectedDirectory)
        {
            string normalizedSelectedDirectory;
            try
            {
                normalizedSelectedDirectory = PathUtils.Normalize(selectedDirectory);
            }
            catch (Exception exception)
            {
                // A path that cannot be normalized is reported with the exception text instead of
                // propagating.
                return Failure(KRLocateErrorType.InvalidPath, exception.Message);
            }

            if (string.IsNullOrWhiteSpace(normalizedSelectedDirectory) || !Directory.Exists(normalizedSelectedDirectory))
            {
                return Failure(KRLocateErrorType.InvalidPath, "selected directory does not exist");
            }

            // A missing or empty resource pack list fails here, before anything inside the
            // directory is read.
            if (!_serverConfig.Bundles.TryGetValue(_currentBundleName, out var currentBundleConfig)
                || currentBundleConfig.ResourcePacks == null
                || currentBundleConfig.ResourcePacks.Count == 0)
            {
                return Failure(KRLocateErrorType.GameConfigUnavailable, "current bundle resource packs unavailable");
            }

            var configPath = PathUtils.Normalize(PathUtils.Combine(normalizedSelectedDirectory, KRResourceConfig.LAUNCHER_DOWNLOAD_CONFIG));
            MineVanDownloadConfig legacyConfig;
            var protocolType = ClassifyProtocol(configPath, out var installedConfig, out legacyConfig);
            // With no config file or unrecognized content the directory is still accepted, but
            // with no source bundle, no reusable packs and no projection, so a later repair is
            // expected to rebuild its contents.
            if (protocolType == KRLocateProtocolType.UnknownMetadata)
            {
                return new KRGameLocatePlan
                {
                    Allowed = true,
                    ProtocolType = protocolType,
                    CurrentBundle = _currentBundleName,
                    ExpectedRepairAfterLocate = true,
                };
            }

            if (protocolType == KRLocateProtocolType.LegacyProtocol)
            {
                // Legacy metadata carries no bundle names, so the migration target comes from the
                // game config alone, not from the directory.
                var target = KRLegacyResourceMigrationService.ResolveTarget(_gameConfig);
                if (!_gameConfig.CanLocateFromBundle(_currentBundleName, target.BundleName))
                {
                    return Failure(
                        KRLocateErrorType.BundleIncompatible,
                        $"current bundle '{_currentBundleName}' does not accept legacy target '{target.BundleName}'",
                        protocolType,
                        target.BundleName);
                }

                return new KRGameLocatePlan
                {
                    Allowed = true,
                    ProtocolType = protocolType,
                    CurrentBundle = _currentBundleName,
                    MigrationBundle = target.BundleName,
                    RequiresLegacyMigration = true,
                    RequiresBundleProjection = !string.Equals(_currentBundleName, target.BundleName, StringComparison.OrdinalIgnoreCase),
                };
            }

            // Only reached for the new protocol, where ClassifyProtocol has left installedConfig
            // non-null with at least one bundle.
            var sourceBundleName = SelectCompatibleSourceBundle(installedConfig);
            if (string.IsNullOrEmpty(sourceBundleName))
            {
                return Failure(KRLocateErrorType.BundleIncompatible, "no compatible bundle found for '" + _currentBundleName + "'", protocolType);
            }

            // Pack reuse is only evaluated on this path; the legacy plan gets its packs from the
            // re-analysis Commit performs after migration.
            var reusablePacks = FindReusablePacks(normalizedSelectedDirectory, currentBundleConfig.ResourcePacks);
            return new KRGameLocatePlan
            {
                Allowed = true,
                ProtocolType = protocolType,
                CurrentBundle = _currentBundleName,
                SourceBundle = sourceBundleName,
                ReusablePacks = reusablePacks,
                RequiresBundleProjection = !string.Equals(sourceBundleName, _currentBundleName, StringComparison.OrdinalIgnoreCase),
            };
        }

        /// <summary>
        /// Analysis is repeated here rather than trusting an earlier plan, so the directory's
        /// current state decides what gets written.
        /// </summary>
        public KRGameLocateResult Commit(string selectedDirectory)
        {
            var plan = Analyze(selectedDirectory);
            if (!plan.Allowed)
            {
                return KRGameLocateResult.FromPlan(plan);
            }

            var normalizedSelectedDirectory = PathUtils.Normalize(selectedDirectory);
            try
            {
                if (plan.RequiresLegacyMigration)
                {
                    var migrationResult = KRLegacyResourceMigrationService.MigrateDirectory(_gameConfig, normalizedSelectedDirectory);
                    if (!migrationResult.Success)
                    {
                        return FailureResult(plan, KRLocateErrorType.LegacyMigrationFailed, migrationResult.ErrorMessage);
                    }

                    // Migration rewrites the directory metadata, so the legacy plan is replaced by
                    // one built from the migrated config; projection then uses that plan's source
                    // bundle and reusable packs.
                    plan = Analyze(normalizedSelectedDirectory);
                    if (!plan.Allowed)
                    {
                        return KRGameLocateResult.FromPlan(plan);
                    }
                }

                if (plan.RequiresBundleProjection)
                {
                    WriteBundleProjection(normalizedSelectedDirectory, plan);
                }

                return KRGameLocateResult.FromPlan(plan);
            }
            catch (Exception exception)
            {
                // Any exception in the try block, including one thrown during migration, is
                // reported as ProjectionWriteFailed with the plan's details.
                return FailureResult(plan, KRLocateErrorType.ProjectionWriteFailed, exception.Message);
            }
        }

        /// <summary>
        /// The new format is tried first and the legacy parse runs only when no bundles were found,
        /// so a file carrying both shapes counts as new protocol. A missing file leaves both
        /// outputs null.
        /// </summary>
        private KRLocateProtocolType ClassifyProtocol(
            string configPath,
            out KRInstalledConfig installedConfig,
            out MineVanDownloadConfig legacyConfig)
        {
            installedConfig = null;
            legacyConfig = null;
            if (!File.Exists(configPath))
            {
                return KRLocateProtocolType.UnknownMetadata;
            }

            installedConfig = KRInstalledConfig.Get(configPath);
            if (installedConfig?.Bundles?.Count > 0)
            {
                return KRLocateProtocolType.NewBundleProtocol;
            }

            legacyConfig = MineVanDownloadConfig.Get(configPath);
            if (!string.IsNullOrEmpty(legacyConfig?.Version))
            {
                return KRLocateProtocolType.LegacyProtocol;
            }

            return KRLocateProtocolType.UnknownMetadata;
        }

        /// <summary>
        /// Accepted names are tried in the order the game config returns them, so earlier entries
        /// win, and the installed key is returned in its own casing. For accepted ["Main","Lite"]
        /// and installed keys {"lite","main"} the result is "main".
        /// </summary>
        private string SelectCompatibleSourceBundle(KRInstalledConfig installedConfig)
        {
            foreach (var acceptedBundle in _gameConfig.GetLocateAcceptedBundleNames(_currentBundleName))
            {
                if (installedConfig.Bundles.Keys.Any(bundleName => string.Equals(bundleName, acceptedBundle, StringComparison.OrdinalIgnoreCase)))
                {
                    return installedConfig.Bundles.Keys.First(bundleName => string.Equals(bundleName, acceptedBundle, StringComparison.OrdinalIgnoreCase));
                }
            }

            return null;
        }

        /// <summary>
        /// A required pack is reusable only when its version file exists, parses, names the same
        /// pack ignoring case and has a non-blank version. Results keep the order of requiredPacks.
        /// </summary>
        private static IReadOnlyList<string> FindReusablePacks(string selectedDirectory, IReadOnlyList<string> requiredPacks)
        {
            var reusable = new List<string>();
            var packageDirectory = PathUtils.Normalize(PathUtils.Combine(selectedDirectory, KRResourceConfig.PACK_VERSION_DIR));
            foreach (var packName in requiredPacks)
            {
                // Names rejected by IsSafePathSegment are skipped before they are combined into a
                // file path.
                if (!KRLegacyResourceMigrationService.IsSafePathSegment(packName))
                {
                    continue;
                }

                var packPath = PathUtils.Normalize(PathUtils.Combine(packageDirectory, packName + ".json"));
                if (!File.Exists(packPath))
                {
                    continue;
                }

                try
                {
                    var pack = JsonUtils.Deserialize<PackVersionConfig>(File.ReadAllText(packPath));
                    if (pack != null
                        && string.Equals(pack.PackName, packName, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(pack.Version))
                    {
                        reusable.Add(packName);
                    }
                }
                catch
                {
                }
            }

            return reusable;
        }

        /// <summary>
        /// Adds an entry for the current bundle to the installed config, modeled on the located
        /// source bundle, and saves the file.
        /// </summary>
        private void WriteBundleProjection(string selectedDirectory, KRGameLocatePlan plan)
        {
            var configPath = PathUtils.Normalize(PathUtils.Combine(selectedDirectory, KRResourceConfig.LAUNCHER_DOWNLOAD_CONFIG));
            var installedConfig = KRInstalledConfig.Get(configPath) ?? throw new InvalidOperationException("installed config unavailable after locate analysis");
            // An existing entry for the current bundle is left untouched, so a repeated Commit
            // does not overwrite it.
            if (installedConfig.GetBundle(_currentBundleName) != null)
            {
                return;
            }

            // Legacy plans set MigrationBundle instead of SourceBundle; whichever is filled names
            // the bundle being projected.
            var sourceBundleName = string.IsNullOrEmpty(plan.SourceBundle) ? plan.MigrationBundle : plan.SourceBundle;
            var sourceBundle = installedConfig.GetBundle(sourceBundleName);
            var targetBundle = installedConfig.GetOrCreateBundle(_currentBundleName);
            targetBundle.Version = SelectProjectionVersion(selectedDirectory, sourceBundle, plan.ReusablePacks);
            // When the source bundle entry is missing or has no state, the config's top-level
            // state is used.
            targetBundle.State = sourceBundle?.State ?? installedConfig.State;
            targetBundle.ResourcePacks = new List<string>(plan.ReusablePacks);
            KRInstalledConfig.Save(installedConfig, configPath);
        }

        /// <summary>
        /// Version precedence: the source bundle's version, else the first reusable pack whose
        /// version file yields a non-empty version, else an empty string.
        /// </summary>
        private static string SelectProjectionVersion(
            string selectedDirectory,
            BundleInstalledInfo sourceBundle,
            IReadOnlyList<string> reusablePacks)
        {
            if (!string.IsNullOrEmpty(sourceBundle?.Version))
            {
                return sourceBundle.Version;
            }

            foreach (var packName in reusablePacks)
            {
                var packPath = PathUtils.Normalize(PathUtils.Combine(selectedDirectory, KRResourceConfig.PACK_VERSION_DIR, packName + ".json"));
                try
                {
                    var pack = JsonUtils.Deserialize<PackVersionConfig>(File.ReadAllText(packPath));
                    if (!string.IsNullOrEmpty(pack?.Version))
                    {
                        return pack.Version;
                    }
                }
                catch
                {
                }
            }

            return "";
        }

        /// <summary>
        /// Failures raised before classification keep the default UnknownMetadata protocol and an
        /// empty migration bundle.
        /// </summary>
        private KRGameLocatePlan Failure(
            KRLocateErrorType errorType,
            string errorMessage,
            KRLocateProtocolType protocolType = KRLocateProtocolType.UnknownMetadata,
            string migrationBundle = "")
        {
            return new KRGameLocatePlan
            {
                Allowed = false,
                ProtocolType = protocolType,
                ErrorType = errorType,
                ErrorMessage = errorMessage,
                CurrentBundle = _currentBundleName,
                MigrationBundle = migrationBundle,
            };
        }

        /// <summary>
        /// Carries the plan's context into the result; DetectedBundle follows the same
        /// SourceBundle-then-MigrationBundle rule as the projection.
        /// </summary>
        private static KRGameLocateResult FailureResult(KRGameLocatePlan plan, KRLocateErrorType errorType, string errorMessage)
        {
            return new KRGameLocateResult
            {
                Success = false,
                ProtocolType = plan.ProtocolType,
                ErrorType = errorType,
                ErrorMessage = errorMessage,
                CurrentBundle = plan.CurrentBundle,
                DetectedBundle = string.IsNullOrEmpty(plan.SourceBundle) ? plan.MigrationBundle : plan.SourceBundle,
                ReusablePacks = plan.ReusablePacks,
            };
        }
    }
}
