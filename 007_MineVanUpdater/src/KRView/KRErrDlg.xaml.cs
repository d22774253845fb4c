/*
 * Error dialog window whose confirm and close buttons both just close it. Whenever the message's
 * size changes, its text alignment is recomputed.
 */
using System;
using System.Globalization;
using System.Windows;

namespace MineVanUpdater.KRView
{
    /// <summary>
    /// KRErrDlg.xaml 的交互逻辑
    /// </summary>
    public partial class KRErrDlg : Window
    {
        public KRErrDlg()
        {
            InitializeComponent();
        }

        void OnConfirmBtnClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void OnCloseBtnClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void OnConfirmContentSizeChanged(object sender, SizeChangedEventArgs e)
        {
            bool isChineseCulture = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.Equals("zh", StringComparison.OrdinalIgnoreCase);

            // A height of at least two font sizes counts as wrapped text and is always left
            // aligned: with FontSize 14, any ActualHeight of 28 or more goes left.
            if (ConfirmContent.ActualHeight >= ConfirmContent.FontSize * 2)
            {
                ConfirmContent.TextAlignment = TextAlignment.Left;
                return;
            }

            // Single-line text is centered only under a Chinese current culture.
            ConfirmContent.TextAlignment = isChineseCulture ? TextAlignment.Center : TextAlignment.Left;
        }
    }
}
