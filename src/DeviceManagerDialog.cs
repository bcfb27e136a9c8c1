using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace InputStitch
{
    /// <summary>
    /// Lists the controllers the device identity service knows: their stable keys (which macro
    /// conditions and the router's source policy name), role, XInput slot, hardware identity and
    /// when they were first and last seen. It reads the inventory through the refresh callback
    /// when it opens and whenever Refresh is pressed.
    /// </summary>
    internal sealed class DeviceManagerDialog : Form
    {
        private readonly Func<DeviceInventorySnapshot> refresh;
        private readonly DataGridView grid;
        private readonly Label summary;

        internal DeviceManagerDialog(Func<DeviceInventorySnapshot> refresh)
        {
            this.refresh = refresh;
            Font = EditorTheme.BodyFont();
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Text = EditorDialogs.T("设备管理器", "Device Manager");
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ClientSize = new Size(980, 460);
            MinimumSize = new Size(720, 360);

            grid = new DataGridView
            {
                Name = "deviceGrid",
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells,
                BorderStyle = BorderStyle.None
            };
            foreach (string column in new[]
            {
                EditorDialogs.T("名称", "Name"), EditorDialogs.T("设备键", "Device key"), EditorDialogs.T("角色", "Role"),
                EditorDialogs.T("槽位", "Slot"), EditorDialogs.T("状态", "State"), EditorDialogs.T("来源", "Source"),
                "VID/PID", EditorDialogs.T("首次发现", "First seen"), EditorDialogs.T("最近发现", "Last seen"),
                EditorDialogs.T("实例路径", "Instance path")
            })
            {
                grid.Columns.Add(column, column);
            }
            summary = new Label { Name = "deviceSummary", AutoSize = true, Dock = DockStyle.Bottom, Padding = new Padding(0, 6, 0, 0) };
            Panel body = new Panel();
            body.Controls.Add(grid);
            grid.Dock = DockStyle.Fill;
            body.Controls.Add(summary);

            Button refreshButton = EditorDialogs.Button(EditorDialogs.T("刷新", "Refresh"), DialogResult.None);
            refreshButton.Name = "deviceRefresh";
            refreshButton.Click += delegate { Reload(); };
            Button close = EditorDialogs.Button(EditorDialogs.T("关闭", "Close"), DialogResult.Cancel);
            CancelButton = close;
            EditorDialogs.Frame(this, body, EditorDialogs.Actions(refreshButton, close),
                EditorDialogs.T("程序识别到的手柄及其设备键。设备键在重新连接和重启后保持不变，可用于宏条件和手柄汇总的来源筛选。",
                    "Controllers the program has identified, with their device keys. A key stays the same across reconnects and restarts; macro conditions and the controller merge's source filter use it."), null);
            EditorDialogs.PrepareWindow(this);
            Reload();
        }

        /// <summary>
        /// A failed refresh keeps the rows already shown and says why in the summary line.
        /// </summary>
        private void Reload()
        {
            DeviceInventorySnapshot snapshot;
            try
            {
                snapshot = refresh == null ? null : refresh();
            }
            catch (Exception ex)
            {
                AppLog.Write("Device manager refresh failed", ex);
                summary.Text = EditorDialogs.T("刷新失败：", "Refresh failed: ") + ex.Message;
                return;
            }
            grid.Rows.Clear();
            if (snapshot == null)
            {
                summary.Text = EditorDialogs.T("设备身份服务不可用。", "Device identity is unavailable.");
                return;
            }
            foreach (DeviceInventoryItem item in snapshot.Items)
            {
                grid.Rows.Add(
                    item.DisplayName,
                    item.DeviceKey,
                    RoleText(item.Role),
                    item.XInputSlot < 0 ? "—" : (item.XInputSlot + 1).ToString(CultureInfo.InvariantCulture),
                    item.Present ? EditorDialogs.T("已连接", "Connected") : EditorDialogs.T("未连接", "Not connected"),
                    item.Provider,
                    item.Vid.Length == 0 ? "" : item.Vid + "/" + item.Pid,
                    Time(item.FirstSeenUtc),
                    Time(item.LastSeenUtc),
                    item.DeviceInstancePath);
            }
            summary.Text = string.Format(CultureInfo.InvariantCulture, EditorDialogs.T("{0} 个设备 · 拓扑 {1}{2} · 发现：{3} · 登记：{4}", "{0} devices · topology {1}{2} · discovery: {3} · registry: {4}"),
                snapshot.Items.Count, snapshot.XInputTopologyVersion,
                snapshot.XInputTopologyStable ? "" : EditorDialogs.T("（槽位无法对应）", " (slots not matched)"),
                snapshot.DiscoveryStatus, snapshot.RegistryStatus);
        }

        private static string RoleText(DeviceInventoryRole role)
        {
            switch (role)
            {
                case DeviceInventoryRole.PhysicalController: return EditorDialogs.T("实体手柄", "Physical controller");
                case DeviceInventoryRole.SdlController: return EditorDialogs.T("SDL3 手柄", "SDL3 controller");
                case DeviceInventoryRole.HiddenController: return EditorDialogs.T("已隐藏的手柄", "Hidden controller");
                case DeviceInventoryRole.VirtualOutput: return EditorDialogs.T("本程序的虚拟手柄", "InputStitch virtual pad");
                default: return EditorDialogs.T("曾识别", "Known earlier");
            }
        }

        private static string Time(DateTime utc)
        {
            return utc == DateTime.MinValue ? "" : utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
