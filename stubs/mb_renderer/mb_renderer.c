/*
 * Stand-in for mb_renderer.dll, the native PDF renderer the program calls through P/Invoke
 * (Cdecl) in Utility/ImagePreviewer.cs and BatchImportDialog.xaml.cs. It renders no page
 * content: LoadPdf checks that the file is a PDF and counts its page objects, and RenderBitmap
 * hands back a blank white page of the requested canvas size. It never asks for a password.
 *
 * A .NET bool is marshalled as a 4-byte BOOL, hence the int parameters.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#ifndef _WIN32_WINNT
#define _WIN32_WINNT 0x0600 /* SRWLOCK, Windows Vista and later */
#endif
#include <windows.h>
#define MB_EXPORT __declspec(dllexport)
#define MB_CALL __cdecl
static SRWLOCK s_lock = SRWLOCK_INIT;
#define LOCK() AcquireSRWLockExclusive(&s_lock)
#define UNLOCK() ReleaseSRWLockExclusive(&s_lock)
#else
#include <pthread.h>
#define MB_EXPORT __attribute__((visibility("default")))
#define MB_CALL
static pthread_mutex_t s_lock = PTHREAD_MUTEX_INITIALIZER;
#define LOCK() pthread_mutex_lock(&s_lock)
#define UNLOCK() pthread_mutex_unlock(&s_lock)
#endif

/* The open documents. Ids only grow, so an id that was cleared never names a later document. */
typedef struct
{
    int id;
    int pageCount;
} Document;

static Document *s_docs = NULL;
static int s_docCount = 0;
static int s_docCapacity = 0;
static int s_nextId = 0;

/* Whitespace and delimiters end a PDF name; any other byte continues it. */
static int ends_name(const unsigned char *p, const unsigned char *end)
{
    return p >= end || strchr(" \t\r\n\f()<>[]{}/%", *p) != NULL || *p == '\0';
}

/* Counts "/Type /Page" (any whitespace, or none, between the names) but not "/Type /Pages". */
static int count_pages(const unsigned char *data, size_t size)
{
    const unsigned char *end = data + size;
    const unsigned char *p = data;
    int count = 0;
    while (p + 5 <= end)
    {
        const unsigned char *q;
        if (memcmp(p, "/Type", 5) != 0)
        {
            p++;
            continue;
        }
        q = p + 5;
        p = q;
        while (q < end && strchr(" \t\r\n\f", *q) != NULL && *q != '\0')
        {
            q++;
        }
        if (end - q >= 5 && memcmp(q, "/Page", 5) == 0 && ends_name(q + 5, end))
        {
            count++;
        }
    }
    return count;
}

/* The index of the open document with this id, or -1. Call with the lock held. */
static int find_document(int documentId)
{
    int i;
    for (i = 0; i < s_docCount; i++)
    {
        if (s_docs[i].id == documentId)
        {
            return i;
        }
    }
    return -1;
}

/*
 * Opens a PDF and returns its document id, or -1 when the file cannot be read or is not a PDF.
 * A PDF's header may follow up to 1024 bytes of other data. Pages held in compressed object
 * streams are not seen. No password is ever needed, so needPassword is cleared.
 */
MB_EXPORT int MB_CALL LoadPdf(const char *fileName, int tryrepair, int *needPassword, const char *password)
{
    FILE *file;
    unsigned char *data;
    long size;
    size_t headerSpan, i;
    int isPdf = 0, pages, id = -1;
    (void)tryrepair;
    (void)password;

    if (needPassword != NULL)
    {
        *needPassword = 0;
    }
    if (fileName == NULL || (file = fopen(fileName, "rb")) == NULL)
    {
        return -1;
    }
    if (fseek(file, 0, SEEK_END) != 0 || (size = ftell(file)) < 0 || fseek(file, 0, SEEK_SET) != 0)
    {
        fclose(file);
        return -1;
    }
    data = (unsigned char *)malloc(size > 0 ? (size_t)size : 1);
    if (data == NULL || fread(data, 1, (size_t)size, file) != (size_t)size)
    {
        free(data);
        fclose(file);
        return -1;
    }
    fclose(file);

    headerSpan = (size_t)size < 1024 + 5 ? (size_t)size : 1024 + 5;
    for (i = 0; i + 5 <= headerSpan; i++)
    {
        if (memcmp(data + i, "%PDF-", 5) == 0)
        {
            isPdf = 1;
            break;
        }
    }
    pages = isPdf ? count_pages(data, (size_t)size) : 0;
    free(data);
    if (!isPdf)
    {
        return -1;
    }

    LOCK();
    if (s_docCount == s_docCapacity)
    {
        int capacity = s_docCapacity == 0 ? 8 : s_docCapacity * 2;
        Document *docs = (Document *)realloc(s_docs, capacity * sizeof(Document));
        if (docs != NULL)
        {
            s_docs = docs;
            s_docCapacity = capacity;
        }
    }
    if (s_docCount < s_docCapacity)
    {
        id = s_nextId++;
        s_docs[s_docCount].id = id;
        s_docs[s_docCount].pageCount = pages;
        s_docCount++;
    }
    UNLOCK();
    return id;
}

/* The page count of an open document, or -1 for an unknown id. */
MB_EXPORT int MB_CALL GetPdfPageCount(int documentId)
{
    int index, count = -1;
    LOCK();
    index = find_document(documentId);
    if (index >= 0)
    {
        count = s_docs[index].pageCount;
    }
    UNLOCK();
    return count;
}

/*
 * A blank white page of canvasWidth x canvasHeight pixels (at least one each way), 24-bit RGB,
 * each row padded to a multiple of 4 bytes, rows top to bottom. The buffer is the caller's, to
 * hand back through FreeMemory. An unknown document or page gives no buffer and a byte count of 0.
 * A blank page looks the same at any zoom.
 */
MB_EXPORT void MB_CALL RenderBitmap(int documentId, int pageNum, double zoom, int canvasWidth, int canvasHeight,
    int *byteCount, int *width, int *height, unsigned char **bytes)
{
    int index, pageCount = -1, stride;
    size_t total;
    unsigned char *buffer;
    (void)zoom;

    *byteCount = 0;
    *width = 0;
    *height = 0;
    *bytes = NULL;

    LOCK();
    index = find_document(documentId);
    if (index >= 0)
    {
        pageCount = s_docs[index].pageCount;
    }
    UNLOCK();
    if (pageNum < 0 || pageNum >= pageCount)
    {
        return;
    }

    if (canvasWidth < 1)
    {
        canvasWidth = 1;
    }
    if (canvasHeight < 1)
    {
        canvasHeight = 1;
    }
    stride = ((canvasWidth * 3) + 3) / 4 * 4;
    total = (size_t)stride * (size_t)canvasHeight;
    if (total > 0x7fffffff || (buffer = (unsigned char *)malloc(total)) == NULL)
    {
        return;
    }
    memset(buffer, 0xff, total);
    *byteCount = (int)total;
    *width = canvasWidth;
    *height = canvasHeight;
    *bytes = buffer;
}

/* Frees a buffer from RenderBitmap and clears the caller's pointer. */
MB_EXPORT void MB_CALL FreeMemory(unsigned char **memory)
{
    if (memory != NULL)
    {
        free(*memory);
        *memory = NULL;
    }
}

/*
 * Drops what is cached across documents. Pages are rendered afresh on each call and open
 * documents stay open, so the stand-in has nothing cached to drop.
 */
MB_EXPORT void MB_CALL ClearCaches(void)
{
}

/* Closes a document: 0 when it was open, -1 for an unknown id. The table goes once it is empty. */
MB_EXPORT int MB_CALL ClearDocument(int documentId)
{
    int index, result = -1;
    LOCK();
    index = find_document(documentId);
    if (index >= 0)
    {
        s_docs[index] = s_docs[s_docCount - 1];
        s_docCount--;
        result = 0;
    }
    if (s_docCount == 0)
    {
        free(s_docs);
        s_docs = NULL;
        s_docCapacity = 0;
    }
    UNLOCK();
    return result;
}
