/*
 * Models one song in a music library: its metadata, page image files, audio attachments, per-page
 * zoom, bookmarks, links, annotations and chords, with change notifications on most editable
 * fields. Page images work in two modes: a PDF song keeps one file for every page, while an image
 * song has one file per page, and the image helpers map page numbers accordingly. CompareTo reads
 * a global setting to decide whether titles are compared with leading articles stripped, using the
 * title cached by GetSortableTitle. Clone copies another song into this instance in place.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Linq;

namespace LibraryStorage
{
	public class Song : INotifyPropertyChanged, IComparable<Song>
	{
		#region Private Variables

		private int _id;
		private string _title;
		private string _sortableTitle;
		private string _book;
		private string _artist;
		private int _pages;
		private Key _key;
		private int _difficulty;
		private string _genre;
		private SourceType _source;
		private int _startingPage;
		private bool _isPdf;
		/// <summary>
		/// Parallel to _images. The data constructor seeds it with one null per image so that
		/// indexes line up.
		/// </summary>
		private List<string> _localImages;
		private bool _isColColored;
		private bool _isSetColored;

		private List<string> _images = new List<string>();
		private List<string> _audioTitles = new List<string>();
		private List<string> _audioFiles = new List<string>();
		private List<float> _zoomPerPage = new List<float>();
		private string _custom = "";
		private string _password = "";
		private List<Bookmark> _bookmarks = new List<Bookmark>();
		private List<Link> _links = new List<Link>();
		private List<AnnotationGroupList> _annotations = new List<AnnotationGroupList>();
		private List<Chord> _quickChords = new List<Chord>();
		/// <summary>
		/// Parallel to _images, with one flag per image. The data constructor sets every flag to
		/// true.
		/// </summary>
		private List<bool> _fromAndroid = new List<bool>();

		#endregion

		#region Constructors

		/// <summary>
		/// Leaves the title and other strings null but gives LocalImages a fresh list.
		/// </summary>
		public Song()
		{
			_localImages = new List<string>();
		}

		/// <summary>
		/// sourceType and key arrive as integers and are cast to the enums without range checks.
		/// The list arguments are stored by reference, so later changes the caller makes to them
		/// show up here.
		/// </summary>
		public Song(int id, string title, string book, string artist, int pages, int startingPage, bool isPdf, List<string> images, string genre, int sourceType,
			List<string> audioTitles, List<string> audioFiles, List<float> zoom, int key, int difficulty, string custom, string password)
		{
			_id = id;

			_localImages = new List<string>();
			_source = (SourceType)sourceType;

			_title = title;
			_sortableTitle = GetSortableTitle(_title);

			_book = book;
			_artist = artist;

			_pages = pages;
			_startingPage = startingPage;
			_isPdf = isPdf;
			_genre = genre;

			_audioTitles = audioTitles;
			_audioFiles = audioFiles;

			_key = (Key)key;
			_custom = custom;

			_difficulty = difficulty;

			_zoomPerPage = zoom;

			_images = images;

			_password = password;

			// Keeps LocalImages and FromAndroid the same length as Images: three images give three
			// null local entries and three true flags.
			foreach(string s in _images)
			{
				LocalImages.Add(null);
				_fromAndroid.Add(true);
			}
		}

		/// <summary>
		/// Strips one leading article, matched case-insensitively with a trailing space, or one
		/// leading apostrophe. "The Wall" gives "Wall" and "'Round Midnight" gives "Round
		/// Midnight". "Anthem" stays whole because the space is required.
		/// </summary>
		public static string GetSortableTitle(string title)
		{
			if(title.StartsWith("A ", StringComparison.CurrentCultureIgnoreCase))
				return title.Substring(2);
			else if(title.StartsWith("An ", StringComparison.CurrentCultureIgnoreCase))
				return title.Substring(3);
			else if(title.StartsWith("The ", StringComparison.CurrentCultureIgnoreCase))
				return title.Substring(4);
			else if(title.StartsWith("'"))
				return title.Substring(1);
			else
				return title;
		}

		#endregion

		#region Public Properties

		public int Id
		{
			get { return _id; }
			set { _id = value; }
		}
		
		public string Title
		{
			get { return _title; }
			set 
			{ 
				if(_title == value)
					return;
				_title = value; 
				// Keeps the cached sort key in step with the title before listeners are told.
				_sortableTitle = GetSortableTitle(_title);
				onPropertyChanged("Title"); 
			}
		}

		public string SortableTitle
		{
			get { return _sortableTitle; }
		}

		public bool IsPdf
		{
			get { return _isPdf; }
			set { _isPdf = value; }
		}

		public string Book
		{
			get { return _book; }
			set 
			{ 
				if(_book == value)
					return;
				_book = value; 
				onPropertyChanged("Book"); 
			}
		}

		public string Artist
		{
			get { return _artist; }
			set 
			{ 
				if(_artist == value)
					return;
				_artist = value; 
				onPropertyChanged("Artist"); 
			}
		}

		public int Pages
		{
			get { return _pages; }
			set 
			{ 
				if(_pages == value)
					return;
				_pages = value;
				onPropertyChanged("Pages");
			}
		}

		public int StartingPage
		{
			get { return _startingPage; }
			set { _startingPage = value; }
		}

		public List<string> LocalImages
		{
			get { return _localImages; }
			set { _localImages = value; }
		}

		public List<string> Images
		{
			get { return _images; }
		}

		/// <summary>
		/// A PDF song keeps all its pages in one file, so every page maps to image 0. Otherwise the
		/// page number is the index.
		/// </summary>
		public int GetImageIndex(int pageNum)
		{
			if(!_isPdf)
				return pageNum;
			return 0;
		}

		public string GetImage(int pageNum)
		{
			if(!_isPdf)
				return _images[pageNum];
			return _images[0];
		}

		/// <summary>
		/// Unlike GetImage, an out-of-range page on an image song returns an empty string instead
		/// of throwing. A PDF song always gets its first local entry.
		/// </summary>
		public string GetLocalImage(int pageNum)
		{
			if(!_isPdf)
			{
				if(pageNum >= _localImages.Count)
					return "";
				return _localImages[pageNum];
			}
			return _localImages[0];
		}

		/// <summary>
		/// Offsets a page within the song by its starting page: starting page 12 and page 3 give
		/// 15.
		/// </summary>
		public int GetActualPage(int page)
		{
			return _startingPage + page;
		}

		public string Genre
		{
			get { return _genre; }
			set 
			{ 
				if(_genre == value)
					return;
				_genre = value; 
				onPropertyChanged("Genre"); 
			}
		}

		public SourceType Source
		{
			get { return _source; }
			set 
			{ 
				if(_source == value)
					return;
				_source = value; 
				onPropertyChanged("Source"); 
			}
		}

		public string Password
		{
			get { return _password; }
			set { _password = value; }
		}

		public List<string> AudioTitles
		{
			get { return _audioTitles; }
			set { _audioTitles = value; }
		}

		public List<string> AudioFiles
		{
			get { return _audioFiles; }
			set { _audioFiles = value; }
		}

		public Key SongKey
		{
			get { return _key; }
			set 
			{ 
				if(_key == value)
					return;
				_key = value; 
				// The notification is named "Key", not "SongKey", so listeners must match that
				// name.
				onPropertyChanged("Key"); 
			}
		}

		public string KeyText
		{
			get { return GetKeyText(_key); }
		}

		public int Difficulty
		{
			get { return _difficulty; }
			set 
			{ 
				if(_difficulty == value)
					return;
				_difficulty = value; 
				onPropertyChanged("Difficulty"); 
			}
		}

		public string Custom
		{
			get { return _custom; }
			set 
			{ 
				if(_custom == value)
					return;
				_custom = value; 
				onPropertyChanged("Custom"); 
			}
		}

		public bool IsColColored
		{
			get { return _isColColored; }
			set
			{
				if(_isColColored == value)
					return;
				_isColColored = value;
				onPropertyChanged("IsColColored"); 
			}
		}

		public bool IsSetColored
		{
			get { return _isSetColored; }
			set
			{
				if(_isSetColored == value)
					return;
				_isSetColored = value; 
				onPropertyChanged("IsSetColored"); 
			}
		}

		public List<Bookmark> Bookmarks
		{
			get { return _bookmarks; }
			set { _bookmarks = value; }
		}

		public List<Link> Links
		{
			get { return _links; }
		}

		public List<AnnotationGroupList> Annotations
		{
			get { return _annotations; }
		}

		public List<float> ZoomPerPage
		{
			get { return _zoomPerPage; }
		}

		public List<Chord> QuickChords
		{
			get { return _quickChords; }
		}

		/// <summary>
		/// The default branch covers integers outside the enum, which the data constructor can cast
		/// in, and yields an empty string.
		/// </summary>
		public string SourceTypeString
		{
			get
			{
				switch(_source)
				{
					case SourceType.SheetMusic:
						return "Sheet Music";
					case SourceType.Tab:
						return "Tab";
					case SourceType.Lyrics:
						return "Lyrics";
					case SourceType.Chords:
						return "Chords";
					case SourceType.LeadSheet:
						return "Lead Sheet";
					case SourceType.Charts:
						return "Charts";
					case SourceType.Other:
						return "Other";
					default:
						return "";
				}
			}
		}

		#endregion

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		private void onPropertyChanged(string fieldName)
		{
			if(PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(fieldName));
		}
		#endregion

		#region Public Methods

		public List<bool> FromAndroid
		{
			get { return _fromAndroid; }
			set { _fromAndroid = value; }
		}

		/// <summary>
		/// Fields set through properties (Artist, Book, Genre, Source, Title, SongKey, Difficulty,
		/// Custom) raise change events when they differ. The rest are written directly and notify
		/// nobody. Lists are cleared and refilled rather than replaced, so references other code
		/// holds to them stay valid.
		/// </summary>
		public void Clone(Song song)
		{
			Artist = song.Artist;
			Book = song.Book;
			Genre = song.Genre;
			_id = song.Id;

			_images.Clear();
			foreach(string s in song.Images)
				_images.Add(s);

			_localImages.Clear();
			foreach(string s in song.LocalImages)
				_localImages.Add(s);

			_audioTitles.Clear();
			foreach(string s in song.AudioTitles)
				_audioTitles.Add(s);

			_audioFiles.Clear();
			foreach(string s in song.AudioFiles)
				_audioFiles.Add(s);

			_pages = song.Pages;
			_startingPage = song.StartingPage;
			_isPdf = song.IsPdf;
			Source = song.Source;
			Title = song.Title;

			_zoomPerPage.Clear();
			foreach(float f in song.ZoomPerPage)
				_zoomPerPage.Add(f);

			SongKey = song.SongKey;
			Difficulty = song.Difficulty;
			Custom = song.Custom;
			Password = song.Password;

			_fromAndroid.Clear();
			for(int i = 0; i < song.FromAndroid.Count; ++i)
				_fromAndroid.Add(song.FromAndroid[i]);

			_links.Clear();
			// Links get new copies through Link.Clone, with this song passed in. Bookmarks,
			// annotations and chords below are added as they are, with no clone call.
			foreach(Link l in song.Links)
				_links.Add(l.Clone(this));

			_bookmarks.Clear();
			foreach(Bookmark b in song.Bookmarks)
				_bookmarks.Add(b);

			_annotations.Clear();
			foreach(AnnotationGroupList a in song.Annotations)
				_annotations.Add(a);

			_quickChords.Clear();
			foreach(Chord c in song.QuickChords)
				_quickChords.Add(c);
		}

		/// <summary>
		/// Minor keys get an "m" suffix, and sharps and flats show as "#" and "b". Any value
		/// outside the enum, such as an unchecked cast from the data constructor, shows as "None".
		/// </summary>
		public string GetKeyText(Key key)
		{
			switch(key)
			{
				case Key.None: return "None";
				case Key.C: return "C";
				case Key.Cminor: return "Cm";
				case Key.Csharp: return "C#";
				case Key.CsharpMinor: return "C#m";
				case Key.Db: return "Db";
				case Key.Dbminor: return "Dbm";
				case Key.D: return "D";
				case Key.Dminor: return "Dm";
				case Key.Dsharp: return "D#";
				case Key.Dsharpminor: return "D#m";
				case Key.Eflat: return "Eb";
				case Key.Eflatminor: return "Ebm";
				case Key.E: return "E";
				case Key.Eminor: return "Em";
				case Key.F: return "F";
				case Key.Fminor: return "Fm";
				case Key.Fsharp: return "F#";
				case Key.Fsharpminor: return "F#m";
				case Key.Gb: return "Gb";
				case Key.Gbminor: return "Gbm";
				case Key.G: return "G";
				case Key.Gminor: return "Gm";
				case Key.Gsharp: return "G#";
				case Key.Gsharpminor: return "G#m";
				case Key.Ab: return "Ab";
				case Key.Abminor: return "Abm";
				case Key.A: return "A";
				case Key.Aminor: return "Am";
				case Key.Asharp: return "A#";
				case Key.Asharpminor: return "A#m";
				case Key.Bflat: return "Bb";
				case Key.Bflatminor: return "Bbm";
				case Key.B: return "B";
				case Key.Bminor: return "Bm";
				default: return "None";
			}
		}

		#endregion

		#region IComparable Members

		/// <summary>
		/// Values count up from None = 0, and the data constructor casts stored integers to them.
		/// Inserting or reordering members would change which key an existing number means.
		/// </summary>
		public enum Key
		{
			None = 0,
			C,
			Cminor,
			Csharp,
			CsharpMinor,
			Db,
			Dbminor,
			D,
			Dminor,
			Dsharp,
			Dsharpminor,
			Eflat,
			Eflatminor,
			E,
			Eminor,
			F,
			Fminor,
			Fsharp,
			Fsharpminor,
			Gb,
			Gbminor,
			G,
			Gminor,
			Gsharp,
			Gsharpminor,
			Ab,
			Abminor,
			A,
			Aminor,
			Asharp,
			Asharpminor,
			Bflat,
			Bflatminor,
			B,
			Bminor,
		}

		/// <summary>
		/// SheetMusic is 0 and the rest follow in order. Stored integers are cast to this enum, so
		/// member order matters.
		/// </summary>
		public enum SourceType
		{
			SheetMusic,
			Tab,
			Lyrics,
			Chords,
			LeadSheet,
			Charts,
			Other,
		}

		/// <summary>
		/// Compares titles ordinally, ignoring case. When Settings._ignoreArticles is on, it uses
		/// the article-stripped title, so "The Wall" sorts under W. Toggling that setting changes
		/// the order that Collection's constructor sorts into.
		/// </summary>
		public int CompareTo(Song other)
		{
			if(Settings._ignoreArticles)
				return String.Compare(_sortableTitle, other._sortableTitle, StringComparison.OrdinalIgnoreCase);

			return String.Compare(_title, other.Title, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Joins image names with ", ", so ["a.png", "b.png"] gives "a.png, b.png". The builder is
		/// presized at 50 characters per image.
		/// </summary>
		public string ImagesString
		{
			get
			{
				if(_images.Count == 0)
					return "";

				var sb = new StringBuilder(_images.Count() * 50);
				bool first = true;
				foreach(string s in _images)
				{
					if(!first)
						sb.Append(", ");
					else
						first = false;
					sb.Append(s);
				}

				return sb.ToString();
			}
		}

		#endregion
	}
}
