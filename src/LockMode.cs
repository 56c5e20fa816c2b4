/*
 * Lists the lock modes that IndexDatabase.AcquireLock accepts.
 */
#nullable enable
using IxriVex.IndexDb;

namespace IxriVex
{
    public enum LockMode
    {
        Read,
        Write,
        UpgradableRead,
    }
}
