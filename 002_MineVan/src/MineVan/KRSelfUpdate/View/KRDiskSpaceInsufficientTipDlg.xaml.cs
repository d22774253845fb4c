/*
 * Code-behind for the low-disk-space dialog: it places its tooltip, opens the drive that holds the
 * launcher, and closes with a retry or cancel result.
 */
#nullable enable

using System.IO;
using System.Windows;
using MineVan.KRConfig;
using MineVan.KRUtils;

namespace MineVan.KRSelfUpdate.View;

public partial class KRDiskSpaceInsufficientTipDlg : Window
{
    public KRDiskSpaceInsufficientTipDlg()
    {
        InitializeComponent();
        DiskSpaceInsufficientToolTip.HorizontalOffset = -36;
        DiskSpaceInsufficientToolTip.Opened += DiskSpaceInsufficientToolTip_Opened;
    }

    private void DiskSpaceInsufficientToolTip_Opened(object sender, RoutedEventArgs e)
    {
        // The horizontal position is the tip width plus half the spare border width; with a
        // 400-wide border and a 200-wide tip, 200 + 100 = 300.
        var controlRight = DiskSpaceInsufficientToolTip.ActualWidth + (MainBorder.ActualWidth - DiskSpaceInsufficientToolTip.ActualWidth) / 2;
        DiskSpaceInsufficientToolTip.PlacementRectangle = new Rect(controlRight, 0, 0, 0);
    }

    private void OnOpenDiskDir(object sender, RoutedEventArgs e)
    {
        // Opens the root of the launcher directory's drive, e.g. a path on D: yields "D:\"; a
        // relative path has no root, so nothing opens.
        var rootDrive = Path.GetPathRoot(MineVanAppInfo.Get().LauncherRootDirPath);
        if (!string.IsNullOrEmpty(rootDrive))
        {
            ProcessUtils.OpenFold(rootDrive);
        }
    }

    private void OnCancelUpdate(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a window shown with ShowDialog, and that call returns this
        // value.
        DialogResult = false;
    }

    private void OnRetryUpdate(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
