namespace LibraryStorage
{
    /// <summary>
    /// This class represents a guitar note.
    /// Guitar notes consist of the strings they need to 
    /// be played on, and the fret numbers that
    /// correspond to the notes. The human readable
    /// version of a note is combining a fret number
    /// with a character for the string of a guitar
    /// The characters a through h represent guitar strings
    /// numbers are considered to be 'open' notes, or 
    /// a guitarstring of strumming all of the strings
    /// </summary>
    public class GuitarNote
    {
        /// <summary>
        /// Fret 0 is an open string.
        /// </summary>
        private int _fret;
        /// <summary>
        /// 0 means all strings at once, as in a strum. Per the class summary, 1 and up map to the
        /// letters a through h.
        /// </summary>
        private int _guitarString;

        /// <summary>
        /// Noop constructor, useful for testing
        /// </summary>
        public GuitarNote()
        {

        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fret">Number of frets that the string number has been pushed by.</param>
        /// <param name="guitarString">The string number that it represents, or 0 for all strings</param>
        public GuitarNote(int fret, int guitarString)
        {
            // No range checks; negative or out-of-range values are stored unchanged.
            _fret = fret;
            _guitarString = guitarString;
        }

        /// <summary>
        /// Number of frets that the string number has
        /// been pushed by
        /// </summary>
        public int Fret
        {
            get { return _fret; }
            set { _fret = value; }
        }

        /// <summary>
        /// The string number that it represents on the guitar.
        /// A for the string that is closest to the floor
        /// of the guitar, H for the string closest to
        /// the celeing of the guitar, 0 represents all strings.
        /// </summary>
        public int GuitarString
        {
            get { return _guitarString; }
            set { _guitarString = value; }
        }
    }
}
