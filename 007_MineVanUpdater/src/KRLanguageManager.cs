/*
 * Supplies localized strings from this assembly's Lang resources through one shared instance. The
 * indexer looks up a key for the current UI culture. ChangeLanguage switches the culture and
 * raises an indexer change, so WPF bindings to Instance[key] re-read their text.
 */
using KRLogModule;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Text;

namespace MineVanUpdater;

internal class KRLanguageManager : INotifyPropertyChanged
{
    private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRLanguageManager>();

    private readonly ResourceManager _resourceManager;

    public KRLanguageManager()
    {
        _resourceManager = new ResourceManager("MineVanUpdater.Resources.Lang.Lang", typeof(KRLanguageManager).Assembly);
    }

    // Ensure lazily-loaded singleton
    private static readonly Lazy<KRLanguageManager> _lazy = new(() => new KRLanguageManager());
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode creates the instance once, even under concurrent first
    /// access.
    /// </summary>
    public static KRLanguageManager Instance => _lazy.Value;

    public string this[string name]
    {
        get
        {
            if (name == null) throw new ArgumentNullException(nameof(name));

            try
            {
                var translation = _resourceManager.GetString(name);
                // A missing key shows the key itself: if "Retry" has no entry, the UI displays
                // "Retry".
                return translation ?? name;
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to get string: {name}, result={e.HResult}, msg: {e.Message}");
                return name;
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool ChangeLanguage(CultureInfo cultureInfo)
    {
        if (!IsCultureSupported(cultureInfo)) return false;

        // Both cultures are set before the notification, so bindings that re-query the indexer
        // resolve against the new culture.
        CultureInfo.CurrentCulture = cultureInfo;
        CultureInfo.CurrentUICulture = cultureInfo;

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));

        return true;
    }

    private bool IsCultureSupported(CultureInfo cultureInfo)
    {
        try
        {
            // tryParents is false, so only an exact resource set counts: with just an "en"
            // resource set, "en-US" is rejected.
            var resourceSet = _resourceManager.GetResourceSet(cultureInfo, createIfNotExists: true, tryParents: false);
            return resourceSet != null;
        }
        catch (Exception e)
        {
            _logger.LogError($"GetResourceSet failed: {cultureInfo.Name}, result={e.HResult}, msg: {e.Message}");
            return false;
        }
    }
}
