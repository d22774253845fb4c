/*
 * Selects which resource update flow runs: update, repair or pre-download.
 */
namespace KRResources;

public enum KRResUpdateFlow
{
    UPDATE,
    REPAIR,
    PRE_DOWNLOAD,
}
