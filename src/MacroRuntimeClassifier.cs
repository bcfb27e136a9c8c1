using System;

namespace InputStitch
{
    /// <summary>
    /// How a macro runs. Every kind but ParallelHeldMapping runs its steps on a macro worker.
    /// </summary>
    internal enum MacroRuntimeCategory
    {
        /// <summary>No macro, or a macro without steps: nothing to run.</summary>
        Empty,
        /// <summary>Runs its steps RepeatCount times per start.</summary>
        Sequence,
        /// <summary>Repeats its steps until it is stopped.</summary>
        Repeating,
        /// <summary>Runs its steps while the trigger is held and stops on release.</summary>
        HoldSequence,
        /// <summary>
        /// A hold macro whose steps only press inputs down: the inputs are held beside any other
        /// run while the trigger is held, without a worker.
        /// </summary>
        ParallelHeldMapping
    }

    /// <summary>
    /// What the classifier found for one macro: whether it can run at all, whether its own
    /// trigger can start it, and the texts that explain both.
    /// </summary>
    internal sealed class MacroRuntimeCapability
    {
        internal readonly MacroRuntimeCategory Category;
        internal readonly bool CanStart;
        internal readonly bool CanStartFromConfiguredTrigger;
        private readonly bool noMacro;
        private readonly bool noTrigger;
        private readonly int repeatCount;

        internal MacroRuntimeCapability(MacroDefinition macro, MacroRuntimeCategory category, bool triggerUsable)
        {
            Category = category;
            noMacro = macro == null;
            noTrigger = macro != null && macro.Trigger == null;
            repeatCount = macro == null ? 1 : Math.Max(1, macro.RepeatCount);
            CanStart = category != MacroRuntimeCategory.Empty;
            CanStartFromConfiguredTrigger = CanStart && triggerUsable;
        }

        internal string CategoryText(bool english)
        {
            switch (Category)
            {
                case MacroRuntimeCategory.Sequence: return english ? "sequence" : "按步骤执行";
                case MacroRuntimeCategory.Repeating: return english ? "repeating" : "循环执行";
                case MacroRuntimeCategory.HoldSequence: return english ? "hold sequence" : "按住执行";
                case MacroRuntimeCategory.ParallelHeldMapping: return english ? "held mapping" : "按住映射";
                default: return english ? "empty" : "空宏";
            }
        }

        internal string ReasonText(bool english)
        {
            switch (Category)
            {
                case MacroRuntimeCategory.Sequence:
                    return english ? "Runs its steps " + repeatCount + " time(s) per start." : "每次启动执行 " + repeatCount + " 遍步骤。";
                case MacroRuntimeCategory.Repeating:
                    return english ? "Repeats its steps until stopped." : "循环执行步骤，直到停止。";
                case MacroRuntimeCategory.HoldSequence:
                    return english ? "Runs its steps while the trigger is held." : "按住触发键时执行步骤，松开即停止。";
                case MacroRuntimeCategory.ParallelHeldMapping:
                    return english ? "Holds its outputs down while the trigger is held." : "按住触发键时保持输出按下，松开即释放。";
                default:
                    if (noMacro) return english ? "No macro selected." : "未选择宏。";
                    return english ? "This macro has no steps yet; add or record steps first." : "这个宏还没有步骤；请先添加或录制步骤。";
            }
        }

        /// <summary>
        /// Empty while the configured trigger can start the macro.
        /// </summary>
        internal string TriggerEligibilityText(bool english)
        {
            if (!CanStart || CanStartFromConfiguredTrigger) return "";
            if (noTrigger) return english ? "No trigger is set." : "未设置触发键。";
            return english
                ? "The mouse wheel has no held state and cannot be a hold trigger; record another trigger."
                : "滚轮没有持续按下状态，不能作为按住触发键；请重新录制触发键。";
        }
    }

    internal static class MacroRuntimeClassifier
    {
        internal static MacroRuntimeCapability Classify(MacroDefinition macro)
        {
            if (macro == null || macro.Steps == null || macro.Steps.Count == 0)
            {
                return new MacroRuntimeCapability(macro, MacroRuntimeCategory.Empty, false);
            }
            bool hold = ActivatorModes.IsHoldLifecycle(macro);
            MacroRuntimeCategory category;
            if (hold)
            {
                category = OnlyPresses(macro) ? MacroRuntimeCategory.ParallelHeldMapping : MacroRuntimeCategory.HoldSequence;
            }
            else
            {
                category = macro.Infinite ? MacroRuntimeCategory.Repeating : MacroRuntimeCategory.Sequence;
            }
            bool triggerUsable = macro.Trigger != null && (!hold || IsHoldTriggerSupported(macro.Trigger));
            return new MacroRuntimeCapability(macro, category, triggerUsable);
        }

        /// <summary>
        /// A hold trigger needs a held state to end on: keys, with or without modifiers, mouse
        /// buttons and gamepad controls have one; a wheel step does not.
        /// </summary>
        internal static bool IsHoldTriggerSupported(TriggerSpec trigger)
        {
            return trigger != null && trigger.Kind != InputKind.WheelUp && trigger.Kind != InputKind.WheelDown;
        }

        /// <summary>
        /// True when every step presses an input that stays down (a Down of anything but the
        /// wheel), so holding the trigger simply holds those inputs.
        /// </summary>
        private static bool OnlyPresses(MacroDefinition macro)
        {
            foreach (MacroStep step in macro.Steps)
            {
                if (step == null || step.Action != MacroAction.Down || !InputSender.IsHoldable(MacroExecutionPlan.ConvertInput(step)))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
