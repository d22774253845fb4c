/*
 * Persists launcher UI state in one file under LauncherGameCacheDirPath. Save serializes to JSON,
 * turns it into UTF-8 bytes, XORs every byte with XOR_KEY and writes the Base64 text. Load
 * reverses the same steps in the opposite order. The two methods are exact inverses, so changing
 * the file name, key or encoding on one side breaks reading files written by the other. Load is
 * static and creates the instance, while Save writes whatever the current instance holds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Serialization;
using KRLogModule;
using KRSharedUtils;

namespace MineVan.KRConfig
{
    /**
     * 持久化的平台 UI 状态:
     *   - sidebarGames       侧边栏列出的游戏 identity
     *   - activeGameScope    上次操作的范围(游戏范围时含 "gameIdentity")
     *   - recentGames        游戏快照:gameIdentity → { GameId, BundleName }
     *
     * 独立的 XOR+Base64 单文件存储。
     */
    public class KRPlatformUiState
    {
        private const string FILE_NAME = "platform_ui_state.bin";
        /// <summary>
        /// The same key is used for writing and reading, so existing files only read back correctly
        /// while this value stays unchanged.
        /// </summary>
        private const byte XOR_KEY = 0x63;

        private static readonly KRLogger s_logger = KRLog.Factory.CreateLogger<KRPlatformUiState>();

        /// <summary>
        /// The JSON property names are the keys stored in the file; renaming the C# properties does
        /// not change the file format.
        /// </summary>
        [JsonPropertyName("sidebarGames")]
        public List<SidebarGame> SidebarGames { get; set; } = new();

        [JsonPropertyName("activeGameScope")]
        public Dictionary<string, object> ActiveGameScope { get; set; } = new();

        [JsonPropertyName("recentGames")]
        public Dictionary<string, RecentGame> RecentGames { get; set; } = new();

        public class SidebarGame
        {
            [JsonPropertyName("gameIdentity")]
            public string GameIdentity { get; set; } = "";
        }

        public class RecentGame
        {
            [JsonPropertyName("gameId")]
            public string GameId { get; set; } = "";

            [JsonPropertyName("bundleName")]
            public string BundleName { get; set; } = "";
        }

        /// <summary>
        /// Both Load and Save resolve the same normalized path from the app info, so they always
        /// meet at one file.
        /// </summary>
        private static string GetFilePath()
        {
            return PathUtils.Normalize(
                PathUtils.Combine(MineVanAppInfo.Get().LauncherGameCacheDirPath, FILE_NAME));
        }

        /// <summary> 读文件失败返回 null(视同"无缓存"),绝不抛出 </summary>
        public static KRPlatformUiState Load()
        {
            // A missing file, empty text, a null XOR result or any exception all give null. For
            // example, malformed Base64 throws FormatException, which is caught and logged.
            try
            {
                string filePath = GetFilePath();
                if (!System.IO.File.Exists(filePath))
                {
                    return null;
                }
                string b64 = System.IO.File.ReadAllText(filePath);
                if (string.IsNullOrEmpty(b64))
                {
                    return null;
                }
                byte[] decrypted = KRByteUtils.Xor(Convert.FromBase64String(b64), XOR_KEY);
                if (decrypted == null)
                {
                    return null;
                }
                string json = Encoding.UTF8.GetString(decrypted);
                return JsonUtils.SafeDeserialize<KRPlatformUiState>(json);
            }
            catch (Exception e)
            {
                s_logger.LogError("KRPlatformUiState.Load exception " + e);
                return null;
            }
        }

        /// <summary> 覆盖写;返回是否成功 </summary>
        public bool Save()
        {
            // Creates the parent directory first, since WriteAllText does not. Any exception, such
            // as an I/O error, is logged and turned into false.
            try
            {
                string filePath = GetFilePath();
                string dir = System.IO.Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                {
                    System.IO.Directory.CreateDirectory(dir);
                }
                string json = JsonUtils.SafeSerialize(this);
                byte[] encrypted = KRByteUtils.Xor(Encoding.UTF8.GetBytes(json), XOR_KEY);
                if (encrypted == null)
                {
                    return false;
                }
                string b64 = Convert.ToBase64String(encrypted);
                // Replaces the whole file with the new Base64 text.
                System.IO.File.WriteAllText(filePath, b64);
                return true;
            }
            catch (Exception e)
            {
                s_logger.LogError("KRPlatformUiState.Save exception " + e);
                return false;
            }
        }
    }
}
