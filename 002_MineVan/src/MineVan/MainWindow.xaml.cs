/*
 * Hosts the launcher's main window: a web view behind a FadeImage cover, plus a tray icon with
 * Open and Exit items. The cover is swapped for ShadowImage when the web view reports it has
 * loaded or when a three-second timer fires, whichever comes first. Aggregator events drive
 * language refresh, hiding to the tray and restoring. Window state changes and exit requests go to
 * the page as dictionaries keyed by "event_id" through KRWebViewController. On load the window
 * centers itself, builds the tray icon and starts an update check. On closing it disposes the tray
 * icon and shuts the app down unless SetForceShutdownOnClose(false) was called first.
 */
using System.Windows;
using System.Collections.Generic;
using System.Drawing;
using MineVan.KRConfig;
using System.Windows.Forms;
using KRUtils;
using MineVan.KRWebView.EventAggregator;
using System.Security.Policy;
using MineVan.KRLanguageSettings;
using System;
using MineVan.KRWebView;
using System.Windows.Threading;
using MineVan.KRUtils;
using MineVan.KRUserPreferenceSettings;

namespace MineVan
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private KRLogModule.KRLogger _logger = KRLogModule.KRLog.Factory.CreateLogger<MainWindow>();
        private ToolStripMenuItem? menuItemOpen = null;
        private ToolStripMenuItem? menuItemExit = null;
        private NotifyIcon? m_notifyIcon = null;
        /// <summary>
        /// Starts as true, so closing this window ends the whole application; DoOnWindowClose reads
        /// it at close time, so SetForceShutdownOnClose must be called before the close happens.
        /// </summary>
        private bool _forceShutdownOnClose = true;
        /// <summary>
        /// Acts as a fallback that uncovers the page even if WebViewLoadComplete is never raised.
        /// </summary>
        private DispatcherTimer hideTimer ;
        

        public MainWindow()
        {
            _logger.LogInformation("MainWindow construct");
            InitializeComponent();
            // AllowsTransparency can only be changed before a WPF window is shown, so the Steam
            // Deck override has to happen here in the constructor.
            if (global::KRUtils.DeviceUtils.IsSteamDeckEnv())
            {
                AllowsTransparency = false;
            }
            _logger.LogInformation($"MainWindow AllowsTransparency: {AllowsTransparency}");

            Loaded += MainWindow_Loaded;
            this.Closing += MainWindow_Closing;
            krWebView.WebViewLoadComplete += OnWebViewLoadCompleted;
            // These handlers stay subscribed for the window's lifetime; the notification window
            // raises EVENT_RESTORE_WND when it is clicked.
            KREventAggregator.Instance.SubscribeEvent(KREventAggregator.EVENT_CHANGE_LANGUAGE, HandleChangeLanguage);
            KREventAggregator.Instance.SubscribeEvent(KREventAggregator.EVENT_MINIMIZED_AND_HIDDEN_IN_TASKBAR, HandleMinimizedAndHiddenInTaskBar);
            KREventAggregator.Instance.SubscribeEvent(KREventAggregator.EVENT_RESTORE_WND, HandleRestoreWnd);
            hideTimer = new DispatcherTimer();
            hideTimer.Interval = TimeSpan.FromSeconds(3);
            hideTimer.Tick += HideTimer_Tick;
            hideTimer.Start();
        }

        /// <summary>
        /// Does the same swap as OnWebViewLoadCompleted; if both run, the second just sets the same
        /// visibility again.
        /// </summary>
        private void HideTimer_Tick(object? sender, EventArgs e)
        {
            this.FadeImage.Visibility = Visibility.Hidden;
            this.ShadowImage.Visibility = Visibility.Visible;
        }
        private void OnWebViewLoadCompleted()
        {
            this.FadeImage.Visibility = Visibility.Hidden;
            this.ShadowImage.Visibility = Visibility.Visible;
        }
        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            DoOnWindowClose();
        }

        /// <summary>
        /// Exceptions are swallowed so a failing dispose or shutdown cannot cancel or break the
        /// close.
        /// </summary>
        private void DoOnWindowClose()
        {
            try
            {
                _logger.LogInformation("DoOnWindowClose");
                // Disposing the NotifyIcon takes the tray icon out of the notification area
                // instead of leaving it behind after exit.
                try { m_notifyIcon?.Dispose(); } catch { }
                if (_forceShutdownOnClose)
                {
                    App.Current.Shutdown();
                }
            }
            catch { }
        }

        public void SetForceShutdownOnClose(bool forced)
        {
            _forceShutdownOnClose = forced;
        }

        private void MainWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            try
            {
                CreateTrayIcon();
                // Converts the working area from pixels to WPF device-independent units. For
                // example, at 192 DPI the factor is 2, so a 3840x2080 pixel area becomes
                // 1920x1040. A 1280-wide window then gets Left = (1920 - 1280) / 2 = 320.
                var factor = KRDPIHelper.GetPrimaryScreenDpi() / 96;
                var primaryScreen = System.Windows.Forms.Screen.PrimaryScreen;
                Rectangle rect = primaryScreen.WorkingArea;//work area use pixel
                var workscreenWidth = rect.Width / factor;
                var workscreenHeight = rect.Height / factor;
                this.Left = (workscreenWidth - this.Width) / 2;
                this.Top = (workscreenHeight - this.Height) / 2;

                KRWebViewController.Instance.ReportFirstSettingStatus();

                ((App)System.Windows.Application.Current).CheckUpdate(-1, TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// If anything throws here, for example while looking up the launcher name for the selected
        /// language code, the error is logged and the tray icon and menu fields stay null.
        /// HandleChangeLanguage and DoOnWindowClose allow for that.
        /// </summary>
        private void CreateTrayIcon()
        {
            try
            {
                MineVanConfig launcherConfig = MineVanConfig.Get();
                string selectCode = KRLanguage.Instance.getSelLanguageCode();
                string titleName = launcherConfig.LauncherName[selectCode].ToString();
                this.Title = titleName;

                ContextMenuStrip m_menu = new ContextMenuStrip();

                string menuNameOpen = KRLanguageManager.Instance["Open"] ;
                this.menuItemOpen = new ToolStripMenuItem(menuNameOpen);
                this.menuItemOpen.Click += new EventHandler(ShowItem_Click);
                m_menu.Items.Add(this.menuItemOpen);

                string menuNameExit = KRLanguageManager.Instance["Exit"];
                this.menuItemExit = new ToolStripMenuItem(menuNameExit);
                this.menuItemExit.Click += new EventHandler(ExitItem_Click);
                m_menu.Items.Add(this.menuItemExit);

                this.m_notifyIcon = new NotifyIcon();
                this.m_notifyIcon.Text = titleName;
                // Uses the running executable's own icon for the tray.
                this.m_notifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
                this.m_notifyIcon.Visible = true;
                this.m_notifyIcon.ContextMenuStrip = m_menu;

                // A left click restores the window; a right click shows the ContextMenuStrip
                // assigned above.
                m_notifyIcon.MouseClick += new MouseEventHandler(NotifyIcon_MouseClick);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Refreshes every language-dependent string: menu texts, tray tooltip and window title.
        /// The null checks cover the case where this event arrives before CreateTrayIcon has run,
        /// or after it failed.
        /// </summary>
        void HandleChangeLanguage(Dictionary<string, object> mapParams)
        {
            try
            {
                if (this.menuItemOpen != null)
                {
                    this.menuItemOpen.Text = KRLanguageManager.Instance["Open"];
                }
                if (this.menuItemExit != null)
                {
                    this.menuItemExit.Text = KRLanguageManager.Instance["Exit"];
                }

                MineVanConfig launcherConfig = MineVanConfig.Get();
                string selectCode = KRLanguage.Instance.getSelLanguageCode();
                string name = launcherConfig.LauncherName[selectCode].ToString();
                if (m_notifyIcon != null)
                {
                    m_notifyIcon.Text = name;
                }
                this.Title = name;
                _logger.LogInformation($"HandleChangeLanguage languageCode:{selectCode}, gameName:{name}");
            }
            catch (Exception ex)
            {
                _logger.LogError($"HandleChangeLanguage exception", null, null, ex);
            }
        }

        private void NotifyIcon_MouseClick(object? sender, System.Windows.Forms.MouseEventArgs e)
        {
            try
            {
                // Right clicks are left to the context menu, so only the left button restores the
                // window.
                if (e.Button == MouseButtons.Left)
                {
                    DoShowWindow();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Closes nothing itself. It brings the window forward and sends kr_notify_exit_launcher to
        /// the page, so any exit follows from what the page does with that event.
        /// </summary>
        private void ExitItem_Click(object? sender, EventArgs e)
        {
            try
            {
                DoShowWindow();
                var toH5Params = new Dictionary<string, object>();
                toH5Params["event_id"] = "kr_notify_exit_launcher";
                KRWebViewController.Instance.HandleClientCallH5JSFunction(toH5Params);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
            }
        }

        private void ShowItem_Click(object? sender, EventArgs e)
        {
            try
            {
                DoShowWindow();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Reverses HandleMinimizedAndHiddenInTaskBar: it puts the window back in the taskbar,
        /// shows it, un-minimizes it and brings it to the front.
        /// </summary>
        public void DoShowWindow()
        {
            try
            {
                if (!this.ShowInTaskbar)
                {
                    this.ShowInTaskbar = true;
                }
                this.Show();
                if (this.WindowState == WindowState.Minimized)
                {
                    this.WindowState = WindowState.Normal;
                }
                // Setting Topmost briefly and then clearing it raises the window above other
                // windows, then returns it to normal z-order so it does not stay pinned on top.
                this.Topmost = true;
                this.Activate();
                this.Topmost = false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Hides the window fully, off the taskbar and off screen; after this only the tray icon or
        /// EVENT_RESTORE_WND brings it back through DoShowWindow.
        /// </summary>
        private void HandleMinimizedAndHiddenInTaskBar(Dictionary<string, object> mapParams)
        {
            this.WindowState = WindowState.Minimized;
            this.ShowInTaskbar = false;
            this.Hide();
            _logger.LogInformation($"HandleMinimizedAndHiddenInTaskBar");
        }

        private void HandleRestoreWnd(Dictionary<string, object> mapParams)
        {
            
            // A missing preference counts as "0". Only "0" shows the window again; any other
            // stored value leaves it hidden in the tray.
            var hideMainWnd = KRUserPreference.Instance.ReadUserPreference("hideLauncherAfterExitGame")?? "0";
            if (hideMainWnd == "0")
            {
                DoShowWindow();
            }
            _logger.LogInformation($"HandleRestorWnd");
        }

        /// <summary>
        /// Tells the page about Minimized (sent as 1) and Normal (sent as 0); a Maximized state is
        /// only logged.
        /// </summary>
        private void Window_StateChanged(object? sender, EventArgs e)
        {
            try
            {
                if (this.WindowState == WindowState.Minimized)
                {
                    Dictionary<string, object> evtParams = new Dictionary<string, object>();
                    evtParams["state"] = (int)WindowState.Minimized;
                    Dictionary<string, object> toH5Params = new Dictionary<string, object>();
                    toH5Params["event_id"] = "kr_window_state";
                    toH5Params["params"] = evtParams;
                    KRWebViewController.Instance.HandleClientCallH5JSFunction(toH5Params);
                }
                else if (this.WindowState == WindowState.Normal)
                {
                    Dictionary<string, object> evtParams = new Dictionary<string, object>();
                    evtParams["state"] = (int)WindowState.Normal;
                    Dictionary<string, object> toH5Params = new Dictionary<string, object>();
                    toH5Params["event_id"] = "kr_window_state";
                    toH5Params["params"] = evtParams;
                    KRWebViewController.Instance.HandleClientCallH5JSFunction(toH5Params);
                }
                _logger.LogInformation($"Window_StateChanged WindowState:{this.WindowState}");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Window_StateChanged exception:", null, null, ex);
            }
        }

    }
}
