/*
 * A named, numbered group of songs that raises change notifications when its name or id actually
 * changes. The id-based constructor rebuilds the song list by looking each id up in a shared
 * id-to-song map, then sorts it with Song's comparison. SongsAsString turns the list back into a
 * comma-separated id string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace LibraryStorage
{
	public class Collection : INotifyPropertyChanged
	{
		private int _id;
		private string _name;
		private List<Song> _songs = new List<Song>();

		public Collection(string name)
		{			
			_name = name;
		}

		public Collection(int id, string name, List<int> songs, Dictionary<int, Song> songMapping)
		{
			_id = id;
			_name = name;

			Song song;
			foreach(int i in songs)
			{
				// Ids absent from the map are skipped without error, and a repeated id adds the
				// same song twice.
				if(songMapping.TryGetValue(i, out song))
					_songs.Add(song);
			}
			_songs.Sort();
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
				if(_name == value)
					return;
				_name = value; 
				onPropertyChanged("Name");
			}
		}

		public string SongsAsString
		{
			get
			{
				string string_rep = "";

				foreach(Song song in _songs)
					string_rep += song.Id + ",";

				// Drops the trailing comma: ids 3 and 7 give "3,7," and then "3,7". An empty list
				// stays "".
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
