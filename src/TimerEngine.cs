/*
 * Measures elapsed time against a monotonic tick source. TimerEngine banks ticks from earlier runs
 * in accumulated and keeps the timestamp of the current run's start. All of this state sits under
 * one lock, so each member sees a consistent set of values.
 */
using System;
using System.Diagnostics;

namespace InputStitch
{
    /// <summary>
    /// A monotonic tick source: Timestamp counts ticks, Frequency is ticks per second.
    /// </summary>
    internal interface ITimerClock
    {
        long Timestamp{get;}
        long Frequency{get;}
    }
    internal sealed class TimerStopwatchClock:ITimerClock
    {
        public long Timestamp{get{return Stopwatch.GetTimestamp();}}
        public long Frequency{get{return Stopwatch.Frequency;}}
    }
    internal sealed class TimerEngine
    {
        private readonly ITimerClock clock;
        private readonly object gate=new object();
        private long accumulated;
        private long started;
        private bool running;
        internal TimerEngine():this(new TimerStopwatchClock()){}
        internal TimerEngine(ITimerClock source)
        {
            // A non-positive Frequency would make the division in Elapsed meaningless, so it is
            // rejected here.
            if(source==null || source.Frequency<=0)throw new ArgumentException("A monotonic clock is required.");
            clock=source;
        }
        internal bool IsRunning
        {
            get{lock(gate)return running;}
        }
        internal TimeSpan Elapsed
        {
            get
            {
                lock(gate)
                {
                    // Clamps to zero if the clock reports a time before started.
                    long live=running?Math.Max(0,clock.Timestamp-started):0;
                    // Converts clock ticks to 100 ns TimeSpan ticks. With Frequency 10,000,000 and
                    // 25,000,000 total ticks, the result is 25,000,000, or 2.5 s. Double
                    // arithmetic avoids long overflow, and results past TimeSpan.MaxValue
                    // saturate.
                    double value=((double)accumulated+live)*10000000.0/clock.Frequency;
                    return value>=TimeSpan.MaxValue.Ticks?TimeSpan.MaxValue:TimeSpan.FromTicks((long)value);
                }
            }
        }
        internal void Start()
        {
            lock(gate){if(running)return;started=clock.Timestamp;running=true;}
        }
        internal void Pause()
        {
            // Folds the live span into accumulated, so a later Start continues from the banked
            // total.
            lock(gate){if(!running)return;accumulated+=Math.Max(0,clock.Timestamp-started);running=false;}
        }
        internal void Reset(){lock(gate){accumulated=0;started=0;running=false;}}
    }
}
