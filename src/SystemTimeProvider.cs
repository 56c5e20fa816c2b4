/*
 * Gives the current time in UTC, read from the system clock.
 */
using System;

namespace IxriVex
{
    public class SystemTimeProvider : ICurrentTimeProvider
    {
        public DateTime GetCurrentTime()
        {
            return DateTime.UtcNow;
        }
    }
}
