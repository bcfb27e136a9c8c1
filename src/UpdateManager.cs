using System;
using System.IO;
using System.Net;
using System.Xml;

namespace InputStitch
{
    /// <summary>
    /// What this build allows of the update check without being asked.
    /// </summary>
    internal static class ReleaseInfo
    {
        /// <summary>
        /// Only a release, numbered as plain digits (1.6.2), checks by itself at start; a build
        /// numbered otherwise (a preview such as 1.7.0-beta) is checked for updates on request only.
        /// </summary>
        internal static bool AutomaticChecksAllowed
        {
            get
            {
                Version version;
                return Version.TryParse(AppInfo.Version, out version);
            }
        }
    }

    /// <summary>
    /// What the update manifest announces: the newest version, where its program file is and that
    /// file's SHA-256.
    /// </summary>
    internal sealed class UpdateManifest
    {
        internal Version Version;
        internal string DownloadUrl;
        internal string Sha256;
    }

    /// <summary>
    /// Finds, downloads and installs a newer program. The manifest is plain XML:
    /// &lt;UpdateManifest&gt;&lt;Version&gt;1.7.0&lt;/Version&gt;&lt;DownloadUrl&gt;https://…&lt;/DownloadUrl&gt;&lt;Sha256&gt;hex&lt;/Sha256&gt;&lt;/UpdateManifest&gt;.
    /// </summary>
    internal sealed class UpdateManager
    {
        /// <summary>
        /// Names a server ("http://127.0.0.1:8765") that takes the place of every update address
        /// of AppInfo, keeping their paths; without it AppInfo's addresses stand.
        /// </summary>
        internal const string ServerVariable = "INPUTSTITCH_UPDATE_SERVER";
        private static readonly string DownloadFolder = Path.Combine(AppPaths.Root, "updates");
        private readonly string programPath;
        private readonly UpdateFiles files;
        private readonly string manifestUrl;
        private readonly string fallbackUrl;
        private readonly string releaseBaseUrl;
        private readonly string downloadScheme;
        private readonly string downloadHost;

        internal UpdateManager(string programPath, UpdateFiles files)
        {
            this.programPath = Path.GetFullPath(programPath);
            this.files = files;
            Uri server;
            if (!Uri.TryCreate(Environment.GetEnvironmentVariable(ServerVariable) ?? "", UriKind.Absolute, out server)) server = null;
            manifestUrl = Redirect(AppInfo.UpdateManifestUrl, server);
            fallbackUrl = Redirect(AppInfo.UpdateManifestFallbackUrl, server);
            releaseBaseUrl = Redirect(AppInfo.UpdateGithubReleaseBaseUrl, server);
            downloadScheme = server == null ? Uri.UriSchemeHttps : server.Scheme;
            downloadHost = server == null ? AppInfo.UpdateDownloadHost : server.Authority;
        }

        /// <summary>
        /// The manifest when it announces a version newer than this one, null when this one is
        /// current. The fallback address is asked when the main one fails; when both fail, the
        /// fallback's error is thrown.
        /// </summary>
        internal UpdateManifest CheckForUpdate()
        {
            UpdateManifest manifest;
            try
            {
                manifest = FetchManifest(manifestUrl);
            }
            catch (Exception e)
            {
                AppLog.Write("Update manifest could not be read from " + manifestUrl + "; trying " + fallbackUrl, e);
                manifest = FetchManifest(fallbackUrl);
            }
            return manifest.Version > Version.Parse(AppInfo.Version) ? manifest : null;
        }

        /// <summary>
        /// Downloads the manifest's program, keeps it only when its SHA-256 matches, backs up the
        /// configuration, and puts the program in place as InputStitch beside the running one.
        /// The program already there is kept as a backup; a running program named otherwise stays
        /// as it is, and shortcuts to it are pointed at the new one. Any failure throws with
        /// nothing replaced; the download is removed either way.
        /// </summary>
        internal UpdateInstallReceipt Install(UpdateManifest manifest)
        {
            Uri address;
            if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out address)
                || !((address.Scheme == downloadScheme && string.Equals(address.Authority, downloadHost, StringComparison.OrdinalIgnoreCase))
                    || address.AbsoluteUri.StartsWith(releaseBaseUrl + "/", StringComparison.Ordinal)))
            {
                throw new InvalidDataException((Localizer.IsEnglish
                    ? "The update is offered from an address that is not an InputStitch download address: "
                    : "更新的下载地址不是 InputStitch 的下载地址：") + manifest.DownloadUrl);
            }
            string extension = Path.GetExtension(programPath);
            string download = Path.Combine(DownloadFolder, AppInfo.ProductName + "-" + manifest.Version + extension);
            string installed = Path.Combine(Path.GetDirectoryName(programPath), AppInfo.ProductName + extension);
            // The new program is first copied beside its target, because a file is replaced
            // only from the same volume.
            string staged = installed + ".update";
            try
            {
                using (WebResponse response = Open(manifest.DownloadUrl, 120000))
                using (Stream stream = response.GetResponseStream())
                {
                    if (!Sdl3NativeApi.TryWriteVerified(stream, download, manifest.Sha256))
                        throw new InvalidDataException(Localizer.IsEnglish
                            ? "The downloaded update does not match the SHA-256 of its manifest; nothing was installed."
                            : "下载的更新与清单中的 SHA-256 不符，未安装任何文件。");
                }
                UpdateInstallReceipt receipt = new UpdateInstallReceipt { InstalledPath = installed };
                if (File.Exists(AppPaths.Config))
                {
                    Directory.CreateDirectory(AppPaths.Backups);
                    receipt.ConfigurationBackup = Path.Combine(AppPaths.Backups, "config.before-update-" + manifest.Version + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".xml");
                    files.Copy(AppPaths.Config, receipt.ConfigurationBackup);
                }
                files.Copy(download, staged);
                if (File.Exists(installed))
                {
                    receipt.ExecutableBackup = installed + "." + AppInfo.Version + ".bak";
                    files.Replace(staged, installed, receipt.ExecutableBackup);
                }
                else
                {
                    receipt.ExecutableBackup = programPath;
                    files.Move(staged, installed);
                }
                if (!string.Equals(programPath, installed, StringComparison.OrdinalIgnoreCase))
                    UpdateShortcuts.RetargetKnownFolders(programPath, installed);
                AppLog.Write("Update " + manifest.Version + " installed at " + installed + "; backup " + receipt.ExecutableBackup);
                return receipt;
            }
            finally
            {
                try
                {
                    if (File.Exists(staged)) File.Delete(staged);
                }
                catch (Exception e)
                {
                    AppLog.Write("Staged update could not be removed: " + staged, e);
                }
                CleanupDownloads();
            }
        }

        /// <summary>
        /// Removes what finished or failed downloads left in the download folder. A file that
        /// cannot be removed is logged and left for the next start.
        /// </summary>
        internal static void CleanupDownloads()
        {
            try
            {
                if (!Directory.Exists(DownloadFolder)) return;
                foreach (string file in Directory.GetFiles(DownloadFolder))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception e)
                    {
                        AppLog.Write("Update download could not be removed: " + file, e);
                    }
                }
            }
            catch (Exception e)
            {
                AppLog.Write("Update download folder could not be read", e);
            }
        }

        private static string Redirect(string address, Uri server)
        {
            if (server == null) return address;
            return new UriBuilder(address) { Scheme = server.Scheme, Host = server.Host, Port = server.Port }.Uri.AbsoluteUri;
        }

        private static UpdateManifest FetchManifest(string address)
        {
            XmlDocument document = new XmlDocument();
            using (WebResponse response = Open(address, 15000))
            using (Stream stream = response.GetResponseStream())
            {
                document.Load(stream);
            }
            XmlElement root = document.DocumentElement;
            Version version;
            if (root == null || root.Name != "UpdateManifest" || root["Version"] == null || root["DownloadUrl"] == null || root["Sha256"] == null
                || !Version.TryParse(root["Version"].InnerText.Trim(), out version) || string.IsNullOrWhiteSpace(root["Sha256"].InnerText))
            {
                throw new InvalidDataException((Localizer.IsEnglish ? "The update manifest is not valid: " : "更新清单无效：") + address);
            }
            return new UpdateManifest { Version = version, DownloadUrl = root["DownloadUrl"].InnerText.Trim(), Sha256 = root["Sha256"].InnerText.Trim() };
        }

        private static WebResponse Open(string address, int timeoutMilliseconds)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            request.Timeout = timeoutMilliseconds;
            request.ReadWriteTimeout = timeoutMilliseconds;
            request.UserAgent = AppInfo.ProductName + "/" + AppInfo.Version;
            return request.GetResponse();
        }
    }
}
