/*
 * Checks files against a JSON checklist whose root object maps each relative path to an object
 * with "size" and "md5" members. For every entry it resolves the path under the root directory,
 * requires the file to exist and compares its length. It then waits out any pause and honours
 * cancellation before hashing the file with KRUtils.GetFileMD5 and comparing the digest. Progress
 * is reported after each file that passes; the first mismatch, cancellation or exception returns a
 * KRResult with the error and skips the remaining entries.
 */
using MineVanUpdater.KRCommon;
using MineVanUpdater.KREventArgs;
using KRLogModule;
using System.Text.Json;

namespace MineVanUpdater.KRTask
{
    internal class KRFileVerificationTask : KRTaskBase
    {
        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRFileVerificationTask>();
        
        
        private readonly string _rootDir;
        private readonly string _fileCheckList;
        public KRFileVerificationTask(string rootDir, string checklist) : base(KRTaskType.VERIFY_FILE_TASK)
        {
            _rootDir = rootDir;
            _fileCheckList = checklist;
        }

        protected override KRResult RunImpl()
        {
            JsonElement checklist;
            try
            {
                // An unreadable file and malformed JSON both end the task with
                // FILE_CHECK_LIST_ERROR before any file is examined.
                var jsonTextString = File.ReadAllText(_fileCheckList);
                checklist = JsonDocument.Parse(jsonTextString).RootElement;
            }
            catch(Exception ex)
            {
                _logger.LogError($"Failed to read check list file'{_fileCheckList}', result={ex.HResult}, msg: {ex.Message}");
                return new KRResult
                {
                    Error = KRError.FILE_CHECK_LIST_ERROR,
                    Result = ex.HResult,
                    Message = ex.Message,
                    
                };
            }

            try
            {
                    // A root that is not a JSON object throws InvalidOperationException here,
                    // which the last catch reports as UNKNOWN.
                    JsonElement.ObjectEnumerator fileList = checklist.EnumerateObject();

                    long currentNum = 0;
                    // Counting walks a separate copy of the enumerator, so the foreach below still
                    // starts from the first property.
                    long totalNum = fileList.LongCount();

                    foreach (var item in fileList)
                    {
                        currentNum++;
                        // Example: root C:\app and name bin/a.dll resolve to C:\app\bin\a.dll;
                        // ".." segments are normalized, and an absolute name replaces the root
                        // entirely.
                        var fullPath = Path.GetFullPath(Path.Combine(_rootDir, item.Name));
                        
                        // A missing file, a wrong size and a wrong digest all return
                        // CHECK_FILE_MD5_FAILED and are told apart only by Message.
                        if (!File.Exists(fullPath))
                        {
                            _logger.LogError($"{fullPath} does not exist");;
                            return new KRResult
                            {
                                Error = KRError.CHECK_FILE_MD5_FAILED,
                                Message = "File does not exist",
                                
                            };
                        }

                        var length = new FileInfo(fullPath).Length;
                        // ToString gives the same text whether size is stored as the number 1024
                        // or the string "1024"; text that is not an integer makes Convert throw
                        // FormatException, reported as UNKNOWN.
                        var size = item.Value.GetProperty("size").ToString();
                        if (length != Convert.ToInt64(size))
                        {
                            _logger.LogError($"The size[{length}] of {fullPath} is not equal {size}");
                            return new KRResult
                            {
                                Error = KRError.CHECK_FILE_MD5_FAILED,
                                Message =  "Failed to check the size of file",
                                
                            };
                        }

                        // Pause and cancel are honoured between the size check and the hash; a
                        // hash that is already running is not interrupted.
                        _pauseEvent.WaitOne();
                        if ((_cancellationTokenSource != null) && (_cancellationTokenSource.IsCancellationRequested))
                        {
                            _logger.LogWarning("User canceled the verification");
                            return new KRResult
                            {
                                Error = KRError.OPERATION_CANCELED,
                                
                            };
                        }
                        var md5String = KRUtils.GetFileMD5(fullPath);
                        var expectedMd5String = item.Value.GetProperty("md5").ToString();
                        _logger.LogTrace($"{fullPath}, size: {length}, expected size: {size}, md5: {md5String}, expected md5: {expectedMd5String}");
                        // The comparison ignores case, so an uppercase expected digest matches
                        // lowercase hex text.
                        if (!md5String.Equals(expectedMd5String, StringComparison.OrdinalIgnoreCase))
                        {
                            _logger.LogError($"The md5[{md5String}] of {fullPath} is not equal {expectedMd5String}");
                            return new KRResult
                            {
                                Error = KRError.CHECK_FILE_MD5_FAILED,
                                Message =  "Failed to check the md5 of file",
                            };
                        }
                        
                        OnTaskProgressChanged(this, new KRProgressChangedEventArgs
                        {
                            Current = currentNum,
                            Total = totalNum,
                        });
                    }
                    
            }
            catch (KeyNotFoundException ex)
            {
                // Reached when an entry lacks a "size" or "md5" member, because GetProperty throws
                // KeyNotFoundException.
                _logger.LogError($"Failed to find key, result={ex.HResult}, msg: {ex.Message}");
                return new KRResult
                {
                    Error = KRError.FILE_CHECK_LIST_ERROR,
                    Result = ex.HResult,
                    Message = ex.Message,
                    
                };
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to verify files, result={ex.HResult}, msg: {ex.Message}");
                return new KRResult
                {
                    Error = KRError.UNKNOWN,
                    Result = ex.HResult,
                    Message = ex.Message,
                    
                };
            }
           
            return new KRResult();
        }
    }
}
