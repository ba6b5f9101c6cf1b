/*
 * Describes the tables of a song library database as compile-time constants: each table's name,
 * its column names, and for most tables each column's zero-based position. Each *_INDEX value
 * equals the place of its column in the order the *_NAME constants are listed. So a row selected
 * with every column in that order can be read by ordinal. Link tables such as BookSongs or
 * SetlistSong, and the note tables, define names only. These are const fields, so C# copies their
 * values into each assembly that uses them, and any change needs those assemblies rebuilt.
 */
using System;

namespace LibraryStorage
{
    /// <summary>
    /// Every member is const, so each is reached through the type name, e.g.
    /// TableDefinitions.SONGS_TABLE_NAME.
    /// </summary>
    public class TableDefinitions
    {

        #region Table Songs
        /// <summary>
        /// Most tables share the column names Id and SongId. So a statement that joins two of them
        /// must qualify those names by table, e.g. Songs.Id against Bookmarks.SongId.
        /// </summary>
        public const string SONGS_TABLE_NAME = "Songs";
        public const string SONGS_ID_NAME = "Id";
        public const string SONGS_TITLE_NAME = "Title";
        public const string SONGS_PAGES_NAME = "Pages";
        public const string SONGS_STARTING_PAGE_NAME = "StartingPage";
        public const string SONGS_IS_PDF_NAME = "IsPdf";
        public const string SONGS_ARTIST_NAME = "Artist";
        public const string SONGS_BOOK_NAME = "Book";
        public const string SONGS_GENRE_NAME = "Genre";
        public const string SONGS_SOURCETYPE_NAME = "SourceType";
        public const string SONGS_KEY_NAME = "Key";
        public const string SONGS_DIFFICULTY_NAME = "Difficulty";
        public const string SONGS_CUSTOM_NAME = "Custom";
        public const string SONGS_LAST_PAGE_NAME = "LastPage";
        public const string SONGS_LAST_BOOKMARK_NAME = "LastBookmark";
        public const string SONGS_SCROLL_SPEED_NAME = "ScrollSpeed";
        /// <summary>
        /// The column is literally GlobalZoom, without the LAST that the constant name carries.
        /// </summary>
        public const string SONGS_LAST_GLOBAL_ZOOM_NAME = "GlobalZoom";
        public const string SONGS_ORIENTATION_LOCK_NAME = "OrientationLock";
        public const string SONGS_PASSWORD_NAME = "Password";

        /// <summary>
        /// Positions 0 through 17 follow the name list above one to one. Inserting a column in the
        /// middle shifts every later one; a new column after Title would move Pages from 2 to 3 and
        /// Password from 17 to 18.
        /// </summary>
        public const int SONGS_ID_INDEX = 0;
        public const int SONGS_TITLE_INDEX = 1;
        public const int SONGS_PAGES_INDEX = 2;
        public const int SONGS_STARTING_PAGE_INDEX = 3;
        public const int SONGS_IS_PDF_INDEX = 4;
        public const int SONGS_ARTIST_INDEX = 5;
        public const int SONGS_BOOK_INDEX = 6;
        public const int SONGS_GENRE_INDEX = 7;
        public const int SONGS_SOURCETYPE_INDEX = 8;
        public const int SONGS_KEY_INDEX = 9;
        /// <summary>
        /// Reads by ordinal depend on these exact values, so change them only together with the
        /// table layout and every reader.
        /// </summary>
        public const int SONGS_DIFFICULTY_INDEX = 10;
        public const int SONGS_CUSTOM_INDEX = 11;
        public const int SONGS_LAST_PAGE_INDEX = 12;
        public const int SONGS_LAST_BOOKMARK_INDEX = 13;
        public const int SONGS_SCROLL_SPEED_INDEX = 14;
        public const int SONGS_LAST_GLOBAL_ZOOM_INDEX = 15;
        public const int SONGS_ORIENTATION_LOCK_INDEX = 16;
        /// <summary>
        /// Password at 17 is the last position, so a full Songs row has 18 columns.
        /// </summary>
        public const int SONGS_PASSWORD_INDEX = 17;
        #endregion

        #region Table Metronome
        public const string METRONOME_TABLE_NAME = "Metronomes";
        public const string METRONOME_ID_NAME = "Id";
        public const string METRONOME_SONG_ID_NAME = "SongId";
        public const string METRONOME_TEMPO_NAME = "Tempo";
        public const string METRONOME_TIME_SIG1_NAME = "Sig1";
        public const string METRONOME_TIME_SIG2_NAME = "Sig2";
        public const string METRONOME_SUBDIV_NAME = "Subdivision";
        public const string METRONOME_SOUND_FX_NAME = "SoundFX";
        public const string METRONOME_ACCENT_FIRST_NAME = "AccentFirst";
        public const string METRONOME_VOLUME_NAME = "Volume";
        public const string METRONOME_MODE_NAME = "Mode";

        /// <summary>
        /// SongId sits at 1 here, as in Images, ZoomPerPage, Audios, ExtraData, Bookmarks, Links
        /// and AnnotationsBase, so the owning song's id has the same ordinal in each of them.
        /// </summary>
        public const int METRONOME_ID_INDEX = 0;
        public const int METRONOME_SONG_ID_INDEX = 1;
        public const int METRONOME_TEMPO_INDEX = 2;
        public const int METRONOME_TIME_SIG1_INDEX = 3;
        public const int METRONOME_TIME_SIG2_INDEX = 4;
        public const int METRONOME_SUBDIV_INDEX = 5;
        public const int METRONOME_SOUND_FX_INDEX = 6;
        public const int METRONOME_ACCENT_FIRST_INDEX = 7;
        public const int METRONOME_VOLUME_INDEX = 8;
        public const int METRONOME_MODE_INDEX = 9;
        #endregion

        #region Table Images
        public const string IMAGES_TABLE_NAME = "Images";
        public const string IMAGES_ID_NAME = "Id";
        public const string IMAGES_SONG_ID_NAME = "SongId";
        public const string IMAGES_IMAGE_NAME = "Image";

        public const int IMAGES_ID_INDEX = 0;
        public const int IMAGES_SONG_ID_INDEX = 1;
        public const int IMAGES_IMAGE_INDEX = 2;
        #endregion

        #region Table ZoomPerPage
        /// <summary>
        /// Each row names a song, a page and a Zoom value, apart from the GlobalZoom column kept on
        /// the Songs row.
        /// </summary>
        public const string ZOOM_TABLE_NAME = "ZoomPerPage";
        public const string ZOOM_ID_NAME = "Id";
        public const string ZOOM_SONG_ID_NAME = "SongId";
        public const string ZOOM_PAGE_NAME = "Page";
        public const string ZOOM_ZOOM_NAME = "Zoom";

        public const int ZOOM_ID_INDEX = 0;
        public const int ZOOM_SONG_ID_INDEX = 1;
        public const int ZOOM_PAGE_INDEX = 2;
        public const int ZOOM_ZOOM_INDEX = 3;
        #endregion

        #region Table Audio
        /// <summary>
        /// The table is Audios and its data column is called File, so AUDIO_FILE_NAME is a column
        /// name, not a path or file name.
        /// </summary>
        public const string AUDIO_TABLE_NAME = "Audios";
        public const string AUDIO_ID_NAME = "Id";
        public const string AUDIO_SONG_ID_NAME = "SongId";
        public const string AUDIO_TITLE_NAME = "Title";
        public const string AUDIO_FILE_NAME = "File";

        public const int AUDIO_ID_INDEX = 0;
        public const int AUDIO_SONG_ID_INDEX = 1;
        public const int AUDIO_TITLE_INDEX = 2;
        public const int AUDIO_FILE_INDEX = 3;
        #endregion

        #region Table ExtraData
        /// <summary>
        /// Notes and Tag follow Id and SongId, at positions 2 and 3.
        /// </summary>
        public const string EXTRA_DATA_TABLE_NAME = "ExtraData";
        public const string EXTRA_DATA_ID_NAME = "Id";
        public const string EXTRA_DATA_SONG_ID_NAME = "SongId";
        public const string EXTRA_DATA_NOTES_NAME = "Notes";
        public const string EXTRA_DATA_TAG_NAME = "Tag";

        public const int EXTRA_DATA_ID_INDEX = 0;
        public const int EXTRA_DATA_SONG_ID_INDEX = 1;
        public const int EXTRA_DATA_NOTES_INDEX = 2;
        public const int EXTRA_DATA_TAG_INDEX = 3;
        #endregion

        #region Table Bookmarks
        /// <summary>
        /// The page column here is PageNum, while other tables use Page, StartPage or EndPage, so
        /// each table's own constant has to be used.
        /// </summary>
        public const string BOOKMARK_TABLE_NAME = "Bookmarks";
        public const string BOOKMARK_ID_NAME = "Id";
        public const string BOOKMARK_SONG_ID_NAME = "SongId";
        public const string BOOKMARK_NAME_NAME = "Name";
        public const string BOOKMARK_PAGENUM_NAME = "PageNum";

        public const int BOOKMARK_ID_INDEX = 0;
        public const int BOOKMARK_SONG_ID_INDEX = 1;
        public const int BOOKMARK_NAME_INDEX = 2;
        public const int BOOKMARK_PAGENUM_INDEX = 3;
        #endregion


        #region Table Chords
        /// <summary>
        /// Type, Chord and Modifier line up with the integers the Chord constructor takes. Stored
        /// values outside each enum's accepted range are defaulted there, not rejected.
        /// </summary>
        public const string CHORDS_TABLE_NAME = "Chords";
        public const string CHORDS_ID_NAME = "Id";
        public const string CHORDS_TYPE_NAME = "Type";
        public const string CHORDS_SONG_ID_NAME = "SongId";
        public const string CHORDS_CHORD_NAME = "Chord";
        public const string CHORDS_MODIFIER_NAME = "Modifier";
        public const string CHORDS_X_NAME = "PositionX";
        public const string CHORDS_Y_NAME = "PositionY";
        public const string CHORDS_INDEX_NAME = "ChordIndex";

        public const int CHORDS_ID_INDEX = 0;
        /// <summary>
        /// Unlike most child tables, Type comes before SongId, so SongId is at 2, not 1. Using
        /// another table's SongId ordinal on a Chords row would read Type.
        /// </summary>
        public const int CHORDS_TYPE_INDEX = 1;
        public const int CHORDS_SONG_ID_INDEX = 2;
        public const int CHORDS_CHORD_INDEX = 3;
        public const int CHORDS_MODIFIER_INDEX = 4;
        public const int CHORDS_X_INDEX = 5;
        public const int CHORDS_Y_INDEX = 6;
        /// <summary>
        /// The column is named ChordIndex, not Index, and this constant is its position, 7.
        /// </summary>
        public const int CHORDS_INDEX_INDEX = 7;
        #endregion

        #region Table GuitarNote
        /// <summary>
        /// GuitarNotes and PianoNotes refer to a chord through ChordId rather than SongId. Neither
        /// defines position constants, so their columns are reached only by name.
        /// </summary>
        public const string GUITAR_NOTES_TABLE_NAME = "GuitarNotes";
        public const string GUITAR_NOTES_ID_NAME = "Id";
        public const string GUITAR_NOTES_CHORD_ID_NAME = "ChordId";
        public const string GUITAR_NOTES_FRET_NAME = "Fret";
        public const string GUITAR_NOTES_STRING_NAME = "String";
        #endregion

        #region Table PianoNote
        public const string PIANO_NOTES_TABLE_NAME = "PianoNotes";
        public const string PIANO_NOTES_ID_NAME = "Id";
        public const string PIANO_NOTES_CHORD_ID_NAME = "ChordId";
        /// <summary>
        /// This Key column has the same name as the Songs Key column, so any statement touching
        /// both tables must qualify it.
        /// </summary>
        public const string PIANO_NOTES_KEY_NAME = "Key";
        #endregion

        #region Table Books
        public const string BOOKS_TABLE_NAME = "Books";
        public const string BOOKS_ID_NAME = "Id";
        public const string BOOKS_TITLE_NAME = "Title";

        /// <summary>
        /// Books, Artists, CustomGenres, Setlists and Collections each have only Id at 0 and one
        /// more column at 1.
        /// </summary>
        public const int BOOKS_ID_INDEX = 0;
        public const int BOOKS_TITLE_INDEX = 1;
        #endregion

        #region Table BookSongs
        public const string BOOK_SONGS_TABLE_NAME = "BookSongs"; //Many to many table
        /// <summary>
        /// Each row pairs one BookId with one SongId, beside its own Id; no positions are defined.
        /// </summary>
        public const string BOOK_SONGS_ID_NAME = "Id";
        public const string BOOK_SONGS_BOOK_ID_NAME = "BookId"; //BooksTable Id
        public const string BOOK_SONGS_SONG_ID_NAME = "SongId"; //SongsTable Id
        #endregion

        #region Table Artists
        public const string ARTISTS_TABLE_NAME = "Artists";
        public const string ARTISTS_ID_NAME = "Id";
        public const string ARTISTS_NAME_NAME = "Name";

        public const int ARTISTS_ID_INDEX = 0;
        public const int ARTISTS_NAME_INDEX = 1;
        #endregion

        #region Table ArtistsSongs
        /// <summary>
        /// ArtistsSongs, ArtistsBooks, GenresSongs, SetlistSong and CollectionSong share the
        /// BookSongs layout: their own Id plus two id columns, with names only.
        /// </summary>
        public const string ARTISTS_SONGS_TABLE_NAME = "ArtistsSongs";
        public const string ARTISTS_SONGS_ID_NAME = "Id";
        public const string ARTISTS_SONGS_ARTIST_ID_NAME = "ArtistId"; //Artists ID foreign key
        public const string ARTISTS_SONGS_SONG_ID_NAME = "SongId"; //Songs ID foreign key
        #endregion

        #region Table ArtistsBooks
        public const string ARTISTS_BOOKS_TABLE_NAME = "ArtistsBooks";
        public const string ARTISTS_BOOKS_ID_NAME = "Id";
        public const string ARTISTS_BOOKS_ARTIST_ID_NAME = "ArtistId"; //Artists ID foreign key
        public const string ARTISTS_BOOKS_BOOK_ID_NAME = "BookId"; //Song Books ID foreign key
        #endregion

        #region Table CustomGenres
        public const string CUSTOM_GENRES_TABLE_NAME = "CustomGenres";
        public const string CUSTOM_GENRES_ID_NAME = "Id";
        public const string CUSTOM_GENRES_NAME_NAME = "Name";

        public const int CUSTOM_GENRES_ID_INDEX = 0;
        public const int CUSTOM_GENRES_NAME_INDEX = 1;
        #endregion

        #region Table Genres
        /// <summary>
        /// Genres holds its second column as Type, where CustomGenres and the other single-column
        /// lookup tables use Name.
        /// </summary>
        public const string GENRES_TABLE_NAME = "Genres";
        public const string GENRES_ID_NAME = "Id";
        public const string GENRES_TYPE_NAME = "Type";

        public const int GENRES_ID_INDEX = 0;
        public const int GENRES_TYPE_INDEX = 1;
        #endregion

        #region Table GenresSongs
        public const string GENRES_SONGS_TABLE_NAME = "GenresSongs";
        public const string GENRES_SONGS_ID_NAME = "Id";
        public const string GENRES_SONGS_GENRE_ID_NAME = "GenreId";
        public const string GENRES_SONGS_SONG_ID_NAME = "SongId";
        #endregion

        #region Table Recent
        /// <summary>
        /// The song column here is named Song, not SongId as in the other tables.
        /// </summary>
        public const string RECENT_TABLE_NAME = "Recent";
        public const string RECENT_ID_NAME = "Id";
        public const string RECENT_SONG_NAME = "Song";

        public const int RECENT_ID_INDEX = 0;
        public const int RECENT_SONG_INDEX = 1;
        #endregion

        #region Table Setlist
        public const string SETLIST_TABLE_NAME = "Setlists";
        public const string SETLIST_ID_NAME = "Id";
        public const string SETLIST_NAME_NAME = "Name";

        public const int SETLIST_ID_INDEX = 0;
        public const int SETLIST_NAME_INDEX = 1;
        #endregion

        #region Table SetlistSong
        /// <summary>
        /// The table is singular SetlistSong while its parent is Setlists, so names can't be
        /// derived from one another; take them from these constants.
        /// </summary>
        public const string SETLIST_SONG_TABLE_NAME = "SetlistSong";
        public const string SETLIST_SONG_ID_NAME = "Id";
        public const string SETLIST_SONG_SETLIST_ID_NAME = "SetlistId"; //Setlists ID foreign key
        public const string SETLIST_SONG_SONG_ID_NAME = "SongId"; //Song ID foreign key
        #endregion

        #region Table Collections
        public const string COLLECTION_TABLE_NAME = "Collections";
        public const string COLLECTION_ID_NAME = "Id";
        public const string COLLECTION_NAME_NAME = "Name";

        public const int COLLECTION_ID_INDEX = 0;
        public const int COLLECTION_NAME_INDEX = 1;
        #endregion

        #region Table CollectionSong
        public const string COLLECTION_SONG_TABLE_NAME = "CollectionSong";
        public const string COLLECTION_SONG_ID_NAME = "Id";
        public const string COLLECTION_SONG_COLLECTION_ID_NAME = "CollectionId"; //Collections ID foreign key
        public const string COLLECTION_SONG_SONG_ID_NAME = "SongId"; //Song ID foreign key
        #endregion


        #region Table Links
        /// <summary>
        /// Each link holds a start and an end point, page and zoom. The start zoom column is
        /// literally Zoom and the end one ZoomEnd, with Version between them.
        /// </summary>
        public const string LINKS_TABLE_NAME = "Links";
        public const string LINKS_ID_NAME = "Id";
        public const string LINKS_SONG_ID_NAME = "SongId";
        public const string LINKS_START_POINTX_NAME = "StartPointX";
        public const string LINKS_START_POINTY_NAME = "StartPointY";
        public const string LINKS_END_POINTX_NAME = "EndPointX";
        public const string LINKS_END_POINTY_NAME = "EndPointY";
        public const string LINKS_START_PAGE_NAME = "StartPage";
        public const string LINKS_END_PAGE_NAME = "EndPage";
        public const string LINKS_ZOOM_START_NAME = "Zoom";
        public const string LINKS_VERSION_NAME = "Version";
        public const string LINKS_ZOOM_END_NAME = "ZoomEnd";

        /// <summary>
        /// Eleven positions, 0 through 10. Version (9) sits between the two zoom columns, so
        /// ZoomEnd is 10, not 9, though its name is listed last.
        /// </summary>
        public const int LINKS_ID_INDEX = 0;
        public const int LINKS_SONG_ID_INDEX = 1;
        public const int LINKS_START_POINTX_INDEX = 2;
        public const int LINKS_START_POINTY_INDEX = 3;
        public const int LINKS_END_POINTX_INDEX = 4;
        public const int LINKS_END_POINTY_INDEX = 5;
        public const int LINKS_START_PAGE_INDEX = 6;
        public const int LINKS_END_PAGE_INDEX = 7;
        public const int LINKS_ZOOM_START_INDEX = 8;
        public const int LINKS_VERSION_INDEX = 9;
        public const int LINKS_ZOOM_END_INDEX = 10;
        #endregion

        #region New Annotation Tables
        #region Table AnnotationsBase
        /// <summary>
        /// AnnotationsBase holds the song, page, type, group, alpha, zoom and version columns. The
        /// Draw, Stamp and Text tables carry a BaseId column at position 1 where other child tables
        /// hold SongId.
        /// </summary>
        public const string ANNOTATIONS_TABLE_NAME = "AnnotationsBase";
        public const string ANNOTATIONS_ID_NAME = "Id";
        public const string ANNOTATIONS_SONG_ID_NAME = "SongId";
        /// <summary>
        /// The column is named Page although the constant says PAGE_NUM.
        /// </summary>
        public const string ANNOTATIONS_PAGE_NUM_NAME = "Page";
        public const string ANNOTATIONS_TYPE_NAME = "Type";
        /// <summary>
        /// The column behind this constant is GroupNum.
        /// </summary>
        public const string ANNOTATIONS_GROUP_NAME = "GroupNum";
        public const string ANNOTATIONS_ALPHA_NAME = "Alpha";
        public const string ANNOTATIONS_ZOOM_NAME = "Zoom";
        public const string ANNOTATIONS_VERSION_NAME = "Version";

        public const int ANNOTATIONS_ID_INDEX = 0;
        public const int ANNOTATIONS_SONG_ID_INDEX = 1;
        public const int ANNOTATIONS_PAGE_NUM_INDEX = 2;
        public const int ANNOTATIONS_TYPE_INDEX = 3;
        public const int ANNOTATIONS_GROUP_INDEX = 4;
        public const int ANNOTATIONS_ALPHA_INDEX = 5;
        public const int ANNOTATIONS_ZOOM_INDEX = 6;
        public const int ANNOTATIONS_VERSION_INDEX = 7;
        #endregion

        #region Table DrawAnnotations
        public const string DRAW_ANNOTATION_TABLE_NAME = "DrawAnnotations";
        public const string DRAW_ANNOTATION_ID_NAME = "Id";
        public const string DRAW_ANNOTATION_BASE_ID_NAME = "BaseId";
        /// <summary>
        /// Both DrawAnnotations and TextAnnotations have a FillColor column, so a statement joining
        /// the two must qualify it.
        /// </summary>
        public const string DRAW_ANNOTATION_COLOR_NAME = "LineColor";
        public const string DRAW_ANNOTATION_FILL_NAME = "FillColor";
        public const string DRAW_ANNOTATION_LINE_WIDTH_NAME = "LineWidth";
        public const string DRAW_ANNOTATION_DRAW_MODE_NAME = "DrawMode";
        public const string DRAW_ANNOTATION_PEN_MODE_NAME = "PenMode";
        public const string DRAW_ANNOTATION_SMOOTH_MODE_NAME = "SmoothMode";

        public const int DRAW_ANNOTATION_ID_INDEX = 0;
        public const int DRAW_ANNOTATION_BASE_ID_INDEX = 1;
        public const int DRAW_ANNOTATION_COLOR_INDEX = 2;
        public const int DRAW_ANNOTATION_FILL_INDEX = 3;
        public const int DRAW_ANNOTATION_LINE_WIDTH_INDEX = 4;
        public const int DRAW_ANNOTATION_DRAW_MODE_INDEX = 5;
        public const int DRAW_ANNOTATION_PEN_MODE_INDEX = 6;
        public const int DRAW_ANNOTATION_SMOOTH_MODE_INDEX = 7;
        #endregion

        #region Table StampAnnotations
        public const string STAMP_ANNOTATION_TABLE_NAME = "StampAnnotations";
        public const string STAMP_ANNOTATION_ID_NAME = "Id";
        public const string STAMP_ANNOTATION_BASE_ID_NAME = "BaseId";
        /// <summary>
        /// StampIndex is a column name; STAMP_ANNOTATION_STAMP_INDEX_INDEX, 2, is that column's
        /// position.
        /// </summary>
        public const string STAMP_ANNOTATION_STAMP_INDEX_NAME = "StampIndex";
        public const string STAMP_ANNOTATION_CUSTOM_SYMBOL_NAME = "CustomSymbol";
        public const string STAMP_ANNOTATION_SIZE_NAME = "StampSize";

        public const int STAMP_ANNOTATION_ID_INDEX = 0;
        public const int STAMP_ANNOTATION_BASE_ID_INDEX = 1;
        public const int STAMP_ANNOTATION_STAMP_INDEX_INDEX = 2;
        public const int STAMP_ANNOTATION_CUSTOM_SYMBOL_INDEX = 3;
        public const int STAMP_ANNOTATION_SIZE_INDEX = 4;
        #endregion

        #region Table TextAnnotations
        public const string TEXT_ANNOTATION_TABLE_NAME = "TextAnnotations";
        public const string TEXT_ANNOTATION_ID_NAME = "Id";
        public const string TEXT_ANNOTATION_BASE_ID_NAME = "BaseId";
        public const string TEXT_ANNOTATION_COLOR_NAME = "TextColor";
        public const string TEXT_ANNOTATION_TEXT_NAME = "Text";
        public const string TEXT_ANNOTATION_FONT_FAMILY_NAME = "FontFamily";
        public const string TEXT_ANNOTATION_FONT_SIZE_NAME = "FontSize";
        public const string TEXT_ANNOTATION_FONT_STYLE_NAME = "FontStyle";
        public const string TEXT_ANNOTATION_FILL_COLOR_NAME = "FillColor";
        public const string TEXT_ANNOTATION_BORDER_COLOR_NAME = "BorderColor";
        public const string TEXT_ANNOTATION_TEXT_ALIGN_NAME = "TextAlign";
        public const string TEXT_ANNOTATION_HAS_BORDER_NAME = "HasBorder";
        public const string TEXT_ANNOTATION_BORDER_WIDTH_NAME = "BorderWidth";
        public const string TEXT_ANNOTATION_AUTO_SIZE_NAME = "AutoSize";

        /// <summary>
        /// Thirteen positions, 0 through 12, more than any other annotation table.
        /// </summary>
        public const int TEXT_ANNOTATION_ID_INDEX = 0;
        public const int TEXT_ANNOTATION_BASE_ID_INDEX = 1;
        public const int TEXT_ANNOTATION_COLOR_INDEX = 2;
        public const int TEXT_ANNOTATION_TEXT_INDEX = 3;
        public const int TEXT_ANNOTATION_FONT_FAMILY_INDEX = 4;
        public const int TEXT_ANNOTATION_FONT_SIZE_INDEX = 5;
        public const int TEXT_ANNOTATION_FONT_STYLE_INDEX = 6;
        public const int TEXT_ANNOTATION_FILL_COLOR_INDEX = 7;
        public const int TEXT_ANNOTATION_BORDER_COLOR_INDEX = 8;
        public const int TEXT_ANNOTATION_TEXT_ALIGN_INDEX = 9;
        public const int TEXT_ANNOTATION_HAS_BORDER_INDEX = 10;
        public const int TEXT_ANNOTATION_BORDER_WIDTH_INDEX = 11;
        public const int TEXT_ANNOTATION_AUTO_SIZE_INDEX = 12;
        #endregion

        #region Table AnnotationPath
        /// <summary>
        /// Path rows refer to an annotation through AnnotationId rather than BaseId, and each row
        /// holds one point, PointX at 2 and PointY at 3.
        /// </summary>
        public const string ANNOTATION_PATH_TABLE_NAME = "AnnotationPath";
        public const string ANNOTATION_PATH_ID_NAME = "Id";
        public const string ANNOTATION_PATH_ANN_ID_NAME = "AnnotationId";
        public const string ANNOTATION_PATH_POINTX_NAME = "PointX";
        public const string ANNOTATION_PATH_POINTY_NAME = "PointY";

        public const int ANNOTATION_PATH_ID_INDEX = 0;
        public const int ANNOTATION_PATH_ANN_ID_INDEX = 1;
        public const int ANNOTATION_PATH_POINTX_INDEX = 2;
        public const int ANNOTATION_PATH_POINTY_INDEX = 3;
        #endregion
        #endregion
        #region Table ExtraBitmaps
        /// <summary>
        /// ExtraBitmaps has only Id and Path, no position constants, and sits outside the
        /// annotation region.
        /// </summary>
        public const string EXTRA_BITMAPS_TABLE_NAME = "ExtraBitmaps";
        public const string EXTRA_BITMAPS_ID_NAME = "Id";
        public const string EXTRA_BITMAPS_PATH_NAME = "Path";
        #endregion
    }
}
