/*
 * Provides a modal dialog with up to two buttons. Each button appears only when its setter is
 * called, and the column layout is recomputed every time. Passing critical = true swaps the
 * confirm button's normal, hover and clicked images and foreground colors for their critical
 * variants. Each button sets DialogResult and then runs its optional callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

namespace MineVan.UI.View
{    
    public partial class KRTipDlg : Window
    {
        private Action? _confirmBtnClickedAction;
        private Action? _cancelBtnClickedAction;
        public KRTipDlg(bool critical = false)
        {
            InitializeComponent();
            // Copies each critical value into the matching normal key, so the button's styling
            // uses the critical look from then on.
            if (critical){
                confirmBtn.SetValue(KRExtendedProperties.NorImgKey, confirmBtn.GetValue(KRExtendedProperties.CriticalNorImgKey));
                confirmBtn.SetValue(KRExtendedProperties.HoverImgKey, confirmBtn.GetValue(KRExtendedProperties.CriticalHoverImgKey));
                confirmBtn.SetValue(KRExtendedProperties.ClickedImgKey, confirmBtn.GetValue(KRExtendedProperties.CriticalClickedImgKey));
                confirmBtn.SetValue(KRExtendedProperties.NorForgourndClrKey, confirmBtn.GetValue(KRExtendedProperties.CriticalNorForgourndClrKey));
                confirmBtn.SetValue(KRExtendedProperties.HoverForgourndClrKey, confirmBtn.GetValue(KRExtendedProperties.CriticalHoverForgourndClrKey));
                confirmBtn.SetValue(KRExtendedProperties.ClickedForgourndClrKey, confirmBtn.GetValue(KRExtendedProperties.CriticalClickedForgourndClrKey));
            }
        }

        /// <summary>
        /// Calling this again replaces the earlier text and callback; a null action means the
        /// button only sets DialogResult.
        /// </summary>
        public void SetConfirmButton(string text, Action? action = null)
        {
            confirmBtn.Content = text;
            confirmBtn.Visibility = Visibility.Visible;
            AdjustButtonLayout();
            _confirmBtnClickedAction = action;
        }

        public void SetCancelButton(string text, Action? action = null)
        {
            cancelBtn.Content = text;
            cancelBtn.Visibility = Visibility.Visible;
            AdjustButtonLayout();
            _cancelBtnClickedAction = action;
        }

        /// <summary>
        /// Assigning DialogResult closes a dialog opened with ShowDialog, and the callback runs
        /// after that assignment.
        /// </summary>
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            _cancelBtnClickedAction?.Invoke();
        }

        private void OnConfirm(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            _confirmBtnClickedAction?.Invoke();
        }

        /// <summary>
        /// A height of at least twice the font size is treated as multi-line text and left-aligned.
        /// For example, FontSize 14 and ActualHeight 19 gives 19 &lt; 28, a single line, which is
        /// centered only for a Chinese culture.
        /// </summary>
        private void OnContentLabelSizeChanged(object sender, SizeChangedEventArgs e)
        {
            bool isChinese = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.Equals("zh", StringComparison.OrdinalIgnoreCase);
            if (ContentLabel.ActualHeight >= ContentLabel.FontSize * 2)
            {
                ContentLabel.TextAlignment = TextAlignment.Left;
            }
            else
            {
                ContentLabel.TextAlignment = isChinese ? TextAlignment.Center : TextAlignment.Left;
            }
        }

        /// <summary>
        /// With both buttons visible, cancel goes to column 0 and confirm to column 2, aligned
        /// right; a lone button goes to the middle column 1.
        /// </summary>
        private void AdjustButtonLayout()
        {
            if (cancelBtn.Visibility == Visibility.Visible && confirmBtn.Visibility == Visibility.Visible)
            {
                Grid.SetColumn(confirmBtn, 2);
                confirmBtn.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(cancelBtn, 0);
            }
            else if (cancelBtn.Visibility == Visibility.Visible)
            {
                Grid.SetColumn(cancelBtn, 1);
            }
            else if (confirmBtn.Visibility == Visibility.Visible)
            {
                Grid.SetColumn(confirmBtn, 1);
                confirmBtn.HorizontalAlignment = HorizontalAlignment.Center;
            }
        }
    }
}
