using System;
using System.Windows;

namespace MineVan.SkinRes.Resources.Aki;

public class KRResource : IKRResource
{
    public ResourceDictionary CreateResDict()
    {
        // Pack URI names the assembly, so the XAML must stay compiled into MineVan.SkinRes as a
        // Page resource.
        // A fresh dictionary is loaded each call, so callers never share one instance.
        return new ResourceDictionary { Source = new Uri("pack://application:,,,/MineVan.SkinRes;component/Resources/Aki/ResourceDictionary.xaml", UriKind.Absolute) };
    }
}
