/*
 * Checks a registry subkey under HKEY_LOCAL_MACHINE and reads optional name and version values
 * from it. Check opens the key, stores the values it finds as strings and sets the exist flag. An
 * exception stores its code and message and makes Check return false. The getters report only what
 * earlier Check calls stored, so Check must run first. A missing key is not an error: Check
 * returns true and Exist stays false.
 */
using KRLogModule;
using Microsoft.Win32;
using System.Runtime.Versioning;


namespace MineVan
{
    namespace KREnvironmentDetect
    {
        public class KRKeyRegistryChecker
        {
            /// <summary>
            /// nameKey or versionKey may be null to skip reading that value, since Check tests each
            /// for null.
            /// </summary>
            public KRKeyRegistryChecker(string registryPath, string nameKey, string versionKey)
            {
                _registryPath = registryPath;
                _nameKey = nameKey;
                _versionKey = versionKey;
            }

            public bool Check()
            {
                try
                {
                    // The path is relative to HKEY_LOCAL_MACHINE and the key is opened read-only;
                    // a null result means the subkey does not exist.
                    RegistryKey? registryKey = Registry.LocalMachine.OpenSubKey(_registryPath);
                    if (registryKey is not null)
                    {
                        if (_nameKey is not null)
                        {
                            object registryValue = registryKey.GetValue(_nameKey);
                            // An absent value leaves the stored name untouched, so it stays null
                            // if no Check has found it.
                            if (registryValue is not null)
                            {
                                _name = registryValue.ToString();
                            }
                        }

                        if (_versionKey is not null)
                        {
                            object registryValue = registryKey.GetValue(_versionKey);
                            if (registryValue is not null)
                            {
                                _version = registryValue.ToString();
                            }
                        }

                        // Set once the key exists, even when neither value was found.
                        _exist = true;
                    }
                }
                catch (Exception ex)
                {
                    // Failures here are logged at error level, while the file checker logs them at
                    // information level.
                    _logger.LogError("Failed to access Registry, registryPath:{registryPath}", new object[] { _registryPath }, null, ex);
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

            private string _registryPath;
            private string _nameKey;
            private string _versionKey;

            /// <summary>
            /// Null until a Check reads the matching value.
            /// </summary>
            private string _name;
            private string _version;

            private bool _exist = false;
            private int _errorCode;
            private string _errorMsg = string.Empty;
            private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRKeyRegistryChecker>();
        }
    }
}
