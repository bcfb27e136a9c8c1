/*
 * Shows a dialog that creates or edits one macro step: what input to send (keyboard key or chord,
 * mouse button or wheel, or a virtual gamepad control), whether to tap, hold or release it, how
 * long to hold, and how long to wait afterwards. The constructor builds the layout, copies the
 * source step (or defaults) into the controls while `loadingControls` is true, then clears that
 * flag and runs the update methods once. Device switches, the keyboard diagram, the mouse diagram
 * and live key recording through the owner form all write into `selectedInput` (and
 * `selectedInputs` for chords), after which `RefreshInputText` redraws the previews and the step
 * summary. `Ok_Click` validates again and fills `ResultStep` and `ResultSteps` before closing with
 * OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace InputStitch {
    /// <summary>
    /// Modal step editor; callers read ResultStep or ResultSteps after ShowDialog returns OK.
    /// </summary>
    public class StepEditDialog : Form {
        private readonly ComboBox actionBox;
        private readonly ComboBox inputTypeBox;
        private readonly Button captureButton;
        private readonly Button recordButton;
        private readonly Label inputText;
        private readonly FlowLayoutPanel inputPanel;
        /// <summary>
        /// Keys picked as a chord on the keyboard diagram; null whenever the input came from
        /// anywhere else, and only used as a chord when it holds more than one entry.
        /// </summary>
        private List<InputSpec> selectedInputs;
        private readonly Label inputLabel;
        private readonly Label gamepadLabel;
        private readonly FlowLayoutPanel gamepadPanel;
        private readonly ComboBox gamepadControlBox;
        private readonly Label stickAngleLabel;
        private readonly Label stickStrengthLabel;
        private readonly Label triggerValueLabel;
        private readonly NumericUpDown stickAngleBox;
        private readonly NumericUpDown stickStrengthBox;
        private readonly NumericUpDown triggerValueBox;
        private readonly GamepadPreviewControl gamepadPreview;
        private readonly NumericUpDown holdBox;
        private readonly NumericUpDown delayBox;
        private readonly CheckBox randomDelayBox;
        private readonly NumericUpDown randomMinBox;
        private readonly NumericUpDown randomMaxBox;
        private readonly Label holdLabel;
        private readonly Label fixedDelayLabel;
        private readonly Label randomDelayLabel;
        /// <summary>
        /// The input the step will send; for a chord this is a clone of the chord's first entry.
        /// </summary>
        private InputSpec selectedInput;
        private readonly MainForm ownerMain;
        private readonly Label stepPreviewText;
        private readonly EditorKeyPreview keyPreview;
        private readonly MouseInputDiagram mousePreview;
        private readonly Button confirmButton;
        /// <summary>
        /// Row panels that hold a gamepad label and its number box; they are hidden and shown as a
        /// whole so that an empty row leaves no gap in the flow.
        /// </summary>
        private Control angleField, strengthField, triggerField;
        /// <summary>
        /// True while controls are being filled in code, so their change handlers don't rebuild
        /// selectedInput or refresh previews part-way through; it starts true for the whole
        /// constructor.
        /// </summary>
        private bool loadingControls = true;

        /// <summary>
        /// The edited step, built in Ok_Click; for a chord it is the template passed to
        /// BuildChordSteps.
        /// </summary>
        public MacroStep ResultStep;
        /// <summary>
        /// The steps to insert: one step, or the chord's expanded steps when more than one key was
        /// picked.
        /// </summary>
        public List<MacroStep> ResultSteps;

        /// <summary>
        /// A null source means "add": action Tap and a keyboard input with virtual key 0x41;
        /// otherwise every field is copied from the source.
        /// </summary>
        public StepEditDialog(MainForm owner, MacroStep source) {
            SuspendLayout();
            ownerMain = owner;
            Text = source == null ? "添加宏步骤" : "编辑宏步骤";
            AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96F, 96F);
            FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(820, 500); ClientSize = new Size(940, 540);
            Font = EditorTheme.BodyFont(); BackColor = Color.FromArgb(247, 249, 252);
            // The outer frame has three rows: a 70px intro band, the scrolling editor that takes
            // all leftover height, and the auto-sized button row.
            TableLayoutPanel frame = new TableLayoutPanel(){Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(14,10,14,10)}; frame.SuspendLayout();
            frame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F)); frame.RowStyles.Add(new RowStyle(SizeType.Absolute,70F)); frame.RowStyles.Add(new RowStyle(SizeType.Percent,100F)); frame.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(frame); frame.Controls.Add(new EditorIntro(){Dock=DockStyle.Fill,Text=source==null?Localizer.T("添加宏步骤"):Localizer.T("编辑宏步骤"),Description=Localizer.IsEnglish?"Choose what to press, how long to hold it, and when to move on.":"选择要按的键、按住多久，以及多久后执行下一步。"},0,0);
            TableLayoutPanel root = new TableLayoutPanel(); root.SuspendLayout();
            root.Dock=DockStyle.Fill; root.Padding=new Padding(16); root.BackColor=Color.White; root.AutoScroll=true;
            // Four columns: labels, stretching fields, an auto-sized spacer, and the preview
            // column, whose 360px is only a start value that the Layout handler below recomputes.
            root.ColumnCount=4; root.RowCount=8; root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F)); root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,360F));
            // Seven auto-sized rows for the fields plus an eighth for the step summary added
            // further down.
            for(int i=0;i<7;i++) root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            frame.Controls.Add(root,0,1);

            Label actionLabel=new Label{Text="操作：",Dock=DockStyle.Fill,MinimumSize=new Size(0,34),TextAlign=ContentAlignment.MiddleLeft};
            root.Controls.Add(actionLabel,0,0);
            actionBox=new EditorChoice{DropDownStyle=ComboBoxStyle.DropDownList};
            // Item order is tied to MacroAction: index 0 is Tap, 1 is Down, 2 is Up, both in the
            // source mapping below and in Ok_Click.
            actionBox.Items.AddRange(new object[]{EditorDialogs.T("按一下（自动松开）","Tap (release automatically)"),EditorDialogs.T("持续按住（稍后松开）","Hold (release later)"),Localizer.T("松开按键")});
            actionBox.Dock=DockStyle.Fill;actionBox.Margin=new Padding(3,4,3,6);actionBox.SelectedIndexChanged+=(s,e)=>UpdateHoldEnabled();root.Controls.Add(actionBox,1,0);root.SetColumnSpan(actionBox,2);

            Label typeLabel=new Label{Text=EditorDialogs.T("操作设备：","Device:"),Dock=DockStyle.Fill,MinimumSize=new Size(0,34),TextAlign=ContentAlignment.MiddleLeft};
            root.Controls.Add(typeLabel,0,1);
            inputTypeBox=new EditorChoice{DropDownStyle=ComboBoxStyle.DropDownList};
            // Item order has to match DeviceIndex: 0 keyboard, 1 gamepad, 2 mouse.
            inputTypeBox.Items.Add(EditorDialogs.T("键盘","Keyboard"));inputTypeBox.Items.Add(Localizer.T("虚拟手柄"));inputTypeBox.Items.Add(EditorDialogs.T("鼠标","Mouse"));
            inputTypeBox.Dock=DockStyle.Fill;inputTypeBox.Margin=new Padding(3,4,3,6);
            // Ignored during loading; when code sets the index it either holds loadingControls or
            // calls UpdateInputMode itself afterwards.
            inputTypeBox.SelectedIndexChanged+=(s,e)=>{if(!loadingControls)UpdateInputMode();};root.Controls.Add(inputTypeBox,1,1);root.SetColumnSpan(inputTypeBox,2);

            inputLabel=new Label{Text="按键/鼠标：",Dock=DockStyle.Fill,MinimumSize=new Size(0,34),TextAlign=ContentAlignment.MiddleLeft};root.Controls.Add(inputLabel,0,2);
            inputPanel=new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Dock=DockStyle.Fill,WrapContents=true,Margin=new Padding(3,3,3,6)};inputPanel.SuspendLayout();
            inputText=new Label{AutoSize=true,Font=new Font(Font,FontStyle.Bold),Anchor=AnchorStyles.Left,Margin=new Padding(0,6,10,4)};
            captureButton=new EditorButton{Text=EditorDialogs.T("键盘 / 鼠标图…","Keyboard / mouse…"),AutoSize=true,MinimumSize=new Size(118,32),Margin=new Padding(0,0,6,4)};
            captureButton.AccessibleDescription=EditorDialogs.T("在键盘图中选择键盘键、组合按键或鼠标按钮。","Choose keys, a key combination or a mouse button on the diagram.");
            captureButton.Click+=SelectVirtualKeyboardInput;
            // Recording goes through the owner form, so without an owner this button stays
            // disabled, and RecordButton_Click relies on that.
            recordButton=new EditorButton{Text=EditorDialogs.T("实际按键录入…","Press a key…"),AutoSize=true,MinimumSize=new Size(118,32),Margin=new Padding(0,0,0,4),Enabled=owner!=null};
            recordButton.AccessibleDescription=EditorDialogs.T("点击后，按下要使用的键盘键、鼠标按钮或滚轮；Esc 取消。","Click, then press a keyboard key, mouse button or wheel. Escape cancels.");
            recordButton.Click+=RecordButton_Click;
            inputPanel.Controls.AddRange(new Control[]{inputText,captureButton,recordButton});root.Controls.Add(inputPanel,1,2);root.SetColumnSpan(inputPanel,2);

            gamepadLabel=new Label{Text="手柄控制：",Dock=DockStyle.Fill,MinimumSize=new Size(0,38),TextAlign=ContentAlignment.MiddleLeft};root.Controls.Add(gamepadLabel,0,3);
            gamepadPanel=new FlowLayoutPanel();gamepadPanel.SuspendLayout();gamepadPanel.Dock=DockStyle.Fill;gamepadPanel.AutoSize=true;gamepadPanel.WrapContents=true;gamepadPanel.Margin=new Padding(0);
            // Items are added in Enum.GetValues order, and UpdateGamepadControl casts the selected
            // index straight back to GamepadControl, so item positions must equal the enum's
            // values counted from zero.
            gamepadControlBox=new EditorChoice{DropDownStyle=ComboBoxStyle.DropDownList,Width=250,Margin=new Padding(3,4,14,6)};foreach(GamepadControl control in Enum.GetValues(typeof(GamepadControl))) gamepadControlBox.Items.Add(InputNames.FormatGamepadControl(control));
            gamepadControlBox.SelectedIndexChanged+=(s,e)=>{if(!loadingControls)UpdateGamepadControl();};gamepadPanel.Controls.Add(gamepadControlBox);gamepadPanel.SetFlowBreak(gamepadControlBox,true);

            // Angle runs from -180 to 180 degrees; strength and trigger run from 0 to 100 with a
            // default of 100, all in steps of 5.
            stickAngleLabel=MakeInlineLabel(Localizer.T("摇杆方向："));stickAngleBox=MakeNumberBox(-180,180,0,5);stickAngleBox.ValueChanged+=GamepadVectorChanged;angleField=InlineField(stickAngleLabel,stickAngleBox);gamepadPanel.Controls.Add(angleField);
            stickStrengthLabel=MakeInlineLabel(Localizer.T("摇杆力度："));stickStrengthBox=MakeNumberBox(0,100,100,5);stickStrengthBox.ValueChanged+=GamepadVectorChanged;strengthField=InlineField(stickStrengthLabel,stickStrengthBox);gamepadPanel.Controls.Add(strengthField);
            triggerValueLabel=MakeInlineLabel(Localizer.T("扳机力度："));triggerValueBox=MakeNumberBox(0,100,100,5);triggerValueBox.ValueChanged+=TriggerValueChanged;triggerField=InlineField(triggerValueLabel,triggerValueBox);gamepadPanel.Controls.Add(triggerField);
            root.Controls.Add(gamepadPanel,1,3);root.SetColumnSpan(gamepadPanel,2);

            // The three previews share one cell through a panel: Mono's table, unlike .NET's, gives hidden
            // controls a cell of their own and would push two of them out of the column.
            Panel previewCell=new Panel{Dock=DockStyle.Fill,Margin=new Padding(16,0,0,8)};root.Controls.Add(previewCell,3,0);root.SetRowSpan(previewCell,7);
            gamepadPreview=new GamepadPreviewControl();gamepadPreview.Dock=DockStyle.Fill;gamepadPreview.Margin=new Padding(16,0,0,8);previewCell.Controls.Add(gamepadPreview);
            keyPreview=new EditorKeyPreview{Dock=DockStyle.Fill,Margin=new Padding(16,0,0,8)};previewCell.Controls.Add(keyPreview);
            // Clicking a button on the mouse diagram stops any running capture, drops a chord, and
            // selects that mouse kind with no virtual key.
            mousePreview=new MouseInputDiagram{Dock=DockStyle.Fill,Margin=new Padding(16,0,0,8)};mousePreview.InputSelected+=kind=>{if(ownerMain!=null)ownerMain.CancelCapture();selectedInputs=null;selectedInput=new InputSpec{Kind=kind,VirtualKey=0};RefreshInputText();UpdateHoldEnabled();};previewCell.Controls.Add(mousePreview);

            holdLabel=new Label{Text="按住时长：",Dock=DockStyle.Fill,MinimumSize=new Size(0,36),TextAlign=ContentAlignment.MiddleLeft};root.Controls.Add(holdLabel,0,4);
            FlowLayoutPanel holdPanel=new FlowLayoutPanel();holdPanel.SuspendLayout();holdPanel.Dock=DockStyle.Fill;holdPanel.AutoSize=true;holdPanel.WrapContents=true;holdPanel.Margin=new Padding(0);
            // Hold and delay boxes accept 0 to 600000 ms, which is ten minutes.
            holdBox=new NumericUpDown();holdBox.Size=new Size(110,26);holdBox.Minimum=0;holdBox.Maximum=600000;holdBox.Value=30;holdBox.Margin=new Padding(3,4,6,6);holdPanel.Controls.Add(holdBox);Label holdUnit=new Label();holdUnit.Text="ms";holdUnit.AutoSize=true;holdUnit.Margin=new Padding(0,7,24,0);holdPanel.Controls.Add(holdUnit);
            randomDelayBox=new CheckBox();randomDelayBox.Text="随机步骤间隔";randomDelayBox.AutoSize=true;randomDelayBox.Margin=new Padding(0,6,0,0);randomDelayBox.CheckedChanged+=(s,e)=>UpdateDelayControls();holdPanel.Controls.Add(randomDelayBox);root.Controls.Add(holdPanel,1,4);root.SetColumnSpan(holdPanel,2);

            fixedDelayLabel=new Label{Text="步骤后间隔：",Dock=DockStyle.Fill,MinimumSize=new Size(0,36),TextAlign=ContentAlignment.MiddleLeft};root.Controls.Add(fixedDelayLabel,0,5);
            FlowLayoutPanel delayPanel=new FlowLayoutPanel();delayPanel.SuspendLayout();delayPanel.Dock=DockStyle.Fill;delayPanel.AutoSize=true;delayPanel.WrapContents=false;delayPanel.Margin=new Padding(0);
            delayBox=new NumericUpDown();delayBox.Size=new Size(110,26);delayBox.Minimum=0;delayBox.Maximum=600000;delayBox.Value=50;delayBox.Margin=new Padding(3,4,6,6);delayPanel.Controls.Add(delayBox);Label delayUnit=new Label();delayUnit.Text="ms";delayUnit.AutoSize=true;delayUnit.Margin=new Padding(0,7,0,0);delayPanel.Controls.Add(delayUnit);root.Controls.Add(delayPanel,1,5);root.SetColumnSpan(delayPanel,2);

            randomDelayLabel=new Label{Text="随机范围：",Dock=DockStyle.Fill,MinimumSize=new Size(0,36),TextAlign=ContentAlignment.MiddleLeft};root.Controls.Add(randomDelayLabel,0,6);
            FlowLayoutPanel randomPanel=new FlowLayoutPanel();randomPanel.SuspendLayout();randomPanel.Dock=DockStyle.Fill;randomPanel.AutoSize=true;randomPanel.WrapContents=false;randomPanel.Margin=new Padding(0);
            randomMinBox=new NumericUpDown();randomMinBox.Size=new Size(90,26);randomMinBox.Minimum=0;randomMinBox.Maximum=600000;randomMinBox.Value=45;randomMinBox.Margin=new Padding(3,4,6,6);randomPanel.Controls.Add(randomMinBox);Label dash=new Label();dash.Text="～";dash.AutoSize=true;dash.Margin=new Padding(0,7,6,0);randomPanel.Controls.Add(dash);randomMaxBox=new NumericUpDown();randomMaxBox.Size=new Size(90,26);randomMaxBox.Minimum=0;randomMaxBox.Maximum=600000;randomMaxBox.Value=60;randomMaxBox.Margin=new Padding(0,4,6,6);randomPanel.Controls.Add(randomMaxBox);Label rangeUnit=new Label();rangeUnit.Text="ms";rangeUnit.AutoSize=true;rangeUnit.Margin=new Padding(0,7,0,0);randomPanel.Controls.Add(rangeUnit);root.Controls.Add(randomPanel,1,6);root.SetColumnSpan(randomPanel,2);

            FlowLayoutPanel buttons=new FlowLayoutPanel();buttons.SuspendLayout();buttons.Dock=DockStyle.Fill;buttons.AutoSize=true;
            buttons.FlowDirection=FlowDirection.RightToLeft;buttons.WrapContents=false;buttons.Margin=new Padding(0,16,0,0);
            // DialogResult stays None so pressing this button, or Enter through AcceptButton, only
            // closes the dialog once Ok_Click's checks pass.
            Button ok=new EditorButton();confirmButton=ok;ok.Text=source==null?(Localizer.IsEnglish?"Add step":"添加步骤"):(Localizer.IsEnglish?"Save step":"保存步骤");ok.AutoSize=true;ok.MinimumSize=new Size(96,34);ok.DialogResult=DialogResult.None;ok.Click+=Ok_Click;buttons.Controls.Add(ok);
            Button cancel=new EditorButton();cancel.Text="取消";cancel.AutoSize=true;cancel.MinimumSize=new Size(96,34);cancel.DialogResult=DialogResult.Cancel;buttons.Controls.Add(cancel);
            frame.Controls.Add(buttons,0,2);CancelButton=cancel;AcceptButton=ok;
            stepPreviewText=new Label{AutoSize=true,Dock=DockStyle.Top,ForeColor=EditorTheme.Accent,BackColor=EditorTheme.Selection,Padding=new Padding(12),Margin=new Padding(0,14,0,0)};
            root.Controls.Add(stepPreviewText,0,7);root.SetColumnSpan(stepPreviewText,4);
            // Any timing change redraws the summary, which also re-checks that the random minimum
            // does not exceed the maximum.
            foreach(NumericUpDown value in new[]{holdBox,delayBox,randomMinBox,randomMaxBox})value.ValueChanged+=(s,e)=>UpdateStepPreview();
            if(source==null){
                actionBox.SelectedIndex=0;
                selectedInput=new InputSpec{Kind=InputKind.Keyboard,VirtualKey=0x41};
            }else{
                // Maps Tap to 0 and Down to 1; every other action goes to 2, Release.
                actionBox.SelectedIndex=source.Action==MacroAction.Tap?0:source.Action==MacroAction.Down?1:2;
                selectedInput=new InputSpec{Kind=source.Kind,VirtualKey=source.VirtualKey,ScanCode=source.ScanCode,Extended=source.Extended,GamepadControl=source.GamepadControl,GamepadX=source.GamepadX,GamepadY=source.GamepadY,GamepadValue=source.GamepadValue};
                // Stored values outside a box's range are clamped rather than assigned, since
                // NumericUpDown rejects out-of-range values.
                holdBox.Value=ClampDecimal(source.HoldMs,holdBox.Minimum,holdBox.Maximum);
                delayBox.Value=ClampDecimal(source.DelayMs,delayBox.Minimum,delayBox.Maximum);
                randomDelayBox.Checked=source.RandomDelay;
                randomMinBox.Value=ClampDecimal(source.RandomDelayMinMs,randomMinBox.Minimum,randomMinBox.Maximum);
                randomMaxBox.Value=ClampDecimal(source.RandomDelayMaxMs,randomMaxBox.Minimum,randomMaxBox.Maximum);
            }
            // Stored stick X/Y are turned back into an angle and strength for the boxes; the
            // control index is clamped into the item range so an unknown value falls back to the
            // first or last item.
            int angle,strength;GamepadVector.FromCartesian(selectedInput.GamepadX,selectedInput.GamepadY,out angle,out strength);inputTypeBox.SelectedIndex=DeviceIndex(selectedInput);gamepadControlBox.SelectedIndex=Math.Max(0,Math.Min(gamepadControlBox.Items.Count-1,(int)selectedInput.GamepadControl));stickAngleBox.Value=ClampDecimal(angle,stickAngleBox.Minimum,stickAngleBox.Maximum);stickStrengthBox.Value=ClampDecimal(strength,stickStrengthBox.Minimum,stickStrengthBox.Maximum);triggerValueBox.Value=ClampDecimal(selectedInput.GamepadValue,triggerValueBox.Minimum,triggerValueBox.Maximum);
            // Only once loading is over are the update methods run, in this order, so visibility,
            // input text, hold state and delay state all reflect the loaded step.
            loadingControls=false;UpdateInputMode();RefreshInputText();UpdateHoldEnabled();UpdateDelayControls();Localizer.ApplyStaticControls(this);
            foreach(Label label in new[]{actionLabel,typeLabel,inputLabel,gamepadLabel,holdLabel,fixedDelayLabel,randomDelayLabel}) label.AutoSize=true;
            EditorTheme.Apply(this);EditorTheme.Primary(ok,false);
            RefreshInputText();UpdateStepPreview();
            // Recomputed on each layout of the editor: a DPI and font scale sizes the preview
            // column and input label, and the scroll height is fitted to the visible content.
            root.Layout += delegate {
                // scale is the larger of the font's pixel height against its height at 96 DPI and
                // the font size against 10.5pt; at 96 DPI with a 10.5pt font it is 1.
                float scale = Math.Max(Font.GetHeight() / Font.GetHeight(96F), Font.Size / 10.5F);
                // The preview takes 40% of the width, kept between 260 and 380 scaled pixels: at
                // scale 1, a width of 900 gives 360, 500 gives 260 and 1200 gives 380.
                float preview = Math.Min(380F * scale, Math.Max(260F * scale, root.ClientSize.Width * .40F));
                // Only assigned when the value changes, so an unchanged width isn't set again from
                // inside this same layout pass.
                if (root.ColumnStyles[3].Width != preview) root.ColumnStyles[3].Width = preview;
                inputText.MaximumSize = new Size((int)(260F * scale), 0);
                int contentBottom = root.Padding.Vertical;
                // AutoScrollPosition.Y is zero or negative, so subtracting it gives each child's
                // unscrolled bottom; hidden rows are skipped so they don't stretch the scroll
                // range.
                foreach (Control child in root.Controls) if (child.Visible) contentBottom = Math.Max(contentBottom, child.Bottom - root.AutoScrollPosition.Y + child.Margin.Bottom + root.Padding.Bottom);
                Size minimumSize = new Size(0, contentBottom);
                if (root.AutoScrollMinSize != minimumSize) root.AutoScrollMinSize = minimumSize;
            };
        EditorDialogs.ResumeChildLayouts(this);
        // Pairs with the SuspendLayout at the top and forces one full layout now that every
        // control is in place.
        ResumeLayout(true);
        }

        /// <summary>
        /// Clamps an int into a decimal range, e.g. 700000 with a maximum of 600000 gives 600000.
        /// </summary>
        private static decimal ClampDecimal(int x, decimal min, decimal max) { if (x < min) return min; if (x > max) return max; return x; }
        /// <summary>
        /// Puts a label and its value in one non-wrapping row so the outer wrapping panel can't
        /// separate them.
        /// </summary>
        private static Control InlineField(Control label, Control value) { FlowLayoutPanel row=new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=false,Margin=new Padding(0,0,12,0)}; row.SuspendLayout(); label.Anchor=value.Anchor=AnchorStyles.Left; row.Controls.Add(label); row.Controls.Add(value); return row; }
        private static Label MakeInlineLabel(string text) { return new Label { Text=text, AutoSize=true, Margin=new Padding(0,8,5,0) }; }
        private static NumericUpDown MakeNumberBox(int min, int max, int value, int increment) { return new NumericUpDown { Minimum=min, Maximum=max, Value=value, Increment=increment, Width=72, Margin=new Padding(0,4,12,6) }; }

        /// <summary>
        /// Brings selectedInput into line with the chosen device: if the current kind doesn't fit,
        /// the chord is dropped and a default for that device is set (gamepad South, mouse left
        /// button, keyboard key 0x41); a fitting input is kept.
        /// </summary>
        private void UpdateInputMode() {
            if (selectedInput == null) return;
            bool gamepad=inputTypeBox.SelectedIndex==1, mouse=inputTypeBox.SelectedIndex==2;
            // The gamepad boxes are reset under loadingControls so their handlers don't write the
            // defaults back into the new input one by one.
            if(gamepad&&selectedInput.Kind!=InputKind.Gamepad){selectedInputs=null;selectedInput=new InputSpec{Kind=InputKind.Gamepad,GamepadControl=GamepadControl.South};loadingControls=true;gamepadControlBox.SelectedIndex=0;stickAngleBox.Value=0;stickStrengthBox.Value=100;triggerValueBox.Value=100;loadingControls=false;}
            else if(mouse&&!MouseInputDiagram.IsMouse(selectedInput.Kind)){selectedInputs=null;selectedInput=new InputSpec{Kind=InputKind.MouseLeft,VirtualKey=0};}
            else if(!gamepad&&!mouse&&selectedInput.Kind!=InputKind.Keyboard){selectedInputs=null;selectedInput=new InputSpec{Kind=InputKind.Keyboard,VirtualKey=0x41};}
            inputLabel.Visible=!gamepad;inputPanel.Visible=!gamepad;captureButton.Visible=true;
            gamepadLabel.Visible=gamepad;gamepadPanel.Visible=gamepad;
            // The control box is resynced without firing its handler, then UpdateGamepadControl is
            // called directly, so the stick and trigger fields are shown or hidden even when the
            // index was already right.
            if(gamepad){int control=Math.Max(0,Math.Min(gamepadControlBox.Items.Count-1,(int)selectedInput.GamepadControl));if(gamepadControlBox.SelectedIndex!=control){loadingControls=true;gamepadControlBox.SelectedIndex=control;loadingControls=false;}UpdateGamepadControl();}
            RefreshInputText();UpdateHoldEnabled();
        }

        /// <summary>
        /// Writes the chosen control into selectedInput and shows the angle and strength fields
        /// only for the two sticks and the value field only for the two triggers; it does nothing
        /// unless the gamepad device is selected.
        /// </summary>
        private void UpdateGamepadControl() {
                    if (selectedInput == null || inputTypeBox.SelectedIndex != 1 || gamepadControlBox.SelectedIndex < 0) return;
                    selectedInput.Kind=InputKind.Gamepad;selectedInput.GamepadControl=(GamepadControl)gamepadControlBox.SelectedIndex;bool stick=selectedInput.GamepadControl==GamepadControl.LeftStick||selectedInput.GamepadControl==GamepadControl.RightStick;bool trigger=selectedInput.GamepadControl==GamepadControl.LeftTrigger||selectedInput.GamepadControl==GamepadControl.RightTrigger;
                    stickAngleLabel.Visible=stick;stickAngleBox.Visible=stick;stickStrengthLabel.Visible=stick;stickStrengthBox.Visible=stick;angleField.Visible=strengthField.Visible=stick;
                    triggerValueLabel.Visible=trigger;triggerValueBox.Visible=trigger;triggerField.Visible=trigger;RefreshInputText();
                }
        /// <summary>
        /// Turns the angle and strength boxes into the X/Y pair stored on the step; ignored during
        /// loading and for inputs that aren't gamepad.
        /// </summary>
        private void GamepadVectorChanged(object sender, EventArgs e) { if(loadingControls||selectedInput==null||selectedInput.Kind!=InputKind.Gamepad)return;int x,y;GamepadVector.ToCartesian((int)stickAngleBox.Value,(int)stickStrengthBox.Value,out x,out y);selectedInput.GamepadX=x;selectedInput.GamepadY=y;RefreshInputText(); }
        private void TriggerValueChanged(object sender, EventArgs e) { if(loadingControls||selectedInput==null||selectedInput.Kind!=InputKind.Gamepad)return;selectedInput.GamepadValue=(int)triggerValueBox.Value;RefreshInputText(); }

        /// <summary>
        /// The button stays disabled until the owner calls back; the callback runs for a recorded
        /// input and for a cancel alike.
        /// </summary>
        private void RecordButton_Click(object sender, EventArgs e) {
            recordButton.Text=EditorDialogs.T("录入中 · Esc 取消","Listening · Esc cancels");
            recordButton.Enabled=false;
            ownerMain.BeginStepInputCapture(new Action<InputSpec>(delegate(InputSpec input){
                // The capture can finish after this dialog has closed, so a disposed dialog is
                // left alone.
                if(IsDisposed)return;
                // A null input keeps the current selection; a recorded one is cloned, replaces any
                // chord, and switches the device box without its handler before UpdateInputMode
                // runs.
                if(input!=null){selectedInputs=null;selectedInput=input.Clone();loadingControls=true;inputTypeBox.SelectedIndex=DeviceIndex(selectedInput);loadingControls=false;UpdateInputMode();RefreshInputText();}
                recordButton.Text=EditorDialogs.T("实际按键录入…","Press a key…");recordButton.Enabled=true;UpdateHoldEnabled();
            }));
        }

        /// <summary>
        /// Shows the input as text (a chord as names joined by " + "), makes exactly one of the
        /// keyboard, gamepad and mouse previews visible for the input's kind, and then rebuilds the
        /// step summary.
        /// </summary>
        private void RefreshInputText() {
                    if (selectedInput == null) return;
                    if (selectedInputs != null && selectedInputs.Count > 1) { List<string> names=new List<string>(); foreach(InputSpec input in selectedInputs) names.Add(VirtualKeyboardDialog.FormatKeyboardInput(input)); inputText.Text = string.Join(" + ", names.ToArray()); } else inputText.Text=VirtualKeyboardDialog.FormatKeyboardInput(selectedInput);
                    // The gamepad preview is drawn from the box values, not from the stored X/Y,
                    // so the boxes must already match the input.
                    if(gamepadPreview!=null)gamepadPreview.SetState(selectedInput.Kind==InputKind.Gamepad,selectedInput.GamepadControl,(int)stickAngleBox.Value,(int)stickStrengthBox.Value,(int)triggerValueBox.Value);
                    if(keyPreview!=null){bool gamepad=selectedInput.Kind==InputKind.Gamepad;bool mouse=MouseInputDiagram.IsMouse(selectedInput.Kind);keyPreview.Visible=!gamepad&&!mouse;gamepadPreview.Visible=gamepad;mousePreview.Visible=mouse;mousePreview.SetSelection(mouse?selectedInput.Kind:(InputKind?)null);keyPreview.Text=inputText.Text;keyPreview.Invalidate();}
                    UpdateStepPreview();
                }

        /// <summary>
        /// The hold time only applies to a tap of a holdable input; when no input is selected the
        /// input is treated as holdable.
        /// </summary>
        private void UpdateHoldEnabled() { bool tap=actionBox.SelectedIndex==0;bool holdable=selectedInput==null||InputSender.IsHoldable(selectedInput);holdBox.Enabled=tap&&holdable;holdLabel.Enabled=tap&&holdable;UpdateStepPreview(); }
        private void SelectVirtualKeyboardInput(object sender, EventArgs e) {
            if(ownerMain!=null)ownerMain.CancelCapture();
            // The diagram opens with the current chord, or with the single input when it isn't a
            // gamepad one, so gamepad selections start it empty.
            IList<InputSpec> initial=selectedInputs;if(initial==null&&selectedInput!=null&&selectedInput.Kind!=InputKind.Gamepad)initial=new List<InputSpec>(new[]{selectedInput});
            // On OK the returned list becomes the chord and its first entry is cloned into
            // selectedInput; a Cancel leaves everything unchanged.
            using(VirtualKeyboardDialog dialog=new VirtualKeyboardDialog(false,initial,null,null)){if(dialog.ShowDialog(this)!=DialogResult.OK)return;selectedInputs=dialog.SelectedInputs;selectedInput=selectedInputs[0].Clone();loadingControls=true;inputTypeBox.SelectedIndex=DeviceIndex(selectedInput);loadingControls=false;UpdateInputMode();RefreshInputText();UpdateHoldEnabled();}
        }

        /// <summary>
        /// A random wait disables the fixed-delay box, and a fixed wait disables the min and max
        /// boxes; both values are still saved on the step.
        /// </summary>
        private void UpdateDelayControls() {
            bool random = randomDelayBox.Checked;
            fixedDelayLabel.Enabled = !random; delayBox.Enabled = !random;
            randomDelayLabel.Enabled = random; randomMinBox.Enabled = random; randomMaxBox.Enabled = random;
            UpdateStepPreview();
        }

        /// <summary>
        /// Maps an input to the device box index: 1 for gamepad, 2 for any mouse kind including the
        /// wheel, and 0 for everything else.
        /// </summary>
        private static int DeviceIndex(InputSpec input) { return input.Kind==InputKind.Gamepad?1:(MouseInputDiagram.IsMouse(input.Kind)?2:0); }
        /// <summary>
        /// Checks the step and writes a plain-language summary; an invalid step disables the
        /// confirm button and shows the reason in orange instead.
        /// </summary>
        private void UpdateStepPreview() {
            if(loadingControls||stepPreviewText==null||selectedInput==null)return;
            bool timingValid=!randomDelayBox.Checked||randomMinBox.Value<=randomMaxBox.Value;
            // The wheel has no held state, so any wheel input, even one inside a chord, is only
            // valid with Tap.
            bool wheelValid=!HasWheelInput()||actionBox.SelectedIndex==0;
            if(confirmButton!=null)confirmButton.Enabled=timingValid&&wheelValid;
            if(!timingValid||!wheelValid){stepPreviewText.ForeColor=Color.DarkOrange;stepPreviewText.Text=!timingValid?EditorDialogs.T("请调整随机间隔：最小值不能大于最大值。","Adjust the random wait: minimum must not exceed maximum."):EditorDialogs.T("滚轮不能持续按住或松开，请把操作改为“按一下”。","The wheel cannot be held or released. Choose Tap instead.");return;}
            stepPreviewText.ForeColor=EditorTheme.Accent;
            // Gamepad inputs are named through InputNames, while other inputs reuse the label text
            // so a chord reads as it does on screen.
            string input=selectedInput.Kind==InputKind.Gamepad?InputNames.FormatInput(selectedInput):inputText.Text;
            bool english=Localizer.IsEnglish;
            // For a tap with 30 ms hold and 50 ms fixed delay the English text reads "This step /
            // Press <input> for 30 ms, then release. Then wait 50 ms before the next step.";
            // without a hold time it says only "Press <input>.".
            string action=actionBox.SelectedIndex==0?(english?"Press "+input+(holdBox.Enabled?" for "+holdBox.Value+" ms, then release.":".")
                :"按一下 "+input+(holdBox.Enabled?"，按住 "+holdBox.Value+" 毫秒后松开。":"。")):
                actionBox.SelectedIndex==1?(english?"Hold "+input+" until a release step or the macro stops.":"持续按住 "+input+"，直到松开步骤或宏停止。"):
                (english?"Release "+input+".":"松开 "+input+"。");
            // A random wait shows as "min–max", e.g. "45–60" with the default range.
            string wait=randomDelayBox.Checked?randomMinBox.Value+"–"+randomMaxBox.Value
                :delayBox.Value.ToString();
            stepPreviewText.Text=(english?"This step\r\n":"这个步骤会\r\n")+action+
                (english?" Then wait "+wait+" ms before the next step.":" 再等待 "+wait+" 毫秒，进入下一步。")
                +(english?"\r\n1000 ms = 1 second":"\r\n1000 毫秒 = 1 秒");
        }
        /// <summary>
        /// Repeats the summary's checks with a message box, since the dialog can reach here with
        /// the same rules broken, then copies the input and all timing fields into a new step.
        /// </summary>
        private void Ok_Click(object sender, EventArgs e) {
            if (selectedInput == null) { LocalizedMessageBox.Show(this, "请先选择一个按键、鼠标或手柄输入。", "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (HasWheelInput() && actionBox.SelectedIndex != 0) { LocalizedMessageBox.Show(this, "滚轮只支持“按一下”动作，因为滚轮没有持续按下/松开的状态。", "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (randomDelayBox.Checked && randomMinBox.Value > randomMaxBox.Value) {
                LocalizedMessageBox.Show(this, "随机间隔的最小值不能大于最大值。", "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            MacroStep step = new MacroStep();
            step.Action = actionBox.SelectedIndex == 0 ? MacroAction.Tap : actionBox.SelectedIndex == 1 ? MacroAction.Down : MacroAction.Up;
            step.Kind = selectedInput.Kind;
            step.VirtualKey = selectedInput.VirtualKey;
            step.ScanCode = selectedInput.ScanCode;
            step.Extended = selectedInput.Extended;
            step.GamepadControl = selectedInput.GamepadControl;
            step.GamepadX = selectedInput.GamepadX; step.GamepadY = selectedInput.GamepadY; step.GamepadValue = selectedInput.GamepadValue;
            // Hold time is saved even when its box is disabled, for Hold and Release steps too.
            step.HoldMs = (int)holdBox.Value;
            step.DelayMs = (int)delayBox.Value;
            step.RandomDelay = randomDelayBox.Checked;
            step.RandomDelayMinMs = (int)randomMinBox.Value;
            step.RandomDelayMaxMs = (int)randomMaxBox.Value;
            ResultStep = step;
            // A chord of two or more keys is expanded by BuildChordSteps using this step as the
            // template; otherwise the single step is the only result.
            ResultSteps = (selectedInputs != null && selectedInputs.Count > 1) ? VirtualKeyboardDialog.BuildChordSteps(selectedInputs, step) : new List<MacroStep>(new[] { step }); DialogResult = DialogResult.OK; Close();
        }

        /// <summary>
        /// True if the single input or any chord entry is wheel up or wheel down.
        /// </summary>
        private bool HasWheelInput() {
            if(selectedInputs!=null)foreach(InputSpec input in selectedInputs)if(input.Kind==InputKind.WheelUp||input.Kind==InputKind.WheelDown)return true;
            return selectedInput!=null&&(selectedInput.Kind==InputKind.WheelUp||selectedInput.Kind==InputKind.WheelDown);
        }

        /// <summary>
        /// Stops any running input capture on the owner, so it doesn't keep waiting for a dialog
        /// that is gone.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) {
            if (ownerMain != null) ownerMain.CancelCapture();
            base.OnFormClosed(e);
        }
    }
}
