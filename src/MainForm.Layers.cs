/*
 * Manages mapping layers: dialogs and a context menu to add, rename, delete and configure layers,
 * plus the runtime logic that decides which layer is active. The effective layer is resolved by
 * priority: the most recent valid momentary hold wins, then the first layer in list order whose
 * context condition matches, then the persistent selection, where an empty id means only Base
 * macros run. Resolution runs under runLock, and SwitchActiveMappingLayer is then called outside
 * that lock. That switch stops macros that lose eligibility and suspends their output sources. It
 * also blocks newly eligible macros whose trigger is still physically held, so the same key press
 * cannot fire them. momentaryLayerHolds, persistentMappingLayerId, activeMappingLayerId and
 * layerBlockedUntilRelease are shared state and are written under runLock.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;

namespace InputStitch
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Shows a modal name prompt and returns the trimmed text, or null when the user cancels or
        /// enters only whitespace. The modal depth counter rises before ShowDialog and falls in the
        /// finally block, so the UI safety pause state is restored even if the dialog throws.
        /// </summary>
        private string PromptLayerName(string title, string initialValue)
        {
            using (var dlg = new Form())
            {
                dlg.Text = title;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = false;
                dlg.AutoScaleMode = AutoScaleMode.Dpi;
                dlg.AutoScaleDimensions = new SizeF(96f, 96f);
                dlg.ClientSize = new Size(500, 260);
                dlg.Font = Font;
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, BackColor = Color.White };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                var lbl = new Label { AutoSize = true, Text = Localizer.IsEnglish ? "Group name:" : "分组名称：" };
                var input = new TextBox { Dock = DockStyle.Top, Text = initialValue ?? "" };
                layout.Controls.Add(lbl, 0, 0);
                layout.Controls.Add(input, 0, 1);
                var ok = EditorDialogs.Button(Localizer.IsEnglish ? "Save name" : "保存名称", DialogResult.OK);
                var cancel = EditorDialogs.Button(Localizer.T("取消"), DialogResult.Cancel);
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;
                EditorDialogs.Frame(dlg, layout, EditorDialogs.Actions(ok, cancel), EditorDialogs.T("用名称区分不同用途的宏分组。", "Use a name that describes this group of macros."), null);
                // Selecting all of the text once the dialog is shown lets typing replace the
                // suggested name outright.
                dlg.Shown += (s, e) => { input.Focus(); input.SelectAll(); };
                // The depth is raised before UpdateUiSafetyPauseState so that the pause logic
                // already sees the modal as open.
                uiSafetyModalDepth++;
                UpdateUiSafetyPauseState(false);
                try
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return null;
                    string name = (input.Text ?? "").Trim();
                    // Whitespace-only input collapses to null, so the callers' IsNullOrWhiteSpace
                    // check covers both cancel and blank input.
                    return name.Length == 0 ? null : name;
                }
                finally
                {
                    uiSafetyModalDepth--;
                    UpdateUiSafetyPauseState(false);
                }
            }
        }

        /// <summary>
        /// The suggested number is the current layer count with a minimum of 1. For example, a list
        /// holding Base and one other layer gives "Layer 2", and a null config or list gives "Layer
        /// 1".
        /// </summary>
        private void AddMappingLayer()
        {
            int index = config == null || config.MappingLayers == null ? 1 : Math.Max(1, config.MappingLayers.Count);
            string suggested = (Localizer.IsEnglish ? "Layer " : "映射层 ") + index.ToString();
            string name = PromptLayerName(Localizer.IsEnglish ? "Add mapping layer" : "新增映射层", suggested);
            if (string.IsNullOrWhiteSpace(name)) return;
            NormalizeMappingLayers(config);
            // The id is "layer-" followed by the 32 hex digits of a new GUID in "N" format. It can
            // never equal "base", which MacroLayerId uses for the base layer.
            config.MappingLayers.Add(new MappingLayerDefinition
            {
                Id = "layer-" + Guid.NewGuid().ToString("N"),
                Name = name,
                IsBase = false
            });
            SaveConfig();
            RefreshLayerChoiceLists();
            SetStatusSafe((Localizer.IsEnglish ? "Added mapping layer: " : "已新增映射层：") + name);
        }

        /// <summary>
        /// The base layer cannot be renamed. After renaming, the macro list is rebuilt at its
        /// current selection, or at 0 when the list control is absent, so macros show the new layer
        /// name.
        /// </summary>
        private void RenameMappingLayer(MappingLayerDefinition layer)
        {
            if (layer == null || layer.IsBase) return;
            string name = PromptLayerName(Localizer.IsEnglish ? "Rename mapping layer" : "重命名映射层", layer.Name);
            if (string.IsNullOrWhiteSpace(name)) return;
            layer.Name = name;
            SaveConfig();
            RefreshLayerChoiceLists();
            RefreshMacroList(macroList == null ? 0 : macroList.SelectedIndex);
        }

        /// <summary>
        /// Asks for confirmation and does nothing unless the user presses OK. The actual removal is
        /// done by RemoveMappingLayerCore, followed by a save and a macro list refresh.
        /// </summary>
        private void DeleteMappingLayer(MappingLayerDefinition layer)
        {
            if (layer == null || layer.IsBase || config == null || config.MappingLayers == null) return;
            var result = MessageBox.Show(this,
                Localizer.IsEnglish
                    ? "Delete layer '" + layer.Name + "'? Macros assigned to it will move back to Base."
                    : "删除映射层“" + layer.Name + "”？属于该层的宏会自动移回基础层。",
                "InputStitch",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning);
            if (result != DialogResult.OK) return;
            RemoveMappingLayerCore(layer);
            SaveConfig();
            RefreshMacroList(macroList == null ? 0 : macroList.SelectedIndex);
            SetStatusSafe(Localizer.IsEnglish ? "Mapping layer deleted; its macros moved to Base." : "映射层已删除；其中的宏已移回基础层。");
        }

        /// <summary>
        /// Does the runtime cleanup in order: holds and the persistent choice are cleared, the
        /// active layer is re-resolved, member macros are stopped and moved to Base, and only then
        /// is the layer removed from the list.
        /// </summary>
        private void RemoveMappingLayerCore(MappingLayerDefinition layer)
        {
            if (layer == null || layer.IsBase || config == null || config.MappingLayers == null) return;
            lock (runLock)
            {
                // 删除这一层本身也要先结束按住层，并清掉指向它的持久选择。
                momentaryLayerHolds.RemoveAll(hold => hold == null || string.Equals(hold.LayerId, layer.Id, StringComparison.OrdinalIgnoreCase));
                if (string.Equals(persistentMappingLayerId, layer.Id, StringComparison.OrdinalIgnoreCase))
                    persistentMappingLayerId = "";
            }

            // The effective layer is re-applied only if the deleted layer is the active one. The
            // layer is still in the list at this point, so a matching context condition on it
            // could still select it here; it is applied again once the layer is gone.
            if (string.Equals(activeMappingLayerId, layer.Id, StringComparison.OrdinalIgnoreCase))
                ApplyEffectiveMappingLayer();

            // Each macro that belongs to the deleted layer is stopped before being reassigned, so
            // that no running instance continues under a layer id that no longer exists.
            foreach (MacroDefinition macro in config.Macros)
            {
                if (macro != null && string.Equals(MacroLayerId(macro), layer.Id, StringComparison.OrdinalIgnoreCase))
                {
                    StopMacroForDefinitionChange(macro, "mapping-layer-delete");
                    macro.MappingLayerId = "base";
                }
            }
            // The layer is removed after everything above, which still needs it for id
            // comparisons.
            config.MappingLayers.Remove(layer);
            // This second check catches the case where the first re-resolution still picked this
            // layer through its context condition. Now that the layer is out of the list,
            // resolution cannot return it.
            if (string.Equals(activeMappingLayerId, layer.Id, StringComparison.OrdinalIgnoreCase))
                ApplyEffectiveMappingLayer();
        }

        /// <summary>
        /// Puts the form into layer-switch capture mode. Pending modifier capture and the step
        /// callback are cleared, so the next captured input is assigned to this layer's switch
        /// shortcut and to nothing else.
        /// </summary>
        private void BeginLayerSwitchCapture(MappingLayerDefinition layer)
        {
            if (layer == null) return;
            captureMode = CaptureMode.LayerSwitch;
            pendingModifierCapture = null;
            stepCaptureCallback = null;
            layerSwitchCaptureTarget = layer;
            SetStatusSafe((Localizer.IsEnglish ? "Press the shortcut for layer '" : "请按下映射层“") + (layer.IsBase ? (Localizer.IsEnglish ? "Base" : "基础层") : layer.Name) + (Localizer.IsEnglish ? "' (Esc cancels)." : "”的切换快捷键（Esc 取消）。"));
            UpdateUiSafetyPauseState(false);
        }

        /// <summary>
        /// Builds a fresh context menu for the layer chosen by CurrentLayerManagementTarget. Every
        /// closure uses that captured target. Base can get a switch shortcut and a context
        /// condition, but it cannot be renamed or deleted.
        /// </summary>
        private void ShowLayerManagementMenu()
        {
            var target = CurrentLayerManagementTarget();
            var menu = new ContextMenuStrip();

            var addItem = new ToolStripMenuItem(Localizer.IsEnglish ? "Add layer..." : "新增映射层…");
            addItem.Click += (s, e) => AddMappingLayer();
            menu.Items.Add(addItem);

            var renameItem = new ToolStripMenuItem(Localizer.IsEnglish ? "Rename current layer..." : "重命名当前层…");
            renameItem.Enabled = target != null && !target.IsBase;
            renameItem.Click += (s, e) => RenameMappingLayer(target);
            menu.Items.Add(renameItem);

            var deleteItem = new ToolStripMenuItem(Localizer.IsEnglish ? "Delete current layer" : "删除当前层");
            deleteItem.Enabled = target != null && !target.IsBase;
            deleteItem.Click += (s, e) => DeleteMappingLayer(target);
            menu.Items.Add(deleteItem);

            menu.Items.Add(new ToolStripSeparator());

            var switchItem = new ToolStripMenuItem(Localizer.IsEnglish ? "Set switch shortcut..." : "设置当前层切换快捷键…");
            switchItem.Enabled = target != null;
            switchItem.Click += (s, e) => BeginLayerSwitchCapture(target);
            menu.Items.Add(switchItem);

            var momentaryItem = new ToolStripMenuItem(Localizer.IsEnglish ? "Hold to activate (release returns)" : "按住生效（松开返回）");
            momentaryItem.CheckOnClick = false;
            momentaryItem.Checked = target != null && target.MomentarySwitch;
            // A hold mode is only meaningful with a shortcut, so the toggle is disabled until
            // SwitchTrigger is set. CheckOnClick is off, so the check mark changes only when the
            // menu is rebuilt.
            momentaryItem.Enabled = target != null && target.SwitchTrigger != null;
            momentaryItem.Click += (s, e) =>
            {
                if (target == null) return;
                target.MomentarySwitch = !target.MomentarySwitch;
                SaveConfig();
                ApplyEffectiveMappingLayer();
                RefreshLayerChoiceLists();
                SetStatusSafe(target.MomentarySwitch
                    ? (Localizer.IsEnglish ? "Layer '" + target.Name + "' now activates while its switch shortcut is held." : "映射层“" + target.Name + "”已改为按住生效：松开切换键后返回上一层。")
                    : (Localizer.IsEnglish ? "Layer '" + target.Name + "' switched back to click-to-switch." : "映射层“" + target.Name + "”已改回按一下切换。"));
            };
            menu.Items.Add(momentaryItem);

            var clearSwitchItem = new ToolStripMenuItem(Localizer.IsEnglish ? "Clear switch shortcut" : "清除当前层切换快捷键");
            clearSwitchItem.Enabled = target != null && target.SwitchTrigger != null;
            clearSwitchItem.Click += (s, e) =>
            {
                if (target == null) return;
                target.SwitchTrigger = null;
                // Clearing the shortcut also turns hold mode off. A momentary layer without a
                // trigger is rejected by BeginMomentaryLayerHold and dropped during resolution.
                target.MomentarySwitch = false;
                SaveConfig();
                // Re-resolving after the config change prunes any hold that depended on the
                // removed trigger and switches the active layer when needed.
                ApplyEffectiveMappingLayer();
                RefreshLayerChoiceLists();
            };
            menu.Items.Add(clearSwitchItem);

            menu.Items.Add(new ToolStripSeparator());

            var contextItem = new ToolStripMenuItem(Localizer.IsEnglish ? "Set context condition..." : "设置上下文条件…");
            contextItem.Enabled = target != null;
            contextItem.Click += (s, e) => EditLayerContextCondition(target);
            menu.Items.Add(contextItem);

            var clearContextItem = new ToolStripMenuItem(Localizer.IsEnglish ? "Clear context condition" : "清除上下文条件");
            clearContextItem.Enabled = target != null && target.ContextCondition != null && !target.ContextCondition.IsEmpty;
            clearContextItem.Click += (s, e) =>
            {
                if (target == null) return;
                target.ContextCondition = null;
                SaveConfig();
                // Without a condition this layer can no longer win the context step, so the active
                // layer may fall back to a hold or to the persistent choice.
                ApplyEffectiveMappingLayer();
                RefreshLayerChoiceLists();
                SetStatusSafe(Localizer.IsEnglish ? "Layer context condition cleared." : "已清除该层的上下文条件。");
            };
            menu.Items.Add(clearContextItem);

            // The menu is disposed through DeferContextMenuDispose once it closes, instead of
            // inside the Closed handler itself.
            menu.Closed += (s, e) => DeferContextMenuDispose(this, menu);
            menu.Show(layerManageButton, new Point(0, layerManageButton.Height));
        }

        #region 映射层：层归属 + 当前层

        /// <summary>统一解析宏的层归属：null/空值一律落在基础层。</summary>
        private static string MacroLayerId(MacroDefinition macro)
        {
            // Both null and whitespace ids map to "base", so legacy macros with no layer stay
            // runnable everywhere.
            return (macro != null && !string.IsNullOrWhiteSpace(macro.MappingLayerId)) ? macro.MappingLayerId : "base";
        }

        /// <summary>一个宏在给定当前层下是否可运行：基础层宏永远可运行；映射层宏只有在该层为当前层时可运行。
        ///   当前层以参数传入，在 runLock 外调用时应先取一次快照再传进来。</summary>
        private static bool IsMacroLayerEligibleFor(MacroDefinition macro, string activeLayerId)
        {
            // A null macro is never eligible. Base macros are eligible under any active layer. Any
            // other macro needs a non-empty active id that matches its own id, compared ordinally
            // and ignoring case. For example, "layer-ab" is eligible under "LAYER-AB" but not
            // under "".
            if (macro == null) return false;
            string layer = MacroLayerId(macro);
            if (string.Equals(layer, "base", StringComparison.OrdinalIgnoreCase)) return true;
            activeLayerId = activeLayerId ?? "";
            return activeLayerId.Length != 0 && string.Equals(layer, activeLayerId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>用「当前的 activeLayerId」判断（并行路径请用 IsMacroLayerEligibleFor 传快照）。</summary>
        private bool IsMacroLayerEligible(MacroDefinition macro)
        {
            // Reads activeMappingLayerId without taking runLock, so it is meant for code that does
            // not need a consistent snapshot.
            return IsMacroLayerEligibleFor(macro, activeMappingLayerId);
        }

        /// <summary>切换当前映射层。切换时先停掉旧层里不再可运行的宏，并挂起它们的输出源；
        ///   基础层宏与切换前后都可运行的宏一律不动。</summary>
        private void SwitchActiveMappingLayer(string newLayerId)
        {
            // An empty id means base only. A switch to the id that is already active is a no-op,
            // so no macros are stopped.
            newLayerId = newLayerId ?? "";
            if (string.Equals(newLayerId, activeMappingLayerId, StringComparison.OrdinalIgnoreCase)) return;
            string oldActive = activeMappingLayerId;

            // 先收集需要停止的宏及其运行 SourceId，释放 runLock 后再下发停止。
            var stopBefore = new List<MacroDefinition>();
            // Source ids are read under the lock while the run state is still present. They are
            // used after the stop call, when the lock is no longer held.
            var sourceIdBefore = new Dictionary<MacroDefinition, string>();
            lock (runLock)
            {
                foreach (var macro in config.Macros)
                {
                    if (macro == null) continue;
                    // Only macros that were eligible under the old layer and are not eligible
                    // under the new one are collected. Base macros are always eligible, so they
                    // are never stopped here.
                    bool eligibleBefore = IsMacroLayerEligibleFor(macro, oldActive);
                    bool eligibleAfter = IsMacroLayerEligibleFor(macro, newLayerId);
                    if (eligibleBefore && !eligibleAfter)
                    {
                        stopBefore.Add(macro);
                        MacroRunRuntime run = GetMacroRun_NoLock(macro);
                        if (run != null && !string.IsNullOrWhiteSpace(run.SourceId)) sourceIdBefore[macro] = run.SourceId;
                    }
                }
            }

            // 释放 runLock 后才停宏。
            foreach (var macro in stopBefore)
            {
                StopMacroForDefinitionChange(macro, "layer-switch");
                // Suspension is only possible when a non-blank SourceId was recorded. A failure is
                // passed to HandleOutputOwnershipFailure so it does not abort stopping the
                // remaining macros.
                if (sourceIdBefore.TryGetValue(macro, out string sid))
                {
                    try
                    {
                        // 挂起该源，避免旧层宏在切层后被重新激活。
                        outputOwnership.SuspendSource(sid);
                    }
                    catch (Exception ex) { HandleOutputOwnershipFailure(ex, "layer-switch-suspend"); }
                }
            }

            lock (runLock)
            {
                // 新层中刚变为可运行、且触发键仍被物理按住的宏，登记为需先松开，
                //   避免切层的同一次按键把它们误触发。
                layerBlockedUntilRelease.Clear();
                foreach (var macro in config.Macros)
                {
                    if (macro == null) continue;
                    bool eligibleBefore = IsMacroLayerEligibleFor(macro, oldActive);
                    bool eligibleAfter = IsMacroLayerEligibleFor(macro, newLayerId);
                    // Only macros that become eligible with this switch are considered. A macro
                    // that stays eligible across the switch keeps its normal trigger handling.
                    if (eligibleBefore) continue;
                    if (!eligibleAfter) continue;
                    if (!IsPhysicalHoldTriggerSatisfied(macro.Trigger)) continue;
                    layerBlockedUntilRelease.Add(macro);
                }

                // The blocked set and the new active id are committed inside the same lock, so
                // input handling never sees the new layer without its blocks.
                activeMappingLayerId = newLayerId;
            }
            runtimeTrace.Add("layer-switch", newLayerId.Length == 0 ? "base-only" : newLayerId);
            RefreshRuntimeCapabilityUi();
            MappingLayerDefinition layer = FindMappingLayer(newLayerId);
            // Falls back to the raw id when the layer is not found, and to the Id when the layer
            // has a blank Name.
            string displayName = layer == null
                ? newLayerId
                : (string.IsNullOrWhiteSpace(layer.Name) ? layer.Id : layer.Name);
            SetStatusSafe(newLayerId.Length == 0
                ? (Localizer.IsEnglish ? "Layer: Base only." : "映射层：当前仅启用基础层。")
                : (Localizer.IsEnglish ? "Active layer: " : "当前映射层：") + displayName + (Localizer.IsEnglish ? "." : "。"));
        }

        /// <summary>
        /// Returns the layer only when it exists and has hold mode enabled. Otherwise it returns
        /// null.
        /// </summary>
        private MappingLayerDefinition FindMomentaryLayer(string layerId)
        {
            MappingLayerDefinition layer = FindMappingLayer(layerId);
            return layer == null || !layer.MomentarySwitch ? null : layer;
        }

        /// <summary>
        /// Reports whether some live hold targets the given effective id, where Base is treated as
        /// "". It takes runLock itself, and because C# lock is reentrant, calling it from inside
        /// runLock is allowed.
        /// </summary>
        private bool IsMomentaryLayerHoldActive(string effectiveLayerId)
        {
            effectiveLayerId = effectiveLayerId ?? "";
            lock (runLock)
            {
                foreach (var hold in momentaryLayerHolds)
                {
                    if (hold == null) continue;
                    MappingLayerDefinition layer = FindMappingLayer(hold.LayerId);
                    if (layer == null || !layer.MomentarySwitch) continue;
                    string layerEffectiveId = layer.IsBase ? "" : layer.Id;
                    if (string.Equals(layerEffectiveId, effectiveLayerId, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        private int MomentaryLayerHoldCount()
        {
            // The count includes stale entries that resolution has not yet pruned.
            lock (runLock) { return momentaryLayerHolds.Count; }
        }

        // ---- 按上下文条件切换映射层 ----

        private bool IsLayerContextSatisfied(MappingLayerDefinition layer)
        {
            // A layer with no condition, or with an empty one, never matches. When
            // layerContextEvaluator is set it replaces the default AreConditionsSatisfied check,
            // which is called with -1.
            if (layer == null) return false;
            MacroConditionConfig c = layer.ContextCondition;
            if (c == null || c.IsEmpty) return false;
            var evaluator = layerContextEvaluator;
            if (evaluator != null) return evaluator(c);
            return AreConditionsSatisfied(c, -1);
        }

        /// <summary>
        /// The first match in list order wins when several layers' conditions match. Callers hold
        /// runLock, as the name says.
        /// </summary>
        private MappingLayerDefinition FindMatchingContextLayer_NoLock()
        {
            if (config == null || config.MappingLayers == null) return null;
            foreach (var layer in config.MappingLayers)
            {
                if (!IsLayerContextSatisfied(layer)) continue;
                return layer;
            }
            return null;
        }

        /// <summary>
        /// Builds a short log description of the condition. For example, process "app.exe" with
        /// title text "Main" yields "process=app.exe+title~Main", and a condition with none of
        /// these parts yields "none".
        /// </summary>
        private static string DescribeLayerContext(MappingLayerDefinition layer)
        {
            MacroConditionConfig c = layer == null ? null : layer.ContextCondition;
            if (c == null || c.IsEmpty) return "none";
            var sb = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(c.ForegroundProcessName)) sb.Append("process=").Append(c.ForegroundProcessName.Trim());
            if (!string.IsNullOrWhiteSpace(c.ForegroundTitleContains)) { if (sb.Length != 0) sb.Append('+'); sb.Append("title~").Append(c.ForegroundTitleContains.Trim()); }
            if (!string.IsNullOrWhiteSpace(c.DeviceKey)) { if (sb.Length != 0) sb.Append('+'); sb.Append("device=").Append(c.DeviceKey.Trim()); }
            if (c.Analog != null && c.Analog.Enabled) { if (sb.Length != 0) sb.Append('+'); sb.Append("analog"); }
            return sb.Length == 0 ? "none" : sb.ToString();
        }

        /// <summary>
        /// Scans holds from the end, so the most recently added valid hold wins and RemoveAt does
        /// not disturb indices still to be visited. Null holds and holds whose layer is gone, not
        /// momentary, or without a trigger are pruned along the way.
        /// </summary>
        private string ComputeEffectiveMappingLayerId_NoLock()
        {
            for (int i = momentaryLayerHolds.Count - 1; i >= 0; i--)
            {
                var hold = momentaryLayerHolds[i];
                if (hold == null) { momentaryLayerHolds.RemoveAt(i); continue; }
                MappingLayerDefinition layer = FindMappingLayer(hold.LayerId);
                if (layer == null || !layer.MomentarySwitch || layer.SwitchTrigger == null)
                {
                    momentaryLayerHolds.RemoveAt(i);
                    runtimeTrace.Add("momentary-layer-drop", hold.LayerId ?? "null");
                    continue;
                }
                return layer.IsBase ? "" : layer.Id;
            }
            MappingLayerDefinition ctx = FindMatchingContextLayer_NoLock();
            if (ctx != null) return ctx.IsBase ? "" : ctx.Id;
            // With no hold and no context match, the user's persistent choice applies, and a null
            // choice is treated as base only.
            return persistentMappingLayerId ?? "";
        }

        private void ApplyEffectiveMappingLayer()
        {
            string eff;
            // Resolution happens under runLock, but the switch happens after the lock is released,
            // because SwitchActiveMappingLayer stops macros outside the lock and takes the lock
            // again itself.
            lock (runLock) { eff = ComputeEffectiveMappingLayerId_NoLock(); }
            SwitchActiveMappingLayer(eff);
        }

        private void EvaluateContextLayers()
        {
            string eff;
            lock (runLock) { eff = ComputeEffectiveMappingLayerId_NoLock(); }
            // Comparing first skips the choice-list refresh when nothing changed, which keeps
            // repeated context polling cheap.
            if (string.Equals(eff, activeMappingLayerId, StringComparison.OrdinalIgnoreCase)) return;
            ApplyEffectiveMappingLayer();
            RefreshLayerChoiceLists();
        }

        /// <summary>
        /// True only when no hold applies to the active layer and the first context match is
        /// exactly the active layer. This tells apart a layer activated by context from one
        /// activated by a hold or by the persistent choice.
        /// </summary>
        private bool IsActiveLayerContextDriven()
        {
            lock (runLock)
            {
                if (IsMomentaryLayerHoldActive(activeMappingLayerId)) return false;
                MappingLayerDefinition match = FindMatchingContextLayer_NoLock();
                if (match == null) return false;
                string matchId = match.IsBase ? "" : match.Id;
                return string.Equals(matchId, activeMappingLayerId, StringComparison.OrdinalIgnoreCase);
            }
        }

        private void RequestApplyEffectiveMappingLayer()
        {
            if (IsDisposed) return;
            // Calls from other threads are marshalled to the UI thread. If the Invoke check or
            // BeginInvoke throws, for example because the form is closing, the request is dropped
            // silently.
            try { if (InvokeRequired) { BeginInvoke(new MethodInvoker(() => ApplyEffectiveMappingLayer())); return; } }
            catch { return; }
            ApplyEffectiveMappingLayer();
        }

        private void SetPersistentMappingLayer(string layerId)
        {
            layerId = layerId ?? "";
            lock (runLock)
            {
                // Only the stored choice changes here. A hold or a matching context layer can
                // still override it during resolution.
                persistentMappingLayerId = layerId;
            }
            ApplyEffectiveMappingLayer();
        }

        /// <summary>
        /// Returns false for a layer that is not in hold mode, has no trigger, or is already held,
        /// so a repeated key-down does not stack holds. A new hold is appended and therefore takes
        /// priority over older holds.
        /// </summary>
        private bool BeginMomentaryLayerHold(MappingLayerDefinition layer)
        {
            if (layer == null || !layer.MomentarySwitch || layer.SwitchTrigger == null) return false;
            lock (runLock)
            {
                foreach (var hold in momentaryLayerHolds)
                {
                    if (hold == null) continue;
                    if (string.Equals(hold.LayerId, layer.Id, StringComparison.OrdinalIgnoreCase)) return false;
                }
                momentaryLayerHolds.Add(new MomentaryLayerHold { LayerId = layer.Id });
            }
            runtimeTrace.Add("momentary-layer-hold", layer.Id);
            RequestApplyEffectiveMappingLayer();
            return true;
        }

        private bool EndMomentaryLayerHoldsForRelease(InputEventInfo releaseEvent)
        {
            if (releaseEvent == null || releaseEvent.Input == null) return false;
            bool changed = false;
            lock (runLock)
            {
                for (int i = momentaryLayerHolds.Count - 1; i >= 0; i--)
                {
                    var hold = momentaryLayerHolds[i];
                    if (hold == null) { momentaryLayerHolds.RemoveAt(i); changed = true; continue; }
                    MappingLayerDefinition layer = FindMappingLayer(hold.LayerId);
                    // A hold ends when the release event releases its layer's trigger, as decided
                    // by ModifierSafetyPolicy, or when the layer became invalid. Several holds can
                    // end from one event.
                    if (layer == null || !layer.MomentarySwitch || layer.SwitchTrigger == null
                        || ModifierSafetyPolicy.HoldTriggerReleasedByEvent(layer.SwitchTrigger, releaseEvent))
                    {
                        momentaryLayerHolds.RemoveAt(i);
                        changed = true;
                        runtimeTrace.Add("momentary-layer-release", hold.LayerId ?? "null");
                    }
                }
            }
            // Re-resolution is requested only when something was removed. The return value tells
            // the caller whether the release was consumed by a layer hold.
            if (changed) RequestApplyEffectiveMappingLayer();
            return changed;
        }

        private void ActiveLayerBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The loadingUi guard stops programmatic repopulation of the box from being recorded
            // as a user choice.
            if (loadingUi || activeLayerBox == null) return;
            var choice = activeLayerBox.SelectedItem as LayerChoice;
            if (choice == null) return;
            // 用户主动选当前层即视为持久选择。
            SetPersistentMappingLayer(choice.Id);
        }

        /// <summary>把下拉里选中的映射层写到【当前选中宏】的归属上并立刻影响运行时语义（可运行集合随归属变化）。</summary>
        private void MappingLayerBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (loadingUi || mappingLayerBox == null) return;
            MacroDefinition macro = SelectedMacro;
            LayerChoice choice = mappingLayerBox.SelectedItem as LayerChoice;
            if (macro == null || choice == null) return;
            // Reselecting the layer the macro already belongs to does nothing, so the macro is not
            // stopped needlessly.
            if (string.Equals(MacroLayerId(macro), choice.Id, StringComparison.OrdinalIgnoreCase)) return;
            // 改归属前先把已在运行的宏停掉：否则宏仍按旧归属运行，状态会对不上。
            StopMacroForDefinitionChange(macro, "mapping-layer-change");
            macro.MappingLayerId = choice.Id;   // "base"（基础层）或 "layer-<guid>"
            SaveConfig();
            // Unlike the layer changes above, this does not switch layers. The macro's own
            // eligibility changes, so only the capability UI is refreshed.
            RefreshRuntimeCapabilityUi();
            statusLabel.Text = Localizer.IsEnglish ? "Mapping layer updated." : "状态：已修改这个宏所属的映射层。";
        }
        #endregion

        /// <summary>
        /// Joins the display names of the held inputs with " + ", for example two inputs give "A +
        /// B". An empty array returns the localized empty label. The array must not be null,
        /// because Length is read first.
        /// </summary>
        private static string FormatRunHeldInputs(InputSpec[] held)
        {
            if (held.Length == 0)
                return Localizer.T("无");
            var labels = new List<string>(held.Length);
            foreach (InputSpec spec in held)
                labels.Add(InputNames.FormatInput(spec));
            return Localizer.T(string.Join(" + ", labels.ToArray()));
        }

    }
}
