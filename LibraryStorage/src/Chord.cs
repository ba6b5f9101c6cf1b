/*
 * Models one chord symbol: an instrument type, a root, a modifier, a position, and a note array
 * for each instrument. Both constructors settle the three enum values first and then call
 * changeChord, which creates the note array for the chosen instrument only when none is held. The
 * int-taking constructor rebuilds a chord from stored integer values and keeps the given id and
 * index. The parameterless one yields Piano, A, maj, with id and index left at -1. The property
 * setters write fields directly and skip that allocation.
 */
using System;
using System.Drawing;


namespace LibraryStorage
{
    public class Chord
    {
        //The root of the chord
        public enum BasicChord
        {
            /// <summary>
            /// Sharp and flat spellings are separate members, so Asharp (1) and Bb (2) are
            /// different values. The int constructor casts stored numbers straight to this enum, so
            /// inserting or reordering members changes what those numbers mean.
            /// </summary>
            A,
            Asharp,
            Bb,
            B,
            C,
            Csharp,
            Db,
            D,
            Dsharp,
            Eb,
            E,
            F,
            Fsharp,
            Gb,
            G,
            Gsharp,
            Ab,
            /// <summary>
            /// Custom (17) must stay last: the int constructor accepts only values below it, so a
            /// stored 17 is not taken and the root stays A.
            /// </summary>
            Custom
        }

        //The specification for the chord
        public enum ChordModifier
        {
            /// <summary>
            /// maj is 0, so it is what any out-of-range stored modifier falls back to.
            /// </summary>
            maj,
            min,
            seventh,
            m7,
            maj7,
            m_maj7,
            sixth,
            m6th,
            aug,
            flat5,
            sus4,
            seventhsus4,
            ninth,
            m9th,
            madd9,
            add9,
            maj9,
            m_maj9,
            seventhsharp5,
            m7sharp5,
            seventhb5,
            m7b5,
            seventh_no5,
            sus2,
            seventhsus2,
            sixth_9,
            min6_9,
            dim7,
            dim,
            no7,
            fifth,
            madd2add4,
            add2add4,
            add4,
            madd4,
            eleventh,
            eleventhxt,
            thirteenth,
            m13,
            maj13,
            m_maj13,
            seventhsharp9,
            seventhsharp9_w5,
            seventhb9,
            seventhsharp11,
            maj7sharp11,
            seventhb9b13,
            seventhb9_13,
            seventhsharp9sharp11,
            /// <summary>
            /// custom (49) is the exclusive upper bound checked by the int constructor, so a member
            /// added after it would always be read back as maj.
            /// </summary>
            custom
        }

        /// <summary>
        /// The int constructor accepts Piano (0) through Guitar (1) inclusive; a type added after
        /// Guitar also needs that bound widened.
        /// </summary>
        public enum ChordType
        {
            Piano,
            Guitar
        }

        /// <summary>
        /// Six entries, one per string, are created on the first switch to Guitar when none is
        /// held; an array passed to the constructor is kept whatever its length.
        /// </summary>
        private GuitarNote[] _guitarNotes;
        /// <summary>
        /// Created with five slots on the first switch to Piano when none is held.
        /// </summary>
        private PianoNote[] _pianoNotes;
        private ChordType _type;
        private BasicChord _chord;
        private ChordModifier _modifier;
        private Bitmap _saved;
        private float _x;
        private float _y;
        /// <summary>
        /// Stays -1 unless the int constructor assigns it; there is no setter.
        /// </summary>
        private int _id = -1;
        private int _index = -1;

        public Chord()
        {
            _saved = getDefaultBitmap();
            changeChord(_type, _chord, _modifier);
        }

        /// <summary>
        /// Each int is range-checked before the cast, and a failing value leaves the field at its
        /// default. For example, type 5 stays Piano and modifier 49 stays maj. changeChord then
        /// runs with the current type, so changed is false, and the passed arrays are kept unless
        /// the one for that type is null.
        /// </summary>
        public Chord(int id, int index, int type, int chord, int modifier, GuitarNote[] guitarNotes, PianoNote[] pianoNotes)
        {
            _id = id;
            _index = index;
            if (type >= (int)ChordType.Piano &&
                type <= (int)ChordType.Guitar)
            {
                _type = (ChordType)type;
            }
            if (chord >= (int)BasicChord.A &&
                chord < (int)BasicChord.Custom)
            {
                _chord = (BasicChord)chord;
            }
            if (modifier >= (int)ChordModifier.maj &&
                modifier < (int)ChordModifier.custom)
            {
                _modifier = (ChordModifier)modifier;
            }
            _guitarNotes = guitarNotes;
            _pianoNotes = pianoNotes;
            _saved = getDefaultBitmap();
            changeChord(_type, _chord, _modifier);
            _saved = null; //so it won't save over
        }

        /// <summary>
        /// changed is taken before _type is overwritten, so it is true only when the instrument
        /// really switches. Arrays are only created when missing and never cleared, so going
        /// Guitar, Piano, Guitar keeps the first six strings.
        /// </summary>
        public void changeChord(ChordType type, BasicChord chord, ChordModifier modifier)
        {
            bool changed = _type != type;
            _type = type;
            _chord = chord;
            _modifier = modifier;
            if (_guitarNotes == null &&
                type == ChordType.Guitar)
            {
                _guitarNotes = new GuitarNote[6];
                // Each GuitarNote gets 0 and its string position i, from 0 through 5.
                for (int i = 0; i < 6; i++)
                {
                    _guitarNotes[i] = new GuitarNote(0, i);
                }
            }
            if (_pianoNotes == null &&
                type == ChordType.Piano)
            {
                _pianoNotes = new PianoNote[5];
                // A Custom root gets the five-slot array without setPianoNotes being called.
                if (chord != BasicChord.Custom)
                {
                    setPianoNotes();
                }
            }
            if (_saved == null ||
                changed == true)
            {
                _saved = getDefaultBitmap();
            }
        }

        public void setPianoNotes()
        {
        }

        public ChordType Type
        {
            get { return _type; }
            // Assigning here skips changeChord, so no note array is created for the new type.
            set { _type = value; }
        }

        public int Id
        {
            get { return _id; }
        }

        public int Index
        {
            get { return _index; }
            set { _index = value; }
        }

        public BasicChord BaseChord
        {
            get { return _chord; }
            // No range check here, unlike the int constructor; the same holds for Modifier.
            set { _chord = value; }
        }

        public ChordModifier Modifier
        {
            get { return _modifier; }
            set { _modifier = value; }
        }

        public GuitarNote[] GuitarNotes
        {
            // Returns the held array itself, so a caller's element changes are seen by this chord.
            get { return _guitarNotes; }
            set { _guitarNotes = value; }
        }

        public PianoNote[] PianoNotes
        {
            get { return _pianoNotes; }
            set { _pianoNotes = value; }
        }

        public float X
        {
            get { return _x; }
            set { _x = value; }
        }

        public float Y
        {
            get { return _y; }
            set { _y = value; }
        }

        protected Bitmap getDefaultBitmap()
        {
            return null;
        }

        public void drawChord()
        {
        }
    }
}
