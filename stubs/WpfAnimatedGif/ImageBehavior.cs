// Stands in for the WpfAnimatedGif package's ImageBehavior.SetAnimatedSource(Image, ImageSource), the one
// member the apps call: it shows an animated GIF in an Image. This replacement decodes the GIF's frames
// with GifBitmapDecoder, composes each frame at its offset over the previous ones (honouring the
// "restore to background" disposal) and cycles them with a DispatcherTimer at each frame's delay.
// Anything that isn't a multi-frame GIF is shown as a plain Source.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace WpfAnimatedGif
{
    internal static class ImageBehavior
    {
        private static readonly DependencyProperty s_timerProperty =
            DependencyProperty.RegisterAttached("AnimationTimer", typeof(DispatcherTimer), typeof(ImageBehavior));

        public static void SetAnimatedSource(Image image, ImageSource value)
        {
            (image.GetValue(s_timerProperty) as DispatcherTimer)?.Stop();
            image.Source = value;

            var decoder = CreateDecoder(value);
            if (decoder == null || decoder.Frames.Count < 2)
            {
                return;
            }

            var frames = new List<(BitmapSource Frame, TimeSpan Delay)>();
            var width = decoder.Frames[0].PixelWidth;
            var height = decoder.Frames[0].PixelHeight;
            if (decoder.Metadata is BitmapMetadata gifMeta)
            {
                width = Convert.ToInt32(gifMeta.GetQuery("/logscrdesc/Width") ?? width);
                height = Convert.ToInt32(gifMeta.GetQuery("/logscrdesc/Height") ?? height);
            }

            BitmapSource? previous = null;
            foreach (var frame in decoder.Frames)
            {
                var meta = frame.Metadata as BitmapMetadata;
                var left = Convert.ToDouble(meta?.GetQuery("/imgdesc/Left") ?? 0);
                var top = Convert.ToDouble(meta?.GetQuery("/imgdesc/Top") ?? 0);
                var delay = Convert.ToInt32(meta?.GetQuery("/grctlext/Delay") ?? 10);
                var disposal = Convert.ToInt32(meta?.GetQuery("/grctlext/Disposal") ?? 0);
                var rect = new Rect(left, top, frame.PixelWidth, frame.PixelHeight);

                var visual = new DrawingVisual();
                using (var context = visual.RenderOpen())
                {
                    if (previous != null)
                    {
                        context.DrawImage(previous, new Rect(0, 0, width, height));
                    }
                    context.DrawImage(frame, rect);
                }
                var composed = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                composed.Render(visual);
                composed.Freeze();
                frames.Add((composed, TimeSpan.FromMilliseconds(Math.Max(delay, 2) * 10)));

                // This stub treats disposal 3 ("restore to previous") like keeping the composed
                // frame, whereas WpfAnimatedGif goes back to the frame before it.
                previous = disposal == 2 ? ClearRect(composed, rect, width, height) : composed;
            }

            var index = 0;
            var timer = new DispatcherTimer { Interval = frames[0].Delay };
            // In this stub the frames cycle forever. WpfAnimatedGif by default follows the repeat
            // count stored in the GIF.
            timer.Tick += (_, _) =>
            {
                index = (index + 1) % frames.Count;
                image.Source = frames[index].Frame;
                timer.Interval = frames[index].Delay;
            };
            image.SetValue(s_timerProperty, timer);
            image.Source = frames[0].Frame;
            timer.Start();
        }

        private static BitmapDecoder? CreateDecoder(ImageSource value)
        {
            try
            {
                if (value is BitmapImage { UriSource: not null } bitmap)
                {
                    var uri = bitmap.UriSource.IsAbsoluteUri ? bitmap.UriSource : new Uri(bitmap.BaseUri, bitmap.UriSource);
                    return BitmapDecoder.Create(uri, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad) as GifBitmapDecoder;
                }
                if (value is BitmapImage { StreamSource: not null } streamBitmap)
                {
                    streamBitmap.StreamSource.Position = 0;
                    return BitmapDecoder.Create(streamBitmap.StreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad) as GifBitmapDecoder;
                }
            }
            catch (Exception)
            {
                // Not a readable GIF: the plain Source already set stays.
            }
            return null;
        }

        private static BitmapSource ClearRect(BitmapSource composed, Rect rect, int width, int height)
        {
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.PushClip(Geometry.Combine(new RectangleGeometry(new Rect(0, 0, width, height)), new RectangleGeometry(rect), GeometryCombineMode.Exclude, null));
                context.DrawImage(composed, new Rect(0, 0, width, height));
                context.Pop();
            }
            var cleared = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            cleared.Render(visual);
            cleared.Freeze();
            return cleared;
        }
    }
}
