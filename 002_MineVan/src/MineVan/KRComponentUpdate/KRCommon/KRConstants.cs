/*
 * Shared constant naming the JSON check list file for component updates.
 */
namespace MineVan.KRComponentUpdate.KRCommon;

static class KRConstants
{
    public const string CHECK_LIST_FILE_NAME = "filechecklist.json";
}
