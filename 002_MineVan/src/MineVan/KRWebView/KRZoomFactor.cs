using System.Text.Json.Serialization;

namespace MineVan.KRWebView
{
    /// <summary>
    /// Content of kr_game_cache/webview_compat.bin (XOR-ed JSON): the page zoom to restore, valid
    /// only with the expected magic code.
    /// </summary>
    public class KRZoomFactor
    {
        public const string MAGIC_CODE = "KRZoomFactor";

        [JsonPropertyName("magicCode")]
        public string MagicCode { get; set; } = string.Empty;

        [JsonPropertyName("zoomFactor")]
        public double ZoomFactor { get; set; }
    }
}
