/*
 * Extracts the images and audio files of the chosen songs from a backup stream into one folder per
 * song, showing progress in this window. Loading the window starts a worker thread. For each song
 * the worker seeks to that song's start offset, then reads each image and then each audio file as
 * an 8-byte big-endian length followed by that many bytes. After each song it posts a progress
 * step to the UI thread. Between steps it checks the flag set by the Cancel button and closes the
 * window through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using LibraryStorage;
using System.Threading;
using System.IO;
using Utility;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for ExtractProgress.xaml
    /// </summary>
    public partial class ExtractProgress : Window
    {
        private List<Song> _songs;
        private String _outputDir;
        /// <summary>
        /// Set on the UI thread and polled by the worker between reads and writes, so cancelling
        /// takes effect at the next check, not in the middle of a read.
        /// </summary>
        private bool _cancelExtract = false;
        /// <summary>
        /// Start offset in the stream of each song's data, matched to _songs by index.
        /// </summary>
        private List<int> _offsets;
        private FileStream _reader;

        public ExtractProgress()
        {
            InitializeComponent();
        }

        public ExtractProgress(FileStream reader, List<Song> songs, List<int> offsets, String outputDir)
        {
            InitializeComponent();
            _songs = songs;
            _outputDir = outputDir;
            _reader = reader;
            _offsets = offsets;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            _cancelExtract = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // One progress step per song, so the bar's maximum is the song count.
            pbPercent.Maximum = _songs.Count;
            Thread t = new Thread(ProcessThread);
            t.Start();
        }

        private void ProcessThread()
        {
            // Ensures a trailing separator so song folder names can be appended directly.
            if (!_outputDir.EndsWith("\\")) _outputDir += "\\";
            try
            {
                int myIndex = 0;
                foreach (Song s in _songs)
                {
                    int myOffset = _offsets[myIndex];
                    // Folder name is the song title passed through FileUtils.PrepareFilename;
                    // songs whose prepared titles match share one folder.
                    String songPath = _outputDir + FileUtils.PrepareFilename(s.Title);
                    if (!Directory.Exists(songPath))
                    {
                        Directory.CreateDirectory(songPath);
                    }
                    foreach (String im in s.Images)
                    {
                        String imName = System.IO.Path.GetFileName(im);
                        try
                        {
                            long iSize = 0;
                            byte[] szBytes = new byte[8];
                            // Each entry is read at the running offset, so within a song the
                            // entries must follow one another: images first, then audio files.
                            _reader.Position = myOffset;
                            _reader.Read(szBytes, 0, 8);
                            // Length is stored big-endian; reversing the bytes lets BitConverter
                            // read it on a little-endian machine, e.g. bytes 00 00 00 00 00 00 01
                            // 00 give 256.
                            Array.Reverse(szBytes);
                            iSize = BitConverter.ToInt64(szBytes, 0);
                            // An invalid size throws into the catch below, which shows an error
                            // naming this file and moves on to the next entry.
                            if (!IsValidEntrySize(iSize, myOffset))
                            {
                                throw new InvalidDataException("Invalid entry size in backup file");
                            }
                            // Moves past both the header and the data, e.g. offset 1000 with a
                            // 256-byte entry gives 1264 for the next entry.
                            myOffset += (int)iSize + 8;
                            if (_cancelExtract)
                            {
                                this.Dispatcher.Invoke(new Action(MyClose));
                                return;
                            }

                            // A zero-length entry creates no file but still consumes its 8-byte
                            // header.
                            if (iSize > 0)
                            {
                                byte[] imBytes = new byte[iSize];
                                _reader.Read(imBytes, 0, (int)iSize);
                                if (_cancelExtract)
                                {
                                    this.Dispatcher.Invoke(new Action(MyClose));
                                    return;
                                }

                                // FileMode.Create overwrites any existing file with the same name
                                // in the song folder.
                                using (FileStream output = new FileStream(songPath + "\\" + imName, FileMode.Create))
                                {
                                    output.Write(imBytes, 0, (int)iSize);
                                }
                                if (_cancelExtract)
                                {
                                    this.Dispatcher.Invoke(new Action(MyClose));
                                    return;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            MessageBox.Show("Error creating: " + songPath + "\\" + imName, "Error creating image file");
                        }
                    }

                    // Audio entries follow the images in the same format and are handled the same
                    // way.
                    if (s.AudioFiles.Count > 0)
                    {
                        foreach (String af in s.AudioFiles)
                        {
                            String audioName = System.IO.Path.GetFileName(af);
                            try
                            {
                                long iSize = 0;
                                byte[] szBytes = new byte[8];
                                _reader.Position = myOffset;
                                _reader.Read(szBytes, 0, 8);
                                Array.Reverse(szBytes);
                                iSize = BitConverter.ToInt64(szBytes, 0);
                                if (!IsValidEntrySize(iSize, myOffset))
                                {
                                    throw new InvalidDataException("Invalid entry size in backup file");
                                }
                                myOffset += (int)iSize + 8;
                                if (_cancelExtract)
                                {
                                    this.Dispatcher.Invoke(new Action(MyClose));
                                    return;
                                }

                                if (iSize > 0)
                                {
                                    byte[] afBytes = new byte[iSize];
                                    _reader.Read(afBytes, 0, (int)iSize);
                                    if (_cancelExtract)
                                    {
                                        this.Dispatcher.Invoke(new Action(MyClose));
                                        return;
                                    }

                                    using (FileStream output = new FileStream(songPath + "\\" + audioName, FileMode.Create))
                                    {
                                        output.Write(afBytes, 0, (int)iSize);
                                    }
                                    if (_cancelExtract)
                                    {
                                        this.Dispatcher.Invoke(new Action(MyClose));
                                        return;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                MessageBox.Show("Error creating: " + songPath + "\\" + audioName, "Error creating audio file");
                            }
                        }
                    }
                    myIndex++;
                    // BeginInvoke does not wait for the UI, so the worker continues while the bar
                    // updates.
                    this.Dispatcher.BeginInvoke(new Action(IncrementProgress));
                    if (_cancelExtract)
                    {
                        this.Dispatcher.Invoke(new Action(MyClose));
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // The success message below is not shown after this error message.
                MessageBox.Show("The extraction has failed due to the following: " + e.ToString(), "Failed Extraction");
                this.Dispatcher.Invoke(new Action(MyClose));
                return;
            }
            // Shown even if some files failed inside the loop, because those errors are caught per
            // file.
            MessageBox.Show("Song files successfully extracted to " + _outputDir, "Extraction Successful");
            this.Dispatcher.Invoke(new Action(MyClose));
        }

        /// <summary>
        /// Checks a length read at offset. It must not be negative and must fit in the bytes left
        /// after the header. The offset plus header plus size must also fit in an int, so the later
        /// (int) casts and offset sum stay in range. The 8L keeps that sum in long arithmetic.
        /// </summary>
        private bool IsValidEntrySize(long size, int offset)
        {
            return size >= 0 && size <= _reader.Length - _reader.Position && offset + 8L + size <= int.MaxValue;
        }

        private void IncrementProgress()
        {
            pbPercent.Value += 1.0;
            // Shows the percentage rounded down, e.g. 3 of 8 songs gives 37.5 and shows 37%.
            tbPercent.Text = ((int)((pbPercent.Value / pbPercent.Maximum) * 100.0)).ToString() + "%";
        }

        /// <summary>
        /// Wraps Close for Dispatcher.Invoke, since the worker thread cannot close the window
        /// directly.
        /// </summary>
        private void MyClose()
        {
            Close();
        }
    }
}
