/*
 * Reads and writes a per-tier package type ("max" or "min") in a JSON state file under the game
 * directory, and picks the value to pass to the game at launch. The launch path reads the value
 * through TryReadTierPackageType. If the file is absent, unreadable, or the tier holds no valid
 * value, WriteBaselineAndReadBack writes "min" through WriteGamePackageType and then reads it
 * back. Writes merge into the existing file, so other tiers are kept. Exceptions are logged and
 * turned into null, false or "min" rather than thrown.
 */
using MineVan;
using KRLogModule;
using KRSharedUtils;

namespace KRResources;

public static class KRPackageStateHelper
{
    private static readonly KRLogger _logger = KRLog.Factory.CreateLogger(nameof(KRPackageStateHelper));
    public const string PACKAGE_TYPE_MAX = "max";
    public const string PACKAGE_TYPE_MIN = "min";

    /// <summary>读取本档 tier 字段；文件或档位缺失返回 null（与「文件合法但无该档」按缺失同类处理，不写基线）。</summary>
    public static KRPackageTierState? ReadTierState(string gameDirPath, string packageStateRelativePath, string tier)
    {
        try
        {
            // Any empty argument returns null without touching the disk, which is the same result
            // as a missing file or tier.
            if (string.IsNullOrEmpty(gameDirPath) || string.IsNullOrEmpty(packageStateRelativePath) ||
                string.IsNullOrEmpty(tier))
            {
                return null;
            }

            var path = PathUtils.Combine(gameDirPath, packageStateRelativePath);
            if (!File.Exists(path))
            {
                return null;
            }

            var json = File.ReadAllText(path);
            var state = JsonUtils.Deserialize<KRPackageState>(json);
            if (state?.Tiers == null)
            {
                return null;
            }

            // Only non-emptiness is checked here, not the max/min rule used by
            // TryReadTierPackageType, so a stored value such as "medium" is returned as it is.
            if (state.Tiers.TryGetValue(tier, out var tierState) && tierState != null && !string.IsNullOrEmpty(tierState.PackageType))
            {
                return tierState;
            }

            return null;
        }
        catch (Exception e)
        {
            // Read and deserialize exceptions also map to null, so callers cannot tell a broken
            // file from a missing one.
            _logger.LogWarning($"ReadTierState fail, ErrorCode={e.HResult}, ErrorMessage={e.Message}");
            return null;
        }
    }

    /// <summary>
    /// 写入某档：保留其它档 tier；若目标文件不存在则新建 {@code schemaVersion:1}。
    /// </summary>
    public static bool WriteGamePackageType(string gameDirPath, string packageStateRelativePath, string tier,
        string packageType)
    {
        try
        {
            if (string.IsNullOrEmpty(gameDirPath) || string.IsNullOrEmpty(packageStateRelativePath) ||
                string.IsNullOrEmpty(tier) || string.IsNullOrEmpty(packageType))
            {
                _logger.LogWarning("WriteGamePackageType skipped: empty gameDir/relativePath/tier/packageType");
                return false;
            }

            var packageStatePath = PathUtils.Combine(gameDirPath, packageStateRelativePath);
            KRPackageState merged;
            if (File.Exists(packageStatePath))
            {
                try
                {
                    var oldJson = File.ReadAllText(packageStatePath);
                    var existing = JsonUtils.Deserialize<KRPackageState>(oldJson);
                    // A file that deserializes to null is treated like an absent one, and the
                    // write starts from a fresh schemaVersion 1 state.
                    merged = existing ?? new KRPackageState { SchemaVersion = 1 };
                }
                catch (Exception ex)
                {
                    // Unparseable content is discarded and the write starts from an empty state,
                    // so any other tiers in the old file are not carried over.
                    _logger.LogWarning("WriteGamePackageType: existing PackageState parse fail, overwrite. " + ex.Message);
                    merged = new KRPackageState { SchemaVersion = 1 };
                }
            }
            else
            {
                merged = new KRPackageState { SchemaVersion = 1 };
            }

            // A state without a tiers object gets one here, so the indexer below can add or
            // replace just this tier.
            merged.Tiers ??= new Dictionary<string, KRPackageTierState>();

            // The whole tier entry is replaced, which also refreshes its timestamp; the value is
            // trimmed, so " min " is stored as "min".
            merged.Tiers[tier] = new KRPackageTierState
            {
                PackageType = packageType.Trim(),
                UpdatedAtUtc = DateTime.UtcNow.ToString("o")
            };

            // Creates the parent folder when the relative path points into a folder that does not
            // exist yet; a path with no directory part gives an empty parent and skips this step.
            var parent = Path.GetDirectoryName(packageStatePath) ?? "";
            if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
            {
                Directory.CreateDirectory(parent);
            }

            var outJson = JsonUtils.Serialize(merged);
            FileUtils.WriteAtomic(outJson, packageStatePath);
            _logger.LogInformation($"WriteGamePackageType: tier={tier}, packageType={packageType}, path={packageStatePath}");

            return true;
        }
        catch (Exception e)
        {
            _logger.LogWarning($"WriteGamePackageType fail, ErrorCode={e.HResult}, ErrorMessage={e.Message}");
            return false;
        }
    }

    /// <summary>
    /// 启动游戏前解析传给 Client 的包体类型。
    /// 本地文件<strong>已存在</strong>且本档合法：透传（仅 max/min）。
    /// 文件<strong>已存在</strong>但本档缺失或 JSON 损坏：先写入 min，再重新读取本档；仍异常则回落 min。
    /// 文件<strong>缺失</strong>：先写 min，再重新读取本档；读取仍异常则 min。
    /// </summary>
    public static string ResolvePackageTypeForCommandLine(string gameDirPath, string packageStateRelativePath,
        string tier)
    {
        try
        {
            // Empty arguments skip the file entirely and give the game "min" without writing
            // anything.
            if (string.IsNullOrEmpty(gameDirPath) || string.IsNullOrEmpty(packageStateRelativePath) || string.IsNullOrEmpty(tier))
            {
                _logger.LogWarning("ResolvePackageTypeForCommandLine: empty gameDir/relativePath/tier, fallback min");
                return PACKAGE_TYPE_MIN;
            }

            var statePath = PathUtils.Combine(gameDirPath, packageStateRelativePath);
            if (!File.Exists(statePath))
            {
                return WriteBaselineAndReadBack(gameDirPath, packageStateRelativePath, tier, statePath,
                    "file absent");
            }

            // readResult separates "parsed but no usable tier" from "file unusable"; both lead to
            // a baseline rewrite, but with different log reasons.
            var packageType = TryReadTierPackageType(statePath, tier, out var readResult);
            if (readResult == KRReadResult.Ok)
            {
                // For example, with tier "a" and {"tiers":{"a":{"packageType":"max"}}}, "max" is
                // returned. If packageType is "medium", the read gives null with Ok, so tier "a"
                // is rewritten to "min".
                if (!string.IsNullOrEmpty(packageType))
                {
                    _logger.LogInformation("ResolvePackageTypeForCommandLine: file exists, pass '" + packageType + "'. path=" + statePath);
                    return packageType;
                }

                return WriteBaselineAndReadBack(gameDirPath, packageStateRelativePath, tier, statePath,
                    "tier value missing");
            }

            _logger.LogWarning("ResolvePackageTypeForCommandLine: existing file parse error, rewrite min. path=" + statePath);
            return WriteBaselineAndReadBack(gameDirPath, packageStateRelativePath, tier, statePath, "parse error rewrite");
        }
        catch (Exception e)
        {
            _logger.LogWarning(
                $"ResolvePackageTypeForCommandLine fail, fallback min. ErrorCode={e.HResult}, ErrorMessage={e.Message}");
            return PACKAGE_TYPE_MIN;
        }
    }

    /// <summary>写 min 基线后重新读取本档。</summary>
    private static string WriteBaselineAndReadBack(string gameDirPath, string packageStateRelativePath,
        string tier, string statePath, string reason)
    {
        // If the baseline write fails, "min" is returned without a read-back, so launch still
        // proceeds with the smallest package type.
        if (!WriteGamePackageType(gameDirPath, packageStateRelativePath, tier, PACKAGE_TYPE_MIN))
        {
            _logger.LogWarning("ResolvePackageTypeForCommandLine: write min baseline failed (" + reason +
                               "), fallback min. path=" + statePath);
            return PACKAGE_TYPE_MIN;
        }

        // Reading the file back confirms that it now holds a usable value; any failure here still
        // falls back to "min".
        var packageType = TryReadTierPackageType(statePath, tier, out var readResult);
        if (readResult != KRReadResult.Ok || string.IsNullOrEmpty(packageType))
        {
            _logger.LogWarning("ResolvePackageTypeForCommandLine: read back after write min failed (" + reason +
                               "), fallback min. path=" + statePath);
            return PACKAGE_TYPE_MIN;
        }

        _logger.LogInformation($"ResolvePackageTypeForCommandLine: {reason} → wrote min, pass '{packageType}'. path={statePath}");
        return packageType;
    }

    /// <summary>仅识别 max/min；null 或非法值视为无效。</summary>
    private static bool IsValidPackageType(string? packageType)
    {
        // The comparison is exact and case-sensitive on the untrimmed value, so "MAX" and " max"
        // count as invalid.
        return packageType == PACKAGE_TYPE_MAX || packageType == PACKAGE_TYPE_MIN;
    }

    private enum KRReadResult
    {
        Ok = 0,
        Error = 1
    }

    /// <summary>
    /// readResult=Ok 且返回 max/min 为合法；Ok 且无 tier 键时返回 null 且 Ok；IO/反序列化异常时 Error。
    /// </summary>
    private static string? TryReadTierPackageType(string statePath, string tier, out KRReadResult readResult)
    {
        // Starts as Error, so an exception or a null deserialize result reports Error.
        readResult = KRReadResult.Error;
        try
        {
            var json = File.ReadAllText(statePath);
            var state = JsonUtils.Deserialize<KRPackageState>(json);
            if (state == null)
            {
                _logger.LogWarning("TryReadTierPackageType: deserialize returned null (bad content), path=" + statePath);
                return null;
            }

            // From here the file counts as readable; a missing tier or an invalid value returns
            // null with Ok, and the caller then writes the baseline.
            readResult = KRReadResult.Ok;
            if (state.Tiers != null && state.Tiers.TryGetValue(tier, out var tierState) && tierState != null && !string.IsNullOrEmpty(tierState.PackageType) &&
                IsValidPackageType(tierState.PackageType))
            {
                return tierState.PackageType.Trim();
            }

            return null;
        }
        catch (Exception e)
        {
            readResult = KRReadResult.Error;
            _logger.LogWarning(
                $"TryReadTierPackageType fail, path={statePath}, ErrorCode={e.HResult}, ErrorMessage={e.Message}");
            return null;
        }
    }

    /// <summary>
    /// 将 packageType 换为 requiredTags。
    /// max 表示全量，返回 null 表示不按标签过滤。
    /// </summary>
    public static string[]? MapPackageTypeToRequiredTags(string? packageType)
    {
        // A null return means no tag filter (the full package). "max" in any letter case also maps
        // to null, and any other value becomes one trimmed tag; for example, " min " gives
        // ["min"].
        if (string.IsNullOrEmpty(packageType) || string.Equals(packageType, PACKAGE_TYPE_MAX, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return new[] { packageType.Trim() };
    }
}
