/*
 * Builds the SQL of a query over one file: a row is a master record joined with one of its detail
 * records, its time the detail's Time, else the master's StartTime. Values go in as parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxriVex.Serialization;

namespace IxriVex.DatabaseEngine.Infrastructure
{
  public class Query
  {
    public string Sql { get; set; }
    public object[] Parameters { get; set; }
    public SortOrder SortOrder { get; set; }
    /// <summary>
    /// The ids of the fields, in the order of each row's values.
    /// </summary>
    public string[] Fields { get; set; }
  }

  public class DbQueryBuilder
  {
    private readonly TimeSeriesDbSchemaHelper _schema;

    public DbQueryBuilder(TimeSeriesDbSchemaHelper schema)
    {
      _schema = schema;
    }

    /// <summary>
    /// Asks for at most MaxRecords + 1 rows, so that one row more tells that the result was cut.
    /// </summary>
    public Query GetQuery(TimeSeriesDbQueryRequest request, DbSchemaLookup lookup, SortOrder order = SortOrder.Asc)
    {
      var queryRequest = request.QueryRequest;
      var fields = queryRequest.Fields?.Length > 0
        ? queryRequest.Fields.Select(x => GetFieldId(x, lookup)).ToArray()
        : _schema.EnumerateTables().SelectMany(x => x.Fields).Select(x => x.Id).ToArray();
      var joins = _schema.EnumerateTables().SelectMany(t => t.Fields.Where(f => f.IsReference).Select(f =>
      {
        var refTableName = TimeSeriesDbSchemaHelper.GetReferenceTableName(t.Name, f.ColumnName);
        return $" LEFT JOIN {refTableName} ON {refTableName}.Id = {_schema.GetAlias(t.Name)}.{TimeSeriesDbSchemaHelper.GetReferenceColumnName(f.ColumnName)}";
      }));
      var time = $"COALESCE({_schema.GetFieldName(_schema.DetailTimeField.Id)}, {_schema.GetFieldName(_schema.MasterStartTimeField.Id)})";
      var conditions = new List<string>();
      var parameters = new List<object>();

      if (queryRequest.StartTime != null)
      {
        conditions.Add($"{time} >= ?");
        parameters.Add(queryRequest.StartTime.Value);
      }

      if (queryRequest.EndTime != null)
      {
        conditions.Add($"{time} < ?");
        parameters.Add(queryRequest.EndTime.Value);
      }

      if (queryRequest.DataChannels?.Length > 0)
      {
        conditions.Add($"{_schema.GetFieldName(_schema.MasterDataChannelField.Id)} IN ({string.Join(", ", queryRequest.DataChannels.Select(x => "?"))})");
        parameters.AddRange(queryRequest.DataChannels);
      }

      parameters.Add(request.MaxRecords + 1);
      var direction = order == SortOrder.Desc ? "DESC" : "ASC";
      var sql = $"SELECT {string.Join(", ", fields.Select(_schema.GetFieldName))}" +
                $" FROM {_schema.MasterTable.Name} {_schema.GetAlias(_schema.MasterTable.Name)} LEFT JOIN {_schema.DetailTable.Name} {_schema.GetAlias(_schema.DetailTable.Name)}" +
                $" ON {_schema.GetFieldName(_schema.DetailMasterIdField.Id)} = {_schema.GetFieldName(_schema.MasterIdField.Id)}{string.Concat(joins)}" +
                (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : "") +
                $" ORDER BY {time} {direction}, {_schema.GetFieldName(_schema.MasterIdField.Id)} {direction}, {_schema.GetFieldName(_schema.DetailIdField.Id)} {direction}" +
                " LIMIT ?";

      return new Query { Sql = sql, Parameters = parameters.ToArray(), SortOrder = order, Fields = fields };
    }

    private string GetFieldId(string name, DbSchemaLookup lookup)
    {
      if (lookup?.FieldLookup.TryGetField(name, out var field) != true || !_schema.Fields.ContainsKey(field.Id))
        throw new ArgumentException($"Unknown field {name}");

      return field.Id;
    }
  }
}
