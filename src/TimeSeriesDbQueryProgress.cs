/*
 * Settable report of a query's completion flag, progress value and response.
 */
using System;
using IxriVex.Serialization;

namespace IxriVex
{
  public class TimeSeriesDbQueryProgress
  {
    public bool IsCompleted { get; set; }
    public Double Progress { get; set; }
    public QueryResponse QueryResponse { get; set; }
  }
}
