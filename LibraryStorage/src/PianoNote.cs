/*
 * Holds one mutable integer key for a piano note, set at construction and changeable through Key.
 */
namespace LibraryStorage
{
    public class PianoNote
    {
        private int _key;
        public PianoNote(int key)
        {
            _key = key;
        }
        public int Key
        {
            get { return _key; }
            set { _key = value; }
        }
    }
}
