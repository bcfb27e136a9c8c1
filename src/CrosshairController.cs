using System;
using System.Drawing;
using System.Windows.Forms;

namespace InputStitch
{
    /// <summary>
    /// Shows the crosshair that CrosshairRenderer draws in a click-through, top-most window
    /// centred on the chosen monitor at the configured offset. All members run on the owner's UI
    /// thread; the owner also receives display changes so the crosshair follows a resolution or
    /// layout change.
    /// </summary>
    internal sealed class CrosshairController : IDisposable
    {
        private readonly Control dispatcher;
        private CrosshairOptions options = new CrosshairOptions();
        private CrosshairOverlay window;
        private bool disposed;

        internal CrosshairController(Control owner)
        {
            dispatcher = owner;
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += DisplaysChanged;
        }

        internal void Apply(CrosshairOptions value)
        {
            if (disposed) return;
            // A normalized copy, so a caller changing its options afterwards cannot move the
            // overlay; null means defaults.
            options = (value ?? new CrosshairOptions()).Clone();
            options.Normalize();
            // Zero opacity counts as hidden, as it does for the timer.
            if (!options.Enabled || !options.Visible || options.Opacity == 0)
            {
                if (window != null) window.Hide();
                return;
            }
            Screen screen = null;
            // An unknown or empty device name (a monitor since unplugged) falls back to the
            // primary screen, as the settings dialog says.
            foreach (Screen candidate in Screen.AllScreens)
            {
                if (string.Equals(candidate.DeviceName, options.MonitorDevice, StringComparison.OrdinalIgnoreCase)) screen = candidate;
            }
            if (screen == null) screen = Screen.PrimaryScreen;
            if (screen == null) return;
            if (window == null) window = new CrosshairOverlay();
            Bitmap frame = CrosshairRenderer.Render(options);
            Point center = CrosshairRenderer.Center(screen.Bounds, options);
            // The bitmap's side is odd, so its middle pixel lands on the centre point.
            window.Present(frame, new Point(center.X - frame.Width / 2, center.Y - frame.Height / 2), options.Opacity);
        }

        private void DisplaysChanged(object sender, EventArgs e)
        {
            // SystemEvents fires on another thread, so the new placement is worked out on the
            // owner's thread, and only while it has a live handle.
            if (disposed || dispatcher == null || !dispatcher.IsHandleCreated || dispatcher.IsDisposed) return;
            try
            {
                dispatcher.BeginInvoke((MethodInvoker)delegate { Apply(options); });
            }
            catch (InvalidOperationException)
            {
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // The static SystemEvents handler would otherwise keep this instance alive.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= DisplaysChanged;
            if (window != null)
            {
                window.Dispose();
                window = null;
            }
        }

        /// <summary>
        /// A borderless window that never takes focus or the mouse. The colour key makes
        /// everything but the drawn crosshair see-through; the crosshair's own opacity is the
        /// window's.
        /// </summary>
        private sealed class CrosshairOverlay : Form
        {
            // A near-black key: the anti-aliased edges blend toward it, so any fringe left after
            // keying reads as part of the outline.
            private static readonly Color Key = Color.FromArgb(1, 2, 3);
            private Bitmap frame;

            internal CrosshairOverlay()
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                TopMost = true;
                BackColor = Key;
                TransparencyKey = Key;
                Text = "InputStitch Crosshair";
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            }

            protected override bool ShowWithoutActivation
            {
                get { return true; }
            }

            protected override CreateParams CreateParams
            {
                get
                {
                    // WS_EX_LAYERED, WS_EX_TRANSPARENT, WS_EX_TOOLWINDOW and WS_EX_NOACTIVATE:
                    // mouse clicks go through, the window stays off the taskbar and the
                    // Alt+Tab list, and it never activates.
                    CreateParams value = base.CreateParams;
                    value.ExStyle |= 0x00080000 | 0x00000020 | 0x00000080 | 0x08000000;
                    return value;
                }
            }

            protected override void WndProc(ref Message message)
            {
                const int WM_NCHITTEST = 0x0084, WM_MOUSEACTIVATE = 0x0021;
                // HTTRANSPARENT (-1) hands mouse hits to the window underneath, and
                // MA_NOACTIVATE (3) keeps a click from activating this one.
                if (message.Msg == WM_NCHITTEST) { message.Result = new IntPtr(-1); return; }
                if (message.Msg == WM_MOUSEACTIVATE) { message.Result = new IntPtr(3); return; }
                base.WndProc(ref message);
            }

            internal void Present(Bitmap value, Point location, int opacity)
            {
                Bitmap old = frame;
                frame = value;
                if (old != null) old.Dispose();
                Opacity = opacity / 100.0;
                Bounds = new Rectangle(location, value.Size);
                if (!Visible) Show();
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.Clear(Key);
                if (frame != null) e.Graphics.DrawImageUnscaled(frame, 0, 0);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && frame != null)
                {
                    frame.Dispose();
                    frame = null;
                }
                base.Dispose(disposing);
            }
        }
    }
}
