/*
 * Error page that passes its retry button click to an assignable callback, so the owner decides
 * what retry does.
 */
using System.Windows;
using System.Windows.Controls;

namespace MineVanUpdater.KRView
{
    /// <summary>
    /// KRErrView.xaml 的交互逻辑
    /// </summary>
    public partial class KRErrView : Page
    {
        public delegate void RetryBtnClickedEventCallback();
        public RetryBtnClickedEventCallback? RetryBtnClickedHandler { get; set; }

        public KRErrView()
        {
            InitializeComponent();
        }

        void OnRetryBtnClicked(object sender, RoutedEventArgs e)
        {
            // With no handler assigned, the click does nothing.
            RetryBtnClickedHandler?.Invoke();
        }
    }
}
