// Stand-in for Ookii.Dialogs.Wpf.VistaFolderBrowserDialog (a folder picker). The framework's
// Windows Forms FolderBrowserDialog does the work.
using System.IO;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        /// <summary>
        /// Set before ShowDialog, the folder the picker opens at; after it, the chosen folder.
        /// </summary>
        public string SelectedPath { get; set; }

        /// <summary>
        /// True only when a folder was chosen.
        /// </summary>
        public bool? ShowDialog()
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                string start = SelectedPath ?? "";
                // The picker is given the folder without a trailing separator; a root keeps its own.
                if (start.Length > 0 && start != Path.GetPathRoot(start))
                {
                    start = start.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }
                dlg.SelectedPath = start;
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK || string.IsNullOrEmpty(dlg.SelectedPath))
                {
                    return false;
                }
                SelectedPath = dlg.SelectedPath;
                return true;
            }
        }
    }
}
