/*
 * Stand-in for the maker's common library (Managed.Common), which no registry serves: the duration
 * logging extensions on NLog's Logger that the project calls.
 */
using System;
using System.Diagnostics;
using NLog;

namespace Managed.Common.Logging
{
    public static class LoggerExtensions
    {
        public static IDisposable LogDuration(this Logger logger, LogLevel level, string name)
        {
            return new Duration(logger, level, x => $"{name}: {x.TotalMilliseconds}ms");
        }

        public static IDisposable TraceDuration(this Logger logger)
        {
            return TraceDuration(logger, x => $"{x.TotalMilliseconds}ms");
        }

        public static IDisposable TraceDuration(this Logger logger, string name)
        {
            return new Duration(logger, LogLevel.Trace, x => $"{name}: {x.TotalMilliseconds}ms");
        }

        public static IDisposable TraceDuration(this Logger logger, Func<TimeSpan, string> message)
        {
            return new Duration(logger, LogLevel.Trace, message);
        }

        private sealed class Duration : IDisposable
        {
            private readonly Logger _logger;
            private readonly LogLevel _level;
            private readonly Func<TimeSpan, string> _message;
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

            public Duration(Logger logger, LogLevel level, Func<TimeSpan, string> message)
            {
                _logger = logger;
                _level = level;
                _message = message;
            }

            public void Dispose()
            {
                if (_logger.IsEnabled(_level))
                    _logger.Log(_level, _message(_stopwatch.Elapsed));
            }
        }
    }
}
