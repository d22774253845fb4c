/*
 * Checks for d3d11.dll and d3d12.dll in the Windows system directory through two KRKeyFileChecker
 * instances and combines their answers. Detect must run first, because Exist, ProgramName and
 * ProgramVersion only report what each checker's Check stored. A checker that could not be created
 * stays null and counts as missing, so queries then give false, 0 or an empty string.
 */
using KRLogModule;


namespace MineVan
{
    namespace KREnvironmentDetect
    {
        public class KRDirectX11EnvironmentDetect
        {
            public KRDirectX11EnvironmentDetect()
            {
                try
                {
                    string systemDir = System.Environment.SystemDirectory;

                    _d3d11KeyFileChecker = new KRKeyFileChecker(systemDir, "d3d11.dll");
                    _d3d12KeyFileChecker = new KRKeyFileChecker(systemDir, "d3d12.dll");
                }
                catch (Exception ex)
                {
                    _logger.LogError("Failed to get SystemDirectory", null, null, ex);
                }
            }

            public bool Detect()
            {
                // Short-circuits: when the d3d11 check fails, the d3d12 checker is never run and
                // keeps its default state.
                return (_d3d11KeyFileChecker?.Check() ?? false) && (_d3d12KeyFileChecker?.Check() ?? false);
            }

            public bool Exist()
            {
                return (_d3d11KeyFileChecker?.Exist() ?? false) && (_d3d12KeyFileChecker?.Exist() ?? false);
            }

            public int ErrorCode()
            {
                // The d3d11 checker's code is returned whenever that checker exists, even when it
                // is 0; the d3d12 one is read only when the first is null.
                return _d3d11KeyFileChecker?.ErrorCode() ?? _d3d12KeyFileChecker?.ErrorCode() ?? 0;
            }

            public string ErrorMsg()
            {
                return _d3d11KeyFileChecker?.ErrorMsg() ?? _d3d12KeyFileChecker?.ErrorMsg() ?? string.Empty;
            }

            public string ProgramName()
            {
                // Name stays null until a Check finds the file, so a missing d3d11.dll makes this
                // fall back to the d3d12 description.
                return _d3d11KeyFileChecker?.Name() ?? _d3d12KeyFileChecker?.Name() ?? string.Empty;
            }

            public string ProgramVersion()
            {
                return _d3d11KeyFileChecker?.Version() ?? _d3d12KeyFileChecker?.Version() ?? string.Empty;
            }


            private KRKeyFileChecker? _d3d11KeyFileChecker;
            private KRKeyFileChecker? _d3d12KeyFileChecker;
            private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRDirectX11EnvironmentDetect>();
        }
    }
}
