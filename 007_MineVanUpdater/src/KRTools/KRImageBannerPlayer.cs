/*
 * Cycles a list of bitmaps through two Image controls with a one-second cross-fade driven by a
 * DispatcherTimer. Each tick advances the index, puts the next picture on the front control and
 * fades it in from transparent. When the fade completes, that picture is copied to the back
 * control and the front is made transparent again, so between ticks the back control shows the
 * current picture. The timer raises Tick on the dispatcher thread, which lets the handler set the
 * controls directly.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MineVanUpdater.KRTools;

internal class KRImageBannerPlayer
{
    private List<BitmapImage> _images = new List<BitmapImage>();
    private int _currentIdx = 0;

    private readonly Image _imgFront;
    private readonly Image _imgBack;
    private readonly DispatcherTimer _timer = new DispatcherTimer();

    public List<BitmapImage> Images
    {
        get => _images;
        set
        {
            if (!ReferenceEquals(_images, value))
            {
                _images = value;
            }
        }
    }

    public KRImageBannerPlayer(Image imgFront, Image imgBack)
    {
        _imgFront = imgFront;
        _imgBack = imgBack;
        _timer.Tick += Tick;
    }

    public void Start(int seconds = 5)
    {
        // With no images the timer is never started, so Tick's modulo is not reached with a zero
        // count.
        if (_images.Count == 0) return;
        _timer.Interval = TimeSpan.FromSeconds(seconds);
        _timer.Start();
    }

    public void Stop()
    {
        _timer.Stop();
    }

    private void Tick(object? sender, EventArgs e)
    {
        // The index starts at 0, so the first tick shows image 1; the caller is expected to have
        // shown image 0. With 3 images and index 2, (2+1)%3 gives 0, which wraps to the first
        // image.
        _currentIdx = (_currentIdx + 1) % _images.Count;
        _imgFront.Source = _images[_currentIdx];
        _imgFront.Opacity = 0;
        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(1));
        fadeIn.Completed += (s, _) =>
        {
            _imgBack.Source = _imgFront.Source;
            _imgFront.Opacity = 0;
        };
        _imgFront.BeginAnimation(UIElement.OpacityProperty, fadeIn);
    }
}
