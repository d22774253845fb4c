using System;
using System.Collections.Generic;
using System.Linq;
using MineVan.KRConfig;

namespace MineVan.KRUtils
{
    public class MineVanArgUtils
    {
        /// <summary>
        /// 获取传入启动器的启动参数
        /// </summary>
        /// <param name="excludeInnerArgs">是否排除启动器内部的启动参数</param>
        /// <returns></returns>
        public static List<string> GetLauncherArgs(bool excludeInnerArgs = false)
        {
            // 获取命令行参数(排除程序路径)
            var commandLineArgs = Environment.GetCommandLineArgs()
                .Skip(1)
                .ToList();

            if (!excludeInnerArgs)
            {
                return commandLineArgs;
            }
            var result = new List<string>();
            // The link that opened the launcher, e.g. "<protocolName>.<appId>://open?game=x".
            string deeplinkPrefix = MineVanDeeplinkHelper.BuildProtocolScheme(MineVanConfig.Get()) + ":";
            for (int i = 0; i < commandLineArgs.Count; i++)
            {
                // These flags each take one value; skipping i as well drops that value. For
                // "--updateFrom x -a" the result is ["-a"].
                if (commandLineArgs[i] == "--LauncherRootDir" || commandLineArgs[i] == "--updateFrom" || commandLineArgs[i] == "--game")
                {
                    // A flag given as the last argument simply ends the loop, since there is no
                    // value after it.
                    i++;
                    continue;
                }
                if (commandLineArgs[i].Trim('"').StartsWith(deeplinkPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                result.Add(commandLineArgs[i]);
            }
            return result;
        }
    }
}
