/*
 * Defines the row shape of the DbFile index table and the JSON payload kept in its Data column.
 * DbFileIndexRecord properties map by name onto table columns. FieldNames lists the columns
 * written on insert and update, leaving out the auto-assigned Id. Status and Data hold raw stored
 * values, and DbFileStatus and DbFileData give typed views over them.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using IxriVex.Serialization;

namespace IxriVex.IndexDb
{
    public enum DbFileStatus
    {
        Ready,
        Unknown,
        Fatal,
        Empty
    }

    public class DbFileIndexData
    {
        public string[] DataChannels { get; set; }
        public Dictionary<string, long> RecordCounts { get; set; }
    }

    public class DbFileIndexRecord
    {
        /// <summary>
        /// This order sets the column order of the generated INSERT and UPDATE statements. A
        /// property left out of this list is never written.
        /// </summary>
        public static readonly IReadOnlyList<string> FieldNames = new[]
        {
            "Filename",
            "FileLength",
            "Hash",
            "DatabaseUid",
            "StartTime",
            "MaxTime",
            "Data",
            "Status",
            "HResult"
        };

        public long Id { get; set; }
        public string Filename { get; set; }
        public long FileLength { get; set; }
        public string Hash { get; set; }
        public string Data { get; set; }
        public string DatabaseUid { get; set; }
        public long? StartTime { get; set; }
        public long? MaxTime { get; set; }
        public int Status { get; set; }
        public int HResult { get; set; }

        /// <summary>
        /// A plain cast with no range check: a stored Status outside the enum gives an unnamed
        /// DbFileStatus value.
        /// </summary>
        public DbFileStatus DbFileStatus
        {
            get => (DbFileStatus)Status;
            set => Status = (int)value;
        }

        /// <summary>
        /// Reading parses Data on every access. Writing replaces Data with compact single-line
        /// JSON.
        /// </summary>
        public DbFileIndexData DbFileData
        {
            get => Serializer.Deserialize<DbFileIndexData>(Data ?? "");
            set => Data = Serializer.Serialize(value, Formatting.None);
        }

        /// <summary>
        /// Shallow copy. Every field is a string or a number, so the clone shares no mutable state.
        /// </summary>
        public DbFileIndexRecord Clone()
        {
            return (DbFileIndexRecord)MemberwiseClone();
        }
    }
}
