using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MineVan.KRWebView.Model
{
    /// <summary>
    /// One entry of the game SDK's KRSDKUserLauncherCache.json. The launcher only hands the entries
    /// on to the page, so every field is kept as the SDK wrote it.
    /// </summary>
    public class KRUserLauncherCacheEntity
    {
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Fields { get; set; } = new Dictionary<string, JsonElement>();
    }
}
