/*
 * Part of the main window: it translates the visible UI between Simplified Chinese and English,
 * builds the tools menu, and opens the settings, device manager, diagnostics and about dialogs.
 * CaptureLocalizableControlTexts records each control's source text once, and
 * ApplyLanguageToMainUi later feeds those stored texts to Localizer.T, so the capture has to run
 * while controls still show their source text. Modal dialogs raise uiSafetyModalDepth around
 * ShowDialog and lower it in a finally block, followed by UpdateUiSafetyPauseState, so the pause
 * state follows whether a dialog is open. ShowSettingsDialog copies the accepted dialog values
 * into config, reconfigures the virtual gamepad output, router and idle gamepad, and saves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace InputStitch
{
    public partial class MainForm
    {
        /// <summary>
        /// Sizes the five step-grid columns for the current DPI and header text. It does nothing
        /// unless the grid exists with exactly five columns.
        /// </summary>
        private void RefreshStepColumnWidths() {
            if (grid == null || grid.Columns.Count != 5) {
                return;
            }
            // Base widths are in 96-DPI pixels. The ratio Font.GetHeight() / Font.GetHeight(96)
            // scales them to the screen DPI. For example, at 144 DPI the ratio is 1.5, so 160
            // becomes 240.
            int[] itemWidths = new int[] { 38, 90, 160, 92, 108 };
            for (int columnIndex = 0; columnIndex < itemWidths.Length; columnIndex++) {
                // The minimum width is the larger of the scaled base width and the measured header
                // width plus 16 px. A long translated header can therefore widen a column past its
                // base width.
                int minimumWidth = Math.Max(
                    (int)(itemWidths[columnIndex] * Font.GetHeight() / Font.GetHeight(96.0f)),
                    TextRenderer.MeasureText(grid.Columns[columnIndex].HeaderText, grid.Font).Width + 16);
                grid.Columns[columnIndex].MinimumWidth = minimumWidth;
                // Column 2 only gets its minimum raised. Its current width is left alone, so any
                // widening from its own sizing is kept.
                if (columnIndex != 2) {
                    grid.Columns[columnIndex].Width = minimumWidth;
                }
            }
        }

        /// <summary>
        /// Walks the control tree depth-first and stores the current Text of every Label, Button,
        /// CheckBox, RadioButton and GroupBox as its translation key. A null root ends the walk.
        /// </summary>
        private void CaptureLocalizableControlTexts(Control root) {
            if (root == null) {
                return;
            }
            foreach (Control child in root.Controls) {
                bool localizableType = child is Label || child is Button || child is CheckBox ||
                    child is RadioButton || child is GroupBox;
                // These controls are excluded because their text is rebuilt elsewhere from state,
                // such as counts, run and record state, or trigger names. Storing that text as a
                // fixed key would overwrite the live text on the next language switch.
                bool dynamicControl = child == workflowGuide || child == macroCountLabel ||
                    child == stepsHintLabel || child == statusLabel || child == panicHintLabel ||
                    child == runButton || child == recordButton || child == infiniteBox ||
                    child == triggerButton || child == activatorConditionButton;
                // ContainsKey keeps the first captured text. Running the walk again after
                // translation cannot replace a source key with already translated text. A null
                // Text is stored as an empty string.
                if (localizableType && !dynamicControl && !localizableControlTexts.ContainsKey(child)) {
                    localizableControlTexts[child] = child.Text ?? "";
                }
                // Recursion also covers controls nested inside group boxes and panels, and the
                // containers themselves are captured too.
                CaptureLocalizableControlTexts(child);
            }
        }

        /// <summary>
        /// Re-translates everything on the main window from stored source texts, then refreshes
        /// each state-driven area so it rebuilds its own text in the new language. When
        /// userInitiated is true, the chosen language is written to config and saved.
        /// ShowSettingsDialog passes false and saves on its own.
        /// </summary>
        private void ApplyLanguageToMainUi(bool userInitiated) {
            Text = "InputStitch " + AppInfo.Version + " - " + Localizer.T("键鼠与手柄宏工具");
            if (toolsButton != null) {
                toolsButton.AccessibleName = Localizer.T("设置");
            }
            // A failure on one control is swallowed so the rest of the window still gets
            // translated. Disposed controls stay in the dictionary but are skipped.
            foreach (KeyValuePair<Control, string> pair in localizableControlTexts) {
                try {
                    if (pair.Key != null && !pair.Key.IsDisposed) {
                        pair.Key.Text = Localizer.T(pair.Value);
                    }
                } catch {
                }
            }
            // The trigger-mode list is rebuilt from TriggerEditor.Names and the old selection is
            // restored by position. loadingUi is held true meanwhile so handlers that check it
            // ignore the clear and reselect. If the old index was -1 or is out of range, nothing
            // gets selected.
            int selectedTriggerMode = triggerModeBox == null ? -1 : triggerModeBox.SelectedIndex;
            if (triggerModeBox != null) {
                loadingUi = true;
                triggerModeBox.Items.Clear();
                triggerModeBox.Items.AddRange(TriggerEditor.Names);
                if (selectedTriggerMode >= 0 && selectedTriggerMode < triggerModeBox.Items.Count) {
                    triggerModeBox.SelectedIndex = selectedTriggerMode;
                }
                loadingUi = false;
            }
            if (grid != null && grid.Columns.Count >= 5) {
                grid.Columns[0].HeaderText = "#";
                grid.Columns[1].HeaderText = Localizer.T("操作");
                grid.Columns[2].HeaderText = Localizer.T("按键 / 鼠标 / 手柄");
                // The hold and wait headers and tooltips are chosen inline by IsEnglish instead of
                // going through Localizer.T.
                grid.Columns[3].HeaderText = Localizer.IsEnglish ? "Hold (ms)" : "按住 (ms)";
                grid.Columns[4].HeaderText = Localizer.IsEnglish ? "Wait (ms)" : "等待 (ms)";
                grid.Columns[3].ToolTipText = Localizer.IsEnglish
                    ? "How long to hold the input before releasing it. 1000 ms = 1 second."
                    : "按住按键后，经过多久松开。1000 毫秒 = 1 秒。";
                grid.Columns[4].ToolTipText = Localizer.IsEnglish
                    ? "How long to wait after this action before the next step."
                    : "这个操作完成后，等待多久再执行下一步。";
            }
            RefreshMenuLanguage();
            RefreshToolTipsLanguage();
            RefreshTargetWindowUi();
            UpdateTriggerModeUiText();
            RefreshActivatorConditionUi();
            RefreshTriggerSelector();
            RefreshSteps();
            RefreshPanicUi();
            UpdateRunButton();
            UpdateRecordButton();
            // The macro list is rebuilt with its previous selected index, and only when config and
            // its macro list exist.
            int selectedMacroIndex = macroList == null ? -1 : macroList.SelectedIndex;
            if (macroList != null && config != null && config.Macros != null) {
                RefreshMacroList(selectedMacroIndex);
            }
            // Status text is refreshed last, after the counters and buttons above have been
            // updated.
            RefreshStatusForLanguage();
            if (userInitiated) {
                config.Language = Localizer.Language;
                SaveConfig();
            }
        }

        /// <summary>
        /// Rebuilds the status line in the current language from live state, in strict priority:
        /// recording instructions first, then active macro runs and held mappings, then the
        /// suspended-triggers notice, and otherwise idle.
        /// </summary>
        private void RefreshStatusForLanguage() {
            if (statusLabel == null) {
                return;
            }
            if (recordingActive) {
                statusLabel.Text = RecordingInstructions;
                return;
            }
            int activeRuns = ActiveMacroRunCount();
            int heldRuns = ActiveParallelHeldMappingCount();
            // The combined message is used only when both counts are nonzero. For example, 2 runs
            // and 0 held mappings gives the plural running-macros text with the number 2, while
            // exactly 1 run uses the fixed single-macro message.
            if (activeRuns > 0 || heldRuns > 0) {
                if (activeRuns > 0 && heldRuns > 0) {
                    statusLabel.Text = Localizer.IsEnglish
                        ? "Active runtime: " + activeRuns + " macro run(s), " + heldRuns + " Held Mapping(s)"
                        : "活动运行：" + activeRuns + " 个宏运行实例，" + heldRuns + " 个按住映射";
                } else if (activeRuns > 0) {
                    statusLabel.Text = activeRuns == 1
                        ? Localizer.Dynamic("正在执行：1 个宏")
                        : (Localizer.IsEnglish ? "Running macros: " + activeRuns : "正在执行的宏：" + activeRuns + " 个");
                } else {
                    statusLabel.Text = Localizer.IsEnglish
                        ? "Held mappings active: " + heldRuns
                        : "按住映射活动：" + heldRuns;
                }
                return;
            }
            if (manualTriggerSuspend) {
                statusLabel.Text = Localizer.Dynamic("状态：全局宏触发已暂停；紧急停止键仍有效。");
                return;
            }
            statusLabel.Text = Localizer.Dynamic("状态：空闲");
        }

        /// <summary>
        /// Any value other than Localizer.English (case ignored), including null, is normalized to
        /// Chinese. If the result matches the current language, nothing is redone or saved.
        /// </summary>
        private void ChangeLanguage(string language) {
            string normalized = string.Equals(language, Localizer.English, StringComparison.OrdinalIgnoreCase) ? Localizer.English : Localizer.Chinese;
            if (string.Equals(Localizer.Language, normalized, StringComparison.OrdinalIgnoreCase)) {
                return;
            }
            Localizer.SetLanguage(normalized);
            if (config != null) {
                config.Language = normalized;
            }
            ApplyLanguageToMainUi(true);
        }

        /// <summary>
        /// Sets every tools-menu and tray-menu caption for the current language. Each item is
        /// null-checked, so this is safe to call before the tray menu exists. It also runs on every
        /// opening of the tools menu.
        /// </summary>
        private void RefreshMenuLanguage() {
            if (settingsMenuItem != null) {
                settingsMenuItem.Text = Localizer.T("设置...");
            }
            if (crosshairButton != null) {
                crosshairButton.Text = EditorDialogs.T("准星…", "Crosshair…");
            }
            if (timerButton != null) {
                timerButton.Text = EditorDialogs.T("计时器…", "Timer…");
            }
            if (networkMenuItem != null) {
                networkMenuItem.Text = EditorDialogs.T("断网与恢复…", "Network control…");
            }
            if (restoreNetworkMenuItem != null) {
                restoreNetworkMenuItem.Text = EditorDialogs.T("恢复网络", "Restore network");
            }
            // The network state refresh runs in the middle of this method, after the network
            // captions are set and before the remaining items.
            RefreshNetworkStateUi();
            if (suspendTriggersMenuItem != null) {
                suspendTriggersMenuItem.Text = Localizer.T("暂停全局宏触发");
            }
            if (trayMenuItem != null) {
                trayMenuItem.Text = Localizer.T("最小化到系统托盘");
            }
            if (languageMenuItem != null) {
                languageMenuItem.Text = Localizer.T("语言 / Language");
            }
            if (chineseLanguageMenuItem != null) {
                // The language items show their names in the UI language, and the check mark
                // follows IsEnglish. Exactly one of the two is ever checked.
                chineseLanguageMenuItem.Text = Localizer.IsEnglish ? "Simplified Chinese" : "简体中文";
                chineseLanguageMenuItem.Checked = !Localizer.IsEnglish;
            }
            if (englishLanguageMenuItem != null) {
                englishLanguageMenuItem.Text = "English";
                englishLanguageMenuItem.Checked = Localizer.IsEnglish;
            }
            if (runtimeMenuItem != null) {
                runtimeMenuItem.Text = Localizer.IsEnglish ? "Runtime observation..." : "运行观察...";
            }
            if (deviceManagerMenuItem != null) {
                deviceManagerMenuItem.Text = Localizer.IsEnglish ? "Device Manager..." : "设备管理器...";
            }
            if (takeoverMenuItem != null) {
                takeoverMenuItem.Text = Localizer.IsEnglish ? "Controller takeover (Experimental)..." : "手柄接管（实验）...";
            }
            if (layerManageButton != null) {
                layerManageButton.Text = Localizer.IsEnglish ? "Manage layers..." : "管理映射层…";
            }
            if (diagnosticsMenuItem != null) {
                diagnosticsMenuItem.Text = Localizer.T("诊断信息...");
            }
            if (openConfigFolderMenuItem != null) {
                openConfigFolderMenuItem.Text = Localizer.T("打开配置文件夹");
            }
            if (openLogMenuItem != null) {
                openLogMenuItem.Text = Localizer.T("打开日志文件夹");
            }
            if (githubMenuItem != null) {
                githubMenuItem.Text = Localizer.T("打开项目 GitHub");
            }
            if (aboutMenuItem != null) {
                aboutMenuItem.Text = Localizer.Dynamic("关于 InputStitch...");
            }
            if (trayShowMenuItem != null) {
                trayShowMenuItem.Text = Localizer.Dynamic("显示 InputStitch");
            }
            if (trayPanicMenuItem != null) {
                trayPanicMenuItem.Text = Localizer.T("紧急停止");
            }
            if (traySuspendMenuItem != null) {
                traySuspendMenuItem.Text = Localizer.T("暂停全局宏触发");
            }
            if (trayExitMenuItem != null) {
                trayExitMenuItem.Text = Localizer.T("退出");
            }
            // While the emergency-stop hotkey is being captured, this caption is left alone so the
            // capture flow's text is not overwritten. Otherwise it shows the formatted current
            // trigger. A null config is passed as a null trigger to FormatTrigger.
            if (panicMenuItem != null && captureMode != CaptureMode.PanicTrigger) {
                string panicName = InputNames.FormatTrigger(config == null ? null : config.PanicTrigger);
                panicMenuItem.Text = Localizer.IsEnglish
                    ? "Set Emergency Stop hotkey... (current: " + panicName + ")"
                    : "设置紧急停止键...（当前：" + panicName + "）";
            }
        }

        /// <summary>
        /// Re-applies tooltips from their stored source texts. Each one is wrapped at 440 for
        /// English or 360 for Chinese.
        /// </summary>
        private void RefreshToolTipsLanguage() {
            if (uiToolTip == null) {
                return;
            }
            foreach (KeyValuePair<Control, string> pair in toolTipSourceTexts) {
                try {
                    if (pair.Key != null && !pair.Key.IsDisposed) {
                        uiToolTip.SetToolTip(pair.Key, WrapToolTip(Localizer.T(pair.Value), Localizer.IsEnglish ? 440 : 360));
                    }
                } catch {
                }
            }
        }

        /// <summary>
        /// Translates any status text into English after it is set, so code elsewhere can assign
        /// Chinese status strings directly. The translatingStatusText flag stops the nested
        /// TextChanged, raised by the assignment below, from translating a second time.
        /// ApplyStatusVisuals still runs in both the nested and the outer call.
        /// </summary>
        private void StatusLabel_TextChanged(object sender, EventArgs e) {
            if (statusLabel == null) {
                return;
            }
            if (!translatingStatusText && Localizer.IsEnglish) {
                string translated = Localizer.Dynamic(statusLabel.Text ?? "");
                // Text is reassigned only when translation changed it. Without this check, every
                // status update would fire an extra TextChanged.
                if (!string.Equals(translated, statusLabel.Text, StringComparison.Ordinal)) {
                    translatingStatusText = true;
                    statusLabel.Text = translated;
                    translatingStatusText = false;
                }
            }
            ApplyStatusVisuals();
        }

        /// <summary>
        /// Creates the tools context menu and all its items, wiring each handler before the items
        /// get any text. Captions come from RefreshMenuLanguage at the end and again on every
        /// Opening. config must already be loaded, because the tray item reads
        /// config.MinimizeToTray.
        /// </summary>
        private void BuildToolsMenu() {
            toolsMenu = new ContextMenuStrip();
            settingsMenuItem = new ToolStripMenuItem();
            settingsMenuItem.Click += delegate { ShowSettingsDialog(); };
            toolsMenu.Items.Add(settingsMenuItem);
            networkMenuItem = new ToolStripMenuItem();
            networkMenuItem.Click += ShowNetworkDialog;
            toolsMenu.Items.Add(networkMenuItem);
            restoreNetworkMenuItem = new ToolStripMenuItem();
            // Passing true queues the restore form of the network operation. The other network
            // actions go through the network dialog.
            restoreNetworkMenuItem.Click += delegate { QueueNetworkOperation(true); };
            toolsMenu.Items.Add(restoreNetworkMenuItem);
            toolsMenu.Items.Add(new ToolStripSeparator());
            panicMenuItem = new ToolStripMenuItem();
            panicMenuItem.Click += delegate { BeginPanicTriggerCapture(); };
            toolsMenu.Items.Add(panicMenuItem);
            suspendTriggersMenuItem = new ToolStripMenuItem();
            suspendTriggersMenuItem.CheckOnClick = true;
            // Suspend is a checked toggle that holds manualTriggerSuspend. The Chinese status
            // string assigned here gets translated by StatusLabel_TextChanged when the UI is in
            // English.
            suspendTriggersMenuItem.CheckedChanged += delegate {
                manualTriggerSuspend = suspendTriggersMenuItem.Checked;
                UpdateTrayMenuChecks();
                statusLabel.Text = manualTriggerSuspend
                    ? "状态：全局宏触发已暂停；紧急停止键仍有效。"
                    : "状态：全局宏触发已恢复。";
            };
            toolsMenu.Items.Add(suspendTriggersMenuItem);
            trayMenuItem = new ToolStripMenuItem();
            trayMenuItem.CheckOnClick = true;
            // Checked is set before the CheckedChanged handler is attached, so this initial value
            // does not trigger a save. Later programmatic changes must wrap the assignment in
            // loadingUi, as ShowSettingsDialog does.
            trayMenuItem.Checked = config.MinimizeToTray;
            trayMenuItem.CheckedChanged += delegate {
                if (loadingUi) return;
                config.MinimizeToTray = trayMenuItem.Checked;
                SaveConfig();
            };
            toolsMenu.Items.Add(trayMenuItem);
            languageMenuItem = new ToolStripMenuItem();
            chineseLanguageMenuItem = new ToolStripMenuItem("简体中文");
            englishLanguageMenuItem = new ToolStripMenuItem("English");
            chineseLanguageMenuItem.Click += delegate { ChangeLanguage(Localizer.Chinese); };
            englishLanguageMenuItem.Click += delegate { ChangeLanguage(Localizer.English); };
            languageMenuItem.DropDownItems.Add(chineseLanguageMenuItem);
            languageMenuItem.DropDownItems.Add(englishLanguageMenuItem);
            toolsMenu.Items.Add(languageMenuItem);
            toolsMenu.Items.Add(new ToolStripSeparator());
            runtimeMenuItem = new ToolStripMenuItem();
            // Keeps at most one modeless runtime observation window. A live one is brought to the
            // front. FormClosed clears the field so the next click creates a new window instead of
            // touching a disposed one.
            runtimeMenuItem.Click += delegate {
                if (runtimeObservationForm != null && !runtimeObservationForm.IsDisposed) {
                    runtimeObservationForm.BringToFront();
                    runtimeObservationForm.Activate();
                    return;
                }
                runtimeObservationForm = new DiagnosticsForm(BuildRuntimeObservationText);
                runtimeObservationForm.Text = Localizer.IsEnglish ? "InputStitch - Runtime observation" : "InputStitch - 运行观察";
                runtimeObservationForm.FormClosed += delegate { runtimeObservationForm = null; };
                runtimeObservationForm.Show(this);
            };
            toolsMenu.Items.Add(runtimeMenuItem);
            deviceManagerMenuItem = new ToolStripMenuItem();
            deviceManagerMenuItem.Click += delegate { ShowDeviceManagerDialog(); };
            toolsMenu.Items.Add(deviceManagerMenuItem);
            takeoverMenuItem = new ToolStripMenuItem();
            takeoverMenuItem.Click += delegate { ShowControllerTakeoverDialog(); };
            toolsMenu.Items.Add(takeoverMenuItem);
            diagnosticsMenuItem = new ToolStripMenuItem();
            // Diagnostics opens modally inside the same modal-depth bracket as the other dialogs.
            // The decrement is clamped at 0 so the depth cannot go negative.
            diagnosticsMenuItem.Click += delegate {
                uiSafetyModalDepth++;
                UpdateUiSafetyPauseState(false);
                try { using (DiagnosticsForm dialog = new DiagnosticsForm(BuildDiagnosticsText)) { dialog.ShowDialog(this); } }
                finally { uiSafetyModalDepth = Math.Max(0, uiSafetyModalDepth - 1); UpdateUiSafetyPauseState(false); }
            };
            toolsMenu.Items.Add(diagnosticsMenuItem);
            openConfigFolderMenuItem = new ToolStripMenuItem();
            openConfigFolderMenuItem.Click += OpenConfigFolderMenuItem_Click;
            toolsMenu.Items.Add(openConfigFolderMenuItem);
            openLogMenuItem = new ToolStripMenuItem();
            openLogMenuItem.Click += delegate {
                try {
                    // The log folder is created first so the shell has a folder to open even
                    // before anything has been logged. Failures are logged and not shown.
                    Directory.CreateDirectory(AppPaths.Logs);
                    Process.Start("explorer.exe", AppPaths.Logs);
                } catch (Exception ex) { AppLog.Write("Open log folder failed", ex); }
            };
            toolsMenu.Items.Add(openLogMenuItem);
            githubMenuItem = new ToolStripMenuItem();
            // If launching the project page through the shell fails, the address is shown in a
            // message box so the user can still reach it.
            githubMenuItem.Click += delegate {
                try {
                    Process.Start(new ProcessStartInfo("https://github.com/LanlaTro/InputStitch") { UseShellExecute = true });
                } catch (Exception ex) {
                    AppLog.Write("Open project GitHub failed", ex);
                    LocalizedMessageBox.Show(this, "https://github.com/LanlaTro/InputStitch", "InputStitch",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            aboutMenuItem = new ToolStripMenuItem();
            aboutMenuItem.Click += delegate {
                uiSafetyModalDepth++;
                UpdateUiSafetyPauseState(false);
                try { using (AboutForm about = new AboutForm()) { about.ShowDialog(this); } }
                finally { uiSafetyModalDepth = Math.Max(0, uiSafetyModalDepth - 1); UpdateUiSafetyPauseState(false); }
            };
            toolsMenu.Items.Add(new ToolStripSeparator());
            toolsMenu.Items.Add(githubMenuItem);
            toolsMenu.Items.Add(aboutMenuItem);
            // Each time the menu opens, the panic UI and captions are refreshed, so the hotkey
            // name and network state are current when the menu is shown.
            toolsMenu.Opening += delegate { RefreshPanicUi(); RefreshMenuLanguage(); };
            RefreshMenuLanguage();
            EditorTheme.Menu(toolsMenu, this.Font);
        }

        /// <summary>
        /// Queues disposal of a context menu onto the dispatcher control's UI thread instead of
        /// disposing it right away on the calling thread. A null or already disposed menu is
        /// ignored.
        /// </summary>
        internal static void DeferContextMenuDispose(Control dispatcher, ContextMenuStrip menu) {
            if (menu == null || menu.IsDisposed) {
                return;
            }
            if (dispatcher == null || dispatcher.IsDisposed || dispatcher.Disposing || !dispatcher.IsHandleCreated) {
                // No owner can queue the handoff, so retaining a modeless menu is
                // safer than disposing it from an arbitrary callback thread.
                return;
            }
            try {
                // The disposal is queued, not waited for.
                dispatcher.BeginInvoke((MethodInvoker)(() => {
                    // The disposed check is repeated inside the queued call, because the menu may
                    // have been disposed between queuing and execution.
                    if (!menu.IsDisposed) {
                        menu.Dispose();
                    }
                }));
            } catch (InvalidOperationException) {
                // The owner torn down between the liveness check and BeginInvoke.
                // Its own destruction/detach handling owns the retained menu now.
            }
        }

        /// <summary>
        /// Opens the device manager modally, passing it a delegate that re-enumerates device
        /// identities. When there is no identity service, the user gets an information message and
        /// no dialog opens.
        /// </summary>
        private void ShowDeviceManagerDialog() {
            if (deviceIdentityService == null) {
                LocalizedMessageBox.Show(this,
                    Localizer.IsEnglish ? "Device Manager is unavailable in this host." : "当前环境不能使用设备管理器。",
                    "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            uiSafetyModalDepth++;
            UpdateUiSafetyPauseState(false);
            try {
                using (DeviceManagerDialog dialog = new DeviceManagerDialog(() => deviceIdentityService.Refresh())) {
                    dialog.ShowDialog(this);
                }
            } finally {
                uiSafetyModalDepth = Math.Max(0, uiSafetyModalDepth - 1);
                UpdateUiSafetyPauseState(false);
            }
        }

        /// <summary>
        /// Runs a device identity refresh on the thread pool, with at most one pending or running
        /// at a time. The CompareExchange moves the flag from 0 to 1. A call that finds it already
        /// 1 returns right away and is dropped, not queued for later.
        /// </summary>
        private void QueueDeviceIdentityRefresh() {
            if (deviceIdentityService == null) {
                return;
            }
            if (Interlocked.CompareExchange(ref deviceIdentityRefreshQueued, 1, 0) != 0) {
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate {
                try {
                    deviceIdentityService.Refresh();
                } catch (Exception ex) {
                    AppLog.Write("Device identity refresh failed", ex);
                } finally {
                    // The flag is reset in finally so a failed refresh, which is only logged,
                    // still allows later refreshes.
                    Interlocked.Exchange(ref deviceIdentityRefreshQueued, 0);
                }
            });
        }

        /// <summary>
        /// Shows the settings dialog and, on OK, applies its values in order: validation, stopping
        /// the runtime if needed, plain settings, router and takeover, gamepad type, idle gamepad,
        /// output reconfiguration, window state, language, save, and a status message. The early
        /// returns leave config unchanged except for any stop already done.
        /// </summary>
        private void ShowSettingsDialog() {
            uiSafetyModalDepth++;
            UpdateUiSafetyPauseState(false);
            try {
            using (SettingsDialog dialog = new SettingsDialog(config, GetRecentIdleTargetCandidate,
                delegate {
                    return deviceIdentityService == null ? null : deviceIdentityService.Refresh();
                })) {
                dialog.CheckForUpdatesRequested += delegate {
                    CheckForUpdatesAsync(dialog, false);
                };
                // On Cancel no settings are applied. Only the saved gamepad type is reasserted,
                // and it is reconnected if the connected type drifted while the dialog was open.
                if (dialog.ShowDialog(this) != DialogResult.OK) {
                    // The settings dialog may temporarily re-enumerate hardware
                    // for display.  Reassert only the previously connected
                    // output so a cancel never replaces/disconnects it.
                    GamepadOutput.Configure(config.GamepadDeviceType);
                    if (GamepadOutput.IsConnected &&
                        !string.Equals(GamepadOutput.ConnectedType, config.GamepadDeviceType,
                            StringComparison.OrdinalIgnoreCase)) {
                        try { GamepadOutput.EnsureConnected(config.GamepadDeviceType); } catch { }
                    }
                    return;
                }
                // These old values are captured before config is changed. Later steps compare
                // against them to decide which runtime parts to stop or restart.
                bool wasAutoSwitchProfiles = config.AutoSwitchProfiles;
                bool gamepadActive = GamepadOutput.IsConnected;
                bool oldRouter = config.GamepadRouterEnabled;
                bool oldVirtualOutputDisabled = VirtualGamepadTypes.IsDisabled(config.GamepadDeviceType);
                bool newRouter = dialog.SelectedGamepadRouterEnabled;
                RouterSourcePolicyConfig newRouterPolicy = dialog.SelectedGamepadRouterSourcePolicy;
                RouterSourcePolicyConfig.Normalize(newRouterPolicy);
                // While controller takeover is active, the router policy must stay AllVisible.
                // Picking anything else rejects the whole OK, so none of the dialog's other
                // changes are applied either.
                if (IsControlledReplacementActive() &&
                    !string.Equals(newRouterPolicy.Mode, "AllVisible",
                        StringComparison.OrdinalIgnoreCase)) {
                    LocalizedMessageBox.Show(this,
                        Localizer.IsEnglish
                            ? "Experimental Controller Takeover currently requires Router source policy 'all visible'. Stop takeover before selecting individual routed devices."
                            : "实验性的“手柄接管”目前要求汇总来源保持为“所有可见来源”。请先停止手柄接管，再选择单独的汇总设备。",
                        "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // With the router on, the output type is forced to Xbox360 whatever type the
                // dialog selected.
                string newGamepadType = newRouter ? VirtualGamepadTypes.Xbox360 : dialog.SelectedGamepadType;
                bool newVirtualOutputDisabled = VirtualGamepadTypes.IsDisabled(newGamepadType);
                // Turning virtual output off stops the running runtime first;
                // if that is declined, nothing is changed.
                if (!oldVirtualOutputDisabled && newVirtualOutputDisabled &&
                    !StopRuntimeForConfigChange()) {
                    return;
                }
                // The plain options are copied here, before the gamepad handling, so they are kept
                // even if stopping the takeover fails below.
                config.UseScanCodeInput = dialog.UseScanCodeInput;
                config.PauseMacroInRiskyUi = dialog.PauseMacroInRiskyUi;
                config.MinimizeToTray = dialog.MinimizeToTray;
                config.KeepWindowTopMost = dialog.KeepWindowTopMost;
                config.ActivateTargetWindowOnUiRun = dialog.ActivateTargetWindowOnUiRun;
                config.UiRunStartDelayMs = dialog.UiRunStartDelayMs;
                config.AutoSwitchProfiles = dialog.AutoSwitchProfiles;
                config.UpdateMode = dialog.SelectedUpdateMode;
                // Turning the router off while a takeover is active first stops the takeover. If
                // that stop fails, the router is forced back on so it stays enabled.
                if (!newRouter && IsControlledReplacementActive()) {
                    ControlledReplacementResult stopResult = StopControlledReplacement();
                    if (stopResult.State == ControlledReplacementState.Failed) {
                        newRouter = true;
                        LocalizedMessageBox.Show(this,
                            Localizer.IsEnglish
                                ? "Controller takeover could not be fully restored, so controller merging was kept enabled. " + stopResult.Message
                                : "手柄接管未能完整恢复原设备，因此暂时保持“手柄汇总”开启。" + stopResult.Message,
                            "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                config.GamepadRouterEnabled = newRouter;
                config.GamepadRouterSourcePolicy = newRouterPolicy;
                // The type is derived from config.GamepadRouterEnabled and not from the dialog's
                // choice, so a router forced back on above also forces Xbox360.
                config.GamepadDeviceType = config.GamepadRouterEnabled ? VirtualGamepadTypes.Xbox360 : dialog.SelectedGamepadType;
                bool oldSdl3 = config.Sdl3InputEnabled;
                config.Sdl3InputEnabled = dialog.Sdl3InputEnabled;
                IdleGamepadOptions selectedIdleOptions = dialog.SelectedIdleOptions;
                // The idle gamepad cannot stay enabled without a virtual output. It is switched
                // off here, and the flag picks the status message shown at the end.
                bool idleDisabledByVirtualOutput = VirtualGamepadTypes.IsDisabled(config.GamepadDeviceType) &&
                    selectedIdleOptions != null && selectedIdleOptions.Enabled;
                if (idleDisabledByVirtualOutput) {
                    selectedIdleOptions.Enabled = false;
                }
                config.IdleGamepad = selectedIdleOptions;
                // The idle target handle is cleared and resolved again from the new config. Idle
                // scope is then rechecked against the current foreground window.
                idleTargetWindowHandle = IntPtr.Zero;
                ResolveIdleTargetWindowFromConfig();
                idleKeyboardMouseActivityInScope = IsIdleKeyboardMouseActivityInScope(NativeWindowFocus.ForegroundWindow());
                InputSender.UseScanCodeInput = config.UseScanCodeInput;
                // The output type is configured before the router is reconfigured and before the
                // connect or disconnect decisions below.
                GamepadOutput.Configure(config.GamepadDeviceType);
                if (idleGamepad != null) {
                    idleGamepad.Configure(config.IdleGamepad, true);
                }
                if (routerSourcePolicyEvaluator != null) {
                    routerSourcePolicyEvaluator.Update(config.GamepadRouterSourcePolicy);
                }
                if (gamepadRouter != null) {
                    gamepadRouter.Configure(config.GamepadRouterEnabled);
                }
                // When the virtual output is disabled, the router is stopped and every output is
                // neutralized before disconnecting, so no pressed state is left behind.
                if (VirtualGamepadTypes.IsDisabled(config.GamepadDeviceType)) {
                    if (gamepadRouter != null) {
                        gamepadRouter.Stop("virtual-output-disabled");
                    }
                    GamepadOutput.NeutralizeAll();
                    GamepadOutput.Disconnect();
                } else {
                    if (config.GamepadRouterEnabled) {
                        EnsureGamepadRouterReady(false);
                    } else if (oldRouter && gamepadRouter != null) {
                        gamepadRouter.Stop("disabled-by-user");
                    }
                    // The output is reconnected only if it was connected before and its type no
                    // longer matches. A gamepad that was not active stays disconnected.
                    if (!config.GamepadRouterEnabled && gamepadActive &&
                        !string.Equals(GamepadOutput.ConnectedType, config.GamepadDeviceType, StringComparison.OrdinalIgnoreCase)) {
                        EnsureGamepadReady(null, false);
                    }
                }
                TopMost = config.KeepWindowTopMost;
                if (wasAutoSwitchProfiles && !config.AutoSwitchProfiles) {
                    // Clearing the last auto-switched process means that turning auto-switch back
                    // on later is not skipped because the same process was seen before.
                    lastAutoProfileProcess = "";
                }
                UpdateTargetSectionVisibility();
                if (trayMenuItem != null) {
                    // loadingUi stops the tray item's CheckedChanged handler from saving config in
                    // the middle of this method. The single save happens below.
                    loadingUi = true;
                    trayMenuItem.Checked = config.MinimizeToTray;
                    loadingUi = false;
                }
                if (!string.Equals(config.Language, dialog.SelectedLanguage, StringComparison.OrdinalIgnoreCase)) {
                    config.Language = dialog.SelectedLanguage;
                    Localizer.SetLanguage(config.Language);
                    // false is passed because SaveConfig is called further down. The theme and
                    // primary button styling are reapplied after the texts are retranslated.
                    ApplyLanguageToMainUi(false);
                    EditorTheme.Apply(this);
                    EditorTheme.Primary(newMacroButton, false);
                    RefreshEditorGuidance();
                    UpdateRunButton();
                }
                UpdateUiSafetyPauseState(false);
                SaveConfig();
                // Only one status message is shown. A changed SDL3 setting takes priority over the
                // disabled-output notices.
                if (oldSdl3 != config.Sdl3InputEnabled) {
                    SetStatusSafe(Localizer.IsEnglish ? "SDL3 input lane setting saved; it takes effect after the next start." : "SDL3 输入通道设置已保存；将在下次启动后生效。");
                } else if (VirtualGamepadTypes.IsDisabled(config.GamepadDeviceType)) {
                    SetStatusSafe(idleDisabledByVirtualOutput
                        ? (Localizer.IsEnglish ? "Virtual controller creation is disabled; Idle gamepad input was also turned off." : "已设置为不创建虚拟手柄；“闲置自动手柄输入”也已关闭。")
                        : (Localizer.IsEnglish ? "Virtual controller creation is disabled. Keyboard/mouse features remain available." : "已设置为不创建虚拟手柄；键盘/鼠标功能仍可正常使用。"));
                }
            }
            } finally {
                uiSafetyModalDepth = Math.Max(0, uiSafetyModalDepth - 1);
                UpdateUiSafetyPauseState(false);
            }
        }

        /// <summary>
        /// Creates the update coordinator on first use and reuses it afterwards, so later checks
        /// share the same status label, emergency-stop and save callbacks. owner is the window that
        /// any update prompts attach to.
        /// </summary>
        private void CheckForUpdatesAsync(IWin32Window owner, bool automatic) {
            if (updateUiCoordinator == null) {
                updateUiCoordinator = new UpdateUiCoordinator(this, statusLabel,
                    EmergencyStop, delegate { SaveConfig(); });
            }
            updateUiCoordinator.CheckForUpdatesAsync(owner, automatic);
        }

        /// <summary>
        /// Shows the target-window section only when the extra options are expanded and either
        /// target activation on run or profile auto-switching is on.
        /// </summary>
        private void UpdateTargetSectionVisibility() {
            if (targetGroup == null || config == null) {
                return;
            }
            bool shouldShowTarget = moreExpanded && (config.ActivateTargetWindowOnUiRun || config.AutoSwitchProfiles);
            targetGroup.Visible = shouldShowTarget;
            TableLayoutPanel directParent = targetGroup.Parent as TableLayoutPanel;
            if (directParent != null) {
                int targetRow = directParent.GetRow(targetGroup);
                // Setting height 0 with Absolute sizing collapses the hidden row to nothing, while
                // AutoSize ignores the height and sizes the row to the visible group. If the
                // group's parent is not a TableLayoutPanel, only Visible changes.
                directParent.RowStyles[targetRow].SizeType = shouldShowTarget ? SizeType.AutoSize : SizeType.Absolute;
                directParent.RowStyles[targetRow].Height = 0f;
            }
        }
    }
}
