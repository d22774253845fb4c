namespace MineVan.KRWebView;

/// <summary>
/// 定义 KRWebView 模块的错误码和消息
/// </summary>
public static class KRWebViewError
{
    /// <summary>
    /// 成功状态码
    /// </summary>
    public const int CODE_SUCCESS = 0;

    /// <summary>
    /// 失败状态码
    /// </summary>
    public const int CODE_FAIL = -1;

    /// <summary>
    /// 成功消息
    /// </summary>
    public const string MSG_SUCCESS = "success";

    /// <summary>
    /// 失败消息
    /// </summary>
    public const string MSG_FAIL = "fail";

    /// <summary>
    /// 未知事件 ID 消息
    /// </summary>
    public const string MSG_UNKOWN_EVENT_ID = "unknown event_id";

    /// <summary>
    /// 参数无效消息
    /// </summary>
    public const string MSG_PARAMS_INVALID = "params invalid";

    /// <summary>
    /// 静默卸载成功
    /// </summary>
    public const int UNINSTALL_SUCCESS = 0;

    /// <summary>
    /// 有任务正在执行，无法卸载
    /// </summary>
    public const int UNINSTALL_ERR_TASK_RUNNING = 7005001;

    /// <summary>
    /// 游戏正在运行，无法卸载
    /// </summary>
    public const int UNINSTALL_ERR_GAME_RUNNING = 7005002;

    /// <summary>
    /// 找不到游戏配置
    /// </summary>
    public const int UNINSTALL_ERR_CONFIG_MISSING = 7005003;

    /// <summary>
    /// 部分文件删除失败
    /// </summary>
    public const int UNINSTALL_ERR_PARTIAL_FAIL = 7005004;

    /// <summary>
    /// 卸载过程发生异常
    /// </summary>
    public const int UNINSTALL_ERR_EXCEPTION = 7005005;
}
