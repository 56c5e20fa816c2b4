/*
 * Two contracts. IMasterDetailDatabase takes writes, configuration, queries, cancellations and log
 * requests, and IMasterDetailDatabaseEventHandler receives channel-list updates, query responses,
 * errors and status in return.
 */
using System.Collections.Generic;

namespace IxriVex
{
    public interface IMasterDetailDatabase
    {
        void Write(WriteRequest request);
        /// <summary>
        /// Unlike the request overload, this one reports its outcome as a DatabaseError.
        /// </summary>
        DatabaseError Write(int dataChannelId, string json);
        void UpdateConfiguration(TimeSeriesDatabaseConfig configuration);
        void Terminate();
        void SendQueryRequest(QueryRequest request);
        void CancelRequest(int requestId);
        /// <summary>
        /// isCompressed tells the caller how to treat the returned string.
        /// </summary>
        string GetLog(string requestData, out bool isCompressed);
    }

    public interface IMasterDetailDatabaseEventHandler
    {
        void OnChannelListUpdated(ChannelListUpdatedEventArgs args);
        void OnResponseReceived(ResponseReceivedEventArgs args);
        void OnError(DatabaseError args);
        void OnStatus(List<DatabaseError> errors);
    }
}
