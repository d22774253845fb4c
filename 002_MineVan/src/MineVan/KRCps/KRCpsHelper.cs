/*
 * Reads CPS data for a game from JSON files under the user's roaming application-data folder, in a
 * "KR_" plus game id subfolder, and repairs those files when the launcher is a CPS package. The
 * public getters each re-read and deserialize kr_cps_pkgid.json or kr_gchild.json on every call
 * and return null when the file is missing, unreadable or unparseable. The fill path reads
 * MineVanConfig, resolves each game's file paths, loads the JSON as a mutable JsonObject and adds
 * only missing fields before writing back. A read failure stops the fill so that existing content
 * is kept, while unparseable content is replaced.
 */
using KRSharedUtils;
using KRLogModule;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using MineVan.KRConfig;

namespace MineVan.KRCps
{
    public class KRCpsHelper
    {
        /// <summary>
        /// Shared by the getters and the fill path; failures are logged here rather than thrown to
        /// callers.
        /// </summary>
        private static readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRCpsHelper>();

        /// <summary>
        /// Returns "pkgid" from kr_cps_pkgid.json, or null when the file is absent, empty or
        /// invalid, or the key is missing.
        /// </summary>
        public static string GetPkgId(string gameId)
        {
            var pkgContent = readDataFromFile(gameId, "kr_cps_pkgid.json");
            if (string.IsNullOrEmpty(pkgContent)) return null;

            try
            {
                var cpsId = JsonUtils.Deserialize<KRCpsId>(pkgContent);
                // The null-conditional covers a document that deserializes to null, such as the
                // literal null.
                return cpsId?.PkgId;
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to parse kr_cps_pkgid.json", exception: ex);
            }

            return null;
        }

        /// <summary>
        /// Same read-and-parse sequence as GetPkgId, returning "ad_number".
        /// </summary>
        public static string GetAdNumber(string gameId)
        {
            var pkgContent = readDataFromFile(gameId,"kr_cps_pkgid.json");
            if (string.IsNullOrEmpty(pkgContent)) return null;

            try
            {
                var cpsId = JsonUtils.Deserialize<KRCpsId>(pkgContent);
                return cpsId?.AdNumber;
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to parse kr_cps_pkgid.json", exception: ex);
            }

            return null;
        }

        /// <summary>
        /// Returns "first_game_id", which KRFirstCpsHelper adds to this same file.
        /// </summary>
        public static string GetFirstGameId(string gameId)
        {
            var pkgContent = readDataFromFile(gameId, "kr_cps_pkgid.json");
            if (string.IsNullOrEmpty(pkgContent)) return null;

            try
            {
                var cpsId = JsonUtils.Deserialize<KRCpsId>(pkgContent);
                return cpsId?.FirstGameId;
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to parse kr_cps_pkgid.json", exception: ex);
            }

            return null;
        }

        public static string GetFirstPkgId(string gameId)
        {
            var pkgContent = readDataFromFile(gameId, "kr_cps_pkgid.json");
            if (string.IsNullOrEmpty(pkgContent)) return null;

            try
            {
                var cpsId = JsonUtils.Deserialize<KRCpsId>(pkgContent);
                return cpsId?.FirstPkgId;
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to parse kr_cps_pkgid.json", exception: ex);
            }

            return null;
        }

        public static string GetFirstAdNumber(string gameId)
        {
            var pkgContent = readDataFromFile(gameId, "kr_cps_pkgid.json");
            if (string.IsNullOrEmpty(pkgContent)) return null;

            try
            {
                var cpsId = JsonUtils.Deserialize<KRCpsId>(pkgContent);
                return cpsId?.FirstAdNumber;
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to parse kr_cps_pkgid.json", exception: ex);
            }

            return null;
        }

        /// <summary>
        /// Reads kr_gchild.json rather than the pkgid file, and returns its "gchild" key.
        /// </summary>
        public static string GetGclid(string gameId)
        {
            var pkgContent = readDataFromFile(gameId, "kr_gchild.json");
            if (string.IsNullOrEmpty(pkgContent)) return null;

            try
            {
                var gclidObj = JsonUtils.Deserialize<KRGclid>(pkgContent);
                return gclidObj?.Gchild;
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to parse kr_gchild.json", exception: ex);
            }

            return null;
        }

        /// <summary>
        /// CPS 包时，将 KRApp.conf 的 pkgid 兜底填充到 kr_cps_pkgid.json，并补齐 kr_gchild.json。
        /// 只修复 CPS 关键字段：pkgid / ad_number / gchild；若字段缺失，则补空字符串。
        /// </summary>
        public static void FillCpsFieldsIfNeeded()
        {
            var cfg = MineVanConfig.Get();
            // Only the exact string "1" enables filling; any other value, including null, returns
            // without touching files.
            if (cfg.IsCPSPackage != "1") return;

            foreach (var game in cfg.GameConfigArray)
            {
                FillCpsFields(game.GameId, game.PkgId);
            }
        }

        /// <summary>
        /// Single-game variant; an unknown game id is logged as a warning and skipped.
        /// </summary>
        public static void FillCpsFieldsIfNeeded(string gameId)
        {
            var cfg = MineVanConfig.Get();
            if (cfg.IsCPSPackage != "1") return;

            var game = cfg.GetGameConfig(gameId);
            if (game == null)
            {
                _logger.LogWarning("CPS fill skipped: game config not found for {gameId}", gameId);
                return;
            }

            FillCpsFields(game.GameId, game.PkgId);
        }

        /// <summary>
        /// Builds both paths with the same folder layout that readDataFromFile uses, so the getters
        /// read what this writes.
        /// </summary>
        private static void FillCpsFields(string gameId, string configPkgId)
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var cpsFilePath = PathUtils.Normalize(
                PathUtils.Combine(appData, "KR_" + gameId, "kr_cps_pkgid.json"));
            var gclidFilePath = PathUtils.Normalize(
                PathUtils.Combine(appData, "KR_" + gameId, "kr_gchild.json"));

            FillCpsIdFile(cpsFilePath, configPkgId);
            FillGclidFile(gclidFilePath);
        }

        /// <summary>
        /// A pkgid that is missing, null, empty or not a string is replaced with the configured
        /// pkgid. ad_number is replaced with "" only when GetStringValueForFill returns null, so an
        /// existing "" is kept. Example: {"pkgid":"","ad_number":7} becomes pkgid from config and
        /// ad_number "", because 7 is not a string.
        /// </summary>
        private static void FillCpsIdFile(string cpsFilePath, string configPkgId)
        {
            var root = ReadJsonObjectForFill(cpsFilePath);
            // Null means the file exists but could not be read, so nothing is written.
            if (root == null) return;

            bool changed = false;
            var existingPkgId = GetStringValueForFill(root, "pkgid", cpsFilePath);
            if (string.IsNullOrEmpty(existingPkgId))
            {
                root["pkgid"] = configPkgId;
                changed = true;
                _logger.LogInformation("CPS pkgid was empty, filled from KRApp.conf: {pkgId}", configPkgId);
            }

            var existingAdNumber = GetStringValueForFill(root, "ad_number", cpsFilePath);
            if (existingAdNumber == null)
            {
                root["ad_number"] = "";
                changed = true;
                _logger.LogInformation("CPS ad_number was empty, filled with empty string");
            }

            // The file is rewritten only when a field was added or replaced, so a complete file
            // keeps its original formatting.
            if (changed)
            {
                WriteJsonObject(cpsFilePath, root);
            }
        }

        /// <summary>
        /// Only a gchild that is missing, null or not a string gets "", and an existing string
        /// value returns early without a write.
        /// </summary>
        private static void FillGclidFile(string gclidFilePath)
        {
            var root = ReadJsonObjectForFill(gclidFilePath);
            if (root == null) return;

            var existing = GetStringValueForFill(root, "gchild", gclidFilePath);
            if (existing != null) return;

            root["gchild"] = "";
            _logger.LogInformation("CPS gclid was empty, filled with empty string");
            WriteJsonObject(gclidFilePath, root);
        }

        /// <summary>
        /// The indexer yields null both for a missing key and for an explicit JSON null.
        /// GetValue&lt;string&gt; throws for numbers, booleans, objects and arrays, and those cases
        /// are also treated as absent.
        /// </summary>
        private static string GetStringValueForFill(JsonObject root, string propertyName, string filePath)
        {
            var node = root[propertyName];
            if (node == null) return null;

            try
            {
                return node.GetValue<string>();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    "Unexpected CPS field type in {file}, field={field}, will treat as empty",
                    filePath,
                    propertyName,
                    exception: ex);
                return null;
            }
        }

        /// <summary>
        /// A missing file yields an empty object, so the fill creates it. An empty file, invalid
        /// JSON or a non-object root (for example an array or null) also yields an empty object,
        /// which replaces the old content on write.
        /// </summary>
        private static JsonObject ReadJsonObjectForFill(string filePath)
        {
            if (!File.Exists(filePath)) return new JsonObject();

            string jsonContent;
            try
            {
                jsonContent = File.ReadAllText(filePath);
            }
            catch (Exception ex)
            {
                // Returning null, not an empty object, keeps a file that exists but could not be
                // read from being overwritten.
                _logger.LogError("Failed to read {file}, skip to avoid overwriting existing data", filePath, exception: ex);
                return null;
            }

            try
            {
                if (JsonNode.Parse(jsonContent) is JsonObject root)
                {
                    return root;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to parse {file}, will overwrite with valid data", filePath, exception: ex);
                return new JsonObject();
            }

            _logger.LogWarning("Unexpected JSON root type in {file}, will overwrite with valid data", filePath);
            return new JsonObject();
        }

        /// <summary>
        /// Creates the game folder when needed. Write errors are logged and not rethrown, so the
        /// fill continues with the next game.
        /// </summary>
        private static void WriteJsonObject(string filePath, JsonObject root)
        {
            try
            {
                var parent = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(parent))
                {
                    Directory.CreateDirectory(parent);
                }

                File.WriteAllText(filePath, root.ToJsonString());
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to write {file}", filePath, exception: ex);
            }
        }

        /// <summary>
        /// Any failure, including path building, is logged and returns null. The path stays empty
        /// in the log if the failure comes before the path is assigned.
        /// </summary>
        private static string readDataFromFile(string gameId, string fileName) 
        {
            string dataFilePath = string.Empty;
            try
            {
                dataFilePath = PathUtils.Normalize(
                    PathUtils.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
                        "KR_" + gameId, 
                        fileName
                    )
                );

                if (!File.Exists(dataFilePath))
                {
                    _logger.LogInformation(
                        "Cps related file: {dataFilePath} do not exist",
                        dataFilePath
                    );
                    return null; 
                }

                return System.IO.File.ReadAllText(dataFilePath);
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to read data from file:{dataFilePath}", dataFilePath, exception: ex);
            }

            return null;
        }
    }

    /// <summary>
    /// System.Text.Json mapping for kr_cps_pkgid.json; the attribute names are the snake_case keys
    /// used in the file.
    /// </summary>
    public class KRCpsId
    {
        [JsonPropertyName("pkgid")]
        public string PkgId { get; set; }

        [JsonPropertyName("cover_pkgid")]
        public string CoverPkgId { get; set; }

        [JsonPropertyName("ad_number")]
        public string AdNumber { get; set; }

        [JsonPropertyName("cover_ad_number")]
        public string CoverAdNumber { get; set; }

        [JsonPropertyName("first_game_id")]
        public string FirstGameId { get; set; }

        [JsonPropertyName("first_pkg_id")]
        public string FirstPkgId { get; set; }

        [JsonPropertyName("first_ad_number")]
        public string FirstAdNumber { get; set; }
    }

    /// <summary>
    /// Mapping for kr_gchild.json, with its single "gchild" key.
    /// </summary>
    public class KRGclid
    {
        [JsonPropertyName("gchild")]
        public string Gchild { get; set; }
    }

}
