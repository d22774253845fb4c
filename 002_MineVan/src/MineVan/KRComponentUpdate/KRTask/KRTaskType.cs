/*
 * Task kinds in a component update: download, decompress, verify, replace.
 */
namespace MineVan.KRComponentUpdate.KRTask;

enum KRTaskType
{
    DOWNLOAD_FILE_TASK,
    DECOMPRESS_FILE_TASK,
    VERIFY_FILE_TASK,
    REPLACE_FILE_TASK,
}
