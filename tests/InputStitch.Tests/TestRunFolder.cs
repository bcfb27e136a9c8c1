using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace InputStitch.Tests
{
    /// <summary>
    /// Gives the whole test run an application-data folder of its own, so AppPaths, the log and
    /// every process the tests start keep away from the user's configuration. It runs when the
    /// test assembly loads, before any test can read AppPaths; Mono takes the folder from
    /// XDG_CONFIG_HOME (and the local one from XDG_DATA_HOME) each time it is asked.
    /// </summary>
    internal static class TestRunFolder
    {
        [ModuleInitializer]
        internal static void Use()
        {
            string folder = Path.Combine(Path.GetTempPath(), "inputstitch-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>The compiler's marker for a module initializer, which .NET Framework 4.8 lacks.</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
