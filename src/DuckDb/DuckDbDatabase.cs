/*
 * One DuckDB database file, open until disposed.
 */
using System;
using DuckDB.NET.Data;

namespace IxriVex.DuckDb
{
    public class DuckDbDatabase : IDisposable
    {
        private readonly string _connectionString;
        /// <summary>
        /// Keeps the database open: DuckDB.NET shares one open database among the connections to
        /// the same file.
        /// </summary>
        private readonly DuckDBConnection _connection;

        public DuckDbDatabase(string path, bool readOnly)
        {
            Path = path;
            _connectionString = $"Data Source={path}" + (readOnly ? ";ACCESS_MODE=READ_ONLY" : "");
            _connection = new DuckDBConnection(_connectionString);
            _connection.Open();
        }

        public string Path { get; }

        /// <summary>
        /// Returns a new open connection that the caller must dispose.
        /// </summary>
        public DuckDbConnection CreateConnection()
        {
            return new DuckDbConnection(new DuckDBConnection(_connectionString), Path);
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
