using System;
using System.Threading;

namespace InputStitch
{
    /// <summary>
    /// Runs the input pipeline's tick on a background thread every few milliseconds. A failing
    /// tick is handed to the error callback and the next tick still comes.
    /// </summary>
    internal sealed class InputPipelineScheduler : IDisposable
    {
        private readonly int intervalMs;
        private readonly Action tick;
        private readonly Action<Exception> onError;
        private readonly ManualResetEventSlim stop = new ManualResetEventSlim(false);
        private readonly Thread thread;

        internal InputPipelineScheduler(int intervalMs, Action tick, Action<Exception> onError)
        {
            if (tick == null) throw new ArgumentNullException("tick");
            this.intervalMs = Math.Max(1, intervalMs);
            this.tick = tick;
            this.onError = onError;
            // A background thread does not keep the process alive at exit.
            thread = new Thread(Loop) { IsBackground = true, Name = "InputStitch Input Pipeline" };
        }

        internal void Start()
        {
            thread.Start();
        }

        /// <summary>
        /// Stops the loop and waits briefly for a tick in progress; a tick that disposes its own
        /// scheduler is not waited for.
        /// </summary>
        public void Dispose()
        {
            if (stop.IsSet) return;
            stop.Set();
            if (thread.IsAlive && thread != Thread.CurrentThread) thread.Join(1000);
        }

        private void Loop()
        {
            while (!stop.IsSet)
            {
                try { tick(); }
                catch (Exception ex) { if (onError != null) onError(ex); }
                stop.Wait(intervalMs);
            }
        }
    }
}
