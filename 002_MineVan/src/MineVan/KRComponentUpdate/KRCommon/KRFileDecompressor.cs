/*
 * Extracts every entry of a zip archive into a target directory, one entry at a time. Progress
 * goes through an optional callback: once with zero before the first entry, and again after each
 * entry. Between entries, the loop blocks on an optional pause event and then checks an optional
 * cancellation source; on cancellation it returns an OPERATION_CANCELED result instead of
 * throwing. Each entry's resolved path must stay under the extraction root, or an IOException is
 * thrown.
 */
using System;
using System.IO;
using System.Threading;
using System.IO.Compression;

namespace MineVan.KRComponentUpdate.KRCommon
{
    internal class KRFileDecompressor
    {
        /// <summary>
        /// Total is the archive's entry count and current is the number of entries finished so far,
        /// so the last report has current equal to total.
        /// </summary>
        public delegate void ProgressChangedCallback(long total, long current);

        public ProgressChangedCallback? ProgressChanged { get; set; }

        public KRResult Start(string archiveFile, string unzipPath, CancellationTokenSource? cancellationTokenSource, ManualResetEvent? pauseEvent)
        {
            if (!Directory.Exists(unzipPath))
            {
                Directory.CreateDirectory(unzipPath);
            }

            // The root is made absolute and ends in exactly one separator, so the prefix test
            // below also rejects sibling directories that share a name prefix: with root C:\out, a
            // resolved C:\output\a.txt does not start with C:\out\ and is refused.
            string baseDirPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(unzipPath)) + Path.DirectorySeparatorChar;

            using (ZipArchive archive = ZipFile.OpenRead(archiveFile))
            {
                int total = archive.Entries.Count;
                // Reporting zero before the loop lets a listener learn the total even for an empty
                // archive, where the loop body never runs.
                OnProgressChanged(total, 0);

                for (int i = 0; i < total; i++)
                {
                    if (pauseEvent != null)
                    {
                        // WaitOne blocks while the event is reset, so a pause takes effect only
                        // between entries and never in the middle of one extraction.
                        pauseEvent.WaitOne();
                    }

                    // Cancellation is tested after the pause wait, so a cancel issued while paused
                    // is seen only once the event is set again.
                    if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
                    {
                        return new KRResult
                        {
                            Error = KRError.OPERATION_CANCELED,
                        };
                    }

                    var entry = archive.Entries[i];
                    // GetFullPath collapses ".." segments in the entry name, so a name like
                    // ../x.txt resolves outside the root and fails the check below.
                    string path = Path.GetFullPath(Path.Combine(unzipPath, entry.FullName));
                    if (!path.StartsWith(baseDirPath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException($"Archive entry is outside the extraction directory: {entry.FullName}");
                    }
                    // Directory entries are recognised by a trailing separator.
                    if (Path.EndsInDirectorySeparator(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    else
                    {
                        // Parent folders are created here because an archive need not contain
                        // separate directory entries for them.
                        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                        // The true flag overwrites a file that already exists at the target path.
                        entry.ExtractToFile(path, true);
                    }
                    OnProgressChanged(total, i + 1);
                }
            }

            // Reached only after the whole loop; extraction errors propagate as exceptions rather
            // than as a result.
            return new KRResult();
        }

        private void OnProgressChanged(long total, long current)
        {
            ProgressChanged?.Invoke(total, current);
        }
    }
}
