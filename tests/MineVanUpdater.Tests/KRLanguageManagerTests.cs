using System.Globalization;

namespace MineVanUpdater.Tests;

public class KRLanguageManagerTests
{
    [Fact]
    public void ChangeLanguage_ToTheFallbackCulture_GivesItsTable_AndTheKeyForAnUnknownKey()
    {
        var uiCulture = CultureInfo.CurrentUICulture;
        var culture = CultureInfo.CurrentCulture;
        try
        {
            var manager = new KRLanguageManager();
            var changed = new List<string?>();
            manager.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

            // zh-Hans is the culture App.SetLanguage falls back to by name.
            Assert.True(manager.ChangeLanguage(new CultureInfo("zh-Hans")));
            // bound texts refresh only for the indexer name WPF bindings use (Binding.IndexerName)
            Assert.Contains("Item[]", changed);
            Assert.Equal("正在下载资源...", manager["ResourceDownloading"]);
            Assert.Equal("NoSuchKey", manager["NoSuchKey"]);

            // the launcher passes "en" for English: the neutral table is the English one
            Assert.True(manager.ChangeLanguage(new CultureInfo("en")));
            Assert.NotEqual("ResourceDownloading", manager["ResourceDownloading"]);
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
        Assert.False(new KRLanguageManager().ChangeLanguage(new CultureInfo("fr-FR")));
    }
}
