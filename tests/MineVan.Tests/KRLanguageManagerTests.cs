/*
 * Tests KRLanguageManager's switching between shipped string tables. Each test saves the current
 * cultures and restores them in finally, because the process shares them and the manager is
 * expected to change them.
 */
using System.Globalization;

namespace MineVan.Tests;

public class KRLanguageManagerTests
{
    [Fact]
    public void ChangeLanguage_ToAShippedCulture_GivesItsTable_AndTheKeyForAnUnknownKey()
    {
        // Both cultures are saved here, since ChangeLanguage may set either of them.
        var uiCulture = CultureInfo.CurrentUICulture;
        var culture = CultureInfo.CurrentCulture;
        try
        {
            var manager = new KRLanguageManager();
            var changed = new List<string?>();
            manager.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

            // zh-Hans is the code SystemLanguageUtlis names for a Simplified Chinese system.
            Assert.True(manager.ChangeLanguage(new CultureInfo("zh-Hans")));
            // bound texts refresh only for the indexer name WPF bindings use (Binding.IndexerName)
            Assert.Contains("Item[]", changed);
            Assert.Equal("游戏更新完成。", manager["GameUpdateCompleted"]);
            // An unknown key comes back unchanged instead of throwing.
            Assert.Equal("NoSuchKey", manager["NoSuchKey"]);

            // the neutral table is the English one
            Assert.True(manager.ChangeLanguage(new CultureInfo("en")));
            Assert.Equal("The game has been updated.", manager["GameUpdateCompleted"]);
        }
        finally
        {
            CultureInfo.CurrentUICulture = uiCulture;
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void ChangeLanguage_ToACultureWithoutItsOwnTable_IsRefused()
    {
        var uiCulture = CultureInfo.CurrentUICulture;
        try
        {
            // Set before the manager is built, so it starts from a French UI culture.
            CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
            var manager = new KRLanguageManager();

            // French has no table of its own, so the switch is refused, and lookups keep answering
            // from the English table.
            Assert.False(manager.ChangeLanguage(new CultureInfo("fr")));
            Assert.Equal("The game has been updated.", manager["GameUpdateCompleted"]);
        }
        finally
        {
            CultureInfo.CurrentUICulture = uiCulture;
        }
    }
}
