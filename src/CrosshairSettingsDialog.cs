/*
 * Builds a modal editor for crosshair options. The constructor copies and normalizes the incoming
 * options into a private draft, lays out appearance and position tabs plus a side preview, and
 * loads the draft into the controls. Each control change runs Changed, which does several things:
 * it rebuilds a fresh options object from the controls through CaptureOptions, redraws the
 * in-dialog preview, enables only the fields the chosen style uses, validates, and pushes a copy
 * to the optional on-screen preview callback. Colors and the hotkey live only in the draft, and
 * their pickers write them there directly. Result is set only when Save passes validation.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace InputStitch {
    sealed class CrosshairSettingsDialog : Form {
        /// <summary>
        /// Working copy: colors and the hotkey are edited here directly, while every other field is
        /// read back from the controls in CaptureOptions.
        /// </summary>
        readonly CrosshairOptions draft;
        /// <summary>
        /// Optional extra check on the captured options; a non-empty returned string is shown as an
        /// error and disables Save.
        /// </summary>
        readonly Func<CrosshairOptions, string> validate;
        /// <summary>
        /// Optional callback that receives each captured state, with Enabled and Visible replaced
        /// by the on-screen preview checkbox.
        /// </summary>
        readonly Action<CrosshairOptions> screenPreview;
        readonly CheckBox enabled, visible, outline, livePreview;
        readonly ComboBox style, monitor;
        readonly NumericUpDown size, line, gap, dot, border, opacity, x, y;
        readonly Button color, outlineColor, shortcut, save;
        readonly Label feedback, gapLabel;
        readonly CrosshairPreview preview;
        /// <summary>
        /// True while code sets control values, so Changed ignores the resulting events and never
        /// previews a half-loaded state.
        /// </summary>
        bool loading;
        /// <summary>
        /// Stays null unless Save closes the dialog with valid options.
        /// </summary>
        internal CrosshairOptions Result { get; private set; }

        static string T(string zh, string en) { return EditorDialogs.T(zh, en); }

        internal CrosshairSettingsDialog(CrosshairOptions options,
            Action<CrosshairOptions> previewAction,
            Func<CrosshairOptions, string> validator) {
            SuspendLayout();
            // Editing a clone keeps the caller's object untouched, so Cancel needs no undo; a null
            // argument starts from default options.
            draft = (options ?? new CrosshairOptions()).Clone();
            draft.Normalize();
            screenPreview = previewAction;
            validate = validator;
            Font = EditorTheme.BodyFont(); AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Text = T("屏幕准星", "Screen crosshair");
            StartPosition = FormStartPosition.CenterParent; MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(920, 700); MinimumSize = new Size(780, 590);
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            root.SuspendLayout();
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36));
            var tabs = new EditorTabs { Dock = DockStyle.Fill };
            var look = new TabPage(T("外观", "Appearance")); var position = new TabPage(T("位置与快捷键", "Position & hotkey"));
            tabs.TabPages.AddRange(new[] { look, position }); root.Controls.Add(tabs, 0, 0);
            var appearance = Fields(look); var location = Fields(position);
            enabled = Check(T("开启屏幕准星（下次启动时恢复）", "Enable crosshair (restore on next launch)"));
            visible = Check(T("显示准星（也可用快捷键切换）", "Show crosshair (also controlled by hotkey)"));
            Row(appearance, "", enabled); Row(appearance, "", visible);
            style = new EditorChoice { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Name = "crosshairStyle" };
            // Item order must follow the CrosshairStyle numeric values, because LoadDraft and
            // CaptureOptions convert between list index and enum by casting.
            style.Items.AddRange(Localizer.IsEnglish
                ? new object[] { "Dot", "Square", "Cross", "Cross + dot", "Ring", "Ring + dot", "T crosshair", "Diagonal cross", "Corner-cut square" }
                : new object[] { "圆点", "方块", "十字准星", "十字 + 中央圆点", "圆环", "圆环 + 中央圆点", "T 形准星", "斜十字", "缺角方环" });
            Row(appearance, T("准星样式", "Style"), style);
            size = Number(1, 200, "crosshairSize"); Row(appearance, T("大小（像素）", "Size (px)"), size);
            line = Number(1, 30, "crosshairLine"); Row(appearance, T("线宽（像素）", "Line width (px)"), line);
            gap = Number(0, 100, "crosshairGap"); Row(appearance, T("中心间隙", "Center gap (px)"), gap);
            // Row has just added the gap row with a title, so column 0 of the last row holds its
            // label; this relies on Row incrementing RowCount before adding controls.
            gapLabel = (Label)appearance.GetControlFromPosition(0, appearance.RowCount - 1);
            gapLabel.TextChanged += (_, __) => SizeGapLabel();
            gapLabel.FontChanged += (_, __) => SizeGapLabel();
            SizeGapLabel();
            dot = Number(1, 50, "crosshairDot"); Row(appearance, T("中央圆点大小", "Center dot (px)"), dot);
            color = EditorDialogs.Button("", DialogResult.None); color.Name = "crosshairColor"; color.Click += (_, __) => ChooseColor(false);
            Row(appearance, T("准星颜色", "Crosshair color"), color);
            outline = Check(T("开启描边", "Enable outline")); Row(appearance, "", outline);
            border = Number(1, 12, "crosshairOutlineWidth"); Row(appearance, T("描边厚度", "Outline (px)"), border);
            outlineColor = EditorDialogs.Button("", DialogResult.None); outlineColor.Click += (_, __) => ChooseColor(true);
            Row(appearance, T("描边颜色", "Outline color"), outlineColor);
            opacity = Number(0, 100, "crosshairOpacity"); Row(appearance, T("不透明度（%）", "Opacity (%)"), opacity);
            Row(appearance, "", Help(T("100% 完全可见，0% 完全透明。", "100% is fully visible; 0% is transparent.")));
            monitor = new EditorChoice { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Name = "crosshairMonitor" };
            monitor.Items.Add(new DisplayChoice { Device = "", Title = T("主显示器（自动）", "Primary display (automatic)") });
            // The automatic entry has an empty device, so an empty saved device already has a
            // match.
            bool screenFound = string.IsNullOrEmpty(draft.MonitorDevice);
            foreach (var screen in Screen.AllScreens) {
                monitor.Items.Add(new DisplayChoice { Device = screen.DeviceName, Title = screen.DeviceName + " · " + screen.Bounds.Width + " × " + screen.Bounds.Height });
                if (screen.DeviceName == draft.MonitorDevice) screenFound = true;
            }
            // A saved display that is not connected gets its own entry, so LoadDraft can select it
            // and saving keeps that choice instead of silently switching to the primary display.
            if (!screenFound) monitor.Items.Add(new DisplayChoice { Device = draft.MonitorDevice, Title = draft.MonitorDevice + T("（已断开，暂用主显示器）", " (disconnected; primary used)") });
            Row(location, T("绘制到显示器", "Display"), monitor);
            x = Number(-16384, 16384, "crosshairOffsetX"); y = Number(-16384, 16384, "crosshairOffsetY");
            Row(location, T("水平偏移", "X offset (px)"), x); Row(location, T("垂直偏移", "Y offset (px)"), y);
            Row(location, "", Help(T("默认 0, 0 为整块屏幕中央。向右、向下为正数，向左、向上为负数；每次增减 1 像素。超出屏幕时保持在最近的屏幕边缘。", "0, 0 is the full display center. Positive values move right/down; negative values move left/up. Each step is one pixel. Positions outside the display stay at the nearest edge.")));
            var center = EditorDialogs.Button(T("回到屏幕中央", "Reset to center"), DialogResult.None);
            center.Name = "crosshairCenter";
            // Muting Changed while both offsets reset avoids previewing the halfway state where X
            // is zero and Y still holds its old value; a single Changed follows.
            center.Click += (_, __) => { loading = true; x.Value = y.Value = 0; loading = false; Changed(); };
            Row(location, "", center);
            shortcut = EditorDialogs.Button("", DialogResult.None);
            shortcut.Name = "crosshairHotkey";
            shortcut.Click += (_, __) => {
                using (var picker = new VirtualKeyboardDialog(true, VirtualKeyboardDialog.InputsFromTrigger(draft.Hotkey),
                    T("选择控制准星显隐的按键组合。确认后回到准星设置。",
                      "Choose a shortcut to show or hide the crosshair, then return to its settings."),
                    T("准星显隐快捷键", "Crosshair visibility hotkey"))) {
                    // The draft hotkey is replaced only when the picker returns OK.
                    if (picker.ShowDialog(this) == DialogResult.OK) { draft.Hotkey = picker.SelectedTrigger; Changed(); }
                }
            };
            Row(location, T("显隐快捷键", "Show/hide hotkey"), shortcut);
            var clearShortcut = EditorDialogs.Button(T("清除快捷键", "Clear hotkey"), DialogResult.None);
            // A null hotkey is allowed and is shown as not assigned.
            clearShortcut.Click += (_, __) => { draft.Hotkey = null; Changed(); };
            Row(location, "", clearShortcut);
            Row(location, "", Help(T("快捷键仅在开启准星后生效，会记住显隐状态。建议使用 Ctrl / Alt 组合；紧急停止键始终优先。", "The hotkey works while enabled and remembers visibility. Prefer a Ctrl/Alt combination. Emergency Stop always takes priority.")));
            Row(location, "", Help(T("显示器断开后暂时改用主显示器，重新连接后恢复原选择。", "A disconnected display falls back to the primary display until it returns.")));
            var sideViewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            sideViewport.SuspendLayout();
            var side = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 6, Padding = new Padding(12, 0, 0, 0) };
            side.SuspendLayout();
            side.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); side.RowStyles.Add(new RowStyle(SizeType.AutoSize)); side.RowStyles.Add(new RowStyle(SizeType.Absolute, 240));
            for (int i = 2; i < 6; i++) side.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            side.Controls.Add(Help(T("实时预览 · 按实际像素大小绘制", "Live preview · actual pixel size")), 0, 0);
            preview = new CrosshairPreview { Dock = DockStyle.Fill, Name = "crosshairPreview" }; side.Controls.Add(preview, 0, 1);
            var light = Check(T("浅色预览背景", "Light preview background"));
            light.CheckedChanged += (_, __) => { preview.Light = light.Checked; preview.Invalidate(); };
            side.Controls.Add(light, 0, 2);
            livePreview = Check(T("在屏幕上实时预览", "Preview on screen")); side.Controls.Add(livePreview, 0, 3);
            feedback = Help(""); feedback.Name = "crosshairFeedback"; side.Controls.Add(feedback, 0, 4);
            side.Controls.Add(Help(T("准星穿透鼠标点击，不抢焦点。请将游戏设为窗口化或无边框窗口；本版不支持独占全屏。", "The overlay passes mouse clicks through and does not take focus. Set the game to windowed or borderless mode; exclusive fullscreen is not supported in this build.")), 0, 5);
            side.Layout += (_, __) => {
                // Height is the larger of the preferred size and the lowest visible child's bottom
                // edge plus margin and padding, so the scroll viewport can reach every row.
                int bottom = side.GetPreferredSize(new Size(side.Width, 0)).Height;
                foreach (Control item in side.Controls) if (item.Visible) bottom = Math.Max(bottom, item.Bottom + item.Margin.Bottom + side.Padding.Bottom);
                // Assigning MinimumSize only when it differs keeps repeated layout passes from
                // setting it again.
                if (side.MinimumSize.Height != bottom) side.MinimumSize = new Size(0, bottom);
                sideViewport.AutoScrollMinSize = new Size(0, bottom);
            };
            sideViewport.Controls.Add(side); root.Controls.Add(sideViewport, 1, 0);
            save = EditorDialogs.Button(T("保存准星设置", "Save crosshair"), DialogResult.None); save.Name = "crosshairSave";
            // Changed runs first so the Save button's enabled state matches the latest values; if
            // validation fails, the dialog stays open.
            save.Click += (_, __) => { Changed(); if (!save.Enabled) return; Result = CaptureOptions(); DialogResult = DialogResult.OK; Close(); };
            var cancel = EditorDialogs.Button(Localizer.T("取消"), DialogResult.Cancel);
            AcceptButton = save; CancelButton = cancel;
            EditorDialogs.Frame(this, root, EditorDialogs.Actions(save, cancel), T("选择样式并调整位置，保存后下次自动恢复。", "Choose a style and position. Save to restore on next launch."), null);
            // Controls are filled before the change handlers below are attached, and Changed runs
            // once at the end after layout resumes.
            LoadDraft();
            foreach (var input in new[] { size, line, gap, dot, border, opacity, x, y }) input.ValueChanged += (_, __) => Changed();
            foreach (var input in new[] { enabled, visible, outline, livePreview }) input.CheckedChanged += (_, __) => Changed();
            style.SelectedIndexChanged += (_, __) => Changed(); monitor.SelectedIndexChanged += (_, __) => Changed();
            EditorDialogs.ResumeChildLayouts(this);
            ResumeLayout(true);
            Changed();
        }

        /// <summary>
        /// Creates the two-column field grid for a tab; the page scrolls using the same bottom-edge
        /// height calculation as the side panel, plus the page's vertical padding.
        /// </summary>
        static TableLayoutPanel Fields(TabPage page) {
            page.Padding = new Padding(10); page.AutoScroll = true; page.BackColor = Color.White;
            var fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(0, 6, 12, 12) };
            fields.SuspendLayout();
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            fields.Layout += (_, __) => {
                int bottom = fields.GetPreferredSize(new Size(fields.Width, 0)).Height;
                foreach (Control item in fields.Controls) if (item.Visible) bottom = Math.Max(bottom, item.Bottom + item.Margin.Bottom + fields.Padding.Bottom);
                if (fields.MinimumSize.Height != bottom) fields.MinimumSize = new Size(0, bottom);
                page.AutoScrollMinSize = new Size(0, bottom + page.Padding.Vertical);
            };
            page.Controls.Add(fields); return fields;
        }

        static Label Help(string text) { return new Label { Text = text, AutoSize = true, Dock = DockStyle.Fill, ForeColor = EditorTheme.Muted, Margin = new Padding(3, 4, 3, 4) }; }
        static CheckBox Check(string text) { return new CheckBox { Text = text, AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(3, 4, 3, 4) }; }
        /// <summary>
        /// Integer spinner limited to the given range, with a fixed minimum width of 110 pixels.
        /// </summary>
        static NumericUpDown Number(int min, int max, string name) {
            return new NumericUpDown { AutoScaleMode = AutoScaleMode.None, Minimum = min, Maximum = max, Width = 110, MinimumSize = new Size(110, 0), Name = name, Margin = new Padding(3, 3, 3, 3) };
        }
        /// <summary>
        /// Appends an auto-sized row: with an empty title the control spans both columns; otherwise
        /// a label goes in column 0 and the control in column 1.
        /// </summary>
        static void Row(TableLayoutPanel fields, string title, Control input) {
            int row = fields.RowCount++; fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            if (title.Length == 0) { fields.Controls.Add(input, 0, row); fields.SetColumnSpan(input, 2); return; }
            fields.Controls.Add(new Label { Text = title, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 4, 8, 4) }, 0, row); fields.Controls.Add(input, 1, row);
        }
        /// <summary>
        /// Pins the label's minimum size to its measured text, so the auto-sized label column
        /// follows when Changed switches between the two gap captions or the font changes.
        /// </summary>
        void SizeGapLabel() { gapLabel.MinimumSize = TextRenderer.MeasureText(gapLabel.Text, gapLabel.Font); }

        void LoadDraft() {
            loading = true;
            enabled.Checked = draft.Enabled; visible.Checked = draft.Visible; outline.Checked = draft.Outline;
            // The on-screen preview box starts checked only when the crosshair is both enabled and
            // visible.
            livePreview.Checked = draft.Enabled && draft.Visible; style.SelectedIndex = (int)draft.Style;
            size.Value = draft.Size; line.Value = draft.LineWidth; gap.Value = draft.Gap; dot.Value = draft.DotSize;
            border.Value = draft.OutlineWidth; opacity.Value = draft.Opacity; x.Value = draft.OffsetX; y.Value = draft.OffsetY;
            // Selects the entry whose device matches; if none matches, the selection stays unset
            // and CaptureOptions saves an empty device.
            for (int i = 0; i < monitor.Items.Count; i++) if (((DisplayChoice)monitor.Items[i]).Device == draft.MonitorDevice) monitor.SelectedIndex = i;
            loading = false;
        }
        CrosshairOptions CaptureOptions() {
            // Starting from a clone of the draft carries over colors and the hotkey, which have no
            // control of their own; Normalize runs last on the assembled values.
            var result = draft.Clone();
            result.Enabled = enabled.Checked; result.Visible = visible.Checked; result.Outline = outline.Checked;
            // Math.Max maps no selection (-1) to the first style.
            result.Style = (CrosshairStyle)Math.Max(0, style.SelectedIndex); result.Size = (int)size.Value; result.LineWidth = (int)line.Value;
            result.Gap = (int)gap.Value; result.DotSize = (int)dot.Value; result.OutlineWidth = (int)border.Value; result.Opacity = (int)opacity.Value;
            result.OffsetX = (int)x.Value; result.OffsetY = (int)y.Value;
            result.MonitorDevice = monitor.SelectedItem == null ? "" : ((DisplayChoice)monitor.SelectedItem).Device;
            result.Normalize();
            return result;
        }

        void Changed() {
            if (loading) return;
            var result = CaptureOptions();
            preview.Options = result; preview.Invalidate();
            // Only the corner-cut style relabels the gap field.
            gapLabel.Text = result.Style == CrosshairStyle.CornerCutSquare ? T("四角缺口", "Corner gap (px)") : T("中心间隙", "Center gap (px)");
            // Dot and Square use neither line width nor gap; Ring and RingDot use line width but
            // no gap; center dot size applies only to CrossDot and RingDot.
            bool noLines = result.Style == CrosshairStyle.Dot || result.Style == CrosshairStyle.Square;
            line.Enabled = !noLines; gap.Enabled = !noLines && result.Style != CrosshairStyle.Ring && result.Style != CrosshairStyle.RingDot;
            dot.Enabled = result.Style == CrosshairStyle.CrossDot || result.Style == CrosshairStyle.RingDot;
            // Outline width and color are editable only while the outline is on.
            border.Enabled = outlineColor.Enabled = result.Outline;
            color.Text = draft.Color; outlineColor.Text = draft.OutlineColor;
            // Button faces show the draft colors, falling back to a fixed color when the stored
            // string does not parse.
            color.BackColor = CrosshairOptions.ParseColor(draft.Color, "#00FF65"); outlineColor.BackColor = CrosshairOptions.ParseColor(draft.OutlineColor, "#000000");
            // Dark faces get white text: a black face has brightness 0, below 0.45, while a face
            // at 0.5 keeps the theme ink color.
            color.ForeColor = color.BackColor.GetBrightness() < .45 ? Color.White : EditorTheme.Ink;
            outlineColor.ForeColor = outlineColor.BackColor.GetBrightness() < .45 ? Color.White : EditorTheme.Ink;
            shortcut.Text = draft.Hotkey == null ? T("未设置", "Not assigned") : InputNames.FormatTrigger(draft.Hotkey);
            // A hotkey that is not a keyboard input, or whose main key is itself a modifier, is
            // rejected before the validator is consulted. The validator runs only if this check
            // passes, and a missing validator means no error.
            string error = draft.Hotkey != null && (draft.Hotkey.Kind != InputKind.Keyboard || ModifierSafetyPolicy.IsModifierVirtualKey(draft.Hotkey.VirtualKey))
                ? T("快捷键需包含一个普通键，例如 Ctrl + Alt + F10。", "Include a regular key, for example Ctrl + Alt + F10.")
                : validate == null ? "" : validate(result);
            feedback.ForeColor = error.Length > 0 ? Color.Firebrick : EditorTheme.Muted;
            // Feedback priority: an error first, then a warning for zero opacity, otherwise the
            // note that previewing does not save.
            feedback.Text = error.Length > 0 ? error : result.Opacity == 0
                ? T("当前完全透明，提高不透明度后可见。", "Currently transparent. Raise opacity to see the crosshair.")
                : T("预览不改动已保存设置；取消会恢复原设置。", "Preview does not change saved settings. Cancel restores them.");
            save.Enabled = error.Length == 0;
            if (screenPreview != null) {
                // The callback gets a copy whose Enabled and Visible follow the preview checkbox,
                // so the overlay can be shown or hidden without changing the values Save stores.
                var onScreen = result.Clone(); onScreen.Enabled = onScreen.Visible = livePreview.Checked;
                screenPreview(onScreen);
            }
        }

        void ChooseColor(bool isOutline) {
            // The picker opens on the current draft color, or black if that does not parse; on OK
            // the chosen color is stored back as hex.
            using (var picker = new ColorDialog { FullOpen = true, Color = CrosshairOptions.ParseColor(isOutline ? draft.OutlineColor : draft.Color, "#000000") }) {
                if (picker.ShowDialog(this) == DialogResult.OK) {
                    if (isOutline) draft.OutlineColor = CrosshairOptions.Hex(picker.Color);
                    else draft.Color = CrosshairOptions.Hex(picker.Color);
                    Changed();
                }
            }
        }

        /// <summary>
        /// Combo box entry: ToString supplies the shown title, and an empty Device stands for the
        /// primary display.
        /// </summary>
        sealed class DisplayChoice { internal string Device; internal string Title; public override string ToString() { return Title; } }
    }
}
