/*
 * Picks a primary download URL and ordered backup URLs from a list of CDN candidates. When speed
 * testing is skipped, SelectWithoutTest keeps the shuffled order and drops repeated URLs.
 * Otherwise Select removes duplicate test results by URL and tries to parse an online scoring
 * config as JSON for KRCdnScoreFormula.Evaluate. If the config is absent, unusable or fails to
 * yield an ok, non-empty ordering, Select ranks by the built-in value S*K1-P*K2 instead. Both
 * ranking paths fill per-URL tracking parameters, and AppendFormulaTrackParams later reports the
 * formula source from the result's Reason.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace KRResources;

/// <summary>
/// CDN评分选择结果。
/// </summary>
/// <param name="PrimaryUrl">主用下载源；为 null 时表示没有可用结果。</param>
/// <param name="BackUpUrls">备用下载源。</param>
/// <param name="Selected">实际选择来源。</param>
/// <param name="Reason">结果原因。</param>
/// <param name="Field">出错字段。</param>
/// <param name="Detail">错误详情。</param>
/// <param name="Note">在线评分公式表达式或其变体。</param>
public sealed record KRCdnSelectResult(
    string? PrimaryUrl,
    IReadOnlyList<string> BackUpUrls,
    string Selected,
    string Reason)
{
    /// <summary>
    /// Only Select's built-in fallback sets Field and Detail, and only its online-scoring path sets
    /// Note.
    /// </summary>
    public string? Field { get; init; }
    public string? Detail { get; init; }
    public string? Note { get; init; }
}

/// <summary>
/// CDN选择器：负责选择判断与track参数生成。
/// </summary>
public static class KRCdnScoreSelector
{
    public const string SKIP_TEST = "skip_test";
    public const string REASON_SKIP_SIZE = "skip_size";
    public const string BUILTIN_FORMULA_EXPRESSION = "V=(S*K1)-(P*K2)";

    /// <summary>
    /// 判断总下载大小是否达到跳过测速阈值。
    /// </summary>
    public static bool ShouldSkipTest(long totalDownloadBytes, long skipSizeBytes)
        => skipSizeBytes > 0 && !(totalDownloadBytes > skipSizeBytes);

    /// <summary>
    /// 在不读取在线评分公式和在线权重配置的情况下，描述本地短路选择结果。
    /// </summary>
    public static KRCdnSelectResult SelectWithoutTest(IReadOnlyList<MineVan.KRConfig.KRCdnConfig> shuffledCdns)
    {
        // The first occurrence of each URL wins, so [a, b, a, c] gives primary a and backups [b,
        // c].
        var urls = new List<string>(shuffledCdns.Count);
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var cdn in shuffledCdns)
        {
            if (seen.Add(cdn.Url))
            {
                urls.Add(cdn.Url);
            }
        }
        // An empty candidate list still reports the skip reasons, but with a null primary.
        if (urls.Count == 0)
        {
            return new KRCdnSelectResult(null, System.Array.Empty<string>(), SKIP_TEST, REASON_SKIP_SIZE);
        }
        return new KRCdnSelectResult(urls[0], urls.Skip(1).ToList(), SKIP_TEST, REASON_SKIP_SIZE);
    }

    /// <summary>
    /// 根据CDN测试结果选择主用和备用下载源。
    /// </summary>
    public static KRCdnSelectResult Select(
        IReadOnlyList<KRCdnTestResult> testResults,
        string? cdnScoreCfg,
        System.Func<KRCdnScoreContext> contextProvider,
        IDictionary<string, Dictionary<string, object>>? trackParams)
    {
        // This early return is required because the built-in ranking below indexes element 0 of
        // the ordered list.
        if (testResults == null || testResults.Count == 0)
        {
            return new KRCdnSelectResult(null, System.Array.Empty<string>(), "client_builtin", "no_test_result");
        }

        // A repeated URL keeps the slot of its first occurrence but the data of its last, so [a1,
        // b, a2] becomes [a2, b].
        var uniqueResults = new List<KRCdnTestResult>(testResults.Count);
        var byUrl = new Dictionary<string, int>(System.StringComparer.Ordinal);
        foreach (var result in testResults)
        {
            if (byUrl.TryGetValue(result.Config.Url, out var index))
            {
                uniqueResults[index] = result;
            }
            else
            {
                byUrl[result.Config.Url] = uniqueResults.Count;
                uniqueResults.Add(result);
            }
        }

        // These locals describe failures that happen before Evaluate runs; once Evaluate has run,
        // its own Reason, Field and Detail take precedence in the fallback result.
        KRCdnScoreResult? scoreResult = null;
        var scoreReason = "no_config";
        string? scoreField = null;
        string? scoreDetail = null;
        if (!string.IsNullOrWhiteSpace(cdnScoreCfg))
        {
            JsonDocument? document = null;
            try
            {
                // On a parse failure, document stays null and the code falls through to the
                // built-in ranking.
                document = JsonDocument.Parse(cdnScoreCfg);
            }
            catch (JsonException)
            {
                scoreReason = "invalid_config";
                scoreField = "CdnScoreCfg";
                scoreDetail = "配置不是合法 JSON 或包含非法 UTF-16 字符";
            }
            catch (System.ArgumentException)
            {
                scoreReason = "invalid_config";
                scoreField = "CdnScoreCfg";
                scoreDetail = "配置不是合法 JSON 或包含非法 UTF-16 字符";
            }
            // A using block over a null document is allowed, so disposal only happens when parsing
            // succeeded.
            using (document)
            {
                if (document != null)
                {
                    var root = document.RootElement;
                    // A config that is literally the JSON token null parses successfully but is
                    // still rejected as invalid.
                    if (root.ValueKind == JsonValueKind.Null)
                    {
                        scoreReason = "invalid_config";
                        scoreField = "CdnScoreCfg";
                        scoreDetail = "配置内容不能为 JSON null";
                    }
                    else if (contextProvider == null)
                    {
                        scoreReason = "internal_error";
                        scoreField = "contextProvider";
                        scoreDetail = "缺少评分上下文提供者";
                    }
                    else
                    {
                        KRCdnScoreContext? context = null;
                        // The flag separates a provider that threw from one that returned null; a
                        // null context is still passed on to Evaluate.
                        var contextReady = false;
                        try
                        {
                            context = contextProvider();
                            contextReady = true;
                        }
                        catch (System.Exception ex)
                        {
                            scoreReason = "internal_error";
                            scoreField = "contextProvider";
                            scoreDetail = ex.GetType().Name + ": " + ex.Message;
                        }
                        if (contextReady)
                        {
                            // Scoring inputs come from the deduplicated results, carrying the
                            // measured KB/s speed, the P weight and the original index.
                            var inputs = uniqueResults
                                .Select(result => new KRCdnScoreInput(result.Config.Url, result.SpeedKbPerSecond, result.Config.P, result.OriginalIndex))
                                .ToList();
                            scoreResult = KRCdnScoreFormula.Evaluate(document.RootElement, inputs, context);
                        }
                    }
                }
            }
        }

        // The online ordering is used only when it is ok and contains at least one item; anything
        // else falls back.
        if (scoreResult is { IsOk: true, Ordered: { Count: > 0 } ordered })
        {
            // Tracking values always use the built-in speed and value, even when the online
            // formula chose the order.
            WriteTrackParams(uniqueResults, trackParams);
            return new KRCdnSelectResult(
                ordered[0].Cdn.Url,
                ordered.Skip(1).Select(item => item.Cdn.Url).ToList(),
                scoreResult.Selected,
                scoreResult.Reason)
            {
                Note = scoreResult.Note
            };
        }

        // OrderByDescending is stable, so candidates with equal values keep their first-occurrence
        // order.
        var fallbackOrdered = uniqueResults
            .OrderByDescending(result => CalculateBuiltinValue(result))
            .ToList();
        WriteTrackParams(uniqueResults, trackParams);
        var primary = fallbackOrdered[0].Config.Url;
        var backups = fallbackOrdered.Skip(1).Select(result => result.Config.Url).ToList();
        // When the config is blank and Evaluate never ran, the reason stays "no_config".
        return new KRCdnSelectResult(primary, backups, "client_builtin", scoreResult?.Reason ?? scoreReason)
        {
            Field = scoreResult?.Field ?? scoreField,
            Detail = scoreResult?.Detail ?? scoreDetail
        };
    }

    public static void AppendFormulaTrackParams(KRCdnSelectResult result, IDictionary<string, object> eventParams)
    {
        // The reason "ok" marks the online formula; Note is preferred and Selected is used when
        // Note is null.
        if (result.Reason == "ok")
        {
            eventParams["cdn_download_formula"] = result.Note ?? result.Selected;
            eventParams["cdn_download_formula_source"] = "online_config";
            return;
        }

        eventParams["cdn_download_formula"] = BUILTIN_FORMULA_EXPRESSION;
        eventParams["cdn_download_formula_source"] = "fallback";
        // Reasons outside this table, such as "internal_error" or "no_test_result", are reported
        // as "unknown".
        eventParams["cdn_download_formula_fallback_reason"] = result.Reason switch
        {
            "no_config" => "online_config_missing",
            "invalid_config" => "online_config_invalid",
            "candidate_not_found" => "online_config_invalid",
            "evaluation_failed" => "online_config_invalid",
            _ => "unknown"
        };
    }

    private static double CalculateBuiltinValue(KRCdnTestResult result)
    {
        var speed = GetBuiltinSpeed(result);
        // For example, a speed of 2 with K1 = 10, P = 3 and K2 = 1 gives 2*10 - 3*1 = 17.
        return speed * result.Config.K1 - result.Config.P * result.Config.K2;
    }

    /// <summary>
    /// This is integer division in bytes per millisecond, and a zero or negative time counts as 1
    /// ms. For example, 5000 bytes in 2000 ms gives 2, not 2.5.
    /// </summary>
    private static long GetBuiltinSpeed(KRCdnTestResult result)
        => result.DownloadBytes / (result.TimeMs > 0 ? result.TimeMs : 1);

    private static void WriteTrackParams(IReadOnlyList<KRCdnTestResult> testResults, IDictionary<string, Dictionary<string, object>>? trackParams)
    {
        if (trackParams == null)
        {
            return;
        }
        foreach (var result in testResults)
        {
            // Entries are keyed by URL and overwrite existing ones; this method always sets
            // cdn_list_isChoose to "0".
            trackParams[result.Config.Url] = new Dictionary<string, object>
            {
                ["cdn_list_url"] = result.Config.Url,
                ["cdn_list_speed"] = GetBuiltinSpeed(result),
                ["cdn_list_qz"] = result.Config.P.ToString() ?? "",
                ["cdn_list_value"] = CalculateBuiltinValue(result),
                ["cdn_list_isChoose"] = "0"
            };
        }
    }
}
