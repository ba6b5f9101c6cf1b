using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LibraryStorage;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for EditBookmarkDlg.xaml
    /// </summary>
    public partial class EditBookmarkDlg : Window
    {
        private List<Bookmark> _bookmarks;
        private String _startingName;
        private int _pageCount;

        public EditBookmarkDlg()
        {
            InitializeComponent();
        }

        /// <summary>
        /// name is null for a new bookmark; an edited bookmark's own name is exempt from the
        /// duplicate check. page is zero-based, and the dialog shows it one-based.
        /// </summary>
        public EditBookmarkDlg(List<Bookmark> bookmarks, String name, int page, int pageCount)
        {
            InitializeComponent();
            _bookmarks = bookmarks;
            _startingName = name;
            _pageCount = pageCount;

            pageSlider.Maximum = Math.Max(pageCount - 1, 0);
            pageSlider.Value = Math.Min(Math.Max(page, 0), pageSlider.Maximum);
            ShowPage();
            if (name != null)
            {
                tbName.Text = name;
                tbName.SelectAll();
            }
            tbName.Focus();
        }

        /// <summary>
        /// Trimmed name; read after ShowDialog returned true.
        /// </summary>
        public String BookmarkName
        {
            get { return tbName.Text.Trim(); }
        }

        /// <summary>
        /// Zero-based page.
        /// </summary>
        public int Page
        {
            get { return (int)pageSlider.Value; }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void tbName_TextChanged(object sender, TextChangedEventArgs e)
        {
            btnOK.IsEnabled = BookmarkName.Length > 0 && !NameInUse(BookmarkName);
        }

        private void pageSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            ShowPage();
        }

        /// <summary>
        /// Shows the page one-based and names a bookmark already on it. Several bookmarks may
        /// share a page, so this only informs.
        /// </summary>
        private void ShowPage()
        {
            if (tbPage == null || tbPageUsed == null)
            {
                return;
            }
            tbPage.Text = (Page + 1) + " / " + _pageCount;
            tbPageUsed.Text = "";
            if (_bookmarks == null)
            {
                return;
            }
            foreach (Bookmark b in _bookmarks)
            {
                if (b.PageNum == Page && b.Name != _startingName)
                {
                    tbPageUsed.Text = "Page also used by \"" + b.Name + "\"";
                    break;
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against the song's other bookmarks; shows or hides the
        /// warning and tints the box, as AddCustomGenreDlg does.
        /// </summary>
        public bool NameInUse(String name)
        {
            if (_startingName != null && _startingName.Equals(name))
            {
                return false;
            }

            foreach (Bookmark b in _bookmarks)
            {
                if (name.Equals(b.Name))
                {
                    warningLabel.Visibility = Visibility.Visible;
                    tbName.Background = new SolidColorBrush(Colors.Yellow);
                    return true;
                }
            }
            warningLabel.Visibility = Visibility.Collapsed;
            tbName.Background = null;
            return false;
        }
    }
}
