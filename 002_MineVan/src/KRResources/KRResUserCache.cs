/*
 * A serializable record of where a resource id is installed and under which bundle.
 * System.Text.Json maps its properties to the camelCase names given in the attributes.
 */
using System.Text.Json.Serialization;
using KRSharedUtils;

namespace KRResources;

/// <summary>
/// 记录下来的用户资源缓存
/// </summary>
public class KRResUserCache
{
    /// <summary>
    /// 资源id
    /// </summary>
    [JsonPropertyName("resId")]
    public string ResId { get; set; } = "";

    private string _installDirPath = "";

    /// <summary>
    /// 安装目录
    /// </summary>
    [JsonPropertyName("installDirPath")]
    public string InstallDirPath
    {
        // The stored value is kept exactly as set, including when a deserializer sets it, and is
        // normalized again on every read.
        get { return PathUtils.Normalize(_installDirPath); }
        set { _installDirPath = value; }
    }

    /// <summary>
    /// 客户端 bundle 名称（默认为 "default"）
    /// </summary>
    [JsonPropertyName("bundleName")]
    public string BundleName { get; set; } = "default";

    /// <summary>
    /// BundleName falls back to "default" only when the argument is omitted; an explicit null is
    /// stored as given.
    /// </summary>
    public KRResUserCache(string resId, string installDirPath, string bundleName = "default")
    {
        ResId = resId;
        InstallDirPath = installDirPath;
        BundleName = bundleName;
    }
}
