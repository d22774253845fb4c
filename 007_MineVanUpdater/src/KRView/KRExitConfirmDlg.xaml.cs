/*
 * Exit confirmation window. Only the exit button sets DialogResult to true; the continue button
 * and the close button both set it to false. When the window is shown with ShowDialog, setting
 * DialogResult also closes it.
 */
using System.Windows;
using MineVanUpdater.KRCommon;

namespace MineVanUpdater.KRView;

public partial class KRExitConfirmDlg : Window
{
    public KRExitConfirmDlg()
    {
        InitializeComponent();
    }

    private void OnContinueUpdateBtnClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void OnExitUpdateBtnClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void OnCloseBtnClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
