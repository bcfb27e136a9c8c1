/*
 * Routes physical input events to mapping-layer switches and trigger macros, and keeps the macro
 * editor controls in step with the selected MacroDefinition. Layer and macro triggers are matched
 * in two strengths: an exact match, or a relaxed match that tolerates extra physical modifiers.
 * Macro candidates are gathered under runLock and passed to SelectTriggerMacro. On the editor
 * side, the loadingUi flag stops change handlers from writing back while controls are filled in
 * code. Handlers write edits into the model, call SaveConfig and then refresh the dependent UI.
 * Modal dialogs raise uiSafetyModalDepth, and import and export also set pauseHotkeys; both are
 * restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;

namespace InputStitch
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns the layer to switch to, or null when the config, layer list, event or its input
        /// is missing, or when nothing matches. The first pass returns the first layer whose
        /// trigger matches exactly, in list order. Only if none does, the second pass considers
        /// every layer whose trigger tolerates the extra modifiers and whose required modifiers are
        /// all held, and keeps the one TriggerSpecificity scores highest.
        /// </summary>
        private MappingLayerDefinition SelectLayerSwitchTarget(InputEventInfo inputEvent)
        {
            if (config == null || config.MappingLayers == null || inputEvent == null || inputEvent.Input == null) return null;
            // Exact triggers always win. A subset trigger may be used as a safe
            // fallback, so Ctrl+F9 still activates F9 while Ctrl+Shift+F9 remains available.
            foreach (MappingLayerDefinition layer in config.MappingLayers)
            {
                if (layer != null
                    && layer.SwitchTrigger != null
                    && ModifierSafetyPolicy.TriggerMatchesExactly(layer.SwitchTrigger, inputEvent))
                    return layer;
            }

            // Starting at -1 lets a layer with specificity 0 still win. The strict greater-than
            // keeps the earlier layer on a tie, so list order breaks ties.
            MappingLayerDefinition best = null;
            int bestSpecificity = -1;
            foreach (MappingLayerDefinition layer in config.MappingLayers)
            {
                if (layer == null || layer.SwitchTrigger == null) continue;
                // Drops triggers that cannot accept the extra modifiers held in this event.
                if (!ModifierSafetyPolicy.SupportsExtraPhysicalModifiers(layer.SwitchTrigger, inputEvent)) continue;
                // Drops triggers whose own required modifiers are not all present in the event.
                if (!ModifierSafetyPolicy.TriggerRequiredModifiersMatch(layer.SwitchTrigger, inputEvent)) continue;

                int specificity = ModifierSafetyPolicy.TriggerSpecificity(layer.SwitchTrigger);
                if (specificity > bestSpecificity)
                {
                    best = layer;
                    bestSpecificity = specificity;
                }
            }

            return best;
        }

        /// <summary>
        /// Builds the list of macros this event could fire and returns null if there are none. A
        /// macro qualifies only if its trigger matches, its layer is eligible, it is not in
        /// layerBlockedUntilRelease, and its conditions hold for the event's device index. The scan
        /// runs under runLock so the blocked set is read consistently with other code that locks
        /// it. The final choice is made by SelectTriggerMacro outside the lock.
        /// </summary>
        private MacroDefinition SelectEligibleTriggerMacro(InputEventInfo inputEvent)
        {
            List<MacroDefinition> candidates = null;
            lock (runLock)
            {
                foreach (MacroDefinition macro in config.Macros)
                {
                    if (!TriggerMacroMatchesEvent(macro, inputEvent)) continue;
                    if (!IsMacroLayerEligible(macro)) continue;
                    if (layerBlockedUntilRelease.Contains(macro)) continue;
                    if (!AreMacroConditionsSatisfied(macro, inputEvent.DeviceIndex)) continue;
                    // The list is created only on the first hit, so events that match no macro
                    // allocate nothing.
                    if (candidates == null) candidates = new List<MacroDefinition>();
                    candidates.Add(macro);
                }
            }

            return candidates == null ? null : SelectTriggerMacro(candidates, inputEvent);
        }

        /// <summary>
        /// Returns false for a null or disabled macro, a macro without a trigger, or an event
        /// without input. An exact match is accepted at once; otherwise the relaxed check applies,
        /// and it needs both tolerance for the extra modifiers and every required modifier held.
        /// </summary>
        private static bool TriggerMacroMatchesEvent(MacroDefinition macro, InputEventInfo inputEvent)
        {
            if (macro == null || !macro.Enabled || macro.Trigger == null || inputEvent == null || inputEvent.Input == null)
                return false;
            if (ModifierSafetyPolicy.TriggerMatchesExactly(macro.Trigger, inputEvent))
                return true;

            // Presence checks intentionally allow extra Ctrl/Alt/Shift/Win keys.
            // Otherwise a physical Shift pressed before a game shortcut
            // would completely bypass a plain F9 macro. If several macros have a
            // compatible trigger, SelectTriggerMacro picks among them.
            return ModifierSafetyPolicy.SupportsExtraPhysicalModifiers(macro.Trigger, inputEvent)
                && ModifierSafetyPolicy.TriggerRequiredModifiersMatch(macro.Trigger, inputEvent);
        }

        /// <summary>
        /// Handles macros with the advanced activator policy whose trigger matched this event but
        /// whose conditions failed. Each one still gets an OnDown call on activatorEngine, with the
        /// trigger resolved for this physical event and a final false argument. Each miss is traced
        /// with the macro's list index. Macros without that policy, on an ineligible layer, or
        /// blocked until release are skipped.
        /// </summary>
        private void ObserveAdvancedConditionMisses(InputEventInfo inputEvent)
        {
            if (config == null || config.Macros == null || inputEvent == null || inputEvent.Input == null) return;
            // The time is read once, so every macro handled for this event gets the same
            // timestamp.
            long now = IdleGamepadService.MonotonicMilliseconds();
            foreach (MacroDefinition macro in config.Macros)
            {
                if (macro == null || !ActivatorModes.UsesAdvancedPolicy(macro) || !IsMacroLayerEligible(macro)) continue;
                bool layerBlocked;
                // Only the read of the blocked set is locked; the lock is released before calling
                // into activatorEngine.
                lock (runLock) layerBlocked = layerBlockedUntilRelease.Contains(macro);
                if (layerBlocked) continue;
                if (!TriggerMacroMatchesEvent(macro, inputEvent)) continue;
                // Macros whose conditions pass are skipped here, because only misses are reported.
                if (AreMacroConditionsSatisfied(macro, inputEvent.DeviceIndex)) continue;

                activatorEngine.OnDown(macro, inputEvent,
                    ResolveTriggerForPhysicalEvent(macro.Trigger, inputEvent), now, false);
                runtimeTrace.Add("activator-condition-miss", "macro-index=" + config.Macros.IndexOf(macro).ToString());
            }
        }

        /// <summary>
        /// Rebuilds the macro list and reselects an entry with the index clamped to range. For
        /// example, a selectedIndex of 7 with 5 items selects 4, and -1 selects 0. With an empty
        /// list nothing is selected. loadingUi stays true while items are replaced, so
        /// MacroList_SelectedIndexChanged does not commit or reload halfway through. The editor is
        /// loaded once at the end.
        /// </summary>
        private void RefreshMacroList(int selectedIndex)
        {
            // Layer choices are refreshed first, so mappingLayerBox already holds current items
            // when LoadSelectedMacroToUi looks up the macro's layer id.
            RefreshLayerChoiceLists();
            loadingUi = true;
            macroList.Items.Clear();
            foreach (MacroDefinition m in config.Macros)
                macroList.Items.Add(FormatMacroListItem(m));
            if (macroList.Items.Count > 0)
            {
                if (selectedIndex < 0) selectedIndex = 0;
                if (selectedIndex >= macroList.Items.Count) selectedIndex = macroList.Items.Count - 1;
                macroList.SelectedIndex = selectedIndex;
            }
            loadingUi = false;
            LoadSelectedMacroToUi();
        }

        /// <summary>
        /// The prefix shows state: a filled circle for enabled, a hollow circle for disabled, and a
        /// warning sign for an enabled macro that clashes with the emergency-stop trigger. A null
        /// entry gets a localized placeholder.
        /// </summary>
        private string FormatMacroListItem(MacroDefinition m)
        {
            if (m == null) return Localizer.T("○ （空宏）");
            string mark = m.Enabled ? "● " : "○ ";
            // An enabled macro whose trigger collides with the emergency-stop trigger is flagged
            // in the list.
            if (m.Enabled && IsMacroPanicTriggerConflicted(m))
                mark = "⚠ ";
            return mark + m.Name;
        }

        /// <summary>
        /// When the user changes the selection, nameEditingMacro still points at the old macro, so
        /// CommitNameEdit trims and saves that macro's name before the new one is loaded.
        /// </summary>
        private void MacroList_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (loadingUi) return;
            CommitNameEdit();
            LoadSelectedMacroToUi();
        }

        /// <summary>
        /// Copies the selected macro into every editor control and enables or disables them by
        /// whether a macro is selected. nameEditingMacro is set here, so later name edits go to
        /// this macro even after the selection moves. The repeat box is disabled for infinite
        /// macros, and Run is disabled while recording. The dependent refreshes run after loadingUi
        /// is cleared.
        /// </summary>
        private void LoadSelectedMacroToUi()
        {
            MacroDefinition m = SelectedMacro;
            loadingUi = true;
            nameEditingMacro = m;
            bool hasMacro = m != null;
            nameBox.Enabled = hasMacro;
            descriptionBox.Enabled = hasMacro;
            enabledBox.Enabled = hasMacro;
            triggerButton.Enabled = hasMacro;
            triggerModeBox.Enabled = hasMacro;
            if (activatorConditionButton != null) activatorConditionButton.Enabled = hasMacro;
            mappingLayerBox.Enabled = hasMacro;
            suppressBox.Enabled = hasMacro;
            infiniteBox.Enabled = hasMacro;
            repeatBox.Enabled = hasMacro && (m == null || !m.Infinite);
            runButton.Enabled = hasMacro && !recordingActive;
            recordButton.Enabled = hasMacro;
            TopMost = config.KeepWindowTopMost;
            if (trayMenuItem != null) trayMenuItem.Checked = config.MinimizeToTray;

            if (m != null)
            {
                nameBox.Text = m.Name;
                descriptionBox.Text = m.Description ?? "";
                enabledBox.Checked = m.Enabled;
                triggerModeBox.SelectedIndex = TriggerEditor.Index(m);
                // Layer ids are compared case-insensitively. If no choice matches the macro's
                // layer id, the first item, index 0, is selected.
                int layerIndex = 0;
                for (int li = 0; li < mappingLayerBox.Items.Count; li++)
                {
                    LayerChoice choice = mappingLayerBox.Items[li] as LayerChoice;
                    if (choice != null && string.Equals(choice.Id, MacroLayerId(m), StringComparison.OrdinalIgnoreCase))
                    {
                        layerIndex = li;
                        break;
                    }
                }
                if (mappingLayerBox.Items.Count > 0) mappingLayerBox.SelectedIndex = layerIndex;
                suppressBox.Checked = m.SuppressTrigger;
                infiniteBox.Checked = m.Infinite;
                decimal repeatValue = m.RepeatCount;
                // NumericUpDown.Value throws ArgumentOutOfRangeException outside Minimum..Maximum,
                // so a stored count outside that range is clamped instead of breaking the load.
                if (repeatValue < repeatBox.Minimum) repeatValue = repeatBox.Minimum;
                if (repeatValue > repeatBox.Maximum) repeatValue = repeatBox.Maximum;
                repeatBox.Value = repeatValue;
            }
            else
            {
                nameBox.Text = "";
                descriptionBox.Text = "";
                triggerModeBox.SelectedIndex = 0;
                enabledBox.Checked = false;
                suppressBox.Checked = false;
                infiniteBox.Checked = false;
            }

            // Cleared before the refresh calls. UpdateTriggerSuppressionUi sets and restores the
            // flag itself around its own control changes.
            loadingUi = false;
            RefreshTriggerSelector();
            UpdateTriggerModeUiText();
            RefreshActivatorConditionUi();
            RefreshSteps();
            UpdateRunButton();
            UpdateRecordButton();
            RefreshPanicUi();
        }

        /// <summary>
        /// Refreshes the step grid and the panels that depend on it. stepHistory observes the
        /// current macro so undo and redo follow the selection. Undo and redo are disabled while
        /// recording. Only non-null steps get rows, so the number column counts shown steps.
        /// </summary>
        private void RefreshSteps()
        {
            UpdateTriggerSuppressionUi();
            RefreshRuntimeCapabilityUi();
            grid.Rows.Clear();
            MacroDefinition m = SelectedMacro;
            stepHistory.Observe(m);
            if (undoStepsButton != null)
            {
                undoStepsButton.Enabled = stepHistory.CanUndo && !recordingActive;
                redoStepsButton.Enabled = stepHistory.CanRedo && !recordingActive;
                undoStepsButton.Text = VirtualKeyboardDialog.TextFor("撤销", "Undo");
                redoStepsButton.Text = VirtualKeyboardDialog.TextFor("重做", "Redo");
            }
            RefreshSaveWarning();
            RefreshEditorGuidance();
            UpdateRunButton();
            if (m == null || m.Steps == null) return;
            int i = 1;
            foreach (MacroStep s in m.Steps)
            {
                if (s == null) continue;
                // Hold time applies only to taps that are not wheel steps; other rows show a dash.
                string hold = s.Action == MacroAction.Tap && s.Kind != InputKind.WheelUp && s.Kind != InputKind.WheelDown ? s.HoldMs.ToString() : "—";
                // A random delay is shown low to high whatever the stored order: min 200 and max
                // 50 display as 50～200.
                string delay = s.RandomDelay
                    ? (Math.Min(s.RandomDelayMinMs, s.RandomDelayMaxMs).ToString() + "～" + Math.Max(s.RandomDelayMinMs, s.RandomDelayMaxMs).ToString())
                    : s.DelayMs.ToString();
                int row = grid.Rows.Add(i.ToString(), InputNames.FormatAction(s.Action), InputNames.FormatInput(s), hold, delay);
                // Rows are at least 30 pixels tall, or the font height plus vertical padding plus
                // 4 when that is larger.
                grid.Rows[row].Height = Math.Max(30, grid.Font.Height + grid.DefaultCellStyle.Padding.Vertical + 4);
                i++;
            }
        }

        /// <summary>
        /// Only the raw text is stored here. Trimming and the default name are applied later by
        /// CommitNameEdit, on leave or on a selection change.
        /// </summary>
        private void NameBox_TextChanged(object sender, EventArgs e)
        {
            if (loadingUi) return;
            if (nameEditingMacro == null) return;
            // Update the underlying model live so list refreshes and switching
            // selections don't lose the user's edits.
            nameEditingMacro.Name = nameBox.Text;
        }

        private void NameBox_Leave(object sender, EventArgs e)
        {
            CommitNameEdit();
        }

        private void DescriptionBox_TextChanged(object sender, EventArgs e)
        {
            if (loadingUi) return;
            MacroDefinition m = SelectedMacro;
            if (m == null) return;
            m.Description = descriptionBox.Text ?? "";
        }

        /// <summary>
        /// Trims the name and substitutes a default when it is blank; "  Boss  " becomes "Boss".
        /// Only that macro's list entry is redrawn, and only if the macro is still in
        /// config.Macros. The config is saved either way.
        /// </summary>
        private void CommitNameEdit()
        {
            MacroDefinition m = nameEditingMacro;
            if (m == null) return;
            string trimmed = nameBox.Text == null ? "" : nameBox.Text.Trim();
            if (trimmed.Length == 0) trimmed = "未命名宏";
            m.Name = trimmed;
            int idx = config.Macros.IndexOf(m);
            if (idx >= 0) UpdateMacroListItem(idx);
            SaveConfig();
        }

        /// <summary>
        /// Ignores an index outside either the list or the macro collection. The caller's loadingUi
        /// value is restored rather than reset to false, so a call made during a load does not end
        /// that load early. Replacing the item is guarded because it can raise selection events.
        /// </summary>
        private void UpdateMacroListItem(int idx)
        {
            if (idx < 0 || idx >= macroList.Items.Count || idx >= config.Macros.Count) return;
            bool wasLoading = loadingUi;
            loadingUi = true;
            try
            {
                MacroDefinition m = config.Macros[idx];
                macroList.BeginUpdate();
                macroList.Items[idx] = FormatMacroListItem(m);
                macroList.EndUpdate();
            }
            finally
            {
                loadingUi = wasLoading;
            }
        }

        /// <summary>
        /// Writes the enabled flag, trigger suppression and repeat count back to the selected macro
        /// and saves. Unticking Enabled stops a running instance before the flag changes. The list
        /// entry is redrawn only when enabledBox raised the event.
        /// </summary>
        private void Settings_Changed(object sender, EventArgs e)
        {
            if (loadingUi) return;
            MacroDefinition m = SelectedMacro;
            if (m == null) return;
            // 僅啟用勾選改變會動到清單（加上/去掉 ● 標記），其他設定不必重繪整個清單。
            if (sender == enabledBox && !enabledBox.Checked)
                StopMacroForDefinitionChange(m, "disabled");
            m.Enabled = enabledBox.Checked;
            // While native Shift must be kept, the checkbox is forced on, so the stored
            // suppression preference is left unchanged for the other modes.
            if (!ModifierSafetyPolicy.PreserveNativeShiftForGamepad(m))
                m.SuppressTrigger = suppressBox.Checked;
            // The cast truncates the box's decimal value to a whole count.
            m.RepeatCount = (int)repeatBox.Value;
            int idx = macroList.SelectedIndex;
            SaveConfig();
            if (sender == enabledBox) UpdateMacroListItem(idx);
            RefreshConflictIndicators(false);
            RefreshRuntimeCapabilityUi();
            RefreshEditorGuidance();
            UpdateRunButton();
        }

        /// <summary>
        /// Stops any running instance before TriggerEditor.Select maps the combo index to a new run
        /// mode, then saves. If the new mode is a hold lifecycle and the recorded trigger cannot be
        /// held, such as a wheel event, the status bar asks the user to record a new trigger.
        /// </summary>
        private void TriggerModeBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (loadingUi) return;
            MacroDefinition m = SelectedMacro;
            if (m == null) return;
            StopMacroForDefinitionChange(m, "run-mode-change");
            TriggerEditor.Select(m, triggerModeBox.SelectedIndex);
            RefreshActivatorConditionUi();
            UpdateTriggerModeUiText();
            SaveConfig();
            RefreshRuntimeCapabilityUi();
            if (ActivatorModes.IsHoldLifecycle(m) && !MacroRuntimeClassifier.IsHoldTriggerSupported(m.Trigger))
                statusLabel.Text = "提示：按住运行模式支持单键、修饰键组合和鼠标按钮；滚轮没有持续按下状态，不能作为按住触发键，请重新录制触发键。";
        }

        /// <summary>
        /// Opens the timing and conditions dialog for the selected macro. The layer label is the
        /// raw layer id when the layer is not found, "Base" for the base layer, and otherwise its
        /// name, or its id when the name is blank. Changes are applied only on OK: the macro is
        /// stopped, then the activator and conditions are replaced, normalized and saved. The modal
        /// depth is always dropped again, never below zero.
        /// </summary>
        private void ActivatorConditionButton_Click(object sender, EventArgs e)
        {
            MacroDefinition macro = SelectedMacro;
            if (macro == null) return;
            MappingLayerDefinition activationLayer = FindMappingLayer(MacroLayerId(macro));
            string layerName = activationLayer == null ? MacroLayerId(macro)
                : activationLayer.IsBase ? (Localizer.IsEnglish ? "Base" : "基础层")
                : (string.IsNullOrWhiteSpace(activationLayer.Name) ? activationLayer.Id : activationLayer.Name);
            uiSafetyModalDepth++;
            UpdateUiSafetyPauseState(false);
            try
            {
                // The callback lets the dialog rescan device identities when it needs them, and
                // gives null when there is no identity service.
                using (ActivatorConditionDialog dialog = new ActivatorConditionDialog(
                    macro, () => deviceIdentityService == null ? null : deviceIdentityService.Refresh(), layerName))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;

                    StopMacroForDefinitionChange(macro, "activator-condition-change");
                    macro.Activator = dialog.SelectedActivator;
                    macro.Conditions = dialog.SelectedConditions;
                    ActivatorConfig.Normalize(macro.Activator);
                    MacroConditionConfig.Normalize(macro.Conditions);
                    SaveConfig();
                    RefreshActivatorConditionUi();
                    UpdateTriggerModeUiText();
                    RefreshRuntimeCapabilityUi();
                    UpdateMacroListItem(macroList == null ? -1 : macroList.SelectedIndex);
                    // An infinite macro under the advanced policy in a mode other than WhileHeld
                    // gets a status note that it keeps looping until stopped.
                    if (ActivatorModes.UsesAdvancedPolicy(macro) && macro.Infinite
                        && !string.Equals(ActivatorModes.Normalize(macro.Activator.Mode), "WhileHeld", StringComparison.OrdinalIgnoreCase))
                    {
                        statusLabel.Text = Localizer.IsEnglish
                            ? "This macro repeats until you click Stop or use Emergency Stop."
                            : "这个宏会持续循环；点击“停止”或使用紧急停止键即可结束。";
                    }
                    else
                    {
                        statusLabel.Text = Localizer.IsEnglish ? "Timing and conditions saved." : "时间与条件已保存。";
                    }
                }
            }
            finally
            {
                uiSafetyModalDepth = Math.Max(0, uiSafetyModalDepth - 1);
                UpdateUiSafetyPauseState(false);
            }
        }

        /// <summary>
        /// Edits a mapping layer's context condition through the same dialog. A condition that is
        /// empty after normalizing is stored as null, which means the layer has none. Cancel
        /// returns from inside the try, so the finally still lowers the modal depth, and the save
        /// and reapply below run only after OK.
        /// </summary>
        private void EditLayerContextCondition(MappingLayerDefinition layer)
        {
            if (layer == null) return;
            string layerName = layer.IsBase
                ? (Localizer.IsEnglish ? "Base" : "基础层")
                : (string.IsNullOrWhiteSpace(layer.Name) ? layer.Id : layer.Name);
            string title = (Localizer.IsEnglish ? "Context layer: " : "上下文层：") + layerName;
            uiSafetyModalDepth++;
            UpdateUiSafetyPauseState(false);
            try
            {
                // A layer without a condition gets a fresh empty object, so the dialog always has
                // something to edit.
                MacroConditionConfig initial = layer.ContextCondition ?? new MacroConditionConfig();
                using (ActivatorConditionDialog dialog = new ActivatorConditionDialog(
                    initial,
                    () => deviceIdentityService == null ? null : deviceIdentityService.Refresh(),
                    title,
                    Localizer.IsEnglish ? "Layer context condition" : "层上下文条件"))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    MacroConditionConfig selected = dialog.SelectedConditions;
                    MacroConditionConfig.Normalize(selected);
                    layer.ContextCondition = selected.IsEmpty ? null : selected;
                }
            }
            finally
            {
                uiSafetyModalDepth = Math.Max(0, uiSafetyModalDepth - 1);
                UpdateUiSafetyPauseState(false);
            }
            SaveConfig();
            // The effective layer is recomputed because the new condition can change which layer
            // should be active.
            ApplyEffectiveMappingLayer();
            RefreshLayerChoiceLists();
            SetStatusSafe(layer.ContextCondition == null
                ? (Localizer.IsEnglish ? "Layer has no context condition." : "该层当前没有上下文条件。")
                : (Localizer.IsEnglish ? "Layer context condition saved." : "已保存该层的上下文条件。"));
        }

        /// <summary>
        /// The button caption counts the kinds of condition that are set: process name, title text,
        /// device key, and an enabled analog zone. A macro with a process name and an analog zone
        /// shows (2). Without a selection the button keeps its plain caption and the trigger mode
        /// box is disabled.
        /// </summary>
        private void RefreshActivatorConditionUi()
        {
            if (activatorConditionButton == null || activatorConditionButton.IsDisposed) return;
            MacroDefinition macro = SelectedMacro;
            activatorConditionButton.Enabled = macro != null;
            if (macro == null)
            {
                activatorConditionButton.Text = Localizer.IsEnglish ? "Timing & conditions…" : "时间与条件…";
                if (triggerModeBox != null) triggerModeBox.Enabled = false;
                return;
            }
            int condCount = 0;
            MacroConditionConfig c = macro.Conditions;
            if (c != null)
            {
                if (!string.IsNullOrWhiteSpace(c.ForegroundProcessName)) condCount++;
                if (!string.IsNullOrWhiteSpace(c.ForegroundTitleContains)) condCount++;
                if (!string.IsNullOrWhiteSpace(c.DeviceKey)) condCount++;
                if (c.Analog != null && c.Analog.Enabled) condCount++;
            }
            activatorConditionButton.Text = Localizer.IsEnglish
                ? "Timing & conditions…" + (condCount == 0 ? "" : " (" + condCount + ")")
                : "时间与条件…" + (condCount == 0 ? "" : "（" + condCount + "）");
            triggerModeBox.Enabled = true;
            RefreshOptionalSettingsText(moreExpanded);
        }

        /// <summary>
        /// Builds a one-line summary for diagnostics in the form mode=…; layer=…; conditions=…. A
        /// macro with no Activator reports Legacy. Each condition that is set is added as
        /// key=value, joined with commas, and the analog zone is written as
        /// control/direction:min-max%. When nothing is set, conditions shows none.
        /// </summary>
        private static string DescribeActivationRule(MacroDefinition macro)
        {
            if (macro == null) return "none";
            string mode = macro.Activator == null ? "Legacy" : ActivatorModes.Normalize(macro.Activator.Mode);
            MacroConditionConfig conditions = macro.Conditions;
            List<string> parts = new List<string>();
            if (conditions != null)
            {
                if (!string.IsNullOrWhiteSpace(conditions.ForegroundProcessName)) parts.Add("process=" + conditions.ForegroundProcessName.Trim());
                if (!string.IsNullOrWhiteSpace(conditions.ForegroundTitleContains)) parts.Add("title~=" + conditions.ForegroundTitleContains.Trim());
                if (!string.IsNullOrWhiteSpace(conditions.DeviceKey)) parts.Add("device=" + conditions.DeviceKey.Trim());
                if (conditions.Analog != null && conditions.Analog.Enabled)
                {
                    AnalogZoneCondition a = conditions.Analog;
                    parts.Add("analog=" + a.Control + "/" + a.Direction + ":" + a.MinimumPercent + "-" + a.MaximumPercent + "%");
                }
            }
            return "mode=" + mode + "; layer=" + MacroLayerId(macro) + "; conditions=" + (parts.Count == 0 ? "none" : string.Join(",", parts.ToArray()));
        }

        private void UpdateTriggerModeUiText()
        {
            infiniteBox.Text = Localizer.IsEnglish ? "Repeat until stopped" : "无限循环";
            UpdateTriggerSuppressionUi();
            RefreshRuntimeCapabilityUi();
        }

        /// <summary>
        /// Sets the status line from MacroRuntimeClassifier. When the macro cannot start, or cannot
        /// start from its configured trigger, it shows the reason plus any trigger note. Otherwise
        /// it shows a ready message that depends on whether the trigger is enabled. Orange means
        /// the macro cannot start at all, or it has a trigger note and cannot start from its
        /// trigger; otherwise the text is green.
        /// </summary>
        private void RefreshRuntimeCapabilityUi()
        {
            if (runtimeLabel == null || runtimeLabel.IsDisposed) return;
            if (runtimeTitleLabel != null && !runtimeTitleLabel.IsDisposed)
                runtimeTitleLabel.Text = Localizer.IsEnglish ? "Status:" : "运行状态：";
            MacroRuntimeCapability capability = MacroRuntimeClassifier.Classify(SelectedMacro);
            string triggerEligibility = capability.TriggerEligibilityText(Localizer.IsEnglish);
            string text = !capability.CanStart || !capability.CanStartFromConfiguredTrigger
                ? capability.ReasonText(Localizer.IsEnglish)
                    + (string.IsNullOrWhiteSpace(triggerEligibility) ? "" : " · " + triggerEligibility)
                : (SelectedMacro.Enabled
                    ? (Localizer.IsEnglish
                        ? "Ready · auto-save on. Use Run or your shortcut."
                        : "可以运行 · 设置自动保存；点击“执行所选宏”或使用触发键。")
                    : (Localizer.IsEnglish
                        ? "Ready · auto-save on. Shortcut off; use Run."
                        : "可以运行 · 设置自动保存；触发键已关闭，请点击“执行所选宏”。"));
            runtimeLabel.Text = text;
            runtimeLabel.ForeColor = !capability.CanStart || (!string.IsNullOrWhiteSpace(triggerEligibility) && !capability.CanStartFromConfiguredTrigger)
                ? System.Drawing.Color.DarkOrange
                : System.Drawing.Color.ForestGreen;
            if (uiToolTip != null)
                uiToolTip.SetToolTip(runtimeLabel, TriggerEditor.Hint(SelectedMacro)
                    + Environment.NewLine + capability.ReasonText(Localizer.IsEnglish)
                    + (string.IsNullOrWhiteSpace(triggerEligibility) ? "" : Environment.NewLine + triggerEligibility));
        }

        /// <summary>
        /// Shows one of three suppression states. When native Shift must be kept for the gamepad,
        /// the box is ticked and locked. For a gamepad trigger it is locked and ticked only if that
        /// rule applies. Otherwise it is editable and mirrors ShouldSuppressTrigger. loadingUi is
        /// raised so setting Checked does not reach Settings_Changed and overwrite the stored
        /// preference.
        /// </summary>
        private void UpdateTriggerSuppressionUi()
        {
            if (suppressBox == null) return;
            MacroDefinition macro = SelectedMacro;
            bool requiredEnabled = ModifierSafetyPolicy.PreserveNativeShiftForGamepad(macro);
            bool gamepadTrigger = macro != null && macro.Trigger != null && macro.Trigger.Kind == InputKind.Gamepad;
            bool wasLoading = loadingUi;
            loadingUi = true;
            try
            {
                suppressBox.Enabled = macro != null && !requiredEnabled && !gamepadTrigger;
                suppressBox.Checked = requiredEnabled
                    || (!gamepadTrigger && ModifierSafetyPolicy.ShouldSuppressTrigger(macro));
                suppressBox.Text = requiredEnabled
                    ? (Localizer.IsEnglish ? "Keep Shift input (required)" : "保留 Shift 输入（固定开启）")
                    : gamepadTrigger
                        ? (Localizer.IsEnglish ? "Controller input passes through" : "保留原手柄输入")
                        : EditorDialogs.T("屏蔽触发键/鼠标事件", "Block trigger input");
                SetTip(suppressBox, requiredEnabled
                    ? (Localizer.IsEnglish
                        ? "Pass-through is automatically enabled here: Shift keeps its native game function while this held macro outputs gamepad input. The stored suppression preference is preserved for other modes."
                        : "这里已自动开启透传：按住 Shift 输出手柄的同时，Shift 仍会传给游戏并保留原本功能。切换到其他模式后仍使用原先的屏蔽偏好。")
                    : gamepadTrigger
                        ? (Localizer.IsEnglish
                            ? "This Beta observes XInput and can add keyboard/mouse/gamepad output, but it does not yet hide the original controller from the game."
                            : "这个测试版已经能读取手柄并追加键盘、鼠标或虚拟手柄输出，但暂时还不会让游戏看不到原来的实体/虚拟手柄。")
                        : Localizer.T("触发宏时阻止最后一个实际按键或鼠标事件继续传给当前程序；其他输入不受影响。"));
            }
            finally
            {
                loadingUi = wasLoading;
            }
        }

        /// <summary>
        /// True when the runtime classifier puts the macro in the parallel held-mapping category.
        /// </summary>
        private static bool IsParallelHeldMapping(MacroDefinition macro)
        {
            return MacroRuntimeClassifier.Classify(macro).Category == MacroRuntimeCategory.ParallelHeldMapping;
        }

        /// <summary>
        /// Converts a step's input through the same routine the execution plan uses, so both share
        /// one conversion.
        /// </summary>
        private static InputSpec InputFromStep(MacroStep step)
        {
            return MacroExecutionPlan.ConvertInput(step);
        }

        private void InfiniteBox_CheckedChanged(object sender, EventArgs e)
        {
            if (loadingUi) return;
            MacroDefinition m = SelectedMacro;
            if (m == null) return;
            // Changing repeat mode mid-run would orphan the running instance or
            // leak its held outputs, so stop it first.
            StopMacroForDefinitionChange(m, "repeat-mode-change");
            m.Infinite = infiniteBox.Checked;
            // The repeat count only applies to finite runs, so the box is locked while Infinite is
            // on.
            repeatBox.Enabled = !m.Infinite;
            SaveConfig();
            RefreshRuntimeCapabilityUi();
            UpdateRunButton();
        }

        /// <summary>
        /// The folder is created first so Explorer always opens an existing directory. Failures are
        /// shown in a message box and the status bar.
        /// </summary>
        private void OpenConfigFolderMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                Directory.CreateDirectory(appDir);
                Process.Start("explorer.exe", appDir);
                statusLabel.Text = "状态：已打开配置文件夹。";
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(this, "无法打开配置文件夹：\r\n" + ex.Message, "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Error);
                statusLabel.Text = "状态：打开配置文件夹失败。";
            }
        }

        /// <summary>
        /// Commits the pending name edit and saves before exporting, so the package holds the
        /// latest edits. Hotkeys stay paused and the modal depth stays raised for both dialogs, and
        /// finally restores the earlier pause state. Indices from the selection dialog are checked
        /// against range and null entries. The package refers to the same MacroDefinition objects
        /// as the config. Nothing is written when no valid macro is chosen.
        /// </summary>
        private void ExportMacrosMenuItem_Click(object sender, EventArgs e)
        {
            CommitNameEdit();
            SaveConfig();
            if (config.Macros == null || config.Macros.Count == 0)
            {
                LocalizedMessageBox.Show(this, "当前没有可导出的宏。", "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            bool oldPause = pauseHotkeys;
            pauseHotkeys = true;
            uiSafetyModalDepth++;
            UpdateUiSafetyPauseState(false);
            try
            {
                List<int> selectedIndices;
                using (MacroExportSelectionForm selectionForm = new MacroExportSelectionForm(config.Macros, macroList.SelectedIndex))
                {
                    if (selectionForm.ShowDialog(this) != DialogResult.OK) return;
                    selectedIndices = new List<int>(selectionForm.SelectedIndices);
                }

                MacroPackage package = new MacroPackage();
                foreach (int index in selectedIndices)
                {
                    if (index >= 0 && index < config.Macros.Count && config.Macros[index] != null)
                        package.Macros.Add(config.Macros[index]);
                }
                if (package.Macros.Count == 0) return;

                Directory.CreateDirectory(packagesDir);
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Title = Localizer.T("导出 InputStitch 宏包");
                    dialog.Filter = Localizer.T("InputStitch 宏包 (*.mpmacro)|*.mpmacro|所有文件 (*.*)|*.*");
                    dialog.DefaultExt = "mpmacro";
                    dialog.AddExtension = true;
                    dialog.InitialDirectory = packagesDir;
                    // A single macro defaults to its sanitized name; several default to a local
                    // timestamp name in yyyyMMdd_HHmmss form.
                    if (package.Macros.Count == 1)
                        dialog.FileName = SafeFileName(package.Macros[0].Name) + ".mpmacro";
                    else
                        dialog.FileName = "InputStitch_macros_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".mpmacro";
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;

                    try
                    {
                        SerializeMacroPackageToFile(package, dialog.FileName);
                        statusLabel.Text = "状态：已导出宏包："+ Path.GetFileName(dialog.FileName) + "（" + package.Macros.Count + " 个宏）";
                    }
                    catch (Exception ex)
                    {
                        LocalizedMessageBox.Show(this, "导出宏失败：\r\n" + ex.Message, "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        statusLabel.Text = "状态：导出宏失败。";
                    }
                }
            }
            finally
            {
                uiSafetyModalDepth = Math.Max(0, uiSafetyModalDepth - 1);
                pauseHotkeys = oldPause;
                UpdateUiSafetyPauseState(false);
            }
        }

        /// <summary>
        /// Imports macros from one or more package or compatible config files and appends them to
        /// the list. Every file is read and normalized into a separate list first. Any exception
        /// aborts the whole import and leaves config.Macros unchanged. Names are made unique
        /// case-insensitively against existing names and earlier imports. The list is then rebuilt
        /// with the first imported macro selected.
        /// </summary>
        private void ImportMacrosMenuItem_Click(object sender, EventArgs e)
        {
            bool oldPause = pauseHotkeys;
            pauseHotkeys = true;
            uiSafetyModalDepth++;
            UpdateUiSafetyPauseState(false);
            try
            {
                Directory.CreateDirectory(packagesDir);
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    dialog.Title = Localizer.T("导入 InputStitch 宏");
                    dialog.Filter = Localizer.T("InputStitch 宏包 (*.mpmacro)|*.mpmacro|兼容配置 (*.xml;*.mpprofile)|*.xml;*.mpprofile|所有文件 (*.*)|*.*");
                    dialog.CheckFileExists = true;
                    dialog.Multiselect = true;
                    dialog.InitialDirectory = packagesDir;
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;

                    // The name is committed only after the user confirms the file dialog and
                    // before the list is rebuilt, so a pending rename is not lost.
                    CommitNameEdit();
                    List<MacroDefinition> imported = new List<MacroDefinition>();
                    try
                    {
                        foreach (string path in dialog.FileNames)
                        {
                            MacroPackage package = DeserializeMacroPackageOrLegacyConfig(path);
                            if (package == null || package.Macros == null) continue;
                            foreach (MacroDefinition m in package.Macros)
                                if (m != null) imported.Add(m);
                        }
                        NormalizeMacroDefinitions(imported);
                    }
                    catch (Exception ex)
                    {
                        LocalizedMessageBox.Show(this, "导入宏失败，当前宏列表未改变：\r\n" + ex.Message, "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        statusLabel.Text = "状态：导入宏失败。";
                        return;
                    }
                    if (imported.Count == 0)
                    {
                        LocalizedMessageBox.Show(this, "所选文件中没有可导入的宏。", "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    int oldCount = config.Macros.Count;
                    HashSet<string> usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (MacroDefinition existing in config.Macros)
                        if (existing != null && !string.IsNullOrWhiteSpace(existing.Name)) usedNames.Add(existing.Name);
                    foreach (MacroDefinition macro in imported)
                    {
                        macro.Name = MakeUniqueImportedName(macro.Name, usedNames);
                        // Each new name is added right away, so two imported macros with the same
                        // name still end up with different names.
                        usedNames.Add(macro.Name);
                        config.Macros.Add(macro);
                    }
                    SaveConfig();
                    RefreshMacroList(oldCount);
                    // Enabled macros sharing a trigger are counted after the append, and the
                    // status bar reports how many such groups exist.
                    int importedConflictGroups = CountEnabledTriggerConflictGroups();
                    if (importedConflictGroups > 0)
                        statusLabel.Text = "状态：已导入 " + imported.Count + " 个宏；有 "
                            + importedConflictGroups + " 组已启用宏共享触发键，列表靠上的宏优先触发。";
                    else
                        statusLabel.Text = "状态：已导入 " + imported.Count + " 个宏，已追加到列表末尾。";
                }
            }
            finally
            {
                uiSafetyModalDepth = Math.Max(0, uiSafetyModalDepth - 1);
                pauseHotkeys = oldPause;
                UpdateUiSafetyPauseState(false);
            }
        }

        /// <summary>
        /// Makes a file name from a macro name. Each character that is invalid in a file name
        /// becomes an underscore, the result is trimmed, blank results fall back to the default,
        /// and the result is cut to 80 characters. On Windows, "a/b?" becomes "a_b_".
        /// </summary>
        private static string SafeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) name = "InputStitch_macro";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            name = name.Trim();
            if (name.Length == 0) name = "InputStitch_macro";
            if (name.Length > 80) name = name.Substring(0, 80);
            return name;
        }
    }
}
