/*
 * Holds constants and data carriers for update-check results, resource sizes, package-type choices
 * and download progress. KRCheckUpdateResult combines a KRResStateInfo snapshot with KRUpdateInfo
 * plans for the current version and the pre-download version. Each KRUpdateInfo lists per-pack
 * KRPackUpdateInfo entries, and its OriginSize and MaxFileSize are computed from them.
 * KRUpdateResult maps a few known error codes to coarse error types, and the state classes give
 * numeric phases for the update, repair and pre-download flows.
 */
using MineVan;
using MineVan.KRConfig;
using MineVan.KRGameProcess;
using System.Text.Json.Serialization;

namespace KRResources;

public class KRResState
{
    //下载中状态
    public const int DOWNLOAD = 0x00;
    //暂停状态
    public const int CONTINUE_DOWNLOAD = 0x01;
    //进入游戏
    public const int ENTER_GAME = 0x02;
    //更新
    public const int UPDATE = 0x03;
    //修复
    public const int REPAIR = 0x04;
    //只能进入游戏
    public const int ONLY_ENTER_GAME = 0x05;
}

public class KRCheckUpdateResult
{
    public bool Succ = true;
    public int ErrorCode;
    public string ErrorMessage = "";

    /// <summary>
    /// The setter is internal, so only code in the same assembly can set this value.
    /// </summary>
    public int CSharpErrorCode { get; internal set; }

    public KRResStateInfo? StateInfo;
    public KRUpdateInfo? UpdateInfo;
    //预下载资源信息，仅在有预下载时，才不为null
    public KRUpdateInfo? PredownloadUpdateInfo;

    public List<KRRhiSettingInfo>? RHIConfigInfos { get; set; }

    public Dictionary<string, object>? FunctionCode { get; set; }
}

public class KRPackageTypeInfo
{
    /// <summary>
    /// These members serialize under the given camelCase JSON names.
    /// </summary>
    [JsonPropertyName("needSelectPackageType")]
    public bool NeedSelectPackageType { get; set; }

    [JsonPropertyName("needSelectPredownloadPackageType")]
    public bool NeedSelectPredownloadPackageType { get; set; }

    [JsonPropertyName("isFirstSelectPackageType")]
    public bool IsFirstSelectPackageType { get; set; }

    [JsonPropertyName("lastSelectPackageType")]
    public string LastSelectPackageType { get; set; } = "";
}

public class KRResStateInfo
{
    //正式服和预下载服资源版本号
    public string BundleName { get; set; } = "default";
    //线上资源的最新版本
    public string NewVersion { get; set; } = "";
    //启动器正在使用的本地目录版本
    public string UsingVersion { get; set; } = "";
    //正式下载资源的结尾总大小
    public long Size { get; set; }
    //解压大小
    public long UnCompressSize { get; set; }
    /// <summary>
    /// Set in KrCheckUpdateFlowParse: OriginSize is the packs' origin-size total; NeededSize is
    /// download plus unpack size when decompression is needed, else download size times the
    /// disk-space ratio.
    /// </summary>
    public long NeededSize { get; set; }
    public long OriginSize { get; set; }

    public bool EnablePreDownload { get; set; }
    //预下载的资源结尾是否下载完毕
    public bool PreDownloadComplete { get; set; }
    //预下载的版本（启动器下载的预下载apk，或指定预下载的版本）
    public string PreDownloadVersion { get; set; } = "";
    //预下载的资源结尾总大小
    public long PreDownloadSize { set; get; }

    public long PreDownloadOriginSize { get; set; }
    public long PreDownloadNeededSize { get; set; }

    public int State { get; set; }

    /// <summary>
    /// Starts as true on every new instance until something sets it to false.
    /// </summary>
    public bool IsFirstPreDownload { get; set; } = true;

    /// <summary>
    /// Keyed by the index's tag names, such as "min" (case-insensitive).
    /// </summary>
    public Dictionary<string, KRPackageSizeItem>? PackageSizes { get; set; }
    /// <summary>
    /// Same shape and tag keys as PackageSizes, but for the pre-download version.
    /// </summary>
    public Dictionary<string, KRPackageSizeItem>? PredownloadPackageSizes { get; set; }

    /// <summary>
    /// Initialized to a non-null instance, so its flags can be read without a null check.
    /// </summary>
    public KRPackageTypeInfo PackageTypeInfo { get; set; } = new KRPackageTypeInfo();
}

public class KRUpdateInfo
{
    public static readonly string KR_UPDATE_TYPE_ORIGIN = "Origin";
    public static readonly string KR_UPDATE_TYPE_PATCH = "Patch";
    // One zip file for all
    public static readonly string KR_UPDATE_TYPE_ZIP = "Zip";

    //正式服和预下载服资源版本号
    public string BundleName { get; set; } = "default";
    //线上资源的最新版本
    public string Version { get; set; } = "";
    //资源信息json文件存放目录
    public string CacheDirName { get; set; } = "";
    //启动器正在使用的本地目录版本
    public string UsingVersion { get; set; } = "";

    //下载资源的CDN
    public List<KRCdnConfig> CdnList { get; set; } = new List<KRCdnConfig>();

    //下载的实际总大小，指的是压缩后的（加密）的数据大小，因为Patch情况下会有下载到增量patch的Zip情况
    public long Size { get; set; }
    //解压大小
    public long UnCompressSize { get; set; }
    //各 pack 解压后原始大小之和
    public long OriginSize
    {
        // Recomputed from PackUpdateInfos on every read, and null packs give 0; for example, packs
        // of 300 and 700 give 1000.
        get
        {
            var items = PackUpdateInfos;
            if (items == null)
                return 0;
            return items.Sum(p => p.OriginSize);
        }
    }
    //获取下载更新资源中出现过的最大文件size，如果没有的话默认是-1
    public long MaxFileSize
    { 
        get {
            var items = PackUpdateInfos;
            // Returns -1 when there are no packs; otherwise the largest pack MaxFileSize is used,
            // and a pack that never set it counts as -1, so [-1, 4096] gives 4096.
            if (items == null || items.Count == 0)
                return -1;
            return items.Max(p => p.MaxFileSize);
          }
    }
    public bool HasNewUpdate { get; set; } = false;
    /// <summary>
    /// This is a public field, and System.Text.Json with default options ignores fields, so it is
    /// not serialized unless field inclusion is turned on.
    /// </summary>
    public bool NeedDeCompress = false;
    public Dictionary<string, KRPackageSizeItem>? PackageSizes { get; set; }
    public bool NeedSyncLauncherPackageTypeToGame { get; set; }

    //全流程下载信息bean
    public List<KRPackUpdateInfo>? PackUpdateInfos { get; set; }
}

public class KRPackageSizeItem
{
    [JsonPropertyName("downloadSize")]
    public long DownloadSize { get; set; }

    [JsonPropertyName("unCompressSize")]
    public long UnCompressSize { get; set; }

    [JsonPropertyName("originSize")]
    public long OriginSize { get; set; }
}

public class KRPackUpdateInfo
{
    //Packname
    public string PackName { get; set; } = "";
    //网络上线上的版本
    public string Version { get; set; } = "";
    //本地版本，无则默认为""
    public string LocalVersion { get; set; } = "";

    //index文件下载路径
    public string IndexFileUrl { get; set; } = "";

    //index文件的MD5
    public string IndexFileMd5 { get; set; } = "";

    //index文件的CDN-QUEUE
    public string BaseUrl { get; set; } = "";

    //index文件的CND-QUEUE的前缀folder, 可能不存在
    public string Folder { get; set; } = "";

    //大小，解压大小，maxFileSize
    public long Size { get; set; } = 0; // Download Size
    public long UnCompressSize { get; set; } = 0; // 解压大小

    public bool HasNewUpdate { get; set; } = false; 
    public string CacheDirName { get; set; } = "";

    /// <summary>
    /// Holds one of the KRUpdateInfo type strings and is Origin unless set otherwise.
    /// </summary>
    public string UpdateType { get; set; } = KRUpdateInfo.KR_UPDATE_TYPE_ORIGIN;
    public bool IsPatch { get; set; } = false;
    public List<KRPatchConfig> PatchConfigs { get; set; } = new List<KRPatchConfig>();
    public KRPatchConfig? PatchConfig { get; set; }

    //源文件大小
    public long MaxFileSize { get; set; } = -1;

    //用来记录 Patch 增量大小，当用户发版错误想回退，上版本在使用 Origin 更新，那么本版本再次更新时，必须使用 Origin 的结果，但客户端仍然需要知道自己是使用的 Patch 更新，或使用 Patch 更新后回退到了 Origin 更新
    public long DeltaSize { get; set; } = 0;
    /// <summary>
    /// The Origin fields are counterparts of IndexFileUrl, IndexFileMd5, BaseUrl and Folder, and
    /// are kept next to the patch values.
    /// </summary>
    public long OriginSize { get; set; } = 0;
    public string OriginIndexFile { get; set; } = "";
    public string OriginIndexFileMd5 { get; set; } = "";
    public string OriginBaseUrl { get; set; } = "";
    public string OriginFolder { get; set; } = "";
}

public class KRUpdateProgressInfo
{
    public long RemainingTime
    {
        get => _remainingTime;
        set
        {
            // Out-of-range values are clamped rather than rejected: setting -5 or 400000 both
            // store 359999.
            if(value > MAX_REMAINING_TIME || value < 0)
            {
                _remainingTime = MAX_REMAINING_TIME;
                return;
            }
            _remainingTime = value;
        }
    }

    /// <summary>
    /// This is a static field that is not readonly, so changing it moves the clamp for every
    /// instance at once.
    /// </summary>
    public static long MAX_REMAINING_TIME = 359999;

    public int ProgressPercentage { get; set; }

    public long CompletedSize { get; set; }
    public long TotalSize { get; set; }

    public long CompletedCount { get; set; }
    public long TotalCount { get; set; }

    public double Speed { get; set; }

    private long _remainingTime;
}

public class KRUpdateResult
{
    public static readonly int ERROR_TYPE_NO_ERROR = -1;
    public static readonly int ERROR_TYPE_UNKNOWN = 0;
    public static readonly int ERROR_TYPE_FILE_OCCUPANCY = 1;
    public static readonly int ERROR_TYPE_FILE_PERMISSION_DENY = 2;
    public static readonly int ERROR_TYPE_FILE_MISSING = 3;
    public static readonly int ERROR_TYPE_NETWORK = 4;
    public static readonly int ERROR_TYPE_DISK_NOT_ENOUGH_SPACE = 5;
    public static readonly int ERROR_TYPE_GET_INDEX_FILE_ERROR = 6;
    public static readonly int ERROR_TYPE_RETRY_COUNT_EXCEEDED = 7;

    public int ErrorCode { get; set; } = 0;
    /// <summary>
    /// unchecked lets these 32-bit values with the high bit set become negative ints, so they
    /// compare directly with ErrorCode.
    /// </summary>
    public static readonly int ERROR_CODE_FILE_OCCUPANCY = unchecked ((int)0x80070020);
    public static readonly int ERROR_CODE_DISK_NOT_ENOUGH_SPACE = unchecked ((int)0x80070070);
    public static readonly int ERROR_CODE_FILE_PERMISSION_DENY = unchecked ((int)0x80070005);
    public static readonly int ERROR_CODE_FILE_MISSING = unchecked ((int)0x80070002);
    public int ErrorType
    {
        get {
            // Precedence works like this: 0 means no error whatever ErrorType was set to; the four
            // known codes override the stored type; any other code returns the stored type, which
            // is Unknown by default. For example, ErrorCode 0x80070070 with ErrorType set to
            // Network still reads as disk-not-enough-space.
            if(ErrorCode == 0)
            {
                return ERROR_TYPE_NO_ERROR;
            }
            if(ErrorCode == ERROR_CODE_FILE_OCCUPANCY)
            {
                return ERROR_TYPE_FILE_OCCUPANCY;
            }
            else if(ErrorCode == ERROR_CODE_FILE_PERMISSION_DENY)
            {
                return ERROR_TYPE_FILE_PERMISSION_DENY;
            }
            else if(ErrorCode == ERROR_CODE_FILE_MISSING)
            {
                return ERROR_TYPE_FILE_MISSING;
            }
            else if(ErrorCode == ERROR_CODE_DISK_NOT_ENOUGH_SPACE)
            {
                return ERROR_TYPE_DISK_NOT_ENOUGH_SPACE;
            }
            else
            {
                return _errorType;
            }
        }
        // The stored value is visible only when ErrorCode is nonzero and is not one of the four
        // mapped codes.
        set => _errorType = value;
    }

    public bool Success { get; set; } = true;
    public string ErrorMessage { get; set; } = "";
    public Dictionary<string, object> ExtInfos { get; set; } = new Dictionary<string, object>();

    /// <summary>
    /// Defaults to KRUpdateState.COMPLETE.
    /// </summary>
    public int State = KRUpdateState.COMPLETE;

    private int _errorType = ERROR_TYPE_UNKNOWN;
}

public class KRUpdateState
{
    /// <summary>
    /// The values are not in phase order (CHECK_DOWNLOADED_FILE is 9 and PENDING is 10), so compare
    /// states for equality rather than with &lt; or &gt;.
    /// </summary>
    public const int CHECK = 0;
    public const int DOWNLOADING = 1;
    public const int CHECK_DOWNLOADED_FILE = 9;
    public const int APPLY = 2;
    public const int CHECK_MD5 = 3;
    public const int RE_DOWNLOAD = 4;
    public const int MOVE = 5;
    public const int COMPLETE = 6;
    public const int FAIL = 7;
    public const int PENDING = 10;
}

public class KRRepairState
{
    /// <summary>
    /// Uses the same numbers as KRUpdateState for the phases both share; COMPLETE_CHECK_ALL_VALID
    /// (8) exists only here.
    /// </summary>
    public const int CHECK = 0;
    public const int DOWNLOADING = 1;
    public const int CHECK_DOWNLOADED_FILE = 9;
    public const int MOVE = 5;
    public const int COMPLETE = 6;
    public const int FAIL = 7;
    public const int COMPLETE_CHECK_ALL_VALID = 8;
    public const int PENDING = 10;
}

public class KRPreDownloadState
{
    /// <summary>
    /// Shares the numbers of the matching KRUpdateState phases; this flow has no apply, MD5-check
    /// or move phase.
    /// </summary>
    public const int CHECK = 0;
    public const int DOWNLOADING = 1;
    public const int CHECK_DOWNLOADED_FILE = 9;
    public const int COMPLETE = 6;
    public const int FAIL = 7;
    public const int PENDING = 10;
}
