/*
 * Verifies files under a root directory against a JSON check list whose top-level object maps
 * relative paths to objects holding size and md5 entries. RunImpl reads and parses the list, then
 * walks the entries in order and stops at the first missing file, size mismatch or MD5 mismatch,
 * returning a KRResult that describes the failure. Between the size check and the hash, each entry
 * waits on the base class's pause gate and checks the cancellation token. A progress event is
 * raised after each entry passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MineVan.KRComponentUpdate.KRCommon;
using MineVan.KRComponentUpdate.KREventArgs;
using KRLogModule;

namespace MineVan.KRComponentUpdate.KRTask
{
    class KRFileVerificationTask: KRTaskBase
    {
        private readonly string _rootDir;
        private readonly string _fileCheckList;

        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRFileVerificationTask>();
        
        /// <summary>
        /// rootDir is the base for the relative names in the list; checklist is the path of the
        /// JSON file.
        /// </summary>
        public KRFileVerificationTask(string rootDir, string checklist)
                : base(KRTaskType.VERIFY_FILE_TASK)
        {
            _rootDir = rootDir;
            _fileCheckList = checklist;
        }

        protected override KRResult RunImpl()
        {
            JsonElement jsonElement;
            try
            {
                // Any read or parse failure, such as a missing file or malformed JSON, returns
                // FILE_CHECK_LIST_ERROR carrying the exception's HResult.
                string jsonString = File.ReadAllText(_fileCheckList);
                JsonDocument jsonDocument = JsonDocument.Parse(jsonString);
                jsonElement = jsonDocument.RootElement;
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to read check list file'{_fileCheckList}', result={ex.HResult}, msg: {ex.Message}");
                return new KRResult {
                    Error = KRError.FILE_CHECK_LIST_ERROR,
                    Result = ex.HResult,
                    Message = ex.Message
                };
            }

            try
            {
                // EnumerateObject throws InvalidOperationException when the root is not a JSON
                // object, which the general catch below reports as UNKNOWN.
                JsonElement.ObjectEnumerator enumerator = jsonElement.EnumerateObject();
                long progressCurrent = 0;
                // Counting first fixes the progress total; foreach obtains a fresh enumerator, so
                // counting does not consume the entries.
                long progressTotal = enumerator.LongCount();
                foreach (var item in enumerator)
                {
                    progressCurrent++;
                    // Property names are combined with _rootDir and normalised to a full path
                    // before the existence check.
                    string path = Path.GetFullPath(Path.Combine(_rootDir, item.Name));
                    if (!File.Exists(path))
                    {
                        _logger.LogError($"{path} does not exist");
                        return new KRResult {
                            Error = KRError.CHECK_FILE_MD5_FAILED,
                            Message = "File does not exist"
                        };
                    }

                    FileInfo fileInfo = new FileInfo(path);
                    long sizeOfFile = fileInfo.Length;
                    JsonElement innerElement = item.Value;
                    // The size is read as text and parsed with Convert.ToInt64, so either a JSON
                    // number or a numeric string passes. A non-numeric value throws and ends as
                    // UNKNOWN.
                    string sizeExpected = innerElement.GetProperty("size").ToString();
                    // The cheap size comparison runs before hashing. All three file failures share
                    // CHECK_FILE_MD5_FAILED and are told apart only by Message.
                    if (sizeOfFile != Convert.ToInt64(sizeExpected))
                    {
                        _logger.LogError($"The size[{sizeOfFile}] of {path} is not equal {sizeExpected}");
                        return new KRResult {
                            Error = KRError.CHECK_FILE_MD5_FAILED,
                            Message = "Failed to check the size of file"
                        };
                    }

                    // 暂停校验
                    _pauseEvent.WaitOne();

                    // 取消后停止校验
                    if (_cancellationTokenSource != null && _cancellationTokenSource.IsCancellationRequested)
                    {
                        // Cancellation is noticed once per entry, after any pause ends; Stop also
                        // resumes the gate, so a paused run reaches this check.
                        _logger.LogWarning("User canceled the verification");
                        return new KRResult {
                            Error = KRError.OPERATION_CANCELED
                        };
                    }

                    string md5ofFile = KRComponentUpdate.KRCommon.KRUtils.GetFileMD5(path);
                    string md5Expected = innerElement.GetProperty("md5").ToString();
                    _logger.LogTrace($"{path}, size: {sizeOfFile}, expected size: {sizeExpected}, md5: {md5ofFile}, expected md5: {md5Expected}");
                    // Comparison ignores case, so upper- or lower-case hex in the list both match.
                    if (!md5ofFile.Equals(md5Expected, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogError($"The md5[{md5ofFile}] of {path} is not equal {md5Expected}");
                        return new KRResult {
                            Error = KRError.CHECK_FILE_MD5_FAILED,
                            Message = "Failed to check the md5 of file"
                        };
                    }
                    // Reported only after an entry fully passes; for example, the third of ten
                    // entries reports Current 3 and Total 10.
                    OnTaskProgressChanged(this, new KRProgressChangedEventArgs{ Current = progressCurrent, Total = progressTotal });
                }
            }
            catch (KeyNotFoundException ex)
            {
                // Raised when an entry lacks a size or md5 property, and reported as a check-list
                // fault rather than a file fault.
                _logger.LogError($"Failed to find key, result={ex.HResult}, msg: {ex.Message}");
                return new KRResult {
                    Error = KRError.FILE_CHECK_LIST_ERROR,
                    Result = ex.HResult,
                    Message = ex.Message
                };
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to verify files, result={ex.HResult}, msg: {ex.Message}");
                return new KRResult {
                    Error = KRError.UNKNOWN,
                    Result = ex.HResult,
                    Message = ex.Message
                };
            }

            // Reaching here means every entry passed; the result is returned with no error fields
            // set.
            return new KRResult();
        }
    }
}
