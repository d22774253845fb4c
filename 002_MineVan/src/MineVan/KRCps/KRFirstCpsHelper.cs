/*
 * Records the "first" CPS attribution, meaning a game id, a pkgid and an ad number, into each
 * target game's kr_cps_pkgid.json when EnableSourceCpsConfig is "1". The values are resolved once
 * per call, taken from kr_first_cps.json in the launcher game's own folder if that file exists.
 * Otherwise they come from a migration marker that names a source game whose kr_cps_pkgid.json
 * supplies pkgid and ad_number, or from the launcher config. Newly resolved values are saved to
 * kr_first_cps.json with create-only semantics so later runs reuse them. Each target file then
 * receives only the first_* keys it lacks, and existing keys are never overwritten.
 */
using MineVan.KRConfig;
using KRLogModule;
using KRSharedUtils;
using System.IO;
using System.Text.Json.Nodes;

namespace MineVan.KRCps;

public static class KRFirstCpsHelper
{
    private static readonly KRLogger s_logger = KRLog.Factory.CreateLogger(nameof(KRFirstCpsHelper));
    private const string MarkerFileName = "migration_v3.marker";
    private const string FirstCpsFileName = "kr_first_cps.json";
    private const string FirstGameIdFieldName = "first_game_id";
    private const string FirstPkgIdFieldName = "first_pkg_id";
    private const string FirstAdNumberFieldName = "first_ad_number";

    /// <summary>
    /// A null game does nothing; otherwise it is wrapped as a one-element sequence.
    /// </summary>
    public static void FillFirstCpsFieldsIfNeeded(KRGameConfig targetGame)
    {
        if (targetGame == null)
        {
            return;
        }

        FillFirstCpsFieldsIfNeeded(new[] { targetGame });
    }

    /// <summary>
    /// The whole body runs inside a try, so an exception while resolving values or filling files is
    /// logged and not propagated.
    /// </summary>
    public static void FillFirstCpsFieldsIfNeeded(IEnumerable<KRGameConfig> targetGames)
    {
        try
        {
            if (targetGames == null)
            {
                return;
            }

            var launcherConfig = MineVanConfig.Get();
            if (launcherConfig.EnableSourceCpsConfig != "1")
            {
                return;
            }

            // Resolved before the loop, so every game gets the same values and kr_first_cps.json
            // is written at most once per call.
            var firstCpsValues = ResolveFirstCpsValues(launcherConfig);

            // Games with blank ids are skipped, and ids are de-duplicated case-insensitively,
            // keeping the first occurrence. Example: ids "A", "a" and " " lead to one fill, for
            // "A".
            foreach (var game in targetGames
                .Where(game => !string.IsNullOrWhiteSpace(game.GameId))
                .GroupBy(game => game.GameId, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First()))
            {
                FillFirstCpsFields(game.GameId, firstCpsValues);
            }
        }
        catch (Exception ex)
        {
            s_logger.LogError("FillFirstCpsFieldsIfNeeded throw exception", exception: ex);
        }
    }

    /// <summary>
    /// If config.GameId is blank the path is null, so the values come from the marker and nothing
    /// is persisted.
    /// </summary>
    private static FirstCpsValues ResolveFirstCpsValues(MineVanConfig config)
    {
        var firstCpsFilePath = GetTopFirstCpsFilePath(config);
        if (firstCpsFilePath != null && File.Exists(firstCpsFilePath))
        {
            return ResolveFromExistingFirstCpsFile(config, firstCpsFilePath);
        }

        var resolvedValues = ResolveFromMigrationMarker(config);
        if (firstCpsFilePath != null)
        {
            WriteFirstCpsFileIfMissing(firstCpsFilePath, resolvedValues);
        }

        return resolvedValues;
    }

    /// <summary>
    /// Each field falls back on its own. Example: {"first_game_id":"G1","first_pkg_id":""} gives
    /// ("G1", config.PkgId, ""). An unreadable file makes all three fall back.
    /// </summary>
    private static FirstCpsValues ResolveFromExistingFirstCpsFile(MineVanConfig config, string firstCpsFilePath)
    {
        var firstCpsJson = ReadJsonObjectForSource(firstCpsFilePath);

        return new FirstCpsValues(
            GetNonEmptyString(firstCpsJson, FirstGameIdFieldName, FirstCpsFileName)
                ?? config.GameId,
            GetNonEmptyString(firstCpsJson, FirstPkgIdFieldName, FirstCpsFileName)
                ?? config.PkgId,
            GetNonEmptyString(firstCpsJson, FirstAdNumberFieldName, FirstCpsFileName)
                ?? "");
    }

    /// <summary>
    /// Without a source game id the launcher's own GameId and PkgId are used. With one, the pkgid
    /// and ad number come from that game's file and become "" when absent; they do not fall back to
    /// config.PkgId.
    /// </summary>
    private static FirstCpsValues ResolveFromMigrationMarker(MineVanConfig config)
    {
        var marker = ReadMigrationMarker();
        if (string.IsNullOrWhiteSpace(marker?.SourceGameId))
        {
            return new FirstCpsValues(config.GameId, config.PkgId, "");
        }

        var oldGameId = marker.SourceGameId;
        return new FirstCpsValues(
            oldGameId,
            ReadNonEmptyCpsField(oldGameId, "pkgid") ?? "",
            ReadNonEmptyCpsField(oldGameId, "ad_number") ?? "");
    }

    /// <summary>
    /// Uses the create-only write, so a kr_first_cps.json that appears in the meantime is kept.
    /// </summary>
    private static void WriteFirstCpsFileIfMissing(string firstCpsFilePath, FirstCpsValues values)
    {
        var firstCpsJson = new JsonObject
        {
            [FirstGameIdFieldName] = values.FirstGameId,
            [FirstPkgIdFieldName] = values.FirstPkgId,
            [FirstAdNumberFieldName] = values.FirstAdNumber
        };

        WriteJsonObjectIfMissing(firstCpsFilePath, firstCpsJson);
    }

    /// <summary>
    /// The marker lives in the launcher's game cache folder; a missing or unparseable marker
    /// returns null and selects the config fallback.
    /// </summary>
    private static MigrationMarker ReadMigrationMarker()
    {
        var markerPath = PathUtils.Normalize(
            PathUtils.Combine(MineVanAppInfo.Get().LauncherGameCacheDirPath, MarkerFileName));

        if (!File.Exists(markerPath))
        {
            return null;
        }

        try
        {
            return JsonUtils.Deserialize<MigrationMarker>(File.ReadAllText(markerPath));
        }
        catch (Exception ex)
        {
            s_logger.LogWarning("Failed to read first CPS migration marker: {file}", markerPath, exception: ex);
            return null;
        }
    }

    /// <summary>
    /// Reads the source game's kr_cps_pkgid.json as it currently is; empty or non-string values
    /// come back as null.
    /// </summary>
    private static string ReadNonEmptyCpsField(string gameId, string fieldName)
    {
        var cpsFilePath = GetAppDataGameFilePath(gameId, "kr_cps_pkgid.json");
        var json = ReadJsonObjectForSource(cpsFilePath);
        return GetNonEmptyString(json, fieldName, "kr_cps_pkgid.json");
    }

    /// <summary>
    /// ContainsKey counts a key as present even when its value is null or "", so such values are
    /// left as they are. A missing or unparseable file starts from an empty object and is written
    /// with only the first_* keys.
    /// </summary>
    private static void FillFirstCpsFields(string gameId, FirstCpsValues values)
    {
        var cpsFilePath = GetAppDataGameFilePath(gameId, "kr_cps_pkgid.json");
        var root = ReadJsonObjectForTarget(cpsFilePath);

        bool changed = false;
        if (!root.ContainsKey(FirstGameIdFieldName))
        {
            root[FirstGameIdFieldName] = values.FirstGameId;
            changed = true;
        }

        if (!root.ContainsKey(FirstPkgIdFieldName))
        {
            root[FirstPkgIdFieldName] = values.FirstPkgId;
            changed = true;
        }

        if (!root.ContainsKey(FirstAdNumberFieldName))
        {
            root[FirstAdNumberFieldName] = values.FirstAdNumber;
            changed = true;
        }

        if (changed)
        {
            WriteJsonObject(cpsFilePath, root);
        }
    }

    /// <summary>
    /// Source reads return null for a missing file, a read or parse error, or a non-object root,
    /// because the "as" cast yields null. Callers then use their fallbacks.
    /// </summary>
    private static JsonObject ReadJsonObjectForSource(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return null;
        }

        try
        {
            return JsonNode.Parse(File.ReadAllText(filePath)) as JsonObject;
        }
        catch (Exception ex)
        {
            s_logger.LogWarning("Failed to read first CPS source file: {file}", filePath, exception: ex);
            return null;
        }
    }

    /// <summary>
    /// Unlike the source read, a bad or non-object file here becomes an empty object. Only parse
    /// and read errors are logged; a non-object root is replaced silently.
    /// </summary>
    private static JsonObject ReadJsonObjectForTarget(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return new JsonObject();
        }

        try
        {
            if (JsonNode.Parse(File.ReadAllText(filePath)) is JsonObject root)
            {
                return root;
            }
        }
        catch (Exception ex)
        {
            s_logger.LogWarning("Failed to parse first CPS target file, will overwrite with valid object: {file}", filePath, exception: ex);
        }

        return new JsonObject();
    }

    /// <summary>
    /// Empty strings become null so that the ?? fallbacks apply, while whitespace-only strings are
    /// returned as they are. A non-string value is logged and treated as absent.
    /// </summary>
    private static string GetNonEmptyString(JsonObject root, string fieldName, string fileName)
    {
        if (root == null || root[fieldName] == null)
        {
            return null;
        }

        try
        {
            var value = root[fieldName].GetValue<string>();
            return string.IsNullOrEmpty(value) ? null : value;
        }
        catch (Exception ex)
        {
            s_logger.LogWarning(
                "Unexpected first CPS field type in {file}, field={field}",
                fileName,
                fieldName,
                exception: ex);
            return null;
        }
    }

    /// <summary>
    /// Overwrites the whole file; errors are logged and not rethrown.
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
            s_logger.LogError("Failed to write first CPS file: {file}", filePath, exception: ex);
        }
    }

    /// <summary>
    /// FileMode.CreateNew throws IOException if the file already exists, which the filter below
    /// logs as information. IOExceptions for which no file exists, and all other exceptions, are
    /// logged as errors.
    /// </summary>
    private static void WriteJsonObjectIfMissing(string filePath, JsonObject root)
    {
        try
        {
            var parent = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(parent))
            {
                Directory.CreateDirectory(parent);
            }

            using var file = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var writer = new StreamWriter(file);
            writer.Write(root.ToJsonString());
        }
        catch (IOException) when (File.Exists(filePath))
        {
            s_logger.LogInformation("First CPS file already exists, skip writing: {file}", filePath);
        }
        catch (Exception ex)
        {
            s_logger.LogError("Failed to write first CPS file: {file}", filePath, exception: ex);
        }
    }

    /// <summary>
    /// Returns null for a blank GameId, which disables both reading and writing kr_first_cps.json.
    /// </summary>
    private static string GetTopFirstCpsFilePath(MineVanConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.GameId))
        {
            return null;
        }

        return GetAppDataGameFilePath(config.GameId, FirstCpsFileName);
    }

    /// <summary>
    /// Same "KR_" plus game id folder layout under roaming application data that KRCpsHelper uses.
    /// </summary>
    private static string GetAppDataGameFilePath(string gameId, string fileName)
    {
        return PathUtils.Normalize(
            PathUtils.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "KR_" + gameId,
                fileName));
    }

    /// <summary>
    /// Value type carrying the three resolved first_* values from resolution to each game's fill.
    /// </summary>
    private readonly record struct FirstCpsValues(
        string FirstGameId,
        string FirstPkgId,
        string FirstAdNumber);
}
