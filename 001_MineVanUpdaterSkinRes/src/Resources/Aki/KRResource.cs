using System;
using System.Windows;

namespace MineVanUpdater.SkinRes.Resources.Aki
{
    public class KRResource : IKRResource
    {
        public ResourceDictionary CreateResDict()
        {
            // Pack URI into the MineVanUpdater.SkinRes assembly; the XAML must be built as a
            // resource at this path.
            // Each call builds a new dictionary, so callers get separate instances.
            return new ResourceDictionary { Source = new Uri("pack://application:,,,/MineVanUpdater.SkinRes;component/Resources/Aki/ResourceDictionary.xaml", UriKind.Absolute) };
        }
    }
}
