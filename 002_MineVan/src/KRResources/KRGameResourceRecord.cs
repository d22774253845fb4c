using System.Text.Json.Serialization;
using KRSharedUtils;

namespace KRResources;

/// <summary>
/// Record of the files installed in the game dir (LocalGameResources.json), in the index file's
/// "resource" shape.
/// </summary>
public class KRGameResourceRecord
{
    [JsonPropertyName("resource")]
    public List<KRFileInfo> Resource { get; set; } = new List<KRFileInfo>();

    /// <summary>
    /// Adds the given files, replacing entries of the same path.
    /// </summary>
    public void UpdateResource(List<KRFileInfo> fileInfos)
    {
        var paths = new HashSet<string>(fileInfos.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        Resource.RemoveAll(f => paths.Contains(f.Path));
        Resource.AddRange(fileInfos);
    }

    public void DeleteResource(List<string> paths)
    {
        var deleted = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        Resource.RemoveAll(f => deleted.Contains(f.Path));
    }

    /// <summary>
    /// Null when the file is missing or unreadable.
    /// </summary>
    public static KRGameResourceRecord? Get(string path)
    {
        return File.Exists(path) ? JsonUtils.SafeDeserialize<KRGameResourceRecord>(File.ReadAllText(path)) : null;
    }

    public static void Save(KRGameResourceRecord record, string path)
    {
        FileUtils.WriteAtomic(JsonUtils.Serialize(record), path);
    }
}

/// <summary>
/// The older install record (version.txt) that KRResourceConfig migrates into LocalGameResources.json.
/// </summary>
public class KRVersion
{
    [JsonPropertyName("historyGameList")]
    public List<OldFileInfo> HistoryGameList { get; set; } = new List<OldFileInfo>();

    public static KRVersion? Get(string path)
    {
        return File.Exists(path) ? JsonUtils.SafeDeserialize<KRVersion>(File.ReadAllText(path)) : null;
    }
}

public class OldFileInfo
{
    [JsonPropertyName("dest")]
    public string Dest { get; set; } = string.Empty;

    [JsonPropertyName("md5")]
    public string Md5 { get; set; } = string.Empty;

    [JsonPropertyName("size")]
    public long Size { get; set; }
}
