using System;
using System.Drawing;
using System.Windows.Forms;

namespace InputStitch
{
    public partial class MainForm
    {
        /// <summary>
        /// The editor is unsafe to send input into while one of this window's dialogs is open, or
        /// while this program owns the foreground and a registered control has the focus: a
        /// macro's keys would type into it or press it. Runs then pause and triggers are refused.
        /// runStarting reports the pause in the status line when a run has just started.
        /// </summary>
        private void UpdateUiSafetyPauseState(bool runStarting)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke((MethodInvoker)delegate { UpdateUiSafetyPauseState(runStarting); }); } catch { }
                return;
            }
            string reason = "";
            if (!shutdownStarted)
            {
                if (uiSafetyModalDepth > 0)
                {
                    reason = "对话框已打开";
                }
                else if (ContainsFocus && IsActivatorOwnWindowForeground())
                {
                    Control focused = ActiveControl;
                    while (focused is ContainerControl && ((ContainerControl)focused).ActiveControl != null)
                        focused = ((ContainerControl)focused).ActiveControl;
                    for (Control c = focused; c != null && reason.Length == 0; c = c.Parent)
                    {
                        string label;
                        if (uiSafetyControls.TryGetValue(c, out label)) reason = label;
                    }
                }
            }
            uiSafetyPauseReason = reason;
            uiSafetyPauseRequested = reason.Length != 0;
            if (reason.Length != 0 && reason != lastUiSafetyHint && (runStarting || HasWorkerBackedRuns()))
                SetStatusSafe(Localizer.IsEnglish
                    ? "Macros are paused while InputStitch is in use (" + Localizer.Dynamic(reason) + "). Click an empty area or switch windows to continue."
                    : "提示：InputStitch 正在使用中（" + reason + "），宏已暂停；点击空白处或切换窗口后继续。");
            lastUiSafetyHint = reason;
        }

        /// <summary>
        /// Marks a control whose focus makes the editor unsafe, with the words naming what it
        /// edits; focus moving in or out re-evaluates the pause.
        /// </summary>
        private void RegisterUiSafetyControl(Control control, string label)
        {
            if (control == null) return;
            uiSafetyControls[control] = label ?? "";
            control.Enter += delegate { UpdateUiSafetyPauseState(false); };
            control.Leave += delegate { UpdateUiSafetyPauseState(false); };
        }

        /// <summary>
        /// Gives every non-interactive area under root (the window, panels, layouts, group boxes
        /// and plain labels) the click that takes the focus out of the editor.
        /// </summary>
        private void RegisterSafeBackgroundClicks(Control root, MouseEventHandler click)
        {
            if (root == null) return;
            bool background = root is Form || root is Panel || root is TableLayoutPanel || root is FlowLayoutPanel
                || root is GroupBox || root is SplitContainer || (root is Label && !(root is LinkLabel));
            if (background && !(root is InputSinkControl)) root.MouseDown += click;
            foreach (Control child in root.Controls) RegisterSafeBackgroundClicks(child, click);
        }

        /// <summary>
        /// Drops physical keys the hooks still think are held but Windows reports up, after a
        /// focus change or a stop. Repairs are traced every time and logged at most once a
        /// minute.
        /// </summary>
        private void ReconcileHookState(string reason)
        {
            HookManager current = hooks;
            if (current == null || IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke((MethodInvoker)delegate { ReconcileHookState(reason); }); } catch { }
                return;
            }
            int repaired = current.ReconcilePhysicalState();
            if (repaired == 0) return;
            runtimeTrace.Add("input-state-repair", (reason ?? "unknown") + "; repaired=" + repaired);
            pendingInputStateRepairLogCount += repaired;
            DateTime now = DateTime.UtcNow;
            if (now - lastInputStateRepairLogUtc < TimeSpan.FromMinutes(1)) return;
            AppLog.Write("Repaired stale physical input state: " + pendingInputStateRepairLogCount + " entr(ies); last reason " + reason
                + "; total " + current.StaleStateRepairCount + " (was " + lastLoggedInputStateRepairCount + ")");
            lastLoggedInputStateRepairCount = current.StaleStateRepairCount;
            pendingInputStateRepairLogCount = 0;
            lastInputStateRepairLogUtc = now;
        }

        /// <summary>
        /// The next input pressed becomes the emergency stop key; Esc cancels.
        /// </summary>
        private void BeginPanicTriggerCapture()
        {
            CancelCapture();
            captureMode = CaptureMode.PanicTrigger;
            pendingModifierCapture = null;
            if (panicMenuItem != null)
                panicMenuItem.Text = EditorDialogs.T("请按新的紧急停止键…（Esc 取消）", "Press the new Emergency Stop hotkey… (Esc cancels)");
            statusLabel.Text = EditorDialogs.T("状态：请按下新的紧急停止键（Esc 取消）", "Status: Press the new Emergency Stop hotkey (Esc cancels)");
            UpdateUiSafetyPauseState(false);
        }

        private void BuildTrayIcon()
        {
            trayMenu = new ContextMenuStrip();
            trayShowMenuItem = new ToolStripMenuItem();
            trayShowMenuItem.Click += delegate { RestoreFromTray(); };
            trayPanicMenuItem = new ToolStripMenuItem();
            trayPanicMenuItem.Click += delegate { EmergencyStop("tray"); };
            traySuspendMenuItem = new ToolStripMenuItem();
            // The tray item follows the gear menu's pause item, which owns the state.
            traySuspendMenuItem.Click += delegate
            {
                if (suspendTriggersMenuItem != null) suspendTriggersMenuItem.Checked = !manualTriggerSuspend;
                else manualTriggerSuspend = !manualTriggerSuspend;
                UpdateTrayMenuChecks();
            };
            trayExitMenuItem = new ToolStripMenuItem();
            trayExitMenuItem.Click += delegate { Close(); };
            trayMenu.Items.AddRange(new ToolStripItem[] { trayShowMenuItem, trayPanicMenuItem, traySuspendMenuItem, new ToolStripSeparator(), trayExitMenuItem });
            EditorTheme.Menu(trayMenu, Font);
            trayIcon = new NotifyIcon();
            trayIcon.Icon = Icon ?? SystemIcons.Application;
            trayIcon.Text = "InputStitch";
            trayIcon.ContextMenuStrip = trayMenu;
            trayIcon.DoubleClick += delegate { RestoreFromTray(); };
            trayIcon.Visible = true;
            RefreshMenuLanguage();
            UpdateTrayMenuChecks();
        }

        private void RestoreFromTray()
        {
            Show();
            ShowInTaskbar = true;
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        private void UpdateTrayMenuChecks()
        {
            if (traySuspendMenuItem != null) traySuspendMenuItem.Checked = manualTriggerSuspend;
        }

        /// <summary>
        /// Minimizing goes to the tray when that is chosen; the tray icon brings the window back.
        /// </summary>
        private void MainForm_Resize(object sender, EventArgs e)
        {
            if (WindowState != FormWindowState.Minimized || config == null || !config.MinimizeToTray || trayIcon == null) return;
            Hide();
            ShowInTaskbar = false;
        }

        /// <summary>
        /// Shows, moves or hides the crosshair overlay as the options say; the controller is made
        /// the first time the overlay is wanted.
        /// </summary>
        private void ApplyCrosshair()
        {
            if (IsDisposed || config == null || config.Crosshair == null) return;
            if (crosshairController == null)
            {
                if (!config.Crosshair.Enabled || !config.Crosshair.Visible) return;
                crosshairController = new CrosshairController(this);
            }
            crosshairController.Apply(config.Crosshair);
        }

        private void DisposeCrosshair()
        {
            CrosshairController controller = crosshairController;
            crosshairController = null;
            if (controller != null) controller.Dispose();
        }
    }
}
