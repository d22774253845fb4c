/*
 * Keeps the user's selected UI language in a per-app JSON file under the roaming application data
 * folder and works out which language code to use. The constructor finds the file from the AppId
 * in MineVanConfig and loads its "language" entry; a file that cannot be parsed as JSON is
 * deleted. getSelLanguageCode falls back from the stored code to the system language, and to the
 * configured default when that code is unsupported or empty. setSelLanguageCode updates the code
 * in memory under a lock and rewrites the file, keeping any other keys when the file already
 * exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using MineVan.KRConfig;
using KRLogModule;

namespace MineVan.KRLanguageSettings
{
    public class KRLanguage
    {
        KRLogger _logger = KRLogModule.KRLog.Factory.CreateLogger<KRLanguage>();
        /// <summary>
        /// The Lazy value is read in the static initializer of Instance, so the constructor and its
        /// file read run when the class is first used, not on first access to Instance.
        /// </summary>
        private static Lazy<KRLanguage> _lazyInstance = new Lazy<KRLanguage>(() => new KRLanguage());
        public static KRLanguage Instance = _lazyInstance.Value;
        /// <summary>
        /// Used only by setSelLanguageCode; getSelLanguageCode reads the field without taking it.
        /// </summary>
        readonly object _lockObject = new object();
        /// <summary>
        /// Empty means no stored choice, which makes getSelLanguageCode use the system language.
        /// </summary>
        string _strSelLanguageCode = string.Empty;
        /// <summary>
        /// Stays empty when MineVanConfig.Get returns null.
        /// </summary>
        string _languageFilePath = string.Empty;

        public KRLanguage()
        {
            try
            {
                string appDataRootPath = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                string appId = string.Empty;
                MineVanConfig? launcherConfig = MineVanConfig.Get();
                if(launcherConfig != null)
                {
                    appId = launcherConfig.AppId;
                    // Example: AppId "123" gives
                    // <ApplicationData>/MineVan/C123/kr_starter_language.json.
                    this._languageFilePath = System.IO.Path.Combine(appDataRootPath, "MineVan", "C" + appId, "kr_starter_language.json");
                    if(File.Exists(this._languageFilePath))
                    {
                        string jsonContent = File.ReadAllText(this._languageFilePath);
                        // Values come back as JsonElement; ToString on a string element yields the
                        // plain text without quotes.
                        var languageSettings = JsonSerializer.Deserialize<Dictionary<string, Object>>(jsonContent, (JsonSerializerOptions?)null);
                        if(languageSettings != null && languageSettings.ContainsKey("language"))
                        {
                            _strSelLanguageCode = languageSettings["language"].ToString()??"";
                        }
                        _logger.LogInformation("_strSelLanguageCode:" + _strSelLanguageCode);
                    }
                    else
                    {
                        _logger.LogWarning("File not existed: " + this._languageFilePath);
                    }
                }
                else
                {
                    _logger.LogError("launcherConfig is null");
                }
            }
            catch(JsonException ex)
            {
                // A file that fails to parse is deleted below, so the next start does not fail
                // again and setSelLanguageCode creates a new one.
                _logger.LogError("FilePath:" + this._languageFilePath + ", " + ex.ToString());

                //序列反列化报错没有找到对应的文件删除残留文件
                try
                {
                    if(File.Exists(this._languageFilePath))
                    {
                        File.Delete(this._languageFilePath);
                    }
                }
                catch(Exception ex2)
                {
                    // A failed delete is only logged; the stored code stays empty.
                    _logger.LogError(ex2.ToString()??"");
                }
            }
            catch(Exception ex)
            {
                _logger.LogError(ex.ToString()??"");
            }
        }

        public string getSelLanguageCode()
        {
            string strCodeLanguage = _strSelLanguageCode;
            // No stored choice: use the system language code instead.
            if(string.IsNullOrEmpty(strCodeLanguage))
            {
                strCodeLanguage = KRSharedUtils.SystemLanguageUtlis.GetSystemLanguageCode();
            }
            //使用的是系统语言对应的语言代码
            MineVanConfig? launcherConfig = MineVanConfig.Get();

            // A code missing from SupportLanguagesArray becomes DefaultLanguage; with no array or
            // no config, the code is kept unchecked.
            if(strCodeLanguage != null && launcherConfig != null
                && launcherConfig.SupportLanguagesArray != null && !launcherConfig.SupportLanguagesArray.Contains(strCodeLanguage))
            {
                strCodeLanguage = launcherConfig.DefaultLanguage;
            }
            // Covers an empty result from the system lookup, which the support check above does
            // not replace.
            if(string.IsNullOrEmpty(strCodeLanguage) && launcherConfig!= null)
            {
                strCodeLanguage = launcherConfig.DefaultLanguage;
            }

            _logger.LogInformation("CurLanguageCode:"+strCodeLanguage);
            return strCodeLanguage;
            
        }

        public bool setSelLanguageCode(string strLanguageCode)
        {
            _logger.LogInformation("languageCode:"+strLanguageCode);

            // Returns false with nothing stored in memory or on disk.
            if(string.IsNullOrEmpty(strLanguageCode))
            {
                // 语言代码为空，不进行处理
                return false;
            }
            lock (_lockObject)
            {
                // Set before the file write, so the new code applies for this run even if writing
                // fails.
                _strSelLanguageCode = strLanguageCode;

                try
                {
                    //从文件获取指已设置的语言
                    if(File.Exists(this._languageFilePath))
                    {
                        string jsonContent = File.ReadAllText(this._languageFilePath);
                        // The existing file is parsed again so its other keys survive the rewrite.
                        var languageSettings = JsonSerializer.Deserialize<Dictionary<string, Object>>(jsonContent, (JsonSerializerOptions?)null);
                        if(languageSettings != null)
                        {
                            // Replaces or adds only the "language" key.
                            languageSettings["language"] = strLanguageCode;
                            string modifiedJSON = JsonSerializer.Serialize(languageSettings);
                            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(modifiedJSON);

                            // 覆盖并写入更新后的字符串；不使用截短文件时使用File.WriteAllText会在后面留有原文件内容
                            using (System.IO.FileStream stream = new System.IO.FileStream(this._languageFilePath,
                                                                                    FileMode.Truncate,
                                                                                    FileAccess.Write))
                            {
                                stream.Write(buffer, 0, buffer.Length);
                            }

                            // Only this update-existing branch returns true.
                            return true;
                        }
                    }
                    else
                    {
                        // 确保目标文件所在的文件夹完整存在
                        _logger.LogWarning("File not Exists:" + this._languageFilePath);
                        // The per-app folder may not exist yet, so it is created before the file
                        // is opened.
                        var targetDir = Path.GetDirectoryName(this._languageFilePath);
                        if(targetDir != null && !Directory.Exists(targetDir))
                        {
                            Directory.CreateDirectory(targetDir);
                        }

                        // A new file holds only the "language" key.
                        String[] languageJsonItem = new string[]{
														"language",
                                                        strLanguageCode
													};
                        var languageSettings = new Dictionary<string, Object>();
                        languageSettings.Add(languageJsonItem[0], languageJsonItem[1]);
                        string modifiedJSON = JsonSerializer.Serialize(languageSettings);
                        byte[] buffer = System.Text.Encoding.UTF8.GetBytes(modifiedJSON);

                        // 覆盖并写入更新后的字符串；不使用截短文件时使用File.WriteAllText会在后面留有原文件内容
                        using (System.IO.FileStream stream = new System.IO.FileStream(this._languageFilePath,
                                                                                FileMode.Create,
                                                                                FileAccess.Write))
                        {
                            stream.Write(buffer, 0, buffer.Length);
                        }
                    }
                }
                catch(Exception ex)
                {
                    _logger.LogError(ex.ToString()??"");
                }
            }

            // Reached after the create branch as well, so creating a new file also returns false,
            // as do a null parse result and a logged exception.
            return false;
        }
    }
}
