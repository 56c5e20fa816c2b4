using System;
using System.Threading;

namespace IxriVex
{
  public static class Extensions
  {
    /// <summary>
    /// A Utc value as is, a Local one converted, an Unspecified one marked Utc.
    /// </summary>
    public static DateTime AsUtc(this DateTime dateTime)
    {
      switch (dateTime.Kind)
      {
        case DateTimeKind.Local:
          return dateTime.ToUniversalTime();
        case DateTimeKind.Unspecified:
          return DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
        default:
          return dateTime;
      }
    }


    /// <summary>
    /// Enters the lock in the given mode; disposing the result exits it.
    /// </summary>
    public static IDisposable AcquireLock(this ReaderWriterLockSlim readerWriterLock, LockMode mode)
    {
      switch (mode)
      {
        case LockMode.Read:
          readerWriterLock.EnterReadLock();
          return new Releaser(readerWriterLock.ExitReadLock);
        case LockMode.Write:
          readerWriterLock.EnterWriteLock();
          return new Releaser(readerWriterLock.ExitWriteLock);
        default:
          readerWriterLock.EnterUpgradeableReadLock();
          return new Releaser(readerWriterLock.ExitUpgradeableReadLock);
      }
    }


    private sealed class Releaser : IDisposable
    {
      private Action _exit;

      public Releaser(Action exit)
      {
        _exit = exit;
      }

      public void Dispose()
      {
        _exit?.Invoke();
        _exit = null;
      }
    }
  }
}
