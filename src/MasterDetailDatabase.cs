/*
 * The time-series database service. It keeps a folder of DuckDB files, one per time interval,
 * indexed in Index.db: a write goes to the file of its record's interval, a query runs in the
 * background over the readable files, and a file past the storable interval is deleted. Each public
 * method logs with the scope property ResourceId, so that its lines reach this database's log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using IxriVex.DuckDb;
using IxriVex.IndexDb;
using IxriVex.Serialization;

namespace IxriVex
{
  public class MasterDetailDatabase : IMasterDetailDatabase
  {
    /// <summary>
    /// May be null; every event is raised through ?., so a database without a handler still works.
    /// </summary>
    private readonly IMasterDetailDatabaseEventHandler _handler;
    private readonly ICurrentTimeProvider _timeProvider;
    private readonly IndexDatabase _indexDatabase;
    private readonly DbIntervals _dbIntervals;
    /// <summary>
    /// Token sources of running queries by RequestId, locked on the dictionary itself rather than
    /// _syncRoot, so cancelling never waits behind a write. A query sent under an id that is still
    /// running replaces that id's entry.
    /// </summary>
    private readonly Dictionary<int, CancellationTokenSource> _queries = new();
    /// <summary>
    /// Guards the intervals, the files, the index database and the reads of _config made while
    /// storing and loading.
    /// </summary>
    private readonly object _syncRoot = new();
    /// <summary>
    /// Replaced whole by UpdateConfiguration, so each method reads the configuration current when
    /// it runs.
    /// </summary>
    private TimeSeriesDatabaseConfig _config;

    public MasterDetailDatabase(TimeSeriesDatabaseConfig config, IMasterDetailDatabaseEventHandler handler, ICurrentTimeProvider timeProvider = null)
    {
      _config = config ?? throw new ArgumentNullException(nameof(config));
      _handler = handler;
      _timeProvider = timeProvider ?? new SystemTimeProvider();
      Logging.StartLog(config.ResourceId);

      using (ScopeContext.PushProperty("ResourceId", config.ResourceId))
      {
        Directory.CreateDirectory(config.Path);
        _indexDatabase = new IndexDatabase(Path.Combine(config.Path, "Index.db"));
        // The index must be initialized before LoadFiles reads its rows.
        _indexDatabase.Initialize();
        _dbIntervals = new DbIntervals(config.FileInterval);

        lock (_syncRoot)
        {
          // LoadFiles fills the intervals first. UpdateAvailability then deletes the files past
          // the storable interval, so the channel list and the status leave them out.
          LoadFiles();
          UpdateAvailability();
          _handler?.OnChannelListUpdated(new ChannelListUpdatedEventArgs { DataChannels = GetDataChannels() });
          ReportStatus();
        }

        Logger.Info($"Database opened in {config.Path}");
      }
    }


    /// <summary>
    /// An unknown or finished id is ignored. RunQuery checks the token only before each file, so a
    /// file query already under way still completes.
    /// </summary>
    public void CancelRequest(int requestId)
    {
      lock (_queries)
      {
        if (_queries.TryGetValue(requestId, out var cancellation))
        {
          cancellation.Cancel();
        }
      }
    }


    public string GetLog(string requestData, out bool isCompressed)
    {
      isCompressed = false;
      // A null request is read as an empty string. When deserializing yields null, a default
      // LogRequest is used.
      var request = Serializer.Deserialize<LogRequest>(requestData ?? "") ?? new LogRequest();

      return Serializer.Serialize(Logging.GetLog(_config.ResourceId, request), Formatting.None);
    }


    public void SendQueryRequest(QueryRequest request)
    {
      // The token source is registered before the task starts, so a CancelRequest sent right after
      // this call already finds it.
      var cancellation = new CancellationTokenSource();
      var resourceId = _config.ResourceId;

      lock (_queries)
      {
        _queries[request.RequestId] = cancellation;
      }

      // Returns at once; rows, errors and progress reach the caller only through the handler.
      Task.Run(() =>
      {
        using (ScopeContext.PushProperty("ResourceId", resourceId))
        {
          try
          {
            RunQuery(request, cancellation.Token);
          }
          catch (OperationCanceledException)
          {
            Logger.Info($"Query {request.RequestId} cancelled");
            // A cancelled query is reported through OnError with its RequestId, like a failed one.
            _handler?.OnError(new DatabaseError { RequestId = request.RequestId, Message = $"Query {request.RequestId} cancelled" });
          }
          catch (Exception ex)
          {
            Logger.Error(ex, $"Query {request.RequestId} failed");
            _handler?.OnError(new DatabaseError { RequestId = request.RequestId, Message = ex.Message });
          }
          finally
          {
            // Runs on success, failure and cancellation alike, so a finished id no longer cancels
            // anything.
            lock (_queries)
            {
              _queries.Remove(request.RequestId);
            }
          }
        }
      });
    }


    /// <summary>
    /// Cancels the running queries, then, under _syncRoot, closes each open file. Each index row is
    /// written after its file is closed, so its FileLength matches the length LoadFiles compares on
    /// the next open and the file is not read again.
    /// </summary>
    public void Terminate()
    {
      using (ScopeContext.PushProperty("ResourceId", _config.ResourceId))
      {
        lock (_queries)
        {
          foreach (var cancellation in _queries.Values)
          {
            cancellation.Cancel();
          }
        }

        lock (_syncRoot)
        {
          foreach (var dbFile in GetFiles().Where(x => x.IsOpen))
          {
            dbFile.DisposeDbAsync().Wait();
            StoreIndexRecord(dbFile);
          }

          _indexDatabase.Vacuum(false);
          _indexDatabase.Dispose();
        }

        Logger.Info("Database terminated");
      }

      // Runs outside the scope and after the last log line of this database.
      Logging.RemoveLog(_config.ResourceId);
    }


    public void UpdateConfiguration(TimeSeriesDatabaseConfig configuration)
    {
      using (ScopeContext.PushProperty("ResourceId", _config.ResourceId))
      {
        lock (_syncRoot)
        {
          try
          {
            // The new configuration is set before UpdateAvailability, so its intervals decide
            // which files are deleted now.
            _config = configuration;
            UpdateAvailability();

            // Only open files get the new schema here; OpenDbAsync applies _config.Schema to any
            // file opened later. A null schema leaves every file unchanged.
            foreach (var dbFile in GetFiles().Where(x => x.IsOpen && configuration.Schema != null))
            {
              Use(dbFile, db => db.SetSchema(configuration.Schema));
            }

            Logger.Info("Configuration updated");
          }
          catch (Exception ex)
          {
            Logger.Error(ex, "Configuration update failed");
            _handler?.OnError(new DatabaseError { Message = ex.Message });
          }

          // Runs after a failed update too, so the handler always gets the status.
          ReportStatus();
        }
      }
    }


    /// <summary>
    /// Reports a failure through OnError. Write(int, json) returns its failure to the caller
    /// instead.
    /// </summary>
    public void Write(WriteRequest request)
    {
      using (ScopeContext.PushProperty("ResourceId", _config.ResourceId))
      {
        try
        {
          Store(request);
        }
        catch (Exception ex)
        {
          Logger.Error(ex, "Write failed");
          _handler?.OnError(new DatabaseError { Message = ex.Message });
        }
      }
    }


    public DatabaseError Write(int dataChannelId, string json)
    {
      using (ScopeContext.PushProperty("ResourceId", _config.ResourceId))
      {
        try
        {
          // A missing DataChannels list and an unknown id both end in the ArgumentException, which
          // is returned as the error.
          var channel = _config.DataChannels?.FirstOrDefault(x => x.Id == dataChannelId) ?? throw new ArgumentException($"Unknown data channel id {dataChannelId}");
          var request = Serializer.Deserialize<WriteRequest>(json);

          // Also rejects JSON that deserializes to null.
          if (request?.MasterRecord == null && request?.DetailRecords == null)
          {
            throw new ArgumentException("The JSON is no WriteRequest");
          }

          if (request.MasterRecord != null)
          {
            // The configured channel's SystemId is used only when the JSON names no channel.
            request.MasterRecord.DataChannel ??= channel.SystemId;
          }

          Store(request);
          // Null tells the caller the write succeeded.
          return null;
        }
        catch (Exception ex)
        {
          Logger.Error(ex, "Write failed");
          return new DatabaseError { Message = ex.Message };
        }
      }
    }


    private string[] GetDataChannels()
    {
      return GetFiles().SelectMany(x => x.DataChannels).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToArray();
    }


    private DbFile[] GetFiles()
    {
      return _dbIntervals.GetIntervals().SelectMany(x => x.Files).ToArray();
    }


    private static Dictionary<string, long> GetRecordCounts(IMasterDetailDatabaseFile db)
    {
      // The counts of the two tables "Record" and "RecordDetail", keyed by those names.
      return new Dictionary<string, long> { { "Record", db.GetRecordCount("Record") }, { "RecordDetail", db.GetRecordCount("RecordDetail") } };
    }


    /// <summary>
    /// The file that holds the request's transaction, else a writable file of the interval of the
    /// record's time, created when there is none.
    /// </summary>
    private DbFile GetWriteFile(WriteRequest request)
    {
      // A request whose transaction is already known goes to that file whatever its times, so
      // later detail-only requests follow their master. A detail-only request with an unknown
      // transaction is rejected below.
      var dbFile = GetFiles().FirstOrDefault(x => x.Transactions.ContainsKey(request.TransactionId));

      if (dbFile != null)
      {
        return dbFile;
      }

      if (request.MasterRecord == null)
      {
        throw new InvalidOperationException($"Transaction {request.TransactionId} not started");
      }

      // The master's StartTime wins, then its EndTime, then the earliest detail Time; Unspecified
      // and Local values become UTC.
      var time = (request.MasterRecord.StartTime ?? request.MasterRecord.EndTime ?? request.DetailRecords?.Min(x => (DateTime?)x.Time) ?? throw new ArgumentException("The request holds no time")).AsUtc();
      var startTime = _dbIntervals.GetIntervalStartTime(time);

      // The age is measured from the interval's start, not from the record. With a one-hour
      // writable interval, an interval starting at 10:00 and a current time of 11:05, even a
      // record of 10:59 is refused.
      if (_timeProvider.GetCurrentTime() - startTime >= _config.WritableInterval)
      {
        throw new InvalidOperationException($"The record of {time:o} is older than the writable interval");
      }

      // Takes the first file of the interval that can still be written.
      dbFile = _dbIntervals.GetInterval(time)?.Files.FirstOrDefault(x => x.CanWrite());

      if (dbFile == null)
      {
        // The name is the interval start as yyyyMMdd'T'HHmmss. When that file exists on disk or is
        // already indexed, _1, _2 and so on are tried until a name is free.
        var name = startTime.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
        var path = Path.Combine(_config.Path, name + ".duckdb");

        for (int i = 1; File.Exists(path) || _dbIntervals.GetFile(path) != null; i++)
        {
          path = Path.Combine(_config.Path, $"{name}_{i}.duckdb");
        }

        // Not opened yet: Use opens it on first access through OpenDbAsync, and IsNew makes that
        // open write the start time into the file.
        dbFile = new DbFile(path, startTime, OpenDbAsync, null, null) { IsNew = true };
        dbFile.UpdateAvailability(_timeProvider.GetCurrentTime(), _config);
        _dbIntervals.AddFile(dbFile);
        Logger.Info($"File {dbFile.DatabaseFileId} created");
      }

      return dbFile;
    }


    private void LoadFiles()
    {
      // Keyed case-insensitively by filename. Rows left after the scan belong to files gone from
      // disk and are deleted from the index.
      var records = _indexDatabase.GetDbFileRecords().ToDictionary(x => x.Filename, StringComparer.OrdinalIgnoreCase);

      foreach (var path in Directory.GetFiles(_config.Path, "*.duckdb"))
      {
        records.Remove(Path.GetFileName(path), out var record);

        // An unindexed file, or one whose row lacks a start, has its start time read from the file
        // itself.
        var dbFile = new DbFile(path, record?.StartTime != null ? new DateTime(record.StartTime.Value, DateTimeKind.Utc) : ReadStartTime(path), OpenDbAsync, null, null);
        _dbIntervals.AddFile(dbFile);

        // The index row is trusted only when it is Ready and the file still has the recorded
        // length. A file written after its row was stored, or one marked Fatal, is read again.
        if (record?.DbFileStatus == DbFileStatus.Ready && record.FileLength == new FileInfo(path).Length)
        {
          // A row without MaxTime falls back to the file's start time.
          dbFile.MaxTime = new DateTime(record.MaxTime ?? dbFile.StartTime.Ticks, DateTimeKind.Utc);
          dbFile.DataChannels = record.DbFileData?.DataChannels;
          dbFile.RecordCounts = record.DbFileData?.RecordCounts ?? new Dictionary<string, long>();
          dbFile.DatabaseUid = record.DatabaseUid;
        }
        else
        {
          ReadFile(dbFile);
        }
      }

      if (records.Count > 0)
      {
        _indexDatabase.Delete(records.Keys.ToList());
      }
    }


    /// <summary>
    /// Opens the file synchronously and returns a completed task. The schema is applied on every
    /// open, so configuration changes reach files that were closed. A failure disposes the
    /// half-opened database and rethrows.
    /// </summary>
    private Task<IMasterDetailDatabaseFile> OpenDbAsync(DbFile dbFile)
    {
      var db = new DuckDbMasterDetailDatabase(dbFile.Path);

      try
      {
        db.Initialize();

        if (_config.Schema != null)
        {
          db.SetSchema(_config.Schema);
        }

        if (dbFile.IsNew)
        {
          db.SetStartTime(dbFile.StartTime);
          // Cleared after the start time is written, so later opens of this file do not write it
          // again.
          dbFile.IsNew = false;
        }
      }
      catch
      {
        db.Dispose();
        throw;
      }

      Logger.Info($"File {dbFile.DatabaseFileId} opened");
      return Task.FromResult<IMasterDetailDatabaseFile>(db);
    }


    /// <summary>
    /// Reads a file's facts from the file itself, closes it and writes its index row. A file that
    /// cannot be opened is invalid, and its row Fatal.
    /// </summary>
    private void ReadFile(DbFile dbFile)
    {
      // The constructor's UpdateAvailability, run after LoadFiles, decides the file's real state.
      dbFile.IsStorable = true;

      try
      {
        Use(dbFile, db =>
        {
          dbFile.MaxTime = db.GetMaxTime() ?? dbFile.StartTime;
          // GetDataChannels is called on the DuckDB class, so this cast assumes the file opened as
          // DuckDbMasterDetailDatabase.
          dbFile.DataChannels = ((DuckDbMasterDetailDatabase)db).GetDataChannels();
          dbFile.RecordCounts = GetRecordCounts(db);
          dbFile.DatabaseUid = db.GetDatabaseUid();
        });
        // Closing after the read keeps loading from leaving every file open. It also lets the
        // index row record the final file length.
        dbFile.DisposeDbAsync().Wait();
        StoreIndexRecord(dbFile);
      }
      catch (Exception ex)
      {
        Logger.Error(ex, $"File {dbFile.DatabaseFileId} cannot be opened");
        dbFile.SetInvalid(ex.Message);
        // The Fatal row keeps the length and start time, and, not being Ready, makes the next load
        // try the file again.
        _indexDatabase.InsertOrUpdate(new DbFileIndexRecord { Filename = dbFile.DatabaseFileId, FileLength = new FileInfo(dbFile.Path).Length, StartTime = dbFile.StartTime.Ticks, DbFileStatus = DbFileStatus.Fatal, HResult = ex.HResult });
      }
    }


    private static DateTime ReadStartTime(string path)
    {
      try
      {
        // Opened read-only, only to read the start time. A file without one, or one that cannot be
        // opened, falls back to its last write time in UTC.
        using var db = new DuckDbMasterDetailDatabase(path, true);
        db.Initialize();
        return db.GetStartTime() ?? File.GetLastWriteTimeUtc(path);
      }
      catch (Exception ex)
      {
        Logger.Warn(ex, $"No start time in {path}");
        return File.GetLastWriteTimeUtc(path);
      }
    }


    private void ReportStatus()
    {
      // Lists every invalid file with its message; an empty list means no file is invalid.
      _handler?.OnStatus(GetFiles().Where(x => !x.IsValid).Select(x => new DatabaseError { Message = $"File {x.DatabaseFileId}: {x.Message}" }).ToList());
    }


    /// <summary>
    /// Reads the readable files interval by interval in the request's order, at most MaxRecords
    /// rows in all, and reports the progress after each interval.
    /// </summary>
    private void RunQuery(QueryRequest request, CancellationToken cancellationToken)
    {
      var stopwatch = Stopwatch.StartNew();
      // The field lookup is built from the configuration current when the query starts.
      var lookup = new DbSchemaLookup(TimeSeriesDbSchema.Create(_config.Schema).EffectiveSchema);
      var rows = new List<object[]>();
      string[] fields = null;
      int processed = 0;
      DbInterval[] intervals;

      lock (_syncRoot)
      {
        // Only the choice of intervals happens under the lock. Files are then read without it,
        // each kept alive by Use's reference.
        intervals = _dbIntervals.GetIntervals(request.StartTime, request.EndTime);
      }

      if (request.TimeSortOrder == SortOrder.Desc)
      {
        Array.Reverse(intervals);
      }

      // The limit is checked between intervals. With MaxRecords 100 and three intervals, if the
      // first yields 100 rows the loop stops and the status reports 1 of 3 processed.
      foreach (var interval in intervals.TakeWhile(x => rows.Count < request.MaxRecords))
      {
        // Every readable file of an interval is asked, even after the limit is met, and Take then
        // drops the surplus. Files that cannot be read are skipped without an error.
        foreach (var dbFile in interval.Files.Where(x => x.CanRead()))
        {
          cancellationToken.ThrowIfCancellationRequested();
          Use(dbFile, db =>
          {
            // Asks only for the rows still missing. With a limit of 100 and 60 rows held, each
            // file is asked for 40.
            var response = db.Query(new TimeSeriesDbQueryRequest { QueryRequest = request, SchemaLookup = lookup, MaxRecords = request.MaxRecords - rows.Count });
            // A file answers ascending when it had no more rows than asked.
            var fileRows = response.Query.SortOrder == request.TimeSortOrder ? response.Rows : Enumerable.Reverse(response.Rows);
            rows.AddRange(fileRows.Take(request.MaxRecords - rows.Count));
            // Keeps the field list of the last file that answered; with none, the response gets an
            // empty array.
            fields = response.Query.Fields;
          });
        }

        processed++;
        // The fraction of intervals done, for example 0.5 after the second of four. With no
        // intervals the loop never divides.
        _handler?.OnResponseReceived(new ResponseReceivedEventArgs { Progress = new TimeSeriesDbQueryProgress { Progress = (double)processed / intervals.Length } });
      }

      // Sent with Progress 1.0 even when the limit stopped the loop early.
      _handler?.OnResponseReceived(new ResponseReceivedEventArgs
      {
        Progress = new TimeSeriesDbQueryProgress
        {
          IsCompleted = true,
          Progress = 1.0,
          QueryResponse = new QueryResponse { RequestId = request.RequestId, Fields = fields ?? new string[0], Rows = rows, Status = new QueryStatus(intervals.Length, processed, rows.Count, stopwatch.Elapsed) }
        }
      });
      Logger.Info($"Query {request.RequestId} done: {rows.Count} rows from {processed} of {intervals.Length} intervals");
    }


    private void Store(WriteRequest request)
    {
      // The whole write holds _syncRoot, so file choice, writing and index update cannot
      // interleave with another write or a configuration change.
      lock (_syncRoot)
      {
        // Expired files are deleted and every file's writability refreshed before a file is
        // chosen.
        UpdateAvailability();

        var dbFile = GetWriteFile(request);
        var channel = request.MasterRecord?.DataChannel;

        Use(dbFile, db =>
        {
          var transactions = dbFile.Transactions;
          // The write may change the file's transaction map, which is stored back so GetWriteFile
          // finds later requests of the transaction.
          db.Write(new[] { request }, ref transactions);
          dbFile.Transactions = transactions;

          // Max over the nullable times ignores nulls and is null only when the request has no
          // time at all.
          var times = new[] { request.MasterRecord?.StartTime, request.MasterRecord?.EndTime }.Concat(request.DetailRecords?.Select(x => (DateTime?)x.Time) ?? Enumerable.Empty<DateTime?>());
          if (times.Max() is DateTime maxTime)
          {
            dbFile.UpdateMaxTime(maxTime);
          }

          dbFile.RecordCounts = GetRecordCounts(db);
          // The file's uid is read from the database once and kept afterwards.
          dbFile.DatabaseUid ??= db.GetDatabaseUid();
          dbFile.UpdateMemoryUsage(db.QueryDbSize());
        });

        // A channel is new to the database when this file adds it and no other file holds it.
        var isNewChannel = channel != null && dbFile.UpdateDataChannels(new[] { channel }) && GetFiles().Count(x => x.DataChannels.Contains(channel)) == 1;

        // The index row is rewritten after every write, so its length and counts follow the file.
        StoreIndexRecord(dbFile);

        if (isNewChannel)
        {
          _handler?.OnChannelListUpdated(new ChannelListUpdatedEventArgs { DataChannels = GetDataChannels() });
        }
      }
    }


    private void StoreIndexRecord(DbFile dbFile)
    {
      // Always marks the row Ready and reads the file's current length from disk.
      _indexDatabase.InsertOrUpdate(new DbFileIndexRecord
      {
        Filename = dbFile.DatabaseFileId,
        FileLength = new FileInfo(dbFile.Path).Length,
        DatabaseUid = dbFile.DatabaseUid,
        StartTime = dbFile.StartTime.Ticks,
        MaxTime = dbFile.MaxTime.Ticks,
        DbFileData = new DbFileIndexData { DataChannels = dbFile.DataChannels, RecordCounts = dbFile.RecordCounts },
        DbFileStatus = DbFileStatus.Ready
      });
    }


    /// <summary>
    /// Applies the availability to every file, and deletes the files that are no longer storable.
    /// </summary>
    private void UpdateAvailability()
    {
      // One current time is used for every file in this pass.
      var now = _timeProvider.GetCurrentTime();

      foreach (var dbFile in GetFiles())
      {
        dbFile.UpdateAvailability(now, _config);

        if (!dbFile.IsStorable)
        {
          // The database is closed before its files are deleted. The interval and index entries
          // are removed too, so the file is never used again. File.Delete does not throw for a
          // missing WAL file.
          dbFile.DisposeDbAsync().Wait();
          dbFile.IsDisposed = true;
          File.Delete(dbFile.Path);
          File.Delete(dbFile.Path + ".wal");
          _dbIntervals.Remove(dbFile);
          _indexDatabase.Delete(dbFile.DatabaseFileId);
          Logger.Info($"File {dbFile.DatabaseFileId} deleted");
        }
      }
    }


    /// <summary>
    /// Runs the action on the file's database, holding a reference to the file meanwhile.
    /// </summary>
    private static void Use(DbFile dbFile, Action<IMasterDetailDatabaseFile> action)
    {
      // The file refused a reference, so the action is not run.
      if (!dbFile.TryAddReference())
      {
        throw new InvalidOperationException($"File {dbFile.DatabaseFileId} is not available");
      }

      try
      {
        // The first use of a closed file opens it here and blocks until it is open. The file stays
        // open afterwards, until Terminate, ReadFile or UpdateAvailability closes it.
        action(dbFile.GetOrCreateDbAsync().GetAwaiter().GetResult());
      }
      finally
      {
        // Released even when the action throws.
        dbFile.RemoveReference();
      }
    }


    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
  }
}
