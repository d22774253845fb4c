using System;
using System.Collections.Generic;
using KRDownloader;

namespace KRResources;

/// <summary>
/// 资源准备结果
/// </summary>
public class KRPrepareResultEventArgs : EventArgs
{
    /// <summary>
    /// 是否成功
    /// </summary>
    public bool Success { get; set; } = true;

    /// <summary>
    /// 更新失败的错误码
    /// </summary>
    public int ErrorCode { get; set; }

    /// <summary>
    /// 更新失败错误原因
    /// </summary>
    public string ErrorMessage { get; set; } = "";

    /// <summary>
    /// 下载列表
    /// </summary>
    public List<KRDownloadInfo> KRDownloadInfoList { get; set; }

    /// <summary>
    /// 更新信息文件列表
    /// </summary>
    public List<KRFileInfo> KRUpdateFileInfoList { get; set; }

    /// <summary>
    /// 获取到的更新索引文件列表
    /// </summary>
    public KRIndexFile KRUpdateIndexFile { get; set; }

    /// <summary>
    /// 已下载的大小
    /// </summary>
    public long CompletedSize { get; set; }

    /// <summary>
    /// 更新一个的更新信息
    /// </summary>
    public KRUpdateInfo UpdateInfo { get; set; }

    /// <summary>
    /// pack移动写入失败场景下使用
    /// </summary>
    public bool AllMovingPacksRecovered { get; set; }

    /// <summary>
    /// pack移动写入失败场景下使用
    /// </summary>
    public List<string> RecoveredPackNames { get; set; }

    /// <summary>
    /// bundle移动写入失败场景下使用
    /// </summary>
    public List<string> RecoveredBundleCacheDirNames { get; set; }

    /// <summary>
    /// 状态
    /// </summary>
    public int ErrorState { get; set; }
}
