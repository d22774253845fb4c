/*
 * Binding converter that shows the progress header only once progress reaches 5. An int of 4 gives
 * Hidden and 5 gives Visible. A value that is not an int, including null, also gives Hidden.
 * ConvertBack leaves the source unchanged.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace MineVan.KRComponentUpdate.KRView
{
    internal class KRProgressHeaderVisibilityConverter: IValueConverter
    {
        private const int MinimumVisibleProgress = 5;

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) 
        {
            if (value is int progress && progress >= MinimumVisibleProgress) {
                return Visibility.Visible;
            } else {
                return Visibility.Hidden;
            }
        }
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing;
    }
}
