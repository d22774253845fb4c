/*
 * Provides a log-directory cleanup routine and a byte-level ICryptoTransform that can serve as
 * KRLogConfig.CryptoTransform. ClearOutdatedLog first deletes matching files older than the given
 * span, then keeps the newest files whose combined size fits the limit and deletes the rest. Both
 * passes report through Logger, which stays the null logger until a caller assigns one.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;

namespace KRLogModule;

public static class KRLogUtility
{
    public static KRLogger Logger = KRNullLogger.Instance;

    public static void ClearOutdatedLog(string logDir, 
        TimeSpan timeSpan,
        long maximumSize,
        string searchPattern = "*.log")
    {
        // Local-time cutoff, matching File.GetLastWriteTime; with a 7-day span a file last written
        // 8 days ago is deleted.
        var outDateTime = DateTime.Now.Subtract(timeSpan);
        Logger.LogInformation("clear outdated logDir: {logDir}, timeSpan: {timeSpan}, maximumSize: {maximumSize}, outDateTime: {outDateTime}",
            [logDir,
            timeSpan,
            maximumSize,
            outDateTime]);
        if (!System.IO.Directory.Exists(logDir))
        {
            Logger.LogError("clear outdated log with no exists dir: {logDir}", [logDir]);
            return;
        }
        // 获取所有log文件的创建时间, 提前清理超时的日志，并记录所有日志的创建时间， 单个最大值
        try
        {
            var logs = new List<(string log, DateTime lastWrite, long size)>();
            // Subdirectories are searched too, so nested files count toward both the age and size
            // rules.
            foreach (var file in System.IO.Directory.EnumerateFiles(logDir, searchPattern, System.IO.SearchOption.AllDirectories))
            {
                try
                {
                    var lastWriteTime = System.IO.File.GetLastWriteTime(file);
                    var fileSize = new System.IO.FileInfo(file).Length;
                    if (lastWriteTime < outDateTime)
                    {
                        Logger.LogDebug("clear file: {clearLogFile}", [file]);
                        System.IO.File.Delete(file);
                        continue;
                    }
                    logs.Add((file, lastWriteTime, fileSize));
                }
                catch (Exception ex)
                {
                    // A file that fails here is logged and skipped, and is also left out of the
                    // size pass.
                    Logger.LogError("remove outdated log file failed: [{exHResult}] {exMessage}, file: {clearLogFile}", [ex.HResult, ex.Message, file]);
                }
            }
            // 剩余日志个数，总体大小， 清理数量， 总体大小限制
            long size = 0;
            // Oldest first, so the loop can take the newest remaining file from the end.
            logs.Sort((a, b) => a.lastWrite.CompareTo(b.lastWrite));
            while (logs.Count > 0)
            {
                var last = logs[^1];
                logs.RemoveAt(logs.Count - 1);
                size += last.size;
                // Once the running total from newest to oldest exceeds maximumSize, that file and
                // every older one are deleted. Example: limit 25 and newest-to-oldest sizes 10,
                // 10, 10 give totals 10, 20, 30, so only the oldest goes.
                if (size <= maximumSize)
                {
                    continue;
                }
                try
                {
                    Logger.LogDebug("clear file: {clearLogFile}", [last.log]);
                    System.IO.File.Delete(last.log);
                }
                catch (Exception ex)
                {
                    Logger.LogError("remove oversize log file failed: [{exHResult}] {exMessage}, file: {clearLogFile}", [ex.HResult, ex.Message, last.log]);
                }
            }
        }
        catch (Exception ex) when (ex is System.IO.PathTooLongException or SecurityException or UnauthorizedAccessException)
        {
            // Only path-length, security and access errors are caught here; other exceptions, e.g.
            // from enumeration, reach the caller.
            Logger.LogError("remove outdated log exception:", ex: ex);
        }
    }
    
    /// <summary>
    /// 一个简单的加密
    /// </summary>
    public class LogEncryption : ICryptoTransform
    {
        public bool CanReuseTransform => true;
        public bool CanTransformMultipleBlocks => true;
        public int InputBlockSize => 32;
        public int OutputBlockSize => 32;

        public void Dispose()
        {
        }

        /// <summary>
        /// XORs each byte with 9 but copies newline bytes unchanged, e.g. 'A' (0x41) becomes 0x48;
        /// handles any inputCount regardless of the 32-byte block size and returns the count
        /// written.
        /// </summary>
        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            int i = 0;
            for (; i < inputCount; ++i)
            {
                var bt = inputBuffer[inputOffset + i];
                if (bt != '\n')
                {
                    bt ^= 9;
                }
                outputBuffer[outputOffset + i] = bt;
            }
            return i;
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            if (inputCount == 0)
            {
                return [];
            }
            var buffer = new byte[inputCount];
            TransformBlock(inputBuffer, inputOffset, inputCount, buffer, 0);
            return buffer;
        }
    }
}
