/*
 * Lists computers on the network and the shares of one computer through the Windows network API,
 * copying each array the API allocates into managed structures and then freeing it. Both list
 * classes start empty and are filled only by Create; a failed call leaves them empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SOLTATOR.Net
{
    /// <summary>
    /// 共有の種類
    /// </summary>
    public enum ShareTypeFlag : uint
    {
        Disk = 0,
        PrintQueue = 1,
        Device = 2,
        IPC = 3,
        /// <summary>
        /// A flag set on top of a base value, so a share type must be masked before comparing it
        /// with Disk.
        /// </summary>
        Special = 0x80000000
    }

    /// <summary>
    /// 共有の情報 (SHARE_INFO_2)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHARE_INFO_2
    {
        /// <summary>
        /// Field order and types must match the native level 2 record, since entries are read by
        /// stepping through the buffer by Marshal.SizeOf.
        /// </summary>
        public string NetName;
        public ShareTypeFlag ShareType;
        public string Remark;
        public int Permissions;
        public int MaxUses;
        public int CurrentUses;
        public string Path;
        public string Password;
    }

    /// <summary>
    /// Level 100 record, matching the level passed to NetServerEnum below.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct SERVER_INFO_100
    {
        public int PlatformId;
        public string Name;
    }

    internal class NetAPI
    {
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetServerEnum(string serverName, int level, out IntPtr bufPtr, int prefMaxLen, out int entriesRead, out int totalEntries, uint serverType, string domain, IntPtr resumeHandle);
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetShareEnum(string serverName, int level, out IntPtr bufPtr, int prefMaxLen, out int entriesRead, out int totalEntries, IntPtr resumeHandle);
        /// <summary>
        /// Buffers returned by the two enumeration calls must be released with this function.
        /// </summary>
        [DllImport("netapi32.dll")]
        public static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// Lets the API allocate as much as needed, so one call returns all entries and no resume
        /// handle is used.
        /// </summary>
        public const int MAX_PREFERRED_LENGTH = -1;
        /// <summary>
        /// Server type mask selecting every kind of server.
        /// </summary>
        public const uint SV_TYPE_ALL = 0xFFFFFFFF;

        /// <summary>
        /// NetServerEnum・NetShareEnumが返したbufferからT型の一覧を読み、bufferを解放します。
        /// </summary>
        public static List<T> ReadBuffer<T>(int result, IntPtr buffer, int entriesRead)
        {
            List<T> items = new List<T>();
            // Entries are read only on success (0), but the buffer is freed whenever it is
            // non-zero, on failure too.
            if (result == 0)
            {
                // Records lie back to back, so record i starts at buffer + i × size; with a record
                // size of 16, record 2 starts 32 bytes in. PtrToStructure copies the strings into
                // managed strings, so the items stay valid after the buffer is freed.
                int size = Marshal.SizeOf(typeof(T));
                for (int i = 0; i < entriesRead; i++)
                    items.Add((T)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + i * size), typeof(T)));
            }
            if (buffer != IntPtr.Zero)
                NetApiBufferFree(buffer);
            return items;
        }
    }

    /// <summary>
    /// ネットワーク上のコンピュータの名前の一覧
    /// </summary>
    public class NetWorkPCs : IEnumerable
    {
        private List<string> pcNames = new List<string>();

        public void Create()
        {
            IntPtr buffer;
            int entriesRead, totalEntries;
            // Server name must be null; a null domain asks for the primary domain.
            int result = NetAPI.NetServerEnum(null, 100, out buffer, NetAPI.MAX_PREFERRED_LENGTH, out entriesRead, out totalEntries, NetAPI.SV_TYPE_ALL, null, IntPtr.Zero);
            // Cleared so that calling Create again does not duplicate names.
            pcNames.Clear();
            foreach (SERVER_INFO_100 serverInfo in NetAPI.ReadBuffer<SERVER_INFO_100>(result, buffer, entriesRead))
                pcNames.Add(serverInfo.Name);
        }
        public IEnumerator GetEnumerator()
        {
            return pcNames.GetEnumerator();
        }
    }

    /// <summary>
    /// コンピュータの共有の一覧
    /// </summary>
    public class PCShares : IEnumerable
    {
        private List<SHARE_INFO_2> shares = new List<SHARE_INFO_2>();

        public void Create(string computerPath)
        {
            IntPtr buffer;
            int entriesRead, totalEntries;
            // Level 2 matches SHARE_INFO_2; the result replaces the previous list, and is empty on
            // failure.
            int result = NetAPI.NetShareEnum(computerPath, 2, out buffer, NetAPI.MAX_PREFERRED_LENGTH, out entriesRead, out totalEntries, IntPtr.Zero);
            shares = NetAPI.ReadBuffer<SHARE_INFO_2>(result, buffer, entriesRead);
        }
        public IEnumerator GetEnumerator()
        {
            return shares.GetEnumerator();
        }
    }
}
