using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Utility
{
    /// <summary>
    /// File helpers shared by the library and the companion.
    /// </summary>
    public static class FileUtils
    {
        //Characters that Windows or Android storage do not accept in a file or folder name
        private static readonly char[] InvalidChars = "\\/:*?\"<>|".ToCharArray();

        /// <summary>
        /// Turns a title into one path segment that Windows and Android storage accept: invalid
        /// and control characters become '_', surrounding spaces and dots are trimmed, and an
        /// empty result becomes "_".
        /// </summary>
        public static string PrepareFilename(string name)
        {
            StringBuilder sb = new StringBuilder(name ?? "");
            for (int i = 0; i < sb.Length; ++i)
            {
                if (sb[i] < ' ' || Array.IndexOf(InvalidChars, sb[i]) >= 0)
                    sb[i] = '_';
            }
            string result = sb.ToString().Trim(' ', '.');
            return result.Length == 0 ? "_" : result;
        }

        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>
        /// Writes out the PNG images embedded in a Freehand (.fh) file, in the order they appear,
        /// into a temporary folder, and returns their paths. The list is empty when the file holds
        /// no complete PNG image or cannot be read.
        /// </summary>
        public static List<string> ConvertFreehandFile(string file)
        {
            List<string> files = new List<string>();
            byte[] data;
            try
            {
                data = File.ReadAllBytes(file);
            }
            catch (Exception)
            {
                return files;
            }
            string name = PrepareFilename(Path.GetFileNameWithoutExtension(file));
            string dir = Path.Combine(Path.GetTempPath(), "freehand_" + Guid.NewGuid().ToString("N"));
            int pos = IndexOf(data, PngSignature, 0);
            while (pos >= 0)
            {
                int end = FindPngEnd(data, pos);
                if (end < 0)
                    break;
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, name + "_" + (files.Count + 1) + ".png");
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                    fs.Write(data, pos, end - pos);
                files.Add(path);
                pos = IndexOf(data, PngSignature, end);
            }
            return files;
        }

        //Walks the PNG chunks from the signature at start; returns the index just past IEND, or -1
        private static int FindPngEnd(byte[] data, int start)
        {
            long pos = start + PngSignature.Length;
            while (pos + 12 <= data.Length)
            {
                long length = ((long)data[pos] << 24) | ((long)data[pos + 1] << 16) | ((long)data[pos + 2] << 8) | data[pos + 3];
                string type = Encoding.ASCII.GetString(data, (int)pos + 4, 4);
                pos += 12 + length;
                if (pos > data.Length)
                    return -1;
                if (type == "IEND")
                    return (int)pos;
            }
            return -1;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            for (int i = start; i <= data.Length - pattern.Length; ++i)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    ++j;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }
    }
}
