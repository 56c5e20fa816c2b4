/*
 * Event data that carries the progress of a time series query.
 */
using System;

namespace IxriVex
{
  public class ResponseReceivedEventArgs : EventArgs
  {
    public TimeSeriesDbQueryProgress Progress { get; set; }
  }
}
