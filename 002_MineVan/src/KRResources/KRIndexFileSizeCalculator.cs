/*
 * Estimates disk needs for an index: the bytes to download from its resource list, and the extra
 * space used while groups are applied or zips are unpacked. The unpack peak is the larger of the
 * group-apply peak and the zip size passed in.
 */
using System;

namespace KRResources
{
    /// <summary>
    /// KRIndexFile 体积计算(下载体积 / 解压峰值)
    /// </summary>
    public static class KRIndexFileSizeCalculator
    {
        public static long CalcDownloadSize(KRIndexFile? indexFile)
        {
            // A null index or null Resource gives 0.
            if (indexFile?.Resource == null) return 0;
            long size = 0;
            foreach (var f in indexFile.Resource)
            {
                size += f.Size;
            }
            return size;
        }

        /// <summary>
        /// 解压/应用过程中的额外占用空间峰值
        /// </summary>
        public static long CalcUnCompressPeekSize(KRIndexFile? indexFile, string gameDirPath, long zipUnCompressSize = 0)
        {
            // 峰值 = max(group 应用峰值, zip 解压大小)
            return Math.Max(CalcGroupApplyPeekSize(indexFile, gameDirPath),
                            zipUnCompressSize);
        }

        /// <summary>
        /// 所有 zip 单位条目大小之和
        /// </summary>
        public static long CalcZipUnCompressSize(KRIndexFile? indexFile)
        {
            var infos = indexFile?.ZipInfos;
            if (infos == null || infos.Count == 0) return 0;
            long sum = 0;
            // The size of each unit comes from its GetEntriesSize.
            foreach (var m in infos) sum += m.GetEntriesSize();
            return sum;
        }

        /// <summary>
        /// 按 group 逐项累加、扣除得出峰值:
        ///   运行总和 = 运行总和 - 上一 group srcFiles 中 GameDir 已存在项的 size 之和 + 当前 group dstFiles 的 size 之和
        ///   峰值 = max(峰值, 运行总和)
        /// </summary>
        public static long CalcGroupApplyPeekSize(KRIndexFile? indexFile, string gameDirPath)
        {
            var groups = indexFile?.GroupInfos;
            if (groups == null || groups.Count == 0) return 0;
            long running = 0;
            long peak = 0;
            long prevGone = 0;
            foreach (var g in groups)
            {
                long addBytes = 0;
                foreach (var f in g.DstFiles) addBytes += f.Size;

                long srcBytesInGameDir = 0;
                foreach (var srcFile in g.SrcFiles)
                {
                    if (string.IsNullOrEmpty(srcFile.Path)) continue;
                    try
                    {
                        // A source file adds its indexed Size only if it exists under gameDirPath;
                        // errors during the check are ignored and count as absent.
                        if (System.IO.File.Exists(KRSharedUtils.PathUtils.Combine(gameDirPath, srcFile.Path)))
                            srcBytesInGameDir += srcFile.Size;
                    }
                    catch (Exception)
                    { }
                }

                // A group's source bytes are released only when the next group is processed, so
                // they still count toward that group's own peak. Example: group 1 adds 100 with 40
                // source bytes present, so running is 100. Group 2 adds 50, so running is
                // 100-40+50=110 and the peak is 110.
                running -= prevGone;
                running += addBytes;
                if (running > peak) peak = running;
                prevGone = srcBytesInGameDir;
            }
            return peak;
        }
    }
}
