/*
 * Error codes for download failures, passed as integers. NO_ERROR is zero, and most failures use
 * values in the 7001xxx block, so they stay distinct from other numeric codes.
 */
namespace KRDownloader;

public enum KRDownloadError
{
    /* 没错误 */
    NO_ERROR = 0,
    /* 网络错误 */
    NETWORK = 7001001,
    /* 未知错误 */
    UNKNOWN = 7001002,
    /* 删除文件失败 */
    DELETE_FILE_ERROR = 7001003,
    /* 不支持断点续传下载 */
    NOT_SUPPORT_DOWNLOAD_RANGE = 7001004,
    /* 获取文件长度失败 */
    GET_CONTENT_LENGTH_ERROR = 7001005,
    /* 构建下载任务失败 */
    BUILD_CHUNK_TASKS_FAIL = 7001006,
    /* 合并分块失败 */
    MERGE_CHUNK_FAIL = 7001007,
    /* 解析单任务准备失败 */
    PARSE_SINGLE_TASK_FAIL = 7001008,
    /* 检测md5失败 */
    CHECK_MD5_FAILED = 7001009,
    /* 创建文件流失败 */
    CREATE_FILE_STREAM_FAILED = 7001011,
    /* 创建文件夹失败*/
    MAKE_DIR_FAILED = 7001012,
    /* 写文件失败 */
    WRITE_FILE_FAIL = 7001013,
    /* 检查编码方式失败 */
    CHECK_CONTENT_ENCODING_FAIL = 7001014,
    /* 磁盘空间不足 */
    DISK_SPACE_CHECK_FAIL = 7001015,
    STREAM_READ_BLOCK_TIMEOUT = 700106,
};
