/*
 * Shows the program's settings on four tabs, each control starting from the given config, and
 * gives back what the user chose through the read-only properties, which read the controls live.
 * The idle options and the merge-source policy are cloned first, so nothing done here touches the
 * config passed in. Changed keeps dependent controls enabled or disabled and turns Save off while
 * a device-only merge has no device checked; Save runs it once more and closes with OK only if
 * Save is still enabled. The device list is filled through the refresh delegate, and the update
 * check is handed to whoever handles CheckForUpdatesRequested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace InputStitch
{
    /// <summary>
    /// The program's settings. It reads the config it is given and never writes it: the main
    /// window reads the Selected… and setting properties after OK and applies them itself.
    /// </summary>
    internal sealed class SettingsDialog : Form
    {
        /// <summary>
        /// Mode strings written to RouterSourcePolicyConfig.Mode; index 1 of policyBox means
        /// SelectedDevices and any other index means AllVisible.
        /// </summary>
        private const string AllVisible = "AllVisible";
        private const string SelectedDevices = "SelectedDevices";
        /// <summary>
        /// Kept in the same order as the items of gamepadTypeBox, so GamepadTypes[i] is the value
        /// of item i.
        /// </summary>
        private static readonly string[] GamepadTypes = { VirtualGamepadTypes.Xbox360, VirtualGamepadTypes.DualShock4, VirtualGamepadTypes.None };
        /// <summary>
        /// Kept in the same order as the items of updateModeBox.
        /// </summary>
        private static readonly string[] UpdateModes = { "Automatic", "Manual" };

        /// <summary>
        /// Working copy of the idle options; it also carries TargetWindowClass, which has no
        /// control and is changed only by the recent-window and Clear buttons.
        /// </summary>
        private readonly IdleGamepadOptions idleDraft;
        /// <summary>
        /// May be null; the recent-window button is then disabled, so UseRecentIdleTarget never
        /// calls a null delegate.
        /// </summary>
        private readonly Func<TargetWindowIdentity> recentIdleTarget;
        private readonly Func<DeviceInventorySnapshot> refreshDevices;
        private readonly ComboBox languageBox;
        private readonly CheckBox trayBox;
        private readonly CheckBox topMostBox;
        private readonly CheckBox riskyUiBox;
        private readonly CheckBox scanCodeBox;
        private readonly NumericUpDown runDelayBox;
        private readonly CheckBox activateTargetBox;
        private readonly CheckBox autoProfileBox;
        private readonly ComboBox gamepadTypeBox;
        private readonly CheckBox sdl3Box;
        private readonly CheckBox routerBox;
        private readonly ComboBox policyBox;
        private readonly EditorCheckedListBox deviceList;
        private readonly CheckBox idleBox;
        private readonly NumericUpDown idleSecondsBox;
        private readonly TextBox idleProcessBox;
        private readonly TextBox idleTitleBox;
        private readonly Label idleFeedback;
        private readonly ComboBox updateModeBox;
        private readonly Label feedback;
        private readonly Button saveButton;

        /// <summary>Raised by "Check now"; the main window runs the check with this dialog as owner.</summary>
        internal event EventHandler CheckForUpdatesRequested;

        /// <summary>
        /// Index 1 gives English; index 0 or no selection gives Chinese.
        /// </summary>
        internal string SelectedLanguage { get { return languageBox.SelectedIndex == 1 ? Localizer.English : Localizer.Chinese; } }
        /// <summary>
        /// Math.Max turns no selection (-1) into index 0, so an unmatched config value comes back
        /// as Xbox360.
        /// </summary>
        internal string SelectedGamepadType { get { return GamepadTypes[Math.Max(0, gamepadTypeBox.SelectedIndex)]; } }
        internal bool UseScanCodeInput { get { return scanCodeBox.Checked; } }
        internal bool PauseMacroInRiskyUi { get { return riskyUiBox.Checked; } }
        internal bool MinimizeToTray { get { return trayBox.Checked; } }
        internal bool KeepWindowTopMost { get { return topMostBox.Checked; } }
        internal bool ActivateTargetWindowOnUiRun { get { return activateTargetBox.Checked; } }
        /// <summary>
        /// The NumericUpDown keeps a whole-number value, so the cast drops nothing.
        /// </summary>
        internal int UiRunStartDelayMs { get { return (int)runDelayBox.Value; } }
        internal bool AutoSwitchProfiles { get { return autoProfileBox.Checked; } }
        internal bool Sdl3InputEnabled { get { return sdl3Box.Checked; } }
        internal bool SelectedGamepadRouterEnabled { get { return routerBox.Checked; } }
        internal string SelectedUpdateMode { get { return UpdateModes[Math.Max(0, updateModeBox.SelectedIndex)]; } }

        internal RouterSourcePolicyConfig SelectedGamepadRouterSourcePolicy
        {
            get
            {
                // Device keys are filled in only for the device-only mode; with all visible
                // sources DeviceKeys keeps whatever a new RouterSourcePolicyConfig holds.
                RouterSourcePolicyConfig policy = new RouterSourcePolicyConfig { Mode = policyBox.SelectedIndex == 1 ? SelectedDevices : AllVisible };
                if (policyBox.SelectedIndex == 1) policy.DeviceKeys = CheckedDeviceKeys();
                return policy;
            }
        }

        /// <summary>A new options object each time, so the caller may keep or change it.</summary>
        internal IdleGamepadOptions SelectedIdleOptions
        {
            get
            {
                // Starting from the draft keeps every option this page has no control for,
                // including the window class.
                IdleGamepadOptions options = idleDraft.Clone();
                options.Enabled = idleBox.Checked;
                options.IdleSeconds = (int)idleSecondsBox.Value;
                options.TargetProcessName = idleProcessBox.Text.Trim();
                options.TargetWindowTitle = idleTitleBox.Text.Trim();
                // A class belongs to the window it was taken from; with no process it means nothing.
                if (options.TargetProcessName.Length == 0) options.TargetWindowClass = "";
                return options;
            }
        }

        /// <summary>
        /// Every visible string is given in Chinese and English, and EditorDialogs.T picks one.
        /// </summary>
        private static string T(string zh, string en) { return EditorDialogs.T(zh, en); }

        internal SettingsDialog(MacroConfig config, Func<TargetWindowIdentity> recentIdleTargetCandidate, Func<DeviceInventorySnapshot> refresh)
        {
            // Layout stays suspended until ResumeLayout at the end, so adding dozens of rows does
            // not relayout the form each time.
            SuspendLayout();
            // A null config is shown as the defaults of a new MacroConfig.
            config = config ?? new MacroConfig();
            // Cloned so the recent-window and Clear buttons can change the class without changing
            // the caller's config.
            idleDraft = config.IdleGamepad == null ? new IdleGamepadOptions() : config.IdleGamepad.Clone();
            recentIdleTarget = recentIdleTargetCandidate;
            refreshDevices = refresh;
            Font = EditorTheme.BodyFont();
            AutoScaleMode = AutoScaleMode.Dpi;
            // Sizes below are written for 96 dpi and scaled from there to the screen's DPI.
            AutoScaleDimensions = new SizeF(96f, 96f);
            Text = T("设置", "Settings");
            ClientSize = new Size(760, 600);
            MinimumSize = new Size(640, 500);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;

            EditorTabs tabs = new EditorTabs { Dock = DockStyle.Fill, Name = "settingsTabs" };
            TabPage generalPage = new TabPage(T("常规", "General"));
            TabPage gamepadPage = new TabPage(T("手柄", "Gamepad"));
            TabPage idlePage = new TabPage(T("闲置手柄", "Idle gamepad"));
            TabPage updatePage = new TabPage(T("更新", "Updates"));
            tabs.TabPages.AddRange(new[] { generalPage, gamepadPage, idlePage, updatePage });

            TableLayoutPanel general = ToolFields.Page(generalPage);
            languageBox = Choice("languageBox", "简体中文", "English");
            // Compared case-insensitively; any language other than English selects the Chinese
            // item.
            languageBox.SelectedIndex = string.Equals(config.Language, Localizer.English, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            ToolFields.Row(general, T("界面语言", "Language"), languageBox);
            trayBox = Check("trayBox", T("最小化时隐藏到托盘", "Hide to the tray when minimized"), config.MinimizeToTray);
            ToolFields.Row(general, "", trayBox);
            topMostBox = Check("topMostBox", T("窗口始终置顶", "Keep the window on top"), config.KeepWindowTopMost);
            ToolFields.Row(general, "", topMostBox);
            riskyUiBox = Check("riskyUiBox", T("在系统安全界面（UAC、任务管理器等）中暂停宏", "Pause macros in risky system UI (UAC, Task Manager…)"), config.PauseMacroInRiskyUi);
            ToolFields.Row(general, "", riskyUiBox);
            scanCodeBox = Check("scanCodeBox", T("以扫描码发送键盘输入（兼容更多游戏）", "Send keys as scan codes (works in more games)"), config.UseScanCodeInput);
            ToolFields.Row(general, "", scanCodeBox);
            runDelayBox = ToolFields.Number(0, 10000, config.UiRunStartDelayMs, 0, "runDelayBox");
            ToolFields.Row(general, T("点击“运行”后等待（ms）", "Delay after Run (ms)"), runDelayBox);
            activateTargetBox = Check("activateTargetBox", T("点击“运行”时先切换到目标窗口", "Switch to the target window when Run is clicked"), config.ActivateTargetWindowOnUiRun);
            ToolFields.Row(general, "", activateTargetBox);
            autoProfileBox = Check("autoProfileBox", T("前台程序变化时自动切换绑定的配置", "Switch to a profile bound to the foreground program"), config.AutoSwitchProfiles);
            ToolFields.Row(general, "", autoProfileBox);

            TableLayoutPanel gamepad = ToolFields.Page(gamepadPage);
            gamepadTypeBox = Choice("gamepadTypeBox", "Xbox 360", "DualShock 4", T("不创建虚拟手柄", "No virtual gamepad"));
            // If the normalized type is not in GamepadTypes, IndexOf gives -1 and the box shows
            // nothing, which SelectedGamepadType reads as Xbox360.
            gamepadTypeBox.SelectedIndex = Array.IndexOf(GamepadTypes, VirtualGamepadTypes.Normalize(config.GamepadDeviceType));
            ToolFields.Row(gamepad, T("虚拟手柄类型", "Virtual gamepad"), gamepadTypeBox);
            sdl3Box = Check("sdl3Box", T("通过 SDL3 读取更多手柄（下次启动生效）", "Read more controllers through SDL3 (after restart)"), config.Sdl3InputEnabled);
            ToolFields.Row(gamepad, "", sdl3Box);
            routerBox = Check("routerBox", T("手柄汇总：把实体手柄合并到虚拟 Xbox 手柄", "Controller merging: route physical pads into the virtual Xbox pad"), config.GamepadRouterEnabled);
            ToolFields.Row(gamepad, "", routerBox);
            // Cloned before Normalize so normalizing cannot alter the config's own policy object.
            RouterSourcePolicyConfig policy = config.GamepadRouterSourcePolicy == null ? new RouterSourcePolicyConfig() : config.GamepadRouterSourcePolicy.Clone();
            RouterSourcePolicyConfig.Normalize(policy);
            policyBox = Choice("policyBox", T("所有可见来源", "All visible sources"), T("仅选中的设备", "Selected devices only"));
            policyBox.SelectedIndex = string.Equals(policy.Mode, SelectedDevices, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            ToolFields.Row(gamepad, T("汇总来源", "Merge from"), policyBox);
            deviceList = new EditorCheckedListBox { Dock = DockStyle.Top, Height = 120, CheckOnClick = true, IntegralHeight = false, Name = "deviceList" };
            Button refreshButton = ToolFields.Button(T("刷新设备", "Refresh devices"));
            // With no refresh delegate the button is disabled and the list shows only what
            // ReportedDevices gives for a null refresh.
            refreshButton.Enabled = refreshDevices != null;
            // Passing the keys checked right now keeps the user's unsaved checks across a refresh;
            // Changed then re-checks whether Save is allowed.
            refreshButton.Click += delegate { FillDevices(CheckedDeviceKeys()); Changed(); };
            ToolFields.Row(gamepad, T("设备", "Devices"), deviceList);
            ToolFields.Row(gamepad, "", refreshButton);
            ToolFields.Row(gamepad, "", ToolFields.Help(T(
                "开启汇总时虚拟手柄固定为 Xbox 360。手柄接管进行中只能使用“所有可见来源”。",
                "With merging on, the virtual gamepad is always Xbox 360. Controller takeover needs all visible sources.")));
            // The first fill checks the keys saved in the config.
            FillDevices(policy.DeviceKeys);

            TableLayoutPanel idle = ToolFields.Page(idlePage);
            idleBox = Check("idleBox", T("键盘鼠标闲置时自动发送手柄输入", "Send gamepad input while keyboard and mouse are idle"), idleDraft.Enabled);
            ToolFields.Row(idle, "", idleBox);
            idleSecondsBox = ToolFields.Number(5, 3600, idleDraft.IdleSeconds, 0, "idleSecondsBox");
            ToolFields.Row(idle, T("闲置多久后开始（秒）", "Start after idle (s)"), idleSecondsBox);
            idleProcessBox = new TextBox { Dock = DockStyle.Top, Name = "idleProcessBox", Text = idleDraft.TargetProcessName ?? "" };
            EditorDialogs.Hint(idleProcessBox, T("留空表示任意窗口", "Empty means any window"));
            ToolFields.Row(idle, T("只看此程序的操作", "Activity in program"), idleProcessBox);
            idleTitleBox = new TextBox { Dock = DockStyle.Top, Name = "idleTitleBox", Text = idleDraft.TargetWindowTitle ?? "" };
            ToolFields.Row(idle, T("窗口标题", "Window title"), idleTitleBox);
            Button recentButton = ToolFields.Button(T("使用最近的窗口", "Use recent window"));
            recentButton.Name = "idleRecentButton";
            recentButton.Enabled = recentIdleTarget != null;
            recentButton.Click += delegate { UseRecentIdleTarget(); };
            Button clearButton = ToolFields.Button(T("清除", "Clear"));
            // The class is cleared with the text boxes; otherwise a class from the last chosen
            // window would stay in the draft.
            clearButton.Click += delegate { idleProcessBox.Text = ""; idleTitleBox.Text = ""; idleDraft.TargetWindowClass = ""; };
            idleFeedback = ToolFields.Help("");
            ToolFields.Row(idle, "", ToolFields.Flow(recentButton, clearButton));
            ToolFields.Row(idle, "", idleFeedback);
            ToolFields.Row(idle, "", ToolFields.Help(T(
                "需要虚拟手柄；按下紧急停止键、运行宏或操作键盘鼠标时停止。",
                "Needs the virtual gamepad; stops on Emergency Stop, a macro run, or keyboard and mouse use.")));

            TableLayoutPanel update = ToolFields.Page(updatePage);
            updateModeBox = Choice("updateModeBox", T("启动时自动检查", "Check at start"), T("仅手动检查", "Check manually only"));
            updateModeBox.SelectedIndex = string.Equals(config.UpdateMode, "Manual", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            ToolFields.Row(update, T("检查更新", "Updates"), updateModeBox);
            Button checkButton = ToolFields.Button(T("立即检查更新", "Check now"));
            checkButton.Name = "checkUpdatesButton";
            checkButton.Click += delegate
            {
                // Copying the event to a local first means a handler removed between the null test
                // and the call cannot leave a null to invoke.
                EventHandler handler = CheckForUpdatesRequested;
                if (handler != null) handler(this, EventArgs.Empty);
            };
            ToolFields.Row(update, "", checkButton);
            ToolFields.Row(update, "", ToolFields.Help(T("当前版本：", "Current version: ") + AppInfo.Version));

            feedback = ToolFields.Help("");
            feedback.Name = "feedback";
            TableLayoutPanel frame = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
            frame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            frame.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            frame.Controls.Add(tabs, 0, 0);
            frame.Controls.Add(feedback, 0, 1);
            // DialogResult.None keeps the button from closing the form by itself, so the click
            // handler decides whether the dialog ends with OK.
            saveButton = EditorDialogs.Button(T("保存", "Save"), DialogResult.None);
            saveButton.Name = "saveButton";
            saveButton.Click += delegate
            {
                // Validation runs again on the click, so Save never closes the form with a
                // device-only merge and no device, even if the button state is stale.
                Changed();
                if (!saveButton.Enabled) return;
                DialogResult = DialogResult.OK;
                Close();
            };
            Button cancel = EditorDialogs.Button(T("取消", "Cancel"), DialogResult.Cancel);
            // Enter goes through the same validation as clicking Save, and Esc cancels.
            AcceptButton = saveButton;
            CancelButton = cancel;
            EditorDialogs.Frame(this, frame, EditorDialogs.Actions(saveButton, cancel),
                T("语言、窗口、手柄和更新", "Language, window, gamepad and updates"), null);
            // Handlers are attached only after every control Changed reads exists; the values set
            // above would otherwise call Changed while some fields are still null.
            routerBox.CheckedChanged += delegate { Changed(); };
            policyBox.SelectedIndexChanged += delegate { Changed(); };
            gamepadTypeBox.SelectedIndexChanged += delegate { Changed(); };
            idleBox.CheckedChanged += delegate { Changed(); };
            // ItemCheck comes before the check changes; the check is counted once it has.
            deviceList.ItemCheck += delegate { if (IsHandleCreated) BeginInvoke((MethodInvoker)Changed); };
            // Sets the enabled states and the feedback once for the values loaded from the config.
            Changed();
            EditorDialogs.ResumeChildLayouts(this);
            ResumeLayout(true);
        }

        private static EditorChoice Choice(string name, params object[] items)
        {
            // A drop-down list accepts no typed text, so SelectedIndex is the only thing the
            // properties need to read.
            EditorChoice box = new EditorChoice { DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Left, Name = name };
            box.Items.AddRange(items);
            return box;
        }

        private static CheckBox Check(string name, string text, bool value)
        {
            CheckBox box = ToolFields.Check(text);
            box.Name = name;
            box.Checked = value;
            return box;
        }

        /// <summary>
        /// Lists the devices the identity refresh reports, checking the given keys; a checked key
        /// no longer reported stays listed, so saving keeps it.
        /// </summary>
        private void FillDevices(List<string> checkedKeys)
        {
            // Rows are rebuilt from scratch, so the check state of each row comes only from
            // checkedKeys.
            deviceList.Items.Clear();
            // Two pads of one model share a name, and Mono's list tells checked rows apart by
            // equality, so each row is its own object.
            foreach (LayerChoice device in ActivatorConditionDialog.ReportedDevices(refreshDevices, checkedKeys))
                deviceList.Items.Add(device, checkedKeys.Contains(device.Id));
        }

        /// <summary>
        /// Gives the Ids of the checked rows in list order; with none checked the list is empty,
        /// which Changed treats as a problem in device-only mode.
        /// </summary>
        private List<string> CheckedDeviceKeys()
        {
            List<string> keys = new List<string>();
            foreach (LayerChoice device in deviceList.CheckedItems) keys.Add(device.Id);
            return keys;
        }

        private void UseRecentIdleTarget()
        {
            // The lookup may throw; any exception is logged and handled as if no window had been
            // seen.
            TargetWindowIdentity identity = null;
            try
            {
                identity = recentIdleTarget();
            }
            catch (Exception ex)
            {
                AppLog.Write("Recent idle target lookup failed", ex);
            }
            // Without a process name the fields are left as they were and only the hint is shown,
            // since a title or class alone would be dropped.
            if (identity == null || string.IsNullOrWhiteSpace(identity.ProcessName))
            {
                idleFeedback.Text = T("还没有记录到其他程序的窗口；先切换到目标窗口再回来。", "No other program's window seen yet; switch to the target window, then come back.");
                return;
            }
            idleProcessBox.Text = identity.ProcessName;
            idleTitleBox.Text = identity.Title ?? "";
            // The class is stored in the draft and is kept by SelectedIdleOptions only while the
            // process box is not empty.
            idleDraft.TargetWindowClass = identity.ClassName ?? "";
            idleFeedback.Text = "";
        }

        /// <summary>
        /// Keeps the dependent fields in step and refuses a device-only merge with no device
        /// chosen.
        /// </summary>
        private void Changed()
        {
            // Merging always outputs through an Xbox 360 pad, which the main window enforces.
            gamepadTypeBox.Enabled = !routerBox.Checked;
            // The source policy matters only when merging is on.
            policyBox.Enabled = routerBox.Checked;
            // Devices can be picked only for a merge limited to selected devices; for example,
            // router on and policy index 1 enables the list, any other combination disables it.
            deviceList.Enabled = routerBox.Checked && policyBox.SelectedIndex == 1;
            // All idle fields follow the idle check box.
            idleSecondsBox.Enabled = idleProcessBox.Enabled = idleTitleBox.Enabled = idleBox.Checked;
            string problem = null;
            // Only this case blocks Save.
            if (routerBox.Checked && policyBox.SelectedIndex == 1 && deviceList.CheckedIndices.Count == 0)
                problem = T("请至少勾选一个要汇总的设备，或改为“所有可见来源”。", "Check at least one device to merge, or use all visible sources.");
            // The note is informational and does not block Save; it is shown only with merging
            // off, because merging always uses an Xbox 360 pad.
            string note = idleBox.Checked && !routerBox.Checked && SelectedGamepadType == VirtualGamepadTypes.None
                ? T("未创建虚拟手柄时，闲置手柄输入会被关闭。", "Idle gamepad input is turned off while no virtual gamepad is created.")
                : "";
            // A problem takes the feedback line over any note, in red; a note alone is shown
            // muted.
            feedback.Text = problem ?? note;
            feedback.ForeColor = problem != null ? Color.Firebrick : EditorTheme.Muted;
            // Save stays enabled exactly when there is no problem.
            saveButton.Enabled = problem == null;
        }
    }
}
