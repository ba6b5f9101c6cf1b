/*
 * A named, numbered list of songs with change notifications. Unlike a collection, it keeps songs
 * in the order of the given ids instead of sorting them. It also caches an article-stripped name
 * from Song.GetSortableTitle, which is recomputed whenever the name changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
namespace LibraryStorage
{
	public class Setlist : INotifyPropertyChanged
	{
		private int _id;
		private string _name;
		private string _sortableName;
		private List<Song> _songs = new List<Song>();

		public Setlist(string name)
		{			
			_name = name;

			_sortableName = Song.GetSortableTitle(_name);
		}

		public Setlist(int id, string name, List<int> songs, Dictionary<int, Song> songMapping)
		{
			_id = id;
			_name = name;

			_sortableName = Song.GetSortableTitle(_name);

			Song song;
			// Order follows the id list. Ids missing from the map are dropped without error.
			foreach(int i in songs)
			{
				if(songMapping.TryGetValue(i, out song))
					_songs.Add(song);
			}
		}

		public List<Song> Songs
		{
			get { return _songs; }
		}

		public string Name
		{
			get { return _name; }
			set 
			{ 
				if(_name.Equals(value))
					return;
				_name = value;
				// Refreshed before the event is raised, so handlers that read SortableName see the
				// new value.
				_sortableName = Song.GetSortableTitle(_name);
				onPropertyChanged("Name");
			}
		}

		public string SortableName
		{
			get { return _sortableName; }
		}

		public string SongsAsString
		{
			get
			{
				string string_rep = "";

				foreach(Song song in _songs)
					string_rep += song.Id + ",";

				// Strips the trailing comma, so ids 4 and 1 give "4,1". With no songs the result
				// is an empty string.
				if(string_rep.Length > 1)
					string_rep = string_rep.Remove(string_rep.Length - 1);

				return string_rep;
			}
		}

		public int Id
		{
			get { return _id; }
			set
			{
				if(_id == value)
					return;
				_id = value;
				onPropertyChanged("Id");
			}
		}

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		private void onPropertyChanged(string fieldName)
		{
			if(PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(fieldName));
		}

		#endregion
	}
}
