/*
 * Checks one file by full path and records its version resource. Check fills the name, version and
 * exist flag when the file is present, or the error code and message when reading version info
 * throws. The getters only return what earlier Check calls stored. A missing file is not an error:
 * Check returns true and Exist stays false.
 */
using KRSharedUtils;
using System.Runtime.Versioning;
using KRLogModule;
using System.IO;
using System.Diagnostics;

namespace MineVan
{
    namespace KREnvironmentDetect
    {
        public class KRKeyFileChecker
        {
            public KRKeyFileChecker(string fileDir, string fileName)
            {
                // The path is combined and normalized once here, and every Check reuses it.
                _keyFilePath = PathUtils.Normalize(PathUtils.Combine(fileDir, fileName));
            }

            public bool Check()
            {
                try
                {
                    if (File.Exists(_keyFilePath))
                    {
                        FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(_keyFilePath);
                        // FileDescription and FileVersion can be null when the file has no version
                        // resource, so Name and Version may return null.
                        _name = fileVersionInfo.FileDescription;
                        _version = fileVersionInfo.FileVersion;
                        _exist = true;
                    }
                }
                catch (Exception ex)
                {
                    // Logged at information level; the failure is kept in the error fields, and
                    // results from an earlier successful Check are not cleared.
                    _logger.LogInformation("Failed to access FileVersionInfo, keyFilePath:{keyFilePath}", new object[] { _keyFilePath }, null, ex);
                    _errorCode = ex.HResult;
                    _errorMsg = ex.Message;

                    return false;
                }

                return true;
            }

            public int ErrorCode()
            {
                return _errorCode;
            }

            public string ErrorMsg()
            {
                return _errorMsg;
            }

            public bool Exist()
            { 
                return _exist; 
            }

            public string Name()
            {
                return _name;
            }

            public string Version()
            {
                return _version;
            }

            private string _errorMsg = string.Empty;
            private string _keyFilePath;

            /// <summary>
            /// Null until a Check finds the file, which lets the detectors fall back with ??.
            /// </summary>
            private string _name;
            private string _version;

            private bool _exist = false;
            private int _errorCode;
            private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRKeyFileChecker>();
        }
    }
}
