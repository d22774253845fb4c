/*
 * Hosts the update progress page. The constructor shows the header image from application
 * resources, animated or still depending on a resource flag. The owner can show or hide the detail
 * and status elements. Clicks on the retry button are forwarded to a callback the owner assigns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using WpfAnimatedGif;

namespace MineVan.KRComponentUpdate.KRView
{
    public partial class KRMainView : System.Windows.Controls.Page
    {
        public delegate void RetryBtnClickedEventCallback();

        public RetryBtnClickedEventCallback RetryBtnClickedHandler { get; set; }

        public KRMainView()
        {
            InitializeComponent();
         
            // 如果动图不显示则显示静图
            BitmapImage image  = (BitmapImage)System.Windows.Application.Current.Resources["ProgressBarHeaderImage"];
            if((bool)System.Windows.Application.Current.Resources["ProgressBarHeaderAnimated"]) {
                // WpfAnimatedGif plays the image as an animation. The else branch shows the same
                // image as a still frame.
                ImageBehavior.SetAnimatedSource(progressBarHeaderImg, image);
            } else {
                progressBarHeaderImg.Source = image;
            }
        }

        public void ShowProgressDetail(bool show)
        {
            if (show)
            {
                progressDetailView.Visibility = System.Windows.Visibility.Visible;
                progressStatus.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                // Hidden keeps the elements' layout space, so hiding the detail does not shift the
                // rest of the page.
                progressDetailView.Visibility = System.Windows.Visibility.Hidden;
                progressStatus.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        private void OnRetryBtnClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            // With no handler assigned, the click does nothing.
            RetryBtnClickedHandler?.Invoke();
        }
    }
}
