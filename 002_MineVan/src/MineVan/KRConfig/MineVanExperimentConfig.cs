/*
 * Plain JSON data classes for launcher resource settings: a "default" resource entry plus an
 * optional "experiment" entry. The experiment entry holds an optional component list and a list of
 * WebView2 blacklist strings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MineVan.KRConfig;

/// <summary>
/// Each field starts empty or 0, so keys missing from the JSON leave these defaults instead of
/// null.
/// </summary>
public class MineVanComponentResourceInfo
{
    #region Properties

    /// <summary>
    /// 业务包Id
    /// </summary>
    [JsonPropertyName("Id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// cdn地址
    /// </summary>
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// 文件md5
    /// </summary>
    [JsonPropertyName("md5")]
    public string Md5 { get; set; } = string.Empty;

    /// <summary>
    /// 文件大小
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; set; } = 0;

    /// <summary>
    /// 文件MD5列表MD5
    /// </summary>
    [JsonPropertyName("fileCheckListMd5")]
    public string FileCheckListMd5 { get; set; } = string.Empty;

    /// <summary>
    /// 客户端版本号
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;
    #endregion
}

public class MineVanExperimentResource
{
    #region Properties

    /// <summary>
    /// Stays null when the key is absent, so callers must check it before iterating.
    /// </summary>
    [JsonPropertyName("componentList")]
    public List<MineVanComponentResourceInfo>? ComponentList { get; set; }

    /// <summary>
    /// Starts as an empty list, so an absent key still gives a list to iterate.
    /// </summary>
    [JsonPropertyName("webView2BlackList")]
    public List<string> WebView2BlackList { get; set; } = new List<string>();

    #endregion
}

/// <summary>
/// Experiment stays null when the JSON has no "experiment" key, while LauncherResource always
/// starts with a fresh instance.
/// </summary>
public class MineVanExperimentConfig
{
    /// <summary>
    /// 默认启动器资源
    /// </summary>
    [JsonPropertyName("default")]
    public MineVanResource LauncherResource { get; set; } = new MineVanResource();

    /// <summary>
    /// 系统自定义的启动器资源
    /// </summary>
    [JsonPropertyName("experiment")]
    public MineVanExperimentResource? Experiment { get; set; }
}
