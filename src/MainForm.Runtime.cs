using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace InputStitch
{
    public partial class MainForm
    {
        /// <summary>
        /// Starts the selected macro with the editor's values, or stops it when it runs.
        /// </summary>
        private void RunButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (inputSink != null && inputSink.CanFocus) inputSink.Focus();
            }
            catch { }
            UpdateUiSafetyPauseState(false);
            MacroDefinition macro = SelectedMacro;
            if (macro == null) return;
            bool heldMapping;
            lock (runLock) heldMapping = activeParallelHeldMappings.ContainsKey(macro);
            if (heldMapping || runCoordinator.Find(macro) != null)
            {
                StopMacroForDefinitionChange(macro, "ui-stop");
                statusLabel.Text = Localizer.IsEnglish ? "Stopping the selected macro..." : "状态：正在停止所选宏…";
                UpdateRunButton();
                return;
            }
            CommitNameEdit();
            macro.Infinite = infiniteBox.Checked;
            macro.RepeatCount = (int)repeatBox.Value;
            if (!ModifierSafetyPolicy.PreserveNativeShiftForGamepad(macro))
                macro.SuppressTrigger = suppressBox.Checked;
            SaveConfig();
            InputSender.UseScanCodeInput = config.UseScanCodeInput;
            int delayMs = 0;
            if (config.ActivateTargetWindowOnUiRun)
            {
                IntPtr window = GetResolvedTargetWindow();
                RefreshTargetWindowUi();
                if (window == IntPtr.Zero)
                {
                    statusLabel.Text = HasConfiguredTarget()
                        ? "状态：已保存的目标窗口当前未找到。请启动目标程序，或重新锁定目标窗口。"
                        : "状态：尚未锁定目标窗口。请先切到目标程序，再切回 InputStitch，点击“锁定刚才的目标窗口”。";
                    return;
                }
                if (!NativeWindowFocus.TryActivate(window))
                {
                    statusLabel.Text = "状态：无法激活已锁定的目标窗口。请重新锁定目标或关闭界面运行时的目标切换。";
                    return;
                }
                delayMs = Math.Max(0, config.UiRunStartDelayMs);
            }
            else
            {
                statusLabel.Text = Localizer.IsEnglish ? "Run started without switching windows." : "状态：开始执行（不切换窗口）。";
            }
            StartMacro(macro, delayMs, null, false);
        }

        /// <summary>
        /// The worker body of one run: executes the snapshot, then releases whatever the run
        /// still holds, retires the run and reports how it ended.
        /// </summary>
        private void MacroWorker(MacroRunRuntime runtime, int startDelayMs, TriggerSpec waitForReleaseTrigger)
        {
            MacroExecutionContext execution = new MacroExecutionContext(runtime);
            string failure = null;
            try
            {
                macroExecutor.Execute(execution, startDelayMs, waitForReleaseTrigger);
            }
            catch (Exception ex)
            {
                failure = "error";
                if (ex is OutputOwnershipException) HandleOutputOwnershipFailure(ex, "macro-run");
                else AppLog.Write("Macro run failed: " + execution.Name, ex);
                SetStatusSafe((Localizer.IsEnglish ? "Macro failed: " : "宏执行出错：") + ex.Message);
            }
            finally
            {
                try
                {
                    foreach (InputSpec held in new List<InputSpec>(execution.Held.Values))
                        outputOwnership.SetUp(runtime.SourceId, held);
                }
                catch (Exception ex) { AppLog.Write("Releasing a finished run's inputs failed", ex); }
                execution.Held.Clear();
                runCoordinator.Finish(runtime, failure);
                if (runtime.StepGate != null) runtime.StepGate.Dispose();
                runtimeTrace.Add("worker-end", "run=" + runtime.RunId + "; reason=" + runtime.StopReason);
                EndIdleBusyIfNoRuntime();
                if (failure == null && !shutdownStarted)
                    SetStatusSafe(runtime.StopReason == "completed"
                        ? (Localizer.IsEnglish ? "Macro finished: " : "状态：宏已执行完毕：") + execution.Name
                        : (Localizer.IsEnglish ? "Macro stopped: " : "状态：宏已停止：") + execution.Name);
                UpdateRunButtonSafe();
            }
        }

        /// <summary>
        /// Stops the macro's run and held mapping before its definition changes, so nothing keeps
        /// running under settings it was not started with.
        /// </summary>
        private void StopMacroForDefinitionChange(MacroDefinition macro, string reason)
        {
            if (macro == null) return;
            StopMacro(macro, reason);
            StopParallelHeldMapping(macro, reason);
            UpdateRunButtonSafe();
        }

        private void StartMacroFromHeldTrigger(MacroDefinition macro, TriggerSpec trigger)
        {
            StartMacroFromHeldTriggerWithTicket(macro, trigger, null);
        }

        /// <summary>
        /// A hold starts either a held mapping (only presses) or a run that ends when the trigger
        /// is let go.
        /// </summary>
        private void StartMacroFromHeldTriggerWithTicket(MacroDefinition macro, TriggerSpec trigger, MacroTriggerTicket ticket)
        {
            if (macro == null) return;
            if (!MacroRuntimeClassifier.IsHoldTriggerSupported(trigger ?? macro.Trigger))
            {
                SetStatusSafe("提示：按住运行模式支持修饰键组合；滚轮没有持续按下状态，不能作为按住触发键。");
                return;
            }
            if (IsParallelHeldMapping(macro))
                StartParallelHeldMappingWithTicket(macro, trigger, ticket);
            else
                StartMacroWithTicket(macro, 0, null, true, false, trigger, ticket);
        }

        /// <summary>
        /// Press to start, press again to stop.
        /// </summary>
        private void ToggleMacroFromTicket(MacroDefinition macro, MacroTriggerTicket ticket)
        {
            if (IsMacroActuallyRunning(macro))
            {
                StopMacro(macro, "trigger-toggle-stop");
                UpdateRunButton();
                return;
            }
            StartMacroWithTicket(macro, 0, null, false, false, null, ticket);
        }

        /// <summary>
        /// A start without a ticket (from the UI) is always current; a queued trigger stays
        /// current until a release, a stop or a config change invalidates it.
        /// </summary>
        private bool IsOrdinaryTriggerCurrent(MacroTriggerTicket ticket)
        {
            return ticket == null || runCoordinator.IsTriggerCurrent(ticket);
        }

        /// <summary>
        /// Whether the trigger is physically held now: its key or button with its modifiers, or
        /// its gamepad control on the input provider.
        /// </summary>
        private bool IsPhysicalHoldTriggerSatisfied(TriggerSpec trigger)
        {
            if (trigger == null) return false;
            if (trigger.Kind == InputKind.Gamepad)
            {
                IGamepadInputProvider input = gamepadInput;
                return input != null && input.IsTriggerSatisfied(trigger);
            }
            return PhysicalInputState.IsHoldTriggerSatisfied(trigger);
        }

        /// <summary>
        /// A release the input path missed would leave a hold running. From the input tick, about
        /// every 30 ms, hold-controlled runs whose trigger has been up for PhysicalReleaseSettleMs
        /// and held mappings whose trigger is up are stopped.
        /// </summary>
        private void ReconcileRuntimeTriggerReleaseIfDue()
        {
            long now = IdleGamepadService.MonotonicMilliseconds();
            if (now < Interlocked.Read(ref nextRuntimeReleaseProbe)) return;
            Interlocked.Exchange(ref nextRuntimeReleaseProbe, now + 30);
            List<MacroRunRuntime> holds = new List<MacroRunRuntime>();
            lock (runLock)
            {
                foreach (MacroRunRuntime run in runCoordinator.ActiveRunsLocked)
                    if (run != null && run.HoldControlled && run.HoldTrigger != null && !run.Stop.IsSet) holds.Add(run);
            }
            foreach (MacroRunRuntime run in holds)
            {
                if (IsPhysicalHoldTriggerSatisfied(run.HoldTrigger)) { run.ReleaseProbeSince = 0; continue; }
                if (run.ReleaseProbeSince == 0) { run.ReleaseProbeSince = now; continue; }
                if (now - run.ReleaseProbeSince < PhysicalReleaseSettleMs) continue;
                runtimeTrace.Add("release-probe", "run=" + run.RunId);
                StopMacroRun(run.RunId, "trigger-released");
            }
            foreach (KeyValuePair<MacroDefinition, HeldMappingRuntime> pair in SnapshotHeldMappings())
                if (!IsPhysicalHoldTriggerSatisfied(pair.Value.Trigger)) StopParallelHeldMapping(pair.Key, "trigger-released");
        }

        private List<KeyValuePair<MacroDefinition, HeldMappingRuntime>> SnapshotHeldMappings()
        {
            lock (runLock) return new List<KeyValuePair<MacroDefinition, HeldMappingRuntime>>(activeParallelHeldMappings);
        }

        /// <summary>
        /// The part of the emergency stop that cannot wait for the UI thread: every run is told
        /// to stop and every owned output is released at once, from the input thread.
        /// </summary>
        private void StopRuntimeOutputForPanic()
        {
            activatorEngine.Clear();
            runCoordinator.StopAll("emergency-stop");
            try { outputOwnership.ClearAll("emergency-stop:inline"); }
            catch (Exception ex) { AppLog.Write("Emergency stop release failed", ex); }
            try { GamepadOutput.NeutralizeAll(); } catch { }
            runtimeTrace.Add("panic", "inline output release");
        }

        /// <summary>
        /// A held mapping presses all its inputs under its own source while the trigger is held.
        /// Its steps are taken from a snapshot, so the release matches the presses even if the
        /// macro is edited meanwhile.
        /// </summary>
        private void StartParallelHeldMappingWithTicket(MacroDefinition macro, TriggerSpec triggerOverride, MacroTriggerTicket ticket)
        {
            if (macro == null || shutdownStarted) return;
            if (!isolatedUiHost && !EnsureGamepadReady(macro, false)) return;
            MacroDefinition snapshot = macro.Clone();
            snapshot.Name = macro.Name;
            HeldMappingRuntime runtime;
            lock (runLock)
            {
                if (shutdownStarted || !IsOrdinaryTriggerCurrent(ticket) || activeParallelHeldMappings.ContainsKey(macro)) return;
                runtime = new HeldMappingRuntime
                {
                    Macro = snapshot,
                    SourceId = "held:" + Interlocked.Increment(ref outputSourceSequence),
                    Trigger = (triggerOverride ?? macro.Trigger).Clone()
                };
                activeParallelHeldMappings[macro] = runtime;
            }
            if (idleGamepad != null) idleGamepad.SetBusy(true);
            try
            {
                lock (heldOutputGate)
                    foreach (MacroStep step in snapshot.Steps)
                        outputOwnership.SetDown(runtime.SourceId, MacroExecutionPlan.ConvertInput(step));
            }
            catch (Exception ex)
            {
                HandleOutputOwnershipFailure(ex, "held-mapping-start");
                return;
            }
            runtimeTrace.Add("held-mapping-start", "macro-index=" + config.Macros.IndexOf(macro) + "; source=" + runtime.SourceId);
            // A trigger let go while the mapping was starting has no release left to end it.
            if (!IsPhysicalHoldTriggerSatisfied(runtime.Trigger)) StopParallelHeldMapping(macro, "released-before-start");
            UpdateRunButtonSafe();
            if (!InvokeRequired) RefreshStatusForLanguage();
        }

        private void StopParallelHeldMapping(MacroDefinition macro, string reason)
        {
            HeldMappingRuntime runtime;
            lock (runLock)
            {
                if (macro == null || !activeParallelHeldMappings.TryGetValue(macro, out runtime)) return;
                activeParallelHeldMappings.Remove(macro);
            }
            try
            {
                lock (heldOutputGate)
                    for (int i = runtime.Macro.Steps.Count - 1; i >= 0; i--)
                        outputOwnership.SetUp(runtime.SourceId, MacroExecutionPlan.ConvertInput(runtime.Macro.Steps[i]));
            }
            catch (Exception ex)
            {
                HandleOutputOwnershipFailure(ex, "held-mapping-stop");
            }
            runtimeTrace.Add("held-mapping-stop", "source=" + runtime.SourceId + "; reason=" + (reason ?? "stop"));
            EndIdleBusyIfNoRuntime();
            UpdateRunButtonSafe();
        }

        /// <summary>
        /// The idle gamepad counts its idle time again from the end of the last run; it is
        /// driven from the UI thread, where this hands the call.
        /// </summary>
        private void EndIdleBusyIfNoRuntime()
        {
            if (idleGamepad == null || IsDisposed || HasAnyActiveRuntime()) return;
            try { BeginInvoke((MethodInvoker)delegate { if (idleGamepad != null) idleGamepad.SetBusy(false); }); } catch { }
        }

        private void StopAllParallelHeldMappings(string reason)
        {
            foreach (KeyValuePair<MacroDefinition, HeldMappingRuntime> pair in SnapshotHeldMappings())
                StopParallelHeldMapping(pair.Key, reason);
        }

        private void CountDangerousShortcutAvoidance()
        {
            Interlocked.Increment(ref dangerousShortcutAvoidanceCount);
        }

        /// <summary>
        /// The form as the executor's host: status goes to the status line, and every wait ends
        /// early on a stop, pauses while the editor is unsafe to type into, and holds a step back
        /// while a physical modifier would turn it into a system shortcut.
        /// </summary>
        private sealed class MainFormExecutionEnvironment : IMacroExecutionEnvironment
        {
            private const int Slice = 10;
            private readonly MainForm form;

            internal MainFormExecutionEnvironment(MainForm form)
            {
                this.form = form;
            }

            public void ReportStatus(MacroExecutionContext execution, MacroExecutionPhase phase, int value)
            {
                string name = execution.Name;
                bool english = Localizer.IsEnglish;
                string text;
                if (phase == MacroExecutionPhase.WaitingForRelease)
                    text = english ? "Waiting for the trigger to be released: " + name : "等待松开触发键：" + name;
                else if (phase == MacroExecutionPhase.StartDelay)
                    text = english ? "Starting " + name + " in " + value + " ms" : "将在 " + value + " 毫秒后开始执行：" + name;
                else
                    text = english
                        ? "Running: " + name + " (pass " + value + (execution.Infinite ? ", repeating" : " of " + execution.RepeatCount) + ")"
                        : "正在执行：" + name + "（第 " + value + (execution.Infinite ? " 次，循环中）" : " / " + execution.RepeatCount + " 次）");
                form.SetStatusSafe(text);
            }

            public bool WaitForTriggerRelease(MacroExecutionContext execution, TriggerSpec trigger)
            {
                ManualResetEventSlim stop = execution.Run.Stop;
                while (form.IsPhysicalHoldTriggerSatisfied(trigger))
                    if (stop.Wait(Slice)) return true;
                return stop.IsSet;
            }

            /// <summary>
            /// Time spent paused for the editor does not count towards the wait.
            /// </summary>
            public bool WaitOrStopWithUiSafety(MacroExecutionContext execution, int milliseconds)
            {
                ManualResetEventSlim stop = execution.Run.Stop;
                Stopwatch waited = Stopwatch.StartNew();
                while (true)
                {
                    if (form.WorkerUiPauseRequested(execution.Run.NativeUiGuard))
                    {
                        waited.Stop();
                        if (WaitForUiSafetyClear(execution)) return true;
                        waited.Start();
                    }
                    int remaining = milliseconds - (int)waited.ElapsedMilliseconds;
                    if (remaining <= 0) return stop.IsSet;
                    if (stop.Wait(Math.Min(remaining, Slice))) return true;
                }
            }

            public bool WaitForUiSafetyClear(MacroExecutionContext execution)
            {
                ManualResetEventSlim stop = execution.Run.Stop;
                bool reported = false;
                while (form.WorkerUiPauseRequested(execution.Run.NativeUiGuard))
                {
                    if (!reported)
                    {
                        reported = true;
                        form.runtimeTrace.Add("worker-paused", "run=" + execution.Run.RunId);
                        form.SetStatusSafe((Localizer.IsEnglish ? "Paused while the InputStitch editor has focus: " : "已暂停：InputStitch 编辑界面正在使用中：") + execution.Name);
                    }
                    if (stop.Wait(Slice)) return true;
                }
                return stop.IsSet;
            }

            public bool WaitForSingleStepAdvance(MacroExecutionContext execution, int stepIndex, int stepCount)
            {
                MacroRunRuntime run = execution.Run;
                form.runCoordinator.SetSingleStepWaiting(run, true);
                form.SetStatusSafe(Localizer.IsEnglish
                    ? "Single-step: " + stepIndex + " of " + stepCount + " done. Click Next step to continue."
                    : "单步：已执行 " + stepIndex + " / " + stepCount + " 步，点击“下一步”继续。");
                form.UpdateRunButtonSafe();
                try
                {
                    WaitHandle.WaitAny(new WaitHandle[] { run.StepGate, run.Stop.WaitHandle });
                }
                finally
                {
                    form.runCoordinator.SetSingleStepWaiting(run, false);
                    form.UpdateRunButtonSafe();
                }
                return run.Stop.IsSet;
            }

            /// <summary>
            /// A held physical Win, or Alt/Ctrl with a key that would make a system shortcut, holds
            /// the step back until it is released.
            /// </summary>
            public bool WaitForDangerousShortcutClear(MacroExecutionContext execution, MacroStep step)
            {
                ManualResetEventSlim stop = execution.Run.Stop;
                bool counted = false;
                while (true)
                {
                    HookManager hooks = form.hooks;
                    int physical = hooks == null ? 0 : hooks.PhysicalModifierMaskSnapshot;
                    if (ModifierSafetyPolicy.GetDangerousPhysicalModifierMask(step, physical) == 0) return stop.IsSet;
                    if (!counted)
                    {
                        counted = true;
                        form.CountDangerousShortcutAvoidance();
                        form.SetStatusSafe(Localizer.IsEnglish
                            ? "Waiting for physical modifier keys to be released before the next step..."
                            : "等待松开实际按住的修饰键后再执行下一步…");
                    }
                    if (stop.Wait(Slice)) return true;
                }
            }
        }
    }
}
