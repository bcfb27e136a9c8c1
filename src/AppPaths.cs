using System;
using System.IO;
using System.Text;

namespace InputStitch
{
    /// <summary>
    /// Where the program keeps its files: one folder per user under the application data folder,
    /// laid out as the isolated UI host lays out its own folder.
    /// </summary>
    internal static class AppPaths
    {
        internal static readonly string Root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppInfo.ProductName);
        internal static readonly string Config = Path.Combine(Root, "config.xml");
        internal static readonly string Backups = Path.Combine(Root, "backups");
        internal static readonly string Logs = Path.Combine(Root, "logs");
        internal static readonly string MacroPackages = Path.Combine(Root, "macro-packages");
        internal static readonly string Profiles = Path.Combine(Root, "profiles");
        internal static readonly string DeviceRegistry = Path.Combine(Root, "device-registry.xml");

        internal static void EnsureDirectories()
        {
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(Backups);
            Directory.CreateDirectory(Logs);
            Directory.CreateDirectory(MacroPackages);
            Directory.CreateDirectory(Profiles);
        }
    }

    /// <summary>
    /// Appends timestamped lines to the program's log. Logging never throws: a log that cannot be
    /// written must not take down the code that reports a problem.
    /// </summary>
    internal static class AppLog
    {
        internal static readonly string LogPath = Path.Combine(AppPaths.Logs, "InputStitch.log");
        private static readonly object Sync = new object();

        internal static void Write(string message)
        {
            Write(message, null);
        }

        internal static void Write(string message, Exception exception)
        {
            StringBuilder line = new StringBuilder();
            line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("  ").Append(message);
            if (exception != null)
            {
                line.AppendLine().Append(exception);
            }
            line.AppendLine();
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(AppPaths.Logs);
                    File.AppendAllText(LogPath, line.ToString(), Encoding.UTF8);
                }
            }
            catch
            {
            }
        }
    }
}
