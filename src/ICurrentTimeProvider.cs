/*
 * Supplies the current time through an interface, so the clock can be swapped.
 */
using System;

namespace IxriVex
{
    public interface ICurrentTimeProvider
    {
        DateTime GetCurrentTime();
    }
}
