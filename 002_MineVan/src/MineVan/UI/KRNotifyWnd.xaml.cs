/*
 * Shows a small notification window 24 units in from the bottom-right corner of the primary
 * screen's working area. Five seconds after loading it fades its opacity from 1 to 0 over one
 * second and then closes itself. The close button stops the timer and fade and closes at once. A
 * left click also raises EVENT_RESTORE_WND, which MainWindow handles by showing itself unless the
 * user preference keeps it hidden, and then closes.
 */
using System;
using MineVan.KRWebView.EventAggregator;
using System.Windows;
using System.Windows.Input;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Media = System.Windows.Media;

namespace MineVan.UI
{
    /// <summary>
    /// KRNotifyWnd.xaml 的交互逻辑
    /// </summary>
    public partial class KRNotifyWnd: Window
    {
        private KRLogModule.KRLogger _logger = KRLogModule.KRLog.Factory.CreateLogger<KRNotifyWnd>();
        private Media.Animation.Storyboard? _storyboard;
        private System.Windows.Threading.DispatcherTimer? _timer;
        public KRNotifyWnd()
        {
            InitializeComponent();
            Loaded += KRNotifyWnd_Loaded;
        }
        private void KRNotifyWnd_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // With a factor of 2 and a working-area right edge at 3840 pixels, Left = 1920 -
                // Width - 24, which keeps a 24-unit margin from the edge.
                var factor = KRUtils.KRDPIHelper.GetPrimaryScreenDpi() / 96;
                Drawing.Rectangle rect = Forms.Screen.PrimaryScreen.WorkingArea;
                this.Left = rect.Right / factor - this.Width - 24;
                this.Top = rect.Bottom / factor - this.Height - 24;
                _timer = new System.Windows.Threading.DispatcherTimer();
                _timer.Interval = TimeSpan.FromSeconds(5);
                // The timer stops itself on its first tick, so the fade starts only once.
                _timer.Tick += (_, args) =>
                {
                    _timer.Stop();
                    StartAnimation();
                };
                _timer.Start();
            }
            catch (Exception ex)
            {
                _logger.LogError("KRNotifyWnd_Loaded exception", null, null, ex);
            }
        }

        /// <summary>
        /// Fills the two text elements; it can be called before or after the window is shown.
        /// </summary>
        public void SetNotifyWndText(string strContent, string strGameName)
        {

            notifyContent.Text = strContent;
            notifyGameName.Text = strGameName;
        }

        /// <summary>
        /// FillBehavior.Stop would restore the original opacity when the animation ends, but the
        /// Completed handler closes the window at that point.
        /// </summary>
        private void StartAnimation()
        {
            _storyboard = new Media.Animation.Storyboard();

            // 创建一个 DoubleAnimation，用于动画调整窗体的透明度
            Media.Animation.DoubleAnimation opacityAnimation = new Media.Animation.DoubleAnimation
            {
                From = 1.0,
                To = 0.0,
                Duration = TimeSpan.FromSeconds(1),
                FillBehavior = Media.Animation.FillBehavior.Stop


            };

            // 设置动画目标和属性
            Media.Animation.Storyboard.SetTarget(opacityAnimation, this);
            Media.Animation.Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath(Window.OpacityProperty));

            // 添加动画到 Storyboard
            _storyboard.Children.Add(opacityAnimation);
            _storyboard.Completed += (object? s, EventArgs _) => {
                this.Close();
            };
            //开始动画
            _storyboard.Begin();
        }

        /// <summary>
        /// Stopping the timer first keeps StartAnimation from running after the window has closed.
        /// </summary>
        private void KRIconButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _timer?.Stop();
                _storyboard?.Stop();
                this.Close();
            }
            catch (Exception ex)
            {
                _logger.LogError("KRIconButton_Click exception", null, null, ex);
            }
        }

        /// <summary>
        /// Only a left-button press restores the main window; other buttons do nothing here.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                try
                {
                    _logger.LogInformation("Window_MouseDown");
                    KREventData evt = new KREventData();
                    evt.EventName = KREventAggregator.EVENT_RESTORE_WND;
                    KREventAggregator.Instance.RaiseEvent(evt);
                    _timer?.Stop();
                    _storyboard?.Stop();
                    this.Close();
                }
                catch (Exception ex)
                {
                    _logger.LogError("Window_MouseDown exception", null, null, ex);
                }
            }
        }
    }
}
