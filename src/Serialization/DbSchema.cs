/*
 * Models a database schema as tables of typed fields and builds the default two-table schema
 * (Record, RecordDetail), whose effective form adds the system fields. Merge and the lookups match
 * names without regard to case: Merge joins tables by name and fields by Id, DbTableLookup indexes
 * one table's fields by Id, and DbFieldLookup indexes every field by both Id and Alias. Merge and
 * GetDefaultEffectiveSchema end with Upgrade, which sets each field's TableName, and AreEqual
 * compares two schemas by their JSON text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace IxriVex.Serialization
{
  public enum DbFieldDataType
  {
    String,
    Int32,
    Int64,
    Double,
    Boolean,
    DateTime
  }

  public class DbField
  {
    public string Id { get; set; }
    public string Alias { get; set; }
    public string TableName { get; set; }
    public string ColumnName { get; set; }
    public DbFieldDataType DataType { get; set; }
    public bool IsReference { get; set; }
    public bool IsKey { get; set; }
    public bool IsNotNull { get; set; }
    public bool IsUnique { get; set; }
    public bool IsSystem { get; set; }

    public DbField Clone()
    {
      return (DbField)MemberwiseClone();
    }
  }

  public class DbTable
  {
    public string Name { get; set; }
    public string Alias { get; set; }
    public List<DbField> Fields { get; set; } = new List<DbField>();
  }

  public class DbSchema
  {
    public List<DbTable> Tables { get; set; } = new List<DbTable>();

    /// <summary>
    /// The system fields that every file has. The ids are those that TimeSeriesDbSchemaHelper
    /// looks up, and the column names those that the SQL of the file names.
    /// </summary>
    public static DbSchema GetDefaultEffectiveSchema()
    {
      // GetDefaultSchema puts Record at index 0 and RecordDetail at index 1, and the two AddRange
      // calls depend on that order.
      var schema = GetDefaultSchema();
      schema.Tables[0].Fields.AddRange(new[]
      {
        SystemField("A6A606EB-17DD-479C-9234-939A5E747615", "Id", "Id", DbFieldDataType.Int64, isKey: true),
        SystemField("F56C317C-3F74-40CC-95EA-68E4784E3F58", "DataChannel", "DataChannel", DbFieldDataType.String, isReference: true),
        SystemField("DD022F56-FF98-452A-851C-6D262EF2E0FD", "StartTime", "StartTime", DbFieldDataType.DateTime),
        SystemField("49B2AA60-714B-4F1C-B476-3F60861A065D", "EndTime", "EndTime", DbFieldDataType.DateTime)
      });
      // The detail key has alias DetailId but column Id, the same column name as Record's key, so
      // the two keys are told apart by Id and alias.
      schema.Tables[1].Fields.AddRange(new[]
      {
        SystemField("05BBA2EE-556B-4AF5-86EB-76B3F9DA3583", "DetailId", "Id", DbFieldDataType.Int64, isKey: true),
        SystemField("9F7DE4C4-8471-4CD2-A914-BFE534130C14", "RecordId", "RecordId", DbFieldDataType.Int64),
        SystemField("21D6E5F4-9E8A-441B-99A8-02A9891FAAFA", "Time", "Time", DbFieldDataType.DateTime)
      });
      schema.Upgrade();
      return schema;
    }

    /// <summary>
    /// The source schema of a new file: the two tables, no user field.
    /// </summary>
    public static DbSchema GetDefaultSchema()
    {
      return new DbSchema { Tables = { new DbTable { Name = "Record" }, new DbTable { Name = "RecordDetail" } } };
    }

    /// <summary>
    /// Copies of a's tables and fields, with b's added: tables matched by name, fields by Id.
    /// </summary>
    public static DbSchema Merge(DbSchema a, DbSchema b)
    {
      var result = new DbSchema();

      // Null schemas or null table lists count as empty. Because a's tables come first, a's name
      // and Alias are kept for a table both schemas name, and a's copy of a shared field Id wins.
      // For example, if a has Record {temp} and b has record {temp, op}, the result has one Record
      // with a's temp and b's op.
      foreach (var table in (a?.Tables ?? new List<DbTable>()).Concat(b?.Tables ?? new List<DbTable>()))
      {
        var target = result.Tables.FirstOrDefault(x => string.Equals(x.Name, table.Name, StringComparison.OrdinalIgnoreCase));
        if (target == null)
        {
          target = new DbTable { Name = table.Name, Alias = table.Alias };
          result.Tables.Add(target);
        }

        foreach (var field in table.Fields ?? new List<DbField>())
        {
          // This check also drops a second field with the same Id inside a single table.
          if (target.Fields.Any(x => string.Equals(x.Id, field.Id, StringComparison.OrdinalIgnoreCase)))
            continue;

          // Every DbField property is a string, enum or bool, so the shallow copy shares nothing
          // mutable, and the Upgrade below changes the copies, not a or b.
          target.Fields.Add(field.Clone());
        }
      }

      result.Upgrade();
      return result;
    }

    public static bool AreEqual(DbSchema a, DbSchema b)
    {
      // The order of tables and fields and every property, TableName included, take part in the
      // comparison, so the same fields in another order are unequal.
      return Serializer.Serialize(a, Formatting.None) == Serializer.Serialize(b, Formatting.None);
    }

    /// <summary>
    /// Fills in what a stored schema lacks: each field's TableName.
    /// </summary>
    public void Upgrade()
    {
      foreach (var table in Tables)
      {
        foreach (var field in table.Fields)
          field.TableName = table.Name;
      }
    }

    /// <summary>
    /// TableName is left null here, and Upgrade fills it in.
    /// </summary>
    private static DbField SystemField(string id, string alias, string columnName, DbFieldDataType dataType, bool isKey = false, bool isReference = false)
    {
      return new DbField { Id = id, Alias = alias, ColumnName = columnName, DataType = dataType, IsKey = isKey, IsReference = isReference, IsSystem = true };
    }
  }

  public class DbTableLookup
  {
    public DbTableLookup(DbTable dbTable)
    {
      DbTable = dbTable;
      Fields = new Dictionary<string, DbField>(StringComparer.OrdinalIgnoreCase);

      foreach (var field in dbTable.Fields)
        Fields[field.Id] = field;
    }

    public DbTable DbTable { get; }

    /// <summary>
    /// The table's fields, keyed by Id.
    /// </summary>
    public Dictionary<string, DbField> Fields { get; }
  }

  public class DbFieldLookup
  {
    private readonly Dictionary<string, DbField> _fields = new Dictionary<string, DbField>(StringComparer.OrdinalIgnoreCase);

    public DbFieldLookup(DbSchema dbSchema)
    {
      foreach (var field in dbSchema.Tables.SelectMany(x => x.Fields))
      {
        // TryAdd keeps the first entry for a key, and Ids and aliases share one key space, so when
        // two fields have the alias Same, looking up Same finds the one listed first.
        _fields.TryAdd(field.Id, field);
        if (!string.IsNullOrEmpty(field.Alias))
          _fields.TryAdd(field.Alias, field);
      }
    }

    /// <summary>
    /// Finds a field by its Id or Alias, in any letter case.
    /// </summary>
    public bool TryGetField(string name, out DbField field)
    {
      return _fields.TryGetValue(name, out field);
    }
  }
}
