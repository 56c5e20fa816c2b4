using System;
using IxriVex.Serialization;

namespace IxriVex
{
  public class QueryRequest
  {
    public int RequestId { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public string[] DataChannels { get; set; }
    /// <summary>
    /// Field ids or aliases; all fields when none is given.
    /// </summary>
    public string[] Fields { get; set; }
    public SortOrder TimeSortOrder { get; set; }
    public int MaxRecords { get; set; }
  }
}
