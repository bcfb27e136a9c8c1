using System;
using System.Runtime.InteropServices;
using System.Text;

namespace InputStitch
{
    /// <summary>
    /// The foreground window and whether a window belongs to this process.
    /// </summary>
    internal static class NativeWindowFocus
    {
        private const uint GA_ROOT = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int x;
            public int y;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);

        [DllImport("user32.dll")]
        internal static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(POINT point);

        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr window, uint flags);

        private static readonly uint CurrentProcessId = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;

        internal static IntPtr ForegroundWindow()
        {
            return GetForegroundWindow();
        }

        internal static bool IsCurrentProcessWindow(IntPtr window)
        {
            if (window == IntPtr.Zero) return false;
            uint processId;
            GetWindowThreadProcessId(window, out processId);
            return processId == CurrentProcessId;
        }

        /// <summary>
        /// Whether the top-level window under a screen point is one of this process's windows.
        /// </summary>
        internal static bool IsCurrentProcessWindowAtPoint(int x, int y)
        {
            IntPtr window = WindowFromPoint(new POINT { x = x, y = y });
            return window != IntPtr.Zero && IsCurrentProcessWindow(GetAncestor(window, GA_ROOT));
        }

        /// <summary>
        /// Brings the window to the front; true only when it is in front afterwards.
        /// </summary>
        internal static bool TryActivate(IntPtr window)
        {
            if (window == IntPtr.Zero) return false;
            SetForegroundWindow(window);
            return GetForegroundWindow() == window;
        }
    }

    /// <summary>
    /// Who a window belongs to: its process image name, title and window class, as the
    /// foreground cache and the target-window lock compare them.
    /// </summary>
    internal sealed class TargetWindowIdentity
    {
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        internal string ProcessName = "";
        internal string Title = "";
        internal string ClassName = "";

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextW(IntPtr window, StringBuilder text, int capacity);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassNameW(IntPtr window, StringBuilder text, int capacity);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageNameW(IntPtr process, uint flags, StringBuilder name, ref uint size);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Null for no window or one whose process is gone.
        /// </summary>
        internal static TargetWindowIdentity FromWindow(IntPtr window)
        {
            if (window == IntPtr.Zero) return null;
            uint processId;
            NativeWindowFocus.GetWindowThreadProcessId(window, out processId);
            string image = ProcessImage(processId);
            if (image == null) return null;
            StringBuilder text = new StringBuilder(512);
            TargetWindowIdentity identity = new TargetWindowIdentity();
            // Image paths are Windows paths, which Path does not split on every platform.
            identity.ProcessName = image.Substring(image.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            GetWindowTextW(window, text, text.Capacity);
            identity.Title = text.ToString();
            text.Length = 0;
            GetClassNameW(window, text, text.Capacity);
            identity.ClassName = text.ToString();
            return identity;
        }

        internal static string ProcessImage(uint processId)
        {
            if (processId == 0) return null;
            IntPtr process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
            if (process == IntPtr.Zero) return null;
            try
            {
                StringBuilder name = new StringBuilder(1024);
                uint size = (uint)name.Capacity;
                return QueryFullProcessImageNameW(process, 0, name, ref size) ? name.ToString() : null;
            }
            finally
            {
                CloseHandle(process);
            }
        }
    }
}
