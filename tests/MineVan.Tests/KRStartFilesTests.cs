using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using ICSharpCode.SharpZipLib.Zip;
using KRSharedUtils;
using MineVan.KRConfig;

namespace MineVan.Tests;

/// <summary>
/// The start files the build puts beside the launcher (here beside MineVan.dll in the test output):
/// Assets/KRApp.conf and the UI page archive krfeapp.dat.
/// </summary>
public class KRStartFilesTests
{
    private static readonly string s_archivePath = Path.Combine(AppContext.BaseDirectory, "krfeapp.dat");

    [Fact]
    public void ShippedConfigLoadsThroughItsEncodedFormAndNamesTheShippedArchive()
    {
        KRTestLauncher.EnsureInit();
        // KRTestLauncher put the shipped Assets/KRApp.conf beside the process; the plain cache
        // config is moved aside so that Init decodes the shipped file.
        var instanceField = typeof(MineVanConfig).GetField("s_instance", BindingFlags.NonPublic | BindingFlags.Static)!;
        var processConfig = instanceField.GetValue(null);
        var cachePath = Path.Combine(MineVanAppInfo.Get().LauncherGameCacheDirPath, "KRConfig.json");
        File.Move(cachePath, cachePath + ".aside");
        instanceField.SetValue(null, null);
        try
        {
            MineVanConfig.Init();
            var config = MineVanConfig.Get();

            Assert.False(config.IsTestEnv);
            Assert.Equal(MD5Util.SafeGetFileMd5(s_archivePath), config.FeappMD5, ignoreCase: true);
            Assert.Equal("127.0.0.1", new Uri(config.LauncherConfigUrl).Host);
            Assert.Equal("127.0.0.1", new Uri(config.LauncherBackUpConfigUrl).Host);
        }
        finally
        {
            instanceField.SetValue(null, processConfig);
            File.Move(cachePath + ".aside", cachePath);
        }
    }

    [Fact]
    public void ShippedArchiveOpensWithTheCodesPasswordAndHoldsThePage()
    {
        // Read as ReadEncryptedZip reads it: every file entry by its stored name.
        var files = new Dictionary<string, byte[]>();
        using (var input = new ZipInputStream(File.OpenRead(s_archivePath)))
        {
            input.Password = ArchivePassword();
            ZipEntry entry;
            while ((entry = input.GetNextEntry()) != null)
            {
                if (!entry.IsDirectory)
                {
                    using var memoryStream = new MemoryStream();
                    input.CopyTo(memoryStream);
                    files[entry.Name] = memoryStream.ToArray();
                }
            }
        }

        Assert.Contains("window.kr_webview_client.kr_h5_call_client_async(",
            System.Text.Encoding.UTF8.GetString(files["index.html"]));
    }

    /// <summary>
    /// KRWebView._passWord, read from MineVan.dll's metadata: the WPF control type can't load here.
    /// </summary>
    private static string ArchivePassword()
    {
        using var pe = new PEReader(File.OpenRead(typeof(MineVanConfig).Assembly.Location));
        var reader = pe.GetMetadataReader();
        foreach (var typeHandle in reader.TypeDefinitions)
        {
            var type = reader.GetTypeDefinition(typeHandle);
            if (reader.GetString(type.Namespace) != "MineVan.KRWebView" || reader.GetString(type.Name) != "KRWebView")
            {
                continue;
            }
            foreach (var fieldHandle in type.GetFields())
            {
                var field = reader.GetFieldDefinition(fieldHandle);
                if (reader.GetString(field.Name) == "_passWord")
                {
                    var blob = reader.GetBlobReader(reader.GetConstant(field.GetDefaultValue()).Value);
                    return blob.ReadUTF16(blob.Length);
                }
            }
        }
        throw new InvalidOperationException("KRWebView._passWord not found");
    }
}
