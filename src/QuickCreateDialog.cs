/*
 * Offers ready-made macros and turns one into a MacroDefinition through a short form.
 * QuickTemplate holds a two-language title and description, a run mode, an infinite flag and its
 * starting steps, and All is the fixed list the chooser shows. QuickCreateDialog takes one
 * template and the main form. It lets the user name the macro and set a trigger, either by live
 * capture through the owner or by picking keys in the keyboard dialog. After every change it calls
 * Changed, which decides whether Create is allowed. Create checks again, builds the macro from the
 * name, a copy of the trigger and the template's settings, and closes with OK.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace InputStitch
{
    /// <summary>
    /// A starting point offered by the new-macro chooser: a name, how the macro runs, and the
    /// steps it begins with. The steps are copied for each new macro.
    /// </summary>
    internal sealed class QuickTemplate
    {
        /// <summary>
        /// Both languages are stored, and Title and Description pass both to EditorDialogs.T on
        /// every read, so the text shown depends on what that call returns at the time.
        /// </summary>
        private readonly string chineseTitle;
        private readonly string englishTitle;
        private readonly string chineseDescription;
        private readonly string englishDescription;
        /// <summary>
        /// Only CreateSteps reads these steps, and it hands out clones, never the array or its
        /// elements.
        /// </summary>
        private readonly MacroStep[] steps;

        internal readonly TriggerRunMode RunMode;
        /// <summary>
        /// Only matters with Toggle, where it chooses between start/stop and one run per press;
        /// DescribeRun ignores it for Hold.
        /// </summary>
        internal readonly bool Infinite;

        private QuickTemplate(string zhTitle, string enTitle, string zhDescription, string enDescription,
            TriggerRunMode runMode, bool infinite, params MacroStep[] templateSteps)
        {
            chineseTitle = zhTitle;
            englishTitle = enTitle;
            chineseDescription = zhDescription;
            englishDescription = enDescription;
            RunMode = runMode;
            Infinite = infinite;
            steps = templateSteps;
        }

        internal string Title
        {
            get { return EditorDialogs.T(chineseTitle, englishTitle); }
        }

        internal string Description
        {
            get { return EditorDialogs.T(chineseDescription, englishDescription); }
        }

        /// <summary>
        /// The chooser's entries, in the order it lists them.
        /// </summary>
        internal static readonly QuickTemplate[] All =
        {
            new QuickTemplate("按键连发", "Key repeat",
                "按住触发键时反复按 A 键，松开即停止。", "Taps A over and over while the shortcut is held.",
                TriggerRunMode.Hold, true,
                new MacroStep { VirtualKey = 0x41, HoldMs = 30, DelayMs = 50 }),
            new QuickTemplate("自动点击", "Auto click",
                "按一下开始连续点击鼠标左键，再按一下停止。", "Clicks the left mouse button until the shortcut is pressed again.",
                TriggerRunMode.Toggle, true,
                new MacroStep { Kind = InputKind.MouseLeft, VirtualKey = 0, HoldMs = 20, DelayMs = 80 }),
            new QuickTemplate("组合键", "Key combination",
                "按一下触发键，发送一次 Ctrl + C。", "Sends Ctrl + C once for each press of the shortcut.",
                TriggerRunMode.Toggle, false,
                new MacroStep { Action = MacroAction.Down, VirtualKey = VirtualKeys.VK_LCONTROL, DelayMs = 20 },
                new MacroStep { VirtualKey = 0x43, HoldMs = 30, DelayMs = 20 },
                new MacroStep { Action = MacroAction.Up, VirtualKey = VirtualKeys.VK_LCONTROL, DelayMs = 0 }),
            new QuickTemplate("手柄连发", "Gamepad repeat",
                "按住触发键时，虚拟手柄反复按 A 键。", "Taps the virtual gamepad's A button while the shortcut is held.",
                TriggerRunMode.Hold, true,
                new MacroStep { Kind = InputKind.Gamepad, VirtualKey = 0, GamepadControl = GamepadControl.South, HoldMs = 40, DelayMs = 60 }),
            new QuickTemplate("空白宏", "Blank macro",
                "只有一个按 A 的步骤，之后在编辑器中修改。", "One step that taps A, to edit afterwards.",
                TriggerRunMode.Toggle, false,
                new MacroStep())
        };

        /// <summary>
        /// Builds a new list on each call, with one clone per template step in template order.
        /// </summary>
        internal List<MacroStep> CreateSteps()
        {
            List<MacroStep> copies = new List<MacroStep>();
            foreach (MacroStep step in steps) copies.Add(step.Clone());
            return copies;
        }
    }

    /// <summary>
    /// The short form that makes a macro from a template: its name and trigger, with the
    /// template's steps. Result is set only when the form is confirmed.
    /// </summary>
    internal sealed class QuickCreateDialog : Form
    {
        private readonly MainForm owner;
        private readonly QuickTemplate template;
        private readonly TextBox nameBox;
        private readonly Button captureButton;
        private readonly Button keyboardButton;
        private readonly Label triggerText;
        private readonly Label feedback;
        private readonly Button createButton;
        /// <summary>
        /// Stays null until a capture or a keyboard pick supplies one; Create refuses to build
        /// without it.
        /// </summary>
        private TriggerSpec trigger;
        /// <summary>
        /// Set by BeginCapture and cleared in OnCaptured. While it is set, Changed leaves the
        /// capture prompt in feedback and does not ask for a shortcut.
        /// </summary>
        private bool capturing;

        internal MacroDefinition Result { get; private set; }

        private static string T(string zh, string en) { return EditorDialogs.T(zh, en); }

        internal QuickCreateDialog(MainForm captureOwner, QuickTemplate source)
        {
            SuspendLayout();
            owner = captureOwner;
            // A null template falls back to the last entry of All, the blank macro.
            template = source ?? QuickTemplate.All[QuickTemplate.All.Length - 1];
            Font = EditorTheme.BodyFont();
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            Text = T("快速新建：", "Quick create: ") + template.Title;
            ClientSize = new Size(620, 470);
            MinimumSize = new Size(520, 420);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;

            Panel body = new Panel { Dock = DockStyle.Fill };
            TableLayoutPanel fields = ToolFields.Page(body);
            nameBox = new TextBox { Dock = DockStyle.Top, Name = "quickName", Text = template.Title };
            ToolFields.Row(fields, T("宏名称", "Name"), nameBox);
            triggerText = new Label { AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 8, 10, 4) };
            captureButton = ToolFields.Button(T("按下触发键…", "Press shortcut…"));
            captureButton.Name = "quickCapture";
            // Live capture runs through the owner. Without an owner, only the keyboard picker can
            // set the trigger.
            captureButton.Enabled = owner != null;
            captureButton.Click += delegate { BeginCapture(); };
            keyboardButton = ToolFields.Button(T("键盘图…", "Keyboard…"));
            keyboardButton.Name = "quickKeyboard";
            keyboardButton.Click += delegate { ChooseOnKeyboard(); };
            ToolFields.Row(fields, T("触发键", "Shortcut"), ToolFields.Flow(triggerText, captureButton, keyboardButton));
            ToolFields.Row(fields, T("运行方式", "Runs"), ToolFields.Help(DescribeRun()));
            ListBox stepList = new ListBox { Dock = DockStyle.Top, Height = 110, IntegralHeight = false, Name = "quickSteps" };
            // The preview lists its own fresh clones; Create asks the template for another set for
            // the macro.
            foreach (MacroStep step in template.CreateSteps())
                stepList.Items.Add(InputNames.FormatAction(step.Action) + " " + InputNames.FormatInput(step));
            ToolFields.Row(fields, T("步骤", "Steps"), stepList);
            ToolFields.Row(fields, "", ToolFields.Help(template.Description + " " + T(
                "创建后可在编辑器中修改步骤、次数和触发方式。",
                "Steps, repeats and the trigger mode can be changed in the editor afterwards.")));
            feedback = ToolFields.Help("");
            feedback.Name = "quickFeedback";
            ToolFields.Row(fields, "", feedback);

            // DialogResult.None keeps the form open until Create has checked the name and
            // trigger.
            createButton = EditorDialogs.Button(T("创建宏", "Create macro"), DialogResult.None);
            createButton.Name = "quickCreate";
            createButton.Click += delegate { Create(); };
            Button cancel = EditorDialogs.Button(T("取消", "Cancel"), DialogResult.Cancel);
            AcceptButton = createButton;
            CancelButton = cancel;
            EditorDialogs.Frame(this, body, EditorDialogs.Actions(createButton, cancel),
                T("起个名字，按下启动它的触发键，即可创建。", "Name it and press the shortcut that starts it."), null);
            nameBox.TextChanged += delegate { Changed(); };
            // A capture still pending when the form closes must not call back into it.
            FormClosed += delegate { if (capturing && owner != null) owner.CancelCapture(); };
            // Run once so the label, feedback and Create button start out consistent. With the
            // template title as the name and no trigger, feedback asks for a shortcut and Create
            // is disabled.
            Changed();
            EditorDialogs.ResumeChildLayouts(this);
            ResumeLayout(true);
        }

        private string DescribeRun()
        {
            if (template.RunMode == TriggerRunMode.Hold)
                return T("按住触发键时运行，松开停止", "Runs while the shortcut is held");
            return template.Infinite
                ? T("按一下开始，再按一下停止", "Press to start, press again to stop")
                : T("每按一次运行一遍", "Runs once per press");
        }

        private void BeginCapture()
        {
            capturing = true;
            // Disabled until OnCaptured, so a second capture cannot be started while one is
            // pending.
            captureButton.Enabled = false;
            feedback.Text = T("请按下触发键（Esc 取消）。", "Press the shortcut now (Escape cancels).");
            // The owner calls OnCaptured back when the capture ends.
            owner.BeginQuickTriggerCapture(OnCaptured);
        }

        /// <summary>
        /// Called by the owner with the captured trigger, or with null when the capture was
        /// cancelled; it may arrive after the form has closed.
        /// </summary>
        private void OnCaptured(TriggerSpec captured)
        {
            // Cleared before the disposed check, so the flag is right even when the callback
            // arrives after the form has closed; controls are only touched while the form is
            // alive.
            capturing = false;
            if (IsDisposed) return;
            captureButton.Enabled = true;
            // A null result, meaning a cancelled capture, keeps whatever trigger was set before.
            if (captured != null) trigger = captured;
            Changed();
        }

        private void ChooseOnKeyboard()
        {
            // A pending capture is cancelled before the modal picker opens.
            if (capturing && owner != null) owner.CancelCapture();
            // The picker starts from the inputs of the current trigger, which may be null.
            using (VirtualKeyboardDialog picker = new VirtualKeyboardDialog(true, VirtualKeyboardDialog.InputsFromTrigger(trigger),
                T("选择启动这个宏的按键组合。", "Choose the shortcut that starts this macro."), T("触发键", "Shortcut")))
            {
                // Any answer other than OK leaves the trigger as it was.
                if (picker.ShowDialog(this) == DialogResult.OK) trigger = picker.SelectedTrigger;
            }
            Changed();
        }

        /// <summary>
        /// Shows the trigger and enables Create only with a name and a trigger; feedback says
        /// what is missing.
        /// </summary>
        private void Changed()
        {
            triggerText.Text = trigger == null ? T("（未设置）", "(not set)") : InputNames.FormatTrigger(trigger);
            string problem = null;
            if (string.IsNullOrWhiteSpace(nameBox.Text)) problem = T("请填写宏名称。", "Enter a name.");
            else if (trigger == null && !capturing) problem = T("请设置触发键。", "Set a shortcut.");
            if (!capturing) feedback.Text = problem ?? "";
            // The extra trigger check matters while capturing: problem can be null with no trigger
            // yet, and Create must still stay disabled.
            createButton.Enabled = problem == null && trigger != null;
        }

        private void Create()
        {
            // Runs the checks again instead of trusting the button's last state.
            Changed();
            if (!createButton.Enabled) return;
            MacroDefinition macro = new MacroDefinition();
            // Stored trimmed; Changed rejected only empty or whitespace names.
            macro.Name = nameBox.Text.Trim();
            // The macro gets its own copy of the trigger, not the dialog's instance.
            macro.Trigger = trigger.Clone();
            macro.RunMode = template.RunMode;
            macro.Infinite = template.Infinite;
            macro.Steps = template.CreateSteps();
            Result = macro;
            // ShowDialog returns this OK to the caller, who then reads Result.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
