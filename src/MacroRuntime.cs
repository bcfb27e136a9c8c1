using System.Collections.Generic;
using System.Threading;

namespace InputStitch
{
    /// <summary>
    /// One macro run as the coordinator tracks it. The form fills in what the run is made of;
    /// the coordinator gives it its id, source id and progress under the shared run lock.
    /// </summary>
    internal sealed class MacroRunRuntime
    {
        internal long RunId;
        /// <summary>The ownership source the run's output is counted under ("macro:" + RunId).</summary>
        internal string SourceId = "";
        /// <summary>The live macro the run belongs to; runs are looked up by it.</summary>
        internal MacroDefinition OwnerMacro;
        /// <summary>The clone the worker executes, so edits during a run do not reach it.</summary>
        internal MacroDefinition Snapshot;
        internal MacroRuntimeCapability Capability;
        internal ManualResetEventSlim Stop;
        /// <summary>Signalled to advance a single-step run by one step; null otherwise.</summary>
        internal AutoResetEvent StepGate;
        internal MacroWorkItem Work;
        /// <summary>The run ends when HoldTrigger is released.</summary>
        internal bool HoldControlled;
        internal TriggerSpec HoldTrigger;
        /// <summary>When the release probe first found the hold trigger up; 0 while it is down.</summary>
        internal long ReleaseProbeSince;
        internal bool SingleStep;
        internal bool SingleStepWaiting;
        /// <summary>The run pauses while this process owns the foreground window.</summary>
        internal bool NativeUiGuard;
        internal string Phase = "";
        internal string StopReason = "";
        internal int Iteration;
        internal int StepIndex;
        internal int StepCount;
        /// <summary>What the worker holds down now, keyed like MacroExecutionPlan.KeyForInput.</summary>
        internal readonly Dictionary<string, InputSpec> HeldInputs = new Dictionary<string, InputSpec>();
    }

    /// <summary>
    /// What a worker is doing when it reports its status.
    /// </summary>
    internal enum MacroExecutionPhase
    {
        WaitingForRelease,
        StartDelay,
        Iteration
    }

    /// <summary>
    /// What MacroExecutor needs from its host: status reports and the waits that can be cut
    /// short. Each wait returns true when the run should stop.
    /// </summary>
    internal interface IMacroExecutionEnvironment
    {
        void ReportStatus(MacroExecutionContext execution, MacroExecutionPhase phase, int value);
        bool WaitForTriggerRelease(MacroExecutionContext execution, TriggerSpec trigger);
        bool WaitOrStopWithUiSafety(MacroExecutionContext execution, int milliseconds);
        bool WaitForUiSafetyClear(MacroExecutionContext execution);
        bool WaitForSingleStepAdvance(MacroExecutionContext execution, int stepIndex, int stepCount);
        bool WaitForDangerousShortcutClear(MacroExecutionContext execution, MacroStep step);
    }

    /// <summary>
    /// A hold macro whose steps only press inputs runs without a worker: its inputs stay down
    /// under SourceId while Trigger is held.
    /// </summary>
    internal sealed class HeldMappingRuntime
    {
        internal MacroDefinition Macro;
        internal string SourceId = "";
        internal TriggerSpec Trigger;
    }

    /// <summary>
    /// A momentary layer-switch key that is held down.
    /// </summary>
    internal sealed class MomentaryLayerHold
    {
        internal string LayerId;
    }
}
