/*
 * Turns the server RHI configuration and a locally cached choice into UI rows and a launch command
 * option. Nothing applies unless RHIOptionSwitch is 1. GetDisplayInfo lists options with IsShow 1
 * and enables the row matching a cached CmdOption whose Set is 1. GetRHICommand returns the cached
 * option when the server still lists it, else the first option with IsShow 0, else an empty
 * string. SaveInfo writes a fresh cache through KRRHISetting.Save.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using KRResources;

namespace MineVan.KRGameProcess
{
    /// <summary>
    /// 单个RHI设置项
    /// </summary>
    public class KRRhiSettingInfo
    {
        /// <summary>
        /// 是否默认启用
        /// </summary>
        [JsonPropertyName("enable")]
        public bool Enable { get; set; }
        /// <summary>
        /// 底层描述
        /// </summary>
        [JsonPropertyName("cmdOption")]
        public string CmdOption { get; set; } = "";

        /// <summary>
        /// UI层显示信息
        /// </summary>
        [JsonPropertyName("text")]
        public Dictionary<string,string> TextMap { get; set; } = new Dictionary<string,string>();
    }

    /// <summary>
    /// RHI设置辅助类
    /// </summary>
    public class KRGameRhiSettingHelper
    {
        /// <summary>
        /// 获取设置项显示信息
        /// </summary>
        public static List<KRRhiSettingInfo> GetDisplayInfo(KRRHIConfig rhiServerConfig, KRRHISetting? rhiLocalCache) {
            // Empty when the config is null, the switch is not 1, or the option list is null or
            // empty.
            List<KRRhiSettingInfo> ret = new List<KRRhiSettingInfo>();
            if (rhiServerConfig != null && rhiServerConfig.RHIOptionSwitch == 1)
            {
                List<KRRHIOption> rhiServerConfigList = rhiServerConfig.RHIOptionList;
                if (rhiServerConfigList != null && rhiServerConfigList.Count > 0) {
					for (int i = 0; i < rhiServerConfigList.Count; i++) {
						KRRHIOption info = rhiServerConfigList[i];

						// Options with IsShow 0 are not shown here but serve as the fallback in
						// GetRHICommand.
						if (info.IsShow == 1) {
							// TextMap is assigned by reference, so the row shares the config's
							// dictionary instance.
							KRRhiSettingInfo setting = new KRRhiSettingInfo {
								TextMap = info.TextMap,
								CmdOption =info.CmdOption,
							};
							// Enable stays false unless the cached option matches. A matching
							// cache with Set 0 also gives false, so at most the cached option's
							// rows are enabled.
							if (rhiLocalCache != null && rhiLocalCache.CmdOption == setting.CmdOption) {
								setting.Enable = rhiLocalCache.Set == 1;
							}
							ret.Add(setting);
                       }
					}
				}
			}
            return ret;
        }

        /// <summary>
        /// 获取底层RHI启动参数
        /// </summary>
        public static string GetRHICommand(KRRHIConfig rhiServerConfig, KRRHISetting? rhiLocalCache) {
            string cmdOption = "";
			// With the switch off, the cache is ignored and the result is an empty string.
			if (rhiServerConfig == null || rhiServerConfig.RHIOptionSwitch != 1)
            {
                return cmdOption;
            }
            // The cached choice wins only if Set is 1 and the server lists that exact CmdOption,
            // whether shown or not. Example: a cache of "X" with Set 1 and a server entry "X"
            // returns "X".
            if (rhiLocalCache != null && rhiLocalCache.Set == 1 && !string.IsNullOrEmpty(rhiLocalCache.CmdOption)) {
                foreach(KRRHIOption item in rhiServerConfig.RHIOptionList) {
                    if (item.CmdOption == rhiLocalCache.CmdOption) {
                        return rhiLocalCache.CmdOption;
                    }
                }
            }
				
			// Fallback: the first option with IsShow 0 in list order, used when no valid cached
			// choice exists.
			List<KRRHIOption> rhiServerConfigList = rhiServerConfig.RHIOptionList;
			if (rhiServerConfigList != null && rhiServerConfigList.Count > 0) {
				for (int i = 0; i < rhiServerConfigList.Count; i++) {
					KRRHIOption info = rhiServerConfigList[i];
					if (info.IsShow == 0) {
                        return info.CmdOption;
					}
				}
			}
            // Empty when no hidden option exists and the cache did not apply.
            return cmdOption;
        }

        /// <summary>
        /// 保存底层RHI设置
        /// </summary>
        public static void SaveInfo(string cmdOption, int value, string cachePath) {
            // Builds a new cache object, so only these two values are saved and they replace the
            // earlier choice.
            var cache = new KRRHISetting();
            cache.Set = value;
            cache.CmdOption = cmdOption;
            KRRHISetting.Save(cache, cachePath);
        }
    }
}
