/*
 * Does a host's part: opens a database in the folder given, writes through both Write overloads,
 * queries, prints the events, the log and the status, terminates and opens the folder again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IxriVex;
using IxriVex.Serialization;

namespace IxriVex.Example
{
  /// <summary>
  /// Wires a Handler into the database and turns its callbacks into blocking calls. Main can then
  /// print a query's rows and the file status as plain return values.
  /// </summary>
  public static class Program
  {
    public static void Main(string[] args)
    {
      // A relative argument, or the default "example-data", is resolved against the current
      // directory. The log file and the database files both live under this folder.
      var folder = Path.GetFullPath(args.Length > 0 ? args[0] : "example-data");
      Logging.LoadSettingsFromRegistry();
      // Points the log at a file in the data folder. This happens between loading the settings and
      // refreshing the logging configuration.
      Logging.LogPath = Path.Combine(folder, "Databases.log");
      Logging.RefreshConfiguration();

      // Declares one table "Record" with one Double field and two channels. Write(int, json) looks
      // a channel up by its numeric Id and stores its SystemId, so id 2 becomes "press".
      var config = new TimeSeriesDatabaseConfig
      {
        ResourceId = 1,
        Path = folder,
        Schema = new DbSchema { Tables = { new DbTable { Name = "Record", Fields = { new DbField { Id = "temperature", Alias = "Temperature", DataType = DbFieldDataType.Double } } } } },
        DataChannels = { new TimeSeriesDatabaseDataChannel { Id = 1, SystemId = "oven", Name = "Oven" }, new TimeSeriesDatabaseDataChannel { Id = 2, SystemId = "press", Name = "Press" } }
      };
      var handler = new Handler();
      // The handler receives the database's events, so Channels and Errors are filled by those
      // callbacks rather than by Main.
      var database = DatabaseFactory.CreateMasterDetailDatabase(config, handler);
      var now = DateTime.UtcNow;

      // The master carries "oven" and two detail records. A query row is a master joined with one
      // detail, so this transaction gives two rows, timed 25 and 22 minutes ago.
      database.Write(new WriteRequest
      {
        TransactionId = Guid.NewGuid().ToString(),
        MasterRecord = new MasterRecord { DataChannel = "oven", StartTime = now.AddMinutes(-30), EndTime = now.AddMinutes(-20), Fields = new Dictionary<string, object> { ["temperature"] = 180.5 } },
        DetailRecords = new List<DetailRecord> { new DetailRecord { Time = now.AddMinutes(-25) }, new DetailRecord { Time = now.AddMinutes(-22) } }
      });
      // The doubled braces are literal JSON braces inside the interpolated string. The JSON has no
      // DataChannel and no details, so the channel comes from the id and the single row takes the
      // master's StartTime.
      var json = $"{{\"TransactionId\":\"{Guid.NewGuid()}\",\"MasterRecord\":{{\"StartTime\":\"{now.AddMinutes(-10):o}\",\"EndTime\":\"{now.AddMinutes(-5):o}\",\"Fields\":{{\"temperature\":21.0}}}}}}";
      // A null result means the record was stored; otherwise the returned error's message is
      // printed.
      Console.WriteLine($"Write to channel 2: {database.Write(2, json)?.Message ?? "stored"}");
      // No channel has Id 9, so this write returns "Unknown data channel id 9" and stores nothing.
      Console.WriteLine($"Write to channel 9: {database.Write(9, json)?.Message ?? "stored"}");

      // Blocks until the query completes or fails. A start one hour back covers every record
      // written above.
      var rows = handler.Query(database, now.AddHours(-1));
      Console.WriteLine($"Channels: {string.Join(", ", handler.Channels)}");
      // OnStatus counts the files the database holds as invalid.
      Console.WriteLine($"Status: {handler.Errors} file error(s)");
      Console.WriteLine("Log:");
      // Each entry is a tab-separated line. Two of its columns are printed, the second one
      // trimmed.
      foreach (var line in Serializer.Deserialize<LogResponse>(database.GetLog("{\"TimeStamp\":0}", out _)).Entries)
      {
        var columns = line.Split('\t');
        Console.WriteLine($"  {columns[3]} {columns[7].Trim()}");
      }

      // Terminate closes the open files and writes their index rows. The second
      // CreateMasterDetailDatabase on the same folder then loads them again, and the count is
      // compared with the rows found before.
      database.Terminate();
      database = DatabaseFactory.CreateMasterDetailDatabase(config, handler);
      Console.WriteLine($"Reopened: the query finds {handler.Query(database, now.AddHours(-1))} of the {rows} rows");
      database.Terminate();
    }

    private class Handler : IMasterDetailDatabaseEventHandler
    {
      /// <summary>
      /// Reset by Query before each request, and set by a completed response or by any error.
      /// </summary>
      private readonly ManualResetEventSlim _completed = new ManualResetEventSlim();
      private int _rowCount;

      public string[] Channels { get; private set; }
      public int Errors { get; private set; }

      public void OnChannelListUpdated(ChannelListUpdatedEventArgs args)
      {
        Channels = args.DataChannels;
      }

      public void OnError(DatabaseError args)
      {
        // Write errors carry no RequestId. Any error still sets the event, so a failed or
        // cancelled query also releases Query, which then returns the previous count.
        Console.WriteLine($"Error{(args.RequestId == null ? "" : " in query " + args.RequestId)}: {args.Message}");
        _completed.Set();
      }

      public void OnResponseReceived(ResponseReceivedEventArgs args)
      {
        var response = args.Progress.QueryResponse;
        // Progress events that are not completed carry no QueryResponse, so Rows is read only when
        // completed. P0 prints a fraction such as 0.5 as a whole percentage.
        Console.WriteLine($"Query progress {args.Progress.Progress:P0}{(args.Progress.IsCompleted ? $", {response.Rows.Count} rows in {response.Status.Intervals} interval(s):" : "")}");
        // The empty list covers the progress-only events, whose response is null.
        foreach (var row in response?.Rows ?? new List<object[]>())
        {
          Console.WriteLine("  " + string.Join(" | ", row.Select(x => x is DateTime time ? time.ToString("HH:mm:ss") : x)));
        }

        if (args.Progress.IsCompleted)
        {
          _rowCount = response.Rows.Count;
          _completed.Set();
        }
      }

      public void OnStatus(List<DatabaseError> errors)
      {
        Errors = errors.Count;
      }

      public int Query(IMasterDetailDatabase database, DateTime startTime)
      {
        _completed.Reset();
        // The field names go through the database's schema lookup, which is how the alias
        // "Temperature" is accepted. RequestId is always 1, so this handler runs one query at a
        // time.
        var request = new QueryRequest { RequestId = 1, StartTime = startTime, Fields = new[] { "DataChannel", "StartTime", "Time", "Temperature" }, MaxRecords = 100 };
        database.SendQueryRequest(request);
        // Waits with no timeout; only OnError or a completed response releases it.
        _completed.Wait();
        return _rowCount;
      }
    }
  }
}
