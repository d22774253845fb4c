/*
 * Models a resource index file: per-file lists, deletions, zip, patch and group infos, the apply
 * types it supports and tag rules. KRIndexFileFactory deserializes the JSON and copies the fields
 * into an instance built with the caller's apply type. Resource then picks the group file list or
 * the normal one based on that type, the applyTypes list and whether a group list exists.
 */
using System.Text.Json.Serialization;

namespace KRResources
{
    public class KRGroupFileInfo
    {
        [JsonPropertyName("dest")] public string Dest { get; set; } = string.Empty;
        [JsonPropertyName("srcFiles")] public List<KRFileInfo> SrcFiles { get; set; } = new List<KRFileInfo>();
        [JsonPropertyName("dstFiles")] public List<KRFileInfo> DstFiles { get; set; } = new List<KRFileInfo>();

        /// <summary>
        /// Ignored by JSON, so it is empty after deserialization and has to be set by whatever code
        /// loads the group.
        /// </summary>
        [JsonIgnore] public string SourcePackName { get; set; } = "";

        /// <summary>
        /// Sums Size over the source files, and an empty list gives 0. Example: sources of 100 and
        /// 250 give 350.
        /// </summary>
        public long GetSourceFilesSize()
        {
            long size = 0;
            foreach (var file in SrcFiles)
            {
                size += file.Size;
            }

            return size;
        }

        public long GetDestinationFilesSize()
        {
            long size = 0;
            foreach (var file in DstFiles)
            {
                size += file.Size;
            }

            return size;
        }
    }

    public class KRApplyType
    {
        /// <summary>
        /// The empty string is the apply type of an instance made by the parameterless constructor,
        /// which the JSON deserializer uses.
        /// </summary>
        public static readonly string Default = "";
        public static readonly string Patch = "patch";
        public static readonly string Group = "group";
        public static readonly string Zip = "zip";
    }

    public class KRIndexFile
    {
        /// <summary>
        /// Set only by the constructors and read by Resource; it is not part of the JSON.
        /// </summary>
        string _targetApplyType;

        [JsonPropertyName("resource")] public List<KRFileInfo>? normalResource { get; set; }

        [JsonPropertyName("groupResource")] public List<KRFileInfo>? groupResource { get; set; }

        [JsonPropertyName("deleteFiles")] public List<string>? DeleteFiles { get; set; }

        [JsonPropertyName("zipInfos")] public List<KRMixedFileInfo>? ZipInfos { get; set; }

        [JsonPropertyName("patchInfos")] public List<KRMixedFileInfo>? PatchInfos { get; set; }

        [JsonPropertyName("groupInfos")] public List<KRGroupFileInfo>? GroupInfos { get; set; }

        [JsonPropertyName("applyTypes")] public List<string>? applyTypes { get; set; }

        [JsonPropertyName("tagGroups")] public Dictionary<string, KRTagRule>? TagGroups { get; set; }

        public KRIndexFile()
        {
            _targetApplyType = KRApplyType.Default;
        }

        public KRIndexFile(string targetApplyType)
        {
            _targetApplyType = targetApplyType;
        }

        [JsonIgnore] public string ApplyTypeForFilter => _targetApplyType;

        [JsonIgnore]
        public List<KRFileInfo>? Resource
        {
            get
            {
                // All three conditions must hold. Example: an instance built with "group",
                // applyTypes ["patch","group"] and a group list present returns the group list;
                // with applyTypes ["patch"] or a null group list it returns the normal list, which
                // may itself be null.
                if (_targetApplyType == KRApplyType.Group && applyTypes != null && applyTypes.Contains(_targetApplyType) && groupResource != null)
                {
                    return groupResource;
                }

                return normalResource;
            }
        }
    }

    public class KRTagRule
    {
        [JsonPropertyName("prefixes")] public List<string>? Prefixes { get; set; }
        [JsonPropertyName("exact")] public List<string>? Exact { get; set; }
        [JsonPropertyName("exclude_prefixes")] public List<string>? ExcludePrefixes { get; set; }
    }

    public class KRIndexFileFactory
    {
        public KRIndexFileFactory(string content, string applyType)
        {
            _content = content;
            _applyType = applyType;
        }

        public KRIndexFile? Create()
        {
            // The deserializer builds the object through the parameterless constructor, so its
            // apply type is Default; the copy below is how the requested type gets in.
            var indexFile = KRSharedUtils.JsonUtils.Deserialize<KRIndexFile>(_content);
            if (indexFile != null)
            {
                // The lists and dictionaries are shared with the temporary instance, not
                // duplicated.
                return new KRIndexFile(_applyType)
                {
                    DeleteFiles = indexFile.DeleteFiles,
                    groupResource = indexFile.groupResource,
                    normalResource = indexFile.normalResource,
                    applyTypes = indexFile.applyTypes,
                    PatchInfos = indexFile.PatchInfos,
                    GroupInfos = indexFile.GroupInfos,
                    ZipInfos = indexFile.ZipInfos,
                    TagGroups = indexFile.TagGroups,
                };
            }

            return null;
        }

        string _content;
        string _applyType;
    }
}
