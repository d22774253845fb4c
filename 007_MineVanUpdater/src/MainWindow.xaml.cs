/*
 * Code-behind of the updater window. It hosts one KRMainView page in PageFrame with a
 * KRMainViewModel as its data context. Retry clicks go to a handler its owner sets, and closing
 * the window depends on another such handler. The window can be dragged with the left mouse
 * button, and it shows a modal exit confirmation over a mask.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

using MineVanUpdater.KRView;
using MineVanUpdater.KRModel;
using static MineVanUpdater.KRCommon.KRConstants;
using System.Windows.Media;

namespace MineVanUpdater
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        // page
        internal Page CurrView { get; private set; }
        // view model
        internal KRViewModel ViewModel { get; private set; }
        // view type
        internal KRViewType ViewType { get; private set; }

        // retry btn clicked callback
        public KRMainView.RetryBtnClickedEventCallback RetryBtnClickedHandler { get; set; }

        /// <summary>
        /// Asked when the close button is clicked; returning true lets the window close.
        /// </summary>
        public delegate bool CloseWindowCallback();
        public CloseWindowCallback CloseWindowHandler { get; set; }

        public MainWindow()
        {
            this.InitializeComponent();

            this.MouseMove += new MouseEventHandler(MouseMoveHandler);
            RootBorder.SizeChanged += OnRootBorderSizeChanged;

            // This first call runs while RetryBtnClickedHandler is still unset, so the first page
            // has no retry handler until SwitchView is called again.
            SwitchView(KRViewType.PROGRESS);
        }

        /// <summary>
        /// Re-clips the root border at every resize to a rectangle with corners of radius 18, so
        /// content stays inside the rounded outline.
        /// </summary>
        private void OnRootBorderSizeChanged(object sender, SizeChangedEventArgs e)
        {
            RootBorder.Clip = new RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height),
                18, 18);
        }

        /// <summary>
        /// When the type matches and a view model exists, returns it and only refreshes the page's
        /// retry handler. Otherwise builds a new KRMainView with a new KRMainViewModel as
        /// DataContext and records the type as PROGRESS.
        /// </summary>
        internal KRViewModel SwitchView(KRViewType type)
        {
            // view与type不同则切换
            if (type == ViewType && ViewModel != null)
            {
                if (CurrView is KRMainView mainView)
                {
                    mainView.RetryBtnClickedHandler = RetryBtnClickedHandler;
                }
                return ViewModel;
            }

            var view = new KRMainView() { RetryBtnClickedHandler = RetryBtnClickedHandler };
            ViewModel = new KRMainViewModel();
            view.DataContext = ViewModel;

            PageFrame.Content = view;
            CurrView = view;
            ViewType = KRViewType.PROGRESS;
            return ViewModel;
        }

        public void ShowProgressDetailView(bool show)
        {
            // Does nothing unless the progress page is showing.
            if (ViewType != KRViewType.PROGRESS || CurrView == null) return;
            (CurrView as KRMainView)!.ShowProgressDetail(show);
        }

        // 显示退出提示弹窗
        public bool ShowExitDlg()
        {
            MaskPageFrame.Visibility = Visibility.Visible;
            var dlg = new KRExitConfirmDlg
            {
                Owner = this,
                ShowInTaskbar = false,
            };
            // ShowDialog blocks until the dialog closes, so the mask is visible only for that
            // time.
            var result = dlg.ShowDialog();
            MaskPageFrame.Visibility = Visibility.Collapsed;

            if (result == null) return true; // 当弹框被强制关闭时，认为是`确认`
            return result!.Value;
        }

        private void MouseMoveHandler(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) // 按住左键移动
            {
                this.DragMove(); // 拖动
            }
        }

        private void OnMinBtnClicked(object sender, RoutedEventArgs e)
        {
            // 最小化主窗体
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// With no CloseWindowHandler set the button does nothing; with one, the window closes only
        /// when the handler returns true.
        /// </summary>
        private void OnCloseBtnClicked(object sender, RoutedEventArgs e)
        {
            // 触发关闭窗口流程
            if (CloseWindowHandler != null && CloseWindowHandler.Invoke())
            {
                this.Close(); // 关闭窗口
            }
        }
    }
}
