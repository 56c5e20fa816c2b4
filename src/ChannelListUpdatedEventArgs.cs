using System;

namespace IxriVex
{
  public class ChannelListUpdatedEventArgs : EventArgs
  {
    /// <summary>
    /// Every channel that holds data.
    /// </summary>
    public string[] DataChannels { get; set; }
  }
}
