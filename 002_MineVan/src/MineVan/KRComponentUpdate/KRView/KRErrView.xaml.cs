/*
 * Error page whose retry button invokes RetryBtnClickedHandler, a callback the owner assigns, and
 * clicking does nothing while no handler is set.
 */
using System.Windows;
using System.Windows.Controls;


namespace MineVan.KRComponentUpdate.KRView
{
    public partial class KRErrView : Page
    {
        public delegate void RetryBtnClickedEventCallback();

        public RetryBtnClickedEventCallback RetryBtnClickedHandler { get; set; } = null;

        public KRErrView()
        {
            InitializeComponent();
        }

        private void OnRetryBtnClicked(object sender, RoutedEventArgs e)
        {
            RetryBtnClickedHandler?.Invoke();
        }

    }
}
