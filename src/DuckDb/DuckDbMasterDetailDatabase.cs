/*
 * Keeps master records and their time-stamped detail records in a DuckDB file whose schema is
 * stored as JSON inside the file and can gain or lose columns at run time. Each public call checks
 * disposal and, except ContainsTables, that Initialize has run; it then takes the shared
 * reader/writer lock and opens a fresh connection from the wrapped database. Write works in stages
 * inside one transaction: rows are appended to temp tables, raw reference values are turned into
 * lookup-table Ids, then merged master rows replace their stored versions and detail rows are
 * appended. Open transactions, meaning master records without an end time, are tracked in a
 * caller-owned dictionary that maps a transaction id to a master Id. Id counters are read from the
 * tables on the first Write and then kept in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using NLog;
using IxriVex.DatabaseEngine.Infrastructure;
using IxriVex.Serialization;

using Directory = Managed.Common.Directory;
using File = Managed.Common.File;
using Path = Managed.Common.Path;
using System.Diagnostics;
using Managed.Common.Logging;

namespace IxriVex.DuckDb
{
   public class DuckDbMasterDetailDatabase : IMasterDetailDatabaseFile
   {
      #region Fields

      /// <summary>
      /// Initialize compares the DbDetails row of the file against these two values and refuses the
      /// file if either differs; CreateTables writes them into new files.
      /// </summary>
      private const string DbId = DbDetails.TimeSeriesDatabaseGuid;
      private const int Version = DbDetails.TimeSeriesRequiredVersion;

      /// <summary>
      /// One logger for all instances; most calls log at Trace level only.
      /// </summary>
      private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

      /// <summary>
      /// Owned by this object and disposed in Dispose; every operation opens its own connection
      /// from it.
      /// </summary>
      private readonly DuckDbDatabase _database;
      /// <summary>
      /// Null until Initialize loads it via ReadSchema; UpdateSchema replaces it. Write, Query,
      /// MapParameters and GetDataChannels all read it to map fields to columns and tables.
      /// </summary>
      private TimeSeriesDbSchemaHelper _dataSchema;
      private bool _disposed;
      private bool _initialized;
      /// <summary>
      /// Set after each committed change and never cleared here; volatile because IsModified reads
      /// it without taking the lock.
      /// </summary>
      private volatile bool _modified;
      /// <summary>
      /// Read-only calls share the lock; Write, SetSchema, SetStartTime, CheckPoint and Initialize
      /// take it exclusively, so no query sees a write half done.
      /// </summary>
      private readonly ReaderWriterLockSlim _readerWriterLock = new ReaderWriterLockSlim();
      /// <summary>
      /// Created on the first Write from the current maximum Ids and kept for the life of the
      /// object, so later writes keep numbering in memory without querying the tables again.
      /// </summary>
      private WriteParams _writeParams;
      /// <summary>
      /// When true, Write runs CHECKPOINT after each commit; volatile so a change from another
      /// thread is seen without the lock.
      /// </summary>
      private volatile bool _autoCheckPoint = true;

      #endregion Fields

      #region Constructors

      /// <summary>
      /// Only opens the database wrapper; tables are created or checked later by Initialize, which
      /// must be called before most other methods.
      /// </summary>
      public DuckDbMasterDetailDatabase(string path, bool readOnly = false)
      {
         Logger.Trace(() => path ?? "");
         Path = path;
         _database = new DuckDbDatabase(path, readOnly);
      }

      #endregion Constructors

      #region Properties
      public bool AutoCheckPoint { get => _autoCheckPoint; set { _autoCheckPoint = value; } }

      #endregion Properties

      #region Methods

      /// <summary>
      /// Safe to call more than once because of the _disposed flag; the finalizer also calls it.
      /// After it runs, every public method throws ObjectDisposedException.
      /// </summary>
      public void Dispose()
      {
         using var dur = Logger.LogDuration(LogLevel.Debug, "Dispose");
         Logger.Trace("");
         if (_disposed)
         {
            return;
         }
         _disposed = true;
         GC.SuppressFinalize(this);
         _readerWriterLock.Dispose();
         _database?.Dispose();
         Logger.Trace("Disposed " + (Path == null ? string.Empty : System.IO.Path.GetFileName(Path)));
      }

      /// <summary>
      /// Runs caller-supplied SQL with positional parameters under the read lock; ToList reads all
      /// rows into memory before the connection is disposed.
      /// </summary>
      public List<object[]> Query(string sql, object[] parameters, CancellationToken cancellationToken)
      {
         CheckDisposed();
         CheckInitialized();
         using (AcquireLock(LockMode.Read))
         using (var connection = GetDbConnection())
         {
            return connection.QueryList(sql, parameters).ToList();
         }
      }

      public string Path { get; }

      /// <summary>
      /// Two fast paths skip the database: the same schema instance does nothing, and a
      /// structurally equal one only replaces the stored reference so the next call hits the first
      /// check. Any other schema alters the tables under the write lock.
      /// </summary>
      public void SetSchema(DbSchema schema)
      {
         CheckDisposed();
         CheckInitialized();
         var sh = _dataSchema;

         if (sh.SourceSchema == schema)
            return;
         if (DbSchema.AreEqual(sh.SourceSchema, schema))
         {
            sh.SourceSchema = schema;
            return;
         }
         using (AcquireLock(LockMode.Write))
         using (var connection = GetDbConnection())
         {
            UpdateSchema(connection, schema);
         }
      }

      /// <summary>
      /// transactions is passed by ref and is replaced only after a successful commit; on any
      /// exception the caller keeps its old dictionary because all changes go to a copy.
      /// </summary>
      public void Write(IEnumerable<WriteRequest> data, ref Dictionary<string, long> transactions)
      {
         CheckDisposed();
         CheckInitialized();
         using (AcquireLock(LockMode.Write))
         {
            var localTransactions = transactions.ToDictionary(x => x.Key, x => x.Value);
            using (var connection = GetDbConnection())
            using (Logger.LogDuration(LogLevel.Debug, "Write"))
            {
               var schema = _dataSchema;
               // CREATE OR REPLACE gives each Write empty temp tables, so rows from a previous
               // call never leak into this one.
               CreateTempTables(connection, schema);

               using var transaction = connection.BeginTransaction();
               // Counters start at the largest stored Id, or 0 for an empty table; if Record holds
               // Ids up to 41, the first new master gets 42.
               if (_writeParams == null)
               {
                  _writeParams = new WriteParams
                  {
                     MasterId = connection.ExecuteScalar<long?>("SELECT MAX(Id) FROM Record") ?? 0,
                     DetailId = connection.ExecuteScalar<long?>("SELECT MAX(Id) FROM RecordDetail") ?? 0,
                     TempMasterRecId = 0
                  };
               }

               // Both appenders are disposed at the end of this block, before the SQL steps below
               // read the temp tables.
               using (Logger.LogDuration(LogLevel.Debug, "WriteToTemp"))
               using (var mAppender = connection.CreateAppender("TempRecord", "temp"))
               using (var dAppender = connection.CreateAppender("TempRecordDetail", "temp"))
               using (Logger.LogDuration(LogLevel.Debug, "WriteToTemp - Cycle"))
               {
                  foreach (var wr in data)
                  {
                     try
                     {
                        // Each request appends its master and detail rows and may add or remove
                        // entries in localTransactions.
                        WriteToTemp(wr.TransactionId, wr.MasterRecord, wr.DetailRecords, _writeParams, mAppender, dAppender, localTransactions);
                     }
                     catch (Exception ex)
                     {
                        // The exception is logged and rethrown, so Commit is never reached and the
                        // caller's transactions are not replaced.
                        Logger.Warn(ex);
                        throw;
                     }
                  }
               }
               using (Logger.LogDuration(LogLevel.Debug, "FillTempReferenceFields"))
               {
                  // Must run before UpdateFromTemp, which copies the Id columns that this step
                  // fills from the lookup tables.
                  FillTempReferenceFields(connection, schema);
               }
               using (Logger.LogDuration(LogLevel.Debug, "UpdateFromTemp"))
               {
                  UpdateFromTemp(connection, schema);
               }
               transaction.Commit();

               // Only now does the caller see the new set of open transactions.
               transactions = localTransactions;
               _modified = true;

               if (_autoCheckPoint)
               {
                  CheckPoint(connection);
               }
            }
         }
      }

      /// <summary>
      /// For a descending request the ascending query runs first; only when it returns more than
      /// MaxRecords rows is the descending query run and used instead. For example, with MaxRecords
      /// 100 an ascending result of 150 rows is dropped and replaced by the descending result,
      /// while 80 rows are returned as they are. The response carries whichever Query produced the
      /// rows.
      /// </summary>
      public TimeSeriesDbQueryResponse Query(TimeSeriesDbQueryRequest request)
      {
         CheckDisposed();
         CheckInitialized();
         using (AcquireLock(LockMode.Read))
         using (var connection = GetDbConnection())
         using (Logger.TraceDuration())
         {
            var queryBuilder = new DbQueryBuilder(_dataSchema);
            List<object[]> rows;
            Query query;

            if (request.QueryRequest.TimeSortOrder == SortOrder.Desc)
            {
               var ascQuery = queryBuilder.GetQuery(request, request.SchemaLookup);
               Logger.Trace(() => ascQuery.Sql ?? "");
               Logger.Trace(string.Join(",", ascQuery.Parameters) ?? "");

               using (Logger.TraceDuration("ASC "))
               {
                  rows = connection.QueryList(ascQuery.Sql, ascQuery.Parameters).ToList();

               }

               if (rows.Count > request.MaxRecords)
               {
                  var descQuery = queryBuilder.GetQuery(request, request.SchemaLookup, SortOrder.Desc);
                  Logger.Trace(() => descQuery.Sql ?? "");
                  Logger.Trace(string.Join(",", descQuery.Parameters) ?? "");
                  using (Logger.TraceDuration("DESC"))
                  {
                     rows = connection.QueryList(descQuery.Sql, descQuery.Parameters).ToList();
                  }
                  query = descQuery;
               }
               else
               {
                  query = ascQuery;
               }
            }
            else
            {
               var ascQuery = queryBuilder.GetQuery(request, request.SchemaLookup);
               Logger.Trace(() => ascQuery.Sql ?? "");
               Logger.Trace(() => string.Join(",", ascQuery.Parameters) ?? "");
               using (Logger.TraceDuration("ASC "))
               {
                  rows = connection.QueryList(ascQuery.Sql, ascQuery.Parameters).ToList();
               }

               query = ascQuery;
            }
            return new TimeSeriesDbQueryResponse {Rows = rows, Query = query};
         }
      }

      /// <summary>
      /// The value is stored as the tick count of its UTC form in DbValues under StartTime; a null
      /// startTime interpolates to an empty string, which GetStartTime later reads back as null.
      /// </summary>
      public void SetStartTime(DateTime? startTime)
      {
         CheckDisposed();
         CheckInitialized();
         using (AcquireLock(LockMode.Write))
         using (var connection = GetDbConnection())
         using (var transaction = connection.BeginTransaction())
         {
            SetDbValue(connection, new DbValue { ValueId = "StartTime", ValueText = $"{startTime?.AsUtc().Ticks}" });

            transaction.Commit();

            _modified = true;
         }
      }

      /// <summary>
      /// Earliest StartTime among master records; null when Record has no rows or every StartTime
      /// is NULL.
      /// </summary>
      public DateTime? GetMinTransactionStartTime()
      {
         CheckDisposed();
         CheckInitialized();
         DateTime? value;
         using (AcquireLock(LockMode.Read))
         using (var connection = GetDbConnection())
         {
            value = connection.ExecuteScalar<DateTime?>("SELECT MIN(StartTime) FROM Record");
            value = value?.AsUtc();
         }
         return value;
      }

      /// <summary>
      /// Also caches the result in DbSize, which stays null until this method has run once.
      /// </summary>
      public DbSize QueryDbSize()
      {
         using (Logger.TraceDuration())
         {
            CheckDisposed();
            CheckInitialized();
            using (AcquireLock(LockMode.Read))
            using (var connection = GetDbConnection())
            {
               var ds = connection.QueryDbSize();
               DbSize = ds;
               return ds;
            }
         }
      }
      public DbSize DbSize { get; private set; }

      public bool IsModified
      {
         get { return _modified; }
      }

      /// <summary>
      /// Latest of the master EndTime and detail Time columns; MAX skips NULLs, so the result is
      /// null only when neither column holds a value.
      /// </summary>
      public DateTime? GetMaxTime()
      {
         CheckDisposed();
         CheckInitialized();
         DateTime? value;
         using (AcquireLock(LockMode.Read))
         using (var connection = GetDbConnection())
         {
            var sql = "SELECT MAX(MaxTime) FROM (\nSELECT MAX(EndTime) MaxTime FROM Record\nUNION ALL\nSELECT MAX(Time) MaxTime FROM RecordDetail)";

            value = connection.ExecuteScalar<DateTime?>(sql);
            value = value?.AsUtc();
         }
         return value;
      }

      /// <summary>
      /// Reads back the ticks written by SetStartTime; a missing row, an empty string or text that
      /// is not a number gives null.
      /// </summary>
      public DateTime? GetStartTime()
      {
         CheckDisposed();
         CheckInitialized();
         DateTime? value;
         using (AcquireLock(LockMode.Read))
         using (var connection = GetDbConnection())
         {
            var val = GetDbValue(connection, "StartTime")?.ValueText;
            value = long.TryParse(val, out var l) ? new DateTime(l, DateTimeKind.Utc) : null;
            value = value?.AsUtc();
         }
         return value;
      }

      /// <summary>
      /// The value is a GUID written once by CreateTables in "N" format (32 hex digits, no dashes);
      /// null if the row is missing.
      /// </summary>
      public string GetDatabaseUid()
      {
         CheckDisposed();
         CheckInitialized();
         using (AcquireLock(LockMode.Read))
         using (var connection = GetDbConnection())
         {
            return GetDbValue(connection, "DatabaseUid")?.ValueText;
         }
      }

      /// <summary>
      /// Does nothing; the real setup happens in Initialize.
      /// </summary>
      public void Init()
      {
         //nothing to do
      }

      /// <summary>
      /// Returns number of records in a specified table.
      /// </summary>
      /// <param name="table">Name of the table</param>
      /// <returns>Number of records in the table</returns>
      public long GetRecordCount(string table)
      {
         CheckDisposed();
         CheckInitialized();
         // The name is put straight into the SQL text, so only letters, digits, '_' and '.' are
         // accepted; a null or empty name is not checked here.
         if (!string.IsNullOrEmpty(table) && !table.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '.'))
            throw new ArgumentException("Invalid table name.", nameof(table));
         using (AcquireLock(LockMode.Read))
         using (var connection = GetDbConnection())
         {
            return connection.ExecuteScalar<long>($"SELECT COUNT() FROM {table}");
         }
      }

      /// <summary>
      /// Takes the write lock, so the checkpoint never runs while a Write is in progress.
      /// </summary>
      public void CheckPoint()
      {
         CheckDisposed();
         CheckInitialized();
         using (AcquireLock(LockMode.Write))
         using (var connection = GetDbConnection())
         using (Logger.LogDuration(LogLevel.Debug, "CheckPoint"))
         {
            CheckPoint(connection);
         }
      }

      /// <summary>
      /// Checks whether the database file contains any tables.
      /// </summary>
      /// <returns>True if database has any tables. Otherwise false.</returns>
      public bool ContainsTables()
      {
         // Does not require Initialize, so it can be called on a fresh instance; any table listed
         // in information_schema counts.
         using (Logger.TraceDuration())
         {
            CheckDisposed();
            using (AcquireLock(LockMode.Read))
            using (var connection = GetDbConnection())
            {
               var tables = GetTables(connection);
               return tables.Any();
            }
         }
      }

      public Dictionary<string, long> GetCounts()
      {
         CheckDisposed();
         CheckInitialized();
         var result = new Dictionary<string, long>();
         using (AcquireLock(LockMode.Read))
         using (var connection = GetDbConnection())
         {
            // Only base tables in the main schema are listed, so the temp tables created by Write
            // are not counted.
            var tables =
connection.QueryResultSet("SELECT table_name FROM information_schema.tables WHERE table_schema=? AND table_type=?", "main", "BASE TABLE").Select(x => x.GetStringValue(0)).ToArray();
            foreach (var table in tables)
            {
               var count = connection.ExecuteScalar<long>($"SELECT COUNT(*) FROM {table}");
               result.Add(table, count);
            }
            return result;
         }
      }

      /// <summary>
      /// Reads the lookup table of the master data-channel reference field; the IS NOT NULL filter
      /// drops the placeholder row with Id 0, and results are sorted by value.
      /// </summary>
      public string[] GetDataChannels()
      {
         CheckDisposed();
         CheckInitialized();
         using (AcquireLock(LockMode.Read))
         using (var connection = GetDbConnection())
         {
            var channelRefTableName = TimeSeriesDbSchemaHelper.GetReferenceTableName("Record", _dataSchema.MasterDataChannelField.ColumnName);
            var sql = $"SELECT Value FROM {channelRefTableName} WHERE Value IS NOT NULL ORDER BY Value";
            return connection.QueryResultSet(sql).Select(x => x.GetStringValue(0)).ToArray();
         }
      }

      /// <summary>
      /// Returns the stored schema JSON as it is, without deserializing it.
      /// </summary>
      public string GetSchema()
      {
         CheckDisposed();
         CheckInitialized();
         using (AcquireLock(LockMode.Read))
         using (var connection = GetDbConnection())
         {
            return GetDbValue(connection, "DbSchema")?.ValueText;
         }
      }

      /// <summary>
      /// The flag is checked and set under the write lock, so concurrent callers run the setup only
      /// once; after a failed setup the flag stays false and a later call tries again.
      /// </summary>
      public void Initialize()
      {
         CheckDisposed();
         using (AcquireLock(LockMode.Write))
         {
            if (_initialized)
               return;
            using (var connection = GetDbConnection())
            {
               Initialize(connection);
            }
            _initialized = true;
         }
      }
      #endregion Methods

      #region Private members

      private IDisposable AcquireLock(LockMode mode)
      {
         return _readerWriterLock.AcquireLock(mode);
      }

      /// <summary>
      /// For a reference field GetFieldSql first appends the sequence, lookup-table and placeholder
      /// statements to sqls, so they run before the ALTER. The new reference column defaults to 0,
      /// which points existing rows at the NULL placeholder; a plain column is NULL for existing
      /// rows.
      /// </summary>
      private void AddColumn(string tableName, DbField field, DuckDbConnection connection)
      {
         var sqls = new List<string>();
         var isReference = field.IsReference;
         var fieldSql = GetFieldSql(tableName, field, sqls, false, false);
         if (isReference)
            sqls.Add($"ALTER TABLE {tableName} ADD COLUMN {fieldSql} DEFAULT 0");
         else
            sqls.Add($"ALTER TABLE {tableName} ADD COLUMN {fieldSql}");
         foreach (var sql in sqls)
         {
            connection.ExecuteNonQuery(sql);
         }
      }

      private void CheckDisposed()
      {
         if (_disposed)
            throw new ObjectDisposedException(nameof(DuckDbMasterDetailDatabase));
      }

      private void CheckInitialized()
      {
         if (!_initialized)
            throw new InvalidOperationException("Database is not initialized.");
      }

      /// <summary>
      /// Used by Write and by the public CheckPoint, both of which already hold the write lock.
      /// </summary>
      private void CheckPoint(DuckDbConnection connection)
      {
         connection.ExecuteNonQuery("CHECKPOINT;");
      }

      /// <summary>
      /// Builds every statement first and runs them in order inside one transaction: the two
      /// metadata tables, then for each schema table the sequence and lookup-table statements of
      /// its reference fields, which GetFieldSql adds ahead of the table's own CREATE TABLE.
      /// </summary>
      private void CreateTables(DuckDbConnection connection, TimeSeriesDbSchema schema)
      {
         using var transaction = connection.BeginTransaction();
         var createTables = new List<string>
         {
            "CREATE TABLE DbDetails (DbId TEXT, DbVersion INTEGER NOT NULL);",
            "CREATE TABLE DbValues (ValueId TEXT, ValueText TEXT);"
         };
         var tables = schema.EffectiveSchema.Tables;
         foreach (var table in tables)
         {
            var tableName = table.Name;
            var columns = new List<string>();
            foreach (var field in table.Fields)
            {
               var fieldSql = GetFieldSql(tableName, field, createTables, false, false);
               columns.Add(fieldSql);
            }
            var createTable = $"CREATE TABLE {tableName}({string.Join(", ", columns)});";
            createTables.Add(createTable);
         }

         foreach (var createTable in createTables)
         {
            connection.ExecuteNonQuery(createTable);
         }

         connection.ExecuteNonQuery("INSERT INTO DbDetails (DbId, DbVersion) VALUES (?, ?);", DbId, Version);
         // A new random uid per file, read back by GetDatabaseUid.
         connection.ExecuteNonQuery("INSERT INTO DbValues (ValueId, ValueText) VALUES (?, ?);", "DatabaseUid", Guid.NewGuid().ToString("N"));
         connection.ExecuteNonQuery("INSERT INTO DbValues (ValueId, ValueText) VALUES (?, ?);", "DbSchema", Serializer.Serialize(schema, Formatting.None));

         transaction.Commit();
         _modified = true;
      }

      /// <summary>
      /// TempRecord has two extra columns, a per-row temp id and an update flag, plus both the Id
      /// column and the raw value column of every reference field. FinalTempRecord has the stored
      /// Record layout with only the Id column for references. A null statements list means no
      /// sequences or lookup tables are created here.
      /// </summary>
      private void CreateTempTables(DuckDbConnection connection, TimeSeriesDbSchemaHelper schema)
      {
         using (Logger.TraceDuration(x => $"Elapsed {x.TotalMilliseconds}ms."))
         {
            var tempMasterColumns = new List<string> {
               $"{TimeSeriesDbSchemaHelper.TempRecId} BIGINT",
               $"{TimeSeriesDbSchemaHelper.TempRecUpdate} INTEGER"
            };
            tempMasterColumns.AddRange(schema.MasterTable.Fields.SelectMany(field => GetFieldSqls(schema.MasterTable.Name, field, null, false, false, true)));
            connection.ExecuteNonQuery($"CREATE OR REPLACE TEMP TABLE TempRecord({string.Join(", ", tempMasterColumns)})");

            var masterColumns = new List<string>();
            masterColumns.AddRange(schema.MasterTable.Fields.SelectMany(field => GetFieldSqls(schema.MasterTable.Name, field, null, false, false, false)));
            connection.ExecuteNonQuery($"CREATE OR REPLACE TEMP TABLE FinalTempRecord({string.Join(", ", masterColumns)})");

            if (schema.DetailTable != null)
            {
               var detailColumns = new List<string>();
               detailColumns.AddRange(schema.DetailTable.Fields.SelectMany(field => GetFieldSqls(schema.DetailTable.Name, field, null, false, false, true)));
               connection.ExecuteNonQuery($"CREATE OR REPLACE TEMP TABLE TempRecordDetail({string.Join(", ", detailColumns)})");

            }
         }
      }

      /// <summary>
      /// A reference field is removed with its Id column, its lookup table and then its sequence;
      /// the table is dropped before the sequence because the table's Id default calls nextval on
      /// it.
      /// </summary>
      private void DropColumn(string tableName, DbField field, DuckDbConnection connection)
      {
         var columnName = field.ColumnName;
         if (field.IsReference)
         {
            var refColunmName = TimeSeriesDbSchemaHelper.GetReferenceColumnName(columnName);
            var refTableName = TimeSeriesDbSchemaHelper.GetReferenceTableName(tableName, columnName);
            var seqName = TimeSeriesDbSchemaHelper.GetReferenceSequenceName(tableName, columnName) ?? "";
            connection.ExecuteNonQuery($"ALTER TABLE {tableName} DROP COLUMN {refColunmName}");
            connection.ExecuteNonQuery($"DROP TABLE {refTableName}");
            connection.ExecuteNonQuery($"DROP SEQUENCE {seqName}");
         }
         else
         {
            connection.ExecuteNonQuery($"ALTER TABLE {tableName} DROP COLUMN {columnName}");
         }

      }

      /// <summary>
      /// For each reference field of each table, new distinct non-null raw values are first added
      /// to the lookup table, taking Ids from its sequence, and then every temp row gets the
      /// matching Id. A NULL raw value finds no match and gets 0, the placeholder. Example: lookup
      /// holds "A" as 1 and temp rows hold "A", "B", "A"; "B" is inserted with the next sequence
      /// value, say 2, and the rows get 1, 2, 1.
      /// </summary>
      private void FillTempReferenceFields(DuckDbConnection connection, TimeSeriesDbSchemaHelper schema)
      {
         var tables = schema.EnumerateTables();
         foreach (var table in tables)
         {
            using (Logger.TraceDuration((x) => $"UPDATE Temp{table.Name}: {x.TotalMilliseconds}ms" ))
            {


            foreach (var field in table.Fields)
            {
               if (!field.IsReference)
                  continue;
               using (Logger.TraceDuration((x) => $"  UPDATE Temp{table.Name}{field.ColumnName}: {x.TotalMilliseconds}ms"))
               {

               var referenceTableName = TimeSeriesDbSchemaHelper.GetReferenceTableName(table.Name, field.ColumnName);
               connection.ExecuteNonQuery($"INSERT INTO {referenceTableName}(Value) SELECT DISTINCT {field.ColumnName} from Temp{table.Name} WHERE {field.ColumnName} IS NOT NULL AND NOT EXISTS (SELECT * FROM {referenceTableName} WHERE Value = {field.ColumnName}) ORDER BY {field.ColumnName}");
               connection.ExecuteNonQuery($"UPDATE Temp{table.Name} SET {field.ColumnName}_Id = COALESCE((SELECT Id FROM {referenceTableName} WHERE Value=Temp{table.Name}.{field.ColumnName}),0)");
               }
            }
            }
         }
      }

      /// <summary>
      /// Each call returns a new connection, which the caller disposes.
      /// </summary>
      private DuckDbConnection GetDbConnection()
      {
         return _database.CreateConnection();
      }

      /// <summary>
      /// SingleOrDefault throws if DbDetails holds more than one row; a NULL version reads as 0,
      /// which never matches a supported version.
      /// </summary>
      private DbDetails GetDbDetails(DuckDbConnection connection)
      {
         Logger.Trace("");
         var sqlText = "SELECT DbId, DbVersion FROM DbDetails;";
         return connection.QueryResultSet(sqlText).Select(x => new DbDetails { DbId = x.GetStringValue(0), DbVersion = x.GetIntValue(1) ?? 0 }).SingleOrDefault();
      }

      /// <summary>
      /// Relies on SELECT * returning ValueId then ValueText, the order used in CreateTables; with
      /// duplicate ids the first row wins.
      /// </summary>
      private DbValue GetDbValue(DuckDbConnection connection, string valueId)
      {
         Logger.Trace("");
         var sqlText = $"SELECT * FROM DbValues WHERE ValueId=?;";
         return connection.QueryResultSet(sqlText, valueId).Select(x => new DbValue { ValueId = x.GetStringValue(0), ValueText = x.GetStringValue(1) }).FirstOrDefault();
      }

      /// <summary>
      /// Returns only the first definition; for a reference field that is the integer Id column,
      /// because addReferenceSource is false.
      /// </summary>
      private static string GetFieldSql(string tableName, DbField field, List<string> statements, bool addPrimaryKey, bool addRestrictions)
      {

         return GetFieldSqls(tableName, field, statements, addPrimaryKey, addRestrictions, false).First();
      }

      /// <summary>
      /// A reference field yields its integer Id column and, only when addReferenceSource is true,
      /// also the raw value column after it. Into statements, when not null, it adds a sequence
      /// starting at 1, a lookup table whose Id defaults to the next sequence value, and a
      /// placeholder row (0, NULL), so a reference Id of 0 always resolves to NULL.
      /// </summary>
      private static string[] GetFieldSqls(string tableName, DbField field, List<string> statements, bool addPrimaryKey, bool addRestrictions, bool addReferenceSource)
      {
         var columnName = field.ColumnName;
         var isReference = field.IsReference;
         var fieldTypeText = field.DataType.ToDuckDbDataType();
         var results = new List<string>();
         string fieldSql;
         if (isReference)
         {
            var seqName = TimeSeriesDbSchemaHelper.GetReferenceSequenceName(tableName, columnName) ?? "";
            var refTableName = TimeSeriesDbSchemaHelper.GetReferenceTableName(tableName, columnName);
            var refColunmName = TimeSeriesDbSchemaHelper.GetReferenceColumnName(columnName);
            statements?.Add($"CREATE SEQUENCE {seqName} START 1");
            statements?.Add($"CREATE TABLE {refTableName} (Id INTEGER DEFAULT nextval('{seqName}'), Value {fieldTypeText})");
            statements?.Add($"INSERT INTO {refTableName}(Id, Value) VALUES (0, NULL)");
            results.Add($"{refColunmName} INTEGER");
            if (!addReferenceSource) 
               return results.ToArray();
         }
         fieldSql = $"{columnName} {fieldTypeText}";

         // The key, not-null and unique clauses are appended only when their flag and the matching
         // field property are both set.
         if (addPrimaryKey && field.IsKey)
            fieldSql += " PRIMARY KEY";
         if (addRestrictions && field.IsNotNull)
            fieldSql += " NOT NULL";
         if (addRestrictions && field.IsUnique)
            fieldSql += " UNIQUE";
         results.Add(fieldSql);
         return results.ToArray();
      }

      private IList<string> GetTables(DuckDbConnection connection)
      {
         Logger.Trace("");
         const string textSql = "SELECT table_name from information_schema.tables;";
         return connection.QueryResultSet(textSql).Select(x=>x.GetStringValue(0)).ToArray();
      }

      /// <summary>
      /// A file with no tables gets the default schema created first; then the stored id and
      /// version are checked, and only after that is the schema loaded into _dataSchema.
      /// </summary>
      private void Initialize(DuckDbConnection connection)
      {
         var tables = GetTables(connection);
         var tableExists = tables.Any();
         if (!tableExists)
         {
            var schema = TimeSeriesDbSchema.Create(DbSchema.GetDefaultSchema(), null);
            schema.AssignColumnProperties(null);
            CreateTables(connection, schema);
         }
         var details = GetDbDetails(connection);

         if (details.DbId != DbId)
            throw new InvalidOperationException("Wrong database id");

         if (details.DbVersion != Version)
            throw new InvalidOperationException("Unsupported database version");

         _dataSchema = ReadSchema(connection);
      }

      /// <summary>
      /// Field keys are turned into column names through the schema; unknown keys are logged and
      /// skipped. Null values are left out, so the temp column stays NULL, which UpdateFromTemp
      /// reads as "keep the stored value".
      /// </summary>
      private void MapParameters(Dictionary<string, object> values, Dictionary<string, object> parameters)
      {
         foreach (var kvp in values)
         {
            if (!_dataSchema.Fields.TryGetValue(kvp.Key, out var field))
            {
               Logger.Trace("Unknonw field: " + kvp.Key);
               continue;
            }
            if (kvp.Value == null)
               continue;
            parameters[field.ColumnName] = kvp.Value;
         }
      }
      /// <summary>
      /// The stored JSON is deserialized and its effective schema upgraded before it is wrapped in
      /// the helper.
      /// </summary>
      private TimeSeriesDbSchemaHelper ReadSchema(DuckDbConnection connection)
      {
         var schema = JsonConvert.DeserializeObject<TimeSeriesDbSchema>(GetDbValue(connection, "DbSchema")?.ValueText ?? "");
         schema?.EffectiveSchema?.Upgrade();
         return new TimeSeriesDbSchemaHelper(schema);
      }

      /// <summary>
      /// An upsert: the UPDATE uses numbered parameters, ?1 for the id and ?2 for the text, and an
      /// INSERT runs only when no existing row was updated.
      /// </summary>
      private void SetDbValue(DuckDbConnection connection, DbValue dbValue)
      {
         Logger.Trace("");

         {
            const string textSql = "UPDATE DbValues SET ValueText=?2 WHERE ValueId=?1;";
            var updateCount = connection.ExecuteNonQuery(textSql, new object[] { dbValue.ValueId, dbValue.ValueText });
            if (updateCount != 0) return;
         }

         {
            const string textSql = "INSERT INTO DbValues (ValueId, ValueText) VALUES(?,?);";
            connection.ExecuteNonQuery(textSql, dbValue.ValueId, dbValue.ValueText);
         }
      }

      /// <summary>
      /// Merges master rows into Record and appends detail rows. New masters (update flag 0) start
      /// in FinalTempRecord as an Id-only row; updated masters (flag 1) start as a copy of their
      /// stored row. Each non-key column is then overwritten from the temp rows that carry a value,
      /// old rows for every Id in the temp table are deleted, and the FinalTemp rows are inserted.
      /// Example: an update to master 7 with only EndTime copies row 7, sets EndTime, keeps the
      /// other columns, and replaces row 7.
      /// </summary>
      private void UpdateFromTemp(DuckDbConnection connection, TimeSeriesDbSchemaHelper schema)
      {
         var funcSw = Stopwatch.StartNew();

         {
            var sw = Stopwatch.StartNew();
            var table = schema.MasterTable;
            {
               var q = $"INSERT INTO FinalTemp{table.Name} (Id) SELECT DISTINCT Id FROM Temp{table.Name} WHERE Temp{table.Name}.{TimeSeriesDbSchemaHelper.TempRecUpdate}=0";
               connection.ExecuteNonQuery(q);
               connection.ExecuteNonQuery($"INSERT INTO FinalTemp{table.Name} BY NAME SELECT * FROM {table.Name} WHERE Id IN (SELECT Id FROM Temp{table.Name} WHERE {TimeSeriesDbSchemaHelper.TempRecUpdate}=1)");
            }
            // Id is listed by hand because key fields are skipped in the loop below.
            var columns = new List<string> { "Id" };
            foreach (var field in table.Fields)
            {
               if (field.IsKey)
                  continue;
               // A reference Id of 0 means a NULL value, so only Ids above 0 may overwrite; with
               // no value at all the column falls back to the stored Id and then to 0.
               if (field.IsReference)
               {
                  var refColunmName = TimeSeriesDbSchemaHelper.GetReferenceColumnName(field.ColumnName);
                  columns.Add(refColunmName);
                  // The CTE keeps one value per Id and temp row, ordered by update flag and then
                  // temp row id; COALESCE falls back to the FinalTemp value when no temp row
                  // supplies one.
                  var as1 =
                     $"T_{refColunmName} as (SELECT Id, Last({refColunmName}) AS {refColunmName} FROM Temp{table.Name} WHERE {refColunmName}>0 GROUP BY Id, {TimeSeriesDbSchemaHelper.TempRecId}, {TimeSeriesDbSchemaHelper.TempRecUpdate} ORDER BY {TimeSeriesDbSchemaHelper.TempRecUpdate} NULLS FIRST, {TimeSeriesDbSchemaHelper.TempRecId} NULLS FIRST)";
                  var expr =
                     $"COALESCE((Select {refColunmName} from T_{refColunmName} WHERE T_{refColunmName}.Id = FT.Id),FT.{refColunmName},0)";
                  var q =
                     $"WITH {as1} UPDATE FinalTemp{table.Name} FT SET {refColunmName}={expr}";
                  connection.ExecuteNonQuery(q);
               }
               else
               {
                  var columnName = field.ColumnName ?? "";
                  columns.Add(columnName);
                  // Same merge for a plain column: temp rows whose value is NULL are ignored, so a
                  // field missing from an update leaves the stored value as it was.
                  var as0 =
                     $"T_{columnName} as (SELECT Id, LAST ({columnName}) as {columnName} FROM Temp{table.Name} WHERE {columnName} IS NOT NULL GROUP BY Id, {TimeSeriesDbSchemaHelper.TempRecId},{TimeSeriesDbSchemaHelper.TempRecUpdate} ORDER BY {TimeSeriesDbSchemaHelper.TempRecUpdate} NULLS FIRST, {TimeSeriesDbSchemaHelper.TempRecId} NULLS FIRST)";
                  var expr =
                     $"COALESCE((SELECT {columnName} FROM T_{columnName} WHERE T_{columnName}.Id = FT.Id),FT.{columnName})";
                  var q =
                     $"WITH {as0} UPDATE FinalTemp{table.Name} FT SET {columnName}={expr}";
                  connection.ExecuteNonQuery(q);
               }
            }
            {
               var columnsText = string.Join(",", columns);
               {
                  var q = $"DELETE FROM {table.Name} WHERE Id IN (SELECT DISTINCT Id FROM Temp{table.Name})";
                  connection.ExecuteNonQuery(q);
               }
               {
                  var sqlInsert = $"INSERT INTO {table.Name}({columnsText}) SELECT {columnsText} FROM FinalTemp{table.Name} ";
                  connection.ExecuteNonQuery(sqlInsert);
                  Logger.Trace(() => $"INSERT INTO {table.Name}: {sw.ElapsedMilliseconds}ms");
               }
            }
         }
         // Detail rows are only appended, never merged; reference fields are copied through their
         // Id columns.
         if (schema.DetailTable != null)
         {
            var sw = Stopwatch.StartNew();
            var table = schema.DetailTable;
            var columnsText = string.Join(",", table.Fields.Select(x => (x.IsReference ? TimeSeriesDbSchemaHelper.GetReferenceColumnName(x.ColumnName) : x.ColumnName) ?? ""));
            var sqlInsert = $"INSERT INTO {table.Name}({columnsText}) SELECT {columnsText} FROM Temp{table.Name}";
            connection.ExecuteNonQuery(sqlInsert);
            Logger.Trace(() => $"INSERT INTO {table.Name}: {sw.ElapsedMilliseconds}ms");
         }
         Logger.Trace(() => $"Done: {funcSw.ElapsedMilliseconds}ms");
      }

      /// <summary>
      /// Builds the new effective schema from the requested one and the stored one, then compares
      /// fields of Record and RecordDetail by Id. Stored fields missing from the new schema are
      /// dropped and new fields are added; system fields are never touched, and a field whose Id is
      /// unchanged keeps its column. The new JSON is saved in the same transaction.
      /// </summary>
      private void UpdateSchema(DuckDbConnection connection, DbSchema schema)
      {
         var d0 = JsonConvert.DeserializeObject<TimeSeriesDbSchema>(GetDbValue(connection, "DbSchema")?.ValueText ?? "");
         var s0 = new TimeSeriesDbSchemaHelper(d0);
         var d1 = TimeSeriesDbSchema.Create(schema, d0);
         var s1 = new TimeSeriesDbSchemaHelper(d1);

         using (var transaction = connection.BeginTransaction())
         {
            foreach (var table in new[] { "Record", "RecordDetail" })
            {
               var t0 = s0.Tables?.GetValueOrDefault(table);
               var t1 = s1.Tables?.GetValueOrDefault(table);

               var fields0 = t0?.Fields ?? new List<DbField>();
               var fields1 = t1?.Fields ?? new List<DbField>();

               foreach( var currentField in fields0)
               {
                  if (currentField.IsSystem) continue;
                  if (fields1.Any(x => x.Id == currentField.Id)) continue;
                  DropColumn(table, currentField, connection);
               }

               foreach (var newField in fields1)
               {
                  if (newField.IsSystem) continue;
                  if (fields0.Any(x => x.Id == newField.Id)) continue;
                  AddColumn(table, newField, connection);
               }
            }

            SetDbValue(connection, new DbValue { ValueId = "DbSchema", ValueText = Serializer.Serialize(d1, Formatting.None) });

            transaction.Commit();
            _modified = true;
         }
         // Reloaded from the file so _dataSchema matches the saved JSON; setting SourceSchema lets
         // the next SetSchema call with the same object take the fast path.
         _dataSchema = ReadSchema(connection);
         _dataSchema.SourceSchema = schema;
      }

      /// <summary>
      /// A master record under an open transaction becomes an update row (flag 1) with the known
      /// Id, and an EndTime closes the transaction. A master record without one gets the next Id
      /// (flag 0) and opens a transaction unless it already has an EndTime. Detail rows attach to
      /// that master Id. Example: "T1" with only StartTime gets Id 42 and stays open; "T1" with an
      /// EndTime updates 42 and is removed; "T1" with only details after that throws.
      /// </summary>
      private void WriteToTemp(string transactionId, MasterRecord masterRecord, List<DetailRecord> detailRecords, WriteParams writeParams, IDuckDbAppender masterAppender, IDuckDbAppender detailAppender, Dictionary<string, long> transactions)
      {
         var schema = _dataSchema;
         if (!transactions.TryGetValue(transactionId, out var masterId))
         {
            masterId = 0;
         }
         // Detail rows alone need an open transaction to attach to.
         if (masterRecord == null && masterId == 0)
         {
            throw new InvalidOperationException("Transaction " + transactionId + " not started");
         }

         if (masterRecord != null)
         {
            const string tableName = "Record";
            if (schema?.Tables?.GetValueOrDefault(tableName) == null)
            {
               throw new InvalidOperationException("Table " + tableName + " does not exist");
            }
            // The capacity is only a size hint for the field count plus the fixed columns.
            var values = new Dictionary<string, object>((masterRecord.Fields?.Count ?? 0) + 6);
            if (masterRecord.DataChannel != null)
               values[schema.MasterDataChannelField.ColumnName] = masterRecord.DataChannel;
            if (masterRecord.EndTime != null)
               values[schema.MasterEndTimeField.ColumnName] = masterRecord.EndTime;
            if (masterRecord.StartTime != null)
               values[schema.MasterStartTimeField.ColumnName] = masterRecord.StartTime;
            // Increases for each master row, across writes too, and gives each temp row its own id
            // for the merge in UpdateFromTemp.
            values[TimeSeriesDbSchemaHelper.TempRecId] = ++writeParams.TempMasterRecId;
            if (masterRecord.Fields != null)
               MapParameters(masterRecord.Fields, values);
            if (masterId != 0)
            {
               values[schema.MasterIdField.ColumnName] = masterId;
               values[TimeSeriesDbSchemaHelper.TempRecUpdate] = 1;
               masterAppender.AddRow(values);
               if (masterRecord.EndTime != null)
               {
                  transactions.Remove(transactionId);
                  Logger.Trace(() => "Remove Transaction Id: " + transactionId);
               }
            }
            else
            {
               masterId = ++writeParams.MasterId;
               values[schema.MasterIdField.ColumnName] = masterId;
               values[TimeSeriesDbSchemaHelper.TempRecUpdate] = 0;
               masterAppender.AddRow(values);
               if (masterRecord.EndTime == null)
               {
                  transactions[transactionId] = masterId;
                  Logger.Trace(() => "Store Transaction Id: " + transactionId);
               }
            }
         }
         if (detailRecords != null)
         {
            // ReSharper disable once ForeachCanBePartlyConvertedToQueryUsingAnotherGetEnumerator
            foreach (var dr in detailRecords)
            {
               // Unlike the master dictionary, detail column names match case-insensitively; each
               // detail row takes the next detail Id.
               var values = new Dictionary<string, object>(dr.Fields?.Count ?? 3, StringComparer.OrdinalIgnoreCase)
               {
                  {schema.DetailMasterIdField.ColumnName, masterId},
                  {schema.DetailTimeField.ColumnName, dr.Time},
                  {schema.DetailIdField.ColumnName, ++writeParams.DetailId}
               };
               if (dr.Fields != null)
               {
                  MapParameters(dr.Fields, values);
               }
               detailAppender.AddRow(values);
            }
         }
      }

      /// <summary>
      /// Runs Dispose if the object was never disposed; Dispose then suppresses further
      /// finalization.
      /// </summary>
      ~DuckDbMasterDetailDatabase()
      {
         Logger.Trace("");
         Dispose();
      }
      #endregion Private members

      #region Other classes

      /// <summary>
      /// Each counter holds the last value assigned and is incremented before use, so the next Id
      /// is always counter + 1.
      /// </summary>
      private class WriteParams
      {
         public long DetailId;
         public long MasterId;
         public long TempMasterRecId;
      }
      #endregion Other classes
   }
}
