using System.Text.Json.Serialization;

namespace KRResources;

public class KRMixedFileInfo
{
    [JsonPropertyName("dest")]
    public string Dest { get; set; } = string.Empty;

    [JsonPropertyName("entries")]
    public List<KRFileInfo> Entries { get; set; } = new List<KRFileInfo>();

    /// <summary>
    /// Kept out of JSON; it is set in memory only and is empty after deserialization.
    /// </summary>
    [JsonIgnore]
    public string SourcePackName { get; set; } = "";

    /// <summary>
    /// 返回entries大小之和
    /// </summary>
    public long GetEntriesSize()
    {
        // Sums entry sizes; returns 0 when Entries is null or empty. A sum past long.MaxValue
        // would overflow without a check.
        long size = 0;
        if (Entries != null && Entries.Count > 0)
        {
            foreach (var entry in Entries)
                size += entry.Size;
        }
        return size;
    }
}

public class KRFileModifyTimeEntry
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    [JsonPropertyName("modifyTime")]
    public long ModifyTime { get; set; } = 0;
}
