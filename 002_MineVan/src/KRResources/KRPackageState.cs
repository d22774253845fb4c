using System.Text.Json.Serialization;

namespace KRResources;

/// <summary>
/// Launcher 写入游戏目录本地的包体状态 JSON 格式。
/// </summary>
public class KRPackageState
{
    /// <summary>
    /// Starts at 1 and is written as 1 whenever a new state object is created.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 1;

    /// <summary>key 为 tier 字面量</summary>
    [JsonPropertyName("tiers")]
    public Dictionary<string, KRPackageTierState>? Tiers { get; set; }
}

/// <summary>
/// One entry per tier; PackageType is "max" or "min" when written through the helper, UpdatedAtUtc
/// is a round-trip "o" timestamp.
/// </summary>
public class KRPackageTierState
{
    /// <summary>max / min</summary>
    [JsonPropertyName("packageType")]
    public string PackageType { get; set; } = "";

    [JsonPropertyName("updatedAtUtc")]
    public string UpdatedAtUtc { get; set; } = "";
}
