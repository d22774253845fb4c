/*
 * Holds the file name of the JSON checklist, shared as one constant.
 */
namespace MineVanUpdater.KRCommon;

internal static class KRConstants
{
    public const string CHECK_LIST_FILE_NAME = "filechecklist.json";
}
