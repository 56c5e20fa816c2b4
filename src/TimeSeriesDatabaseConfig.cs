using System;
using System.Collections.Generic;
using IxriVex.Serialization;

namespace IxriVex
{
  public class TimeSeriesDbConfig
  {
    /// <summary>
    /// The length of the time interval that one file covers.
    /// </summary>
    public TimeSpan FileInterval { get; set; } = TimeSpan.FromDays(1);
    public TimeSpan WritableInterval { get; set; } = TimeSpan.FromDays(2);
    public TimeSpan ReadableInterval { get; set; } = TimeSpan.FromDays(365);
    public TimeSpan StorableInterval { get; set; } = TimeSpan.FromDays(365);
  }

  public class TimeSeriesDatabaseConfig : TimeSeriesDbConfig
  {
    /// <summary>
    /// The id of this database's log.
    /// </summary>
    public int ResourceId { get; set; }
    public string Path { get; set; }
    /// <summary>
    /// The user fields.
    /// </summary>
    public DbSchema Schema { get; set; }
    public List<TimeSeriesDatabaseDataChannel> DataChannels { get; set; } = new List<TimeSeriesDatabaseDataChannel>();
  }
}
