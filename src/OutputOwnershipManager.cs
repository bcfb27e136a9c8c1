using System;
using System.Collections.Generic;

namespace InputStitch
{
    /// <summary>
    /// Stands before the output backend and counts who holds what: each source (a macro run, a
    /// held mapping, the idle gamepad, the router) presses and releases under its own id, an
    /// input goes down when its first holder presses it and comes up when its last holder lets
    /// go. Wheel steps have no held state and pass straight through.
    /// </summary>
    internal sealed class OutputOwnershipManager
    {
        private sealed class Source
        {
            internal bool Suspended;
            internal readonly Dictionary<string, InputSpec> Held = new Dictionary<string, InputSpec>();
        }

        private readonly object sync = new object();
        private readonly IOutputBackend backend;
        private readonly Dictionary<string, Source> sources = new Dictionary<string, Source>();
        /// <summary>The input as last sent down for each held key.</summary>
        private readonly Dictionary<string, InputSpec> merged = new Dictionary<string, InputSpec>();
        private long version;
        private string lastReason = "";

        internal OutputOwnershipManager(IOutputBackend backend)
        {
            if (backend == null) throw new ArgumentNullException("backend");
            this.backend = backend;
        }

        /// <summary>
        /// A key another source already holds is not pressed again, except a gamepad control
        /// whose value changes. A suspended source presses nothing.
        /// </summary>
        internal void SetDown(string sourceId, InputSpec input)
        {
            lock (sync)
            {
                Source source;
                if (sources.TryGetValue(sourceId, out source) && source.Suspended) return;
                if (!InputSender.IsHoldable(input))
                {
                    Send(input, true);
                    return;
                }
                string key = MacroExecutionPlan.KeyForInput(input);
                InputSpec current;
                if (!merged.TryGetValue(key, out current) || (input.Kind == InputKind.Gamepad && !MacroExecutor.SameGamepadState(current, input)))
                {
                    Send(input, true);
                    merged[key] = input.Clone();
                }
                GetSource(sourceId).Held[key] = input.Clone();
                Changed("down:" + sourceId);
            }
        }

        /// <summary>
        /// The input is released when no other source holds it, also when this source did not
        /// hold it, so an Up step can free a key that is stuck.
        /// </summary>
        internal void SetUp(string sourceId, InputSpec input)
        {
            lock (sync)
            {
                if (!InputSender.IsHoldable(input))
                {
                    Send(input, false);
                    return;
                }
                string key = MacroExecutionPlan.KeyForInput(input);
                Source source;
                if (sources.TryGetValue(sourceId, out source))
                {
                    source.Held.Remove(key);
                    if (source.Held.Count == 0 && !source.Suspended) sources.Remove(sourceId);
                }
                Changed("up:" + sourceId);
                if (!IsHeldByAny(key))
                {
                    merged.Remove(key);
                    Send(input, false);
                }
            }
        }

        /// <summary>
        /// Releases what the source holds and keeps it from pressing anything more, so a run that
        /// is still winding down cannot press again after its layer was switched away.
        /// </summary>
        internal void SuspendSource(string sourceId)
        {
            lock (sync)
            {
                Source source = GetSource(sourceId);
                source.Suspended = true;
                List<string> keys = new List<string>(source.Held.Keys);
                source.Held.Clear();
                Changed("suspend:" + sourceId);
                Release(keys);
            }
        }

        /// <summary>
        /// Forgets every source and releases every held input; a held gamepad control also
        /// returns the whole virtual pad to neutral.
        /// </summary>
        internal void ClearAll(string reason)
        {
            lock (sync)
            {
                bool gamepad = false;
                foreach (InputSpec input in merged.Values) gamepad |= input.Kind == InputKind.Gamepad;
                sources.Clear();
                Changed(reason ?? "clear");
                try
                {
                    Release(new List<string>(merged.Keys));
                }
                finally
                {
                    if (gamepad) Send(null, false);
                }
            }
        }

        internal OutputOwnershipSnapshot Snapshot()
        {
            lock (sync)
            {
                OutputOwnershipSnapshot snapshot = new OutputOwnershipSnapshot { Version = version, LastReason = lastReason };
                foreach (KeyValuePair<string, Source> pair in sources)
                {
                    OutputSourceSnapshot source = new OutputSourceSnapshot { SourceId = pair.Key, Suspended = pair.Value.Suspended };
                    foreach (InputSpec input in pair.Value.Held.Values) source.Contributions.Add(input.Clone());
                    snapshot.Sources.Add(source);
                }
                foreach (InputSpec input in merged.Values) snapshot.Merged.Add(input.Clone());
                return snapshot;
            }
        }

        private Source GetSource(string sourceId)
        {
            Source source;
            if (!sources.TryGetValue(sourceId, out source))
            {
                source = new Source();
                sources.Add(sourceId, source);
            }
            return source;
        }

        private bool IsHeldByAny(string key)
        {
            foreach (Source source in sources.Values)
            {
                if (source.Held.ContainsKey(key)) return true;
            }
            return false;
        }

        /// <summary>
        /// Sends the release of each key no source holds any more, trying all of them even when
        /// one fails; the first failure is thrown afterwards.
        /// </summary>
        private void Release(List<string> keys)
        {
            OutputOwnershipException failure = null;
            foreach (string key in keys)
            {
                InputSpec input;
                if (IsHeldByAny(key) || !merged.TryGetValue(key, out input)) continue;
                merged.Remove(key);
                try { Send(input, false); }
                catch (OutputOwnershipException ex) { failure = failure ?? ex; }
            }
            if (failure != null) throw failure;
        }

        /// <summary>
        /// A null input stands for the whole virtual gamepad, which is returned to neutral.
        /// </summary>
        private void Send(InputSpec input, bool down)
        {
            try
            {
                if (input == null) backend.NeutralizeGamepad();
                else if (down) backend.SendDown(input);
                else backend.SendUp(input);
            }
            catch (Exception ex)
            {
                string what = input == null ? "the virtual gamepad" : InputNames.FormatInput(input);
                throw new OutputOwnershipException((down ? "Pressing " : "Releasing ") + what + " failed", ex);
            }
        }

        private void Changed(string reason)
        {
            version++;
            lastReason = reason;
        }

    }

    internal sealed class OutputOwnershipException : Exception
    {
        public OutputOwnershipException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Snapshot fields start non-null, so readers need no null checks on an unfilled snapshot.
    /// </summary>
    internal sealed class OutputSourceSnapshot
    {
        public string SourceId = "";
        public bool Suspended;
        public List<InputSpec> Contributions = new List<InputSpec>();
    }

    internal sealed class OutputOwnershipSnapshot
    {
        public long Version;
        public string LastReason = "";
        public List<OutputSourceSnapshot> Sources = new List<OutputSourceSnapshot>();
        public List<InputSpec> Merged = new List<InputSpec>();
    }
}
