/*
 * Saves and loads configuration profiles, switches profiles automatically by foreground process,
 * edits the macro list, detects trigger overlaps, and runs input capture for the main form. The
 * save and load handlers set pauseHotkeys and increment uiSafetyModalDepth while a dialog is open,
 * then restore both in finally. Loading and auto-switching first call StopRuntimeForConfigChange.
 * ApplyProfileConfig then swaps in the new config, keeps the app-level settings from the old one,
 * and rolls back if any step fails. TriggersEqual is the overlap test shared by conflict counting,
 * the conflict summary and quick-create. Capture methods set captureMode and a callback;
 * CancelCapture clears both and passes null to any pending callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace InputStitch
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns the first candidate not already in used. The candidates are the trimmed original
        /// (or a default name when blank), then that name with the first import suffix, then
        /// numbered suffixes starting at 2. Example: with "A" and "A (导入)" taken, the result is "A
        /// (导入 2)". The result is not added to used.
        /// </summary>
        private static string MakeUniqueImportedName(string original, HashSet<string> used)
        {
            string baseName = string.IsNullOrWhiteSpace(original) ? "未命名宏" : original.Trim();
            if (!used.Contains(baseName)) return baseName;
            string first = baseName + " (导入)";
            if (!used.Contains(first)) return first;
            int index = 2;
            while (true)
            {
                string candidate = baseName + " (导入 " + index.ToString() + ")";
                if (!used.Contains(candidate)) return candidate;
                index++;
            }
        }

        /// <summary>
        /// Clusters enabled triggers into groups linked by TriggersEqual and returns how many
        /// groups hold more than one trigger. Each new trigger absorbs every existing group that
        /// has an equal member, so one trigger can join two groups that did not match each other.
        /// This matters because TriggersEqual is not transitive: gamepad index -1 and MatchExtended
        /// act as wildcards. Example: A equals B, C is distinct; the groups are {A,B} and {C}, so
        /// the result is 1.
        /// </summary>
        private int CountEnabledTriggerConflictGroups()
        {
            List<List<TriggerSpec>> groups = new List<List<TriggerSpec>>();
            foreach (MacroDefinition macro in config.Macros)
            {
                if (macro == null || !macro.Enabled || macro.Trigger == null) continue;
                List<TriggerSpec> merged = new List<TriggerSpec>();
                merged.Add(macro.Trigger);
                // Walks backwards so that RemoveAt does not shift indices that are still to be
                // visited.
                for (int i = groups.Count - 1; i >= 0; i--)
                {
                    bool overlaps = false;
                    foreach (TriggerSpec item in groups[i])
                    {
                        if (TriggersEqual(macro.Trigger, item)) { overlaps = true; break; }
                    }
                    if (!overlaps) continue;
                    merged.AddRange(groups[i]);
                    groups.RemoveAt(i);
                }
                // The merged group goes in even when it holds only the new trigger, so later
                // triggers can match it.
                groups.Add(merged);
            }
            int count = 0;
            foreach (List<TriggerSpec> group in groups) if (group.Count > 1) count++;
            return count;
        }

        /// <summary>
        /// Two triggers are equal only when both are non-null and have the same kind and the same
        /// four modifier flags. Gamepad triggers must also share a control, and their user indices
        /// must be equal unless either is negative, which matches any index. Other kinds call
        /// VirtualKeysMatch in both argument orders, so the result stays symmetric. Extended is
        /// compared only when both triggers set MatchExtended. Example: Enter with MatchExtended
        /// and Extended true equals Enter with MatchExtended false.
        /// </summary>
        private static bool TriggersEqual(TriggerSpec a, TriggerSpec b)
        {
            if (a == null || b == null) return false;
            if (a.Kind != b.Kind || a.Ctrl != b.Ctrl || a.Shift != b.Shift || a.Alt != b.Alt || a.Win != b.Win)
                return false;
            if (a.Kind == InputKind.Gamepad)
                return a.GamepadControl == b.GamepadControl &&
                       (a.GamepadUserIndex < 0 || b.GamepadUserIndex < 0 || a.GamepadUserIndex == b.GamepadUserIndex);
            return (ModifierSafetyPolicy.VirtualKeysMatch(a.VirtualKey, b.VirtualKey) ||
                    ModifierSafetyPolicy.VirtualKeysMatch(b.VirtualKey, a.VirtualKey)) &&
                   (!a.MatchExtended || !b.MatchExtended || a.Extended == b.Extended);
        }

        /// <summary>
        /// Disabled macros, macros without a trigger, and a missing panic trigger all count as no
        /// conflict.
        /// </summary>
        private bool IsMacroPanicTriggerConflicted(MacroDefinition macro)
        {
            return macro != null && macro.Enabled && macro.Trigger != null &&
                config.PanicTrigger != null && TriggersEqual(macro.Trigger, config.PanicTrigger);
        }

        /// <summary>
        /// For each enabled macro, adds an entry if it clashes with the panic trigger and one entry
        /// for each other enabled macro with an equal trigger. Entries are deduplicated through
        /// seen, ignoring case. Returns the localized "none" text when nothing is found;
        /// RefreshConflictIndicators compares against that same text.
        /// </summary>
        private string GetTriggerConflictSummary()
        {
            List<string> parts = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (MacroDefinition macro in config.Macros)
            {
                if (macro == null || !macro.Enabled || macro.Trigger == null) continue;
                if (config.PanicTrigger != null && TriggersEqual(macro.Trigger, config.PanicTrigger))
                {
                    string item = Localizer.IsEnglish
                        ? "\"" + macro.Name + "\" conflicts with the Emergency Stop hotkey"
                        : "“" + macro.Name + "”与紧急停止键冲突";
                    if (seen.Add(item)) parts.Add(item);
                }
                foreach (MacroDefinition other in config.Macros)
                {
                    if (other == null || object.ReferenceEquals(macro, other) || !other.Enabled || other.Trigger == null)
                        continue;
                    if (!TriggersEqual(macro.Trigger, other.Trigger)) continue;
                    // Orders the pair by name, ignoring case, so A-vs-B and B-vs-A build the same
                    // string and seen drops the second.
                    string first = string.Compare(macro.Name, other.Name, StringComparison.OrdinalIgnoreCase) <= 0 ? macro.Name : other.Name;
                    string second = first == macro.Name ? other.Name : macro.Name;
                    string item = Localizer.IsEnglish
                        ? "\"" + first + "\" and \"" + second + "\" share " + InputNames.FormatTrigger(macro.Trigger) + "; the higher enabled macro has priority"
                        : "“" + first + "”与“" + second + "”共用 " + InputNames.FormatTrigger(macro.Trigger) + "；列表靠上的已启用宏优先";
                    if (seen.Add(item)) parts.Add(item);
                }
            }
            // The separator follows the UI language, matching the punctuation inside each entry.
            return parts.Count == 0 ? Localizer.T("无") : string.Join(Localizer.IsEnglish ? "; " : "；", parts.ToArray());
        }

        /// <summary>
        /// Re-formats each list entry and the panic UI, and optionally writes a conflict status
        /// line. loadingUi is raised while the items are reassigned and set back to its earlier
        /// value even if formatting throws.
        /// </summary>
        private void RefreshConflictIndicators(bool showStatus)
        {
            if (macroList == null || config == null || config.Macros == null) return;
            bool oldLoading = loadingUi;
            loadingUi = true;
            try
            {
                macroList.BeginUpdate();
                // Only the first min(items, macros) rows are updated, so a list and a config of
                // different lengths cannot index out of range.
                int count = Math.Min(macroList.Items.Count, config.Macros.Count);
                for (int i = 0; i < count; i++) macroList.Items[i] = FormatMacroListItem(config.Macros[i]);
                macroList.EndUpdate();
            }
            finally { loadingUi = oldLoading; }
            RefreshPanicUi();
            if (showStatus)
            {
                string conflicts = GetTriggerConflictSummary();
                // Uses an ordinal comparison against the same localized "none" string that
                // GetTriggerConflictSummary returns.
                statusLabel.Text = string.Equals(conflicts, Localizer.T("无"), StringComparison.Ordinal)
                    ? "状态：未发现触发键重叠或紧急停止冲突。"
                    : "提示：触发键关系：" + conflicts;
            }
        }

        /// <summary>
        /// Commits the pending name edit and saves the current config before opening the dialog. A
        /// profile therefore holds the same state as the main config file.
        /// </summary>
        private void SaveProfileButton_Click(object sender, EventArgs e)
        {
            CommitNameEdit();
            SaveConfig();
            Directory.CreateDirectory(profilesDir);
            // The previous pause value is kept so that finally can restore it rather than force
            // false, which preserves an outer pause.
            bool previousPause = pauseHotkeys;
            pauseHotkeys = true;
            uiSafetyModalDepth++;
            UpdateUiSafetyPauseState(false);
            try
            {
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Title = Localizer.T("保存 InputStitch 配置方案");
                    dialog.Filter = Localizer.T("InputStitch 配置方案 (*.mpprofile)|*.mpprofile|所有文件 (*.*)|*.*");
                    dialog.DefaultExt = "mpprofile";
                    dialog.AddExtension = true;
                    dialog.InitialDirectory = profilesDir;
                    dialog.FileName = "InputStitch_profile_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".mpprofile";
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    // Stays empty unless the user chooses Yes. Cancel in the binding prompt aborts
                    // without writing anything.
                    string boundProcessName = "";
                    if (!string.IsNullOrWhiteSpace(config.TargetProcessName))
                    {
                        DialogResult bindResult = LocalizedMessageBox.Show(this,
                            "是否将此方案绑定到当前目标进程：\r\n" + config.TargetProcessName + "\r\n\r\n选择“是”后，开启“按前台程序自动切换方案”时可自动载入。\r\n选择“否”则保存为不自动绑定的普通方案。",
                            "绑定方案到目标进程", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                        if (bindResult == DialogResult.Cancel) return;
                        if (bindResult == DialogResult.Yes) boundProcessName = config.TargetProcessName;
                    }
                    try
                    {
                        ProfilePackage package = new ProfilePackage();
                        package.ProfileName = Path.GetFileNameWithoutExtension(dialog.FileName);
                        package.BoundProcessName = boundProcessName;
                        package.Config = CloneConfig(config);
                        SerializeProfilePackageToFile(package, dialog.FileName);
                        // activeProfilePath now names the saved file;
                        // TryAutoSwitchProfileForProcess compares against it to avoid reloading
                        // the same profile.
                        activeProfilePath = dialog.FileName;
                        statusLabel.Text = string.IsNullOrWhiteSpace(boundProcessName) ? "状态：已保存配置方案：" + Path.GetFileName(dialog.FileName) : "状态：已保存并绑定方案：" + Path.GetFileName(dialog.FileName) + " → " + boundProcessName;
                    }
                    catch (Exception ex)
                    {
                        AppLog.Write("Save profile failed", ex);
                        LocalizedMessageBox.Show(this, "保存配置方案失败：\r\n" + ex.Message, "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        statusLabel.Text = "状态：保存配置方案失败。";
                    }
                }
            }
            finally
            {
                // Math.Max keeps the modal depth from going below zero if the counts ever get out
                // of step.
                uiSafetyModalDepth = Math.Max(0, uiSafetyModalDepth - 1);
                pauseHotkeys = previousPause;
                UpdateUiSafetyPauseState(false);
            }
        }

        /// <summary>
        /// Runs the file dialog, a confirmation, StopRuntimeForConfigChange, deserialization (which
        /// also accepts the legacy XML format) and ApplyProfileConfig with a backup. A read failure
        /// leaves config untouched. ApplyProfileConfig rolls back its own failures and rethrows, so
        /// this catch reports both kinds of failure the same way.
        /// </summary>
        private void LoadProfileButton_Click(object sender, EventArgs e)
        {
            Directory.CreateDirectory(profilesDir);
            bool previousPause = pauseHotkeys;
            pauseHotkeys = true;
            uiSafetyModalDepth++;
            UpdateUiSafetyPauseState(false);
            try
            {
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    dialog.Title = Localizer.T("载入 InputStitch 配置方案");
                    dialog.Filter = Localizer.T("InputStitch 配置方案 (*.mpprofile)|*.mpprofile|旧版 XML 配置 (*.xml)|*.xml|所有文件 (*.*)|*.*");
                    dialog.CheckFileExists = true;
                    dialog.Multiselect = false;
                    dialog.InitialDirectory = profilesDir;
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    if (LocalizedMessageBox.Show(this,
                        "载入方案会停止全部活动宏和按住映射，并用所选方案替换当前宏列表和大部分程序设置。\r\n\r\n紧急停止键、自动方案切换和托盘设置保持不变；当前配置会先自动备份。是否继续？",
                        "载入配置方案", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    // The name edit is committed only after the user confirms, just before the
                    // runtime is stopped.
                    CommitNameEdit();
                    // Returning here still runs the outer finally, which restores the pause state.
                    if (!StopRuntimeForConfigChange()) return;
                    try
                    {
                        ProfilePackage package = DeserializeProfilePackageOrLegacy(dialog.FileName);
                        // Treats a null package or null config as invalid data so it takes the
                        // same error path as a parse failure.
                        if (package == null || package.Config == null) throw new InvalidDataException("配置方案为空。");
                        ApplyProfileConfig(package.Config, dialog.FileName, true);
                        statusLabel.Text = "状态：已载入配置方案：" + Path.GetFileName(dialog.FileName);
                    }
                    catch (Exception ex)
                    {
                        AppLog.Write("Load profile failed", ex);
                        LocalizedMessageBox.Show(this, "载入配置方案失败，当前配置未被替换：\r\n" + ex.Message, "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        statusLabel.Text = "状态：载入配置方案失败。";
                    }
                }
            }
            finally
            {
                uiSafetyModalDepth = Math.Max(0, uiSafetyModalDepth - 1);
                pauseHotkeys = previousPause;
                UpdateUiSafetyPauseState(false);
            }
        }

        /// <summary>
        /// Stops recording, held mappings and all macro runs, then waits for the runs to finish.
        /// The runs share one 1500 ms budget rather than getting 1500 ms each. Example: if the
        /// first run takes 1200 ms, the second gets 300 ms; once the budget is used up, remaining
        /// is 0 and the check fails without waiting. Returns true at once when nothing was running.
        /// Returns false, after a warning, if any run outlasts the budget.
        /// </summary>
        private bool StopRuntimeForConfigChange()
        {
            if (recordingActive) StopMacroRecording(false, true);
            StopAllParallelHeldMappings("config-change");
            List<MacroWorkItem> active = StopAllMacroRuns("config-change");
            if (active.Count == 0) return true;
            statusLabel.Text = Localizer.IsEnglish ? "Stopping " + active.Count.ToString() + " macro run(s) before the configuration change..." : "状态：正在停止 " + active.Count.ToString() + " 个宏运行实例…";
            UpdateRunButton();
            Stopwatch budget = Stopwatch.StartNew();
            foreach (MacroWorkItem item in active)
            {
                if (item == null) continue;
                // The cast truncates elapsed time, and Math.Max stops the value going negative
                // once the budget is overspent.
                int remaining = Math.Max(0, 1500 - (int)budget.ElapsedMilliseconds);
                if (remaining == 0 || !item.Wait(remaining))
                {
                    LocalizedMessageBox.Show(this, "一个或多个宏运行实例未能及时停止。为避免配置与执行线程状态不一致，本次操作已取消。", "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    statusLabel.Text = "状态：操作失败：仍有宏在停止中。";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Copies the current config file into the backups folder under a sanitized reason and a
        /// millisecond timestamp. When no config file exists it does nothing. Every failure is
        /// logged and swallowed, so a backup never blocks the caller.
        /// </summary>
        private void BackupCurrentConfig(string reason)
        {
            try
            {
                if (!File.Exists(configPath)) return;
                Directory.CreateDirectory(AppPaths.Backups);
                string safeReason = SafeFileName(string.IsNullOrWhiteSpace(reason) ? "backup" : reason);
                string backupPath = Path.Combine(AppPaths.Backups, "config." + safeReason + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".xml");
                // overwrite is false, so a name clash throws and is handled as a logged failure.
                File.Copy(configPath, backupPath, false);
            }
            catch (Exception ex)
            {
                AppLog.Write("Config backup failed", ex);
            }
        }

        /// <summary>
        /// Replaces config with imported while keeping the old values of the settings snapshotted
        /// below, which belong to the app rather than the profile. Normalization,
        /// activatorEngine.Clear and the optional backup run before the try block. Inside it, every
        /// dependent subsystem is reconfigured from the new config and SaveConfig runs last. If
        /// anything throws, the catch reinstates oldConfig, rebuilds the same subsystems from it,
        /// and rethrows.
        /// </summary>
        private void ApplyProfileConfig(MacroConfig imported, string profilePath, bool createBackup)
        {
            NormalizeConfig(imported);
            activatorEngine.Clear();
            if (createBackup) BackupCurrentConfig("before-profile-load");
            // The old config object is never modified after this point, because later assignments
            // go to imported, so the catch can reinstate it as-is.
            MacroConfig oldConfig = config;
            TriggerSpec oldPanic = config.PanicTrigger == null ? null : config.PanicTrigger.Clone();
            bool oldAutoSwitch = config.AutoSwitchProfiles;
            bool oldMinimize = config.MinimizeToTray;
            string oldLanguage = config.Language;
            string oldUpdateMode = config.UpdateMode;
            string oldGamepadType = config.GamepadDeviceType;
            bool oldGamepadRouter = config.GamepadRouterEnabled;
            bool oldSdl3Input = config.Sdl3InputEnabled;
            // A missing router policy becomes a new default object, so the evaluator update below
            // always receives a non-null policy.
            RouterSourcePolicyConfig oldRouterPolicy = config.GamepadRouterSourcePolicy == null ? new RouterSourcePolicyConfig() : config.GamepadRouterSourcePolicy.Clone();
            IdleGamepadOptions oldIdleGamepad = config.IdleGamepad;
            CrosshairOptions oldCrosshair = config.Crosshair;
            TimerOptions oldTimer = config.Timer;
            NetworkControlOptions oldNetworkControl = config.NetworkControl;
            bool oldWelcome = config.HasSeenWelcome;
            string oldReleaseSummaryVersion = config.LastShownReleaseSummaryVersion;
            string oldProfilePath = activeProfilePath;
            try
            {
                config = imported;
                // If the old config had no panic trigger, the default from a fresh MacroConfig is
                // used.
                config.PanicTrigger = oldPanic ?? new MacroConfig().PanicTrigger;
                config.AutoSwitchProfiles = oldAutoSwitch;
                config.MinimizeToTray = oldMinimize;
                config.Language = oldLanguage;
                config.UpdateMode = oldUpdateMode;
                // When the gamepad router is enabled, the device type is forced to Xbox360;
                // otherwise the old type is kept.
                config.GamepadDeviceType = oldGamepadRouter ? VirtualGamepadTypes.Xbox360 : oldGamepadType;
                config.GamepadRouterEnabled = oldGamepadRouter;
                config.Sdl3InputEnabled = oldSdl3Input;
                config.GamepadRouterSourcePolicy = oldRouterPolicy;
                config.IdleGamepad = oldIdleGamepad;
                config.Crosshair = oldCrosshair;
                config.Timer = oldTimer;
                config.NetworkControl = oldNetworkControl;
                Localizer.SetLanguage(config.Language);
                GamepadOutput.Configure(config.GamepadDeviceType);
                if (routerSourcePolicyEvaluator != null) routerSourcePolicyEvaluator.Update(config.GamepadRouterSourcePolicy);
                if (gamepadRouter != null) gamepadRouter.Configure(config.GamepadRouterEnabled);
                // Clears layer ids and layer hold state so nothing from the previous profile's
                // mapping layers stays active. The two collections are cleared while holding
                // runLock.
                activeMappingLayerId = "";
                persistentMappingLayerId = "";
                lock (runLock) { layerBlockedUntilRelease.Clear(); momentaryLayerHolds.Clear(); }
                config.HasSeenWelcome = oldWelcome;
                config.LastShownReleaseSummaryVersion = oldReleaseSummaryVersion;
                EnsureDefaultMacro();
                InputSender.UseScanCodeInput = config.UseScanCodeInput;
                // Resetting the handle makes ResolveTargetWindowFromConfig look up the window from
                // the new config's target settings.
                targetWindowHandle = IntPtr.Zero;
                ResolveTargetWindowFromConfig();
                RefreshTargetWindowUi();
                UpdateTargetSectionVisibility();
                RefreshMacroList(0);
                TopMost = config.KeepWindowTopMost;
                activeProfilePath = profilePath ?? "";
                UpdateUiSafetyPauseState(false);
                RefreshPanicUi();
                // Saving comes after every UI step, so a failure earlier in the try block triggers
                // the rollback before this write runs.
                SaveConfig();
            }
            catch
            {
                // Repeats the subsystem setup from the try block against the restored config, then
                // rethrows so the caller can report the error.
                config = oldConfig;
                activeProfilePath = oldProfilePath;
                Localizer.SetLanguage(config.Language);
                GamepadOutput.Configure(config.GamepadDeviceType);
                if (routerSourcePolicyEvaluator != null) routerSourcePolicyEvaluator.Update(config.GamepadRouterSourcePolicy);
                if (gamepadRouter != null) gamepadRouter.Configure(config.GamepadRouterEnabled);
                activeMappingLayerId = "";
                persistentMappingLayerId = "";
                lock (runLock) { layerBlockedUntilRelease.Clear(); momentaryLayerHolds.Clear(); }
                InputSender.UseScanCodeInput = config.UseScanCodeInput;
                targetWindowHandle = IntPtr.Zero;
                ResolveTargetWindowFromConfig();
                RefreshTargetWindowUi();
                UpdateTargetSectionVisibility();
                RefreshMacroList(0);
                TopMost = config.KeepWindowTopMost;
                UpdateUiSafetyPauseState(false);
                throw;
            }
        }

        /// <summary>
        /// These static helpers forward unchanged to ConfigPackageSerializer.
        /// </summary>
        private static MacroConfig CloneConfig(MacroConfig source)
        {
            return ConfigPackageSerializer.CloneConfig(source);
        }

        private static void SerializeMacroPackageToFile(MacroPackage value, string path)
        {
            ConfigPackageSerializer.SerializeMacroPackageToFile(value, path);
        }

        private static void SerializeProfilePackageToFile(ProfilePackage value, string path)
        {
            ConfigPackageSerializer.SerializeProfilePackageToFile(value, path);
        }

        private static ProfilePackage DeserializeProfilePackageOrLegacy(string path)
        {
            return ConfigPackageSerializer.DeserializeProfilePackageOrLegacy(path);
        }

        private static MacroPackage DeserializeMacroPackageOrLegacyConfig(string path)
        {
            return ConfigPackageSerializer.DeserializeMacroPackageOrLegacyConfig(path);
        }

        private static void NormalizeMacroDefinitions(List<MacroDefinition> macros)
        {
            ConfigPackageSerializer.NormalizeMacroDefinitions(macros);
        }

        private static void EnsureSupportedFormatVersion(string found, string current, string label)
        {
            ConfigPackageSerializer.EnsureSupportedFormatVersion(found, current, label);
        }

        private static MacroConfig DeserializeConfigFromFile(string path)
        {
            return ConfigPackageSerializer.DeserializeConfigFromFile(path);
        }

        private static void NormalizeMappingLayers(MacroConfig value)
        {
            ConfigPackageSerializer.NormalizeMappingLayers(value);
        }

        private static void NormalizeConfig(MacroConfig value)
        {
            ConfigPackageSerializer.NormalizeConfig(value);
        }

        /// <summary>
        /// Called with a foreground process name. It does nothing while recording, while a switch
        /// is already running, when auto-switching is off, for a blank name, or for the same
        /// process as the last attempt (ignoring case). lastAutoProfileProcess is set before the
        /// lookup. A process with no bound profile, or whose load fails, is therefore not retried
        /// until a different process has come first. Unlike a manual load, no backup is made.
        /// </summary>
        private void TryAutoSwitchProfileForProcess(string processName)
        {
            if (recordingActive || autoProfileSwitchBusy || config == null || !config.AutoSwitchProfiles) return;
            if (string.IsNullOrWhiteSpace(processName)) return;
            if (string.Equals(processName, lastAutoProfileProcess, StringComparison.OrdinalIgnoreCase)) return;

            lastAutoProfileProcess = processName;
            string profilePath = FindBoundProfileForProcess(processName);
            if (string.IsNullOrWhiteSpace(profilePath)) return;
            // Full paths are compared, ignoring case, so relative and absolute forms of the active
            // profile count as the same file.
            if (!string.IsNullOrWhiteSpace(activeProfilePath) && string.Equals(Path.GetFullPath(profilePath), Path.GetFullPath(activeProfilePath), StringComparison.OrdinalIgnoreCase)) return;

            // The busy flag blocks re-entry while runs are stopped and the profile is applied, and
            // finally clears it on every exit.
            autoProfileSwitchBusy = true;
            try
            {
                if (!StopRuntimeForConfigChange()) return;
                ProfilePackage package = DeserializeProfilePackageOrLegacy(profilePath);
                if (package == null || package.Config == null) return;
                ApplyProfileConfig(package.Config, profilePath, false);
                statusLabel.Text = "状态：已按前台程序自动切换方案：" + Path.GetFileName(profilePath);
            }
            catch (Exception ex)
            {
                AppLog.Write("Auto profile switch failed: " + profilePath, ex);
                statusLabel.Text = "状态：自动切换配置方案失败。";
            }
            finally
            {
                autoProfileSwitchBusy = false;
            }
        }

        private string FindBoundProfileForProcess(string processName)
        {
            return ProfileCatalog.FindBoundProfileForProcess(profilesDir, processName);
        }

        /// <summary>
        /// List order is trigger priority, because SelectTriggerMacro returns the first exact
        /// match. Moves happen only when both indices are in range. Example: delta -1 at index 0
        /// gives -1, so nothing changes.
        /// </summary>
        private void MoveSelectedMacro(int delta)
        {
            CommitNameEdit();
            int oldIndex = macroList.SelectedIndex;
            int newIndex = oldIndex + delta;
            if (oldIndex < 0 || oldIndex >= config.Macros.Count || newIndex < 0 || newIndex >= config.Macros.Count) return;
            MacroDefinition item = config.Macros[oldIndex];
            config.Macros.RemoveAt(oldIndex);
            config.Macros.Insert(newIndex, item);
            SaveConfig();
            RefreshMacroList(newIndex);
            statusLabel.Text = "状态：已调整宏列表顺序。";
        }

        private void AddMacro_Click(object sender, EventArgs e)
        {
            MacroDefinition macro = new MacroDefinition();
            macro.Name = Localizer.T("新宏") + " " + (config.Macros.Count + 1);
            // The default trigger key is 0x77 plus the current macro count, capped at 4. Example:
            // with 2 macros the key is 0x79, and from the fifth macro on every new macro gets
            // 0x7B.
            macro.Trigger.VirtualKey = 0x77 + Math.Min(config.Macros.Count, 4);
            config.Macros.Add(macro);
            SaveConfig();
            RefreshMacroList(config.Macros.Count - 1);
        }

        private void CopyMacro_Click(object sender, EventArgs e)
        {
            MacroDefinition selected = SelectedMacro;
            if (selected == null) return;
            MacroDefinition copy = selected.Clone();
            // Added disabled, so the conflict checks and SelectTriggerMacro skip the copy until
            // the user enables it.
            copy.Enabled = false;
            config.Macros.Add(copy);
            SaveConfig();
            RefreshMacroList(config.Macros.Count - 1);
        }

        /// <summary>
        /// The index is read before anything else so that the removal targets the row that was
        /// selected. Deletion is refused while the macro runs, and the macro is stopped after the
        /// user confirms.
        /// </summary>
        private void DeleteMacro_Click(object sender, EventArgs e)
        {
            int index = macroList.SelectedIndex;
            MacroDefinition selected = SelectedMacro;
            if (selected == null) return;
            if (IsMacroActuallyRunning(selected))
            {
                LocalizedMessageBox.Show(this, "请先停止正在执行的宏。", "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (LocalizedMessageBox.Show(this, "确定删除宏“" + selected.Name + "”吗？", "InputStitch", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            StopMacroForDefinitionChange(selected, "delete");
            config.Macros.RemoveAt(index);
            // When the list becomes empty, a default macro is added so the list always holds at
            // least one entry; the selection is clamped to the last index.
            if (config.Macros.Count == 0) config.Macros.Add(new MacroDefinition());
            SaveConfig();
            RefreshMacroList(Math.Min(index, config.Macros.Count - 1));
        }

        /// <summary>
        /// Stops recording and any capture, then pauses hotkeys while the dialog is open. A result
        /// that clashes with the panic trigger is added disabled. A result that only duplicates an
        /// enabled macro's trigger stays enabled, and the user is told about the list-order
        /// priority. The CancelCapture in finally clears any capture still pending when the dialog
        /// closes and passes null to its callback.
        /// </summary>
        private void QuickCreateMacro(QuickTemplate template)
        {
            if (recordingActive) StopMacroRecording(false, false);
            CancelCapture();
            bool previousPause = pauseHotkeys;
            pauseHotkeys = true;
            uiSafetyModalDepth++;
            UpdateUiSafetyPauseState(false);
            try
            {
                using (QuickCreateDialog dialog = new QuickCreateDialog(this, template))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    MacroDefinition macro = dialog.Result;
                    // TriggersEqual returns false when the panic trigger is null, so a missing
                    // panic trigger never disables the new macro.
                    bool panicConflict = TriggersEqual(macro.Trigger, config.PanicTrigger);
                    MacroDefinition duplicate = null;
                    foreach (MacroDefinition existing in config.Macros)
                    {
                        if (existing == null || !existing.Enabled || existing.Trigger == null) continue;
                        // Only the first enabled duplicate is recorded, because only one name is
                        // shown in the message.
                        if (TriggersEqual(existing.Trigger, macro.Trigger)) { duplicate = existing; break; }
                    }
                    if (panicConflict) macro.Enabled = false;
                    config.Macros.Add(macro);
                    SaveConfig();
                    RefreshMacroList(config.Macros.Count - 1);
                    if (panicConflict)
                    {
                        MessageBox.Show(this, VirtualKeyboardDialog.TextFor("宏已创建，但触发键与紧急停止键冲突，已关闭全局触发。请修改触发键后再启用。", "Created with global triggering OFF because the trigger conflicts with Emergency Stop. Change the trigger before enabling it."), "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else if (duplicate != null)
                    {
                        MessageBox.Show(this, VirtualKeyboardDialog.TextFor("宏已创建并启用。它与“" + duplicate.Name + "”使用相同触发键；列表中靠上的已启用宏优先触发。可用 ↑ / ↓ 调整优先级。", "Created and enabled. It shares its trigger with \"" + duplicate.Name + "\"; the first enabled macro in list order has priority. Use Up / Down to change priority."), "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    if (MacroUsesGamepad(macro)) EnsureGamepadReady(macro, false);
                }
            }
            finally
            {
                CancelCapture();
                uiSafetyModalDepth = Math.Max(0, uiSafetyModalDepth - 1);
                pauseHotkeys = previousPause;
                UpdateUiSafetyPauseState(false);
            }
        }

        private void CaptureTriggerButton_Click(object sender, EventArgs e)
        {
            // Clicking again while capturing the trigger cancels the capture, so the button works
            // as a toggle.
            if (captureMode == CaptureMode.Trigger) { CancelCapture(); return; }
            captureMode = CaptureMode.Trigger;
            pendingModifierCapture = null;
            RefreshTriggerSelector();
            statusLabel.Text = "状态：正在录制触发键（按 Esc 取消）";
            UpdateUiSafetyPauseState(false);
        }

        /// <summary>
        /// The macro is stopped before its trigger is replaced, so a running instance never
        /// continues under a trigger it was not started with. After the save, the conflict status
        /// is written, and the hold-mode warning can then overwrite that status text.
        /// </summary>
        private void SelectVirtualKeyboardTrigger(object sender, EventArgs e)
        {
            MacroDefinition selected = SelectedMacro;
            if (selected == null) return;
            CancelCapture();
            bool previousPause = pauseHotkeys;
            pauseHotkeys = true;
            uiSafetyModalDepth++;
            UpdateUiSafetyPauseState(false);
            try
            {
                List<InputSpec> currentInputs = VirtualKeyboardDialog.InputsFromTrigger(selected.Trigger);
                using (VirtualKeyboardDialog dialog = new VirtualKeyboardDialog(true, currentInputs, null, null))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    StopMacroForDefinitionChange(selected, "trigger-change");
                    selected.Trigger = dialog.SelectedTrigger;
                    RefreshTriggerSelector();
                    SaveConfig();
                    RefreshConflictIndicators(true);
                    RefreshRuntimeCapabilityUi();
                    UpdateRunButton();
                    // A trigger that does not support hold mode is only warned about; the trigger
                    // and run mode stay as chosen.
                    if (selected.RunMode == TriggerRunMode.Hold && !MacroRuntimeClassifier.IsHoldTriggerSupported(selected.Trigger))
                        statusLabel.Text = "提示：按住运行模式支持修饰键组合；滚轮没有持续按下状态，不能作为按住触发键。";
                }
            }
            finally
            {
                uiSafetyModalDepth = Math.Max(0, uiSafetyModalDepth - 1);
                pauseHotkeys = previousPause;
                UpdateUiSafetyPauseState(false);
            }
        }

        internal void BeginQuickTriggerCapture(Action<TriggerSpec> callback)
        {
            // Any existing capture is cancelled first, so a previous callback receives null before
            // the new one is stored.
            CancelCapture();
            captureMode = CaptureMode.QuickTrigger;
            quickTriggerCaptureCallback = callback;
            statusLabel.Text = Localizer.IsEnglish ? "Press your shortcut (Esc cancels)." : "请按用来启动宏的触发键（Esc 取消）。";
            UpdateUiSafetyPauseState(false);
        }

        /// <summary>
        /// Unlike BeginQuickTriggerCapture, this does not call CancelCapture first. A stored
        /// quick-trigger callback therefore stays set until the next CancelCapture passes it null.
        /// </summary>
        public void BeginStepInputCapture(Action<InputSpec> callback)
        {
            captureMode = CaptureMode.StepInput;
            pendingModifierCapture = null;
            stepCaptureCallback = callback;
            statusLabel.Text = "状态：请按下要使用的键/鼠标按钮/滚轮（Esc 取消）";
            UpdateUiSafetyPauseState(false);
        }

        public void CancelCapture()
        {
            // Both callbacks are copied to locals and the fields are cleared before they are
            // invoked. A callback that starts a new capture therefore keeps its new fields, and
            // null tells the callback the capture was cancelled.
            Action<TriggerSpec> cancelledTrigger = quickTriggerCaptureCallback;
            Action<InputSpec> cancelled = stepCaptureCallback;
            captureMode = CaptureMode.None;
            pendingModifierCapture = null;
            layerSwitchCaptureTarget = null;
            stepCaptureCallback = null;
            quickTriggerCaptureCallback = null;
            // triggerButton is checked because this can run before the controls exist.
            if (triggerButton != null) RefreshTriggerSelector();
            if (triggerButton != null) triggerButton.Enabled = SelectedMacro != null;
            RefreshPanicUi();
            if (!recordingActive && statusLabel != null) RefreshStatusForLanguage();
            UpdateUiSafetyPauseState(false);
            if (cancelledTrigger != null) cancelledTrigger(null);
            if (cancelled != null) cancelled(null);
        }

        /// <summary>
        /// Copies modifiers and input identity from the event into a new trigger. MatchExtended is
        /// set only for a keyboard Enter, so the Extended flag separates the two Enter keys. A
        /// gamepad trigger gets user index -1, which TriggersEqual treats as any controller.
        /// </summary>
        private static TriggerSpec TriggerFromInputEvent(InputEventInfo e)
        {
            TriggerSpec trigger = new TriggerSpec();
            trigger.Ctrl = e.Ctrl;
            trigger.Shift = e.Shift;
            trigger.Alt = e.Alt;
            trigger.Win = e.Win;
            trigger.Kind = e.Input.Kind;
            trigger.VirtualKey = e.Input.VirtualKey;
            trigger.Extended = e.Input.Extended;
            trigger.MatchExtended = e.Input.Kind == InputKind.Keyboard && e.Input.VirtualKey == (int)Keys.Enter;
            if (e.Input.Kind == InputKind.Gamepad)
            {
                trigger.GamepadControl = e.Input.GamepadControl;
                trigger.GamepadUserIndex = -1;
            }

            // A modifier key pressed alone reports its own flag as held. That flag is cleared so
            // the trigger is the bare key; example: pressing Ctrl gives key Ctrl with Ctrl false.
            if (e.Input.Kind == InputKind.Keyboard)
            {
                int modifierMask = ModifierSafetyPolicy.ModifierMaskForKey(e.Input.VirtualKey);
                if ((modifierMask & ModifierSafetyPolicy.Ctrl) != 0) trigger.Ctrl = false;
                if ((modifierMask & ModifierSafetyPolicy.Shift) != 0) trigger.Shift = false;
                if ((modifierMask & ModifierSafetyPolicy.Alt) != 0) trigger.Alt = false;
                if ((modifierMask & ModifierSafetyPolicy.Win) != 0) trigger.Win = false;
            }
            return trigger;
        }

        /// <summary>
        /// First pass: the first enabled macro in list order whose trigger matches exactly wins.
        /// Second pass: among triggers that allow extra physical modifiers and whose required
        /// modifiers are held, the highest TriggerSpecificity wins. Ties keep the earlier macro
        /// because only a strictly higher score replaces it. Returns null when nothing matches or
        /// the input is missing.
        /// </summary>
        private static MacroDefinition SelectTriggerMacro(IList<MacroDefinition> macros, InputEventInfo e)
        {
            if (macros == null || e == null || e.Input == null) return null;
            foreach (MacroDefinition macro in macros)
            {
                if (macro == null || !macro.Enabled || macro.Trigger == null) continue;
                if (ModifierSafetyPolicy.TriggerMatchesExactly(macro.Trigger, e)) return macro;
            }

            MacroDefinition best = null;
            int bestScore = -1;
            foreach (MacroDefinition macro in macros)
            {
                if (macro == null || !macro.Enabled || macro.Trigger == null) continue;
                if (!ModifierSafetyPolicy.SupportsExtraPhysicalModifiers(macro.Trigger, e)) continue;
                if (!ModifierSafetyPolicy.TriggerRequiredModifiersMatch(macro.Trigger, e)) continue;
                int score = ModifierSafetyPolicy.TriggerSpecificity(macro.Trigger);
                if (score <= bestScore) continue;
                best = macro;
                bestScore = score;
            }
            return best;
        }

        /// <summary>
        /// Attaches the terminal input handlers to the hook manager. Modifier input is always
        /// reported, because ShouldReportModifierInput returns true. A null manager is ignored.
        /// </summary>
        private void BindHookCallbacks(HookManager manager)
        {
            if (manager == null) return;
            manager.OnTerminalInput = HandleTerminalInput;
            manager.OnTerminalInputReleased = HandleTerminalInputReleased;
            manager.ShouldReportModifierInput = delegate()
            {
                return true;
            };
        }
    }
}
