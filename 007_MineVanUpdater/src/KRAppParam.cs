/*
 * Plain data types that hold the updater's startup settings. KRAppParamParser fills a KRAppParam
 * from command-line values. It deserializes KRUpdateParam and KRExperimentParam from JSON by their
 * JsonPropertyName keys, and builds the font and crash parameters key by key.
 * KRUpdateParam.IsValid, which calls MineVanResourceParam.IsValid, decides whether the update data
 * is usable.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MineVanUpdater
{
    /// <summary>
    /// cdn setting
    /// </summary>
    public class KRCdnInfo
    {
        /// <summary>
        /// All four members are required, so System.Text.Json rejects a cdnList entry that lacks
        /// any of these keys. That error fails the whole --data object, and the parser then falls
        /// back to an empty KRUpdateParam, whose empty CdnList makes IsValid return false.
        /// </summary>
        [JsonPropertyName("url")]
        public required string Url { get; set; } = "";

        [JsonPropertyName("K1")]
        public required int K1 { get; set; } = 1;

        [JsonPropertyName("K2")]
        public required int K2 { get; set; } = 1;
        
        [JsonPropertyName("P")]
        public required int P { get; set; }

        public override string ToString()
        {
            return $"Url: {Url}, K1: {K1}, K2: {K2}, P: {P}";
        }
    }
    
    /// <summary>
    /// data param for updater app
    /// </summary>
    public class KRUpdateParam
    {
        /// <summary>
        /// CDN 下载列表
        /// </summary>
        [JsonPropertyName("cdnList")]
        public List<KRCdnInfo> CdnList { get; set; } = new List<KRCdnInfo>();

        /// <summary>
        /// 解压位置
        /// </summary>
        [JsonPropertyName("unzipPath")]
        public string UnzipPath { get; set; } = string.Empty;

        /// <summary>
        /// 启动器资源更新所需参数
        /// </summary>
        [JsonPropertyName("resource")]
        public MineVanResourceParam Resource { get; set; } = new MineVanResourceParam();
        
        /// <summary>
        /// Passes only when at least one CDN entry exists, an unzip path is set and the resource
        /// block passes its own check; the CDN entries themselves are not inspected.
        /// </summary>
        public bool IsValid()
        {
            return CdnList.Count != 0 && !string.IsNullOrEmpty(UnzipPath) && Resource.IsValid();
        }
    }

    /// <summary>
    /// The "resource" object of --data, with the keys the launcher's KRUpdaterProcessBuilder writes.
    /// </summary>
    public class MineVanResourceParam
    {
        [JsonPropertyName("path")]
        public string Path { get; set; } = string.Empty;

        [JsonPropertyName("md5")]
        public string Md5 { get; set; } = string.Empty;

        /// <summary> filechecklist.json MD5 </summary>
        [JsonPropertyName("fileCheckListMd5")]
        public string FileCheckListMd5 { get; set; } = string.Empty;

        [JsonPropertyName("size")]
        public long Size { get; set; }

        [JsonPropertyName("version")]
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// FileCheckListMd5 is not checked. Version must parse as System.Version, which needs at
        /// least major.minor: "1.2.3" passes, while "1" or "v1.2" fail, as does a Size of 0.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrEmpty(Path)
                   && !string.IsNullOrEmpty(Md5)
                   && Size > 0
                   && System.Version.TryParse(Version, out _);
        }
    }

    /// <summary>
    /// The fields of --crashSight; EnableDebug is "1" or "0".
    /// </summary>
    public class KRCrashSightParam
    {
        public string? CrashServerUrl { get; init; }
        public string? AppId { get; init; }
        public string? Version { get; init; }
        public string? UserId { get; init; }
        /// <summary>
        /// Held as the string "1" or "0" because the parser reads every field with GetString; all
        /// fields stay null when parsing fails.
        /// </summary>
        public string? EnableDebug { get; init; }
        public string? Workspace { get; init; }
    }

    /// <summary>
    /// When --experiment is absent, KRAppParam keeps its default instance; when the JSON omits a
    /// key, that property keeps the default shown here (CDN selection on, 3000 ms).
    /// </summary>
    public class KRExperimentParam
    {
        /// <summary>
        /// 是否开启 CDN 选择，默认 true
        /// </summary>
        [JsonPropertyName("enableCDNSelect")]
        public bool EnableCDNSelect { get; set; } = true;

        /// <summary>
        /// 测速时长(单位为毫秒)
        /// </summary>
        [JsonPropertyName("CDNTestDuration")]
        public int CDNTestDuration { get; set; } = 3000;
    }

    public class KRFontParam
    {
        public string Path { get; init; }
        public string Name { get; init; }
    }

    /// <summary>
    /// 启动器更新程序参数
    /// </summary>
    public class KRAppParam
    {
        /// <summary>
        /// Properties without an initializer stay null when their argument is not passed; only
        /// ExperimentParam has an instance from the start.
        /// </summary>
        public string LogDir { get; set; }
        public string Lang { get; set; }
        public string UpdateFrom { get; set; }
        public string Skin { get; set; }
        public KRFontParam Font { get; set; }
        public KRUpdateParam UpdateParam { get; set; }
        public KRCrashSightParam CrashSightParam { get; set; }
        public KRExperimentParam ExperimentParam { get; set; } = new KRExperimentParam();
    }
}
