/*
 * A modal dialog that edits network-blocking settings on a working copy built from the options it
 * is given. The settings cover the block scope (the whole computer or a list of up to 16
 * executables), separate block and restore hotkeys, and a sound cue with a volume for each action.
 * Every control change runs Changed. Changed rebuilds a snapshot with CaptureOptions, checks it
 * against the executable paths, the shortcut rules and an optional caller validator, shows the
 * first error, and enables Save only when there is none. The loading flag mutes the event handlers
 * while code itself edits the application list or the path box, and the path box always mirrors
 * the selected list entry. Save re-checks the settings, stores the snapshot in Result and closes
 * with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace InputStitch
{
    internal sealed class NetworkSettingsDialog : Form
    {
        /// <summary>
        /// Working copy: the shortcut editors and the sound-file buttons write straight into it,
        /// while checkbox, mode, list and volume state stays in the controls until CaptureOptions
        /// reads it.
        /// </summary>
        private readonly NetworkControlOptions draft;
        private readonly CheckBox enabled;
        private readonly CheckBox blockSound;
        private readonly CheckBox restoreSound;
        private readonly ComboBox mode;
        private readonly TextBox path;
        private readonly Button save;
        private readonly Button browse;
        private readonly Button removeApplication;
        private readonly Label feedback;
        private readonly Label shortcutHint;
        private readonly Label count;
        private readonly Label audioFeedback;
        private readonly ListBox applications;
        private readonly Panel applicationPanel;
        private readonly TableLayoutPanel scopeFields;
        /// <summary>
        /// Index of the page row that holds the application panel, so Changed can hide that row
        /// when the scope is the whole computer.
        /// </summary>
        private readonly int applicationsRow;
        private readonly NumericUpDown blockVolume;
        private readonly NumericUpDown restoreVolume;
        private readonly Func<NetworkControlOptions, string> validate;
        /// <summary>
        /// True while code changes the list or the path box; the selection and text handlers, and
        /// Changed, return at once so one edit does not set off a chain of updates.
        /// </summary>
        private bool loading;

        /// <summary>
        /// Stays null unless Save passes validation; Cancel leaves it null.
        /// </summary>
        internal NetworkControlOptions Result { get; private set; }

        private static string T(string zh, string en) { return ToolFields.T(zh, en); }

        internal NetworkSettingsDialog(
            NetworkControlOptions options,
            Func<NetworkControlOptions, string> validator)
        {
            SuspendLayout();
            // A null argument starts from a fresh default object; the dialog then normalizes and
            // edits only its own clone.
            draft = (options ?? new NetworkControlOptions()).Clone();
            draft.Normalize();
            validate = validator;
            // Seeds BlockHotkey and RestoreHotkey, the two properties the shortcut editors bind
            // to, from the current BlockShortcut and RestoreShortcut, and clears Hotkey.
            TriggerSpec block = draft.BlockShortcut, restore = draft.RestoreShortcut;
            draft.BlockHotkey = block == null ? null : block.Clone();
            draft.RestoreHotkey = restore == null ? null : restore.Clone();
            draft.Hotkey = null;
            Font = EditorTheme.BodyFont();
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            Text = T("断网与恢复", "Network control");
            ClientSize = new Size(750, 660);
            MinimumSize = new Size(650, 520);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;

            EditorTabs tabs = new EditorTabs { Dock = DockStyle.Fill, Name = "networkTabs" };
            TabPage scope = new TabPage(T("范围与快捷键", "Scope & hotkeys"));
            TabPage sounds = new TabPage(T("音效", "Sounds"));
            tabs.TabPages.AddRange(new[] { scope, sounds });
            TableLayoutPanel page = ToolFields.Page(scope);
            TableLayoutPanel soundPage = ToolFields.Page(sounds);
            scopeFields = page;

            enabled = ToolFields.Check(T("启用网络控制快捷键", "Enable network hotkeys"));
            enabled.Checked = draft.Enabled;
            ToolFields.Row(page, "", enabled);
            mode = new EditorChoice
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Anchor = AnchorStyles.Left,
                Width = 220,
                Name = "networkMode"
            };
            mode.Items.AddRange(new object[] {
                T("指定程序", "Selected applications"), T("整台电脑", "Whole computer") });
            // Index 1 stands for Computer and every other mode shows as index 0; CaptureOptions
            // maps the index back the same way.
            mode.SelectedIndex = draft.Mode == NetworkBlockMode.Computer ? 1 : 0;
            ToolFields.Row(page, T("断网范围", "Block scope"), mode);

            applicationPanel = new Panel { Dock = DockStyle.Top, AutoSize = true };
            // Layouts suspended here are resumed together at the end of the constructor by
            // ResumeChildLayouts.
            applicationPanel.SuspendLayout();
            TableLayoutPanel applicationLayout = new TableLayoutPanel
            {
                AutoSize = true, Dock = DockStyle.Top, ColumnCount = 2
            };
            applicationLayout.SuspendLayout();
            applicationLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            applicationLayout.ColumnStyles.Add(new ColumnStyle());
            applications = new ListBox { Dock = DockStyle.Top, Height = 96, HorizontalScrollbar = true,
                IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed, Name = "networkApplications" };
            // A new font changes both item height and label widths, so the cached measurement is
            // marked stale and redone.
            applications.FontChanged += delegate { applicationsWidthDirty = true; LayoutApplications(); };
            // Owner drawing shows each entry as ApplicationLabel text, inset 4 pixels on each
            // side, with the width kept at least 1 so narrow bounds never give a negative
            // rectangle.
            applications.DrawItem += delegate(object sender, DrawItemEventArgs e) {
                e.DrawBackground();
                if (e.Index >= 0 && e.Index < applications.Items.Count)
                    TextRenderer.DrawText(e.Graphics, ApplicationLabel((string)applications.Items[e.Index]), e.Font,
                        new Rectangle(e.Bounds.X + 4, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 8), e.Bounds.Height),
                        e.ForeColor, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                e.DrawFocusRectangle();
            };
            // Null targets are stored as empty strings.
            foreach (string application in draft.Targets()) applications.Items.Add(application ?? "");
            applicationLayout.Controls.Add(applications, 0, 0);
            applicationLayout.SetColumnSpan(applications, 2);
            path = new TextBox { Dock = DockStyle.Top, Name = "networkExecutable" };
            browse = ToolFields.Button(T("替换…", "Replace…"));
            browse.Click += delegate { ChooseApplications(false); };
            applicationLayout.Controls.Add(path, 0, 1);
            applicationLayout.Controls.Add(browse, 1, 1);
            Button addApplication = ToolFields.Button(T("添加程序…", "Add apps…"));
            removeApplication = ToolFields.Button(T("移除", "Remove"));
            addApplication.Name = "networkAddApplications";
            removeApplication.Name = "networkRemoveApplication";
            addApplication.Click += delegate { ChooseApplications(true); };
            // Removes the selected entry with the handlers muted, then selects the entry now at
            // the same index, or the last one; removing index 2 of 3 entries selects index 1.
            // Nothing happens when no entry is selected.
            removeApplication.Click += delegate {
                int index = applications.SelectedIndex;
                if (index < 0) return;
                applicationsWidthDirty = true;
                loading = true;
                applications.Items.RemoveAt(index);
                path.Text = "";
                loading = false;
                if (applications.Items.Count > 0) applications.SelectedIndex = Math.Min(index, applications.Items.Count - 1);
                Changed();
            };
            count = ToolFields.Help("");
            FlowLayoutPanel editor = ToolFields.Flow(new Control[] {
                addApplication, removeApplication, count });
            applicationLayout.Controls.Add(editor, 0, 2);
            applicationLayout.SetColumnSpan(editor, 2);
            applicationPanel.Controls.Add(applicationLayout);
            // Read before Row adds the application row, so it is that row's index.
            applicationsRow = page.RowCount;
            ToolFields.Row(page, T("程序列表", "Applications"), applicationPanel);

            // Each shortcut editor reads and writes its own draft property and calls Changed, so
            // Save is re-checked after every capture.
            ToolFields.Row(page, T("断开网络", "Block traffic"),
                ToolFields.Shortcut(this, "networkBlockHotkey", delegate { return draft.BlockHotkey; },
                    delegate(TriggerSpec value) { draft.BlockHotkey = value; }, Changed));
            ToolFields.Row(page, T("恢复网络", "Restore traffic"),
                ToolFields.Shortcut(this, "networkRestoreHotkey", delegate { return draft.RestoreHotkey; },
                    delegate(TriggerSpec value) { draft.RestoreHotkey = value; }, Changed));
            shortcutHint = ToolFields.Help("");
            ToolFields.Row(page, "", shortcutHint);
            ToolFields.Row(page, "", ToolFields.Help(T(
                "首次断网需管理员授权。紧急停止、设置中的“恢复网络”和退出程序均可恢复连接。",
                "First use needs administrator approval. Emergency Stop or exiting restores traffic.")));
            // Tightens the vertical margins on the scope page only; the sounds page keeps its
            // spacing.
            foreach (Control control in page.Controls) control.Margin = new Padding(
                control.Margin.Left, 1, control.Margin.Right, 1);
            blockSound = ToolFields.Check(T("启用断开音效", "Enable block cue"));
            blockSound.Name = "networkBlockSound";
            blockSound.Checked = draft.BlockSound;
            restoreSound = ToolFields.Check(T("启用恢复音效", "Enable restore cue"));
            restoreSound.Name = "networkRestoreSound";
            restoreSound.Checked = draft.RestoreSound;
            // Volumes are whole percentages from 0 to 100.
            blockVolume = ToolFields.Number(0, 100, draft.BlockSoundVolume, 0, "networkBlockVolume");
            blockVolume.Width = 72;
            restoreVolume = ToolFields.Number(0, 100, draft.RestoreSoundVolume, 0, "networkRestoreVolume");
            restoreVolume.Width = 72;
            ToolFields.Row(soundPage, T("断开网络", "Block traffic"),
                SoundEditor(NetworkSoundKind.Blocked, blockSound, blockVolume));
            ToolFields.Row(soundPage, T("恢复网络", "Restore traffic"),
                SoundEditor(NetworkSoundKind.Restored, restoreSound, restoreVolume));
            ToolFields.Row(soundPage, "", ToolFields.Help(T(
                "支持 8/16 位 PCM WAV（单声道/立体声）。点击“使用内置”可恢复默认音效。",
                "8/16-bit PCM WAV (mono/stereo). Use built-in restores the default cue.")));
            audioFeedback = ToolFields.Help("");
            audioFeedback.Name = "networkAudioFeedback";
            ToolFields.Row(soundPage, "", audioFeedback);
            feedback = ToolFields.Help("");
            feedback.Name = "networkFeedback";
            TableLayoutPanel frame = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
            frame.SuspendLayout();
            frame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            frame.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            frame.Controls.Add(tabs, 0, 0);
            frame.Controls.Add(feedback, 0, 1);
            // DialogResult.None keeps the button from closing the form by itself; the Click
            // handler decides whether to close.
            save = EditorDialogs.Button(T("保存", "Save"), DialogResult.None);
            save.Name = "networkSave";
            // Runs Changed first so Save acts on the latest state; if that check disables the
            // button, the dialog stays open and Result is not set.
            save.Click += delegate {
                Changed();
                if (!save.Enabled) return;
                Result = CaptureOptions();
                DialogResult = DialogResult.OK;
                Close();
            };
            // Cancel closes through its DialogResult and leaves Result null.
            Button cancel = EditorDialogs.Button(Localizer.T("取消"), DialogResult.Cancel);
            AcceptButton = save;
            CancelButton = cancel;
            EditorDialogs.Frame(this, frame, EditorDialogs.Actions(save, cancel),
                T("选择程序、快捷键和音效", "Choose applications, hotkeys and cues"), null);
            // Copies the selected entry into the path box under loading, so the TextChanged
            // handler below does not write the same text back into the list.
            applications.SelectedIndexChanged += delegate {
                if (loading) return;
                loading = true;
                path.Text = applications.SelectedIndex < 0 ? "" : (string)applications.SelectedItem;
                loading = false;
                Changed();
            };
            // Typing into an empty list turns a non-blank path into the first entry and selects
            // it; otherwise the text replaces the selected entry. If entries exist but none is
            // selected, the typed text is not stored in the list.
            path.TextChanged += delegate {
                if (loading) return;
                applicationsWidthDirty = true;
                int index = applications.SelectedIndex;
                if (index < 0 && applications.Items.Count == 0 && !String.IsNullOrWhiteSpace(path.Text)) {
                    loading = true;
                    applications.Items.Add(path.Text);
                    applications.SelectedIndex = index = 0;
                    loading = false;
                }
                // SelectedIndex is set again after the replacement so the edited entry stays
                // selected.
                if (index >= 0 && (string)applications.Items[index] != path.Text) {
                    loading = true;
                    applications.Items[index] = path.Text;
                    applications.SelectedIndex = index;
                    loading = false;
                }
                Changed();
            };
            enabled.CheckedChanged += delegate { Changed(); };
            mode.SelectedIndexChanged += delegate { Changed(); };
            blockSound.CheckedChanged += delegate { Changed(); };
            restoreSound.CheckedChanged += delegate { Changed(); };
            blockVolume.ValueChanged += delegate { Changed(); };
            restoreVolume.ValueChanged += delegate { Changed(); };
            // Selecting the first entry fills the path box through the handler above; the Changed
            // call after it also covers an empty list.
            if (applications.Items.Count > 0)
                applications.SelectedIndex = 0;
            Changed();
            EditorDialogs.ResumeChildLayouts(this);
            ResumeLayout(true);
        }

        /// <summary>
        /// Builds one cue section: the enable checkbox, a read-only file box, Import, Use built-in
        /// and Preview buttons, and a slider kept in step with the numeric volume. The refresh
        /// closure shows the draft's path for this cue, so it must run after every path change.
        /// </summary>
        private Control SoundEditor(NetworkSoundKind kind, CheckBox enabledCue, NumericUpDown volume)
        {
            bool block = kind == NetworkSoundKind.Blocked;
            TableLayoutPanel section = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top,
                ColumnCount = 1, RowCount = 4, MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 14)
            };
            section.SuspendLayout();
            section.ColumnStyles.Add(new ColumnStyle());
            for (int i = 0; i < 4; i++) {
                section.RowStyles.Add(new RowStyle());
            }
            section.Controls.Add(enabledCue, 0, 0);
            TextBox file = new TextBox { ReadOnly = true, Dock = DockStyle.Top,
                Name = block ? "networkBlockSoundFile" : "networkRestoreSoundFile" };
            Button import = ToolFields.Button(T("导入…", "Import…"));
            Button clear = ToolFields.Button(T("使用内置", "Use built-in"));
            Button preview = ToolFields.Button(T("试听", "Preview"));
            import.Name = block ? "networkBlockSoundImport" : "networkRestoreSoundImport";
            clear.Name = block ? "networkBlockSoundClear" : "networkRestoreSoundClear";
            preview.Name = block ? "networkBlockSoundPreview" : "networkRestoreSoundPreview";
            ToolTip fileInfo = new ToolTip();
            // The tooltip is not a child control, so it is disposed together with the form.
            Disposed += delegate { fileInfo.Dispose(); };
            // An empty path means the built-in cue: the box shows that label, and Use built-in is
            // disabled because there is nothing to clear.
            Action refresh = delegate {
                string selected = block ? draft.BlockSoundPath : draft.RestoreSoundPath;
                file.Text = String.IsNullOrEmpty(selected) ? T("内置音效", "Built-in cue") : FileName(selected);
                fileInfo.SetToolTip(file, selected);
                file.AccessibleDescription = selected;
                clear.Enabled = !String.IsNullOrEmpty(selected);
            };
            refresh();
            section.Controls.Add(file, 0, 1);
            import.Click += delegate {
                using (OpenFileDialog dialog = new OpenFileDialog {
                    Filter = T("PCM WAV 音效 (*.wav)|*.wav", "PCM WAV files (*.wav)|*.wav"),
                    CheckFileExists = true
                }) {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    try {
                        SetSoundFile(kind, dialog.FileName);
                        audioFeedback.Text = "";
                        refresh();
                        Changed();
                    } catch (Exception) {
                        audioFeedback.Text = T("请选择可播放的 8/16 位 PCM WAV 音效。",
                            "Choose a playable 8/16-bit PCM WAV cue.");
                        audioFeedback.ForeColor = Color.Firebrick;
                    }
                }
            };
            // Storing an empty path switches this cue back to the built-in sound.
            clear.Click += delegate {
                if (block) draft.BlockSoundPath = "";
                else draft.RestoreSoundPath = "";
                refresh();
                Changed();
            };
            preview.Click += delegate {
                // Plays a cue built from CaptureOptions, so unsaved volume and file choices are
                // heard. The result is moved onto the UI thread with BeginInvoke; the disposed and
                // handle checks skip it after close, and the catch covers a handle destroyed
                // between the check and the call. An empty error clears the message.
                NetworkSounds.Preview(NetworkSoundCue.From(kind, CaptureOptions()), delegate(string error) {
                    if (IsDisposed || !IsHandleCreated) return;
                    try {
                        BeginInvoke((Action)delegate {
                            if (IsDisposed) return;
                            audioFeedback.Text = error.Length == 0 ? "" :
                                T("音效无法播放，请检查文件是否存在且为 8/16 位 PCM WAV。",
                                    "Could not play cue. Check that the file exists and uses 8/16-bit PCM WAV.");
                            audioFeedback.ForeColor = Color.Firebrick;
                        });
                    } catch (InvalidOperationException) { }
                });
            };
            FlowLayoutPanel actions = ToolFields.Flow(new Control[] { import, clear, preview });
            section.Controls.Add(actions, 0, 2);
            // The slider and the number box update each other; the exchange ends because assigning
            // an unchanged Value raises no further change event.
            TrackBar slider = new TrackBar {
                Minimum = 0, Maximum = 100, Value = (int)volume.Value,
                TickStyle = TickStyle.None, Width = 180, Height = 30, SmallChange = 1, LargeChange = 10,
                Name = block ? "networkBlockVolumeSlider" : "networkRestoreVolumeSlider"
            };
            slider.ValueChanged += delegate { volume.Value = slider.Value; };
            volume.ValueChanged += delegate { slider.Value = (int)volume.Value; };
            section.Controls.Add(ToolFields.Flow(new Control[] {
                new Label { Text = T("音量", "Volume"), AutoSize = true, Margin = new Padding(3, 8, 6, 0) },
                slider, volume, new Label { Text = "%", AutoSize = true, Margin = new Padding(0, 8, 0, 0) }
            }), 0, 3);
            return section;
        }

        /// <summary>
        /// Path.GetFileName can throw ArgumentException on malformed paths; the whole string is
        /// then used as the name.
        /// </summary>
        private static string FileName(string path)
        {
            try { return Path.GetFileName(path); }
            catch (ArgumentException) { return path; }
        }

        /// <summary>
        /// Set whenever list text or the font changes, so LayoutApplications measures again only
        /// when needed.
        /// </summary>
        private bool applicationsWidthDirty = true;

        /// <summary>
        /// Shows the file name followed by the full path, so a long path still starts with a
        /// readable name; "C:\Tools\a.exe" becomes "a.exe   C:\Tools\a.exe", while a bare "a.exe"
        /// is shown once.
        /// </summary>
        private static string ApplicationLabel(string path)
        {
            string name = FileName(path);
            return name == path ? path : name + "   " + path;
        }

        /// <summary>
        /// Sets the item height to the larger of 24 and the font height plus 6 (a 20-pixel font
        /// gives 26), and sets the horizontal extent to the widest label plus 8, so the scrollbar
        /// reaches the end of long paths.
        /// </summary>
        private void LayoutApplications()
        {
            if (!applicationsWidthDirty)
                return;
            applicationsWidthDirty = false;
            applications.ItemHeight = Math.Max(24, applications.Font.Height + 6);
            int width = 0;
            foreach (string item in applications.Items)
                width = Math.Max(width, TextRenderer.MeasureText(ApplicationLabel(item), applications.Font).Width + 8);
            applications.HorizontalExtent = width;
        }

        /// <summary>
        /// Checks the file and does a trial open and close of the native audio; the path reaches
        /// the draft only after both steps return, so a throw leaves the old cue in place.
        /// </summary>
        private void SetSoundFile(NetworkSoundKind kind, string file)
        {
            NetworkCuePlayer.ValidateFile(file);
            NativeNetworkAudio audio = new NativeNetworkAudio();
            string failure = audio.Open(file);
            audio.Close(failure);
            if (kind == NetworkSoundKind.Blocked) draft.BlockSoundPath = file;
            else draft.RestoreSoundPath = file;
        }

        /// <summary>
        /// In append mode the dialog allows several files: a typed path is first saved into the
        /// list, then each chosen file not already listed (ignoring case) is added while the list
        /// has fewer than 16 entries, and the last entry is selected. In replace mode the one
        /// chosen file overwrites the selected entry, or is added and index 0 selected when nothing
        /// is selected.
        /// </summary>
        private void ChooseApplications(bool append)
        {
            using (OpenFileDialog open = new OpenFileDialog {
                Filter = T("应用程序 (*.exe)|*.exe", "Applications (*.exe)|*.exe"),
                CheckFileExists = true, Multiselect = append
            }) {
                if (open.ShowDialog(this) != DialogResult.OK) return;
                applicationsWidthDirty = true;
                loading = true;
                if (append) {
                    if (applications.SelectedIndex >= 0)
                        applications.Items[applications.SelectedIndex] = path.Text.Trim();
                    else if (applications.Items.Count == 0 && path.Text.Trim().Length > 0)
                        applications.Items.Add(path.Text.Trim());
                    foreach (string fileName in open.FileNames) {
                        bool exists = false;
                        foreach (string item in applications.Items)
                            exists |= String.Equals(item, fileName, StringComparison.OrdinalIgnoreCase);
                        if (!exists && applications.Items.Count < 16)
                            applications.Items.Add(fileName);
                    }
                    applications.SelectedIndex = applications.Items.Count - 1;
                }
                else if (applications.SelectedIndex >= 0)
                    applications.Items[applications.SelectedIndex] = open.FileName;
                else {
                    applications.Items.Add(open.FileName);
                    applications.SelectedIndex = 0;
                }
                // The path box is synced while still muted, so the whole pick ends in a single
                // Changed call.
                path.Text = applications.SelectedIndex < 0 ? "" : (string)applications.SelectedItem;
                loading = false;
                Changed();
            }
        }

        /// <summary>
        /// Combines the draft's hotkeys and sound paths with the current control state. The trimmed
        /// path text overrides the selected entry, and with an empty list a non-blank path becomes
        /// the only entry. With entries "a.exe" and "b.exe", index 1 selected and the text " c.exe
        /// ", the list becomes "a.exe" and "c.exe" and ExecutablePath is "a.exe".
        /// </summary>
        private NetworkControlOptions CaptureOptions()
        {
            NetworkControlOptions options = draft.Clone();
            options.Enabled = enabled.Checked;
            options.Mode = mode.SelectedIndex == 1 ? NetworkBlockMode.Computer : NetworkBlockMode.Executable;
            options.ExecutablePaths = new List<string>();
            foreach (string application in applications.Items) options.ExecutablePaths.Add(application);
            if (applications.SelectedIndex >= 0) options.ExecutablePaths[applications.SelectedIndex] = path.Text.Trim();
            else if (options.ExecutablePaths.Count == 0 && path.Text.Trim().Length > 0) options.ExecutablePaths.Add(path.Text.Trim());
            options.ExecutablePath = options.ExecutablePaths.Count == 0 ? "" : options.ExecutablePaths[0];
            options.BlockSound = blockSound.Checked;
            options.RestoreSound = restoreSound.Checked;
            options.BlockSoundVolume = (int)blockVolume.Value;
            options.RestoreSoundVolume = (int)restoreVolume.Value;
            options.Normalize();
            return options;
        }

        /// <summary>
        /// Returns early while loading, and also before the Save button exists, since controls
        /// created earlier in the constructor can raise events before then.
        /// </summary>
        private void Changed()
        {
            if (save == null || loading) return;
            LayoutApplications();
            NetworkControlOptions current = CaptureOptions();
            // In whole-computer mode the application panel is disabled and its row hidden; Replace
            // and Remove need a selected entry.
            applicationPanel.Enabled = mode.SelectedIndex == 0;
            browse.Enabled = removeApplication.Enabled = applications.SelectedIndex >= 0;
            EditorDialogs.RowVisible(scopeFields, applicationsRow, mode.SelectedIndex == 0);
            string error = "";
            // Checks run in order, and the first failure is the message shown: executable paths
            // (only when enabled and limited to applications), then whether both shortcuts are
            // valid, then the caller's validator.
            if (current.Enabled && current.Mode == NetworkBlockMode.Executable) {
                try { NetworkPrivilegeHelper.ValidateExecutables(current.Mode, current.Targets()); }
                catch (Exception) {
                    error = T("点击“添加程序”选择要断网的程序，或修正所选路径。", "Click Add apps to select applications, or correct the selected path.");
                }
            }
            if (error.Length == 0 && (!ToolFields.ValidShortcut(draft.BlockHotkey) || !ToolFields.ValidShortcut(draft.RestoreHotkey)))
                error = T("请选择包含普通键的键盘组合键。", "Choose a keyboard shortcut that includes a regular key.");
            // The caller's validator sees the full snapshot; an empty string from it means the
            // settings are acceptable.
            if (error.Length == 0 && validate != null) error = validate(current);
            feedback.Text = error;
            feedback.ForeColor = Color.Firebrick;
            save.Enabled = error.Length == 0;
            // Counted from the captured list, so a typed path in an empty list already counts as
            // one.
            count.Text = current.ExecutablePaths.Count + " / 16";
            // Compares the formatted text of the two shortcuts; when they match, the hint explains
            // that one key toggles between block and restore.
            bool sameShortcut = current.BlockShortcut != null && current.RestoreShortcut != null &&
                InputNames.FormatTrigger(current.BlockShortcut) == InputNames.FormatTrigger(current.RestoreShortcut);
            shortcutHint.Text = sameShortcut
                ? T("两个快捷键相同：按一次断开，再按一次恢复。", "Same shortcut: press once to block, again to restore.")
                : T("断开与恢复分别使用上面的快捷键。", "Use the separate shortcuts above to block and restore traffic.");
        }
    }
}
