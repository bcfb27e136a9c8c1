/*
 * Edits, reorders, times and records the steps of the selected macro. The grid shows only the
 * non-null entries of macro.Steps, so step indices are mapped to rows and back on every edit. Each
 * edit checks that a macro is selected and no recording is running, calls stepHistory.Record
 * before it changes the list, and ends in CommitStepEdit, which saves, redraws and reselects.
 * Modal dialogs pause hotkeys and raise uiSafetyModalDepth, and a finally block restores both.
 * Recording shares recordedEvents and recordingInputsDown under recordingLock: RecordButton_Click
 * starts it, RecordPhysicalInput adds events from the input path, and StopMacroRecording takes a
 * copy and turns it into steps with BuildRecordedSteps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace InputStitch
{
    public partial class MainForm
    {
        /// <summary>
        /// The step indices of the selected grid rows, ascending. Rows list the non-null steps
        /// in order, so a row number is mapped back past any null entry.
        /// </summary>
        private List<int> SelectedStepIndices()
        {
            List<int> indices = new List<int>();
            MacroDefinition macro = SelectedMacro;
            if (grid == null || macro == null || macro.Steps == null) return indices;
            // rowToStep[r] is the step index shown in grid row r; for example, steps [A, null, B]
            // give rowToStep [0, 2], so row 1 maps to step 2.
            List<int> rowToStep = new List<int>();
            for (int i = 0; i < macro.Steps.Count; i++) if (macro.Steps[i] != null) rowToStep.Add(i);
            // Row indices outside the map are skipped rather than trusted.
            foreach (DataGridViewRow row in grid.SelectedRows)
                if (row.Index >= 0 && row.Index < rowToStep.Count) indices.Add(rowToStep[row.Index]);
            // When no whole row is selected, the row of the current cell counts as the selection,
            // so a single focused cell still works.
            if (indices.Count == 0 && grid.CurrentRow != null && grid.CurrentRow.Index >= 0 && grid.CurrentRow.Index < rowToStep.Count)
                indices.Add(rowToStep[grid.CurrentRow.Index]);
            // Callers take the first and last entries and remove in reverse, so they need
            // ascending order, which SelectedRows is not relied on to give.
            indices.Sort();
            return indices;
        }

        /// <summary>
        /// Saves and redraws the steps after an edit, then selects the given step indices.
        /// </summary>
        private void CommitStepEdit(MacroDefinition macro, IList<int> select, string status)
        {
            SaveConfig();
            RefreshSteps();
            RefreshConflictIndicators(false);
            // Selection is applied only after RefreshSteps, so it lands on the redrawn rows.
            if (grid != null && grid.Rows.Count > 0)
            {
                grid.ClearSelection();
                foreach (int index in select)
                {
                    // Counting the non-null steps before the index reverses the map in
                    // SelectedStepIndices; for example, steps [A, null, B] with index 2 give row
                    // 1.
                    int row = 0;
                    for (int i = 0; i < index && i < macro.Steps.Count; i++) if (macro.Steps[i] != null) row++;
                    // A row past the end of the grid is skipped instead of throwing.
                    if (row < grid.Rows.Count) grid.Rows[row].Selected = true;
                }
                // Puts the current cell on the first selected row, keeping it in line with the new
                // selection.
                if (grid.SelectedRows.Count > 0) grid.CurrentCell = grid.SelectedRows[0].Cells[0];
            }
            // A null or empty status leaves the existing label text in place.
            if (!string.IsNullOrEmpty(status)) statusLabel.Text = status;
        }

        /// <summary>
        /// Opens the step dialog with hotkeys paused; null when it was cancelled, else the steps
        /// it made (more than one for a chord).
        /// </summary>
        private List<MacroStep> ShowStepDialog(MacroStep source)
        {
            // The earlier pause state is restored afterwards instead of being cleared, so a dialog
            // opened while hotkeys were already paused leaves them paused.
            bool previousPause = pauseHotkeys;
            pauseHotkeys = true;
            uiSafetyModalDepth++;
            UpdateUiSafetyPauseState(false);
            try
            {
                using (StepEditDialog dialog = new StepEditDialog(this, source))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return null;
                    // A dialog that gives no ResultSteps list yields its single ResultStep,
                    // wrapped in a list.
                    return dialog.ResultSteps ?? new List<MacroStep> { dialog.ResultStep };
                }
            }
            finally
            {
                // Runs whether the dialog was accepted, cancelled or threw; Math.Max keeps the
                // modal depth from going below zero.
                CancelCapture();
                uiSafetyModalDepth = Math.Max(0, uiSafetyModalDepth - 1);
                pauseHotkeys = previousPause;
                UpdateUiSafetyPauseState(false);
            }
        }

        /// <summary>
        /// A new step goes after the last selected step, or at the end.
        /// </summary>
        private void AddStep()
        {
            MacroDefinition macro = SelectedMacro;
            // Step edits are refused while recording is active.
            if (macro == null || recordingActive) return;
            List<MacroStep> added = ShowStepDialog(null);
            if (added == null || added.Count == 0) return;
            List<int> selected = SelectedStepIndices();
            // For example, selected steps [1, 4] insert at 5; with no selection the steps are
            // appended.
            int at = selected.Count == 0 ? macro.Steps.Count : selected[selected.Count - 1] + 1;
            // The history entry is taken before the list changes, so undo brings back the list as
            // it was before the edit.
            stepHistory.Record(macro);
            macro.Steps.InsertRange(at, added);
            // The inserted steps become the new selection.
            CommitStepEdit(macro, Range(at, added.Count), EditorDialogs.T("状态：已添加步骤。", "Step added."));
        }

        private void EditSelectedStep()
        {
            MacroDefinition macro = SelectedMacro;
            List<int> selected = SelectedStepIndices();
            if (macro == null || recordingActive || selected.Count == 0) return;
            // Only the first selected step is edited, even when several are selected.
            int index = selected[0];
            // The dialog gets a clone, so a cancelled dialog leaves the stored step as it was.
            List<MacroStep> edited = ShowStepDialog(macro.Steps[index].Clone());
            if (edited == null || edited.Count == 0) return;
            stepHistory.Record(macro);
            // One step can be replaced by several; for example, editing step 3 into two steps puts
            // them at 3 and 4 and shifts the later steps down.
            macro.Steps.RemoveAt(index);
            macro.Steps.InsertRange(index, edited);
            CommitStepEdit(macro, Range(index, edited.Count), EditorDialogs.T("状态：已修改步骤。", "Step updated."));
        }

        private void DeleteSelectedStep()
        {
            MacroDefinition macro = SelectedMacro;
            List<int> selected = SelectedStepIndices();
            if (macro == null || recordingActive || selected.Count == 0) return;
            stepHistory.Record(macro);
            // Removing from the highest index down keeps the indices still waiting valid; for
            // example, [1, 3] removes 3 and then 1.
            for (int i = selected.Count - 1; i >= 0; i--) macro.Steps.RemoveAt(selected[i]);
            // For example, deleting [3, 4] from five steps leaves three, so step 2 is selected; an
            // emptied list gives -1, and then nothing is selected.
            int next = Math.Min(selected[0], macro.Steps.Count - 1);
            CommitStepEdit(macro, next < 0 ? new List<int>() : Range(next, 1), EditorDialogs.T("状态：已删除步骤。", "Step deleted."));
        }

        /// <summary>
        /// Copies of the selected steps, in their order, go right after the last selected one.
        /// </summary>
        private void CopySelectedSteps()
        {
            MacroDefinition macro = SelectedMacro;
            List<int> selected = SelectedStepIndices();
            if (macro == null || recordingActive || selected.Count == 0) return;
            List<MacroStep> copies = new List<MacroStep>();
            // The clones are taken before any insertion, while the selected indices still point at
            // the originals.
            foreach (int index in selected) copies.Add(macro.Steps[index].Clone());
            // The copies go in as one block even when the selection had gaps; for example, [0, 2]
            // puts copies of steps 0 and 2 at 3 and 4.
            int at = selected[selected.Count - 1] + 1;
            stepHistory.Record(macro);
            macro.Steps.InsertRange(at, copies);
            CommitStepEdit(macro, Range(at, copies.Count), EditorDialogs.T("状态：已复制步骤。", "Steps copied."));
        }

        /// <summary>
        /// Moves the selected steps one place up (delta -1) or down (+1) together; nothing moves
        /// when one of them is already at that end.
        /// </summary>
        private void MoveSelectedStep(int delta)
        {
            MacroDefinition macro = SelectedMacro;
            List<int> selected = SelectedStepIndices();
            if (macro == null || recordingActive || selected.Count == 0) return;
            // For example, with five steps, moving down while step 4 is selected returns at once,
            // and nothing is recorded.
            if (selected[0] + delta < 0 || selected[selected.Count - 1] + delta >= macro.Steps.Count) return;
            stepHistory.Record(macro);
            List<int> moved = new List<int>();
            // Walking against the direction of travel swaps each step past a neighbour that is
            // not itself moving.
            for (int n = 0; n < selected.Count; n++)
            {
                // Up moves walk the indices in ascending order and down moves walk them in
                // descending order. For example, [1, 2] moving up swaps step 1 with step 0 and
                // then step 2 with step 1, so the old step 0 ends at index 2.
                int index = selected[delta < 0 ? n : selected.Count - 1 - n];
                MacroStep step = macro.Steps[index];
                macro.Steps[index] = macro.Steps[index + delta];
                macro.Steps[index + delta] = step;
                moved.Add(index + delta);
            }
            // Down moves fill the list from the highest index down, so it is sorted before it is
            // used as the selection.
            moved.Sort();
            CommitStepEdit(macro, moved, EditorDialogs.T("状态：已调整步骤顺序。", "Step order changed."));
        }

        /// <summary>
        /// Asks for hold and wait times and applies them to the selected steps, or to all.
        /// </summary>
        private void BatchEditSelectedStepTiming()
        {
            MacroDefinition macro = SelectedMacro;
            if (macro == null || recordingActive || macro.Steps == null || macro.Steps.Count == 0) return;
            List<int> selected = SelectedStepIndices();
            // AllSteps starts true when one row or none is selected; the dialog can change it.
            StepTimingEdit edit = new StepTimingEdit { AllSteps = selected.Count <= 1 };
            bool previousPause = pauseHotkeys;
            pauseHotkeys = true;
            uiSafetyModalDepth++;
            UpdateUiSafetyPauseState(false);
            try
            {
                // The dialog shows again with the values from edit until they pass or the user
                // cancels; cancelling returns before any history entry is taken, and the finally
                // block still restores the pause state.
                while (true)
                {
                    if (!ShowStepTimingDialog(edit, selected.Count)) return;
                    try
                    {
                        // Checking the values against no steps first means a refused edit
                        // leaves no undo entry behind.
                        StepTimingEditor.Apply(null, null, edit);
                        break;
                    }
                    catch (ArgumentException ex)
                    {
                        LocalizedMessageBox.Show(this, EditorDialogs.T("时间设置无效：", "Invalid timing: ") + ex.Message, "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                stepHistory.Record(macro);
                // The returned count of changed steps is shown in the status line.
                int changed = StepTimingEditor.Apply(macro.Steps, selected, edit);
                // When all steps were changed, no rows are reselected; otherwise the same
                // selection is kept.
                CommitStepEdit(macro, edit.AllSteps ? new List<int>() : selected,
                    Localizer.IsEnglish ? "Timing changed on " + changed + " step(s)." : "状态：已修改 " + changed + " 个步骤的时间。");
            }
            finally
            {
                uiSafetyModalDepth = Math.Max(0, uiSafetyModalDepth - 1);
                pauseHotkeys = previousPause;
                UpdateUiSafetyPauseState(false);
            }
        }

        /// <summary>
        /// Builds a new modal form on each call and fills its controls from edit, so a dialog shown
        /// again after bad input shows the last entries. It returns false on cancel and leaves edit
        /// unchanged; on Apply it copies every field back into edit.
        /// </summary>
        private bool ShowStepTimingDialog(StepTimingEdit edit, int selectedCount)
        {
            using (Form dialog = new Form())
            {
                dialog.Text = EditorDialogs.T("批量修改时间", "Batch timing");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MinimizeBox = dialog.MaximizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.Font = Font;
                dialog.ClientSize = new Size(520, 330);
                TableLayoutPanel body = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
                body.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                CheckBox holdBox = new CheckBox { Text = EditorDialogs.T("修改按住时长 (ms)", "Change hold (ms)"), AutoSize = true, Checked = edit.EditHold };
                NumericUpDown hold = TimingBox(edit.HoldMs);
                CheckBox waitBox = new CheckBox { Text = EditorDialogs.T("修改等待时间", "Change wait"), AutoSize = true, Checked = edit.EditWait };
                // Both radio buttons sit directly in body, so WinForms makes them exclusive.
                RadioButton fixedWait = new RadioButton { Text = EditorDialogs.T("固定等待 (ms)", "Fixed wait (ms)"), AutoSize = true, Checked = !edit.RandomWait };
                NumericUpDown wait = TimingBox(edit.WaitMs);
                RadioButton randomWait = new RadioButton { Text = EditorDialogs.T("随机等待 (ms)", "Random wait (ms)"), AutoSize = true, Checked = edit.RandomWait };
                NumericUpDown minWait = TimingBox(edit.MinWaitMs);
                NumericUpDown maxWait = TimingBox(edit.MaxWaitMs);
                FlowLayoutPanel range = CompactFieldGroup(minWait, new Label { Text = "～", AutoSize = true, Margin = new Padding(0, 6, 0, 0) }, maxWait);
                CheckBox allBox = new CheckBox
                {
                    Text = Localizer.IsEnglish ? "Apply to all steps (" + selectedCount + " selected)" : "应用到全部步骤（已选 " + selectedCount + " 个）",
                    AutoSize = true,
                    Checked = edit.AllSteps,
                    Enabled = selectedCount > 0
                };
                body.Controls.Add(holdBox, 0, 0); body.Controls.Add(hold, 1, 0);
                body.Controls.Add(waitBox, 0, 1);
                body.Controls.Add(fixedWait, 0, 2); body.Controls.Add(wait, 1, 2);
                body.Controls.Add(randomWait, 0, 3); body.Controls.Add(range, 1, 3);
                body.Controls.Add(allBox, 0, 4); body.SetColumnSpan(allBox, 2);
                Button ok = EditorDialogs.Button(EditorDialogs.T("应用", "Apply"), DialogResult.OK);
                Button cancel = EditorDialogs.Button(Localizer.T("取消"), DialogResult.Cancel);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                EditorDialogs.Frame(dialog, body, EditorDialogs.Actions(ok, cancel), EditorDialogs.T("按住时长只用于可按住的“按下并松开”步骤。", "Hold applies only to press-and-release steps that can be held."), null);
                EditorDialogs.PrepareWindow(dialog);
                if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                edit.EditHold = holdBox.Checked;
                // Every value comes from a TimingBox, so it lies between 0 and 600000.
                edit.HoldMs = (int)hold.Value;
                edit.EditWait = waitBox.Checked;
                edit.RandomWait = randomWait.Checked;
                edit.WaitMs = (int)wait.Value;
                edit.MinWaitMs = (int)minWait.Value;
                edit.MaxWaitMs = (int)maxWait.Value;
                edit.AllSteps = allBox.Checked || selectedCount == 0;
                return true;
            }
        }

        private static NumericUpDown TimingBox(int value)
        {
            // The clamp is needed because setting Value outside Minimum and Maximum throws
            // ArgumentOutOfRangeException.
            return new NumericUpDown { Minimum = 0, Maximum = 600000, Value = Math.Max(0, Math.Min(600000, value)), Width = 90, Anchor = AnchorStyles.Left };
        }

        /// <summary>
        /// Consecutive indices from start; for example, Range(3, 2) is [3, 4], and a count of zero
        /// gives an empty list.
        /// </summary>
        private static List<int> Range(int start, int count)
        {
            List<int> indices = new List<int>();
            for (int i = 0; i < count; i++) indices.Add(start + i);
            return indices;
        }

        /// <summary>
        /// Undo (redo false) or redo of the selected macro's last step edit.
        /// </summary>
        private void RestoreSteps(bool redo)
        {
            MacroDefinition macro = SelectedMacro;
            if (macro == null || recordingActive) return;
            // When there is nothing to undo or redo, no save, redraw or status change happens.
            if (!stepHistory.Restore(macro, redo)) return;
            CommitStepEdit(macro, new List<int>(), redo ? EditorDialogs.T("状态：已重做。", "Redone.") : EditorDialogs.T("状态：已撤销。", "Undone."));
        }

        private string RecordingInstructions
        {
            get
            {
                // The language is checked on each read, so the text follows the current UI
                // language.
                return Localizer.IsEnglish
                    ? "Recording: press keys, mouse buttons or the wheel; click ■ Stop recording to finish. Mouse movement is not recorded."
                    : "正在录制：请按键盘键、鼠标按钮或滚轮；点击“■ 停止录制”结束（不记录鼠标移动）。";
            }
        }

        private void RecordButton_Click(object sender, EventArgs e)
        {
            // The same button stops a recording and keeps what was recorded.
            if (recordingActive)
            {
                StopMacroRecording(true, false);
                return;
            }
            MacroDefinition macro = SelectedMacro;
            if (macro == null) return;
            // A macro with no steps is replaced without asking.
            bool replace = true;
            if (macro.Steps != null && macro.Steps.Count > 0)
            {
                DialogResult answer = LocalizedMessageBox.Show(this,
                    EditorDialogs.T("这个宏已有步骤。选择“是”用录制结果替换它们，选择“否”把录制结果追加到末尾。",
                        "This macro already has steps. Yes replaces them with the recording; No appends the recording."),
                    "InputStitch", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                // Cancel returns before any recording state is touched.
                if (answer == DialogResult.Cancel) return;
                replace = answer == DialogResult.Yes;
            }
            CancelCapture();
            StopMacroForDefinitionChange(macro, "recording");
            // RecordPhysicalInput takes the same lock, so the input path never sees
            // recordingActive set while the buffers or the target are only partly reset.
            lock (recordingLock)
            {
                recordedEvents.Clear();
                recordingInputsDown.Clear();
                recordingTargetMacro = macro;
                recordingReplaceMode = replace;
                // Event timestamps count in milliseconds from this start.
                recordingStopwatch = Stopwatch.StartNew();
                recordingActive = true;
            }
            runtimeTrace.Add("recording-start", "macro-index=" + config.Macros.IndexOf(macro));
            statusLabel.Text = RecordingInstructions;
            UpdateRecordButton();
            UpdateRunButton();
            RefreshSteps();
            UpdateUiSafetyPauseState(false);
        }

        /// <summary>
        /// Called from the input path for every physical edge while recording. Gamepad input and
        /// clicks on this window are left out; a release counts only after its recorded press,
        /// and auto-repeat of a held key is dropped.
        /// </summary>
        private void RecordPhysicalInput(InputEventInfo e, bool down)
        {
            if (e == null || e.Input == null || e.Input.Kind == InputKind.Gamepad) return;
            lock (recordingLock)
            {
                // Checked again under the lock, because a stop can come between the input edge and
                // this point.
                if (!recordingActive || recordingStopwatch == null) return;
                string key = InputKey(e.Input);
                bool holdable = InputSender.IsHoldable(e.Input);
                if (down)
                {
                    // Only non-keyboard presses over this window are dropped, so a click on the
                    // stop button is not recorded; its release then finds no recorded press and is
                    // dropped too.
                    if (e.PointerOverInputStitch && e.Input.Kind != InputKind.Keyboard) return;
                    // Add fails when the key is already held, which drops auto-repeat presses.
                    if (holdable && !recordingInputsDown.Add(key)) return;
                }
                else if (!holdable || !recordingInputsDown.Remove(key))
                {
                    // Non-holdable inputs are recorded only on their down edge.
                    return;
                }
                // A cloned copy of the input is stored with the elapsed time.
                recordedEvents.Add(new RecordedInputEvent { Input = e.Input.Clone(), IsDown = down, TimestampMs = recordingStopwatch.ElapsedMilliseconds });
            }
        }

        /// <summary>
        /// Ends recording. With keep the events become steps of the recorded macro (replacing or
        /// appending, as chosen at the start); otherwise they are dropped. quiet leaves the status
        /// line to the caller.
        /// </summary>
        private void StopMacroRecording(bool keep, bool quiet)
        {
            List<RecordedInputEvent> events;
            MacroDefinition target;
            bool replace;
            lock (recordingLock)
            {
                // A second call returns here, so stopping twice does nothing.
                if (!recordingActive) return;
                recordingActive = false;
                long end = recordingStopwatch == null ? 0 : recordingStopwatch.ElapsedMilliseconds;
                // Inputs still held when recording stops are released at the stop time, so the
                // macro does not leave them down.
                foreach (RecordedInputEvent pressed in new List<RecordedInputEvent>(recordedEvents))
                    if (pressed.IsDown && recordingInputsDown.Remove(InputKey(pressed.Input)))
                        recordedEvents.Add(new RecordedInputEvent { Input = pressed.Input.Clone(), IsDown = false, TimestampMs = end });
                // Work after the lock uses this copy, so building steps does not hold the lock.
                events = new List<RecordedInputEvent>(recordedEvents);
                recordedEvents.Clear();
                recordingInputsDown.Clear();
                target = recordingTargetMacro;
                replace = recordingReplaceMode;
                recordingTargetMacro = null;
            }
            runtimeTrace.Add("recording-stop", "events=" + events.Count + "; keep=" + keep);
            List<MacroStep> steps = BuildRecordedSteps(events);
            // Events are dropped when the target macro was removed from the config during
            // recording. An empty result leaves the macro alone and takes no history entry.
            if (keep && target != null && steps.Count > 0 && config.Macros.Contains(target))
            {
                stepHistory.Record(target);
                // Replace mode was chosen when recording started; in append mode the existing
                // steps stay ahead of the recorded ones.
                if (replace) target.Steps.Clear();
                target.Steps.AddRange(steps);
                SaveConfig();
                if (!quiet)
                    statusLabel.Text = Localizer.IsEnglish ? "Recording finished: " + steps.Count + " step(s)." : "状态：录制完成，共 " + steps.Count + " 个步骤。";
            }
            else if (!quiet)
            {
                statusLabel.Text = keep
                    ? EditorDialogs.T("状态：录制结束，没有录到输入。", "Recording finished; no input was recorded.")
                    : EditorDialogs.T("状态：已取消录制。", "Recording cancelled.");
            }
            RefreshSteps();
            UpdateRecordButton();
            UpdateRunButton();
            UpdateUiSafetyPauseState(false);
        }

        /// <summary>
        /// A press whose release follows with nothing in between becomes one press-and-release
        /// step holding for the time between them; overlapping inputs become separate press and
        /// release steps. Each step waits until the next recorded event.
        /// </summary>
        private static List<MacroStep> BuildRecordedSteps(List<RecordedInputEvent> events)
        {
            List<MacroStep> steps = new List<MacroStep>();
            List<long> times = new List<long>();
            for (int i = 0; i < events.Count; i++)
            {
                RecordedInputEvent current = events[i];
                MacroStep step = new MacroStep
                {
                    Kind = current.Input.Kind,
                    VirtualKey = current.Input.VirtualKey,
                    ScanCode = current.Input.ScanCode,
                    Extended = current.Input.Extended,
                    HoldMs = 0
                };
                long at = current.TimestampMs;
                // Non-holdable inputs become taps with no hold.
                if (!InputSender.IsHoldable(current.Input))
                {
                    step.Action = MacroAction.Tap;
                }
                else if (current.IsDown && i + 1 < events.Count && !events[i + 1].IsDown
                    && InputKey(events[i + 1].Input) == InputKey(current.Input))
                {
                    step.Action = MacroAction.Tap;
                    // For example, a press at 100 ms and a release at 180 ms give a tap holding 80
                    // ms, and its time becomes 180.
                    step.HoldMs = (int)Math.Max(0, events[i + 1].TimestampMs - current.TimestampMs);
                    at = events[i + 1].TimestampMs;
                    // Skips the release that was merged into this tap.
                    i++;
                }
                else
                {
                    step.Action = current.IsDown ? MacroAction.Down : MacroAction.Up;
                }
                steps.Add(step);
                times.Add(at);
            }
            for (int i = 0; i < steps.Count; i++)
            {
                // A tap's time is its release, so its hold is subtracted to get its start. For
                // example, tap A ending at 180, followed by tap B pressed at 300 and released at
                // 350 (hold 50), gives A a delay of 350 - 50 - 180 = 120. The last step waits 0.
                long next = i + 1 < steps.Count ? times[i + 1] - (steps[i + 1].Action == MacroAction.Tap ? steps[i + 1].HoldMs : 0) : times[i];
                steps[i].DelayMs = (int)Math.Max(0, next - times[i]);
            }
            return steps;
        }
    }
}
