/*
 * A list view that lets a checkbox change only from a click on that item's check image or from
 * Space, plus helpers that build option pages as two-column label and control grids with number
 * fields, flow rows and a hotkey chooser.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace InputStitch
{
    /// <summary>
    /// checkTarget is -2 outside WndProc, so every check change passes; -1 blocks them all; any
    /// other value lets only that item's index change.
    /// </summary>
    internal sealed class TimerPartList : ListView
    {
        private int checkTarget = -2;
        protected override void OnItemCheck(ItemCheckEventArgs e)
        {
            // Changing NewValue back to CurrentValue cancels the toggle for any item other than
            // the target.
            if (checkTarget != -2 && e.Index != checkTarget) e.NewValue = e.CurrentValue;
            base.OnItemCheck(e);
        }
        /// <summary>
        /// For messages 0x0201 and 0x0203 the low and high 16 bits of LParam are read as signed x
        /// and y, e.g. 0x00280010 gives (16, 40) and a low word of 0xFFF6 gives x = -10. Message
        /// 0x0100 with any WParam except 0x20 blocks every toggle.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            int previous = checkTarget;
            if (message.Msg == 0x0201 || message.Msg == 0x0203)
            {
                long coordinate = message.LParam.ToInt64();
                var hit = HitTest((short)(coordinate & 0xFFFF), (short)((coordinate >> 16) & 0xFFFF));
                checkTarget = hit.Item != null && (hit.Location & ListViewHitTestLocations.StateImage) != 0 ? hit.Item.Index : -1;
            }
            else if (message.Msg == 0x0100 && message.WParam.ToInt32() != 0x20) checkTarget = -1;
            // The finally block restores the earlier value, so nested messages put back the outer
            // target and the field returns to -2 afterwards.
            try { base.WndProc(ref message); } finally { checkTarget = previous; }
        }
    }

    internal static class ToolFields
    {
        internal static string T(string zh, string en) { return EditorDialogs.T(zh, en); }
        /// <summary>
        /// The grid has an auto-sized label column and a column that takes the remaining width, and
        /// it is docked to the top of the scrolling page.
        /// </summary>
        internal static TableLayoutPanel Page(ScrollableControl page)
        {
            page.BackColor = Color.White; page.Padding = new Padding(12); page.AutoScroll = true;
            var grid = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, ColumnCount = 2, RowCount = 0, Padding = new Padding(0, 0, 12, 12) };
            grid.SuspendLayout(); grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            page.Controls.Add(grid); return grid;
        }
        /// <summary>
        /// Each call adds one auto-sized row; an empty text puts the control across both columns
        /// with no label.
        /// </summary>
        internal static void Row(TableLayoutPanel grid, string text, Control control)
        {
            int row = grid.RowCount++; grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            control.Margin = new Padding(3, 5, 3, 5);
            if (text.Length == 0) { grid.Controls.Add(control, 0, row); grid.SetColumnSpan(control, 2); return; }
            grid.Controls.Add(new Label
            {
                Text = text, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Margin = new Padding(3, 8, 12, 5)
            }, 0, row);
            grid.Controls.Add(control, 1, row);
        }
        internal static Label Help(string text)
        { return new Label { Text = text, AutoSize = true, Dock = DockStyle.Fill, ForeColor = EditorTheme.Muted }; }
        internal static CheckBox Check(string text)
        { return new CheckBox { Text = text, AutoSize = true, Anchor = AnchorStyles.Left }; }
        /// <summary>
        /// Minimum and Maximum are set before Value, which is clamped into range, e.g. min 1, max
        /// 10, value 25 gives 10; any decimals above 0 step by 0.1.
        /// </summary>
        internal static NumericUpDown Number(decimal min, decimal max, decimal value, int decimals, string name)
        {
            return new NumericUpDown
            {
                Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)),
                DecimalPlaces = decimals, Increment = decimals == 0 ? 1 : 0.1m, Width = 105,
                AutoScaleMode = AutoScaleMode.None, Name = name
            };
        }
        internal static FlowLayoutPanel Flow(params Control[] controls)
        {
            var flow = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, Margin = Padding.Empty };
            flow.SuspendLayout();
            flow.Controls.AddRange(controls);
            return flow;
        }
        internal static Button Button(string text) { var button = EditorDialogs.Button(text, DialogResult.None); button.MinimumSize = new Size(76, 32); return button; }
        /// <summary>
        /// Null counts as valid and means no shortcut; otherwise only a keyboard key from 1 to 254
        /// that is not a modifier passes.
        /// </summary>
        internal static bool ValidShortcut(TriggerSpec key)
        {
            return key == null || (key.Kind == InputKind.Keyboard && key.VirtualKey > 0 && key.VirtualKey < 255 && !ModifierSafetyPolicy.IsModifierVirtualKey(key.VirtualKey));
        }
        /// <summary>
        /// Cancelling the picker returns the value that was passed in.
        /// </summary>
        internal static TriggerSpec PickHotkey(IWin32Window owner, TriggerSpec value, string title)
        {
            using (var picker = new VirtualKeyboardDialog(true, VirtualKeyboardDialog.InputsFromTrigger(value),
                T("直接按下组合键，或点击虚拟键盘选择。", "Press a shortcut, or select keys on the virtual keyboard."), title))
                return picker.ShowDialog(owner) == DialogResult.OK ? picker.SelectedTrigger : value;
        }
        /// <summary>
        /// The button text and Clear's enabled state always come from get(), so refresh shows the
        /// caller's stored value; set and changed run after every pick, even a cancelled one.
        /// </summary>
        internal static Control Shortcut(IWin32Window owner, string name, Func<TriggerSpec> get, Action<TriggerSpec> set, Action changed)
        {
            var choose = Button(""); var clear = Button(T("清除", "Clear")); choose.Name = name; clear.Name = name + "Clear";
            Action refresh = () =>
            {
                choose.Text = get() == null ? T("选择快捷键…", "Choose hotkey…") : InputNames.FormatTrigger(get());
                clear.Enabled = get() != null;
            };
            choose.Click += delegate { set(PickHotkey(owner, get(), T("选择快捷键", "Choose hotkey"))); refresh(); changed(); };
            clear.Click += delegate { set(null); refresh(); changed(); };
            refresh();
            return Flow(choose, clear);
        }
    }
}
