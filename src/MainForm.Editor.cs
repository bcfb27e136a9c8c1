using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace InputStitch
{
    public partial class MainForm
    {
        /// <summary>
        /// The macro the list selects, or null when nothing (or a row past the config) is
        /// selected.
        /// </summary>
        private MacroDefinition SelectedMacro
        {
            get
            {
                if (macroList == null || config == null || config.Macros == null) return null;
                int index = macroList.SelectedIndex;
                return index >= 0 && index < config.Macros.Count ? config.Macros[index] : null;
            }
        }

        /// <summary>
        /// A missing config gives the defaults; an unreadable one is kept aside and its warning is
        /// shown once the window is visible.
        /// </summary>
        private MacroConfig LoadConfig()
        {
            string warning;
            MacroConfig loaded = configStore.Load(configPath, AppPaths.Backups, out warning);
            if (!string.IsNullOrWhiteSpace(warning)) startupWarning = warning;
            return loaded;
        }

        /// <summary>
        /// Writes the config; on failure the reason is kept for the warning strip, which stays up
        /// until a later save succeeds. Returns whether the config is on disk.
        /// </summary>
        private bool SaveConfig()
        {
            if (config == null) return false;
            try
            {
                configStore.Save(configPath, config);
                saveFailure = null;
            }
            catch (Exception ex)
            {
                AppLog.Write("Config save failed: " + configPath, ex);
                saveFailure = ex.Message;
            }
            RefreshSaveWarning();
            return saveFailure == null;
        }

        private void RefreshSaveWarning()
        {
            if (saveWarning == null || IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke((MethodInvoker)RefreshSaveWarning); } catch { }
                return;
            }
            string failure = saveFailure;
            saveWarning.Visible = failure != null;
            if (failure != null)
                saveWarning.Text = (Localizer.IsEnglish ? "Settings are NOT saved: " : "设置未保存：") + failure
                    + (Localizer.IsEnglish ? "  Click to retry." : "　点击重试。");
        }

        /// <summary>
        /// The macro list is never empty: a config without macros gets one blank macro.
        /// </summary>
        private void EnsureDefaultMacro()
        {
            if (config.Macros == null) config.Macros = new List<MacroDefinition>();
            config.Macros.RemoveAll(macro => macro == null);
            if (config.Macros.Count == 0) config.Macros.Add(new MacroDefinition());
        }

        /// <summary>
        /// The source text is kept so a language switch can translate the tooltip again.
        /// </summary>
        private void SetTip(Control control, string text)
        {
            if (control == null) return;
            toolTipSourceTexts[control] = text ?? "";
            if (uiToolTip != null)
                uiToolTip.SetToolTip(control, WrapToolTip(Localizer.T(text ?? ""), Localizer.IsEnglish ? 440 : 360));
        }

        /// <summary>
        /// Breaks text into lines no wider than width pixels in the tooltip font. English breaks
        /// between words; Chinese, which has no spaces, between characters.
        /// </summary>
        private static string WrapToolTip(string text, int width)
        {
            if (string.IsNullOrEmpty(text)) return "";
            Font font = SystemFonts.StatusFont;
            StringBuilder wrapped = new StringBuilder();
            foreach (string paragraph in text.Replace("\r\n", "\n").Split('\n'))
            {
                if (wrapped.Length != 0) wrapped.AppendLine();
                StringBuilder line = new StringBuilder();
                int i = 0;
                while (i < paragraph.Length)
                {
                    // A token is a word with its trailing space, or one character that is not
                    // ASCII.
                    int end = i + 1;
                    if (paragraph[i] < 128)
                        while (end < paragraph.Length && paragraph[end] < 128 && paragraph[end - 1] != ' ') end++;
                    string token = paragraph.Substring(i, end - i);
                    if (line.Length != 0 && TextRenderer.MeasureText(line + token.TrimEnd(), font).Width > width)
                    {
                        wrapped.AppendLine(line.ToString().TrimEnd());
                        line.Length = 0;
                        token = token.TrimStart();
                    }
                    line.Append(token);
                    i = end;
                }
                wrapped.Append(line.ToString().TrimEnd());
            }
            return wrapped.ToString();
        }

        private Label MakeFieldLabel(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 6, 6, 6)
            };
        }

        /// <summary>
        /// Keeps a label and its fields together on one line of a wrapping row.
        /// </summary>
        private FlowLayoutPanel CompactFieldGroup(params Control[] controls)
        {
            FlowLayoutPanel group = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0, 0, 16, 4)
            };
            group.Controls.AddRange(controls);
            return group;
        }

        private void ToggleOptionalSettings(object sender, EventArgs e)
        {
            moreExpanded = !moreExpanded;
            if (morePanel != null) morePanel.Visible = moreExpanded;
            if (optionsFrame != null) optionsFrame.Visible = moreExpanded;
            UpdateTargetSectionVisibility();
            RefreshOptionalSettingsText(moreExpanded);
        }

        /// <summary>
        /// The collapsed button says when the selected macro uses a mapping layer other than the
        /// base, so a setting hidden under it is not forgotten.
        /// </summary>
        private void RefreshOptionalSettingsText(bool expanded)
        {
            if (moreButton == null) return;
            MacroDefinition macro = SelectedMacro;
            MappingLayerDefinition layer = macro == null ? null : FindMappingLayer(MacroLayerId(macro));
            string layerNote = layer == null || layer.IsBase ? "" : " · " + (string.IsNullOrWhiteSpace(layer.Name) ? layer.Id : layer.Name);
            moreButton.Text = expanded
                ? EditorDialogs.T("收起更多设置 ▴", "Fewer options ▴")
                : EditorDialogs.T("更多设置 ▾", "More options ▾") + layerNote;
        }

        /// <summary>
        /// Counts, the next-step hint and the empty-steps panel follow the selected macro.
        /// </summary>
        private void RefreshEditorGuidance()
        {
            MacroDefinition macro = SelectedMacro;
            int steps = macro == null || macro.Steps == null ? 0 : macro.Steps.Count;
            if (macroCountLabel != null && config != null && config.Macros != null)
                macroCountLabel.Text = Localizer.IsEnglish ? config.Macros.Count + " macro(s)" : "共 " + config.Macros.Count + " 个宏";
            if (stepsHintLabel != null)
                stepsHintLabel.Text = steps == 0
                    ? EditorDialogs.T("还没有步骤", "No steps yet")
                    : (Localizer.IsEnglish ? steps + " step(s) · double-click to edit" : steps + " 个步骤 · 双击可编辑");
            // The list's second line shows the step count.
            if (macroList != null) macroList.Invalidate();
            if (emptyStepsPanel != null) emptyStepsPanel.Visible = macro != null && steps == 0 && !recordingActive;
            bool editable = macro != null && !recordingActive;
            if (addStepButton != null) addStepButton.Enabled = editable;
            if (editStepButton != null) editStepButton.Enabled = editable && steps > 0;
            if (batchTimingButton != null) batchTimingButton.Enabled = editable && steps > 0;
            if (workflowGuide == null) return;
            if (macro == null)
                workflowGuide.Text = EditorDialogs.T("在左侧新建或选择一个宏。", "Create or select a macro on the left.");
            else if (recordingActive)
                workflowGuide.Text = RecordingInstructions;
            else if (steps == 0)
                workflowGuide.Text = EditorDialogs.T("下一步：添加或录制要执行的步骤。", "Next: add or record the steps to run.");
            else if (!macro.Enabled)
                workflowGuide.Text = EditorDialogs.T("触发键已关闭：可点击“执行所选宏”运行。", "Shortcut off: use Run to start it.");
            else
                workflowGuide.Text = (Localizer.IsEnglish ? "Ready: press " : "已就绪：按 ") + InputNames.FormatTrigger(macro.Trigger)
                    + (Localizer.IsEnglish ? " or use Run." : " 或点击“执行所选宏”。");
        }

        /// <summary>
        /// The trigger button shows the selected macro's shortcut, or the capture prompt while a
        /// trigger is being captured; the guide and the suppression box follow the shortcut.
        /// </summary>
        private void RefreshTriggerSelector()
        {
            if (triggerButton == null) return;
            MacroDefinition macro = SelectedMacro;
            if (captureMode == CaptureMode.Trigger)
                triggerButton.Text = EditorDialogs.T("请按触发键 · Esc 取消", "Press a shortcut · Esc cancels");
            else if (macro == null || macro.Trigger == null)
                triggerButton.Text = EditorDialogs.T("选择触发键…", "Choose shortcut…");
            else
                triggerButton.Text = InputNames.FormatTrigger(macro.Trigger);
            triggerButton.Enabled = macro != null;
            RefreshEditorGuidance();
            UpdateTriggerSuppressionUi();
        }

        /// <summary>
        /// Two lines a row: the marked name, then the trigger, the step count and the layer.
        /// </summary>
        private void DrawMacroItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= macroList.Items.Count) return;
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            using (Brush back = new SolidBrush(selected ? EditorTheme.Selection : Color.White))
                e.Graphics.FillRectangle(back, e.Bounds);
            if (selected)
                using (Brush bar = new SolidBrush(EditorTheme.Accent))
                    e.Graphics.FillRectangle(bar, e.Bounds.Left, e.Bounds.Top + 6, 3, e.Bounds.Height - 12);
            MacroDefinition macro = config != null && config.Macros != null && e.Index < config.Macros.Count ? config.Macros[e.Index] : null;
            string detail = "";
            if (macro != null)
            {
                int steps = macro.Steps == null ? 0 : macro.Steps.Count;
                detail = InputNames.FormatTrigger(macro.Trigger) + " · "
                    + (Localizer.IsEnglish ? steps + " step(s)" : steps + " 个步骤");
                MappingLayerDefinition layer = FindMappingLayer(MacroLayerId(macro));
                if (layer != null && !layer.IsBase) detail += " · " + (string.IsNullOrWhiteSpace(layer.Name) ? layer.Id : layer.Name);
            }
            Rectangle textBounds = new Rectangle(e.Bounds.Left + 12, e.Bounds.Top + 8, e.Bounds.Width - 20, e.Font.Height + 4);
            using (Font bold = new Font(e.Font, FontStyle.Bold))
                TextRenderer.DrawText(e.Graphics, macroList.Items[e.Index].ToString(), bold, textBounds, macro != null && !macro.Enabled ? EditorTheme.Muted : EditorTheme.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            textBounds.Offset(0, e.Font.Height + 6);
            TextRenderer.DrawText(e.Graphics, detail, e.Font, textBounds, EditorTheme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        /// <summary>
        /// The new-macro button offers the quick templates and a blank macro.
        /// </summary>
        private void ShowNewMacroChooser(object sender, EventArgs e)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            foreach (QuickTemplate template in QuickTemplate.All)
            {
                ToolStripMenuItem item = new ToolStripMenuItem(template.Title);
                item.ToolTipText = template.Description;
                item.Click += delegate { QuickCreateMacro(template); };
                menu.Items.Add(item);
            }
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem(EditorDialogs.T("直接添加空白宏", "Add an empty macro"), null, AddMacro_Click));
            EditorTheme.Menu(menu, Font);
            menu.Closed += delegate { DeferContextMenuDispose(this, menu); };
            Control anchor = sender as Control ?? newMacroButton;
            menu.Show(anchor, new Point(0, anchor.Height));
        }

        /// <summary>
        /// Macro packages (import, export) and whole profiles (save, load).
        /// </summary>
        private void ShowLibraryMenu(object sender, EventArgs e)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add(new ToolStripMenuItem(EditorDialogs.T("导入宏…", "Import macros…"), null, ImportMacrosMenuItem_Click));
            menu.Items.Add(new ToolStripMenuItem(EditorDialogs.T("导出宏…", "Export macros…"), null, ExportMacrosMenuItem_Click));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem(EditorDialogs.T("保存配置方案…", "Save profile…"), null, SaveProfileButton_Click));
            menu.Items.Add(new ToolStripMenuItem(EditorDialogs.T("载入配置方案…", "Load profile…"), null, LoadProfileButton_Click));
            EditorTheme.Menu(menu, Font);
            menu.Closed += delegate { DeferContextMenuDispose(this, menu); };
            Control anchor = (Control)sender;
            menu.Show(anchor, new Point(0, anchor.Height));
        }
    }
}
