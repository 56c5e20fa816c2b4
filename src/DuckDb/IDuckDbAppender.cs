/*
 * Contract for adding rows, as value arrays or name-to-value maps, then flushing them.
 */
using System;
using System.Collections.Generic;

namespace IxriVex.DuckDb
{
    public interface IDuckDbAppender : IDisposable
    {
        void AddRow(object[] values);
        void AddRow(IDictionary<string, object> values);
        void Flush();
    }
}
