using System;
using System.IO;
using LibraryStorage;
using Xunit;

namespace LibraryStorage.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void OpenOrCreateAndLoad()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            LibraryDataManager ldm = new LibraryDataManager(40);
            Assert.True(ldm.PopulateLibraryObjects(file, true));
            Assert.Empty(ldm.Songs);
            ldm.CloseDatabase();
        }
    }
}
