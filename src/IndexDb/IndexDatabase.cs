/*
 * Keeps the file index in a SQLite database at Path, read and written through Dapper. Each public
 * method takes this instance's reader/writer lock, opens a fresh pooled connection and works
 * inside a ReadCommitted transaction. Readers may overlap, and writers run alone. Initialize
 * should run first: it creates the schema on an empty file, checks the stored database id and
 * rebuilds the tables when the version differs. Committed changes set a flag that lets Vacuum skip
 * compaction when nothing changed since the last one.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using Dapper;
using NLog;

namespace IxriVex.IndexDb
{
    public class IndexDatabase : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Runs once per process before first use, so every Dapper call maps DateTime through tick
        /// counts.
        /// </summary>
        static IndexDatabase()
        {
            SqlMapper.AddTypeHandler(new DateTimeHandler());
        }

        public IndexDatabase(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Guards only this instance; two instances on the same Path do not share it.
        /// </summary>
        private readonly ReaderWriterLockSlim _readerWriterLock = new ReaderWriterLockSlim();

        private bool _disposed = false;
        private bool _initialized = false;
        /// <summary>
        /// Set after committed changes by Clear, Delete and InsertOrUpdate, and cleared by Vacuum.
        /// </summary>
        private volatile bool _written;

        public string Path { get; }

        /// <summary>
        /// Disposes only the lock, since connections are opened and closed inside each call.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _readerWriterLock.Dispose();
            _disposed = true;
        }

        /// <summary>
        /// Exposes the same lock the public methods take, so an outside holder blocks them, or
        /// waits for them.
        /// </summary>
        public IDisposable AcquireLock(LockMode mode)
        {
            return _readerWriterLock.AcquireLock(mode);
        }

        public void Clear()
        {
            using (AcquireLock(LockMode.Write))
            using (var connection = GetDbConnection())
            {
                using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    // Removes rows only; the tables and DbDetails remain, so the file stays
                    // initialized.
                    connection.Execute("DELETE FROM DbFile", transaction: transaction);
                    transaction.Commit();
                }

                _written = true;
            }
        }

        public void Delete(string filename)
        {
            Delete(new[] { filename });
        }

        public void Delete(IList<string> filenames)
        {
            using (AcquireLock(LockMode.Write))
            using (var connection = GetDbConnection())
            {
                using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    // Dapper expands the list into IN (...) with one parameter per name. The
                    // column's NOCASE collation makes matching ignore ASCII case.
                    connection.Execute("DELETE FROM DbFile WHERE Filename IN @1", new Dictionary<string, object> { { "1", filenames } }, transaction);
                    transaction.Commit();
                }

                _written = true;
            }
        }

        public DbFileIndexRecord? GetDbFileRecord(string filename)
        {
            using (AcquireLock(LockMode.Read))
            using (var connection = GetDbConnection())
            using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                // Returns null when nothing matches. The UNIQUE, case-insensitive Filename allows
                // at most one row, so "A.db" and "a.db" find the same record.
                return connection.QuerySingleOrDefault<DbFileIndexRecord>("SELECT * FROM DbFile WHERE Filename=@1", new Dictionary<string, object> { { "1", filename } },
                    transaction);
            }
        }

        public List<DbFileIndexRecord> GetDbFileRecords()
        {
            using (AcquireLock(LockMode.Read))
            using (var connection = GetDbConnection())
            using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                // SQLite sorts NULL before numbers in ascending order, so records without a
                // StartTime come first.
                return connection.Query<DbFileIndexRecord>("SELECT * FROM DbFile ORDER BY StartTime", transaction: transaction).ToList();
            }
        }

        public void Initialize()
        {
            using (AcquireLock(LockMode.Write))
            using (var connection = GetDbConnection())
            {
                // The write lock makes one thread run the schema check; later calls return at once
                // once _initialized is set.
                Initialize(connection);
            }
        }

        public void InsertOrUpdate(IEnumerable<DbFileIndexRecord> records)
        {
            using (AcquireLock(LockMode.Write))
            {
                // Stays false for an empty input, so _written is untouched even though the empty
                // transaction still commits.
                bool written = false;
                using (var connection = GetDbConnection())
                using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    foreach (var record in records)
                    {
                        // Update first, keyed on Filename. A result of zero means no such row
                        // exists, so it is inserted. Example: a record for an already indexed a.db
                        // updates in place and keeps its Id. record.Id is never written in either
                        // case.
                        if (Update(connection, transaction, record) == 0)
                            Insert(connection, transaction, record);
                        written = true;
                    }

                    // All records commit together. An exception earlier disposes the transaction
                    // uncommitted, so none are stored and _written is unchanged.
                    transaction.Commit();
                }

                if (written)
                    _written = true;
            }
        }

        public void InsertOrUpdate(DbFileIndexRecord record)
        {
            InsertOrUpdate(new[] { record });
        }


        public void Vacuum(bool force)
        {
            using (AcquireLock(LockMode.Write))
            {
                // Without force, compaction runs only when a change has committed since the last
                // vacuum.
                if (!_written && !force)
                    return;

                using (var connection = GetDbConnection())
                {
                    // Runs without a transaction, because SQLite refuses VACUUM inside one.
                    connection.Execute("VACUUM");
                    _written = false;
                }
            }
        }

        private void CreateTables(DbConnection connection, DbTransaction transaction)
        {
            // DbDetails holds the file's id and schema version, DbValues is a key/value table, and
            // DbFile has one row per data file. In DbFile, Filename is unique regardless of ASCII
            // case, and StartTime and DatabaseUid are indexed.
            const string commandText = @"
CREATE TABLE DbDetails (
	DbId TEXT PRIMARY KEY,
	DbVersion INTEGER NOT NULL
);

CREATE TABLE DbValues (
	ValueId TEXT PRIMARY KEY,
	ValueText TEXT
);

CREATE TABLE DbFile (
	Id INTEGER PRIMARY KEY AUTOINCREMENT,
	Filename TEXT UNIQUE COLLATE NOCASE,
	StartTime INTEGER,
	MaxTime INTEGER,
	DatabaseUid TEXT,
	FileLength INTEGER,
	Hash TEXT,
	Data TEXT,
	Status INTEGER,
	HResult INTEGER
);

CREATE INDEX DbFile_StartTime_IDX ON DbFile (StartTime);
CREATE INDEX DbFile_DatabaseUid_IDX ON DbFile (DatabaseUid);
";

            connection.Execute(commandText, transaction: transaction);
            // Stamps a new file with the id and version that Initialize checks on every later
            // start.
            connection.Execute("INSERT INTO DbDetails (DbId, DbVersion) VALUES (@DbId, @DbVersion);", new DbDetails
            {
                DbId = DbDetails.TimeSeriesIndexDatabaseGuid,
                DbVersion = DbDetails.TimeSeriesIndexRequiredVersion
            }, transaction: transaction);
        }

        /// <summary>
        /// Returns a newly opened connection that the caller must dispose. Pooling reuses the
        /// underlying handles across calls.
        /// </summary>
        private DbConnection GetDbConnection()
        {
            var connection = new SQLiteConnection(
                $"Data Source={Path};Pooling=true;Min Pool Size=5;Max Pool Size=100;Journal Mode=TRUNCATE; DateTimeKind=Utc;foreign keys=true;");

            connection.Open();
            return connection;
        }

        private DbDetails? GetDbDetails(DbConnection connection, DbTransaction? transaction)
        {
            Logger.Trace("");
            const string commandText = @"SELECT * FROM DbDetails;";
            // Returns null when DbDetails is empty and throws when it holds more than one row.
            return connection.Query<DbDetails>(commandText, transaction: transaction).SingleOrDefault();
        }

        private DbValue? GetDbValue(DbConnection connection, DbTransaction transaction, string valueId)
        {
            Logger.Trace("");
            const string commandText = @"SELECT * FROM DbValues WHERE ValueId=@ValueId;";
            return connection.Query<DbValue>(commandText, new DbValue { ValueId = valueId }, transaction).SingleOrDefault();
        }

        /// <summary>
        /// Reads table names from the provider's schema metadata, skipping entries marked
        /// SYSTEM_TABLE. The result decides whether the file is new and which tables Upgrade drops.
        /// </summary>
        private IList<string> GetTables(DbConnection connection)
        {
            Logger.Trace("");
            return connection.GetSchema("Tables")
                .Select()
                .Where(x => (string)x["table_type"] != "SYSTEM_TABLE")
                .Select(x => x["table_name"]).Cast<string>().ToArray();
        }

        private void Initialize(DbConnection connection)
        {
            if (_initialized)
                return;

            var tables = GetTables(connection);
            // Only a file with no user tables gets the schema created. Any existing table means
            // the file is treated as already set up.
            if (!tables.Any())
            {
                using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    CreateTables(connection, transaction);
                    transaction.Commit();
                }
            }

            var dbDetails = GetDbDetails(connection, null);
            // A file carrying a different id is refused before anything in it is changed.
            if (dbDetails.DbId != DbDetails.TimeSeriesIndexDatabaseGuid)
                throw new InvalidOperationException("Wrong database id");

            // Any version other than 1, higher or lower, drops every table and recreates the
            // schema. All indexed rows are lost and have to be written again, and VACUUM then
            // reclaims the freed pages.
            if (dbDetails.DbVersion != DbDetails.TimeSeriesIndexRequiredVersion)
            {
                using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    Upgrade(connection, transaction);
                    transaction.Commit();
                }

                connection.Execute("VACUUM;");
            }

            // Set only after every check passes, so a throw leaves the next call to repeat them.
            _initialized = true;
        }

        private int Insert(DbConnection connection, DbTransaction transaction, DbFileIndexRecord record)
        {
            // Produces INSERT INTO DbFile(Filename,FileLength,...,HResult) VALUES
            // (@Filename,@FileLength,...,@HResult). Dapper binds each @name to the record property
            // of the same name.
            var query = "INSERT INTO DbFile(" +
                        string.Join(",", DbFileIndexRecord.FieldNames) +
                        ") VALUES (" + string.Join(",", DbFileIndexRecord.FieldNames.Select(x => "@" + x)) + ")";
            return connection.Execute(query, record, transaction);
        }

        private int Update(DbConnection connection, DbTransaction transaction, DbFileIndexRecord record)
        {
            // Sets every listed column except Filename, which selects the row. The UNIQUE
            // constraint means the result is 0 or 1.
            var query = "UPDATE DbFile SET " +
                        string.Join(",", DbFileIndexRecord.FieldNames.Where(x => x != "Filename")
                                .Select(x => x + "=@" + x)) +
                        " WHERE Filename=@Filename";
            return connection.Execute(query, record, transaction);
        }

        private void Upgrade(DbConnection connection, DbTransaction transaction)
        {
            // Taken before the drops, so every user table present, including DbDetails, is removed
            // before CreateTables rebuilds them.
            var tables = GetTables(connection);
            connection.Execute("PRAGMA writable_schema = 1;");
            foreach (var table in tables)
                connection.Execute("DROP TABLE " + table);

            connection.Execute("PRAGMA writable_schema = 0;");
            connection.Execute("PRAGMA INTEGRITY_CHECK;");
            CreateTables(connection, transaction);
        }
    }
}
