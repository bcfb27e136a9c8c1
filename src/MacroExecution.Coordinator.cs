/*
 * Tracks macro runs and their pending triggers under a lock object supplied by the owner, runs
 * macro bodies on a small pool of reusable threads, and precomputes the inputs each step will
 * send. A trigger is queued as a ticket, and a run is admitted by TryRegister, which assigns its
 * id. The running code reports progress through BeginExecution, SetIteration, BeginStep and
 * SetSingleStepWaiting, and the run leaves the tables through Finish. Stop requests set the run's
 * Stop event and wake its step gate. MacroWorkItem lets callers block until a body has run, and
 * MacroWorkerPool reuses parked threads before creating new ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace InputStitch {
    /// <summary>
    /// A value copy of the run count and the selected and single-step flags, filled by ReadControls
    /// in one locked pass so the flags agree with each other.
    /// </summary>
    internal struct MacroRunControls {
        internal readonly int RunCount;
        internal readonly bool SelectedRunning;
        internal readonly bool SelectedStopping;
        internal readonly bool SingleStepActive;
        internal readonly bool SingleStepWaiting;
        internal readonly bool SingleStepStopping;

        internal MacroRunControls(int count, MacroRunRuntime selected, MacroRunRuntime singleStep) {
            RunCount = count;
            SelectedRunning = selected != null;
            // A run whose Stop is null counts as not stopping.
            SelectedStopping = selected != null && selected.Stop != null && selected.Stop.IsSet;
            SingleStepActive = singleStep != null;
            SingleStepWaiting = singleStep != null && singleStep.SingleStepWaiting;
            SingleStepStopping = singleStep != null && singleStep.Stop != null && singleStep.Stop.IsSet;
        }
    }

    /// <summary>
    /// A point-in-time copy of one run's progress, built by ReadProgress while the coordinator lock
    /// is held; held inputs are cloned so later changes to the run do not reach the snapshot.
    /// </summary>
    internal sealed class MacroRunProgressSnapshot {
        internal readonly long RunId;
        internal readonly string Name;
        internal readonly string SourceId;
        internal readonly string Phase;
        internal readonly int Iteration;
        internal readonly int StepIndex;
        internal readonly int StepCount;
        internal readonly bool SingleStep;
        internal readonly bool SingleStepWaiting;
        internal readonly MacroRuntimeCapability Capability;
        internal readonly InputSpec[] HeldInputs;

        internal MacroRunProgressSnapshot(MacroRunRuntime run) {
            RunId = run.RunId;
            SourceId = run.SourceId;
            Name = run.OwnerMacro == null ? "?" : run.OwnerMacro.Name;
            Phase = run.Phase;
            Iteration = run.Iteration;
            StepIndex = run.StepIndex;
            StepCount = run.StepCount;
            SingleStep = run.SingleStep;
            SingleStepWaiting = run.SingleStepWaiting;
            // When the run has no recorded capability, one is derived from the owner macro on each
            // snapshot.
            Capability = run.Capability ?? MacroRuntimeClassifier.Classify(run.OwnerMacro);
            // The array is sized to the held-input count and filled from the dictionary's values
            // in its enumeration order.
            HeldInputs = new InputSpec[run.HeldInputs.Count];
            int index = 0;
            foreach (InputSpec input in run.HeldInputs.Values) HeldInputs[index++] = input.Clone();
        }
    }

    /// <summary>
    /// Counts the triggers queued for one macro; Pending starts at 1 because the constructor is
    /// only reached on the first QueueTrigger call.
    /// </summary>
    internal sealed class MacroTriggerTicket {
        internal readonly MacroDefinition Macro;
        internal int Pending = 1;
        internal MacroTriggerTicket(MacroDefinition macro) { Macro = macro; }
    }

    /// <summary>
    /// Every member locks the shared sync object, and C# locks are reentrant, so members that call
    /// each other under the lock (Find inside TryRegister, RequestStop inside StopAll) do not block
    /// themselves.
    /// </summary>
    internal sealed class MacroRunCoordinator {
        private readonly object sync;
        /// <summary>
        /// runs and byMacro are added to together in TryRegister and removed together in Finish,
        /// which keeps at most one registered run per macro.
        /// </summary>
        private readonly Dictionary<long, MacroRunRuntime> runs = new Dictionary<long, MacroRunRuntime>();
        private readonly Dictionary<MacroDefinition, long> byMacro = new Dictionary<MacroDefinition, long>();
        private readonly Dictionary<MacroDefinition, MacroTriggerTicket> pendingTriggers =
            new Dictionary<MacroDefinition, MacroTriggerTicket>();
        /// <summary>
        /// Invoked while the lock is held, and only for the first stop request on a run.
        /// </summary>
        private readonly Action<long, string> onStopRequested;
        /// <summary>
        /// Last id handed out; ids start at 1 and are never reused within one coordinator.
        /// </summary>
        private long sequence;
        private string lastStopReason = "none";

        internal MacroRunCoordinator(object sync, Action<long, string> onStopRequested) {
            this.sync = sync;
            this.onStopRequested = onStopRequested;
        }

        internal int Count { get { lock (sync) return runs.Count; } }
        internal string LastStopReason { get { lock (sync) return lastStopReason; } }

        // These accessors deliberately do not enter the lock; callers hold it.
        internal Dictionary<long, MacroRunRuntime>.ValueCollection ActiveRunsLocked { get { return runs.Values; } }
        internal Dictionary<MacroDefinition, MacroTriggerTicket>.KeyCollection PendingTriggerMacrosLocked { get { return pendingTriggers.Keys; } }

        /// <summary>
        /// Repeated triggers for a macro share one ticket while it is pending; for example, three
        /// calls before any completion return the same ticket with Pending 3.
        /// </summary>
        internal MacroTriggerTicket QueueTrigger(MacroDefinition macro) {
            lock (sync) {
                MacroTriggerTicket ticket;
                if (pendingTriggers.TryGetValue(macro, out ticket)) ticket.Pending++;
                else {
                    ticket = new MacroTriggerTicket(macro);
                    pendingTriggers.Add(macro, ticket);
                }
                return ticket;
            }
        }
        /// <summary>
        /// A ticket stays current only while its macro still maps to that exact object, so a ticket
        /// dropped by InvalidateTrigger or StopAll stays stale even if a new ticket is later queued
        /// for the same macro.
        /// </summary>
        internal bool IsTriggerCurrent(MacroTriggerTicket ticket) {
            lock (sync) {
                MacroTriggerTicket current;
                return ticket != null && pendingTriggers.TryGetValue(ticket.Macro, out current) &&
                       object.ReferenceEquals(current, ticket);
            }
        }
        internal void CompleteTrigger(MacroTriggerTicket ticket) {
            lock (sync) {
                // Stale tickets are ignored, and the entry is removed only when the count reaches
                // zero; with Pending 3, the third completion removes it.
                if (IsTriggerCurrent(ticket) && --ticket.Pending == 0) pendingTriggers.Remove(ticket.Macro);
            }
        }
        internal void InvalidateTrigger(MacroDefinition macro) { lock (sync) if (macro != null) pendingTriggers.Remove(macro); }

        /// <summary>
        /// Returns null for a null macro or a macro with no registered run.
        /// </summary>
        internal MacroRunRuntime Find(MacroDefinition macro) {
            lock (sync) {
                long id;
                MacroRunRuntime run;
                return macro != null && byMacro.TryGetValue(macro, out id) && runs.TryGetValue(id, out run) ? run : null;
            }
        }

        /// <summary>
        /// Returns the first single-step run found in dictionary order, or null when there is none.
        /// </summary>
        internal MacroRunRuntime SingleStepRun {
            get { lock (sync) { foreach (MacroRunRuntime run in runs.Values) if (run.SingleStep) return run; return null; } }
        }

        internal bool TryRegister(MacroRunRuntime run) {
            lock (sync) {
                // Refuses a macro that already has a run, and refuses a single-step run while any
                // other run is registered.
                if (Find(run.OwnerMacro) != null || (run.SingleStep && runs.Count != 0)) return false;
                // For example, the third successful registration gets RunId 3 and SourceId
                // "macro:3".
                run.RunId = ++sequence;
                run.SourceId = "macro:" + run.RunId.ToString();
                run.Phase = run.SingleStep ? "single-step-start" : "starting";
                run.SingleStepWaiting = false;
                // StepCount is provisional here; BeginExecution and BeginStep overwrite it with
                // the counts the executing code passes.
                run.StepCount = run.Snapshot == null || run.Snapshot.Steps == null ? 0 : run.Snapshot.Steps.Count;
                runs.Add(run.RunId, run);
                byMacro.Add(run.OwnerMacro, run.RunId);
                // While a run is active, LastStopReason reads "running" until a stop or Finish
                // replaces it.
                lastStopReason = "running";
                return true;
            }
        }
        /// <summary>
        /// Compares by reference as well as by id, so progress and stop calls from a run object
        /// that has already been finished become no-ops.
        /// </summary>
        internal bool IsCurrent(MacroRunRuntime run) {
            lock (sync) { MacroRunRuntime current; return run != null && runs.TryGetValue(run.RunId, out current) && object.ReferenceEquals(current, run); }
        }
        /// <summary>
        /// Returns a new list ordered by RunId, which is registration order; the runtime objects
        /// themselves are shared, not copied.
        /// </summary>
        internal List<MacroRunRuntime> Snapshot() {
            lock (sync) {
                List<MacroRunRuntime> result = new List<MacroRunRuntime>(runs.Values);
                result.Sort(delegate(MacroRunRuntime a, MacroRunRuntime b) { return a.RunId.CompareTo(b.RunId); });
                return result;
            }
        }
        internal MacroRunControls ReadControls(MacroDefinition selected) {
            lock (sync) return new MacroRunControls(runs.Count, Find(selected), SingleStepRun);
        }
        internal List<MacroRunProgressSnapshot> ReadProgress() {
            lock (sync) {
                List<MacroRunProgressSnapshot> result = new List<MacroRunProgressSnapshot>(runs.Count);
                foreach (MacroRunRuntime run in runs.Values) result.Add(new MacroRunProgressSnapshot(run));
                result.Sort(delegate(MacroRunProgressSnapshot a, MacroRunProgressSnapshot b) { return a.RunId.CompareTo(b.RunId); });
                return result;
            }
        }
        /// <summary>
        /// Ignored once the run is stopping; otherwise it resets iteration and step counters and
        /// clears held inputs for a fresh pass.
        /// </summary>
        internal void BeginExecution(MacroRunRuntime run, int steps) {
            lock (sync) {
                if (!IsCurrent(run) || run.Stop.IsSet) return;
                run.Phase = run.SingleStep ? "single-step-running" : "running";
                run.Iteration = 0; run.StepIndex = 0; run.StepCount = steps; run.HeldInputs.Clear();
            }
        }
        internal void SetIteration(MacroRunRuntime run, int iteration) {
            lock (sync) if (IsCurrent(run) && !run.Stop.IsSet) run.Iteration = iteration;
        }
        internal void BeginStep(MacroRunRuntime run, int step, int total) {
            lock (sync) {
                if (!IsCurrent(run) || run.Stop.IsSet) return;
                run.Phase = run.SingleStep ? "single-step-executing" : "running";
                run.StepIndex = step; run.StepCount = total;
            }
        }
        /// <summary>
        /// Once Stop is set, waiting is forced false and the phase becomes "stopping", whatever
        /// value is passed.
        /// </summary>
        internal void SetSingleStepWaiting(MacroRunRuntime run, bool waiting) {
            lock (sync) {
                if (!IsCurrent(run)) return;
                run.SingleStepWaiting = waiting && !run.Stop.IsSet;
                run.Phase = run.Stop.IsSet ? "stopping" : waiting ? "single-step-wait" : "single-step-running";
            }
        }
        /// <summary>
        /// Signals the gate only while the single-step run is actually waiting, so a request that
        /// arrives while a step executes returns false and is dropped rather than queued.
        /// </summary>
        internal bool TryAdvanceSingleStep() {
            lock (sync) {
                MacroRunRuntime run = SingleStepRun;
                if (run == null || !run.SingleStepWaiting || run.StepGate == null || run.Stop.IsSet) return false;
                run.StepGate.Set();
                return true;
            }
        }
        /// <summary>
        /// Replaces the run's held set with clones of the non-null entries; passing null just
        /// clears it.
        /// </summary>
        internal void UpdateHeldInputs(MacroRunRuntime run, Dictionary<string, InputSpec> held) {
            lock (sync) {
                if (!IsCurrent(run)) return;
                run.HeldInputs.Clear();
                if (held != null) foreach (KeyValuePair<string, InputSpec> pair in held) if (pair.Value != null) run.HeldInputs[pair.Key] = pair.Value.Clone();
            }
        }
        internal void ClearHeldInputs() { lock (sync) foreach (MacroRunRuntime run in runs.Values) run.HeldInputs.Clear(); }

        /// <summary>
        /// Drops the macro's pending trigger first. A blank reason becomes "stop-request". The
        /// callback fires only on the first request, but repeated requests still overwrite
        /// StopReason, so the last reason wins.
        /// </summary>
        internal void RequestStop(MacroRunRuntime run, string reason) {
            lock (sync) {
                if (!IsCurrent(run) || run.Stop == null) return;
                InvalidateTrigger(run.OwnerMacro);
                string normalized = string.IsNullOrWhiteSpace(reason) ? "stop-request" : reason;
                if (!run.Stop.IsSet && onStopRequested != null) onStopRequested(run.RunId, normalized);
                run.StopReason = normalized; run.Phase = "stopping"; lastStopReason = normalized;
                run.Stop.Set();
                // Setting the step gate wakes a single-step run blocked between steps so it can
                // observe the stop.
                if (run.StepGate != null) run.StepGate.Set();
            }
        }
        /// <summary>
        /// The trigger is invalidated even when the macro has no run; RequestStop then returns at
        /// once for the null run.
        /// </summary>
        internal void Stop(MacroDefinition macro, string reason) { lock (sync) { InvalidateTrigger(macro); RequestStop(Find(macro), reason); } }
        internal void Stop(long id, string reason) { lock (sync) { MacroRunRuntime run; if (runs.TryGetValue(id, out run)) RequestStop(run, reason); } }
        /// <summary>
        /// Drops every pending trigger, requests a stop on each registered run, and returns their
        /// work items built under the lock so the caller can wait on them afterwards.
        /// </summary>
        internal List<MacroWorkItem> StopAll(string reason) {
            lock (sync) {
                pendingTriggers.Clear();
                List<MacroWorkItem> waits = new List<MacroWorkItem>();
                foreach (MacroRunRuntime run in runs.Values) {
                    RequestStop(run, reason);
                    if (run.Work != null) waits.Add(run.Work);
                }
                return waits;
            }
        }
        /// <summary>
        /// Returns false for a run that is no longer current, so a second Finish changes nothing. A
        /// null reason keeps the stop reason of a stopped run, or records "completed"; for example,
        /// Finish(run, null) after RequestStop(run, "user") records "user".
        /// </summary>
        internal bool Finish(MacroRunRuntime run, string reason) {
            lock (sync) {
                if (!IsCurrent(run)) return false;
                runs.Remove(run.RunId);
                byMacro.Remove(run.OwnerMacro);
                run.Phase = "finished"; run.SingleStepWaiting = false;
                run.StopReason = reason ?? (run.Stop.IsSet ? run.StopReason : "completed");
                lastStopReason = run.StopReason;
                return true;
            }
        }
    }

    /// <summary>
    /// Completion barrier for one submitted macro.
    /// </summary>
    internal sealed class MacroWorkItem {
        internal readonly Action Body;
        private bool finished;
        private bool queued;
        private readonly object sync = new object();
        internal MacroWorkItem(Action body) { Body = body; }
        /// <summary>
        /// Returns true exactly once; later calls, or any call after Complete, return false.
        /// </summary>
        internal bool Queue() { lock (sync) { if (queued || finished) return false; queued = true; return true; } }
        /// <summary>
        /// PulseAll wakes every thread blocked in Wait, not just one.
        /// </summary>
        internal void Complete() { lock (sync) { finished = true; Monitor.PulseAll(sync); } }
        /// <summary>
        /// Loops because Monitor.Wait can return on a pulse or on timeout, and recomputes the
        /// remaining time from the stopwatch. For example, Wait(500) woken after 480 ms waits at
        /// most 20 ms more. A zero or negative timeout returns false unless the item has already
        /// finished.
        /// </summary>
        internal bool Wait(int milliseconds) {
            Stopwatch watch = Stopwatch.StartNew();
            lock (sync) {
                while (!finished) {
                    int remaining = Math.Max(0, milliseconds - (int)watch.ElapsedMilliseconds);
                    if (remaining == 0) return false;
                    Monitor.Wait(sync, remaining);
                }
                return true;
            }
        }
    }

    /// <summary>
    /// Reusable macro workers. A burst can create only as many threads as it
    /// needs; when that burst drains, only a small idle cache survives.
    /// </summary>
    internal sealed class MacroWorkerPool : IDisposable {
        private readonly Action<Exception> onError;
        private bool disposed;
        /// <summary>
        /// Counts every thread ever created; it also numbers thread names and never goes down.
        /// </summary>
        private int created;
        internal int CreatedThreadCount { get { lock (sync) return created; } }

        private readonly object sync = new object();
        /// <summary>
        /// Idle workers form a stack, so the most recently parked thread is reused first.
        /// </summary>
        private readonly Stack<Worker> idle = new Stack<Worker>();
        /// <summary>
        /// Holds every live worker thread; a worker removes itself when its loop exits.
        /// </summary>
        private readonly HashSet<Worker> workers = new HashSet<Worker>();
        internal MacroWorkerPool(Action<Exception> onError) { this.onError = onError; }

        /// <summary>
        /// An idle worker is handed the item by setting Pending and then its signal under the pool
        /// lock; otherwise a new thread starts with the item already set as Pending. If
        /// Thread.Start throws, the worker is unregistered, its signal is disposed and the
        /// exception is rethrown.
        /// </summary>
        internal void Start(MacroWorkItem item) {
            Worker worker;
            lock (sync) {
                if (disposed) throw new ObjectDisposedException("MacroWorkerPool");
                if (!item.Queue()) throw new InvalidOperationException("A macro work item can only be queued once.");
                if (idle.Count != 0) {
                    worker = idle.Pop();
                    worker.Pending = item;
                    worker.Signal.Set();
                } else {
                    worker = new Worker(this, item, ++created);
                    workers.Add(worker);
                    try { worker.Thread.Start(); }
                    catch {
                        workers.Remove(worker); worker.Signal.Dispose(); throw;
                    }
                }
            }
        }
        /// <summary>
        /// Wakes every worker so parked ones see disposed and exit. It joins outside the lock
        /// because exiting workers need that lock. All joins share one 1200 ms budget, the calling
        /// thread is skipped because it cannot join itself, and a body that is still running is not
        /// interrupted.
        /// </summary>
        public void Dispose() {
            List<Thread> threads = new List<Thread>();
            lock (sync) {
                if (disposed) return;
                disposed = true;
                foreach (Worker worker in workers) { threads.Add(worker.Thread); worker.Signal.Set(); }
                idle.Clear();
            }
            Stopwatch watch = Stopwatch.StartNew();
            foreach (Thread thread in threads) {
                int remaining = Math.Max(0, 1200 - (int)watch.ElapsedMilliseconds);
                if (thread != Thread.CurrentThread && remaining > 0) thread.Join(remaining);
            }
        }

        private sealed class Worker {
            internal readonly Thread Thread;
            internal MacroWorkItem Pending;
            private readonly MacroWorkerPool owner;
            internal readonly AutoResetEvent Signal = new AutoResetEvent(false);
            internal Worker(MacroWorkerPool owner, MacroWorkItem item, int number) {
                this.owner = owner;
                Pending = item;
                Thread = new Thread(Loop) { IsBackground = true, Name = "InputStitch Macro Worker " + number };
            }
            /// <summary>
            /// Each pass takes Pending, runs it, and then either parks itself in the idle stack and
            /// blocks on Signal, or exits.
            /// </summary>
            private void Loop() {
                try {
                    while (true) {
                        MacroWorkItem item;
                        // Pending is read and cleared under the same lock Start uses to assign it,
                        // so each item is taken exactly once.
                        lock (owner.sync) { item = Pending; Pending = null; }
                        if (item != null) {
                            // Exceptions from a body go to onError and do not end the thread;
                            // Complete runs in every case so waiters are released.
                            try { item.Body(); }
                            catch (Exception ex) { if (owner.onError != null) owner.onError(ex); }
                            finally { item.Complete(); }
                        }
                        lock (owner.sync) {
                            // Caps the idle cache at four threads; after a burst that created ten
                            // threads, at most four stay parked and the others exit.
                            if (owner.disposed || owner.idle.Count >= 4) return;
                            owner.idle.Push(this);
                        }
                        Signal.WaitOne();
                    }
                } finally {
                    // Runs however the loop ends, so a worker that exits is never left in the live
                    // set with an undisposed signal.
                    lock (owner.sync) owner.workers.Remove(this);
                    Signal.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Clones the step and derives its input, key and holdability once at construction, so later
    /// edits to the source step do not change the prepared one.
    /// </summary>
    internal sealed class PreparedMacroStep {
        internal readonly MacroStep Definition;
        internal readonly InputSpec Input;
        internal readonly string Key;
        internal readonly bool Holdable;
        internal PreparedMacroStep(MacroStep source) {
            if (source == null) throw new ArgumentNullException("source");
            Definition = source.Clone();
            Input = MacroExecutionPlan.ConvertInput(Definition);
            Key = MacroExecutionPlan.KeyForInput(Input);
            Holdable = InputSender.IsHoldable(Input);
        }
    }

    /// <summary>
    /// HasNaturalDelay is true when any step has a positive delay, or is a holdable Tap with a
    /// positive HoldMs. A random delay counts by the larger of its bounds, so a range of 0 to 30
    /// counts as 30. An empty source gives Count 0 and false.
    /// </summary>
    internal sealed class MacroExecutionPlan {
        private readonly PreparedMacroStep[] steps;
        internal readonly bool HasNaturalDelay;
        internal int Count { get { return steps.Length; } }
        internal PreparedMacroStep this[int index] { get { return steps[index]; } }
        internal MacroExecutionPlan(IList<MacroStep> source) {
            if (source == null) throw new ArgumentNullException("source");
            steps = new PreparedMacroStep[source.Count];
            for (int index = 0; index < steps.Length; index++) {
                PreparedMacroStep prepared = new PreparedMacroStep(source[index]);
                steps[index] = prepared;
                MacroStep step = prepared.Definition;
                int delay = step.RandomDelay ? Math.Max(step.RandomDelayMinMs, step.RandomDelayMaxMs) : step.DelayMs;
                if (delay > 0 || (prepared.Holdable && step.Action == MacroAction.Tap && step.HoldMs > 0)) HasNaturalDelay = true;
            }
        }
        internal static InputSpec ConvertInput(MacroStep step) {
            if (step == null) return null;
            return new InputSpec { Kind = step.Kind, VirtualKey = step.VirtualKey, ScanCode = step.ScanCode,
                Extended = step.Extended, GamepadControl = step.GamepadControl, GamepadX = step.GamepadX,
                GamepadY = step.GamepadY, GamepadValue = step.GamepadValue };
        }
        /// <summary>
        /// Gamepad inputs are keyed by kind and control only, so two gamepad inputs that differ
        /// only in axis or trigger values share a key. Other inputs are keyed by kind, virtual key,
        /// scan code and the extended flag.
        /// </summary>
        internal static string KeyForInput(InputSpec input) {
            if (input != null && input.Kind == InputKind.Gamepad)
                return ((int)input.Kind).ToString() + ":" + ((int)input.GamepadControl).ToString();
            return ((int)input.Kind).ToString() + ":" + input.VirtualKey.ToString() + ":" + input.ScanCode.ToString() + ":" + input.Extended.ToString();
        }
    }

    /// <summary>
    /// A single-step run always repeats once and is never infinite; RepeatCount is at least 1, so a
    /// snapshot value of 0 or -2 becomes 1.
    /// </summary>
    internal sealed class MacroExecutionContext {
        internal readonly MacroRunRuntime Run;
        internal readonly string Name;
        internal readonly bool SingleStep;
        internal readonly bool Infinite;
        internal readonly int RepeatCount;
        /// <summary>
        /// Holds the run's currently held inputs under their string keys.
        /// </summary>
        internal readonly Dictionary<string, InputSpec> Held = new Dictionary<string, InputSpec>();
        internal bool OutputObserved;
        internal MacroExecutionContext(MacroRunRuntime run) {
            Run = run; Name = run.Snapshot.Name;
            SingleStep = run.SingleStep; Infinite = !SingleStep && run.Snapshot.Infinite;
            RepeatCount = SingleStep ? 1 : Math.Max(1, run.Snapshot.RepeatCount);
        }
    }
}
