/*
 * A dialog for viewing and editing a song's bookmarks beside a preview of one page of the song.
 * The list box is bound to a local collection that copies the song's own bookmark list, and every
 * add, edit and delete changes both lists the same way so that their indices stay matched. Both
 * lists are kept sorted by page number. A slider picks the zero-based page to preview, and
 * choosing a bookmark moves the slider to that bookmark's page.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using LibraryStorage;


namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for BookmarkManagerDlg.xaml
    /// </summary>
    public partial class BookmarkManagerDlg : Window
    {
        /// <summary>
        /// Holds the same bookmarks in the same order as _curSong.Bookmarks, so
        /// bookmarkList.SelectedIndex can index either list.
        /// </summary>
        private ObservableCollection<LibraryStorage.Bookmark> _bookmarks = new ObservableCollection<LibraryStorage.Bookmark>();
        private Utility.ImagePreviewer _previewer = null;
        private Song _curSong = null;
        /// <summary>
        /// Zero-based page index; the page label shows it plus one.
        /// </summary>
        private int _curPage = 0;
        LibraryDataManager _ldm = null;

        public BookmarkManagerDlg()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The slider runs from 0 to Pages - 1, so its value is a zero-based page index. For
        /// example, a 5-page song gives a range of 0 to 4 and the label "1 / 5".
        /// </summary>
        public BookmarkManagerDlg(Utility.ImagePreviewer previewer, LibraryDataManager ldm, Song curSong)
        {
            InitializeComponent();
            _previewer = previewer;
            _curSong = curSong;
            _ldm = ldm;

            foreach (Bookmark bookmark in curSong.Bookmarks)
            {
                _bookmarks.Add(bookmark);
            }
            bookmarkList.ItemsSource = _bookmarks;
            pageSlider.Maximum = curSong.Pages - 1;
            pageText.Text = "1 / " + curSong.Pages;
        }

        private void addButton_Click(object sender, RoutedEventArgs e)
        {
            //Check if free version
            if (Settings._isPaid == false && _bookmarks.Count >= Settings._maxBookmarksAllowed)
            {
                MessageBox.Show("The free version only allows " + Settings._maxBookmarksAllowed + " bookmarks per song. Upgrade to the paid version to have an unlimited number of bookmarks per song.",
                    "Maximum Bookmark Limit Reached", MessageBoxButton.OK);
                return;
            }

            // A new bookmark passes null as the name and the current preview page as the starting
            // page.
            EditBookmarkDlg dlg = new EditBookmarkDlg(this._curSong.Bookmarks, null, this._curPage, this._curSong.Pages);
            dlg.Owner = this;
            if (dlg.ShowDialog() == true)
            {
                int newIndex = -1;

                LibraryStorage.Bookmark newBookMark = new LibraryStorage.Bookmark(-1,dlg.BookmarkName, 
                    dlg.Page, _curSong);

                // Inserts before the first bookmark with a larger PageNum, so a bookmark on a page
                // that already has one goes after it. For example, with pages 2, 5 and 9, adding
                // page 5 inserts at index 2, before 9.
                for (int i = 0; i < _curSong.Bookmarks.Count; i++)
                {
                    if (_curSong.Bookmarks[i].PageNum > newBookMark.PageNum)
                    {
                        _curSong.Bookmarks.Insert(i, newBookMark);
                        newIndex = i;
                        break;
                    }
                }

                // newIndex stays -1 when the list is empty or no page is larger, and then the
                // bookmark is appended to both lists.
                if (newIndex >= 0)
                    _bookmarks.Insert(newIndex, newBookMark);
                else
                {
                    _curSong.Bookmarks.Add(newBookMark);
                    _bookmarks.Add(newBookMark);
                }
            }
        }

        private void editButton_Click(object sender, RoutedEventArgs e)
        {
            // Expects a selection; the edit button is enabled only when SelectedIndex is 0 or
            // more, and the double-click handler checks the same thing.
            LibraryStorage.Bookmark existingBookmark = _bookmarks[bookmarkList.SelectedIndex];
            EditBookmarkDlg dlg = new EditBookmarkDlg(this._curSong.Bookmarks, existingBookmark.Name, existingBookmark.PageNum, _curSong.Pages);
            dlg.Owner = this;
            if (dlg.ShowDialog() == true)
            {
                //If nothing was changed, do nothing
                if (existingBookmark.Name == dlg.BookmarkName && existingBookmark.PageNum == dlg.Page)
                    return;

                //Set the name and page
                existingBookmark.Name = dlg.BookmarkName;
                // PageNum1 is set to the dialog's page plus one, so page index 3 is stored as 4.
                existingBookmark.PageNum1 = dlg.Page + 1;

                // With a single bookmark the order cannot change, so the re-sort is skipped.
                if (_curSong.Bookmarks.Count > 1)
                {
                    // Removes the bookmark from both lists and reinserts it with the same
                    // sorted-insert rule as adding, so the two lists stay aligned.
                    _curSong.Bookmarks.Remove(existingBookmark);
                    _bookmarks.Remove(existingBookmark);

                    bool inserted = false;
                    for (int i = 0; i < _curSong.Bookmarks.Count; i++)
                    {
                        if (_curSong.Bookmarks[i].PageNum > existingBookmark.PageNum)
                        {
                            _curSong.Bookmarks.Insert(i, existingBookmark);
                            _bookmarks.Insert(i, existingBookmark);
                            inserted = true;
                            break;
                        }
                    }

                    if (!inserted)
                    {
                        _curSong.Bookmarks.Add(existingBookmark);
                        _bookmarks.Add(existingBookmark);
                    }
                }
            }
        }

        private void deleteButton_Click(object sender, RoutedEventArgs e)
        {
            LibraryStorage.Bookmark existingBookmark = _bookmarks[bookmarkList.SelectedIndex];
            _curSong.Bookmarks.Remove(existingBookmark);
            _bookmarks.Remove(existingBookmark);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void pageSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider value is truncated to a page index, and the preview is re-rendered only
            // when the page actually changes.
            int pageNum = (int)pageSlider.Value;
            if (pageNum != _curPage)
            {
                _curPage = pageNum;
                pageText.Text = (_curPage + 1) + " / " + _curSong.Pages;

                // The image is replaced only when rendering returns one, so a null result leaves
                // the previous page shown.
                Image image = _previewer.GetImage(0, _curPage, (int)drawingContainer.ActualWidth, (int)drawingContainer.ActualHeight, 100);
                if (image != null)
                {
                    drawingContainer.Children.Clear();
                    drawingContainer.Children.Add(image);
                }
            }
        }

        /// <summary>
        /// Re-renders the current page at the container's new size. Unlike a page change, the old
        /// image is cleared even when the new one is null.
        /// </summary>
        private void drawingContainer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (drawingContainer.Children.Count > 0)
                drawingContainer.Children.Clear();

            Image image = _previewer.GetImage(0, _curPage, (int)drawingContainer.ActualWidth, (int)drawingContainer.ActualHeight, 100);
            if (image != null)
            {
                drawingContainer.Children.Add(image);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Renders page 0 once the window has loaded, when the container has its real size.
            Image image = _previewer.GetImage(0, 0, (int)drawingContainer.ActualWidth, (int)drawingContainer.ActualHeight, 100);
            if (image != null)
            {
                drawingContainer.Children.Add(image);
            }
        }

        private void bookmarkList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (bookmarkList.SelectedIndex >= 0)
            {
                editButton.IsEnabled = true;
                deleteButton.IsEnabled = true;
                // Setting the slider fires pageSlider_ValueChanged, which updates the preview when
                // the page differs.
                pageSlider.Value = _bookmarks[bookmarkList.SelectedIndex].PageNum;
            }
            else
            {
                editButton.IsEnabled = false;
                deleteButton.IsEnabled = false;
            }
        }

        private void bookmarkList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Passes null sender and args; the edit handler does not read them.
            if (bookmarkList.SelectedIndex >= 0)
                this.editButton_Click(null, null);
        }
    }
}
