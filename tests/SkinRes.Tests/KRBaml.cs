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
/// Reads compiled XAML (the .baml entries of an assembly's g.resources) without starting WPF,
/// which does not run here.
/// </summary>
internal static class KRBaml
{
    /// <summary>
    /// Finds the pack URI that the skin's CreateResDict loads (the ldstr in its IL), then the
    /// compiled dictionary under that name in the assembly the URI names.
    /// </summary>
    public static byte[] LoadedDictionary(Type skinType, out Dictionary<string, byte[]> entries)
    {
        var uri = LoadedUri(skinType);
        var match = Regex.Match(uri, @"^pack://application:,,,/([^;]+);component/(.+)\.xaml$");
        Assert.True(match.Success, uri);
        Assert.Equal(skinType.Assembly.GetName().Name, match.Groups[1].Value);

        entries = ReadEntries(skinType.Assembly);
        var bamlName = match.Groups[2].Value.ToLowerInvariant() + ".baml";
        Assert.True(entries.TryGetValue(bamlName, out var baml), $"{uri}: no {bamlName}");
        return baml!;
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

    public static Dictionary<string, byte[]> ReadEntries(Assembly assembly)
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
    public static bool ContainsString(byte[] baml, string text)
    {
        return baml.AsSpan().IndexOf(LengthPrefixed(text)) >= 0;
    }

    // A {Binding Path} stands as its one constructor parameter: a ConstructorParametersStart
    // record (0x2A), a Text record (0x10, its size, the string) and ConstructorParametersEnd
    // (0x2B).
    public static bool ContainsBindingPath(byte[] baml, string path)
    {
        var text = LengthPrefixed(path);
        var record = new byte[text.Length + 4];
        record[0] = 0x2A;
        record[1] = 0x10;
        record[2] = (byte)(text.Length + 1);
        text.CopyTo(record, 3);
        record[^1] = 0x2B;
        return baml.AsSpan().IndexOf(record) >= 0;
    }

    static byte[] LengthPrefixed(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var prefixed = new byte[bytes.Length + 1];
        prefixed[0] = (byte)bytes.Length;
        bytes.CopyTo(prefixed, 1);
        return prefixed;
    }
}
