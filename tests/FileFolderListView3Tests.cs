/*
 * Tests the folder and archive list control end to end in a real, shown form against a fresh
 * temporary folder per test. TestListView builds the control as the example does and acts like a
 * user by calling its protected handlers; menus and message boxes are answered later from a thread
 * or timer, because the handlers stay inside them until they close. Several tests expect a
 * Unix-like host, with a shell script, a second folder under /var/tmp and a share configuration
 * named by SMB_CONF_PATH, and archive tests need a plug-in that reads ZIP files.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SOLTATOR.FPWAF;
using SOLTATOR.SusieControl;
using Xunit;

namespace SOLTATOR.CommonControl.Tests
{
    /// <summary>
    /// FileFolderListView3 set up as the example sets it up, in a shown form, with its protected event handlers reachable.
    /// </summary>
    public class TestListView : FileFolderListView3
    {
        /// <summary>
        /// Owned by the view and disposed with it.
        /// </summary>
        public Form Form = new Form();

        /// <summary>
        /// The form is shown before the path is assigned, so the first listing happens on a created
        /// control.
        /// </summary>
        public TestListView(string path)
        {
            SusieCenterControl susieCenterControl = new SusieCenterControl();
            susieCenterControl.PluginFolder = AppDomain.CurrentDomain.BaseDirectory;
            Dock = DockStyle.Fill;
            VisibleFolder = true;
            LabelEdit = true;
            SusieCenterControl = susieCenterControl;
            Form.StartPosition = FormStartPosition.Manual;
            // Fixed position and size make item bounds, and the screen points Drop and DragOut
            // compute, repeatable.
            Form.Bounds = new System.Drawing.Rectangle(0, 0, 600, 400);
            Form.Controls.Add(this);
            Form.Show();
            FolderOrArchivePath = path;
        }
        public string[] Texts
        {
            get { return Items.Cast<ListViewItem>().Select(item => item.Text).ToArray(); }
        }
        public ListViewItem Item(string text)
        {
            // Single throws when no item or several items have the text, failing the test early.
            return Items.Cast<ListViewItem>().Single(item => item.Text == text);
        }
        /// <summary>
        /// Edits the label as a user does; label null leaves it unchanged. Returns whether the edit was cancelled.
        /// </summary>
        public bool Rename(string text, string label)
        {
            // BeforeLabelEdit may cancel at once; otherwise AfterLabelEdit gets either the new
            // label or, for null, args without a label, as when an edit ends unchanged.
            int index = Item(text).Index;
            LabelEditEventArgs e = new LabelEditEventArgs(index);
            OnBeforeLabelEdit(e);
            if (e.CancelEdit)
                return true;
            e = label == null ? new LabelEditEventArgs(index) : new LabelEditEventArgs(index, label);
            OnAfterLabelEdit(e);
            // The control refuses an edit by setting CancelEdit, which the tests read as true.
            return e.CancelEdit;
        }
        /// <summary>
        /// Drags the data in with the mouse buttons of keyState and drops it onto the item with the text, or onto empty space.
        /// </summary>
        public void Drop(object data, string text, int keyState = 1)
        {
            // Plain data is wrapped, so archive entry lists can be dropped as well as file lists.
            IDataObject dataObject = data as IDataObject ?? new DataObject(data);
            // The point is 5 pixels inside the item's top-left corner, or 5 pixels in from the
            // bottom-left of the client area to hit empty space.
            System.Drawing.Point point = PointToScreen(text == null ? new System.Drawing.Point(5, ClientSize.Height - 5) : Item(text).Bounds.Location + new System.Drawing.Size(5, 5));
            // keyState 1 is the left button and 2 the right; the drop itself carries no keys and
            // proposes Copy.
            OnDragEnter(new DragEventArgs(dataObject, keyState, point.X, point.Y, DragDropEffects.All, DragDropEffects.None));
            OnDragDrop(new DragEventArgs(dataObject, 0, point.X, point.Y, DragDropEffects.All, DragDropEffects.Copy));
        }
        /// <summary>
        /// Drags the selected items out over this list; returns what the drag carried and allowed, or null when no drag started.
        /// </summary>
        public DragEventArgs DragOut()
        {
            DragEventArgs entered = null;
            // The control's own drag-enter event records what the drag carried, and the
            // query-continue handler cancels at once so the drag loop ends.
            OverrideListViewDragEnter += (sender, e) => entered = e;
            OverrideListViewQueryContinueDrag += (sender, e) => e.Action = DragAction.Cancel;
            // The cursor is placed over the list so the drag enters it immediately.
            Cursor.Position = PointToScreen(new System.Drawing.Point(50, 50));
            // With nothing selected the item is null; entered stays null when the control starts
            // no drag.
            OnItemDrag(new ItemDragEventArgs(MouseButtons.Left, SelectedItems.Count > 0 ? SelectedItems[0] : null));
            return entered;
        }
        /// <summary>
        /// Clicks the item of the next context menu that opens, as a user does.
        /// </summary>
        public void ClickMenuItemLater(int index)
        {
            // The menu is private, so reflection reads it now; the click is scheduled from another
            // thread.
            Menu menu = (Menu)typeof(FileFolderListView3).GetField("contextMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
            new Thread(() =>
            {
                // The wait lets the menu open; BeginInvoke then runs the click on the UI thread
                // while the menu's loop pumps messages.
                Thread.Sleep(500);
                BeginInvoke((MethodInvoker)delegate
                {
                    menu.MenuItems[index].PerformClick();
                    // Clicking leaves the menu's loop running, so its internal tracker is
                    // deactivated to end it and let the drop return.
                    object tracker = typeof(Menu).GetProperty("Tracker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(menu);
                    tracker.GetType().GetMethod("Deactivate", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(tracker, null);
                });
            }).Start();
        }
        /// <summary>
        /// Closes the next message box that opens, as a user does.
        /// </summary>
        public void CloseMessageBoxLater()
        {
            // A UI timer ticks only while messages are pumped, which an open message box does.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 300;
            timer.Tick += delegate
            {
                // ToList copies the forms because closing one changes Application.OpenForms; every
                // form other than the view's own is closed and the timer stopped.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => form != Form).ToList())
                {
                    timer.Stop();
                    form.Close();
                }
            };
            timer.Start();
        }
        protected override void Dispose(bool disposing)
        {
            // The form is disposed after the control.
            base.Dispose(disposing);
            Form.Dispose();
        }
    }

    public class FileFolderListView3Tests : IDisposable
    {
        /// <summary>
        /// xUnit makes one instance per test, so each test gets its own uniquely named folder.
        /// </summary>
        private string folder = Path.Combine(Path.GetTempPath(), "ffl3-" + Guid.NewGuid().ToString("N"));

        public FileFolderListView3Tests()
        {
            Directory.CreateDirectory(folder);
        }
        public void Dispose()
        {
            // Removes the folder and everything a test left in it.
            Directory.Delete(folder, true);
        }
        /// <summary>
        /// A name ending in '/' makes only the folder; otherwise parent folders are created and the
        /// file gets the text. Make("src/a.txt") returns the file path and Make("sub/") the folder
        /// path without the slash.
        /// </summary>
        private string Make(string name, string text = "x")
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!name.EndsWith("/"))
                File.WriteAllText(path, text);
            return path.TrimEnd('/');
        }
        private string MakeZip()
        {
            string path = Path.Combine(folder, "arc.zip");
            using (ZipArchive zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                // A top file, a folder and a nested folder give archive listings something at each
                // level; each entry holds "in " plus its own name, so tests can tell which entry
                // landed where.
                foreach (string name in new[] { "a.txt", "sub/b.txt", "sub/deep/c.txt" })
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open()))
                        writer.Write("in " + name);
            }
            return path;
        }
        private static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 200 times at 50 ms, about 10 seconds, pumping messages so disk-change
            // updates reach the list; the last check decides.
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return condition();
        }

        [Fact]
        public void OpenFolder_ListsSubfoldersFirstThenFiles()
        {
            Make("sub/");
            Make("a.txt");
            Make("b.png");
            using (TestListView view = new TestListView(folder))
            {
                // The constructor already opened the folder; reassigning the same path must raise
                // exactly one update.
                int updated = 0;
                view.UpDatedListView += delegate { updated++; };
                view.FolderOrArchivePath = folder;
                Assert.Equal(1, updated);
                Assert.Equal("sub", view.Texts[0]);
                // Files are compared sorted, since their order is not asserted.
                Assert.Equal(new[] { "a.txt", "b.png" }, view.Texts.Skip(1).OrderBy(text => text));
                FilePathWithArchiveFunction sub = (FilePathWithArchiveFunction)view.Items[0].Tag;
                Assert.Equal(Path.Combine(folder, "sub"), sub.Path);
                Assert.Equal(TTFACCFileType.Folder, sub.TTFACCFileType);
                Assert.Equal(TTFACCFileType.CanExtractArchiveFile, ((FilePathWithArchiveFunction)view.Item("a.txt").Tag).TTFACCFileType);

                // With folders hidden, reopening drops the subfolder.
                view.VisibleFolder = false;
                view.FolderOrArchivePath = folder;
                Assert.DoesNotContain("sub", view.Texts);
            }
        }

        [Fact]
        public void ExtensionFilter_ListsOnlyMatchingFilesAndKeepsItOnABadString()
        {
            Make("a.txt");
            Make("b.PNG");
            Make("c.doc");
            using (TestListView view = new TestListView(folder))
            {
                // Patterns ignore case, so "b.PNG" matches \.png$.
                view.DisplayExtensionsString = @"\.txt$;\.png$";
                view.FolderOrArchivePath = folder;
                Assert.Equal(new[] { "a.txt", "b.PNG" }, view.Texts.OrderBy(text => text));

                // A bad pattern or an empty part after ';' throws and keeps the previous filter
                // string.
                Assert.ThrowsAny<Exception>(() => view.DisplayExtensionsString = "(");
                Assert.ThrowsAny<Exception>(() => view.DisplayExtensionsString = @"\.doc$;");
                Assert.Equal(@"\.txt$;\.png$", view.DisplayExtensionsString);
                // Reopening shows the old filter still applies.
                view.FolderOrArchivePath = folder;
                Assert.Equal(2, view.Items.Count);
            }
        }

        [Fact]
        public void RootView_ListsDrivesDesktopAndMyNetwork()
        {
            using (TestListView view = new TestListView(Common.RootPath))
            {
                // Every logical drive appears under its full name.
                foreach (string drive in Directory.GetLogicalDrives())
                    Assert.Contains(drive, view.Texts);
                Assert.Contains(Path.GetFileName(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)), view.Texts);
                // The network root is listed as an item of type CandoAll.
                Assert.Equal(TTFACCFileType.CandoAll, ((FilePathWithArchiveFunction)view.Item(Common.MyNetwork).Tag).TTFACCFileType);
            }
        }

        [Fact]
        public void LiveList_FollowsCreateRenameAndDelete()
        {
            using (TestListView view = new TestListView(folder))
            {
                // The list follows disk changes by itself, so each step waits instead of
                // reopening.
                string path = Make("new.txt");
                Assert.True(WaitFor(() => view.Texts.Contains("new.txt")));
                File.Move(path, Path.Combine(folder, "moved.txt"));
                // The moved file replaces the old entry, leaving exactly one item.
                Assert.True(WaitFor(() => view.Texts.SequenceEqual(new[] { "moved.txt" })));
                File.Delete(Path.Combine(folder, "moved.txt"));
                Assert.True(WaitFor(() => view.Items.Count == 0));
            }
        }

        [Fact]
        public void Rename_RenamesOnDiskAndRefusesAnExistingOrUnchangedName()
        {
            Make("d/");
            Make("a.txt", "A");
            Make("b.txt", "B");
            using (TestListView view = new TestListView(folder))
            {
                // False means the edit was accepted; the contents move with the name.
                Assert.False(view.Rename("a.txt", "c.txt"));
                Assert.Equal("A", File.ReadAllText(Path.Combine(folder, "c.txt")));
                Assert.True(WaitFor(() => view.Texts.Contains("c.txt") && !view.Texts.Contains("a.txt")));
                Assert.False(view.Rename("d", "e"));
                Assert.True(Directory.Exists(Path.Combine(folder, "e")));

                // Renaming onto an existing name shows a message box, closed from a timer; the
                // edit is cancelled and b.txt keeps its data.
                view.CloseMessageBoxLater();
                Assert.True(view.Rename("b.txt", "c.txt"));
                Assert.Equal("B", File.ReadAllText(Path.Combine(folder, "b.txt")));
                // An edit ending without a new label is cancelled and leaves the file alone.
                Assert.True(view.Rename("b.txt", null));
                Assert.True(File.Exists(Path.Combine(folder, "b.txt")));

                // The file is gone before the rename is confirmed, so the move fails and the label reverts.
                File.Delete(Path.Combine(folder, "b.txt"));
                // The rename of the vanished file comes back cancelled.
                Assert.True(view.Rename("b.txt", "f.txt"));
            }
        }

        [Fact]
        public void Rename_IsRefusedInRootNetworkAndArchiveViews()
        {
            string zip = MakeZip();
            using (TestListView view = new TestListView(Common.RootPath))
            {
                // Drives, computers and archive entries can't be renamed; each edit comes back
                // cancelled.
                Assert.True(view.Rename(Directory.GetLogicalDrives()[0], "other"));
                view.FolderOrArchivePath = Common.MyNetwork;
                Assert.True(view.Rename(Environment.MachineName, "other"));
                view.FolderOrArchivePath = zip;
                Assert.True(view.Rename("a.txt", "z.txt"));
                // The same holds inside an archive folder, and nothing is written to disk.
                view.FilePathWithArchiveFunctionValue = (FilePathWithArchiveFunction)view.Item("sub").Tag;
                Assert.True(view.Rename("b.txt", "z.txt"));
                Assert.False(File.Exists(Path.Combine(folder, "z.txt")));
            }
        }

        [Fact]
        public void DropFiles_MovesOnTheSameRootCopiesElsewhereAndAsksOnTheRightButton()
        {
            // src and dst share a root, so a plain drop moves the files; the folder under /var/tmp
            // is expected on another root, where a drop copies.
            string a = Make("src/a.txt"), a2 = Make("src/a2.txt"), b = Make("src/b.txt"), c = Make("src/c.txt");
            Make("dst/in/");
            string other = Path.Combine("/var/tmp", Path.GetFileName(folder));
            Directory.CreateDirectory(other);
            // The extra folder lies outside the test folder, so it is removed separately.
            try
            {
                using (TestListView view = new TestListView(Path.Combine(folder, "dst")))
                {
                    // A drop on empty space targets the open folder.
                    view.Drop(new DataObject(DataFormats.FileDrop, new[] { a, a2 }), null);
                    Assert.True(File.Exists(Path.Combine(folder, "dst", "a.txt")) && File.Exists(Path.Combine(folder, "dst", "a2.txt")));
                    Assert.False(File.Exists(a) || File.Exists(a2));

                    view.FolderOrArchivePath = other;
                    view.Drop(new DataObject(DataFormats.FileDrop, new[] { b }), null);
                    Assert.True(File.Exists(Path.Combine(other, "b.txt")));
                    Assert.True(File.Exists(b));

                    view.FolderOrArchivePath = Path.Combine(folder, "dst");
                    // A right-button drop (keyState 2) opens a menu; item 1 copies into "in" and
                    // leaves the source.
                    view.ClickMenuItemLater(1);
                    view.Drop(new DataObject(DataFormats.FileDrop, new[] { c }), "in", 2);
                    Assert.True(File.Exists(Path.Combine(folder, "dst", "in", "c.txt")));
                    Assert.True(File.Exists(c));
                    // Menu item 2 leaves "in" without b.txt.
                    view.ClickMenuItemLater(2);
                    view.Drop(new DataObject(DataFormats.FileDrop, new[] { b }), "in", 2);
                    Assert.False(File.Exists(Path.Combine(folder, "dst", "in", "b.txt")));
                }
            }
            finally
            {
                Directory.Delete(other, true);
            }
        }

        [Fact]
        public void DropFiles_OntoAFileStartsItAndOntoTheRootDoesNothing()
        {
            // The script writes its arguments to "args" beside it, showing what a drop onto it
            // passed.
            string script = Make("run.sh", "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args\"\n");
            // The script must be executable to be started.
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            string a = Make("a b.txt");
            using (TestListView view = new TestListView(folder))
            {
                view.Drop(new DataObject(DataFormats.FileDrop, new[] { a }), "run.sh");
                Assert.True(WaitFor(() => File.Exists(Path.Combine(folder, "args"))));
                // The dropped file's path is what the started file received.
                Assert.Equal(a, File.ReadAllText(Path.Combine(folder, "args")).Trim());

                view.FolderOrArchivePath = Common.RootPath;
                // A drop on the root view changes nothing.
                view.Drop(new DataObject(DataFormats.FileDrop, new[] { a }), null);
                Assert.True(File.Exists(a));
            }
        }

        [Fact]
        public void DragOut_GivesFilePathsFromFoldersEntriesFromArchivesAndNothingFromNetwork()
        {
            string a = Make("a.txt");
            string zip = MakeZip();
            using (TestListView view = new TestListView(folder))
            {
                view.Item("a.txt").Selected = true;
                DragEventArgs dragged = view.DragOut();
                // A disk item drags as a file drop list of full paths.
                Assert.Equal(new[] { a }, (string[])dragged.Data.GetData(DataFormats.FileDrop));

                view.FolderOrArchivePath = zip;
                view.Item("a.txt").Selected = true;
                dragged = view.DragOut();
                // An archive item drags as a FilePathWithArchiveFunctions object, with only Copy
                // allowed.
                FilePathWithArchiveFunctions entries = (FilePathWithArchiveFunctions)dragged.Data.GetData(typeof(FilePathWithArchiveFunctions));
                Assert.Equal("a.txt", entries.Cast<FilePathWithArchiveFunction>().Single().Path);
                Assert.Equal(DragDropEffects.Copy, dragged.AllowedEffect);

                view.FolderOrArchivePath = Common.MyNetwork;
                view.Items[0].Selected = true;
                // Network items start no drag.
                Assert.Null(view.DragOut());
            }
        }

        [Fact]
        public void NetworkViews_ListThisComputerAndItsDiskShares()
        {
            // One disk share and one printer; only the disk share should be listed.
            string conf = Make("smb.conf", "[global]\n  workgroup = W\n[docs]\n  path = /srv/docs\n[printer]\n  printable = yes\n");
            // Points the share enumeration at this configuration.
            Environment.SetEnvironmentVariable("SMB_CONF_PATH", conf);
            using (TestListView view = new TestListView(Common.MyNetwork))
            {
                string host = System.Net.Dns.GetHostName();
                // This computer appears under its host name with path \\host.
                FilePathWithArchiveFunction computer = (FilePathWithArchiveFunction)view.Item(host).Tag;
                Assert.Equal(@"\\" + host, computer.Path);
                Assert.Equal(TTFACCFileType.Network, computer.TTFACCFileType);

                view.FilePathWithArchiveFunctionValue = computer;
                // Opening the computer lists just the disk share; Single fails if the printer
                // shows too.
                FilePathWithArchiveFunction share = (FilePathWithArchiveFunction)view.Items.Cast<ListViewItem>().Single().Tag;
                Assert.Equal(@"\\" + host + @"\docs", share.Path);
                Assert.Equal(TTFACCFileType.Folder, share.TTFACCFileType);

                // An unknown computer gives an empty list, not an error.
                view.FolderOrArchivePath = @"\\no-such-computer";
                Assert.Empty(view.Texts);
            }
        }

        [Fact]
        public void OpenArchive_ListsItsTopThenItsFolders()
        {
            string zip = MakeZip();
            string text = Make("plain.txt");
            using (TestListView view = new TestListView(zip))
            {
                // Folders come first, then top-level files.
                Assert.Equal(new[] { "sub", "a.txt" }, view.Texts);
                // Entries keep the archive path in LibraryPath.
                Assert.Equal(zip, ((FilePathWithArchiveFunction)view.Item("a.txt").Tag).LibraryPath);
                view.FilePathWithArchiveFunctionValue = (FilePathWithArchiveFunction)view.Item("sub").Tag;
                // Inside sub: its subfolder first, then its file.
                Assert.Equal(new[] { "deep", "b.txt" }, view.Texts);

                view.VisibleFolder = false;
                view.FolderOrArchivePath = zip;
                Assert.Equal(new[] { "a.txt" }, view.Texts);
                // A file no plug-in accepts opens as an empty list.
                view.FolderOrArchivePath = text;
                Assert.Empty(view.Texts);
            }
        }

        [Fact]
        public void DropArchiveEntries_WritesThemAndTheEntriesUnderAFolder()
        {
            string zip = MakeZip();
            Make("dst/in/");
            // One view reads the archive to supply entry records; the other is the drop target.
            using (TestListView archive = new TestListView(zip))
            using (TestListView view = new TestListView(Path.Combine(folder, "dst")))
            {
                FilePathWithArchiveFunctions entries = new FilePathWithArchiveFunctions();
                entries.AppendFilePathWithArchiveFunction((FilePathWithArchiveFunction)archive.Item("a.txt").Tag);
                // A single entry lands directly in the open folder.
                view.Drop(entries, null);
                Assert.Equal("in a.txt", File.ReadAllText(Path.Combine(folder, "dst", "a.txt")));

                entries = new FilePathWithArchiveFunctions();
                entries.AppendFilePathWithArchiveFunction((FilePathWithArchiveFunction)archive.Item("sub").Tag);
                // Dropping folder sub onto "in" recreates sub with all its nested entries.
                view.Drop(entries, "in");
                Assert.Equal("in sub/b.txt", File.ReadAllText(Path.Combine(folder, "dst", "in", "sub", "b.txt")));
                Assert.Equal("in sub/deep/c.txt", File.ReadAllText(Path.Combine(folder, "dst", "in", "sub", "deep", "c.txt")));
            }
        }
    }
}
