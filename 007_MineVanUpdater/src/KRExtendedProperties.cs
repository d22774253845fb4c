/*
 * Registers six string-valued WPF attached properties that any UIElement can carry: an image key
 * and a foreground color key for each of Nor, Hover and Clicked. The static Get/Set pairs are the
 * accessors XAML uses to read and write them as KRExtendedProperties.Name on an element. What the
 * strings refer to is decided by whatever code reads them.
 */
using System.Windows;

namespace MineVanUpdater;
internal class KRExtendedProperties
{
    /// <summary>
    /// Registered without metadata, so the default value is null and no change callback or value
    /// inheritance is attached.
    /// </summary>
    public static readonly DependencyProperty NorImgKey = 
        DependencyProperty.RegisterAttached("NorImgKey", typeof(string), typeof(KRExtendedProperties));

    public static readonly DependencyProperty HoverImgKey = 
        DependencyProperty.RegisterAttached("HoverImgKey", typeof(string), typeof(KRExtendedProperties));
    public static readonly DependencyProperty ClickedImgKey = 
        DependencyProperty.RegisterAttached("ClickedImgKey", typeof(string), typeof(KRExtendedProperties));

    public static readonly DependencyProperty NorForgourndClrKey = 
        DependencyProperty.RegisterAttached("NorForgourndClrKey", typeof(string), typeof(KRExtendedProperties));

    public static readonly DependencyProperty HoverForgourndClrKey = 
        DependencyProperty.RegisterAttached("HoverForgourndClrKey", typeof(string), typeof(KRExtendedProperties));
    public static readonly DependencyProperty ClickedForgourndClrKey = 
        DependencyProperty.RegisterAttached("ClickedForgourndClrKey", typeof(string), typeof(KRExtendedProperties));

    /// <summary>
    /// Setters take UIElement, so these properties can only be attached to UIElement-derived
    /// objects, whether from code or XAML.
    /// </summary>
    public static void SetNorImgKey(UIElement element, string imgKey)
    {
        element.SetValue(NorImgKey, imgKey);
    }

    public static string GetNorImgKey(UIElement element)
    {
        // An element that never had the value set yields null, the registered default, not an
        // empty string.
        return (string)element.GetValue(NorImgKey);
    }
    
    public static void SetHoverImgKey(UIElement element, string imgKey)
    {
        element.SetValue(HoverImgKey, imgKey);
    }
    public static string GetHoverImgKey(UIElement element)
    {
        return (string)element.GetValue(HoverImgKey);
    }
    
    public static void SetClickedImgKey(UIElement element, string imgKey)
    {
        element.SetValue(ClickedImgKey, imgKey);
    }
    public static string GetClickedImgKey(UIElement element)
    {
        return (string)element.GetValue(ClickedImgKey);
    }
    
    public static void SetNorForgourndClrKey(UIElement element, string clrKey)
    {
        element.SetValue(NorForgourndClrKey, clrKey);
    }
    public static string GetNorForgourndClrKey(UIElement element)
    {
        return (string)element.GetValue(NorForgourndClrKey);
    }
    
    public static void SetHoverForgourndClrKey(UIElement element, string clrKey)
    {
        element.SetValue(HoverForgourndClrKey, clrKey);
    }
    public static string GetHoverForgourndClrKey(UIElement element)
    {
        return (string)element.GetValue(HoverForgourndClrKey);
    }
    
    public static void SetClickedForgourndClrKey(UIElement element, string clrKey)
    {
        element.SetValue(ClickedForgourndClrKey, clrKey);
    }
    public static string GetClickedForgourndClrKey(UIElement element)
    {
        return (string)element.GetValue(ClickedForgourndClrKey);
    }
}
