/*
 * Defines the integer error codes for the launcher self-update flow. Zero means no error, and each
 * failure uses a code in the 7004xxx range.
 */
namespace MineVan.KRSelfUpdate;

public static class KRSelfUpdateError
{
    public static readonly int NO_ERROR = 0;
    public static readonly int UNKNOWN_ERROR = 7004001;
    public static readonly int GET_LAUNCHER_CURRENT_VERSION_ERROR = 7004002;
    public static readonly int LAUNCHER_RESOURCE_IS_NULL = 7004003;
    public static readonly int PARSE_LAUNCHER_GRAY_CONFIG_ERROR = 7004004;
}
