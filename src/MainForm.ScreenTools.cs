/*
 * Runs the main window's screen tools: a crosshair overlay, an on-screen timer and a network
 * block/restore control. It also admits long-press activator runs and wraps the gamepad and
 * replacement services in small accessors. Hotkey events enter through HandleCrosshairShortcut and
 * HandleScreenToolShortcut, which require an exact modifier mask and terminal key, reject
 * shortcuts that collide with Emergency Stop, enabled macros, mapping layers or another tool, and
 * then post the action to the UI thread. Network changes run on the thread pool;
 * networkOperationPending allows one at a time, networkRestorePending lets a restore follow or
 * overtake a block, and screenToolsGate guards the controller and disposed flag that
 * DisposeScreenTools also touches.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace InputStitch
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns an empty string when the crosshair is off or has no hotkey, otherwise the first
        /// conflict found. The settings dialog also receives this method as its validator, and
        /// HandleCrosshairShortcut calls it again on every matching keypress.
        /// </summary>
        private string CrosshairShortcutConflict(CrosshairOptions options)
        {
            if (!options.Enabled || options.Hotkey == null)
            {
                return "";
            }
            TriggerSpec hotkey = options.Hotkey;
            // includeCrosshair is false because the crosshair's own hotkey would always match
            // itself. This call also rejects hotkeys that have no regular key.
            string ownerConflict = ToolShortcutConflict(hotkey, null, false, true, true);
            if (ownerConflict.Length > 0)
            {
                return ownerConflict;
            }

            // Builds a synthetic keyboard event carrying the hotkey's key and modifiers, so each
            // existing trigger can be asked whether it would fire on this combination.
            InputEventInfo shortcutEvent = new InputEventInfo
            {
                Input = new InputSpec { Kind = InputKind.Keyboard, VirtualKey = hotkey.VirtualKey, Extended = hotkey.Extended },
                Ctrl = hotkey.Ctrl,
                Shift = hotkey.Shift,
                Alt = hotkey.Alt,
                Win = hotkey.Win
            };
            if (ModifierSafetyPolicy.TriggerRequiredModifiersMatch(config.PanicTrigger, shortcutEvent))
            {
                return EditorDialogs.T(
                    "此快捷键与紧急停止冲突，请另选一组按键。",
                    "This hotkey conflicts with Emergency Stop. Choose another combination.");
            }
            if (config.Macros != null)
            {
                foreach (MacroDefinition macro in config.Macros)
                {
                    // Disabled macros do not block the hotkey. Layers below are checked whatever
                    // their state, skipping only null entries.
                    if (macro == null || !macro.Enabled)
                    {
                        continue;
                    }
                    if (ModifierSafetyPolicy.TriggerRequiredModifiersMatch(macro.Trigger, shortcutEvent))
                    {
                        return EditorDialogs.T("此快捷键已用于宏：", "This hotkey is used by macro: ") + macro.Name;
                    }
                }
            }
            if (config.MappingLayers != null)
            {
                foreach (MappingLayerDefinition layer in config.MappingLayers)
                {
                    if (layer == null)
                    {
                        continue;
                    }
                    if (ModifierSafetyPolicy.TriggerRequiredModifiersMatch(layer.SwitchTrigger, shortcutEvent))
                    {
                        return EditorDialogs.T("此快捷键已用于分组：", "This hotkey is used by layer: ") + layer.Name;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Returns true when the event is consumed. The modifier masks must be equal, not merely
        /// overlapping, so a Ctrl+F1 hotkey does not fire on Ctrl+Shift+F1. Rechecking conflicts
        /// here means a configuration that has since become conflicting stops firing instead of
        /// triggering two actions.
        /// </summary>
        private bool HandleCrosshairShortcut(InputEventInfo e)
        {
            CrosshairOptions options = config.Crosshair;
            if (options == null || !options.Enabled || options.Hotkey == null ||
                uiSafetyModalDepth > 0 || pauseHotkeys || uiSafetyPauseRequested ||
                ModifierSafetyPolicy.GetTriggerModifierMask(options.Hotkey) !=
                    ModifierSafetyPolicy.GetEventModifierMask(e) ||
                !ModifierSafetyPolicy.TriggerTerminalMatches(options.Hotkey, e) ||
                CrosshairShortcutConflict(options).Length > 0)
            {
                return false;
            }

            try
            {
                // The hook may be on another thread, so the toggle is posted to the form's thread.
                BeginInvoke((MethodInvoker)ToggleCrosshairVisibility);
            }
            catch (InvalidOperationException)
            {
            }
            // If BeginInvoke throws because the form can no longer take messages, the exception is
            // swallowed and the event is still reported as consumed.
            return true;
        }

        private void ToggleCrosshairVisibility()
        {
            // Conditions are rechecked here because a dialog may have opened, or the crosshair may
            // have been disabled, between the hook firing and this posted call running.
            if (!config.Crosshair.Enabled || uiSafetyModalDepth > 0 || IsDisposed)
            {
                return;
            }
            bool previous = config.Crosshair.Visible;
            config.Crosshair.Visible = !previous;
            // If the save fails, the flag is rolled back. ApplyCrosshair still runs either way, so
            // the overlay always matches config.
            if (!SaveConfig())
            {
                config.Crosshair.Visible = previous;
            }
            ApplyCrosshair();
        }

        private void ShowCrosshairDialog(object sender, EventArgs e)
        {
            // Raising the modal depth makes the hotkey handlers, the activator gates and the
            // network worker ignore input while the dialog is open.
            uiSafetyModalDepth++;
            UpdateUiSafetyPauseState(false);
            try
            {
                // The controller is created early so the dialog can preview changes live through
                // its Apply callback.
                if (crosshairController == null)
                {
                    crosshairController = new CrosshairController(this);
                }
                using (CrosshairSettingsDialog dlg = new CrosshairSettingsDialog(
                    config.Crosshair,
                    crosshairController.Apply,
                    CrosshairShortcutConflict))
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                    // The dialog's Result replaces the whole options object; the old reference is
                    // kept so a failed save can restore it.
                    CrosshairOptions previous = config.Crosshair;
                    config.Crosshair = dlg.Result;
                    if (!SaveConfig())
                    {
                        config.Crosshair = previous;
                    }
                }
            }
            finally
            {
                // The decrement is clamped at zero. ApplyCrosshair in the finally block replaces
                // any preview with the saved config after OK, cancel or a failed save.
                uiSafetyModalDepth = Math.Max(0, uiSafetyModalDepth - 1);
                UpdateUiSafetyPauseState(false);
                ApplyCrosshair();
            }
        }

        private bool IsActivatorPhysicallyHeld(TriggerSpec trigger)
        {
            // A probe delegate, when set, replaces the real physical-state check.
            return ActivatorPhysicalProbe == null ? IsPhysicalHoldTriggerSatisfied(trigger) : ActivatorPhysicalProbe(trigger);
        }

        private bool IsActivatorOwnWindowForeground()
        {
            // Same pattern: a probe delegate, when set, replaces the foreground-window query.
            return ActivatorOwnWindowProbe == null
                ? NativeWindowFocus.IsCurrentProcessWindow(NativeWindowFocus.ForegroundWindow())
                : ActivatorOwnWindowProbe();
        }

        private bool IsActivatorStartBlocked()
        {
            // Any single condition blocks a start, including shutdown, any pause, capture,
            // recording, an open modal dialog or disposal.
            return shutdownStarted || uiSafetyPauseRequested || pauseHotkeys || manualTriggerSuspend ||
                   captureMode != CaptureMode.None || recordingActive || uiSafetyModalDepth > 0 ||
                   IsDisposed || Disposing;
        }

        private bool PreparedOutputReady(MacroDefinition snapshot)
        {
            // Output counts as ready when the host is isolated, when the macro does not use a
            // gamepad, or when the virtual pad is connected and its type equals the normalized
            // configured type, compared without regard to case.
            return isolatedUiHost ||
                   !MacroUsesGamepad(snapshot) ||
                   (GamepadOutput.IsConnected &&
                    string.Equals(GamepadOutput.ConnectedType,
                        VirtualGamepadTypes.Normalize(config.GamepadDeviceType),
                        StringComparison.OrdinalIgnoreCase));
        }

        private bool IsActivatorMacroCurrent(MacroDefinition macro)
        {
            MacroConfig current = config;
            // Uses Contains on the current macro list, so a decision for a macro removed by a
            // config reload is dropped. A null config or list also counts as not current.
            return current != null && current.Macros != null && current.Macros.Contains(macro);
        }

        private void DispatchPreparedActivator(ActivatorDecision decision)
        {
            // When the app's own window is in front or gamepad output is not ready, admission
            // moves to the UI thread with background false, where EnsureGamepadReady can run.
            // Otherwise the run is admitted directly on the calling input thread.
            if (IsActivatorOwnWindowForeground() || !PreparedOutputReady(decision.Snapshot))
            {
                try
                {
                    MethodInvoker marshalled = () =>
                    {
                        AdmitPreparedActivator(decision, false);
                    };
                    BeginInvoke(marshalled);
                }
                catch
                {
                    // If posting fails, the engine's prepared state for this macro is reset so it
                    // does not stay pending.
                    activatorEngine.Reset(decision.Macro);
                }
                return;
            }
            AdmitPreparedActivator(decision, true);
        }

        private void AdmitPreparedActivator(ActivatorDecision decision, bool background)
        {
            if (!background)
            {
                // The UI lane runs later than the decision, so it drops decisions that the engine
                // has since superseded or whose macro has left the config.
                if (!activatorEngine.IsPreparedCurrent(decision) ||
                    !IsActivatorMacroCurrent(decision.Macro))
                {
                    return;
                }
                UpdateUiSafetyPauseState(false);
                // The gamepad is prepared only when a start is possible. If starting is blocked,
                // the code falls through and the dispatch callback's own gate returns without
                // starting.
                if (!IsActivatorStartBlocked() && !isolatedUiHost && !EnsureGamepadReady(decision.Snapshot, false))
                {
                    activatorEngine.Reset(decision.Macro);
                    return;
                }
            }

            activatorEngine.TryDispatchPrepared(decision, () =>
            {
                // The background lane rechecks the two conditions that would have sent it to the
                // UI lane; if either now holds, it returns without starting the macro.
                if (background && (IsActivatorOwnWindowForeground() || !PreparedOutputReady(decision.Snapshot)))
                {
                    return;
                }
                // Without a trigger event the device index is -1, which is what
                // AreMacroConditionsSatisfied receives.
                int triggerIndex = decision.TriggerEvent == null ? -1 : decision.TriggerEvent.DeviceIndex;
                // Every gate is checked again inside the callback, including that the trigger is
                // still physically held, so releasing the key before dispatch cancels the start.
                if (IsActivatorStartBlocked() || !IsActivatorMacroCurrent(decision.Macro) ||
                    !decision.Macro.Enabled ||
                    !IsActivatorPhysicallyHeld(decision.Snapshot.Trigger) ||
                    !AreMacroConditionsSatisfied(decision.Snapshot, triggerIndex))
                {
                    return;
                }
                MacroRuntimeCapability capability = MacroRuntimeClassifier.Classify(decision.Snapshot);
                // Classification decides whether the snapshot can run at all. A macro that is
                // already running is not started a second time.
                if (!capability.CanStart || IsMacroActuallyRunning(decision.Macro))
                {
                    return;
                }
                if (idleGamepad != null)
                {
                    // Marks the idle gamepad busy before the macro starts.
                    idleGamepad.SetBusy(true);
                }
                runtimeTrace.Add("activator-start", "reason=long-press; lane=" + (background ? "input" : "ui"));
                // The final argument records which lane admitted the run; the other literal
                // arguments are fixed for long-press starts.
                StartPreparedMacro(
                    decision.Macro,
                    decision.Snapshot,
                    capability,
                    0,
                    null,
                    false,
                    false,
                    null,
                    background);
            });
        }

        private bool WorkerUiPauseRequested(bool nativeUiGuard)
        {
            // The native UI guard only adds a pause when PauseMacroInRiskyUi is set and the app's
            // own window is in the foreground; an explicit pause request always applies.
            return uiSafetyPauseRequested || (nativeUiGuard && config.PauseMacroInRiskyUi && IsActivatorOwnWindowForeground());
        }

        private static void LogMacroWorkerDispatchFailure(Exception ex) { AppLog.Write("Macro worker dispatch failed", ex); }

        private void TraceStopRequest(long id, string reason)
        {
            runtimeTrace.Add("stop-request", "run=" + id + "; reason=" + reason);
        }
        private void OnMainFormDisposed(object s, EventArgs e)
        {
            // Macro runs are stopped before the workers that carry them are disposed, then the
            // crosshair and the screen tools are torn down.
            StopAllMacroRuns("dispose");
            macroWorkers.Dispose();
            DisposeCrosshair();
            DisposeScreenTools();
        }
        private void OnMainFormActivated(object s, EventArgs e)
        {
            // Focus changes reconcile the hook state and then recompute the pause state.
            ReconcileHookState("main-window-activated");
            UpdateUiSafetyPauseState(false);
        }
        private void OnMainFormDeactivated(object s, EventArgs e)
        {
            ReconcileHookState("main-window-deactivated");
            UpdateUiSafetyPauseState(false);
        }

        private void ApplyScreenTools()
        {
            // The timer controller is created lazily here, so callers such as ExecuteTimerControl
            // and ShowTimerDialog use this method to make sure it exists.
            if (timerController == null)
            {
                timerController = new TimerController(this);
            }
            timerController.Apply(config.Timer);
        }

        private void RefreshNetworkStateUi()
        {
            bool blocked = networkController != null && networkController.IsBlocked;
            if (networkMenuItem != null)
            {
                networkMenuItem.Checked = blocked;
            }
            if (restoreNetworkMenuItem != null)
            {
                // Restore stays enabled while an operation is in flight, so the user can queue a
                // restore while a block is still being applied.
                restoreNetworkMenuItem.Enabled = blocked ||
                    Volatile.Read(ref networkOperationPending) != 0;
            }
        }

        private void DisposeScreenTools()
        {
            // The timer controller is taken without the lock. The network controller is detached
            // under screenToolsGate together with the disposed flag, so a worker that later takes
            // the gate sees the flag and does not create a new controller.
            TimerController timerToDispose = timerController;
            timerController = null;
            NetworkController networkToDispose;
            lock (screenToolsGate)
            {
                screenToolsDisposed = true;
                networkToDispose = networkController;
                networkController = null;
            }
            // Disposal runs outside the lock. The finally block makes sure the network controller
            // is still disposed if disposing the timer throws.
            try
            {
                if (timerToDispose != null)
                {
                    timerToDispose.Dispose();
                }
            }
            finally
            {
                if (networkToDispose != null)
                {
                    networkToDispose.Dispose();
                }
            }
        }

        private static bool SameShortcut(TriggerSpec a, TriggerSpec b)
        {
            // Kind, key, extended flag and the full modifier mask must all be equal. A null on
            // either side means not the same, so a missing shortcut never collides.
            return a != null && b != null && a.Kind == b.Kind && a.VirtualKey == b.VirtualKey &&
                   a.Extended == b.Extended &&
                   ModifierSafetyPolicy.GetTriggerModifierMask(a) ==
                       ModifierSafetyPolicy.GetTriggerModifierMask(b);
        }

        /// <summary>
        /// Returns an empty string for a null key, so an unset shortcut is allowed. The include
        /// flags let each caller leave out its own tool. ownKeys is the caller's own key set, used
        /// to detect duplicates within it.
        /// </summary>
        private string ToolShortcutConflict(TriggerSpec key, TriggerSpec[] ownKeys,
            bool includeCrosshair, bool includeTimer, bool includeNetwork)
        {
            if (key == null)
            {
                return "";
            }
            // A shortcut must be a keyboard key with a positive virtual key that is not itself a
            // modifier; for example, Ctrl alone is rejected.
            if (key.Kind != InputKind.Keyboard || key.VirtualKey <= 0 ||
                ModifierSafetyPolicy.IsModifierVirtualKey(key.VirtualKey))
            {
                return EditorDialogs.T("快捷键需包含一个普通键。", "Include a regular key in the shortcut.");
            }
            InputEventInfo probe = new InputEventInfo
            {
                Input = new InputSpec { Kind = key.Kind, VirtualKey = key.VirtualKey, Extended = key.Extended },
                Ctrl = key.Ctrl,
                Shift = key.Shift,
                Alt = key.Alt,
                Win = key.Win
            };
            if (ModifierSafetyPolicy.TriggerRequiredModifiersMatch(config.PanicTrigger, probe))
            {
                return EditorDialogs.T("快捷键与紧急停止冲突。", "The shortcut conflicts with Emergency Stop.");
            }
            if (config.Macros != null)
            {
                foreach (MacroDefinition macro in config.Macros)
                {
                    if (macro != null && macro.Enabled && ModifierSafetyPolicy.TriggerRequiredModifiersMatch(macro.Trigger, probe))
                    {
                        return EditorDialogs.T("快捷键已用于宏：", "Shortcut used by macro: ") + macro.Name;
                    }
                }
            }
            if (config.MappingLayers != null)
            {
                foreach (MappingLayerDefinition layer in config.MappingLayers)
                {
                    if (layer != null && ModifierSafetyPolicy.TriggerRequiredModifiersMatch(layer.SwitchTrigger, probe))
                    {
                        return EditorDialogs.T("快捷键已用于映射层：", "Shortcut used by layer: ") + layer.Name;
                    }
                }
            }

            if (ownKeys != null)
            {
                // The key being checked is normally in ownKeys once itself, so only a count above
                // one is a duplicate. For example, keys [F5, F5, F6] checked with F5 give owned =
                // 2.
                int owned = 0;
                foreach (TriggerSpec candidate in ownKeys)
                {
                    if (SameShortcut(key, candidate))
                    {
                        owned++;
                    }
                }
                if (owned > 1)
                {
                    return EditorDialogs.T("多个控制使用了相同快捷键。", "Two controls use the same shortcut.");
                }
            }
            if (includeCrosshair && config.Crosshair != null && config.Crosshair.Enabled && SameShortcut(key, config.Crosshair.Hotkey))
            {
                return EditorDialogs.T("快捷键已用于准星。", "Shortcut used by crosshair.");
            }
            if (includeTimer && config.Timer != null && config.Timer.Enabled)
            {
                // Timer keys count only while the timer is enabled; ActiveKeys decides which keys
                // the current mode uses.
                foreach (TriggerSpec timerKey in TimerControls.ActiveKeys(config.Timer))
                {
                    if (SameShortcut(key, timerKey))
                    {
                        return EditorDialogs.T("快捷键已用于计时器。", "Shortcut used by timer.");
                    }
                }
            }
            if (includeNetwork && config.NetworkControl != null && config.NetworkControl.Enabled)
            {
                // Both network keys are checked whenever network control is enabled; a null entry
                // never matches.
                foreach (TriggerSpec networkKey in new[] { config.NetworkControl.BlockShortcut, config.NetworkControl.RestoreShortcut })
                {
                    if (SameShortcut(key, networkKey))
                    {
                        return EditorDialogs.T("快捷键已用于网络控制。", "Shortcut used by network control.");
                    }
                }
            }
            return "";
        }

        private string TimerShortcutConflict(TimerOptions options)
        {
            // A disabled timer never conflicts, which also lets the dialog save a disabled timer
            // that has clashing keys.
            if (!options.Enabled)
            {
                return "";
            }
            TriggerSpec[] keys = TimerControls.ActiveKeys(options);
            foreach (TriggerSpec key in keys)
            {
                // Passing the whole key set as ownKeys flags two timer controls sharing a key.
                // Crosshair and network are included; the timer is excluded so it does not match
                // itself.
                string conflict = ToolShortcutConflict(key, keys, true, false, true);
                if (conflict.Length > 0)
                {
                    return conflict;
                }
            }
            return "";
        }

        private string NetworkShortcutConflict(NetworkControlOptions options)
        {
            if (!options.Enabled)
            {
                return "";
            }
            if (options.BlockShortcut == null || options.RestoreShortcut == null)
            {
                // Both shortcuts are required while enabled.
                return EditorDialogs.T("请分别选择断开和恢复网络的快捷键。", "Choose both block and restore shortcuts.");
            }
            foreach (TriggerSpec key in new[] { options.BlockShortcut, options.RestoreShortcut })
            {
                // ownKeys is null, so block and restore may share one key.
                // HandleScreenToolShortcut and the network worker then treat that key as a toggle.
                string conflict = ToolShortcutConflict(key, null, true, true, false);
                if (conflict.Length > 0)
                {
                    return conflict;
                }
            }
            return "";
        }

        private static bool MatchesToolShortcut(TriggerSpec key, InputEventInfo e)
        {
            // A null key never matches, and the modifier mask must be exactly equal, as in the
            // crosshair handler.
            return key != null && ModifierSafetyPolicy.GetTriggerModifierMask(key) ==
                       ModifierSafetyPolicy.GetEventModifierMask(e) &&
                   ModifierSafetyPolicy.TriggerTerminalMatches(key, e);
        }

        /// <summary>
        /// Returns 0 for no match. In Custom mode it returns the rule position plus one, so the
        /// first rule is 1. Otherwise 1 is start/pause, 2 is reset (not in SingleKeyCycle) and 3 is
        /// visibility (Independent only). ExecuteTimerControl receives this number.
        /// </summary>
        private static int MatchTimerShortcut(TimerOptions options, InputEventInfo e)
        {
            if (options.ControlMode == TimerControlMode.Custom)
            {
                if (options.ShortcutRules != null)
                {
                    // The first matching rule wins. Null entries are skipped but still take up an
                    // index, so with rules [null, A, B], a match on B returns 3.
                    for (int i = 0; i < options.ShortcutRules.Count; i++)
                    {
                        TimerShortcutRule item = options.ShortcutRules[i];
                        if (item != null && MatchesToolShortcut(item.Hotkey, e))
                        {
                            return i + 1;
                        }
                    }
                }
                return 0;
            }
            // Start/pause is tested first, so if the reset key is the same combination, command 1
            // wins.
            if (MatchesToolShortcut(options.StartPauseHotkey, e))
            {
                return 1;
            }
            if (options.ControlMode != TimerControlMode.SingleKeyCycle &&
                MatchesToolShortcut(options.ResetHotkey, e))
            {
                return 2;
            }
            if (options.ControlMode == TimerControlMode.Independent &&
                MatchesToolShortcut(options.VisibilityHotkey, e))
            {
                return 3;
            }
            return 0;
        }

        private bool HandleScreenToolShortcut(InputEventInfo e)
        {
            // Restore is handled before the pause gates and whatever the Enabled flag says, so a
            // blocked network can always be restored, even while a dialog is open or hotkeys are
            // paused.
            if ((networkController != null && networkController.IsBlocked) ||
                Volatile.Read(ref networkOperationPending) != 0)
            {
                if (config.NetworkControl != null && MatchesToolShortcut(config.NetworkControl.RestoreShortcut, e))
                {
                    QueueNetworkOperation(true);
                    return true;
                }
            }
            if (uiSafetyModalDepth > 0 || pauseHotkeys || uiSafetyPauseRequested)
            {
                return false;
            }
            TimerOptions timer = config.Timer;
            if (timer != null && timer.Enabled)
            {
                int command = MatchTimerShortcut(timer, e);
                // A timer command is consumed only when the timer keys are conflict-free;
                // otherwise the event falls through to the network checks.
                if (command != 0 && TimerShortcutConflict(timer).Length == 0)
                {
                    try
                    {
                        MethodInvoker invoker = () =>
                        {
                            // Rechecked on the UI thread, because shutdown, a dialog or a disabled
                            // timer may have come in after the hook matched.
                            if (shutdownStarted || IsDisposed || uiSafetyModalDepth > 0 ||
                                uiSafetyPauseRequested || pauseHotkeys || !config.Timer.Enabled)
                            {
                                return;
                            }
                            ExecuteTimerControl(command);
                        };
                        BeginInvoke(invoker);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    return true;
                }
            }
            NetworkControlOptions network = config.NetworkControl;
            if (network != null && network.Enabled)
            {
                bool restoreMatch = MatchesToolShortcut(network.RestoreShortcut, e);
                bool blockMatch = MatchesToolShortcut(network.BlockShortcut, e);
                // Any conflict in the network configuration disables both of its shortcuts.
                if ((!restoreMatch && !blockMatch) || NetworkShortcutConflict(network).Length != 0)
                {
                    return false;
                }
                // When block and restore share one key, this branch is skipped and the event goes
                // to the block path. There QueueNetworkOperation(false) reaches a worker that sees
                // the equal shortcuts and calls Toggle.
                if (restoreMatch && !SameShortcut(network.BlockShortcut, network.RestoreShortcut))
                {
                    QueueNetworkOperation(true);
                    return true;
                }
                if (blockMatch)
                {
                    QueueNetworkOperation(false);
                    return true;
                }
            }
            return false;
        }

        private void ExecuteTimerControl(int key)
        {
            // Makes sure the controller exists before its RunState is read.
            if (timerController == null)
            {
                ApplyScreenTools();
            }
            TimerControlStep step = TimerControls.Resolve(config.Timer, key, timerController.RunState);
            bool previous = config.Timer.Visible;
            // A visibility change is saved before the step runs. If the save fails, the flag is
            // restored and the step is not executed, so screen and config stay in agreement.
            bool visible = TimerControls.Visibility(step, previous);
            if (previous != visible)
            {
                config.Timer.Visible = visible;
                if (!SaveConfig())
                {
                    config.Timer.Visible = previous;
                    return;
                }
            }
            timerController.Execute(step);
        }

        private void QueueNetworkOperation(bool restore)
        {
            // After shutdown starts, only restores are accepted.
            if (shutdownStarted && !restore)
            {
                return;
            }
            // A restore with no controller and nothing in flight has nothing to undo, so it is
            // dropped.
            if (restore && networkController == null && Volatile.Read(ref networkOperationPending) == 0)
            {
                return;
            }
            if (restore)
            {
                // The restore flag is set before the in-flight check, so a restore arriving while
                // a worker runs is not lost. The running worker picks it up after its own call, or
                // its finally block queues another run.
                Interlocked.Exchange(ref networkRestorePending, 1);
            }
            // Only one operation is in flight at a time. A block that loses this race is simply
            // dropped, while a restore survives through the flag set above.
            if (Interlocked.CompareExchange(ref networkOperationPending, 1, 0) != 0)
            {
                return;
            }
            // Cloned on the calling thread, so the worker uses one consistent options snapshot
            // even if the dialog later replaces config.NetworkControl.
            NetworkControlOptions options = config.NetworkControl.Clone();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string message = "";
                try
                {
                    NetworkController controller;
                    lock (screenToolsGate)
                    {
                        // Once disposed, no controller is created. During shutdown only restores
                        // go on. Returning here still runs the finally block, which clears the
                        // in-flight flag.
                        if (screenToolsDisposed || (shutdownStarted && !restore))
                        {
                            return;
                        }
                        if (networkController == null)
                        {
                            networkController = new NetworkController();
                            // The handler captures this exact instance, so ObserveNetworkSounds
                            // can ignore events from a controller that has since been detached.
                            NetworkController observed = networkController;
                            observed.StateChanged += (s, e) =>
                            {
                                ObserveNetworkSounds(observed);
                                try
                                {
                                    BeginInvoke((MethodInvoker)(() =>
                                    {
                                        if (IsDisposed)
                                        {
                                            return;
                                        }
                                        RefreshNetworkStateUi();
                                        // The status message is set only when the controller
                                        // reports unblocked with an error recorded.
                                        if (!observed.IsBlocked && observed.LastError.Length > 0)
                                        {
                                            SetStatusSafe(EditorDialogs.T("网络限制已解除。", "Network restrictions removed."));
                                        }
                                    }));
                                }
                                catch (InvalidOperationException)
                                {
                                }
                            };
                        }
                        controller = networkController;
                    }

                    // Taking the pending flag here turns this run into a restore if one was queued
                    // before it started.
                    bool hasQueuedRestore = Interlocked.Exchange(ref networkRestorePending, 0) != 0;
                    bool restoreOperation = restore || hasQueuedRestore;
                    // Block attempts are abandoned during pauses, recording or capture, while
                    // restores go ahead regardless.
                    if (!restoreOperation && (uiSafetyModalDepth > 0 || pauseHotkeys ||
                        uiSafetyPauseRequested || recordingActive || captureMode != CaptureMode.None))
                    {
                        return;
                    }

                    // With shared block and restore keys the operation toggles; otherwise it
                    // blocks with the cloned options.
                    bool ok = restoreOperation
                        ? controller.Restore()
                        : (SameShortcut(options.BlockShortcut, options.RestoreShortcut)
                            ? controller.Toggle(options)
                            : controller.Block(options));
                    // A restore that arrived during the block or toggle call is applied at once,
                    // and its result replaces ok.
                    if (Interlocked.Exchange(ref networkRestorePending, 0) != 0)
                    {
                        ok = controller.Restore();
                    }
                    ObserveNetworkSounds(controller);
                    // The result text is chosen from the outcome: state text on success, a
                    // specific text when LastError equals that exact approval-cancelled string,
                    // and otherwise a generic message with the error appended.
                    message = ok
                        ? (controller.IsBlocked
                            ? EditorDialogs.T("网络已断开。", "Traffic blocked.")
                            : EditorDialogs.T("网络已恢复。", "Traffic restored."))
                        : (controller.LastError == "Administrator approval was cancelled."
                            ? EditorDialogs.T("已取消管理员授权，网络保持连接。", "Administrator approval cancelled; traffic remains connected.")
                            : EditorDialogs.T("无法切换网络：", "Cannot change network state: ") + controller.LastError);
                }
                catch (Exception ex)
                {
                    message = ex.Message;
                    AppLog.Write("Network toggle failed", ex);
                }
                finally
                {
                    // The in-flight flag is cleared before the restore flag is checked, so the
                    // nested QueueNetworkOperation can win its CompareExchange and start a fresh
                    // worker.
                    Interlocked.Exchange(ref networkOperationPending, 0);
                    if (Volatile.Read(ref networkRestorePending) != 0)
                    {
                        QueueNetworkOperation(true);
                    }
                }

                // The early returns above leave the lambda before this point, so the UI is
                // refreshed only after an attempted operation or an exception.
                try
                {
                    BeginInvoke((MethodInvoker)(() =>
                    {
                        if (!IsDisposed)
                        {
                            RefreshNetworkStateUi();
                            SetStatusSafe(message);
                        }
                    }));
                }
                catch (InvalidOperationException)
                {
                }
            });
        }

        private void ObserveNetworkSounds(NetworkController network)
        {
            NetworkStateSounds sounds;
            NetworkControlOptions options;
            lock (screenToolsGate)
            {
                // Only the current, undisposed controller drives sounds. The sounds object and
                // options are read under the gate, and Observe runs outside it.
                if (screenToolsDisposed || !object.ReferenceEquals(networkController, network))
                {
                    return;
                }
                sounds = networkStateSounds;
                options = config.NetworkControl;
            }
            sounds.Observe(network.IsBlocked, options);
        }

        private void ShowTimerDialog(object sender, EventArgs e)
        {
            uiSafetyModalDepth++;
            UpdateUiSafetyPauseState(false);
            try
            {
                // Makes sure the timer controller exists so the dialog can work with it directly.
                ApplyScreenTools();
                using (TimerSettingsDialog dlg = new TimerSettingsDialog(config.Timer, timerController, TimerShortcutConflict))
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                    TimerOptions previous = config.Timer;
                    config.Timer = dlg.Result;
                    if (!SaveConfig())
                    {
                        config.Timer = previous;
                    }
                }
            }
            finally
            {
                uiSafetyModalDepth = Math.Max(0, uiSafetyModalDepth - 1);
                UpdateUiSafetyPauseState(false);
                // Reapplies the saved timer options after OK, cancel or a failed save, unless the
                // form was disposed while the dialog was open.
                if (!IsDisposed)
                {
                    ApplyScreenTools();
                }
            }
        }

        private void ShowNetworkDialog(object sender, EventArgs e)
        {
            uiSafetyModalDepth++;
            UpdateUiSafetyPauseState(false);
            try
            {
                using (NetworkSettingsDialog dlg = new NetworkSettingsDialog(config.NetworkControl, NetworkShortcutConflict))
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                    NetworkControlOptions previous = config.NetworkControl;
                    config.NetworkControl = dlg.Result;
                    if (!SaveConfig())
                    {
                        config.NetworkControl = previous;
                    }
                    // Compares the old options with config as it stands after the save attempt. A
                    // disabled tool, or changed targets, while blocked queues a restore so the
                    // earlier block is undone.
                    bool reset = !config.NetworkControl.Enabled || !previous.SameTargets(config.NetworkControl);
                    if (reset && networkController != null && networkController.IsBlocked)
                    {
                        QueueNetworkOperation(true);
                    }
                }
            }
            finally
            {
                uiSafetyModalDepth = Math.Max(0, uiSafetyModalDepth - 1);
                UpdateUiSafetyPauseState(false);
            }
        }

        private static int GetOwnXboxUserIndex() { return GamepadOutput.OwnXboxUserIndex; }
        /// <summary>
        /// Returns an empty array when there is no gamepad input source.
        /// </summary>
        private int[] GetConnectedGamepadIndices() { return gamepadInput == null ? new int[0] : gamepadInput.ConnectedDeviceIndices(); }
        private static bool IsVirtualGamepadConnected() { return GamepadOutput.IsConnected; }
        private static string GetConnectedGamepadType() { return GamepadOutput.ConnectedType; }
        private static DateTime GetUtcNow() { return DateTime.UtcNow; }
        private long GetGamepadTopologyVersion() { return gamepadInput == null ? 0 : gamepadInput.TopologyVersion; }
        private IList<GamingDeviceDescriptor> GetCurrentGamingDevices() { return sdl3Input == null ? null : sdl3Input.CurrentGamingDevices(); }
        /// <summary>
        /// Sets all outputs to neutral first, then disconnects the virtual pad.
        /// </summary>
        private static void ReleaseVirtualGamepad() { GamepadOutput.NeutralizeAll(); GamepadOutput.Disconnect(); }
        private static void ConnectXbox360Gamepad() { GamepadOutput.Configure(VirtualGamepadTypes.Xbox360); GamepadOutput.EnsureConnected(VirtualGamepadTypes.Xbox360); }
        /// <summary>
        /// Polls before reading, unlike GetConnectedGamepadIndices, so the indices reflect the
        /// current device state.
        /// </summary>
        private int[] PollConnectedGamepadIndices() { if (gamepadInput == null) return new int[0]; gamepadInput.Poll(); return gamepadInput.ConnectedDeviceIndices(); }
        /// <summary>
        /// The router counts as active only when it is enabled in config, exists and is enabled,
        /// and the app owns an Xbox user index of zero or more.
        /// </summary>
        private bool IsGamepadRouterActive() { return config.GamepadRouterEnabled && gamepadRouter != null && gamepadRouter.Enabled && GamepadOutput.OwnXboxUserIndex >= 0; }
        private SlotAcquisitionResult AcquireXInputSlot(IEnumerable<GamingDeviceDescriptor> devices, int targetSlot)
        {
            return slotAcquisition.Acquire(devices, targetSlot);
        }
        private ControlledReplacementResult BeginReplacementForPaths(IEnumerable<string> paths, int targetSlot)
        {
            return controlledReplacement.Begin(paths, targetSlot);
        }
        private bool IsControlledReplacementActive() { return controlledReplacement != null && controlledReplacement.Active; }
        private ControlledReplacementHealthSnapshot ProbeControlledReplacementHealth()
        {
            // Without a replacement service, the probe reports healthy with a takeover-unavailable
            // label instead of returning null.
            return controlledReplacement == null
                ? ControlledReplacementHealthSnapshot.Ok("takeover-unavailable")
                : controlledReplacement.ProbeHealth(0);
        }
        private static void LogInputPipelineTickFailure(Exception ex) { AppLog.Write("Input pipeline tick failed", ex); }
        private static void EnsureGamepadConnected() { GamepadOutput.EnsureConnected(); }
        /// <summary>
        /// Idle presses and releases go through the ownership tracker under IdleOutputSourceId, so
        /// they are tracked apart from other output sources.
        /// </summary>
        private void SetIdleOutput(InputSpec input, bool down)
        {
            if (down)
            {
                outputOwnership.SetDown(IdleOutputSourceId, input);
            }
            else
            {
                outputOwnership.SetUp(IdleOutputSourceId, input);
            }
        }
        private void OnIdleGamepadFailed(Exception ex)
        {
            // The idle gamepad is turned off in config and saved, with the save result not
            // checked. The status shows the exception text, and driver guidance appears only for
            // gamepad output exceptions.
            config.IdleGamepad.Enabled = false;
            SaveConfig();
            SetStatusSafe(
                Localizer.IsEnglish
                    ? "Idle gamepad input stopped: " + ex.Message
                    : "闲置手柄输入已停止：" + ex.Message);
            GamepadOutputException outputException = ex as GamepadOutputException;
            if (outputException != null)
            {
                GamepadDriverGuidance.Show(this, outputException);
            }
        }
    }
}
