/*
 * Code-behind for the update reminder: its buttons call actions that the owner supplies, and the
 * content label's alignment follows its wrapped height.
 */
using System.Windows;

namespace MineVan.KRSelfUpdate.View;

public partial class KRUpdateReminderDlg : Window
{
    public KRUpdateReminderDlg()
    {
        InitializeComponent();
    }

    /// <summary>
    /// When an action is null, the matching button does nothing.
    /// </summary>
    public Action? ExitLauncherAction { get; set; }

    public Action? UpdateLauncherAction { get; set; }

    private void OnExitLauncher(object sender, RoutedEventArgs e)
    {
        ExitLauncherAction?.Invoke();
    }

    private void OnUpdateLauncher(object sender, RoutedEventArgs e)
    {
        UpdateLauncherAction?.Invoke();
    }

    private void OnContentLabelSizeChanged(object sender, SizeChangedEventArgs e)
    {
        bool isChinese = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName.Equals("zh", StringComparison.OrdinalIgnoreCase);

        // A height of at least two font sizes means the text has wrapped, so it is left-aligned,
        // e.g. FontSize 14 with height 28. Single-line text is centered only under a Chinese
        // current culture.
        if (ContentLabel.ActualHeight >= ContentLabel.FontSize * 2)
        {
            ContentLabel.TextAlignment = TextAlignment.Left;
        }
        else
        {
            ContentLabel.TextAlignment = isChinese ? TextAlignment.Center : TextAlignment.Left;
        }
    }
}
