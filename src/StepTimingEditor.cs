using System;
using System.Collections.Generic;
namespace InputStitch {
// Shared bulk-edit model. Callers pass null or empty `steps` to no-op.
// `selected` lists 0-based step indices.
//
// Step fields written:
//   Hold: HoldMs only (no RandomDelay counterpart exists for hold).
//   Wait fixed: DelayMs, RandomDelay=false.
//   Wait random: RandomDelayMinMs/MaxMs, RandomDelay=true. DelayMs is left unchanged.
internal sealed class StepTimingEdit {
    internal int HoldMs = 30;
    internal bool EditHold;
    internal bool EditWait = true;
    internal int WaitMs = 50;
    internal bool RandomWait;
    internal int MinWaitMs = 45;
    internal int MaxWaitMs = 60;
    internal bool AllSteps;
}

internal static class StepTimingEditor {
    internal static bool SupportsHold(MacroStep step) {
        return step != null && step.Action == MacroAction.Tap &&
            step.Kind != InputKind.WheelUp && step.Kind != InputKind.WheelDown;
    }

    /// <summary>
    /// The accepted range is 0 to 600000 ms inclusive, which is up to ten minutes.
    /// </summary>
    private static void ValidateMilliseconds(int value) {
        if (value < 0 || value > 600000) throw new ArgumentOutOfRangeException("value");
    }

    internal static int Apply(IList<MacroStep> steps, IList<int> selected, StepTimingEdit edit) {
        // Every enabled value is checked before `steps` is looked at. A bad edit therefore throws
        // even when `steps` is null, and no step is left half-written.
        if (edit == null) throw new ArgumentNullException("edit");
        if (edit.EditHold) ValidateMilliseconds(edit.HoldMs);
        if (edit.EditWait) {
            if (edit.RandomWait) {
                ValidateMilliseconds(edit.MinWaitMs); ValidateMilliseconds(edit.MaxWaitMs);
                // Equal minimum and maximum values are accepted.
                if (edit.MinWaitMs > edit.MaxWaitMs) throw new ArgumentException("Invalid wait range.");
            } else ValidateMilliseconds(edit.WaitMs);
        }
        if (steps == null || (!edit.EditHold && !edit.EditWait)) return 0;
        // Because this is a set, a repeated index is edited and counted once. Indices outside
        // 0..Count-1 are dropped without error.
        HashSet<int> targets = new HashSet<int>();
        if (edit.AllSteps) {
            for (int i = 0; i < steps.Count; i++) targets.Add(i);
        } else if (selected != null) {
            foreach (int index in selected) if (index >= 0 && index < steps.Count) targets.Add(index);
        }
        int applied = 0;
        foreach (int index in targets) {
            MacroStep step = steps[index];
            if (step == null) continue;
            bool changed = false;
            // Hold is written only where SupportsHold is true. Other steps can still be counted
            // through the wait edit.
            if (edit.EditHold && SupportsHold(step) && step.HoldMs != edit.HoldMs) {
                step.HoldMs = edit.HoldMs; changed = true;
            }
            if (edit.EditWait) {
                // Each field is compared before it is assigned, so a step that already matches
                // does not add to `applied`.
                changed |= step.RandomDelay != edit.RandomWait;
                step.RandomDelay = edit.RandomWait;
                if (edit.RandomWait) {
                    changed |= step.RandomDelayMinMs != edit.MinWaitMs || step.RandomDelayMaxMs != edit.MaxWaitMs;
                    step.RandomDelayMinMs = edit.MinWaitMs; step.RandomDelayMaxMs = edit.MaxWaitMs;
                } else {
                    changed |= step.DelayMs != edit.WaitMs;
                    step.DelayMs = edit.WaitMs;
                }
            }
            // This counts steps, not fields. A step whose hold and wait both change adds one.
            if (changed) applied++;
        }
        return applied;
    }
}
}
