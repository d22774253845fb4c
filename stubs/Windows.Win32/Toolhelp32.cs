// Stands in for the Toolhelp32 process-snapshot interop that the CsWin32 source generator
// (Microsoft.Windows.CsWin32) would generate from the Windows SDK metadata for the launcher's
// KRProcessScan: PInvoke.CreateToolhelp32Snapshot_SafeHandle, Process32FirstW, Process32NextW,
// PROCESSENTRY32W and CREATE_TOOLHELP_SNAPSHOT_FLAGS. Real P/Invoke declarations into KERNEL32.dll
// (Windows only), in the SafeHandle and ref forms the caller uses.
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Windows.Win32.Foundation;
using Windows.Win32.System.Diagnostics.ToolHelp;

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        [DllImport("KERNEL32.dll", EntryPoint = "CreateToolhelp32Snapshot", ExactSpelling = true, SetLastError = true)]
        internal static extern SafeFileHandle CreateToolhelp32Snapshot_SafeHandle(CREATE_TOOLHELP_SNAPSHOT_FLAGS dwFlags, uint th32ProcessID);

        [DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern BOOL Process32FirstW(SafeHandle hSnapshot, ref PROCESSENTRY32W lppe);

        [DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern BOOL Process32NextW(SafeHandle hSnapshot, ref PROCESSENTRY32W lppe);
    }
}

namespace Windows.Win32.System.Diagnostics.ToolHelp
{
    [Flags]
    internal enum CREATE_TOOLHELP_SNAPSHOT_FLAGS : uint
    {
        TH32CS_SNAPPROCESS = 0x00000002,
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct PROCESSENTRY32W
    {
        internal uint dwSize;
        internal uint cntUsage;
        internal uint th32ProcessID;
        internal nuint th32DefaultHeapID;
        internal uint th32ModuleID;
        internal uint cntThreads;
        internal uint th32ParentProcessID;
        internal int pcPriClassBase;
        internal uint dwFlags;
        internal __char_260 szExeFile;
    }

    /// <summary>
    /// The fixed WCHAR[260] buffer; ToString gives the text up to the first NUL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal unsafe struct __char_260
    {
        internal fixed char Value[260];

        public override string ToString()
        {
            fixed (char* p = Value)
            {
                return new string(p, 0, new ReadOnlySpan<char>(p, 260).IndexOf('\0') is var n and >= 0 ? n : 260);
            }
        }
    }
}
