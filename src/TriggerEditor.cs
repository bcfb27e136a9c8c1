using System;
using System.Windows.Forms;

namespace InputStitch
{
    /// <summary>
    /// The main window's trigger-mode list. The first two entries are the legacy run modes
    /// (Activator.Mode Legacy with RunMode Toggle or Hold); the others are the advanced
    /// activator modes in ActivatorModes' order, which leave RunMode as it was.
    /// </summary>
    internal static class TriggerEditor
    {
        private static readonly string[] AdvancedModes =
        {
            ActivatorModes.ShortPress, ActivatorModes.LongPress, ActivatorModes.DoubleTap, ActivatorModes.WhileHeld
        };

        /// <summary>
        /// The entries in the current language; read again after a language change.
        /// </summary>
        internal static object[] Names
        {
            get
            {
                return new object[]
                {
                    EditorDialogs.T("按一下开始，再按一下停止", "Press to start, press again to stop"),
                    EditorDialogs.T("按住运行，松开停止", "Run while held, stop on release"),
                    EditorDialogs.T("短按后运行（松开时判定）", "Short press (decided on release)"),
                    EditorDialogs.T("长按后运行", "Long press"),
                    EditorDialogs.T("双击后运行", "Double tap"),
                    EditorDialogs.T("按住期间运行（可配时间与条件）", "While held (timing and conditions)")
                };
            }
        }

        internal static int Index(MacroDefinition macro)
        {
            if (macro == null) return 0;
            if (!ActivatorModes.UsesAdvancedPolicy(macro)) return macro.RunMode == TriggerRunMode.Hold ? 1 : 0;
            return 2 + Array.IndexOf(AdvancedModes, ActivatorModes.Normalize(macro.Activator.Mode));
        }

        /// <summary>
        /// Sets the macro's mode fields for entry index; an index outside the list (nothing
        /// selected) changes nothing.
        /// </summary>
        internal static void Select(MacroDefinition macro, int index)
        {
            if (macro == null || index < 0 || index >= 2 + AdvancedModes.Length) return;
            if (macro.Activator == null) macro.Activator = new ActivatorConfig();
            if (index < 2)
            {
                macro.Activator.Mode = ActivatorModes.Legacy;
                macro.RunMode = index == 1 ? TriggerRunMode.Hold : TriggerRunMode.Toggle;
            }
            else
            {
                macro.Activator.Mode = AdvancedModes[index - 2];
            }
        }

        /// <summary>
        /// What the macro's current entry does with the trigger, for the status tooltip.
        /// </summary>
        internal static string Hint(MacroDefinition macro)
        {
            switch (Index(macro))
            {
                case 1:
                    return EditorDialogs.T("按住触发键时运行，松开即停止。", "Runs while the shortcut is held and stops on release.");
                case 2:
                    return EditorDialogs.T("快速按下并松开触发键后运行；按得太久不算短按。", "Runs after a quick press and release; a longer press does not count.");
                case 3:
                    return EditorDialogs.T("按住触发键达到长按时间后运行。", "Runs once the shortcut has been held for the long-press time.");
                case 4:
                    return EditorDialogs.T("在双击时间内连按两次触发键后运行。", "Runs after two presses within the double-tap window.");
                case 5:
                    return EditorDialogs.T("按住触发键期间运行，松开即停止；可在“时间与条件”中限定何时生效。", "Runs while the shortcut is held and stops on release; limit when it applies under Timing & conditions.");
                default:
                    return EditorDialogs.T("按一下触发键开始运行，再按一下停止。", "Press the shortcut to start; press it again to stop.");
            }
        }
    }

    /// <summary>
    /// Rules for keys that reach the main window's controls while macros may be sending input.
    /// </summary>
    internal static class UiSafetyPolicy
    {
        /// <summary>
        /// True for keys a focused button may still act on: Tab and the arrows move focus,
        /// Escape and Alt combinations (menus, Alt+F4) belong to the window. Space and Enter,
        /// which would press the button, are not among them.
        /// </summary>
        internal static bool PassThroughUiKey(Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            return key == Keys.Tab || key == Keys.Escape
                || key == Keys.Left || key == Keys.Right || key == Keys.Up || key == Keys.Down
                || (keyData & Keys.Alt) == Keys.Alt;
        }
    }
}
