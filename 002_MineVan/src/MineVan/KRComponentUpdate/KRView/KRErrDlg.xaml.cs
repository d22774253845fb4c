/*
 * Error dialog window whose confirm and close buttons both just close it, and which realigns its
 * message text each time that text's rendered size changes.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace MineVan.KRComponentUpdate.KRView
{
    public partial class KRErrDlg : Window
    {
        public KRErrDlg()
        {
            InitializeComponent();
        }

        private void OnConfirmBtnClicked(object sender, RoutedEventArgs e)
        {
            // 关闭弹窗
            Close();
        }

        private void OnCloseBtnClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnConfirmContentSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // 在某些语种文本会被 textblock 进行换行，对 TextAligment 基于文本进行调整
            bool isChinese = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.Equals("zh", StringComparison.OrdinalIgnoreCase);
            // 内容占据两行及以上时左对齐
            if (ConfirmContent.ActualHeight >= ConfirmContent.FontSize * 2)
            {
                ConfirmContent.TextAlignment = TextAlignment.Left;
            }
            else
            {
                ConfirmContent.TextAlignment = isChinese ? TextAlignment.Center : TextAlignment.Left;
            }
        }
    }
}
