/*
 * Holds immutable query progress: total and processed intervals, row count and elapsed time.
 */
using System;

namespace IxriVex
{
  public class QueryStatus
  {
    public QueryStatus(int intervals, int processedIntervals, int rowCount, TimeSpan duration)
    {
      Intervals = intervals;
      ProcessedIntervals = processedIntervals;
      RowCount = rowCount;
      Duration = duration;
    }

    public int Intervals { get; }
    public int ProcessedIntervals { get; }
    public int RowCount { get; }
    public TimeSpan Duration { get; }
  }
}
