/*
 * Indexes a schema's tables case-insensitively by both name and alias, each key leading to the
 * same DbTableLookup. It picks out the master and detail tables by the fixed keys "Record" and
 * "RecordDetail" and builds a field lookup over the whole schema.
 */
using System;
using System.Collections.Generic;
using IxriVex.Serialization;

namespace IxriVex
{
  public class DbSchemaLookup
  {
    public DbSchemaLookup(DbSchema dbSchema)
    {
      var tables = new Dictionary<string, DbTableLookup>(StringComparer.OrdinalIgnoreCase);

      foreach (var tbl in dbSchema.Tables)
      {
        var tblLookup = new DbTableLookup(tbl);

        // A later table with the same name or alias overwrites the earlier entry.
        tables[tbl.Name] = tblLookup;

        if (!string.IsNullOrEmpty(tbl.Alias))
        {
          tables[tbl.Alias] = tblLookup;
        }
      }

      Schema = dbSchema;
      Tables = tables;

      // The lookup includes aliases, so a table aliased "Record" also matches; if no key matches,
      // the property is null.
      MasterTableLookup = Tables.TryGetValue("Record", out var lkup1) ? lkup1 : null;
      DetailTableLookup = Tables.TryGetValue("RecordDetail", out var lkup2) ? lkup2 : null;

      FieldLookup = new DbFieldLookup(dbSchema);
    }

    public Dictionary<string, DbTableLookup> Tables { get; }

    public DbSchema Schema { get; }

    public DbTableLookup MasterTableLookup { get; }
    public DbTableLookup DetailTableLookup { get; }

    public DbFieldLookup FieldLookup { get; }
  }
}
