/*
 * Shows song pages inside a WPF panel: image files loaded from disk, or PDF pages rendered by the
 * native mb_renderer library, with at most five nearby pages kept in an ordered buffer. Navigation
 * methods move the current song and page, prune the buffer and queue RenderRequests. A background
 * thread, started by the constructor or StartRender, takes requests in order, renders PDF pages or
 * forwards image paths, and hands results to the UI dispatcher, where PrepareImage files them in
 * the buffer and shows the current one. The queue and buffer are shared under _renderMutex, and
 * native load, render, count and clear calls run under _dllMutex. InitializeSetList or ShowSong
 * must run before navigating, because they fill the set list and pick the current song; other
 * methods convert, count, delete or reorder PDF and image pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Linq;
using System.Drawing.Imaging;
using LibraryStorage;

namespace Utility
{
    /// <summary>
    /// ImagePreviewer.cs -  Renders and displays images for a specified set of songs
    /// 
    /// Methods used to call DLL's to retrieve and render pdfs
    /// </summary>
    public class ImagePreviewer
    {

        /// <summary>
        /// Returns the number of pages of a document id obtained from LoadPdf; every caller holds
        /// _dllMutex around the call.
        /// </summary>
        [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetPdfPageCount(int documentId);

        /// <summary>
        /// Renders one page of a loaded document into an unmanaged RGB buffer and reports its byte
        /// count, pixel size and pointer through the out parameters. Callers copy the bytes with
        /// Marshal.Copy, release the buffer with FreeMemory, and treat a zero pointer or
        /// non-positive size as a failed render. Zoom is passed as a percentage, and 100 is used
        /// when no zoom is applied.
        /// </summary>
        [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void RenderBitmap(int documentId, int pageNum, double zoom, int canvasWidth, int canvasHeight, out int byteCount, out int width, out int height, out IntPtr bytes);

        /// <summary>
        /// Releases a buffer returned by RenderBitmap; callers call it only after the bytes have
        /// been copied into a managed array.
        /// </summary>
        [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FreeMemory(ref IntPtr memory);

        /// <summary>
        /// Called only by ShowSong, and only when its clearCaches argument is true.
        /// </summary>
        [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ClearCaches();

        /// <summary>
        /// Releases a loaded document; DeleteSong and DeleteBitmap reset _curDocId to -1 right
        /// after calling it.
        /// </summary>
        [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ClearDocument(int documentId);

        /// <summary>
        /// Returns a document id, or -1 on failure. Every caller treats -1 with needPassword set as
        /// a request to prompt for a password and retry, and -1 without it as an unreadable file.
        /// Strings are marshalled as ANSI.
        /// </summary>
        [DllImport("mb_renderer.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int LoadPdf([MarshalAs(UnmanagedType.LPStr)] string fileName, bool tryrepair, ref bool needPassword, [MarshalAs(UnmanagedType.LPStr)] string password);


        /// <summary>
        /// Number of children the container holds while an image is shown. The page image always
        /// sits at index _expectedSize - 2 and is removed from there when the count exceeds
        /// _expectedSize - 1; with 3, the image is child 1 and removal happens above 2 children.
        /// </summary>
        private int _expectedSize = 2;
        /// <summary>
        /// _curPageNum is the page within the current song and _curSongIndex its index in _setList;
        /// _curPageTotalNum is compared with _totalPages, the page count of the whole set list.
        /// </summary>
        private int _curPageTotalNum = 0, _curPageNum = 0, _curSongIndex = 0;
        /// <summary>
        /// Id of the single PDF document currently loaded, or -1 when none is loaded; GetSong
        /// returns it for every song, so only one document is tracked at a time.
        /// </summary>
        private int _curDocId = -1;
        /// <summary>
        /// When false, every request uses zoom 100 instead of the song's per-page zoom, and
        /// UpdateGridImage applies no zoom transform.
        /// </summary>
        private bool _applyZoom = true;

        //cache of buffered images which are created on a background thread
        private LinkedList<ImageObject> _bufferedImages = new LinkedList<ImageObject>();

        //handle to main window, list of songs to show, render queue, the current song, current image
        private PreviewParent _parent;
        /// <summary>
        /// Songs in set order; RenderRequest.songIndex and ImageObject.songIndex are indexes into
        /// this list.
        /// </summary>
        private List<Song> _setList = new List<Song>();
        /// <summary>
        /// Pending render work, taken from the front by the render thread; producers append under
        /// _renderMutex and then set _renderEvent.
        /// </summary>
        private List<RenderRequest> _renderQueue = new List<RenderRequest>();
        /// <summary>
        /// Song the current page belongs to; InitializeSetList sets it to the first song, and
        /// navigation replaces it from _setList.
        /// </summary>
        private Song _curSong = null;
        /// <summary>
        /// Image element currently placed in the container slot, or null when none is shown.
        /// </summary>
        private Image _curImage = null;
        /// <summary>
        /// Page total used by CanGotoNextPage: InitializeSetList sums the songs' pages, AddFile
        /// adds pages of new files, and ReadPdf replaces it with the current song's page count.
        /// </summary>
        private int _totalPages;

        /// <summary>
        /// Passed to the renderer as the canvas size, truncated to int, when a PDF page is
        /// rendered.
        /// </summary>
        private double _containerWidth, _containerHeight;

        //required for background rendering thread
        private Mutex _dllMutex = new Mutex();
        /// <summary>
        /// Wakes the render thread when it is idle on an empty queue; being auto-reset, each Set
        /// releases one wait.
        /// </summary>
        protected AutoResetEvent _renderEvent = new AutoResetEvent(false);
        /// <summary>
        /// The render thread keeps looping only while this field refers to itself, so replacing or
        /// clearing it ends that thread.
        /// </summary>
        private Thread _renderThread;

        /// <summary>
        /// Guards _renderQueue and _bufferedImages; System.Threading.Mutex is re-entrant for the
        /// owning thread, so nested waits on one thread do not block.
        /// </summary>
        private Mutex _renderMutex = new Mutex();

        private Panel _container;
        /// <summary>
        /// Chooses LocalImages over Images for every file lookup, and allows deleting local copies
        /// in DeleteBitmap.
        /// </summary>
        private bool _isEditMode = false;
        /// <summary>
        /// Outline sized by UpdateGridImage and AdjustZoomRect to match the displayed image and its
        /// zoom.
        /// </summary>
        private Rectangle _outlineRect;


        /// <summary>
        /// Delegates created once so the render thread can pass them to Dispatcher.BeginInvoke and
        /// reach the matching AddImage overload on the UI thread.
        /// </summary>
        private AddPdfImageDelegate _pdfDel;
        private AddImageDelegate _imgDel;

        /// <summary>
        /// Creates a previewer that shows its images inside the given container
        /// </summary>
        /// <param name="parent">main window</param>
        /// <param name="containerWidth">container width</param>
        /// <param name="containerHeight">container height</param>
        /// <param name="outlineRect">rectangle outlining the image</param>
        /// <param name="container">panel holding the image</param>
        /// <param name="expectedSize">expected number of children in the container</param>
        /// <param name="applyZoom">whether to apply the page zoom</param>
        /// <param name="isEdit">whether local images are used</param>
        /// <param name="startRendering">whether to start the rendering thread</param>
        public ImagePreviewer(PreviewParent parent, double containerWidth, double containerHeight, Rectangle outlineRect, Panel container, int expectedSize, bool applyZoom, bool isEdit, bool startRendering)
        {
            // Each delegate is bound to a different AddImage overload, chosen by the delegate's
            // signature.
            _pdfDel = new AddPdfImageDelegate(AddImage);
            _imgDel = new AddImageDelegate(AddImage);
            _container = container;
            _containerWidth = containerWidth;
            _containerHeight = containerHeight;
            _expectedSize = expectedSize;
            _applyZoom = applyZoom;
            _parent = parent;
            _isEditMode = isEdit;
            _outlineRect = outlineRect;

            // Without startRendering, queued requests wait until StartRender creates the thread.
            if (startRendering)
            {
                _renderThread = new Thread(RenderThread);
                _renderThread.Start();
            }
        }

        public Image CurrentImage
        {
            get { return _curImage; }
        }

        /// <summary>
        /// Returns the position counter, not the page index inside the current song.
        /// </summary>
        public int CurrentPage
        {
            get { return _curPageTotalNum; }

        }
        public int TotalPages
        {
            get { return _totalPages; }
        }

        public int CurrentSongIndex
        {
            get { return _curSongIndex; }
        }

        public double ContainerWidth
        {
            // Setting the size only affects later render requests; ResizeImages also rebuilds the
            // buffer at the new size.
            get { return _containerWidth; }
            set { _containerWidth = value; }
        }

        public double ContainerHeight
        {
            get { return _containerHeight; }
            set { _containerHeight = value; }
        }

        /// <summary>
        /// Read pdf foreground
        /// </summary>
        /// <param name="file">pdf file</param>
        /// <param name="song">current song</param>
        /// <param name="songIndex">current song index</param>
        public void ReadPdf(string file, Song song, int songIndex)
        {
            bool needPw = false;
            // The first attempt uses the password stored on the song; any exception from the
            // native call is swallowed and leaves docId at -1.
            _dllMutex.WaitOne();

            int docId = -1;

            try {
                docId = LoadPdf(file, true, ref needPw, song.Password);
            } catch (Exception) { }
            _dllMutex.ReleaseMutex();
            string pass = song.Password;
            // Only a failure that reports a needed password leads to the prompt loop; other
            // failures go to the unreadable-file message below.
            if (docId == -1 && needPw != false)
            {
                while (docId == -1)
                {
                    // AskForPassword can clear save through the ref parameter; the new password is
                    // stored on the song only when it opened the document and save is still true.
                    bool save = true;
                    // The password last tried is passed back to the prompt, and a null answer
                    // means the user gave up.
                    string newPass = _parent.AskForPassword(file, pass, ref save);
                    if (newPass != null)
                    {
                        pass = newPass;
                        _dllMutex.WaitOne();
                        docId = LoadPdf(file, true, ref needPw, newPass);
                        _dllMutex.ReleaseMutex();
                        if (docId == -1)
                        {
                            MessageBox.Show("The provided password is incorrect. Try again.", "Incorrect password", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                        else if (save)
                        {
                            song.Password = newPass;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Unable to read pdf file without password", "Error Reading Pdf", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }
                }
            }
            else if (docId == -1)
            {
                MessageBox.Show("Unable to read pdf file: " + file, "Error Reading Pdf", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                return;
            }

            // Example: a song with 2 pages sets total below to 2, so only pages 0 and 1 are
            // queued; with 7 pages, pages 0 to 2 are queued.
            _totalPages = _curSong.Pages;
            _curPageTotalNum = 0;

            int total = 3;
            
            if (_totalPages < 3)
            {
                total = _totalPages;
            }

            _renderMutex.WaitOne();
            for (int i = 0; i < total; i++)
            {
                // PDF requests carry no file path; the render thread uses the document id and maps
                // the page through GetActualPage.
                _renderQueue.Add(new RenderRequest(docId, songIndex, i, _containerWidth, _containerHeight, _applyZoom ? _curSong.ZoomPerPage[i] : 100, null));
            }
            // The event is set before the mutex is released, so the woken thread finds the
            // requests already in the queue.
            _renderEvent.Set();
            _renderMutex.ReleaseMutex();

            // The render thread takes the id from each request, so assigning _curDocId after
            // queuing does not affect those renders.
            _curDocId = docId;
        }

        /// <summary>
        /// Reads a pdf in the background
        /// </summary>
        /// <param name="file">the pdf file to read</param>
        /// <param name="song">the current song</param>
        /// <param name="imageIndex">current songs image index</param>
        /// <param name="docId">the documentid</param>
        /// <returns>number of pages in pdf</returns>
        public int ReadPdfBackground(string file, Song song, int imageIndex, out int docId)
        {
            bool needPassword = false;
            _dllMutex.WaitOne();

            int docID = -1;
            try
            {
                docID = LoadPdf(file, true, ref needPassword, song.Password);
            }
            catch (Exception){}
            _dllMutex.ReleaseMutex();

            string pass = song.Password;

            // Prompts only while the last attempt failed and reported that a password is needed;
            // any other failure falls through to the check below.
            while (docID == -1 && needPassword != false)
            {
                bool save = true;
                string newPass = _parent.AskForPassword(file, pass, ref save);
                if (newPass != null)
                {
                    pass = newPass;
                    _dllMutex.WaitOne();
                    docID = LoadPdf(file, true, ref needPassword, pass);
                    _dllMutex.ReleaseMutex();
                    if (docID == -1)
                    {
                        MessageBox.Show("The provided password is incorrect. Try again.", "Incorrect password", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    else if (save)
                    {
                        song.Password = newPass;
                    }
                }
                else
                {
                    // A declined prompt ends the read with -1 and no message.
                    docId = -1;
                    return -1;
                }
            }

            // Reached when the document failed without asking for a password; AddFile shows the
            // error for this case.
            if (docID == -1)
            {
                docId = -1;
                return -1;
            }

            // Set before counting pages, so even a failing page count leaves the new document as
            // the current one.
            _curDocId = docID;
            _dllMutex.WaitOne();
            int ret = GetPdfPageCount(docID);
            _dllMutex.ReleaseMutex();
            docId = docID;
            return ret;
        }

        /// <summary>
        /// Gets the current song
        /// </summary>
        public Song CurrentSong
        {
            get { return _curSong; }
        }

        /// <summary>
        /// Initializes previewer for set of songs
        /// </summary>
        /// <param name="songs">list of all songs to preview, in set order</param>
        /// <param name="clearCache">whether caches are being cleared</param>
        public void InitializeSetList(Song[] songs, bool clearCache)
        {
            _renderMutex.WaitOne();
            _setList.Clear();
            _bufferedImages.Clear();
            _renderQueue.Clear();
            _renderMutex.ReleaseMutex();

            _curPageTotalNum = 0;
            _curPageNum = 0;
            _curSong = null;
            _curImage = null;
            _curSongIndex = 0;
            // An empty array leaves _curSong null, and later navigation reads its Pages.
            _curSong = songs.Length > 0 ? songs[0] : null;
            _totalPages = 0;
            
            // Example: songs of 3 and 4 pages give _totalPages 7, so CanGotoNextPage is true while
            // the counter is below 6.
            foreach (Song song in songs)
            {
                _setList.Add(song);
                _totalPages += song.Pages;
            }
        }

        /// <summary>
        /// Starts background thread which renders and caches files
        /// </summary>
        protected void RenderThread()
        {
            // Runs until StopRendering or StartRender replaces _renderThread, and then ends at the
            // top of the loop, holding no mutex. Requests are handled one at a time in queue order.
            RenderRequest request = null;
            // Buffer and pointer variables are reused for every request; mem is reset to zero
            // before each PDF render.
            byte[] bytes = null;
            IntPtr mem = IntPtr.Zero;
            int size = -1, width = 0, height = 0;
            Song curSong = null;

            while (_renderThread == Thread.CurrentThread)
            {
                // Count is read without the lock. The dequeue itself is done under _renderMutex,
                // after checking again that the queue was not cleared meanwhile.
                if (_renderQueue.Count > 0)
                {
                    //get object to render
                    _renderMutex.WaitOne();
                    if (_renderQueue.Count == 0)
                    {
                        _renderMutex.ReleaseMutex();
                        continue;
                    }
                    request = _renderQueue[0];
                    _renderQueue.RemoveAt(0);
                    // The song is looked up while still holding the lock, because
                    // InitializeSetList clears _setList under the same mutex.
                    curSong = _setList[request.songIndex];
                    _renderMutex.ReleaseMutex();

                    //render object
                    if (!curSong.IsPdf)
                    {
                        // WPF elements belong to the dispatcher thread, so image files are only
                        // forwarded as paths and loaded by AddImage on the UI thread; requests
                        // with no path are dropped.
                        if (request.file != null)
                        {
                            _container.Dispatcher.BeginInvoke(_imgDel, request.file, request.pageNum, request.songIndex, request.zoom);
                        }
                    }
                    else if (request.documentId >= 0)
                    {
                        // A stale pointer from the previous request must not pass the check below.
                        mem = IntPtr.Zero;
                        // Pages at or beyond StartingPage + Pages of the song are skipped without
                        // a message.
                        int actualPage = curSong.GetActualPage(request.pageNum);
                        if (actualPage < (curSong.StartingPage + curSong.Pages))
                        {
                            // Only one native call runs at a time; an access violation inside the
                            // renderer is swallowed, and the zero pointer or size check below then
                            // reports the failure.
                            _dllMutex.WaitOne();
                            try
                            {

                                RenderBitmap(request.documentId, actualPage, request.zoom, (int)_containerWidth, (int)_containerHeight, out size, out width, out height, out mem);
                            }
                            catch (AccessViolationException) { }
                            _dllMutex.ReleaseMutex();
                            // Both a buffer and a positive byte count are needed before copying.
                            if (mem != IntPtr.Zero && size > 0)
                            {
                                try {
                                    // The bytes are copied into managed memory and the native
                                    // buffer is freed before the UI thread gets them, so the
                                    // native memory is never used after this point.
                                    bytes = new byte[size];
                                    Marshal.Copy(mem, bytes, 0, size);
                                    FreeMemory(ref mem);
                                    _container.Dispatcher.BeginInvoke(_pdfDel, request.documentId, bytes, width, height, request.pageNum, request.songIndex, request.zoom);
                                }
                                catch (Exception) {
                                    // Any failure while copying or posting drops this page; the
                                    // next request is handled normally.
                                    mem = IntPtr.Zero;
                                }
                            }
                            else
                            {
                                // The message box is shown from the render thread and blocks it
                                // until dismissed.
                                MessageBox.Show("Failed to render page " + request.pageNum);
                            }
                        }
                    }
                }
                else
                {
                    // Sleeps until a producer or StopRendering sets the event; the loop then
                    // checks again whether it is still the current thread.
                    _renderEvent.WaitOne();
                }
            }
        }

        /// <summary>
        /// Creates image and adds it to rendering cache
        /// </summary>
        /// <param name="documentId">pdf document id for the image</param>
        /// <param name="bytes">bitmap contents</param>
        /// <param name="width">image width</param>
        /// <param name="height">image height</param>
        /// <param name="pageNum">page number</param>
        /// <param name="songIndex">song index</param>
        /// <param name="zoom">image zoom</param>
        protected void AddImage(int documentId, byte[] bytes, int width, int height, int pageNum, int songIndex, double zoom)
        {
            Image image = new Image();
            // Stride is width * 3 bytes rounded up to a multiple of 4: width 101 gives 303 bytes,
            // and (306 / 4) * 4 = 304.
            BitmapSource source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Rgb24, null, bytes, ((((width * 3) + 3) / 4) * 4));

            try
            {
                image.UseLayoutRounding = true;
                image.SnapsToDevicePixels = true;
                image.Stretch = System.Windows.Media.Stretch.Uniform;
                image.ClipToBounds = true;
                image.Source = source;

                // When the image enters the visual tree its size is known, and the handler resizes
                // the outline for the zoom.
                image.Loaded += new RoutedEventHandler(image_Loaded);

                PrepareImage(documentId, image, pageNum, songIndex, true, zoom);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }


        /// <summary>
        /// Adds image to buffer
        /// </summary>
        /// <param name="documentId">pdf document id</param>
        /// <param name="image">image</param>
        /// <param name="pageNum">page number</param>
        /// <param name="songIndex">song index</param>
        /// <param name="pdfImage">if image is a pdf image</param>

        protected void PrepareImage(int documentId, Image image, int pageNum, int songIndex, bool pdfImage, double zoom)
        {
            _renderMutex.WaitOne();
            // An image more than two pages from _curPageNum is dropped, counting pages only and
            // ignoring songs, except while on page 0 or 1 of the first song. Example: on page 0 of
            // song 0 a page-4 image is kept; on page 3 a page-0 image is dropped.
            if ((Math.Abs(pageNum - _curPageNum) > 2))
            {
                if ((_curPageNum > 1 || _curSongIndex > 0) && (_curPageNum < (_curSong.Pages - 2) || _curSongIndex < _setList.Count))
                {
                    _renderMutex.ReleaseMutex();
                    return;
                }
            }

            // The list is kept sorted: a new image goes before the first node with a higher page
            // number whose song index is not lower, or at the end.
            LinkedListNode<ImageObject> item = _bufferedImages.First;

            if (item == null)
            {
                item = new LinkedListNode<ImageObject>(new ImageObject(documentId, image, pageNum, songIndex, zoom));
                _bufferedImages.AddFirst(item);
            }
            else
            {
                while (item != null)
                {
                    if (pageNum < item.Value.pageNum && songIndex <= item.Value.songIndex)
                    {
                        // A full buffer of five takes no new page; the page is rendered again
                        // later if it is needed.
                        if (_bufferedImages.Count == 5)
                        {
                            _renderMutex.ReleaseMutex();
                            return;
                        }

                        _bufferedImages.AddBefore(item, new ImageObject(documentId, image, pageNum, songIndex, zoom));
                        break;
                    }
                    else if (pageNum == item.Value.pageNum && songIndex == item.Value.songIndex)
                    {
                        // The same page and song replace the old node in place, keeping the order,
                        // even when the buffer is full.
                        _bufferedImages.AddBefore(item, new ImageObject(documentId, image, pageNum, songIndex, zoom));
                        _bufferedImages.Remove(item);
                        break;
                    }

                    item = item.Next;

                    // Reached the end without a place to insert, so the image is appended when
                    // there is room.
                    if (item == null)
                    {
                        if (_bufferedImages.Count == 5)
                        {
                            _renderMutex.ReleaseMutex();
                            return;
                        }

                        _bufferedImages.AddLast(new ImageObject(documentId, image, pageNum, songIndex, zoom));
                        break;
                    }
                }
            }            

            // The lock is released before touching the container, so the UI update never runs
            // under _renderMutex.
            _renderMutex.ReleaseMutex();

            if (_curPageNum == pageNum && _curSongIndex == songIndex)
            {
                // PrepareImage is reached both on the UI thread and from other callers, so the
                // update is posted to the container's dispatcher when called off its thread.
                if (_container.Dispatcher.Thread != Thread.CurrentThread)
                {
                    _container.Dispatcher.BeginInvoke(new UpdateGridImageDel(UpdateGridImage), image, documentId, zoom);
                }
                else
                {
                    UpdateGridImage(new object[] { image, documentId, zoom });
                }
            }
        }

        /// <summary>
        /// Takes off UI thread to update grid image
        /// </summary>
        /// <param name="args">image to add, document id if for pdf, zoom</param>
        protected void UpdateGridImage(object[] args)
        {
            // Removes whatever image occupies the slot first, so the panel never holds two page
            // images.
            if (_container.Children.Count > _expectedSize - 1)
            {
                _container.Children.RemoveAt(_expectedSize - 2);
            }

            _curImage = (Image)args[0];
            _container.Children.Insert(_expectedSize - 2, _curImage);

            // PDF pages already received their zoom in RenderBitmap, so only image-file pages,
            // which have document id -1, get a scale transform here.
            if (_applyZoom && ((int)args[1]) == -1)
            {
                double zoom = (double)args[2];
                AdjustZoomRect(zoom);
                if (zoom != 100)
                {
                    // The cast assumes the current RenderTransform is a MatrixTransform; the scale
                    // is composed onto that matrix around the image's transformed center, so zoom
                    // 150 scales by 1.5 about that point.
                    Matrix matrix = ((MatrixTransform)_curImage.RenderTransform).Matrix;
                    Point scaleCenter = new Point(_curImage.ActualWidth / 2, _curImage.ActualHeight / 2);
                    scaleCenter = matrix.Transform(scaleCenter);
                    matrix.ScaleAt(zoom / 100, zoom / 100, scaleCenter.X, scaleCenter.Y);
                    _curImage.RenderTransform = new MatrixTransform(matrix);
                }
            }
            else
            {
                // Without zoom the outline matches the image, one unit wider.
                _outlineRect.Width = _curImage.ActualWidth + 1;
                _outlineRect.Height = _curImage.ActualHeight;
            }
        }

        /// <summary>
        /// Function for updating image zoom
        /// </summary>
        public void AdjustZoomRect(double zoom)
        {
            if (zoom == 101)
            {
                zoom++;
            }
            else if (zoom == 102)
            {
                zoom += 2;
            }
            else if (zoom != 100)
            {
                zoom += 3;
            }

            // Without a displayed image the outline is left as it is; the song type comes from
            // _curSong, not from the image.
            if (_curImage != null)
            {
                if (_curSong.IsPdf)
                {
                    _outlineRect.Width = _curImage.ActualWidth - ((zoom - 100) / 100 * _curImage.ActualWidth) + 1;
                    _outlineRect.Height = _curImage.ActualHeight - ((zoom - 100) / 100 * _curImage.ActualHeight);
                }
                else
                {
                    _outlineRect.Width = _curImage.ActualWidth - ((zoom - 100) / 200 * _curImage.ActualWidth) + 1;
                    _outlineRect.Height = _curImage.ActualHeight - ((zoom - 100) / 200 * _curImage.ActualHeight);
                }

            }
        }

        /// <summary>
        /// Creates an image from a file and adds it to the buffer
        /// </summary>
        /// <param name="source">image file</param>
        /// <param name="pageNum">page number</param>
        /// <param name="songIndex">song index</param>
        /// <param name="zoom">image zoom</param>
        protected void AddImage(string source, int pageNum, int songIndex, double zoom)
        {
            if (source == null)
                return;

            Image image = CreateImage(source, pageNum, songIndex, zoom);

            if (image != null)
                PrepareImage(-1, image, pageNum, songIndex, false, zoom);
        }

        /// <summary>
        /// Creates image
        /// </summary>
        /// <param name="source">image source</param>
        /// <returns>the image, null if the file doesn't exist</returns>
        protected Image CreateImage(string source, int pageNum, int songIndex, double zoom)
        {
            if (source == null || !File.Exists(source))
                return null;

            Image image = new Image();
            BitmapImage imageSource = new BitmapImage();

            try
            {
                imageSource.BeginInit();
                imageSource.UriSource = new Uri(source);
                // With OnLoad caching the whole file is read during EndInit, so the image does not
                // keep the file open afterwards.
                imageSource.CacheOption = BitmapCacheOption.OnLoad;
                imageSource.EndInit();

                image.Stretch = System.Windows.Media.Stretch.Uniform;
                image.ClipToBounds = true;
                image.Source = imageSource;

                // Centers the render-transform origin, so later scaling grows from the middle.
                image.RenderTransformOrigin = new Point(0.5, 0.5);

                image.Loaded += new RoutedEventHandler(image_Loaded);
            }
            catch (Exception ) { }

            return image;
        }

        /// <summary>
        /// Uses the zoom of the current page, whichever page the loaded image shows.
        /// </summary>
        private void image_Loaded(object sender, RoutedEventArgs e)
        {
            if (_curSong != null && _curSong.ZoomPerPage.Count > 0)
            {
                AdjustZoomRect(_curSong.ZoomPerPage[_curPageNum]);
            }
        }

        /// <summary>
        /// If can goto next page
        /// </summary>
        /// 
        public bool CanGotoNextPage
        {
            get
            {
                // Example: with 7 pages in the set, the counter can advance while it is at most 5.
                return _curPageTotalNum < _totalPages - 1;
            }
        }

        /// <summary>
        /// If can goto last page
        /// </summary>
        public bool CanGotoLastPage
        {
            get
            {
                return _curPageTotalNum > 0;
            }
        }

        /// <summary>
        /// Adds file to be viewed/rendered in the background
        /// </summary>
        /// <param name="file">file to add</param>
        /// <param name="isPdf">if the file is pdf</param>
        /// <param name="width">container width</param>
        /// <param name="height">container height</param>
        /// <param name="song">current song</param>
        /// <param name="pageNum">page number</param>
        /// <param name="isNew">if new song</param>
        public int AddFile(string file, bool isPdf, double width, double height, Song song, int pageNum, bool isNew)
        {
            if (file == null || file.Equals("") || !File.Exists(file))
                return -1;
               
            int pages = 1;
            int docId = -1;

            // The song's type is overwritten by this call, whatever it was before.
            song.IsPdf = isPdf;

            if (isPdf)
            {
                // For a new file the index is the next free slot in Images; otherwise it is the
                // image holding pageNum.
                int imageIndex = song.Images.Count;
                if (!isNew)
                {
                    imageIndex = song.GetImageIndex(pageNum);
                }
                if (file != null)
                {
                    pages = ReadPdfBackground(file, song, imageIndex, out docId);
                    if (docId == -1)
                    {
                        // ReadPdfBackground shows no message for an unreadable file, so it is
                        // reported here.
                        MessageBox.Show("Error encountered while reading " + file + ". The pdf will be removed", "Error Reading File", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return -1;
                    }
                }
                else
                {
                    pages = 0;
                }
            }

            // Only new files add to the running total. The pages of a song already in the set
            // list were counted by InitializeSetList.
            if (isNew)
            {
                _totalPages += pages;
            }

            // Pages to request: 3 normally, 5 for a PDF added to an empty buffer, capped at
            // _totalPages. Example: a new 2-page PDF in an empty set gives _totalPages 2, so total
            // becomes 2.
            int total = 3;

            if (isPdf && _bufferedImages.Count == 0)
            {
                total = 5;
            }

            if (total > _totalPages)
            {
                total = _totalPages;
            }

            if (_bufferedImages.Count < 5)
            {
                // Position of the song in _setList, which the render thread uses to look it up.
                int songIndex = _setList.IndexOf(song);

                _renderMutex.WaitOne();
                
                // The first request is always for pageNum at zoom 100 and carries the file path.
                _renderQueue.Add(new RenderRequest(docId, songIndex, pageNum, width, height, 100, file));

                if (isPdf && (_bufferedImages.Count + 1 < total))
                {
                    // Further PDF pages follow pageNum: with an empty buffer and total 5, i runs
                    // from 1 to 4 and queues pageNum + 1 to pageNum + 4.
                    for (int i = (_bufferedImages.Count + 1); i < total && i < _totalPages; i++)
                    {
                        _renderQueue.Add(new RenderRequest(docId, songIndex, pageNum + (i - _bufferedImages.Count), width, height, 100, file));
                    }
                }
                _renderMutex.ReleaseMutex();
            }

            if (isNew)
            {
                // A new file is recorded in Images and LocalImages with FromAndroid false, and
                // every per-page list grows by the number of pages.
                song.Images.Add(file);
                song.LocalImages.Add(file);
                song.FromAndroid.Add(false);

                for (int i = 0; i < pages; i++)
                {
                    song.ZoomPerPage.Add(100);

                    song.Annotations.Add(new AnnotationGroupList());
                }

                    song.Pages += pages;
            }
            // Wakes the thread only if anything could have been queued above.
            if (_bufferedImages.Count < 5)
            {
                _renderEvent.Set();
            }

            return pages;
        }

        /// <summary>
        /// Deletes a song and clears the view
        /// </summary>
        public void DeleteSong()
        {
            if (_curDocId != -1)
            {
                _dllMutex.WaitOne();
                try
                {
                    ClearDocument(_curDocId);
                }
                catch (Exception  ) { }
                _dllMutex.ReleaseMutex();
                _curDocId = -1;
            }

            if (_container != null && _container.Children.Count > _expectedSize - 1)
            {
                _container.Children.RemoveAt(_expectedSize - 2);
            }
            _curImage = null;
        }

        /// <summary>
        /// Starts rendering thread
        /// </summary>
        public void StartRender()
        {
                _renderThread = new Thread(RenderThread);
                _renderThread.Start();
        }

        /// <summary>
        /// Stops rendering thread
        /// </summary>
        public void StopRendering(bool clearBuffers)
        {
            try
            {
                if (_renderThread != null)
                {
                    // The render thread ends once it is no longer _renderThread, so it never stops
                    // while holding _dllMutex or _renderMutex. StartRender starts a new one.
                    _renderThread = null;
                    // Wakes a thread waiting on an empty queue so it can see the cleared field and
                    // end.
                    _renderEvent.Set();
                }
            }
            catch (Exception) { }

            // With clearBuffers, buffered images and pending requests are dropped as well.
            if (clearBuffers)
            {
                _bufferedImages.Clear();
                _renderQueue.Clear();
            }
        }

        /// <summary>
        /// Shows a single song
        /// </summary>
        /// <param name="song">the song/set to show</param>
        /// <param name="clearCaches">whether to clear caches</param>
        public void ShowSong(Song song, bool clearCaches)
        {
            if (clearCaches)
            {
                _dllMutex.WaitOne();
                try
                {
                    ClearCaches();
                }
                catch (Exception) { }
                _dllMutex.ReleaseMutex();
            }
            Song[] songs = { song };
            InitializeSetList(songs, clearCaches);

            if (_container.Children.Count > _expectedSize - 1)
            {
                _container.Children.RemoveAt(_expectedSize - 2);
            }

            // Path of the song's first file, taken from Images or LocalImages depending on the
            // mode.
            string str = GetImageString(_curSong, 0);

            try
            {
                if (str != null)
                {
                    if (!song.IsPdf)
                    {
                        // Loading page 0 synchronously puts it in the buffer before the check
                        // below.
                        AddImage(str, 0, 0, _applyZoom ? song.ZoomPerPage[0] : 100);

                        _renderMutex.WaitOne();
                        // Up to three images count here; example: a song with 5 images queues
                        // images 1 and 2.
                        int total = (_curSong.Images.Count > 3) ? 3 : _curSong.Images.Count;
                        for (int i = 1; i < total; i++)
                        {
                            str = GetImageString(_curSong, i);
                            if(str != null)
                                _renderQueue.Add(new RenderRequest(-1, _curSongIndex, i, _containerWidth, _containerHeight, _applyZoom ? _curSong.ZoomPerPage[i] : 100, str));
                        }
                        _renderEvent.Set();
                        _renderMutex.ReleaseMutex();
                    }
                    else
                    {
                        // For a PDF, the first three pages are queued by ReadPdf. The first page
                        // is shown by PrepareImage once the background thread has rendered it.
                        ReadPdf(str, song, 0);
                    }
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Error initializing song", "Initialization Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            // For an image song, an empty buffer at this point means the first page could not be
            // loaded, and the error message is shown.
            if (_bufferedImages.Count > 0)
            {
                // The first node holds the lowest page, which after a fresh set list is page 0.
                _curImage = _bufferedImages.First.Value.image;

                // Inserted only when the slot is empty, since PrepareImage may already have placed
                // it.
                if (_container.Children.Count < _expectedSize)
                {
                    _container.Children.Insert(_expectedSize - 2, _curImage);
                }

                AdjustZoomRect(_curSong.ZoomPerPage[0]);
            }
            else if (!song.IsPdf)
            {
                MessageBox.Show("Error loading images for song", "Error loading images", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Sets main window handle
        /// </summary>
        /// <param name="parent">main window</param>
        public void SetMainWindow(PreviewParent parent)
        {
            this._parent = parent;
        }

        /// <summary>
        /// Views next picture
        /// </summary>
        public void ViewNextPicture()
        {
            if (_curPageNum == (_curSong.Pages - 1))
            {
                if (_curSongIndex + 1 < _setList.Count)
                {
                    _curSongIndex++;
                    _curSong = _setList[_curSongIndex];
                    _curPageNum = 0;
                }
                else
                {
                    return;
                }
            }
            else
            {
                _curPageNum++;
            }

            // The counter runs across the whole set list and is capped at its page count.
            if (_curPageTotalNum < _totalPages - 1)
            {
                _curPageTotalNum++;
            }
            // MoveToPicture shows the new page and queues the page two ahead.
            MoveToPicture(true);
        }

        /// <summary>
        /// Clears rendered list
        /// </summary>
        public void ClearRenderedList()
        {
            _renderMutex.WaitOne();
            if (_container.Children.Count > _expectedSize - 1)
            {
                _container.Children.RemoveAt(_expectedSize - 2);
            }
            _bufferedImages.Clear();
            _renderQueue.Clear();
            _renderMutex.ReleaseMutex();
        }

        /// <summary>
        /// Moves to next or next picture
        /// </summary>
        /// <param name="next">if moving to next picture, false if moving to previous picture</param>
        protected void MoveToPicture(bool next)
        {

            // The old image leaves the slot first, so the slot is empty if the new page is not
            // buffered yet.
            if (_container.Children.Count > _expectedSize - 1)
            {
                _container.Children.RemoveAt(_expectedSize - 2);
            }

            _renderMutex.WaitOne();
            int offset = next ? 1 : -1;

            // A full buffer drops its first image when moving forward and its last when moving
            // back, only if the set has more than five pages or several songs and the position is
            // at least two pages from both ends. Example: one 8-page song, moving forward to page
            // 4: 6 < 8 and 2 >= 0, so the first image goes.
            if (_bufferedImages.Count == 5)
            {
                if (_curSong.Pages > 5 || _setList.Count > 1)
                {
                    if (((_curPageNum + 2 < _curSong.Pages) || (_curSongIndex != _setList.Count - 1)) && ((_curPageNum - 2 >= 0) || (_curSongIndex > 0)))
                    {
                        if (next)
                        {
                            _bufferedImages.RemoveFirst();
                        }
                        else
                        {
                            _bufferedImages.RemoveLast();
                        }
                    }
                }
            }

            // Drops buffered images too far from the new position and the pending request three
            // pages back.
            RemoveUnnecessaryBitmaps(_curPageNum, _curSongIndex);
            RenderQueueRemove(_curPageNum - 3, _curSongIndex);

            RenderRequest request = null;
            Song curSong = null;

            // check1 says the page two steps ahead or behind falls outside the current song;
            // check2 says a song exists in that direction, where moving back needs _curSongIndex
            // of at least 2.
            bool check1 = next ? (_curPageNum + 2 > _curSong.Pages - 1) : (_curPageNum - 2 < 0);
            bool check2 = next ? (_curSongIndex + 1 < _setList.Count) : (_curSongIndex - 1 > 0);

            if (check1)
            {
                if (check2)
                {
                    request = new RenderRequest();
                    curSong = _setList[_curSongIndex + offset];
                    // The nearest page of the neighbouring song: page 0 going forward, its last
                    // page going back.
                    request.pageNum = next ? 0 : (curSong.Pages - 1);
                    request.songIndex = _curSongIndex + offset;
                }
            }
            else if (_bufferedImages.Count < 5)
            {
                // Within the song, the page two steps away is requested when the song has more
                // than five pages or that page is not buffered at its zoom. Example: arriving at
                // page 3 going forward requests page 5.
                if ((_curSong.Pages > 5) || BufferContains(_curSongIndex, _curPageNum + 2*offset, _curSong.ZoomPerPage[_curPageNum + 2*offset]) == null)
                {
                    request = new RenderRequest();
                    curSong = _curSong;
                    request.pageNum = _curPageNum + 2 * offset;
                    request.songIndex = _curSongIndex;
                }
            }

            if (curSong != null && request != null)
            {
                // Image songs have no document, so the request needs the file path; PDF requests
                // keep a null path.
                if (_curDocId == -1)
                {
                    request.file = _isEditMode ? curSong.GetLocalImage(request.pageNum) : curSong.GetImage(request.pageNum);
                }

                request.documentId = _curDocId;
                request.height = _containerHeight;
                request.width = _containerWidth;
                request.zoom = _applyZoom ? curSong.ZoomPerPage[request.pageNum] : 100;
                _renderQueue.Add(request);
                _renderEvent.Set();
            }

            // Looks for the current page in the buffer to show it at once.
            LinkedListNode<ImageObject> item = _bufferedImages.First;

            while (item != null && (item.Value.pageNum != _curPageNum || item.Value.songIndex != _curSongIndex))
            {
                item = item.Next;
            }

            if (item != null)
            {
                _curImage = item.Value.image;
                _container.Children.Insert(_expectedSize - 2, _curImage);
            }
            else
            {
                // Not buffered: a request is queued unless one for this page is already pending;
                // PrepareImage shows the page once it arrives.
                bool found = false;
                for (int i = 0; i < _renderQueue.Count; i++) 
                {
                    RenderRequest image = _renderQueue[i];
                    if (image.documentId == _curDocId && image.pageNum == _curPageNum && image.songIndex == _curSongIndex)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    string imageStr = _isEditMode ? _curSong.GetLocalImage(_curPageNum) : _curSong.GetImage(_curPageNum);
                    if (imageStr != null)
                    {
                        _renderQueue.Add(new RenderRequest(_curDocId, _curSongIndex, _curPageNum, _containerWidth, _containerHeight, _applyZoom ? _curSong.ZoomPerPage[_curPageNum] : 100, imageStr));
                    }
                    _renderEvent.Set();
                }
            }
            _renderMutex.ReleaseMutex();
        }

        /// <summary>
        /// Loads current image from disk
        /// </summary>
        /// <returns>number of pages read, 1 if nothing had to be read</returns>
        public int ReloadCurrentImage(bool preview)
        {
            int retval = 1;
            if (_curSong.IsPdf && _curDocId == -1)
            {
                // Passing the field as out stores the new id, or -1, in _curDocId directly.
                retval = ReadPdfBackground(_curSong.LocalImages[0], _curSong, 0, out _curDocId);
            }

            if (preview)
            {
                // A PDF that could not be opened gets no request.
                if (!_curSong.IsPdf || _curDocId >= 0)
                {
                    RenderRequest image = new RenderRequest(_curDocId, _curSongIndex, _curPageNum, _containerWidth, _containerHeight, _applyZoom ? _curSong.ZoomPerPage[_curPageNum] : 100, _curSong.GetLocalImage(_curPageNum));
                    _renderQueue.Add(image);
                    _renderEvent.Set();
                }
            }

            return retval;
        }

        /// <summary>
        /// Removes too far away bitmaps
        /// </summary>
        public void RemoveUnnecessaryBitmaps(int pageNum, int songIndex)
        {
            int songDiff = 0;
            int pageDiff = 0;
            ImageObject image = null;
            LinkedListNode<ImageObject> item =_bufferedImages.First;
            LinkedListNode<ImageObject> tempItem;

            while (item != null)
            {
                image = item.Value;
                songDiff = Math.Abs(songIndex - image.songIndex);
                pageDiff = Math.Abs(image.pageNum - pageNum);

                if (songDiff == 0)
                {
                    // Example: on page 1, a buffered page 5 of the same song (distance 4) stays,
                    // page 6 is removed below.
                    if (pageDiff < 3 || ((_curPageNum <= 2 && pageDiff <= 4)) || (_setList.Count == 1 && _curPageNum >= _curSong.Pages - 3))
                    {
                        item = item.Next;
                        continue;
                    }
                }

                // Same-song images beyond the kept range and images more than two songs away are
                // removed; the next node is taken before the removal.
                if ((songDiff == 0 && pageDiff > 2) || songDiff > 2)
                {
                    tempItem = item;
                    item = item.Next;
                    _bufferedImages.Remove(tempItem);
                }
                else if (!(songDiff == 0 && pageDiff <= 2))
                {
                    Song song = _setList[image.songIndex];

                    // Next-song edge pages are kept only while sitting on the last page of the
                    // current song.
                    if ((pageNum == _curSong.Pages - 1) && ((image.songIndex == songIndex + 1 && image.pageNum <= 1) || (image.songIndex == songIndex + 2 && image.pageNum == 0)))
                    {
                        item = item.Next;
                        continue;
                    }
                    else if ((pageNum == 0) && ((image.songIndex == songIndex - 1 && image.pageNum >= song.Pages - 2) || (image.songIndex == songIndex - 2 && image.pageNum == song.Pages - 1)))
                    {
                        item = item.Next;
                        continue;
                    }

                    tempItem = item;
                    item = item.Next;
                    _bufferedImages.Remove(tempItem);
                }
            }
        }

        /// <summary>
        /// Removes song and page from render queue
        /// </summary>
        /// <param name="pageNum">actual page number</param>
        /// <param name="songIndex">the song</param>
        public void RenderQueueRemove(int pageNum, int songIndex)
        {
            if (pageNum < 0)
            {
                if (songIndex > 0)
                {
                    songIndex--;
                    pageNum = _setList[songIndex].Pages - 1;
                }
                else
                {
                    return;
                }
            }

            foreach (RenderRequest request in _renderQueue)
            {
                if (request.songIndex == songIndex && request.pageNum == pageNum)
                {
                    _renderQueue.Remove(request);
                    // Leaving the loop right after Remove avoids continuing a foreach over a
                    // modified List, which would throw.
                    break;
                }
            }
        }

        /// <summary>
        /// Views previous picture
        /// </summary>
        public void ViewPreviousPicture()
        {
            if (_curPageNum == 0)
            {
                if (_curSongIndex != 0)
                {
                    _curSongIndex--;
                    _curSong = _setList[_curSongIndex];
                    _curPageNum = _curSong.Pages - 1;
                }
                else
                {
                    return;
                }
            }
            else
            {
                _curPageNum--;
            }

            // The set-wide counter goes down one step for each move back.
            _curPageTotalNum--;
            MoveToPicture(false);
        }

        /// <summary>
        /// Goes to given page
        /// </summary>
        /// <param name="songIndex">song index</param>
        /// <param name="pageNum">page index</param>
        public void GotoPage(int songIndex, int pageNum, bool forceDraw)
        {
            // A move of exactly one page within the current song goes through the normal next and
            // previous paths, which also shift the buffer.
            if (songIndex == _curSongIndex && _curPageNum - pageNum == 1)
            {
                ViewPreviousPicture();
                return;
            }
            else if (songIndex == _curSongIndex && _curPageNum - pageNum == -1)
            {
                ViewNextPicture();
                return;
            }

            if (songIndex == _curSongIndex && _curPageNum == pageNum && !forceDraw)
            {
                return;
            }

            // Held while RenderPage and AddImage run below; PrepareImage takes the same mutex
            // again, which the owning thread may do.
            _renderMutex.WaitOne();
            // Pending requests belong to the old position and are dropped.
            _renderQueue.Clear();
            Song song = _setList[songIndex];

            // In a large set only images of the target song within two pages of the target
            // survive; a small single song keeps everything.
            if (song.Pages > 5 || _setList.Count > 1)
            {
                LinkedListNode<ImageObject> item = _bufferedImages.First;
                while (item != null)
                {
                    ImageObject image = item.Value;
                    // The cursor moves before the removal, so the current image is removed through
                    // item.Previous, or with RemoveLast when it was the last node.
                    item = item.Next;
                    if (Math.Abs(image.pageNum - pageNum) > 2 || image.songIndex != songIndex)
                    {
                        if (item != null)
                        {
                            _bufferedImages.Remove(item.Previous);
                        }
                        else
                        {
                            _bufferedImages.RemoveLast();
                        }
                    }
                }
            }

            _curPageNum = pageNum;
            _curPageTotalNum = 0;
            _curSongIndex = songIndex;
            
            if (_container.Children.Count > _expectedSize - 1)
            {
                _container.Children.RemoveAt(_expectedSize - 2);
            }

            int docId = -1;
            int imageIndex = -1;

            // Sets _curSong to the target song; the returned id is _curDocId whatever the song.
            docId = GetSong(_curSongIndex, pageNum, out imageIndex, out _curSong);

            // The counter is set to the page index within the target song.
            _curPageTotalNum = pageNum;
            int songPages = _curSong.Pages;
            // Pages to load: up to three, but all remaining pages when fewer than four remain,
            // plus two more near the start of the first song. Example: 10 pages at page 8 gives 2;
            // page 0 of song 0 gives 3 + 2 = 5. The loop below never passes the song's end.
            int pagesToLoad = songPages < 3 ? songPages : 3;
            
            if (songPages - pageNum < 4)
                pagesToLoad = songPages - pageNum;

            if (pageNum < 3 && songIndex == 0)
            {
                pagesToLoad += 2;
            }

            double zoom = _applyZoom ? _curSong.ZoomPerPage[pageNum] : 100;

            bool hasAdded = true;

            // hasAdded is true only on the first pass, so only the target page is handled at once:
            // rendered, loaded or shown from the buffer; the later pages are queued if not
            // buffered.
            for (int i = pageNum; i < pageNum + pagesToLoad && i < songPages; i++)
            {
                zoom = _applyZoom ? _curSong.ZoomPerPage[i] : 100;
                // A loaded document means PDF rendering; -1 means image files.
                if (docId >= 0)
                {
                    ImageObject image = BufferContains(_curSongIndex, i, zoom);
                    if (image == null)
                    {
                        int actualPageNum = _curSong.GetActualPage(i);

                        if (hasAdded)
                        {
                            RenderPage(docId, i, actualPageNum);
                            hasAdded = false;
                        }
                        else
                        {
                            // Queued PDF requests still carry the path, which the render thread
                            // ignores for PDFs.
                            string imageStr = _isEditMode ? _curSong.GetLocalImage(i) : _curSong.GetImage(i);
                            
                            if (imageStr != null)
                            {
                                _renderQueue.Add(new RenderRequest(docId, _curSongIndex, i, _containerWidth, _containerHeight, zoom, imageStr));
                            }
                        }
                    }
                    else if (hasAdded)
                    {
                        hasAdded = false;

                        // When the target page is already buffered it is shown directly, through
                        // the dispatcher if called off the UI thread.
                        if (_container.Dispatcher.Thread != Thread.CurrentThread)
                        {
                            _container.Dispatcher.BeginInvoke(new UpdateGridImageDel(UpdateGridImage), image.image, image.documentId, image.zoom);
                        }
                        else
                        {
                            UpdateGridImage(new object[] { image.image, image.documentId, image.zoom });
                        }
                    }
                }
                else
                {
                    ImageObject image = BufferContains(_curSongIndex, i, zoom);
                    if (image == null)
                    {
                        string imageStr = _isEditMode ? _curSong.GetLocalImage(i) : _curSong.GetImage(i);

                        if (hasAdded)
                        {
                            AddImage(imageStr, i, _curSongIndex, zoom);
                            hasAdded = false;
                        }
                        else
                        {
                            _renderQueue.Add(new RenderRequest(docId, _curSongIndex, i, _containerWidth, _containerHeight, zoom, imageStr));
                        }
                    }
                    else if (hasAdded)
                    {
                        hasAdded = false;

                        if (_container.Dispatcher.Thread != Thread.CurrentThread)
                        {
                            _container.Dispatcher.BeginInvoke(new UpdateGridImageDel(UpdateGridImage), image.image, image.documentId, image.zoom);
                        }
                        else
                        {
                            UpdateGridImage(new object[] { image.image, image.documentId, image.zoom });
                        }
                    }
                }
            }

            // When fewer than three pages of this song were loaded, page 0 of the next song is
            // queued, and when only one was loaded, also its page 1, or page 0 again if the next
            // song has a single image. Zoom for these comes straight from ZoomPerPage.
            if (pagesToLoad < 3 && _curSongIndex + 1 < _setList.Count)
            {
                //check for next song
                int index = _curSongIndex + 1;
                int nextIndex = -1;
                Song nextSongObj = null;
                int nextDocId = GetSong(index, 0, out nextIndex, out nextSongObj);
                int pageIndex = 0;

                double zoomPerPage = nextSongObj.ZoomPerPage[pageIndex];

                string pdfString = GetImageString(nextSongObj, pageIndex);

                if (pdfString != null && BufferContains(index, pageIndex, zoomPerPage) == null)
                {
                    _renderQueue.Add(new RenderRequest(nextDocId, index, pageIndex, _containerWidth, _containerHeight, zoomPerPage, pdfString));
                }
                pageIndex++;

                if (pagesToLoad == 1)
                {
                    if (nextSongObj.Images.Count == 1)
                    {
                        index = _curSongIndex + 1;
                        pageIndex = 0;
                        nextDocId = GetSong(index, pageIndex, out nextIndex, out nextSongObj);
                    }
                    
                    if (nextSongObj != null)
                    {
                        zoomPerPage = nextSongObj.ZoomPerPage[pageIndex];
                        if (BufferContains(index, pageIndex, zoomPerPage) == null)
                        {

                            pdfString = GetImageString(nextSongObj, nextSongObj.GetImageIndex(pageIndex));
                            if (pdfString != null)
                            {
                                _renderQueue.Add(new RenderRequest(nextDocId, index, pageIndex, _containerWidth, _containerHeight, zoomPerPage, pdfString));
                            }
                        }
                    }
                }
            }

            // Earlier pages of this song: from page 3 on, the two previous pages; at page 2, page
            // 1 plus the previous song's last page; at pages 0 and 1, none, but the last pages of
            // the two previous songs.
            int previousSongCount = 0;
            if (pageNum > 1)
            {
                previousSongCount = pageNum > 2 ? 0 : 1;
                for (int i = 1; i < (pageNum > 2 ? 3 : 2); i++)
                {
                    int currIndex = _curSong.GetImageIndex(pageNum - i);
                    double newZoom = _curSong.ZoomPerPage[pageNum - i];
                    if (BufferContains(songIndex, pageNum - i, newZoom) == null)
                    {
                        // GetSong is called again when the page lies in a different image,
                        // refreshing docId and imageIndex.
                        if (currIndex != imageIndex)
                        {
                            docId = GetSong(songIndex, pageNum - i, out imageIndex, out song);
                        }

                        string str = GetImageString(_curSong, currIndex);

                        if (str != null)
                        {
                            _renderQueue.Add(new RenderRequest(docId, songIndex, pageNum - i, _containerWidth, _containerHeight, newZoom, str));
                        }
                    }
                }
            }
            else
            {
                previousSongCount = 2;
            }

            // The previous song's last page is queued if not buffered, and with a count of 2 also
            // the last page of the song two back.
            if (previousSongCount > 0 && _curSongIndex > 0)
            {
                int currIndex = _curSongIndex - 1;
                int returnImageIndex = -1;
                Song currSongObj = _setList[currIndex];
                int currDocId = GetSong(currIndex, currSongObj.Pages - 1, out returnImageIndex, out currSongObj);
                double lastZoom = currSongObj.ZoomPerPage[currSongObj.Pages - 1];

                if (BufferContains(currIndex, currSongObj.Pages - 1, lastZoom) == null)
                {
                    string str = GetImageString(currSongObj, returnImageIndex);

                    if (str != null)
                    {
                        _renderQueue.Add(new RenderRequest(currDocId, currIndex, currSongObj.Pages - 1, _containerWidth, _containerHeight, lastZoom, str));
                    }
                }

                if (previousSongCount == 2 && _curSongIndex > 1)
                {
                    currIndex = _curSongIndex - 2;
                    returnImageIndex = -1;
                    currSongObj = _setList[currIndex];
                    currDocId = GetSong(currIndex, currSongObj.Pages - 1, out returnImageIndex, out currSongObj);
                    lastZoom = currSongObj.ZoomPerPage[currSongObj.Pages - 1];

                    if (BufferContains(currIndex, currSongObj.Pages - 1, lastZoom) == null)
                    {
                        string str = GetImageString(currSongObj, returnImageIndex);

                        if (str != null)
                        {
                            _renderQueue.Add(new RenderRequest(currDocId, currIndex, currSongObj.Pages - 1, _containerWidth, _containerHeight, lastZoom, str));
                        }
                    }
                }
            }

            // The mutex is released before the event is set, so the woken thread can take requests
            // at once.
            _renderMutex.ReleaseMutex();
            _renderEvent.Set();

            // If nothing filled the slot yet, the target page is shown from the buffer when
            // present.
            if (_container.Children.Count < _expectedSize)
            {
                LinkedListNode<ImageObject> item = _bufferedImages.First;
                while (item != null)
                {
                    if (item.Value.pageNum == pageNum && item.Value.songIndex == songIndex)
                    {
                        _curImage = item.Value.image;
                        _container.Children.Insert(_expectedSize - 2, _curImage);
                        break;
                    }
                    item = item.Next;
                }
            }
        }

        /// <summary>
        /// Gets the song/page path
        /// </summary>
        /// <param name="song">the song</param>
        /// <param name="index">the index</param>
        /// <returns>path</returns>
        public string GetImageString(Song song, int index)
        {
            if (!_isEditMode)
                return song.Images[index];

            return song.LocalImages[index];
        }

        /// <summary>
        /// Checks if item is in buffer
        /// </summary>
        /// <param name="songIndex">song index</param>
        /// <param name="pageNum">page number</param>
        /// <returns>image object, else null</returns>
        public ImageObject BufferContains(int songIndex, int pageNum, double zoom)
        {
            LinkedListNode<ImageObject> item = _bufferedImages.First;
            while (item != null)
            {
                ImageObject image = item.Value;
                if (image.pageNum == pageNum && image.songIndex == songIndex && image.zoom == zoom)
                {
                    return image;
                }

                item = item.Next;
            }

            return null;
        }

        /// <summary>
        /// Gets song and related properties for image to render
        /// </summary>
        /// <param name="songIndex">song index</param>
        /// <param name="pageNum">page number</param>
        /// <param name="imageIndex">out image index of image</param>
        /// <param name="song">out song of image</param>
        /// <returns>id of pdf document</returns>
        public int GetSong(int songIndex, int pageNum, out int imageIndex, out Song song)
        {
            song = null;
            imageIndex = -1;
            if (songIndex > _setList.Count)
            {
                return -1;
            }

            song = _setList[songIndex];
            imageIndex = song.GetImageIndex(pageNum);
            
            return _curDocId;
        }

        /// <summary>
        /// Gets image to be displayed
        /// </summary>
        /// <param name="songIndex">song index</param>
        /// <param name="pageNum">page number</param>
        /// <param name="canvasWidth">width of canvas to display to</param>
        /// <param name="canvasHeight">height of canvas to display to</param>
        /// <param name="zoom">desired image zoom</param>
        /// <returns>the image if possible</returns>
        public Image GetImage(int songIndex, int pageNum, int canvasWidth, int canvasHeight, double zoom)
        {
            try
            {
                // Indexes past the set list return null before GetSong is reached.
                if (songIndex >= _setList.Count)
                {
                    return null;
                }
                Song song = null;
                int imageIndex = -1;
                int docID = GetSong(songIndex, pageNum, out imageIndex, out song);
                if (docID >= 0)
                {
                    byte[] bytes = null;
                    IntPtr mem = IntPtr.Zero;
                    int size = -1;
                    int width = 0, height = 0;

                    _dllMutex.WaitOne();

                    try
                    {
                        RenderBitmap(docID, song.GetActualPage(pageNum), zoom, canvasWidth, canvasHeight, out size, out width, out height, out mem);
                    }
                    catch (AccessViolationException) { }

                    _dllMutex.ReleaseMutex();

                    // A zero pointer means the render failed; a zero size with a pointer also
                    // falls through to null.
                    if (mem == IntPtr.Zero)
                    {
                        return null;
                    }

                    if (size > 0)
                    {
                        bytes = new byte[size];
                        Marshal.Copy(mem, bytes, 0, size);
                        FreeMemory(ref mem);

                        Image image = new Image();
                        // Same 4-byte stride rounding as the buffered PDF images.
                        BitmapSource source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Rgb24, null, bytes, ((((width * 3) + 3) / 4) * 4));

                        image.UseLayoutRounding = true;
                        image.SnapsToDevicePixels = true;
                        image.Stretch = System.Windows.Media.Stretch.Uniform;
                        image.ClipToBounds = true;
                        image.Source = source;

                        image.RenderTransformOrigin = new Point(0.5, 0.5);

                        return image;
                    }
                }
                else if (song != null)
                {
                    string file = _isEditMode ? song.GetLocalImage(pageNum) : song.GetImage(pageNum);
                    if(file !=  null)
                        return CreateImage(file, pageNum, songIndex, zoom);
                }
            }
            catch (Exception) { return null; }
            return null;
        }

        /// <summary>
        /// Renders image
        /// </summary>
        /// <param name="documentId">pdf document id</param>
        /// <param name="pageNum">page number</param>
        /// <returns>image</returns>
        protected BitmapSource RenderImage(int documentId, int pageNum)
        {
            if (documentId == -1)
            {
                return null;
            }

            IntPtr mem = IntPtr.Zero;
            int size = -1;
            int width = 0, height = 0;

            _dllMutex.WaitOne();
            try
            {
                RenderBitmap(documentId, pageNum, 100, (int)_containerWidth, (int)_containerHeight, out size, out width, out height, out mem);
            }
            catch (AccessViolationException) { }
            _dllMutex.ReleaseMutex();

            if (size > 0)
            {
                try
                {
                    byte[] bytes = new byte[size];
                    Marshal.Copy(mem, bytes, 0, size);
                    FreeMemory(ref mem);

                    BitmapSource source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Rgb24, null, bytes, ((((width * 3) + 3) / 4) * 4));
                    mem = IntPtr.Zero;
                    bytes = null;

                    // A bitmap over 100000 bytes triggers a full garbage collection before
                    // returning.
                    if (size > 100000)
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }

                    return source;
                }
                catch (AccessViolationException)
                {
                    mem = IntPtr.Zero;
                    MessageBox.Show("Failed to render page: " + pageNum);
                }
            }

            return null;
        }

        /// <summary>
        /// Renders page in foreground
        /// </summary>
        /// <param name="documentId">the documentid</param>
        /// <param name="pageNum">page number to retrieve</param>
        /// <param name="startingPage">actual page in pdf document to get</param>
        protected void RenderPage(int documentId, int pageNum, int startingPage)
        {
            if (documentId == -1)
            {
                return;
            }

            byte[] bytes = null;
            IntPtr mem = IntPtr.Zero;
            int size = -1;
            int width = 0, height = 0;

            int actualPage = _curSong.GetActualPage(pageNum);

            _dllMutex.WaitOne();
            RenderBitmap(documentId, actualPage, _applyZoom ? _curSong.ZoomPerPage[pageNum] : 100, (int)_containerWidth, (int)_containerHeight, out size, out width, out height, out mem);
            _dllMutex.ReleaseMutex();

            if (size > 0)
            {
                try
                {
                    bytes = new byte[size];
                    Marshal.Copy(mem, bytes, 0, size);
                    FreeMemory(ref mem);
                    AddImage(documentId, bytes, width, height, pageNum, _curSongIndex, _applyZoom ? _curSong.ZoomPerPage[pageNum] : 100);
                }
                catch (AccessViolationException)
                {
                    mem = IntPtr.Zero;
                    MessageBox.Show("Failed to render page: " + pageNum);
                }
            }
        }

        /// <summary>
        /// Loads and converts a Pdf to images
        /// </summary>
        /// <param name="file">the pdf file</param>
        /// <param name="del">delegate to check whether to cancel operations</param>
        /// <param name="textDel">delegate to update ui thread text</param>
        /// <param name="ext">the new image extension</param>
        /// <param name="imgFormat">the new image foramt</param>
        /// <param name="pageList">the pages to convert</param>
        /// <returns>file names of converted files, otherwise null</returns>
        public string[] LoadAndConvertPdf(string file, CheckIfCancelDelegate del, Action<string> textDel, string ext, ImageFormat imgFormat, List<int> pageList)
        {
            bool needPw = false;
            if (del())
            {
                return null;
            }
            textDel("Reading pdf document...");

            int docId = -1;
            
            try
            {
                _dllMutex.WaitOne();
                // The wait is inside the try, but the release after it runs in both cases.
                docId = LoadPdf(file, true, ref needPw, "");
            }
            catch (Exception) { }
            _dllMutex.ReleaseMutex();
            if (docId == -1 && needPw != false)
            {
                string pass = "";
                while (docId == -1 && needPw != false)
                {
                    bool save = true;
                    string newPass = _parent.AskForPassword(file, pass, ref save);
                    if (newPass != null)
                    {
                        pass = newPass;
                        _dllMutex.WaitOne();
                        docId = LoadPdf(file, true, ref needPw, newPass);
                        _dllMutex.ReleaseMutex();
                        if (docId == -1)
                        {
                            MessageBox.Show("The provided password is incorrect. Try again.", "Incorrect password", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }
                    else
                    {
                        MessageBox.Show("Unable to convert pdf to images without password", "Error Converting Pdf", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                }
            }
            else if (docId == -1)
            {
                MessageBox.Show("Unable to read pdf file: " + file, "Error Reading Pdf", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return null;
            }

            if (del())
            {
                _dllMutex.WaitOne();
                ClearDocument(docId);
                _dllMutex.ReleaseMutex();
                return null;
            }

            string[] images = null;
            try
            {
                // The extension is stripped to form the base name: "song.pdf" with page index 0
                // becomes "song001" plus ext.
                string extPath = System.IO.Path.ChangeExtension(file, null);
                _dllMutex.WaitOne();
                int total = GetPdfPageCount(docId);
                _dllMutex.ReleaseMutex();

                images = new string[total];
                // An empty list is filled with every page, which changes the caller's list.
                if (pageList.Count == 0)
                {
                    for(int i = 0; i < total; i++)
                    {
                        pageList.Add(i);
                    }
                }

                foreach (int val in pageList)
                {
                    // The first out-of-range page stops the loop, so later pages are skipped even
                    // if they are in range.
                    if (val >= total)
                    {
                        textDel("Ignoring all other requested pages as there are only " + total + " pages in the PDF");
                        break;
                    }

                    if (del())
                    {
                        _dllMutex.WaitOne();
                        ClearDocument(docId);
                        _dllMutex.ReleaseMutex();
                        return null;
                    }
                    textDel("Converting page " + (val + 1) + " to image");

                    BitmapSource img = RenderImage(docId, val);

                    if (img == null)
                    {
                        _dllMutex.WaitOne();
                        ClearDocument(docId);
                        _dllMutex.ReleaseMutex();
                        return null;
                    }

                    if (del())
                    {
                        _dllMutex.WaitOne();
                        ClearDocument(docId);
                        _dllMutex.ReleaseMutex();
                        return null;
                    }

                    string imgPath = extPath + (val + 1).ToString("D3") + ext;
                    textDel("Saving " + imgPath);

                    //convert to bmp image
                    using(MemoryStream outStream = new MemoryStream())
                    {
                        // WPF writes the page as a BMP in memory; System.Drawing then reads it
                        // back and saves it in the requested format.
                        BitmapEncoder enc = new BmpBitmapEncoder();
                        enc.Frames.Add(BitmapFrame.Create(img));
                        enc.Save(outStream);
                        using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(outStream))
                        { 
                            //save to converted file format
                            bitmap.Save(imgPath, imgFormat);
                        }
                    }

                    // Entries stay null for pages that were not converted.
                    images[val] = imgPath;

                    if (del())
                    {
                        _dllMutex.WaitOne();
                        ClearDocument(docId);
                        _dllMutex.ReleaseMutex();
                        return null;
                    }

                    img = null;

                    // A full collection after each page frees the bitmap before the next one is
                    // rendered.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            catch (Exception ) 
            {
                MessageBox.Show("Unable to convert pdf to images", "Error Converting Pdf", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                _dllMutex.WaitOne();
                ClearDocument(docId);
                _dllMutex.ReleaseMutex();
                return null;
            }
            _dllMutex.WaitOne();
            ClearDocument(docId);
            _dllMutex.ReleaseMutex();
            return images;
        }

        /// <summary>
        /// Resizes the bitmaps
        /// </summary>
        /// <param name="newWidth">new width</param>
        /// <param name="newHeight">new height</param>
        /// <param name="zoom">the zoom</param>
        public void ResizeImages(double newWidth, double newHeight, double zoom)
        {
            _containerWidth = newWidth;
            _containerHeight = newHeight;

            LinkedListNode<ImageObject> item = _bufferedImages.First;

            // With an empty buffer only the size changes; later renders use it.
            if (item == null)
            {
                return;
            }

            ClearRenderedList();
            GotoPage(_curSongIndex, _curPageNum, true );
            AdjustZoomRect(zoom);
        }

        /// <summary>
        /// Deletes a page
        /// </summary>
        /// <param name="song">the song</param>
        /// <param name="pageNum">the page to delete</param>
        /// <param name="zoom">the zoom</param>
        /// <param name="annotationIdsToDelete">list of ids to delete in the db</param>
        public void DeleteBitmap(Song song, int pageNum, double zoom, List<int> annotationIdsToDelete)
        {
            _renderMutex.WaitOne();
            int docId = _curDocId;
            int imageIndex = song.GetImageIndex(pageNum);

            if (docId != -1)
            {
                //remove from pdf
                _dllMutex.WaitOne();
                ClearDocument(docId);
                _dllMutex.ReleaseMutex();
                _bufferedImages.Clear();
                _renderQueue.Clear();
                _curSong.IsPdf = false;
                _curDocId = -1;
            }
            else
            {
                //remove from buffer and render queue
                for (int i = 0; i < _renderQueue.Count; i++)
                {
                    RenderRequest request = _renderQueue[i];
                    // Requests are matched by page number and zoom only, regardless of song; later
                    // pages move down so they still point at the same content.
                    if (request.pageNum == pageNum && request.zoom == zoom)
                    {
                        _renderQueue.Remove(request);
                        i--;
                    }
                    else if (request.pageNum > pageNum)
                    {
                        request.pageNum--;
                    }
                }

                LinkedListNode<ImageObject> imageNode = _bufferedImages.First;
                LinkedListNode<ImageObject> temp;
                while (imageNode != null)
                {
                    // Buffered images of the page are removed and later page numbers shift down,
                    // matched by page number only.
                    if (imageNode.Value.pageNum == pageNum)
                    {
                        temp = imageNode;
                        imageNode = imageNode.Next;
                        _bufferedImages.Remove(temp);
                    }
                    else
                    {
                        if (imageNode.Value.pageNum > pageNum)
                        {
                            imageNode.Value.pageNum--;
                        }
                        imageNode = imageNode.Next;
                    }
                }
            }
            
            // Deleting the PDF or the last image resets the position and page total, clears links
            // and bookmarks, and collects every annotation id of the song.
            if (docId != -1 || song.Images.Count == 1)
            {
                //we are deleting the pdf or the last image, reset all values.
                _curPageNum = 0;
                _curPageTotalNum = 0;
                _totalPages = 0;
                _curSong.Links.Clear();
                _curSong.Bookmarks.Clear();

                foreach(AnnotationGroupList group in _curSong.Annotations)
                {
                    foreach(List<Annotation> anns in group.Groups)
                    {
                        foreach(Annotation ann in anns)
                        {
                            annotationIdsToDelete.Add(ann.Id);
                        }
                    }
                }
            }
            else
            {
                // Otherwise the total shrinks by one, links starting or ending on the page are
                // removed, the first bookmark on that image goes, and that page's annotation ids
                // are collected.
                _totalPages--;
                if (_curPageTotalNum < 0)
                {
                    _curPageTotalNum = 0;
                }

                //check links
                for (int i = 0; i < _curSong.Links.Count; i++)
                {
                    Link link = _curSong.Links[i];
                    if (link.StartPage == pageNum || link.EndPage == pageNum)
                    {
                        _curSong.Links.RemoveAt(i);
                        i--;
                    }
                }

                //check bookmarks
                for (int i = 0; i < _curSong.Bookmarks.Count; i++)
                {
                    Bookmark mark = _curSong.Bookmarks[i];
                    if (mark.PageNum == imageIndex)
                    {
                        _curSong.Bookmarks.RemoveAt(i);
                        break;
                    }
                }

                //update annotation ids
                if (pageNum < _curSong.Annotations.Count)
                {
                    AnnotationGroupList list = _curSong.Annotations[pageNum];
                    foreach (List<Annotation> groups in list.Groups)
                    {
                        foreach (Annotation ann in groups)
                        {
                            annotationIdsToDelete.Add(ann.Id);
                        }
                    }
                }
            }

            //check local file
            if (_isEditMode)
            {
                string localImage = song.LocalImages[imageIndex];
                // Only files marked FromAndroid are deleted; a failure to delete is ignored.
                if (localImage != null && song.FromAndroid[imageIndex])
                {
                    try
                    {
                        File.Delete(localImage);
                    }
                    catch (Exception ) { }
                }
            }
            try
            {

                if (docId != -1)
                {
                    song.Images.Clear();
                    song.Pages = 0;
                    song.Annotations.Clear();
                    song.ZoomPerPage.Clear();
                    song.LocalImages.Clear();
                    song.FromAndroid.Clear();
                }
                else
                {
                    //update information in song
                    song.Pages = song.Images.Count - 1;
                    song.Annotations.RemoveAt(imageIndex);
                    song.ZoomPerPage.RemoveAt(imageIndex);
                    song.Images.RemoveAt(imageIndex);
                    song.LocalImages.RemoveAt(imageIndex);
                    song.FromAndroid.RemoveAt(imageIndex);
                }
            }
            catch (Exception ) { }

            // Reset in both cases, after the song's lists have changed.
            song.StartingPage = 0;

            _renderMutex.ReleaseMutex();
        }

        /// <summary>
        /// Swaps two pages
        /// </summary>
        /// <param name="index1">page n</param>
        /// <param name="index2">page n+1</param>
        /// <param name="selectedIndex">the selected index before the swap</param>
        public void SwapImages(int index1, int index2, int selectedIndex)
        {
            _renderMutex.WaitOne();

            _curPageNum = selectedIndex == index2 ? _curPageNum + 1 : _curPageNum - 1;
            _curPageTotalNum = selectedIndex == index2 ? _curPageTotalNum + 1 : _curPageTotalNum - 1;

            //update render queue
            for (int i = 0; i < _renderQueue.Count; i++)
            {
                RenderRequest image = _renderQueue[i];
                // Requests and buffered images on either page trade page numbers, so they keep
                // showing the same content.
                if (image.pageNum == index1)
                {
                    image.pageNum = index2;
                }
                else if (image.pageNum == index2)
                {
                    image.pageNum = index1;
                }
            }

            //swap images in buffer
            for (LinkedListNode<ImageObject> image = _bufferedImages.First; image != null; image = image.Next)
            {
                if (image.Value.pageNum == index1)
                {
                    image.Value.pageNum = index2;
                }
                else if (image.Value.pageNum == index2)
                {
                    image.Value.pageNum = index1;
                }
            }


            //update song information
            string img = _curSong.Images[index1];
            // Each per-page list removes the entry at index1 and inserts it at index2.
            _curSong.Images.RemoveAt(index1);
            _curSong.Images.Insert(index2, img);


            img = _curSong.LocalImages[index1];
            _curSong.LocalImages.RemoveAt(index1);
            _curSong.LocalImages.Insert(index2, img);

            bool fromAndroid = _curSong.FromAndroid[index1];
            _curSong.FromAndroid.RemoveAt(index1);
            _curSong.FromAndroid.Insert(index2, fromAndroid);

            AnnotationGroupList annGroup = _curSong.Annotations[index1];
            _curSong.Annotations.RemoveAt(index1);
            _curSong.Annotations.Insert(index2, annGroup);

            foreach (Link link in _curSong.Links)
            {
                //if we moved page n to page n+1
                if (index1 < index2)
                {
                    // Moving forward: links on index1 go to index2, and links in (index1, index2]
                    // move down one. Example: index1 2, index2 3 turns a link on page 3 into page
                    // 2 and one on page 2 into page 3.
                    if (link.StartPage == index1)
                    {
                        link.StartPage = index2;
                    }
                    else if (link.StartPage > index1 && link.StartPage <= index2)
                    {
                        link.StartPage -= 1;
                    }

                    if (link.EndPage == index1)
                    {
                        link.EndPage = index2;
                    }
                    else if (link.EndPage > index1 && link.EndPage <= index2)
                    {
                        link.EndPage -= 1;
                    }
                }
                else //if we moved page n+1 to page n
                {
                    // Moving back: links on index1 go to index2, and links in [index2, index1)
                    // move up one.
                    if (link.StartPage == index1)
                    {
                        link.StartPage = index2;
                    }
                    else if (link.StartPage < index1 && link.StartPage >= index2)
                    {
                        link.StartPage += 1;
                    }

                    if (link.EndPage == index1)
                    {
                        link.EndPage = index2;
                    }
                    else if (link.EndPage < index1 && link.EndPage >= index2)
                    {
                        link.EndPage += 1;
                    }
                }
            }

            float zoom = _curSong.ZoomPerPage[index1];
            _curSong.ZoomPerPage.RemoveAt(index1);
            _curSong.ZoomPerPage.Insert(index2, zoom);

            // Prunes buffered images around the adjusted current page.
            RemoveUnnecessaryBitmaps(_curPageNum, _curSongIndex);

            _renderMutex.ReleaseMutex();
        }

        /// <summary>
        /// Gets the number of pages in the pdf
        /// </summary>
        /// <returns>int number of pages, -1 on error</returns>
        public int GetNumberOfPages(string file)
        {
            bool needPw = false;
            int docId = -1;

            try
            {
                _dllMutex.WaitOne();
                docId = LoadPdf(file, true, ref needPw, "");
            }
            catch (Exception) { }
            _dllMutex.ReleaseMutex();
            if (docId == -1 && needPw != false)
            {
                string pass = "";
                while (docId == -1 && needPw != false)
                {
                    bool save = true;
                    string newPass = _parent.AskForPassword(file, pass, ref save);
                    if (newPass != null)
                    {
                        pass = newPass;
                        _dllMutex.WaitOne();
                        docId = LoadPdf(file, true, ref needPw, newPass);
                        _dllMutex.ReleaseMutex();
                        if (docId == -1)
                        {
                            MessageBox.Show("The provided password is incorrect. Try again.", "Incorrect password", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }
                    else
                    {
                        MessageBox.Show("Unable to read pdf without password", "Error Reading Pdf", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return -1;
                    }
                }
            }
            else if (docId == -1)
            {
                MessageBox.Show("Unable to read pdf file: " + file, "Error Reading Pdf", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                
                return -1;
            }

            try
            {
                _dllMutex.WaitOne();
                int ret = GetPdfPageCount(docId);
                _dllMutex.ReleaseMutex();

                return ret;
            }
            catch (Exception)
            {
                MessageBox.Show("Unable to read pdf file: " + file, "Error Reading Pdf", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                
                return -1;
            }
        }

        /// <summary>
        /// One unit of render work. documentId is -1 for image files, and file is null for requests
        /// queued by ReadPdf. DeleteBitmap and SwapImages change pageNum in place. width and height
        /// are stored, but the render thread renders at the container's current size.
        /// </summary>
        private class RenderRequest
        {
            public int documentId;
            public int songIndex;
            public int pageNum;
            public double width, height, zoom;
            public string file;

            public RenderRequest()
            {
            }

            public RenderRequest(int docId, int sIndex, int page, double w, double h, double z, string f)
            {
                this.documentId = docId;
                this.songIndex = sIndex;
                this.pageNum = page;
                this.width = w;
                this.height = h;
                this.zoom = z;
                this.file = f;
            }
        }

        /// <summary>
        /// A buffered page image. BufferContains matches it by song, page and zoom; DeleteBitmap
        /// and SwapImages change pageNum in place. documentId -1 marks an image-file page.
        /// </summary>
        public class ImageObject
        {
            //variables
            public int documentId;  
            public Image image;     
            public int pageNum;
            public int songIndex;
            public double zoom;

            public ImageObject(int docId, Image img, int page, int song, double z)
            {
                documentId = docId;
                image = img;
                pageNum = page;
                songIndex = song;
                zoom = z;
            }
        }

        /// <summary>
        /// Signatures match the two AddImage overloads, so the render thread can post each kind of
        /// result through Dispatcher.BeginInvoke.
        /// </summary>
        protected delegate void AddImageDelegate(string source, int pageNum, int songIndex, double zoom);
        protected delegate void AddPdfImageDelegate(int documentId, byte[] bytes, int width, int height, int pageNum, int songIndex, double zoom);
        /// <summary>
        /// Target for posting UpdateGridImage to the dispatcher.
        /// </summary>
        protected delegate void UpdateGridImageDel(object[] args);
        /// <summary>
        /// Polled by LoadAndConvertPdf between steps; returning true aborts the conversion.
        /// </summary>
        public delegate bool CheckIfCancelDelegate();
    }
}
