/*
 * Pairs a pack name with its version, read from or written as JSON.
 */
using System.Text.Json.Serialization;

namespace KRResources;

public class PackVersionConfig
{
    [JsonPropertyName("packName")]
    public string PackName { get; set; } = "";

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";
}
