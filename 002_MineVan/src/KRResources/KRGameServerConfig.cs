/*
 * Holds the V2 game server manifest as deserialized from JSON: CDN endpoints, named resource
 * packs, bundles that list pack keys, a global settings section and a nested pre-download manifest
 * of the same shape. Settings are read through getters that take an optional bundle name. Each
 * getter looks in that bundle's own section first, then in the global section, then uses a fixed
 * default, resolving each field separately. Version and exclude-path lookups read the resource
 * pack dictionary. CheckConfigValid rejects manifests without CDNs, bundles, packs or pack
 * versions and logs every problem it found in one line.
 */
using KRLogModule;
using KRSharedUtils;
using System.Text.Json.Serialization;

namespace KRResources
{
    public class KRGameServerConfig
    {
        /// <summary>
        /// Initialised to an empty list, but a JSON null replaces it, which is why CheckConfigValid
        /// tests for null as well as for a zero count.
        /// </summary>
        [JsonPropertyName("cdnList")] public List<MineVan.KRConfig.KRCdnConfig> CdnList { get; set; } = new();
        [JsonPropertyName("config")] public KRGameConfigSection? ConfigSection { get; set; }
        /// <summary>
        /// Keyed by bundle name; each bundle's ResourcePacks entries are keys into ResourcePacks
        /// below, and an unknown bundle name makes every getter use the global section.
        /// </summary>
        [JsonPropertyName("bundles")] public Dictionary<string, KRBundleConfig> Bundles { get; set; } = new();
        [JsonPropertyName("resourcePacks")] public Dictionary<string, KRResourcePackConfig> ResourcePacks { get; set; } = new();
        [JsonPropertyName("resourcesGray")] public MineVan.KRConfig.MineVanGrayConfig? GrayConfig { get; set; }

        /// <summary>
        /// The same type nested: it has its own CDN list, packs, bundles and section, and its
        /// getters never consult the outer manifest's sections.
        /// </summary>
        [JsonPropertyName("predownload")] public KRGameServerConfig? PreDownloadConfig { get; set; }

        /// <summary>
        /// Returns the list object itself, so changes made by the caller alter this manifest.
        /// </summary>
        public List<MineVan.KRConfig.KRCdnConfig> GetCdnList()
        {
            return CdnList;
        }

        public string? GetPrimaryVersion(string? bundleName = null)
        {
            // A known bundle gives its first pack's version, the one its install record keeps.
            // Otherwise the first pack in dictionary enumeration order gives it, so with several
            // packs the result depends on insertion order from deserialization; null when there
            // are no packs.
            if (bundleName != null && Bundles.TryGetValue(bundleName, out var bundle) && bundle.ResourcePacks?.Count > 0
                && ResourcePacks.TryGetValue(bundle.ResourcePacks[0], out var bundlePack))
            {
                return bundlePack.Version;
            }
            // Example: with no bundle name and ResourcePacks {"default": version "1.2"} this gives
            // "1.2"; a bundle whose first pack key is missing from ResourcePacks also lands here
            // rather than returning null.
            return ResourcePacks?.Values.FirstOrDefault()?.Version;
        }

        // ---- Bundle-level config lookup helpers ----

        private KRGameConfigSection? GetBundleConfigSection(string? bundleName)
        {
            // A null bundle name and an unknown name both yield null, which sends the caller
            // straight to the global section.
            if (bundleName != null && Bundles.TryGetValue(bundleName, out var bundleConfig))
                return bundleConfig.Config;
            return null;
        }

        // Compat methods: bundle config has priority, fallback to global config

        public int GetKeyFileCheckSwitch(string? bundleName = null)
        {
            // Fallback is per field, not per section: a bundle section that sets only
            // RHIOptionSwitch still takes this value from the global section. Example: bundle 0
            // and global 1 gives 0; bundle unset and global unset or absent gives 1.
            return GetBundleConfigSection(bundleName)?.KeyFileCheckSwitch ?? ConfigSection?.KeyFileCheckSwitch ?? 1;
        }

        public List<string> GetKeyFileCheckList(string? bundleName = null)
        {
            // An empty list in the bundle section is not null, so it overrides a non-empty global
            // list; only an omitted key falls through. The new list returned at the end is not
            // stored, so adding to it changes nothing.
            return GetBundleConfigSection(bundleName)?.KeyFileCheckList ?? ConfigSection?.KeyFileCheckList ?? new List<string>();
        }

        public int GetRHIOptionSwitch(string? bundleName = null)
        {
            // Defaults to 0 when neither section sets it, unlike the key-file and chunk checks,
            // which default to 1.
            return GetBundleConfigSection(bundleName)?.RHIOptionSwitch ?? ConfigSection?.RHIOptionSwitch ?? 0;
        }

        public List<KRRHIOption> GetRHIOptionList(string? bundleName = null)
        {
            return GetBundleConfigSection(bundleName)?.RHIOptionList ?? ConfigSection?.RHIOptionList ?? new List<KRRHIOption>();
        }

        public int GetExtendCommandSwitch(string? bundleName = null)
        {
            return GetBundleConfigSection(bundleName)?.ExtendCommandSwitch ?? ConfigSection?.ExtendCommandSwitch ?? 0;
        }

        public List<MineVan.KRExtendCommand.KRExtendCommand> GetExtendCommandList(string? bundleName = null)
        {
            return GetBundleConfigSection(bundleName)?.ExtendCommandList ?? ConfigSection?.ExtendCommandList ?? new List<MineVan.KRExtendCommand.KRExtendCommand>();
        }

        public int GetFileChunkCheckSwitch(string? bundleName = null)
        {
            return GetBundleConfigSection(bundleName)?.FileChunkCheckSwitch ?? ConfigSection?.FileChunkCheckSwitch ?? 1;
        }

        public int GetResValidCheckTimeOut(string? bundleName = null)
        {
            // 10 is used when neither section gives a timeout.
            return GetBundleConfigSection(bundleName)?.ResValidCheckTimeOut ?? ConfigSection?.ResValidCheckTimeOut ?? 10;
        }

        public List<string>? GetFingerPrints(string? bundleName = null)
        {
            // The only getter with no final default: null means neither section listed
            // fingerprints, and callers must handle it.
            return GetBundleConfigSection(bundleName)?.FingerPrints ?? ConfigSection?.FingerPrints;
        }

        public Dictionary<string, Dictionary<string, string>> GetExperiment(string? bundleName = null)
        {
            // The whole experiment dictionary comes from one level: a bundle that defines any
            // experiment hides every global experiment key instead of merging with them.
            return GetBundleConfigSection(bundleName)?.Experiment ?? ConfigSection?.Experiment ?? new Dictionary<string, Dictionary<string, string>>();
        }

        public Dictionary<string, object> GetFunctionCode(string? bundleName = null)
        {
            // Same all-or-nothing choice as GetExperiment: a bundle's function code map fully
            // replaces the global one.
            return GetBundleConfigSection(bundleName)?.FunctionCode ?? ConfigSection?.FunctionCode ?? new Dictionary<string, object>();
        }

        public List<string>? GetResourcesExcludePath()
        {
            // Ignores bundles and reads the first pack in enumeration order, so with several packs
            // it can use a different pack than GetPrimaryVersion picks for a bundle.
            return ResourcePacks?.Values.FirstOrDefault()?.ResourcesExcludePath;
        }

        public List<string>? GetResourcesExcludePathNeedUpdate()
        {
            return ResourcePacks?.Values.FirstOrDefault()?.ResourcesExcludePathNeedUpdate;
        }

        public bool CheckConfigValid()
        {
            // Problems are collected rather than returned at the first one, so a single log entry
            // lists them all. Example: no CDNs and a pack "x" with version " " gives "cdnList is
            // empty, resourcePacks[x].version is empty".
            var errors = new List<string>();
            if (CdnList == null || CdnList.Count == 0)
                errors.Add("cdnList is empty");
            if (Bundles == null || Bundles.Count == 0)
                errors.Add("bundles is empty");
            if (ResourcePacks == null || ResourcePacks.Count == 0)
            {
                errors.Add("resourcePacks is empty");
            }
            else
            {
                foreach (var kvp in ResourcePacks)
                {
                    // IsNullOrWhiteSpace treats a whitespace-only version as missing, the same as
                    // an empty one.
                    if (string.IsNullOrWhiteSpace(kvp.Value.Version))
                        errors.Add($"resourcePacks[{kvp.Key}].version is empty");
                }
            }
            if (errors.Count > 0)
            {
                // The joined text is the single argument for the template's placeholder.
                KRLog.GlobalLogger.LogError("Check GameServerConfig invalid: {GameServerConfigInvalid}", new object[] { string.Join(", ", errors) });
                return false;
            }
            return true;
        }

        // === Experiment constants ===

        public static readonly string EXPERIMENT_KEY_DISK_SPACE_CALCULATION_RATIO = "diskSpaceCalculationRatio";
        /// <summary>
        /// Static readonly strings rather than const, so they are read at run time and not copied
        /// into calling assemblies at compile time; each must match the manifest spelling exactly,
        /// including the capitalised CdnScoreCfg.
        /// </summary>
        public static readonly string EXPERIMENT_KEY_FILE_CHUNK_CHECK_SWITCH = "fileChunkCheckSwitch";
        public static readonly string EXPERIMENT_KEY_RES_VALID_CHECK_TIMEOUT = "resValidCheckTimeOut";
        public static readonly string EXPERIMENT_KEY_FILE_SIZE_CHECK_SWITCH = "fileSizeCheckSwitch";
        public static readonly string EXPERIMENT_KEY_FILE_MODIFY_TIME_CHECK_SWITCH = "fileModifyTimeCheckSwitch";
        public static readonly string EXPERIMENT_KEY_FILE_CHECK_WHITE_LIST_CONFIG = "fileCheckWhiteListConfig";
        public static readonly string EXPERIMENT_KEY_DOWNLOAD_READ_BLOCK_TIMEOUT = "downloadReadBlockTimeout";
        public static readonly string EXPERIMENT_KEY_DOWNLOAD_CDN_SELECT_TEST_DURATION = "downloadCdnSelectTestDuration";
        public static readonly string EXPERIMENT_KEY_DOWNLOAD_CDN_SCORE_CFG = "CdnScoreCfg";
        public static readonly string EXPERIMENT_KEY_DOWNLOAD_CDN_SELECT_SKIP_SIZE = "cdnSelectSkipSize";
        public static readonly string EXPERIMENT_KEY_DOWNLOAD_RESET_HTTP_CLIENT_WHEN_READ_TIMEOUT = "downloadReadTimeoutResetHttpClient";
        public static readonly string EXPERIMENT_KEY_APPLY_METHOD_FEATURE = "applyMethodFeature";
        public static readonly string EXPERIMENT_KEY_GAME_ENABLE_GAME_RESTARTING = "enableGameRestarting";
        public static readonly string EXPERIMENT_KEY_REPAIR_DIRECTORY_INTEGRITY_CHECK_LIST = "directoryIntegrityCheckList";
        public static readonly string EXPERIMENT_KEY_REPAIR_FILE_CHECK_WHITE_LIST_CONFIG = "repairFileCheckWhiteListConfig";
    }
    /// <summary>
    /// A bundle: the resource packs it installs and its own config section.
    /// </summary>
    public class KRBundleConfig
    {
        /// <summary>
        /// Pack keys into the manifest's ResourcePacks; the first entry decides GetPrimaryVersion
        /// for this bundle.
        /// </summary>
        [JsonPropertyName("resourcePacks")] public List<string> ResourcePacks { get; set; } = new();
        /// <summary>
        /// Null when the bundle has no settings of its own, in which case every getter uses the
        /// global section.
        /// </summary>
        [JsonPropertyName("config")] public KRGameConfigSection? Config { get; set; }
    }

    public class KRResourcePackConfig
    {
        /// <summary>
        /// Empty by default; CheckConfigValid rejects a manifest in which any pack's version is
        /// still blank.
        /// </summary>
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("indexFile")] public string IndexFile { get; set; } = "";
        [JsonPropertyName("indexFileMd5")] public string IndexFileMd5 { get; set; } = "";
        [JsonPropertyName("baseUrl")] public string BaseUrl { get; set; } = "";
        [JsonPropertyName("folder")] public string Folder { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("unCompressSize")] public long UnCompressSize { get; set; }
        /// <summary>
        /// Null when the key is absent; the V1 adapter turns a null into an empty list, while a V2
        /// manifest keeps it null.
        /// </summary>
        [JsonPropertyName("patchConfig")] public List<KRPatchConfig>? PatchConfigs { get; set; }
        [JsonPropertyName("zipConfig")] public KRPatchConfig? ZipConfig { get; set; }
        [JsonPropertyName("resourcesExcludePath")] public List<string>? ResourcesExcludePath { get; set; }
        [JsonPropertyName("resourcesExcludePathNeedUpdate")] public List<string>? ResourcesExcludePathNeedUpdate { get; set; }
    }

    /// <summary>
    /// A patch from one version (Version is the version it applies to), or a pack's zip; Ext holds
    /// the optional sizes and apply evaluations as JSON elements.
    /// </summary>
    public class KRPatchConfig
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("indexFile")] public string IndexFile { get; set; } = "";
        [JsonPropertyName("indexFileMd5")] public string IndexFileMd5 { get; set; } = "";
        [JsonPropertyName("baseUrl")] public string BaseUrl { get; set; } = "";
        [JsonPropertyName("folder")] public string Folder { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("unCompressSize")] public long UnCompressSize { get; set; }
        [JsonPropertyName("ext")] public Dictionary<string, object>? Ext { get; set; }
    }

    public class KRApplyEval
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("requiredDiskSpace")] public long RequiredDiskSpace { get; set; }
        [JsonPropertyName("maxFileSize")] public long MaxFileSize { get; set; }
        [JsonPropertyName("deltaSize")] public long DeltaSize { get; set; }
    }

    /// <summary>
    /// Global or per-bundle settings; a null field falls back to the next level (see the getters of
    /// KRGameServerConfig). Names as in the V1 config.
    /// </summary>
    public class KRGameConfigSection
    {
        /// <summary>
        /// Nullable so that an omitted key stays null and the ?? chain in the getters can move on;
        /// a plain int would read as 0 and hide the global value.
        /// </summary>
        [JsonPropertyName("keyFileCheckSwitch")] public int? KeyFileCheckSwitch { get; set; }
        [JsonPropertyName("keyFileCheckList")] public List<string>? KeyFileCheckList { get; set; }
        [JsonPropertyName("RHIOptionSwitch")] public int? RHIOptionSwitch { get; set; }
        [JsonPropertyName("RHIOptionList")] public List<KRRHIOption>? RHIOptionList { get; set; }
        /// <summary>
        /// The JSON names commandSwitch and commandList differ from the property names and match
        /// the V1 keys.
        /// </summary>
        [JsonPropertyName("commandSwitch")] public int? ExtendCommandSwitch { get; set; }
        [JsonPropertyName("commandList")] public List<MineVan.KRExtendCommand.KRExtendCommand>? ExtendCommandList { get; set; }
        [JsonPropertyName("fileChunkCheckSwitch")] public int? FileChunkCheckSwitch { get; set; }
        [JsonPropertyName("resValidCheckTimeOut")] public int? ResValidCheckTimeOut { get; set; }
        [JsonPropertyName("fingerprints")] public List<string>? FingerPrints { get; set; }
        [JsonPropertyName("experiment")] public Dictionary<string, Dictionary<string, string>>? Experiment { get; set; }
        [JsonPropertyName("functionCode")] public Dictionary<string, object>? FunctionCode { get; set; }
    }

    /// <summary>
    /// V1 "default" / "predownload" node: CDN list and one pack's config.
    /// </summary>
    public class KRResUpdateConfig
    {
        [JsonPropertyName("cdnList")] public List<MineVan.KRConfig.KRCdnConfig>? CdnList { get; set; }
        /// <summary>
        /// The same pack type as V2, so the adapter can copy its fields one to one.
        /// </summary>
        [JsonPropertyName("config")] public KRResourcePackConfig? Config { get; set; }
    }
}
