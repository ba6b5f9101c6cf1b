/*
 * Holds a numeric id and the Song it refers to through two settable properties; the manager's
 * Recent list is made of these, filled by ReadRecent with songs resolved through the song mapping.
 */
namespace LibraryStorage
{
    public class Recent
    {
        private int _id;
        private Song _song;
        
        public Recent(int id, Song song)
        {
            _id = id;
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
    }
}
