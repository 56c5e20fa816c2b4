/*
 * Pairs a value's id with its text.
 */
namespace IxriVex
{
   public class DbValue
   {
      public string ValueId { get; set; }
      public string ValueText { get; set; }
   }
}
