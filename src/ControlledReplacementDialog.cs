using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace InputStitch
{
    /// <summary>
    /// The takeover window of the tools menu: lists the controllers that discovery and the hiding
    /// driver know, starts takeover on the checked ones, stops it, and shows the virtual pad, the
    /// router and the last result.
    /// </summary>
    internal sealed class ControlledReplacementDialog : Form
    {
        private readonly IDeviceHidingBackend backend;
        private readonly Func<int> ownSlot;
        private readonly Func<bool> virtualConnected;
        private readonly Func<string> virtualType;
        private readonly Func<bool> routerReady;
        private readonly Func<bool> active;
        private readonly Func<IEnumerable<GamingDeviceDescriptor>, ControlledReplacementResult> begin;
        private readonly Func<ControlledReplacementResult> stop;
        private readonly EditorCheckedListBox devices;
        private readonly Label status;
        private readonly Label message;
        private readonly Button start;
        private readonly Button stopButton;
        private readonly Button refresh;
        /// <summary>
        /// Row i of the checked list is listed[i]; start and RefreshDevices read checks through
        /// this, so both must be replaced together.
        /// </summary>
        private List<GamingDeviceDescriptor> listed = new List<GamingDeviceDescriptor>();

        internal ControlledReplacementDialog(IDeviceHidingBackend backend, Func<int> ownSlot, Func<bool> virtualConnected, Func<string> virtualType, Func<bool> routerReady, Func<bool> active, Func<IEnumerable<GamingDeviceDescriptor>, ControlledReplacementResult> begin, Func<ControlledReplacementResult> stop)
        {
            this.backend = backend;
            this.ownSlot = ownSlot;
            this.virtualConnected = virtualConnected;
            this.virtualType = virtualType;
            this.routerReady = routerReady;
            this.active = active;
            this.begin = begin;
            this.stop = stop;
            SuspendLayout();
            Text = T("手柄接管（实验性）", "Controller takeover (experimental)");
            Font = EditorTheme.BodyFont();
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            ClientSize = new Size(720, 460);
            MinimumSize = new Size(600, 400);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            TableLayoutPanel body = new TableLayoutPanel { ColumnCount = 1, RowCount = 4 };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            status = new Label { Name = "takeoverStatus", AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(3, 4, 3, 8) };
            body.Controls.Add(status, 0, 0);
            body.Controls.Add(new Label { Text = T("勾选要接管的手柄：", "Check the controllers to take over:"), AutoSize = true, Dock = DockStyle.Fill, ForeColor = EditorTheme.Muted, Margin = new Padding(3, 4, 3, 4) }, 0, 1);
            devices = new EditorCheckedListBox { Name = "takeoverDevices", Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
            body.Controls.Add(devices, 0, 2);
            message = new Label { Name = "takeoverMessage", AutoSize = true, Dock = DockStyle.Fill, ForeColor = EditorTheme.Muted, Margin = new Padding(3, 8, 3, 4) };
            body.Controls.Add(message, 0, 3);
            start = EditorDialogs.Button(T("开始接管", "Start takeover"), DialogResult.None);
            start.Name = "takeoverStart";
            // The result shows before the list reloads. ShowResult also refreshes the state, which
            // locks or unlocks the list for the new takeover state.
            start.Click += delegate { ShowResult(begin(devices.CheckedIndices.Cast<int>().Select(i => listed[i]).ToList())); RefreshDevices(); };
            stopButton = EditorDialogs.Button(T("停止接管", "Stop takeover"), DialogResult.None);
            stopButton.Name = "takeoverStop";
            // A refresh after stopping shows what the driver still hides, checked.
            stopButton.Click += delegate { ShowResult(stop()); RefreshDevices(); };
            refresh = EditorDialogs.Button(T("刷新", "Refresh"), DialogResult.None);
            // Refresh reloads devices and status only; it leaves the last result message as it is.
            refresh.Click += delegate { RefreshDevices(); RefreshState(); };
            Button close = EditorDialogs.Button(T("关闭", "Close"), DialogResult.Cancel);
            CancelButton = close;
            EditorDialogs.Frame(this, body, EditorDialogs.Actions(close, stopButton, start, refresh),
                T("接管会对其他程序隐藏所选手柄，并通过位于 XInput 0 号槽位的 InputStitch 虚拟 Xbox 手柄转发它们。需要先开启“手柄汇总”；停止接管或程序退出时恢复原手柄。",
                  "Takeover hides the chosen controllers from other programs and routes them through the InputStitch virtual Xbox controller on XInput slot 0. Controller merging must be on first; stopping takeover or exiting restores the original controllers."), null);
            EditorTheme.Primary(start, false);
            RefreshDevices();
            RefreshState();
            EditorDialogs.PrepareWindow(this);
            ResumeLayout(true);
        }

        private static string T(string zh, string en)
        {
            return EditorDialogs.T(zh, en);
        }

        /// <summary>
        /// The controllers discovery finds and those the hiding driver already hides, one row an
        /// instance path.
        /// </summary>
        private void RefreshDevices()
        {
            // Checks survive a refresh, and what the driver hides shows checked, so a running
            // takeover shows its controllers.
            HashSet<string> checkedPaths = new HashSet<string>(backend.ListHiddenDevices() ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            // Checked rows must be read before listed and the rows are replaced, while their
            // indices still match.
            foreach (int index in devices.CheckedIndices) checkedPaths.Add(listed[index].DeviceInstancePath);
            // The composite lists a device two sources know once, and leaves a failing source out.
            listed = new CompositeGamingDeviceDiscovery(new WindowsXusbGamingDeviceDiscovery(), new HidHideGamingDeviceDiscovery(backend)).Discover()
                .Where(d => !string.IsNullOrWhiteSpace(d.DeviceInstancePath))
                .ToList();
            devices.Items.Clear();
            foreach (GamingDeviceDescriptor device in listed)
            {
                string name = string.IsNullOrWhiteSpace(device.Description) ? device.Product : device.Description;
                // The instance path is shown because two controllers of one model share a name.
                devices.Items.Add((string.IsNullOrWhiteSpace(name) ? T("手柄", "Controller") : name) + "  ·  " + device.DeviceInstancePath,
                    checkedPaths.Contains(device.DeviceInstancePath));
            }
            // Mono's list does not repaint the checks of refilled rows, which then look unchecked
            // while a start would take them over.
            devices.Invalidate();
        }

        private void RefreshState()
        {
            bool connected = virtualConnected();
            bool on = active();
            status.Text = T("虚拟手柄：", "Virtual controller: ")
                + (connected ? virtualType() + " · XInput " + ownSlot() : T("未连接", "not connected"))
                + "    " + T("手柄汇总：", "Controller merging: ") + (routerReady() ? T("就绪", "ready") : T("未就绪", "not ready"))
                + "    " + T("接管：", "Takeover: ") + (on ? T("进行中", "active") : T("关闭", "off"))
                + (backend.IsAvailable ? "" : "    " + T("HidHide 驱动不可用", "HidHide driver unavailable"));
            // While takeover runs only stop is offered, and the list is locked, so the checks keep
            // showing the controllers in use.
            start.Enabled = !on;
            stopButton.Enabled = on;
            devices.Enabled = !on;
        }

        private void ShowResult(ControlledReplacementResult result)
        {
            message.Text = result == null ? "" : StateText(result.State) + " · " + result.Message;
            // Active and Idle are normal outcomes and show muted; every other state shows in red.
            message.ForeColor = result != null && (result.State == ControlledReplacementState.Active || result.State == ControlledReplacementState.Idle) ? EditorTheme.Muted : Color.Firebrick;
            RefreshState();
        }

        private static string StateText(ControlledReplacementState state)
        {
            switch (state)
            {
                case ControlledReplacementState.Active: return T("接管中", "Active");
                case ControlledReplacementState.Idle: return T("已停止", "Stopped");
                case ControlledReplacementState.BackendUnavailable: return T("隐藏驱动不可用", "Hiding driver unavailable");
                case ControlledReplacementState.RouterNotReady: return T("手柄汇总未就绪", "Merging not ready");
                case ControlledReplacementState.NoSourceDevices: return T("没有来源手柄", "No source controller");
                case ControlledReplacementState.ElevationRequired: return T("需要管理员权限", "Administrator required");
                case ControlledReplacementState.SlotAcquisitionFailed: return T("未能取得 XInput 0 号槽位", "Slot acquisition failed");
                // Covers Failed and any state not named above.
                default: return T("失败", "Failed");
            }
        }
    }
}
