/*
 * Builds the whole main window in code: a fixed-width left column with the macro list and its
 * commands, a scrollable right side with one merged settings section and the step grid, a bottom
 * bar with status, run and stop, and a hidden save-failure strip at the top. BuildUi creates each
 * control, stores the ones other code needs in form fields, and wires their events to handlers of
 * the same partial class. Several controls are built in one place and moved later: the trigger
 * grid ends up inside the settings section, the run button ends up in the bottom bar, and the
 * options button hops between two rows as widths change. After everything is parented, the method
 * runs the form's refresh, localization and theme calls once, and fits the window to the screen
 * the first time it is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace InputStitch
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Creates, lays out and wires every control of the main window and assigns the form fields
        /// that the handlers and refresh methods read, so it has to run before any of them. Calling
        /// it a second time would add a second full copy of the layout to the form.
        /// </summary>
        private void BuildUi()
        {
            // One tooltip is shared by every SetTip call below. Delays are in milliseconds: a tip
            // appears after 0.45 s, reappears after 0.12 s when moving between controls, and stays
            // up to 12 s. ShowAlways keeps tips working when the form is not the active window.
            uiToolTip = new ToolTip();
            uiToolTip.InitialDelay = 450;
            uiToolTip.ReshowDelay = 120;
            uiToolTip.AutoPopDelay = 12000;
            uiToolTip.ShowAlways = true;
            // FixedPanel.Panel1 keeps the left column's width when the window is resized, so all
            // extra or lost width goes to the right panel.
            var split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.FixedPanel = FixedPanel.Panel1;
            split.SplitterWidth = 6;
            split.BackColor = Color.FromArgb(220, 226, 235);
            split.Panel1.BackColor = Color.FromArgb(247, 249, 252);
            split.Panel2.BackColor = Color.FromArgb(244, 247, 251);
            Controls.Add(split);
            // These minimums bound where the splitter can be dragged: the left panel never
            // narrower than 220 px and the right never narrower than 600 px.
            split.Panel1MinSize = 220;
            split.Panel2MinSize = 600;
            // Font.GetHeight() measures at the screen's DPI and GetHeight(96f) at 96 DPI, so the
            // ratio is the display scale factor; at 144 DPI it is 1.5 and the splitter lands at
            // 244 × 1.5 = 366 px. The same ratio scales the other hand-picked pixel sizes in this
            // method.
            split.SplitterDistance = (int)(244f * Font.GetHeight() / Font.GetHeight(96f));

            // Six rows in the left column: header, new-macro button, utility buttons, count label,
            // macro list, bottom commands. Only the list row is percent-sized, so it takes all
            // height the auto-sized rows leave.
            var left = new TableLayoutPanel();
            left.Dock = DockStyle.Fill;
            left.Padding = new Padding(10);
            left.ColumnCount = 1;
            left.RowCount = 6;
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            split.Panel1.Controls.Add(left);

            // Header row: the wordmark takes the percent column and the gear button sits in the
            // auto-sized column on the right.
            var header = new TableLayoutPanel();
            header.Dock = DockStyle.Fill;
            header.AutoSize = true;
            header.ColumnCount = 2;
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.Margin = new Padding(0, 0, 0, 6);
            EditorWordmark brand = new EditorWordmark();
            brand.Size = new Size(172, 36);
            brand.Dock = DockStyle.Fill;
            // WinForms clears Dock when Anchor is assigned, so the wordmark ends up left-aligned
            // in its cell at its 172 × 36 size rather than filling it.
            brand.Anchor = AnchorStyles.Left;
            toolsButton = new GearButton();
            // Square gear button scaled by DPI and rounded up; at 120 DPI it is ceil(42 × 1.25) =
            // 53 px per side.
            int gear = (int)Math.Ceiling(42f * Font.GetHeight() / Font.GetHeight(96f));
            toolsButton.Size = new Size(gear, gear);
            toolsButton.Margin = new Padding(6, 0, 0, 0);
            toolsButton.AccessibleName = Localizer.T("设置");
            BuildToolsMenu();
            // The menu is shown at the button's bottom-left corner, so it drops down right beneath
            // the gear; when toolsMenu is null the click does nothing.
            toolsButton.Click += (sender, e) => { if (toolsMenu != null) toolsMenu.Show(toolsButton, new Point(0, toolsButton.Height)); };
            header.Controls.Add(brand, 0, 0);
            header.Controls.Add(toolsButton, 1, 0);
            left.Controls.Add(header, 0, 0);
            Button newButton = MakeButton("＋ 新建宏", 0, 0, 0);
            // Kept in a field so the closing EditorTheme.Primary call can style this button.
            newMacroButton = newButton;
            newButton.Dock = DockStyle.Fill;
            newButton.MinimumSize = new Size(0, 34);
            newButton.Margin = new Padding(0, 2, 0, 8);
            newButton.Font = new Font(Font, FontStyle.Bold);
            newButton.Click += ShowNewMacroChooser;
            left.Controls.Add(newButton, 0, 1);
            crosshairButton = new EditorButton { Text = EditorDialogs.T("准星…", "Crosshair…"), Name = "crosshairButton", Dock = DockStyle.Fill, AutoSize = true, MinimumSize = new Size(0, 32), Margin = new Padding(0, 0, 0, 8) };
            crosshairButton.Click += ShowCrosshairDialog;
            // The crosshair and timer buttons share one row, each column taking half the width.
            var utilities = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            utilities.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            utilities.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            timerButton = new EditorButton { Text = EditorDialogs.T("计时器…", "Timer…"), Name = "timerButton", Dock = DockStyle.Fill, AutoSize = true, MinimumSize = new Size(0, 32), Margin = new Padding(4, 0, 0, 8) };
            timerButton.Click += ShowTimerDialog;
            utilities.Controls.Add(crosshairButton, 0, 0);
            utilities.Controls.Add(timerButton, 1, 0);
            left.Controls.Add(utilities, 0, 2);
            macroCountLabel = new Label { AutoSize = true, Dock = DockStyle.Fill, ForeColor = EditorTheme.Muted, Margin = new Padding(3, 0, 0, 10) };
            left.Controls.Add(macroCountLabel, 0, 3);
            macroList = new ListBox();
            macroList.Dock = DockStyle.Fill;
            // With IntegralHeight off the list fills its row exactly instead of shrinking to a
            // whole number of items.
            macroList.IntegralHeight = false;
            macroList.BorderStyle = BorderStyle.None;
            macroList.BackColor = Color.White;
            macroList.DrawMode = DrawMode.OwnerDrawFixed;
            // Owner-drawn rows all share this height: two text lines plus 26 px of spacing, never
            // under 66 px. With Font.Height 15 the formula gives 56, so 66 is used; with
            // Font.Height 24 it gives 74.
            macroList.ItemHeight = Math.Max(66, Font.Height * 2 + 26);
            macroList.DrawItem += DrawMacroItem;
            macroList.Margin = new Padding(0, 0, 0, 10);
            macroList.SelectedIndexChanged += MacroList_SelectedIndexChanged;
            left.Controls.Add(macroList, 0, 4);

            var leftButtons = new FlowLayoutPanel();
            leftButtons.Dock = DockStyle.Fill;
            leftButtons.AutoSize = true;
            leftButtons.WrapContents = true;
            leftButtons.Margin = new Padding(0);
            Button copyButton = MakeButton("复制", 0, 0, 0);
            Button deleteButton = MakeButton("删除", 0, 0, 0);
            Button upButton = MakeButton("↑", 0, 0, 0);
            Button downButton = MakeButton("↓", 0, 0, 0);
            ((EditorButton)downButton).CompactText = true; ((EditorButton)upButton).CompactText = true;
            Button[] leftMacroActions = { copyButton, deleteButton };
            foreach (Button action in leftMacroActions)
            {
                action.AutoSize = true;
                action.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                // Copy and delete grow with their text but stay at least 62 × 32.
                action.MinimumSize = new Size(62, 32);
            }
            Button[] leftMoveActions = { upButton, downButton };
            // The arrow buttons get a fixed DPI-scaled size instead: 30 × 32 at 96 DPI, 45 × 48 at
            // 144 DPI.
            foreach (Button action in leftMoveActions) action.Size = new Size((int)Math.Ceiling(30f * Font.GetHeight() / Font.GetHeight(96f)), (int)Math.Ceiling(32f * Font.GetHeight() / Font.GetHeight(96f)));
            Button[] leftActions = { copyButton, deleteButton, upButton, downButton };
            foreach (Button action in leftActions) action.Margin = new Padding(0,0,3,0);
            copyButton.Click += CopyMacro_Click;
            deleteButton.Click += DeleteMacro_Click;
            // -1 moves the selected macro one place up the list and 1 one place down; per the
            // tooltips below, list order decides which enabled macro wins a shared trigger key.
            upButton.Click += (sender, e) => { MoveSelectedMacro(-1); };
            downButton.Click += (sender, e) => { MoveSelectedMacro(1); };
            Button libraryButton = MakeButton("导入与备份 ▾", 0, 0, 0);
            libraryButton.AutoSize = true;
            libraryButton.MinimumSize = new Size(204, 32);
            libraryButton.Margin = new Padding(0, 0, 0, 8);
            libraryButton.Click += ShowLibraryMenu;
            leftButtons.Controls.Add(libraryButton);
            // The flow break gives the library button a row of its own, so copy, delete and the
            // two arrows wrap onto the line beneath it.
            leftButtons.SetFlowBreak(libraryButton, true);
            leftButtons.Controls.AddRange(new Control[] { copyButton, deleteButton, upButton, downButton });
            left.Controls.Add(leftButtons, 0, 5);

            // The right side sits inside an auto-scrolling panel so a short window scrolls instead
            // of crushing the step grid.
            var rightScroll = new Panel();
            rightScroll.Dock = DockStyle.Fill;
            rightScroll.AutoScroll = true;
            rightScroll.BackColor = Color.FromArgb(244, 247, 251);
            split.Panel2.Controls.Add(rightScroll);
            var right = new TableLayoutPanel();
            right.Dock = DockStyle.Fill;
            // With a 580 px minimum height, any panel shorter than that shows a vertical
            // scrollbar.
            right.MinimumSize = new Size(0, 580);
            right.Padding = new Padding(10, 8, 10, 8);
            right.ColumnCount = 1;
            right.RowCount = 4;
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Three auto-sized rows above one percent row; only the steps group in row 3 stretches
            // with the window.
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            rightScroll.Controls.Add(right);

            GroupBox general = MakeMainGroup("宏设置");
            ((EditorSection)general).Badge = "1";
            var settings = MakeFormGrid();
            // Five columns replace the grid's defaults: name label, name box (55 % of spare
            // width), enabled check box, description label, description box (45 %).
            settings.ColumnCount = 5; settings.ColumnStyles.Clear();
            settings.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            settings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
            settings.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            settings.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            settings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
            general.Controls.Add(settings);
            settings.Controls.Add(MakeFieldLabel("名称："), 0, 0);
            nameBox = new TextBox(); nameBox.Dock = DockStyle.Fill;
            nameBox.TextChanged += NameBox_TextChanged;
            nameBox.Leave += NameBox_Leave;
            settings.Controls.Add(nameBox, 1, 0);

            enabledBox = new CheckBox(); enabledBox.Text = "启用触发键"; enabledBox.AutoSize = true; enabledBox.Anchor = AnchorStyles.Left; enabledBox.Margin = new Padding(12, 4, 0, 4);
            enabledBox.CheckedChanged += Settings_Changed;
            settings.Controls.Add(enabledBox, 2, 0);

            settings.Controls.Add(MakeFieldLabel("备注："), 3, 0);
            descriptionBox = new TextBox(); descriptionBox.Dock = DockStyle.Fill;
            descriptionBox.TextChanged += DescriptionBox_TextChanged;
            // loadingUi blocks the save while the form is filling controls from a macro, so
            // loading a macro does not write the config back.
            descriptionBox.Leave += (sender, e) => { if (!loadingUi) SaveConfig(); };
            settings.Controls.Add(descriptionBox, 4, 0);
            // MaximumSize height 0 leaves height unbounded, so the guide text wraps at 800 px and
            // grows downward; it spans all five columns.
            workflowGuide = new Label { AutoSize = true, Dock = DockStyle.Fill, ForeColor = EditorTheme.Muted, MaximumSize = new Size(800, 0), Margin = new Padding(0, 8, 0, 0) };
            settings.Controls.Add(workflowGuide, 0, 1); settings.SetColumnSpan(workflowGuide, 5);
            right.Controls.Add(general, 0, 0);

            // This group only exists long enough to build the trigger grid; further down the grid
            // is moved into the settings section and the group is disposed.
            GroupBox trigger = MakeMainGroup("如何触发");
            ((EditorSection)trigger).Badge = "1";
            var triggerGrid = MakeFormGrid();
            triggerGrid.ColumnCount = 1;
            triggerGrid.ColumnStyles.Clear(); triggerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            triggerGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 0f));
            triggerGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 0f));
            triggerGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            trigger.Controls.Add(triggerGrid);
            var triggerTop = new EditorFieldFlow();
            triggerTop.Dock = DockStyle.Fill; triggerTop.Margin = new Padding(0, 0, 0, 4);
            triggerButton = MakeButton(EditorDialogs.T("选择触发键…", "Choose shortcut…"), 0, 0, 0);
            triggerButton.MinimumSize = new Size(128, 32); triggerButton.UseMnemonic = false;
            triggerButton.Click += SelectVirtualKeyboardTrigger;
            // WithDropDown wraps the button with a drop-down that starts capture; the returned
            // selector is what goes into the layout, not triggerButton itself.
            triggerSelector = VirtualKeyboardDialog.WithDropDown(triggerButton,
                CaptureTriggerButton_Click, SelectVirtualKeyboardTrigger);
            triggerTop.Controls.Add(CompactFieldGroup(
                MakeFieldLabel("触发键："), triggerSelector));
            triggerModeBox = new EditorChoice {
                CompactWidth = false, DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(0, 3, 0, 3)
            };
            // Items come straight from TriggerEditor.Names, so the combo's indexes follow that
            // array's order.
            triggerModeBox.Items.AddRange(TriggerEditor.Names);
            triggerModeBox.SelectedIndexChanged += TriggerModeBox_SelectedIndexChanged;
            triggerTop.Controls.Add(CompactFieldGroup(MakeFieldLabel("触发方式："), triggerModeBox));
            activatorConditionButton = MakeButton(Localizer.IsEnglish ? "Timing & conditions…" : "时间与条件…", 0, 0, 0);
            activatorConditionButton.AutoSize = true; activatorConditionButton.UseMnemonic = false; activatorConditionButton.MinimumSize = new Size(128, 32);
            activatorConditionButton.Click += ActivatorConditionButton_Click;
            activatorConditionButton.Margin = new Padding(0, 0, 0, 4);
            triggerTop.Controls.Add(activatorConditionButton);
            triggerGrid.Controls.Add(triggerTop, 0, 0);

            Label repeatLabel = MakeFieldLabel("执行次数：");
            // Run count ranges from 1 to 100,000,000 and starts at 1; per its tooltip it is
            // ignored while infinite looping is checked.
            repeatBox = new NumericUpDown(); repeatBox.Minimum = 1; repeatBox.Maximum = 100000000; repeatBox.Value = 1; repeatBox.Width = 76; repeatBox.Anchor = AnchorStyles.Left;
            repeatBox.ValueChanged += Settings_Changed;
            infiniteBox = new CheckBox(); infiniteBox.Text = EditorDialogs.T("无限循环", "Repeat until stopped"); infiniteBox.AutoSize = true; infiniteBox.Anchor = AnchorStyles.Left; infiniteBox.Margin = new Padding(12, 4, 0, 4);
            infiniteBox.CheckedChanged += InfiniteBox_CheckedChanged;
            repeatUnitLabel = MakeFieldLabel("次");
            repeatUnitLabel.Margin = new Padding(5, 2, 0, 2);
            FlowLayoutPanel repeatGroup = CompactFieldGroup(
                repeatLabel, repeatBox, repeatUnitLabel, infiniteBox);
            repeatGroup.Margin = Padding.Empty;
            EditorFieldFlow repeatLayout = new EditorFieldFlow();
            repeatLayout.Dock = DockStyle.Fill; repeatLayout.Margin = Padding.Empty;
            repeatLayout.Controls.Add(repeatGroup);
            triggerGrid.Controls.Add(repeatLayout, 0, 1);
            // A font change on the mode box, such as a theme pass, triggers a refresh of the
            // trigger selector.
            triggerModeBox.FontChanged += (sender, e) => RefreshTriggerSelector();
            suppressBox = new CheckBox(); suppressBox.Text = EditorDialogs.T("屏蔽触发键/鼠标事件", "Block trigger input"); suppressBox.AutoSize = true; suppressBox.Anchor = AnchorStyles.Left; suppressBox.CheckedChanged += Settings_Changed;
            suppressBox.Margin = new Padding(0, 4, 14, 4);
            repeatLayout.Controls.Add(suppressBox);
            // Created without text; ToggleOptionalSettings handles its clicks.
            moreButton = MakeButton("", 0, 0, 0);
            moreButton.AutoSize = true;
            moreButton.UseMnemonic = false;
            moreButton.Click += ToggleOptionalSettings;
            // Three auto-sized rows: active layer, the macro's own layer, and the target-window
            // group added further down.
            morePanel = MakeFormGrid(); morePanel.RowCount = 3;
            for (int row = 0; row < 3; row++) morePanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            morePanel.Visible = false; morePanel.Margin = Padding.Empty;
            optionsFrame = EditorDialogs.Section(EditorDialogs.T("更多设置 · 映射层与运行目标", "More options · Layers and run target"));
            // Both the frame and the panel inside it start hidden.
            optionsFrame.Name = "optionsFrame"; optionsFrame.Emphasized = true; optionsFrame.BackColor = EditorTheme.Canvas; optionsFrame.Visible = false; optionsFrame.Controls.Add(morePanel);
            triggerGrid.Controls.Add(optionsFrame, 0, 2);
            Label mappingLayerLabel = MakeFieldLabel("当前映射层：");
            activeLayerBox = new EditorChoice();
            activeLayerBox.DropDownStyle = ComboBoxStyle.DropDownList;
            activeLayerBox.Dock = DockStyle.Fill;
            activeLayerBox.SelectedIndexChanged += ActiveLayerBox_SelectedIndexChanged;
            layerManageButton = new Button();
            layerManageButton.AutoSize = true;
            layerManageButton.Text = Localizer.IsEnglish
                ? "Manage layers..." : "管理映射层…";
            layerManageButton.Click += (sender, e) =>
                ShowLayerManagementMenu();
            // The active-layer box and its manage button share one flow group spanning two columns
            // to the right of the label.
            morePanel.Controls.Add(mappingLayerLabel, 0, 0);
            FlowLayoutPanel activeLayerGroup = CompactFieldGroup(
                activeLayerBox, layerManageButton);
            morePanel.Controls.Add(activeLayerGroup, 1, 0);
            morePanel.SetColumnSpan(activeLayerGroup, 2);
            Label mappingLayerRefLabel = MakeFieldLabel("此宏属于：");
            mappingLayerBox = new EditorChoice();
            mappingLayerBox.DropDownStyle = ComboBoxStyle.DropDownList;
            mappingLayerBox.Dock = DockStyle.Fill;
            mappingLayerBox.SelectedIndexChanged += MappingLayerBox_SelectedIndexChanged;
            morePanel.Controls.Add(mappingLayerRefLabel, 0, 1);
            morePanel.Controls.Add(mappingLayerBox, 1, 1);
            morePanel.SetColumnSpan(mappingLayerBox, 2);
            // The runtime title and value labels are created here but are placed in the runtime
            // row of the steps section further down.
            runtimeTitleLabel = MakeFieldLabel(Localizer.IsEnglish ? "Status:" : "运行状态：");
            runtimeLabel = new Label();
            runtimeLabel.AutoSize = true;
            runtimeLabel.Dock = DockStyle.Fill;
            runtimeLabel.Margin = new Padding(0, 5, 0, 3);
            runtimeLabel.Padding = new Padding(0, 2, 0, 2);
            runtimeLabel.TextAlign = ContentAlignment.MiddleLeft;

            // Gives moreButton its starting parent; arrangeMore may move it to the trigger row
            // afterwards.
            repeatLayout.Controls.Add(moreButton);
            // Guard flag captured by the lambda: moving the button resizes the containers and
            // fires the SizeChanged handlers below, which would re-enter arrangeMore without it.
            bool arrangingMore = false;
            Action arrangeMore = () =>
            {
                if (arrangingMore) return;
                arrangingMore = true;
                try
                {
                    // Width the repeat row needs to hold the repeat group, the block check box and
                    // the options button side by side, margins included. It counts moreButton
                    // whichever row it is in now, so the choice does not flip just because the
                    // button moved.
                    int requiredWidth = repeatGroup
                        .GetPreferredSize(Size.Empty).Width
                        + repeatGroup.Margin.Horizontal
                        + suppressBox.GetPreferredSize(Size.Empty).Width
                        + suppressBox.Margin.Horizontal
                        + moreButton.GetPreferredSize(Size.Empty).Width
                        + moreButton.Margin.Horizontal;
                    // If the sum fits the row's client width the button stays next to the check
                    // box, otherwise it goes to the trigger row. Example: 260 + 0 + 180 + 18 + 120
                    // + 6 = 584 px against a 560 px row moves it up; widening the row to 600 px
                    // brings it back.
                    Control destination = requiredWidth <= repeatLayout.ClientSize.Width
                        ? repeatLayout : triggerTop;
                    // Reparenting only when the destination differs avoids a needless relayout on
                    // every size change.
                    if (!ReferenceEquals(moreButton.Parent, destination))
                    {
                        Control oldParent = moreButton.Parent;
                        destination.Controls.Add(moreButton);
                        // Both the row that lost the button and the row that gained it are laid
                        // out again, so neither keeps a gap or overflow.
                        if (oldParent != null) oldParent.PerformLayout();
                        destination.PerformLayout();
                    }
                }
                finally { arrangingMore = false; }
            };
            // Re-run the check whenever the row width, the button width, or the check box text
            // (and so its width, for example after a language switch) changes.
            repeatLayout.SizeChanged += (sender, e) => arrangeMore();
            moreButton.SizeChanged += (sender, e) => arrangeMore();
            suppressBox.TextChanged += (sender, e) => arrangeMore();
            // Two-row stack holding the settings grid and the trigger grid in one section.
            var settingsStack = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
            settingsStack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            settingsStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            settingsStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Merges the two sections: both grids are detached from their groups and stacked
            // inside the settings group.
            general.Controls.Remove(settings);
            trigger.Controls.Remove(triggerGrid);
            // The grid is removed before Dispose; disposing a container disposes its children,
            // which would otherwise take the trigger grid with it.
            trigger.Dispose();
            settings.Margin = triggerGrid.Margin = Padding.Empty;
            settingsStack.Controls.Add(settings, 0, 0);
            settingsStack.Controls.Add(triggerGrid, 0, 1);
            general.Controls.Add(settingsStack);
            // Row 1 of the right layout was meant for the trigger section, which no longer exists,
            // so it collapses to zero height.
            right.RowStyles[1] = new RowStyle(SizeType.Absolute, 0f);
            targetGroup = MakeMainGroup("目标窗口");
            var windowGrid = MakeFormGrid(); targetGroup.Controls.Add(windowGrid);
            Label targetLabel = MakeFieldLabel("目标窗口：");
            // Read-only and out of the tab order: the box only shows the locked window, set
            // through the two buttons beside it.
            targetWindowBox = new TextBox(); targetWindowBox.Dock = DockStyle.Fill; targetWindowBox.ReadOnly = true; targetWindowBox.TabStop = false;
            var targetButtons = new FlowLayoutPanel(); targetButtons.AutoSize = true; targetButtons.WrapContents = false; targetButtons.Margin = new Padding(8, 0, 0, 0);
            lockTargetButton = MakeButton("锁定刚才的目标窗口", 0, 0, 0);
            lockTargetButton.AutoSize = true;
            lockTargetButton.MinimumSize = new Size(165, 32); lockTargetButton.Click += LockTargetButton_Click;
            clearTargetButton = MakeButton("清除目标", 0, 0, 0);
            clearTargetButton.AutoSize = true;
            clearTargetButton.MinimumSize = new Size(96, 32); clearTargetButton.Click += ClearTargetButton_Click;
            targetButtons.Controls.Add(lockTargetButton); targetButtons.Controls.Add(clearTargetButton);
            windowGrid.Controls.Add(targetLabel, 0, 0); windowGrid.Controls.Add(targetWindowBox, 1, 0); windowGrid.Controls.Add(targetButtons, 2, 0);
            // The target group starts hidden and lives inside the optional panel, spanning its
            // three columns.
            targetGroup.Visible = false;
            morePanel.Controls.Add(targetGroup, 0, 2);
            morePanel.SetColumnSpan(targetGroup, 3);

            // Steps section; fills row 3 of the right layout and never shrinks below 240 px.
            GroupBox grp = MakeMainGroup("执行步骤");
            ((EditorSection)grp).Badge = "2";
            grp.Dock = DockStyle.Fill;
            grp.AutoSize = false;
            grp.MinimumSize = new Size(0, 240);
            var grpLayout = new TableLayoutPanel();
            grpLayout.Dock = DockStyle.Fill;
            grpLayout.ColumnCount = 1;
            grpLayout.RowCount = 3;
            grpLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            grpLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grpLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // The bottom button row is a fixed, DPI-scaled height: 40 px at 96 DPI, 50 px at 120
            // DPI.
            grpLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f * Font.GetHeight() / Font.GetHeight(96f)));
            grp.Controls.Add(grpLayout);
            // Top strip of the steps section: hint label left, undo and redo in the stretching
            // middle column, run controls right, and the runtime status on a second row across all
            // three columns.
            var topActions = new TableLayoutPanel();
            topActions.Dock = DockStyle.Fill;
            topActions.AutoSize = true;
            topActions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            topActions.Margin = new Padding(0);
            topActions.ColumnCount = 3;
            topActions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            topActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            topActions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Right-to-left flow places the first control added at the far right.
            var runActions = new FlowLayoutPanel();
            runActions.AutoSize = true;
            runActions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            runActions.WrapContents = false;
            runActions.FlowDirection = FlowDirection.RightToLeft;
            runActions.Margin = new Padding(0);
            // Built here with the other run controls but moved into the bottom bar further down.
            runButton = MakeButton("▶ 执行所选宏", 0, 0, 0);
            runButton.AutoSize = true; runButton.MinimumSize = new Size(210, 38);
            runButton.Margin = new Padding(8, 0, 0, 2);
            runButton.Font = new Font(Font, FontStyle.Bold);
            runButton.FlatStyle = FlatStyle.Flat; runButton.FlatAppearance.BorderSize = 1;
            runButton.FlatAppearance.BorderColor = SystemColors.ControlDark;
            runButton.FlatAppearance.MouseOverBackColor = SystemColors.ControlLight;
            runButton.FlatAppearance.MouseDownBackColor = SystemColors.ControlLight;
            runButton.BackColor = SystemColors.Control;
            runButton.UseVisualStyleBackColor = false;
            runButton.TabStop = false;
            // Keys that UiSafetyPolicy.PassThroughUiKey does not allow are marked handled and
            // their KeyPress is suppressed while the button has focus; TabStop false also keeps
            // Tab from landing on it.
            runButton.KeyDown += (sender, e) => { if (UiSafetyPolicy.PassThroughUiKey(e.KeyData)) return; e.Handled = true; e.SuppressKeyPress = true; };
            runButton.Click += RunButton_Click;
            stepRunButton = MakeButton("▷ 单步执行", 0, 0, 0);
            stepRunButton.AutoSize = true; stepRunButton.MinimumSize = new Size(112, 32);
            stepRunButton.Margin = new Padding(0, 0, 0, 2);
            stepRunButton.Font = new Font(Font, FontStyle.Bold);
            stepRunButton.FlatStyle = FlatStyle.Flat; stepRunButton.FlatAppearance.BorderSize = 1;
            stepRunButton.FlatAppearance.BorderColor = SystemColors.ControlDark;
            stepRunButton.FlatAppearance.MouseOverBackColor = SystemColors.ControlLight;
            stepRunButton.FlatAppearance.MouseDownBackColor = SystemColors.ControlLight;
            stepRunButton.BackColor = SystemColors.Control;
            stepRunButton.UseVisualStyleBackColor = false;
            stepRunButton.Click += StepRunButton_Click;
            recordButton = MakeButton("● 录制宏", 0, 0, 0);
            recordButton.AutoSize = true; recordButton.MinimumSize = new Size(142, 32);
            recordButton.Margin = new Padding(0, 0, 0, 2);
            recordButton.Font = new Font(Font, FontStyle.Bold);
            recordButton.FlatStyle = FlatStyle.Flat; recordButton.FlatAppearance.BorderSize = 1;
            recordButton.FlatAppearance.BorderColor = SystemColors.ControlDark;
            recordButton.FlatAppearance.MouseOverBackColor = SystemColors.ControlLight;
            recordButton.FlatAppearance.MouseDownBackColor = SystemColors.ControlLight;
            recordButton.BackColor = SystemColors.Control;
            recordButton.UseVisualStyleBackColor = false;
            recordButton.Click += RecordButton_Click;
            // Right-to-left order here: run at the far right, step run to its left, record
            // leftmost. Once run is moved to the footer, step run becomes the rightmost.
            runActions.Controls.Add(runButton);
            runActions.Controls.Add(stepRunButton);
            runActions.Controls.Add(recordButton);
            topActions.Controls.Add(runActions, 2, 0);
            stepsHintLabel = new Label { AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = EditorTheme.Muted, Margin = new Padding(0, 0, 8, 0) };
            topActions.Controls.Add(stepsHintLabel, 0, 0);
            var runtimeRow = new TableLayoutPanel();
            runtimeRow.Dock = DockStyle.Top;
            runtimeRow.AutoSize = true;
            runtimeRow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            runtimeRow.ColumnCount = 2;
            runtimeRow.Margin = new Padding(0);
            runtimeRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            runtimeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            runtimeRow.Controls.Add(runtimeTitleLabel, 0, 0);
            runtimeRow.Controls.Add(runtimeLabel, 1, 0);
            topActions.Controls.Add(runtimeRow, 0, 1);
            topActions.SetColumnSpan(runtimeRow, 3);
            grpLayout.Controls.Add(topActions, 0, 0);
            var historyActions = new FlowLayoutPanel();
            historyActions.AutoSize = true;
            historyActions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            historyActions.WrapContents = false;
            undoStepsButton = MakeButton("撤销", 0, 0, 68);
            redoStepsButton = MakeButton("重做", 0, 0, 68);
            Button[] historyButtons = { undoStepsButton, redoStepsButton }; redoStepsButton.AutoSize = true; undoStepsButton.AutoSize = true;
            undoStepsButton.Click += (sender, e) => RestoreSteps(false);
            redoStepsButton.Click += (sender, e) => RestoreSteps(true);
            historyActions.Controls.AddRange(historyButtons);
            topActions.Controls.Add(historyActions, 1, 0);
            RegisterUiSafetyControl(undoStepsButton, "编辑步骤");
            RegisterUiSafetyControl(redoStepsButton, "编辑步骤");

            // Read-only grid with full-row multi-select; steps change only through the buttons,
            // double-click and the undo shortcuts, never by in-cell editing.
            grid = new DataGridView();
            grid.Dock = DockStyle.Fill;
            grid.MinimumSize = new Size(0, 130);
            grid.Margin = new Padding(0, 4, 0, 6);
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = true;
            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.FixedSingle;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            // With the grid-wide mode off, only the input column fills; the other four keep fixed
            // widths with their minimums, so the input column absorbs all resizing.
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.Columns.Add("Index", "#");
            grid.Columns.Add("Action", "操作");
            grid.Columns.Add("Input", "按键 / 鼠标 / 手柄");
            grid.Columns.Add("Hold", "按住 (ms)");
            grid.Columns.Add("Delay", "等待 (ms)");
            grid.Columns[0].Width = 38;
            grid.Columns[0].MinimumWidth = 32;
            grid.Columns[1].Width = 90;
            grid.Columns[1].MinimumWidth = 80;
            grid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns[2].MinimumWidth = 160;
            grid.Columns[3].Width = 92;
            grid.Columns[3].MinimumWidth = 82;
            grid.Columns[4].Width = 108;
            grid.Columns[4].MinimumWidth = 94;
            // Column widths are recalculated when the grid font changes, for example when the
            // theme is applied.
            grid.FontChanged += (sender, e) => RefreshStepColumnWidths();
            grid.CellDoubleClick += (sender, e) => EditSelectedStep();
            grid.KeyDown += (sender, e) =>
            {
                // Ctrl+Z undoes (RestoreSteps(false)); Ctrl+Y or Ctrl+Shift+Z redoes (true). The
                // key is consumed so the grid does not act on it as well.
                if (e.Control && (e.KeyCode == Keys.Z || e.KeyCode == Keys.Y))
                {
                    RestoreSteps(e.KeyCode == Keys.Y || e.Shift);
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            };
            // Host panel stacking the grid and the empty-state panel in the same cell.
            var gridHost = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 8) };
            gridHost.Controls.Add(grid);
            emptyStepsPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(248, 250, 253) };
            var emptyLayout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 2 };
            emptyLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            emptyLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            emptyLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var emptyMessage = new Label { Text = "每个步骤就是一次按键或鼠标操作。\r\n试着添加第一个步骤，设置要按的键和等待时间。", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = EditorTheme.Muted };
            Button emptyAdd = MakeButton("＋ 添加第一个步骤", 0, 0, 190); emptyAdd.AutoSize = true; emptyAdd.Anchor = AnchorStyles.None; emptyAdd.Click += (sender, e) => AddStep();
            // BringToFront puts the empty-state panel above the grid in z-order, so it covers the
            // grid while it is visible.
            emptyLayout.Controls.Add(emptyMessage, 0, 0); emptyLayout.Controls.Add(emptyAdd, 0, 1); emptyStepsPanel.Controls.Add(emptyLayout); gridHost.Controls.Add(emptyStepsPanel); emptyStepsPanel.BringToFront();
            RegisterUiSafetyControl(emptyAdd, "添加宏步骤");
            grpLayout.Controls.Add(gridHost, 0, 1);

            // No wrapping in a fixed-height row: when the section is too narrow, the buttons
            // scroll sideways instead of being clipped.
            var stepActions = new FlowLayoutPanel();
            stepActions.Dock = DockStyle.Fill;
            stepActions.AutoSize = false;
            stepActions.WrapContents = false;
            stepActions.AutoScroll = true;
            addStepButton = MakeButton("＋ 添加步骤", 0, 0, 0);
            editStepButton = MakeButton("编辑", 0, 0, 0);
            Button copyStepButton = MakeButton("复制", 0, 0, 0);
            Button removeStepButton = MakeButton("删除", 0, 0, 0);
            Button moveUpButton = MakeButton("↑", 0, 0, 32);
            Button moveDownButton = MakeButton("↓", 0, 0, 32);
            batchTimingButton = MakeButton("批量时间", 0, 0, 0);
            Button[] stepActionButtons = { addStepButton, editStepButton, copyStepButton, removeStepButton, moveUpButton, moveDownButton, batchTimingButton };
            foreach (Button actionButton in stepActionButtons)
            {
                actionButton.AutoSize = true;
                actionButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                actionButton.MinimumSize = new Size(54, 30);
                actionButton.Margin = new Padding(0, 0, 6, 4);
            }
            // The arrows keep a narrower 32 × 30 minimum than the 54 × 30 set in the loop above.
            moveUpButton.MinimumSize = moveDownButton.MinimumSize = new Size(32, 30);
            moveUpButton.AccessibleName = Localizer.T("上移");
            moveDownButton.AccessibleName = Localizer.T("下移");
            SetTip(moveUpButton, "上移"); SetTip(moveDownButton, "下移");
            addStepButton.Click += (sender, e) => AddStep();
            editStepButton.Click += (sender, e) => EditSelectedStep();
            copyStepButton.Click += (sender, e) => CopySelectedSteps();
            removeStepButton.Click += (sender, e) => DeleteSelectedStep();
            moveUpButton.Click += (sender, e) => MoveSelectedStep(-1);
            moveDownButton.Click += (sender, e) => MoveSelectedStep(1);
            batchTimingButton.Click += (sender, e) => BatchEditSelectedStepTiming();
            stepActions.Controls.AddRange(new Control[]
            {
                addStepButton, editStepButton, copyStepButton, removeStepButton,
                moveUpButton, moveDownButton, batchTimingButton
            });
            grpLayout.Controls.Add(stepActions, 0, 2);

            right.Controls.Add(grp, 0, 3);
            SetTip(libraryButton, "导入宏、分享宏，或备份与载入整套方案。");
            SetTip(toolsButton, "打开安全、诊断、托盘和关于选项。");
            SetTip(upButton, "将当前宏在列表中上移一位；多个已启用宏共用触发键时，列表靠上的宏优先触发。");
            SetTip(downButton, "将当前宏在列表中下移一位；多个已启用宏共用触发键时，列表靠上的宏优先触发。");
            SetTip(enabledBox, EditorDialogs.T("关闭后，触发键不会启动这个宏；仍可点击“执行所选宏”。", "When off, the shortcut will not start this macro. You can still use Run."));
            SetTip(descriptionBox, "给宏添加简短用途说明。备注会随宏包一起导出。");
            SetTip(infiniteBox, "持续重复整个宏，直到再次触发、松开按住型触发键、点击停止或使用紧急停止键。");
            SetTip(repeatBox, "宏完整执行的次数。勾选无限循环后忽略此数值。");
            SetTip(triggerModeBox, EditorDialogs.T("选择按下、松开、按住或连按触发键时如何运行宏。", "Choose when the shortcut starts and stops this macro."));
            SetTip(activatorConditionButton, Localizer.IsEnglish ? "Adjust press timing or limit when this macro can run." : "调整短按、长按、双击的时间，或限制这个宏在哪些情况下生效。");
            SetTip(triggerButton, EditorDialogs.T("点击在键盘或鼠标图中选择；右侧箭头可改用实际按键录入。", "Choose on the keyboard or mouse diagram, or use the arrow to capture a physical input."));
            SetTip(suppressBox, "触发宏时阻止最后一个实际按键或鼠标事件继续传给当前程序；其他输入不受影响。");
            SetTip(targetWindowBox, "当前锁定的目标窗口。用于 UI 自动切换和保存方案时的进程绑定。");
            SetTip(lockTargetButton, "先切到目标程序，再切回 InputStitch 后点击这里；程序会锁定最近有效的外部前台窗口。");
            SetTip(clearTargetButton, "清除当前目标窗口，不删除任何宏。");
            SetTip(recordButton, "录制物理键盘、鼠标按钮和滚轮输入，自动换算为宏步骤；不记录鼠标移动。");
            SetTip(copyStepButton, "复制当前选中的一个或多个步骤，并插入到所选步骤之后。");
            SetTip(batchTimingButton, EditorDialogs.T("修改所选或全部步骤的按住时长、固定等待或随机等待。", "Edit hold duration, fixed waits or random waits for selected steps or all steps."));
            SetTip(runButton, "开始执行所选宏；所选宏正在运行时用于停止所选宏。");
            RegisterUiSafetyControl(libraryButton, "导入与备份");
            RegisterUiSafetyControl(toolsButton, "打开工具菜单");
            // Each control the user can change is registered with a label naming its action.
            RegisterUiSafetyControl(macroList, "选择宏"); RegisterUiSafetyControl(newButton, "新增宏"); RegisterUiSafetyControl(copyButton, "复制宏"); RegisterUiSafetyControl(deleteButton, "删除宏"); RegisterUiSafetyControl(upButton, "调整宏列表顺序"); RegisterUiSafetyControl(downButton, "调整宏列表顺序");
            RegisterUiSafetyControl(nameBox, "编辑名称"); RegisterUiSafetyControl(descriptionBox, "编辑备注"); RegisterUiSafetyControl(enabledBox, "修改全局触发设置");
            RegisterUiSafetyControl(triggerButton, "录制触发键"); RegisterUiSafetyControl(triggerSelector, "触发键设置"); RegisterUiSafetyControl(triggerModeBox, "修改触发方式");
            RegisterUiSafetyControl(activatorConditionButton, "修改时间与条件");
            RegisterUiSafetyControl(suppressBox, "修改触发屏蔽设置"); RegisterUiSafetyControl(repeatBox, "修改执行次数"); RegisterUiSafetyControl(infiniteBox, "修改循环设置"); RegisterUiSafetyControl(lockTargetButton, "锁定目标窗口"); RegisterUiSafetyControl(clearTargetButton, "清除目标窗口");
            RegisterUiSafetyControl(grid, "编辑宏步骤"); RegisterUiSafetyControl(addStepButton, "添加宏步骤"); RegisterUiSafetyControl(editStepButton, "编辑宏步骤"); RegisterUiSafetyControl(copyStepButton, "复制宏步骤"); RegisterUiSafetyControl(removeStepButton, "删除宏步骤"); RegisterUiSafetyControl(moveUpButton, "调整宏步骤顺序"); RegisterUiSafetyControl(moveDownButton, "调整宏步骤顺序"); RegisterUiSafetyControl(batchTimingButton, "批量修改步骤间隔");

            // A 1 × 1 control in the right panel that exists only to receive focus.
            inputSink = new InputSinkControl();
            inputSink.Size = new Size(1, 1);
            split.Panel2.Controls.Add(inputSink);
            // A click on a non-interactive area moves keyboard focus away
            // from text boxes.
            MouseEventHandler safeClick = (sender, e) =>
            { try { inputSink.Focus(); } catch { }
              // Any exception from Focus is swallowed so the pause-state update below still runs.
              UpdateUiSafetyPauseState(false); };
            // Bottom bar height is DPI-scaled: 56 px at 96 DPI, 84 px at 144 DPI.
            Panel stopBar = new Panel();
            stopBar.Dock = DockStyle.Bottom;
            stopBar.Height = (int)(56f * Font.GetHeight() / Font.GetHeight(96f));
            stopBar.BackColor = Color.White;
            this.Controls.Add(stopBar);
            // Docking runs from the back of the z-order to the front, so sending the bar to the
            // back lets it claim the bottom strip before the Fill split takes what is left.
            stopBar.SendToBack();
            var footer = new TableLayoutPanel();
            footer.Dock = DockStyle.Fill;
            footer.Padding = new Padding(14, 7, 14, 6);
            footer.ColumnCount = 3;
            footer.RowCount = 2;
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Two rows split 55/45: status on top, emergency-stop hint beneath; the run and stop
            // buttons span both rows on the right.
            footer.RowStyles.Add(new RowStyle(SizeType.Percent, 55f));
            footer.RowStyles.Add(new RowStyle(SizeType.Percent, 45f));
            stopBar.Controls.Add(footer);

            statusLabel = new Label();
            statusLabel.Text = "状态：空闲";
            statusLabel.Dock = DockStyle.Fill;
            statusLabel.AutoEllipsis = true;
            statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            statusLabel.Font = new Font(Font, FontStyle.Bold);
            statusLabel.TextChanged += StatusLabel_TextChanged;
            footer.Controls.Add(statusLabel, 0, 0);
            panicHintLabel = new Label();
            panicHintLabel.Dock = DockStyle.Fill;
            panicHintLabel.AutoEllipsis = true;
            panicHintLabel.TextAlign = ContentAlignment.MiddleLeft;
            panicHintLabel.ForeColor = SystemColors.GrayText;
            footer.Controls.Add(panicHintLabel, 0, 1);
            // The run button is detached from its first parent before re-adding, and its minimum
            // width drops from 210 to 180 px for the footer.
            if (runButton.Parent != null) runButton.Parent.Controls.Remove(runButton);
            runButton.MinimumSize = new Size(180, 38);
            runButton.Anchor = AnchorStyles.Right;
            footer.Controls.Add(runButton, 1, 0);
            footer.SetRowSpan(runButton, 2);
            var stopButton = MakeButton("全部停止", 0, 0, 112);
            stopButton.AutoSize = true;
            stopButton.MinimumSize = new Size(112, 32);
            stopButton.Anchor = AnchorStyles.Right;
            stopButton.Margin = new Padding(12, 0, 0, 0);
            // Stops everything through the same EmergencyStop path, tagged with its own reason
            // string.
            stopButton.Click += (sender, e) => EmergencyStop("ui-stop-all");
            footer.Controls.Add(stopButton, 2, 0);
            footer.SetRowSpan(stopButton, 2);
            // Top strip shown on save failure; clicking its link retries the save.
            saveWarning = new LinkLabel();
            saveWarning.Dock = DockStyle.Top;
            saveWarning.Height = 34;
            saveWarning.Padding = new Padding(14, 4, 14, 4);
            saveWarning.BackColor = Color.MistyRose;
            saveWarning.LinkColor = Color.Firebrick;
            saveWarning.AutoEllipsis = true;
            saveWarning.Visible = false;
            saveWarning.LinkClicked += (s, e) =>
            {
                // On a failed retry the message shows saveFailure and the config path, separated
                // by a blank line.
                if (!SaveConfig())
                    MessageBox.Show(this, saveFailure + "\r\n\r\n" +
                        configPath, VirtualKeyboardDialog.TextFor("未保存", "Not saved"),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            this.Controls.Add(saveWarning);
            // Sent to the back after the bottom bar, so it docks first and sits above the split
            // along the top edge.
            saveWarning.SendToBack();
            RegisterSafeBackgroundClicks(this, safeClick);
            // These run once, only after every control above has been created and parented.
            RefreshPanicUi(); UpdateTargetSectionVisibility(); CaptureLocalizableControlTexts(this); ApplyLanguageToMainUi(false); EditorTheme.Apply(this); RefreshStepColumnWidths(); EditorTheme.Primary(newMacroButton, false); RefreshEditorGuidance(); UpdateRunButton(); ApplyStatusVisuals();
            // Only a centered window in normal state is refitted; a restored position or a
            // maximized window is left alone.
            Shown += (sender, e) => { if (StartPosition != FormStartPosition.CenterScreen || WindowState != FormWindowState.Normal) return;
                Rectangle screen = Screen.FromControl(this).WorkingArea;
                // Clamps the size to the working area minus 24 px. Example: 1280 × 900 on a 1366 ×
                // 728 work area becomes 1280 × 704.
                int width = Math.Min(Width, screen.Width - 24), height = Math.Min(Height, screen.Height - 24);
                // MinimumSize is lowered first so it cannot push the new Size back above the
                // screen.
                MinimumSize = new Size(Math.Min(MinimumSize.Width, width), Math.Min(MinimumSize.Height, height));
                // Centers in the work area: with 1366 and 1280 the left edge lands 43 px in from
                // the screen's left.
                Size = new Size(width, height); Location = new Point(screen.Left + (screen.Width - Width) / 2, screen.Top + (screen.Height - Height) / 2); };
        }
    }
}
