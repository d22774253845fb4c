/*
 * Kinds of resource task queued: update, repair or pre-download.
 */
namespace KRResources.Queue;

public enum KRTaskType
{
    UPDATE,
    REPAIR,
    PREDOWNLOAD,
}
