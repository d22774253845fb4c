/*
 * Holds three settings serialized to JSON under the names cmdOption, set and type, and reads or
 * writes them as a whole file at a given path; the defaults apply when a field is absent. Get
 * returns null when the file is missing or when reading or parsing throws, logging the latter.
 * Save logs write failures instead of throwing them.
 */
using KRLogModule;
using KRSharedUtils;
using System;
using System.IO;
using System.Text.Json.Serialization;

namespace MineVan
{
    public class KRRHISetting
    {
        [JsonPropertyName("cmdOption")]
        public string CmdOption { get; set; } = "";
        [JsonPropertyName("set")]
        public int Set { get; set; } = 1;

        [JsonPropertyName("type")]
        public string Type { get; set; } = "backupControl";

        public static KRRHISetting Get(string cacheFilePath)
        {
            KRLogger log = KRLog.Factory.CreateLogger<KRRHISetting>();
            if (!File.Exists(cacheFilePath))
            {
                return null;
            }

            try
            {
                // Whatever SafeDeserialize returns, including null, is passed back unchanged.
                return JsonUtils.SafeDeserialize<KRRHISetting>(File.ReadAllText(cacheFilePath));
            }
            catch (Exception ex)
            {
                log.LogError($"Read RHISetting Fail, ErrorCode: {ex.HResult}, ErrorMessage: {ex.Message}");
            }
            return null;
        }

        public static void Save(KRRHISetting rhiSetting, string cacheFilePath)
        {
            KRLogger log = KRLog.Factory.CreateLogger<KRRHISetting>();
            string jsonCache = JsonUtils.SafeSerialize(rhiSetting);
            // A null or empty serialization result skips the write, leaving any existing file
            // untouched.
            if (!string.IsNullOrEmpty(jsonCache))
            {
                try
                {
                    FileUtils.Write(jsonCache, cacheFilePath);
                }
                catch (Exception ex)
                {
                    log.LogError($"Save RHISetting Fail, ErrorCode: {ex.HResult}, ErrorMessage: {ex.Message}");
                }
            }
        }
    }
}
