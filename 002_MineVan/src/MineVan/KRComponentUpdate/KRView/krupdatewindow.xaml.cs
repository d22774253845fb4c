/*
 * A window that hosts one progress page in a frame and handles dragging, minimize, close
 * confirmation and a masked exit dialog. SwitchView reuses the existing view model when the same
 * view type is asked for again. Otherwise it builds a new KRMainView with a new KRMainViewModel
 * and records PROGRESS as the current type. The retry and close callbacks are assigned by the
 * owner. Closing asks CloseWindowHandler, which can veto the close.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MineVan.KRComponentUpdate.KRView
{
    public partial class KRUpdateWindow : System.Windows.Window
    {
        public delegate bool CloseWindowCallback();

        internal Page CurrView { get; private set; }

        internal KRModel.KRViewModel ViewModel { get; private set; }

        internal KRViewType ViewType { get; private set; }

        public KRMainView.RetryBtnClickedEventCallback RetryBtnClickedHandler { get; set; }

        public CloseWindowCallback CloseWindowHandler { get; set; }

        public KRUpdateWindow()
        {
            
            InitializeComponent();
           
            MouseMove += MouseMoveHandler;
            Closing += ClosingHandler;

            RootBorder.SizeChanged += OnRootBorderSizeChanged;
            // RetryBtnClickedHandler is still unset at this point. A later SwitchView call with
            // the same type is what passes the handler on to the page.
            SwitchView(KRViewType.PROGRESS);
        }

        /// <summary>
        /// 这个事件用于当在界面改变窗口大小时屏蔽白色过度边界
        /// </summary>
        private void OnRootBorderSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The clip rectangle has fixed dimensions, so it is rebuilt on every resize. The
            // corner radius of 18 rounds the visible edges.
            RootBorder.Clip = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 18, 18);
        }

        internal KRModel.KRViewModel SwitchView(KRViewType type)
        {
            if(type == ViewType && ViewModel != null) {
                // On reuse, only the retry handler is refreshed, so any handler assigned after
                // construction reaches the existing page.
                if (CurrView is KRMainView mainView) mainView.RetryBtnClickedHandler = RetryBtnClickedHandler;
                return ViewModel;
            }
            var view = new KRMainView {
                RetryBtnClickedHandler = RetryBtnClickedHandler,
            };
            ViewModel = new KRModel.KRMainViewModel();
            view.DataContext = ViewModel;
            PageFrame.Content = view;
            CurrView = view;
            ViewType = KRViewType.PROGRESS;
            return ViewModel;
        }

        public void ShowProgressDetailView(bool show)
        {
            // The cast relies on a PROGRESS view always being a KRMainView, which is true for
            // every view SwitchView creates.
            if (ViewType == KRViewType.PROGRESS && CurrView != null)
            {
                ((KRMainView)CurrView).ShowProgressDetail(show);
            }
        }

        /// <returns> 点击【继续更新】按钮或关闭按钮返回false不退出；点击【退出更新】返回true退出更新</returns>
        public bool ShowExitDlg()
        {
            // ShowDialog blocks, so the mask covers the page exactly while the dialog is open.
            MaskPageFrame.Visibility = Visibility.Visible;
            KRExitConfirmDlg _exitDlg = new KRExitConfirmDlg()
            {
                Owner = this,
                ShowInTaskbar = false,
            };
            var result = _exitDlg.ShowDialog();
            MaskPageFrame.Visibility = Visibility.Hidden;
            // A dialog closed without any button setting DialogResult returns null, which is
            // treated as exit.
            return result.HasValue ? result.Value : true;

        }

        private void MouseMoveHandler(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // DragMove throws unless the left button is down, so the check keeps the call safe to
            // use in this handler.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                System.Windows.Window window = GetWindow(this);
                window?.DragMove();
            }
        }

        private void OnMinBtnClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Window window = System.Windows.Window.GetWindow(this);
            if (window != null) window.WindowState = System.Windows.WindowState.Minimized;
        }

        private void OnCloseBtnClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Window window = System.Windows.Window.GetWindow(this);
            window?.Close();
        }

        private void ClosingHandler(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Close() from the close button also raises Closing, so it passes through this check
            // too. A handler returning false keeps the window open, and with no handler the window
            // closes.
            if (CloseWindowHandler != null && !CloseWindowHandler.Invoke()) {
                e.Cancel = true;
            }
        }
    }
}
