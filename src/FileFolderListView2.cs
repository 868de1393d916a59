/*
 * A Details-view ListView that lists files, folders and archive entries, each row keeping its
 * FilePathWithArchiveFunction in the item's Tag. Rows are added through
 * InsertListViewItemFromFilePathWithArchiveFunction, optionally filtered by case-insensitive regex
 * patterns. They are filled by UpdateListViewItem, which sets the text, the small shell icon and,
 * for real files, the size and write time. Icons are set through LVM_SETITEM as indexes into the
 * shell's small icon list, which InitImageList hands to the control once its window handle exists.
 * The afterInsert and afterItemUpdate events let callers add per-row data.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using SOLTATOR.CommonClass;
using SOLTATOR.FPWAF;
using SOLTATOR.Win32;

namespace SOLTATOR.CommonControl
{
	public class FileFolderListView2 : System.Windows.Forms.ListView
	{
		[Browsable(false)]
		public CharSplitStrings DisplayExtensions
		{
			get
			{
				return displayExtensions;
			}
		}
		/// <summary>
		/// Parsed patterns that the insert filter matches against each file name; replaced as a
		/// whole by the DisplayExtensionsString setter.
		/// </summary>
		private CharSplitStrings displayExtensions=new CharSplitStrings();
		public string DisplayExtensionsString
		{
			get
			{
				return displayExtensionString;
			}
			set
			{
				if(value=="")
				{
					displayExtensions=new CharSplitStrings();
					displayExtensionString="";
					return;
				}
				// The text is parsed into a temporary object first, so a failed parse throws and
				// keeps the previous patterns and string unchanged.
				CharSplitStrings tmpDisplayExtensions=new CharSplitStrings();
				if(tmpDisplayExtensions.SetCharSplitStringsString(value)==false)
				{
					throw new Exception("書式が間違っています");
				}
				displayExtensionString=value;
				this.displayExtensions=tmpDisplayExtensions;
			}
		}
		private string displayExtensionString="";
		/// <summary>
		/// Raised after a row is added but before UpdateListViewItem runs, so a handler sees the
		/// new item with empty text and a null Tag.
		/// </summary>
		public event System.EventHandler afterInsert;
		public event System.EventHandler afterItemUpdate;

		public FileFolderListView2()
		{
			// The icon list can only be sent to the control's window, so hooking is deferred until
			// the handle is created.
			this.HandleCreated += new System.EventHandler(this.InitImageList);
			this.View=System.Windows.Forms.View.Details;

			this.Columns.Add("ファイルの名前", 200, HorizontalAlignment.Left);
		}
		private string GetExactFilePath(string path)
		{
			//すでにあることがわかっているものが正確なファイルパスかの検証
			//仕様 マイネットワークには未対応
			//ファイルパスが無い時にはnullを返す
			string[] files;
			if(Directory.Exists(path))
			{
				// Using the name itself as the search pattern returns the entry as spelled on
				// disk, so "C:\Temp\A.TXT" may come back as "C:\Temp\a.txt".
				files=Directory.GetDirectories(Path.GetDirectoryName(path),Path.GetFileName(path));
			}
			else if(File.Exists(path))
			{
				files=Directory.GetFiles(Path.GetDirectoryName(path),Path.GetFileName(path));
			}
			else
			{
				return null;
			}
			if(files.Length==0)
			{
				//アプリケーションでキャッシュがはらばれている可能性あり
				//まず無いと思う
				return null;
			}
			else
			{
				return files[0];
			}
		}

		protected virtual void AfterInsert(object item,System.EventArgs e)
		{
			if(afterInsert!=null)
			{
				afterInsert(item,e);
			}
		}
		protected virtual void AfterItemUpdate(object item,System.EventArgs e)
		{
			if(afterItemUpdate!=null)
			{
				afterItemUpdate(item,e);
			}
		}
		protected System.Windows.Forms.ListViewItem GetListViewItemFromPath(string path)
		{
			FilePathWithArchiveFunction itemFilePathWithArchiveFunction;
	
			// Linear scan comparing lower-cased paths, so "C:\A.txt" finds a row stored as
			// "c:\a.TXT". The first match wins, and every item's Tag must be a
			// FilePathWithArchiveFunction or the cast throws.
			foreach(System.Windows.Forms.ListViewItem item in this.Items)
			{
				itemFilePathWithArchiveFunction=(FilePathWithArchiveFunction)item.Tag;
				if(itemFilePathWithArchiveFunction.Path.ToLower()==path.ToLower())
				{
					return item;
				}
			}
			return null;
		}
		public void InitImageList(object o,EventArgs e)
		{
			SHFILEINFO shinfo=new SHFILEINFO();

			// With an empty path and SHGFI_SYSICONINDEX the call returns the handle of the shell's
			// small icon list, which is then sent to this control's window.
			IntPtr imageListPointer=WindowsAPI.SHGetFileInfo("",0,ref shinfo,Marshal.SizeOf(typeof(SHFILEINFO)),ShellFileInfoFlags.SHGFI_SMALLICON | ShellFileInfoFlags.SHGFI_SYSICONINDEX);
			WindowsAPI.SendMessage(this.Handle,4099,1,(int)imageListPointer);
		}
		public void UpdateListView()
		{
			foreach(System.Windows.Forms.ListViewItem item in this.Items)
			{
				// Refreshes each row from its own Tag, re-reading icons and, for plain files, size
				// and write time.
				this.UpdateListViewItem(item,item.Tag as FilePathWithArchiveFunction);
			}
		}
		public System.Windows.Forms.ListViewItem InsertListViewItemFromFilePathWithArchiveFunction(FilePathWithArchiveFunction filePathWithArchiveFunction)
		{
			System.Windows.Forms.ListViewItem tmpItem=null;
			// The check is on the stored string, not on the parsed collection; an empty string
			// disables filtering.
			if(displayExtensionString!="")
			{
				foreach(CharSplitString displayExtension in displayExtensions)
				{
					// Each pattern is a regular expression tested anywhere in the name, so
					// "\.txt$" matches "a.TXT". The break stops a name that matches several
					// patterns from being added twice, and with no match the method returns null.
					if(System.Text.RegularExpressions.Regex.IsMatch(filePathWithArchiveFunction.FileName,displayExtension.SplitString,System.Text.RegularExpressions.RegexOptions.IgnoreCase))
					{
						tmpItem=this.Items.Add("");
						AfterInsert(tmpItem,System.EventArgs.Empty);
						UpdateListViewItem(tmpItem,filePathWithArchiveFunction);
						break;
					}
				}
			}
			else
			{
				tmpItem=this.Items.Add("");
				AfterInsert(tmpItem,System.EventArgs.Empty);
				UpdateListViewItem(tmpItem,filePathWithArchiveFunction);
			}
			return tmpItem;
		}
		protected System.Windows.Forms.ListViewItem UpdateListViewItem(string path)
		{
			System.Windows.Forms.ListViewItem tmpListViewItem;
			// Returns null when no row has this path; otherwise the row is refreshed from its
			// existing Tag.
			tmpListViewItem=GetListViewItemFromPath(path);
			if(tmpListViewItem==null)
			{
				return null;
			}
			UpdateListViewItem(tmpListViewItem);
			return tmpListViewItem;
		}
		protected void UpdateListViewItem(System.Windows.Forms.ListViewItem listViewItem)
		{
			UpdateListViewItem(listViewItem,(FilePathWithArchiveFunction)listViewItem.Tag);
		}
		protected void UpdateListViewItem(System.Windows.Forms.ListViewItem item,FilePathWithArchiveFunction filePathWithArchiveFunction)
		{
			//ライブラリの拡張子比較は無し
			item.Tag=filePathWithArchiveFunction;
			// The Tag is stored before any icon work, so later lookups by path see the new object.
			item.Text=filePathWithArchiveFunction.FileName;
			// A null LibraryPath marks an ordinary file-system entry; a non-null one marks an
			// entry inside an archive.
			if(filePathWithArchiveFunction.LibraryPath==null)
			{
				//ライブラリ以外
				//暫定的なアイコンロード
				if(filePathWithArchiveFunction.Path==Common.MyNetwork)
				{
					LVITEM TmpLvItem=new LVITEM();
					TmpLvItem.iItem=item.Index;
					SetupListViewItemIconFromSpecialFolder(ref TmpLvItem,ShellSpecialFolder.CSIDL_NETWORK);
				}
				else
				{
					LVITEM TmpLvItem=new LVITEM();
					TmpLvItem.iItem=item.Index;
					SetupListViewItemIconFromPath(ref TmpLvItem,filePathWithArchiveFunction.Path);
				}
				// Paths ending in a backslash, such as "C:\", and entries typed as folders are
				// skipped. Only files get size and time, which are written into the object now
				// held in the Tag.
				if(filePathWithArchiveFunction.Path[filePathWithArchiveFunction.Path.Length-1]!='\\' && filePathWithArchiveFunction.TTFACCFileType!=TTFACCFileType.Folder)
				{
					try
					{
						// Any exception while reading file information is swallowed, so the
						// previous FileSize and WriteTime remain.
						FileInfo fileInfo=new FileInfo(filePathWithArchiveFunction.Path);
						// FileSize and WriteTime are set only when the file exists.
						if(File.Exists(filePathWithArchiveFunction.Path))
						{
							filePathWithArchiveFunction.FileSize=fileInfo.Length;
							filePathWithArchiveFunction.WriteTime=fileInfo.LastWriteTime;
						}
					}
					catch
					{
					}
				}
			}
			else
			{
				//CFF or CCF
				if(filePathWithArchiveFunction.TTFACCFileType==TTFACCFileType.Folder)
				{
					LVITEM TmpLvItem=new LVITEM();
					TmpLvItem.iItem=item.Index;
					// Entries inside an archive have no real path, so a folder entry takes the icon
					// of the system folder and a file entry the icon of its extension.
					SetupListViewItemIconFromPath(ref TmpLvItem,Environment.GetFolderPath(System.Environment.SpecialFolder.System));
				}
				else
				{
					LVITEM TmpLvItem=new LVITEM();
					TmpLvItem.iItem=item.Index;
					SetupListViewItemIconFromExtension(ref TmpLvItem,filePathWithArchiveFunction.Path);
				}
			}
			// Raised on every branch, after the Tag, text and icon are in place.
			AfterItemUpdate(item,System.EventArgs.Empty);

		}
		protected System.Windows.Forms.ListViewItem UpdateListViewItem(string oldPath,string newPath)
		{
			FilePathWithArchiveFunction tmpCloneFilePathWithArchiveFunction;
			System.Windows.Forms.ListViewItem item=this.GetListViewItemFromPath(oldPath);
			if(item==null)
			{
				// When the old path is not listed, an existing file at newPath is read as a file.
				// Anything else is read as a directory path, and the insert filter may still
				// reject it and return null.
				if(File.Exists(newPath))
				{
					tmpCloneFilePathWithArchiveFunction=FilePathControl.GetFilePathWithArchiveFunctionFromFilePath(newPath);
				}
				else
				{
					tmpCloneFilePathWithArchiveFunction=FilePathControl.GetFilePathWithArchiveFunctionFromDirectoryPath(newPath);
				}
				return InsertListViewItemFromFilePathWithArchiveFunction(tmpCloneFilePathWithArchiveFunction);
			}
			else
			{
				FilePathWithArchiveFunction oldFilePathWithArchiveFunction=item.Tag as FilePathWithArchiveFunction;
				// The row gets a clone with only Path and FileName replaced, e.g. newPath
				// "C:\d\b.txt" gives FileName "b.txt"; the other fields come from the clone.
				tmpCloneFilePathWithArchiveFunction=(FilePathWithArchiveFunction)oldFilePathWithArchiveFunction.Clone();
				tmpCloneFilePathWithArchiveFunction.Path=newPath;
				tmpCloneFilePathWithArchiveFunction.FileName=Path.GetFileName(newPath);
				this.UpdateListViewItem(item,tmpCloneFilePathWithArchiveFunction);
				return item;
			}
		}
		protected void SetupListViewItemIconFromPath(ref LVITEM lvItem,string filePath)
		{
			SHFILEINFO shFileInfo=new SHFILEINFO();

			// Only LVIF_IMAGE is set, so the call changes just the icon of row iItem, which the
			// caller fills in; the text is left as it is.
			lvItem.mask=ListViewItemFlags.LVIF_IMAGE;
			WindowsAPI.SHGetFileInfo(filePath,0,ref shFileInfo,Marshal.SizeOf(typeof(SHFILEINFO)),ShellFileInfoFlags.SHGFI_SYSICONINDEX | ShellFileInfoFlags.SHGFI_SMALLICON);
			lvItem.iImage=shFileInfo.iIcon;
			WindowsAPI.SendMessage(this.Handle,ListViewMessages.LVM_SETITEM,0,ref lvItem);
		}
		protected void SetupListViewItemIconFromExtension(ref LVITEM lvItem,string filePath)
		{
			SHFILEINFO shFileInfo=new SHFILEINFO();

			lvItem.mask=ListViewItemFlags.LVIF_IMAGE;
			// SHGFI_USEFILEATTRIBUTES with "*" plus the extension looks the icon up by type alone,
			// so "x\a.txt" asks for "*.txt" and no file needs to exist.
			WindowsAPI.SHGetFileInfo("*"+Path.GetExtension(filePath),0,ref shFileInfo,Marshal.SizeOf(typeof(SHFILEINFO)),ShellFileInfoFlags.SHGFI_SYSICONINDEX | ShellFileInfoFlags.SHGFI_SMALLICON|ShellFileInfoFlags.SHGFI_USEFILEATTRIBUTES);
			lvItem.iImage=shFileInfo.iIcon;
			WindowsAPI.SendMessage(this.Handle,ListViewMessages.LVM_SETITEM,0,ref lvItem);
		}
		protected void SetupListViewItemIconFromSpecialFolder(ref LVITEM lvItem,ShellSpecialFolder shellSpecialFolder)
		{
			//とりあえずフォルダがマイネットワークだけにしか対応していない
			SHFILEINFO shFileInfo=new SHFILEINFO();

			lvItem.mask=ListViewItemFlags.LVIF_IMAGE;

			IntPtr ptr = IntPtr.Zero;
			WindowsAPI.SHGetSpecialFolderLocation(this.Handle, shellSpecialFolder, ref ptr);
			ShellFileInfoFlags flags=ShellFileInfoFlags.SHGFI_SYSICONINDEX | ShellFileInfoFlags.SHGFI_SMALLICON | ShellFileInfoFlags.SHGFI_PIDL;
			// SHGFI_PIDL makes the call read ptr as an item ID list rather than a path string.
			WindowsAPI.SHGetFileInfo(ptr,0,ref shFileInfo,Marshal.SizeOf(typeof(SHFILEINFO)),flags);
			lvItem.iImage=shFileInfo.iIcon;
			// The ID list is freed as soon as the icon index has been read, since it is not needed
			// for LVM_SETITEM.
			Marshal.FreeCoTaskMem(ptr);
			WindowsAPI.SendMessage(this.Handle,ListViewMessages.LVM_SETITEM,0,ref lvItem);
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Nothing of its own is released; the shared shell icon list is only referenced by the
			// control.
			base.Dispose(disposing);
		}
	}
}
