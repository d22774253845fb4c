/*
 * Turns a string key from a binding into the matching entry of the application's resource
 * dictionary, passing null, empty and non-string values through unchanged; ConvertBack returns its
 * input as is.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MineVan
{
    class KRKeyToResourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var inputKey = value as string;
            if (string.IsNullOrEmpty(inputKey))
            {
                return value;
            }
            else
            {
                // A key missing from the application resources yields null here.
                return Application.Current.Resources[inputKey];
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
