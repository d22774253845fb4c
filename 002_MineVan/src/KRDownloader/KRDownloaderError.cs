namespace KRDownloader;

/// <summary>
/// Download task's state
/// </summary>
/// <remarks>
/// IDLE : Initial norm state 
/// WAITTING : Waiting in download queue 
/// DOWNLOADING : Downloading 
/// PAUSED : Paused
/// FAILED : Failed
/// CANCELLING : Cancelling
/// CANCELED : Canceled
/// COMPLETE : All download completed
/// </remarks>
public enum KRDownloadState
{
    IDLE,
    WAITTING,
    DOWNLOADING,
    PAUSED,
    FAILED,
    CANCELLING,
    CANCELED,
    COMPLETE
}

/// <summary>
/// Error enums during downloading
/// </summary>
///<remarks>
/// Error code scope: 7001001-7001999
///</remarks>
public enum KRDownloadError
{
    NO_ERROR = 0,
    NETWORK = 7001001,
    UNKNOWN = 7001002,
    DELETE_FILE_ERROR = 7001003,
    NOT_SUPPORT_DOWNLOAD_RANGE = 7001004,
    GET_CONTENT_LENGTH_ERROR = 7001005,
    BUILD_CHUNK_TASKS_FAIL = 7001006,
    MERGE_CHUNK_FAIL = 7001007,
    PARSE_SINGLE_TASK_FAIL = 7001008,
    CHECK_MD5_FAILED = 7001009,
    CREATE_FILE_STREAM_FAILED = 7001011,
    MAKE_DIR_FAILED = 7001012,
    WRITE_FILE_FAIL = 7001013,
    CHECK_CONTENT_ENCODING_FAIL = 7001014,
    DISK_SPACE_CHECK_FAIL = 7001015,
    /// <summary>
    /// This value is 700106, outside the range stated above.
    /// </summary>
    STREAM_READ_BLOCK_TIMEOUT = 700106,
}
