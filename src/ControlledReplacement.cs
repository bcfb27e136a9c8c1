/*
 * Hides chosen physical controllers from other programs while this program, kept on the driver's
 * allow list, goes on reading them and routes them through its virtual pad.
 * ControlledTakeoverPipeline sets the order: take the target XInput slot, prepare the router, then
 * call the coordinator's Begin. The coordinator writes each driver change to a journal record
 * before making it. Undo reverses those changes, trims the record as each one succeeds and clears
 * the journal once nothing is left; Stop and the start-up recovery both use it. The health monitor
 * runs a probe on a timer thread and calls back once a run of failures reaches its threshold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace InputStitch
{
    /// <summary>
    /// Idle, Active and Failed are the states the coordinator keeps. The others say why a Begin was
    /// refused, or why the pipeline stopped before anything was hidden; Refuse returns them without
    /// storing them as the coordinator's state.
    /// </summary>
    internal enum ControlledReplacementState
    {
        Idle,
        Active,
        Failed,
        BackendUnavailable,
        RouterNotReady,
        NoSourceDevices,
        ElevationRequired,
        SlotAcquisitionFailed
    }

    /// <summary>
    /// Returned by Begin, Stop and the pipeline. The coordinator also keeps Message as LastMessage,
    /// but results the pipeline builds itself are not kept anywhere.
    /// </summary>
    internal sealed class ControlledReplacementResult
    {
        internal ControlledReplacementState State;
        internal string Message;
    }

    /// <summary>
    /// What controlled replacement has changed in the hiding driver and not yet undone, kept on
    /// disk so the next start can undo it after an abnormal exit. Each change is written here
    /// before it is made and taken off once it is undone.
    /// </summary>
    public sealed class ControlledReplacementJournalRecord
    {
        /// <summary>
        /// Set when Begin creates the record. IsEmpty ignores it, so a record that holds only a
        /// timestamp counts as having nothing left to undo.
        /// </summary>
        public DateTime StartedUtc;
        /// <summary>The program put on the allow list, or null when it was already there.</summary>
        public string AllowedApplication;
        /// <summary>Whether hiding was switched on by the takeover.</summary>
        public bool CloakEnabled;
        /// <summary>
        /// Holds only devices that were not hidden before the takeover, so Undo leaves devices
        /// hidden beforehand as they were.
        /// </summary>
        public List<string> HiddenDevices = new List<string>();

        internal bool IsEmpty
        {
            // True when nothing remains to undo. The coordinator's Save then clears the journal
            // instead of writing it, and Finish drops the record.
            get { return AllowedApplication == null && !CloakEnabled && HiddenDevices.Count == 0; }
        }
    }

    /// <summary>
    /// A recovery journal: the pending record, or null when nothing is pending.
    /// </summary>
    internal interface IRecoveryJournal<T> where T : class
    {
        /// <summary>
        /// Returns null when no takeover is pending.
        /// </summary>
        T Load();
        void Save(T record);
        void Clear();
    }

    /// <summary>
    /// A recovery journal in an XML file beside the config, written atomically.
    /// </summary>
    internal class FileRecoveryJournal<T> : IRecoveryJournal<T> where T : class
    {
        private readonly AtomicXmlFileStore<T> store;

        internal FileRecoveryJournal(string path)
        {
            store = new AtomicXmlFileStore<T>(path);
        }

        public T Load() { return store.Load(); }
        public void Save(T record) { store.Save(record); }
        public void Clear() { store.Clear(); }
    }

    internal interface IControlledReplacementJournal : IRecoveryJournal<ControlledReplacementJournalRecord>
    {
    }

    internal sealed class FileControlledReplacementJournal : FileRecoveryJournal<ControlledReplacementJournalRecord>, IControlledReplacementJournal
    {
        internal FileControlledReplacementJournal(string path) : base(path)
        {
        }
    }

    /// <summary>
    /// Healthy false makes the monitor count a failure; Reason is the text the failure callback
    /// receives.
    /// </summary>
    internal sealed class ControlledReplacementHealthSnapshot
    {
        internal bool Healthy;
        internal string Reason;

        internal static ControlledReplacementHealthSnapshot Ok(string reason)
        {
            return new ControlledReplacementHealthSnapshot { Healthy = true, Reason = reason };
        }

        internal static ControlledReplacementHealthSnapshot Fail(string reason)
        {
            return new ControlledReplacementHealthSnapshot { Healthy = false, Reason = reason };
        }
    }

    /// <summary>
    /// Hides the chosen physical controllers from other programs while this program, on the
    /// driver's allow list, keeps reading them and routes them through its virtual pad.
    /// </summary>
    internal sealed class ControlledReplacementCoordinator
    {
        private readonly IDeviceHidingBackend backend;
        /// <summary>
        /// Checked before hiding in Begin and again on each ProbeHealth.
        /// </summary>
        private readonly Func<bool> routerReady;
        /// <summary>
        /// The XInput slot the virtual pad holds now; it is compared with the requested slot.
        /// </summary>
        private readonly Func<int> ownSlot;
        /// <summary>
        /// Checked once, after hiding, in Begin; false undoes the whole takeover.
        /// </summary>
        private readonly Func<bool> sourcesVisibleAfterHiding;
        /// <summary>
        /// Checked by ProbeHealth while the takeover runs.
        /// </summary>
        private readonly Func<bool> sourcesVisibleAtRuntime;
        private readonly string applicationPath;
        private readonly IControlledReplacementJournal journal;
        private readonly object sync = new object();
        /// <summary>
        /// Changes made and not yet undone. It is non-null while a takeover is active or while an
        /// undo is still incomplete, and it is guarded by sync.
        /// </summary>
        private ControlledReplacementJournalRecord record;
        /// <summary>
        /// Volatile because Active, State and ProbeHealth read it without taking the lock.
        /// </summary>
        private volatile ControlledReplacementState state = ControlledReplacementState.Idle;
        private volatile string lastMessage = "";

        internal ControlledReplacementCoordinator(IDeviceHidingBackend backend, Func<bool> routerReady, Func<int> ownSlot, Func<bool> sourcesVisibleAfterHiding, Func<bool> sourcesVisibleAtRuntime, string applicationPath, IControlledReplacementJournal journal)
        {
            this.backend = backend;
            this.routerReady = routerReady;
            this.ownSlot = ownSlot;
            this.sourcesVisibleAfterHiding = sourcesVisibleAfterHiding;
            this.sourcesVisibleAtRuntime = sourcesVisibleAtRuntime;
            this.applicationPath = applicationPath;
            this.journal = journal;
            // A record that recovery at start could not undo stays pending here, so Stop can try
            // again and no new takeover overwrites it.
            try { record = journal.Load(); } catch (Exception ex) { AppLog.Write("Controlled replacement journal could not be read", ex); }
            // The state reads Failed until a Stop succeeds. Begin refuses on the record itself,
            // whatever the state says.
            if (record != null)
            {
                state = ControlledReplacementState.Failed;
                lastMessage = "An earlier controller takeover is not fully undone.";
            }
        }

        internal bool Active
        {
            get { return state == ControlledReplacementState.Active; }
        }

        internal ControlledReplacementState State
        {
            get { return state; }
        }

        internal string LastMessage
        {
            get { return lastMessage; }
        }

        internal ControlledReplacementResult Begin(IEnumerable<string> deviceInstancePaths, int targetSlot)
        {
            lock (sync)
            {
                // Finish keeps the record while the state is Active, so a repeated Begin changes
                // nothing.
                if (Active) return Finish(ControlledReplacementState.Active, "Controller takeover is already active.");
                // Refuse leaves the state and the record untouched, so the pending record stays
                // for Stop.
                if (record != null) return Refuse(ControlledReplacementState.Failed, "An earlier controller takeover is not fully undone; stop it first.");
                // Drops blank paths and drops duplicates that differ only in case: ["A", "a", " "]
                // becomes ["A"].
                List<string> paths = (deviceInstancePaths ?? Enumerable.Empty<string>())
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Every check up to the driver reads runs before any record exists, so a refusal
                // leaves the driver unchanged.
                if (paths.Count == 0) return Refuse(ControlledReplacementState.NoSourceDevices, "No controller device was selected for takeover.");
                if (!routerReady()) return Refuse(ControlledReplacementState.RouterNotReady, "Controller merging must be enabled with a connected virtual Xbox controller first.");
                if (ownSlot() != targetSlot) return Refuse(ControlledReplacementState.SlotAcquisitionFailed, "The virtual controller does not hold XInput slot " + targetSlot + ".");
                if (!backend.IsAvailable) return Refuse(ControlledReplacementState.BackendUnavailable, "The device hiding driver (HidHide) is not available.");
                IList<string> hidden = backend.ListHiddenDevices();
                IList<string> allowed = backend.ListAllowedApplications();
                bool? cloaked = backend.ReadCloakState();
                // A null from any of the three reads means the backend could not report its state,
                // and nothing is changed.
                if (hidden == null || allowed == null || cloaked == null) return Refuse(ControlledReplacementState.BackendUnavailable, "The device hiding driver could not be read: " + backend.LastError);
                record = new ControlledReplacementJournalRecord { StartedUtc = DateTime.UtcNow };
                string failure = null;
                // The program goes on the allow list first, so it never loses sight of a
                // controller it hides.
                if (!allowed.Contains(applicationPath, StringComparer.OrdinalIgnoreCase))
                {
                    record.AllowedApplication = applicationPath;
                    // Saved before the call, so an exit between the two still leaves recovery the
                    // entry to remove. Undo then tries to disallow even if AllowApplication
                    // failed.
                    journal.Save(record);
                    if (!backend.AllowApplication(applicationPath)) failure = backend.LastError;
                }
                // Stops at the first failure. Devices that were already hidden are skipped and
                // never recorded.
                foreach (string path in paths)
                {
                    if (failure != null) break;
                    if (hidden.Contains(path, StringComparer.OrdinalIgnoreCase)) continue;
                    record.HiddenDevices.Add(path);
                    journal.Save(record);
                    if (!backend.HideDevice(path)) failure = backend.LastError;
                }
                // Hiding is switched on only when it was off. If it was already on, CloakEnabled
                // stays false and Undo leaves hiding on.
                if (failure == null && cloaked == false)
                {
                    record.CloakEnabled = true;
                    journal.Save(record);
                    if (!backend.SetCloak(true)) failure = backend.LastError;
                }
                // Confirms the allow-list entry really lets this program see the controllers it
                // just hid.
                if (failure == null && !sourcesVisibleAfterHiding()) failure = "The hidden controllers are no longer visible to InputStitch.";
                if (failure != null)
                {
                    // The change that failed is undone too, since it was journaled before it was
                    // tried. If Undo empties the record, Finish drops it and a new Begin is
                    // allowed; otherwise Stop keeps the remainder to retry.
                    string undo = Undo(backend, journal, record);
                    return Finish(ControlledReplacementState.Failed, "Controller takeover failed: " + failure + (undo.Length == 0 ? " Everything it changed was undone." : " " + undo));
                }
                AppLog.Write("Controller takeover started: hidden " + string.Join(", ", paths) + "; virtual controller on XInput slot " + targetSlot);
                return Finish(ControlledReplacementState.Active, "Controller takeover is active: " + paths.Count + " controller(s) hidden and routed through XInput slot " + targetSlot + ".");
            }
        }

        /// <summary>
        /// Undoes the takeover. A failed undo leaves its journal for another Stop or the next start.
        /// </summary>
        internal ControlledReplacementResult Stop()
        {
            lock (sync)
            {
                // No record means nothing to undo, so Stop just reports Idle.
                if (record == null) return Finish(ControlledReplacementState.Idle, "Controlled replacement is already off.");
                string undo = Undo(backend, journal, record);
                // Undo has trimmed the record to what failed, so Finish keeps it and the next Stop
                // retries only that.
                if (undo.Length > 0) return Finish(ControlledReplacementState.Failed, undo);
                record = null;
                AppLog.Write("Controller takeover stopped; hiding restored.");
                return Finish(ControlledReplacementState.Idle, "Controller takeover stopped; the original controllers are visible again.");
            }
        }

        /// <summary>
        /// Checks a running takeover: the virtual pad still in its slot, the router still routing
        /// and every routed source still visible.
        /// </summary>
        internal ControlledReplacementHealthSnapshot ProbeHealth(int expectedSlot)
        {
            // An inactive takeover counts as healthy, so the monitor resets its failure count.
            if (!Active) return ControlledReplacementHealthSnapshot.Ok("inactive");
            int slot = ownSlot();
            if (slot != expectedSlot) return ControlledReplacementHealthSnapshot.Fail("the virtual controller left XInput slot " + expectedSlot + " (now " + slot + ")");
            if (!routerReady()) return ControlledReplacementHealthSnapshot.Fail("controller merging stopped");
            if (!sourcesVisibleAtRuntime()) return ControlledReplacementHealthSnapshot.Fail("a routed source controller disappeared");
            return ControlledReplacementHealthSnapshot.Ok("virtual controller on XInput slot " + slot + "; routed sources visible");
        }

        /// <summary>
        /// Undoes a journaled takeover in reverse order, taking each undone change off the journal,
        /// and clears the journal once everything is undone. Returns what could not be undone, or "".
        /// </summary>
        internal static string Undo(IDeviceHidingBackend backend, IControlledReplacementJournal journal, ControlledReplacementJournalRecord record)
        {
            // Runs in reverse of Begin: hiding off, then unhide, then remove the allow-list entry.
            // The program stays allowed while any of its controllers are still hidden.
            List<string> failures = new List<string>();
            if (record.CloakEnabled)
            {
                if (backend.SetCloak(false)) record.CloakEnabled = false;
                else failures.Add("hiding could not be switched off: " + backend.LastError);
                // Saving after every step keeps the journal to exactly what remains. If hiding
                // goes off but one device fails to unhide, the journal holds that device and
                // perhaps the allow-list entry.
                Save(journal, record);
            }
            // Iterates over a copy because successful unhides remove entries from the same list.
            foreach (string path in record.HiddenDevices.ToList())
            {
                if (backend.UnhideDevice(path)) record.HiddenDevices.Remove(path);
                else failures.Add(path + " could not be unhidden: " + backend.LastError);
                Save(journal, record);
            }
            if (record.AllowedApplication != null)
            {
                if (backend.DisallowApplication(record.AllowedApplication)) record.AllowedApplication = null;
                else failures.Add("the allow-list entry could not be removed: " + backend.LastError);
                Save(journal, record);
            }
            // Callers treat an empty string as full success and test its Length.
            return failures.Count == 0 ? "" : "Controller visibility was not fully restored: " + string.Join("; ", failures);
        }

        private static void Save(IControlledReplacementJournal journal, ControlledReplacementJournalRecord record)
        {
            // Clearing an empty record lets the next start find nothing pending.
            if (record.IsEmpty) journal.Clear();
            else journal.Save(record);
        }

        /// <summary>
        /// A refusal changes nothing and leaves the coordinator idle.
        /// </summary>
        private ControlledReplacementResult Refuse(ControlledReplacementState refusal, string message)
        {
            lastMessage = message;
            return new ControlledReplacementResult { State = refusal, Message = message };
        }

        private ControlledReplacementResult Finish(ControlledReplacementState newState, string message)
        {
            // A record with nothing left is dropped on any result but Active. A record with
            // changes still to undo is kept for Stop.
            if (newState != ControlledReplacementState.Active && (record == null || record.IsEmpty)) record = null;
            state = newState;
            lastMessage = message;
            return new ControlledReplacementResult { State = newState, Message = message };
        }
    }

    /// <summary>
    /// Meant to run at start, before the coordinator loads the journal. When it undoes everything
    /// the journal is cleared and the coordinator starts Idle; otherwise the coordinator starts in
    /// Failed.
    /// </summary>
    internal static class ControlledReplacementRecovery
    {
        /// <summary>
        /// Undoes what a takeover left in the hiding driver at an abnormal exit. Returns "" when
        /// nothing was left or all of it was undone, otherwise what still needs attention.
        /// </summary>
        internal static string RestorePending(IDeviceHidingBackend backend, IControlledReplacementJournal journal)
        {
            try
            {
                ControlledReplacementJournalRecord record = journal.Load();
                if (record == null) return "";
                string undo = ControlledReplacementCoordinator.Undo(backend, journal, record);
                if (undo.Length == 0) AppLog.Write("Controller takeover left by an earlier exit was undone.");
                return undo;
            }
            catch (Exception ex)
            {
                // Errors from loading or from the backend become a message instead of propagating,
                // and whatever the journal still holds is left for the coordinator.
                return "The controller-takeover recovery record could not be restored: " + ex.Message;
            }
        }
    }

    /// <summary>
    /// The order of a takeover: the virtual pad first takes the target XInput slot, the router
    /// then notes the controllers it must keep seeing, and only then are they hidden.
    /// </summary>
    internal sealed class ControlledTakeoverPipeline
    {
        /// <summary>
        /// Returns null or an unsuccessful result to refuse; either way the pipeline stops before
        /// preparing or hiding anything.
        /// </summary>
        private readonly Func<IEnumerable<GamingDeviceDescriptor>, int, SlotAcquisitionResult> acquireSlot;
        private readonly Func<int> currentOwnSlot;
        private readonly Func<bool> prepareHiding;
        private readonly Func<IEnumerable<string>, int, ControlledReplacementResult> beginReplacement;

        internal ControlledTakeoverPipeline(Func<IEnumerable<GamingDeviceDescriptor>, int, SlotAcquisitionResult> acquireSlot, Func<int> currentOwnSlot, Func<bool> prepareHiding, Func<IEnumerable<string>, int, ControlledReplacementResult> beginReplacement)
        {
            this.acquireSlot = acquireSlot;
            this.currentOwnSlot = currentOwnSlot;
            this.prepareHiding = prepareHiding;
            this.beginReplacement = beginReplacement;
        }

        internal ControlledReplacementResult Begin(IEnumerable<GamingDeviceDescriptor> devices, int targetSlot)
        {
            List<GamingDeviceDescriptor> chosen = (devices ?? Enumerable.Empty<GamingDeviceDescriptor>()).Where(d => d != null).ToList();
            // Acquisition is skipped when the virtual pad already holds the target slot.
            if (currentOwnSlot() != targetSlot)
            {
                SlotAcquisitionResult acquired = acquireSlot(chosen, targetSlot);
                if (acquired == null || !acquired.Succeeded)
                {
                    return new ControlledReplacementResult
                    {
                        State = acquired == null ? ControlledReplacementState.SlotAcquisitionFailed : acquired.State,
                        Message = acquired == null ? "XInput slot acquisition gave no result." : acquired.Message
                    };
                }
            }
            if (!prepareHiding())
            {
                // The slot is checked again to tell a lost slot from a router that cannot route.
                bool slotHeld = currentOwnSlot() == targetSlot;
                return new ControlledReplacementResult
                {
                    State = slotHeld ? ControlledReplacementState.RouterNotReady : ControlledReplacementState.SlotAcquisitionFailed,
                    Message = slotHeld
                        ? "Controller merging is not ready, or no external controller is visible to route. No controller was hidden."
                        : "The virtual controller does not hold XInput slot " + targetSlot + ". No controller was hidden."
                };
            }
            // Passes only the instance paths. The coordinator checks the slot and the router again
            // itself before hiding.
            return beginReplacement(chosen.Select(d => d.DeviceInstancePath), targetSlot);
        }
    }

    /// <summary>
    /// Probes a running takeover at a fixed interval off the UI thread and reports a failure once
    /// it has failed the given number of times in a row.
    /// </summary>
    internal sealed class ControlledReplacementHealthMonitor : IDisposable
    {
        private readonly Func<bool> enabled;
        private readonly Func<ControlledReplacementHealthSnapshot> probe;
        private readonly Action<ControlledReplacementHealthSnapshot> failed;
        private readonly int intervalMilliseconds;
        private readonly int failureThreshold;
        private readonly object sync = new object();
        private readonly object tickSync = new object();
        /// <summary>
        /// Null while not monitoring. Start and Stop create and dispose it under sync.
        /// </summary>
        private Timer timer;
        private volatile ControlledReplacementHealthSnapshot lastSnapshot;
        /// <summary>
        /// Written on timer threads, so it is read and written only through Volatile and
        /// Interlocked.
        /// </summary>
        private int consecutiveFailures;

        internal ControlledReplacementHealthMonitor(Func<bool> enabled, Func<ControlledReplacementHealthSnapshot> probe, Action<ControlledReplacementHealthSnapshot> failed, int intervalMilliseconds, int failureThreshold)
        {
            this.enabled = enabled;
            this.probe = probe;
            this.failed = failed;
            // Both values are clamped to at least 1: an interval of 0 becomes 1 ms, and a
            // threshold of 0 becomes 1, so the first failure is reported.
            this.intervalMilliseconds = Math.Max(1, intervalMilliseconds);
            this.failureThreshold = Math.Max(1, failureThreshold);
        }

        internal bool Monitoring
        {
            get { lock (sync) return timer != null; }
        }

        internal ControlledReplacementHealthSnapshot LastSnapshot
        {
            get { return lastSnapshot; }
        }

        internal int ConsecutiveFailures
        {
            get { return Volatile.Read(ref consecutiveFailures); }
        }

        internal void Start()
        {
            lock (sync)
            {
                // Start is idempotent while monitoring.
                if (timer != null) return;
                // Resets the snapshot and the count, so failures from an earlier run do not count
                // towards the new one.
                lastSnapshot = null;
                Volatile.Write(ref consecutiveFailures, 0);
                // The first probe comes one interval after Start, not at once.
                timer = new Timer(Tick, null, intervalMilliseconds, intervalMilliseconds);
            }
        }

        internal void Stop()
        {
            lock (sync)
            {
                if (timer == null) return;
                // Disposing the timer does not wait for a callback already running. Tick checks
                // Monitoring, so a callback that starts after this returns without probing.
                timer.Dispose();
                timer = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Tick(object ignored)
        {
            // A slow probe makes the next tick skip rather than run beside it.
            if (!Monitor.TryEnter(tickSync)) return;
            try
            {
                // While disabled, ticks neither probe nor touch the failure count.
                if (!Monitoring || !enabled()) return;
                ControlledReplacementHealthSnapshot snapshot;
                try
                {
                    // A null result or an exception counts as a failure, so a failing probe never
                    // escapes onto the timer thread.
                    snapshot = probe() ?? ControlledReplacementHealthSnapshot.Fail("no health result");
                }
                catch (Exception ex)
                {
                    snapshot = ControlledReplacementHealthSnapshot.Fail("health probe failed: " + ex.Message);
                }
                lastSnapshot = snapshot;
                // With a threshold of 3, failures one, two and three report once, at the third.
                // Further failures stay silent, and only after a healthy tick resets the count can
                // three more report again.
                if (snapshot.Healthy)
                {
                    Volatile.Write(ref consecutiveFailures, 0);
                    return;
                }
                // The failure is reported once, when the run of failures reaches the threshold.
                if (Interlocked.Increment(ref consecutiveFailures) == failureThreshold) failed(snapshot);
            }
            finally
            {
                Monitor.Exit(tickSync);
            }
        }
    }
}
