using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace InputStitch
{
    /// <summary>
    /// Runs update checks for the main window: the network work runs off the UI thread, results
    /// come back to the status label and message boxes, an update is installed only when the user
    /// agrees, and the program starts again from the installed file.
    /// </summary>
    internal sealed class UpdateUiCoordinator
    {
        private readonly Form window;
        private readonly Label statusLabel;
        private readonly Action<string> stopMacros;
        private readonly Action saveConfig;
        private readonly UpdateManager manager;
        // Only the UI thread reads and sets this, so a second request while one runs is dropped.
        private bool busy;

        internal UpdateUiCoordinator(Form window, Label statusLabel, Action<string> stopMacros, Action saveConfig)
        {
            this.window = window;
            this.statusLabel = statusLabel;
            this.stopMacros = stopMacros;
            this.saveConfig = saveConfig;
            manager = new UpdateManager(Application.ExecutablePath, new UpdateFiles());
        }

        /// <summary>
        /// An automatic check says nothing when this version is current or no server answers; a
        /// check the user asked for reports every outcome.
        /// </summary>
        internal void CheckForUpdatesAsync(IWin32Window owner, bool automatic)
        {
            if (busy) return;
            busy = true;
            if (!automatic) SetStatus(Localizer.IsEnglish ? "Checking for updates..." : "正在检查更新…");
            Task.Run(() => manager.CheckForUpdate()).ContinueWith(check => OnUiThread(() =>
            {
                if (check.IsFaulted)
                {
                    busy = false;
                    Exception error = check.Exception.GetBaseException();
                    AppLog.Write("Update check failed", error);
                    if (automatic) return;
                    SetStatus(Localizer.IsEnglish ? "Update check failed." : "检查更新失败。");
                    LocalizedMessageBox.Show(owner, (Localizer.IsEnglish ? "Could not check for updates: " : "无法检查更新：") + error.Message,
                        "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (check.Result == null)
                {
                    busy = false;
                    if (automatic) return;
                    SetStatus((Localizer.IsEnglish ? "InputStitch is up to date: " : "InputStitch 已是最新版本：") + AppInfo.Version);
                    LocalizedMessageBox.Show(owner, (Localizer.IsEnglish ? "InputStitch is up to date: " : "InputStitch 已是最新版本：") + AppInfo.Version,
                        "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    OfferInstall(owner, check.Result);
                }
            }));
        }

        private void OfferInstall(IWin32Window owner, UpdateManifest manifest)
        {
            SetStatus((Localizer.IsEnglish ? "New version available: " : "发现新版本：") + manifest.Version);
            string question = Localizer.IsEnglish
                ? "InputStitch " + manifest.Version + " is available (this is " + AppInfo.Version + "). Download and install it now? Running macros stop, and InputStitch starts again after the install."
                : "InputStitch " + manifest.Version + " 已发布（当前为 " + AppInfo.Version + "）。现在下载并安装吗？正在运行的宏将停止，安装后 InputStitch 会重新启动。";
            if (LocalizedMessageBox.Show(owner, question, "InputStitch", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                busy = false;
                return;
            }
            // Macros stop and the settings are saved first, so the configuration backup taken by
            // the install holds them.
            stopMacros("update-install");
            saveConfig();
            SetStatus(Localizer.IsEnglish ? "Downloading the update..." : "正在下载更新…");
            Task.Run(() => manager.Install(manifest)).ContinueWith(install => OnUiThread(() =>
            {
                busy = false;
                if (install.IsFaulted)
                {
                    Exception error = install.Exception.GetBaseException();
                    AppLog.Write("Update install failed", error);
                    SetStatus(Localizer.IsEnglish ? "Update failed; nothing was replaced." : "更新失败，未替换任何文件。");
                    LocalizedMessageBox.Show(owner, (Localizer.IsEnglish ? "The update could not be installed: " : "无法安装更新：") + error.Message,
                        "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                string installed = install.Result.InstalledPath;
                SetStatus((Localizer.IsEnglish ? "Update installed; restarting: " : "更新已安装，正在重新启动：") + manifest.Version);
                try
                {
                    Process.Start(new ProcessStartInfo(installed) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(installed) });
                }
                catch (Exception e)
                {
                    // The install stands; only the new start failed, so the user starts it.
                    AppLog.Write("Updated program could not be started: " + installed, e);
                    LocalizedMessageBox.Show(owner, (Localizer.IsEnglish ? "The update is installed. Start InputStitch again from: " : "更新已安装。请从此处重新启动 InputStitch：") + installed,
                        "InputStitch", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                // Under Mono, Application.Exit inside a dialog's message loop (the settings'
                // check) ends only that loop and leaves this process running beside the new one,
                // so that dialog is closed first and the exit waits for the main loop's idle.
                Form dialog = owner as Form;
                if (dialog == null || !dialog.Modal) { Application.Exit(); return; }
                EventHandler exit = null;
                exit = delegate { Application.Idle -= exit; Application.Exit(); };
                dialog.FormClosed += delegate { Application.Idle += exit; };
                dialog.Close();
            }));
        }

        private void OnUiThread(Action action)
        {
            if (!window.IsDisposed) window.BeginInvoke(action);
        }

        private void SetStatus(string text)
        {
            statusLabel.Text = text;
        }
    }
}
