/*
 * Holds one launcher update-check outcome: an error code and message, whether an update is needed,
 * and the resource and server configuration.
 */
using MineVan.KRConfig;
using MineVan.KRSelfUpdate;

namespace MineVan.KRSelfUpdate;

/// <summary>
/// 启动器检查升级流程结果
/// </summary>
public class KRCheckUpdateResult
{
    public int ErrorCode { get; set; }

    public string ErrorMessage { get; set; } = string.Empty;

    public bool NeedUpdate { get; set; }

    public MineVanResource Resource { get; set; }

    public MineVanServerConfig ServerConfig { get; set; }
}
