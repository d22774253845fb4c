namespace MineVan.KRTrack;

/// <summary>
/// Ids of the WebView host's tracking events. The launcher-open and WebView-check ids follow the
/// neighbouring events (40100 starter_open; 42004-42014 the WebView runtime installer, as
/// 40203-40214 the updater's); the dev_webview2_* events take the free 503xx block of dev events.
/// </summary>
public enum TrackID
{
    启动器打开成功 = 40101,
    启动器打开失败 = 40102,
    启动器检测webview开始 = 42001,
    启动器检测webview打开安装程序 = 42003,
    webview2初始化 = 50300,
    webview2初始化环境创建完成 = 50301,
    webview2初始化EnsureCoreWebView2完成 = 50302,
    webview2初始化完成 = 50303,
    webview2初始化异常 = 50304,
    注册事件到前端异常 = 50305,
    WebView生命周期事件 = 50306,
}
