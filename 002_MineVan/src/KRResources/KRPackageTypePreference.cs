/*
 * Remembers the user's last chosen package type for each resource id and bundle, kept as one JSON
 * dictionary under a single user-preference key. Read, Write and Remove each load the whole
 * dictionary through ReadAll. Write and Remove then change one entry and save the entire
 * dictionary back. Exceptions are logged and make Read return null and Write or Remove return
 * false.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using MineVan.KRUserPreferenceSettings;
using KRLogModule;
using KRSharedUtils;

namespace KRResources;

/// <summary>
/// 启动器本地记忆「用户上次选择的包体类型」。
/// </summary>
public static class KRPackageTypePreference
{
    private static readonly KRLogger _logger = KRLog.Factory.CreateLogger(nameof(KRPackageTypePreference));

    private const string PREFERENCE_ROOT_KEY = "packageTypePrefs";

    /// <summary>
    /// 按 (resId, bundleName) 存储记忆的用户包体类型条目。
    /// JSON 结构形如：packageTypePrefs = { "resId#default": {"packageType":"min","updatedAtUtc":"..."} }
    /// </summary>
    public class KRPackageTypePrefItem
    {
        [JsonPropertyName("packageType")]
        public string PackageType { get; set; } = "";

        [JsonPropertyName("updatedAtUtc")]
        public string UpdatedAtUtc { get; set; } = "";
    }

    /// <summary>
    /// A null or empty bundle name maps to "default", so Read("r1", null) and Read("r1", "") both
    /// use the key "r1#default".
    /// </summary>
    private static string BuildKey(string resId, string? bundleName)
    {
        var bundle = string.IsNullOrEmpty(bundleName) ? "default" : bundleName;
        return resId + "#" + bundle;
    }

    /// <summary>读取某 (resId, bundle) 的记忆条目，不存在返回 null。</summary>
    public static KRPackageTypePrefItem? Read(string resId, string? bundleName)
    {
        try
        {
            if (string.IsNullOrEmpty(resId))
            {
                return null;
            }

            var dict = ReadAll();
            if (dict == null)
            {
                return null;
            }

            // The lookup is exact on the composed key, and the stored entry is returned without
            // checking its package type.
            return dict.TryGetValue(BuildKey(resId, bundleName), out var item) ? item : null;
        }
        catch (Exception e)
        {
            _logger.LogWarning($"KRPackageTypePreference.Read fail, ErrorCode={e.HResult}, ErrorMessage={e.Message}");
            return null;
        }
    }

    /// <summary>
    /// 写入记忆。
    /// <paramref name="updatedAtUtc"/> 默认为当前 UTC。
    /// </summary>
    public static bool Write(string resId, string? bundleName, string packageType, string? updatedAtUtc = null)
    {
        try
        {
            if (string.IsNullOrEmpty(resId) || string.IsNullOrEmpty(packageType))
            {
                _logger.LogWarning("KRPackageTypePreference.Write skipped: empty resId or packageType");
                return false;
            }

            // This is a read-modify-write of the whole dictionary; when ReadAll returns null, the
            // save starts from a new dictionary holding only this entry.
            var dict = ReadAll() ?? new Dictionary<string, KRPackageTypePrefItem>();
            var key = BuildKey(resId, bundleName);
            // A caller-supplied timestamp is stored as given; otherwise the current UTC time in
            // round-trip "o" format is used.
            dict[key] = new KRPackageTypePrefItem
            {
                PackageType = packageType.Trim(),
                UpdatedAtUtc = string.IsNullOrEmpty(updatedAtUtc)
                    ? DateTime.UtcNow.ToString("o")
                    : updatedAtUtc
            };

            var json = JsonUtils.SafeSerialize(dict);
            var ok = KRUserPreference.Instance.UpdateUserPreference(PREFERENCE_ROOT_KEY, json);
            _logger.LogInformation(
                $"KRPackageTypePreference.Write resId={resId}, bundle={bundleName}, packageType={packageType}, ok={ok}");
            return ok;
        }
        catch (Exception e)
        {
            _logger.LogWarning($"KRPackageTypePreference.Write fail, ErrorCode={e.HResult}, ErrorMessage={e.Message}");
            return false;
        }
    }

    /// <summary>删除某 (resId, bundle) 的记忆条目。</summary>
    public static bool Remove(string resId, string? bundleName)
    {
        try
        {
            if (string.IsNullOrEmpty(resId))
            {
                // Having nothing to remove counts as success: an empty id, no stored dictionary,
                // or no matching key each return true without writing.
                return true;
            }

            var dict = ReadAll();
            if (dict == null || dict.Count == 0)
            {
                return true;
            }

            var key = BuildKey(resId, bundleName);
            if (!dict.Remove(key))
            {
                return true;
            }

            var json = JsonUtils.SafeSerialize(dict);
            var ok = KRUserPreference.Instance.UpdateUserPreference(PREFERENCE_ROOT_KEY, json);
            _logger.LogInformation($"KRPackageTypePreference.Remove resId={resId}, bundle={bundleName}, ok={ok}");
            return ok;
        }
        catch (Exception e)
        {
            _logger.LogWarning($"KRPackageTypePreference.Remove fail, ErrorCode={e.HResult}, ErrorMessage={e.Message}");
            return false;
        }
    }

    private static Dictionary<string, KRPackageTypePrefItem>? ReadAll()
    {
        // The raw value is the JSON text saved by Write and Remove; an empty value means nothing
        // is stored yet, and the method returns null.
        var raw = KRUserPreference.Instance.ReadUserPreference(PREFERENCE_ROOT_KEY);
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }

        return JsonUtils.SafeDeserialize<Dictionary<string, KRPackageTypePrefItem>>(raw);
    }
}
