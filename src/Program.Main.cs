using System;
using System.Windows.Forms;

namespace InputStitch
{
    internal static class Program
    {
        /// <summary>
        /// The embedded ViGEm client is resolvable before any type needs it. Started with the
        /// network helper's argument, the process is the elevated helper and shows no window;
        /// otherwise it is the main window.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            EmbeddedDependencyLoader.Register();
            if (args != null && args.Length > 0 && args[0] == NetworkPrivilegeHelper.Argument)
                return NetworkPrivilegeHelper.Run(args);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }
    }
}
