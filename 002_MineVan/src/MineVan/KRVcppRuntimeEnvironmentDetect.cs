/*
 * Checks for msvcp140.dll and vcruntime140.dll in the Windows system directory through two
 * KRKeyFileChecker instances and combines their answers. Detect runs the checks and must come
 * first, since Exist, ProgramName and ProgramVersion only report what each Check stored. A checker
 * that could not be created stays null and counts as failed or missing, so queries then give
 * false, 0 or an empty string.
 */
using KRLogModule;


namespace MineVan
{
    namespace KREnvironmentDetect
    {
        public class KRVcppRuntimeEnvironmentDetect
        {
            public KRVcppRuntimeEnvironmentDetect()
            {
                try
                {
                    string systemDir = Environment.SystemDirectory;


                    _msvcp140KeyFileChecker = new KRKeyFileChecker(systemDir, "msvcp140.dll");
                    _vcruntime140KeyFileChecker = new KRKeyFileChecker(systemDir, "vcruntime140.dll");
                }
                catch (Exception ex)
                {
                    _logger.LogError("Failed to get SystemDirectory", null, null, ex);
                }
            }

            public bool Detect()
            {
                // Short-circuits: when the msvcp140 check fails, vcruntime140 is never checked and
                // keeps its default state.
                return (_msvcp140KeyFileChecker?.Check() ?? false) && (_vcruntime140KeyFileChecker?.Check() ?? false);
            }

            public bool Exist()
            {
                // True only when both files were found by earlier Check calls, and false before
                // Detect runs.
                return (_msvcp140KeyFileChecker?.Exist() ?? false) && (_vcruntime140KeyFileChecker?.Exist() ?? false);
            }

            public int ErrorCode()
            {
                // The first checker's code is returned whenever it exists, even when it is 0; the
                // second is read only if the first is null.
                return _msvcp140KeyFileChecker?.ErrorCode() ?? _vcruntime140KeyFileChecker?.ErrorCode() ?? 0;
            }

            public string ErrorMsg()
            {
                return _msvcp140KeyFileChecker?.ErrorMsg() ?? _vcruntime140KeyFileChecker?.ErrorMsg() ?? string.Empty;
            }

            public string ProgramName()
            {
                // Name stays null until a Check finds the file, so this falls back to
                // vcruntime140's description when msvcp140 was not found.
                return _msvcp140KeyFileChecker?.Name() ?? _vcruntime140KeyFileChecker?.Name() ?? string.Empty;
            }

            public string ProgramVersion()
            {
                return _msvcp140KeyFileChecker?.Version() ?? _vcruntime140KeyFileChecker?.Version() ?? string.Empty;
            }

            private KRKeyFileChecker? _msvcp140KeyFileChecker;
            private KRKeyFileChecker? _vcruntime140KeyFileChecker;
            private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRVcppRuntimeEnvironmentDetect>();
        }
    }
}
