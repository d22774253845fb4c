/*
 * Carries a fetch outcome: error code and message, or typed data.
 */
namespace MineVan.KRConfig {
    public class KRFetchResult<T> {
        public string ErrorMessage { get; set; } = string.Empty;
        public int ErrorCode { get; set; }
        public T? Data { get; set; }
    }
}
