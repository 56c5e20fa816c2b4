using System;

namespace IxriVex
{
  public class TimeSeriesDbTableSettings
  {
    /// <summary>
    /// The settings are not stored with the schema, so a counter would restart when a file is
    /// opened again: a new Guid gives a name that no other column of the table has.
    /// </summary>
    public string GenerateColumnName()
    {
      return "C_" + Guid.NewGuid().ToString("N");
    }
  }
}
