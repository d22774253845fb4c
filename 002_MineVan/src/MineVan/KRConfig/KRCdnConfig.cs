using System.Text.Json.Serialization;

namespace MineVan.KRConfig {
    /// <summary>
    /// Http Cdn 对象
    /// </summary>
    public class KRCdnConfig {

        /// <summary>
        /// The Url.
        /// </summary>
        [JsonPropertyName("url")]
        public required string Url { get; set; } = string.Empty;

        /// <summary>
        /// Gets the K1 value.
        /// </summary>
        [JsonPropertyName("K1")]
        public required int K1 { get; set; } = 1;

        /// <summary>
        /// Gets the K2 value.
        /// </summary>
        [JsonPropertyName("K2")]
        public required int K2 { get; set; } = 1;

        /// <summary>
        /// Gets the P value.
        /// </summary>
        [JsonPropertyName("P")]
        public required int P { get; set; }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string representation of the current object.</returns>
        public override string ToString() {
            // Only for logging and diagnostics; every field appears by name, and a missing Url
            // prints as empty.
            return $"Url: {Url}, K1: {K1}, K2: {K2}, P: {P}";
        }
    }
}
