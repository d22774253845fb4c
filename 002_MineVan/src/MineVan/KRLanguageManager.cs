/*
 * Provides localized strings from the Lang resources embedded in this assembly, through an indexer
 * that bindings can target, and switches the UI language at run time. ChangeLanguage first checks
 * that a resource set exists for the requested culture. It then sets the thread's current culture
 * and UI culture, and finally raises a change for "Item[]" so every bound indexer lookup is read
 * again under the new culture.
 */
using KRLogModule;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace MineVan
{
    public class KRLanguageManager : INotifyPropertyChanged
    {
        private static readonly Lazy<KRLanguageManager> _lazy = new Lazy<KRLanguageManager>(() => new KRLanguageManager());
        /// <summary>
        /// The shared instance is created on first access. The constructor is still public, so
        /// other instances can be made, each with its own ResourceManager.
        /// </summary>
        public static KRLanguageManager Instance => _lazy.Value;

        private readonly ResourceManager _resourceManager;

        public event PropertyChangedEventHandler PropertyChanged;

        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRLanguageManager>();

        public KRLanguageManager()
        {
            _resourceManager = new ResourceManager("MineVan.Resources.Lang.Lang", typeof(KRLanguageManager).Assembly);
        }

        /// <summary>
        /// 类型转换器找不到元素时抛出异常，页面多语言将无法生效
        /// </summary>
        public string this[string name]
        {
            get
            {
                if (name == null)
                {
                    throw new ArgumentNullException(nameof(name));
                }
                try
                {
                    // GetString uses the current UI culture; a missing key yields the key itself,
                    // so a page shows the name instead of blank text.
                    return _resourceManager.GetString(name) ?? name;
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Failed to get string: {name}, result={ex.HResult}, msg: {ex.Message}");
                    return name;
                }
            }
        }

        public bool ChangeLanguage(CultureInfo cultureInfo)
        {
            if (!IsCultureSupported(cultureInfo))
            {
                return false;
            }
            CultureInfo.CurrentCulture = cultureInfo;
            CultureInfo.CurrentUICulture = cultureInfo;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            return true;
        }

        private bool IsCultureSupported(CultureInfo cultureInfo)
        {
            try
            {
                // createIfNotExists loads the set if it is not loaded yet. tryParents false means
                // only that exact culture counts, so a culture without its own resources is
                // rejected instead of falling back to a parent.
                return _resourceManager.GetResourceSet(cultureInfo, true, false) != null;
            }
            catch (Exception ex)
            {
                _logger.LogError($"GetResourceSet failed: {cultureInfo.Name}, result={ex.HResult}, msg: {ex.Message}");
                return false;
            }
        }

    }
}
