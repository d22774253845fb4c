/*
 * Stages a component update can report, from fetching onward.
 */
namespace MineVan.KRComponentUpdate.KRFlow;

public enum KRComponentUpdateStage
{
    FETCH,
    PRECHECK,
    DOWNLOAD,
    DECOMPRESS,
    VERIFICATION,
    REPLACE,
    FINISHING,
    FINISHED,
    MERGE,
    FINISH,
}
