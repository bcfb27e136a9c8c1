/*
 * Maps timer hotkey presses to timer actions for each control mode. ActiveKeys lists the hotkeys a
 * mode listens to, and a key's 1-based position in that array is the key number Resolve expects.
 * Resolve combines that number with the current run state to build a TimerControlStep. Custom mode
 * takes the step stored in the matching shortcut rule, while the built-in modes pick a
 * TimerControlAction and turn it into reset, run and visibility commands. Visibility then applies
 * a step's visibility command to the current shown flag.
 */
using System.Collections.Generic;

namespace InputStitch
{
    internal static class TimerControls
    {
        internal static TriggerSpec[] ActiveKeys(TimerOptions options)
        {
            if (options.ControlMode == TimerControlMode.Custom)
            {
                List<TriggerSpec> keys=new List<TriggerSpec>();
                // A null rule still takes a slot as a null entry, so array positions stay aligned
                // with ShortcutRules indices for Resolve.
                if(options.ShortcutRules!=null)foreach(TimerShortcutRule rule in options.ShortcutRules)keys.Add(rule==null?null:rule.Hotkey);
                return keys.ToArray();
            }
            if (options.ControlMode == TimerControlMode.SingleKeyCycle)
                return new[]{options.StartPauseHotkey};
            // Any mode not matched above, such as StartFinishPause, listens on two keys.
            if (options.ControlMode != TimerControlMode.Independent)
                return new[]{options.StartPauseHotkey, options.ResetHotkey};
            return new[]{options.StartPauseHotkey, options.ResetHotkey, options.VisibilityHotkey};
        }
        internal static TimerControlStep Resolve(TimerOptions options, int key, TimerRunState state)
        {
            if (options.ControlMode == TimerControlMode.Custom)
            {
                if (options.ShortcutRules == null || key < 1 || key > options.ShortcutRules.Count)
                    return new TimerControlStep();
                TimerShortcutRule rule = options.ShortcutRules[key - 1];
                // Paused, or any state other than Running and Ready, uses the rule's Paused step.
                TimerControlStep configured = state == TimerRunState.Running
                    ? rule.Running : (state == TimerRunState.Ready ? rule.Ready : rule.Paused);
                return configured.Clone();
            }
            TimerControlAction action = Resolve(options.ControlMode, key, state);
            TimerControlStep step = new TimerControlStep();
            // ResetHide both resets and hides, while Reset leaves visibility alone. Actions with
            // no branch, including None, give Run Keep and Visibility Keep.
            step.Reset = action == TimerControlAction.Reset || action == TimerControlAction.ResetHide;
            step.Run = action == TimerControlAction.StartShow ? TimerRunCommand.Start
                : action == TimerControlAction.PauseShow ? TimerRunCommand.Pause
                : (action == TimerControlAction.ToggleRun || action == TimerControlAction.ToggleRunShow)
                    ? TimerRunCommand.Toggle : TimerRunCommand.Keep;
            step.Visibility = action == TimerControlAction.StartShow || action == TimerControlAction.PauseShow
                || action == TimerControlAction.ToggleRunShow
                ? TimerVisibilityCommand.Show
                : action == TimerControlAction.ResetHide ? TimerVisibilityCommand.Hide
                : action == TimerControlAction.ToggleVisibility
                    ? TimerVisibilityCommand.Toggle : TimerVisibilityCommand.Keep;
            return step;
        }
        internal static bool Visibility(TimerControlStep step, bool current)
        {
            // Show gives true, and Hide or any other command gives false.
            return step.Visibility == TimerVisibilityCommand.Keep ? current
                : step.Visibility == TimerVisibilityCommand.Toggle ? !current
                : step.Visibility == TimerVisibilityCommand.Show;
        }
        internal static TimerControlAction Resolve(TimerControlMode mode, int key, TimerRunState state)
        {
            // Built-in modes have at most three keys, so any other number does nothing.
            if (key < 1 || key > 3) return TimerControlAction.None;
            if (mode == TimerControlMode.Independent)
                return key == 1 ? TimerControlAction.ToggleRun : key == 2 ? TimerControlAction.Reset
                    : TimerControlAction.ToggleVisibility;
            // One key moves Ready to Running to Paused, and in any other state, such as Paused,
            // the press resets and hides.
            if (mode == TimerControlMode.SingleKeyCycle)
                return key != 1 ? TimerControlAction.None : state == TimerRunState.Running
                    ? TimerControlAction.PauseShow : state == TimerRunState.Ready
                    ? TimerControlAction.StartShow : TimerControlAction.ResetHide;
            // Key 1 starts from Ready and otherwise resets and hides. Key 2 toggles running only
            // after the timer has left Ready.
            if (mode == TimerControlMode.StartFinishPause)
                return key == 1 ? (state == TimerRunState.Ready ? TimerControlAction.StartShow
                        : TimerControlAction.ResetHide)
                    : key != 2 || state == TimerRunState.Ready ? TimerControlAction.None
                    : TimerControlAction.ToggleRunShow;
            // Remaining modes: key 1 toggles running and shows, key 2 resets and hides.
            return key == 1 ? TimerControlAction.ToggleRunShow
                : key == 2 ? TimerControlAction.ResetHide : TimerControlAction.None;
        }
    }
}
