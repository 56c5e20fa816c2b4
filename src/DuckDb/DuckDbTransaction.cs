/*
 * Wraps one transaction on a DuckDbConnection: the constructor starts it, and Commit or Rollback
 * ends it. Dispose rolls back only when neither has finished, so a using block that never reaches
 * Commit discards its work.
 */
using System;
using NLog;

namespace IxriVex.DuckDb
{
    public class DuckDbTransaction : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly DuckDbConnection _connection;
        private bool _disposed = false;
        /// <summary>
        /// Set only after the connection call returns. If CommitTransaction throws, it stays null
        /// and Dispose then rolls back.
        /// </summary>
        private bool? _result = null;

        internal DuckDbTransaction(DuckDbConnection connection)
        {
            Logger.Trace("");
            _connection = connection;
            _connection.StartTransaction();
        }

        public void Dispose()
        {
            Logger.Trace("");
            if (_disposed)
                return;

            _disposed = true;
            if (!_result.HasValue)
                Rollback();
        }

        public void Commit()
        {
            Logger.Trace("");
            _connection.CommitTransaction();
            _result = true;
        }

        public void Rollback()
        {
            Logger.Trace("");
            _connection.RollbackTransaction();
            _result = false;
        }
    }
}
