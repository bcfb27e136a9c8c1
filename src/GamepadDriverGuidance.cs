using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace InputStitch
{
    // Explains virtual gamepad connection failures and offers to open the official ViGEmBus
    // download page.
    public static class GamepadDriverGuidance
    {
        public static void Show(IWin32Window owner, GamepadOutputException error)
        {
            // When output is disabled, the user gets settings advice only. No driver download is
            // offered.
            if (error != null && error.FailureKind == GamepadFailureKind.OutputDisabled)
            {
                LocalizedMessageBox.Show(owner, error.Message + "\r\n\r\n" +
                    (Localizer.IsEnglish ? "Choose Xbox 360 or PS4 / DualShock 4 in Settings if you want to use virtual-controller output." : "如果要使用虚拟手柄输出，请在设置中改选 Xbox 360 或 PS4 / DualShock 4。"),
                    "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string cause = error == null ? Localizer.T("驱动检测失败") : error.Message;
            string message = cause + "\r\n\r\n" +
                Localizer.T("虚拟手柄需要 ViGEmBus 驱动。该上游项目已停止维护；InputStitch 不会静默安装驱动，只会打开原作者的官方 GitHub 下载页。") + "\r\n\r\n" +
                Localizer.T("安装完成后请重启 InputStitch。是否打开官方下载页？");

            DialogResult choice = LocalizedMessageBox.Show(owner, message, Localizer.T("驱动检测失败"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (choice != DialogResult.Yes) return;

            // The page may fail to open when no shell handler is available. The address is then
            // shown so the user can copy it.
            try
            {
                Process.Start(new ProcessStartInfo("https://github.com/nefarius/ViGEmBus/releases/latest") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLog.Write("Could not open official ViGEmBus release page", ex);
                LocalizedMessageBox.Show(owner, "https://github.com/nefarius/ViGEmBus/releases/latest", "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
