/*
 * Pairs a source schema with an effective schema, which is the default schema merged with the
 * source. It gives each effective field a column name: the base schema's column first, then "F_"
 * plus the alias when no field in the table or base table already uses it, and lastly a name
 * generated from per-table settings. Create takes over the base schema's table settings before
 * assigning names, and assigns them only when a base schema is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using IxriVex.Serialization;

namespace IxriVex
{
  public class TimeSeriesDbSchema
  {
    public int Version { get; set; }
    public DbSchema SourceSchema { get; set; }
    public DbSchema EffectiveSchema { get; set; }

    private Dictionary<string, TimeSeriesDbTableSettings> TableSettings { get; } = new Dictionary<string, TimeSeriesDbTableSettings>(System.StringComparer.OrdinalIgnoreCase);

    public void AssignColumnProperties(TimeSeriesDbSchema baseSchema = null)
    {
      // With no base schema or no effective base schema, every field is treated as new.
      var lookup = baseSchema?.EffectiveSchema == null ? null : new DbSchemaLookup(baseSchema.EffectiveSchema);
      
      foreach (DbTable table in EffectiveSchema.Tables)
      {
        var baseTable = lookup == null ? null : lookup.Tables.GetValueOrDefault(table.Name);
        
        //
        //  Get table settings
        //
        if(!TableSettings.TryGetValue(table.Name, out var tableSettings))
        {
          tableSettings = new TimeSeriesDbTableSettings();
          TableSettings.Add(table.Name, tableSettings);
        }
        
        foreach (DbField field in table.Fields)
        {
          // Fields are matched to the base table by Id.
          var baseField = baseTable == null ? null : baseTable.Fields.GetValueOrDefault(field.Id);

          //
          //  Set reference flag
          //
          if (baseField != null)
          {
            // Fields without a base match keep their own IsReference value.
            field.IsReference = baseField.IsReference;
          }

          if (string.IsNullOrWhiteSpace(field.ColumnName))
          {
            field.ColumnName = baseField?.ColumnName;

            // An alias "Temp" becomes "F_Temp" only if no field in this table or in the base table
            // already has that column name, compared case-insensitively.
            if (string.IsNullOrWhiteSpace(field.ColumnName))
            {
              //  if Alias is column name check are another column names
              if (string.IsNullOrEmpty(field.Alias) == false && table.Fields.All(x => string.Equals(x.ColumnName, "F_" + field.Alias, StringComparison.OrdinalIgnoreCase) == false) && (baseTable?.DbTable.Fields.All(x => string.Equals(x.ColumnName, "F_" + field.Alias, StringComparison.OrdinalIgnoreCase) == false) ?? true))
              {
                field.ColumnName = "F_" + field.Alias;
              }

              if (string.IsNullOrWhiteSpace(field.ColumnName))
              {
                // Last fallback when there is no base column and the alias is empty or its name is
                // taken.
                field.ColumnName = tableSettings.GenerateColumnName();
              }
            }
          }
        }
      }
    }


    public static TimeSeriesDbSchema Create(DbSchema dbSchema, TimeSeriesDbSchema baseSchema = null)
    {
      var schema = new TimeSeriesDbSchema
      {
        SourceSchema = dbSchema,
        EffectiveSchema = DbSchema.Merge(DbSchema.GetDefaultEffectiveSchema(), dbSchema)
      };

      if (baseSchema != null)
      {
        foreach (var pair in baseSchema.TableSettings)
        {
          // The new schema starts with an empty dictionary, so these keys cannot clash.
          schema.TableSettings.Add(pair.Key, pair.Value);
        }

        schema.AssignColumnProperties(baseSchema);
      }

      return schema;
    }
  }
}
