/*
 * Holds a named bookmark pointing at a page of a song and notifies listeners when its name or page
 * changes. The page is stored zero-based, and a second property exposes the same value one-based,
 * so both read and write one field.
 */
using System;
using System.ComponentModel;

namespace LibraryStorage
{
    public class Bookmark : INotifyPropertyChanged
    {
        private int _id = -1;
        private String _name;
        private int _pageNum;
        private Song _song;

        public Bookmark(int id, String name, int pageNum, Song song)
        {
            _id = id;
            _name = name;
            _pageNum = pageNum;
            _song = song;
        }

        public int Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        public String Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (_name == value)
                    return;
                _name = value;
                onPropertyChanged("Name");
            }
        }

        /// <summary>
        /// Zero-based page index; the equality check skips the event when the value is unchanged.
        /// </summary>
        public int PageNum
        {
            get
            {
                return _pageNum;
            }
            set
            {
                if (_pageNum == value)
                    return;
                _pageNum = value;
                onPropertyChanged("PageNum");
            }
        }

        /// <summary>
        /// One-based view of the same field: a stored 0 reads as 1, and setting 5 stores 4.
        /// </summary>
        public int PageNum1
        {
            get
            {
                return _pageNum + 1;
            }
            set
            {
                if (_pageNum == value - 1)
                    return;
                _pageNum = value - 1;
                onPropertyChanged("PageNum1");
            }
        }

        public Song Song
        {
            get
            {
                return _song;
            }
            set
            {
                _song = value;
            }
        }


        /// <summary>
        /// Keeps subscribed handlers out of the serialized backing field.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        void onPropertyChanged(String fieldName)
        {
            // The event is null while nothing is subscribed, so it is raised only when handlers
            // exist.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(fieldName));
        }

    }
}
