/*
 * Immutable snapshot of session counts and byte sizes, split into cached and non-cached groups and
 * fixed at construction. TotalOpenSize is not stored but recomputed on each read from the two
 * open-size values.
 */
namespace IxriVex
{
    public class SessionManagerStats
    {
        public long TotalOpenSize => CachedOpenSize + NonCachedOpenSize;

        public long CachedSize { get; }

        public long NonCachedOpenSize { get; }

        public int NonCachedOpenCount { get; }

        public int CachedCount { get; }

        public int CachedOpenCount { get; }

        public long CachedOpenSize { get; }

        public int AvailableCount { get; }

        public int OpenSessions { get; }

        /// <summary>
        /// Parameter order differs from the property order above, so positional callers must follow
        /// this signature.
        /// </summary>
        public SessionManagerStats(long cachedSize, long nonCachedOpenSize, int nonCachedOpenCount, int cachedCount, int cachedOpenCount, long cachedOpenSize, int availableCount, int openSessions)
        {
            CachedSize = cachedSize;
            NonCachedOpenSize = nonCachedOpenSize;
            NonCachedOpenCount = nonCachedOpenCount;
            CachedCount = cachedCount;
            CachedOpenCount = cachedOpenCount;
            CachedOpenSize = cachedOpenSize;
            AvailableCount = availableCount;
            OpenSessions = openSessions;
        }
    }
}
