/*
 * Decides whether a game executable is running by walking a Win32 Toolhelp snapshot of all
 * processes. A process whose executable name matches the file name of the given path counts when
 * its id equals the expected pid, or when its main module's full path equals the given path. A
 * match sets contained and reports that process's parent id through ppid. The return value says
 * whether the scan completed, not whether the game was found. Logging goes through a static logger
 * that stays a null logger until SetLogger is called.
 */
using KRSharedUtils;
using KRLogModule;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Diagnostics.ToolHelp;


namespace MineVan
{
    namespace KRGameProcess
    {
        public static class KRProcessScan
        {
            /// <summary>
            /// Replaces the shared logger for all later scans; because the field is static, the
            /// last call wins.
            /// </summary>
            public static void SetLogger(KRLogger logger)
            {
                s_logger = logger;
            }

            /// <summary>
            /// Returns false only when the snapshot or its walk fails or throws, and the out values
            /// are set first so every return path leaves them defined.
            /// </summary>
            public static bool CheckGameAliveWithWin32(string exeFilePath, uint pid, out bool contained, out uint ppid)
            {
                contained = false;
                ppid = 0;

                SafeFileHandle? hProcessSnap = null;
                try
                {
                    hProcessSnap = PInvoke.CreateToolhelp32Snapshot_SafeHandle(CREATE_TOOLHELP_SNAPSHOT_FLAGS.TH32CS_SNAPPROCESS, 0);
                    if (hProcessSnap.IsInvalid)
                    {
                        s_logger.LogWarning("CreateToolhelp32Snapshot (of processes) failed: {win32ErrorCode} ({win32ErrorMsg}) ",  new object[] { Marshal.GetLastWin32Error(), Marshal.GetLastPInvokeErrorMessage()});
                        return false;
                    }

                    // dwSize must hold the struct size before Process32FirstW is called, or the
                    // Win32 call fails.
                    PROCESSENTRY32W pe32 = new() { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>()};

                    // Retrieve information about the first process,  
                    // and exit if unsuccessful 
                    if (!PInvoke.Process32FirstW(hProcessSnap, ref pe32))
                    {
                        s_logger.LogWarning("Process32First failed: {win32ErrorCode} ({win32ErrorMsg}) ", new object[] { Marshal.GetLastWin32Error(), Marshal.GetLastPInvokeErrorMessage() });
                        hProcessSnap.Close();
                        return false;
                    }

                    // The comparison starts on the bare file name because szExeFile holds only the
                    // executable name; for example, C:\Games\a.exe compares as a.exe.
                    string exeFileName = Path.GetFileName(exeFilePath);

                    // Now walk the snapshot of processes  
                    do
                    {
                        string exeFileNameOther = pe32.szExeFile.ToString();
                        if (string.Equals(exeFileName, exeFileNameOther, StringComparison.OrdinalIgnoreCase))
                        {
                            // A pid match is accepted without opening the process.
                            if (pid == pe32.th32ProcessID)
                            {
                                contained = true;
                                // If several processes match, the last one seen in the walk sets
                                // ppid.
                                ppid = pe32.th32ParentProcessID;
                            }
                            else
                            {
                                try
                                {
                                    // A same name with another pid is accepted only when the main
                                    // module's full path matches, so a same-named exe in another
                                    // folder does not count. Reading MainModule can throw for a
                                    // process this one cannot open; that is caught per process, so
                                    // the walk goes on.
                                    if (string.Equals(Process.GetProcessById((int)pe32.th32ProcessID).MainModule?.FileName, exeFilePath, StringComparison.OrdinalIgnoreCase))
                                    {
                                        contained = true;
                                        ppid = pe32.th32ParentProcessID;
                                        // Inside do-while, continue jumps to the Process32NextW
                                        // condition and skips the mismatch warning below.
                                        continue;
                                    }
                                }
                                catch (Exception)
                                {
                                    s_logger.LogError("Unable to access process information for ProcessName {procName} and ProcessID {otherPid}", new object[] { exeFileNameOther, pe32.th32ProcessID });
                                }

                                s_logger.LogWarning("find same name({procName}), but the pid is not same, {pid} != {otherPid}",
                                    new object[] { exeFileNameOther, pid, pe32.th32ProcessID });
                            }
                        }
                    } while (PInvoke.Process32NextW(hProcessSnap, ref pe32));


                    hProcessSnap.Close();
                    return true;
                }
                catch (Exception ex)
                {
                    s_logger.LogError("CheckGameAliveWithWin32 throw exception", default, null, ex);
                }
                finally
                {
                    hProcessSnap?.Close();
                }

                // Reached only after an exception has been caught and logged.
                return false;
            }
            

            private static KRLogger s_logger = KRNullLogger.Instance;
        }
    }
}
