/*
 * Adds rows to one table through DuckDB's appender. Each value is converted to its column's type,
 * so a long goes into an INTEGER column and an int into a BIGINT one. Flush writes the rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DuckDB.NET.Data;

namespace IxriVex.DuckDb
{
    public class DuckDbAppender : IDuckDbAppender
    {
        private readonly Func<DuckDBAppender> _createAppender;
        private readonly (string Name, Type Type)[] _columns;
        private DuckDBAppender _appender;

        internal DuckDbAppender(Func<DuckDBAppender> createAppender, (string Name, Type Type)[] columns)
        {
            _createAppender = createAppender;
            _columns = columns;
        }

        /// <summary>
        /// Values in column order; the columns past the values get NULL.
        /// </summary>
        public void AddRow(object[] values)
        {
            _appender ??= _createAppender();
            var row = _appender.CreateRow();
            for (int i = 0; i < _columns.Length; i++)
            {
                object value = i < values.Length ? values[i] : null;
                if (value == null)
                {
                    row.AppendNullValue();
                    continue;
                }

                switch (Convert.ChangeType(value, _columns[i].Type, CultureInfo.InvariantCulture))
                {
                    case int v: row.AppendValue(v); break;
                    case long v: row.AppendValue(v); break;
                    case double v: row.AppendValue(v); break;
                    case bool v: row.AppendValue(v); break;
                    case DateTime v: row.AppendValue(v); break;
                    case string v: row.AppendValue(v); break;
                    default: throw new NotSupportedException($"Column {_columns[i].Name} has an unsupported type {_columns[i].Type}");
                }
            }

            row.EndRow();
        }

        /// <summary>
        /// Each value goes into the column of its name, in any letter case; the other columns get NULL.
        /// </summary>
        public void AddRow(IDictionary<string, object> values)
        {
            var byName = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
            AddRow(_columns.Select(x => byName.GetValueOrDefault(x.Name)).ToArray());
        }

        public void Flush()
        {
            _appender?.Close();
            _appender?.Dispose();
            _appender = null;
        }

        public void Dispose()
        {
            Flush();
        }
    }
}
