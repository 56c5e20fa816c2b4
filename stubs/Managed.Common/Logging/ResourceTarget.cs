/*
 * Stand-in for the maker's common library (Managed.Common), which no registry serves: an NLog
 * target that keeps an in-memory log for each started resource id, filled by the events whose
 * scope property ResourceId is that id. A log drops its oldest lines while it is over MaxSize bytes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NLog;
using NLog.Targets;

namespace Managed.Common.Logging
{
    public class ResourceTarget : TargetWithContext
    {
        private readonly Dictionary<int, ResourceLog> _logs = new Dictionary<int, ResourceLog>();

        public ResourceTarget(string name)
        {
            Name = name;
        }

        public int MaxSize { get; set; }

        public void StartLog(int resourceId)
        {
            lock (_logs)
            {
                if (!_logs.ContainsKey(resourceId))
                    _logs.Add(resourceId, new ResourceLog());
            }
        }

        public void RemoveLog(int resourceId)
        {
            lock (_logs)
            {
                _logs.Remove(resourceId);
            }
        }

        /// <summary>
        /// Gives the lines written at or after position from, a running line count of the log, and
        /// the position after the last line.
        /// </summary>
        public bool TryGetLog(int resourceId, long from, out string[] lines, out long pos)
        {
            lock (_logs)
            {
                if (!_logs.TryGetValue(resourceId, out var log))
                {
                    lines = null;
                    pos = 0;
                    return false;
                }

                long first = log.Count - log.Lines.Count;
                lines = log.Lines.Skip((int)System.Math.Max(0, from - first)).ToArray();
                pos = log.Count;
                return true;
            }
        }

        protected override void Write(LogEventInfo logEvent)
        {
            if (!GetScopeContextProperties(logEvent).TryGetValue("ResourceId", out var value) || !int.TryParse(value?.ToString(), out int resourceId))
                return;

            string line = RenderLogEvent(Layout, logEvent);
            lock (_logs)
            {
                if (!_logs.TryGetValue(resourceId, out var log))
                    return;

                log.Lines.Enqueue(line);
                log.Size += Encoding.UTF8.GetByteCount(line);
                log.Count++;
                while (log.Size > MaxSize && log.Lines.Count > 0)
                    log.Size -= Encoding.UTF8.GetByteCount(log.Lines.Dequeue());
            }
        }

        private class ResourceLog
        {
            public readonly Queue<string> Lines = new Queue<string>();
            public long Size;
            public long Count;
        }
    }
}
