namespace MineVanUpdater.KRCommon;

/// <summary>
/// Values are implicit and follow declaration order. Inserting a member shifts every value after
/// it.
/// </summary>
public enum KRError
{
    NO_ERROR = 0,
    UNKNOWN,
    NETWORK_ERROR, // 网络错误
    UNSUPPORT_RANGE_DOWNLOAD, // 不支持断点续传
    CHECK_FILE_MD5_FAILED, // 文件MD5校验失败
    OPERATION_CANCELED, // 操作取消
    FILE_NOT_EXISTS, // 文件不存在
    FILE_CHECK_LIST_ERROR, // 清单格式错误
    REPLACE_FILE_ERROR,   // 替换文件、文件夹失败
    KILL_PROCESS_ERROR, // 杀死进程失败
    DECOMPRESS_FILE_ERROR, // 解压失败
    DISK_SPACE_INSUFFICIENT, // 磁盘空间不足
    INTERNAL_ERROR, // 内部错误
    UNAUTHORIZED_ACCESS,// 访问受限
    PRE_CHECK_ERROR, // 升级前检查失败
    PARSE_PARAMS_ERROR, // 解析外部参数失败
    VERIFY_AND_REPLACE_ERROR, // 校验并替换失败
}
