/*
 * Ranks a list of CDN entries by a score from a formula described in JSON configuration, and
 * reports a fallback result whenever the formula cannot be used. Evaluate gets the candidate named
 * by UsedCandidate from SelectCandidate and turns it into a list of steps with Validate. For each
 * CDN it then loads that CDN's values into a shared variable table, clears the step results and
 * runs Execute, which reads operands through Resolve. Any exception thrown inside Evaluate becomes
 * a result that reports CLIENT_BUILTIN and carries no ordered list. KRCdnTestResult separately
 * derives a download speed from a byte count and a duration.
 */
using KRLogModule;
using System.Text;
using System.Text.Json;
using MineVan.KRConfig;

namespace KRResources;

/// <summary>
/// 用 CdnScoreCfg 中选中的候选公式判断 CDN 优先级。
///
/// 公式只通过 JSON 指令构造，按 Let 顺序逐步建立新变量，不解释用户提供的表达式。
/// 异常配置、非法数值或缺失字段都会回退到客户端内置排序。
/// </summary>
public static partial class KRCdnScoreFormula
{
    /// <summary>
    /// Formula name reported in every fallback result, in place of the candidate's own Name.
    /// </summary>
    public const string CLIENT_BUILTIN = "client_builtin";

    public const string REASON_OK = "ok";
    /// <summary>
    /// Key under which ReadString stores the failing field path in Exception.Data; Evaluate's
    /// general catch reads it back as Field.
    /// </summary>
    private const string JSON_FIELD_KEY = "CdnScoreField";

    // Ops 只包含数据层公式引擎实现的运算符；RuntimeVars 列出运行期可读变量。
    private static readonly HashSet<string> Ops = new()
    {
        "add", "sub", "mul", "div", "min", "max", "neg",
        "gt", "gte", "lt", "lte",
    };
    /// <summary>
    /// Besides sizing the variable table, Execute uses this set to reject any step whose Let reuses
    /// a runtime variable name.
    /// </summary>
    private static readonly HashSet<string> RuntimeVars = new()
    {
        "speed", "weight", "originOrder", "remainSize", "fileCount", "networkType",
    };

    public static KRCdnScoreResult Evaluate(
        JsonElement? cfg,
        IReadOnlyList<KRCdnScoreInput> cdns,
        KRCdnScoreContext context)
    {
        // Declared outside the try because SelectCandidate sets it as soon as the name is read. A
        // later failure, such as a missing Candidates array, still reports which candidate was
        // requested.
        string? usedCandidate = null;
        try
        {
            var candidate = SelectCandidate(cfg, out usedCandidate);
            // SelectCandidate only returns an object whose Name is a string, so GetProperty cannot
            // miss here.
            string formulaName = ReadString(candidate.GetProperty("Name"), "Name");
            // Validate only checks the structure. Unknown operand names and Let names that clash
            // with runtime variables surface later, while the first CDN is being scored.
            var (steps, output, descending) = Validate(candidate);

            // 将上下文变量和逐轮变量合并到同一个表中，运行时查找顺序保持一致。
            var baseVariables = new Dictionary<string, double>(RuntimeVars.Count)
            {
                ["remainSize"] = context.RemainSize,
                ["fileCount"] = context.FileCount,
                ["networkType"] = context.NetworkType,
            };
            // let 仅在当前 CDN 计算期间存在；每轮清空环境。
            var roundEnv = new Dictionary<string, double>(steps.Count);
            var scores = new List<KRCdnScoreItem>(cdns.Count);
            foreach (var cdn in cdns)
            {
                // The per-CDN entries overwrite the previous CDN's values, so one dictionary
                // serves the whole loop.
                baseVariables["speed"] = cdn.Speed;
                baseVariables["weight"] = cdn.Weight;
                baseVariables["originOrder"] = cdn.OriginOrder;
                // Without this, a step that refers to a later step's Let would silently read the
                // previous CDN's value. Clearing turns that reference into a lookup failure.
                roundEnv.Clear();
                scores.Add(new KRCdnScoreItem(cdn, Execute(steps, output, baseVariables, roundEnv)));
            }

            // Example: descending with raw scores 3, 5, 5 gives 5, 5, 3. The ThenBy below puts the
            // two 5s in ascending OriginOrder.
            IOrderedEnumerable<KRCdnScoreItem> ordered = descending
                ? scores.OrderByDescending(item => item.Raw)
                : scores.OrderBy(item => item.Raw);
            return new KRCdnScoreResult(
                    usedCandidate,
                    formulaName,
                    REASON_OK,
                    ordered.ThenBy(item => item.Cdn.OriginOrder).ToList())
            {
                Note = TryReadNote(candidate),
            };
        }
        catch (FormulaException ex)
        {
            // Only the reason, field and detail from the formula error are kept; no ordered list
            // is returned.
            return new KRCdnScoreResult(usedCandidate, CLIENT_BUILTIN, ex.Reason, null)
            {
                Field = ex.Field,
                Detail = ex.Detail,
            };
        }
        catch (Exception ex)
        {
            // Field comes from Exception.Data, so it is set only when ReadString tagged the
            // exception; otherwise it is null.
            KRLogger logger = KRLog.Factory.CreateLogger(nameof(KRCdnScoreFormula));
            logger.LogWarning($"Evaluate CdnScoreCfg Fail, Type: {ex.GetType().Name}, Message: {ex.Message}, UsedCandidate: {usedCandidate ?? "null"}");
            // 公式配置异常必须自动回退，不能把错误变成断网或下载失败。
            return new KRCdnScoreResult(usedCandidate, CLIENT_BUILTIN, "internal_error", null)
            {
                Field = ex.Data[JSON_FIELD_KEY] as string,
                Detail = ex.GetType().Name + ": " + ex.Message,
            };
        }
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failing check decides the reason. Candidate
    /// entries that are not objects or have no string Name are skipped rather than rejected. The
    /// first exact, case-sensitive match wins.
    /// </summary>
    private static JsonElement SelectCandidate(JsonElement? cfg, out string? used)
    {
        used = null;
        // An absent configuration gets its own reason with no field. A JSON null value is reported
        // as invalid_config.
        if (cfg is null)
        {
            throw new FormulaException("no_config", null, null);
        }
        if (cfg.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            throw new FormulaException("invalid_config", "CdnScoreCfg", "配置内容不能为 JSON null 或未定义值");
        }
        if (cfg.Value.ValueKind != JsonValueKind.Object)
        {
            throw new FormulaException("invalid_config", "CdnScoreCfg", "配置必须是 JSON 对象");
        }
        var cfgValue = cfg.Value;
        if (!cfgValue.TryGetProperty("UsedCandidate", out var usedEl) ||
            usedEl.ValueKind == JsonValueKind.Null)
        {
            throw new FormulaException("invalid_config", "UsedCandidate", "缺少候选名称或值为 null");
        }
        if (usedEl.ValueKind != JsonValueKind.String)
        {
            throw new FormulaException("invalid_config", "UsedCandidate", "候选名称必须是字符串");
        }
        used = ReadString(usedEl, "UsedCandidate");
        if (string.IsNullOrEmpty(used))
        {
            throw new FormulaException("invalid_config", "UsedCandidate", "候选名称不能为空");
        }
        if (!cfgValue.TryGetProperty("Candidates", out var candidatesEl) ||
            candidatesEl.ValueKind == JsonValueKind.Null)
        {
            throw new FormulaException("invalid_config", "Candidates", "缺少候选列表或值为 null");
        }
        if (candidatesEl.ValueKind != JsonValueKind.Array)
        {
            throw new FormulaException("invalid_config", "Candidates", "候选列表必须是数组");
        }
        if (candidatesEl.GetArrayLength() == 0)
        {
            throw new FormulaException("invalid_config", "Candidates", "候选列表不能为空");
        }
        foreach (var candidate in candidatesEl.EnumerateArray())
        {
            if (candidate.ValueKind == JsonValueKind.Object &&
                candidate.TryGetProperty("Name", out var name) &&
                name.ValueKind == JsonValueKind.String &&
                ReadString(name, "Name") == used)
            {
                return candidate;
            }
        }
        throw new FormulaException("candidate_not_found", "UsedCandidate", "找不到指定候选：" + used);
    }

    /// <summary>
    /// Order must be exactly "asc" or "desc"; a missing or non-string Order fails. An empty Steps
    /// array passes, and Output then has to name a runtime variable such as "speed".
    /// </summary>
    private static (List<Step> Steps, string Output, bool Descending) Validate(JsonElement candidate)
    {
        string output = GetNonEmptyString(candidate, "Output") ??
                        throw new FormulaException("invalid_config", "Output", "输出名称必须是非空字符串");
        string? order = candidate.TryGetProperty("Order", out var orderEl) &&
                         orderEl.ValueKind == JsonValueKind.String
            ? ReadString(orderEl, "Order")
            : null;
        bool descending = order switch
        {
            "asc" => false,
            "desc" => true,
            _ => throw new FormulaException("invalid_config", "Order", "排序方向必须是 asc 或 desc"),
        };
        if (!candidate.TryGetProperty("Steps", out var stepsEl) ||
            stepsEl.ValueKind != JsonValueKind.Array)
        {
            throw new FormulaException("invalid_config", "Steps", "步骤必须是数组");
        }

        var steps = new List<Step>(stepsEl.GetArrayLength());
        // Let names must be unique within one candidate, so every step result is written once per
        // CDN.
        var names = new HashSet<string>();
        int index = 0;
        foreach (var stepEl in stepsEl.EnumerateArray())
        {
            if (stepEl.ValueKind != JsonValueKind.Object)
            {
                throw new FormulaException("invalid_config", $"Steps[{index}]", "步骤必须是对象");
            }

            // Passing the index makes a ReadString failure report a path like Steps[3].Let.
            string? letName = GetNonEmptyString(stepEl, "Let", index);
            if (letName is null || !names.Add(letName))
            {
                throw new FormulaException("invalid_config", $"Steps[{index}].Let", "步骤结果名必须是非空且不重复的字符串");
            }
            string? opName = stepEl.TryGetProperty("Op", out var opEl) && opEl.ValueKind == JsonValueKind.String
                ? ReadString(opEl, "Op", index)
                : null;
            if (opName is null || !Ops.Contains(opName))
            {
                throw new FormulaException("invalid_config", $"Steps[{index}].Op", "缺少或不支持运算符：" + opName);
            }

            // Only the presence of A is checked here; its type is checked in Resolve.
            if (!stepEl.TryGetProperty("A", out var a))
            {
                throw new FormulaException("invalid_config", $"Steps[{index}].A", "缺少操作数 A");
            }
            JsonElement? b = null;
            // For neg any B present is ignored, and Execute later uses 0 as the right-hand side.
            if (opName != "neg")
            {
                if (!stepEl.TryGetProperty("B", out var bEl))
                {
                    throw new FormulaException("invalid_config", $"Steps[{index}].B", "非 neg 步骤必须提供操作数 B");
                }
                b = bEl;
            }

            // The index advances only when a step is accepted, and any rejection throws. Index
            // therefore equals the step's position in the array.
            steps.Add(new Step(index++, letName, opName, a, b));
        }

        return (steps, output, descending);
    }

    // 运行期输入必须有限。求值结果也必须有限；除数为 0 或 -0 都按错误回退，不能把 Infinity 写入环境。
    private static double Execute(
        List<Step> steps,
        string output,
        Dictionary<string, double> variables,
        Dictionary<string, double> env)
    {
        // This runs for every CDN and also covers the context values. A NaN in the context
        // therefore fails on the first CDN and the whole evaluation falls back.
        foreach (var variable in variables)
        {
            if (!double.IsFinite(variable.Value))
            {
                throw new FormulaException("evaluation_failed", variable.Key, "运行期输入不是有限数字");
            }
        }

        foreach (var step in steps)
        {
            if (RuntimeVars.Contains(step.Let))
            {
                throw new FormulaException("invalid_config", $"Steps[{step.Index}].Let", "步骤结果名与运行期变量重名：" + step.Let);
            }
            double lhs = Resolve(step.A, env, variables, step.Index, "A");
            double rhs = step.B is null ? 0 : Resolve(step.B.Value, env, variables, step.Index, "B");
            // Comparisons yield 1 or 0, so they can scale other terms. Example: gt with A "speed"
            // and B 100 gives 1 for a speed of 150, and a following mul with 20 adds a 20-point
            // bonus.
            double value = step.Op switch
            {
                "add" => lhs + rhs,
                "sub" => lhs - rhs,
                "mul" => lhs * rhs,
                "div" => rhs == 0
                    ? throw new FormulaException("evaluation_failed", $"Steps[{step.Index}].B", "除数为 0 或 -0")
                    : lhs / rhs,
                "min" => Math.Min(lhs, rhs),
                "max" => Math.Max(lhs, rhs),
                "neg" => -lhs,
                "gt" => lhs > rhs ? 1 : 0,
                "gte" => lhs >= rhs ? 1 : 0,
                "lt" => lhs < rhs ? 1 : 0,
                "lte" => lhs <= rhs ? 1 : 0,
                _ => throw new FormulaException("invalid_config", $"Steps[{step.Index}].Op", "不支持运算符：" + step.Op),
            };
            // Catches overflow from finite inputs; for example, mul of 1e308 and 10 gives Infinity
            // and fails here.
            if (!double.IsFinite(value))
            {
                throw new FormulaException("evaluation_failed", $"Steps[{step.Index}]", "计算结果不是有限数字或发生溢出");
            }
            env[step.Let] = value;
        }

        // Output may name a step result or a runtime variable directly; step results are searched
        // first.
        if (env.TryGetValue(output, out double result) ||
            variables.TryGetValue(output, out result))
        {
            return result;
        }
        throw new FormulaException("evaluation_failed", "Output", "找不到输出引用：" + output);
    }

    // 数值常量必须有限；变量名先查本轮 let，再查上下文。
    private static double Resolve(
        JsonElement operand,
        Dictionary<string, double> env,
        Dictionary<string, double> variables,
        int stepIndex,
        string operandName)
    {
        switch (operand.ValueKind)
        {
            case JsonValueKind.Number:
                // A constant too large for a double is rejected, either by TryGetDouble or by the
                // finite check.
                if (!operand.TryGetDouble(out double constant) || !double.IsFinite(constant))
                {
                    throw new FormulaException("evaluation_failed", $"Steps[{stepIndex}].{operandName}", "数值常量不是有限数字或超出范围");
                }
                return constant;
            case JsonValueKind.String:
                string variableName = ReadString(operand, operandName, stepIndex);
                // Every string is treated as a variable name. A string such as "1" is not parsed
                // as a number and fails as an unknown variable.
                if (env.TryGetValue(variableName, out var bound) || variables.TryGetValue(variableName, out bound))
                {
                    return bound;
                }
                throw new FormulaException("evaluation_failed", $"Steps[{stepIndex}].{operandName}", "找不到变量或前序步骤结果：" + variableName);
            // Booleans, null, arrays and objects are not accepted as operands.
            default:
                throw new FormulaException("invalid_config", $"Steps[{stepIndex}].{operandName}", "操作数必须是数字或字符串引用");
        }
    }

    /// <summary>
    /// Note is optional. An empty string or a read failure yields null instead of failing an
    /// evaluation that has already succeeded.
    /// </summary>
    private static string? TryReadNote(JsonElement candidate)
    {
        if (!candidate.TryGetProperty("Note", out var noteEl) ||
            noteEl.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        // Evaluate 把所有异常统一收口；这里显式保留可恢复的类型边界。
        try
        {
            string? note = noteEl.GetString();
            return string.IsNullOrEmpty(note) ? null : note;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for a missing, non-string or empty property. Each caller turns that null into
    /// its own error for the field.
    /// </summary>
    private static string? GetNonEmptyString(JsonElement element, string property, int stepIndex = -1)
    {
        if (!element.TryGetProperty(property, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        string? result = ReadString(value, property, stepIndex);
        return string.IsNullOrEmpty(result) ? null : result;
    }

    /// <summary>
    /// <see cref="JsonElement.GetString"/> 会读取底层文档；当文档已经释放时会抛出异常。
    /// 这里只在异常上记录出错字段并重新抛出，由 Evaluate 统一回退。
    /// </summary>
    private static string? ReadString(JsonElement value, string field, int stepIndex = -1)
    {
        // GetString may observe the underlying document disposed after Evaluate starts.
        try
        {
            return value.GetString();
        }
        catch(Exception ex)
        {
            // Example: field "Let" with stepIndex 2 is recorded as "Steps[2].Let". The bare throw
            // keeps the original exception type and stack trace.
            ex.Data[JSON_FIELD_KEY] = stepIndex < 0 ? field : $"Steps[{stepIndex}].{field}";
            throw;
        }
    }

    /// <summary>
    /// A holds the raw JSON operand. B is null only for neg.
    /// </summary>
    private readonly record struct Step(
        int Index,
        string Let,
        string Op,
        JsonElement A,
        JsonElement? B);

    private sealed partial class FormulaException : Exception
    {
        /// <summary>
        /// When detail is null, as with no_config, the reason code becomes the exception message.
        /// </summary>
        public FormulaException(string reason, string? field, string? detail) : base(detail ?? reason)
        {
            Reason = reason;
            Field = field;
            Detail = detail;
        }

        public string Reason
        {
            get;
        }
        public string? Field
        {
            get;
        }
        public string? Detail
        {
            get;
        }
    }
}

public sealed record KRCdnTestResult(
        KRCdnConfig Config,
        int OriginalIndex,
        long DownloadBytes,
        long TimeMs)
{
    /// <summary>
    /// A TimeMs of zero or less counts as 1 ms, which avoids dividing by zero. Example: 2,097,152
    /// bytes in 2000 ms gives 2097152 / 2000 × 1000 / 1024 = 1024 KB/s.
    /// </summary>
    public double SpeedKbPerSecond =>
        (double)DownloadBytes / (TimeMs > 0 ? TimeMs : 1) * 1000d / 1024d;
}
