/*
 * A time slot from StartTime to StartTime plus the interval, holding its database files in the
 * order they were added. Clone copies the list, so adding to or removing from the clone leaves
 * this slot's list unchanged.
 */
using System;
using System.Collections.Generic;

namespace IxriVex
{
    public class DbInterval
    {
        private readonly List<DbFile> _files = new List<DbFile>();

        public DbInterval(DateTime startTime, TimeSpan interval)
        {
            StartTime = startTime;
            EndTime = startTime + interval;
        }

        public DateTime StartTime { get; }
        public DateTime EndTime { get; }
        public int Count => _files.Count;
        public IReadOnlyList<DbFile> Files => _files;

        public void Add(DbFile dbFile)
        {
            _files.Add(dbFile);
        }

        public void Remove(DbFile dbFile)
        {
            _files.Remove(dbFile);
        }

        public DbInterval Clone()
        {
            var clone = new DbInterval(StartTime, EndTime - StartTime);
            clone._files.AddRange(_files);
            return clone;
        }
    }
}
