/*
 * Outcome of a component update stage, including skipped stages.
 */
namespace MineVan.KRComponentUpdate.KRFlow;

public enum KRComponentUpdateStageStatus
{
    PROCESSING,
    CANCELED,
    SUCCESSFUL,
    FAILED,
    SKIP,
}
