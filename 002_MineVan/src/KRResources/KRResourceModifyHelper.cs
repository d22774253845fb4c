/*
 * Loads and saves a list of KRFileModifyTimeEntry records as JSON text in a cache file. Loading
 * falls back to an empty list when the file is missing, when deserialization yields null, or when
 * reading throws. Saving creates the parent directory first. Both methods log read or write
 * failures instead of rethrowing them, so callers get no failure signal from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using KRLogModule;

namespace KRResources;

public class KRResourceModifyHelper
{
    private static readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRResourceModifyHelper>();

    public static List<KRFileModifyTimeEntry> LoadModifyTimeEntries(string modifyCacheFilePath)
    {
        var modifyTimeEntries = new List<KRFileModifyTimeEntry>();
        try
        {
            if (!File.Exists(modifyCacheFilePath))
            {
                _logger.LogInformation("Modify time cache file: {dataFilePath} do not exist", new object[] { modifyCacheFilePath });
                return modifyTimeEntries;
            }

            var deserializedEntries = KRSharedUtils.JsonUtils.Deserialize<List<KRFileModifyTimeEntry>>(File.ReadAllText(modifyCacheFilePath));
            // A null result keeps the empty list, so this method returns a list on every path
            // rather than null.
            if (deserializedEntries != null)
            {
                modifyTimeEntries = deserializedEntries;
            }
        }
        catch (Exception e)
        {
            _logger.LogError("Failed to read data from file:{dataFilePath}", new object[] { modifyCacheFilePath }, null, e);
        }

        return modifyTimeEntries;
    }

    public static void SaveModifyTimeEntries(string modifyCacheFilePath, List<KRFileModifyTimeEntry> entries)
    {
        var data = KRSharedUtils.JsonUtils.SafeSerialize(entries);
        try
        {
            var directory = Path.GetDirectoryName(modifyCacheFilePath);
            // For a bare file name such as "cache.json" the directory part is empty, so directory
            // creation is skipped and the file is written relative to the current directory.
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(modifyCacheFilePath, data);
        }
        catch (Exception e)
        {
            _logger.LogError("Failed to write data to file:{dataFilePath}", new object[] { modifyCacheFilePath }, null, e);
        }
    }
}
