/*
 * Keeps a per-bundle total of download time in a JSON file inside the cache directory. The update
 * method reads the file and adds the new time to the stored total only when the record's type and
 * both versions match; otherwise it starts over from the new time, then writes the file back. The
 * get method returns the stored total under the same match, or 0. Errors in either method are
 * logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using KRLogModule;
using KRSharedUtils;

namespace KRResources
{
    /// <summary>
    /// 更新记录Json缓存
    /// </summary>
    public class DownloadRecordCache
    {
        /// <summary>
        /// Keyed by bundle name with the default, case-sensitive string comparer, so each bundle
        /// holds one record for its latest type and version pair.
        /// </summary>
        public Dictionary<string,DownloadRecord> Records { get; set; } = new Dictionary<string, DownloadRecord>();
    }

    /// <summary>
    /// 更新记录
    /// </summary>
    public class DownloadRecord
    {
        public string UsingVersion { get; set; } = string.Empty;
        public string TargetVersion { get; set; }  = string.Empty;
        public long CostTime { get; set; }
        public string Type { get; set; } = string.Empty;
    }

    public class UpdateWatch
    {
        private static readonly KRLogger _logger = KRLog.Factory.CreateLogger<UpdateWatch>();

        /// <summary>
        /// 更新下载消耗的时间缓存, 与GetDownloadingConsumingTime配对使用
        /// </summary>
        public static void UpdateDownloadingConsumingCache(string type, string usingVersion, string targetVersion, long costTime, string cacheDirPath, string bundleName)
        {
            try
            {
                string filePath = PathUtils.Normalize(PathUtils.Combine(cacheDirPath, "KRDownloadRecordCache.json"));
                DownloadRecordCache cache = null;
                if (File.Exists(filePath))
                {
                    // 读取文件中的JSON内容并解析为对象
                    cache = JsonUtils.SafeDeserialize<DownloadRecordCache>(File.ReadAllText(filePath));
                }

                if (cache == null)
                {
                    cache = new DownloadRecordCache();
                }
                long length = 0;
                // Example: a stored 30 with the same type and versions plus a new 20 saves 50. A
                // different target version saves just 20 and replaces the old record.
                if(cache.Records.TryGetValue(bundleName, out var record))
                {
                    if(record.UsingVersion == usingVersion
                        && record.TargetVersion == targetVersion
                        && record.Type == type)
                    {
                        length = record.CostTime;
                    }
                }
                length += costTime;
                cache.Records[bundleName] = new DownloadRecord
                {
                    UsingVersion = usingVersion,
                    TargetVersion = targetVersion,
                    CostTime = length,
                    Type = type
                };

                // 将更新后的对象转换为JSON字符串
                string updatedJson = JsonUtils.Serialize(cache);

                // 将更新后的JSON字符串写回文件
                FileUtils.EnsureDir(cacheDirPath);
                // Rewrites the whole file each time, keeping the other bundles' records.
                File.WriteAllText(filePath, updatedJson);
            }
            catch (Exception e)
            {
                _logger.LogWarning("UpdateDownloadingConsumingCache Fail, ErrorCode: " + e.HResult + ", ErrorMessage: " + e.Message);
            }
        }

        public static long GetDownloadingConsumingTime(string type, string usingVersion, string targetVersion, string cacheDirPath, string bundleName)
        {
            long length = 0;
            try
            {
                string filePath = PathUtils.Normalize(PathUtils.Combine(cacheDirPath, "KRDownloadRecordCache.json"));
                if (File.Exists(filePath))
                {
                    // 读取文件中的JSON内容并解析为对象
                    var cache = JsonUtils.Deserialize<DownloadRecordCache>(File.ReadAllText(filePath));
                    // Returns 0 when the file, the record or a matching type and version pair is
                    // missing. A parse failure is caught below and also yields 0.
                    if (cache?.Records.TryGetValue(bundleName, out var record) ?? false)
                    {
                        if(record.UsingVersion == usingVersion
                            && record.TargetVersion == targetVersion
                            && record.Type == type)
                        {
                            length = record.CostTime;
                        }

                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning("GetDownloadingConsumingTime Fail, ErrorCode: " + e.HResult + ", ErrorMessage: " + e.Message);
            }
            return length;
        }
    }

    
}
