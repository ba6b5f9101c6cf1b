using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Utility;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for PdfConvertDlg.xaml
    /// </summary>
    public partial class PdfConvertDlg : Window, PreviewParent
    {
        // Extensions and formats in the order of the cbFormat items.
        private static readonly String[] Extensions = { ".png", ".jpg", ".bmp", ".gif" };
        private static readonly ImageFormat[] Formats = { ImageFormat.Png, ImageFormat.Jpeg, ImageFormat.Bmp, ImageFormat.Gif };

        private ImagePreviewer _previewer;
        private String[] _images;
        private bool _running = false;
        private volatile bool _cancel = false;

        public PdfConvertDlg()
        {
            InitializeComponent();
        }

        /// <summary>
        /// deletedPdf is the PDF to convert (a song's PDF just removed from it); when it is null
        /// or empty the user picks one. The dialog answers the previewer's password requests
        /// while it is open.
        /// </summary>
        public PdfConvertDlg(ImagePreviewer previewer, String deletedPdf)
        {
            InitializeComponent();
            _previewer = previewer;
            _previewer.SetMainWindow(this);
            tbFile.Text = deletedPdf ?? "";
        }

        /// <summary>
        /// The image files written, in page order; null unless ShowDialog returned true.
        /// </summary>
        public String[] Images
        {
            get { return _images; }
        }

        public void hideDeleteOption()
        {
            cbDelete.IsChecked = false;
            cbDelete.Visibility = Visibility.Collapsed;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (tbFile.Text.Length == 0)
            {
                btnBrowse_Click(null, null);
            }
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog f = new Microsoft.Win32.OpenFileDialog();
            f.Filter = "PDF Files (*.pdf)|*.pdf";
            f.DereferenceLinks = true;
            f.RestoreDirectory = true;
            f.ValidateNames = true;
            if (f.ShowDialog(this) == true)
            {
                tbFile.Text = f.FileName;
            }
        }

        private void input_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (btnConvert != null)
            {
                btnConvert.IsEnabled = !_running && tbFile.Text.Trim().Length > 0 && ParsePages(tbPages.Text) != null;
            }
        }

        /// <summary>
        /// Reads one-based pages and ranges such as "1-3, 5" into a sorted list of distinct
        /// zero-based pages, as LoadAndConvertPdf needs them. Empty text gives an empty list (all
        /// pages); text that does not parse gives null.
        /// </summary>
        private static List<int> ParsePages(String text)
        {
            SortedSet<int> pages = new SortedSet<int>();
            foreach (String part in text.Split(','))
            {
                if (part.Trim().Length == 0)
                {
                    continue;
                }
                String[] ends = part.Split('-');
                int first, last;
                if (ends.Length > 2 || !int.TryParse(ends[0].Trim(), out first) || first < 1)
                {
                    return null;
                }
                last = first;
                if (ends.Length == 2 && (!int.TryParse(ends[1].Trim(), out last) || last < first || last > 99999))
                {
                    return null;
                }
                for (int i = first; i <= last; i++)
                {
                    pages.Add(i - 1);
                }
            }
            return pages.ToList();
        }

        private void btnConvert_Click(object sender, RoutedEventArgs e)
        {
            String file = tbFile.Text.Trim();
            List<int> pages = ParsePages(tbPages.Text);
            if (pages == null)
            {
                return;
            }
            if (!File.Exists(file))
            {
                MessageBox.Show("Unable to find the file " + file, "Error Converting Pdf", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            int format = Math.Max(cbFormat.SelectedIndex, 0);
            bool delete = cbDelete.IsChecked == true;

            _running = true;
            _cancel = false;
            optionsGrid.IsEnabled = false;
            btnConvert.IsEnabled = false;
            Thread t = new Thread(() => ConvertThread(file, Extensions[format], Formats[format], pages, delete));
            t.IsBackground = true;
            t.Start();
        }

        private void ConvertThread(String file, String ext, ImageFormat format, List<int> pages, bool delete)
        {
            String[] result = null;
            try
            {
                result = _previewer.LoadAndConvertPdf(file, () => _cancel, SetProgressText, ext, format, pages);
            }
            catch (Exception ex)
            {
                SetProgressText("Error: " + ex.Message);
            }
            this.Dispatcher.Invoke(new Action(() => ConvertDone(file, result, delete)));
        }

        private void SetProgressText(String text)
        {
            this.Dispatcher.BeginInvoke(new Action(() => tbProgress.Text = text));
        }

        /// <summary>
        /// Runs on the UI thread once the worker ends. A null result means cancelled or failed (the
        /// previewer has then told the user why); after a failure the options can be changed and
        /// tried again.
        /// </summary>
        private void ConvertDone(String file, String[] result, bool delete)
        {
            _running = false;
            if (result != null)
            {
                // The previewer's array has a slot per page of the PDF; only converted pages are
                // filled.
                _images = result.Where(s => s != null).ToArray();
                if (delete)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Unable to delete " + file, "Error Deleting Pdf", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                }
                DialogResult = true;
                Close();
            }
            else if (_cancel)
            {
                DialogResult = false;
                Close();
            }
            else
            {
                tbProgress.Text = "Conversion failed";
                optionsGrid.IsEnabled = true;
                input_TextChanged(null, null);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (_running)
            {
                // The worker checks the flag between pages and closes the dialog when it stops.
                _cancel = true;
                tbProgress.Text = "Cancelling...";
                return;
            }
            DialogResult = false;
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The dialog stays open until the worker has stopped.
            if (_running)
            {
                _cancel = true;
                e.Cancel = true;
            }
            else if (_previewer != null)
            {
                // Password requests go back to the owner when it can answer them.
                _previewer.SetMainWindow(Owner as PreviewParent);
            }
        }

        /// <summary>
        /// Called by the previewer on the worker thread; the dialog is shown on the UI thread.
        /// Returns null when the user cancels, and savePass is then left unchanged.
        /// </summary>
        public String AskForPassword(String file, String password, ref bool savePass)
        {
            String result = null;
            bool save = savePass;
            this.Dispatcher.Invoke(new Action(() =>
            {
                PasswordRequestDialog dialog = new PasswordRequestDialog(file, password);
                dialog.Owner = this;
                if (dialog.ShowDialog() == true)
                {
                    save = dialog.SavePassword;
                    result = dialog.Password;
                }
            }));
            savePass = save;
            return result;
        }
    }
}
