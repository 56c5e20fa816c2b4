/*
 * Byte sizes of a database file, its write-ahead log and its memory use.
 */
namespace IxriVex
{
  public class DbSize
  {
    public long FileSize { get; set; }
    public long WalSize { get; set; }
    public long MemorySize { get; set; }
  }
}
