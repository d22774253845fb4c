using System.Text;
using System.Text.RegularExpressions;

namespace SkinRes.Tests;

/// <summary>
/// Reads the compiled skin dictionaries (the .baml entries of each library's g.resources) without
/// starting WPF, which does not run here.
/// </summary>
public class KRSkinDictionaryTests
{
    // Keys the updater reads: KRMainView.xaml.cs (indexer) and the DynamicResource strings of
    // KRMainView.xaml and KRExitConfirmDlg.xaml.
    static readonly string[] s_updaterKeys =
    {
        "ProgressBarHeaderImage", "ProgressBarHeaderAnimated", "MainPageBgCount", "MainPageBg0",
        "ExitConfirmTip", "ExitConfirmContent", "ContinueUpdateText", "ExitUpdateText", "RetryText",
    };

    // Keys the launcher reads: KRComponentUpdate/KRView/krmainview.xaml.cs.
    static readonly string[] s_launcherKeys = { "ProgressBarHeaderImage", "ProgressBarHeaderAnimated" };

    static readonly string[] s_skinNames = { "Aki", "Haru", "Platform" };

    [Fact]
    public void EachSupportedSkin_HasItsDictionaryAtTheUriItLoads_WithTheKeysTheProgramsRead()
    {
        foreach (var skinName in s_skinNames)
        {
            Assert.True(MineVanUpdater.SkinRes.KRResourceFactory.IsSupportedSkin(skinName), skinName);
            var updaterSkin = MineVanUpdater.SkinRes.KRResourceFactory.Create(skinName).GetType();
            AssertDictionary(updaterSkin, s_updaterKeys);

            var launcherSkin = typeof(MineVan.SkinRes.KRResourceFactory).Assembly
                .GetType($"MineVan.SkinRes.Resources.{skinName}.KRResource", true)!;
            AssertDictionary(launcherSkin, s_launcherKeys);
        }
        // The launcher's own factory hands out one of the skins checked above.
        Assert.Equal("MineVan.SkinRes.Resources.Platform.KRResource",
            MineVan.SkinRes.KRResourceFactory.Create().GetType().FullName);
    }

    [Fact]
    public void UnknownSkin_IsRefused()
    {
        Assert.False(MineVanUpdater.SkinRes.KRResourceFactory.IsSupportedSkin("Winter"));
        Assert.Throws<ArgumentException>(() => MineVanUpdater.SkinRes.KRResourceFactory.Create("Winter"));
    }

    /// <summary>
    /// Checks that each key stands in the dictionary the skin loads as a whole BAML string and
    /// that each image it points to is built too.
    /// </summary>
    static void AssertDictionary(Type skinType, string[] keys)
    {
        var baml = KRBaml.LoadedDictionary(skinType, out var entries);
        foreach (var key in keys)
        {
            Assert.True(KRBaml.ContainsString(baml, key), $"{skinType}: no key {key}");
        }

        var bamlText = Encoding.UTF8.GetString(baml);
        foreach (Match image in Regex.Matches(bamlText, @"pack://application:,,,/([^;]+);component/([\w/.]+)"))
        {
            Assert.Equal(skinType.Assembly.GetName().Name, image.Groups[1].Value);
            Assert.True(entries.ContainsKey(image.Groups[2].Value.ToLowerInvariant()), $"{skinType}: no {image.Value}");
        }
    }
}
