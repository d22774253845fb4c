/*
 * Computes MD5 digests as hex strings for text, whole files, byte ranges of a file and streams.
 * The stream, range and progress variants feed fixed-size buffers through TransformBlock and
 * finish with an empty TransformFinalBlock. Progress goes to a CheckFileMd5CallbackDelegate as
 * (bytes done, total length), and those methods end with a call where both equal the length, also
 * on early exit. The string and whole-file methods return lowercase hex, while the stream, range
 * and progress methods return uppercase.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using KRDownloader;

namespace KRSharedUtils;

public partial class MD5Util
{
    /// <summary>
    /// Hashes the UTF-8 bytes of the input and formats each byte as two lowercase hex digits,
    /// giving 32 characters.
    /// </summary>
    public static string GetMd5Hash(string input)
    {
        using (var md5 = MD5.Create())
        {
            var inputBytes = Encoding.UTF8.GetBytes(input);
            var hashBytes = md5.ComputeHash(inputBytes);

            var sb = new StringBuilder();
            for (var i = 0; i < hashBytes.Length; i++) sb.Append(hashBytes[i].ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>
    /// If GetFileMd5 throws, for example on a missing or unreadable file, the exception message is
    /// printed to the console and an empty string is returned instead.
    /// </summary>
    public static string SafeGetFileMd5(string filePath)
    {
        try
        {
            return GetFileMd5(filePath);
        }
        catch (Exception e)
        {
            System.Console.WriteLine(e.Message);
            return "";
        }
    }

    public static string GetFileMd5(string filePath)
    {
        using (var md5 = MD5.Create())
        {
            using (var stream = File.OpenRead(filePath))
            {
                var hash = md5.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }

    /// <summary>
    /// Hashes from the stream's current position in 1 MB blocks. The stream is closed here on every
    /// path, so the caller must not reuse it. Cancellation is checked before each block and returns
    /// an empty string.
    /// </summary>
    public static string GetFileStreamMd5(Stream fileStream, CancellationTokenSource cancellationTokenSource,
        KRPauseTokenSource pauseTokenSource, CheckFileMd5CallbackDelegate? callback = null)
    {
        var fileTotalSize = fileStream.Length;
        long fileCompletedSize = 0;

        using (var md5 = MD5.Create())
        {
            if (md5 == null)
            {
                fileStream.Close();
                callback?.Invoke(fileTotalSize, fileTotalSize);
                return "";
            }

            byte[] buffer = new byte[1024 * 1024]; // 使用较大的缓冲区
            int bytesRead;
            while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    fileStream.Close();
                    callback?.Invoke(fileTotalSize, fileTotalSize);
                    return "";
                }

                // Blocks this thread until the pause token is released, so a paused hash holds its
                // thread instead of returning.
                pauseTokenSource.Token.WaitWhilePausedAsync().Wait();

                // Progress is reported before the block is hashed, so the last report inside the
                // loop already shows the full size.
                fileCompletedSize += bytesRead;

                callback?.Invoke(fileCompletedSize, fileTotalSize);

                md5.TransformBlock(buffer, 0, bytesRead, null, 0);
            }

            fileStream.Close();
            callback?.Invoke(fileTotalSize, fileTotalSize);

            md5.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            var hash = md5.Hash;
            if (hash != null) return BitConverter.ToString(hash).Replace("-", "");

            return "";
        }
    }


    /// <summary>
    /// Hashes bytes from start through end inclusive, so (0, 1023) covers 1024 bytes. An end equal
    /// to or beyond the file length returns an empty string without reading.
    /// </summary>
    public static string GetFileChunkMd5(string filePath, long start, long end)
    {
        using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
        {
            if (fileStream.Length <= end)
            {
                fileStream.Close();
                return "";
            }

            using (var md5 = MD5.Create())
            {
                if (md5 == null)
                {
                    fileStream.Close();
                    return "";
                }

                byte[] buffer = new byte[8192];
                // The loop below caps each read at min(8192, remain). A 10000-byte range is read
                // as 8192 and then 1808 bytes, so nothing past end enters the hash.
                var bytesRead = 0;

                // 定位到分块的起始位置
                fileStream.Seek(start, SeekOrigin.Begin);

                // 计算分块的大小
                var remain = end - start + 1;

                // 循环读取文件内容并更新哈希值
                while (remain > 0 && (bytesRead = fileStream.Read(buffer, 0, (int)Math.Min(buffer.Length, remain))) != 0)
                {
                    md5.TransformBlock(buffer, 0, bytesRead, null, 0);
                    remain -= bytesRead;
                }

                fileStream.Close();
                // 计算最终的哈希值
                md5.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                var hash = md5.Hash;
                if (hash != null) return BitConverter.ToString(hash).Replace("-", "");

                return "";
            }
        }
    }


    /// <summary>
    /// Opens the file itself and hashes it in 1 MB blocks, calling back after each block. There is
    /// no cancellation or pause, so the call runs to completion on the calling thread.
    /// </summary>
    public static string CheckFileMd5WithProgress(string filePath, CheckFileMd5CallbackDelegate callback)
    {
        using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
        {
            var fileTotalSize = fileStream.Length;
            long fileCompletedSize = 0;


            using (var md5 = MD5.Create())
            {
                if (md5 == null)
                {
                    fileStream.Close();
                    callback(fileTotalSize, fileTotalSize);
                    return "";
                }

                byte[] buffer = new byte[1024 * 1024]; // 使用较大的缓冲区
                int bytesRead;
                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    fileCompletedSize += bytesRead;
                    md5.TransformBlock(buffer, 0, bytesRead, null, 0);

                    callback(fileCompletedSize, fileTotalSize);
                }

                fileStream.Close();
                callback(fileTotalSize, fileTotalSize);

                md5.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                var hash = md5.Hash;
                if (hash != null) return BitConverter.ToString(hash).Replace("-", "");

                return "";
            }
        }
    }

    public delegate void CheckFileMd5ProgressCallback(long completedSize, long totalSize);

    /// <summary>
    /// Receives the bytes processed so far and the stream length.
    /// </summary>
    public delegate void CheckFileMd5CallbackDelegate(long currentSize, long totalSize);
}
