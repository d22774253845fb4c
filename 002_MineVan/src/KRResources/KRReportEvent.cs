namespace KRResources;

/// <summary>
/// Tracking event ids, names and payload keys of the repair flow; the ids and keys are those the
/// update flow reports for the same steps.
/// </summary>
public static class KRReportEvent
{
    public const int kEventIdDownloadSuccess = 40325;
    public const string kEventDownloadSuccess = "starter_game_down_succ";
    public const int kEventIdRepairCheckBegin = 40310;
    public const string kEventRepairCheckBegin = "starter_game_down_checkGameResources_begin";
    public const int kEventIdRepairCheckEnd = 40311;
    public const string kEventRepairCheckEnd = "starter_game_down_checkGameResources_end";

    public const string kDownloadType = "download_type";
    public const string kDownloadTypeFix = "fix";
    public const string kDiskProperties = "disk_properties";
    public const string kTimeConsumingProcess = "time_consuming_process";
    public const string kGameDownloadRequiredSpace = "game_download_required_space";
    public const string kGameDecompressionRequiredSpace = "game_decompression_required_space";
    public const string kDownloadDiskSpace = "download_disk_space";
}
