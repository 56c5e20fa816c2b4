/*
 * Groups DbFile objects into fixed-length time buckets keyed by each bucket's start time, and also
 * indexes them by path without regard to case. AddFile records a file in the path index and in the
 * bucket holding its StartTime, creating that bucket if needed. Remove undoes both and drops a
 * bucket once it becomes empty. The sorted map keeps buckets in time order so range queries can
 * stop early. Clone copies the path index and calls Clone on every bucket.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace IxriVex
{
    public class DbIntervals
    {
        // Fields
        private readonly TimeSpan _interval;
        private readonly Dictionary<string, DbFile> _files = new Dictionary<string, DbFile>(StringComparer.OrdinalIgnoreCase);
        private readonly SortedDictionary<DateTime, DbInterval> _map = new SortedDictionary<DateTime, DbInterval>();

        // Constructors
        public DbIntervals(TimeSpan interval)
        {
            _interval = interval;
        }

        private DbIntervals(DbIntervals dbIntervals)
        {
            _interval = dbIntervals._interval;
            _files = new Dictionary<string, DbFile>(dbIntervals._files, StringComparer.OrdinalIgnoreCase);
            _map = new SortedDictionary<DateTime, DbInterval>(dbIntervals._map.ToDictionary(x => x.Key, x => x.Value.Clone()));
        }

        // Methods
        public void AddFile(DbFile dbFile)
        {
            // The path index is filled first, so a duplicate path throws here before any bucket is
            // created or changed.
            _files.Add(dbFile.Path, dbFile);
            GetOrAddInterval(dbFile.StartTime).Add(dbFile);
        }

        public DbInterval AddInterval(DateTime dateTime)
        {
            DbInterval dbInterval = new DbInterval(GetIntervalStartTime(dateTime), _interval);
            // Throws if a bucket with the same truncated start already exists.
            _map.Add(dbInterval.StartTime, dbInterval);

            return dbInterval;
        }

        public void Clear()
        {
            _files.Clear();
            _map.Clear();
        }

        public DbIntervals Clone()
        {
            return new DbIntervals(this);
        }

        public DbFile GetFile(string path)
        {
            if (_files.TryGetValue(path, out DbFile dbFile))
                return dbFile;

            return null;
        }

        public DbFile GetFileById(string id)
        {
            // Linear scan over all files; the first match in dictionary order wins.
            return _files.Values.FirstOrDefault(x => x.DatabaseFileId == id);
        }

        public DbInterval GetInterval(DateTime dateTime)
        {
            DateTime intervalStartTime = GetIntervalStartTime(dateTime);

            return _map.GetValueOrDefault(intervalStartTime);
        }

        public DbInterval[] GetIntervals(DateTime? minTime = null, DateTime? maxTime = null)
        {
            // Both bounds rely on the map's ascending order. A null bound makes its comparison
            // false, so a null minTime skips nothing and a null maxTime keeps every remaining
            // bucket. Callers get clones, not the stored buckets.
            return _map.Values
                .SkipWhile(x => x.EndTime < minTime)
                .TakeWhile(x => !(x.StartTime >= maxTime))
                .Select(x => x.Clone())
                .ToArray();
        }

        public DateTime GetIntervalStartTime(DateTime dateTime)
        {
            return GetIntervalStartTime(dateTime, _interval);
        }

        public static DateTime GetIntervalStartTime(DateTime dateTime, TimeSpan interval)
        {
            // Integer division truncates to a multiple of the interval, e.g. with a one-hour
            // interval 10:47:30 becomes 10:00:00; the Kind is kept. A zero interval divides by
            // zero.
            long ticks = dateTime.Ticks / interval.Ticks * interval.Ticks;

            return new DateTime(ticks, dateTime.Kind);
        }

        public void Remove(DbFile dbFile)
        {
            if (dbFile == null)
                throw new ArgumentNullException(nameof(dbFile));

            // Only this exact instance is accepted, not another file that shares its path.
            if (!_files.TryGetValue(dbFile.Path, out DbFile value) || value != dbFile)
                throw new InvalidEnumArgumentException();

            _files.Remove(dbFile.Path);

            // Remove file from interval

            DateTime intervalStartTime = GetIntervalStartTime(dbFile.StartTime);

            // With no matching bucket, only the path entry is removed.
            if (!_map.TryGetValue(intervalStartTime, out DbInterval interval))
                return;

            interval.Remove(dbFile);
            // Empty buckets are dropped so range queries do not return them.
            if (interval.Count == 0)
                _map.Remove(intervalStartTime);
        }

        private DbInterval GetOrAddInterval(DateTime dateTime)
        {
            DateTime intervalStartTime = GetIntervalStartTime(dateTime);

            if (!_map.TryGetValue(intervalStartTime, out DbInterval result))
            {
                result = new DbInterval(intervalStartTime, _interval);

                _map.Add(result.StartTime, result);
            }

            return result;
        }
    }
}
