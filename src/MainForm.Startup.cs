/*
 * Builds and starts the main window of a keyboard, mouse and gamepad macro tool, and handles its
 * emergency stop, status colouring and a few UI factory helpers. The constructor has two paths.
 * Given an isolated config, it only builds the UI against that directory and returns. Otherwise it
 * loads the config and replays both recovery journals before creating hooks, input providers, the
 * gamepad router and the takeover coordinators, then starts the 50 ms foreground timer and the
 * input pipeline scheduler. Anything that needs a window handle or a visible owner is deferred to
 * the Shown handler: raw input attachment, recovery warnings, the welcome or release summary, and
 * update checks.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace InputStitch
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// A non-null isolatedConfig selects the UI-only path, and isolatedDirectory then becomes
        /// the root for the config, package and profile paths. A null outputBackend falls back to
        /// DirectOutputBackend.
        /// </summary>
        internal MainForm(MacroConfig isolatedConfig, string isolatedDirectory, IOutputBackend outputBackend)
        {
            runCoordinator = new MacroRunCoordinator(runLock, TraceStopRequest);
            outputOwnership = new OutputOwnershipManager(outputBackend ?? new DirectOutputBackend());
            // The executor takes both the run coordinator and the ownership manager, so those two
            // must exist first.
            macroExecutor = new MacroExecutor(runCoordinator, outputOwnership, runtimeTrace, new MainFormExecutionEnvironment(this));
            Disposed += OnMainFormDisposed;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Text = "InputStitch " + AppInfo.Version;
            StartPosition = FormStartPosition.CenterScreen;
            Font = EditorTheme.BodyFont();
            MinimumSize = new Size(900, 600);
            // The ratio of the font's pixel height at the current screen DPI to its height at 96
            // DPI gives the display scale. For example, at 144 DPI the scale is 1.5 and the window
            // opens at 1740×1170.
            float scale = Font.GetHeight() / Font.GetHeight(96F);
            Size = new Size((int)(1160 * scale), (int)(780 * scale));
            BackColor = Color.FromArgb(244, 247, 251);
            // Any failure to read the executable's icon is swallowed, and the form keeps its
            // default icon.
            try { var appIcon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); if (appIcon != null) Icon = appIcon; } catch { }
            // On the isolated path no directories, journals, hooks, timers or device services are
            // created. Members such as hooks, idleGamepad and rawKeyboardFallback stay null, and
            // the null checks further down allow for that.
            if (isolatedConfig != null)
            {
                isolatedUiHost = true;
                config = isolatedConfig;
                appDir = isolatedDirectory;
                configPath = Path.Combine(appDir, "config.xml");
                packagesDir = Path.Combine(appDir, "macro-packages");
                profilesDir = Path.Combine(appDir, "profiles");
                Localizer.SetLanguage(config.Language);
                BuildUi();
                RefreshMacroList(0);
                // Reading Handle forces the window handle to be created even though this form may
                // never be shown.
                _ = Handle;
                return;
            }
            AppPaths.EnsureDirectories();
            UpdateManager.CleanupDownloads();
            appDir = AppPaths.Root;
            packagesDir = AppPaths.MacroPackages;
            profilesDir = AppPaths.Profiles;
            configPath = AppPaths.Config;
            // The config must be loaded here, because every later step reads it.
            config = LoadConfig();
            deviceHidingBackend = new HidHideCliBackend();
            pnpDeviceControl = new WindowsPnpDeviceControl();
            // Both recovery journals are replayed before any hook, router or takeover object
            // exists, so leftovers from an abnormal exit are restored before anything new can
            // start. Each warning is logged now and kept in a field until the Shown handler can
            // display it over a visible window.
            slotAcquisitionJournal = new FileSlotAcquisitionJournal(Path.Combine(appDir, "slot-acquisition-recovery.xml"));
            slotAcquisitionRecoveryWarning = SlotAcquisitionRecovery.RestorePending(pnpDeviceControl, slotAcquisitionJournal);
            if (!string.IsNullOrWhiteSpace(slotAcquisitionRecoveryWarning)) AppLog.Write("Slot acquisition recovery needs attention: " + slotAcquisitionRecoveryWarning);
            replacementJournal = new FileControlledReplacementJournal(Path.Combine(appDir, "controlled-replacement-recovery.xml"));
            replacementRecoveryWarning = ControlledReplacementRecovery.RestorePending(deviceHidingBackend, replacementJournal);
            if (!string.IsNullOrWhiteSpace(replacementRecoveryWarning)) AppLog.Write("Controlled replacement recovery needs attention: " + replacementRecoveryWarning);
            // The language must be set before Localizer.T builds the localized title.
            Localizer.SetLanguage(config.Language);
            GamepadOutput.Configure(config.GamepadDeviceType);
            Text = "InputStitch " + AppInfo.Version + " - " + Localizer.T("键鼠与手柄宏工具");
            // A default macro is ensured before the UI is built and the list is refreshed at index
            // 0, so the list has an entry to select.
            EnsureDefaultMacro();
            BuildUi();
            BuildTrayIcon();
            ResolveTargetWindowFromConfig();
            ResolveIdleTargetWindowFromConfig();
            RefreshTargetWindowUi();
            RefreshMacroList(0);
            InputSender.UseScanCodeInput = config.UseScanCodeInput;
            // The foreground window is captured before the timer starts, so the first tick
            // compares against a real window rather than an empty handle.
            IntPtr initialForeground = NativeWindowFocus.ForegroundWindow();
            lastObservedForeground = initialForeground;
            idleKeyboardMouseActivityInScope = IsIdleKeyboardMouseActivityInScope(initialForeground);
            RememberExternalForeground(initialForeground);
            foregroundTimer = new System.Windows.Forms.Timer();
            foregroundTimer.Interval = 50;
            foregroundTimer.Tick += ForegroundTimer_Tick;
            foregroundTimer.Start();
            Activated += OnMainFormActivated;
            Deactivate += OnMainFormDeactivated;
            Resize += MainForm_Resize;
            // A hook installation failure is logged and reported but does not stop startup. hooks
            // may stay null, and the rest of the form keeps working without global hooks.
            try
            {
                hooks = new HookManager();
                BindHookCallbacks(hooks);
            }
            catch (Exception ex)
            {
                AppLog.Write("Hook installation failed", ex);
                LocalizedMessageBox.Show(this, ex.Message, "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // The fallback is created here but only attached to the window in the Shown handler,
            // once a handle is guaranteed.
            rawKeyboardFallback = new RawKeyboardFallback();
            rawKeyboardFallback.Input += HandleRawKeyboardFallback;
            XInputInputService xinputProvider = new XInputInputService(GetOwnXboxUserIndex);
            // The SDL3 provider exists only when the config enables it. The composite then
            // combines it with XInput, and without it XInput alone feeds the same down and up
            // handlers.
            sdl3Input = config.Sdl3InputEnabled ? new Sdl3InputProvider(new Sdl3NativeApi()) : null;
            gamepadInput = sdl3Input == null ? xinputProvider : new CompositeInputProvider(xinputProvider, sdl3Input);
            gamepadInput.InputDown = HandleControllerInputDown;
            gamepadInput.InputUp = HandleControllerInputUp;
            string deviceRegistryPath = AppPaths.DeviceRegistry;
            CompositeGamingDeviceDiscovery gamingDiscovery = new CompositeGamingDeviceDiscovery(new WindowsXusbGamingDeviceDiscovery(), new HidHideGamingDeviceDiscovery(deviceHidingBackend));
            // These methods read gamepadInput, sdl3Input and GamepadOutput on every call rather
            // than capturing values, so the identity service always sees the current provider and
            // virtual slot.
            deviceIdentityService = new DeviceIdentityService(deviceRegistryPath, gamingDiscovery, GetConnectedGamepadIndices, GetOwnXboxUserIndex, IsVirtualGamepadConnected, GetConnectedGamepadType, GetUtcNow, GetGamepadTopologyVersion, GetCurrentGamingDevices);
            // The router's source policy reads device identities from the service above, and
            // Configure applies the stored enabled flag.
            routerSourcePolicyEvaluator = new RouterSourcePolicyEvaluator(deviceIdentityService, config.GamepadRouterSourcePolicy);
            gamepadRouter = new GamepadRouterService(outputOwnership, routerSourcePolicyEvaluator);
            gamepadRouter.Configure(config.GamepadRouterEnabled);
            // Slot acquisition gets the same hiding backend and PnP control as recovery, plus the
            // slot journal, so an interrupted acquisition can be found on the next start.
            slotAcquisition = new XInputSlotAcquisitionCoordinator(deviceHidingBackend, pnpDeviceControl, ReleaseVirtualGamepad, ConnectXbox360Gamepad, GetOwnXboxUserIndex, PollConnectedGamepadIndices, slotAcquisitionJournal);
            // A replacement needs the router enabled in both the config and the service, and an
            // owned virtual Xbox slot (index ≥ 0).
            controlledReplacement = new ControlledReplacementCoordinator(deviceHidingBackend, IsGamepadRouterActive, GetOwnXboxUserIndex, ValidateControlledReplacementSourceHealth, ValidateControlledReplacementRuntimeSourceHealth, Application.ExecutablePath, replacementJournal);
            // The takeover pipeline receives slot acquisition, hiding preparation and replacement
            // start as delegates, so it runs these steps through this form's methods.
            controlledTakeoverPipeline = new ControlledTakeoverPipeline(AcquireXInputSlot, GetOwnXboxUserIndex, PrepareControlledTakeoverForHiding, BeginReplacementForPaths);
            // With no replacement coordinator, the health probe reports OK, so the monitor never
            // fails on a takeover that cannot exist. The probe runs every second, and two failures
            // in a row count as a failed takeover.
            controlledReplacementHealthMonitor = new ControlledReplacementHealthMonitor(IsControlledReplacementActive, ProbeControlledReplacementHealth, HandleControlledReplacementHealthFailure, 1000, 2);
            // TickGamepadInput runs on the scheduler with the value 10, and exceptions from a tick
            // go to LogInputPipelineTickFailure rather than escaping.
            inputPipelineScheduler = new InputPipelineScheduler(10, TickGamepadInput, LogInputPipelineTickFailure);
            inputPipelineScheduler.Start();
            idleGamepad = new IdleGamepadService(EnsureGamepadConnected, SetIdleOutput, GetOwnXboxUserIndex, IdleGamepadService.MonotonicMilliseconds, true, true);
            idleGamepad.Failed += OnIdleGamepadFailed;
            // The stored idle gamepad settings are applied once the failure handler is attached,
            // so a failure during configuration can still be reported.
            idleGamepad.Configure(config.IdleGamepad, false);
            FormClosing += MainForm_FormClosing;
            // Shown fires only on the first display, so everything below runs once per form.
            Shown += delegate
            {
                ApplyCrosshair();
                ApplyScreenTools();
                if (rawKeyboardFallback != null)
                {
                    // AttachWindow needs the real window handle. A failed registration is only
                    // logged, and keyboard hooks remain the main input path.
                    rawKeyboardFallback.AttachWindow(Handle);
                    if (!rawKeyboardFallback.Registered) AppLog.Write("Raw keyboard fallback registration failed.");
                }
                if (idleGamepad != null) idleGamepad.AttachWindow(Handle);
                QueueDeviceIdentityRefresh();
                // Each recovery warning is shown once and then cleared, so re-running this code
                // cannot repeat it.
                if (!string.IsNullOrWhiteSpace(slotAcquisitionRecoveryWarning))
                {
                    LocalizedMessageBox.Show(this,
                        (Localizer.IsEnglish
                            ? "InputStitch found an interrupted XInput slot-reordering recovery record. No new controller takeover was started. Details: "
                            : "InputStitch 检测到上次异常退出留下的 XInput 槽位重排恢复记录。程序没有开始新的手柄接管。详细信息：")
                        + slotAcquisitionRecoveryWarning,
                        "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    slotAcquisitionRecoveryWarning = "";
                }
                if (!string.IsNullOrWhiteSpace(replacementRecoveryWarning))
                {
                    LocalizedMessageBox.Show(this,
                        (Localizer.IsEnglish
                            ? "InputStitch found controller-takeover recovery data from an earlier abnormal exit, but could not fully restore it. No new device hiding was started. Details: "
                            : "InputStitch 检测到上次异常退出留下的手柄接管恢复记录，但未能完整恢复。程序没有开始新的设备隐藏。详细信息：")
                        + replacementRecoveryWarning,
                        "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    replacementRecoveryWarning = "";
                }
                // BeginInvoke queues router start-up to run after this handler returns, so the
                // window finishes showing before device work begins.
                if (config.GamepadRouterEnabled) BeginInvoke((MethodInvoker)(() => EnsureGamepadRouterReady(true)));
                // On first run, the welcome dialog also records the current version as already
                // summarized. The release summary is therefore not shown on the next start as
                // well.
                if (!config.HasSeenWelcome)
                {
                    LocalizedMessageBox.Show(this, Localizer.T("欢迎使用 ") + "InputStitch " + AppInfo.Version + "." + "\r\n\r\n"
                        + Localizer.T("默认紧急停止键：") + InputNames.FormatTrigger(config.PanicTrigger) + ".\r\n"
                        + Localizer.T("宏录制只记录键盘、鼠标按钮和滚轮，不记录鼠标移动。"), "InputStitch",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    config.HasSeenWelcome = true;
                    config.LastShownReleaseSummaryVersion = AppInfo.Version;
                    SaveConfig();
                }
                else if (ShouldShowReleaseSummary(config))
                {
                    // The version is stored only after the dialog closes, so the summary appears
                    // once per new version.
                    LocalizedMessageBox.Show(this, BuildReleaseSummaryText(), Localizer.IsEnglish ? "What's new" : "版本更新",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    config.LastShownReleaseSummaryVersion = AppInfo.Version;
                    SaveConfig();
                }
                // startupWarning is shown once and then cleared.
                if (!string.IsNullOrWhiteSpace(startupWarning))
                {
                    LocalizedMessageBox.Show(this, startupWarning, "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    startupWarning = "";
                }
                // Automatic checks need both release permission and an UpdateMode of "Automatic",
                // compared case-insensitively. The check is queued rather than run inside Shown.
                if (ReleaseInfo.AutomaticChecksAllowed && String.Equals(config.UpdateMode, "Automatic", StringComparison.OrdinalIgnoreCase))
                    BeginInvoke((MethodInvoker)(() => CheckForUpdatesAsync(this, true)));
                // Gamepad readiness is requested at start only when some macro contains gamepad
                // steps.
                if (HasAnyGamepadSteps()) BeginInvoke((MethodInvoker)(() => EnsureGamepadReady(null, true)));
            };
        }

        /// <summary>
        /// True only after the welcome has been seen and the stored version differs from the
        /// running one. A null stored version counts as "", which never equals the version.
        /// Example: stored "1.2.0" with running "1.3.0" gives true.
        /// </summary>
        private static bool ShouldShowReleaseSummary(MacroConfig value)
        {
            return value != null && value.HasSeenWelcome
                && !String.Equals(value.LastShownReleaseSummaryVersion ?? "", AppInfo.Version, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both language variants share one layout: an update line with the version, a fixed body,
        /// then a pointer to GitHub Releases.
        /// </summary>
        private static string BuildReleaseSummaryText()
        {
            string body = Localizer.IsEnglish
                ? "Improve macro execution and stop response.\r\n\r\n"
                    + "• Reduce repeated work in device sampling, macro execution and controller routing.\r\n"
                    + "• Cancel stale triggers and improve stop and input release handling.\r\n"
                    + "• Fix zero-delay wheel loops and shutdown cleanup while keeping existing settings."
                : "改进宏运行与停止响应。\r\n\r\n"
                    + "• 减少设备采样、宏执行和手柄路由的重复工作。\r\n"
                    + "• 取消失效的触发请求，改善停止和输入释放。\r\n"
                    + "• 修复无等待滚轮循环和退出清理问题，保留已有宏与设置。";
            return (Localizer.IsEnglish ? "InputStitch has been updated to " : "InputStitch 已更新到 ") + AppInfo.Version + "." + "\r\n\r\n"
                + body + "\r\n\r\n"
                + (Localizer.IsEnglish ? "See GitHub Releases for the full notes." : "完整更新说明请查看 GitHub Releases。");
        }

        /// <summary>
        /// Every message goes to the raw keyboard fallback and to the idle gamepad service before
        /// base handling. The idle service also receives the latest flag saying whether keyboard
        /// and mouse activity is in scope.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (rawKeyboardFallback != null) rawKeyboardFallback.ProcessWindowMessage(m.Msg, m.LParam);
            if (idleGamepad != null) idleGamepad.ProcessWindowMessage(m.Msg, m.WParam, m.LParam, idleKeyboardMouseActivityInScope);
            base.WndProc(ref m);
        }

        /// <summary>
        /// A conflict means at least one enabled macro has a trigger equal to the panic trigger.
        /// That is shown as a warning in dark orange. The menu text is left alone while the panic
        /// trigger is being captured, so the capture prompt is not overwritten.
        /// </summary>
        private void RefreshPanicUi()
        {
            string label = InputNames.FormatTrigger(config == null ? null : config.PanicTrigger);
            bool conflict = false;
            if (config != null && config.PanicTrigger != null && config.Macros != null)
                foreach (MacroDefinition m in config.Macros)
                    if (m != null && m.Enabled && m.Trigger != null && TriggersEqual(m.Trigger, config.PanicTrigger)) { conflict = true; break; }
            if (panicHintLabel != null)
            {
                panicHintLabel.Text = Localizer.IsEnglish
                    ? "Emergency Stop: " + label + (conflict ? "  ⚠ Conflicts with a macro trigger" : "") + "  |  Double-click the tray icon to restore"
                    : "紧急停止：" + label + (conflict ? "\u3000⚠ 与宏触发键冲突" : "") + "\u3000|\u3000双击托盘图标可恢复窗口";
                panicHintLabel.ForeColor = conflict ? Color.DarkOrange : SystemColors.GrayText;
            }
            if (panicMenuItem != null && captureMode != CaptureMode.PanicTrigger)
                panicMenuItem.Text = (Localizer.IsEnglish ? "Set Emergency Stop hotkey... (current: " + label + ")" : "设置紧急停止键...（当前：" + label + "）");
        }

        /// <summary>
        /// Any reason other than "ui-stop-all" also pauses global triggers through
        /// manualTriggerSuspend. This method only ever sets that flag, so resuming is left to the
        /// gear menu.
        /// </summary>
        private void EmergencyStop(string reason)
        {
            if (!String.Equals(reason, "ui-stop-all", StringComparison.Ordinal))
            {
                manualTriggerSuspend = true;
            }
            if (suspendTriggersMenuItem != null) suspendTriggersMenuItem.Checked = manualTriggerSuspend;
            UpdateTrayMenuChecks();
            QueueNetworkOperation(true);
            try
            {
                bool controlledReplacementUnsafe = false;
                // The idle gamepad is stopped immediately and also disabled in the saved config,
                // so it does not come back on the next start.
                if (idleGamepad != null) idleGamepad.PanicStop();
                if (config.IdleGamepad != null && config.IdleGamepad.Enabled)
                {
                    config.IdleGamepad.Enabled = false;
                    SaveConfig();
                }
                // The controlled replacement is restored before the router stops. If the restore
                // reports Failed, the later status messages switch to the restart advice.
                if (IsControlledReplacementActive())
                {
                    ControlledReplacementResult restoreResult = StopControlledReplacement();
                    controlledReplacementUnsafe = restoreResult.State == ControlledReplacementState.Failed;
                    if (controlledReplacementUnsafe)
                        AppLog.Write("Emergency stop could not fully restore controller visibility: " + restoreResult.Message);
                }
                // The router is stopped whatever the config says. The enabled flag is then cleared
                // and saved only if it was set.
                if (gamepadRouter != null) gamepadRouter.Stop("emergency-stop");
                if (config.GamepadRouterEnabled)
                {
                    config.GamepadRouterEnabled = false;
                    if (gamepadRouter != null) gamepadRouter.Configure(false);
                    SaveConfig();
                }
                if (recordingActive) StopMacroRecording(false, true);
                CancelCapture();
                activatorEngine.Clear();
                // Active runs are counted before stopping them, so the status and log can tell
                // whether anything was actually running.
                int activeRuns = ActiveMacroRunCount();
                StopAllMacroRuns("emergency-stop");
                int heldMappingCount;
                // The held-mapping count is taken and the list cleared under runLock, so no run
                // can add a mapping between the two steps.
                lock (runLock)
                {
                    heldMappingCount = activeParallelHeldMappings.Count;
                    activeParallelHeldMappings.Clear();
                }
                // Held inputs, output ownership and gamepad state are released in turn. A
                // neutralize failure is only logged, so hook reconciliation still runs.
                ForceReleaseActiveHeldInputs();
                outputOwnership.ClearAll("emergency-stop:" + (reason ?? "unknown"));
                try { GamepadOutput.NeutralizeAll(); }
                catch (Exception gamepadEx) { AppLog.Write("Emergency stop gamepad neutralize failed; continuing fail-safe cleanup", gamepadEx); }
                ReconcileHookState("emergency-stop");
                if (controlledReplacementUnsafe)
                {
                    SetStatusSafe(Localizer.IsEnglish
                        ? "Emergency Stop released managed output, but controller visibility could not be fully restored. Restart InputStitch to retry recovery."
                        : "紧急停止已释放受管输入，但原手柄可见性未能完整恢复；重启 InputStitch 会再次尝试恢复。");
                }
                else if (activeRuns != 0 || heldMappingCount != 0)
                {
                    SetStatusSafe("紧急停止：已向全部运行实例发送停止信号并释放受管输入。");
                }
                else SetStatusSafe("紧急停止：当前没有正在执行的宏。");
                // When triggers are paused and the restore did not fail, this message replaces the
                // run-count status set just above.
                if (manualTriggerSuspend && !controlledReplacementUnsafe)
                    SetStatusSafe(Localizer.IsEnglish
                        ? "Emergency Stop: macros stopped and triggers paused. Uncheck Pause global macro triggers in the gear menu to resume."
                        : "紧急停止：已停止宏并暂停触发。在齿轮菜单取消“暂停全局宏触发”后恢复。");
                UpdateRunButton();
                AppLog.Write("Emergency stop: " + (reason ?? "unknown") + "; runs=" + activeRuns + "; held=" + heldMappingCount);
            }
            catch (Exception ex) { AppLog.Write("Emergency stop failed", ex); }
        }

        private void ForceReleaseActiveHeldInputs()
        {
            runCoordinator.ClearHeldInputs();
        }

        /// <summary>
        /// Branches are checked in order and the first match decides the colour. For example,
        /// "紧急停止" plus "失败" gives Firebrick from the first branch, and "已暂停" gives DarkOrange. Any
        /// text that matches nothing falls back to ControlText.
        /// </summary>
        private void ApplyStatusVisuals()
        {
            if (statusLabel == null) return;
            string s = statusLabel.Text ?? "";
            if (Localizer.ContainsMeaning(s, "紧急停止"))
            {
                statusLabel.ForeColor = Color.Firebrick;
            }
            else if (Localizer.ContainsMeaning(s, "重复的已启用触发键"))
            {
                statusLabel.ForeColor = Color.DarkOrange;
            }
            else if (Localizer.ContainsMeaning(s, "已暂停") || Localizer.ContainsMeaning(s, "等待"))
            {
                statusLabel.ForeColor = Color.DarkOrange;
            }
            else if (Localizer.ContainsMeaning(s, "正在执行") || s.StartsWith("活动运行：", StringComparison.Ordinal) || s.StartsWith("Active runtime:", StringComparison.OrdinalIgnoreCase) || s.StartsWith("按住映射活动：", StringComparison.Ordinal) || s.StartsWith("Held mappings active:", StringComparison.OrdinalIgnoreCase))
            {
                statusLabel.ForeColor = Color.Firebrick;
            }
            else if (Localizer.ContainsMeaning(s, "正在停止"))
            {
                statusLabel.ForeColor = Color.OrangeRed;
            }
            else if (Localizer.ContainsMeaning(s, "空闲") || Localizer.ContainsMeaning(s, "已导入") || Localizer.ContainsMeaning(s, "已导出") || Localizer.ContainsMeaning(s, "已保存") || Localizer.ContainsMeaning(s, "已载入") || Localizer.ContainsMeaning(s, "已打开配置文件夹"))
            {
                statusLabel.ForeColor = Color.ForestGreen;
            }
            else if (Localizer.ContainsMeaning(s, "出错") || Localizer.ContainsMeaning(s, "无法") || Localizer.ContainsMeaning(s, "失败"))
            {
                statusLabel.ForeColor = Color.Firebrick;
            }
            else if (Localizer.ContainsMeaning(s, "录制") || Localizer.ContainsMeaning(s, "提示") || Localizer.ContainsMeaning(s, "开始执行"))
            {
                statusLabel.ForeColor = Color.RoyalBlue;
            }
            else
            {
                statusLabel.ForeColor = SystemColors.ControlText;
            }
        }

        /// <summary>
        /// The height is fixed at 32. A width of zero or less falls back to 88, so MakeButton("OK",
        /// 0, 0, 0) gives an 88×32 button.
        /// </summary>
        private Button MakeButton(string text, int x, int y, int w)
        {
            Button b = new EditorButton();
            b.Text = text;
            b.Size = w > 0 ? new Size(w, 32) : new Size(88, 32);
            b.FlatStyle = FlatStyle.System;
            return b;
        }

        /// <summary>
        /// The group is docked to the top and grows and shrinks with its content, so stacked groups
        /// form a vertical column with an 8-pixel gap below each.
        /// </summary>
        private GroupBox MakeMainGroup(string text)
        {
            GroupBox group = new EditorSection();
            group.Text = text;
            group.Dock = DockStyle.Top;
            group.AutoSize = true;
            group.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            group.Padding = new Padding(12, 18, 12, 8);
            group.Margin = new Padding(0, 0, 0, 8);
            group.BackColor = Color.White;
            return group;
        }

        /// <summary>
        /// The three columns are an auto-sized first column, a middle column taking all remaining
        /// width, and an auto-sized last column.
        /// </summary>
        private TableLayoutPanel MakeFormGrid()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.AutoSize),
                    new ColumnStyle(SizeType.Percent, 100),
                    new ColumnStyle(SizeType.AutoSize)
                }
            };
        }
    }
}
