/*
 * Holds the installed-game record as JSON: an app id, a top-level version and state, and a
 * per-bundle version, state and resource pack list. Bundle data is the working copy. Save copies
 * the "default" bundle's version and state into the top-level fields before writing, and Get or
 * GetOrCreate load the record back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using KRSharedUtils;
using KRLogModule;

namespace KRResources;

/// <summary>
/// bundle 级安装数据
/// </summary>
public class BundleInstalledInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";
    [JsonPropertyName("state")]
    public string State { get; set; } = "";
    [JsonPropertyName("resourcePacks")]
    public List<string> ResourcePacks { get; set; } = new();
}

/// <summary>
/// 游戏自身安装数据配置
/// </summary>
public class KRInstalledConfig
{
    public static readonly string STATE_MOVING = "moving"; // 中断状态:移动还未完成
    public static readonly string STATE_REPAIRING = "repairing"; // 中断状态:修复还未完成

    // AppID
    [JsonPropertyName("appId")]
    public string AppId { get; set; } = "";
    // 版本号
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";
    // 安装状态
    [JsonPropertyName("state")]
    public string State { get; set; } = "";
    // bundle 安装数据
    [JsonPropertyName("bundles")]
    public Dictionary<string, BundleInstalledInfo> Bundles { get; set; } = new();


    /// <summary>
    /// 获取或创建 bundle 级安装数据
    /// bundle-first 读取入口
    /// </summary>
    public BundleInstalledInfo GetOrCreateBundle(string bundleName)
    {
        // An empty bundle is created and stored on first access, so later reads return that same
        // instance.
        if (!Bundles.TryGetValue(bundleName, out var bundle))
        {
            bundle = new BundleInstalledInfo();
            Bundles[bundleName] = bundle;
        }

        return bundle;
    }

    /// <summary>
    /// 读取 bundle 级安装数据,不存在时返回 null
    /// bundle-first 读取入口 
    /// </summary>
    public BundleInstalledInfo? GetBundle(string bundleName)
    {
        // Unlike GetOrCreateBundle, this never adds an entry.
        Bundles.TryGetValue(bundleName, out var bundle);
        return bundle;
    }

    /// <summary>
    /// 保存配置(先同步 default bundle 到顶层字段)
    /// </summary>
    public static void Save(KRInstalledConfig config, string configPath)
    {
        // The sync runs before serializing, so top-level values set directly are overwritten
        // whenever a default bundle exists.
        config.SyncDefaultBundleToTopLevel();
        FileUtils.WriteAtomic(JsonUtils.Serialize(config), configPath);
    }

    /// <summary>
    /// version/state 为 default bundle 的顶层外观字段
    /// </summary>
    public void SyncDefaultBundleToTopLevel()
    {
        // Without a "default" bundle, the top-level fields are left as they are.
        if (Bundles.TryGetValue("default", out var bundleInfo))
        {
            Version = bundleInfo.Version;
            State = bundleInfo.State;
        }
    }

    /// <summary>
    /// 获取 不存在时则创建
    /// </summary>
    public static KRInstalledConfig GetOrCreate(string configPath, string appId)
    {
        var installedConfig = Get(configPath);
        if (installedConfig == null)
        {
            // The new config exists only in memory; nothing is written until Save.
            installedConfig = new KRInstalledConfig { AppId = appId };
        }

        return installedConfig;
    }

    // 将 UpdateInfo 合并到 bundle 级安装数据
    public void UpdateBundleFromUpdateInfo(KRUpdateInfo updateInfo)
    {
        var bundleName = updateInfo.BundleName;
        var bundleInfo = GetOrCreateBundle(bundleName);
        // Only Version is copied; the bundle's State is left unchanged.
        bundleInfo.Version = updateInfo.Version;

        // A null or empty pack list keeps the previously recorded packs rather than clearing them.
        if (updateInfo.PackUpdateInfos != null && updateInfo.PackUpdateInfos.Count > 0)
        {
            bundleInfo.ResourcePacks = updateInfo.PackUpdateInfos.Select(p => p.PackName).ToList();
        }
    }

    /// <summary>
    /// 获取安装数据(若不存在则返回 null )
    /// </summary> 
    public static KRInstalledConfig? Get(string configPath)
    {
        try
        {
            if (string.IsNullOrEmpty(configPath)) return null;
            // A missing file is a normal null result and is not logged; read or parse errors are
            // logged and also give null.
            if (!File.Exists(configPath)) return null;
            string contents = File.ReadAllText(configPath);
            return JsonUtils.Deserialize<KRInstalledConfig>(contents);
        }
        catch (Exception e)
        {
            _logger.LogError("Failed to read KRInstalledConfig: " + e.Message);
            return null;
        }
    }

    private static readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRInstalledConfig>();
}
