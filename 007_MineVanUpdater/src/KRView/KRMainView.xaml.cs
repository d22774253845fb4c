/*
 * Main updater page. Construction sets the progress-bar header image from application resources,
 * animating it through WpfAnimatedGif when a resource flag says so. It also builds the background
 * from the numbered resources MainPageBg0 to MainPageBgN-1: several images rotate through a banner
 * player, a single image is shown still, and with none the background is left unset. Retry clicks
 * are forwarded to an optional handler that the owner assigns.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MineVanUpdater.KRTools;
using WpfAnimatedGif;

namespace MineVanUpdater.KRView;

public partial class KRMainView : Page
{
    /// <summary>
    /// Stays null unless more than one background image is found.
    /// </summary>
    private KRImageBannerPlayer? _imgPlayer;
    public delegate void RetryBtnClickedEventCallback();

    public RetryBtnClickedEventCallback? RetryBtnClickedHandler { get; set; }

    public KRMainView()
    {
        InitializeComponent();

        // setup animation
        var headerImg = (BitmapImage)Application.Current.Resources["ProgressBarHeaderImage"];
        // These hard casts require both resources to exist with these exact types; a missing or
        // mistyped resource makes the constructor throw.
        var animated = (bool)Application.Current.Resources["ProgressBarHeaderAnimated"];
        if (animated)
        {
            ImageBehavior.SetAnimatedSource(progressBarHeaderImg, headerImg);
        }
        else
        {
            progressBarHeaderImg.Source = headerImg;
        }

        InitBackgroundImageList();
    }

    public void ShowProgressDetail(bool show)
    {
        if (show)
        {
            progressDetailView.Visibility = Visibility.Visible;
            progressStatus.Visibility = Visibility.Visible;
        }
        else
        {
            progressDetailView.Visibility = Visibility.Hidden;
            progressStatus.Visibility = Visibility.Hidden;
        }
    }

    private void InitBackgroundImageList()
    {
        var imgList = new List<BitmapImage>();
        // Missing keys and non-bitmap values are skipped, so the list can be shorter than the
        // count. For example, a count of 3 with only MainPageBg0 and MainPageBg2 present gives two
        // images.
        var bgCount = (int)Application.Current.Resources["MainPageBgCount"];

        for (var i = 0; i < bgCount; i++)
        {
            var key = $"MainPageBg{i}";
            if (Application.Current.Resources.Contains(key))
            {
                if (Application.Current.Resources[key] is BitmapImage srcImage)
                {
                    imgList.Add(srcImage);
                }
            }
        }

        if (imgList.Count > 1)
        {
            // Image 0 goes on the back control first because the player's first tick jumps
            // straight to index 1.
            backgroundImageBack.Source = imgList[0];
            _imgPlayer = new KRImageBannerPlayer(backgroundImageFront, backgroundImageBack);
            _imgPlayer.Images = imgList;
            _imgPlayer.Start();
        }
        else if (imgList.Count == 1)
        {
            backgroundImageBack.Source = imgList[0];
        }
    }

    private void OnRetryBtnClicked(object sender, RoutedEventArgs e)
    {
        // With no handler assigned, the click does nothing.
        RetryBtnClickedHandler?.Invoke();
    }
}
