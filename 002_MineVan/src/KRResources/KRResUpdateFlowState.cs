/*
 * Lifecycle states reported for a resource update flow.
 */
namespace KRResources;

public enum KRResUpdateFlowState
{
    START,
    PAUSE,
    RESUME,
    COMPLETE,
    FAIL,
    CANCEL,
}
