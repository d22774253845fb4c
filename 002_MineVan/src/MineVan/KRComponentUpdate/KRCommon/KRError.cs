/*
 * Error categories returned in KRResult by component update code; NO_ERROR is value 0, so a
 * freshly created KRResult reports success.
 */
namespace MineVan.KRComponentUpdate.KRCommon;

public enum KRError
{
    NO_ERROR,
    UNKNOWN,
    NETWORK_ERROR,
    UNSUPPORT_RANGE_DOWNLOAD,
    CHECK_FILE_MD5_FAILED,
    OPERATION_CANCELED,
    FILE_NOT_EXISTS,
    FILE_CHECK_LIST_ERROR,
    REPLACE_FILE_ERROR,
    KILL_PROCESS_ERROR,
    DECOMPRESS_FILE_ERROR,
    DISK_SPACE_INSUFFICIENT,
    INTERNAL_ERROR,
    UNAUTHORIZED_ACCESS,
    PRE_CHECK_ERROR,
    PARSE_PARAMS_ERROR,
    FETCH_COMPONENT_CONFIG_ERROR,
}
