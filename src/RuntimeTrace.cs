using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace InputStitch
{
    /// <summary>
    /// The latest runtime events (trigger edges, starts, stops, failures) for the diagnostics
    /// windows. Only the newest entries are kept, so a long session cannot grow it.
    /// </summary>
    internal sealed class RuntimeTrace
    {
        private const int Capacity = 200;
        private readonly object sync = new object();
        private readonly Queue<string> entries = new Queue<string>();

        internal void Add(string kind, string detail)
        {
            string line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + kind + (string.IsNullOrEmpty(detail) ? "" : " " + detail);
            lock (sync)
            {
                if (entries.Count == Capacity) entries.Dequeue();
                entries.Enqueue(line);
            }
        }

        /// <summary>
        /// The kept entries, oldest first, under a header with their count.
        /// </summary>
        internal string Snapshot()
        {
            StringBuilder text = new StringBuilder();
            lock (sync)
            {
                text.Append("RuntimeTrace: ").Append(entries.Count);
                foreach (string line in entries) text.AppendLine().Append("  ").Append(line);
            }
            return text.ToString();
        }
    }

    /// <summary>
    /// How regularly a periodic tick runs and how long its work takes, for the diagnostics
    /// windows: Begin marks a tick's start and End its finish.
    /// </summary>
    internal sealed class TickCadenceStats
    {
        private readonly object sync = new object();
        private long ticks;
        private long lastBegin;
        private long intervalTotal;
        private long intervalMax;
        private long workTotal;
        private long workMax;

        internal long Begin()
        {
            long now = Stopwatch.GetTimestamp();
            lock (sync)
            {
                if (lastBegin != 0)
                {
                    long interval = now - lastBegin;
                    intervalTotal += interval;
                    intervalMax = Math.Max(intervalMax, interval);
                }
                lastBegin = now;
            }
            return now;
        }

        internal void End(long started)
        {
            long work = Stopwatch.GetTimestamp() - started;
            lock (sync)
            {
                ticks++;
                workTotal += work;
                workMax = Math.Max(workMax, work);
            }
        }

        internal string Describe(string name)
        {
            lock (sync)
            {
                if (ticks == 0) return name + ": no ticks";
                return name + ": ticks=" + ticks
                    + "; interval avg=" + Milliseconds(intervalTotal / Math.Max(1, ticks - 1)) + "ms max=" + Milliseconds(intervalMax)
                    + "ms; work avg=" + Milliseconds(workTotal / ticks) + "ms max=" + Milliseconds(workMax) + "ms";
            }
        }

        private static string Milliseconds(long timestampTicks)
        {
            return (timestampTicks * 1000.0 / Stopwatch.Frequency).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
