/*
 * Hosts archive plug-ins: DLLs in a chosen folder are loaded, kept only if they report the archive
 * API version, and then asked in load order which one accepts a given file. Listing and extraction
 * each pick the plug-in afresh from the file's first 2048 bytes, so every call reopens the file.
 * Modules stay loaded until the folder is set again or the component is disposed; a listing is
 * copied out of the plug-in's local memory, which is freed before returning.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using SOLTATOR.Win32;

namespace SOLTATOR.SusieControl
{
    /// <summary>
    /// Susieプラグインが返す書庫の中のファイルの情報 (fileInfo)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct SusieFileInfo
    {
        /// <summary>
        /// Byte-packed layout of 8 + 16 + 200 + 200 + 4 = 428 bytes, the stride Marshal.SizeOf
        /// gives when walking a listing.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Method;
        /// <summary>
        /// Entry offset in the archive; passed back to GetFile to select the entry.
        /// </summary>
        public uint Position;
        public uint CompSize;
        public uint FileSize;
        public uint TimeStamp;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 200)]
        public string Path;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 200)]
        public string FileName;
        public uint Crc;
    }

    /// <summary>
    /// フォルダにあるSusieの書庫プラグイン(*.spi)を読み込み、書庫の一覧と展開をします。
    /// </summary>
    public class SusieCenterControl : Component
    {
        /// <summary>
        /// Signatures of the plug-in exports, called with the standard calling convention and ANSI
        /// strings.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int GetPluginInfoHandler(int infono, StringBuilder buf, int buflen);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int IsSupportedHandler(string filename, byte[] header);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int GetArchiveInfoHandler(string buf, int len, uint flag, out IntPtr lphInf);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int GetFileHandler(string src, int len, string dest, uint flag, IntPtr progressCallback, int lData);

        /// <summary>
        /// One loaded module and its entry points; a delegate is null when its export is missing.
        /// </summary>
        private class ArchivePlugin
        {
            public IntPtr Module;
            public IsSupportedHandler IsSupported;
            public GetArchiveInfoHandler GetArchiveInfo;
            public GetFileHandler GetFile;
        }
        /// <summary>
        /// Kept in load order, which is the order plug-ins are asked.
        /// </summary>
        private List<ArchivePlugin> archivePlugins = new List<ArchivePlugin>();
        private string pluginFolder;

        /// <summary>
        /// プラグインのフォルダ。設定するとその中の書庫プラグインを読み込みます。
        /// </summary>
        public string PluginFolder
        {
            set
            {
                // Earlier modules are released before loading, so setting the same folder again
                // reloads it.
                FreePlugins();
                pluginFolder = value;
                foreach (string spiPath in Directory.GetFiles(value, "*.spi"))
                    LoadPlugin(spiPath);
            }
            get { return pluginFolder; }
        }
        private static T GetFunction<T>(IntPtr module, string name)
        {
            IntPtr function = WindowsAPI.GetProcAddress(module, name);
            // A missing export gives null for a delegate type instead of throwing.
            return function == IntPtr.Zero ? default(T) : Marshal.GetDelegateForFunctionPointer<T>(function);
        }
        private void LoadPlugin(string spiPath)
        {
            IntPtr module = WindowsAPI.LoadLibrary(spiPath);
            if (module == IntPtr.Zero)
                return;
            // Only archive plug-ins ("00AM") are kept.
            GetPluginInfoHandler getPluginInfo = GetFunction<GetPluginInfoHandler>(module, "GetPluginInfo");
            // Info index 0 asks for the API version string, limited to the buffer's 256
            // characters.
            StringBuilder apiVersion = new StringBuilder(256);
            // No export, a zero return or any other version unloads the module at once, so only
            // archive plug-ins stay in the list.
            if (getPluginInfo == null || getPluginInfo(0, apiVersion, apiVersion.Capacity) == 0 || apiVersion.ToString() != "00AM")
            {
                WindowsAPI.FreeLibrary(module);
                return;
            }
            ArchivePlugin archivePlugin = new ArchivePlugin();
            archivePlugin.Module = module;
            // Entry points are resolved once at load time and reused for every call.
            archivePlugin.IsSupported = GetFunction<IsSupportedHandler>(module, "IsSupported");
            archivePlugin.GetArchiveInfo = GetFunction<GetArchiveInfoHandler>(module, "GetArchiveInfo");
            archivePlugin.GetFile = GetFunction<GetFileHandler>(module, "GetFile");
            archivePlugins.Add(archivePlugin);
        }
        private void FreePlugins()
        {
            // Frees every module and then forgets it, so no delegate into an unloaded module
            // remains reachable.
            foreach (ArchivePlugin archivePlugin in archivePlugins)
                WindowsAPI.FreeLibrary(archivePlugin.Module);
            archivePlugins.Clear();
        }
        /// <summary>
        /// ファイルを読めるプラグイン。無ければnullです。
        /// </summary>
        private ArchivePlugin GetArchivePlugin(string filePath)
        {
            // Plug-ins judge the file by this header; a shorter file leaves the rest of the buffer
            // zero, and a missing file throws before any plug-in is asked.
            byte[] header = new byte[2048];
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                fileStream.Read(header, 0, header.Length);
            foreach (ArchivePlugin archivePlugin in archivePlugins)
            {
                // The first plug-in whose IsSupported returns non-zero wins.
                if (archivePlugin.IsSupported(filePath, header) != 0)
                    return archivePlugin;
            }
            return null;
        }
        /// <summary>
        /// 書庫の中のファイルの一覧。読めるプラグインが無ければnullです。
        /// </summary>
        public SusieFileInfo[] GetArchiveInfo(string filePath)
        {
            ArchivePlugin archivePlugin = GetArchivePlugin(filePath);
            IntPtr hInfo;
            // Having no plug-in, or any non-zero return from the listing call, gives null.
            if (archivePlugin == null || archivePlugin.GetArchiveInfo(filePath, 0, 0, out hInfo) != 0)
                return null;
            List<SusieFileInfo> susieFileInfos = new List<SusieFileInfo>();
            // The plug-in hands back a local memory handle, which this method locks, walks,
            // unlocks and frees.
            IntPtr info = WindowsAPI.LocalLock(hInfo);
            int size = Marshal.SizeOf(typeof(SusieFileInfo));
            for (int i = 0; ; i++)
            {
                // Record i is read at info + i × 428 until the terminating record.
                SusieFileInfo susieFileInfo = (SusieFileInfo)Marshal.PtrToStructure(new IntPtr(info.ToInt64() + i * size), typeof(SusieFileInfo));
                // The list ends with a record whose method starts with 0.
                if (susieFileInfo.Method[0] == 0)
                    break;
                susieFileInfos.Add(susieFileInfo);
            }
            WindowsAPI.LocalUnlock(hInfo);
            WindowsAPI.LocalFree(hInfo);
            // The copied array does not depend on the freed memory; an archive with no entries
            // gives an empty array, not null.
            return susieFileInfos.ToArray();
        }
        /// <summary>
        /// 書庫の中のpositionのファイルをdestinationFolderに書き出します。
        /// </summary>
        public bool GetFile(string filePath, uint position, string destinationFolder)
        {
            // The plug-in is chosen again from the file header, not reused from an earlier
            // listing.
            ArchivePlugin archivePlugin = GetArchivePlugin(filePath);
            // Success is a zero return; no progress callback is passed, and the uint position goes
            // over as the int the native signature takes.
            return archivePlugin != null && archivePlugin.GetFile(filePath, (int)position, destinationFolder, 0, IntPtr.Zero, 0) == 0;
        }

        protected override void Dispose(bool disposing)
        {
            // Modules are freed whether disposing is true or false.
            FreePlugins();
            base.Dispose(disposing);
        }
    }
}
