/*
 * Outcome of an update stage: processing, canceled, successful or failed.
 */
namespace MineVan.KRComponentUpdate;

enum KRUpdateStageStatus
{
    PROCESSING,
    CANCELED,
    SUCCESSFUL,
    FAILED,
}
