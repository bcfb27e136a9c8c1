/*
 * Edits a timer hotkey rule in a modal form: a hotkey picker plus a grid that gives each timer
 * state (ready, running, paused) a run command, a reset flag and a display command. The
 * constructor works on a clone of the given rule. The hotkey picker writes straight into that
 * draft, while the grid choices are read back only when OK is clicked. Changed checks the hotkey
 * after each hotkey edit and enables OK only when its error text is empty. Describe turns one
 * state's step into a short label for display elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace InputStitch {
    internal sealed class TimerShortcutDialog : Form {
        private readonly TimerShortcutRule draft;
        private readonly Func<TriggerSpec, string> validate;
        private readonly Button save;
        private readonly Label feedback;
        internal TimerShortcutRule Result { get; private set; }
        private static string T(string zh, string en) { return ToolFields.T(zh, en); }
        /// <summary>
        /// Each array is indexed by grid row: 0 is Ready, 1 is Running, 2 is Paused.
        /// </summary>
        private readonly ComboBox[] run = new ComboBox[3];
        private readonly ComboBox[] visibility = new ComboBox[3];
        private readonly CheckBox[] reset = new CheckBox[3];
        internal TimerShortcutDialog(TimerShortcutRule initial, Func<TriggerSpec, string> validator) {
            SuspendLayout();
            // Cloning leaves the caller's rule unchanged if the dialog is cancelled, and a null
            // initial rule starts from a new default rule.
            draft = (initial??new TimerShortcutRule()).Clone(); validate = validator;
            Text = T("自定义计时快捷键","Custom timer hotkey");
            Font = EditorTheme.BodyFont(); AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F,96F); ClientSize = new Size(780,390);
            MinimumSize = new Size(700,350);
            StartPosition = FormStartPosition.CenterParent; MinimizeBox=MaximizeBox=false;
            Panel content = new Panel();
            content.SuspendLayout();
            TableLayoutPanel page = ToolFields.Page(content);
            ToolFields.Row(page, T("快捷键","Hotkey"),
                ToolFields.Shortcut(this,"timerRuleHotkey", () => draft.Hotkey,
                    key => draft.Hotkey = key, Changed));
            TableLayoutPanel table = new TableLayoutPanel { AutoSize=true, Dock=DockStyle.Top,
                ColumnCount=4, RowCount=4 };
            table.SuspendLayout();
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
            string[] headings = { T("计时状态","Timer state"), T("计时动作","Timer action"),
                T("先归零","Reset first"), T("显示动作","Display action") };
            for (int i=0;i<4;i++) {
                table.Controls.Add(new Label { Text=headings[i], AutoSize=true,
                    Margin=new Padding(4,4,12,8) }, i, 0);
            }
            // This Ready, Running, Paused order must match the array in CaptureRule, so that row i
            // is written back to the same step it was loaded from.
            TimerControlStep[] steps = { draft.Ready, draft.Running, draft.Paused };
            string[] labels = { T("未开始","Ready"), T("计时中","Running"),
                T("已暂停","Paused") };
            for (int row=0;row<3;row++) {
                table.Controls.Add(new Label { Text=labels[row], AutoSize=true,
                    Anchor=AnchorStyles.Left, Margin=new Padding(4,6,12,6) }, 0, row+1);
                run[row]=new EditorChoice { DropDownStyle=ComboBoxStyle.DropDownList,
                    Name="timerRuleRun"+row };
                // The combo index is cast to and from TimerRunCommand, so the item order must
                // follow that enum's numeric values.
                run[row].Items.AddRange(new object[]{ T("保持","Keep"),
                    T("开始 / 继续","Start / resume"), T("暂停","Pause"),
                    T("开始 / 暂停切换","Toggle start/pause") });
                run[row].SelectedIndex=(int)steps[row].Run;
                reset[row]=ToolFields.Check(""); reset[row].Name="timerRuleReset"+row;
                reset[row].Checked=steps[row].Reset;
                visibility[row]=new EditorChoice { DropDownStyle=ComboBoxStyle.DropDownList,
                    Name="timerRuleVisibility"+row };
                // As with the run combo, the item order must follow TimerVisibilityCommand's
                // numeric values, because SelectedIndex is cast directly.
                visibility[row].Items.AddRange(new object[]{ T("保持","Keep"),
                    T("显示","Show"), T("隐藏","Hide"), T("显隐切换","Toggle visibility") });
                visibility[row].SelectedIndex=(int)steps[row].Visibility;
                table.Controls.Add(run[row],1,row+1); table.Controls.Add(reset[row],2,row+1);
                table.Controls.Add(visibility[row],3,row+1);
            }
            ToolFields.Row(page,"",table);
            feedback=ToolFields.Help(""); ToolFields.Row(page,"",feedback);
            // DialogResult.None stops the button from closing the form by itself, so the click
            // handler decides whether to close after validating.
            save=EditorDialogs.Button(T("确定","OK"),DialogResult.None);
            Button cancel=EditorDialogs.Button(Localizer.T("取消"),DialogResult.Cancel);
            AcceptButton=save; CancelButton=cancel;
            // Validation runs again here, and Result is set only if the hotkey passes at the
            // moment of saving.
            save.Click += (_, __) => { Changed(); if (!save.Enabled) return;
                Result=CaptureRule(); DialogResult=DialogResult.OK; Close(); };
            EditorDialogs.Frame(this,content,EditorDialogs.Actions(save,cancel),
                T("按当前状态执行：先归零，再处理计时，最后处理显示。",
                  "For the current state: reset first, then apply timing and display actions."), null);
            Changed(); EditorDialogs.ResumeChildLayouts(this); ResumeLayout(true);
        }
        private TimerShortcutRule CaptureRule() {
            // The hotkey comes from the draft, and the three steps of the copy are overwritten
            // from the current grid selections.
            TimerShortcutRule rule=draft.Clone();
            TimerControlStep[] steps={rule.Ready,rule.Running,rule.Paused};
            for (int i=0;i<3;i++) {
                steps[i].Run=(TimerRunCommand)run[i].SelectedIndex;
                steps[i].Reset=reset[i].Checked;
                steps[i].Visibility=(TimerVisibilityCommand)visibility[i].SelectedIndex;
            }
            return rule;
        }
        private void Changed() {
            // The hotkey field can report a change before save exists during construction. This
            // check skips those early calls, and the Changed call at the end of the constructor
            // does the first real check.
            if (save==null) return;
            // A missing or malformed hotkey gets a local message. Otherwise the external
            // validator's text is used, and an empty string means the hotkey is accepted.
            string error=draft.Hotkey==null||!ToolFields.ValidShortcut(draft.Hotkey) ?
                T("请选择快捷键。","Choose a hotkey.") :
                validate==null ? "" : validate(draft.Hotkey);
            feedback.Text=error; feedback.ForeColor=Color.Firebrick; save.Enabled=error.Length==0;
        }
        internal static string Describe(TimerControlStep step) {
            List<string> parts = new List<string>();
            if (step.Reset) parts.Add(T("归零","Reset"));
            // Any run value other than Keep, Start or Pause is labelled Start/pause, and the same
            // fallback applies to visibility below. For example, Reset with Start and a Keep
            // display gives "Reset + Start".
            if (step.Run!=TimerRunCommand.Keep) parts.Add(step.Run==TimerRunCommand.Start ? T("开始","Start") :
                step.Run==TimerRunCommand.Pause ? T("暂停","Pause") : T("开始/暂停","Start/pause"));
            if (step.Visibility!=TimerVisibilityCommand.Keep) parts.Add(step.Visibility==
                TimerVisibilityCommand.Show ? T("显示","Show") :
                step.Visibility==TimerVisibilityCommand.Hide ? T("隐藏","Hide") : T("显隐切换","Show/hide"));
            // With no reset and both commands on Keep, the list is empty, and the label falls back
            // to the single word Keep.
            return parts.Count == 0 ? T("保持","Keep") : string.Join(" + ", parts.ToArray());
        }
    }
}
