namespace MineVanUpdater;

/// <summary>
/// Stages appear in the order an update runs them.
/// </summary>
enum KRUpdateStage
{
    PRECHECK = 0,     // 前置检查
    DOWNLOAD,      // 下载
    DECOMPRESS,    // 解压
    VERIFICATION,  // 校验
    REPLACE,       // 覆盖
    FINISHING,     // 后置处理
    FINISHED,      // 升级完成
}
enum KRUpdateStageStatus
{
    PROCESSING = 0, // 处理中
    CANCELED,       // 升级取消
    SUCCESSFUL,     // 升级成功
    FAILED,         // 升级失败
}
