/*
 * Routes physical input edges into the form's trigger logic. Keyboard edges come from the global
 * hook, or from Raw Input when the hook missed them, and controller edges come from the gamepad
 * layer. Each down edge goes through HandleTerminalInputCore, which checks in turn: the panic
 * stop, capture modes, recording, the form's own tool shortcuts, layer switches and macro
 * triggers, and returns whether the edge should be suppressed. Each release goes through
 * HandleTerminalInputReleased. It commits pending modifier captures, feeds the activator engine
 * and stops runs held by the released trigger. UI work is marshalled with BeginInvoke, and shared
 * run state is read and changed under runLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace InputStitch
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Copies key identity from the raw event. The Ctrl/Shift/Alt/Win flags come from
        /// PhysicalInputState at build time, not from the raw event, so they reflect the modifiers
        /// held when this runs.
        /// </summary>
        private static InputEventInfo BuildRawKeyboardInputEvent(RawKeyboardEvent raw)
        {
            InputEventInfo info = new InputEventInfo();
            info.Input = new InputSpec();
            info.Input.Kind = InputKind.Keyboard;
            info.Input.VirtualKey = raw.VirtualKey;
            info.Input.ScanCode = raw.ScanCode;
            info.Input.Extended = raw.Extended;
            // Each flag tests one bit of the same mask against the matching ModifierSafetyPolicy
            // constant.
            int modifiers = PhysicalInputState.GetModifierMask();
            info.Ctrl = (modifiers & ModifierSafetyPolicy.Ctrl) != 0;
            info.Shift = (modifiers & ModifierSafetyPolicy.Shift) != 0;
            info.Alt = (modifiers & ModifierSafetyPolicy.Alt) != 0;
            info.Win = (modifiers & ModifierSafetyPolicy.Win) != 0;
            return info;
        }

        /// <summary>
        /// Raw Input fallback. It replays down and up edges that the global hook did not report,
        /// and it asks for hook recovery once a replayed release leaves no raw key held.
        /// </summary>
        private void HandleRawKeyboardFallback(RawKeyboardEvent raw)
        {
            // Only virtual keys 1 through 255 are handled. For example, vk 0 or vk 256 returns at
            // once.
            if (raw == null || raw.VirtualKey <= 0 || raw.VirtualKey >= 256)
            {
                return;
            }
            if (IsDisposed || Disposing)
            {
                return;
            }

            int vk = raw.VirtualKey;
            HookManager currentHooks = hooks;
            if (raw.Down)
            {
                // Add reports false when vk is already recorded as down, so key auto-repeat yields
                // only the first down edge.
                if (!rawKeyboardKeysDown.Add(vk))
                {
                    return;
                }
                // If the hook tracks the key as down and saw its down edge within the dedup
                // window, the hook already handled this press, and replaying it would fire
                // triggers twice.
                if (currentHooks != null
                    && currentHooks.IsPhysicalKeyTrackedDown(vk)
                    && currentHooks.WasKeyboardEdgeObservedRecently(vk, true, RawKeyboardReleaseDedupMilliseconds))
                {
                    return;
                }
                // Marks the down as owned by the fallback, so its release is replayed later even
                // if the hook never tracked the key.
                rawFallbackOwnedKeys.Add(vk);
                // The return value says whether the edge should have been suppressed. A recovered
                // Raw Input edge can only be counted and traced here, not blocked.
                bool unsuppressable = HandleTerminalInputCore(BuildRawKeyboardInputEvent(raw), false);
                Interlocked.Increment(ref rawKeyboardFallbackEdgeCount);
                if (unsuppressable)
                {
                    Interlocked.Increment(ref rawKeyboardSuppressionUnavailableCount);
                }
                runtimeTrace.Add("raw-keyboard-fallback", "down vk=" + vk + (unsuppressable ? "; suppression unavailable for recovered edge" : ""));
                return;
            }

            // The release path always clears the raw down record, whether or not a release gets
            // replayed.
            rawKeyboardKeysDown.Remove(vk);
            bool ownedFallbackDown = rawFallbackOwnedKeys.Remove(vk);
            bool globalReleaseObserved = currentHooks != null
                && currentHooks.WasKeyboardEdgeObservedRecently(vk, false, RawKeyboardReleaseDedupMilliseconds);
            bool physicallyTrackedDown = currentHooks != null
                && currentHooks.IsPhysicalKeyTrackedDown(vk);
            // A release is replayed only when the hook saw no recent release, and either the
            // fallback delivered the down or the hook still thinks the key is held. Example: the
            // hook missed both edges, so ownedFallbackDown is true and globalReleaseObserved is
            // false, and the release is replayed.
            bool replayRelease = !globalReleaseObserved && (ownedFallbackDown || physicallyTrackedDown);
            if (replayRelease)
            {
                HandleTerminalInputReleased(BuildRawKeyboardInputEvent(raw));
                Interlocked.Increment(ref rawKeyboardFallbackEdgeCount);
                runtimeTrace.Add("raw-keyboard-fallback", "up vk=" + vk);
            }

            // Recovery waits until every raw key is up, so the hook is not reinstalled in the
            // middle of a chord.
            if (replayRelease && rawKeyboardKeysDown.Count == 0)
            {
                ScheduleInputHookRecovery("raw-keyboard-up-vk=" + vk);
            }
        }

        /// <summary>
        /// Queues at most one hook recovery on the UI thread and throttles attempts with a cooldown
        /// timestamp. Calls made while a recovery is queued or running, or while any raw key is
        /// down, are dropped.
        /// </summary>
        private void ScheduleInputHookRecovery(string reason)
        {
            if (hookRecoveryQueued
                || recoveringInputHooks
                || isolatedUiHost
                || IsDisposed
                || Disposing
                || rawKeyboardKeysDown.Count != 0)
            {
                return;
            }
            long nowTimestamp = Stopwatch.GetTimestamp();
            long nextAttempt = Interlocked.Read(ref nextHookRecoveryAttemptTimestamp);
            // A zero timestamp means no cooldown is active. Otherwise calls before the stored time
            // are ignored.
            if (nextAttempt != 0 && nowTimestamp < nextAttempt)
            {
                return;
            }
            // Converts the cooldown from milliseconds to Stopwatch ticks, with a floor of 1 tick.
            // For example, 500 ms at a 10,000,000 Hz frequency gives 5,000,000 ticks.
            long cooldown = Math.Max(1L, (HookRecoveryCooldownMilliseconds * Stopwatch.Frequency) / 1000L);
            // The next allowed time is stored before queuing, so other calls in the meantime are
            // rejected even if this one later fails.
            Interlocked.Exchange(ref nextHookRecoveryAttemptTimestamp, nowTimestamp + cooldown);

            // The delegate clears this flag when it runs, and so does the catch if BeginInvoke
            // throws.
            hookRecoveryQueued = true;
            try
            {
                MethodInvoker recover = delegate
                {
                    hookRecoveryQueued = false;
                    if (IsDisposed || Disposing)
                    {
                        return;
                    }
                    // Clearing the cooldown lets the next key-up schedule recovery at once instead
                    // of waiting out the window.
                    if (rawKeyboardKeysDown.Count != 0)
                    {
                        // A key went down while recovery was queued; let the next
                        // key-up schedule a clean recovery instead.
                        Interlocked.Exchange(ref nextHookRecoveryAttemptTimestamp, 0);
                        return;
                    }
                    TryRecoverInputHooks(reason);
                };
                // BeginInvoke can throw, for example before the handle exists or during teardown.
                // The catch then resets the flag and the cooldown so a later attempt is still
                // possible.
                BeginInvoke(recover);
            }
            catch
            {
                hookRecoveryQueued = false;
                Interlocked.Exchange(ref nextHookRecoveryAttemptTimestamp, 0);
            }
        }

        /// <summary>
        /// Runs on the UI thread. It reinstalls the keyboard hook on the existing manager, or
        /// builds and binds a new HookManager when none exists. The re-entry flag and the raw-key
        /// check repeat the scheduler's guards because state may have changed while the call was
        /// queued.
        /// </summary>
        private void TryRecoverInputHooks(string reason)
        {
            if (recoveringInputHooks || isolatedUiHost || IsDisposed || Disposing || rawKeyboardKeysDown.Count != 0)
            {
                return;
            }
            recoveringInputHooks = true;
            HookManager replacement = null;
            try
            {
                if (hooks != null)
                {
                    hooks.ReinstallKeyboardHook();
                }
                else
                {
                    replacement = new HookManager();
                    BindHookCallbacks(replacement);
                    hooks = replacement;
                    // Once the new manager is stored in hooks, the local is cleared, so the catch
                    // does not dispose a manager that is now in use.
                    replacement = null;
                }

                int count = Interlocked.Increment(ref keyboardHookRecoveryCount);
                runtimeTrace.Add("hook-recovered", "count=" + count + "; reason=" + (reason ?? "raw-keyboard-fallback"));
                AppLog.Write("Recovered global keyboard hook after Raw Input detected a missed keyboard edge: " + (reason ?? "unknown"));
            }
            catch (Exception ex)
            {
                // Only a manager that failed before it was installed is disposed here.
                if (replacement != null)
                {
                    replacement.Dispose();
                }
                runtimeTrace.Add("hook-recovery-failed", reason ?? "raw-keyboard-fallback");
                AppLog.Write("Global keyboard hook recovery failed", ex);
            }
            finally
            {
                // Cleared in finally so a failed attempt does not block every later recovery.
                recoveringInputHooks = false;
            }
        }

        private bool HandleTerminalInput(InputEventInfo e)
        {
            return HandleTerminalInputCore(e, false);
        }

        /// <summary>
        /// The trace is written before dispatch. The suppress result from the core handler is
        /// discarded for controller edges.
        /// </summary>
        private void HandleControllerInputDown(InputEventInfo e)
        {
            if (e == null || e.Input == null)
            {
                return;
            }
            runtimeTrace.Add("controller-down", "slot=" + e.DeviceIndex + "; control=" + e.Input.GamepadControl);
            HandleTerminalInputCore(e, false);
        }

        private void HandleControllerInputUp(InputEventInfo e)
        {
            if (e == null || e.Input == null)
            {
                return;
            }
            runtimeTrace.Add("controller-up", "slot=" + e.DeviceIndex + "; control=" + e.Input.GamepadControl);
            HandleTerminalInputReleased(e);
        }

        /// <summary>
        /// Returns a clone, so the configured trigger is never modified. A gamepad trigger with a
        /// negative user index (any pad) is bound to the slot that fired. Example: GamepadUserIndex
        /// -1 and DeviceIndex 2 give a clone with index 2.
        /// </summary>
        private static TriggerSpec ResolveTriggerForPhysicalEvent(TriggerSpec configured, InputEventInfo e)
        {
            TriggerSpec effective = configured == null ? null : configured.Clone();
            if (effective != null
                && effective.Kind == InputKind.Gamepad
                && effective.GamepadUserIndex < 0
                && e != null
                && e.DeviceIndex >= 0)
            {
                effective.GamepadUserIndex = e.DeviceIndex;
            }
            return effective;
        }

        /// <summary>
        /// Handles one down edge and returns true when the edge should be suppressed.
        /// completingModifierCapture is true only when a deferred bare-modifier capture is being
        /// committed on its release.
        /// </summary>
        private bool HandleTerminalInputCore(InputEventInfo e, bool completingModifierCapture)
        {
            if (e == null || e.Input == null)
            {
                return false;
            }
            // The panic check runs before the shutdown and capture checks, so it works in every
            // state. Output is stopped synchronously on this thread, while the UI-side emergency
            // stop is only queued.
            if (config != null && config.PanicTrigger != null && ModifierSafetyPolicy.TriggerRequiredModifiersMatch(config.PanicTrigger, e))
            {
                manualTriggerSuspend = true;
                StopRuntimeOutputForPanic();
                try { BeginInvoke((MethodInvoker)delegate { EmergencyStop("全局紧急停止键"); }); } catch { }
                return true;
            }
            if (shutdownStarted)
            {
                return false;
            }

            if (captureMode != CaptureMode.None)
            {
                if (captureMode == CaptureMode.Trigger || captureMode == CaptureMode.QuickTrigger || captureMode == CaptureMode.PanicTrigger || captureMode == CaptureMode.LayerSwitch)
                {
                    if (!completingModifierCapture && e.Input.Kind == InputKind.Keyboard && ModifierSafetyPolicy.IsModifierVirtualKey(e.Input.VirtualKey))
                    {
                        pendingModifierCapture = e;
                        return false;
                    }
                }
                pendingModifierCapture = null;
                // Plain Esc (0x1B with no modifiers) cancels any capture, so Esc combined with
                // modifiers can still be captured.
                if (e.Input.Kind == InputKind.Keyboard && e.Input.VirtualKey == 0x1B && !e.Ctrl && !e.Shift && !e.Alt && !e.Win)
                {
                    CancelCapture();
                    return true;
                }
                if (captureMode == CaptureMode.QuickTrigger)
                {
                    // The callback is read and the capture state cleared on this thread, before
                    // queuing. A second edge arriving before the UI runs then no longer matches
                    // QuickTrigger.
                    Action<TriggerSpec> callback = quickTriggerCaptureCallback;
                    TriggerSpec captured = TriggerFromInputEvent(e);
                    captureMode = CaptureMode.None;
                    quickTriggerCaptureCallback = null;
                    try
                    {
                        MethodInvoker quickTriggerInvoker = delegate
                        {
                            if (!recordingActive) { RefreshStatusForLanguage(); }
                            if (callback != null) { callback(captured); }
                            UpdateUiSafetyPauseState(false);
                        };
                        BeginInvoke(quickTriggerInvoker);
                    }
                    catch { }
                    return true;
                }
                if (captureMode == CaptureMode.PanicTrigger)
                {
                    // A wheel edge is rejected for the panic trigger, and capture stays active so
                    // the user can press another input.
                    if (e.Input.Kind == InputKind.WheelUp || e.Input.Kind == InputKind.WheelDown)
                    {
                        try { BeginInvoke((MethodInvoker)delegate { statusLabel.Text = "提示：紧急停止键不建议使用滚轮，请选择键盘键或鼠标按钮。"; }); } catch { }
                        return true;
                    }
                    TriggerSpec captured = TriggerFromInputEvent(e);
                    // The config is written on this thread. Saving and refreshing the UI happen
                    // later on the UI thread.
                    config.PanicTrigger = captured;
                    try
                    {
                        BeginInvoke((MethodInvoker)delegate
                        {
                            SaveConfig();
                            CancelCapture();
                            RefreshPanicUi();
                            RefreshConflictIndicators(true);
                        });
                    }
                    catch { }
                    return true;
                }
                if (captureMode == CaptureMode.Trigger)
                {
                    MacroDefinition macro = SelectedMacro;
                    if (macro != null)
                    {
                        TriggerSpec captured = TriggerFromInputEvent(e);
                        // Any running instance of the macro is stopped before its trigger is
                        // replaced, so a live run does not keep the old binding.
                        StopMacroForDefinitionChange(macro, "trigger-capture-change");
                        macro.Trigger = captured;
                        try
                        {
                            MethodInvoker triggerCaptureInvoker = delegate
                            {
                                RefreshTriggerSelector();
                                SaveConfig();
                                CancelCapture();
                                RefreshConflictIndicators(true);
                                RefreshRuntimeCapabilityUi();
                                UpdateRunButton();
                                // Warns when a hold-lifecycle macro got a trigger that hold mode
                                // cannot support, such as a wheel, which has no held state.
                                if (ActivatorModes.IsHoldLifecycle(macro) && !MacroRuntimeClassifier.IsHoldTriggerSupported(macro.Trigger))
                                {
                                    statusLabel.Text = "提示：按住运行模式支持修饰键组合；滚轮没有持续按下状态，不能作为按住触发键。";
                                }
                            };
                            BeginInvoke(triggerCaptureInvoker);
                        }
                        catch { }
                    }
                    else
                    {
                        CancelCapture();
                    }
                    return true;
                }
                if (captureMode == CaptureMode.LayerSwitch)
                {
                    MappingLayerDefinition layer = layerSwitchCaptureTarget;
                    // If the capture target layer is gone, capture just ends.
                    if (layer == null) { CancelCapture(); return true; }
                    TriggerSpec captured = TriggerFromInputEvent(e);
                    layer.SwitchTrigger = captured;
                    try
                    {
                        MethodInvoker layerCaptureInvoker = delegate { SaveConfig(); CancelCapture(); RefreshLayerChoiceLists(); SetStatusSafe((Localizer.IsEnglish ? "Layer switch shortcut saved: " : "映射层切换快捷键已保存：") + InputNames.FormatTrigger(captured)); };
                        BeginInvoke(layerCaptureInvoker);
                    }
                    catch { CancelCapture(); }
                    return true;
                }
                // Step capture hands back the raw InputSpec rather than a TriggerSpec, so the
                // modifier flags on the event are not part of the result.
                if (captureMode == CaptureMode.StepInput)
                {
                    Action<InputSpec> cb = stepCaptureCallback;
                    captureMode = CaptureMode.None;
                    stepCaptureCallback = null;
                    try
                    {
                        MethodInvoker stepCaptureInvoker = delegate
                        {
                            if (!recordingActive) { RefreshStatusForLanguage(); }
                            if (cb != null) { cb(e.Input.Clone()); }
                            UpdateUiSafetyPauseState(false);
                        };
                        BeginInvoke(stepCaptureInvoker);
                    }
                    catch { }
                    return true;
                }
            }

            // While recording, down edges are recorded and passed through. No shortcut or trigger
            // fires.
            if (recordingActive)
            {
                RecordPhysicalInput(e, true);
                return false;
            }

            // Input aimed at this application's own window passes through untouched.
            if (e.PointerOverInputStitch)
            {
                return false;
            }

            UpdateUiSafetyPauseState(false);

            if (HandleCrosshairShortcut(e))
            {
                return true;
            }

            if (HandleScreenToolShortcut(e))
            {
                return true;
            }

            // Layer-switch hotkeys are ignored while an editor pause, a hotkey pause or a manual
            // suspend is active.
            if (!uiSafetyPauseRequested && !pauseHotkeys && !manualTriggerSuspend)
            {
                MappingLayerDefinition layerSwitch = SelectLayerSwitchTarget(e);
                if (layerSwitch != null)
                {
                    // The base layer maps to an empty id, matched by flag or by the id "base" in
                    // any letter case. For example, Id "Base" gives "".
                    string targetLayerId = layerSwitch.IsBase || string.Equals(layerSwitch.Id, "base", StringComparison.OrdinalIgnoreCase) ? "" : layerSwitch.Id;
                    // A momentary switch needs its own switch trigger, so that the later release
                    // can end the hold.
                    bool momentarySwitch = layerSwitch.MomentarySwitch && layerSwitch.SwitchTrigger != null;
                    runtimeTrace.Add("layer-hotkey", (momentarySwitch ? "hold:" : "") + (targetLayerId.Length == 0 ? "base-only" : targetLayerId));
                    try
                    {
                        BeginInvoke((MethodInvoker)delegate
                        {
                            UpdateUiSafetyPauseState(false);
                            // The pause state is checked again on the UI thread because it may
                            // have changed since the edge arrived.
                            if (uiSafetyPauseRequested || pauseHotkeys || manualTriggerSuspend || captureMode != CaptureMode.None || recordingActive)
                            {
                                return;
                            }
                            if (momentarySwitch) { BeginMomentaryLayerHold(layerSwitch); } else { SetPersistentMappingLayer(targetLayerId); }
                            RefreshLayerChoiceLists();
                        });
                    }
                    catch { }
                    // Layer-switch edges are never suppressed.
                    return false;
                }
            }

            ObserveAdvancedConditionMisses(e);
            MacroTriggerTicket triggerTicket = null;
            MacroDefinition eligibleMacro;
            bool advancedActivatorTrigger;
            // Selection and ticket queuing share runLock, so ordinary triggers are ordered against
            // other run changes. Macros using advanced activators get no ticket because the
            // activator engine decides when they start.
            lock (runLock)
            {
                eligibleMacro = SelectEligibleTriggerMacro(e);
                advancedActivatorTrigger = eligibleMacro != null && ActivatorModes.UsesAdvancedPolicy(eligibleMacro);
                if (eligibleMacro != null && !advancedActivatorTrigger)
                {
                    triggerTicket = runCoordinator.QueueTrigger(eligibleMacro);
                }
            }
            if (eligibleMacro != null)
            {
                MacroDefinition m = eligibleMacro;
                // A toggle-mode macro that is already running is stopped by its trigger, and its
                // ticket is completed at once because nothing will be dispatched.
                if (!advancedActivatorTrigger
                    && m.RunMode == TriggerRunMode.Toggle
                    && IsMacroActuallyRunning(m))
                {
                    runtimeTrace.Add("trigger-stop", "macro-index=" + config.Macros.IndexOf(m));
                    StopMacro(m, "trigger-toggle-stop");
                    runCoordinator.CompleteTrigger(triggerTicket);
                    return !manualTriggerSuspend && ModifierSafetyPolicy.ShouldSuppressTrigger(m);
                }
                // A blocked trigger releases its ticket and is not suppressed, so the key still
                // reaches the focused program.
                if (uiSafetyPauseRequested || pauseHotkeys || manualTriggerSuspend)
                {
                    runCoordinator.CompleteTrigger(triggerTicket);
                    runtimeTrace.Add("trigger-blocked", uiSafetyPauseRequested ? "editor: " + uiSafetyPauseReason : manualTriggerSuspend ? "manual-suspend" : "dialog");
                    return false;
                }
                runtimeTrace.Add("trigger-accepted", "macro-index=" + config.Macros.IndexOf(m));
                bool suppress = ModifierSafetyPolicy.ShouldSuppressTrigger(m);
                if (advancedActivatorTrigger)
                {
                    // A null decision means the engine is still waiting, for example for a hold or
                    // timing condition. Later ticks or the release then produce the decision.
                    ActivatorDecision decision = activatorEngine.OnDown(m, e, ResolveTriggerForPhysicalEvent(m.Trigger, e), IdleGamepadService.MonotonicMilliseconds(), true, true);
                    runtimeTrace.Add("activator-down", "macro-index=" + config.Macros.IndexOf(m) + "; mode=" + ActivatorModes.Normalize(m.Activator.Mode) + "; decision=" + (decision == null ? "wait" : decision.Kind.ToString()));
                    if (decision != null)
                    {
                        MethodInvoker advancedInvoker = delegate
                        {
                            DispatchActivatorDecision(decision);
                        };
                        // The suppress result is returned even when no decision was dispatched
                        // yet.
                        try { BeginInvoke(advancedInvoker); } catch { runtimeTrace.Add("trigger-cancelled", "advanced activator dispatch unavailable"); }
                    }
                    return suppress;
                }
                // Runs on the UI thread. It revalidates the ticket, the trigger match and the
                // macro conditions, because any of them may have changed between the input thread
                // and dispatch.
                MethodInvoker invoker = delegate
                {
                    try
                    {
                        UpdateUiSafetyPauseState(false);
                        if (!IsOrdinaryTriggerCurrent(triggerTicket)
                            || !TriggerMacroMatchesEvent(m, e)
                            || !AreMacroConditionsSatisfied(m, e.DeviceIndex))
                        {
                            runtimeTrace.Add("trigger-cancelled", "UI state changed before dispatch");
                            return;
                        }
                        // When this form is in the foreground, focus moves to the input sink
                        // before the macro starts.
                        if (NativeWindowFocus.ForegroundWindow() == Handle && inputSink != null)
                        {
                            inputSink.Focus();
                        }
                        UpdateUiSafetyPauseState(false);
                        if (m.RunMode == TriggerRunMode.Hold)
                        {
                            StartMacroFromHeldTriggerWithTicket(m, ResolveTriggerForPhysicalEvent(m.Trigger, e), triggerTicket);
                        }
                        else
                        {
                            ToggleMacroFromTicket(m, triggerTicket);
                        }
                    }
                    finally
                    {
                        // The ticket is completed on every path through the delegate, including
                        // the early cancellation.
                        runCoordinator.CompleteTrigger(triggerTicket);
                    }
                };
                try { BeginInvoke(invoker); }
                catch
                {
                    // If queuing fails the delegate never runs, so the ticket must be completed
                    // here.
                    runCoordinator.CompleteTrigger(triggerTicket);
                    runtimeTrace.Add("trigger-cancelled", "UI dispatch unavailable");
                }
                return suppress;
            }
            return false;
        }

        /// <summary>
        /// Drops decisions for macros that were removed or disabled since the decision was made.
        /// StopHeld skips the pause and condition checks, so a held run can still be stopped while
        /// paused.
        /// </summary>
        private void DispatchActivatorDecision(ActivatorDecision decision)
        {
            if (decision == null || decision.Macro == null || config == null || config.Macros == null || !config.Macros.Contains(decision.Macro) || !decision.Macro.Enabled)
            {
                return;
            }
            MacroDefinition macro = decision.Macro;
            if (decision.Kind != ActivatorDecisionKind.StopHeld)
            {
                UpdateUiSafetyPauseState(false);
                if (uiSafetyPauseRequested || pauseHotkeys || manualTriggerSuspend || captureMode != CaptureMode.None || recordingActive)
                {
                    runtimeTrace.Add("activator-cancelled", "reason=ui-safety; action=" + decision.Kind);
                    return;
                }
                // Decisions without a trigger event are checked with device index -1.
                int deviceIndex = decision.TriggerEvent == null ? -1 : decision.TriggerEvent.DeviceIndex;
                if (!AreMacroConditionsSatisfied(macro, deviceIndex))
                {
                    runtimeTrace.Add("activator-cancelled", "reason=condition; action=" + decision.Kind);
                    return;
                }
            }
            if (decision.Kind == ActivatorDecisionKind.StartOnce)
            {
                // StartOnce and StartHeld are ignored while the macro is already running.
                if (IsMacroActuallyRunning(macro)) { return; }
                runtimeTrace.Add("activator-start", "reason=" + decision.Reason + "; mode=" + ActivatorModes.Normalize(macro.Activator.Mode));
                StartMacro(macro, 0, null, false);
            }
            else if (decision.Kind == ActivatorDecisionKind.StartHeld)
            {
                if (IsMacroActuallyRunning(macro)) { return; }
                TriggerSpec effective = ResolveTriggerForPhysicalEvent(macro.Trigger, decision.TriggerEvent);
                runtimeTrace.Add("activator-held-start", "reason=" + decision.Reason);
                StartMacroFromHeldTrigger(macro, effective);
            }
            else if (decision.Kind == ActivatorDecisionKind.StopHeld)
            {
                runtimeTrace.Add("activator-held-stop", "reason=" + decision.Reason);
                StopMacroForDefinitionChange(macro, "activator-" + (decision.Reason ?? "stop"));
            }
        }

        /// <summary>
        /// Polls the gamepads, queues an identity refresh when the device topology changed, ticks
        /// the router and asks for an activator tick. The nested finally runs release
        /// reconciliation even after an early return or an exception, and ends the cadence stats
        /// even if reconciliation throws.
        /// </summary>
        private void TickGamepadInput()
        {
            long cadenceStarted = gamepadTickStats.Begin();
            try
            {
                if (gamepadInput == null)
                {
                    return;
                }
                gamepadInput.Poll();
                if (deviceIdentityService != null && !deviceIdentityService.IsTopologyCurrent(gamepadInput.TopologyVersion))
                {
                    QueueDeviceIdentityRefresh();
                }
                if (gamepadRouter != null && gamepadRouter.Enabled)
                {
                    gamepadRouter.Tick(gamepadInput, GamepadOutput.OwnXboxUserIndex);
                }
                RequestActivatorTick();
            }
            finally
            {
                try
                {
                    ReconcileRuntimeTriggerReleaseIfDue();
                }
                finally
                {
                    gamepadTickStats.End(cadenceStarted);
                }
            }
        }

        /// <summary>
        /// Runs prepared activator decisions immediately on the calling thread unless this
        /// application's window is in the foreground. Any work needing the UI thread is queued as a
        /// single TickAdvancedActivators call.
        /// </summary>
        private void RequestActivatorTick()
        {
            if (!activatorEngine.HasPendingTick) { return; }
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            bool ownFormActive = IsActivatorOwnWindowForeground();
            if (!ownFormActive)
            {
                foreach (ActivatorDecision tickDecision in activatorEngine.TickPrepared(IdleGamepadService.MonotonicMilliseconds(),
                    AreMacroConditionsSatisfied,
                    IsActivatorPhysicallyHeld))
                {
                    DispatchPreparedActivator(tickDecision);
                }
            }
            // Nothing is queued when no UI tick is pending and no prepared tick had to be deferred
            // because this form was active.
            if (!activatorEngine.HasUiPendingTick && (!ownFormActive || !activatorEngine.HasPreparedPendingTick))
            {
                return;
            }
            // The 0-to-1 compare-exchange lets only one UI tick sit in the queue at a time.
            if (Interlocked.CompareExchange(ref activatorTickQueued, 1, 0) != 0)
            {
                return;
            }
            try
            {
                MethodInvoker dispatch = delegate
                {
                    // Reset before ticking, so a request arriving during the tick can queue the
                    // next one.
                    Interlocked.Exchange(ref activatorTickQueued, 0);
                    TickAdvancedActivators();
                };
                BeginInvoke(dispatch);
            }
            catch
            {
                Interlocked.Exchange(ref activatorTickQueued, 0);
            }
        }

        /// <summary>
        /// On the UI thread, admits prepared decisions first, then dispatches the engine's ordinary
        /// tick decisions.
        /// </summary>
        private void TickAdvancedActivators()
        {
            foreach (ActivatorDecision preparedAdmission in activatorEngine.TickPrepared(IdleGamepadService.MonotonicMilliseconds(),
                AreMacroConditionsSatisfied,
                IsActivatorPhysicallyHeld))
            {
                AdmitPreparedActivator(preparedAdmission, false);
            }
            List<ActivatorDecision> decisions = activatorEngine.Tick(IdleGamepadService.MonotonicMilliseconds(),
                (macro, deviceIndex) => AreMacroConditionsSatisfied(macro, deviceIndex));
            foreach (ActivatorDecision decision in decisions)
            {
                DispatchActivatorDecision(decision);
            }
        }

        /// <summary>
        /// Handles one release edge. In order, it commits a pending bare-modifier capture, records
        /// or feeds the activator engine, ends momentary layer holds, invalidates released hold
        /// triggers still pending, clears layer blocks, and stops parallel held mappings and
        /// hold-controlled runs bound to the released trigger.
        /// </summary>
        private void HandleTerminalInputReleased(InputEventInfo e)
        {
            if (e == null || e.Input == null)
            {
                return;
            }
            // A bare modifier capture commits on its release.
            InputEventInfo pending = pendingModifierCapture;
            // Only the release of the same key commits the pending capture, and only while a
            // trigger-type capture is still active. It is then passed back with
            // completingModifierCapture set to true, so it is not deferred again.
            if (pending != null
                && pending.Input != null
                && e.Input.Kind == InputKind.Keyboard
                && pending.Input.VirtualKey == e.Input.VirtualKey
                && (captureMode == CaptureMode.Trigger || captureMode == CaptureMode.QuickTrigger || captureMode == CaptureMode.PanicTrigger || captureMode == CaptureMode.LayerSwitch))
            {
                pendingModifierCapture = null;
                HandleTerminalInputCore(pending, true);
                return;
            }
            if (recordingActive)
            {
                RecordPhysicalInput(e, false);
            }
            else
            {
                // Decisions are computed here and dispatched later on the UI thread.
                List<ActivatorDecision> decisions = activatorEngine.OnUp(e, IdleGamepadService.MonotonicMilliseconds(), (macro, deviceIndex) => AreMacroConditionsSatisfied(macro, deviceIndex));
                if (decisions.Count != 0)
                {
                    MethodInvoker invoker = delegate
                    {
                        foreach (ActivatorDecision decision in decisions)
                        {
                            DispatchActivatorDecision(decision);
                        }
                    };
                    try { BeginInvoke(invoker); } catch { }
                }
            }
            // Momentary layer holds end on release even while recording.
            EndMomentaryLayerHoldsForRelease(e);

            lock (runLock)
            {
                // Matches are collected first and invalidated after enumeration finishes. A
                // hold-lifecycle trigger released before its queued dispatch runs is marked
                // invalid.
                List<MacroDefinition> stalePendingTriggers = null;
                foreach (MacroDefinition pendingMacro in runCoordinator.PendingTriggerMacrosLocked)
                {
                    if (ActivatorModes.IsHoldLifecycle(pendingMacro)
                        && ModifierSafetyPolicy.HoldTriggerReleasedByEvent(pendingMacro.Trigger, e))
                    {
                        if (stalePendingTriggers == null) { stalePendingTriggers = new List<MacroDefinition>(); }
                        stalePendingTriggers.Add(pendingMacro);
                    }
                }
                if (stalePendingTriggers != null)
                {
                    foreach (MacroDefinition stalePending in stalePendingTriggers)
                    {
                        runCoordinator.InvalidateTrigger(stalePending);
                    }
                }
            }

            // Check and remove inside one lock.
            List<MacroDefinition> blockedReleases;
            // A macro blocked until release is unblocked by the release that matches its trigger.
            // The scan and removal happen under one lock.
            lock (runLock)
            {
                blockedReleases = new List<MacroDefinition>();
                foreach (MacroDefinition blocked in layerBlockedUntilRelease)
                {
                    if (blocked != null && ModifierSafetyPolicy.HoldTriggerReleasedByEvent(blocked.Trigger, e))
                    {
                        blockedReleases.Add(blocked);
                    }
                }
                foreach (MacroDefinition blocked in blockedReleases)
                {
                    layerBlockedUntilRelease.Remove(blocked);
                }
            }

            // Targets are gathered under runLock, and the stop calls run after the lock is
            // released.
            List<MacroDefinition> stopParallel = new List<MacroDefinition>();
            List<long> stopHoldControlledRuns = new List<long>();
            lock (runLock)
            {
                foreach (KeyValuePair<MacroDefinition, HeldMappingRuntime> pair in activeParallelHeldMappings)
                {
                    HeldMappingRuntime runtime = pair.Value;
                    if (runtime != null && ModifierSafetyPolicy.HoldTriggerReleasedByEvent(runtime.Trigger, e))
                    {
                        stopParallel.Add(pair.Key);
                    }
                }

                foreach (MacroRunRuntime run in runCoordinator.ActiveRunsLocked)
                {
                    if (run != null
                        && run.HoldControlled
                        && run.HoldTrigger != null
                        && ModifierSafetyPolicy.HoldTriggerReleasedByEvent(run.HoldTrigger, e))
                    {
                        stopHoldControlledRuns.Add(run.RunId);
                    }
                }
            }
            foreach (MacroDefinition macro in stopParallel)
            {
                StopParallelHeldMapping(macro, "terminal-release");
            }
            foreach (long runId in stopHoldControlledRuns)
            {
                StopMacroRun(runId, "terminal-release");
            }
        }

        private int ActiveParallelHeldMappingCount()
        {
            lock (runLock)
            {
                return activeParallelHeldMappings.Count;
            }
        }

        /// <summary>
        /// Stops all macro runs, clears parallel held mappings and releases every owned output. It
        /// then traces, logs and shows status, and refreshes the run button only if some run was
        /// cancelled.
        /// </summary>
        private void HandleOutputOwnershipFailure(Exception ex, string context)
        {
            List<MacroWorkItem> cancelled = StopAllMacroRuns("ownership-failure");
            lock (runLock)
            {
                activeParallelHeldMappings.Clear();
            }
            // Failures while clearing ownership are ignored, so the trace, log and status steps
            // still run.
            try { outputOwnership.ClearAll("ownership-failure:" + (context ?? "unknown")); } catch { }
            runtimeTrace.Add("ownership-failure", (context ?? "unknown") + "; " + (ex == null ? "unknown error" : ex.Message));
            AppLog.Write("Output ownership failed: " + (context ?? "unknown"), ex);
            SetStatusSafe(Localizer.IsEnglish
                ? "Output ownership failed; all owned outputs were released."
                : "输出所有权处理失败：已释放全部受管输出。");
            if (cancelled.Count > 0)
            {
                UpdateRunButtonSafe();
            }
        }
        /// <summary>
        /// Starts a held mapping with no trigger override.
        /// </summary>
        private void StartParallelHeldMapping(MacroDefinition macro)
        {
            StartParallelHeldMappingWithTrigger(macro, null);
        }
        /// <summary>
        /// Starts a held mapping with no run ticket.
        /// </summary>
        private void StartParallelHeldMappingWithTrigger(MacroDefinition macro, TriggerSpec triggerOverride)
        {
            StartParallelHeldMappingWithTicket(macro, triggerOverride, null);
        }
    }
}
