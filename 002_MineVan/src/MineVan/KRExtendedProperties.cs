/*
 * Declares twelve WPF attached string properties that let markup attach resource-key names to a UI
 * element. There are image keys and foreground color keys for a normal, a hover and a clicked
 * state, in one plain set and one set prefixed Critical. Each property has a static Set and Get
 * accessor that only forwards to SetValue or GetValue on the element. XAML resolves the attached
 * syntax through these accessor names, so each pair must keep the exact registered name, spelling
 * included. Nothing here resolves the keys; KRKeyToResourceConverter is one way to turn such a
 * string into an application resource.
 */
using System.Windows;

namespace MineVan
{
    /// <summary>
    /// Has no instance members; it serves only as the owner type passed to every RegisterAttached
    /// call below.
    /// </summary>
    class KRExtendedProperties
    {
        /// <summary>
        /// Stores the key for the normal-state image. A null argument is stored as given, and the
        /// parameter type limits attachment to UIElement instances.
        /// </summary>
        public static void SetNorImgKey(UIElement element, string imgKey)
        {
            element.SetValue(NorImgKey, imgKey);
        }

        /// <summary>
        /// Returns null when the property was never set, because the registration supplies no
        /// default metadata; the cast cannot fail because the property is registered as string.
        /// </summary>
        public static string GetNorImgKey(UIElement element)
        {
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
        /// <summary>
        /// Foreground color keys follow the same pattern as the image keys, with the name spelled
        /// Forgournd everywhere, so markup must use that exact spelling.
        /// </summary>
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


        // ------关键启动按钮扩展属性
        public static void SetCriticalNorImgKey(UIElement element, string imgKey)
        {
            // Critical keys are stored in properties of their own, so an element can carry both
            // the plain and the Critical set at once without one overwriting the other.
            element.SetValue(CriticalNorImgKey, imgKey);
        }

        public static string GetCriticalNorImgKey(UIElement element)
        {
            return (string)element.GetValue(CriticalNorImgKey);
        }

        public static void SetCriticalHoverImgKey(UIElement element, string imgKey)
        {
            element.SetValue(CriticalHoverImgKey, imgKey);
        }

        public static string GetCriticalHoverImgKey(UIElement element)
        {
            return (string)element.GetValue(CriticalHoverImgKey);
        }

        public static void SetCriticalClickedImgKey(UIElement element, string imgKey)
        {
            element.SetValue(CriticalClickedImgKey, imgKey);
        }

        public static string GetCriticalClickedImgKey(UIElement element)
        {
            return (string)element.GetValue(CriticalClickedImgKey);
        }
        public static void SetCriticalNorForgourndClrKey(UIElement element, string clrKey)
        {
            element.SetValue(CriticalNorForgourndClrKey, clrKey);
        }

        public static string GetCriticalNorForgourndClrKey(UIElement element)
        {
            return (string)element.GetValue(CriticalNorForgourndClrKey);
        }

        public static void SetCriticalHoverForgourndClrKey(UIElement element, string clrKey)
        {
            element.SetValue(CriticalHoverForgourndClrKey, clrKey);
        }

        public static string GetCriticalHoverForgourndClrKey(UIElement element)
        {
            return (string)element.GetValue(CriticalHoverForgourndClrKey);
        }

        public static void SetCriticalClickedForgourndClrKey(UIElement element, string clrKey)
        {
            element.SetValue(CriticalClickedForgourndClrKey, clrKey);
        }

        public static string GetCriticalClickedForgourndClrKey(UIElement element)
        {
            return (string)element.GetValue(CriticalClickedForgourndClrKey);
        }


        //---成员
        public static readonly DependencyProperty NorImgKey = DependencyProperty.RegisterAttached(
            "NorImgKey",
            typeof(string),
            typeof(KRExtendedProperties));

        /// <summary>
        /// Like NorImgKey, this is registered with only a name, the string type and an owner, so
        /// its default is null and no change callback runs. Static fields are initialized in text
        /// order before any accessor above can run, so declaring them after the methods is fine.
        /// </summary>
        public static readonly DependencyProperty HoverImgKey = DependencyProperty.RegisterAttached(
            "HoverImgKey",
            typeof(string),
            typeof(KRExtendedProperties));

        public static readonly DependencyProperty ClickedImgKey = DependencyProperty.RegisterAttached(
            "ClickedImgKey",
            typeof(string),
            typeof(KRExtendedProperties));

        public static readonly DependencyProperty NorForgourndClrKey = DependencyProperty.RegisterAttached(
            "NorForgourndClrKey",
            typeof(string),
            typeof(KRExtendedProperties));

        public static readonly DependencyProperty HoverForgourndClrKey = DependencyProperty.RegisterAttached(
            "HoverForgourndClrKey",
            typeof(string),
            typeof(KRExtendedProperties));

        public static readonly DependencyProperty ClickedForgourndClrKey = DependencyProperty.RegisterAttached(
            "ClickedForgourndClrKey",
            typeof(string),
            typeof(KRExtendedProperties));

        //------关键启动按钮扩展属性
        public static readonly DependencyProperty CriticalNorImgKey = DependencyProperty.RegisterAttached(
            "CriticalNorImgKey",
            typeof(string),
            typeof(KRExtendedProperties));

        /// <summary>
        /// Registered names must stay unique per owner type; registering the same name twice on
        /// KRExtendedProperties would throw when the class is first initialized.
        /// </summary>
        public static readonly DependencyProperty CriticalHoverImgKey = DependencyProperty.RegisterAttached(
            "CriticalHoverImgKey",
            typeof(string),
            typeof(KRExtendedProperties));

        public static readonly DependencyProperty CriticalClickedImgKey = DependencyProperty.RegisterAttached(
            "CriticalClickedImgKey",
            typeof(string),
            typeof(KRExtendedProperties));

        public static readonly DependencyProperty CriticalNorForgourndClrKey = DependencyProperty.RegisterAttached(
            "CriticalNorForgourndClrKey",
            typeof(string),
            typeof(KRExtendedProperties));

        public static readonly DependencyProperty CriticalHoverForgourndClrKey = DependencyProperty.RegisterAttached(
            "CriticalHoverForgourndClrKey",
            typeof(string),
            typeof(KRExtendedProperties));

        public static readonly DependencyProperty CriticalClickedForgourndClrKey = DependencyProperty.RegisterAttached(
            "CriticalClickedForgourndClrKey",
            typeof(string),
            typeof(KRExtendedProperties));
    }
}
