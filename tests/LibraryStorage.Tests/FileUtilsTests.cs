using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utility;
using Xunit;

namespace LibraryStorage.Tests
{
    public class FileUtilsTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "fhtest_" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _written = new List<string>();

        public FileUtilsTests()
        {
            Directory.CreateDirectory(_dir);
        }

        // A song's folder on the tablet (AddSong, ManageSongWindow) and on Windows (ExtractProgress).
        [Fact]
        public void PrepareFilenameGivesOneValidSegment()
        {
            Assert.Equal("AC_DC_ Live_", FileUtils.PrepareFilename("AC/DC: Live?"));
            Assert.Equal("a_b_c_d_e", FileUtils.PrepareFilename("a\\b*c<d\te"));
            Assert.Equal("Intro", FileUtils.PrepareFilename(" .Intro. "));
            Assert.Equal("_", FileUtils.PrepareFilename(" ... "));
            Assert.Equal("_", FileUtils.PrepareFilename(null));
        }

        // BatchImportDialog / ManageSongWindow: a Freehand file becomes one song whose pages are
        // the PNG images it holds, in order.
        [Fact]
        public void ConvertFreehandFileWritesEmbeddedPngs()
        {
            byte[] black = Png("789c636000000002000148afa471");
            byte[] white = Png("789c63f80f0001010100b138f614");
            // A signature whose chunks run past the end of the file is no image.
            byte[] cut = Png("789c636000000002000148afa471").Take(20).ToArray();
            string file = Path.Combine(_dir, "My: Tune.fh");
            File.WriteAllBytes(file, Bytes("46480001ffff0000", black, "00112233", white, "4e4f", cut));

            List<string> pages = FileUtils.ConvertFreehandFile(file);
            _written.AddRange(pages);

            Assert.Equal(2, pages.Count);
            Assert.Equal(new[] { "My_ Tune_1.png", "My_ Tune_2.png" }, pages.Select(Path.GetFileName));
            Assert.Equal(black, File.ReadAllBytes(pages[0]));
            Assert.Equal(white, File.ReadAllBytes(pages[1]));

            string plain = Path.Combine(_dir, "plain.fh");
            File.WriteAllBytes(plain, Bytes("46480001", cut));
            Assert.Empty(FileUtils.ConvertFreehandFile(plain));
            Assert.Empty(FileUtils.ConvertFreehandFile(Path.Combine(_dir, "missing.fh")));
        }

        /// <summary>
        /// A 1x1 greyscale PNG: signature, IHDR, an IDAT of ten bytes (given as hex with its CRC)
        /// and IEND.
        /// </summary>
        private static byte[] Png(string idatWithCrc)
        {
            return Bytes("89504e470d0a1a0a", "0000000d49484452000000010000000108000000003a7e9b55",
                "0000000a49444154" + idatWithCrc, "0000000049454e44ae426082");
        }

        private static byte[] Bytes(params object[] parts)
        {
            List<byte> bytes = new List<byte>();
            foreach (object part in parts)
            {
                bytes.AddRange(part as byte[] ?? Convert.FromHexString((string)part));
            }
            return bytes.ToArray();
        }

        public void Dispose()
        {
            foreach (string dir in _written.Select(Path.GetDirectoryName).Append(_dir).Distinct())
            {
                try
                {
                    Directory.Delete(dir, true);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
