namespace MineVan.KRComponentUpdate.KRCommon
{
    /// <summary>
    /// Unsigned HRESULT values; cast with unchecked to compare against Exception.HResult.
    /// </summary>
    public enum SysErr : uint
    {
        DISK_NOT_SPACE = 0x80070070,     // 磁盘空间不足 (HRESULT)
        FILE_NOT_FOUNT = 0x80070002,     // 文件未找到 (HRESULT)
    }
}
