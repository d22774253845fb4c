/*
 * Byte helpers: an XOR of every element with a single key, and a size formatter.
 */
namespace KRSharedUtils;

public class KRByteUtils
{
    public static byte[]? Xor(byte[]? data, byte xorKey)
    {
        if (data == null) return null;
        // An empty array is returned as the same instance; otherwise a new array is filled.
        if (data.Length == 0) return data;

        var xoredData = new byte[data.Length];
        for (var i = 0; i < xoredData.Length; i++) xoredData[i] = (byte)(data[i] ^ xorKey);
        return xoredData;
    }

    /// <summary>
    /// Picks GB, MB or KB by threshold, with one decimal, so 1536 gives "1.5 KB". Zero alone gives
    /// "0KB", with no space.
    /// </summary>
    public static string ByteConvert(long bytes)
    {
        if (bytes == 0)
            return "0KB";

        if (bytes >= 1024.0 * 1024.0 * 1024.0) return $"{bytes / (1024.0 * 1024.0 * 1024.0):F1} GB";

        if (bytes >= 1024.0 * 1024.0) return $"{bytes / (1024.0 * 1024.0):F1} MB";

        return $"{bytes / 1024.0:F1} KB";
    }
}
