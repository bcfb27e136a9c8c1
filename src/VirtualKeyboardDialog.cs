using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace InputStitch
{
    /// <summary>
    /// The on-screen keyboard with the mouse diagram beside it. In step mode it picks one key or
    /// button, or several for a chord (SelectedInputs, in click order). In trigger mode it picks
    /// a shortcut (SelectedTrigger): Ctrl, Shift, Alt and Win count as modifiers, one main key or
    /// mouse button completes it, and a physical key press with its modifiers is taken too.
    /// </summary>
    internal sealed class VirtualKeyboardDialog : Form
    {
        /// <summary>Keys the keyboard sends with the extended flag, as the hardware reports them.</summary>
        private static readonly int[] ExtendedKeys =
        {
            0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x2C, 0x2D, 0x2E, 0x5B, 0x5C, 0x5D, 0x6F, 0x90, 0xA3, 0xA5
        };
        /// <summary>The layout is 23 key units wide and 6.5 high: main block, navigation, numpad.</summary>
        private const float LayoutWidth = 23f, LayoutHeight = 6.5f;

        private readonly bool triggerMode;
        private readonly List<InputSpec> selection = new List<InputSpec>();
        private readonly Dictionary<Button, RectangleF> keyBounds = new Dictionary<Button, RectangleF>();
        private readonly Panel keyboard;
        private readonly MouseInputDiagram mouse;
        private readonly Label selectionText;
        private readonly Button clear;
        private readonly Button ok;

        internal VirtualKeyboardDialog(bool triggerMode, IList<InputSpec> initial, string description, string title)
        {
            SuspendLayout();
            this.triggerMode = triggerMode;
            Text = title ?? (triggerMode ? TextFor("选择触发键", "Choose shortcut") : TextFor("选择按键", "Choose input"));
            Font = EditorTheme.BodyFont();
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(1100, 480);
            MinimumSize = new Size(900, 440);
            // Key presses reach OnKeyDown first only where they are taken as a shortcut.
            KeyPreview = triggerMode;

            TableLayoutPanel body = new TableLayoutPanel { ColumnCount = 2, RowCount = 2, BackColor = Color.White, Padding = new Padding(8) };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            keyboard = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 12, 0) };
            keyboard.Layout += (sender, e) => PlaceKeys();
            AddKeys();
            body.Controls.Add(keyboard, 0, 0);
            mouse = new MouseInputDiagram { Dock = DockStyle.Fill, Margin = Padding.Empty };
            mouse.InputSelected += kind => Toggle(new InputSpec { Kind = kind, VirtualKey = 0 });
            body.Controls.Add(mouse, 1, 0);

            selectionText = new Label { AutoSize = true, Font = new Font(Font, FontStyle.Bold), ForeColor = EditorTheme.Accent, Margin = new Padding(0, 8, 12, 4) };
            clear = EditorDialogs.Button(TextFor("清除", "Clear"), DialogResult.None);
            clear.Click += (sender, e) => { selection.Clear(); RefreshSelection(); };
            FlowLayoutPanel status = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
            status.Controls.Add(new Label { AutoSize = true, Text = TextFor("已选择：", "Selected:"), ForeColor = EditorTheme.Muted, Margin = new Padding(0, 8, 6, 4) });
            status.Controls.Add(selectionText);
            status.Controls.Add(clear);
            body.Controls.Add(status, 0, 1);
            body.SetColumnSpan(status, 2);

            ok = EditorDialogs.Button(TextFor("确定", "OK"), DialogResult.OK);
            Button cancel = EditorDialogs.Button(TextFor("取消", "Cancel"), DialogResult.Cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            if (initial != null)
            {
                foreach (InputSpec input in initial) selection.Add(input.Clone());
            }
            EditorDialogs.Frame(this, body, EditorDialogs.Actions(ok, cancel), description ?? (triggerMode
                ? TextFor("点击 Ctrl、Shift、Alt、Win 和一个主键或鼠标按钮组成触发键；也可以直接按下组合键。", "Click Ctrl, Shift, Alt or Win with one main key or mouse button, or press the shortcut directly.")
                : TextFor("点击一个键或鼠标按钮；依次点击多个键组成组合键，执行时按顺序按下、倒序松开。", "Click a key or mouse button. Click several keys for a combination: pressed in order, released in reverse.")), null);
            EditorDialogs.PrepareWindow(this);
            RefreshSelection();
            // Focus starts on OK rather than on the first mouse button, which would look chosen.
            // With nothing chosen OK is disabled, and under Mono a disabled focus loses the keys
            // pressed as the shortcut, so Cancel takes the focus then.
            ActiveControl = ok.Enabled ? ok : cancel;
            ResumeLayout(true);
        }

        /// <summary>The chosen keys and buttons in click order (step mode).</summary>
        internal List<InputSpec> SelectedInputs
        {
            get { return selection.ConvertAll(input => input.Clone()); }
        }

        /// <summary>
        /// The shortcut (trigger mode): the last main key or button chosen, or with none the last
        /// modifier key alone; every other modifier becomes a flag.
        /// </summary>
        internal TriggerSpec SelectedTrigger
        {
            get
            {
                if (selection.Count == 0) return null;
                InputSpec main = selection.FindLast(input => ModifierMask(input) == 0) ?? selection[selection.Count - 1];
                int mask = 0;
                foreach (InputSpec input in selection)
                {
                    if (!ReferenceEquals(input, main)) mask |= ModifierMask(input);
                }
                // A modifier used as the main key is not also its own flag, as in the main
                // window's capture: Ctrl alone is a bare Ctrl trigger.
                mask &= ~ModifierMask(main);
                return new TriggerSpec
                {
                    Kind = main.Kind,
                    VirtualKey = main.VirtualKey,
                    Extended = main.Extended,
                    // Only Enter tells its two keys apart by the extended flag.
                    MatchExtended = main.Kind == InputKind.Keyboard && main.VirtualKey == (int)Keys.Enter,
                    Ctrl = (mask & ModifierSafetyPolicy.Ctrl) != 0,
                    Shift = (mask & ModifierSafetyPolicy.Shift) != 0,
                    Alt = (mask & ModifierSafetyPolicy.Alt) != 0,
                    Win = (mask & ModifierSafetyPolicy.Win) != 0
                };
            }
        }

        /// <summary>
        /// A trigger as the keys that show it on the keyboard: the left Ctrl, Shift, Alt and Win
        /// for its flags, then its own key or button. A gamepad trigger, or none, gives an empty
        /// list.
        /// </summary>
        internal static List<InputSpec> InputsFromTrigger(TriggerSpec trigger)
        {
            List<InputSpec> inputs = new List<InputSpec>();
            if (trigger == null || trigger.Kind == InputKind.Gamepad) return inputs;
            if (trigger.Ctrl) inputs.Add(KeyInput((int)Keys.LControlKey));
            if (trigger.Shift) inputs.Add(KeyInput((int)Keys.LShiftKey));
            if (trigger.Alt) inputs.Add(KeyInput((int)Keys.LMenu));
            if (trigger.Win) inputs.Add(KeyInput((int)Keys.LWin));
            // An Enter whose extended flag the trigger does not require is the main Enter.
            inputs.Add(new InputSpec
            {
                Kind = trigger.Kind,
                VirtualKey = trigger.VirtualKey,
                Extended = trigger.Extended && (trigger.VirtualKey != (int)Keys.Enter || trigger.MatchExtended)
            });
            return inputs;
        }

        /// <summary>
        /// The steps of a chord built from one step's settings: taps press every input in order,
        /// hold for the step's hold time and release in reverse; Down presses in order and Up
        /// releases in reverse. Wheel steps, which cannot be held, tap in their place. Only the
        /// last step waits the step's wait.
        /// </summary>
        internal static List<MacroStep> BuildChordSteps(IList<InputSpec> inputs, MacroStep template)
        {
            List<MacroStep> steps = new List<MacroStep>();
            if (template.Action != MacroAction.Up)
            {
                foreach (InputSpec input in inputs)
                {
                    bool tapOnly = template.Action == MacroAction.Tap && !InputSender.IsHoldable(input);
                    steps.Add(ChordStep(template, input, tapOnly ? MacroAction.Tap : MacroAction.Down));
                }
                if (template.Action == MacroAction.Tap && steps.Count > 0) steps[steps.Count - 1].DelayMs = template.HoldMs;
            }
            if (template.Action != MacroAction.Down)
            {
                for (int i = inputs.Count - 1; i >= 0; i--)
                {
                    if (InputSender.IsHoldable(inputs[i])) steps.Add(ChordStep(template, inputs[i], MacroAction.Up));
                }
            }
            if (steps.Count > 0)
            {
                MacroStep last = steps[steps.Count - 1];
                last.DelayMs = template.DelayMs;
                last.RandomDelay = template.RandomDelay;
            }
            return steps;
        }

        internal static string FormatKeyboardInput(InputSpec input)
        {
            return InputNames.FormatInput(input);
        }

        internal static string TextFor(string zh, string en)
        {
            return EditorDialogs.T(zh, en);
        }

        /// <summary>
        /// Puts a narrow arrow beside button whose menu offers the two ways to choose: the
        /// keyboard and mouse diagram, or pressing the real input. The arrow follows the button's
        /// height and enabled state.
        /// </summary>
        internal static FlowLayoutPanel WithDropDown(Button button, EventHandler capture, EventHandler pick)
        {
            EditorButton arrow = new EditorButton { Text = "▾", CompactText = true, Margin = new Padding(2, 0, 0, 0), Size = new Size(28, Math.Max(32, button.Height)) };
            ToolStripMenuItem diagram = new ToolStripMenuItem("", null, pick);
            ToolStripMenuItem press = new ToolStripMenuItem("", null, capture);
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.AddRange(new ToolStripItem[] { diagram, press });
            // Texts are set on each opening, so a language change shows at once.
            menu.Opening += delegate
            {
                diagram.Text = TextFor("键盘 / 鼠标图…", "Keyboard / mouse…");
                press.Text = TextFor("实际按键录入…", "Press a key…");
                EditorTheme.Menu(menu, button.Font);
            };
            arrow.AccessibleName = TextFor("更多选择方式", "More ways to choose");
            arrow.Click += delegate { menu.Show(arrow, new Point(0, arrow.Height)); };
            arrow.Disposed += delegate { menu.Dispose(); };
            button.SizeChanged += delegate { arrow.Height = button.Height; };
            button.EnabledChanged += delegate { arrow.Enabled = button.Enabled; };
            button.Margin = Padding.Empty;
            FlowLayoutPanel panel = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty };
            panel.Controls.Add(button);
            panel.Controls.Add(arrow);
            return panel;
        }

        /// <summary>
        /// In trigger mode a pressed key becomes the shortcut with the modifiers held with it.
        /// Enter, Escape, Tab and the arrows stay with the dialog; they are chosen by clicking.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!triggerMode || ModifierSafetyPolicy.IsModifierVirtualKey((int)e.KeyCode)) return;
            selection.Clear();
            if (e.Control) selection.Add(KeyInput((int)Keys.LControlKey));
            if (e.Shift) selection.Add(KeyInput((int)Keys.LShiftKey));
            if (e.Alt) selection.Add(KeyInput((int)Keys.LMenu));
            selection.Add(KeyInput((int)e.KeyCode));
            RefreshSelection();
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        private static MacroStep ChordStep(MacroStep template, InputSpec input, MacroAction action)
        {
            MacroStep step = template.Clone();
            step.Action = action;
            step.Kind = input.Kind;
            step.VirtualKey = input.VirtualKey;
            step.ScanCode = input.ScanCode;
            step.Extended = input.Extended;
            step.GamepadControl = input.GamepadControl;
            step.GamepadX = input.GamepadX;
            step.GamepadY = input.GamepadY;
            step.GamepadValue = input.GamepadValue;
            step.DelayMs = 0;
            step.RandomDelay = false;
            return step;
        }

        private static InputSpec KeyInput(int virtualKey)
        {
            return new InputSpec { Kind = InputKind.Keyboard, VirtualKey = virtualKey, Extended = Array.IndexOf(ExtendedKeys, virtualKey) >= 0 };
        }

        private static int ModifierMask(InputSpec input)
        {
            return input.Kind == InputKind.Keyboard ? ModifierSafetyPolicy.ModifierMaskForKey(input.VirtualKey) : 0;
        }

        /// <summary>
        /// The same key or button: a generic Shift, Ctrl or Alt is the same as either side's, and
        /// the two Enters differ by the extended flag.
        /// </summary>
        private static bool Same(InputSpec a, InputSpec b)
        {
            if (a.Kind != b.Kind) return false;
            if (a.Kind != InputKind.Keyboard) return true;
            return (ModifierSafetyPolicy.VirtualKeysMatch(a.VirtualKey, b.VirtualKey) || ModifierSafetyPolicy.VirtualKeysMatch(b.VirtualKey, a.VirtualKey))
                && (a.VirtualKey != (int)Keys.Enter || a.Extended == b.Extended);
        }

        /// <summary>
        /// A chosen key is chosen again to drop it. In trigger mode a new modifier replaces the
        /// other side's key of the same modifier, and a new main key or button replaces the old.
        /// </summary>
        private void Toggle(InputSpec input)
        {
            if (selection.RemoveAll(chosen => Same(chosen, input)) == 0)
            {
                if (triggerMode)
                {
                    int mask = ModifierMask(input);
                    selection.RemoveAll(chosen => ModifierMask(chosen) == mask);
                }
                selection.Add(input);
            }
            RefreshSelection();
        }

        private void RefreshSelection()
        {
            foreach (Button key in keyBounds.Keys)
            {
                bool chosen = selection.Exists(input => Same(input, (InputSpec)key.Tag));
                key.BackColor = chosen ? EditorTheme.Selection : Color.White;
                key.ForeColor = chosen ? EditorTheme.Accent : EditorTheme.Ink;
            }
            mouse.SetSelections(selection);
            selectionText.Text = selection.Count == 0 ? TextFor("未选择", "Nothing selected")
                : triggerMode ? InputNames.FormatTrigger(SelectedTrigger)
                : string.Join(" + ", selection.ConvertAll(FormatKeyboardInput).ToArray());
            ok.Enabled = clear.Enabled = selection.Count > 0;
        }

        /// <summary>
        /// A US layout in key units: function row, main block with the wide keys, the
        /// navigation block and the numpad, whose Enter is the extended one.
        /// </summary>
        private void AddKeys()
        {
            AddKey(0, 0, (int)Keys.Escape, 1, 1);
            for (int i = 0; i < 12; i++) AddKey(2 + i + i / 4 * 0.5f, 0, (int)Keys.F1 + i, 1, 1);
            Run(15.5f, 0, 0x2C, 0x91, 0x13);
            float x = Run(0, 1.5f, 0xC0, 0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x30, 0xBD, 0xBB);
            AddKey(x, 1.5f, (int)Keys.Back, 2, 1);
            Run(15.5f, 1.5f, 0x2D, 0x24, 0x21);
            Run(19, 1.5f, 0x90, 0x6F, 0x6A, 0x6D);
            AddKey(0, 2.5f, (int)Keys.Tab, 1.5f, 1);
            x = Run(1.5f, 2.5f, 0x51, 0x57, 0x45, 0x52, 0x54, 0x59, 0x55, 0x49, 0x4F, 0x50, 0xDB, 0xDD);
            AddKey(x, 2.5f, 0xDC, 1.5f, 1);
            Run(15.5f, 2.5f, 0x2E, 0x23, 0x22);
            Run(19, 2.5f, 0x67, 0x68, 0x69);
            AddKey(22, 2.5f, 0x6B, 1, 2);
            AddKey(0, 3.5f, (int)Keys.CapsLock, 1.75f, 1);
            x = Run(1.75f, 3.5f, 0x41, 0x53, 0x44, 0x46, 0x47, 0x48, 0x4A, 0x4B, 0x4C, 0xBA, 0xDE);
            AddKey(x, 3.5f, (int)Keys.Enter, 2.25f, 1);
            Run(19, 3.5f, 0x64, 0x65, 0x66);
            AddKey(0, 4.5f, 0xA0, 2.25f, 1);
            x = Run(2.25f, 4.5f, 0x5A, 0x58, 0x43, 0x56, 0x42, 0x4E, 0x4D, 0xBC, 0xBE, 0xBF);
            AddKey(x, 4.5f, 0xA1, 2.75f, 1);
            AddKey(16.5f, 4.5f, (int)Keys.Up, 1, 1);
            Run(19, 4.5f, 0x61, 0x62, 0x63);
            AddKey(new InputSpec { Kind = InputKind.Keyboard, VirtualKey = (int)Keys.Enter, Extended = true }, new RectangleF(22, 4.5f, 1, 2));
            x = 0;
            foreach (int key in new[] { 0xA2, 0x5B, 0xA4 }) x = AddKey(x, 5.5f, key, 1.25f, 1);
            x = AddKey(x, 5.5f, (int)Keys.Space, 6.25f, 1);
            foreach (int key in new[] { 0xA5, 0x5C, 0x5D, 0xA3 }) x = AddKey(x, 5.5f, key, 1.25f, 1);
            Run(15.5f, 5.5f, 0x25, 0x28, 0x27);
            AddKey(19, 5.5f, 0x60, 2, 1);
            AddKey(21, 5.5f, 0x6E, 1, 1);
        }

        /// <summary>Adds one-unit keys from x along the row; returns where the row goes on.</summary>
        private float Run(float x, float y, params int[] keys)
        {
            foreach (int key in keys) x = AddKey(x, y, key, 1, 1);
            return x;
        }

        private float AddKey(float x, float y, int virtualKey, float width, float height)
        {
            AddKey(KeyInput(virtualKey), new RectangleF(x, y, width, height));
            return x + width;
        }

        private void AddKey(InputSpec input, RectangleF bounds)
        {
            // Named by virtual key, with "e" for the extended Enter, so a key can be found by name.
            Button key = new EditorButton
            {
                CompactText = true,
                Text = CapText(input),
                Tag = input,
                TabStop = false,
                Margin = Padding.Empty,
                Name = "key" + input.VirtualKey.ToString("X2") + (input.VirtualKey == (int)Keys.Enter && input.Extended ? "e" : "")
            };
            key.AccessibleName = FormatKeyboardInput(input);
            key.Click += (sender, e) => Toggle(((InputSpec)key.Tag).Clone());
            keyBounds.Add(key, bounds);
            keyboard.Controls.Add(key);
        }

        /// <summary>
        /// What a key cap shows: the key's name, shortened where it is too long for one key.
        /// </summary>
        private static string CapText(InputSpec input)
        {
            switch ((Keys)input.VirtualKey)
            {
                case Keys.PrintScreen: return "PrtSc";
                case Keys.Scroll: return "ScrLk";
                case Keys.NumLock: return "NumLk";
                case Keys.CapsLock: return "Caps";
                case Keys.Insert: return "Ins";
                case Keys.Delete: return "Del";
                case Keys.PageUp: return "PgUp";
                case Keys.PageDown: return "PgDn";
                // The numpad's tall keys: their place says they are the numpad's.
                case Keys.Add: return "+";
                case Keys.Enter: return "Enter";
            }
            return FormatKeyboardInput(input);
        }

        /// <summary>
        /// Scales the layout to the panel with square units, centred, leaving a 2 px gap around
        /// each key.
        /// </summary>
        private void PlaceKeys()
        {
            float unit = Math.Max(4, Math.Min(keyboard.ClientSize.Width / LayoutWidth, keyboard.ClientSize.Height / LayoutHeight));
            float left = (keyboard.ClientSize.Width - unit * LayoutWidth) / 2, top = (keyboard.ClientSize.Height - unit * LayoutHeight) / 2;
            foreach (KeyValuePair<Button, RectangleF> key in keyBounds)
            {
                RectangleF b = key.Value;
                key.Key.Bounds = Rectangle.Round(new RectangleF(left + b.X * unit + 2, top + b.Y * unit + 2, b.Width * unit - 4, b.Height * unit - 4));
            }
        }
    }
}
