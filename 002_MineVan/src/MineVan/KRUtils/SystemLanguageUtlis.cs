/*
 * Maps the current culture to a language code: Chinese cultures become script tags, and others
 * become their two-letter ISO name.
 */
using KRLogModule;

namespace KRSharedUtils;

public class SystemLanguageUtlis
{
    private static readonly KRLogger _logger = KRLog.Factory.CreateLogger<SystemLanguageUtlis>();

    public static string? GetSystemLanguageCode()
    {
        try
        {
            var twoLetterCode = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            var cultureName = System.Globalization.CultureInfo.CurrentCulture.Name;
            // "zh-CN" or a name ending in "Hans" gives "zh-Hans", any other Chinese culture such
            // as "zh-TW" gives "zh-Hant", and "en-US" gives "en". Exceptions are logged and
            // produce null.
            if (cultureName.StartsWith("zh"))
            {
                if (cultureName.EndsWith("CN") || cultureName.EndsWith("Hans"))
                {
                    twoLetterCode = "zh-Hans";
                }
                else
                {
                    twoLetterCode = "zh-Hant";
                }
            }

            return twoLetterCode;
        }
        catch (Exception e)
        {
            _logger.LogError(e.ToString());
        }

        return null;
    }
}
