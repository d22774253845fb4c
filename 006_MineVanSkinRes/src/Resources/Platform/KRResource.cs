/*
 * Returns a new ResourceDictionary loaded from a XAML file in the MineVan.SkinRes assembly.
 */
using MineVan.SkinRes.Resources.Platform;
using System;
using System.Windows;

namespace MineVan.SkinRes.Resources.Platform;

public class KRResource : IKRResource
{
    /// <summary>
    /// 创建ResDict
    /// </summary>
    public ResourceDictionary CreateResDict()
    {
        Uri dictUri = new("pack://application:,,,/MineVan.SkinRes;component/Resources/Platform/ResourceDictionary.xaml", UriKind.Absolute);
        // Assigning Source makes WPF load and parse the XAML immediately.
        return new ResourceDictionary { Source = dictUri };
    }
}
