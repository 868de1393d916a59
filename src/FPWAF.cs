/*
 * Describes entries that may be on disk, on the network or inside an archive, and builds those
 * descriptions from real paths or from the entry list an archive plug-in host reports. A record
 * inside an archive keeps the archive file in LibraryPath and its inner path, with '\' separators,
 * in Path; disk records leave LibraryPath null. Listing one archive folder takes two steps: read
 * every entry once with GetFilePathWithArchiveFunctionsFromLibraryFile, then filter that flat list
 * by folder prefix, which also creates the folder records. Extraction walks records in order and
 * re-reads an archive's listing only when the archive changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using SOLTATOR.CommonControl;
using SOLTATOR.SusieControl;

namespace SOLTATOR.FPWAF
{
    /// <summary>
    /// ファイルの種類
    /// </summary>
    public enum TTFACCFileType
    {
        Folder,
        /// <summary>
        /// Given to entries read from an archive.
        /// </summary>
        File,
        /// <summary>
        /// Given to every ordinary disk file, whether or not a plug-in can actually read it.
        /// </summary>
        CanExtractArchiveFile,
        /// <summary>
        /// Set here for the network root path.
        /// </summary>
        CandoAll,
        /// <summary>
        /// A computer path of the form \\name with no further separator.
        /// </summary>
        Network
    }

    /// <summary>
    /// 書庫の中も扱えるファイルパス
    /// </summary>
    public class FilePathWithArchiveFunction : ICloneable
    {
        /// <summary>
        /// パス (書庫の中なら書庫の中のパス)
        /// </summary>
        public string Path;
        /// <summary>
        /// ファイルの名前
        /// </summary>
        public string FileName;
        /// <summary>
        /// 書庫の中なら書庫ファイルのパス、それ以外はnull
        /// </summary>
        public string LibraryPath;
        public TTFACCFileType TTFACCFileType;
        /// <summary>
        /// Left at 0 for folders, network entries and folder records made inside archives.
        /// </summary>
        public long FileSize;
        /// <summary>
        /// Left at default(DateTime) for network entries and archive folder records.
        /// </summary>
        public DateTime WriteTime;

        public object Clone()
        {
            // All fields are strings or value types, so the shallow copy shares only immutable
            // data.
            return this.MemberwiseClone();
        }
    }

    /// <summary>
    /// FilePathWithArchiveFunctionの順序付きの一覧
    /// </summary>
    public class FilePathWithArchiveFunctions : IEnumerable
    {
        private List<FilePathWithArchiveFunction> filePathWithArchiveFunctions = new List<FilePathWithArchiveFunction>();

        /// <summary>
        /// Keeps insertion order and does not check for duplicates.
        /// </summary>
        public void AppendFilePathWithArchiveFunction(FilePathWithArchiveFunction filePathWithArchiveFunction)
        {
            filePathWithArchiveFunctions.Add(filePathWithArchiveFunction);
        }
        public int Count
        {
            get { return filePathWithArchiveFunctions.Count; }
        }
        public IEnumerator GetEnumerator()
        {
            return filePathWithArchiveFunctions.GetEnumerator();
        }
    }

    /// <summary>
    /// パスからFilePathWithArchiveFunctionを作ります。
    /// </summary>
    public class FilePathControl
    {
        /// <summary>
        /// 書庫の中で何を表示するか
        /// </summary>
        public enum FileFolderEnum
        {
            /// <summary>
            /// Inside an archive, lists only the file entries of the folder.
            /// </summary>
            ShowOnlyKnown,
            /// <summary>
            /// Also lists the immediate subfolders, built from the entries' paths.
            /// </summary>
            ShowFolderAndKnown
        }

        /// <summary>
        /// Expects an existing folder; GetFilePathWithArchiveFunctionFromPath checks
        /// Directory.Exists before calling it.
        /// </summary>
        public static FilePathWithArchiveFunction GetFilePathWithArchiveFunctionFromDirectoryPath(string path)
        {
            FilePathWithArchiveFunction fpwaf = new FilePathWithArchiveFunction();
            fpwaf.Path = path;
            // For a drive root such as "C:\" the name comes out empty.
            fpwaf.FileName = System.IO.Path.GetFileName(path);
            fpwaf.TTFACCFileType = TTFACCFileType.Folder;
            fpwaf.WriteTime = Directory.GetLastWriteTime(path);
            return fpwaf;
        }
        public static FilePathWithArchiveFunction GetFilePathWithArchiveFunctionFromFilePath(string path)
        {
            // FileInfo reads size and time from disk, so Length throws if the file is gone.
            FileInfo fileInfo = new FileInfo(path);
            FilePathWithArchiveFunction fpwaf = new FilePathWithArchiveFunction();
            fpwaf.Path = path;
            fpwaf.FileName = fileInfo.Name;
            fpwaf.TTFACCFileType = TTFACCFileType.CanExtractArchiveFile;
            fpwaf.FileSize = fileInfo.Length;
            fpwaf.WriteTime = fileInfo.LastWriteTime;
            return fpwaf;
        }
        /// <summary>
        /// フォルダ・ファイル・マイ ネットワーク・コンピュータ("\\name")のパスから作ります。それ以外はnullです。
        /// </summary>
        public static FilePathWithArchiveFunction GetFilePathWithArchiveFunctionFromPath(string path)
        {
            FilePathWithArchiveFunction fpwaf = new FilePathWithArchiveFunction();
            // The network root is tested first, so it is never looked up on disk.
            if (path == Common.MyNetwork)
            {
                fpwaf.Path = path;
                fpwaf.FileName = path;
                fpwaf.TTFACCFileType = TTFACCFileType.CandoAll;
                return fpwaf;
            }
            // Only "\\name" with no third backslash is a computer; "\\pc\share" falls through to
            // the directory check. For "\\pc" the name becomes "pc".
            if (path.StartsWith(@"\\") && path.IndexOf('\\', 2) == -1)
            {
                fpwaf.Path = path;
                fpwaf.FileName = path.Substring(2);
                fpwaf.TTFACCFileType = TTFACCFileType.Network;
                return fpwaf;
            }
            if (Directory.Exists(path))
                return GetFilePathWithArchiveFunctionFromDirectoryPath(path);
            if (File.Exists(path))
                return GetFilePathWithArchiveFunctionFromFilePath(path);
            // A path that is none of these, or no longer exists, gives null, which callers must
            // check.
            return null;
        }

        /// <summary>
        /// 書庫の中のすべてのファイル。読めるプラグインが無ければnullです。
        /// </summary>
        public static FilePathWithArchiveFunctions GetFilePathWithArchiveFunctionsFromLibraryFile(SusieCenterControl susieCenterControl, string libraryPath)
        {
            // Without a host there are no plug-ins, so this is treated like an unreadable archive.
            if (susieCenterControl == null)
                return null;
            // Null here means no loaded plug-in accepted the file or its listing failed.
            SusieFileInfo[] susieFileInfos = susieCenterControl.GetArchiveInfo(libraryPath);
            if (susieFileInfos == null)
                return null;
            FilePathWithArchiveFunctions fpwafs = new FilePathWithArchiveFunctions();
            foreach (SusieFileInfo susieFileInfo in susieFileInfos)
            {
                FilePathWithArchiveFunction fpwaf = new FilePathWithArchiveFunction();
                fpwaf.LibraryPath = libraryPath;
                // Path is the entry's folder part followed directly by its name, so below the top
                // the folder part must already end in '\', as the filtering and extraction below
                // expect.
                fpwaf.Path = susieFileInfo.Path + susieFileInfo.FileName;
                fpwaf.FileName = susieFileInfo.FileName;
                fpwaf.TTFACCFileType = TTFACCFileType.File;
                fpwaf.FileSize = susieFileInfo.FileSize;
                // TimeStamp is read as seconds since the Unix epoch in UTC and converted to local
                // time.
                fpwaf.WriteTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(susieFileInfo.TimeStamp).ToLocalTime();
                fpwafs.AppendFilePathWithArchiveFunction(fpwaf);
            }
            return fpwafs;
        }
        /// <summary>
        /// 書庫の中のフォルダ(""は一番上)にあるファイルと、ShowFolderAndKnownならフォルダ
        /// </summary>
        public static FilePathWithArchiveFunctions GetFilePathWithArchiveFunctions_FAF_FromLibraryFolder(FilePathWithArchiveFunctions fpwafs, string libraryFolder, FileFolderEnum fileFolderEnum)
        {
            // Passing null through lets a failed archive read flow straight into this call.
            if (fpwafs == null)
                return null;
            // Normalizes the folder to end in exactly one '\': "sub" and "sub\" both give "sub\",
            // and "" matches every entry.
            string prefix = libraryFolder == "" ? "" : libraryFolder.TrimEnd('\\') + "\\";
            FilePathWithArchiveFunctions fpwafsInFolder = new FilePathWithArchiveFunctions();
            List<string> folderNames = new List<string>();
            List<FilePathWithArchiveFunction> files = new List<FilePathWithArchiveFunction>();
            foreach (FilePathWithArchiveFunction fpwaf in fpwafs)
            {
                if (!fpwaf.Path.StartsWith(prefix))
                    continue;
                // A further '\' after the prefix means the entry lies deeper. With prefix "sub\"
                // (length 4), "sub\deep\c.txt" gives separator 8 and a folder record "sub\deep"
                // named "deep"; "sub\b.txt" gives -1 and is a file of this folder.
                int separator = fpwaf.Path.IndexOf('\\', prefix.Length);
                if (separator == -1)
                    files.Add(fpwaf);
                else if (fileFolderEnum == FileFolderEnum.ShowFolderAndKnown && !folderNames.Contains(fpwaf.Path.Substring(0, separator)))
                {
                    // The folder record gets no size or time and keeps the archive path, so it can
                    // be opened like any other archive record.
                    FilePathWithArchiveFunction folder = new FilePathWithArchiveFunction();
                    folder.LibraryPath = fpwaf.LibraryPath;
                    folder.Path = fpwaf.Path.Substring(0, separator);
                    folder.FileName = folder.Path.Substring(prefix.Length);
                    folder.TTFACCFileType = TTFACCFileType.Folder;
                    // folderNames holds full paths, so each subfolder is added once, at the first
                    // entry below it.
                    folderNames.Add(folder.Path);
                    fpwafsInFolder.AppendFilePathWithArchiveFunction(folder);
                }
            }
            // Files go after all folders, so folders are listed first, each group in the plug-in's
            // order; the test expects "sub" before "a.txt".
            foreach (FilePathWithArchiveFunction fpwaf in files)
                fpwafsInFolder.AppendFilePathWithArchiveFunction(fpwaf);
            return fpwafsInFolder;
        }
        /// <summary>
        /// 書庫の中のファイルをフォルダに書き出します。フォルダはその中のすべてのファイルと一緒に、同じ名前のフォルダへ書き出します。
        /// </summary>
        public static void FileCopyFromfPWAF(string destinationFolder, FilePathWithArchiveFunctions fpwafs, SusieCenterControl susieCenterControl, IntPtr owner)
        {
            // A leading record outside any archive keeps libraryPath null, so no listing is read
            // and the record is skipped.
            string libraryPath = null;
            SusieFileInfo[] susieFileInfos = null;
            foreach (FilePathWithArchiveFunction fpwaf in fpwafs)
            {
                // Consecutive records from one archive share a listing; the plug-in is asked again
                // only when the archive changes.
                if (fpwaf.LibraryPath != libraryPath)
                {
                    libraryPath = fpwaf.LibraryPath;
                    susieFileInfos = susieCenterControl.GetArchiveInfo(libraryPath);
                }
                if (susieFileInfos == null)
                    continue;
                // The part of an entry's folder below fpwaf's own folder is made again under destinationFolder.
                int parentLength = fpwaf.Path.LastIndexOf('\\') + 1;
                foreach (SusieFileInfo susieFileInfo in susieFileInfos)
                {
                    string path = susieFileInfo.Path + susieFileInfo.FileName;
                    // Matches the record itself or, for a folder, every entry below it; the added
                    // '\' keeps "sub" from matching "subway\x".
                    if (path == fpwaf.Path || (fpwaf.TTFACCFileType == TTFACCFileType.Folder && path.StartsWith(fpwaf.Path + "\\")))
                    {
                        // Dropping folder "sub" gives parentLength 0, so "sub\deep\c.txt" goes to
                        // destinationFolder + "sub\deep\"; dropping "sub\b.txt" gives parentLength
                        // 4 and the entry lands in destinationFolder itself. destinationFolder
                        // must therefore end in a separator.
                        string folder = destinationFolder + susieFileInfo.Path.Substring(parentLength);
                        Directory.CreateDirectory(folder);
                        // The entry is selected by the position the plug-in reported in its
                        // listing.
                        susieCenterControl.GetFile(libraryPath, susieFileInfo.Position, folder);
                    }
                }
            }
        }
    }
}
