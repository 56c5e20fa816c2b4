/*
 * Tests for the index of data files. Records are keyed by filename without regard to case and can
 * be inserted, updated, listed, deleted and cleared. Initialize rebuilds an index whose stored
 * DbVersion is old, but throws on one whose DbId differs. Execute edits the index file directly
 * through SQLite between sessions.
 */
using System.IO;
using System.Linq;
using IxriVex.IndexDb;
using Xunit;

namespace IxriVex.Tests
{
    public class IndexDatabaseTests
    {
        [Fact]
        public void IndexesFiles()
        {
            using var index = new IndexDatabase(Path.Combine(TestFolder.Create(), "Index.db"));
            index.Initialize();

            // The records are given out of order. Start times and names sort the same way here, so
            // the list below does not show which of the two orders the index uses.
            index.InsertOrUpdate(new[]
            {
                new DbFileIndexRecord { Filename = "b.duckdb", StartTime = 20, FileLength = 1 },
                new DbFileIndexRecord { Filename = "a.duckdb", StartTime = 10, FileLength = 1 },
                new DbFileIndexRecord { Filename = "c.duckdb", StartTime = 30, FileLength = 1 }
            });
            // A.DUCKDB updates a.duckdb instead of adding a fourth record, and the stored name
            // stays lower case, as the list below shows.
            index.InsertOrUpdate(new DbFileIndexRecord { Filename = "A.DUCKDB", StartTime = 10, FileLength = 2, DbFileData = new DbFileIndexData { DataChannels = new[] { "ch1" } } });

            var a = index.GetDbFileRecord("a.duckdb");
            Assert.Equal(2, a.FileLength);
            Assert.Equal(new[] { "ch1" }, a.DbFileData.DataChannels);
            Assert.Equal(new[] { "a.duckdb", "b.duckdb", "c.duckdb" }, index.GetDbFileRecords().Select(x => x.Filename));

            // Delete also matches names without regard to case, as B.duckdb removes b.duckdb.
            index.Delete(new[] { "a.duckdb", "B.duckdb" });
            Assert.Equal(new[] { "c.duckdb" }, index.GetDbFileRecords().Select(x => x.Filename));
            Assert.Null(index.GetDbFileRecord("a.duckdb"));

            index.Clear();
            index.Vacuum(false);
            Assert.Empty(index.GetDbFileRecords());
        }

        [Fact]
        public void RefusesAForeignFileAndRebuildsAnOldVersion()
        {
            var folder = TestFolder.Create();
            using (var index = new IndexDatabase(Path.Combine(folder, "Index.db")))
            {
                index.Initialize();
                index.InsertOrUpdate(new DbFileIndexRecord { Filename = "a.duckdb" });
            }

            // DbVersion 0 makes the next Initialize start an empty index that still accepts
            // records.
            Execute(folder, "UPDATE DbDetails SET DbVersion = 0");
            using (var index = new IndexDatabase(Path.Combine(folder, "Index.db")))
            {
                index.Initialize();
                Assert.Empty(index.GetDbFileRecords());
                index.InsertOrUpdate(new DbFileIndexRecord { Filename = "a.duckdb" });
                Assert.Single(index.GetDbFileRecords());
            }

            Execute(folder, "UPDATE DbDetails SET DbId = 'other'");
            using (var index = new IndexDatabase(Path.Combine(folder, "Index.db")))
            {
                // A changed DbId makes Initialize throw instead of rebuilding.
                Assert.Throws<System.InvalidOperationException>(index.Initialize);
            }
        }

        internal static void Execute(string folder, string sql)
        {
            // Pooling is turned off so that no pooled connection keeps the file open after this
            // one is disposed.
            using var connection = new System.Data.SQLite.SQLiteConnection($"Data Source={Path.Combine(folder, "Index.db")};Pooling=false");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }
}
