using System.Collections.Generic;

namespace IxriVex.Serialization
{
  public enum SortOrder
  {
    Asc,
    Desc
  }

  public class QueryResponse
  {
    public int RequestId { get; set; }
    /// <summary>
    /// The ids of the fields, in the order of each row's values.
    /// </summary>
    public string[] Fields { get; set; }
    public List<object[]> Rows { get; set; }
    public QueryStatus Status { get; set; }
  }
}
