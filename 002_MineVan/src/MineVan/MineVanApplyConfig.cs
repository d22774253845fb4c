/*
 * Records the progress of applying a patch as JSON at a given path: a version, an appId, a state
 * that is one of the three string constants, and a patched index that starts at -1. Save replaces
 * the file by deleting and rewriting it, and lets exceptions propagate. Get returns null for an
 * empty path, a missing file or any read or parse failure.
 */
using KRSharedUtils;
using System.IO;
using System.Text.Json.Serialization;

namespace MineVan
{
    public class MineVanApplyConfig
    {
        public static readonly string STATE_PATCHING = "patching";
        public static readonly string STATE_COMPLETED = "completed";
        public static readonly string STATE_INITIALIZED = "initialized";

        [JsonPropertyName("version")]
        public string Version { get; set; } = string.Empty;
        [JsonPropertyName("state")]
        public string State { get; set; } = STATE_INITIALIZED;
        [JsonPropertyName("patchedIndex")]
        public int PatchedIndex { get; set; } = -1;
        [JsonPropertyName("appId")]
        public string AppId{ get; set; } = "";

        public static void Save(MineVanApplyConfig applyConfig, string configPath)
        {
            string jsonString = JsonUtils.Serialize(applyConfig);
            // Because the file is deleted first, a failed write can leave no file at all, which
            // Get then reports as null.
            FileUtils.DeleteFile(configPath);
            FileUtils.Write(jsonString, configPath);
        }

        public static MineVanApplyConfig Get(string configPath)
        {
            try
            {
                if (string.IsNullOrEmpty(configPath))
                {
                    return null;
                }
                if (!File.Exists(configPath))
                {
                    return null;
                }
                return JsonUtils.Deserialize<MineVanApplyConfig>(File.ReadAllText(configPath));
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
