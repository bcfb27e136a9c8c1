/*
 * Starts, single-steps and stops macro runs from the main form, keeps the status text and the run,
 * step and record buttons in step with run state, tears the program down when the form closes, and
 * builds the mapping-layer choice lists. The Step button and the StartMacro overloads all lead to
 * StartMacroWithTicket. That method checks capability, duplicates and gamepad readiness, then
 * clones the macro and hands the copy to StartPreparedMacroWithTicket, which builds a
 * MacroRunRuntime, registers it with runCoordinator and gives its work item to macroWorkers.
 * runLock guards runCoordinator, activeParallelHeldMappings and shutdownStarted, and
 * statusDispatchLock guards the pending status text. Worker threads report back through
 * SetStatusSafe and UpdateRunButtonSafe, which hand the work to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace InputStitch
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Acts in one of two ways: it either advances an existing single-step run, or it writes
        /// the editor values into the selected macro and starts it as a new single-step run. Focus
        /// moves to inputSink first.
        /// </summary>
        private void StepRunButton_Click(object sender, EventArgs e)
        {
            // A focus failure is swallowed so the click still goes on.
            try
            {
                if (inputSink != null && inputSink.CanFocus)
                    inputSink.Focus();
            }
            catch { }
            // Passes false here; the start path passes true only once a run is registered and is
            // not native-UI-guarded.
            UpdateUiSafetyPauseState(false);
            // Passing null means no macro-specific fields are read; only run-wide values such as
            // SingleStepActive and RunCount are used below.
            var controls = runCoordinator.ReadControls(null);
            // While a single-step run exists, the click means "next step". The method returns
            // whether or not the advance succeeded, so a second single-step run is never started
            // from here.
            if (controls.SingleStepActive)
            {
                if (runCoordinator.TryAdvanceSingleStep())
                {
                    statusLabel.Text = Localizer.IsEnglish
                        ? "Single-step: continuing to the next step..."
                        : "单步：继续执行下一步…";
                    UpdateRunButton();
                }
                return;
            }
            // Any other registered run blocks single-step, because single-step must be the only
            // run.
            if (controls.RunCount != 0)
            {
                statusLabel.Text = Localizer.IsEnglish
                    ? "Single-step is exclusive. Stop the other macro runs first."
                    : "单步执行保持独占；请先停止其他宏运行实例。";
                return;
            }
            var macro = SelectedMacro;
            if (macro == null)
                return;

            // The on-screen values are committed and saved before the start, so the snapshot
            // cloned later carries what the editor shows.
            CommitNameEdit();
            macro.Infinite = infiniteBox.Checked;
            macro.RepeatCount = (int)repeatBox.Value;
            macro.Enabled = enabledBox.Checked;
            // The suppress checkbox is applied only when PreserveNativeShiftForGamepad returns
            // false for this macro.
            if (!ModifierSafetyPolicy.PreserveNativeShiftForGamepad(macro))
                macro.SuppressTrigger = suppressBox.Checked;
            TriggerEditor.Select(macro, triggerModeBox.SelectedIndex);
            RefreshActivatorConditionUi();
            SaveConfig();


            // This check comes after SaveConfig, so the edits are kept even though a
            // hold-lifecycle macro is not started here.
            if (ActivatorModes.IsHoldLifecycle(macro))
            {
                statusLabel.Text = Localizer.IsEnglish
                    ? "Use single-step for step sequences. For hold-to-run macros, use the shortcut."
                    : "单步执行用于按步骤执行的宏；按住运行的宏请使用触发键。";
                return;
            }

            // The scan-code setting is copied to the static InputSender before any window is
            // activated; StartPreparedMacroWithTicket copies it again.
            InputSender.UseScanCodeInput = config.UseScanCodeInput;
            var delayMs = 0;
            // When UI runs must activate the target, a zero handle means no window was resolved.
            // The message then depends on whether a target was ever configured.
            if (config.ActivateTargetWindowOnUiRun)
            {
                var hwnd = GetResolvedTargetWindow();
                if (hwnd == IntPtr.Zero)
                {
                    RefreshTargetWindowUi();
                    statusLabel.Text = HasConfiguredTarget()
                        ? "状态：已保存的目标窗口当前未找到。请启动目标程序，或重新锁定目标窗口。"
                        : "状态：尚未锁定目标窗口。请先切到目标程序，再切回 InputStitch，点击“锁定刚才的目标窗口”。";
                    return;
                }

                RefreshTargetWindowUi();
                if (!NativeWindowFocus.TryActivate(hwnd))
                {
                    statusLabel.Text = "状态：无法激活已锁定的目标窗口。请重新锁定目标或关闭界面运行时的目标切换。";
                    return;
                }
                // The start delay applies only after a successful activation, and negatives clamp
                // to zero: -50 gives 0 and 200 gives 200. Without activation the delay stays 0.
                delayMs = Math.Max(0, config.UiRunStartDelayMs);
            }
            else
            {
                statusLabel.Text = Localizer.IsEnglish
                    ? "Single-step started without switching windows."
                    : "状态：开始单步执行（不切换窗口）。";
            }
            // Single-step start: no release trigger to wait for, not hold-controlled, singleStep
            // true.
            StartMacro(macro, delayMs, null, false, true);
        }

#pragma warning disable 0169, 0414
        /// <summary>
        /// The _NoLock suffix means the caller must already hold runLock, as IsMacroActuallyRunning
        /// and StartMacroWithTicket do.
        /// </summary>
        private MacroRunRuntime GetMacroRun_NoLock(MacroDefinition macro)
        {
            return runCoordinator.Find(macro);
        }
        private List<MacroRunRuntime> SnapshotActiveMacroRuns()
        {
            return runCoordinator.Snapshot();
        }

        /// <summary>
        /// Reads the coordinator count under runLock so the value matches a consistent registration
        /// state.
        /// </summary>
        private int ActiveMacroRunCount()
        {
            lock (runLock)
                return runCoordinator.Count;
        }

        /// <summary>
        /// Counts only coordinator-registered runs; parallel held mappings are not included, unlike
        /// HasAnyActiveRuntime.
        /// </summary>
        private bool HasWorkerBackedRuns()
        {
            return ActiveMacroRunCount() > 0;
        }

        /// <summary>
        /// Both counts are read inside one lock, so a run and a held mapping are seen together, and
        /// either one being non-zero makes this true.
        /// </summary>
        private bool HasAnyActiveRuntime()
        {
            lock (runLock)
                return runCoordinator.Count > 0 || activeParallelHeldMappings.Count > 0;
        }

        /// <summary>
        /// A registered run counts as running only while its stop event is unset. A run that has
        /// been asked to stop but is still registered gives false.
        /// </summary>
        private bool IsMacroActuallyRunning(MacroDefinition m)
        {
            lock (runLock)
            {
                var run = GetMacroRun_NoLock(m);
                return run != null && run.Stop != null && !run.Stop.IsSet;
            }
        }

        /// <summary>
        /// A missing config or macro list gives false; otherwise this is true as soon as one macro
        /// has a gamepad step.
        /// </summary>
        private bool HasAnyGamepadSteps()
        {
            if (config == null || config.Macros == null) return false;
            foreach (var macro in config.Macros)
            {
                if (MacroUsesGamepad(macro)) return true;
            }
            return false;
        }

        /// <summary>
        /// Null macros, null step lists and null steps count as having no gamepad input.
        /// </summary>
        private static bool MacroUsesGamepad(MacroDefinition macro)
        {
            if (macro == null || macro.Steps == null) return false;
            foreach (var st in macro.Steps)
            {
                if (st != null && st.Kind == InputKind.Gamepad) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns whether the caller may go on. Non-gamepad macros pass at once, as does a startup
        /// call with no macro while no macro uses the gamepad. With virtual-controller creation
        /// disabled, startup=true returns true silently, while an explicit run gets a status
        /// message and false. Otherwise it connects the device; a GamepadOutputException is logged,
        /// shown as guidance and returns false.
        /// </summary>
        private bool EnsureGamepadReady(MacroDefinition macro, bool startup)
        {
            if (macro != null && !MacroUsesGamepad(macro))
                return true;
            if (macro == null && startup && !HasAnyGamepadSteps())
                return true;

            if (VirtualGamepadTypes.IsDisabled(config.GamepadDeviceType))
            {
                if (!startup)
                    SetStatusSafe(Localizer.IsEnglish
                        ? "This macro needs virtual-controller output, but virtual controller creation is disabled in Settings."
                        : "这个宏需要虚拟手柄输出，但设置中已选择“不创建虚拟手柄”。");
                return startup;
            }

            try
            {
                // The connection state is captured before Configure and EnsureConnected so the
                // hotplug check can tell a fresh connection from an existing one. An existing one
                // counts only if its type matches the normalized setting, compared ignoring case.
                bool wasConnected = GamepadOutput.IsConnected && string.Equals(
                    GamepadOutput.ConnectedType,
                    VirtualGamepadTypes.Normalize(config.GamepadDeviceType),
                    StringComparison.OrdinalIgnoreCase);
                GamepadOutput.Configure(config.GamepadDeviceType);
                GamepadOutput.EnsureConnected();
                bool mayNeedReenumeration = NoteVirtualGamepadHotplugIfTargetRunning(wasConnected);
                // At startup a connection message appears only when re-enumeration may be needed;
                // explicit runs always report the connected type.
                if (!startup || mayNeedReenumeration)
                {
                    string message = "虚拟手柄已连接：" + (GamepadOutput.ConnectedType == VirtualGamepadTypes.DualShock4
                        ? "PS4 / DualShock 4" : "Xbox 360");
                    if (mayNeedReenumeration)
                        message += VirtualGamepadHotplugWarningText();
                    SetStatusSafe(message);
                }
                return true;
            }
            catch (GamepadOutputException ex)
            {
                AppLog.Write("Virtual gamepad connection failed", ex);
                SetStatusSafe("虚拟手柄不可用：" + ex.Message);
                // The guidance dialog must open on the UI thread, so a call from a worker queues
                // it with BeginInvoke.
                if (InvokeRequired)
                    BeginInvoke((MethodInvoker)delegate { GamepadDriverGuidance.Show(this, ex); });
                else
                    GamepadDriverGuidance.Show(this, ex);
                return false;
            }
        }

        /// <summary>
        /// The overloads fill defaults in turn: singleStep false, then no hold-trigger override,
        /// then no ticket. All of them end in StartMacroWithTicket.
        /// </summary>
        private void StartMacro(
            MacroDefinition m,
            int startDelayMs,
            TriggerSpec waitForReleaseTrigger,
            bool holdControlled)
        {
            StartMacro(m, startDelayMs, waitForReleaseTrigger, holdControlled, false);
        }
        private void StartMacro(
            MacroDefinition m,
            int startDelayMs,
            TriggerSpec waitForReleaseTrigger,
            bool holdControlled,
            bool singleStep)
        {
            StartMacroCore(m, startDelayMs, waitForReleaseTrigger, holdControlled, singleStep, null);
        }

        private void StartMacroCore(
            MacroDefinition m,
            int startDelayMs,
            TriggerSpec waitForReleaseTrigger,
            bool holdControlled,
            bool singleStep,
            TriggerSpec holdTriggerOverride)
        {
            StartMacroWithTicket(m, startDelayMs, waitForReleaseTrigger, holdControlled,
                singleStep, holdTriggerOverride, null);
        }

        /// <summary>
        /// Checks run in this order: shutdown, capability, capability from the configured trigger
        /// for hold starts, duplicate and single-step exclusivity under runLock, then gamepad
        /// readiness. The lock is released before the gamepad work, so registration in
        /// StartPreparedMacroWithTicket re-checks under runLock.
        /// </summary>
        private void StartMacroWithTicket(
            MacroDefinition m,
            int startDelayMs,
            TriggerSpec waitForReleaseTrigger,
            bool holdControlled,
            bool singleStep,
            TriggerSpec holdTriggerOverride,
            MacroTriggerTicket ticket)
        {
            if (shutdownStarted)
                return;
            // A macro that cannot start at all gets a modal message box owned by this form;
            // hold-trigger refusals below only set the status text.
            var capability = MacroRuntimeClassifier.Classify(m);
            if (!capability.CanStart)
            {
                LocalizedMessageBox.Show(this,
                    capability.ReasonText(Localizer.IsEnglish),
                    "InputStitch",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            // Only hold-controlled starts need CanStartFromConfiguredTrigger; UI and single-step
            // starts pass holdControlled false.
            if (holdControlled && !capability.CanStartFromConfiguredTrigger)
            {
                SetStatusSafe((Localizer.IsEnglish
                    ? "Cannot start from physical Hold trigger: "
                    : "无法通过物理 Hold 触发：") +
                    capability.ReasonText(Localizer.IsEnglish));
                return;
            }
            lock (runLock)
            {
                // A macro already registered with the coordinator is not started a second time.
                if (GetMacroRun_NoLock(m) != null)
                {
                    SetStatusSafe(Localizer.IsEnglish ? "This macro is already running." : "状态：这个宏已经在运行。");
                    return;
                }
                // Single-step is refused while any run is registered, the same rule
                // StepRunButton_Click checks before calling in.
                if (singleStep && runCoordinator.Count > 0)
                {
                    SetStatusSafe(Localizer.IsEnglish
                        ? "Single-step remains exclusive among macro runs. Stop other macros first."
                        : "单步执行仍保持独占；请先停止其他宏。");
                    return;
                }
            }
            if (idleGamepad != null)
                idleGamepad.SetBusy(true);
            // An isolated UI host skips gamepad readiness entirely.
            if (!isolatedUiHost && !EnsureGamepadReady(m, false))
                return;
            // The worker runs this clone, so later editor changes to m do not reach the running
            // run. The original m is kept as OwnerMacro, the object that lookups such as
            // GetMacroRun_NoLock(m) are given.
            var snapshot = m.Clone();
            snapshot.Name = m.Name;
            StartPreparedMacroWithTicket(m, snapshot, capability, startDelayMs,
                waitForReleaseTrigger, holdControlled, singleStep, holdTriggerOverride, false, ticket);
        }

        /// <summary>
        /// Entry for callers that already hold a snapshot and capability; it passes no ticket, so
        /// only shutdown and TryRegister can block registration.
        /// </summary>
        private void StartPreparedMacro(
            MacroDefinition m,
            MacroDefinition snapshot,
            MacroRuntimeCapability capability,
            int startDelayMs,
            TriggerSpec waitForReleaseTrigger,
            bool holdControlled,
            bool singleStep,
            TriggerSpec holdTriggerOverride,
            bool nativeUiGuard)
        {
            StartPreparedMacroWithTicket(m, snapshot, capability, startDelayMs,
                waitForReleaseTrigger, holdControlled, singleStep, holdTriggerOverride, nativeUiGuard, null);
        }

        /// <summary>
        /// Builds the runtime, registers it under runLock and hands its work item to the worker
        /// pool. When registration is refused, or the worker start throws, it undoes what was
        /// created here.
        /// </summary>
        private void StartPreparedMacroWithTicket(
            MacroDefinition m,
            MacroDefinition snapshot,
            MacroRuntimeCapability capability,
            int startDelayMs,
            TriggerSpec waitForReleaseTrigger,
            bool holdControlled,
            bool singleStep,
            TriggerSpec holdTriggerOverride,
            bool nativeUiGuard,
            MacroTriggerTicket ticket)
        {
            if (shutdownStarted)
                return;
            InputSender.UseScanCodeInput = config.UseScanCodeInput;
            // StepGate exists only for single-step and starts unset, so each step waits for an
            // advance. HoldTrigger is a clone of the override, or else of the snapshot trigger,
            // and is set only for hold-controlled runs. Example: holdControlled true, override
            // null, trigger T gives T.Clone(); holdControlled false gives null.
            var runtime = new MacroRunRuntime
            {
                OwnerMacro = m,
                Snapshot = snapshot,
                Capability = capability,
                Stop = new ManualResetEventSlim(false),
                StepGate = singleStep ? new AutoResetEvent(false) : null,
                HoldControlled = holdControlled,
                HoldTrigger = holdControlled && (holdTriggerOverride ?? snapshot.Trigger) != null
                    ? (holdTriggerOverride ?? snapshot.Trigger).Clone() : null,
                ReleaseProbeSince = 0,
                SingleStep = singleStep,
                NativeUiGuard = nativeUiGuard,
                StopReason = "running"
            };
            // The work item captures the runtime, start delay and release trigger for MacroWorker.
            runtime.Work = new MacroWorkItem(delegate
            {
                MacroWorker(runtime, startDelayMs, waitForReleaseTrigger);
            });

            bool registered;
            // Under runLock, shutdownStarted and, when a ticket is given, the trigger's currency
            // are checked again. A shutdown or newer trigger that arrived after the earlier checks
            // therefore stops registration. Thanks to short-circuiting, TryRegister is called only
            // when both pass.
            lock (runLock)
                registered = !shutdownStarted
                    && (ticket == null || IsOrdinaryTriggerCurrent(ticket))
                    && runCoordinator.TryRegister(runtime);
            // No worker will ever own this runtime, so its wait handles are disposed here.
            if (!registered)
            {
                runtime.Stop.Dispose();
                if (runtime.StepGate != null)
                    runtime.StepGate.Dispose();
                SetStatusSafe(Localizer.IsEnglish
                    ? "Runtime state changed; this macro was not started."
                    : "状态：运行状态已变化，本次未启动这个宏。");
                UpdateRunButtonSafe();
                return;
            }
            // Native-UI-guarded runs leave the UI safety pause state untouched.
            if (!nativeUiGuard)
                UpdateUiSafetyPauseState(true);
            runtimeTrace.Add("worker-start", "run=" + runtime.RunId + "; source=" + runtime.SourceId + "; mode=" + m.RunMode);
            try
            {
                macroWorkers.Start(runtime.Work);
            }
            catch (Exception ex)
            {
                // A failed admission must not leave a registered run waiting
                // for a worker that was never given an item.
                runtime.Work.Complete();
                // The run is finished with reason "start-error" before its handles are disposed,
                // and each dispose is guarded so a failure there cannot skip the log and status.
                runCoordinator.Finish(runtime, "start-error");
                try { runtime.Stop.Dispose(); } catch { }
                try { if (runtime.StepGate != null) runtime.StepGate.Dispose(); } catch { }
                AppLog.Write("Macro worker start failed: " + m.Name, ex);
                SetStatusSafe(Localizer.IsEnglish
                    ? "Failed to start macro: " + ex.Message
                    : "宏启动失败：" + ex.Message);
            }
            // The button is refreshed after both success and failure, since either changes the
            // registered run count.
            UpdateRunButtonSafe();
        }

        /// <summary>
        /// The caller must hold runLock, per the _NoLock suffix.
        /// </summary>
        private void RequestStopMacroRun_NoLock(MacroRunRuntime runtime, string reason)
        {
            runCoordinator.RequestStop(runtime, reason);
        }

        /// <summary>
        /// The activator state for this macro is reset before the coordinator stops its run.
        /// </summary>
        private void StopMacro(MacroDefinition macro, string reason)
        {
            activatorEngine.Reset(macro);
            runCoordinator.Stop(macro, reason);
        }

        private void StopMacroRun(long runId, string reason)
        {
            runCoordinator.Stop(runId, reason);
        }
        /// <summary>
        /// The activator engine is cleared for all macros, and the stopped work items are returned
        /// to the caller; the shutdown path discards them.
        /// </summary>
        private List<MacroWorkItem> StopAllMacroRuns(string reason)
        {
            activatorEngine.Clear();
            return runCoordinator.StopAll(reason);
        }

        private static string InputKey(InputSpec input)
        {
            return MacroExecutionPlan.KeyForInput(input);
        }
#pragma warning restore 0169, 0414

        /// <summary>
        /// Returns true when a stop was signalled. A zero or negative delay does not wait and only
        /// samples the event: ms=0 with stop unset gives false at once. ms=50 waits up to 50 ms and
        /// returns true early if stop is set.
        /// </summary>
        private static bool WaitOrStop(ManualResetEventSlim stop, int ms)
        {
            if (ms <= 0)
                return stop.IsSet;
            return stop.Wait(ms);
        }

        /// <summary>
        /// On the UI thread the text is written directly and any pending text is dropped, so an
        /// already queued ApplyPendingStatus cannot later overwrite it with an older message.
        /// </summary>
        private void SetStatusSafe(string text)
        {
            if (IsDisposed)
                return;

            if (!InvokeRequired)
            {
                lock (statusDispatchLock) { pendingStatusText = null; }
                try { statusLabel.Text = text; } catch { }
                return;
            }

            lock (statusDispatchLock)
            {
                // Runtime worker threads can emit many status changes while
                // a macro is running. Keep only the latest message and post
                // a single invoke; stale text is never delivered.
                pendingStatusText = text ?? "";
                // An invoke is already queued and will read the newest text. Example: three calls
                // before the UI thread runs post one invoke, and only the third text is shown.
                if (statusDispatchQueued)
                    return;
                statusDispatchQueued = true;
            }
            // If BeginInvoke throws, for example because the form has no handle, both fields reset
            // so a later call can queue again.
            try { BeginInvoke((MethodInvoker)ApplyPendingStatus); }
            catch
            {
                lock (statusDispatchLock)
                {
                    pendingStatusText = null;
                    statusDispatchQueued = false;
                }
            }
        }

        /// <summary>
        /// Takes the text and clears the queued flag in one lock, so a status set after this point
        /// posts a fresh invoke. A null text means a UI-thread write already replaced it.
        /// </summary>
        private void ApplyPendingStatus()
        {
            string text;
            lock (statusDispatchLock)
            {
                text = pendingStatusText;
                pendingStatusText = null;
                statusDispatchQueued = false;
            }
            if (!IsDisposed && text != null)
                statusLabel.Text = text;
        }

        /// <summary>
        /// Runs UpdateRunButton on the UI thread; exceptions are swallowed, such as those raised
        /// while the form is closing.
        /// </summary>
        private void UpdateRunButtonSafe()
        {
            if (IsDisposed)
                return;
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke((MethodInvoker)UpdateRunButton);
                }
                else
                {
                    UpdateRunButton();
                }
            }
            catch { }
        }

        /// <summary>
        /// The run button has three states: stopping, running (a registered run or a parallel held
        /// mapping for the selected macro), or idle. The coordinator controls and the held-mapping
        /// membership are read under one runLock so they agree.
        /// </summary>
        private void UpdateRunButton()
        {
            if (runButton == null || runButton.IsDisposed)
                return;
            var selected = SelectedMacro;
            bool parallelRun;
            MacroRunControls runControls;
            lock (runLock)
            {
                runControls = runCoordinator.ReadControls(selected);
                parallelRun = selected != null && activeParallelHeldMappings.ContainsKey(selected);
            }
            if (runControls.SelectedStopping)
            {
                runButton.Text = Localizer.T("■ 正在停止…");
                runButton.ForeColor = Color.DarkOrange;
                runButton.Enabled = true;
            }
            else if (runControls.SelectedRunning || parallelRun)
            {
                runButton.Text = Localizer.IsEnglish ? "■ Stop selected macro" : "■ 停止所选宏";
                runButton.ForeColor = uiSafetyPauseRequested ? Color.DarkOrange : Color.Firebrick;
                runButton.Enabled = true;
            }
            else
            {
                // Idle starts need no recording in progress, a selected macro and a classifier
                // that allows the start.
                bool canStart = !recordingActive && selected != null;
                if (canStart)
                {
                    var capability = MacroRuntimeClassifier.Classify(selected);
                    canStart = capability.CanStart;
                }
                runButton.Text = Localizer.T("▶ 执行所选宏");
                runButton.Enabled = canStart;
                runButton.ForeColor = canStart ? Color.ForestGreen : SystemColors.GrayText;
            }
            // The primary style follows IsMacroActuallyRunning, which takes runLock again. A run
            // that is stopping therefore loses the primary look even though the button reads
            // "stopping".
            EditorTheme.Primary(runButton, selected != null &&
                IsMacroActuallyRunning(selected));
            if (stepRunButton != null && !stepRunButton.IsDisposed)
            {
                // During single-step the step button works only while the worker waits at a step
                // gate and no stop is in progress.
                if (runControls.SingleStepActive)
                {
                    stepRunButton.Text = Localizer.T(runControls.SingleStepWaiting
                        ? "▷ 下一步" : "▷ 正在执行…");
                    stepRunButton.Enabled = runControls.SingleStepWaiting && !runControls.SingleStepStopping;
                    stepRunButton.ForeColor = stepRunButton.Enabled ? Color.RoyalBlue : SystemColors.GrayText;
                }
                else
                {
                    stepRunButton.Text = Localizer.T("▷ 单步执行");
                    // Mirrors the checks StepRunButton_Click and StartMacroWithTicket make (no
                    // other runs, not hold-lifecycle, classifier allows start), and adds no
                    // recording in progress.
                    stepRunButton.Enabled = !recordingActive && runControls.RunCount == 0 &&
                        selected != null && !ActivatorModes.IsHoldLifecycle(selected) &&
                        MacroRuntimeClassifier.Classify(selected).CanStart;
                    stepRunButton.ForeColor = stepRunButton.Enabled ? Color.RoyalBlue : SystemColors.GrayText;
                }
                stepRunButton.BackColor = SystemColors.Control;
            }
        }

        /// <summary>
        /// Undo and redo stay disabled while recording; the record button doubles as the stop
        /// control during recording.
        /// </summary>
        private void UpdateRecordButton()
        {
            RefreshEditorGuidance();
            if (undoStepsButton != null)
            {
                undoStepsButton.Enabled = stepHistory.CanUndo && !recordingActive;
                redoStepsButton.Enabled = stepHistory.CanRedo && !recordingActive;
            }

            if (recordButton == null || recordButton.IsDisposed)
                return;
            if (recordingActive)
            {
                recordButton.Text = Localizer.T("■ 停止录制");
                recordButton.ForeColor = Color.Firebrick;
                recordButton.Enabled = true;
            }
            else
            {
                recordButton.Text = Localizer.T("● 录制宏");
                recordButton.Enabled = SelectedMacro != null;
                recordButton.ForeColor = recordButton.Enabled ? Color.RoyalBlue : SystemColors.GrayText;
            }
            recordButton.BackColor = SystemColors.Control;
        }

        /// <summary>
        /// A failed save on a user close asks first, and No is the default button. Cancelling
        /// returns before any teardown, so the program stays fully running. Failed
        /// controller-visibility restoration asks the same way, while non-user close reasons
        /// proceed without prompts.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            CommitNameEdit();
            if (recordingActive)
                StopMacroRecording(false, true);
            bool configSaved = SaveConfig();
            if (!configSaved && e.CloseReason == CloseReason.UserClosing)
            {
                if (MessageBox.Show(this, VirtualKeyboardDialog.TextFor(
                        "修改尚未保存。仍要退出并丢弃内存中的修改吗？选择“否”可返回重试。",
                        "Changes are NOT saved. Exit and discard changes in memory? Choose No to return and retry."),
                        "InputStitch", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }

            if (IsControlledReplacementActive())
            {
                var replacementResult = StopControlledReplacement();
                if (replacementResult.State == ControlledReplacementState.Failed)
                {
                    AppLog.Write("Shutdown could not fully restore controller visibility: " + replacementResult.Message);
                    if (e.CloseReason == CloseReason.UserClosing &&
                        MessageBox.Show(this,
                            Localizer.IsEnglish
                                ? "InputStitch could not fully restore the original controller visibility. Closing now may leave a controller hidden until recovery succeeds on a later launch. Exit anyway?"
                                : "InputStitch 未能完整恢复原手柄可见性。现在退出可能会让某个手柄继续处于隐藏状态，直到以后启动时恢复成功。仍要退出吗？",
                            "InputStitch",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    {
                        e.Cancel = true;
                        return;
                    }
                }
            }

            // Record the single-entry shutdown decision after user-cancel
            // checks, then prevent all new runtime admission before teardown.
            lock (runLock)
            {
                // manualTriggerSuspend is set under the same lock, so trigger handling sees both
                // flags change together.
                shutdownStarted = true;
                manualTriggerSuspend = true;
            }
            // Each step runs by name; failures go to this callback with the step name and are
            // counted in FailureCount, which the closing log line reports.
            var cleanup = new ShutdownCleanup(delegate(string name, Exception ex)
            {
                AppLog.Write("Shutdown step failed: " + name, ex);
            });
            // Input feeding stops first, then runs, held mappings and held inputs are released,
            // and the worker pool is disposed after all runs were asked to stop.
            cleanup.Run("input-pipeline", delegate
            {
                if (inputPipelineScheduler != null)
                {
                    inputPipelineScheduler.Dispose();
                    inputPipelineScheduler = null;
                }
            });
            cleanup.Run("macro-stop", delegate { StopAllMacroRuns("shutdown"); });
            cleanup.Run("held-mapping-stop", delegate { StopAllParallelHeldMappings("shutdown"); });
            cleanup.Run("held-state", ForceReleaseActiveHeldInputs);
            cleanup.Run("screen-tools-and-network", DisposeScreenTools);
            cleanup.Run("replacement-monitor", delegate
            {
                if (controlledReplacementHealthMonitor != null)
                {
                    controlledReplacementHealthMonitor.Dispose();
                    controlledReplacementHealthMonitor = null;
                }
            });
            cleanup.Run("crosshair", DisposeCrosshair);
            cleanup.Run("idle-gamepad", delegate
            {
                if (idleGamepad != null)
                {
                    idleGamepad.Dispose();
                    idleGamepad = null;
                }
            });
            cleanup.Run("router", delegate
            {
                if (gamepadRouter != null)
                {
                    gamepadRouter.Dispose();
                    gamepadRouter = null;
                }
            });
            // The fields are cleared before the steps run while the local keeps the instance. Its
            // handlers are detached before it is disposed.
            var closingInput = gamepadInput;
            gamepadInput = null;
            sdl3Input = null;
            cleanup.Run("input-detach", delegate
            {
                if (closingInput != null)
                {
                    closingInput.InputDown = null;
                    closingInput.InputUp = null;
                }
            });
            cleanup.Run("input-dispose", delegate
            {
                if (closingInput != null)
                    closingInput.Dispose();
            });
            cleanup.Run("capture", delegate
            {
                CancelCapture();
                uiSafetyPauseRequested = false;
                uiSafetyPauseReason = "";
            });
            cleanup.Run("foreground-timer", delegate
            {
                if (foregroundTimer != null)
                {
                    foregroundTimer.Stop();
                    foregroundTimer.Dispose();
                    foregroundTimer = null;
                }
            });
            // The worker pool is disposed only after macro-stop and held-mapping-stop have asked
            // every run to end.
            cleanup.Run("macro-workers", delegate { macroWorkers.Dispose(); });
            cleanup.Run("owned-input-release", delegate { outputOwnership.ClearAll("shutdown"); });
            // Outputs are set to neutral before the virtual device disconnects.
            cleanup.Run("gamepad-neutral", GamepadOutput.NeutralizeAll);
            cleanup.Run("gamepad-disconnect", GamepadOutput.Disconnect);
            // Saved again after teardown; the earlier save is the one the discard prompt depended
            // on.
            cleanup.Run("configuration", delegate { SaveConfig(); });
            cleanup.Run("raw-keyboard", delegate
            {
                if (rawKeyboardFallback != null)
                {
                    rawKeyboardFallback.Input -= HandleRawKeyboardFallback;
                    rawKeyboardFallback.Dispose();
                    rawKeyboardFallback = null;
                }
            });
            cleanup.Run("hooks", delegate
            {
                if (hooks != null)
                {
                    hooks.Dispose();
                    hooks = null;
                }
            });
            cleanup.Run("tray", delegate
            {
                if (trayIcon != null)
                {
                    trayIcon.Visible = false;
                    trayIcon.Dispose();
                    trayIcon = null;
                }
            });
            trayMenu = null;
            toolsMenu = null;
            cleanup.Run("observation-window", delegate
            {
                if (runtimeObservationForm != null && !runtimeObservationForm.IsDisposed)
                {
                    runtimeObservationForm.Close();
                    runtimeObservationForm = null;
                }
            });

            // The final log write is guarded so closing never fails on logging.
            try
            {
                AppLog.Write(cleanup.FailureCount == 0
                    ? "Application closed normally."
                    : "Application closed with cleanup errors: " + cleanup.FailureCount);
            }
            catch { }
        }


        // ---- Switchable command layers ---------------------------------

        private string LayerDisplayName(MappingLayerDefinition layer)
        {
            // Null gives an empty name. The hold suffix needs both MomentarySwitch and a trigger,
            // and the context suffix needs a non-empty condition. The id "base" (any case) gets a
            // fixed label; other layers use Name, or Id when Name is blank. Example: Id "combat",
            // blank Name, momentary trigger T gives "combat  [T] (hold)".
            if (layer == null) return "";
            string suffix = layer.MomentarySwitch && layer.SwitchTrigger != null
                ? (Localizer.IsEnglish ? " (hold)" : "（按住）") : "";
            string contextSuffix = layer.ContextCondition == null || layer.ContextCondition.IsEmpty
                ? "" : (Localizer.IsEnglish ? " (context)" : "（上下文）");
            if (string.Equals(layer.Id, "base", StringComparison.OrdinalIgnoreCase))
            {
                string baseName = Localizer.IsEnglish ? "Base layer" : "基础层（始终启用）";
                if (layer.SwitchTrigger != null) baseName += "  [" + InputNames.FormatTrigger(layer.SwitchTrigger) + "]" + suffix;
                return baseName + contextSuffix;
            }
            string name = string.IsNullOrWhiteSpace(layer.Name) ? layer.Id : layer.Name;
            if (layer.SwitchTrigger != null) name += "  [" + InputNames.FormatTrigger(layer.SwitchTrigger) + "]" + suffix;
            return name + contextSuffix;
        }

        /// <summary>
        /// loadingUi is set for the rebuild and restored to its earlier value rather than to false,
        /// so a call nested inside another load keeps the outer flag.
        /// </summary>
        private void RefreshLayerChoiceLists()
        {
            if (config == null || mappingLayerBox == null || activeLayerBox == null) return;
            NormalizeMappingLayers(config);
            bool wasLoading = loadingUi;
            loadingUi = true;
            try
            {
                mappingLayerBox.Items.Clear();
                activeLayerBox.Items.Clear();
                // The active list starts with an empty-id "Base only" entry and leaves out the
                // base layer itself, while the mapping list includes every non-null layer.
                activeLayerBox.Items.Add(new LayerChoice("", Localizer.IsEnglish ? "Base only" : "仅基础层"));
                foreach (var layer in config.MappingLayers)
                {
                    if (layer == null) continue;
                    var c = new LayerChoice(layer.Id, LayerDisplayName(layer));
                    mappingLayerBox.Items.Add(c);
                    if (!string.Equals(layer.Id, "base", StringComparison.OrdinalIgnoreCase))
                        activeLayerBox.Items.Add(new LayerChoice(layer.Id, LayerDisplayName(layer)));
                }
                // Falls back to index 0, "Base only", when activeMappingLayerId matches no entry,
                // such as a removed layer.
                int selection = 0;
                for (int i = 0; i < activeLayerBox.Items.Count; i++)
                {
                    var c = activeLayerBox.Items[i] as LayerChoice;
                    if (c != null && string.Equals(c.Id, activeMappingLayerId, StringComparison.OrdinalIgnoreCase)) { selection = i; break; }
                }
                activeLayerBox.SelectedIndex = selection;
                // The rebuilt list shows the selected macro's layer again.
                MacroDefinition shown = SelectedMacro;
                // If no entry matches the selected macro's layer, the cleared combo box is left
                // unselected.
                for (int i = 0; shown != null && i < mappingLayerBox.Items.Count; i++)
                    if (string.Equals(((LayerChoice)mappingLayerBox.Items[i]).Id, MacroLayerId(shown), StringComparison.OrdinalIgnoreCase)) { mappingLayerBox.SelectedIndex = i; break; }
            }
            finally { loadingUi = wasLoading; }
        }

        /// <summary>
        /// A null or blank id looks up "base". Matching ignores case and returns the first match,
        /// or null when nothing matches.
        /// </summary>
        private MappingLayerDefinition FindMappingLayer(string id)
        {
            if (config == null || config.MappingLayers == null) return null;
            string needle = string.IsNullOrWhiteSpace(id) ? "base" : id;
            foreach (var layer in config.MappingLayers)
                if (layer != null && string.Equals(layer.Id, needle, StringComparison.OrdinalIgnoreCase)) return layer;
            return null;
        }

        /// <summary>
        /// Uses the active-layer box's current choice when one exists, else activeMappingLayerId.
        /// The "Base only" entry has an empty id, so it resolves to the base layer.
        /// </summary>
        private MappingLayerDefinition CurrentLayerManagementTarget()
        {
            var activeMappingLayerChoice = activeLayerBox == null ? null : activeLayerBox.SelectedItem as LayerChoice;
            return FindMappingLayer(activeMappingLayerChoice == null ? activeMappingLayerId : activeMappingLayerChoice.Id);
        }
    }
}
