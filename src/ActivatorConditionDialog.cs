/*
 * A modal editor for a macro's activation timing and start conditions, or for a layer's conditions
 * alone. It works on normalized clones of the inputs and fills its controls from them. Analog
 * edits run Changed, which greys out the zone fields and blocks OK while the zone is backwards.
 * Save checks again, copies the control values onto fresh clones and publishes them as
 * SelectedActivator and SelectedConditions before closing with OK. The device list comes from
 * FillDevices and ReportedDevices, which keep a saved key even when the refresh no longer reports
 * it or fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace InputStitch
{
    /// <summary>
    /// Edits a macro's activation timing and the conditions under which it may start, or (with
    /// the four-argument constructor) a mapping layer's context condition alone. It works on
    /// clones; SelectedActivator and SelectedConditions are read after OK.
    /// </summary>
    internal sealed class ActivatorConditionDialog : Form
    {
        /// <summary>
        /// The order here is the order of analogControlBox's items, so the control is found by
        /// index when loading and when saving; a stored control not in this list opens as
        /// LeftStick.
        /// </summary>
        private static readonly GamepadControl[] AnalogControls =
        {
            GamepadControl.LeftStick, GamepadControl.RightStick, GamepadControl.LeftTrigger, GamepadControl.RightTrigger
        };

        /// <summary>
        /// Null in the layer form. This null makes the window shorter, leaves out the timing rows
        /// and leaves SelectedActivator null after OK.
        /// </summary>
        private readonly ActivatorConfig activator;
        /// <summary>
        /// Save clones this again rather than editing it, so the caller's conditions object is
        /// never changed by the dialog.
        /// </summary>
        private readonly MacroConditionConfig initialConditions;
        /// <summary>
        /// May be null: the Refresh button is then disabled and the device list holds only "any
        /// device" and the saved key.
        /// </summary>
        private readonly Func<DeviceInventorySnapshot> refreshDevices;
        private readonly NumericUpDown shortPressBox;
        private readonly NumericUpDown longPressBox;
        private readonly NumericUpDown doubleTapBox;
        private readonly TextBox processBox;
        private readonly TextBox titleBox;
        private readonly ComboBox deviceBox;
        private readonly CheckBox analogBox;
        private readonly ComboBox analogControlBox;
        private readonly ComboBox analogDirectionBox;
        private readonly NumericUpDown analogMinBox;
        private readonly NumericUpDown analogMaxBox;
        private readonly Label feedback;
        private readonly Button okButton;

        /// <summary>
        /// Both stay null until Save succeeds, so a cancelled dialog leaves them null.
        /// </summary>
        internal ActivatorConfig SelectedActivator { get; private set; }
        internal MacroConditionConfig SelectedConditions { get; private set; }

        private static string T(string zh, string en) { return EditorDialogs.T(zh, en); }

        /// <summary>
        /// The macro form: timing of the macro's activation mode and its conditions.
        /// </summary>
        internal ActivatorConditionDialog(MacroDefinition macro, Func<DeviceInventorySnapshot> refresh, string layerName)
            : this(true, macro == null ? null : macro.Activator, macro == null ? null : macro.Conditions, refresh,
                T("时间与条件", "Timing & conditions") + (macro == null ? "" : " - " + macro.Name),
                T("满足以下条件时才会触发", "Start only when"), layerName)
        {
        }

        /// <summary>
        /// The mapping layer form: only the context condition.
        /// </summary>
        internal ActivatorConditionDialog(MacroConditionConfig conditions, Func<DeviceInventorySnapshot> refresh, string title, string conditionTitle)
            : this(false, null, conditions, refresh, title, conditionTitle, null)
        {
        }

        /// <summary>
        /// SuspendLayout here pairs with ResumeLayout(true) at the end, so the rows are laid out
        /// once after all are added.
        /// </summary>
        private ActivatorConditionDialog(bool macroForm, ActivatorConfig source, MacroConditionConfig conditions,
            Func<DeviceInventorySnapshot> refresh, string title, string conditionTitle, string layerName)
        {
            SuspendLayout();
            // The macro form edits an activator even when the macro had none.
            activator = macroForm ? (source == null ? new ActivatorConfig() : source.Clone()) : null;
            // Normalize clamps the three times to 50–5000, 100–10000 and 100–2000 ms. These are
            // the same limits given to the number boxes below, so the stored values always fit
            // them.
            if (activator != null) ActivatorConfig.Normalize(activator);
            initialConditions = conditions == null ? new MacroConditionConfig() : conditions.Clone();
            // Normalization trims the texts, supplies a missing Analog and puts a reversed zone in
            // order. For example, 80–30 opens as 30–80, so the dialog never opens with the zone
            // error showing.
            MacroConditionConfig.Normalize(initialConditions);
            refreshDevices = refresh;
            Font = EditorTheme.BodyFont();
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            Text = title;
            // The layer form has no timing rows, so it is 140 pixels shorter.
            ClientSize = new Size(680, activator == null ? 500 : 640);
            MinimumSize = new Size(560, 440);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;

            Panel body = new Panel { Dock = DockStyle.Fill };
            TableLayoutPanel fields = ToolFields.Page(body);
            if (activator != null)
            {
                // The activator was already normalized, so this is one of the canonical constants,
                // and the == comparisons below match it exactly.
                string mode = ActivatorModes.Normalize(activator.Mode);
                ToolFields.Row(fields, T("触发方式", "Trigger mode"), ToolFields.Help(ModeName(mode)));
                if (!string.IsNullOrEmpty(layerName)) ToolFields.Row(fields, T("映射层", "Mapping layer"), ToolFields.Help(layerName));
                shortPressBox = ToolFields.Number(50, 5000, activator.ShortPressMaxMs, 0, "shortPressBox");
                longPressBox = ToolFields.Number(100, 10000, activator.LongPressMs, 0, "longPressBox");
                doubleTapBox = ToolFields.Number(100, 2000, activator.DoubleTapWindowMs, 0, "doubleTapBox");
                // Only the time the current mode reads can be edited; the others keep their
                // values for a later change of mode.
                shortPressBox.Enabled = mode == ActivatorModes.ShortPress;
                longPressBox.Enabled = mode == ActivatorModes.LongPress;
                doubleTapBox.Enabled = mode == ActivatorModes.DoubleTap;
                ToolFields.Row(fields, T("短按最长（ms）", "Short press up to (ms)"), shortPressBox);
                ToolFields.Row(fields, T("长按时间（ms）", "Long press after (ms)"), longPressBox);
                ToolFields.Row(fields, T("双击间隔（ms）", "Double tap within (ms)"), doubleTapBox);
                // Legacy and WhileHeld enable none of the three boxes, so this note explains why
                // all are greyed out.
                if (mode == ActivatorModes.Legacy || mode == ActivatorModes.WhileHeld)
                    ToolFields.Row(fields, "", ToolFields.Help(T("当前触发方式不使用这些时间；可在主窗口切换触发方式。",
                        "The current trigger mode uses none of these times; change the mode in the main window.")));
            }

            Label heading = new Label { Text = conditionTitle, AutoSize = true, Font = new Font(Font, FontStyle.Bold) };
            ToolFields.Row(fields, "", heading);
            // The text boxes show the trimmed values. Empty text means the condition does not
            // limit.
            processBox = new TextBox { Dock = DockStyle.Top, Name = "processBox", Text = initialConditions.ForegroundProcessName };
            EditorDialogs.Hint(processBox, T("例如 game.exe；留空表示任意程序", "e.g. game.exe; empty means any program"));
            ToolFields.Row(fields, T("前台程序", "Foreground program"), processBox);
            titleBox = new TextBox { Dock = DockStyle.Top, Name = "titleBox", Text = initialConditions.ForegroundTitleContains };
            EditorDialogs.Hint(titleBox, T("窗口标题包含的文字；留空表示不限", "Text the window title contains; empty means any"));
            ToolFields.Row(fields, T("窗口标题包含", "Window title contains"), titleBox);
            deviceBox = new EditorChoice { DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Left, Name = "deviceBox" };
            Button refreshButton = ToolFields.Button(T("刷新", "Refresh"));
            refreshButton.Enabled = refreshDevices != null;
            // The current choice is passed as the key to keep, so a refresh that no longer reports
            // that device still leaves it selected.
            refreshButton.Click += delegate { FillDevices(ChosenDeviceKey()); };
            ToolFields.Row(fields, T("来源设备", "Source device"), ToolFields.Flow(deviceBox, refreshButton));

            AnalogZoneCondition analog = initialConditions.Analog;
            analogBox = ToolFields.Check(T("要求摇杆或扳机处于范围内", "Require a stick or trigger inside a zone"));
            analogBox.Name = "analogBox";
            analogBox.Checked = analog.Enabled;
            ToolFields.Row(fields, T("模拟量", "Analog zone"), analogBox);
            analogControlBox = new EditorChoice { DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Left, Name = "analogControlBox" };
            foreach (GamepadControl control in AnalogControls) analogControlBox.Items.Add(InputNames.FormatGamepadControl(control));
            // IndexOf returns -1 for a control not in the list, and Math.Max turns that into the
            // first entry.
            analogControlBox.SelectedIndex = Math.Max(0, Array.IndexOf(AnalogControls, analog.Control));
            analogDirectionBox = new EditorChoice { DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Left, Name = "analogDirectionBox" };
            // Listed in AnalogConditionDirection's order, so the index is the value.
            analogDirectionBox.Items.AddRange(new object[]
            {
                T("推动幅度", "Magnitude"), T("向右 (+X)", "Right (+X)"), T("向左 (-X)", "Left (-X)"), T("向上 (+Y)", "Up (+Y)"), T("向下 (-Y)", "Down (-Y)")
            });
            // The enum value is used directly as the index, which relies on the item order above.
            analogDirectionBox.SelectedIndex = (int)analog.Direction;
            ToolFields.Row(fields, T("控件与方向", "Control and direction"), ToolFields.Flow(analogControlBox, analogDirectionBox));
            analogMinBox = ToolFields.Number(0, 100, analog.MinimumPercent, 0, "analogMinBox");
            analogMaxBox = ToolFields.Number(0, 100, analog.MaximumPercent, 0, "analogMaxBox");
            ToolFields.Row(fields, T("范围（%）", "Zone (%)"), ToolFields.Flow(analogMinBox, new Label { Text = "～", AutoSize = true, Margin = new Padding(0, 8, 0, 0) }, analogMaxBox));
            feedback = ToolFields.Help("");
            feedback.Name = "feedback";
            ToolFields.Row(fields, "", feedback);
            // Filled once the rows exist, keeping the saved key so that saving without touching
            // the box stores it unchanged.
            FillDevices(initialConditions.DeviceKey);

            // DialogResult.None stops the button from closing the form by itself; only Save sets
            // OK, and only after the zone passes. Because it is also the AcceptButton, Enter goes
            // through Save too.
            okButton = EditorDialogs.Button(T("保存", "Save"), DialogResult.None);
            okButton.Name = "okButton";
            okButton.Click += delegate { Save(); };
            Button cancel = EditorDialogs.Button(T("取消", "Cancel"), DialogResult.Cancel);
            AcceptButton = okButton;
            CancelButton = cancel;
            EditorDialogs.Frame(this, body, EditorDialogs.Actions(okButton, cancel),
                T("所有填写的条件都满足时才生效；留空的条件不限制。", "Every condition filled in must hold; empty ones do not limit."), null);
            // Wired only now because Changed writes to feedback and okButton, which must exist
            // first. The explicit call then sets the initial enabled state.
            analogBox.CheckedChanged += delegate { Changed(); };
            analogMinBox.ValueChanged += delegate { Changed(); };
            analogMaxBox.ValueChanged += delegate { Changed(); };
            Changed();
            EditorDialogs.ResumeChildLayouts(this);
            ResumeLayout(true);
        }

        /// <summary>
        /// Any mode other than the four named ones shows the run-mode text. After normalization
        /// that can only be Legacy.
        /// </summary>
        private static string ModeName(string mode)
        {
            if (mode == ActivatorModes.ShortPress) return T("短按后运行", "Short press");
            if (mode == ActivatorModes.LongPress) return T("长按后运行", "Long press");
            if (mode == ActivatorModes.DoubleTap) return T("双击后运行", "Double tap");
            if (mode == ActivatorModes.WhileHeld) return T("按住期间运行", "While held");
            return T("按运行模式（按一下或按住）", "By run mode (press or hold)");
        }

        /// <summary>
        /// Lists "any device" and the devices the refresh callback reports. A chosen key that is
        /// no longer reported stays listed, so saving keeps it.
        /// </summary>
        private void FillDevices(string selectedKey)
        {
            // Entry 0 is "any device", whose Id is the empty string, and it is the default
            // selection.
            deviceBox.Items.Clear();
            deviceBox.Items.Add(new LayerChoice("", T("任意设备", "Any device")));
            deviceBox.SelectedIndex = 0;
            // An empty key is not passed on to be kept. Otherwise it would come back as an extra
            // "not found" row beside "any device".
            foreach (LayerChoice device in ReportedDevices(refreshDevices, selectedKey == "" ? new string[0] : new[] { selectedKey }))
            {
                deviceBox.Items.Add(device);
                // Matched without regard to case, like the HashSet in ReportedDevices. Keys are
                // unique in the list, so at most one row matches.
                if (string.Equals(device.Id, selectedKey, StringComparison.OrdinalIgnoreCase)) deviceBox.SelectedIndex = deviceBox.Items.Count - 1;
            }
        }

        /// <summary>
        /// One entry for each device key the identity refresh reports, then one for each kept key
        /// it no longer reports. A refresh that fails is logged and lists the kept keys alone.
        /// </summary>
        internal static List<LayerChoice> ReportedDevices(Func<DeviceInventorySnapshot> refresh, IEnumerable<string> keptKeys)
        {
            List<LayerChoice> devices = new List<LayerChoice>();
            DeviceInventorySnapshot snapshot = null;
            try
            {
                // A throwing callback is logged and leaves snapshot null, so the list holds only
                // the kept keys.
                if (refresh != null) snapshot = refresh();
            }
            catch (Exception ex)
            {
                AppLog.Write("Device identity refresh for a dialog failed", ex);
            }
            HashSet<string> listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DeviceInventoryItem item in snapshot == null ? new List<DeviceInventoryItem>() : snapshot.Items)
            {
                // Null items and blank keys are skipped. A key seen again, in any letter case, is
                // skipped too, so its first item decides the row's text.
                if (item == null || string.IsNullOrWhiteSpace(item.DeviceKey) || !listed.Add(item.DeviceKey)) continue;
                // Two pads of one model share a display name; the key the device manager shows
                // tells them apart, first so that a narrow box still shows it.
                string name = string.IsNullOrWhiteSpace(item.DisplayName) ? item.DeviceKey : item.DeviceKey + " · " + item.DisplayName;
                if (!item.Present) name += T("（未连接）", " (not connected)");
                devices.Add(new LayerChoice(item.DeviceKey, name));
            }
            foreach (string key in keptKeys)
            {
                // A kept key the refresh already listed is not repeated. Only keys it missed get
                // the "not found" row.
                if (listed.Add(key)) devices.Add(new LayerChoice(key, key + T("（未找到）", " (not found)")));
            }
            return devices;
        }

        private string ChosenDeviceKey()
        {
            // No selection counts as "any device".
            LayerChoice choice = deviceBox.SelectedItem as LayerChoice;
            return choice == null ? "" : choice.Id;
        }

        /// <summary>
        /// Enables the zone fields with the zone, and refuses a zone whose minimum passes its
        /// maximum.
        /// </summary>
        private void Changed()
        {
            // Disabled zone fields keep their values, and Save stores them even when the zone is
            // off.
            foreach (Control control in new Control[] { analogControlBox, analogDirectionBox, analogMinBox, analogMaxBox })
                control.Enabled = analogBox.Checked;
            // Equal bounds such as 60–60 are accepted. Only a minimum above the maximum is
            // refused, and only while the zone is on.
            bool backward = analogBox.Checked && analogMinBox.Value > analogMaxBox.Value;
            feedback.Text = backward ? T("范围的最小值不能大于最大值。", "The zone's minimum cannot pass its maximum.") : "";
            feedback.ForeColor = backward ? Color.Firebrick : EditorTheme.Muted;
            okButton.Enabled = !backward;
        }

        private void Save()
        {
            // Re-run on the current values so a backward zone can never be stored, whatever way
            // Save was reached.
            Changed();
            if (!okButton.Enabled) return;
            if (activator != null)
            {
                // A clone of the working copy, so the Mode and any other kept fields pass through
                // while only the three times are replaced.
                ActivatorConfig result = activator.Clone();
                result.ShortPressMaxMs = (int)shortPressBox.Value;
                result.LongPressMs = (int)longPressBox.Value;
                result.DoubleTapWindowMs = (int)doubleTapBox.Value;
                SelectedActivator = result;
            }
            MacroConditionConfig conditions = initialConditions.Clone();
            // Trimmed as Normalize would trim them, so whitespace alone saves as an empty,
            // non-limiting condition.
            conditions.ForegroundProcessName = processBox.Text.Trim();
            conditions.ForegroundTitleContains = titleBox.Text.Trim();
            conditions.DeviceKey = ChosenDeviceKey();
            conditions.Analog.Enabled = analogBox.Checked;
            // Math.Max guards against a -1 selection, which would otherwise index outside
            // AnalogControls.
            conditions.Analog.Control = AnalogControls[Math.Max(0, analogControlBox.SelectedIndex)];
            conditions.Analog.Direction = (AnalogConditionDirection)Math.Max(0, analogDirectionBox.SelectedIndex);
            conditions.Analog.MinimumPercent = (int)analogMinBox.Value;
            conditions.Analog.MaximumPercent = (int)analogMaxBox.Value;
            SelectedConditions = conditions;
            // DialogResult is set to OK before Close, so the caller of ShowDialog sees OK and
            // reads the two properties.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
