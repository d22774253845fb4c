/*
 * Extracts a zip archive into a target folder, one entry at a time, reporting progress as entries
 * completed out of the total entry count. Before each entry it blocks while the pause event is
 * unset, then checks cancellation, so cancellation is seen only between entries and only once
 * unpaused. Each entry's resolved path must lie under the target folder, otherwise extraction
 * stops with DECOMPRESS_FILE_ERROR. Entries already written before a stop stay on disk. For 3
 * entries the callback receives (3,0), (3,1), (3,2), (3,3).
 */
using System.IO.Compression;

namespace MineVanUpdater.KRCommon;

internal class KRFileDecompressor
{
    public delegate void ProgressChangedCallback(long total, long current);

    public ProgressChangedCallback? ProgressChanged { get; set; }

    public KRResult Start(string archiveFile,
                          string unzipPath,
                          CancellationTokenSource? cancellationTokenSource,
                          ManualResetEvent? pauseEvent)
    {
        if (!Directory.Exists(unzipPath))
        {
            Directory.CreateDirectory(unzipPath);
        }

        // The trailing separator matters: without it a base of C:\out would also match
        // C:\output\x.
        string basePath = Path.GetFullPath(unzipPath);
        if (!Path.EndsInDirectorySeparator(basePath))
            basePath += Path.DirectorySeparatorChar;

        using ZipArchive zipArchive = ZipFile.OpenRead(archiveFile);

        int total = zipArchive.Entries.Count;
        OnProgressChanged(total, 0);

        for (int i = 0; i < total; ++i)
        {
            if (pauseEvent is not null) pauseEvent.WaitOne();

            if (cancellationTokenSource is not null && cancellationTokenSource.IsCancellationRequested)
                return new KRResult
                {
                    Error = KRError.OPERATION_CANCELED
                };
            ZipArchiveEntry entry = zipArchive.Entries[i];
            string entryPath = Path.GetFullPath(Path.Combine(unzipPath, entry.FullName));

            // The comparison ignores case, matching how Windows paths compare.
            if (!entryPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                return new KRResult
                {
                    Error = KRError.DECOMPRESS_FILE_ERROR,
                    Message = $"Entry [{entry.FullName}] is outside the target directory"
                };

            // A resolved path ending in a separator is a directory entry; it only creates the
            // folder.
            if (Path.EndsInDirectorySeparator(entryPath))
                Directory.CreateDirectory(entryPath);
            else
            {
                // Creates parent folders first, since archives may list files without their folder
                // entries; existing files are overwritten.
                Directory.CreateDirectory(Path.GetDirectoryName(entryPath)!);
                entry.ExtractToFile(entryPath, true);
            }


            OnProgressChanged(total, i + 1);
        }

        return new KRResult();
    }

    private void OnProgressChanged(long total, long current)
    {
        ProgressChanged?.Invoke(total, current);
    }
}
