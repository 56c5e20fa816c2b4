/*
 * Tests a master-detail time-series database stored as files in one folder, both through its
 * public interface and through its file and interval helpers. Each test opens the database on a
 * fresh temporary folder, using a settable clock and a recording handler. It writes records, sends
 * queries, and then polls the handler until a completed progress with the request's id arrives.
 * Progress and Errors are filled under the handler's lock, which Wait also holds while it polls.
 * Every database a test opens is ended with Terminate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IxriVex.IndexDb;
using IxriVex.Serialization;
using Xunit;

namespace IxriVex.Tests
{
    public class MasterDetailDatabaseTests
    {
        /// <summary>
        /// Midnight UTC reference day; every written time is an offset from it, so cases can be
        /// reasoned about in whole days.
        /// </summary>
        private static readonly DateTime Day1 = new DateTime(2026, 12, 17, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets its own empty folder.
        /// </summary>
        private readonly string _folder = TestFolder.Create();
        /// <summary>
        /// Fixed "now" of one and a half days after Day1, i.e. noon of the following day; tests
        /// move it by assigning Now.
        /// </summary>
        private readonly Clock _clock = new Clock { Now = Day1.AddDays(1).AddHours(12) };
        /// <summary>
        /// One handler serves every Open in a test, so a reopened database appends to the same
        /// lists and tests read the latest entry with Last().
        /// </summary>
        private readonly Handler _handler = new Handler();

        [Fact]
        public void OpensAFolderAndReportsItsChannelsAndStatus()
        {
            File.WriteAllText(Path.Combine(_folder, "bad.duckdb"), "not a database");
            // The index stays open for the whole test, so the assertions can read what the
            // database recorded for each file while opening.
            using var index = new IndexDatabase(Path.Combine(_folder, "Index.db"));
            index.Initialize();
            index.InsertOrUpdate(new DbFileIndexRecord { Filename = "gone.duckdb" });
            var db = Open();

            // Single() requires exactly one channel-list report during open, and that report must
            // be empty.
            Assert.Empty(_handler.Channels.Single());
            Assert.Contains("bad.duckdb", _handler.Statuses.Single().Single().Message);
            Assert.Equal(DbFileStatus.Fatal, index.GetDbFileRecord("bad.duckdb").DbFileStatus);
            Assert.Null(index.GetDbFileRecord("gone.duckdb"));
            db.Terminate();
        }

        [Fact]
        public void WritesAndQueriesInTimeOrder()
        {
            var db = Open();
            Write(db, "a", "ch1", Day1.AddHours(10));
            Write(db, "b", "ch1", Day1.AddHours(11));
            Write(db, "c", "ch2", Day1.AddDays(1).AddHours(9));

            // With MaxRecords 2 in ascending order, only the two earliest records are returned;
            // the status must report two intervals for records spread over two days.
            var asc = Query(db, new QueryRequest { RequestId = 1, MaxRecords = 2, Fields = new[] { "StartTime" } });
            Assert.Equal(new[] { Day1.AddHours(10), Day1.AddHours(11) }, asc.Rows.Select(x => (DateTime)x[0]));
            Assert.Equal(2, asc.Status.Intervals);
            // Descending order returns newest first: the next-day record at 9h, then the 11h
            // record from Day1.
            var desc = Query(db, new QueryRequest { RequestId = 2, MaxRecords = 2, Fields = new[] { "StartTime" }, TimeSortOrder = SortOrder.Desc });
            Assert.Equal(new[] { Day1.AddDays(1).AddHours(9), Day1.AddHours(11) }, desc.Rows.Select(x => (DateTime)x[0]));
            var channel = Query(db, new QueryRequest { RequestId = 3, MaxRecords = 10, DataChannels = new[] { "ch2" }, StartTime = Day1, EndTime = Day1.AddDays(2) });
            Assert.Single(channel.Rows);
            // At least one intermediate progress report of exactly 0.5 is expected during these
            // queries.
            Assert.Contains(_handler.Progress, x => !x.IsCompleted && x.Progress == 0.5);
            Assert.Empty(_handler.Errors);
            db.Terminate();
        }

        [Fact]
        public void WritesJsonForADataChannel()
        {
            var db = Open();

            // Writing by channel number 7 succeeds with a null result; the query below shows it
            // stored under the configured SystemId "sys7".
            Assert.Null(db.Write(7, "{\"TransactionId\":\"a\",\"MasterRecord\":{\"StartTime\":\"2026-12-17T10:00:00Z\",\"EndTime\":\"2026-12-17T10:01:00Z\",\"Fields\":{\"temp\":2.5}}}"));
            // Channel 8 is not configured, so an error naming it is returned.
            Assert.Contains("8", db.Write(8, "{\"TransactionId\":\"b\",\"MasterRecord\":{\"StartTime\":\"2026-12-17T10:00:00Z\"}}").Message);
            // A JSON array instead of an object must be rejected with an error.
            Assert.NotNull(db.Write(7, "[1]"));

            // Fields are requested by their aliases; DataChannel yields the system id.
            var rows = Query(db, new QueryRequest { RequestId = 1, MaxRecords = 10, Fields = new[] { "DataChannel", "Temp" } }).Rows;
            Assert.Equal(new object[] { "sys7", 2.5 }, rows.Single());
            db.Terminate();
        }

        [Fact]
        public void CancelsAQuery()
        {
            var db = Open();
            Write(db, "a", "ch1", Day1.AddHours(10));
            Write(db, "b", "ch1", Day1.AddDays(1).AddHours(10));
            // Cancellation comes from inside the first non-completed progress callback, so the
            // query is stopped while it runs.
            _handler.OnProgress = x => db.CancelRequest(5);
            db.SendQueryRequest(new QueryRequest { RequestId = 5, MaxRecords = 10 });

            var error = _handler.Wait(() => _handler.Errors.SingleOrDefault());
            Assert.Equal(5, error.RequestId);
            Assert.Contains("cancelled", error.Message);
            // A cancelled request must never report completion.
            Assert.DoesNotContain(_handler.Progress, x => x.IsCompleted);
            // Cancelling an id that is not running must not throw.
            db.CancelRequest(6);
            db.Terminate();
        }

        [Fact]
        public void ReportsANewChannel()
        {
            var db = Open();
            Write(db, "a", "ch1", Day1.AddHours(10));
            Write(db, "b", "ch1", Day1.AddHours(11));
            Write(db, "c", "ch2", Day1.AddHours(12));

            // One report comes from open with no channels, then one for the first ch1 write and
            // one for ch2; the second ch1 write adds none.
            Assert.Equal(new[] { new string[0], new[] { "ch1" }, new[] { "ch1", "ch2" } }, _handler.Channels);
            db.Terminate();
        }

        [Fact]
        public void AppliesANewConfiguration()
        {
            var db = Open();
            Write(db, "a", "ch1", Day1.AddHours(10));

            var config = Config();
            config.Schema.Tables[0].Fields.Add(new DbField { Id = "added", Alias = "Added", DataType = DbFieldDataType.Int64 });
            db.UpdateConfiguration(config);
            // The new field is filled by its Id "added", while queries use the Alias "Added".
            db.Write(new WriteRequest { TransactionId = "b", MasterRecord = new MasterRecord { DataChannel = "ch1", StartTime = Day1.AddHours(11), EndTime = Day1.AddHours(11), Fields = new() { ["added"] = 5L } } });
            var rows = Query(db, new QueryRequest { RequestId = 1, MaxRecords = 10, Fields = new[] { "Added" } }).Rows;
            // The row written before the update has null in the new column; the one written after
            // it holds 5.
            Assert.Equal(new object[] { null, 5L }, rows.Select(x => x[0]));

            // Moving the clock on by StorableInterval pushes the existing file past its storable
            // time.
            _clock.Now += config.StorableInterval;
            db.UpdateConfiguration(config);
            // The "*.duckdb*" pattern also matches companion files whose names extend the database
            // file name.
            Assert.Empty(Directory.GetFiles(_folder, "*.duckdb*"));
            Assert.Empty(Query(db, new QueryRequest { RequestId = 2, MaxRecords = 10 }).Rows);
            // Three error-free status reports are expected across the open and the two
            // configuration updates.
            Assert.Equal(3, _handler.Statuses.Count(x => x.Count == 0));
            db.Terminate();
        }

        [Fact]
        public void GivesThisDatabasesLogAndReadsLevelsFromTheRegistry()
        {
            var root = TestFolder.Create();
            // Registry keys are emulated as folders under REGISTRY_ROOT, with one file per value
            // holding its text.
            var key = Path.Combine(root, "HKEY_LOCAL_MACHINE/SOFTWARE/CYTETIX/RalsaVel/Server/TimeSeriesDatabases");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "MemoryLogLevel"), "Debug");
            // The variable is process-wide, so it is cleared straight after loading to keep it
            // from reaching other tests.
            Environment.SetEnvironmentVariable("REGISTRY_ROOT", root);
            Logging.LoadSettingsFromRegistry();
            Environment.SetEnvironmentVariable("REGISTRY_ROOT", null);
            Assert.Equal(NLog.LogLevel.Debug, Logging.MemoryLogLevel);

            var db = Open();
            var otherFolder = TestFolder.Create();
            // A second database with another ResourceId, folder and no handler, used to check that
            // its log lines stay out of db's log.
            var other = new MasterDetailDatabase(new TimeSeriesDatabaseConfig { ResourceId = 99, Path = otherFolder }, null, _clock);
            Write(db, "a", "ch1", Day1.AddHours(10));

            // A TimeStamp of 0 asks for every entry; this response comes back uncompressed.
            var log = Serializer.Deserialize<LogResponse>(db.GetLog("{\"TimeStamp\":0}", out bool isCompressed));
            Assert.False(isCompressed);
            Assert.Contains(log.Entries, x => x.Contains("Database opened in " + _folder));
            Assert.Contains(log.Entries, x => x.Contains("created"));
            Assert.DoesNotContain(log.Entries, x => x.Contains(otherFolder));
            // Passing back the returned TimeStamp works as a cursor: with nothing logged since, no
            // entries come back.
            Assert.Empty(Serializer.Deserialize<LogResponse>(db.GetLog($"{{\"TimeStamp\":{log.TimeStamp}}}", out _)).Entries);
            other.Terminate();
            db.Terminate();
        }

        [Fact]
        public void FindsItsDataAfterTerminateAndReopen()
        {
            var db = Open();
            Write(db, "a", "ch1", Day1.AddHours(10));
            db.Terminate();

            var reopened = Open();
            Assert.Equal(new[] { "ch1" }, _handler.Channels.Last());
            Assert.Single(Query(reopened, new QueryRequest { RequestId = 1, MaxRecords = 10 }).Rows);
            reopened.Terminate();

            // With the index rows deleted, the reopen has to find the data by scanning the
            // folder's files.
            IndexDatabaseTests.Execute(_folder, "DELETE FROM DbFile");
            reopened = Open();
            Assert.Equal(new[] { "ch1" }, _handler.Channels.Last());
            Assert.Single(Query(reopened, new QueryRequest { RequestId = 2, MaxRecords = 10, StartTime = Day1, EndTime = Day1.AddDays(1) }).Rows);
            reopened.Terminate();
        }

        [Fact]
        public void KeepsATransactionInOneFileAndRefusesAnUnwritableTime()
        {
            var db = Open();
            // One transaction spans three writes: start at 23h, a detail one hour after midnight,
            // and the end at 2h the next day. It crosses a day boundary yet must stay in a single
            // file.
            db.Write(new WriteRequest { TransactionId = "a", MasterRecord = new MasterRecord { DataChannel = "ch1", StartTime = Day1.AddHours(23) } });
            db.Write(new WriteRequest { TransactionId = "a", DetailRecords = new() { new DetailRecord { Time = Day1.AddDays(1).AddHours(1) } } });
            db.Write(new WriteRequest { TransactionId = "a", MasterRecord = new MasterRecord { EndTime = Day1.AddDays(1).AddHours(2) } });
            Assert.Single(Directory.GetFiles(_folder, "*.duckdb"));
            // The row is returned for a query starting on the next day even though its start time
            // is on Day1.
            Assert.Single(Query(db, new QueryRequest { RequestId = 1, MaxRecords = 10, StartTime = Day1.AddDays(1) }).Rows);

            // Day1 minus one day is two and a half days before the clock's now, and the write is
            // refused with a "writable" error.
            Write(db, "b", "ch1", Day1.AddDays(-1));
            Assert.Contains("writable", _handler.Errors.Single().Message);
            db.Terminate();
        }

        [Fact]
        public void AppliesAvailabilityAndReferencesToAFile()
        {
            var config = new TimeSeriesDbConfig { WritableInterval = TimeSpan.FromDays(1), ReadableInterval = TimeSpan.FromDays(2), StorableInterval = TimeSpan.FromDays(3) };
            // File starting at Day1 whose latest record time is set to Day1 plus 12h.
            var dbFile = new DbFile("a.duckdb", Day1, null, null, null);
            dbFile.UpdateMaxTime(Day1.AddHours(12));

            // At 23h the file is both writable and readable; at Day1 plus 2 days it is readable
            // only; at plus 3 days it is unreadable but still storable and can take a reference.
            dbFile.UpdateAvailability(Day1.AddHours(23), config);
            Assert.True(dbFile.CanWrite() && dbFile.CanRead());
            dbFile.UpdateAvailability(Day1.AddDays(2), config);
            Assert.True(!dbFile.CanWrite() && dbFile.CanRead());
            dbFile.UpdateAvailability(Day1.AddDays(3), config);
            Assert.True(!dbFile.CanRead() && dbFile.IsStorable && dbFile.TryAddReference());
            Assert.True(dbFile.IsUsed);
            dbFile.RemoveReference();
            Assert.False(dbFile.IsUsed);
            dbFile.UpdateAvailability(Day1.AddDays(4), config);
            // At Day1 plus 4 days, past the three-day storable interval, the file is no longer
            // storable and refuses new references.
            Assert.False(dbFile.IsStorable || dbFile.TryAddReference());

            // A file marked invalid refuses references even while storable, and opening its
            // database throws.
            var invalid = new DbFile("b.duckdb", Day1, null, null, null) { IsStorable = true };
            invalid.SetInvalid("broken");
            Assert.False(invalid.TryAddReference());
            Assert.Throws<InvalidOperationException>(() => invalid.GetOrCreateDb());
        }

        [Fact]
        public void PlacesFilesInIntervals()
        {
            // One-day intervals: a (5h) and b (20h) share Day1's interval, and c falls into the
            // interval two days later.
            var intervals = new DbIntervals(TimeSpan.FromDays(1));
            intervals.AddFile(new DbFile("a", Day1.AddHours(5), null, null, null));
            intervals.AddFile(new DbFile("b", Day1.AddHours(20), null, null, null));
            var c = new DbFile("c", Day1.AddDays(2).AddHours(1), null, null, null);
            intervals.AddFile(c);

            // 23h is floored to the start of its interval, Day1.
            Assert.Equal(Day1, intervals.GetIntervalStartTime(Day1.AddHours(23)));
            Assert.Equal(2, intervals.GetInterval(Day1.AddHours(1)).Count);
            Assert.Equal(new[] { Day1, Day1.AddDays(2) }, intervals.GetIntervals().Select(x => x.StartTime));
            // A range ending exactly at Day1 plus 2 days leaves out the interval that starts
            // there.
            Assert.Equal(new[] { Day1 }, intervals.GetIntervals(Day1.AddHours(12), Day1.AddDays(2)).Select(x => x.StartTime));
            // A null end leaves the range open; the start at Day1 plus 25h leaves out Day1's
            // interval, which ends at plus 1 day.
            Assert.Equal(new[] { Day1.AddDays(2) }, intervals.GetIntervals(Day1.AddDays(1).AddHours(1), null).Select(x => x.StartTime));

            // Removing from a clone must leave the original's intervals untouched.
            intervals.Clone().Remove(c);
            Assert.Same(c, intervals.GetInterval(c.StartTime).Files.Single());
            intervals.Remove(c);
            // Removing the last file of an interval drops the interval itself.
            Assert.Null(intervals.GetInterval(c.StartTime));
            Assert.Null(intervals.GetFile("c"));
        }

        private IMasterDetailDatabase Open()
        {
            return new MasterDetailDatabase(Config(), _handler, _clock);
        }

        private TimeSeriesDatabaseConfig Config()
        {
            // A fresh config is built on each call, so one test can change its copy without
            // affecting later Opens. It defines one table with a double field temp (alias Temp)
            // and maps channel 7 to "sys7".
            return new TimeSeriesDatabaseConfig
            {
                ResourceId = 42,
                Path = _folder,
                Schema = new DbSchema { Tables = { new DbTable { Name = "Record", Fields = { new DbField { Id = "temp", Alias = "Temp", DataType = DbFieldDataType.Double } } } } },
                DataChannels = { new TimeSeriesDatabaseDataChannel { Id = 7, SystemId = "sys7" } }
            };
        }

        private static void Write(IMasterDetailDatabase db, string transactionId, string channel, DateTime time)
        {
            // Start and end are the same instant; any returned error is ignored, so failures show
            // up only through the handler.
            db.Write(new WriteRequest { TransactionId = transactionId, MasterRecord = new MasterRecord { DataChannel = channel, StartTime = time, EndTime = time } });
        }

        private QueryResponse Query(IMasterDetailDatabase db, QueryRequest request)
        {
            db.SendQueryRequest(request);
            // Waits up to ten seconds for the completed progress of this request id and returns
            // its response.
            return _handler.Wait(() => _handler.Progress.FirstOrDefault(x => x.IsCompleted && x.QueryResponse.RequestId == request.RequestId)).QueryResponse;
        }

        private class Clock : ICurrentTimeProvider
        {
            public DateTime Now;

            public DateTime GetCurrentTime() => Now;
        }

        private class Handler : IMasterDetailDatabaseEventHandler
        {
            public readonly List<string[]> Channels = new();
            public readonly List<TimeSeriesDbQueryProgress> Progress = new();
            public readonly List<DatabaseError> Errors = new();
            public readonly List<List<DatabaseError>> Statuses = new();
            /// <summary>
            /// Called only for non-completed progress, after it has been recorded.
            /// </summary>
            public Action<TimeSeriesDbQueryProgress> OnProgress;

            public void OnChannelListUpdated(ChannelListUpdatedEventArgs args) => Channels.Add(args.DataChannels);
            public void OnError(DatabaseError args) { lock (this) Errors.Add(args); }
            public void OnStatus(List<DatabaseError> errors) => Statuses.Add(errors);

            public void OnResponseReceived(ResponseReceivedEventArgs args)
            {
                lock (this)
                    Progress.Add(args.Progress);
                if (!args.Progress.IsCompleted)
                    OnProgress?.Invoke(args.Progress);
            }

            public T Wait<T>(Func<T> find)
            {
                T found = default;
                // find runs under the lock so it never reads a list while a callback is adding to
                // it. On timeout, the failure message lists the error messages received.
                Assert.True(SpinWait.SpinUntil(() => { lock (this) return (found = find()) != null; }, 10000), string.Join(";", Errors.Select(x => x.Message)));
                return found;
            }
        }
    }
}
