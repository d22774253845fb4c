/*
 * Task kinds numbered implicitly from zero in declaration order.
 */
namespace MineVanUpdater.KRTask;

internal enum KRTaskType
{
    DOWNLOAD_FILE_TASK = 0,
    DECOMPRESS_FILE_TASK,
    VERIFY_FILE_TASK,
    REPLACE_FILE_TASK,
}
