/*
 * Indexes a time-series schema's tables and fields in case-insensitive dictionaries and builds
 * SQL-style names from them. The constructor walks the effective schema once. It then resolves a
 * "Record" master table, a "RecordDetail" detail table and seven fields by fixed ids, and each is
 * null when absent. TryGetFieldName turns a field id into a column expression using GetAlias, and
 * GetFieldName throws where it fails. Static helpers derive sequence, reference-table and column
 * names by concatenation.
 */
using System;
using System.Collections.Generic;
using IxriVex.Serialization;
using static System.StringComparer;
using static System.String;

namespace IxriVex
{
    public class TimeSeriesDbSchemaHelper
    {
        public TimeSeriesDbSchemaHelper(TimeSeriesDbSchema schema)
        {
            Fields = new Dictionary<string, DbField>(OrdinalIgnoreCase);
            Tables = new Dictionary<string, DbTable>(OrdinalIgnoreCase);

            // A null schema leaves both dictionaries empty, so every resolved property below and
            // SourceSchema become null.
            if (schema != null)
            {
                foreach (DbTable table in schema.EffectiveSchema.Tables)
                {
                    // Add throws on a duplicate table name or field id, compared ignoring case, so
                    // field ids must be unique across all tables.
                    Tables.Add(table.Name, table);

                    foreach (DbField field in table.Fields)
                        Fields.Add(field.Id, field);
                }
            }

            // GetValueOrDefault yields null rather than throwing when the name or id is missing.
            MasterTable = Tables.GetValueOrDefault("Record");
            DetailTable = Tables.GetValueOrDefault("RecordDetail");
            MasterDataChannelField = Fields.GetValueOrDefault("F56C317C-3F74-40CC-95EA-68E4784E3F58");
            MasterStartTimeField = Fields.GetValueOrDefault("DD022F56-FF98-452A-851C-6D262EF2E0FD");
            MasterEndTimeField = Fields.GetValueOrDefault("49B2AA60-714B-4F1C-B476-3F60861A065D");
            MasterIdField = Fields.GetValueOrDefault("A6A606EB-17DD-479C-9234-939A5E747615");
            DetailIdField = Fields.GetValueOrDefault("05BBA2EE-556B-4AF5-86EB-76B3F9DA3583");
            DetailMasterIdField = Fields.GetValueOrDefault("9F7DE4C4-8471-4CD2-A914-BFE534130C14");
            DetailTimeField = Fields.GetValueOrDefault("21D6E5F4-9E8A-441B-99A8-02A9891FAAFA");
            SourceSchema = schema?.SourceSchema;
        }

        public DbSchema SourceSchema { get; set; }

        /// <summary>
        /// Yields only the tables that were found, master before detail, so zero, one or two items.
        /// </summary>
        public IEnumerable<DbTable> EnumerateTables()
        {
            if (MasterTable != null)
                yield return MasterTable;

            if (DetailTable != null)
                yield return DetailTable;
        }

        public DbTable MasterTable { get; }

        public DbTable DetailTable { get; }

        public DbField MasterDataChannelField { get; }

        public DbField MasterStartTimeField { get; }

        public DbField MasterEndTimeField { get; }

        public DbField MasterIdField { get; }

        public DbField DetailIdField { get; }

        public DbField DetailMasterIdField { get; }

        public DbField DetailTimeField { get; }

        public Dictionary<string, DbField> Fields { get; }

        public Dictionary<string, DbTable> Tables { get; }

        public static readonly string TempRecId = "TempRecId";
        public static readonly string TempRecUpdate = "TempRecUpdate";

        /// <summary>
        /// For example, table "Record" with column "Id" gives "RecordIdSequence".
        /// </summary>
        public static string GetSequenceName(string table, string column) => $"{table}{column}Sequence";

        /// <summary>
        /// The same inputs give "Record_Id_Values_Sequence", sharing its stem with
        /// GetReferenceTableName.
        /// </summary>
        public static string GetReferenceSequenceName(string table, string column) => $"{table}_{column}_Values_Sequence";

        public static string GetReferenceTableName(string table, string column) => $"{table}_{column}_Values";

        public static string GetReferenceColumnName(string column) => $"{column}_Id";

        /// <summary>
        /// Reference fields are named by their id column, so "Channel" becomes "Channel_Id"; other
        /// fields keep ColumnName.
        /// </summary>
        public static string GetFieldName(DbField field)
        {
            if (field.IsReference)
                return GetReferenceColumnName(field.ColumnName);

            return field.ColumnName;
        }

        /// <summary>
        /// Comparison here is ordinal and case-sensitive, unlike the dictionaries; any other name
        /// serves as its own alias.
        /// </summary>
        public string GetAlias(string tableName)
        {
            if (tableName == "Record")
                return "mt";

            if (tableName == "RecordDetail")
                return "dt";

            return tableName;
        }

        public string GetFieldName(string fieldId)
        {
            if (!TryGetFieldName(fieldId, out string fieldName))
                throw new InvalidOperationException("Unable to get field name");

            return fieldName;
        }

        public bool TryGetFieldName(string fieldId, out string fieldName)
        {
            if (!Fields.TryGetValue(fieldId, out DbField field))
            {
                fieldName = null;
                return false;
            }

            // Reference fields resolve to the Value column of the table that GetReferenceTableName
            // would name, with no alias.
            if (field.IsReference)
            {
                fieldName = $"{field.TableName}_{field.ColumnName}_Values.Value";
                return true;
            }

            string alias = GetAlias(field.TableName);

            // The alias is empty or null only when the field's table name is, and then the bare
            // column is used, with "" for a null column.
            if (IsNullOrEmpty(alias))
                fieldName = field.ColumnName ?? "";
            else
                fieldName = $"{alias}.{field.ColumnName}";

            return true;
        }
    }
}
