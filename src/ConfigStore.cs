using System;
using System.IO;

namespace InputStitch
{
    /// <summary>
    /// Reads and writes the main window's config file. Saves are atomic, so a failed write leaves
    /// the last good file in place; a file that cannot be read is kept aside in the backup folder
    /// and the program starts from defaults instead of overwriting it unseen.
    /// </summary>
    internal sealed class ConfigStore
    {
        private readonly object sync = new object();

        /// <summary>
        /// A missing file gives a new config and no warning. An unreadable one gives a new config
        /// and a warning naming where the old file was kept.
        /// </summary>
        internal MacroConfig Load(string path, string backupDirectory, out string warning)
        {
            warning = "";
            lock (sync)
            {
                try
                {
                    MacroConfig loaded = ConfigPackageSerializer.DeserializeConfigFromFile(path);
                    if (loaded != null) return loaded;
                }
                catch (Exception ex)
                {
                    AppLog.Write("Config load failed: " + path, ex);
                    string kept = KeepUnreadable(path, backupDirectory);
                    warning = (Localizer.IsEnglish
                        ? "The configuration could not be read, so InputStitch started with default settings. "
                        : "配置文件无法读取，InputStitch 已使用默认设置启动。")
                        + (kept == null ? "" : (Localizer.IsEnglish ? "The old file was kept at: " : "原文件已保留在：") + kept)
                        + "\r\n\r\n" + ex.Message;
                }
                MacroConfig fresh = new MacroConfig();
                ConfigPackageSerializer.NormalizeConfig(fresh);
                return fresh;
            }
        }

        internal void Save(string path, MacroConfig config)
        {
            if (config == null) throw new ArgumentNullException("config");
            lock (sync)
            {
                config.FormatVersion = AppInfo.ConfigFormatVersion;
                new AtomicXmlFileStore<MacroConfig>(path).Save(config);
            }
        }

        private static string KeepUnreadable(string path, string backupDirectory)
        {
            try
            {
                Directory.CreateDirectory(backupDirectory);
                string kept = Path.Combine(backupDirectory, "config.unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".xml");
                File.Move(path, kept);
                return kept;
            }
            catch (Exception ex)
            {
                AppLog.Write("Keeping the unreadable config aside failed", ex);
                return null;
            }
        }
    }
}
