/*
 * Holds default settings for new songs, namely source, difficulty, key, custom text, artist,
 * album, genre, storage location index and subdirectory creation, as public fields with starting
 * values.
 */
using LibraryStorage;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;

namespace MobileSheetsCompanion
{
    public class Preferences
    {
        public Song.SourceType _defaultSource;
        public int _defaultDifficulty;
        public int _defaultKey;
        public bool _defaultAddAfterConvert;
        public string _defaultCustom = "";
        public string _defaultArtist = "Unknown";
        public string _defaultAlbum = "Unknown";
        public string _defaultGenre = "Instrumental";
        public int _defaultStorageLocation = 1;
        public bool _defaultCreateSubDirs = true;
    }
}
