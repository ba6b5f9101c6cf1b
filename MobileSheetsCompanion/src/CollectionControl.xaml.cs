/*
 * A WPF user control that shows the whole song library in one list and lets the user build named
 * collections of songs in a second pair of lists. The library list (_displayList) is refilled from
 * the data manager, either in full or by a text search on chosen columns, and sorted through its
 * default collection view. The selected collection's songs are copied into _collectionSongs for
 * their own list, which has its own separate sort state. Songs reach a collection by drag and
 * drop, double-click or context menu; each path calls AddSongToCollection to write the database
 * row and, on success, CollectionAddSong to update memory and the view. Every change to a
 * collection is sent as SQL through the data manager and then pushed with a database transfer
 * through the connection handler, so Initialize must run before any handler that uses _ldm or
 * _connHandler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LibraryStorage;
using Utility;
using Utility.ServiceProviders.UI;

namespace MobileSheetsCompanion
{
	/// <summary>
	/// Interaction logic for CollectionControl.xaml
	/// </summary>
	public partial class CollectionControl : UserControl
	{
		/// <summary>
		/// Source of Songs and Collections and target of every SQL command; it stays null until
		/// Initialize, and CopyList returns early while it is null.
		/// </summary>
		private LibraryDataManager _ldm = null;

		/// <summary>
		/// Sort state is kept twice: the plain fields belong to librarySongList and the fields
		/// ending in 2 belong to collectionSongsList, so sorting one list never changes the other.
		/// </summary>
		private GridViewColumnHeader _lastHeaderClicked = null;
		private GridViewColumnHeader _lastHeaderClicked2 = null;
		/// <summary>
		/// Until a header is clicked, AddNewSong re-sorts the library by Title descending, while
		/// CollectionAddSong re-sorts the collection list by Title ascending.
		/// </summary>
		private ListSortDirection _lastDirection = ListSortDirection.Descending;
		private ListSortDirection _lastDirection2 = ListSortDirection.Ascending;

		/// <summary>
		/// Property paths passed to SortDescription, not header captions; they are reapplied when
		/// songs are added so new rows land in sorted position.
		/// </summary>
		private string _lastSortColumn = "Title";
		private string _lastSortColumn2 = "Title";

		//filter
		private enum FilterColumn
		{
			All = 0,
			Title,
			Artist,
			Album,
			Genre,
			Key,
			Difficulty,
			Custom
		}
		private FilterColumn _filter = FilterColumn.All;

		/// <summary>
		/// Collection shown in collectionSongsList; it is null when nothing is selected, and the
		/// add paths check for that before doing anything.
		/// </summary>
		private Collection _curCollection = null;

		/// <summary>
		/// Bound to collectionList; it mirrors _ldm.Collections, and deleteMenuItem_Click relies on
		/// both lists keeping the same order.
		/// </summary>
		ObservableCollection<Collection> _collections = new ObservableCollection<Collection>();

		/// <summary>
		/// Bound once in Initialize and afterwards only cleared and refilled, so the binding and
		/// its sort view survive filtering.
		/// </summary>
		ObservableCollection<Song> _displayList = new ObservableCollection<Song>();
		/// <summary>
		/// Unlike _displayList, this list is replaced by a new instance in SelectCollection and
		/// AddSong, and ItemsSource is rebound each time.
		/// </summary>
		ObservableCollection<Song> _collectionSongs = new ObservableCollection<Song>(); 

		//drag N drop
		private Point _startMousePos;
		/// <summary>
		/// First song of the last handled drop; collectionSongsList_Drop ignores further drops
		/// until the next DragEnter resets it to null.
		/// </summary>
		private Song _lastDraggedSong = null;
		/// <summary>
		/// Set only when a left press lands on a library row; while it is null,
		/// librarySongList_MouseMove never starts a drag.
		/// </summary>
		private MyListViewItem _startDragItem = null;
		/// <summary>
		/// Created in UserControl_Loaded for collectionSongsList; its IsDragInProgress flag lets
		/// collectionSongsList_Drop ignore drags that the manager handles itself.
		/// </summary>
		private ListViewDragDropManager<Song> _dropMgr;

		private MainWindow _owner = null;
		private ConnectionHandler _connHandler = null;

		public CollectionControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Copies the library and collections into the bound lists and keeps the owner window and
		/// connection handler for dialogs and transfers; _collections is not cleared here, and
		/// OnDisconnect is what empties it.
		/// </summary>
		public void Initialize(LibraryDataManager ldm, MainWindow owner, ConnectionHandler handler)
		{
			_ldm = ldm;
			// Filled before binding, so the list shows its full contents as soon as it is
			// attached.
			CopyList();
			this.librarySongList.ItemsSource = _displayList;

			//get collections
			foreach (Collection c in _ldm.Collections)
			{
				_collections.Add(c);
			}

			this.collectionList.ItemsSource = _collections;

			_owner = owner;
			_connHandler = handler;
		}

		/// <summary>
		/// Rebuilds the unfiltered library list from _ldm.Songs and resets every song's
		/// IsColColored mark so only songs of the current collection are marked.
		/// </summary>
		private void CopyList()
		{
			if (_ldm == null)
			{
				return;
			}

			_displayList.Clear();
			foreach (Song s in _ldm.Songs)
			{
				_displayList.Add(s);
				// Only the songs of the selected collection keep their mark; SelectCollection sets
				// it when a collection is picked.
				s.IsColColored = _curCollection != null && _curCollection.Songs.Contains(s);
			}
		}

		/// <summary>
		/// Sorts the library list by the clicked header: a new header starts ascending and the same
		/// header toggles, e.g. Title gives ascending, Title again gives descending, then Artist
		/// gives ascending.
		/// </summary>
		private void librarySongList_Click(object sender, RoutedEventArgs e)
		{
			GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;

			// Padding is the filler header to the right of the last column, which has no column to
			// sort.
			if (headerClicked != null &&
				headerClicked.Role != GridViewColumnHeaderRole.Padding)
			{
				ListSortDirection direction;
				if (headerClicked != _lastHeaderClicked)
				{
					direction = ListSortDirection.Ascending;
				}
				else
				{
					if (_lastDirection == ListSortDirection.Ascending)
					{
						direction = ListSortDirection.Descending;
					}
					else
					{
						direction = ListSortDirection.Ascending;
					}
				}

				// The header text doubles as the property path for the sort. "Album/Book" and "Key"
				// are not property names, so they are mapped to Book and SongKey.
				string header = headerClicked.Column.Header as string;
				if (header.Equals("Album/Book"))
				{
					header = "Book";
				}
				else if (header.Equals("Key"))
				{
					header = "SongKey";
				}
				// The mapped property name is stored, not the caption, so AddNewSong can reapply
				// the same sort later.
				Sort(header, direction);
				_lastSortColumn = header;

				if (direction == ListSortDirection.Ascending)
				{
					headerClicked.Column.HeaderTemplate =
						Resources["HeaderTemplateArrowUp"] as DataTemplate;
				}
				else
				{
					headerClicked.Column.HeaderTemplate =
						Resources["HeaderTemplateArrowDown"] as DataTemplate;
				}

				// Remove arrow from previously sorted header 
				if (_lastHeaderClicked != null && _lastHeaderClicked != headerClicked)
				{
					_lastHeaderClicked.Column.HeaderTemplate = null;
				}

				_lastHeaderClicked = headerClicked;
				_lastDirection = direction;
			}
		}

		/// <summary>
		/// Replaces any earlier sort description, so only one column sorts at a time, and Refresh
		/// reorders the view at once.
		/// </summary>
		private void Sort(string sortBy, ListSortDirection direction)
		{
			ICollectionView dataView =
				CollectionViewSource.GetDefaultView(this.librarySongList.ItemsSource);

			dataView.SortDescriptions.Clear();
			SortDescription sd = new SortDescription(sortBy, direction);
			dataView.SortDescriptions.Add(sd);
			dataView.Refresh();
		}

		/// <summary>
		/// An empty search restores the full list through CopyList; otherwise the list is rebuilt
		/// from every library song whose selected column, or any column for All, contains the text
		/// without regard to case.
		/// </summary>
		private void FilterList()
		{
			try
			{
				if (this.searchText.Text.Length == 0)
				{
					CopyList();
				}
				else
				{
					// Lower-casing both sides makes the match case-insensitive, e.g. "beat"
					// matches the title "The Beatles".
					string searchString = searchText.Text.ToLower();

					_displayList.Clear();
					foreach (Song s in _ldm.Songs)
					{
						if (_filter == FilterColumn.All || _filter == FilterColumn.Title)
						{
							if (s.Title.ToLower().Contains(searchString))
							{
								_displayList.Add(s);
								// continue moves on at the first matching column, so a song that
								// matches several columns is added only once: with All and "rock",
								// a song with artist "Rocky" and genre "Rock" is added at the
								// artist check.
								continue;
							}
						}
						if (_filter == FilterColumn.All || _filter == FilterColumn.Artist)
						{
							if (s.Artist.ToLower().Contains(searchString))
							{
								_displayList.Add(s);
								continue;
							}
						}
						if (_filter == FilterColumn.All || _filter == FilterColumn.Album)
						{
							if (s.Book.ToLower().Contains(searchString))
							{
								_displayList.Add(s);
								continue;
							}
						}
						if (_filter == FilterColumn.All || _filter == FilterColumn.Genre)
						{
							if (s.Genre.ToLower().Contains(searchString))
							{
								_displayList.Add(s);
								continue;
							}
						}
						if (_filter == FilterColumn.All || _filter == FilterColumn.Key)
						{
							if (s.KeyText.ToLower().Contains(searchString))
							{
								_displayList.Add(s);
								continue;
							}
						}
						if (_filter == FilterColumn.All || _filter == FilterColumn.Difficulty)
						{
							// Difficulty is matched on its string form, so searching "3" finds
							// songs whose difficulty prints as 3.
							if (s.Difficulty.ToString().ToLower().Contains(searchString))
							{
								_displayList.Add(s);
								continue;
							}
						}
						if (_filter == FilterColumn.All || _filter == FilterColumn.Custom)
						{
							// Custom is the only column checked for null before matching.
							if (s.Custom != null && s.Custom.ToLower().Contains(searchString))
							{
								_displayList.Add(s);
								continue;
							}
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Asks for a name, creates the collection through the data manager, adds it to the bound
		/// list and selects it.
		/// </summary>
		private void newCollectionMenuItem_Click(object sender, RoutedEventArgs e)
		{
			CollectionNameDialog cnd = new CollectionNameDialog();
			cnd.Owner = _owner;
			Collection collection;
			if (cnd.ShowDialog() == true)
			{
				collection = new Collection(cnd.CollectionName);
				// The collection returned by the data manager is the one kept and shown.
				collection = _ldm.AddCollection(cnd.CollectionName);
				_collections.Add(collection);

				// The previous collection's songs are unmarked here because SelectCollection only
				// sets marks and never clears them.
				foreach (Song s in _collectionSongs)
				{
					s.IsColColored = false;
				}

				SelectCollection(collection);
				collectionList.SelectedItem = collection;
			}
		}

		/// <summary>
		/// Renames the current collection in memory and in the Collections table, then transfers
		/// the database.
		/// </summary>
		private void renameMenuItem_Click(object sender, RoutedEventArgs e)
		{
			CollectionNameDialog cnd = new CollectionNameDialog(_curCollection.Name);
			cnd.Owner = _owner;
			if (cnd.ShowDialog() == true)
			{
				_curCollection.Name = cnd.CollectionName;
				_ldm.SendSQLCommand("UPDATE Collections " +
									"SET Name = @collection " +
									"WHERE Id = @id",
									new string[] { "@collection", "@id"}, 
									new object[] { _curCollection.Name, _curCollection.Id });

				_connHandler.TransferDatabase(new TaskProgress("Transferring collection changes", 1, _owner, true));
			}
		}

		/// <summary>
		/// After confirmation, unmarks the collection's songs, deletes its rows from the database,
		/// removes it from both in-memory lists and transfers the database.
		/// </summary>
		private void deleteMenuItem_Click(object sender, RoutedEventArgs e)
		{
			MessageBoxResult result = MessageBox.Show("Are you sure you want to delete collection: " + _curCollection.Name + "?",
							  "Confirm Deletion",
							  MessageBoxButton.OKCancel,
							  MessageBoxImage.Question);

			if (result == MessageBoxResult.OK)
			{
				//song is no longer colored
				foreach (Song s in _curCollection.Songs)
				{
					s.IsColColored = false;
				}

				//remove songs first
				_ldm.SendSQLCommand("DELETE FROM CollectionSong " +
									"WHERE CollectionId = @id",
									new string[] { "@id" },
									new object[] { _curCollection.Id });

				_ldm.SendSQLCommand("DELETE FROM Collections " +
									"WHERE Id = @id",
									new string[] { "@id" },
									new object[] { _curCollection.Id });

				// The index is read before Remove and then used on _ldm.Collections, which works
				// only while both lists hold the collections in the same order.
				int index = _collections.IndexOf(_curCollection);
				_collections.Remove(_curCollection);
				_ldm.Collections.RemoveAt(index);
				
				_connHandler.TransferDatabase(new TaskProgress("Transferring collection changes", 1, _owner, true));
			}
		}

		/// <summary>
		/// Opens a non-modal edit window for each selected collection song; the loop looks at item
		/// containers, and indexes without a realized container return null and are skipped.
		/// </summary>
		private void editSongMenuItem_Click(object sender, RoutedEventArgs e)
		{
			for (int i = collectionSongsList.Items.Count - 1; i >= 0; i--)
			{
				ListViewItem item = (ListViewItem)collectionSongsList.ItemContainerGenerator.ContainerFromIndex(i);
				if (item != null && item.IsSelected)
				{
					ManageSongWindow msw = new ManageSongWindow(_ldm, (Song)item.Content, null, _connHandler, _owner, _owner.MetaPreferences, false);
					msw.Owner = _owner;
					if (msw.IsValid)
					{
						msw.Show();
					}
				}
			}
		}

		/// <summary>
		/// After confirmation, removes each selected song from the current collection in the
		/// database, the model and the view, then transfers once.
		/// </summary>
		private void deleteSongMenuItem_Click(object sender, RoutedEventArgs e)
		{
			// With 3 songs selected the prompt reads "...the selected 3 songs?"; with one it ends
			// in " song?".
			MessageBoxResult result = MessageBox.Show("Are you sure you want to delete the selected " + (collectionSongsList.SelectedItems.Count > 1 ? collectionSongsList.SelectedItems.Count + " songs?" : " song?"),
							  "Confirm Deletion",
							  MessageBoxButton.OKCancel,
							  MessageBoxImage.Question);

			if (result == MessageBoxResult.OK)
			{
				// SelectedItems is copied first because removing songs from _collectionSongs
				// changes the selection while it would be iterated.
				List<Song> list = new List<Song>();
				foreach (Song s in collectionSongsList.SelectedItems)
				{
					list.Add(s);
					s.IsColColored = false;
				}

				foreach (Song s in list)
				{
					_ldm.SendSQLCommand("DELETE FROM CollectionSong " +
								"WHERE SongId = @id AND CollectionId = @collectionId",
								new string[] { "@id", "collectionId" },
								new object[] { s.Id, _curCollection.Id });

					_curCollection.Songs.Remove(s);

					_collectionSongs.Remove(s);
					this.tbSongCount.Text = "# of Songs: " + _collectionSongs.Count;
				}

				// One transfer follows all the deletes, however many songs were removed.
				_connHandler.TransferDatabase(new TaskProgress("Transferring collection changes", 1, _owner, true));
			}
		}

		/// <summary>
		/// Empties the current collection after confirmation: marks are cleared while the model
		/// list still holds the songs, then model, view and database rows go.
		/// </summary>
		private void clearSongsMenuItem_Click(object sender, RoutedEventArgs e)
		{
			if (_curCollection == null)
			{
				return;
			}

			MessageBoxResult result = MessageBox.Show("Are you sure you want to clear all songs from the collection?",
							  "Confirm Clear",
							  MessageBoxButton.OKCancel,
							  MessageBoxImage.Question);

			if (result == MessageBoxResult.OK)
			{
				foreach (Song s in _curCollection.Songs)
				{
					s.IsColColored = false;
				}

				_curCollection.Songs.Clear();

				_collectionSongs.Clear();
				this.tbSongCount.Text = "# of Songs: " + _collectionSongs.Count;

				_ldm.SendSQLCommand("DELETE FROM CollectionSong " +
									"WHERE CollectionId = @collectionId",
									new string[] { "@collectionId" },
									new object[] { _curCollection.Id });

				_connHandler.TransferDatabase(new TaskProgress("Transferring collection changes", 1, _owner, true));
			}
		}

		/// <summary>
		/// Empties all three bound lists and blanks the song count; _curCollection itself is left
		/// as it is.
		/// </summary>
		public void OnDisconnect()
		{
			_collections.Clear();
			_displayList.Clear();
			_collectionSongs.Clear();
			this.tbSongCount.Text = "# of Songs: ";
		}

		/// <summary>
		/// Writes only the CollectionSong row and transfers the database; it returns false when no
		/// collection is selected or the insert fails, and callers call CollectionAddSong only on
		/// true. Each added song causes its own transfer, so dropping 5 songs transfers 5 times.
		/// </summary>
		protected bool AddSongToCollection(Song song)
		{
			if (_curCollection == null)
			{
				return false;
			}

			//insert into db
			if (!_ldm.SendSQLCommand("INSERT INTO CollectionSong (CollectionId,SongId) VALUES (@collectionId,@songId)",
								new string[] { "@collectionId", "@songId" },
								new object[] { _curCollection.Id, song.Id }))
			{
				MessageBox.Show("Error adding song \"" + song.Title + "\" to collection", "Error Adding Song", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return false;
			}

			_connHandler.TransferDatabase(new TaskProgress("Transferring collection changes", 1, _owner, true));
			return true;
		}

		/// <summary>
		/// Only a Song[] payload, the kind librarySongList_MouseMove starts, is offered as a copy,
		/// and only while a collection is selected.
		/// </summary>
		private void collectionList_DragEnter(object sender, DragEventArgs e)
		{
			if (_curCollection != null && e.Data.GetDataPresent(typeof(Song[])))
			{
				e.Effects = DragDropEffects.Copy;
			}
			else
			{
				e.Effects = DragDropEffects.None;
			}
		}

		/// <summary>
		/// Adds each dropped song that is not already in the current collection; a drop with no
		/// selected collection item does nothing.
		/// </summary>
		private void collectionList_Drop(object sender, DragEventArgs e)
		{
			if (_curCollection == null)
			{
				return;
			}

			if (collectionList.SelectedItem == null)
			{
				return;
			}

            if (e.Data.GetDataPresent(typeof(Song[])))
			{
                Song[] songs = (Song[])e.Data.GetData(typeof(Song[]));
				foreach (Song s in songs)
				{
					if (!_curCollection.Songs.Contains(s))
					{
						if (AddSongToCollection(s))
						{
							CollectionAddSong(s);
						}
					}
				}
            }
		}

		private void collectionList_DragOver(object sender, DragEventArgs e)
		{
			// Walks up the visual tree from the element under the pointer, looking for the
			// collection row it belongs to.
			HitTestResult r = VisualTreeHelper.HitTest(this.collectionList, e.GetPosition(this.collectionList));
			for (DependencyObject dObj = r.VisualHit; dObj != null; dObj = VisualTreeHelper.GetParent(dObj))
			{
				if (dObj is ListBoxItem)
				{
					return;
				}
			}
		}

		private void searchByCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			try
			{
				// The combo index becomes the filter column directly, e.g. index 2 gives Artist;
				// the list is refiltered at once with the current text.
				this._filter = (FilterColumn)this.searchByCombo.SelectedIndex;
				FilterList();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Unmarks the songs of the collection being left, then shows the new selection or resets
		/// to no collection.
		/// </summary>
		private void collectionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			foreach (Song s in _collectionSongs)
			{
				s.IsColColored = false;
			}

			_collectionSongs.Clear();

			if (collectionList.SelectedItem == null)
			{
				this._curCollection = null;
				this.tbSongCount.Text = "# of Songs: ";
				return;
			}

			SelectCollection((Collection)collectionList.SelectedItem);
		}

		/// <summary>
		/// Marks the collection's songs in the library list and shows a copy of them in
		/// collectionSongsList.
		/// </summary>
		private void SelectCollection(Collection collection)
		{
			this._curCollection = collection;

			foreach (Song s in _curCollection.Songs)
			{
				s.IsColColored = true;
			}

			// A new list has a new default view without the sort set by Sort2, so the songs appear
			// in model order until the next add or header click.
			this._collectionSongs = new ObservableCollection<Song>(_curCollection.Songs);
			this.collectionSongsList.ItemsSource = this._collectionSongs;
			this.tbSongCount.Text = "# of Songs: " + _collectionSongs.Count;
		}

		/// <summary>
		/// Opens the song context menu anywhere in the list but enables delete only when the
		/// right-click landed on a row.
		/// </summary>
		private void collectionSongsList_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			HitTestResult r = VisualTreeHelper.HitTest(this.collectionSongsList, e.GetPosition(this.collectionSongsList));
			DependencyObject dObj = null;
			for (dObj = r.VisualHit; dObj != null; dObj = VisualTreeHelper.GetParent(dObj))
			{
				if (dObj is ListViewItem)
				{
					break;
				}
			}

			//deleteSongMenuItem
			this.deleteSongMenuItem.IsEnabled = (dObj != null);

			this.collectionSongsContext.IsOpen = true;
		}

		/// <summary>
		/// Rename and delete are enabled only when the right-click landed on a collection row.
		/// </summary>
		private void collectionList_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			HitTestResult r = VisualTreeHelper.HitTest(this.collectionList, e.GetPosition(this.collectionList));
			DependencyObject dObj = null;
			for (dObj = r.VisualHit; dObj != null; dObj = VisualTreeHelper.GetParent(dObj))
			{
				if (dObj is ListBoxItem)
				{
					break;
				}
			}

			//renameMenuItem
			this.renameMenuItem.IsEnabled = (dObj != null);
			this.deleteMenuItem.IsEnabled = (dObj != null);

			this.collectionListContext.IsOpen = true;
		}

		/// <summary>
		/// Adds only the primary selected library song, even when several are selected.
		/// </summary>
		private void addToPLMenuItem_Click(object sender, RoutedEventArgs e)
		{
			Song s = (Song)librarySongList.SelectedItem;
			if (!_curCollection.Songs.Contains(s))
			{
				if (AddSongToCollection(s))
				{
					CollectionAddSong(s);
				}
			}
		}

		/// <summary>
		/// Opens a non-modal edit window for the primary selected library song.
		/// </summary>
		private void editSongMenuItem2_Click(object sender, RoutedEventArgs e)
		{
			Song s = (Song)librarySongList.SelectedItem;

			ManageSongWindow msw = new ManageSongWindow(_ldm, s, null, _connHandler, _owner, _owner.MetaPreferences, false);
			msw.Owner = _owner;
			if (msw.IsValid)
			{
				msw.Show();
			}
		}

		/// <summary>
		/// Adding to a collection is enabled only when the click hit a song row and a collection is
		/// selected.
		/// </summary>
		private void librarySongList_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			HitTestResult r = VisualTreeHelper.HitTest(this.librarySongList, e.GetPosition(this.librarySongList));
			DependencyObject dObj = null;
			for (dObj = r.VisualHit; dObj != null; dObj = VisualTreeHelper.GetParent(dObj))
			{
				if (dObj is ListViewItem)
				{
					break;
				}
			}

			//addToPLMenuItem
			this.addToPLMenuItem.IsEnabled = ((dObj != null) && (this.collectionList.SelectedItem != null));

			//add to librarySongListContext
			this.librarySongListContext.IsOpen = true;
		}

		/// <summary>
		/// Starts a drag of all selected library songs once the left button is held and the pointer
		/// has moved beyond the system drag thresholds from the press point.
		/// </summary>
		private void librarySongList_MouseMove(object sender, MouseEventArgs e)
		{
			if (_startDragItem == null)
			{
				return;
			}

			// Both positions are taken relative to the window (null), so the difference compares
			// like with like.
			Point curMousePos = e.GetPosition(null);
			Vector diff = _startMousePos - curMousePos;

			if (e.LeftButton == MouseButtonState.Pressed)
			{
				if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
					Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
				{
					Song[] songs = new Song[librarySongList.SelectedItems.Count];
					for(int i = 0; i < librarySongList.SelectedItems.Count; i++)
					{
						songs[i] = (Song)librarySongList.SelectedItems[i];
					}

					try
					{
						// DoDragDrop runs until the drop ends; the Song[] it carries is what the
						// drop targets test for.
						DragDrop.DoDragDrop(librarySongList, songs, DragDropEffects.Copy);
					}
					catch (Exception) { }
				}
			}
		}

		/// <summary>
		/// Records where a left press starts and which row it hit, so MouseMove can decide whether
		/// to begin a drag.
		/// </summary>
		private void librarySongList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			_startDragItem = null;

			_startMousePos = e.GetPosition(null);
			HitTestResult r = VisualTreeHelper.HitTest(this.librarySongList, e.GetPosition(this.librarySongList));
			DependencyObject dObj = null;
			for (dObj = r.VisualHit; dObj != null; dObj = VisualTreeHelper.GetParent(dObj))
			{
				if (dObj is ListViewItem)
				{
					break;
				}
			}

			// Drag tracking only starts when the press lands on an item. A press on an item that is
			// not selected yet selects it; holding either Shift key adds it to the current selection
			// instead of replacing it. A press on a selected item keeps the whole selection to drag.
			if (dObj != null)
			{
				// The row container is cast to MyListViewItem, so this list's rows must be
				// generated as that type.
				_startDragItem = (MyListViewItem)dObj;

				if (!((MyListViewItem)dObj).IsSelected)
				{
					//if shift is not pressed clear the selectedItems
					if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
					{
						librarySongList.SelectedItems.Clear();
					}

					((MyListViewItem)dObj).IsSelected = true;
				}
			}
		}

		/// <summary>
		/// Adds a song to the library view and reapplies the last library sort so it appears in
		/// sorted position.
		/// </summary>
		public void AddNewSong(Song song)
		{
			this._displayList.Add(song);
			this.Sort(_lastSortColumn, _lastDirection);
		}

		/// <summary>
		/// Removes a song from the library and collection views and clears its mark; collection
		/// model lists are not touched here.
		/// </summary>
		public void RemoveSong(Song song)
        {
            //display list
			this._displayList.Remove(song);

            //update collection songs if contains
            this._collectionSongs.Remove(song);

            song.IsColColored = false;
		}

		/// <summary>
		/// The Delete key runs the same confirmation and removal as the context menu when a song is
		/// selected.
		/// </summary>
		private void collectionSongsList_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
			{
				if (collectionSongsList.SelectedIndex >= 0)
				{
					deleteSongMenuItem_Click(null, null);					
				}
			}
		}

		/// <summary>
		/// The Delete key runs the same confirmation and deletion as the context menu when a
		/// collection is selected.
		/// </summary>
		private void collectionList_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
			{
				if (collectionList.SelectedIndex >= 0)
				{
					deleteMenuItem_Click(null, null);
				}
			}
		}

		/// <summary>
		/// Double-clicking a library row adds that song to the current collection unless it is
		/// already there; with no collection selected nothing happens.
		/// </summary>
		private void librarySongList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (_curCollection == null)
			{
				return;
			}

			//if item is clicked edit that item
			HitTestResult r = VisualTreeHelper.HitTest(this.librarySongList, e.GetPosition(this.librarySongList));
			DependencyObject dObj = null;

			for (dObj = r.VisualHit; dObj != null; dObj = VisualTreeHelper.GetParent(dObj))
			{
				if (dObj is ListViewItem)
				{
					break;
				}
			}
			if (dObj != null)
			{
				Song s = (Song)((ListViewItem)dObj).Content;
				if (s != null && !_curCollection.Songs.Contains(s))
				{
                    if (AddSongToCollection(s))
                    {
                        CollectionAddSong(s);
                    }
				}
			}
		}

		private void searchText_TextChanged(object sender, TextChangedEventArgs e)
		{
            FilterList();
		}

		/// <summary>
		/// Binds the initial collection list and sets up the drop manager and drop handlers for
		/// collectionSongsList.
		/// </summary>
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			collectionSongsList.ItemsSource = _collectionSongs;

			_dropMgr =
			  new ListViewDragDropManager<Song>(collectionSongsList, true);
			_dropMgr.ShowDragAdorner = false;
			_dropMgr.DragAdornerOpacity = 0.4;
			_dropMgr.ProcessDrop += new EventHandler<ProcessDropEventArgs<Song>>(_dropMgr_ProcessDrop);

			this.collectionSongsList.DragEnter += new DragEventHandler(collectionSongsList_DragEnter);
			this.collectionSongsList.Drop += new DragEventHandler(collectionSongsList_Drop);
			this.collectionSongsList.DragOver += new DragEventHandler(collectionSongsList_DragOver);
		}

		private void _dropMgr_ProcessDrop(object sender, ProcessDropEventArgs<Song> e)
		{
		}

		/// <summary>
		/// Every drag over the collection song list is shown as a copy, whatever it carries.
		/// </summary>
		private void collectionSongsList_DragOver(object sender, DragEventArgs e)
		{
			e.Effects = DragDropEffects.Copy;
		}

		/// <summary>
		/// Resets the duplicate-drop guard so the next Drop of this drag is handled.
		/// </summary>
		private void collectionSongsList_DragEnter(object sender, DragEventArgs e)
		{
			_lastDraggedSong = null;
			if (_curCollection != null && e.Data.GetDataPresent(typeof(Song[])))
			{
				e.Effects = DragDropEffects.Copy;
			}
			else
			{
				e.Effects = DragDropEffects.None;
			}
		}

		/// <summary>
		/// Rebuilds the collection song view from the model when the given collection is the one on
		/// screen; song marks are not changed.
		/// </summary>
		public void AddSong(Collection obj, Song song)
		{
			if (_curCollection == obj)
			{
				this._collectionSongs = new ObservableCollection<Song>(_curCollection.Songs);
				this.collectionSongsList.ItemsSource = this._collectionSongs;				
				this.tbSongCount.Text = "# of Songs: " + _collectionSongs.Count;
			}
		}

		/// <summary>
		/// Adds dropped library songs to the current collection, skipping ones it already holds.
		/// </summary>
		void collectionSongsList_Drop(object sender, DragEventArgs e)
		{
			if (_curCollection != null)
			{
				if (e.Data.GetDataPresent(typeof(Song[])))
				{
					//fix for drops being registered 
					if (_dropMgr.IsDragInProgress)
					{
						return;
					}

					// Only the first Drop after a DragEnter is handled; a later one sees
					// _lastDraggedSong set and returns.
					if (_lastDraggedSong != null)
					{
						return;
					}

					Song[] songs = (Song[])e.Data.GetData(typeof(Song[]));
					if (songs.Length > 0)
					{
						_lastDraggedSong = songs[0];
					}

					foreach (Song s in songs)
					{
						if (!_curCollection.Songs.Contains(s))
						{
							if (AddSongToCollection(s))
							{
								CollectionAddSong(s);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Updates memory after a successful insert: the model list gets the song and is re-sorted,
		/// the view list gets it, the count is refreshed and the song is marked in the library.
		/// </summary>
		private void CollectionAddSong(Song song)
		{
			_curCollection.Songs.Add(song);
			_curCollection.Songs.Sort();

			_collectionSongs.Add(song);
			this.tbSongCount.Text = "# of Songs: " + _collectionSongs.Count;
			// Reapplies the collection list's last sort so the new song lands in sorted position
			// in the view.
			Sort2(_lastSortColumn2, _lastDirection2);

			song.IsColColored = true;
		}

		/// <summary>
		/// Same header sort logic as librarySongList_Click, using the second set of fields so the
		/// collection list keeps its own column and direction.
		/// </summary>
		private void collectionSongsList_Click(object sender, RoutedEventArgs e)
		{
			GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;

			if (headerClicked != null &&
				headerClicked.Role != GridViewColumnHeaderRole.Padding)
			{
				ListSortDirection direction;
				if (headerClicked != _lastHeaderClicked2)
				{
					direction = ListSortDirection.Ascending;
				}
				else
				{
					if (_lastDirection2 == ListSortDirection.Ascending)
					{
						direction = ListSortDirection.Descending;
					}
					else
					{
						direction = ListSortDirection.Ascending;
					}
				}

				string header = headerClicked.Column.Header as string;
				if (header.Equals("Album/Book"))
				{
					header = "Book";
				}
				else if (header.Equals("Key"))
				{
					header = "SongKey";
				}
				Sort2(header, direction);
				_lastSortColumn2 = header;

				if (direction == ListSortDirection.Ascending)
				{
					headerClicked.Column.HeaderTemplate =
						Resources["HeaderTemplateArrowUp"] as DataTemplate;
				}
				else
				{
					headerClicked.Column.HeaderTemplate =
						Resources["HeaderTemplateArrowDown"] as DataTemplate;
				}

				// Remove arrow from previously sorted header 
				if (_lastHeaderClicked2 != null && _lastHeaderClicked2 != headerClicked)
				{
					_lastHeaderClicked2.Column.HeaderTemplate = null;
				}

				_lastHeaderClicked2 = headerClicked;
				_lastDirection2 = direction;
			}
		}

		/// <summary>
		/// Sorts collectionSongsList's default view by one property, replacing any earlier sort; it
		/// is the view of the current _collectionSongs instance.
		/// </summary>
		private void Sort2(string sortBy, ListSortDirection direction)
		{
			ICollectionView dataView =
			  CollectionViewSource.GetDefaultView(collectionSongsList.ItemsSource);

			dataView.SortDescriptions.Clear();
			SortDescription sd = new SortDescription(sortBy, direction);
			dataView.SortDescriptions.Add(sd);
			dataView.Refresh();
		}
	}
}
