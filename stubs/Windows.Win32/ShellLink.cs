// Stands in for the shell-link interop types that the CsWin32 source generator (Microsoft.Windows.CsWin32)
// would generate from the Windows SDK metadata: IShellLinkW, the ShellLink coclass, IPersistFile, STGM,
// PCWSTR, PWSTR, BOOL and WIN32_FIND_DATAW. The WPF assemblies hold internal copies of some of these, so
// each app compiles this file as source. Real [ComImport] declarations; IShellLinkW and IPersistFile list
// their whole vtables in order, slots that no caller uses take plain pointer-sized parameters.
using System;
using System.Runtime.InteropServices;

namespace Windows.Win32.Foundation
{
    internal readonly unsafe struct PCWSTR
    {
        internal readonly char* Value;

        internal PCWSTR(char* value) => Value = value;
    }

    internal readonly unsafe struct PWSTR
    {
        internal readonly char* Value;

        internal PWSTR(char* value) => Value = value;
    }

    internal readonly struct BOOL
    {
        private readonly int _value;

        internal BOOL(bool value) => _value = value ? 1 : 0;

        public static implicit operator BOOL(bool value) => new(value);

        public static implicit operator bool(BOOL value) => value._value != 0;
    }
}

namespace Windows.Win32.Storage.FileSystem
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal unsafe struct WIN32_FIND_DATAW
    {
        internal uint dwFileAttributes;
        internal ulong ftCreationTime;
        internal ulong ftLastAccessTime;
        internal ulong ftLastWriteTime;
        internal uint nFileSizeHigh;
        internal uint nFileSizeLow;
        internal uint dwReserved0;
        internal uint dwReserved1;
        internal fixed char cFileName[260];
        internal fixed char cAlternateFileName[14];
    }
}

namespace Windows.Win32.System.Com
{
    using Windows.Win32.Foundation;

    [Flags]
    internal enum STGM : uint
    {
        STGM_DIRECT = 0x00000000,
    }

    [ComImport]
    [Guid("0000010B-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal unsafe interface IPersistFile
    {
        // IPersist
        void GetClassID(Guid* pClassID);

        [PreserveSig]
        int IsDirty();

        void Load(PCWSTR pszFileName, STGM dwMode);

        void Save(PCWSTR pszFileName, BOOL fRemember);

        void SaveCompleted(PCWSTR pszFileName);

        void GetCurFile(PWSTR* ppszFileName);
    }
}

namespace Windows.Win32.UI.Shell
{
    using Windows.Win32.Foundation;
    using Windows.Win32.Storage.FileSystem;

    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal unsafe interface IShellLinkW
    {
        void GetPath(PWSTR pszFile, int cch, WIN32_FIND_DATAW* pfd, uint fFlags);

        void GetIDList(nint* ppidl);

        void SetIDList(nint pidl);

        void GetDescription(PWSTR pszName, int cch);

        void SetDescription(PCWSTR pszName);

        void GetWorkingDirectory(PWSTR pszDir, int cch);

        void SetWorkingDirectory(PCWSTR pszDir);

        void GetArguments(PWSTR pszArgs, int cch);

        void SetArguments(PCWSTR pszArgs);

        void GetHotkey(ushort* pwHotkey);

        void SetHotkey(ushort wHotkey);

        void GetShowCmd(int* piShowCmd);

        void SetShowCmd(int iShowCmd);

        void GetIconLocation(PWSTR pszIconPath, int cch, int* piIcon);

        void SetIconLocation(PCWSTR pszIconPath, int iIcon);

        void SetRelativePath(PCWSTR pszPathRel, uint dwReserved);

        void Resolve(nint hwnd, uint fFlags);

        void SetPath(PCWSTR pszFile);
    }

    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    internal class ShellLink
    {
    }
}
