/*
 * An error given to the handler or returned by a write; RequestId names a failed query.
 */
namespace IxriVex
{
  public class DatabaseError
  {
    public int? RequestId { get; set; }
    public string Message { get; set; }
  }
}
