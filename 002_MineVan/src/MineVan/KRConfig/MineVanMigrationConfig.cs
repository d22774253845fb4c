/*
 * Holds the inputs a launcher migration works from (cache, launcher and app-data roots and
 * registry keys) and the JSON marker recorded for a migration, whose property names are fixed by
 * JsonPropertyName.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using System.Text.Json.Serialization;

namespace MineVan.KRConfig
{
    /// <summary>
    /// Launcher migration configuration.
    /// </summary>
    public class MigrationOptions
    {
        public string? GameCacheDirPath { get; set; }
        public string? LauncherRootDirPath { get; set; }
        public RegistryKey? RegistryRoot { get; set; }
        public string? RegistryBasePath { get; set; }
        public string? AppDataRootDirPath { get; set; }
        public RegistryKey? AutoStartRunKey { get; set; }
    }

    /// <summary>
    /// Serializable migration metadata.
    /// </summary>
    public class MigrationMarker
    {
        /// <summary>
        /// Marker format number, 1 for new markers. With System.Text.Json, properties missing from
        /// the JSON keep these initializer defaults.
        /// </summary>
        [JsonPropertyName("version")]
        public int Version { get; set; } = 1;

        [JsonPropertyName("migratedAt")]
        public string MigratedAt { get; set; } = "";

        [JsonPropertyName("sourceType")]
        public string SourceType { get; set; } = "";

        [JsonPropertyName("sourceGameId")]
        public string SourceGameId { get; set; } = "";

        /// <summary>
        /// Collections start empty rather than null, so code can add to them without first checking
        /// a marker read from older JSON.
        /// </summary>
        [JsonPropertyName("migratedGames")]
        public List<string> MigratedGames { get; set; } = new List<string>();

        [JsonPropertyName("discoveredGames")]
        public Dictionary<string, string> DiscoveredGames { get; set; } = new Dictionary<string, string>();

        [JsonPropertyName("handledGameKeys")]
        public List<string> HandledGameKeys { get; set; } = new List<string>();

        [JsonPropertyName("firstCpsHandledGameKeys")]
        public List<string> FirstCpsHandledGameKeys { get; set; } = new List<string>();
    }
}
