/*
 * Stores string preferences as one JSON object in a single file under the launcher game cache
 * directory. The object is written as UTF-8 JSON, then each byte is XOR-ed with one constant, then
 * the result is Base64 text. UpdateUserPreference does a locked read-modify-write and creates the
 * folder and file on demand. ReadUserPreference and ReadUserPreferenceReadOnly decode the same
 * file to look up one key. The update and the first read delete the file when its Base64 or JSON
 * cannot be parsed, so the next update starts from an empty object.
 */
using System.IO;
using System.Text.Json;
using KRException;
using KRLogModule;
using MineVan.KRConfig;
using KRSharedUtils;

namespace MineVan.KRUserPreferenceSettings;

public class KRUserPreference
{
    /// <summary>
    /// Taken by all three file-touching methods, so on this object a read never overlaps a rewrite
    /// done by another call.
    /// </summary>
    private readonly object _lockObject = new object();
    private KRLogger _logger = KRLogModule.KRLog.Factory.CreateLogger<KRUserPreference>();
    private string _UserPreferenceFilePath = string.Empty;
    /// <summary>
    /// Instance reads this Lazy's Value from a static field initializer, so the shared object is
    /// created while the class's static fields initialize.
    /// </summary>
    private static Lazy<KRUserPreference> _lazyInstance = new Lazy<KRUserPreference>(() => new KRUserPreference());
    public static KRUserPreference Instance = _lazyInstance.Value;

    /// <summary>
    /// Fixes the storage path as kr_game_temp.bin inside the launcher game cache directory from
    /// MineVanAppInfo. The exception is thrown only when the combined path comes out empty.
    /// </summary>
    public KRUserPreference()
    {
        _UserPreferenceFilePath = Path.Combine(MineVanAppInfo.Get().LauncherGameCacheDirPath, "kr_game_temp.bin");
        if (string.IsNullOrEmpty(_UserPreferenceFilePath))
        {
            throw new KRUnknownException(MineVanError.GET_EXE_DIR_PATH_FAIL, "Get Exe Parent Dir Path Fail");
        }
    }

    /// <summary>
    /// Sets strKey to strValue, or removes strKey when strValue is null, then rewrites the whole
    /// file. Returns true only after the write; an empty key, an undecodable file or any I/O
    /// failure gives false. Example: an empty file plus ("lang", "en") stores the Base64 of the
    /// XOR-ed bytes of {"lang":"en"}.
    /// </summary>
    public bool UpdateUserPreference(string strKey, string? strValue)
    {
        try
        {
            if(string.IsNullOrEmpty(strKey))
            {
                return false;
            }
            lock (_lockObject)
            {
                // The empty file created here lets the read below succeed and lets the later
                // FileMode.Truncate open, which needs an existing file, work.
                if (!File.Exists(_UserPreferenceFilePath))
                {
                    string? directoryPath = Path.GetDirectoryName(_UserPreferenceFilePath);
                    if (!Directory.Exists(directoryPath))
                    {
                        Directory.CreateDirectory(directoryPath!);
                        _logger.LogInformation("createDirectory:" + directoryPath);
                    }
                    File.Create(_UserPreferenceFilePath).Close();
                }

                Dictionary<string, object>? dictionary = null;
                StreamReader reader = File.OpenText(_UserPreferenceFilePath);
                string? jsonBin = reader.ReadToEnd();
                reader.Close();

                // Empty content, including a file just created above, becomes an empty object
                // instead of being parsed.
                if (!string.IsNullOrEmpty(jsonBin))
                {
                    try
                    {
                        byte[] encodedBytes = Convert.FromBase64String(jsonBin);
                        byte[]? decodedBytes = XORByte(encodedBytes);
                        if(decodedBytes == null)
                        {
                            return false;
                        }
                        dictionary = JsonSerializer.Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(decodedBytes));
                    }
                    catch (FormatException fEx)
                    {
                        // Bad Base64 or bad JSON deletes the file and leaves dictionary null, so
                        // this call returns false without writing and the next update recreates
                        // the file empty.
                        _logger.LogError(fEx.ToString());
                        if (File.Exists(_UserPreferenceFilePath))
                        {
                            File.Delete(_UserPreferenceFilePath);
                        }
                    }
                    catch (JsonException jEx)
                    {
                        _logger.LogError(jEx.ToString());
                        if (File.Exists(_UserPreferenceFilePath))
                        {
                            File.Delete(_UserPreferenceFilePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Other decode failures are only logged; the file stays, and with
                        // dictionary still null nothing is written.
                        _logger.LogError(ex.ToString());
                    }
                }
                else
                {
                    dictionary = new Dictionary<string, object>();
                }

                if (dictionary != null)
                {
                    if(strValue != null)
                    {
                        dictionary[strKey] = strValue;
                    }
                    else
                    {
                        dictionary.Remove(strKey);
                    }
                    string orgJsonStr = JsonSerializer.Serialize(dictionary);

                    byte[] orgData = System.Text.Encoding.UTF8.GetBytes(orgJsonStr);
                    // Encodes in the reverse order of decoding: UTF-8 JSON, then XOR, then Base64.
                    string orgBinData = Convert.ToBase64String(XORByte(orgData)!);
                    byte[] byteData = System.Text.Encoding.UTF8.GetBytes(orgBinData);

                    // Truncate empties the existing file first, so no old bytes remain past the
                    // new end.
                    using (FileStream fsWrite = new FileStream(_UserPreferenceFilePath, FileMode.Truncate, FileAccess.Write))
                    {
                        fsWrite.Write(byteData, 0, byteData.Length);
                    }

                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.ToString());
        }
        return false;
    }

    /// <summary>
    /// Returns the stored value for strKey as a string. Gives null when the key is empty or absent,
    /// the file is missing or empty, or decoding fails; bad Base64 or JSON also deletes the file.
    /// </summary>
    public string? ReadUserPreference(string strKey)
    {
        bool isInstallRoot = false;
        // Only installDirPath is passed through PathUtils.Normalize before it is returned; every
        // other value comes back as stored.
        if (strKey == "installDirPath")
        {
            isInstallRoot = true;
        }

        try
        {
            if (string.IsNullOrEmpty(strKey))
            {
                return null;
            }

            if(!File.Exists(_UserPreferenceFilePath))
            {
                return null;
            }

            lock (_lockObject)
            {
                StreamReader streamReader = File.OpenText(_UserPreferenceFilePath);
                string? jsonBin = streamReader.ReadToEnd();
                streamReader.Close();

                if (!string.IsNullOrEmpty(jsonBin))
                {
                    try
                    {
                        byte[] encodedBytes = Convert.FromBase64String(jsonBin);
                        byte[]? decodedBytes = XORByte(encodedBytes);
                        if (decodedBytes == null)
                        {
                            return null;
                        }
                        Dictionary<string, object>? dictionary = JsonSerializer.Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(decodedBytes));
                        if (dictionary != null)
                        {
                            if (dictionary.ContainsKey(strKey))
                            {
                                // Values deserialize as JsonElement, so ToString yields a JSON
                                // string's text without quotes, e.g. en rather than "en".
                                string? strRet = dictionary[strKey].ToString();
                                if (strRet != null && isInstallRoot)
                                {
                                    strRet = PathUtils.Normalize(strRet);
                                }
                                return strRet;
                            }
                        }
                    }
                    catch (FormatException fEx)
                    {
                        _logger.LogError(fEx.ToString());
                        if (File.Exists(_UserPreferenceFilePath))
                        {
                            File.Delete(_UserPreferenceFilePath);
                        }
                    }
                    catch (JsonException jEx)
                    {
                        _logger.LogError(jEx.ToString());
                        if (File.Exists(_UserPreferenceFilePath))
                        {
                            File.Delete(_UserPreferenceFilePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex.ToString());
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.ToString());
        }
        return null;
    }

    /// <summary>
    /// Looks up one key without creating, deleting or normalizing anything: a missing file, bad
    /// Base64, bad JSON or a non-object root all give null, and every exception is swallowed.
    /// ToString gives plain text for a JSON string and raw JSON for other kinds, e.g. 5 or [1,2].
    /// </summary>
    internal string? ReadUserPreferenceReadOnly(string key)
    {
        try
        {
            lock (_lockObject)
            {
                byte[] encodedBytes = Convert.FromBase64String(File.ReadAllText(_UserPreferenceFilePath));
                byte[]? decodedBytes = XORByte(encodedBytes);
                if (decodedBytes == null)
                {
                    return null;
                }
                using JsonDocument jsonDocument = JsonDocument.Parse(decodedBytes);
                if (jsonDocument.RootElement.ValueKind != JsonValueKind.Object ||
                        !jsonDocument.RootElement.TryGetProperty(key, out var element))
                    return null;
                return element.ToString();
            }
        }
        catch (Exception)
        {
            return null;
        }
    }
        

    /// <summary>
    /// Returns a new array with every byte XOR-ed by one constant. XOR with the same byte undoes
    /// itself, so one call encodes and a second call on the result decodes. Gives null for null
    /// input or a caught exception.
    /// </summary>
    private byte[]? XORByte(byte[] srcByteData)
    {
        if (srcByteData == null)
        {
            return null;
        }

        try
        {
            byte[] tempBytes = new byte[srcByteData.Length];
            for (int i = 0; i < srcByteData.Length; i++)
            {
                tempBytes[i] = (byte)(srcByteData[i] ^ 0x63);
            }

            return tempBytes;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.ToString());
        }

        return null;
    }
}
