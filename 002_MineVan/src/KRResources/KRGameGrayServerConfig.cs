/*
 * Envelope for a JSON response that holds a numeric code, a message and a KRGameServerConfig
 * payload, all three declared required.
 */
using System.Text.Json.Serialization;
using MineVan.KRConfig;

namespace KRResources
{
    public class KRGameGrayServerConfig
    {
        [JsonPropertyName("code")]
        public required int Code { get; set; }

        [JsonPropertyName("data")]
        public required KRGameServerConfig Data { get; set; }

        [JsonPropertyName("message")]
        public required string Message { get; set; }
    }
}
