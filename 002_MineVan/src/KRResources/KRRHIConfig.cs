using System.Text.Json.Serialization;
using KRLogModule;
using KRSharedUtils;

namespace KRResources;

/// <summary>
/// Rendering options sent by the server for a bundle, cached in the game's RHI cache file
/// (names as in the server config).
/// </summary>
public class KRRHIConfig
{
    [JsonPropertyName("RHIOptionSwitch")]
    public int RHIOptionSwitch { get; set; }

    [JsonPropertyName("RHIOptionList")]
    public List<KRRHIOption> RHIOptionList { get; set; } = new List<KRRHIOption>();

    public static KRRHIConfig? Get(string cacheFilePath)
    {
        if (!File.Exists(cacheFilePath))
        {
            return null;
        }
        try
        {
            return JsonUtils.SafeDeserialize<KRRHIConfig>(File.ReadAllText(cacheFilePath));
        }
        catch (Exception ex)
        {
            KRLog.Factory.CreateLogger<KRRHIConfig>().LogError($"Read RHIConfig Fail, ErrorCode: {ex.HResult}, ErrorMessage: {ex.Message}");
        }
        return null;
    }

    public static void Save(KRRHIConfig rhiConfig, string cacheFilePath)
    {
        try
        {
            FileUtils.Write(JsonUtils.Serialize(rhiConfig), cacheFilePath);
        }
        catch (Exception ex)
        {
            KRLog.Factory.CreateLogger<KRRHIConfig>().LogError($"Save RHIConfig Fail, ErrorCode: {ex.HResult}, ErrorMessage: {ex.Message}");
        }
    }
}

/// <summary>
/// One rendering option: its command-line option, whether the player sees it (0 marks the hidden
/// default) and its text per language.
/// </summary>
public class KRRHIOption
{
    [JsonPropertyName("cmdOption")]
    public string CmdOption { get; set; } = "";

    [JsonPropertyName("isShow")]
    public int IsShow { get; set; }

    [JsonPropertyName("text")]
    public Dictionary<string, string> TextMap { get; set; } = new Dictionary<string, string>();
}
