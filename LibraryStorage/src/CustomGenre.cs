/*
 * Holds a genre's id and name. Only a real change of the name raises a change notification; Id is
 * a plain value that notifies nobody.
 */
using System.ComponentModel;
namespace LibraryStorage
{
	public class CustomGenre : INotifyPropertyChanged
	{
		/// <summary>
		/// The -1 default is always overwritten, because the only constructor sets the id.
		/// </summary>
		private int _id = -1;
		private string _name;

		public CustomGenre(int id, string name)
		{
			_id = id;
			_name = name;
		}

		public int Id
		{
			get { return _id; }
			set { _id = value; }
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
