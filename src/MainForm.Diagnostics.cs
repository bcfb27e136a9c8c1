/*
 * Builds the two text reports behind the form's diagnostics: a short localized runtime summary and
 * a longer key/value dump of configuration, layers, hooks, router, takeover and macro-run state.
 * It also wraps virtual gamepad queries so the reports survive an isolated UI host or a throwing
 * output driver. The rest manages controller takeover: opening its dialog inside the UI safety
 * modal counter, recording which controller slots must stay visible, checking those slots, and
 * tearing takeover down on the UI thread when a health check fails. The field
 * replacementExpectedControllerSlots is shared state: PrepareControlledTakeoverForHiding fills it,
 * both validators read it, and the prepare and resume paths reset it to empty.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace InputStitch
{
public partial class MainForm : Form
    {
        /// <summary>
        /// Every label picks English or Chinese through Localizer.IsEnglish. Most fields are read
        /// directly; only the run coordinator's progress, its last stop reason and the parallel
        /// held mappings are read under runLock.
        /// </summary>
        string BuildRuntimeObservationText()
        {
            var sb = new StringBuilder();
            sb.AppendLine("InputStitch " + AppInfo.Version);
            sb.AppendLine(Localizer.IsEnglish ? "Runtime observation" : "运行观察");
            sb.AppendLine(new string('-', 56));
            var activeLayer = FindMappingLayer(activeMappingLayerId);
            // The layer line is built from the active id. An empty id gives "Base only". An id
            // such as "combat" with no matching layer gives "Base + combat". A matching layer
            // shows its Name instead of the id.
            string layerText = activeMappingLayerId.Length == 0 ? (Localizer.IsEnglish ? "Base only" : "仅基础层") : (Localizer.IsEnglish ? "Base + " : "基础层 + ") + (activeLayer == null ? activeMappingLayerId : activeLayer.Name);
            // A momentary hold takes precedence over context-driven activation, so at most one
            // suffix is appended.
            if (IsMomentaryLayerHoldActive(activeMappingLayerId))
                layerText += Localizer.IsEnglish ? " (momentary hold)" : "（按住临时生效）";
            else if (IsActiveLayerContextDriven()) layerText += Localizer.IsEnglish ? " (context)" : "（上下文自动）";
            sb.AppendLine((Localizer.IsEnglish ? "Layer: " : "映射层：") + layerText);
            sb.AppendLine((Localizer.IsEnglish ? "Virtual Xbox slot: " : "虚拟 Xbox 槽位：") + ObservedVirtualXboxSlot());
            sb.AppendLine((Localizer.IsEnglish ? "Device identity: " : "设备身份：") + (deviceIdentityService == null ? (Localizer.IsEnglish ? "unavailable" : "不可用") : deviceIdentityService.DiagnosticsSummary()));
            // The counters are read with Thread.VolatileRead, so the report sees the latest
            // written value of fields that other threads may update. The raw event count prints
            // "0" when no fallback object exists.
            sb.AppendLine((Localizer.IsEnglish ? "Keyboard fallback: " : "键盘兜底：") + ((rawKeyboardFallback != null && rawKeyboardFallback.Registered) ? (Localizer.IsEnglish ? "ready" : "就绪") : (Localizer.IsEnglish ? "not ready" : "未就绪")) + "; raw=" + (rawKeyboardFallback == null ? "0" : rawKeyboardFallback.EventCount.ToString()) + "; fallback=" + Thread.VolatileRead(ref rawKeyboardFallbackEdgeCount) + "; suppression-missed=" + Thread.VolatileRead(ref rawKeyboardSuppressionUnavailableCount) + "; hook-recoveries=" + Thread.VolatileRead(ref keyboardHookRecoveryCount));
            sb.AppendLine((Localizer.IsEnglish ? "Input cadence: " : "输入节拍：") + gamepadTickStats.Describe("gamepad") + "; " + foregroundTickStats.Describe("foreground"));
            // Three outcomes: a missing router shows "unavailable", a disabled one shows "off",
            // and an enabled one shows its last status, routed count and policy.
            sb.AppendLine((Localizer.IsEnglish ? "Controller merge: " : "手柄汇总：") + (gamepadRouter == null ? (Localizer.IsEnglish ? "unavailable" : "不可用") : (!gamepadRouter.Enabled ? (Localizer.IsEnglish ? "off" : "关闭") : gamepadRouter.LastStatus + "; routed=" + gamepadRouter.RoutedControllerCount + "; policy=" + gamepadRouter.PolicyStatus)));
            // Unlike the surrounding labels, the takeover state text is not localized: it is
            // either the literal "unavailable" or the enum name.
            string replacementState = controlledReplacement == null ? "unavailable" : controlledReplacement.State.ToString();
            sb.AppendLine((Localizer.IsEnglish ? "Controller takeover: " : "手柄接管：") + replacementState);
            // A macro counts when it uses an advanced activator policy or has non-empty
            // conditions. BuildDiagnosticsText uses the same test to pick which ActivationRule
            // lines to print, so the two tests should be changed together.
            int advancedRules = 0;
            if (config != null && config.Macros != null)
                foreach (var macro in config.Macros)
                    if (macro != null && (ActivatorModes.UsesAdvancedPolicy(macro) || (macro.Conditions != null && !macro.Conditions.IsEmpty)))
                        advancedRules++;
            sb.AppendLine((Localizer.IsEnglish ? "Activation rules: " : "激活规则：") + "configured=" + advancedRules + "; tracked=" + activatorEngine.TrackedCount);
            if (controlledReplacementHealthMonitor != null)
            {
                var health = controlledReplacementHealthMonitor.LastSnapshot;
                // When the monitor has no snapshot yet, the stored
                // controlledReplacementHealthStatus string is shown instead.
                // HandleControlledReplacementHealthFailure sets that string.
                sb.AppendLine((Localizer.IsEnglish ? "Takeover health: " : "接管健康监控：") + (controlledReplacementHealthMonitor.Monitoring ? (Localizer.IsEnglish ? "monitoring" : "监控中") : (Localizer.IsEnglish ? "inactive" : "未运行")) + "; " + (health == null ? controlledReplacementHealthStatus : (health.Healthy ? "OK: " : "FAIL: ") + health.Reason) + "; failures=" + controlledReplacementHealthMonitor.ConsecutiveFailures);
            }
            if (replacementExpectedControllerSlots != null && replacementExpectedControllerSlots.Length > 0)
                sb.AppendLine((Localizer.IsEnglish ? "Expected routed XInput sources: " : "预期被路由的 XInput 来源：") + string.Join(",", replacementExpectedControllerSlots));
            sb.AppendLine();
            var runLines = new List<string>();
            var parallelLines = new List<string>();
            List<MacroRunProgressSnapshot> snapshots;
            string stopReason;
            // Monitor.Enter with a ref flag sets locked only once the lock is really taken. The
            // finally block therefore exits only a lock it owns.
            bool locked = false;
            try
            {
                Monitor.Enter(runLock, ref locked);
                // Progress, stop reason and the parallel mapping lines are all captured inside the
                // lock. The string formatting happens after release, which keeps the lock held
                // only for the copy. If ReadProgress throws, the exception leaves the method
                // before snapshots is used.
                snapshots = runCoordinator.ReadProgress();
                stopReason = runCoordinator.LastStopReason;
                foreach (var kv in activeParallelHeldMappings)
                {
                    // Entries with a null value are skipped. A holder without a macro is listed
                    // with the name "?".
                    var h = kv.Value;
                    if (h != null)
                    {
                        string name = h.Macro == null ? "?" : h.Macro.Name;
                        parallelLines.Add(name + " | " + InputNames.FormatTrigger(h.Trigger) + " | " + h.SourceId);
                    }
                }
            }
            finally { if (locked) Monitor.Exit(runLock); }
            foreach (var p in snapshots)
            {
                string name = p.Name;
                var cap = p.Capability;
                // An example line is "RunId=3 | name | source | category | phase=… | iter=1 |
                // step=2/5 | SINGLE-STEP WAIT | held=…". The WAIT marker can appear only when
                // SingleStep is also true.
                runLines.Add("RunId=" + p.RunId + " | " + name + " | " + p.SourceId + " | " + cap.CategoryText(Localizer.IsEnglish) + " | phase=" + p.Phase + " | iter=" + p.Iteration + " | step=" + p.StepIndex + "/" + p.StepCount + (p.SingleStep ? (p.SingleStepWaiting ? " | SINGLE-STEP WAIT" : " | SINGLE-STEP") : "") + " | held=" + FormatRunHeldInputs(p.HeldInputs));
            }
            sb.AppendLine((Localizer.IsEnglish ? "Macro runs: " : "宏运行实例：") + runLines.Count);
            if (runLines.Count == 0) sb.AppendLine("  " + (Localizer.IsEnglish ? "None" : "无"));
            else foreach (var line in runLines) sb.AppendLine("  - " + line);
            sb.AppendLine("  " + (Localizer.IsEnglish ? "Last stop reason: " : "上次停止原因：") + stopReason);
            sb.AppendLine();
            sb.AppendLine((Localizer.IsEnglish ? "Parallel Held Mappings: " : "并行按住映射：") + parallelLines.Count);
            if (parallelLines.Count == 0) sb.AppendLine("  " + (Localizer.IsEnglish ? "None" : "无"));
            else foreach (var line in parallelLines) sb.AppendLine("  - " + line);
            // The source list, version, reason and merged list below all come from this one
            // Snapshot() result, not from separate reads.
            var ownership = outputOwnership.Snapshot();
            sb.AppendLine();
            sb.AppendLine((Localizer.IsEnglish ? "Active output sources: " : "活动输出来源：") + ownership.Sources.Count + "  Version=" + ownership.Version + "  Reason=" + ownership.LastReason);
            foreach (var source in ownership.Sources)
            {
                sb.AppendLine("  [" + source.SourceId + "]" + (source.Suspended ? " SUSPENDED" : ""));
                foreach (var input in source.Contributions)
                    sb.AppendLine("    -> " + InputNames.FormatInput(input));
            }
            sb.AppendLine();
            sb.AppendLine((Localizer.IsEnglish ? "Merged output: " : "合并后输出：") + ownership.Merged.Count);
            // An empty merged set means every output is neutral or released.
            if (ownership.Merged.Count == 0) sb.AppendLine("  " + (Localizer.IsEnglish ? "Neutral / released" : "全部中立 / 已释放"));
            else foreach (var input in ownership.Merged)
                    sb.AppendLine("  = " + InputNames.FormatInput(input));
            return sb.ToString();
        }

        /// <summary>
        /// A null provider gives "none". A single non-composite provider reports "name=active". For
        /// a composite, each SDL3 child reports readiness plus its status summary, and every other
        /// child reports "name=active".
        /// </summary>
        string DescribeInputProviders()
        {
            if (gamepadInput == null) return "none";
            var composite = gamepadInput as CompositeInputProvider;
            if (composite == null) return gamepadInput.ProviderName + "=active";
            var parts = new List<string>();
            foreach (var provider in composite.Providers)
            {
                var sdl = provider as Sdl3InputProvider;
                if (sdl != null) parts.Add("sdl3=" + (sdl.Available ? "ready" : "unavailable") + "(" + sdl.StatusSummary + ")");
                else parts.Add(provider.ProviderName + "=active");
            }
            // When no SDL3 provider was created because the setting disables it, an explicit
            // "disabled(setting)" entry is added so the gap is not silent.
            if (sdl3Input == null && config != null && !config.Sdl3InputEnabled) parts.Add("sdl3=disabled(setting)");
            return string.Join("; ", parts.ToArray());
        }

        /// <summary>
        /// Key names are fixed English, and only some values go through Localizer.T. Unlike the
        /// runtime summary, this method reads run progress without taking runLock.
        /// </summary>
        string BuildDiagnosticsText()
        {
            var sb = new StringBuilder();
            sb.AppendLine("InputStitch " + AppInfo.Version);
            sb.AppendLine("ConfigFormat: " + (config == null ? "?" : config.FormatVersion));
            sb.AppendLine("ConfigPath: " + configPath);
            sb.AppendLine("DeviceRegistryPath: " + AppPaths.DeviceRegistry);
            sb.AppendLine("LogPath: " + AppLog.LogPath);
            sb.AppendLine(runtimeTrace.Snapshot());
            sb.AppendLine("Hooks: " + (hooks == null ? Localizer.T("未安装") : Localizer.T("已安装")));
            sb.AppendLine("RawKeyboardFallback: " + ((rawKeyboardFallback != null && rawKeyboardFallback.Registered) ? "ready" : "not-ready") + "; observed=" + (rawKeyboardFallback == null ? "0" : rawKeyboardFallback.EventCount.ToString()) + "; fallbackEdges=" + Thread.VolatileRead(ref rawKeyboardFallbackEdgeCount) + "; suppressionUnavailable=" + Thread.VolatileRead(ref rawKeyboardSuppressionUnavailableCount) + "; hookRecoveries=" + Thread.VolatileRead(ref keyboardHookRecoveryCount));
            sb.AppendLine("ScanCodeInput: " + ((config != null && config.UseScanCodeInput) ? Localizer.T("开启") : (Localizer.IsEnglish ? "Off" : "关闭")));
            sb.AppendLine("VirtualGamepadType: " + (config == null ? "?" : config.GamepadDeviceType));
            sb.AppendLine("VirtualGamepadConnected: " + (ObservedVirtualGamepadConnected() ? ObservedVirtualGamepadType() : Localizer.T("否")));
            sb.AppendLine("VirtualXboxSlot: " + ObservedVirtualXboxSlot());
            sb.AppendLine("DeviceIdentity: " + (deviceIdentityService == null ? "unavailable" : deviceIdentityService.DiagnosticsSummary()));
            sb.AppendLine("VirtualGamepadHotplug: " + virtualGamepadHotplugStatus);
            sb.AppendLine("GamepadRouter: " + (gamepadRouter == null ? "unavailable" : (!gamepadRouter.Enabled ? "disabled" : gamepadRouter.LastStatus + "; routed=" + gamepadRouter.RoutedControllerCount + "; policy=" + gamepadRouter.PolicyStatus)));
            sb.AppendLine("ControlledReplacement: " + (controlledReplacement == null ? "unavailable" : controlledReplacement.State + "; " + controlledReplacement.LastMessage));
            if (controlledReplacementHealthMonitor != null)
            {
                var health = controlledReplacementHealthMonitor.LastSnapshot;
                sb.AppendLine("TakeoverHealthMonitoring: " + (controlledReplacementHealthMonitor.Monitoring ? "active" : "inactive") + "; consecutiveFailures=" + controlledReplacementHealthMonitor.ConsecutiveFailures + "; last=" + (health == null ? controlledReplacementHealthStatus : (health.Healthy ? "OK: " : "FAIL: ") + health.Reason));
            }
            sb.AppendLine("ExpectedRoutedXInputSources: " + ((replacementExpectedControllerSlots == null || replacementExpectedControllerSlots.Length == 0) ? "none" : string.Join(",", replacementExpectedControllerSlots)));
            sb.AppendLine("ReplacementRecoveryWarning: " + (string.IsNullOrWhiteSpace(replacementRecoveryWarning) ? "none" : replacementRecoveryWarning));
            sb.AppendLine("SlotAcquisitionRecoveryWarning: " + (string.IsNullOrWhiteSpace(slotAcquisitionRecoveryWarning) ? "none" : slotAcquisitionRecoveryWarning));
            // The active layer and the context-matching layer are looked up separately. The report
            // can therefore show a context layer that differs from the layer currently active.
            var activeLayer = FindMappingLayer(activeMappingLayerId);
            var contextLayer = FindMatchingContextLayer_NoLock();
            // An empty persistent layer id is printed as "base-only". The momentary hold state is
            // shown both for the active layer and as a total count.
            sb.AppendLine("ActiveMappingLayer: " + (activeMappingLayerId.Length == 0 ? "Base only" : "Base + " + (activeLayer == null ? activeMappingLayerId : activeLayer.Name)) + "; MomentaryHold=" + IsMomentaryLayerHoldActive(activeMappingLayerId) + "; ContextLayer=" + (contextLayer == null ? "none" : contextLayer.Id) + "; PersistentLayer=" + (persistentMappingLayerId.Length == 0 ? "base-only" : persistentMappingLayerId) + "; MomentaryHolds=" + MomentaryLayerHoldCount());
            sb.AppendLine("MappingLayerCount: " + (config == null || config.MappingLayers == null ? "0" : config.MappingLayers.Count.ToString()));
            if (config != null && config.MappingLayers != null)
                foreach (var layer in config.MappingLayers)
                    if (layer != null) sb.AppendLine("Layer[" + layer.Id + "]: " + (layer.Name ?? "") + "; Base=" + layer.IsBase + "; Mode=" + (layer.MomentarySwitch ? "hold" : "toggle") + "; Context=" + DescribeLayerContext(layer) + "; Switch=" + (layer.SwitchTrigger == null ? "none" : InputNames.FormatTrigger(layer.SwitchTrigger)));
            sb.AppendLine("InputProviders: " + DescribeInputProviders());
            sb.AppendLine(gamepadTickStats.Describe("GamepadInputTick"));
            sb.AppendLine(foregroundTickStats.Describe("ForegroundTick"));
            sb.AppendLine("ActivatorTrackedStates: " + activatorEngine.TrackedCount);
            // The index i is the macro's position in config.Macros. Because macros that fail the
            // test are skipped, the printed ActivationRule indices can have gaps, for example 0,
            // 3, 4.
            if (config != null && config.Macros != null)
                for (int i = 0; i < config.Macros.Count; i++)
                {
                    var macro = config.Macros[i];
                    if (macro != null && (ActivatorModes.UsesAdvancedPolicy(macro) || (macro.Conditions != null && !macro.Conditions.IsEmpty))) sb.AppendLine("ActivationRule[" + i + "]: " + DescribeActivationRule(macro));
                }
            // A null config passes null to FormatTrigger rather than being handled here.
            sb.AppendLine("PanicTrigger: " + InputNames.FormatTrigger(config == null ? null : config.PanicTrigger));
            sb.AppendLine("GlobalTriggersSuspended: " + (manualTriggerSuspend ? Localizer.T("是") : Localizer.T("否")));
            sb.AppendLine("UIProtectionPause: " + (uiSafetyPauseRequested ? (Localizer.T("是") + " - " + Localizer.Dynamic(uiSafetyPauseReason)) : Localizer.T("否")));
            sb.AppendLine("PhysicalModifiers: " + (hooks == null ? Localizer.T("未知") : hooks.PhysicalModifierText));
            sb.AppendLine("PhysicalInputEvents: " + (hooks == null ? "0" : hooks.PhysicalEventCount.ToString()));
            sb.AppendLine("StaleInputStateRepairs: " + (hooks == null ? "0" : hooks.StaleStateRepairCount.ToString()));
            sb.AppendLine("AvoidedPhysicalShortcutConflicts: " + Thread.VolatileRead(ref dangerousShortcutAvoidanceCount));
            sb.AppendLine("Recording: " + (recordingActive ? Localizer.T("是") : Localizer.T("否")));
            var ownership = outputOwnership.Snapshot();
            sb.AppendLine("OutputOwnershipSources: " + ownership.Sources.Count);
            sb.AppendLine("MergedOutputs: " + ownership.Merged.Count);
            sb.AppendLine("OwnershipLastReason: " + ownership.LastReason);
            // The target comes straight from the UI text box and is empty when that box does not
            // exist.
            sb.AppendLine("Target: " + (targetWindowBox == null ? "" : targetWindowBox.Text));
            sb.AppendLine("AutoProfileSwitch: " + ((config != null && config.AutoSwitchProfiles) ? Localizer.T("开启") : (Localizer.IsEnglish ? "Off" : "关闭")));
            // When no profile path is set, a placeholder naming the current config.xml is shown.
            sb.AppendLine("ActiveProfile: " + (string.IsNullOrWhiteSpace(activeProfilePath) ? Localizer.T("（当前 config.xml）") : activeProfilePath));
            var progress = runCoordinator.ReadProgress();
            sb.AppendLine("MacroRunCount: " + progress.Count);
            foreach (var p in progress)
            {
                string name = p.Name;
                sb.AppendLine("Run[" + p.RunId + "]: " + name + " Source=" + p.SourceId + " Phase=" + p.Phase + " Iteration=" + p.Iteration + " Step=" + p.StepIndex + "/" + p.StepCount + " Held=" + FormatRunHeldInputs(p.HeldInputs));
            }
            sb.AppendLine("TriggerConflicts: " + GetTriggerConflictSummary());
            return sb.ToString();
        }

        /// <summary>
        /// Returns false in an isolated UI host and on any exception from GamepadOutput, so
        /// diagnostics never throw on output driver state.
        /// </summary>
        bool ObservedVirtualGamepadConnected()
        {
            if (isolatedUiHost) return false;
            try { return GamepadOutput.IsConnected; }
            catch { return false; }
        }

        /// <summary>
        /// Returns an empty string in an isolated UI host or on any exception from GamepadOutput.
        /// </summary>
        string ObservedVirtualGamepadType()
        {
            if (isolatedUiHost) return "";
            try { return GamepadOutput.ConnectedType; }
            catch { return ""; }
        }

        /// <summary>
        /// Returns -1 when there is no usable slot: in an isolated UI host or when reading the
        /// index throws.
        /// </summary>
        int ObservedVirtualXboxSlot()
        {
            if (isolatedUiHost) return -1;
            try { return GamepadOutput.OwnXboxUserIndex; }
            catch { return -1; }
        }

        /// <summary>
        /// When the hiding backend or the replacement service is missing, only an information box
        /// is shown. Otherwise the modal depth is raised and the pause state refreshed before the
        /// dialog opens.
        /// </summary>
        void ShowControllerTakeoverDialog()
        {
            if (deviceHidingBackend == null || controlledReplacement == null)
            {
                LocalizedMessageBox.Show(this, Localizer.IsEnglish ? "Controller takeover is unavailable in this host." : "当前环境不能使用手柄接管。", "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            uiSafetyModalDepth++;
            UpdateUiSafetyPauseState(false);
            try
            {
                // The dialog gets delegates rather than values, so it queries live state each
                // time. Its router-ready check needs an active router and either no source policy
                // evaluator or one where all sources are visible.
                using (var dialog = new ControlledReplacementDialog(deviceHidingBackend,
                    GetOwnXboxUserIndex,
                    IsVirtualGamepadConnected,
                    GetConnectedGamepadType,
                    () => IsGamepadRouterActive() && (routerSourcePolicyEvaluator == null || routerSourcePolicyEvaluator.IsAllVisible),
                    IsControlledReplacementActive,
                    BeginControlledReplacement,
                    StopControlledReplacement))
                    dialog.ShowDialog(this);
            }
            finally
            {
                // The depth is clamped at zero so an unbalanced decrement cannot leave it
                // negative. The pause state is then refreshed again.
                uiSafetyModalDepth = Math.Max(0, uiSafetyModalDepth - 1);
                UpdateUiSafetyPauseState(false);
            }
        }

        /// <summary>
        /// Missing input or an empty expected list fails immediately. Otherwise it waits 350 ms,
        /// polls, and passes only if every expected slot is still connected. Extra visible devices
        /// are ignored. Example: expected {0,1} against visible {1,2} fails on slot 0.
        /// </summary>
        bool ValidateControlledReplacementSourceHealth()
        {
            if (gamepadInput == null || replacementExpectedControllerSlots == null || replacementExpectedControllerSlots.Length == 0) return false;
            Thread.Sleep(350);
            gamepadInput.Poll();
            int[] visible = gamepadInput.ConnectedDeviceIndices();
            var visibleSet = new HashSet<int>(visible);
            foreach (int slot in replacementExpectedControllerSlots)
            {
                if (!visibleSet.Contains(slot)) return false;
            }
            return true;
        }

        /// <summary>
        /// This is the same slot check without the wait or a fresh poll. It relies on whatever
        /// indices the last poll left.
        /// </summary>
        bool ValidateControlledReplacementRuntimeSourceHealth()
        {
            if (gamepadInput == null || replacementExpectedControllerSlots == null || replacementExpectedControllerSlots.Length == 0) return false;
            int[] visible = gamepadInput.ConnectedDeviceIndices();
            var visibleSet = new HashSet<int>(visible);
            foreach (int slot in replacementExpectedControllerSlots)
            {
                if (!visibleSet.Contains(slot)) return false;
            }
            return true;
        }

        /// <summary>
        /// The status string and log entry are written on the calling thread. The actual teardown
        /// is posted to the UI thread with BeginInvoke and is skipped when the form is already
        /// disposed or disposing.
        /// </summary>
        void HandleControlledReplacementHealthFailure(ControlledReplacementHealthSnapshot snapshot)
        {
            string reason = snapshot == null ? "unknown takeover health failure" : snapshot.Reason;
            controlledReplacementHealthStatus = "unhealthy: " + reason;
            try { AppLog.Write("Controlled replacement health failure: " + reason); } catch { }
            if (IsDisposed || Disposing) return;
            try
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    // State is checked again inside the delegate because takeover may have stopped
                    // between posting and running. In that case nothing is done.
                    if (IsDisposed || Disposing || controlledReplacement == null || !controlledReplacement.Active) return;
                    // The monitor is stopped before StopControlledReplacement runs, then the
                    // router is stopped with the failure reason.
                    if (controlledReplacementHealthMonitor != null) controlledReplacementHealthMonitor.Stop();
                    runtimeTrace.Add("takeover-health-failure", reason);
                    var result = StopControlledReplacement();
                    try { if (gamepadRouter != null) gamepadRouter.Stop("takeover-health-failure"); } catch { }
                    // The router is switched off both in the running instance and in the saved
                    // config, so the disabled setting persists after the failure.
                    if (config != null && config.GamepadRouterEnabled)
                    {
                        config.GamepadRouterEnabled = false;
                        if (gamepadRouter != null) gamepadRouter.Configure(false);
                        SaveConfig();
                    }
                    // Output ownership is cleared and every virtual gamepad neutralized, each in
                    // its own try. A failure in one step does not skip the other.
                    try { outputOwnership.ClearAll("takeover-health-failure"); } catch { }
                    try { GamepadOutput.NeutralizeAll(); } catch { }
                    string message = Localizer.IsEnglish ? "Controller takeover stopped automatically because its health check failed: " + reason : "手柄接管已因运行状态异常自动停止并尝试恢复原手柄：" + reason;
                    // The restore warning is appended, and the message box shown, only when the
                    // stop result is Failed. Otherwise the message appears only in the status
                    // line.
                    if (result != null && result.State == ControlledReplacementState.Failed) message += Localizer.IsEnglish ? " Restore warning: " + result.Message : " 恢复警告：" + result.Message;
                    SetStatusSafe(message);
                    if (result != null && result.State == ControlledReplacementState.Failed)
                        LocalizedMessageBox.Show(this, message, "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
            }
            catch (Exception ex) { try { AppLog.Write("Could not dispatch takeover health recovery", ex); } catch { } }
        }

        /// <summary>
        /// Expected slots are reset first, so every early false leaves an empty list that makes
        /// both validators fail. The router must be enabled and ready, all sources must be visible,
        /// and the own Xbox index must be 0.
        /// </summary>
        bool PrepareControlledTakeoverForHiding()
        {
            replacementExpectedControllerSlots = new int[0];
            if (!config.GamepadRouterEnabled || !EnsureGamepadRouterReady(false)) return false;
            if (routerSourcePolicyEvaluator != null && !routerSourcePolicyEvaluator.IsAllVisible) return false;
            if (GamepadOutput.OwnXboxUserIndex != 0 || gamepadInput == null || gamepadRouter == null) return false;
            // It polls, ticks the router once and polls again, so the recorded slots reflect
            // devices as seen after routing. It returns true only if the own index is still 0 and
            // at least one device was recorded.
            gamepadInput.Poll();
            gamepadRouter.Tick(gamepadInput, GamepadOutput.OwnXboxUserIndex);
            gamepadInput.Poll();
            replacementExpectedControllerSlots = gamepadInput.ConnectedDeviceIndices();
            return GamepadOutput.OwnXboxUserIndex == 0 && replacementExpectedControllerSlots.Length > 0;
        }

        /// <summary>
        /// Clears the expected slots, then, when the router is enabled in config, readies it and
        /// runs one poll and tick. Any exception is swallowed so that failure cleanup cannot itself
        /// throw.
        /// </summary>
        void ResumeGamepadRouterAfterTakeoverFailure()
        {
            replacementExpectedControllerSlots = new int[0];
            if (!config.GamepadRouterEnabled) return;
            try
            {
                EnsureGamepadRouterReady(false);
                if (gamepadInput != null) gamepadInput.Poll();
                if (gamepadRouter != null && gamepadInput != null) gamepadRouter.Tick(gamepadInput, GamepadOutput.OwnXboxUserIndex);
            }
            catch { }
        }
    }
}
