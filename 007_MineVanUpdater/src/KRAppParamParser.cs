/*
 * Turns the updater's command-line pairs into a KRAppParam. Parse walks the dictionary once and
 * dispatches on exact, case-sensitive keys, ignoring unknown ones. Most values are base64-encoded
 * UTF-8 JSON: --data and --experiment go through the generic deserializer, and --font and
 * --crashSight are read key by key through ExtractStringFromObj. --trackReport is written straight
 * into static fields of KRTrackReportEvent rather than into the result, and --lang and --skin are
 * copied there as well as into their result fields. Each decoder logs the decoded text and, when
 * the JSON cannot be read, logs the error and returns a default object, so one bad argument does
 * not stop the others.
 */
using MineVanUpdater.KRTrack;
using System;
using System.Collections.Generic;
using System.Text.Json;
using KRLogModule;

namespace MineVanUpdater;

public static class KRAppParamParser
{
    private static readonly KRLogger Logger = KRLog.Factory.CreateLogger(typeof(KRAppParamParser).Name);

    /// <summary>
    /// Dictionary keys are unique, so each argument is handled at most once; a property whose
    /// argument is missing keeps its KRAppParam default.
    /// </summary>
    public static KRAppParam Parse(Dictionary<string, string> paramsDic)
    {
        KRAppParam krAppParam = new KRAppParam();
        foreach (var paramItem in paramsDic)
        {
            if (paramItem.Key == "--data")
            {
                krAppParam.UpdateParam = ParseFromBase64<KRUpdateParam>(paramItem.Value);
            }
            else if (paramItem.Key == "--logDir")
            {
                krAppParam.LogDir = paramItem.Value;
            }
            else if (paramItem.Key == "--lang")
            {
                krAppParam.Lang = paramItem.Value;
                KRTrackReportEvent.Language = paramItem.Value;
            }
            else if (paramItem.Key == "--font")
            {
                krAppParam.Font = ParseFontParam(paramItem.Value);
            }
            else if (paramItem.Key == "--crashSight")
            {
                krAppParam.CrashSightParam = ParseCrashSightParam(paramItem.Value);
            }
            else if (paramItem.Key == "--updateFrom")
            {
                krAppParam.UpdateFrom = paramItem.Value;
            }
            else if (paramItem.Key == "--trackReport")
            {
                SetTrackReportParam(paramItem.Value);
            }
            else if (paramItem.Key == "--experiment")
            {
                krAppParam.ExperimentParam = ParseFromBase64<KRExperimentParam>(paramItem.Value);
            }
            else if (paramItem.Key == "--skin")
            {
                krAppParam.Skin = paramItem.Value;
                KRTrackReportEvent.Skin = paramItem.Value;
            }
        }

        return krAppParam;
    }

    /// <summary>
    /// Base64 decoding runs before the try, so a value that is not valid base64 throws
    /// FormatException out to Parse's caller instead of falling back. Inside the try, names match
    /// the JsonPropertyName attributes case-sensitively and missing keys keep the type's
    /// initializers. A JSON literal null deserializes to null and is replaced by new T(), as is the
    /// result of any exception.
    /// </summary>
    private static T ParseFromBase64<T>(string base64EncodeStr) where T : new()
    {
        // Decode base64
        var decodeDataStr = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64EncodeStr));
        Logger.LogInformation("data param: " + decodeDataStr);
        try
        {
            // 解析 JSON 数据
            using var jsonDoc = JsonDocument.Parse(decodeDataStr);
            var result = JsonSerializer.Deserialize<T>(jsonDoc);
            if (result == null)
            {
                Logger.LogError("updateParam is null");
                return new T();
            }

            return result;
        }
        catch (Exception e)
        {
            Logger.LogError($"Failed to parse {typeof(T).Name} data", null, null, e);
        }

        return new T();
    }

    /// <summary>
    /// Both keys are required strings: for {"path":"a.ttf"} with no "name", GetProperty throws, the
    /// catch logs it and an empty KRFontParam with null Path and Name comes back. Here the base64
    /// decoding sits inside the try, so its errors fall back too.
    /// </summary>
    private static KRFontParam ParseFontParam(string base64EncodeStr)
    {
        try
        {
            var decodeDataStr = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64EncodeStr));
            Logger.LogInformation("font param: " + decodeDataStr);
            using var jsonDoc = JsonDocument.Parse(decodeDataStr);
            var root = jsonDoc.RootElement;

            var path = ExtractStringFromObj(root, "path");
            var name = ExtractStringFromObj(root, "name");
            return new KRFontParam()
            {
                Name = name,
                Path = path
            };
        }
        catch (Exception e)
        {
            Logger.LogError("Failed to parse font path", null, null, e);
            return new KRFontParam();
        }
    }

    /// <summary>
    /// All six keys must be present with string values; a number such as "enableDebug": 1 makes
    /// GetString throw, and the whole result falls back to an object with every field null.
    /// </summary>
    private static KRCrashSightParam ParseCrashSightParam(string base64EncodeStr)
    {
        try
        {
            var decodeDataStr = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64EncodeStr));
            Logger.LogInformation("crash sight params: " + decodeDataStr);
            using var jsonDoc = JsonDocument.Parse(decodeDataStr);
            var root = jsonDoc.RootElement;

            var crashServerUrl = ExtractStringFromObj(root, "crashServerUrl");
            var appId = ExtractStringFromObj(root, "appId");
            var version = ExtractStringFromObj(root, "version");
            var userId = ExtractStringFromObj(root, "userId");
            var enableDebug = ExtractStringFromObj(root, "enableDebug");
            var workspace = ExtractStringFromObj(root, "workspace");
            return new KRCrashSightParam()
            {
                CrashServerUrl = crashServerUrl,
                AppId = appId,
                Version = version,
                UserId = userId,
                EnableDebug = enableDebug,
                Workspace = workspace
            };
        }
        catch (Exception e)
        {
            Logger.LogError("Failed to parse crash sight param", null, null, e);
            return new KRCrashSightParam();
        }
    }

    /// <summary>
    /// Fields are assigned in order, so a missing or non-string key throws and stops the sequence.
    /// Fields before it keep their new values, and fields after it keep whatever they held before.
    /// Nothing is returned; the values live only in KRTrackReportEvent's static members.
    /// </summary>
    private static void SetTrackReportParam(string base64EncodeStr)
    {
        try
        {
            var decodeDataStr = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64EncodeStr));
            Logger.LogInformation("trace report params: " + decodeDataStr);
            using var jsonDoc = JsonDocument.Parse(decodeDataStr);
            var root = jsonDoc.RootElement;

                KRTrackReportEvent.ShushuAppId = ExtractStringFromObj(root, "shushuAppId");
                KRTrackReportEvent.ShushuServerUrl = ExtractStringFromObj(root, "shushuServerUrl");
                KRTrackReportEvent.ShushuAccountId = ExtractStringFromObj(root, "shushuAccountId");
                KRTrackReportEvent.ShushuPublicKey = ExtractStringFromObj(root, "shushuPublicKey");
                KRTrackReportEvent.ShushuDataBaseDirPath = ExtractStringFromObj(root, "shushuDataBaseDirPath");
                KRTrackReportEvent.IxvetoDataAppId = ExtractStringFromObj(root, "ixvetoDataAppId");
                KRTrackReportEvent.IxvetoDataServerUrl = ExtractStringFromObj(root, "ixvetoDataServerUrl");
                KRTrackReportEvent.IxvetoDataAccountId = ExtractStringFromObj(root, "ixvetoDataAccountId");
                KRTrackReportEvent.IxvetoDataPublicKey = ExtractStringFromObj(root, "ixvetoDataPublicKey");
                KRTrackReportEvent.IxvetoDataDataBaseDirPath = ExtractStringFromObj(root, "ixvetoDataDataBaseDirPath");
                KRTrackReportEvent.AppId = ExtractStringFromObj(root, "appId");
                KRTrackReportEvent.GameId = ExtractStringFromObj(root, "gameId");
                KRTrackReportEvent.GameName = ExtractStringFromObj(root, "gameName");
                KRTrackReportEvent.DeviceName = ExtractStringFromObj(root, "deviceName");
                KRTrackReportEvent.Did = ExtractStringFromObj(root, "did");
                KRTrackReportEvent.Uuid = ExtractStringFromObj(root, "uuid");
                KRTrackReportEvent.WinUuid = ExtractStringFromObj(root, "winUuid");
                KRTrackReportEvent.FirstDiskSerialNum = ExtractStringFromObj(root, "firstDiskSerialNum");
        }
        catch (Exception e)
        {
            Logger.LogError("Failed to parse track report param", null, null, e);
        }
    }

    /// <summary>
    /// Throws instead of returning null. GetProperty throws KeyNotFoundException for a missing key,
    /// or InvalidOperationException if root is not an object. GetString throws for a non-string
    /// value, and a JSON null reaches the explicit throw below. Callers rely on these exceptions to
    /// drop the whole object.
    /// </summary>
    private static string ExtractStringFromObj(JsonElement root, string key)
    {
        var result = root.GetProperty(key).GetString();
        if (result == null)
        {
            throw new Exception("Could not get string using " + key);
        }

        return result;
    }
}
