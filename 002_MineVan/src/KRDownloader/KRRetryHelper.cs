/*
 * Decides from a numeric exception code whether a failed download may be retried; the error kind
 * argument is not consulted.
 */
using System.Net.Http;

namespace KRDownloader;

// 定义一个KRRetryHelper类，用于处理重试逻辑
public class KRRetryHelper
{
    
    // 定义一些错误码常量，这些常量将被用于CanRetry方法判断是否应该重试
    
    // 磁盘满
    public static int ERROR_DISK_FULL = -2147024784;
    
    // 权限拒绝
    public static int ERROR_PERMISSION_DENY = -2147024891;
    
    // 代理异常
    public static int ERROR_PROXY_EXCEPTION = -2146232800;

    /// <summary>
    /// 判断是否能重试
    /// </summary>
    /// <param name="errorCode"></param>
    /// <param name="exceptionCode"></param>
    /// <returns></returns>
    public static bool CanRetry(KRDownloadError errorCode, int exceptionCode)
    {
        KRDownloadLogger.I("KRRetryHelper", "code: " + exceptionCode.ToString());
        // Disk-full and permission-denied codes are never retried. The proxy code is refused only
        // while the downloader allows proxy use. Every other code returns true.
        if (exceptionCode == ERROR_DISK_FULL 
            || exceptionCode == ERROR_PERMISSION_DENY
            || (exceptionCode == ERROR_PROXY_EXCEPTION && KRDownloader.GetInstance().AllowUseProxy()) )
        {
            return false;
        }
        return true;
    }
    
}
