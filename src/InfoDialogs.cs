using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace InputStitch
{
    /// <summary>
    /// The program's name and version, with the project page, the latest release and the
    /// gamepad driver's download page.
    /// </summary>
    internal sealed class AboutForm : Form
    {
        private static string T(string zh, string en) { return EditorDialogs.T(zh, en); }

        internal AboutForm()
        {
            SuspendLayout();
            Font = EditorTheme.BodyFont();
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            Text = T("关于 ", "About ") + AppInfo.ProductName;
            ClientSize = new Size(620, 420);
            MinimumSize = new Size(480, 360);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;

            Panel body = new Panel { Dock = DockStyle.Fill };
            TableLayoutPanel fields = ToolFields.Page(body);
            Label name = new Label { Text = AppInfo.ProductName + " " + AppInfo.Version, AutoSize = true, Name = "versionLabel",
                Font = new Font(Font.FontFamily, Font.Size + 4, FontStyle.Bold) };
            ToolFields.Row(fields, "", name);
            ToolFields.Row(fields, "", ToolFields.Help(T("键鼠与手柄宏工具", "Keyboard, mouse and gamepad macros")));
            ToolFields.Row(fields, T("项目主页", "Project"), Link(AppInfo.ProjectUrl));
            ToolFields.Row(fields, T("最新版本", "Latest release"), Link(AppInfo.LatestReleaseUrl));
            ToolFields.Row(fields, T("手柄驱动", "Gamepad driver"), Link(AppInfo.ViGEmBusReleaseUrl));
            ToolFields.Row(fields, "", ToolFields.Help(T(
                "虚拟手柄需要 ViGEmBus 驱动；未安装时键盘和鼠标功能仍可使用。",
                "The virtual gamepad needs the ViGEmBus driver; keyboard and mouse features work without it.")));

            Button close = EditorDialogs.Button(T("关闭", "Close"), DialogResult.OK);
            AcceptButton = close;
            CancelButton = close;
            EditorDialogs.Frame(this, body, EditorDialogs.Actions(close), T("版本与链接", "Version and links"), null);
            EditorDialogs.ResumeChildLayouts(this);
            ResumeLayout(true);
        }

        /// <summary>
        /// A link that opens its address in the browser; where none can be started, the address
        /// is shown so it can be copied.
        /// </summary>
        private LinkLabel Link(string url)
        {
            LinkLabel link = new LinkLabel { Text = url, AutoSize = true, LinkColor = EditorTheme.Accent };
            link.LinkClicked += delegate
            {
                try
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    AppLog.Write("Open link failed", ex);
                    LocalizedMessageBox.Show(this, url, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            return link;
        }
    }

    /// <summary>
    /// A read-only text window over text that is read again while it is open, so a modeless one
    /// follows the runtime; the text can be copied.
    /// </summary>
    internal sealed class DiagnosticsForm : Form
    {
        private readonly Func<string> source;
        private readonly TextBox textBox;
        private readonly Timer refreshTimer;

        private static string T(string zh, string en) { return EditorDialogs.T(zh, en); }

        internal DiagnosticsForm(Func<string> text)
        {
            SuspendLayout();
            source = text;
            Font = EditorTheme.BodyFont();
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            Text = T("InputStitch - 诊断信息", "InputStitch - Diagnostics");
            ClientSize = new Size(760, 560);
            MinimumSize = new Size(520, 360);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;

            textBox = new TextBox
            {
                Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both,
                Dock = DockStyle.Fill, BackColor = Color.White, Name = "diagnosticsText",
                Font = new Font(FontFamily.GenericMonospace, Font.Size)
            };
            Button copy = EditorDialogs.Button(T("复制", "Copy"), DialogResult.None);
            copy.Click += delegate
            {
                ReadText();
                try { Clipboard.SetText(textBox.Text.Length == 0 ? " " : textBox.Text); }
                catch (Exception ex) { AppLog.Write("Copy diagnostics failed", ex); }
            };
            Button reread = EditorDialogs.Button(T("刷新", "Refresh"), DialogResult.None);
            reread.Name = "refreshButton";
            reread.Click += delegate { ReadText(); };
            Button close = EditorDialogs.Button(T("关闭", "Close"), DialogResult.Cancel);
            // Close also closes the modeless window, which has no modal result to end it.
            close.Click += delegate { Close(); };
            CancelButton = close;
            EditorDialogs.Frame(this, textBox, EditorDialogs.Actions(close, copy, reread),
                T("只读；可复制后附在问题反馈中。", "Read-only; copy it into a bug report."), null);
            // The caption row shows the window title, which callers set after construction.
            TextChanged += delegate
            {
                EditorIntro intro = Controls.Find("dialogShell", false).Length == 0 ? null
                    : Controls.Find("dialogShell", false)[0].Controls[0] as EditorIntro;
                if (intro != null) intro.Text = Text;
            };
            refreshTimer = new Timer { Interval = 1000 };
            refreshTimer.Tick += delegate { ReadText(); };
            // The text box takes the focus, which would select the whole text.
            Shown += delegate { textBox.Select(0, 0); refreshTimer.Start(); };
            FormClosed += delegate { refreshTimer.Stop(); };
            ReadText();
            EditorDialogs.ResumeChildLayouts(this);
            ResumeLayout(true);
        }

        /// <summary>
        /// Reads the text again; an unchanged text is not set, so the caret and scroll position
        /// stay where the reader left them.
        /// </summary>
        private void ReadText()
        {
            string text;
            try
            {
                text = source == null ? "" : (source() ?? "");
            }
            catch (Exception ex)
            {
                AppLog.Write("Diagnostics text failed", ex);
                text = T("读取失败：", "Could not read: ") + ex.Message;
            }
            text = text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            if (textBox.Text != text) textBox.Text = text;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) refreshTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
