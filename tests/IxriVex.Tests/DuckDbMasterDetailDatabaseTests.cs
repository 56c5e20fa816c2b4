/*
 * Tests that write master and detail records to a DuckDb file and read them back, checking rows,
 * sort order, counts, metadata, and the columns after the file is reopened with a changed schema.
 * Schema builds a source schema with user fields on Record only. Query wraps a field list in a
 * request whose schema lookup comes from the effective schema, and Columns lists Record's columns
 * through information_schema.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxriVex.DuckDb;
using IxriVex.Serialization;
using Xunit;

namespace IxriVex.Tests
{
    public class DuckDbMasterDetailDatabaseTests
    {
        /// <summary>
        /// A fixed UTC base time, so every expected time is an exact offset from it.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2026, 12, 18, 10, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void WritesAndQueriesAFile()
        {
            var path = Path.Combine(TestFolder.Create(), "a.duckdb");
            // Writes name these fields by Id (temp, op), while queries name them by alias (Temp,
            // Operator).
            var schema = Schema(new DbField { Id = "temp", Alias = "Temp", DataType = DbFieldDataType.Double }, new DbField { Id = "op", Alias = "Operator", IsReference = true });
            string uid;
            using (var db = new DuckDbMasterDetailDatabase(path))
            {
                db.Initialize();
                db.SetSchema(schema);
                db.SetStartTime(T0);
                var transactions = new Dictionary<string, long>();
                db.Write(new[]
                {
                    new WriteRequest
                    {
                        TransactionId = "a",
                        MasterRecord = new MasterRecord { DataChannel = "ch1", StartTime = T0, EndTime = T0.AddMinutes(5), Fields = new() { ["temp"] = 21.5, ["op"] = "bob" } },
                        DetailRecords = new() { new DetailRecord { Time = T0.AddMinutes(1) }, new DetailRecord { Time = T0.AddMinutes(2) } }
                    },
                    new WriteRequest { TransactionId = "b", MasterRecord = new MasterRecord { DataChannel = "ch2", StartTime = T0.AddMinutes(10), Fields = new() { ["temp"] = 3.0 } } }
                }, ref transactions);
                // Request a has an EndTime and is not kept. Request b has none, so it stays open
                // in the map under its transaction id.
                Assert.Equal(new[] { "b" }, transactions.Keys);
                // A later request with the same transaction id and only an EndTime closes b. The
                // rows below show that b keeps ch2 and 3.0 from its first write.
                db.Write(new[] { new WriteRequest { TransactionId = "b", MasterRecord = new MasterRecord { EndTime = T0.AddMinutes(20) } } }, ref transactions);
                Assert.Empty(transactions);

                var asc = Query(db, schema, SortOrder.Asc, 10, "Time", "StartTime", "EndTime", "DataChannel", "Temp", "Operator");
                // Aliases go in, and the field Ids come back in the order asked: first the system
                // ids of Time, StartTime, EndTime and DataChannel, then temp and op.
                Assert.Equal(new[] { "21D6E5F4-9E8A-441B-99A8-02A9891FAAFA", "DD022F56-FF98-452A-851C-6D262EF2E0FD", "49B2AA60-714B-4F1C-B476-3F60861A065D", "F56C317C-3F74-40CC-95EA-68E4784E3F58", "temp", "op" }, asc.Query.Fields);
                // There is one row per detail record, with the master's values repeated in each.
                Assert.Equal(new object[] { T0.AddMinutes(1), T0, T0.AddMinutes(5), "ch1", 21.5, "bob" }, asc.Rows[0]);
                Assert.Equal(new object[] { T0.AddMinutes(2), T0, T0.AddMinutes(5), "ch1", 21.5, "bob" }, asc.Rows[1]);
                // A master with no details still gives one row, with a null Time. Because op was
                // never written for b, Operator is null.
                Assert.Equal(new object[] { null, T0.AddMinutes(10), T0.AddMinutes(20), "ch2", 3.0, null }, asc.Rows[2]);

                var desc = Query(db, schema, SortOrder.Desc, 1, "Time", "StartTime");
                Assert.Equal(SortOrder.Desc, desc.Query.SortOrder);
                // Sorting descending by start time puts b first, followed by a's later detail.
                Assert.Equal(new object[] { null, T0.AddMinutes(10) }, desc.Rows[0]);
                Assert.Equal(new object[] { T0.AddMinutes(2), T0 }, desc.Rows[1]);

                // This equals b's EndTime from the second write, the latest time written.
                Assert.Equal(T0.AddMinutes(20), db.GetMaxTime());
                Assert.Equal(T0, db.GetStartTime());
                Assert.Equal(new[] { "ch1", "ch2" }, db.GetDataChannels());
                Assert.Equal(2, db.GetRecordCount("Record"));
                Assert.Equal(2, db.GetCounts()["RecordDetail"]);
                // The query uses a positional ? parameter. Only b starts at or after T0 plus one
                // minute, and the count comes back as a long.
                Assert.Equal(new[] { new object[] { 1L } }, db.Query("SELECT COUNT(*) FROM Record WHERE StartTime >= ?", new object[] { T0.AddMinutes(1) }, default));
                Assert.True(db.QueryDbSize().FileSize > 0);
                db.CheckPoint();
                // The uid is kept so the test can check that it survives reopening the file.
                uid = db.GetDatabaseUid();
            }

            using (var db = new DuckDbMasterDetailDatabase(path))
            {
                db.Initialize();
                Assert.Equal(uid, db.GetDatabaseUid());
                db.SetSchema(Schema(new DbField { Id = "op", Alias = "Operator", IsReference = true }));
                // After reopening with a schema that leaves temp out, the asserts find no F_Temp
                // column and find F_Operator_Id for the reference field op.
                Assert.DoesNotContain("F_Temp", Columns(db));
                Assert.Contains("F_Operator_Id", Columns(db));
            }
        }

        [Fact]
        public void GivesANewFieldAnUnusedColumnAfterReopening()
        {
            var path = Path.Combine(TestFolder.Create(), "a.duckdb");
            var first = new DbField { Id = "first", DataType = DbFieldDataType.Int32 };
            using (var db = new DuckDbMasterDetailDatabase(path))
            {
                db.Initialize();
                db.SetSchema(Schema(first));
            }

            using (var db = new DuckDbMasterDetailDatabase(path))
            {
                db.Initialize();
                // The fields third and fourth share the alias Same. Each must still get its own
                // column, next to the column made for first in the earlier session.
                var schema = Schema(first, new DbField { Id = "second", DataType = DbFieldDataType.Int32 }, new DbField { Id = "third", Alias = "Same", DataType = DbFieldDataType.Int32 }, new DbField { Id = "fourth", Alias = "Same", DataType = DbFieldDataType.Int32 });
                db.SetSchema(schema);
                var transactions = new Dictionary<string, long>();
                db.Write(new[] { new WriteRequest { TransactionId = "a", MasterRecord = new MasterRecord { StartTime = T0, EndTime = T0, Fields = new() { ["first"] = 1, ["second"] = 2, ["third"] = 3, ["fourth"] = 4 } } } }, ref transactions);
                // Queried by Id, each Int32 value comes back as an int from its own column.
                Assert.Equal(new object[] { 1, 2, 3, 4 }, Query(db, schema, SortOrder.Asc, 1, "first", "second", "third", "fourth").Rows.Single());
            }
        }

        [Fact]
        public void StoresJsonNumbersIntoTheirColumnsAndRefusesAnUnknownField()
        {
            using var db = new DuckDbMasterDetailDatabase(Path.Combine(TestFolder.Create(), "a.duckdb"));
            db.Initialize();
            var schema = Schema(new DbField { Id = "count", DataType = DbFieldDataType.Int32 }, new DbField { Id = "ratio", DataType = DbFieldDataType.Double });
            db.SetSchema(schema);
            // Json.NET reads 7 and 2 into the object dictionary as longs, so Write must fit them
            // to the Int32 and Double columns, and 7 and 2.0 come back.
            var request = Serializer.Deserialize<WriteRequest>("{\"TransactionId\":\"a\",\"MasterRecord\":{\"StartTime\":\"2026-12-18T10:00:00Z\",\"EndTime\":\"2026-12-18T10:00:00Z\",\"Fields\":{\"count\":7,\"ratio\":2}}}");
            var transactions = new Dictionary<string, long>();
            db.Write(new[] { request }, ref transactions);

            Assert.Equal(new object[] { 7, 2.0 }, Query(db, schema, SortOrder.Asc, 1, "count", "ratio").Rows.Single());
            // A field name that matches no Id or alias throws an ArgumentException whose message
            // names it.
            Assert.Contains("missing", Assert.Throws<ArgumentException>(() => Query(db, schema, SortOrder.Asc, 1, "missing")).Message);
        }

        private static DbSchema Schema(params DbField[] fields)
        {
            return new DbSchema { Tables = { new DbTable { Name = "Record", Fields = fields.ToList() } } };
        }

        private static TimeSeriesDbQueryResponse Query(DuckDbMasterDetailDatabase db, DbSchema schema, SortOrder order, int maxRecords, params string[] fields)
        {
            var request = new QueryRequest { Fields = fields, TimeSortOrder = order, MaxRecords = maxRecords };
            // MaxRecords is set both on the inner QueryRequest and on the outer request.
            return db.Query(new TimeSeriesDbQueryRequest { QueryRequest = request, SchemaLookup = new DbSchemaLookup(TimeSeriesDbSchema.Create(schema).EffectiveSchema), MaxRecords = maxRecords });
        }

        private static string[] Columns(DuckDbMasterDetailDatabase db)
        {
            return db.Query("SELECT column_name FROM information_schema.columns WHERE table_name = 'Record'", null, default).Select(x => (string)x[0]).ToArray();
        }
    }
}
