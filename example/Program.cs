/*
 * Builds a window with one file list that uses an archive plug-in host loaded from the program's
 * own folder, opens the folder named by the first argument or else the root view, and navigates by
 * handing an activated item's path record back to the list.
 */
using System;
using System.Windows.Forms;
using SOLTATOR.CommonControl;
using SOLTATOR.FPWAF;
using SOLTATOR.SusieControl;

namespace SOLTATOR.Example
{
    /// <summary>
    /// FileFolderListView3を一つ置いたフォーム。引数のフォルダ(無ければルート)を開きます。
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Form form = new Form();
            FileFolderListView3 fileFolderListView3 = new FileFolderListView3();
            SusieCenterControl susieCenterControl = new SusieCenterControl();
            // The archive plug-ins (*.spi) lie beside the program.
            susieCenterControl.PluginFolder = AppDomain.CurrentDomain.BaseDirectory;
            fileFolderListView3.Dock = DockStyle.Fill;
            fileFolderListView3.VisibleFolder = true;
            fileFolderListView3.LabelEdit = true;
            fileFolderListView3.SusieCenterControl = susieCenterControl;
            // With no argument the list starts at the common root view instead of a folder.
            fileFolderListView3.FolderOrArchivePath = args.Length > 0 ? args[0] : Common.RootPath;
            // Each item's Tag holds the path record the list built for it; assigning it back opens
            // that entry, as the tests show for folders, archive folders and computers.
            fileFolderListView3.ItemActivate += delegate
            {
                // Mono raises ItemActivate for a double-click on empty space too.
                if (fileFolderListView3.SelectedItems.Count > 0)
                    fileFolderListView3.FilePathWithArchiveFunctionValue = (FilePathWithArchiveFunction)fileFolderListView3.SelectedItems[0].Tag;
            };
            form.Controls.Add(fileFolderListView3);
            Application.Run(form);
        }
    }
}
