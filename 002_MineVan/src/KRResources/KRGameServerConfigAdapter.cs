/*
 * Turns manifest JSON in either layout into a KRGameServerConfig. Deserialize first checks the
 * root keys with IsV1Format, then either deserializes the V2 type directly or reads the old flat
 * type and passes it through AdaptV1. AdaptV1 wraps the single "default" pack in a "default"
 * bundle and moves the top-level settings into the global section. Empty input, a null
 * deserialization result or a thrown exception all give null, and a thrown exception is also
 * logged.
 */
using KRLogModule;
using KRSharedUtils;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace KRResources
{
    /// <summary>
    /// V1→V2 adapter: deserializes old manifest format (flat with "default" node) and converts to new V2 structure
    /// </summary>
    public static class KRGameServerConfigAdapter
    {
        /// <summary>
        /// The logger category is KRGameServerConfig, so adapter errors appear under the config
        /// type's name.
        /// </summary>
        private static readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRGameServerConfig>();

        /// <summary>
        /// Convert V1 manifest to V2. The "default" key becomes "default" in resourcePacks.
        /// </summary>
        public static KRGameServerConfig AdaptV1(KRGameServerConfigV1 v1)
        {
            // The result always has a bundle named "default" and a filled global section, even
            // when V1 had no default node. The V1 defaults (1, 1, 10, 0, 0) equal the fallbacks in
            // the V2 getters, so an omitted V1 key reads the same after conversion.
            var v2 = new KRGameServerConfig();

            // CDN list
            if (v1.Default != null)
            {
                // Assigned as is, so a V1 default node without cdnList leaves CdnList null here
                // and CheckConfigValid reports it as empty; without a default node, the
                // constructor's empty list stays.
                v2.CdnList = v1.Default.CdnList;
            }

            // Resource pack
            if (v1.Default?.Config != null)
            {
                var resConfig = v1.Default.Config;
                // Copied field by field; a null patch list becomes empty and other nulls are kept.
                // If this block is skipped, bundle "default" still names a pack "default" that
                // does not exist, GetPrimaryVersion returns null and CheckConfigValid fails.
                v2.ResourcePacks["default"] = new KRResourcePackConfig
                {
                    Version = resConfig.Version,
                    IndexFile = resConfig.IndexFile,
                    IndexFileMd5 = resConfig.IndexFileMd5,
                    BaseUrl = resConfig.BaseUrl,
                    Size = resConfig.Size,
                    UnCompressSize = resConfig.UnCompressSize,
                    PatchConfigs = resConfig.PatchConfigs ?? new List<KRPatchConfig>(),
                    Folder = resConfig.Folder,
                    ResourcesExcludePath = resConfig.ResourcesExcludePath,
                    ResourcesExcludePathNeedUpdate = resConfig.ResourcesExcludePathNeedUpdate,
                    ZipConfig = resConfig.ZipConfig,
                };
            }

            // Default bundle
            v2.Bundles["default"] = new KRBundleConfig
            {
                ResourcePacks = new List<string> { "default" },
            };

            // Global config
            v2.ConfigSection = new KRGameConfigSection
            {
                KeyFileCheckSwitch = v1.KeyFileCheckSwitch,
                KeyFileCheckList = v1.KeyFileCheckList,
                RHIOptionSwitch = v1.RHIOptionSwitch,
                RHIOptionList = v1.RHIOptionList,
                ExtendCommandSwitch = v1.ExtendCommandSwitch,
                ExtendCommandList = v1.ExtendCommandList,
                FileChunkCheckSwitch = v1.FileChunkCheckSwitch,
                ResValidCheckTimeOut = v1.ResValidCheckTimeOut,
                FingerPrints = v1.FingerPrints,
                Experiment = v1.Experiment,
                FunctionCode = v1.FunctionCode,
            };

            // Gray config
            v2.GrayConfig = v1.GrayConfig;

            // Predownload
            if (v1.PreDownloadConfig?.Config != null)
            {
                // Pre-download is converted only when its pack config exists; a predownload node
                // with just a CDN list is dropped.
                var preConfig = v1.PreDownloadConfig.Config;
                // The nested config gets no ConfigSection or GrayConfig, so its getters return the
                // fixed defaults, not the V1 top-level settings.
                v2.PreDownloadConfig = new KRGameServerConfig
                {
                    CdnList = v1.PreDownloadConfig.CdnList ?? new List<MineVan.KRConfig.KRCdnConfig>(),
                };
                v2.PreDownloadConfig.ResourcePacks["default"] = new KRResourcePackConfig
                {
                    Version = preConfig.Version,
                    IndexFile = preConfig.IndexFile,
                    IndexFileMd5 = preConfig.IndexFileMd5,
                    BaseUrl = preConfig.BaseUrl,
                    Size = preConfig.Size,
                    UnCompressSize = preConfig.UnCompressSize,
                    PatchConfigs = preConfig.PatchConfigs ?? new List<KRPatchConfig>(),
                    Folder = preConfig.Folder,
                    ResourcesExcludePath = preConfig.ResourcesExcludePath,
                    ResourcesExcludePathNeedUpdate = preConfig.ResourcesExcludePathNeedUpdate,
                    ZipConfig = preConfig.ZipConfig,
                };
                // Uses the same pack and bundle naming as the main manifest, so
                // GetPrimaryVersion("default") works on both.
                v2.PreDownloadConfig.Bundles["default"] = new KRBundleConfig
                {
                    ResourcePacks = new List<string> { "default" },
                };
            }

            return v2;
        }

        /// <summary>
        /// Auto-detect format and deserialize: if "default" key exists without "bundles", it's V1.
        /// </summary>
        public static KRGameServerConfig? Deserialize(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                // The JSON is parsed twice: once as a document for format detection, then again by
                // the deserializer.
                if (IsV1Format(json))
                {
                    var v1 = JsonUtils.SafeDeserialize<KRGameServerConfigV1>(json);
                    // A null from the deserializer is passed on; AdaptV1 would otherwise build a
                    // config with no packs.
                    if (v1 == null) return null;
                    return AdaptV1(v1);
                }
                else
                {
                    return JsonUtils.SafeDeserialize<KRGameServerConfig>(json);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; callers get the same null as for empty
                // input.
                _logger.LogError("Deserialize KRGameServerConfig failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Detect if JSON is V1 format: has "default" key but no "bundles" key
        /// </summary>
        public static bool IsV1Format(string json)
        {
            try
            {
                // The using declaration disposes the parsed document, which holds pooled buffers,
                // as soon as the check returns.
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                // The non-short-circuit & evaluates both lookups but gives the same result as &&.
                // Examples: a root with only "default" is V1; "default" plus "bundles", or
                // "bundles" alone, is V2. A root that is not an object makes TryGetProperty throw,
                // and malformed JSON makes Parse throw; both land in the catch and count as V2.
                return doc.RootElement.TryGetProperty("default", out _)
                    & !doc.RootElement.TryGetProperty("bundles", out _);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Old GameServerConfig format (flat with "default" node). Used for V1 backward compat.
    /// </summary>
    public class KRGameServerConfigV1
    {
        /// <summary>
        /// Non-nullable fields with defaults, so an omitted V1 key already has its value before
        /// AdaptV1 copies it into the nullable V2 section.
        /// </summary>
        [JsonPropertyName("default")] public KRResUpdateConfig? Default { get; set; }
        [JsonPropertyName("keyFileCheckSwitch")] public int KeyFileCheckSwitch { get; set; } = 1;
        [JsonPropertyName("keyFileCheckList")] public List<string> KeyFileCheckList { get; set; } = new();
        [JsonPropertyName("RHIOptionSwitch")] public int RHIOptionSwitch { get; set; }
        [JsonPropertyName("RHIOptionList")] public List<KRRHIOption> RHIOptionList { get; set; } = new();
        [JsonPropertyName("commandSwitch")] public int ExtendCommandSwitch { get; set; } = 0;
        [JsonPropertyName("commandList")] public List<MineVan.KRExtendCommand.KRExtendCommand> ExtendCommandList { get; set; } = new();
        [JsonPropertyName("fileChunkCheckSwitch")] public int FileChunkCheckSwitch { get; set; } = 1;
        [JsonPropertyName("resValidCheckTimeOut")] public int ResValidCheckTimeOut { get; set; } = 10;
        [JsonPropertyName("resourcesGray")] public MineVan.KRConfig.MineVanGrayConfig? GrayConfig { get; set; }
        [JsonPropertyName("fingerprints")] public List<string> FingerPrints { get; set; } = new();
        [JsonPropertyName("experiment")] public Dictionary<string, Dictionary<string, string>> Experiment { get; set; } = new();
        [JsonPropertyName("functionCode")] public Dictionary<string, object> FunctionCode { get; set; } = new();
        [JsonPropertyName("predownload")] public KRResUpdateConfig? PreDownloadConfig { get; set; }
    }

    /// <summary>
    /// Wraps a V1 manifest in a code, data and message envelope; required means object initialisers
    /// must set all three.
    /// </summary>
    public class KRGameGrayServerConfigV1
    {
        [JsonPropertyName("code")] public required int Code { get; set; }
        [JsonPropertyName("data")] public required KRGameServerConfigV1 Data { get; set; }
        [JsonPropertyName("message")] public required string Message { get; set; }
    }
}
