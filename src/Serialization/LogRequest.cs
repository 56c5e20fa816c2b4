namespace IxriVex.Serialization
{
  public class LogRequest
  {
    /// <summary>
    /// The position in the log after the last line already read.
    /// </summary>
    public long TimeStamp { get; set; }
  }

  public class LogResponse
  {
    public long TimeStamp { get; set; }
    public string[] Entries { get; set; }
  }
}
