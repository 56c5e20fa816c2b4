/*
 * Tracks one database file on disk: its lifetime flags, reference and use counters, size figures
 * and a lazily opened database handle, with every field read or written under lock(this).
 * GetOrCreateDbAsync opens the handle once through the factory and caches the task.
 * TryAddReference and RemoveReference count current users, and CanAddReference refuses new ones
 * once a dispose is requested or running. DisposeDbAsync awaits the cached handle, disposes it,
 * reports through the two callbacks and resets the counters so the file can be opened again.
 * UpdateAvailability and UpdateMaxTime derive the writable, readable and storable flags from the
 * clock and the latest data time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Managed.Common.Logging;
using NLog;
using IxriVex.IndexDb;
using Path = System.IO.Path;

namespace IxriVex
{
  public class DbFile
  {
    /// <summary>
    /// Invoked by GetOrCreateDbAsync to open the database; a null factory or a null result gives a
    /// task whose result is null.
    /// </summary>
    private readonly Func<DbFile, Task<IMasterDetailDatabaseFile>> _dbFactory;
    /// <summary>
    /// Receives the file and the handle's IsModified flag right after the handle is disposed.
    /// </summary>
    private readonly Action<DbFile, bool> _onDatabaseDisposed;
    /// <summary>
    /// Called last in each dispose run, after the state has been reset.
    /// </summary>
    private readonly Action<DbFile> _onDbFileClosed;
    
    private string _databaseUid;
    private DbFileIndexRecord _dbFileIndex;
    private DbFileIndexRecord _dbFileStoredIndex;
    private DbSize _dbInfo;
    /// <summary>
    /// Non-null only while a dispose runs, so concurrent DisposeDbAsync calls share one task.
    /// </summary>
    private Task<bool> _disposeDbTask;
    private HashSet<string> _dataChannels = new();
    private long _fileSize;

    /// <summary>
    /// Cached open task; null means closed (IsOpen), and DisposeDbAsync clears it.
    /// </summary>
    private Task<IMasterDetailDatabaseFile> _getDatabaseTask;
    private bool _isCached;
    private bool _isDatabaseDisposeRequested;

    private bool _isDatabaseDisposing;

    private bool _isDisposed;

    private bool _isNew;
    private bool _isReadable;
    private bool _isStorable;
    /// <summary>
    /// Only SetInvalid changes this, and nothing here sets it back to true.
    /// </summary>
    private bool _isValid = true;
    private bool _isWritable;
    private TimeSpan? _loaded;
    private int _maxUseCount = 10000;
    private DateTime _maxTime;
    private string _message;
    private Dictionary<string, long> _recordCounts = new();
    /// <summary>
    /// Current holders, while _useCount counts successful acquisitions since the last dispose.
    /// </summary>
    private int _referenceCount = 0;
    /// <summary>
    /// Extra wait added to the hourly reload interval when there have been no updates.
    /// </summary>
    private TimeSpan _reloadDelay = TimeSpan.Zero;
    private long _size;
    private long _updateCount = 0;
    private int _useCount = 0;

    public DbFile(string path, DateTime startTime, Func<DbFile, Task<IMasterDetailDatabaseFile>> dbFactory, Action<DbFile, bool> onDatabaseDisposed, Action<DbFile> onDbFileClosed)
    {
      Path = path ?? throw new ArgumentNullException(nameof(path));
      // Max time starts at the start time, so readability and storability count from the start
      // until later data arrives.
      StartTime = startTime.AsUtc();
      _maxTime = StartTime;
      _dbFactory = dbFactory;
      _onDatabaseDisposed = onDatabaseDisposed;
      _onDbFileClosed = onDbFileClosed;
    }

    public string Path { get; }
    public DateTime StartTime { get; }

    public bool IsNew
    {
      get { lock (this) { return _isNew; } }
      set { lock (this) { _isNew = value; } }
    }

    public bool IsDisposed
    {
      get { lock (this) { return _isDisposed; } }
      set { lock (this) { _isDisposed = value; } }
    }

    /// <summary>
    /// Ignores the readable and writable flags, unlike CanRead and CanWrite.
    /// </summary>
    public bool IsAvailable { get { lock (this) { return _isStorable && _isValid && !_isDisposed; } } }

    public bool IsStorable
    {
      get { lock (this) { return _isStorable; } }
      set { lock (this) { _isStorable = value; } }
    }

    public string[] DataChannels
    {
      get { lock (this) { return _dataChannels.ToArray(); } }
      // A null value gives an empty set; the values are copied into a new set, so later changes to
      // the caller's array do not reach it.
      set { lock (this) { _dataChannels = value == null ? new HashSet<string>() : new HashSet<string>(value); } }
    }

    public Dictionary<string, long> RecordCounts
    {
      // Returns the live dictionary; the lock covers only reading or swapping the reference, not
      // its contents.
      get { lock (this) { return _recordCounts; } }
      set { lock (this) { _recordCounts = value; } }
    }

    public DbFileIndexRecord DbFileIndex
    {
      get { lock (this) { return _dbFileIndex; } }
      set { lock (this) { _dbFileIndex = value; } }
    }

    public DbFileIndexRecord DbFileStoredIndex
    {
      get { lock (this) { return _dbFileStoredIndex; } }
      set { lock (this) { _dbFileStoredIndex = value; } }
    }

    public string DatabaseUid
    {
      get { lock (this) { return _databaseUid; } }
      set { lock (this) { _databaseUid = value; } }
    }

    public string DatabaseFileId => System.IO.Path.GetFileName(this.Path);
    
    public TimeSpan? ReloadDelay
    {
      get { lock (this) { return _reloadDelay; } }
      // Null is stored as zero, so the getter never returns null.
      set { lock (this) { _reloadDelay = value ?? TimeSpan.Zero; } }
    }

    public TimeSpan? Loaded
    {
      get { lock (this) { return _loaded; } }
      set { lock (this) { _loaded = value; } }
    }

    public DbSize DbInfo
    {
      get { lock (this) { return _dbInfo; } }
    }

    public long FileSize
    {
      get { lock (this) { return _fileSize; } }
      set { lock (this) { _fileSize = value; } }
    }

    public long Size
    {
      get { lock (this) { return _size; } }
    }

    public int MaxReferenceCount
    {
      get { lock (this){return _maxUseCount; } }
      set { lock (this){_maxUseCount = value; } }
    }

    public DateTime MaxTime
    {
      get { lock (this) { return _maxTime; } }
      // Unlike UpdateMaxTime, this setter can also move the time backwards.
      set { lock (this) { _maxTime = value.AsUtc(); } }
    }

    public bool IsValid { get { lock (this) { return _isValid; } } }
    public string Message { get { lock (this) { return _message; } } }

    public bool IsCached
    {
      get { lock (this) { return _isCached; } }
      set { lock (this) { _isCached = value; } }
    }

    public bool IsOpen
    {
      get { lock (this) { return _getDatabaseTask != null; } }
    }

    public bool IsReadable
    {
      get { lock (this) { return _isReadable; } }
      set { lock (this) { _isReadable = value; } }
    }

    public bool IsWritable
    {
      get { lock (this) { return _isWritable; } }
      set { lock (this) { _isWritable = value; } }
    }
    
    public int ReferenceCount
    {
      get { lock (this) { return _referenceCount; } }
    }

    public int UseCount
    {
      get { lock (this) { return _useCount; } }
    }

    public bool IsDatabaseDisposing
    {
      get { lock (this) { return _isDatabaseDisposing; } }
    }

    public bool IsDatabaseDisposeRequested
    {
      get { lock (this) { return _isDatabaseDisposeRequested; } }
    }

    public bool IsUsed
    {
      get { lock (this) { return _referenceCount > 0; } }
    }

    public long UpdateCount
    {
      get { lock (this) { return _updateCount; } }
    }


    public Dictionary<string, long> Transactions { get; set; } = new Dictionary<string, long>();

    public void AddUpdates(long count)
    {
      lock (this)
      {
        _updateCount += count;
      }
    }


    public bool CanAddReference()
    {
      lock (this)
      {
        // Reads may continue after a dispose is requested, but no new references are handed out.
        return _isValid && _isStorable && !_isDatabaseDisposeRequested && !_isDatabaseDisposing && !_isDisposed;
      }
    }


    public bool CanRead()
    {
      lock (this)
      {
        return _isValid && _isStorable && _isReadable && !_isDatabaseDisposing && !_isDisposed;
      }
    }


    public bool CanWrite()
    {
      lock (this)
      {
        return _isValid && _isStorable && _isWritable && !_isDatabaseDisposing && !_isDisposed;
      }
    }


    public Task<bool> DisposeDbAsync()
    {
      lock (this)
      {
        // The request is cleared because it is now being carried out, or there is nothing open to
        // dispose.
        _isDatabaseDisposeRequested = false;

        if (_disposeDbTask != null)
        {
          return _disposeDbTask;
        }

        // Nothing open: the result is false and neither callback runs.
        if (_getDatabaseTask == null)
        {
          return Task.FromResult(false);
        }

        // Set before the background task starts, so CanRead, CanWrite, CanAddReference and
        // GetOrCreateDbAsync refuse at once.
        _isDatabaseDisposing = true;

        _disposeDbTask = Task.Run(async () =>
        {
          using (Logger.LogDuration(LogLevel.Debug, "_disposeDbTask"))
          {
            IMasterDetailDatabaseFile database;

            // A failed open counts as nothing to dispose; state is still reset and _onDbFileClosed
            // still runs.
            try
            {
              database = await _getDatabaseTask;
            }
            catch
            {
              database = null;
            }

            if (database != null)
            {
              database.Dispose();

              _onDatabaseDisposed?.Invoke(this, database.IsModified);
            }

            // Clearing _getDatabaseTask makes the next GetOrCreateDbAsync call the factory again;
            // the callbacks run outside this lock.
            lock (this)
            {
              _isDatabaseDisposing = false;
              _disposeDbTask = null;
              _useCount = 0;
              _updateCount = 0;
              _getDatabaseTask = null;
            }

            _onDbFileClosed?.Invoke(this);
            
            return true;
          }
        });

        return _disposeDbTask;
      }
    }


    public Task<IMasterDetailDatabaseFile> GetDbTask()
    {
      lock (this)
      {
        return _getDatabaseTask;
      }
    }
    
    
    public IMasterDetailDatabaseFile GetOrCreateDb()
    {
      // Blocks the calling thread; a failed open surfaces as an AggregateException.
      return GetOrCreateDbAsync().Result;
    }


    public Task<IMasterDetailDatabaseFile> GetOrCreateDbAsync()
    {
      lock (this)
      {
        if (_isDatabaseDisposing)
        {
          throw new InvalidOperationException("Database is in disposing state");
        }

        if (!_isValid)
        {
          throw new InvalidOperationException("Database is not valid");
        }

        // The first call invokes the factory and caches its task; later calls get the same task,
        // even a faulted one, until a dispose clears it.
        return _getDatabaseTask ?? (_getDatabaseTask = _dbFactory?.Invoke(this) ?? Task.FromResult<IMasterDetailDatabaseFile>(null));
      }
    }

    public TimeSpan? GetReloadTimeSpan()
    {
      lock (this)
      {
        if (_updateCount > 0)
        {
          // With Loaded at 10:00 and pending updates the result is 10:05; with no updates and a
          // 2-minute reload delay it is 11:02. A null Loaded gives null.
          return Loaded + TimeSpan.FromSeconds(300);
        }
        else
        {
          return Loaded + _reloadDelay + TimeSpan.FromSeconds(3600);
        }
      }
    }


    public void RemoveReference()
    {
      lock (this)
      {
        // Pairs with a successful TryAddReference; _useCount is not decremented.
        _referenceCount--;
      }
    }


    public void RequestDatabaseDispose()
    {
      lock (this)
      {
        // Only blocks new references; DisposeDbAsync does the actual release and clears this flag.
        _isDatabaseDisposeRequested = true;
      }
    }
    
    public void SetInvalid(string message)
    {
      lock (this)
      {
        _isValid = false;
        _message = message;
      }
    }

    public bool TryAddReference()
    {
      lock (this)
      {
        // The check and the increment share one lock, so a dispose request cannot come in between;
        // the nested lock in CanAddReference is re-entrant.
        if (!CanAddReference())
        {
          return false;
        }

        _referenceCount++;
        _useCount++;

        return true;
      }
    }


    public void UpdateAvailability(DateTime currentTime, TimeSeriesDbConfig config)
    {
      lock (this)
      {
        // Writability counts from the start time, readability and storability from the latest data
        // time; with StartTime 10:00 and a one-hour WritableInterval, 10:30 is writable but 11:00
        // is not, since the comparison is strict.
        _isWritable = currentTime - StartTime < config.WritableInterval;
        _isReadable = (currentTime - _maxTime) < config.ReadableInterval;
        _isStorable = (currentTime - _maxTime) < config.StorableInterval;
      }
    }


    public bool UpdateDataChannels(IEnumerable<string> dataChannels)
    {
      bool ret = false;

      lock (this)
      {
        foreach (var dataChannel in dataChannels)
        {
          // HashSet.Add returns false for channels already present, so the result is true only if
          // at least one channel is new.
          if (_dataChannels.Add(dataChannel))
          {
            ret = true;
          }
        }
      }
      
      return ret;
    }


    public bool UpdateMaxTime(DateTime time)
    {
      time = time.AsUtc();

      lock (this)
      {
        // Moves only forward; an equal or earlier time returns false.
        if (time > _maxTime)
        {
          _maxTime = time;
          return true;
        }
      }

      return false;
    }


    public void UpdateMemoryUsage(DbSize dbInfo)
    {
      if (dbInfo == null)
      {
        return;
      }
      
      lock (this)
      {
        _dbInfo = dbInfo;
        // File size counts the main file plus the WAL, while Size holds the memory figure.
        _fileSize = dbInfo.FileSize + dbInfo.WalSize;
        _size = dbInfo.MemorySize;
      }
    }


    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
  }
}
