/*
 * Holds the product name, the app version, the format version strings for configs, macro packages
 * and profiles, and the addresses used for update checks, release pages, the project page and the
 * ViGEmBus download. All of these are compile-time constants, so any assembly that references them
 * embeds the values when it is built and sees a change only after it is rebuilt.
 */
namespace InputStitch
{
    public static class AppInfo
    {
        public const string ProductName = "InputStitch";
        public const string Version = "1.6.2";
        /// <summary>
        /// The three format versions are separate strings, so each one can change on its own.
        /// </summary>
        public const string ConfigFormatVersion = "3";
        public const string MacroPackageFormatVersion = "3";
        public const string ProfileFormatVersion = "3";
        public const string UpdateManifestUrl =
            "https://download.inputstitch.example/latest/InputStitch-update.xml";
        /// <summary>
        /// A second manifest location, separate from the primary manifest address above.
        /// </summary>
        public const string UpdateManifestFallbackUrl =
            "https://github.com/example-dev/InputStitch/releases/latest/download/InputStitch-update.xml";
        /// <summary>
        /// A bare host name with no scheme or path, unlike the full addresses around it.
        /// </summary>
        public const string UpdateDownloadHost = "download.inputstitch.example";
        public const string UpdateGithubReleaseBaseUrl =
            "https://github.com/example-dev/InputStitch/releases/download";
        public const string LatestReleaseUrl =
            "https://github.com/example-dev/InputStitch/releases/latest";
        public const string ProjectUrl =
            "https://github.com/example-dev/InputStitch";
        public const string ViGEmBusReleaseUrl =
            "https://github.com/nefarius/ViGEmBus/releases/latest";
    }
}
