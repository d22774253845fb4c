/*
 * Carries a download-completion marker as JSON: a state string plus flags for whether pre-download
 * applies and has completed.
 */
using System.Text.Json.Serialization;

namespace KRResources;

// 下载完成标记状态类
public class BundleDownloadState
{
    [JsonPropertyName("state")]
    public string State { get; set; } = "";

    [JsonPropertyName("isPreDownload")]
    public bool IsPreDownload { get; set; }

    [JsonPropertyName("isPreDownloadComplete")]
    public bool IsPreDownloadComplete { get; set; }
}
