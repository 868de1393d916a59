/*
 * Declares the Windows shell, list-view, file and module functions the controls call, with the
 * structures and flag values they exchange. Each structure's field order and character set must
 * match the native definition, since it is passed by reference or read from native memory; each
 * enum lists only a few native constants.
 */
using System;
using System.Runtime.InteropServices;

namespace SOLTATOR.Win32
{
    /// <summary>
    /// Windows APIの宣言
    /// </summary>
    public class WindowsAPI
    {
        /// <summary>
        /// CharSet.Auto picks the Unicode entry point on current Windows, matching SHFILEINFO's
        /// Auto strings.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, int cbFileInfo, ShellFileInfoFlags uFlags);
        /// <summary>
        /// Overload taking an item identifier list, for use with SHGFI_PIDL.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SHGetFileInfo(IntPtr pidl, uint dwFileAttributes, ref SHFILEINFO psfi, int cbFileInfo, ShellFileInfoFlags uFlags);
        /// <summary>
        /// Fills ppidl with an identifier list for a special folder such as CSIDL_NETWORK; the
        /// caller must free it.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern int SHGetSpecialFolderLocation(IntPtr hwndOwner, ShellSpecialFolder nFolder, ref IntPtr ppidl);
        /// <summary>
        /// Unicode here matches SHFILEOPSTRUCT, whose strings are Unicode.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        /// <summary>
        /// Overload passing LVITEM by reference, as LVM_SETITEM expects.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, ListViewMessages msg, int wParam, ref LVITEM lParam);

        /// <summary>
        /// Returns non-zero on success and zero on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern UInt32 MoveFile(string lpExistingFileName, string lpNewFileName);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr LoadLibrary(string lpFileName);
        /// <summary>
        /// Export names are ANSI only, so GetProcAddress is fixed to ANSI.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);
        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);
        /// <summary>
        /// LocalLock, LocalUnlock and LocalFree work on the handle an archive plug-in returns from
        /// its listing call.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr LocalLock(IntPtr hMem);
        [DllImport("kernel32.dll")]
        public static extern bool LocalUnlock(IntPtr hMem);
        [DllImport("kernel32.dll")]
        public static extern IntPtr LocalFree(IntPtr hMem);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        /// <summary>
        /// Fixed character buffers of 260 and 80, as in the native struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [Flags]
    public enum ShellFileInfoFlags : uint
    {
        /// <summary>
        /// With SHGFI_SYSICONINDEX the call returns the system image list and sets iIcon; this flag
        /// picks the small one.
        /// </summary>
        SHGFI_SMALLICON = 0x1,
        SHGFI_PIDL = 0x8,
        /// <summary>
        /// Lets the shell answer from the name and given attributes without touching the file.
        /// </summary>
        SHGFI_USEFILEATTRIBUTES = 0x10,
        SHGFI_SYSICONINDEX = 0x4000
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct LVITEM
    {
        public ListViewItemFlags mask;
        public int iItem;
        public int iSubItem;
        public uint state;
        public uint stateMask;
        public IntPtr pszText;
        public int cchTextMax;
        public int iImage;
        public IntPtr lParam;
        public int iIndent;
    }

    [Flags]
    public enum ListViewItemFlags : uint
    {
        /// <summary>
        /// Marks iImage as the only valid member of the item.
        /// </summary>
        LVIF_IMAGE = 0x2
    }

    public enum ListViewMessages
    {
        LVM_SETITEM = 0x1006
    }

    public enum ShellSpecialFolder
    {
        /// <summary>
        /// The network neighborhood folder.
        /// </summary>
        CSIDL_NETWORK = 0x12
    }

    public enum SHFileOperationFlag : uint
    {
        FO_MOVE = 1,
        FO_COPY = 2,
        FO_DELETE = 3,
        FO_RENAME = 4
    }

    /// <summary>
    /// fFlags is 16-bit, and bool marshals as a 4-byte BOOL, as the native layout needs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public SHFileOperationFlag wFunc;
        public string pFrom;
        public string pTo;
        public ushort fFlags;
        /// <summary>
        /// Set by the shell when the user cancels part of the operation.
        /// </summary>
        public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string lpszProgressTitle;
    }
}
