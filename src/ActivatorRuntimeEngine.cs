using System;
using System.Collections.Generic;

namespace InputStitch
{
    /// <summary>
    /// What the activator engine decided for one macro, with the press that led to it.
    /// </summary>
    internal sealed class ActivatorDecision
    {
        internal readonly ActivatorDecisionKind Kind;
        internal readonly MacroDefinition Macro;
        internal readonly InputEventInfo TriggerEvent;
        internal readonly string Reason;
        /// <summary>
        /// For a prepared long-press start only: the clone the input thread may start without
        /// touching the live macro.
        /// </summary>
        internal readonly MacroDefinition Snapshot;

        internal ActivatorDecision(ActivatorDecisionKind kind, MacroDefinition macro, InputEventInfo triggerEvent, string reason, MacroDefinition snapshot)
        {
            Kind = kind;
            Macro = macro;
            TriggerEvent = triggerEvent;
            Reason = reason;
            Snapshot = snapshot;
        }
    }

    /// <summary>
    /// Turns trigger presses and releases of macros with an advanced activator into decisions:
    /// ShortPress starts once on a release within ShortPressMaxMs; LongPress starts once when
    /// the trigger has been held LongPressMs (prepared on a tick, so the input thread can start
    /// it); DoubleTap starts once on a second press within DoubleTapWindowMs of the first;
    /// WhileHeld starts a held run on the press, or on a later tick once its conditions hold,
    /// and stops it on the release. Conditions are asked when a decision falls due. Presses,
    /// releases and ticks come from different threads, and the condition and held probes run
    /// outside the engine's lock.
    /// </summary>
    internal sealed class ActivatorRuntimeEngine
    {
        private sealed class Press
        {
            internal string Mode;
            internal ActivatorConfig Timing;
            internal TriggerSpec Trigger;
            internal InputEventInfo Event;
            internal long DownAt;
            internal bool Down;
            /// <summary>WhileHeld: a held start went out for this press.</summary>
            internal bool Started;
            /// <summary>LongPress: the press reached its time and can decide nothing more.</summary>
            internal bool Settled;
            internal ActivatorDecision Prepared;
        }

        private readonly object sync = new object();
        private readonly Dictionary<MacroDefinition, Press> presses = new Dictionary<MacroDefinition, Press>();

        internal int TrackedCount { get { lock (sync) return presses.Count; } }
        internal bool HasPendingTick { get { return HasPreparedPendingTick || HasUiPendingTick; } }
        /// <summary>A long press is still counting towards its start.</summary>
        internal bool HasPreparedPendingTick { get { return Any(IsPreparedDue); } }
        /// <summary>A held press waits for its conditions, or a double-tap window is open.</summary>
        internal bool HasUiPendingTick { get { return Any(IsUiDue); } }

        /// <summary>
        /// Tracks a press of the macro's trigger; a repeat while it is held is ignored. An
        /// immediate decision (WhileHeld's start, DoubleTap's second press) is returned only when
        /// the conditions hold and the caller dispatches it (decide); an observed press is still
        /// tracked, so its release, the ticks and the next tap see it.
        /// </summary>
        internal ActivatorDecision OnDown(MacroDefinition macro, InputEventInfo e, TriggerSpec trigger, long now, bool conditionsSatisfied, bool decide = false)
        {
            if (!ActivatorModes.UsesAdvancedPolicy(macro)) return null;
            string mode = ActivatorModes.Normalize(macro.Activator.Mode);
            bool start = conditionsSatisfied && decide;
            lock (sync)
            {
                Press previous;
                presses.TryGetValue(macro, out previous);
                if (previous != null && previous.Down) return null;
                if (start && mode == ActivatorModes.DoubleTap && previous != null && now - previous.DownAt <= previous.Timing.DoubleTapWindowMs)
                {
                    presses.Remove(macro);
                    return new ActivatorDecision(ActivatorDecisionKind.StartOnce, macro, e, "double-tap", null);
                }
                Press press = new Press { Mode = mode, Timing = macro.Activator, Trigger = trigger ?? macro.Trigger, Event = e, DownAt = now, Down = true };
                presses[macro] = press;
                if (start && mode == ActivatorModes.WhileHeld)
                {
                    press.Started = true;
                    return new ActivatorDecision(ActivatorDecisionKind.StartHeld, macro, e, "press", null);
                }
                return null;
            }
        }

        /// <summary>
        /// Ends every press this release lets go of (its key, or a modifier it needs). A
        /// double tap's first press stays tracked for the second.
        /// </summary>
        internal List<ActivatorDecision> OnUp(InputEventInfo e, long now, Func<MacroDefinition, int, bool> conditions)
        {
            List<ActivatorDecision> decisions = new List<ActivatorDecision>();
            List<KeyValuePair<MacroDefinition, Press>> shortPresses = new List<KeyValuePair<MacroDefinition, Press>>();
            lock (sync)
            {
                foreach (KeyValuePair<MacroDefinition, Press> pair in new List<KeyValuePair<MacroDefinition, Press>>(presses))
                {
                    Press press = pair.Value;
                    if (!press.Down || !ModifierSafetyPolicy.HoldTriggerReleasedByEvent(press.Trigger, e)) continue;
                    press.Down = false;
                    if (press.Mode == ActivatorModes.DoubleTap) continue;
                    presses.Remove(pair.Key);
                    if (press.Mode == ActivatorModes.ShortPress && now - press.DownAt <= press.Timing.ShortPressMaxMs) shortPresses.Add(pair);
                    if (press.Started) decisions.Add(new ActivatorDecision(ActivatorDecisionKind.StopHeld, pair.Key, press.Event, "release", null));
                }
            }
            foreach (KeyValuePair<MacroDefinition, Press> pair in shortPresses)
            {
                if (conditions(pair.Key, DeviceIndex(pair.Value))) decisions.Add(new ActivatorDecision(ActivatorDecisionKind.StartOnce, pair.Key, pair.Value.Event, "short-press", null));
            }
            return decisions;
        }

        /// <summary>
        /// The UI lane: starts held presses whose conditions have come to hold, and forgets
        /// double taps whose window has passed.
        /// </summary>
        internal List<ActivatorDecision> Tick(long now, Func<MacroDefinition, int, bool> conditions)
        {
            List<ActivatorDecision> decisions = new List<ActivatorDecision>();
            foreach (KeyValuePair<MacroDefinition, Press> pair in Due(now, IsUiDue))
            {
                Press press = pair.Value;
                if (press.Mode == ActivatorModes.DoubleTap)
                {
                    if (now - press.DownAt > press.Timing.DoubleTapWindowMs) Forget(pair);
                    continue;
                }
                bool satisfied = conditions(pair.Key, DeviceIndex(press));
                lock (sync)
                {
                    if (!satisfied || !IsCurrent(pair) || !IsUiDue(press, now)) continue;
                    press.Started = true;
                }
                decisions.Add(new ActivatorDecision(ActivatorDecisionKind.StartHeld, pair.Key, press.Event, "condition", null));
            }
            return decisions;
        }

        /// <summary>
        /// Prepares the start of each long press that has reached its time while the trigger is
        /// still physically held and the conditions hold. A press found released is forgotten.
        /// </summary>
        internal List<ActivatorDecision> TickPrepared(long now, Func<MacroDefinition, int, bool> conditions, Func<TriggerSpec, bool> physicallyHeld)
        {
            List<ActivatorDecision> decisions = new List<ActivatorDecision>();
            foreach (KeyValuePair<MacroDefinition, Press> pair in Due(now, IsPreparedDue))
            {
                Press press = pair.Value;
                bool held = physicallyHeld(press.Trigger);
                ActivatorDecision decision = null;
                if (held && conditions(pair.Key, DeviceIndex(press)))
                {
                    MacroDefinition snapshot = pair.Key.Clone();
                    snapshot.Name = pair.Key.Name;
                    decision = new ActivatorDecision(ActivatorDecisionKind.StartOnce, pair.Key, press.Event, "long-press", snapshot);
                }
                lock (sync)
                {
                    if (!IsCurrent(pair) || !IsPreparedDue(press, now)) continue;
                    if (!held)
                    {
                        presses.Remove(pair.Key);
                        continue;
                    }
                    press.Settled = true;
                    press.Prepared = decision;
                }
                if (decision != null) decisions.Add(decision);
            }
            return decisions;
        }

        /// <summary>
        /// True while the prepared decision is still its press's pending start: not dispatched,
        /// released, reset or replaced by a newer press.
        /// </summary>
        internal bool IsPreparedCurrent(ActivatorDecision decision)
        {
            lock (sync)
            {
                Press press;
                return decision != null && decision.Macro != null && presses.TryGetValue(decision.Macro, out press) && press.Prepared == decision;
            }
        }

        /// <summary>
        /// Claims a prepared start for one lane only and runs it outside the lock.
        /// </summary>
        internal bool TryDispatchPrepared(ActivatorDecision decision, Action start)
        {
            lock (sync)
            {
                if (!IsPreparedCurrent(decision)) return false;
                presses[decision.Macro].Prepared = null;
            }
            start();
            return true;
        }

        internal void Reset(MacroDefinition macro)
        {
            lock (sync)
            {
                if (macro != null) presses.Remove(macro);
            }
        }

        internal void Clear()
        {
            lock (sync) presses.Clear();
        }

        private static bool IsPreparedDue(Press press, long now)
        {
            return press.Mode == ActivatorModes.LongPress && press.Down && !press.Settled && now - press.DownAt >= press.Timing.LongPressMs;
        }

        private static bool IsUiDue(Press press, long now)
        {
            return (press.Mode == ActivatorModes.WhileHeld && press.Down && !press.Started)
                || (press.Mode == ActivatorModes.DoubleTap && !press.Down);
        }

        /// <summary>
        /// The pending checks ignore time: a long press still counting is pending.
        /// </summary>
        private bool Any(Func<Press, long, bool> due)
        {
            lock (sync)
            {
                foreach (Press press in presses.Values)
                {
                    if (due(press, long.MaxValue)) return true;
                }
                return false;
            }
        }

        private List<KeyValuePair<MacroDefinition, Press>> Due(long now, Func<Press, long, bool> due)
        {
            List<KeyValuePair<MacroDefinition, Press>> result = new List<KeyValuePair<MacroDefinition, Press>>();
            lock (sync)
            {
                foreach (KeyValuePair<MacroDefinition, Press> pair in presses)
                {
                    if (due(pair.Value, now)) result.Add(pair);
                }
            }
            return result;
        }

        private bool IsCurrent(KeyValuePair<MacroDefinition, Press> pair)
        {
            Press press;
            return presses.TryGetValue(pair.Key, out press) && press == pair.Value;
        }

        private void Forget(KeyValuePair<MacroDefinition, Press> pair)
        {
            lock (sync)
            {
                if (IsCurrent(pair)) presses.Remove(pair.Key);
            }
        }

        private static int DeviceIndex(Press press)
        {
            return press.Event == null ? -1 : press.Event.DeviceIndex;
        }
    }
}
