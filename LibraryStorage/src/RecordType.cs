using System;

namespace LibraryStorage
{
    /// <summary>
    /// Record types of the tablet's older schemas, kept only for the version-5 upgrade of the
    /// Songs.SourceType column. They are numbered apart from Song.SourceType (0..6), so the
    /// upgrade never re-types a song that holds one of those values.
    /// </summary>
    public enum RecordType
    {
        Video = 100,
        LocalTabMedia = 101,
    }
}
