/*
 * A ListView on top of FileFolderListView2 that lists a location, lets files be dragged in and
 * out, renames entries in place and keeps itself current through a FileSystemWatcher. Assigning
 * FolderOrArchivePath or FilePathWithArchiveFunctionValue stores the location, rebuilds the items
 * through SetListView and points the watcher at it. That location can be the drive list, a folder,
 * an archive or a folder inside one, a PC's shares or the machines on the network. Watcher events
 * are marshalled to the UI thread and change single items. Each drag handler first forwards to its
 * matching Override event when that has a subscriber, which then replaces the built-in behaviour
 * entirely. A right-button drop shows a move/copy/cancel menu whose Click handlers set a shared
 * flag that the drop handler reads back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.IO;

using Common = SOLTATOR.CommonControl.Common;
using SOLTATOR.Win32;
using SOLTATOR.SusieControl;
using SOLTATOR.FPWAF;
using SOLTATOR.CommonClass;
using SOLTATOR.Net;

namespace SOLTATOR.CommonControl
{
    /// <summary>
    /// マウスでのドラッグアンドドロップを出来るListViewです。
    /// </summary>
    public class FileFolderListView3 : FileFolderListView2
    {
        /// <summary>
        /// マウスでドロップした時に動作します。
        /// </summary>
        public event DragEventHandler OverrideListViewDragDrop;
        /// <summary>
        /// マウスが入った時に動作します。
        /// </summary>
        public event DragEventHandler OverrideListViewDragEnter;
        /// <summary>
        /// マウスが重なった時に動作します。
        /// </summary>
        public event DragEventHandler OverrideListViewDragOver;
        /// <summary>
        /// マウスでドラッグしたときに動作します。
        /// </summary>
        public event ItemDragEventHandler OverrideListViewItemDrag;
        /// <summary>
        /// 続行のテスト状態に影響を与える変更がドラッグアンドドロップ操作中に発生する ときに発生します
        /// </summary>
        public event QueryContinueDragEventHandler OverrideListViewQueryContinueDrag;
        /// <summary>
        /// ListViewの更新時に動作します。
        /// </summary>
        public event EventHandler UpDatedListView;

        /// <summary>
        /// Read by SetListView to decide whether subfolders are listed, and whether archive folders
        /// are included through ShowFolderAndKnown; set only through VisibleFolder.
        /// </summary>
        private bool visibleFolder;  //ListViewにフォルダが見えるかどうか
        /// <summary>
        /// The location currently shown. SetListView returns false while it or its Path is null,
        /// and the drag, drop and label handlers read its Path and type to decide what is allowed.
        /// </summary>
        private FilePathWithArchiveFunction filePathWithArchiveFunction;
        /// <summary>
        /// Passed to the archive listing calls in SetListView and to FileCopyFromfPWAF when dropped
        /// archive entries are extracted, so it should be assigned before an archive is shown.
        /// </summary>
        private SusieCenterControl susieCenterControl;
        /// <summary>
        /// Its Path follows the current location and events are enabled only when that location is
        /// a Folder; the same object is also returned by the FileSystemWatcher property.
        /// </summary>
        public System.IO.FileSystemWatcher fileSystemWatcher = new System.IO.FileSystemWatcher();

        /// <summary>
        /// Hooks the base drag events to private handlers that dispatch to the Override events,
        /// hooks label editing, configures the watcher and builds the right-drag menu.
        /// </summary>
        public FileFolderListView3()
        {
            //初期化
            DragDrop += new DragEventHandler(ListViewDragDrop);
            DragEnter += new DragEventHandler(ListViewDragEnter);
            DragOver += new DragEventHandler(ListViewDragOver);
            ItemDrag += new System.Windows.Forms.ItemDragEventHandler(ListViewItemDrag);
            QueryContinueDrag += new QueryContinueDragEventHandler(ListViewQueryContinueDrag);
            // Without AllowDrop the control raises no DragEnter, DragOver or DragDrop events at
            // all.
            AllowDrop = true;
            this.BeforeLabelEdit += new LabelEditEventHandler(this.ListView_BeforeLabelEdit);
            this.AfterLabelEdit += new LabelEditEventHandler(this.ListView_AfterLabelEdit);
            // Only sets filters and handlers here; watching starts when a folder location is
            // assigned.
            this.InitFileSystemWatcher();
            this.InitContextMenu();
        }
        /// <summary>
        /// Standard dispose pattern: managed members are released only when disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The watcher is disposed only from Dispose; the finalizer leaves managed objects alone.
            if (disposing && fileSystemWatcher != null)
                fileSystemWatcher.Dispose();
            // The base class still gets its chance to release its own resources on both paths.
            base.Dispose(disposing);
        }
        /// <summary>
        /// The finalizer passes false, so only the base cleanup runs and the watcher is left
        /// untouched.
        /// </summary>
        ~FileFolderListView3()
        {
            // Same single cleanup routine as an explicit Dispose, with disposing false.
            this.Dispose(false);
        }

        /// <summary>
        /// Decides whether the drag started here continues, unless a subscriber to
        /// OverrideListViewQueryContinueDrag takes over.
        /// </summary>
        private void ListViewQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            if(OverrideListViewQueryContinueDrag!=null)
                OverrideListViewQueryContinueDrag(this, e);
            else
            {
                // KeyState bit 1 is the left mouse button and bit 2 the right; with both held
                // (KeyState 3) the drag is cancelled, while 1 or 2 alone lets it go on.
                if ((e.KeyState & (1 + 2)) == (1 + 2))   //２つのキーが押されたら
                    e.Action = DragAction.Cancel;
            }
        }
        #region ContextMenu
        /// <summary>
        /// Shown during right-button drops; its items are added by InitContextMenu, so each further
        /// call to that public method appends another set of three.
        /// </summary>
        ContextMenu contextMenu=new ContextMenu();
        public void InitContextMenu()
        {
            // Index fixes the order in the menu: move, copy, cancel.
            MenuItem moveMenuItem = new MenuItem();
            MenuItem copyMenuItem = new MenuItem();
            MenuItem cancelMenuItem = new MenuItem();
            // Initialize moveMenuItem.
            moveMenuItem.Index = 0;
            moveMenuItem.Text = "移動";
            moveMenuItem.Click += new System.EventHandler(this.moveMenuItem_Click);

            // Initialize copyMenuItem.
            copyMenuItem.Index = 1;
            copyMenuItem.Text = "コピー";
            copyMenuItem.Click += new System.EventHandler(this.copyMenuItem_Click);

            // Initialize cancelMenuItem.
            cancelMenuItem.Index = 2;
            cancelMenuItem.Text = "キャンセル";
            cancelMenuItem.Click += new System.EventHandler(this.cancelMenuItem_Click);
            // Add the menu items to the context menu.
            this.contextMenu.MenuItems.AddRange(new MenuItem[] { moveMenuItem, copyMenuItem, cancelMenuItem });
        }
        /// <summary>
        /// Shared between the three Click handlers and ListViewDragDrop. The drop handler resets it
        /// to CANCEL before showing the menu, so a menu closed without a choice reads as cancel.
        /// </summary>
        private Common.ContextMenuFileOperationFlag contextMenuFileOperationFlag;
        // Handle the Click event for menu items in the context menu.
        private void moveMenuItem_Click(object sender, System.EventArgs e)
        {
            // Makes the pending right-button drop run as a shell move.
            contextMenuFileOperationFlag = Common.ContextMenuFileOperationFlag.MOVE;
        }
        private void copyMenuItem_Click(object sender, System.EventArgs e)
        {
            // Makes the pending right-button drop run as a shell copy.
            contextMenuFileOperationFlag = Common.ContextMenuFileOperationFlag.COPY;
        }
        private void cancelMenuItem_Click(object sender, System.EventArgs e)
        {
            // Makes the pending right-button drop do nothing.
            contextMenuFileOperationFlag = Common.ContextMenuFileOperationFlag.CANCEL;
        }

        #endregion
        /// <summary>
        /// Key state captured at DragEnter; the drop handler tests this saved value, not the key
        /// state at drop time, to detect a right-button drag.
        /// </summary>
        private int dragKeyState;
        /// <summary>
        /// Item highlighted under the cursor on the previous DragOver, so it can be deselected when
        /// the cursor moves on.
        /// </summary>
        private ListViewItem beforSelectItem;
        /// <summary>
        /// Snapshot of the selection taken at DragEnter, so that hover highlighting never deselects
        /// items that were selected before the drag came in.
        /// </summary>
        ArrayList selectItems = new ArrayList();
        /// <summary>
        /// Eventハンドラー)  マウスが重なったら実行
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListViewDragEnter(object sender, DragEventArgs e)
        {
            // A subscriber to OverrideListViewDragEnter replaces all of the logic below.
            if (OverrideListViewDragEnter != null)
                OverrideListViewDragEnter(this, e);
            else
            {
                dragKeyState = e.KeyState;
                // Accepts shell file lists and FilePathWithArchiveFunctions, the format
                // ListViewItemDrag emits for archive contents; any other data leaves Effect
                // unchanged, so the drop is refused.
                if (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(typeof(FilePathWithArchiveFunctions)))
                {
                    // Cleared first so that the snapshot from an earlier drag does not survive
                    // into this one.
                    selectItems.Clear();
                    foreach (ListViewItem item in this.SelectedItems)
                    {
                        selectItems.Add(item);
                    }
                    // No item is hovered yet at the start of a new drag.
                    beforSelectItem = null;
                    // Both effects are offered; the actual operation is chosen only at drop time.
                    e.Effect = System.Windows.Forms.DragDropEffects.Copy | System.Windows.Forms.DragDropEffects.Move;
                }
            }
        }
        /// <summary>
        /// Eventハンドラー) マウスが重なった時に実行します。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListViewDragOver(object sender, DragEventArgs e)
        {
            // A subscriber to OverrideListViewDragOver replaces the hover highlighting below.
            if (OverrideListViewDragOver != null)
                OverrideListViewDragOver(this, e);
            else
            {
                // Drag coordinates are in screen space and must be converted before hit testing.
                Point p = ((ListView)sender).PointToClient(new Point(e.X, e.Y));
                // Null when the cursor is over empty space, in which case nothing new is
                // highlighted.
                ListViewItem nowItem = ((ListView)sender).GetItemAt(p.X, p.Y);
                //Drop先の決定
                if (nowItem != null)
                    nowItem.Selected = true;
                // Example: the cursor moves from item A to item B; B is now selected and A is
                // deselected, unless A was in the snapshot taken at DragEnter.
                if (beforSelectItem != null)
                    if (beforSelectItem != nowItem)
                        if (!StaticFunctions.CheckExistObjectInIEnumerable(beforSelectItem, selectItems))
                            beforSelectItem.Selected = false;
                // Remembered even when null, so the next pass compares against the right item.
                beforSelectItem = nowItem;
            }
        }
        /// <summary>
        /// Eventハンドラー) ドラックアンドドロップ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListViewDragDrop(object sender, DragEventArgs e)
        {

            // A subscriber to OverrideListViewDragDrop replaces both drop paths below.
            if (OverrideListViewDragDrop != null)
                OverrideListViewDragDrop(this, e);
            else
            {
                //fPWAFからDropしたら

                if (e.Data.GetDataPresent(typeof(FilePathWithArchiveFunctions)))
                {
                    // Archive entries dragged from this or another such control; they are
                    // extracted through FileCopyFromfPWAF, not moved.
                    FilePathWithArchiveFunctions fPWAFs = (FilePathWithArchiveFunctions)e.Data.GetData(typeof(FilePathWithArchiveFunctions));
                    string dropedFolderPath;
                    // Screen to client conversion for hit testing the drop target.
                    Point p = ((ListView)sender).PointToClient(new Point(e.X, e.Y));
                    // Null means the drop landed on empty space, so the current location itself is
                    // the target.
                    ListViewItem nowItem = ((ListView)sender).GetItemAt(p.X, p.Y);
                    //Dropしたところがルートだった時
                    if (nowItem == null)
                    {
                        // The root view holds drives and shortcuts and has no folder to drop into.
                        if (this.FilePathWithArchiveFunctionValue.Path == "") //ルートでDropしていたら
                            return;
                        // A drop on empty space is accepted only when the current location is a
                        // plain folder, so archive views reject it.
                        if (this.FilePathWithArchiveFunctionValue.TTFACCFileType != TTFACCFileType.Folder)
                            return;
                        dropedFolderPath = this.FilePathWithArchiveFunctionValue.Path;
                    }
                    else
                    {
                        // Tag is cast to FilePathWithArchiveFunction; only Folder items are valid
                        // targets, and archive files and every other type end the drop.
                        FilePathWithArchiveFunction nowFPWAF = (FilePathWithArchiveFunction)nowItem.Tag;
                        if (nowFPWAF.TTFACCFileType == TTFACCFileType.CanExtractArchiveFile)
                            return;
                        else if (nowFPWAF.TTFACCFileType == TTFACCFileType.Folder)
                            dropedFolderPath = nowFPWAF.Path;
                        else
                            return;
                    }
                    // Ensures a trailing backslash before extraction, e.g. "C:\Temp" becomes
                    // "C:\Temp\"; drive entries such as "C:\" are left as they are.
                    if (dropedFolderPath[dropedFolderPath.Length - 1] != '\\')
                        dropedFolderPath += '\\';
                    //移動先にファイル・フォルダを作成
                    FilePathControl.FileCopyFromfPWAF(dropedFolderPath, fPWAFs, this.susieCenterControl,this.Handle);
                }

                //普通のDropしたら
                else if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    // Full paths of the dropped files, as placed by the shell or by
                    // ListViewItemDrag.
                    string[] srcFilePaths = (string[])e.Data.GetData(DataFormats.FileDrop);

                    string dropedFolderPath;
                    Point p = ((ListView)sender).PointToClient(new Point(e.X, e.Y));
                    // Without a right-button drag, the first two characters of target and first
                    // source are compared case-insensitively: "C:\Dst" with "c:\src\a.txt" moves,
                    // "D:\Dst" with "C:\a.txt" copies. Only the first source path is compared.
                    SHFileOperationFlag shFileOperationFlag;

                    ListViewItem nowItem = ((ListView)sender).GetItemAt(p.X, p.Y);
                    //Dropしたところがルートだった時
                    if (nowItem == null)
                    {
                        if (this.FilePathWithArchiveFunctionValue.Path == "") //ルートでDropしていたら
                            return;
                        if (this.FilePathWithArchiveFunctionValue.TTFACCFileType != TTFACCFileType.Folder)
                            return;
                        dropedFolderPath = this.FilePathWithArchiveFunctionValue.Path;
                    }
                    else
                    {
                        // Same target rules as the archive path, except that dropping onto a file
                        // item launches it.
                        FilePathWithArchiveFunction nowFPWAF = (FilePathWithArchiveFunction)nowItem.Tag;
                        if (nowFPWAF.TTFACCFileType == TTFACCFileType.CanExtractArchiveFile)
                        {
                            // Every plain file in a folder listing is typed CanExtractArchiveFile,
                            // so dropping onto any file starts it with the dropped paths as
                            // arguments.
                            String targetFilePaths = String.Empty;

                            // Each path is quoted and followed by a space, e.g. a.txt and b c.txt
                            // give "a.txt" "b c.txt" with a trailing space.
                            foreach (String s in srcFilePaths)
                            {
                                targetFilePaths += '"' + s + "\" ";
                            }

                            // Starts the target file with the argument string built above; no copy
                            // or move takes place for this drop.
                            System.Diagnostics.Process.Start(nowFPWAF.Path, targetFilePaths);
                            return;
                        }
                        else if (nowFPWAF.TTFACCFileType == TTFACCFileType.Folder)
                            dropedFolderPath = nowFPWAF.Path;
                        else
                            return;
                    }
                    //移動か、コピーか選んで。
                    if ((dragKeyState & 2) == 2)   //右が押されたら
                    {
                        // Reset first, so that dismissing the menu without a choice counts as
                        // cancel.
                        this.contextMenuFileOperationFlag = Common.ContextMenuFileOperationFlag.CANCEL;
                        p = this.PointToClient(new Point(e.X, e.Y));
                        // Shown at the drop point in client coordinates.
                        contextMenu.Show(this, p);
                        // Pumps pending messages so that the chosen item's Click handler can set
                        // the flag before it is read below.
                        Application.DoEvents();
                        // CANCEL, or any value other than COPY and MOVE, ends the drop without a
                        // file operation.
                        if (this.contextMenuFileOperationFlag == Common.ContextMenuFileOperationFlag.CANCEL)
                            return;
                        else if (this.contextMenuFileOperationFlag == Common.ContextMenuFileOperationFlag.COPY)
                            shFileOperationFlag = SHFileOperationFlag.FO_COPY;
                        else if (this.contextMenuFileOperationFlag == Common.ContextMenuFileOperationFlag.MOVE)
                            shFileOperationFlag = SHFileOperationFlag.FO_MOVE;
                        else
                            return;
                    }
                    else if (String.Compare(dropedFolderPath.Substring(0, 2), srcFilePaths[0].Substring(0, 2), true) == 0)
                        shFileOperationFlag = SHFileOperationFlag.FO_MOVE;
                    else
                        shFileOperationFlag = SHFileOperationFlag.FO_COPY;

                    //移動先にファイル・フォルダを作成
                    StaticFunctions.SHFileOperation(this.Handle, srcFilePaths, dropedFolderPath, shFileOperationFlag);
                }
            }
        }

        /// <summary>
        /// Eventハンドラー) ドラッグ時に実行されます。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListViewItemDrag(object sender, ItemDragEventArgs e)
        {   
            //OverrideListViewItemDragのイベントが登録されていたら
            if (OverrideListViewItemDrag != null)
                OverrideListViewItemDrag(this, e);
            else
            {
                // Nothing can be dragged out of the root view.
                if (FilePathWithArchiveFunctionValue.Path == "") //ルートだったら
                    return;
                // CandoAll covers the root and the network listing, whose entries are not files.
                if (FilePathWithArchiveFunctionValue.TTFACCFileType == TTFACCFileType.CandoAll)
                    return;
                // The shares of a PC are not dragged either.
                if (FilePathWithArchiveFunctionValue.TTFACCFileType == TTFACCFileType.Network)
                    return;
                FilePathWithArchiveFunctions draggedFilePaths;
                FilePathWithArchiveFunction fPWAF;
                // Inside an archive, or with an archive file as the location, the selection is
                // dragged as FilePathWithArchiveFunctions with Copy only. A drop handler like
                // ListViewDragDrop extracts these entries instead of moving them.
                if ((FilePathWithArchiveFunctionValue.LibraryPath != null) || (FilePathWithArchiveFunctionValue.TTFACCFileType == TTFACCFileType.CanExtractArchiveFile))
                {
                    draggedFilePaths = new FilePathWithArchiveFunctions();
                    foreach (ListViewItem item in this.SelectedItems)
                    {
                        // With as, a Tag that is not a FilePathWithArchiveFunction becomes null
                        // and is appended as null.
                        fPWAF = item.Tag as FilePathWithArchiveFunction;
                        draggedFilePaths.AppendFilePathWithArchiveFunction(fPWAF);
                    }
                    // An empty selection starts no drag.
                    if (draggedFilePaths.Count != 0)
                        this.DoDragDrop(draggedFilePaths, DragDropEffects.Copy);
                }
                else
                {
                    // A plain folder location is dragged as a shell FileDrop list, so other
                    // programs can take it and the operation can be copy, move or link.
                    DataObject data = new DataObject();
                    // Sized to the selection; an entry is left null when its item has a
                    // LibraryPath.
                    string[] filePaths = new string[this.SelectedItems.Count];
                    for (int i = 0; i < this.SelectedItems.Count; i++)
                    {
                        ListViewItem item = this.SelectedItems[i];
                        FilePathWithArchiveFunction fpwaf = item.Tag as FilePathWithArchiveFunction;
                        if (fpwaf.LibraryPath == null)
                            filePaths[i] = fpwaf.Path;
                    }
                    // With autoConvert false the data is stored only under the FileDrop format.
                    data.SetData(DataFormats.FileDrop, false, filePaths);
                    this.DoDragDrop(data, DragDropEffects.All);
                }
            }
        }

        /// <summary>
        /// ディレクトリ以外のexeなどのファイル種類のファイルパスからファイルパスを返します。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string GetExactFilePath(string path)
        {
            // Resolves a path reported by the watcher by listing its parent with the file name as
            // search pattern, so the returned path is the one the directory listing yields. It
            // returns null when the entry no longer exists or no match is found.
            string[] ret;
            if (System.IO.Directory.Exists(path))
            {
                // Directories and files are searched separately, so a name matches only an entry
                // of the kind that exists.
                ret = System.IO.Directory.GetDirectories(System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFileName(path));
            }
            else if (System.IO.File.Exists(path))
            {
                ret = System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFileName(path));
            }
            else
            {
                // The entry vanished before the event was handled.
                return null;
            }
            // No match: null, which the Created handler treats as nothing to insert.
            if (ret.Length == 0)
                return null;
            else
                return ret[0];
        }

        #region FileWatcher
        /// <summary>
        /// ファイルシステム監視オブジェクト FileWatcher処理部 初期化
        /// </summary>
        private void InitFileSystemWatcher()
        {
            // Events come for renames, creation and deletion of files and folders, and for
            // attribute, size, last write and security changes. IncludeSubdirectories keeps its
            // default of false, so only direct children are watched.
            this.fileSystemWatcher.NotifyFilter =
                NotifyFilters.FileName |
                NotifyFilters.DirectoryName |
                NotifyFilters.Attributes |
                NotifyFilters.Size |
                NotifyFilters.LastWrite |
                NotifyFilters.Security;

            // ファイル/ディレクトリ更新時のイベントハンドラ登録
            this.fileSystemWatcher.Changed += new FileSystemEventHandler(this.FileSystemWatcherChanged);

            // ファイル/ディレクトリ作成時のイベントハンドラ登録
            this.fileSystemWatcher.Created += new FileSystemEventHandler(this.FileSystemWatcherCreated);

            // ファイル/ディレクトリ削除時のイベントハンドラ登録
            this.fileSystemWatcher.Deleted += new FileSystemEventHandler(this.FileSystemWatcherDeleted);

            // ファイル/ディレクトリリネーム時のイベントハンドラ登録
            this.fileSystemWatcher.Renamed += new RenamedEventHandler(this.FileSystemWatcherRenamed);
        }
        /// <summary>
        /// ファイルシステム監視オブジェクト ファイル/ディレクトリ更新時のイベントハンドラ
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void FileSystemWatcherChanged(object source, FileSystemEventArgs e)
        {
            // Watcher events are raised on a worker thread; Invoke re-runs this handler on the UI
            // thread and waits, since list items may be changed only there.
            if (this.InvokeRequired)
            {
                FileSystemEventHandler alert = new FileSystemEventHandler(FileSystemWatcherChanged);
                this.Invoke(alert, new object[] { source, e });
            }
            else
            {
                // The full path of the changed entry.
                String nowPath = e.FullPath;
                if (nowPath == null)
                    return;
                // Hands the path to UpdateListViewItem.
                this.UpdateListViewItem(nowPath);
            }
        }
        /// <summary>
        /// ファイルシステム監視オブジェクト ファイル/ディレクトリ作成時のイベントハンドラ
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void FileSystemWatcherCreated(object source, FileSystemEventArgs e)
        {
            // Same marshalling to the UI thread as the Changed handler.
            if (this.InvokeRequired)
            {
                FileSystemEventHandler alert = new FileSystemEventHandler(FileSystemWatcherCreated);
                this.Invoke(alert, new object[] { source, e });
            }
            else
            {
                // The path from the event.
                string defaultFileAndFolderPath = e.FullPath;
                // Looked up again, because the entry may already be gone by the time the event is
                // handled.
                string nowPath = GetExactFilePath(defaultFileAndFolderPath);

                if (nowPath == null)
                    return;
                // Stays null when the entry is neither a directory nor a file.
                ListViewItem listViewItem = null;
                //フォルダだったら
                if (Directory.Exists(nowPath))
                {
                    // A directory and a file are built by different FilePathControl factories.
                    FilePathWithArchiveFunction fpwaf = FilePathControl.GetFilePathWithArchiveFunctionFromDirectoryPath(nowPath);
                    listViewItem = InsertListViewItemFromFilePathWithArchiveFunction(fpwaf);
                }
                //フォルダではなくファイルだったら
                else if (File.Exists(nowPath))
                {
                    FilePathWithArchiveFunction fpwaf = FilePathControl.GetFilePathWithArchiveFunctionFromFilePath(nowPath);
                    listViewItem = InsertListViewItemFromFilePathWithArchiveFunction(fpwaf);
                }
                // A new item is selected and scrolled into view, e.g. the copy made by a drop.
                if (listViewItem != null)
                {
                    // Index -1 means the item is not in the list, so there is nothing to select or
                    // scroll to.
                    if (listViewItem.Index == -1)
                        return;
                    listViewItem.Selected = true;
                    this.EnsureVisible(listViewItem.Index);
                }
            }
        }
        /// <summary>
        /// ファイルシステム監視オブジェクト ファイル/ディレクトリ削除時のイベントハンドラ
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void FileSystemWatcherDeleted(object source, FileSystemEventArgs e)
        {
            // Same marshalling to the UI thread.
            if (this.InvokeRequired)
            {
                FileSystemEventHandler alert = new FileSystemEventHandler(FileSystemWatcherDeleted);
                this.Invoke(alert, new object[] { source, e });
            }
            else
            {
                // No existence check here, since the entry is already gone; the item is found by
                // its path alone.
                string nowPath = e.FullPath;
                // Null when no item has this path, and then nothing is removed.
                ListViewItem listViewItem = GetListViewItemFromPath(nowPath);
                if (listViewItem != null)
                    this.Items.Remove(listViewItem);
            }
        }
        /// <summary>
        /// ファイルシステム監視オブジェクト ファイル/ディレクトリ名称変更時のイベントハンドラ
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void FileSystemWatcherRenamed(object source, RenamedEventArgs e)
        {
            // Same marshalling to the UI thread.
            if (this.InvokeRequired)
            {
                RenamedEventHandler alert = new RenamedEventHandler(FileSystemWatcherRenamed);
                this.Invoke(alert, new object[] { source, e });
            }
            else
            {
                // The new full path after the rename.
                string nowPath = e.FullPath;
                if (nowPath == null)
                    return;
                // Both old and new paths are passed, so the existing item can be found by its old
                // path.
                this.UpdateListViewItem(e.OldFullPath, nowPath);
            }
        }

        #endregion

        /// <summary>
        /// ファイルシステム監視オブジェクト
        /// </summary>
        public System.IO.FileSystemWatcher FileSystemWatcher
        {
            // The same object as the public field.
            get { return fileSystemWatcher; }
        }

        /// <summary>
        /// ListViewの更新を通知します。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpDatedListViewMethod(object sender, EventArgs e)
        {
            // Raises UpDatedListView with the given sender and arguments, if anyone has
            // subscribed.
            if (UpDatedListView != null)
                UpDatedListView(sender, e);
        }

        /// <summary>
        /// 現在のパス・相対パス・ファイルの種類・ファイルサイズ・書き込み時間などのプロパティ
        /// </summary>
        public FilePathWithArchiveFunction FilePathWithArchiveFunctionValue
        {
            // Order matters: store, stop the watcher, rebuild, then point the watcher at the new
            // path. Stopping first keeps events from the old folder out while the items are
            // cleared and refilled.
            set
            {
                filePathWithArchiveFunction = value;
                // Stops events from the previous location.
                this.fileSystemWatcher.EnableRaisingEvents = false;
                // SetListView reads the field stored just above.
                SetListView();
                //監視対象としたい対象のディレクトリのパスを指定
                try
                {
                    // The setter throws for a path that is not an existing directory, such as the
                    // root "" or an archive file, and the catch leaves watching off. A null value
                    // also ends up in the catch, and SetListView then leaves the items as they
                    // were.
                    this.fileSystemWatcher.Path = filePathWithArchiveFunction.Path;
                    // Only Folder locations are watched, including network shares, which are typed
                    // Folder.
                    if (filePathWithArchiveFunction.TTFACCFileType == TTFACCFileType.Folder)
                        this.fileSystemWatcher.EnableRaisingEvents = true;
                }
                catch
                {
                    this.fileSystemWatcher.EnableRaisingEvents = false;
                }
            }
            get
            {
                // May be null until a location is set.
                return filePathWithArchiveFunction;
            }
        }
        /// <summary>
        /// 現在のパス(SOLTATOR.FPWAF.FilePathWithArchiveFunction)を設定・取得します。(Value List ComTreeの参照)
        /// </summary>
        public string FolderOrArchivePath
        {
            // Null only clears the stored location, without a rebuild or a change to the watcher;
            // "" builds the root, typed CandoAll with an empty Path; any other path is resolved by
            // FilePathControl.
            set
            {
                if (value == null)
                    filePathWithArchiveFunction = null;
                else
                {
                    FilePathWithArchiveFunction newFPWAF;
                    if (value == "")
                    {
                        newFPWAF = new FilePathWithArchiveFunction();
                        newFPWAF.Path = "";
                        newFPWAF.TTFACCFileType = TTFACCFileType.CandoAll;
                    }
                    else
                        newFPWAF = FilePathControl.GetFilePathWithArchiveFunctionFromPath(value);
                    this.FilePathWithArchiveFunctionValue = newFPWAF;
                }
            }
            get
            {
                // Null when no location has been set.
                if (filePathWithArchiveFunction == null)
                    return null;
                else
                    return filePathWithArchiveFunction.Path;
            }
        }

        /// <summary>
        /// フォルダを表示するかどうか
        /// </summary>
        public bool VisibleFolder
        {
            // Takes effect at the next SetListView, not right away.
            set { visibleFolder = value; }
            get { return visibleFolder; }
        }
        /// <summary>
        /// Susieを関連づけるコントロール
        /// </summary>
        public SusieCenterControl SusieCenterControl
        {
            // Used by the archive listing and by extraction on drop.
            set { susieCenterControl = value; }
            get { return susieCenterControl; }
        }
        /// <summary>
        /// ファイルの名称を変更する前のファイル名
        /// </summary>
        private string labelEditBeforeFilePath;

        /// <summary>
        /// ListView上でファイルの名称を変更する前に起こるイベントハンドラ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListView_BeforeLabelEdit(object sender, LabelEditEventArgs e)
        {
            // Renaming is refused in the network machine list and inside archives.
            FileFolderListView3 ffl3 = sender as FileFolderListView3;
            if (ffl3.FilePathWithArchiveFunctionValue.Path == Common.MyNetwork)  //マイ ネットワークのとき
            {
                e.CancelEdit = true;
                return;
            }

            // A LibraryPath means the location is inside an archive.
            if (ffl3.FilePathWithArchiveFunctionValue.LibraryPath != null)  //中のファイルのとき
            {
                e.CancelEdit = true;
                return;
            }
            //ファイル名を前のファイル名にします。
            labelEditBeforeFilePath = e.Label;
        }
        /// <summary>
        /// ListView上でファイルの名称を変更した後に起こるイベントハンドラ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListView_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            // The item's text is the new name, and the destination path is built next to its
            // source in the current folder.
            FileFolderListView3 ffl3 = sender as FileFolderListView3;
            // An unchanged label, or any label in the root view (drives, desktop), is cancelled, so
            // no rename call is made.
            if (labelEditBeforeFilePath == e.Label || ffl3.FilePathWithArchiveFunctionValue.Path == Common.RootPath)
            {
                e.CancelEdit = true;
                return;
            }
            string sourceFile, destinationFile;
            // Adds a backslash only when the folder path lacks one: "C:\" + "new.txt" gives
            // "C:\new.txt", and "C:\Dir" + "new.txt" gives "C:\Dir\new.txt".
            if (ffl3.FilePathWithArchiveFunctionValue.Path[ffl3.FilePathWithArchiveFunctionValue.Path.Length - 1] == '\\')
            {
                destinationFile = ffl3.FilePathWithArchiveFunctionValue.Path + e.Label;
            }
            else
            {
                destinationFile = ffl3.FilePathWithArchiveFunctionValue.Path + "\\" + e.Label;
            }
            // The source path comes from the edited item's Tag.
            FilePathWithArchiveFunction fpwaf = ffl3.Items[e.Item].Tag as FilePathWithArchiveFunction;
            sourceFile = fpwaf.Path;
            // Renaming onto an existing file or folder is refused, and cancelling puts the old
            // label back.
            if (System.IO.File.Exists(destinationFile) || System.IO.Directory.Exists(destinationFile))
            {
                MessageBox.Show("既に存在します。名前の変更は出来ません。");
                e.CancelEdit = true;
            }
            else
            {
                // Plain files, typed CanExtractArchiveFile in folder listings, and folders are
                // renamed with MoveFile; a return of 0 cancels the edit so the label matches what
                // is on disk.
                if (fpwaf.TTFACCFileType == TTFACCFileType.CanExtractArchiveFile)
                {
                    try
                    {
                        // Zero from MoveFile is taken as failure.
                        if (WindowsAPI.MoveFile(sourceFile, destinationFile) == 0)
                            e.CancelEdit = true;
                    }
                    catch
                    {
                        e.CancelEdit = true;
                    }
                }
                else if (fpwaf.TTFACCFileType == TTFACCFileType.Folder)
                {
                    // Same check for folders, without the try.
                    if (WindowsAPI.MoveFile(sourceFile, destinationFile) == 0)
                        e.CancelEdit = true;
                }
                else
                    e.CancelEdit = true;
            }
        }

        /// <summary>
        /// 外部よりListViewを設定する
        /// </summary>
        /// <returns></returns>
        public bool SetListView()
        {
            // Clears the items and fills them by location kind: a folder inside an archive, the
            // root drive list, a folder, an archive file, a PC's shares, then the network machine
            // list. Most branches raise UpDatedListView when done; the result is false for an
            // unset location or an unreadable folder and true otherwise.
            if (filePathWithArchiveFunction == null)
                return false;
            if (filePathWithArchiveFunction.Path == null)
                return false;
            this.Items.Clear();
            // With a LibraryPath, Path names a folder inside the archive; the whole archive is
            // read and then filtered down to that folder.
            if (this.filePathWithArchiveFunction.LibraryPath != null)  //アーカイブなら
            {
                FilePathWithArchiveFunctions fpwafsTop = FilePathControl.GetFilePathWithArchiveFunctionsFromLibraryFile(susieCenterControl, filePathWithArchiveFunction.LibraryPath);
                FilePathWithArchiveFunctions fpwafs;
                // ShowFolderAndKnown keeps subfolders, and ShowOnlyKnown lists only entries the
                // filter recognises.
                if (visibleFolder == true)
                    fpwafs = FilePathControl.GetFilePathWithArchiveFunctions_FAF_FromLibraryFolder(fpwafsTop, filePathWithArchiveFunction.Path, FilePathControl.FileFolderEnum.ShowFolderAndKnown);
                else
                    fpwafs = FilePathControl.GetFilePathWithArchiveFunctions_FAF_FromLibraryFolder(fpwafsTop, filePathWithArchiveFunction.Path, FilePathControl.FileFolderEnum.ShowOnlyKnown);
                // Nothing matched; listeners are still told that the list changed.
                if (fpwafs == null)
                {
                    this.UpDatedListViewMethod(this, EventArgs.Empty);
                    this.EndUpdate();
                    return true;
                }
                foreach (FilePathWithArchiveFunction fpwaf in fpwafs)
                    this.InsertListViewItemFromFilePathWithArchiveFunction(fpwaf);
                this.UpDatedListViewMethod(this, EventArgs.Empty);
                this.EndUpdate();
            }
            //マイ コンピューターだったら
            else if (filePathWithArchiveFunction.TTFACCFileType == TTFACCFileType.CandoAll && filePathWithArchiveFunction.Path == Common.RootPath)
            {
                // One Folder item per logical drive, e.g. "C:\", then the desktop folder and a
                // Common.MyNetwork entry typed CandoAll, which opens into the network branch
                // below.
                string[] drvs = Directory.GetLogicalDrives();
                foreach (string driveStr in drvs)
                {
                    FilePathWithArchiveFunction fpwaf = new FilePathWithArchiveFunction();
                    fpwaf.Path = driveStr;
                    fpwaf.FileName = driveStr;
                    fpwaf.TTFACCFileType = TTFACCFileType.Folder;
                    // new DateTime() is DateTime.MinValue, used for entries that have no time of
                    // their own.
                    fpwaf.WriteTime = new DateTime();

                    this.InsertListViewItemFromFilePathWithArchiveFunction(fpwaf);
                }
                FilePathWithArchiveFunction desktopFPWAF = new FilePathWithArchiveFunction();
                // The desktop is added by its real folder path, so it opens like any other folder.
                desktopFPWAF.Path = System.Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                desktopFPWAF.FileName = Path.GetFileName(desktopFPWAF.Path);
                desktopFPWAF.TTFACCFileType = TTFACCFileType.Folder;
                desktopFPWAF.WriteTime = new DateTime();
                this.InsertListViewItemFromFilePathWithArchiveFunction(desktopFPWAF);

                // Name and path are both the Common.MyNetwork text, which the CandoAll branch and
                // BeforeLabelEdit compare against.
                FilePathWithArchiveFunction myNetworkFPWAF = new FilePathWithArchiveFunction();
                myNetworkFPWAF.FileName = Common.MyNetwork;
                myNetworkFPWAF.Path = Common.MyNetwork;
                myNetworkFPWAF.TTFACCFileType = TTFACCFileType.CandoAll;
                myNetworkFPWAF.WriteTime = new DateTime();
                this.InsertListViewItemFromFilePathWithArchiveFunction(myNetworkFPWAF);
            }
            //フォルダだったら
            else if (filePathWithArchiveFunction.TTFACCFileType == TTFACCFileType.Folder)
            {
                // Stops redrawing during the bulk insert; each exit from this branch calls
                // EndUpdate.
                this.BeginUpdate();
                DirectoryInfo dirInfo;
                try
                {
                    // The constructor throws for a malformed path; that case returns false with
                    // the list left empty.
                    dirInfo = new DirectoryInfo(filePathWithArchiveFunction.Path);
                }
                catch
                {
                    this.UpDatedListViewMethod(this, EventArgs.Empty);
                    this.EndUpdate();
                    return false;
                }
                // Folders are inserted before files, so they come first in insertion order.
                if (visibleFolder == true)  //フォルダを表示させるなら
                {
                    try
                    {
                        // GetDirectories can throw, for example for a folder that is missing or
                        // access-denied; the list then stays partly filled and false is returned.
                        foreach (DirectoryInfo di in dirInfo.GetDirectories())
                        {
                            FilePathWithArchiveFunction fpwaf = new FilePathWithArchiveFunction();
                            fpwaf.Path = di.FullName;
                            fpwaf.FileName = di.Name;
                            fpwaf.TTFACCFileType = TTFACCFileType.Folder;
                            fpwaf.WriteTime = di.LastWriteTime;
                            this.InsertListViewItemFromFilePathWithArchiveFunction(fpwaf);
                        }
                    }
                    catch
                    {
                        this.UpDatedListViewMethod(this, EventArgs.Empty);
                        this.EndUpdate();
                        return false;
                    }
                }
                try
                {
                    foreach (FileInfo fi in dirInfo.GetFiles())
                    {
                        FilePathWithArchiveFunction fpwaf = new FilePathWithArchiveFunction();
                        fpwaf.Path = fi.FullName;
                        fpwaf.FileName = fi.Name;
                        // Every plain file gets this type whatever its extension, which lets it be
                        // renamed and started when files are dropped onto it.
                        fpwaf.TTFACCFileType = TTFACCFileType.CanExtractArchiveFile;
                        fpwaf.WriteTime = fi.LastWriteTime;
                        // Only files carry a size; folder entries leave FileSize unset.
                        fpwaf.FileSize = fi.Length;
                        this.InsertListViewItemFromFilePathWithArchiveFunction(fpwaf);
                    }
                }
                catch
                {
                    this.UpDatedListViewMethod(this, EventArgs.Empty);
                    this.EndUpdate();
                    return false;
                }
                this.UpDatedListViewMethod(this, EventArgs.Empty);
                this.EndUpdate();
            }
            //ファイルだったら実質書庫
            else if (File.Exists(filePathWithArchiveFunction.Path) == true)
            {
                // An existing file that is not a folder is shown as the top of an archive, with
                // the root "" of its contents listed.
                FilePathWithArchiveFunctions fpwafsTop = FilePathControl.GetFilePathWithArchiveFunctionsFromLibraryFile(susieCenterControl, filePathWithArchiveFunction.Path);
                FilePathWithArchiveFunctions fpwafs;
                if (visibleFolder == true)  //フォルダを表示させるなら
                    fpwafs = FilePathControl.GetFilePathWithArchiveFunctions_FAF_FromLibraryFolder(fpwafsTop, "", FilePathControl.FileFolderEnum.ShowFolderAndKnown);
                else	//フォルダを表示しなくていいなら
                    fpwafs = FilePathControl.GetFilePathWithArchiveFunctions_FAF_FromLibraryFolder(fpwafsTop, "", FilePathControl.FileFolderEnum.ShowOnlyKnown);
                //HFIが読めたファイルかどうか
                if (fpwafsTop != null)
                    //フォルダとファイルの一覧作成
                    foreach (FilePathWithArchiveFunction fpwaf in fpwafs)
                        this.InsertListViewItemFromFilePathWithArchiveFunction(fpwaf);
                this.UpDatedListViewMethod(this, EventArgs.Empty);
                this.EndUpdate();
            }
            else if (filePathWithArchiveFunction.TTFACCFileType == TTFACCFileType.Network)  //pcだったら
            {
                // For a PC path such as "\\PC", each disk share becomes a Folder item.
                PCShares pCShares = new PCShares();
                pCShares.Create(filePathWithArchiveFunction.Path);
                foreach (SHARE_INFO_2 share_info_2 in pCShares)
                {
                    if (share_info_2.ShareType == ShareTypeFlag.Disk)
                    {
                        // E.g. "\\PC" + '\\' + "Docs" gives "\\PC\Docs", and GetFileName then
                        // yields "Docs" for the label.
                        string sPath = filePathWithArchiveFunction.Path + '\\' + share_info_2.NetName;
                        FilePathWithArchiveFunction fpwaf = new FilePathWithArchiveFunction();
                        fpwaf.Path = sPath;
                        fpwaf.TTFACCFileType = TTFACCFileType.Folder;
                        fpwaf.FileName = System.IO.Path.GetFileName(fpwaf.Path);
                        fpwaf.WriteTime = new DateTime();
                        this.InsertListViewItemFromFilePathWithArchiveFunction(fpwaf);
                    }

                }
                this.UpDatedListViewMethod(this, EventArgs.Empty);
                this.EndUpdate();
            }
            else if (filePathWithArchiveFunction.TTFACCFileType == TTFACCFileType.CandoAll)  //ネットワークだったら
            {
                // The root is caught earlier, so here only the Common.MyNetwork entry lists
                // machines, each as "\\name" typed Network.
                if (filePathWithArchiveFunction.Path == Common.MyNetwork)
                {
                    NetWorkPCs netWorkPCs = new NetWorkPCs();
                    netWorkPCs.Create();
                    foreach (string pcName in netWorkPCs)
                    {
                        FilePathWithArchiveFunction fpwaf = new FilePathWithArchiveFunction();
                        fpwaf.Path = @"\\" + pcName;
                        fpwaf.FileName = pcName;
                        fpwaf.TTFACCFileType = TTFACCFileType.Network;
                        fpwaf.WriteTime = new DateTime();
                        this.InsertListViewItemFromFilePathWithArchiveFunction(fpwaf);
                    }
                }
                this.UpDatedListViewMethod(this, EventArgs.Empty);
                this.EndUpdate();
            }
            // Also reached when no branch matched, in which case the list is simply left empty.
            return true;
        }
    }
}
