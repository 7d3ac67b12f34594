/*
 * Checks that reading an XER file through the caching layer and then saving the cache stores the
 * parsed tables in the SQLite store, so that a new caching object reads the same tables back. Each
 * test gets its own store path under a unique temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Drarotro.Xer;
using Microsoft.FSharp.Core;
using Xunit;

namespace Da.Tests.Da
{
    public sealed class DatabaseTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "da-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Types.Configuration configuration;

        public DatabaseTests()
        {
            // The store's folder is made on its first open.
            configuration = new Types.Configuration(Path.Combine(folder, "store", "da.sqlite"));
        }

        public void Dispose()
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // The folder exists only once a test has opened the store.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void CachingSave_StoresTheTablesReadForTheNextRun()
        {
            string path = LoadDatasetTests.dataFile("demo-2024-01-15.xer");
            Encoding encoding = Types.encodings.First(e => e.Encoding.CodePage == 1252).Encoding;
            var caching = new Types.Caching(configuration);
            XerFile read = caching.getScheduleTables(path, encoding);

            // Save runs synchronously, so the cache entry is written before it is looked up.
            Microsoft.FSharp.Control.FSharpAsync.RunSynchronously(caching.Save(), null, null);

            var info = new FileInfo(path);
            // The entry is found by full path, code page, file length and last write time; a file
            // that changes in any of these is not found under the old entry.
            Assert.NotNull(Database.tryReadScheduleCache(configuration, Path.GetFullPath(path), 1252, info.Length, info.LastWriteTimeUtc.Ticks));
            XerFile again = new Types.Caching(configuration).getScheduleTables(path, encoding);
            Assert.Equal(read.Tables.Keys, again.Tables.Keys);
            Assert.Equal(read.Tables["TASK"].Rows, again.Tables["TASK"].Rows);
        }
    }
}
