/*
 * Bundles a query with its schema lookup and record cap, and bundles the result rows with the
 * query that produced them.
 */
using System.Collections.Generic;
using IxriVex.DatabaseEngine.Infrastructure;

namespace IxriVex
{
  public class TimeSeriesDbQueryRequest
  {
    public QueryRequest QueryRequest { get; set; }
    public DbSchemaLookup SchemaLookup { get; set; }
    public int MaxRecords { get; set; }
  }

  public class TimeSeriesDbQueryResponse
  {
    public List<object[]> Rows { get; set; }
    public Query Query { get; set; }
  }
}
