using System.Collections;
using System.Reflection;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Resources;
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
    /// Finds the pack URI that the skin's CreateResDict loads (the ldstr in its IL), then the
    /// compiled dictionary under that name in the assembly the URI names, and checks that each
    /// key stands in it as a whole BAML string and that each image it points to is built too.
    /// </summary>
    static void AssertDictionary(Type skinType, string[] keys)
    {
        var uri = LoadedUri(skinType);
        var match = Regex.Match(uri, @"^pack://application:,,,/([^;]+);component/(.+)\.xaml$");
        Assert.True(match.Success, uri);
        Assert.Equal(skinType.Assembly.GetName().Name, match.Groups[1].Value);

        var entries = ReadEntries(skinType.Assembly);
        var bamlName = match.Groups[2].Value.ToLowerInvariant() + ".baml";
        Assert.True(entries.TryGetValue(bamlName, out var baml), $"{uri}: no {bamlName}");

        foreach (var key in keys)
        {
            Assert.True(ContainsBamlString(baml!, key), $"{uri}: no key {key}");
        }

        var bamlText = Encoding.UTF8.GetString(baml!);
        foreach (Match image in Regex.Matches(bamlText, @"pack://application:,,,/([^;]+);component/([\w/.]+)"))
        {
            Assert.Equal(skinType.Assembly.GetName().Name, image.Groups[1].Value);
            Assert.True(entries.ContainsKey(image.Groups[2].Value.ToLowerInvariant()), $"{uri}: no {image.Value}");
        }
    }

    static string LoadedUri(Type skinType)
    {
        // The IL is read from the file: reflection's GetMethodBody would load the WPF types of
        // the method's locals.
        var method = skinType.GetMethod("CreateResDict")!;
        using var pe = new PEReader(File.OpenRead(skinType.Assembly.Location));
        var definition = pe.GetMetadataReader().GetMethodDefinition(MetadataTokens.MethodDefinitionHandle(method.MetadataToken));
        var il = pe.GetMethodBody(definition.RelativeVirtualAddress).GetILBytes()!;
        for (var i = 0; i + 4 < il.Length; i++)
        {
            if (il[i] == OpCodes.Ldstr.Value)
            {
                var text = skinType.Module.ResolveString(BitConverter.ToInt32(il, i + 1));
                if (text.StartsWith("pack://"))
                {
                    return text;
                }
            }
        }
        throw new Xunit.Sdk.XunitException($"{skinType}.CreateResDict loads no pack URI");
    }

    static Dictionary<string, byte[]> ReadEntries(Assembly assembly)
    {
        var entries = new Dictionary<string, byte[]>();
        using var stream = assembly.GetManifestResourceStream(assembly.GetName().Name + ".g.resources");
        Assert.NotNull(stream);
        using var reader = new ResourceReader(stream);
        foreach (DictionaryEntry entry in reader)
        {
            using var copy = new MemoryStream();
            ((Stream)entry.Value!).CopyTo(copy);
            entries[(string)entry.Key] = copy.ToArray();
        }
        return entries;
    }

    // BAML writes its strings as a length byte and UTF-8 text, so a key is found whole, not as a
    // part of a longer name.
    static bool ContainsBamlString(byte[] baml, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var needle = new byte[bytes.Length + 1];
        needle[0] = (byte)bytes.Length;
        bytes.CopyTo(needle, 1);
        return baml.AsSpan().IndexOf(needle) >= 0;
    }
}
