/*
 * Stages reported by the component update process, precheck through finished.
 */
namespace MineVan.KRComponentUpdate;

enum KRUpdateStage
{
    PRECHECK,
    DOWNLOAD,
    DECOMPRESS,
    VERIFICATION,
    REPLACE,
    FINISHING,
    FINISHED,
}
