/*
 * Contract for one database file. It reports its path, modification state, size, id, time range
 * and record counts, and accepts init, a schema, a start time and batched writes. It answers typed
 * and raw SQL queries, and checkpoints.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using IxriVex.Serialization;

namespace IxriVex
{
    public interface IMasterDetailDatabaseFile : IDisposable
    {
        string Path { get; }
        bool IsModified { get; }

        DbSize DbSize { get; }
        string GetDatabaseUid();

        DateTime? GetMaxTime();
        DateTime? GetMinTransactionStartTime();
        long GetRecordCount(string table);
        DateTime? GetStartTime();

        void Init();

        TimeSeriesDbQueryResponse Query(TimeSeriesDbQueryRequest request);

        /// <summary>
        /// Returns each result row as an object array; the token lets the caller cancel.
        /// </summary>
        List<object[]> Query(string sql, object[] parameters, CancellationToken cancellationToken);
        DbSize QueryDbSize();
        void SetSchema(DbSchema schema);

        void SetStartTime(DateTime? time);
        /// <summary>
        /// The dictionary is passed by ref, so an implementation may replace the caller's instance.
        /// </summary>
        void Write(IEnumerable<WriteRequest> data, ref Dictionary<string, long> transactions);

        void CheckPoint();
    }
}
