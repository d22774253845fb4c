/*
 * Models extra launch commands sent by the game and keeps them in two JSON files under a game
 * cache directory: one holds the game's config and one holds the user's per-command on/off
 * choices. LoadExtendCommandConfig reads both and overlays the user's choices onto each command's
 * Enable value. AlterExtendCommand rewrites only the preferences file, and
 * ExtractAvailableExtendCommandSet turns the merged view into the list of command strings to use.
 * KRExtendCommandUi copies commands into a shape with lowercase property names for the launcher
 * page. Read and write failures are logged and the code carries on, using "{}" in place of
 * unreadable text.
 */
using KRLogModule;
using KRSharedUtils;
using System.IO;
using System.Collections.Generic;
using System.Text.Json.Serialization;


namespace MineVan 
{
    namespace KRExtendCommand 
    {
        /**
        * 对应游戏中配置的额外命令
        */
        public class KRExtendCommand
        {
            /// <summary>
            /// Id is the key that links a command to its saved entry in the preferences file.
            /// </summary>
            [JsonPropertyName("id")]
            public string Id { get; set; } = string.Empty;

            [JsonPropertyName("cmd")]
            public string Cmd { get; set; } = string.Empty;

            [JsonPropertyName("text")]
            public Dictionary<string, string> TextMap { get; set; } = new Dictionary<string, string>();

            /// <summary>
            /// Read from the JSON key "default"; nonzero means enabled, and LoadExtendCommandConfig
            /// replaces it with any saved user preference for this Id.
            /// </summary>
            [JsonPropertyName("default")]
            public int Enable { set; get; }
        }

        /**
        * 对应启动器更新页中选项
        */
        public class KRExtendCommandUi
        {
            public string id { get; set; } = string.Empty;
            public string cmd { get; set; } = string.Empty;
            public Dictionary<string, string> textMap { get; set; } = new Dictionary<string, string>();
            public int enable { get; set; }


            /// <summary>
            /// Copies each command field by field in list order, and an empty list gives an empty
            /// list. TextMap is assigned by reference, so the UI object and the source command
            /// share one dictionary.
            /// </summary>
            static public List<KRExtendCommandUi> ConvertFrom(List<KRExtendCommand> extCmds)
            {
                List<KRExtendCommandUi> cmds = new List<KRExtendCommandUi>();

                foreach (KRExtendCommand extCmd in extCmds)
                {
                    KRExtendCommandUi uiCmd = new KRExtendCommandUi();

                    uiCmd.id = extCmd.Id;
                    uiCmd.cmd = extCmd.Cmd;
                    uiCmd.textMap = extCmd.TextMap;
                    uiCmd.enable = extCmd.Enable;

                    cmds.Add(uiCmd);
                }

                return cmds;
            }
        }

        /**
        * 游戏传进来的配置（包含扩展命令开关和配置列表）
        */
        public class KRExtendCommandConfig
        {
            /// <summary>
            /// Nonzero turns the whole feature on; while it is 0, ExtractAvailableExtendCommandSet
            /// returns an empty list.
            /// </summary>
            [JsonPropertyName("commandSwitch")]
            public int CommandSwitch { get; set; }

            [JsonPropertyName("commandList")]
            public List<KRExtendCommand> CommandList { get; set; } = new List<KRExtendCommand>();
        }


        /**
        * 额外命令相关文件管理，包括设置读取、启用状态的本地操作
        */
        public class KRExtendCommandManager
        {
            // 存储扩展命令选项，即游戏传输至启动器的数据
            public static readonly string CACHE_FILE_NAME = "Extend_command_cache.json";

            // 存储用户偏好，命令是否启用
            public static readonly string PREFERENCES_FILE_NAME = "Extend_command_preferences.json";


            private KRLogger _logger = KRLog.Factory.CreateLogger<KRExtendCommandManager>();
            
            /// <summary>
            /// Both paths are fixed at construction from the directory passed to Get.
            /// </summary>
            private string _cacheFilePath;
            private string _preferencesFilePath;
            

            /// <summary>
            /// Builds a new manager on every call; the directory is not checked until a file is
            /// read or written.
            /// </summary>
            public static KRExtendCommandManager Get(string gameCacheDir)
            {
                return new KRExtendCommandManager(gameCacheDir);
            }

            private KRExtendCommandManager(string gameCacheDir)
            {
                _cacheFilePath = Path.Combine(gameCacheDir, CACHE_FILE_NAME);
                _preferencesFilePath = Path.Combine(gameCacheDir, PREFERENCES_FILE_NAME);
            }

            public void SaveExtendCommandConfig(KRExtendCommandConfig config)
            {
                // Falls back to "{}" when serialization yields nothing, so an empty string is
                // never written to the cache file.
                string saveStr = JsonUtils.SafeSerialize(config);
                if (string.IsNullOrEmpty(saveStr))
                {
                    saveStr = "{}";
                }

                try
                {
                    // Write errors are logged and swallowed; the caller is not told that the save
                    // failed.
                    FileUtils.Write(saveStr, _cacheFilePath);
                }
                catch (Exception e)
                {
                    _logger.LogError($"Save CommandOption Fail, FilePath: {_cacheFilePath}, ErrorCode: {e.HResult}, ErrorMessage: {e.Message}");
                }
            }

            public KRExtendCommandConfig LoadExtendCommandConfig()
            {
                // Starts as "{}" so that a missing or unreadable cache file is parsed as an empty
                // object instead.
                string json = "{}";
                try
                {
                    json = File.ReadAllText(_cacheFilePath);
                }
                catch (Exception e)
                {
                    _logger.LogError($"Read CacheFile Fail, FilePath: {_cacheFilePath}, ErrorCode: {e.HResult}, ErrorMessage: {e.Message}");
                }
                // A null result is replaced by a fresh config, so cacheState itself is never null
                // below.
                KRExtendCommandConfig? cacheState = JsonUtils.SafeDeserialize<KRExtendCommandConfig>(json) ?? new KRExtendCommandConfig();


                json = "{}";
                try
                {
                    json = File.ReadAllText(_preferencesFilePath);
                }
                catch (Exception e)
                {
                    _logger.LogError($"Read PreferencesFile Fail, FilePath: {_preferencesFilePath}, ErrorCode: {e.HResult}, ErrorMessage: {e.Message}");
                }
                Dictionary<string, int>? eCmdPreferences = JsonUtils.SafeDeserialize<Dictionary<string, int>>(json) ?? new Dictionary<string, int>();


                // A saved preference for a command's Id replaces the game's default, and commands
                // without one keep the cached value. Example: the cache has id a with default 1
                // and preferences hold {"a":0}, so a's Enable becomes 0.
                foreach (KRExtendCommand cmd in cacheState.CommandList)
                {
                    if (eCmdPreferences.ContainsKey(cmd.Id))
                    {
                        cmd.Enable = eCmdPreferences[cmd.Id];
                    }
                }

                return cacheState;
            }

            /**
            * 修改用户是否启用某个额外命令的偏好
            */
            public void AlterExtendCommand(string extendCommandId, bool enable)
            {
                // Read-modify-write of the whole preferences map, so entries for other ids survive
                // the update.
                string json = "{}";
                try
                {
                    json = File.ReadAllText(_preferencesFilePath);
                }
                catch (Exception e)
                {
                    _logger.LogError($"Read PreferencesFile Fail, FilePath: {_preferencesFilePath}, ErrorCode: {e.HResult}, ErrorMessage: {e.Message}");
                }
                Dictionary<string, int>? eCmdPreferences = JsonUtils.SafeDeserialize<Dictionary<string, int>>(json) ?? new Dictionary<string, int>();


                // Stored as 1 or 0, the same int form Enable uses; repeated calls for one id
                // overwrite the earlier entry.
                eCmdPreferences[extendCommandId] = enable ? 1 : 0;

                string saveStr = JsonUtils.SafeSerialize(eCmdPreferences);
                if (string.IsNullOrEmpty(saveStr))
                {
                    saveStr = "{}";
                }

                try
                {
                    File.WriteAllText(_preferencesFilePath, saveStr);
                }
                catch (Exception e)
                {
                    _logger.LogError($"Write PreferencesFile Fail, FilePath: {_preferencesFilePath}, ErrorCode: {e.HResult}, ErrorMessage: {e.Message}");
                }
            }

            /// <summary>
            /// Reloads both files on each call instead of keeping any state between calls.
            /// </summary>
            public List<string> ExtractAvailableExtendCommandSet()
            {
                List<string> availableCmdSet = new List<string>();

                KRExtendCommandConfig cacheState = LoadExtendCommandConfig();
                // The master switch gates every command: when it is 0 the result is empty whatever
                // each Enable says.
                if (cacheState.CommandSwitch != 0)
                {
                    foreach (var cmd in cacheState.CommandList)
                    {
                        // Enable already includes the merged user preference. Example: switch 1
                        // with commands x (Enable 1) and y (Enable 0) yields only x's Cmd.
                        if (cmd.Enable != 0)
                        {
                            availableCmdSet.Add(cmd.Cmd);
                        }
                    }
                }

                return availableCmdSet;
            }
        }
    }
}
