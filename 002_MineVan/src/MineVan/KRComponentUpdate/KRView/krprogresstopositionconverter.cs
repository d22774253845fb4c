/*
 * Converts a progress value into a pixel offset along the ProgressBar passed as
 * ConverterParameter. For example, 50 with Maximum 100 and ActualWidth 300 gives 150. Without a
 * bar it returns 0.
 */
using System.Windows.Controls;
using System.Windows.Data;

namespace MineVan.KRComponentUpdate.KRView
{
    internal class KRProgressToPositionConverter: IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var progress = parameter as ProgressBar;
            if (progress != null)
            {
                var data = (int)value;
                // Maximum is a double, so the division is not integer division.
                return data / progress.Maximum * progress.ActualWidth;
            }
            return 0;
        }
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) => 0;
    }
}
