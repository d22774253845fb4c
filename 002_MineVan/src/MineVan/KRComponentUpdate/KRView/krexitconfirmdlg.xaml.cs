/*
 * A modal confirmation window that sets DialogResult to close itself. Only the exit button yields
 * true; the continue and close buttons both yield false.
 */
using System.Windows;

namespace MineVan.KRComponentUpdate.KRView
{
    public partial class KRExitConfirmDlg : System.Windows.Window
    {
        public KRExitConfirmDlg()
        {
            InitializeComponent();
        }

        private void OnContinueUpdateBtnClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OnExitUpdateBtnClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void OnCloseBtnClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
