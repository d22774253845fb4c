/*
 * Describes file-index records read from JSON: a mixed entry groups files under one destination,
 * each file carries size, MD5 and optional byte-range chunks, and a path/modify-time pair records
 * a timestamp. Properties marked JsonIgnore are set at runtime and are neither read from nor
 * written to JSON. The static helpers decide whether two file records match, either by size plus
 * MD5 or chunk by chunk.
 */
using System.Text.Json.Serialization;

namespace KRResources;

public class KRMixedFileInfo
{
    [JsonPropertyName("dest")]
    public string Dest { get; set; } = string.Empty;

    [JsonPropertyName("entries")]
    public List<KRFileInfo> Entries { get; set; } = new List<KRFileInfo>();

    [JsonIgnore]
    public string SourcePackName { get; set; } = "";

    /// <summary>
    /// 返回entries大小之和
    /// </summary>
    public long GetEntriesSize()
    {
        // Sums every entry's Size, and an empty or null list gives 0; for example, entries of 100
        // and 250 give 350.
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

/// <summary>
/// One file of an index: its path relative to the install dir, size, MD5 and optional chunk list.
/// Compares by size, so a descending sort puts the largest files first.
/// </summary>
public class KRFileInfo : IComparable<KRFileInfo>
{
    [JsonPropertyName("dest")]
    public string Path { get; set; } = string.Empty;

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("md5")]
    public string Md5 { get; set; } = string.Empty;

    [JsonPropertyName("fromFolder")]
    public string? FromFolder { get; set; }

    [JsonPropertyName("chunkInfos")]
    public List<KRFileChunkInfo>? ChunkInfos { get; set; }

    [JsonIgnore]
    public string SourcePackName { get; set; } = "";

    [JsonIgnore]
    public bool IsDownloading { get; set; }

    public int CompareTo(KRFileInfo? other)
    {
        // Any instance ranks above null, and equal sizes compare as 0, so records of the same size
        // have no guaranteed order after a sort.
        return other == null ? 1 : Size.CompareTo(other.Size);
    }

    public static bool IsSameFile(KRFileInfo a, KRFileInfo b)
    {
        // Case is ignored in the MD5 hex, so "AB12" and "ab12" with equal sizes count as the same
        // file; the path is not compared.
        return a.Size == b.Size && string.Equals(a.Md5, b.Md5, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsAllChunkSame(KRFileInfo a, KRFileInfo b)
    {
        // A missing chunk list on either side, or differing chunk counts, gives false even when
        // the whole-file MD5 matches.
        if (a.ChunkInfos == null || b.ChunkInfos == null || a.ChunkInfos.Count != b.ChunkInfos.Count)
        {
            return false;
        }
        for (int i = 0; i < a.ChunkInfos.Count; i++)
        {
            var x = a.ChunkInfos[i];
            var y = b.ChunkInfos[i];
            // Chunks are matched by position, so the same ranges listed in a different order
            // compare unequal.
            if (x.Start != y.Start || x.End != y.End || !string.Equals(x.Md5, y.Md5, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }
}

public class KRFileChunkInfo
{
    [JsonPropertyName("start")]
    public long Start { get; set; }

    [JsonPropertyName("end")]
    public long End { get; set; }

    [JsonPropertyName("md5")]
    public string Md5 { get; set; } = string.Empty;
}
