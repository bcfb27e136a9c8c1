/*
 * Shows a tabbed settings window for the on-screen timer, with a preview column beside it, and
 * fills its controls from a normalized clone of the given options. Every edit goes through
 * Changed. Changed rebuilds a complete options object from the controls with CaptureOptions,
 * enables the controls that fit the chosen control mode, runs the supplied validator to enable or
 * disable Save, pushes a copy to the running controller and redraws the preview. Parts, shortcut
 * rules, hotkeys and colors have no plain control and are edited directly in the draft. The
 * loading flag stops handlers from writing back while code is filling controls. A 100 ms timer
 * keeps the picture and status current.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace InputStitch
{
    /// <summary>
    /// Edits a private clone of the timer options; nothing reaches the caller until Save sets
    /// Result. The running controller shows every change live, and the caller re-applies its own
    /// options when the dialog closes.
    /// </summary>
    internal sealed class TimerSettingsDialog : Form
    {
        /// <summary>
        /// Holds the values without a direct control (parts, rules, hotkeys, colors). The other
        /// fields are overwritten from the controls each time CaptureOptions runs, so the control
        /// values win over what is stored here.
        /// </summary>
        private readonly TimerOptions draft;
        /// <summary>
        /// May be null; every use checks for null, and without a controller the preview stays at
        /// zero elapsed time.
        /// </summary>
        private readonly TimerController controller;
        /// <summary>
        /// Returns an empty string when the options are acceptable, otherwise the message to show;
        /// null skips validation entirely.
        /// </summary>
        private readonly Func<TimerOptions, string> validate;
        private readonly CheckBox enabled, visible, bold, italic, outline, useParts, livePreview;
        private readonly ComboBox backend, font, timeFormat, monitor, controlMode;
        private readonly NumericUpDown size, outlineWidth, letterSpacing, lineSpacing, opacity, x, y, interval, digits;
        private readonly TextBox template, partText;
        private readonly TimerPartList parts;
        private readonly ListBox rules;
        private readonly Control startPauseKey, resetKey, visibilityKey;
        private readonly Button color, outlineColor, save;
        private readonly Label feedback, status, modeHelp;
        private readonly PictureBox preview;
        /// <summary>
        /// Started at the end of the constructor and disposed in Dispose.
        /// </summary>
        private readonly Timer previewTimer = new Timer { Interval = 100 };
        /// <summary>
        /// True while code fills controls. Changed, ShowPreview, LoadPart, EditPart and the part
        /// handlers return early while it is set, so a programmatic fill neither writes back into
        /// the draft nor recurses.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Stays null unless Save passes validation, so Cancel or closing the window leaves it
        /// null.
        /// </summary>
        internal TimerOptions Result { get; private set; }

        private static string T(string zh, string en) { return ToolFields.T(zh, en); }

        internal TimerSettingsDialog(TimerOptions options, TimerController timer, Func<TimerOptions, string> validator)
        {
            // Paired with ResumeLayout(true) at the end of the constructor, so the many rows are
            // laid out once.
            SuspendLayout();
            // Cloning before Normalize keeps the caller's options unchanged; null starts from
            // defaults.
            draft = (options ?? new TimerOptions()).Clone();
            draft.Normalize();
            controller = timer;
            validate = validator;
            Font = EditorTheme.BodyFont(); AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Text = T("屏幕计时器", "Screen timer");
            StartPosition = FormStartPosition.CenterParent; MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(980, 720); MinimumSize = new Size(820, 600);
            // Two columns: the tab pages take 64% of the width and the preview column takes 36%.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            root.SuspendLayout();
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36));
            var tabs = new EditorTabs { Dock = DockStyle.Fill };
            var lookPage = new TabPage(T("外观", "Appearance")); var textPage = new TabPage(T("文字", "Text"));
            var placePage = new TabPage(T("位置", "Position")); var keysPage = new TabPage(T("快捷键", "Hotkeys"));
            tabs.TabPages.AddRange(new[] { lookPage, textPage, placePage, keysPage });
            root.Controls.Add(tabs, 0, 0);

            TableLayoutPanel look = ToolFields.Page(lookPage);
            enabled = ToolFields.Check(T("开启计时器（下次启动时恢复）", "Enable timer (restore on next launch)"));
            visible = ToolFields.Check(T("显示计时器（也可用快捷键切换）", "Show timer (also controlled by hotkeys)"));
            enabled.Name = "timerEnabled"; visible.Name = "timerVisible";
            ToolFields.Row(look, "", enabled); ToolFields.Row(look, "", visible);
            // Item order follows TimerBackend.
            backend = Choice("timerBackend", T("桌面悬浮窗", "Desktop overlay"), T("RTSS 游戏内显示", "RTSS on-screen display"));
            ToolFields.Row(look, T("显示方式", "Display through"), backend);
            font = new EditorChoice { DropDownStyle = ComboBoxStyle.DropDown, Dock = DockStyle.Fill, Name = "timerFont" };
            // The list comes from the installed font families, but DropDown style also accepts a
            // typed name, which CaptureOptions takes as written.
            foreach (FontFamily family in FontFamily.Families) font.Items.Add(family.Name);
            ToolFields.Row(look, T("字体", "Font"), font);
            size = ToolFields.Number(8, 160, 28, 1, "timerFontSize"); ToolFields.Row(look, T("字号（像素）", "Size (px)"), size);
            bold = ToolFields.Check(T("粗体", "Bold")); italic = ToolFields.Check(T("斜体", "Italic"));
            ToolFields.Row(look, "", ToolFields.Flow(bold, italic));
            color = ToolFields.Button(""); color.Name = "timerColor"; color.Click += (_, __) => ChooseColor(false);
            ToolFields.Row(look, T("文字颜色", "Text color"), color);
            outline = ToolFields.Check(T("开启描边", "Enable outline")); ToolFields.Row(look, "", outline);
            outlineWidth = ToolFields.Number(0, 12, 2, 1, "timerOutlineWidth"); ToolFields.Row(look, T("描边厚度", "Outline (px)"), outlineWidth);
            outlineColor = ToolFields.Button(""); outlineColor.Name = "timerOutlineColor"; outlineColor.Click += (_, __) => ChooseColor(true);
            ToolFields.Row(look, T("描边颜色", "Outline color"), outlineColor);
            letterSpacing = ToolFields.Number(-4, 40, 0, 1, "timerLetterSpacing"); ToolFields.Row(look, T("字间距", "Letter spacing"), letterSpacing);
            lineSpacing = ToolFields.Number(-64, 160, 0, 1, "timerLineSpacing"); ToolFields.Row(look, T("行间距", "Line spacing"), lineSpacing);
            opacity = ToolFields.Number(0, 100, 100, 0, "timerOpacity"); ToolFields.Row(look, T("不透明度（%）", "Opacity (%)"), opacity);

            TableLayoutPanel text = ToolFields.Page(textPage);
            // Item order follows TimerTimeFormat.
            timeFormat = Choice("timerTimeFormat", "mm:ss.fff", "hh:mm:ss.fff", "s.fff");
            ToolFields.Row(text, T("时间格式", "Time format"), timeFormat);
            template = new TextBox { Multiline = true, Height = 60, Dock = DockStyle.Fill, Name = "timerTemplate", AcceptsReturn = true };
            ToolFields.Row(text, T("文字模板", "Text template"), template);
            ToolFields.Row(text, "", ToolFields.Help(T("{time} 为所选格式的时间，{hh} {mm} {ss} {fff} 为各时间单位，{{ 和 }} 写出花括号。",
                "{time} is the time in the chosen format; {hh} {mm} {ss} {fff} are its units; {{ and }} write braces.")));
            useParts = ToolFields.Check(T("分段编辑（由模板生成，可逐段显示或隐藏）", "Edit as parts (made from the template; each part can be shown or hidden)"));
            ToolFields.Row(text, "", useParts);
            parts = new TimerPartList { View = View.Details, CheckBoxes = true, FullRowSelect = true, HideSelection = false,
                MultiSelect = false, Height = 180, Dock = DockStyle.Fill, Name = "timerParts" };
            parts.Columns.Add(T("类型", "Kind"), 110); parts.Columns.Add(T("内容", "Content"), 220);
            ToolFields.Row(text, "", parts);
            partText = new TextBox { Width = 200, Name = "timerPartText" };
            digits = ToolFields.Number(1, 6, 2, 0, "timerPartDigits");
            ToolFields.Row(text, T("所选文字", "Selected text"), partText);
            ToolFields.Row(text, T("所选位数", "Selected digits"), digits);
            var addText = ToolFields.Button(T("添加文字", "Add text")); var remove = ToolFields.Button(T("删除", "Remove"));
            var up = ToolFields.Button(T("上移", "Up")); var down = ToolFields.Button(T("下移", "Down"));
            ToolFields.Row(text, "", ToolFields.Flow(addText, remove, up, down));

            TableLayoutPanel place = ToolFields.Page(placePage);
            monitor = new EditorChoice { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Name = "timerMonitor" };
            monitor.Items.Add(new DisplayChoice { Device = "", Title = T("主显示器（自动）", "Primary display (automatic)") });
            // An empty device means the primary-display entry, which is always added, so that case
            // counts as found from the start.
            bool screenFound = draft.MonitorDevice.Length == 0;
            foreach (Screen screen in Screen.AllScreens)
            {
                monitor.Items.Add(new DisplayChoice { Device = screen.DeviceName, Title = screen.DeviceName + " · " + screen.Bounds.Width + " × " + screen.Bounds.Height });
                if (screen.DeviceName == draft.MonitorDevice) screenFound = true;
            }
            // A disconnected display keeps its own entry, so saving does not lose the choice.
            if (!screenFound) monitor.Items.Add(new DisplayChoice { Device = draft.MonitorDevice, Title = draft.MonitorDevice + T("（已断开，暂用主显示器）", " (disconnected; primary used)") });
            ToolFields.Row(place, T("显示器", "Display"), monitor);
            x = ToolFields.Number(-16384, 16384, 24, 0, "timerX"); y = ToolFields.Number(-16384, 16384, 24, 0, "timerY");
            ToolFields.Row(place, T("距左边（像素）", "From left (px)"), x); ToolFields.Row(place, T("距上边（像素）", "From top (px)"), y);
            interval = ToolFields.Number(16, 5000, 50, 0, "timerInterval");
            ToolFields.Row(place, T("刷新间隔（毫秒）", "Refresh interval (ms)"), interval);
            ToolFields.Row(place, "", ToolFields.Help(T("位置从所选显示器左上角算起。RTSS 方式下位置为游戏画面内的坐标。",
                "The position counts from the display's top-left corner; with RTSS it is inside the game's picture.")));

            TableLayoutPanel keys = ToolFields.Page(keysPage);
            // Item order follows TimerControlMode.
            controlMode = Choice("timerControlMode", T("基础：开始/暂停并显示，归零并隐藏", "Basic: start/pause and show, reset and hide"),
                T("自定义规则", "Custom rules"), T("单键循环：开始 → 暂停 → 归零", "Single key: start → pause → reset"),
                T("开始/结束 + 暂停", "Start/finish + pause"), T("独立按键：开始/暂停、归零、显隐", "Independent: start/pause, reset, show/hide"));
            ToolFields.Row(keys, T("控制方式", "Control mode"), controlMode);
            modeHelp = ToolFields.Help(""); ToolFields.Row(keys, "", modeHelp);
            // Each shortcut control reads and writes its hotkey straight in the draft through
            // these lambdas, then calls Changed so validation sees the new key.
            startPauseKey = ToolFields.Shortcut(this, "timerStartPauseKey", () => draft.StartPauseHotkey, key => draft.StartPauseHotkey = key, () => Changed(false));
            resetKey = ToolFields.Shortcut(this, "timerResetKey", () => draft.ResetHotkey, key => draft.ResetHotkey = key, () => Changed(false));
            visibilityKey = ToolFields.Shortcut(this, "timerVisibilityKey", () => draft.VisibilityHotkey, key => draft.VisibilityHotkey = key, () => Changed(false));
            ToolFields.Row(keys, T("按键 1", "Key 1"), startPauseKey);
            ToolFields.Row(keys, T("按键 2", "Key 2"), resetKey);
            ToolFields.Row(keys, T("按键 3", "Key 3"), visibilityKey);
            rules = new ListBox { Height = 150, Dock = DockStyle.Fill, Name = "timerRules", IntegralHeight = false };
            ToolFields.Row(keys, T("自定义规则", "Custom rules"), rules);
            var addRule = ToolFields.Button(T("添加…", "Add…")); var editRule = ToolFields.Button(T("编辑…", "Edit…"));
            var removeRule = ToolFields.Button(T("删除", "Remove"));
            addRule.Name = "timerAddRule"; editRule.Name = "timerEditRule"; removeRule.Name = "timerRemoveRule";
            ToolFields.Row(keys, "", ToolFields.Flow(addRule, editRule, removeRule));
            ToolFields.Row(keys, "", ToolFields.Help(T("快捷键仅在开启计时器后生效；紧急停止键始终优先。", "Hotkeys work while the timer is enabled. Emergency Stop always takes priority.")));

            // Six rows: a caption, the preview box, the live-preview box, the start/reset buttons,
            // the status line and the feedback line.
            var side = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(12, 0, 0, 0) };
            side.SuspendLayout();
            side.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The preview row is fixed at 200 px. The other rows size to their content.
            side.RowStyles.Add(new RowStyle(SizeType.AutoSize)); side.RowStyles.Add(new RowStyle(SizeType.Absolute, 200));
            for (int i = 2; i < 6; i++) side.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            side.Controls.Add(ToolFields.Help(T("实时预览 · 按实际像素大小绘制", "Live preview · actual pixel size")), 0, 0);
            preview = new PictureBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(48, 52, 60), SizeMode = PictureBoxSizeMode.CenterImage, Name = "timerPreview" };
            side.Controls.Add(preview, 0, 1);
            livePreview = ToolFields.Check(T("在屏幕上实时预览", "Preview on screen")); livePreview.Name = "timerLivePreview"; side.Controls.Add(livePreview, 0, 2);
            var startPause = ToolFields.Button(T("开始/暂停", "Start/pause")); var reset = ToolFields.Button(T("归零", "Reset"));
            startPause.Name = "timerPreviewStartPause"; reset.Name = "timerPreviewReset";
            side.Controls.Add(ToolFields.Flow(startPause, reset), 0, 3);
            status = ToolFields.Help(""); status.Name = "timerStatus"; side.Controls.Add(status, 0, 4);
            feedback = ToolFields.Help(""); feedback.Name = "timerFeedback"; side.Controls.Add(feedback, 0, 5);
            root.Controls.Add(side, 1, 0);

            save = EditorDialogs.Button(T("保存计时器设置", "Save timer"), DialogResult.None); save.Name = "timerSave";
            // Changed runs again so a conflict that appeared since the last edit keeps the dialog
            // open.
            save.Click += (_, __) => { Changed(false); if (!save.Enabled) return; Result = CaptureOptions(); DialogResult = DialogResult.OK; Close(); };
            // Cancel sets DialogResult itself and leaves Result null.
            var cancel = EditorDialogs.Button(Localizer.T("取消"), DialogResult.Cancel);
            AcceptButton = save; CancelButton = cancel;
            EditorDialogs.Frame(this, root, EditorDialogs.Actions(save, cancel),
                T("设置计时器的样式、位置与快捷键，保存后下次自动恢复。", "Set the timer's look, position and hotkeys. Save to restore on next launch."), null);

            // Runs before any change handler is attached, so the first fill triggers no Changed
            // calls.
            LoadDraft();
            // The look controls pass true so that, in parts mode, every part takes the new style.
            foreach (NumericUpDown input in new[] { size, outlineWidth, letterSpacing, lineSpacing, opacity }) input.ValueChanged += (_, __) => Changed(true);
            foreach (CheckBox input in new[] { bold, italic, outline }) input.CheckedChanged += (_, __) => Changed(true);
            font.TextChanged += (_, __) => Changed(true);
            // Position, behaviour and visibility controls pass false and leave part styles as they
            // are.
            foreach (NumericUpDown input in new[] { x, y, interval }) input.ValueChanged += (_, __) => Changed(false);
            foreach (CheckBox input in new[] { enabled, visible, livePreview }) input.CheckedChanged += (_, __) => Changed(false);
            foreach (ComboBox input in new[] { backend, timeFormat, monitor, controlMode }) input.SelectedIndexChanged += (_, __) => Changed(false);
            template.TextChanged += (_, __) => Changed(false);
            // The template and format are copied into the draft first because CreateParts builds
            // from the draft, which otherwise holds only the values loaded at start. Unchecking
            // sets Parts to null and returns to plain template mode, and LoadParts(-1) clears the
            // selection.
            useParts.CheckedChanged += (_, __) => { if (loading) return; draft.TextTemplate = template.Text; draft.TimeFormat = (TimerTimeFormat)Math.Max(0, timeFormat.SelectedIndex); draft.Parts = useParts.Checked ? TimerText.CreateParts(draft) : null; LoadParts(-1); Changed(false); };
            // List rows match draft.Parts one to one and in order, because LoadParts builds a row
            // for each part. The loading guard keeps LoadParts' own Checked assignments from
            // coming back here.
            parts.ItemChecked += (_, e) => { if (loading) return; draft.Parts[e.Item.Index].Visible = e.Item.Checked; Changed(false); };
            parts.SelectedIndexChanged += (_, __) => LoadPart();
            partText.TextChanged += (_, __) => EditPart(part => part.Text = partText.Text);
            digits.ValueChanged += (_, __) => EditPart(part => part.Digits = (int)digits.Value);
            // Does nothing outside parts mode. The new text part is a single space styled from the
            // current look, with its own opacity set to 100 to match what Changed gives the other
            // parts, and it becomes the selection.
            addText.Click += (_, __) => { if (draft.Parts == null) return; draft.Parts.Add(new TimerPart { Kind = TimerPartKind.Text, Text = " ", Style = TimerPartStyle.FromOptions(CaptureOptions()) }); draft.Parts[draft.Parts.Count - 1].Style.Opacity = 100; LoadParts(draft.Parts.Count - 1); Changed(false); };
            // Selects the part that moved into the removed slot, or the new last part. For
            // example, removing index 2 of three parts selects index 1. Removing the only part
            // gives Min(0, -1) = -1, so nothing is selected.
            remove.Click += (_, __) => { int index = SelectedPart(); if (index < 0) return; draft.Parts.RemoveAt(index); LoadParts(Math.Min(index, draft.Parts.Count - 1)); Changed(false); };
            up.Click += (_, __) => MovePart(-1);
            down.Click += (_, __) => MovePart(1);
            addRule.Click += (_, __) => EditRule(-1);
            editRule.Click += (_, __) => EditRule(rules.SelectedIndex);
            rules.DoubleClick += (_, __) => EditRule(rules.SelectedIndex);
            // SelectedIndex is -1 when nothing is selected, so the click is ignored.
            removeRule.Click += (_, __) => { int index = rules.SelectedIndex; if (index < 0) return; draft.ShortcutRules.RemoveAt(index); LoadRules(); Changed(false); };
            // Redraws at once instead of waiting for the next tick, which would only refresh the
            // status while the timer is stopped.
            startPause.Click += (_, __) => { if (controller != null) controller.StartPause(); ShowPreview(); };
            reset.Click += (_, __) => { if (controller != null) controller.Reset(); ShowPreview(); };
            // The picture follows the running time, and the status the backend's state.
            previewTimer.Tick += (_, __) => { if (controller != null && controller.IsRunning) ShowPreview(); else ShowStatus(); };
            // Ticks call ShowPreview, which returns early once the form is disposed.
            previewTimer.Start();
            EditorDialogs.ResumeChildLayouts(this);
            ResumeLayout(true);
            // Sets the first enabled states, feedback and Save state, and pushes the first
            // on-screen copy to the controller.
            Changed(false);
        }

        /// <summary>
        /// Items are added in the order given, so each item's index equals the enum value that
        /// LoadDraft and CaptureOptions cast to and from.
        /// </summary>
        private static ComboBox Choice(string name, params string[] items)
        {
            var choice = new EditorChoice { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Name = name };
            choice.Items.AddRange(items);
            return choice;
        }

        private void LoadDraft()
        {
            loading = true;
            enabled.Checked = draft.Enabled; visible.Checked = draft.Visible;
            // The on-screen preview starts checked only when the saved timer is both enabled and
            // shown.
            livePreview.Checked = draft.Enabled && draft.Visible;
            backend.SelectedIndex = (int)draft.Backend;
            font.Text = draft.FontFamily; size.Value = (decimal)draft.FontSize;
            bold.Checked = draft.Bold; italic.Checked = draft.Italic; outline.Checked = draft.Outline;
            outlineWidth.Value = (decimal)draft.OutlineWidth; letterSpacing.Value = (decimal)draft.LetterSpacing;
            lineSpacing.Value = (decimal)draft.LineSpacing; opacity.Value = draft.Opacity;
            // The stored template uses "\n". It is converted here so that the multiline TextBox
            // shows real line breaks.
            timeFormat.SelectedIndex = (int)draft.TimeFormat; template.Text = draft.TextTemplate.Replace("\n", Environment.NewLine);
            useParts.Checked = draft.Parts != null;
            // A match always exists, because the constructor adds an entry for a saved display
            // that is no longer connected, and the empty device matches the primary entry at index
            // 0.
            for (int i = 0; i < monitor.Items.Count; i++) if (((DisplayChoice)monitor.Items[i]).Device == draft.MonitorDevice) monitor.SelectedIndex = i;
            x.Value = draft.X; y.Value = draft.Y; interval.Value = draft.UpdateIntervalMs;
            controlMode.SelectedIndex = (int)draft.ControlMode;
            // Cleared before LoadParts, which sets and clears the flag itself and then needs it
            // false for LoadPart to fill the part editors.
            loading = false;
            LoadParts(-1);
            LoadRules();
        }

        private TimerOptions CaptureOptions()
        {
            // The clone carries parts, rules, hotkeys and colors from the draft. Every
            // control-backed field is then replaced. Math.Max(0, ...) maps a missing selection
            // (-1) to the first enum value.
            TimerOptions result = draft.Clone();
            result.Enabled = enabled.Checked; result.Visible = visible.Checked;
            result.Backend = (TimerBackend)Math.Max(0, backend.SelectedIndex);
            result.FontFamily = font.Text; result.FontSize = (float)size.Value;
            result.Bold = bold.Checked; result.Italic = italic.Checked; result.Outline = outline.Checked;
            result.OutlineWidth = (float)outlineWidth.Value; result.LetterSpacing = (float)letterSpacing.Value;
            result.LineSpacing = (float)lineSpacing.Value; result.Opacity = (int)opacity.Value;
            result.TimeFormat = (TimerTimeFormat)Math.Max(0, timeFormat.SelectedIndex); result.TextTemplate = template.Text;
            // No selection means the primary display, stored as an empty device.
            result.MonitorDevice = monitor.SelectedItem == null ? "" : ((DisplayChoice)monitor.SelectedItem).Device;
            result.X = (int)x.Value; result.Y = (int)y.Value; result.UpdateIntervalMs = (int)interval.Value;
            result.ControlMode = (TimerControlMode)Math.Max(0, controlMode.SelectedIndex);
            // Only the returned copy is normalized; the draft itself is left unchanged by this
            // call.
            result.Normalize();
            return result;
        }

        /// <summary>
        /// restyle is set by the look controls: the parts, which have no style editor here, then
        /// take the new look (their own opacity stays 100 and the timer's opacity applies on top).
        /// </summary>
        private void Changed(bool restyle)
        {
            if (loading) return;
            // Runs only in parts mode. The style is taken from a capture made before the parts
            // change, and a second capture below then picks up the new part styles.
            if (restyle && draft.Parts != null)
            {
                TimerPartStyle style = TimerPartStyle.FromOptions(CaptureOptions());
                style.Opacity = 100;
                // Each part gets its own clone, so later edits to one part's style do not reach
                // the others.
                foreach (TimerPart part in draft.Parts) part.Style = style.Clone();
            }
            TimerOptions result = CaptureOptions();
            TimerControlMode mode = result.ControlMode;
            // The keys each mode listens to, as TimerControls.ActiveKeys lists them.
            startPauseKey.Enabled = mode != TimerControlMode.Custom;
            resetKey.Enabled = mode != TimerControlMode.Custom && mode != TimerControlMode.SingleKeyCycle;
            visibilityKey.Enabled = mode == TimerControlMode.Independent;
            rules.Enabled = mode == TimerControlMode.Custom;
            modeHelp.Text = mode == TimerControlMode.Basic ? T("按键 1：开始/暂停并显示；按键 2：归零并隐藏。", "Key 1: start/pause and show. Key 2: reset and hide.")
                : mode == TimerControlMode.Custom ? T("每条规则按计时状态（未开始、计时中、已暂停）执行各自的动作。", "Each rule acts by the timer's state: ready, running or paused.")
                : mode == TimerControlMode.SingleKeyCycle ? T("按键 1：未开始时开始，计时中暂停，已暂停时归零并隐藏。", "Key 1: starts when ready, pauses when running, resets and hides when paused.")
                : mode == TimerControlMode.StartFinishPause ? T("按键 1：开始，再按结束（归零并隐藏）；按键 2：开始后暂停/继续。", "Key 1: start, press again to finish (reset and hide). Key 2: pause/resume once started.")
                : T("按键 1：开始/暂停；按键 2：归零；按键 3：显示/隐藏。", "Key 1: start/pause. Key 2: reset. Key 3: show/hide.");
            // While parts exist, the template and format are locked because the parts were built
            // from them and later edits to either would not reach the parts.
            template.Enabled = timeFormat.Enabled = draft.Parts == null;
            parts.Enabled = partText.Enabled = digits.Enabled = draft.Parts != null;
            outlineWidth.Enabled = outlineColor.Enabled = result.Outline;
            color.Text = result.Color; outlineColor.Text = result.OutlineColor;
            // A color that cannot be parsed falls back to white for the text swatch and to black
            // for the outline swatch.
            color.BackColor = CrosshairOptions.ParseColor(result.Color, "#FFFFFF");
            outlineColor.BackColor = CrosshairOptions.ParseColor(result.OutlineColor, "#000000");
            // A swatch darker than 0.45 brightness gets white text so its hex value stays
            // readable.
            color.ForeColor = color.BackColor.GetBrightness() < .45 ? Color.White : EditorTheme.Ink;
            outlineColor.ForeColor = outlineColor.BackColor.GetBrightness() < .45 ? Color.White : EditorTheme.Ink;
            string error = validate == null ? "" : validate(result);
            feedback.ForeColor = error.Length > 0 ? Color.Firebrick : EditorTheme.Muted;
            feedback.Text = error.Length > 0 ? error : result.Opacity == 0
                ? T("当前完全透明，提高不透明度后可见。", "Currently transparent. Raise opacity to see the timer.")
                : T("预览不改动已保存设置；取消会恢复原设置。", "Preview does not change saved settings. Cancel restores them.");
            // The Save handler checks this flag, so an error here also blocks Save when Enter
            // triggers it as the accept button.
            save.Enabled = error.Length == 0;
            if (controller != null)
            {
                // The screen copy is on only while the preview box is checked.
                TimerOptions screen = result.Clone();
                // The on-screen copy follows the preview box instead of the Enabled and Visible
                // boxes; the values that Save will store keep the user's choices.
                screen.Enabled = screen.Visible = livePreview.Checked;
                controller.Apply(screen);
            }
            ShowPreview();
        }

        private void ShowPreview()
        {
            if (loading || IsDisposed) return;
            TimerOptions options = CaptureOptions();
            // The new image is set before the old one is disposed, so the picture box never holds
            // a disposed image.
            Image previous = preview.Image;
            preview.Image = TimerTextRenderer.Render(options, controller == null ? TimeSpan.Zero : controller.Elapsed);
            if (previous != null) previous.Dispose();
            ShowStatus();
        }

        private void ShowStatus()
        {
            // An empty status means the backend reports no problem, and the run state is shown
            // instead. Known codes get a translated message, and any other code is appended to a
            // generic one.
            string state = controller == null ? "" : controller.Status;
            status.ForeColor = state.Length > 0 ? Color.Firebrick : EditorTheme.Muted;
            TimerRunState run = controller == null ? TimerRunState.Ready : controller.RunState;
            status.Text = state.Length == 0 ? (run == TimerRunState.Running ? T("计时中", "Running") : run == TimerRunState.Paused ? T("已暂停", "Paused") : T("未开始", "Ready"))
                : state == "RtssNotRunning" ? T("RTSS 未运行，请先启动 RTSS。", "RTSS is not running. Start RTSS first.")
                : state == "RtssAccessDenied" ? T("无权访问 RTSS，请以相同权限运行。", "Access to RTSS was denied. Run both with the same rights.")
                : T("RTSS 无法显示计时器：", "RTSS cannot show the timer: ") + state;
        }

        private void LoadParts(int select)
        {
            // Keeps the Checked and Selected assignments below from raising ItemChecked writes or
            // LoadPart calls mid-rebuild.
            loading = true;
            parts.Items.Clear();
            if (draft.Parts != null)
            {
                foreach (TimerPart part in draft.Parts)
                {
                    string kind = part.Kind == TimerPartKind.Text ? T("文字", "Text") : part.Kind == TimerPartKind.Hours ? T("小时", "Hours")
                        : part.Kind == TimerPartKind.Minutes ? T("分钟", "Minutes") : part.Kind == TimerPartKind.Seconds ? T("秒", "Seconds") : T("毫秒", "Milliseconds");
                    // Line breaks in text parts show as ⏎ so each row stays on one line. A number
                    // part shows its digit count as zeros, for example 3 digits as "000".
                    string content = part.Kind == TimerPartKind.Text ? part.Text.Replace("\n", "⏎") : new string('0', part.Digits);
                    parts.Items.Add(new ListViewItem(new[] { kind, content }) { Checked = part.Visible });
                }
            }
            // An out-of-range index, such as -1, leaves nothing selected.
            if (select >= 0 && select < parts.Items.Count) parts.Items[select].Selected = true;
            loading = false;
            // Called once after the rebuild to fill the editors for the final selection.
            LoadPart();
        }

        private int SelectedPart()
        {
            // -1 outside parts mode or when no row is selected. The list is single-select, so the
            // first index is the selection.
            return draft.Parts == null || parts.SelectedIndices.Count == 0 ? -1 : parts.SelectedIndices[0];
        }

        private void LoadPart()
        {
            if (loading) return;
            int index = SelectedPart();
            // Set during the fill so partText.TextChanged and digits.ValueChanged do not call
            // EditPart with the values being loaded.
            loading = true;
            partText.Text = index < 0 ? "" : draft.Parts[index].Text;
            // Clamped before assignment, because setting a NumericUpDown outside its range throws.
            // For example, a stored 9 shows as 6, and with no selection the box shows 2.
            digits.Value = index < 0 ? 2 : Math.Max(1, Math.Min(6, draft.Parts[index].Digits));
            loading = false;
            // Text parts edit their text and time parts edit their digit count, so only one of the
            // two editors is active at a time.
            partText.Enabled = index >= 0 && draft.Parts[index].Kind == TimerPartKind.Text;
            digits.Enabled = index >= 0 && draft.Parts[index].Kind != TimerPartKind.Text;
        }

        private void EditPart(Action<TimerPart> edit)
        {
            int index = SelectedPart();
            if (loading || index < 0) return;
            edit(draft.Parts[index]);
            // Normalizes the edited part, then rebuilds the list so the row shows the normalized
            // value, and reselects it so the editors are filled from it again.
            draft.Parts[index].Normalize();
            LoadParts(index);
            Changed(false);
        }

        private void MovePart(int step)
        {
            int index = SelectedPart(), target = index + step;
            // For example, Up on index 0 gives target -1 and Down on the last part gives Count;
            // both are ignored. index >= 0 implies parts mode, so Parts is not null.
            if (index < 0 || target < 0 || target >= draft.Parts.Count) return;
            TimerPart part = draft.Parts[index];
            // Removing, then inserting one step away, swaps the part with its neighbour.
            draft.Parts.RemoveAt(index);
            draft.Parts.Insert(target, part);
            LoadParts(target);
            Changed(false);
        }

        private void LoadRules()
        {
            rules.Items.Clear();
            // A null rule list shows as an empty list.
            if (draft.ShortcutRules == null) return;
            foreach (TimerShortcutRule rule in draft.ShortcutRules)
            {
                // Each row shows the rule's key, or "not assigned", followed by its action for the
                // ready, running and paused states.
                rules.Items.Add((rule.Hotkey == null ? T("未设置", "Not assigned") : InputNames.FormatTrigger(rule.Hotkey)) + " · "
                    + T("未开始", "Ready") + " " + TimerShortcutDialog.Describe(rule.Ready) + " / "
                    + T("计时中", "Running") + " " + TimerShortcutDialog.Describe(rule.Running) + " / "
                    + T("已暂停", "Paused") + " " + TimerShortcutDialog.Describe(rule.Paused));
            }
        }

        /// <summary>
        /// index -1 adds a rule. A hotkey is checked as it would stand among the other keys.
        /// </summary>
        private void EditRule(int index)
        {
            // Rejects indices below -1 and edit indices past the end of the rule list, for example
            // a stale selection.
            if (index < -1 || (index >= 0 && (draft.ShortcutRules == null || index >= draft.ShortcutRules.Count))) return;
            Func<TriggerSpec, string> check = key =>
            {
                // Built from the current controls, so the validator sees the other hotkeys and the
                // control mode as they stand now.
                TimerOptions candidate = CaptureOptions();
                if (candidate.ShortcutRules == null) candidate.ShortcutRules = new List<TimerShortcutRule>();
                TimerShortcutRule probe = new TimerShortcutRule { Hotkey = key };
                // The probe carries only the hotkey, added at the end for a new rule or replacing
                // the edited rule, so the key is never checked against the rule's own old key.
                if (index < 0) candidate.ShortcutRules.Add(probe); else candidate.ShortcutRules[index] = probe;
                return validate == null ? "" : validate(candidate);
            };
            using (var dialog = new TimerShortcutDialog(index < 0 ? null : draft.ShortcutRules[index], check))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The list is created only when the first rule is saved.
                if (draft.ShortcutRules == null) draft.ShortcutRules = new List<TimerShortcutRule>();
                if (index < 0) draft.ShortcutRules.Add(dialog.Result); else draft.ShortcutRules[index] = dialog.Result;
            }
            LoadRules();
            Changed(false);
        }

        private void ChooseColor(bool isOutline)
        {
            // The picker opens on the current draft color, and falls back to black if it cannot be
            // parsed.
            using (var picker = new ColorDialog { FullOpen = true, Color = CrosshairOptions.ParseColor(isOutline ? draft.OutlineColor : draft.Color, "#000000") })
            {
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                if (isOutline) draft.OutlineColor = CrosshairOptions.Hex(picker.Color);
                else draft.Color = CrosshairOptions.Hex(picker.Color);
                // Passes true so that, in parts mode, the parts take the new color, and the swatch
                // refreshes from the draft through CaptureOptions.
                Changed(true);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                previewTimer.Dispose();
                // ShowPreview disposes only the image it replaces, so the last preview image is
                // released here.
                if (preview.Image != null) preview.Image.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The combo box shows ToString, which is Title. An empty Device stands for the
        /// primary-display entry.
        /// </summary>
        private sealed class DisplayChoice
        {
            internal string Device;
            internal string Title;
            public override string ToString() { return Title; }
        }
    }
}
