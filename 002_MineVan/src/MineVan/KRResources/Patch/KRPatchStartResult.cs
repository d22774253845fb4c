/*
 * Error code and message returned by a patch start; zero means success.
 */
namespace MineVan.KRResources.Patch
{

    public class KRPatchStartResult
    {
        public int ErrorCode { get; set; } = 0;
        public string ErrorMessage { get; set; } = string.Empty;

    }
}
