/*
 * Builds a WPF resource dictionary from a XAML file packed in the MineVan.SkinRes assembly.
 */
using System;
using System.Windows;

namespace MineVan.SkinRes.Resources.Haru
{
    public class KRResource : IKRResource
    {
        public ResourceDictionary CreateResDict()
        {
            Uri uri = new Uri("pack://application:,,,/MineVan.SkinRes;component/Resources/Haru/ResourceDictionary.xaml", UriKind.Absolute);
            ResourceDictionary dict = new ResourceDictionary();
            // Assigning Source loads the XAML at once, and each call returns a new dictionary.
            dict.Source = uri;
            return dict;
        }
    }
}
