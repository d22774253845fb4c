using System;
using System.IO;
using System.Threading;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

namespace KRSharedUtils
{
    /// <summary>
    /// Unpacks a zip archive (the update's .krzip files) entry by entry, on the caller's thread.
    /// </summary>
    public static class KRZipUtils
    {
        /// <summary>
        /// progressCallback gets (files done, files in total, bytes done, bytes in total) after each
        /// entry; resultCallback gets (success, HResult of the failure, its message) once at the end.
        /// Existing files are overwritten; a cancel ends with a failure result.
        /// </summary>
        public static void DeCompressFileWithProgressCallback(string zipFilePath, string destDirPath,
            Action<long, long, long, long> progressCallback, Action<bool, int, string> resultCallback,
            CancellationToken cancellationToken)
        {
            try
            {
                using var zipFile = new ZipFile(zipFilePath);
                long totalCount = 0;
                long totalSize = 0;
                foreach (ZipEntry entry in zipFile)
                {
                    if (entry.IsFile)
                    {
                        totalCount++;
                        totalSize += entry.Size;
                    }
                }

                long count = 0;
                long size = 0;
                var buffer = new byte[81920];
                foreach (ZipEntry entry in zipFile)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string destPath = PathUtils.Combine(destDirPath, entry.Name);
                    if (!entry.IsFile)
                    {
                        Directory.CreateDirectory(destPath);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                    using (var input = zipFile.GetInputStream(entry))
                    using (var output = File.Create(destPath))
                    {
                        StreamUtils.Copy(input, output, buffer);
                    }
                    count++;
                    size += entry.Size;
                    progressCallback(count, totalCount, size, totalSize);
                }
                resultCallback(true, 0, "");
            }
            catch (Exception ex)
            {
                resultCallback(false, ex.HResult, ex.Message);
            }
        }
    }
}
