/*
 * One connection on a DuckDbDatabase. Parameters are positional, for ? and ?N in the SQL.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DuckDB.NET.Data;
using IxriVex.Serialization;

namespace IxriVex.DuckDb
{
    /// <summary>
    /// Owns its DuckDBConnection and opens it on construction; Dispose closes it. Every command
    /// binds its parameters unnamed, in array order.
    /// </summary>
    public class DuckDbConnection : IDisposable
    {
        private readonly DuckDBConnection _connection;
        private readonly string _path;

        internal DuckDbConnection(DuckDBConnection connection, string path)
        {
            _connection = connection;
            _path = path;
            _connection.Open();

            // The SQL of UpdateFromTemp reads the first of several rows from a scalar subquery,
            // which DuckDB refuses unless this setting is off.
            ExecuteNonQuery("SET scalar_subquery_error_on_multiple_rows=false");
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        public DuckDbTransaction BeginTransaction()
        {
            return new DuckDbTransaction(this);
        }

        public IDuckDbAppender CreateAppender(string table, string schema)
        {
            // LIMIT 0 returns no rows but still describes the columns. The appender uses their CLR
            // types to convert each value. Table and schema are spliced into the SQL, not bound as
            // parameters.
            using var command = CreateCommand($"SELECT * FROM {schema}.{table} LIMIT 0", null);
            using var reader = command.ExecuteReader();
            var columns = Enumerable.Range(0, reader.FieldCount).Select(i => (reader.GetName(i), reader.GetFieldType(i))).ToArray();

            // DuckDB keeps temporary tables in the catalog "temp", schema "main".
            return new DuckDbAppender(() => schema == "temp" ? _connection.CreateAppender("temp", "main", table) : _connection.CreateAppender(schema, table), columns);
        }

        /// <summary>
        /// Returns the number of rows changed.
        /// </summary>
        public int ExecuteNonQuery(string sql, params object[] parameters)
        {
            using var command = CreateCommand(sql, parameters);
            return command.ExecuteNonQuery();
        }

        /// <summary>
        /// NULL gives default(T); any other value is converted to T, or to the type a Nullable T holds.
        /// </summary>
        public T ExecuteScalar<T>(string sql, params object[] parameters)
        {
            using var command = CreateCommand(sql, parameters);
            object value = command.ExecuteScalar();
            // A SQL NULL may arrive as null or as DBNull; both give default(T).
            if (value == null || value is DBNull)
                return default;

            // For T = long? with an Int64 value, the value is converted to long and then boxed as
            // long?. A value that is not IConvertible makes ChangeType throw.
            return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }

        public DbSize QueryDbSize()
        {
            // A missing database or WAL file counts as 0 bytes. The memory sum is null when
            // duckdb_memory() has no rows, and then counts as 0.
            return new DbSize
            {
                FileSize = File.Exists(_path) ? new FileInfo(_path).Length : 0,
                WalSize = File.Exists(_path + ".wal") ? new FileInfo(_path + ".wal").Length : 0,
                MemorySize = ExecuteScalar<long?>("SELECT CAST(SUM(memory_usage_bytes) AS BIGINT) FROM duckdb_memory()") ?? 0
            };
        }

        /// <summary>
        /// Returns each row as an object array, NULL as null.
        /// </summary>
        public List<object[]> QueryList(string sql, object[] parameters)
        {
            using var command = CreateCommand(sql, parameters);
            using var reader = command.ExecuteReader();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                // GetValues fills a fresh array per row, so each row keeps its own values after
                // the reader moves on.
                reader.GetValues(row);
                rows.Add(row.Select(x => x is DBNull ? null : x).ToArray());
            }

            return rows;
        }

        public List<DuckDbResultRow> QueryResultSet(string sql, params object[] parameters)
        {
            return QueryList(sql, parameters).Select(x => new DuckDbResultRow(x)).ToList();
        }

        internal void StartTransaction()
        {
            ExecuteNonQuery("BEGIN TRANSACTION");
        }

        internal void CommitTransaction()
        {
            ExecuteNonQuery("COMMIT");
        }

        internal void RollbackTransaction()
        {
            ExecuteNonQuery("ROLLBACK");
        }

        private DuckDBCommand CreateCommand(string sql, object[] parameters)
        {
            var command = _connection.CreateCommand();
            command.CommandText = sql;
            // Null parameters bind nothing. Each value then fills the next ? in order, or its ?N
            // by position.
            foreach (var parameter in parameters ?? Array.Empty<object>())
                command.Parameters.Add(new DuckDBParameter(parameter));

            return command;
        }
    }

    /// <summary>
    /// Gives typed access by column index. A null value stays null, and strings are formatted in
    /// the invariant culture.
    /// </summary>
    public class DuckDbResultRow
    {
        private readonly object[] _values;

        public DuckDbResultRow(object[] values)
        {
            _values = values;
        }

        public string GetStringValue(int index)
        {
            return _values[index] == null ? null : Convert.ToString(_values[index], CultureInfo.InvariantCulture);
        }

        public int? GetIntValue(int index)
        {
            // Convert.ToInt32 throws OverflowException for a value outside the int range, such as
            // a long of 3000000000.
            return _values[index] == null ? null : Convert.ToInt32(_values[index], CultureInfo.InvariantCulture);
        }
    }

    public static class DuckDbDataTypes
    {
        /// <summary>
        /// Maps a field type to the DuckDB column type used for it. Any other value, including an
        /// undefined enum value, becomes VARCHAR.
        /// </summary>
        public static string ToDuckDbDataType(this DbFieldDataType dataType)
        {
            switch (dataType)
            {
                case DbFieldDataType.Int32:
                    return "INTEGER";
                case DbFieldDataType.Int64:
                    return "BIGINT";
                case DbFieldDataType.Double:
                    return "DOUBLE";
                case DbFieldDataType.Boolean:
                    return "BOOLEAN";
                case DbFieldDataType.DateTime:
                    return "TIMESTAMP";
                default:
                    return "VARCHAR";
            }
        }
    }
}
