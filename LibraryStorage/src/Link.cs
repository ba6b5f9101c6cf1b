using System;

namespace LibraryStorage
{
    /// <summary>
    /// This class represents a link that goes from one page
    /// position on the PDF to another. Links are in the center
    /// of the screen at 100% zoom. They may have a zoom range that
    /// they are valid for, this is useful for zooming out. If
    /// A page is missing links in the center while all other pages have
    /// links in the center, it is clearly obvious which pages are broken,
    /// where as without the zoom links the page wouldn't be obviously broken.
    /// From the centerpoint, in 4 directions starting from the center is
    /// the range of pixels at 100% that the link is valid for. This enables
    /// links to have fields for up to the width of 2 lines (~920 pixels),
    /// and since the link starts at the center of the line, it isn't
    /// bigger than the height of 2 lines (~262 pixels).
    /// </summary>
    public class Link
    {
        /// <summary>
        /// ID should be unique to the database, it is the primary key
        /// </summary>
        int _id = -1;
        /// <summary>
        /// Source and destination coordinates are page positions in pixels at 100% zoom, per the
        /// class summary.
        /// </summary>
        float _startX; //x of source point
        float _startY; //y of source point
        float _endX; //x of destination
        float _endY; //y of destination
        int _startPage; //page source point is on
        int _endPage; //page destination is on
        /// <summary>
        /// ZoomStart to ZoomEnd is the range of output sizes where the link applies. Nothing here
        /// checks that the start is not larger than the end.
        /// </summary>
        float _zoomStart; //smallest zoom (pdf output size) the link is valid for
        float _zoomEnd; //largest zoom (pdf output size) the link is valid for
        /// <summary>
        /// Back reference to the owning song. Clone swaps it for the song passed in, so copied
        /// links point at the copy and not the source.
        /// </summary>
        Song _owner; //The song this link belongs to
        /// <summary>
        /// Lets a link jump between two versions of the same song, not only between pages of one
        /// version.
        /// </summary>
        int _version; //the version the link should apply to, used to
                      //link between two versions of the same song

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id">Unique ID</param>
        /// <param name="startX">Center X</param>
        /// <param name="startY">Center Y</param>
        /// <param name="endX">Destination X</param>
        /// <param name="endY">Destination Y</param>
        /// <param name="startPage">Source page</param>
        /// <param name="endPage">destination page</param>
        /// <param name="zoomStart">smallest zoom (pdf output size) the link is valid for</param>
        /// <param name="zoomEnd">largest zoom (pdf output size) the link is valid for</param>
        /// <param name="owner">The song the link belongs to</param>
        /// <param name="version">the version the link should apply to, used to
        ///               link between two versions of the same song</param>
        public Link(int id, float startX, float startY, float endX, float endY, int startPage, int endPage, float zoomStart, float zoomEnd , Song owner, int version)
        {
            // Every argument is stored as given. No range, page or zoom checks happen here, so
            // callers must supply consistent values.
            _id = id;
            _startX = startX;
            _startY = startY;
            _endX = endX;
            _endY = endY;
            _startPage = startPage;
            _endPage = endPage;
            // The owner may be null here; nothing in this class reads it.
            _owner = owner;
            _zoomStart = zoomStart;
            _zoomEnd = zoomEnd;
            _version = version;
        }

        /// <summary>
        /// This should correspond exactly
        /// to the auto-incremented ids in the database
        /// starts at 0, and each new entry is sequentially
        /// one number bigger than the previous.
        /// </summary>
        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// X point the link starts at (link Center)
        /// </summary>
        public float StartX
        {
            get { return _startX; }
            set { _startX = value; }
        }

        /// <summary>
        /// Y point the link starts at (link center)
        /// </summary>
        public float StartY
        {
            get { return _startY; }
            set { _startY = value; }
        }

        /// <summary>
        /// X point the link ends at
        /// </summary>
        public float EndX
        {
            get { return _endX; }
            set { _endX = value; }
        }

        /// <summary>
        /// Y point the link ends at
        /// </summary>
        public float EndY
        {
            get { return _endY; }
            set { _endY = value; }
        }

        /// <summary>
        /// The page number the start point is on.
        /// </summary>
        public int StartPage
        {
            get { return _startPage; }
            set { _startPage = value; }
        }

        /// <summary>
        /// The page number the end point is on.
        /// </summary>
        public int EndPage
        {
            get { return _endPage; }
            set { _endPage = value; }
        }

        /// <summary>
        /// The song the link belongs to object.
        /// Most useful for editing purposes
        /// </summary>
        public Song Owner
        {
            get { return _owner; }
            set { _owner = value; }
        }

        /// <summary>
        /// Copies the link
        /// </summary>
        /// <param name="owner">The song object new song object</param>
        /// <returns>The copied link</returns>
        public Link Clone(Song owner)
        {
            // Keeps the same id, so the copy and the original stand for the same database row.
            // Only the owner differs.
            return new Link(_id, _startX, _startY, _endX, _endY, _startPage, _endPage, _zoomStart, _zoomEnd, owner, _version);
        }

        /// <summary>
        /// Smallest zoom (pdf output size) the link is valid for
        /// </summary>
        public float ZoomStart
        {
            get { return _zoomStart; }
            set { _zoomStart = value; }
        }

        /// <summary>
        /// Largest zoom (pdf output size) the link is valid for
        /// </summary>
        public float ZoomEnd
        {
            get { return _zoomEnd; }
            set { _zoomEnd = value; }
        }

        /// <summary>
        /// The version the link should apply to, used to
        /// link between two versions of the same song
        /// </summary>
        public int Version
        {
            get { return _version; }
            set { _version = value; }
        }
    }
}
