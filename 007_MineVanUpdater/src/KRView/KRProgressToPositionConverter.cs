/*
 * Two progress-bar converters. The first maps the bound progress to a pixel offset along the
 * ProgressBar passed as ConverterParameter. The second hides the header image until progress
 * reaches 5. Neither performs a real back-conversion.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MineVanUpdater.KRView;

internal class KRProgressToPositionConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
    {
        // Without a ProgressBar parameter the offset is 0. The value must be a boxed int,
        // otherwise the cast below throws.
        if (parameter is not ProgressBar bar) return 0;
        var progress = (int)value!;
        // An int divided by the double Maximum yields a double, so there is no truncation.
        // Example: progress 50, Maximum 100 and ActualWidth 400 give 200.
        return progress / bar.Maximum * bar.ActualWidth;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
    {
        return 0;
    }
}

internal class KRProgressHeaderVisibilityConverter : IValueConverter
{
    private const int MinimumVisibleProgress = 5; // to hide header image within init progress.
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
    {
        // Any value that is not an int is also treated as hidden.
        return value is int progress && (progress >= MinimumVisibleProgress)
            ? Visibility.Visible
            : Visibility.Hidden;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
    {
        return Binding.DoNothing;
    }
}
