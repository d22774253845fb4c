/*
 * Integer error codes for the resource flows, held as static readonly fields on a class with no
 * state and an empty constructor.
 */
namespace KRResources;

public class KRResourceError
{
    /// <summary>
    /// Because these are static readonly and not const, they cannot serve as switch case labels.
    /// Codes run in the 7002xxx range, with 7002014 unassigned.
    /// </summary>
    public static readonly int NO_ERROR = 0;
    public static readonly int GAME_CONFIG_PARSE_ERROR = 7002001;
    public static readonly int LAUNCHER_CACHE_DIR_EMPTY = 7002002;
    public static readonly int GAME_CONFIG_INIT_FAIL = 7002003;
    public static readonly int UPDATE_FLOW_RES_STATE_EMPTY = 7002004;
    public static readonly int UPDATE_FLOW_UPDATE_INFO_INVALID = 7002005;
    public static readonly int CHUNK_CHECK_ERROR_FILE_NOT_EXIST = 7002006;
    public static readonly int CHUNK_CHECK_ERROR_FILE_MD5_NOT_MATCH = 7002007;
    public static readonly int CHUNK_CHECK_ERROR_FILE_SIZE_NOT_MATCH = 7002008;
    public static readonly int PARSE_ORIGIN_INDEX_FILE_ERROR = 7002009;
    public static readonly int REPAIR_FLOW_HAS_NEW_UPDATE = 7002010;
    public static readonly int REPAIR_FLOW_WITHOUT_GAME_SERVER_CONFIG = 7002011;
    public static readonly int REPAIR_FLOW_WITH_WRONG_GAME_SERVER_CONFIG = 7002012;
    public static readonly int REPAIR_FLOW_UPDATE_INFO_INVALID = 7002013;
    /// <summary>
    /// The unchecked cast keeps the 0x80070070 bit pattern as a negative int, so this code sits
    /// outside the 7002xxx range.
    /// </summary>
    public static readonly int CHECK_DISK_SPACE_NOT_ENOUGH = unchecked((int)0x80070070);
    public static readonly int UNKNOWN_ERROR = 7002015;
    public static readonly int PATCH_PROCESS_IS_RUNNING = 7002016;
    public static readonly int APPLY_CHECK_MD5_NOT_MATCH = 7002017;
    public static readonly int CHECK_LOCAL_STATE_FAIL = 7002018;
    public static readonly int START_PATCH_PROCESS_FAILED = 7002019;
    public static readonly int PREDOWNLOAD_FLOW_NEED_UPDATE = 7002020;

    public KRResourceError()
    {
    }
}
