/*
 * HRESULT values matched against exception HResult codes, as in the downloader's IOException
 * handling.
 */
namespace MineVanUpdater.KRCommon;
// 系统响应状态码,参见winerror.h文件
public enum SysErr : uint
{
    DISK_NOT_SPACE = 0x80070070,    // 存储空间不足
    FILE_NOT_FOUNT = 0x80070002  // 系统找不到指定的文件
}
