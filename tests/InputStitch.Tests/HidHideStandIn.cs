using System;
using System.IO;

namespace InputStitch.Tests
{
    /// <summary>
    /// Points HidHideCliBackend at the HidHide stand-in (stubs/HidHide/HidHideCLI) with a state
    /// file of this test run's own, before any backend is built.
    /// </summary>
    internal static class HidHideStandIn
    {
        internal static readonly string StatePath = Path.Combine(Path.GetTempPath(), "inputstitch-hidhide-" + Guid.NewGuid().ToString("N") + ".state");

        static HidHideStandIn()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (folder != null && !File.Exists(Path.Combine(folder, "stubs", "HidHide", "HidHideCLI"))) folder = Path.GetDirectoryName(folder);
            if (folder == null) throw new FileNotFoundException("stubs/HidHide/HidHideCLI was not found above " + AppDomain.CurrentDomain.BaseDirectory);
            Environment.SetEnvironmentVariable(HidHideCliBackend.CliPathEnvironmentVariable, Path.Combine(folder, "stubs", "HidHide", "HidHideCLI"));
            Environment.SetEnvironmentVariable("INPUTSTITCH_HIDHIDE_STATE", StatePath);
        }

        /// <summary>A backend over the stand-in, as MainForm builds it.</summary>
        internal static HidHideCliBackend Backend()
        {
            return new HidHideCliBackend();
        }
    }
}
