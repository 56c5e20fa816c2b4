using System;
using System.Collections.Generic;

namespace IxriVex
{
  public class WriteRequest
  {
    public string TransactionId { get; set; }
    public MasterRecord MasterRecord { get; set; }
    public List<DetailRecord> DetailRecords { get; set; }
  }

  public class MasterRecord
  {
    public string DataChannel { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    /// <summary>
    /// Values keyed by field Id.
    /// </summary>
    public Dictionary<string, object> Fields { get; set; }
  }

  public class DetailRecord
  {
    public DateTime Time { get; set; }
    /// <summary>
    /// Values keyed by field Id.
    /// </summary>
    public Dictionary<string, object> Fields { get; set; }
  }
}
