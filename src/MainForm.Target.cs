using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace InputStitch
{
    public partial class MainForm
    {
        /// <summary>
        /// Keeps the newest external foreground windows first, for the target lock and the idle
        /// target choice. This program's own windows are never remembered.
        /// </summary>
        private void RememberExternalForeground(IntPtr window)
        {
            if (window == IntPtr.Zero || NativeWindowFocus.IsCurrentProcessWindow(window)) return;
            recentExternalForegrounds.Remove(window);
            recentExternalForegrounds.Insert(0, window);
            if (recentExternalForegrounds.Count > ForegroundHistoryLimit)
                recentExternalForegrounds.RemoveRange(ForegroundHistoryLimit, recentExternalForegrounds.Count - ForegroundHistoryLimit);
        }

        /// <summary>
        /// The most recent external window that still exists, with who it belongs to.
        /// </summary>
        private IntPtr RecentExternalWindow(out TargetWindowIdentity identity)
        {
            foreach (IntPtr window in recentExternalForegrounds)
            {
                identity = TargetWindowIdentity.FromWindow(window);
                if (identity != null) return window;
            }
            identity = null;
            return IntPtr.Zero;
        }

        private TargetWindowIdentity GetRecentIdleTargetCandidate()
        {
            TargetWindowIdentity identity;
            RecentExternalWindow(out identity);
            return identity;
        }

        /// <summary>
        /// Who owns the foreground window; lookups within ForegroundIdentityCacheMs of the last
        /// one for the same window share it. Input threads and the timer both ask.
        /// </summary>
        private TargetWindowIdentity ForegroundIdentity()
        {
            IntPtr window = NativeWindowFocus.ForegroundWindow();
            long now = Stopwatch.GetTimestamp();
            long maxAge = ForegroundIdentityCacheMs * Stopwatch.Frequency / 1000L;
            lock (foregroundIdentityCacheSync)
            {
                if (foregroundIdentityCacheValid && foregroundIdentityCacheHandle == window && now - foregroundIdentityCacheStamp <= maxAge)
                    return foregroundIdentityCache;
            }
            TargetWindowIdentity identity = TargetWindowIdentity.FromWindow(window);
            lock (foregroundIdentityCacheSync)
            {
                foregroundIdentityCache = identity;
                foregroundIdentityCacheHandle = window;
                foregroundIdentityCacheStamp = now;
                foregroundIdentityCacheValid = true;
                foregroundIdentityCacheMisses++;
            }
            return identity;
        }

        /// <summary>
        /// Process names compare without case and with or without ".exe"; the class is compared
        /// only where the stored value has one.
        /// </summary>
        private static bool IdentityMatches(TargetWindowIdentity identity, string process, string windowClass)
        {
            if (identity == null || string.IsNullOrWhiteSpace(process)) return false;
            if (!string.Equals(Path.GetFileNameWithoutExtension(identity.ProcessName), Path.GetFileNameWithoutExtension(process.Trim()), StringComparison.OrdinalIgnoreCase))
                return false;
            return string.IsNullOrWhiteSpace(windowClass) || string.Equals(identity.ClassName, windowClass, StringComparison.Ordinal);
        }

        /// <summary>
        /// Finds a window of the stored process and class among the current and recent
        /// foreground windows; zero when none is open.
        /// </summary>
        private IntPtr FindWindowFor(string process, string windowClass)
        {
            if (string.IsNullOrWhiteSpace(process)) return IntPtr.Zero;
            IntPtr foreground = NativeWindowFocus.ForegroundWindow();
            if (!NativeWindowFocus.IsCurrentProcessWindow(foreground) && IdentityMatches(TargetWindowIdentity.FromWindow(foreground), process, windowClass))
                return foreground;
            foreach (IntPtr window in recentExternalForegrounds)
                if (IdentityMatches(TargetWindowIdentity.FromWindow(window), process, windowClass)) return window;
            return IntPtr.Zero;
        }

        private bool HasConfiguredTarget()
        {
            return config != null && !string.IsNullOrWhiteSpace(config.TargetProcessName);
        }

        private void ResolveTargetWindowFromConfig()
        {
            if (!HasConfiguredTarget()) { targetWindowHandle = IntPtr.Zero; return; }
            if (targetWindowHandle != IntPtr.Zero && IdentityMatches(TargetWindowIdentity.FromWindow(targetWindowHandle), config.TargetProcessName, config.TargetWindowClass))
                return;
            targetWindowHandle = FindWindowFor(config.TargetProcessName, config.TargetWindowClass);
        }

        /// <summary>
        /// The locked target window if it is open now; zero otherwise.
        /// </summary>
        private IntPtr GetResolvedTargetWindow()
        {
            ResolveTargetWindowFromConfig();
            return targetWindowHandle;
        }

        private void ResolveIdleTargetWindowFromConfig()
        {
            IdleGamepadOptions options = config == null ? null : config.IdleGamepad;
            if (options == null || string.IsNullOrWhiteSpace(options.TargetProcessName)) { idleTargetWindowHandle = IntPtr.Zero; return; }
            if (idleTargetWindowHandle != IntPtr.Zero && IdentityMatches(TargetWindowIdentity.FromWindow(idleTargetWindowHandle), options.TargetProcessName, options.TargetWindowClass))
                return;
            idleTargetWindowHandle = FindWindowFor(options.TargetProcessName, options.TargetWindowClass);
        }

        /// <summary>
        /// Whether keyboard and mouse activity in this foreground window counts as use for the
        /// idle gamepad: any window when no idle target is set, else only the target's windows.
        /// </summary>
        private bool IsIdleKeyboardMouseActivityInScope(IntPtr foreground)
        {
            IdleGamepadOptions options = config == null ? null : config.IdleGamepad;
            if (options == null || !options.Enabled) return false;
            if (string.IsNullOrWhiteSpace(options.TargetProcessName)) return true;
            if (foreground != IntPtr.Zero && foreground == idleTargetWindowHandle) return true;
            return IdentityMatches(TargetWindowIdentity.FromWindow(foreground), options.TargetProcessName, options.TargetWindowClass);
        }

        private void RefreshTargetWindowUi()
        {
            if (targetWindowBox == null || config == null) return;
            if (!HasConfiguredTarget())
            {
                targetWindowBox.Text = EditorDialogs.T("未锁定", "Not locked");
            }
            else
            {
                string title = string.IsNullOrWhiteSpace(config.TargetWindowTitle) ? "" : " - " + config.TargetWindowTitle;
                targetWindowBox.Text = config.TargetProcessName + title
                    + (targetWindowHandle == IntPtr.Zero ? EditorDialogs.T("（当前未打开）", " (not open now)") : "");
            }
            if (clearTargetButton != null) clearTargetButton.Enabled = HasConfiguredTarget();
        }

        /// <summary>
        /// Locks the external window that was in front most recently, so the user can switch to
        /// the game, back here, and lock it.
        /// </summary>
        private void LockTargetButton_Click(object sender, EventArgs e)
        {
            TargetWindowIdentity identity;
            IntPtr window = RecentExternalWindow(out identity);
            if (window == IntPtr.Zero)
            {
                LocalizedMessageBox.Show(this, EditorDialogs.T("没有找到最近的外部窗口。请先切到目标程序，再切回 InputStitch 后点击锁定。",
                    "No recent external window was found. Switch to the target program, come back to InputStitch, then lock it."),
                    "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            config.TargetProcessName = identity.ProcessName;
            config.TargetWindowTitle = identity.Title;
            config.TargetWindowClass = identity.ClassName;
            targetWindowHandle = window;
            SaveConfig();
            RefreshTargetWindowUi();
            statusLabel.Text = (Localizer.IsEnglish ? "Target window locked: " : "状态：已锁定目标窗口：") + identity.ProcessName;
        }

        private void ClearTargetButton_Click(object sender, EventArgs e)
        {
            config.TargetProcessName = "";
            config.TargetWindowTitle = "";
            config.TargetWindowClass = "";
            targetWindowHandle = IntPtr.Zero;
            SaveConfig();
            RefreshTargetWindowUi();
            statusLabel.Text = EditorDialogs.T("状态：已清除目标窗口。", "Target window cleared.");
        }

        /// <summary>
        /// Every 50 ms: follows the foreground for the remembered windows, the idle scope and
        /// automatic profile switching; keeps context layers current and the timer on top; looks
        /// for a target window that was not open about once a second.
        /// </summary>
        private void ForegroundTimer_Tick(object sender, EventArgs e)
        {
            long started = foregroundTickStats.Begin();
            try
            {
                IntPtr foreground = NativeWindowFocus.ForegroundWindow();
                if (foreground != lastObservedForeground)
                {
                    lastObservedForeground = foreground;
                    RememberExternalForeground(foreground);
                    idleKeyboardMouseActivityInScope = IsIdleKeyboardMouseActivityInScope(foreground);
                    UpdateUiSafetyPauseState(false);
                    if (!NativeWindowFocus.IsCurrentProcessWindow(foreground))
                    {
                        TargetWindowIdentity identity = ForegroundIdentity();
                        if (identity != null) TryAutoSwitchProfileForProcess(identity.ProcessName);
                    }
                }
                EvaluateContextLayers();
                // Raises the timer's overlay above a window that came to the front; on RTSS it
                // refreshes the entry, so a paused timer reappears once RTSS starts.
                if (timerController != null) timerController.KeepOnTop();
                // Keys and buttons the hooks swallow never reach raw input; the hooks' count of
                // physical events still tells the idle gamepad that the user is there.
                long hookEvents = hooks == null ? 0 : hooks.PhysicalEventCount;
                if (hookEvents != lastIdleHookEventCount)
                {
                    lastIdleHookEventCount = hookEvents;
                    if (idleGamepad != null && idleKeyboardMouseActivityInScope) idleGamepad.Activity();
                }
                if (HasConfiguredTarget() && targetWindowHandle == IntPtr.Zero && ++targetResolveTicks >= 20)
                {
                    targetResolveTicks = 0;
                    ResolveTargetWindowFromConfig();
                    if (targetWindowHandle != IntPtr.Zero) RefreshTargetWindowUi();
                }
                if (idleTargetWindowHandle == IntPtr.Zero && ++idleTargetResolveTicks >= 20)
                {
                    idleTargetResolveTicks = 0;
                    ResolveIdleTargetWindowFromConfig();
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("Foreground tick failed", ex);
            }
            finally
            {
                foregroundTickStats.End(started);
            }
        }

        private bool AreMacroConditionsSatisfied(MacroDefinition macro, int deviceIndex)
        {
            if (macro == null) return false;
            return macro.Conditions == null || macro.Conditions.IsEmpty || AreConditionsSatisfied(macro.Conditions, deviceIndex);
        }

        /// <summary>
        /// Every set part must hold: the foreground process and title, the device the trigger
        /// came from (or, for keyboard and mouse triggers, that it is present), and an analog
        /// zone of that pad (or of any pad for keyboard and mouse triggers).
        /// </summary>
        private bool AreConditionsSatisfied(MacroConditionConfig conditions, int deviceIndex)
        {
            if (conditions == null || conditions.IsEmpty) return true;
            if (!string.IsNullOrWhiteSpace(conditions.ForegroundProcessName) || !string.IsNullOrWhiteSpace(conditions.ForegroundTitleContains))
            {
                TargetWindowIdentity identity = ForegroundIdentity();
                if (identity == null) return false;
                if (!string.IsNullOrWhiteSpace(conditions.ForegroundProcessName) && !IdentityMatches(identity, conditions.ForegroundProcessName, null))
                    return false;
                if (!string.IsNullOrWhiteSpace(conditions.ForegroundTitleContains)
                    && (identity.Title ?? "").IndexOf(conditions.ForegroundTitleContains.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
                    return false;
            }
            if (!string.IsNullOrWhiteSpace(conditions.DeviceKey) && !IsDeviceConditionSatisfied(conditions.DeviceKey.Trim(), deviceIndex))
                return false;
            if (conditions.Analog != null && conditions.Analog.Enabled && !IsAnalogConditionSatisfied(conditions.Analog, deviceIndex))
                return false;
            return true;
        }

        private bool IsDeviceConditionSatisfied(string deviceKey, int deviceIndex)
        {
            // The input tick keeps the identities current; a refresh is made only before the first.
            DeviceInventorySnapshot snapshot = deviceIdentityService == null ? null : deviceIdentityService.Current ?? deviceIdentityService.Refresh();
            if (snapshot == null) return false;
            foreach (DeviceInventoryItem item in snapshot.Items)
            {
                if (item == null || !item.Present || !string.Equals(item.DeviceKey, deviceKey, StringComparison.OrdinalIgnoreCase)) continue;
                if (deviceIndex < 0 || item.XInputSlot == deviceIndex) return true;
            }
            return false;
        }

        private bool IsAnalogConditionSatisfied(AnalogZoneCondition zone, int deviceIndex)
        {
            IGamepadInputProvider input = gamepadInput;
            if (input == null) return false;
            int[] slots = deviceIndex >= 0 ? new[] { deviceIndex } : input.ConnectedDeviceIndices();
            foreach (int slot in slots)
            {
                XInputPadState state;
                if (input.TryGetState(slot, out state) && state.Connected
                    && zone.Match(AnalogConditionPercent(state, zone.Control, zone.Direction)) == AnalogZoneMatch.Inside)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// How far a stick is pushed in the asked direction (or at all, for Magnitude), or how
        /// far a trigger is pulled, 0 to 100.
        /// </summary>
        private static int AnalogConditionPercent(XInputPadState state, GamepadControl control, AnalogConditionDirection direction)
        {
            if (control == GamepadControl.LeftTrigger) return state.LeftTrigger * 100 / byte.MaxValue;
            if (control == GamepadControl.RightTrigger) return state.RightTrigger * 100 / byte.MaxValue;
            double x = control == GamepadControl.RightStick ? state.ThumbRX : state.ThumbLX;
            double y = control == GamepadControl.RightStick ? state.ThumbRY : state.ThumbLY;
            double value;
            switch (direction)
            {
                case AnalogConditionDirection.PositiveX: value = Math.Max(0, x); break;
                case AnalogConditionDirection.NegativeX: value = Math.Max(0, -x); break;
                case AnalogConditionDirection.PositiveY: value = Math.Max(0, y); break;
                case AnalogConditionDirection.NegativeY: value = Math.Max(0, -y); break;
                default: value = Math.Sqrt(x * x + y * y); break;
            }
            return (int)Math.Min(100, value * 100 / short.MaxValue);
        }
    }
}
