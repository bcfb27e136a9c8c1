using System.Runtime.InteropServices;

namespace InputStitch
{
    // Reads the current Windows keyboard/mouse state independent of the foreground app.
    public static class PhysicalInputState
    {
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// A null trigger or an unknown kind counts as released, so callers waiting for the release
        /// never block on it.
        /// </summary>
        public static bool IsTriggerTerminalReleased(TriggerSpec trigger)
        {
            if (trigger == null) return true;
            if (trigger.Kind == InputKind.Keyboard) return !IsDown(trigger.VirtualKey);
            if (trigger.Kind == InputKind.MouseLeft) return !IsDown(VirtualKeys.VK_LBUTTON);
            if (trigger.Kind == InputKind.MouseRight) return !IsDown(VirtualKeys.VK_RBUTTON);
            if (trigger.Kind == InputKind.MouseMiddle) return !IsDown(VirtualKeys.VK_MBUTTON);
            if (trigger.Kind == InputKind.MouseX1) return !IsDown(VirtualKeys.VK_XBUTTON1);
            if (trigger.Kind == InputKind.MouseX2) return !IsDown(VirtualKeys.VK_XBUTTON2);
            return true;
        }

        /// <summary>
        /// A hold needs the terminal key still down and every required modifier bit held. Extra
        /// modifiers held at the same time do not break the hold.
        /// </summary>
        public static bool IsHoldTriggerSatisfied(TriggerSpec trigger)
        {
            if (trigger == null || IsTriggerTerminalReleased(trigger)) return false;

            int requiredMask = ModifierSafetyPolicy.GetTriggerModifierMask(trigger);
            return (GetModifierMask() & requiredMask) == requiredMask;
        }

        /// <summary>
        /// Same bit layout as HookManager's mask. This reads the live OS state, including injected
        /// input, rather than tracked physical input.
        /// </summary>
        public static int GetModifierMask()
        {
            int mask = 0;
            if (IsDown(VirtualKeys.VK_CONTROL)) mask |= ModifierSafetyPolicy.Ctrl;
            if (IsDown(VirtualKeys.VK_SHIFT)) mask |= ModifierSafetyPolicy.Shift;
            if (IsDown(VirtualKeys.VK_MENU)) mask |= ModifierSafetyPolicy.Alt;
            if (IsDown(VirtualKeys.VK_LWIN) || IsDown(VirtualKeys.VK_RWIN)) mask |= ModifierSafetyPolicy.Win;
            return mask;
        }
        private static bool IsDown(int virtualKey)
        {
            return (GetAsyncKeyState(virtualKey) & 0x8000) != 0;
        }
    }
}
