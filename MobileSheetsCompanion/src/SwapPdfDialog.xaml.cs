/*
 * Lets the user replace the first PDF of a song with another file, then updates the song in memory
 * and in the library database to match the new page count. The file is picked in the dialog and
 * confirmed with OK. The OK handler counts the new file's pages through an ImagePreviewer and
 * adjusts the starting page and page count. It rewrites the Images rows and, if the count changed,
 * trims or pads per-page zooms and annotations, drops out-of-range links and re-adds bookmarks. It
 * then sends the song through the ConnectionHandler and flushes the data manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LibraryStorage;
using Utility;
using System.Windows;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for SwapPdfDialog.xaml
    /// </summary>
    public partial class SwapPdfDialog : Window, PreviewParent
    {
        /// <summary>
        /// Song being edited; its lists (Images, ZoomPerPage, Annotations, Links, Bookmarks) are
        /// changed in place by btnOK_Click.
        /// </summary>
        private Song _song;
        private LibraryDataManager _ldm;
        /// <summary>
        /// Created on the first OK click and never cleared, so it also guards against running the
        /// swap twice in one dialog.
        /// </summary>
        private ImagePreviewer _previewer;
        private ConnectionHandler _handler;

        public SwapPdfDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The song must have at least one entry in Images, since the first one is shown as the
        /// current file and later replaced.
        /// </summary>
        public SwapPdfDialog(Song song, LibraryDataManager ldm, ConnectionHandler handler)
        {
            this.InitializeComponent();
            _song = song;
            _ldm = ldm;
            _handler = handler;
            songLabel.Content = song.Title;
            fileLabel.Content = song.Images[0];
        }

        /// <summary>
        /// Only FileName, the first selected file, is copied into the text box, which triggers
        /// tbNewFile_TextChanged.
        /// </summary>
        private void selectFileButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog f = new Microsoft.Win32.OpenFileDialog();
            f.Filter = "PDF Files (*.pdf)|*.pdf";
            f.DereferenceLinks = true;
            f.Multiselect = true;
            f.RestoreDirectory = true;
            f.ValidateNames = true;
            f.ReadOnlyChecked = true;
            if (f.ShowDialog() == true)
            {
                tbNewFile.Text = f.FileName;
            }
        }

        private void tbNewFile_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // OK stays disabled while the path box is empty, so btnOK_Click never reads an empty
            // path from a click.
            btnOK.IsEnabled = tbNewFile.Text.Length > 0;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_previewer == null)
                {
                    string filename = tbNewFile.Text;
                    // This previewer is passed this dialog as its PreviewParent, which lets it
                    // call AskForPassword below.
                    _previewer = new ImagePreviewer(this, 2500, 2500, null, null, 1, false, false, false);
                    int newPages = _previewer.GetNumberOfPages(filename);
                    int oldPages = _song.Pages;
                    // A negative count skips every update, yet the dialog still closes with
                    // DialogResult true.
                    if (newPages >= 0)
                    {
                        //update songs pages
                        if (_song.StartingPage >= newPages)
                        {
                            _song.StartingPage = 0;
                        }
                        if (oldPages != newPages)
                        {
                            // Pages counts from the starting page. Example: 10 new pages with
                            // StartingPage 3 gives Pages = 7.
                            _song.Pages = newPages - _song.StartingPage;
                        }

                        //update song images
                        _song.LocalImages[0] = filename;
                        _song.FromAndroid[0] = false;

                        //update images in db
                        _ldm.SendSQLCommand("UPDATE Songs SET Pages = @page, StartingPage = @startingPage WHERE Id = @id", new[] {"@page", "@startingPage", "@id"}, new object[]{_song.Pages, _song.StartingPage, _song.Id});
                        // Builds the stored name from the old name's folder part, the new base
                        // name and the song id. Example: old "sheets/a.pdf", new "C:\x\b.pdf", Id
                        // 42 gives "sheets/b_42.pdf".
                        string suffix = "_" + _song.Id;
                        string newImage = Path.GetFileNameWithoutExtension(filename);
                        int substringPos = _song.Images[0].LastIndexOf('/');
                        string prepend = substringPos < 0 ? "" : _song.Images[0].Substring(0, substringPos + 1);
                        newImage = prepend + newImage + suffix + ".pdf";
                        _song.Images[0] = newImage;
                        // All image rows for the song are deleted and rewritten from _song.Images,
                        // so the database list matches the in-memory one in order.
                        _ldm.SendSQLCommand("DELETE FROM Images WHERE SongId = @songId", new[] { "@songId" }, new object[] { _song.Id });
                        foreach (var image in _song.Images)
                        {
                            //update images db
                            _ldm.SendSQLCommand("INSERT INTO Images (SongId,Image) VALUES (@songId, @image)", new[] { "@songId", "@image" }, new object[] { _song.Id, image });
                        }

                        if (newPages != oldPages)
                        {
                            //delete zooms, links, bookmakrs, text/pen annotations
                            _ldm.SendSQLCommand("DELETE FROM ZoomPerPage WHERE SongId = @songId", new[] { "@songId" }, new object[] { _song.Id });
                            // Per-page lists are kept at one entry per page: new pages get zoom
                            // 100 and an empty annotation group, and surplus pages are removed
                            // from the end.
                            if (oldPages < newPages)
                            {
                                for (int i = oldPages; i < newPages; i++)
                                {
                                    _song.ZoomPerPage.Add(100);
                                    _song.Annotations.Add(new AnnotationGroupList());
                                }
                            }
                            else
                            {
                                for (int i = 0; i < oldPages - newPages; i++)
                                {
                                    _song.ZoomPerPage.RemoveAt(_song.ZoomPerPage.Count - 1);
                                    // Before the last page's annotation group is dropped, each
                                    // annotation's rows are deleted from the path, base, draw,
                                    // stamp and text tables by its Id.
                                    AnnotationGroupList annGroups = _song.Annotations[_song.Annotations.Count - 1];
                                    foreach (var annGroup in annGroups.Groups)
                                    {
                                        foreach (var annotation in annGroup)
                                        {
                                            _ldm.SendSQLCommand("DELETE FROM AnnotationPath WHERE AnnotationId = @annId", new[] { "@annId" }, new object[] { annotation.Id });
                                            _ldm.SendSQLCommand("DELETE FROM AnnotationsBase WHERE Id = @annId", new[] { "@annId" }, new object[] { annotation.Id });
                                            _ldm.SendSQLCommand("DELETE FROM DrawAnnotations WHERE BaseId = @baseId", new[] { "@baseId" }, new object[] { annotation.Id });
                                            _ldm.SendSQLCommand("DELETE FROM StampAnnotations WHERE BaseId = @baseId", new[] { "@baseId" }, new object[] { annotation.Id });
                                            _ldm.SendSQLCommand("DELETE FROM TextAnnotations WHERE BaseId = @baseId", new[] { "@baseId" }, new object[] { annotation.Id });
                                        }
                                    }
                                    _song.Annotations.RemoveAt(_song.Annotations.Count - 1);
                                }
                            }
                            for (int i = 0; i < _song.Links.Count; i++)
                            {
                                Link link = _song.Links[i];
                                // A link is dropped if either end points past the new last page; i
                                // is decremented so the element moved into slot i is not skipped.
                                if (link.StartPage >= newPages || link.EndPage >= newPages)
                                {
                                    _song.Links.RemoveAt(i);
                                    i--;
                                }
                            }
                            // Zoom rows were deleted above and are reinserted here with page
                            // indexes counting from 0 in list order.
                            int page = 0;
                            foreach (var zoom in _song.ZoomPerPage)
                            {
                                _ldm.SendSQLCommand("INSERT INTO ZoomPerPage (SongId,Page,Zoom) VALUES (@song,@page,@zoom)", new[] { "@song", "@page", "@zoom" }, new object[] { _song.Id, page, zoom });
                                ++page;
                            }
                            // Links are replaced the same way: delete all rows for the song, then
                            // insert one row per surviving link.
                            _ldm.SendSQLCommand("DELETE FROM Links WHERE SongId = @songId", new[] { "@songId" }, new object[] { _song.Id });
                            foreach (var link in _song.Links)
                            {
                                _ldm.SendSQLCommand("INSERT INTO Links (SongId,StartPage,StartPointX,StartPointY,EndPage,EndPointX,EndPointY,Zoom,ZoomEnd,Version) VALUES (@songId,@startPage,@startX,@startY,@endPage,@endX,@endY,@zoomStart,@zoomEnd,@version)", new[] { "@songId", "@startPage", "@startX", "@startY", "@endPage", "@endX", "@endY", "@zoomStart", "@zoomEnd", "@version" }, new object[] { _song.Id, link.StartPage, link.StartX, link.StartY, link.EndPage, link.EndX, link.EndY, link.ZoomStart, link.ZoomEnd, link.Version });
                            }

                            _ldm.SendSQLCommand("DELETE FROM Bookmarks WHERE SongId = @id", new[] { "@id" }, new object[] { _song.Id });
                            List<Bookmark> bookmarks = new List<Bookmark>();
                            foreach (var b in _song.Bookmarks) //required due to foreach modification issue
                            {
                                bookmarks.Add(b);
                            }
                            // The copy survives this Clear, so each bookmark's name and page can
                            // be passed to AddBookmark with id -1.
                            _song.Bookmarks.Clear();
                            foreach (var b in bookmarks)
                            {
                                int id = -1;
                                _ldm.AddBookmark(_song, b.Name, b.PageNum, ref id, false);
                            }
                        }
                        _previewer.DeleteSong();
                        // The second argument is 1 when the stored image name had a '/' folder
                        // part and 0 otherwise.
                        _handler.SendSong(_song, (substringPos >= 0) ? 1 : 0, new List<string>());
                        _ldm.FlushChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception stops the swap, shows the full exception text and closes the
                // dialog with DialogResult false.
                MessageBox.Show("Fatal error encountered while trying to Swap PDF. It would be best to disconnect and reconnect to ensure database integrity.\r\n\r\nError: " + ex.ToString(), "Error Encountered While Swapping", MessageBoxButton.OK, MessageBoxImage.Warning);
                this.DialogResult = false;
                this.Close();
                return;
            }

            this.DialogResult = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Called as the PreviewParent when a PDF needs a password; it returns null on cancel and
        /// leaves savePass unchanged in that case.
        /// </summary>
        public String AskForPassword(String file, String password, ref bool savePass)
        {
            PasswordRequestDialog dialog = new PasswordRequestDialog(file, password);
            dialog.Owner = this;
            if (dialog.ShowDialog() == true)
            {
                savePass = dialog.SavePassword;
                return dialog.Password;
            }
            else
            {
                return null;
            }
        }
    }
}
