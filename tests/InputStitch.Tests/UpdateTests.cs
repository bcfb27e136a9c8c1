using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Xunit;

namespace InputStitch.Tests
{
    /// <summary>
    /// The update check and install over the stand-in update server (stubs/update), which each
    /// test starts for itself.
    /// </summary>
    public class UpdateTests
    {
        /// <summary>
        /// After an install, successful or refused, the tests expect this folder to be empty.
        /// </summary>
        private static readonly string DownloadFolder = Path.Combine(AppPaths.Root, "updates");

        [Fact]
        public void NewerVersionIsInstalledBesideBackupWithReceipt()
        {
            string program = RunningProgram("InputStitch.exe");
            string folder = Path.GetDirectoryName(program);
            string offered = Path.Combine(folder, "offered.exe");
            Directory.CreateDirectory(AppPaths.Root);
            // Gives Install a configuration file to back up. The receipt's copy must match it.
            File.WriteAllText(AppPaths.Config, "<MacroConfig />");
            using (Serve("1.7.0", offered))
            {
                UpdateManager manager = new UpdateManager(program, new UpdateFiles());
                UpdateManifest manifest = manager.CheckForUpdate();
                Assert.Equal(new Version(1, 7, 0), manifest.Version);
                // The program is overwritten in place with 1.7.0. The old text is kept as
                // InputStitch.exe.1.6.2.bak, and the receipt names both files.
                UpdateInstallReceipt receipt = manager.Install(manifest);

                Assert.Equal(program, receipt.InstalledPath);
                Assert.Equal("program 1.7.0", File.ReadAllText(program));
                Assert.Equal("program 1.6.2", File.ReadAllText(receipt.ExecutableBackup));
                Assert.Equal(File.ReadAllText(AppPaths.Config), File.ReadAllText(receipt.ConfigurationBackup));
                Assert.Empty(Directory.GetFiles(DownloadFolder));
                // The names are sorted ordinally, so the comparison does not depend on the order
                // the file system lists them in.
                Assert.Equal(new[] { "InputStitch.exe", "InputStitch.exe.1.6.2.bak", "offered.exe" }, Names(folder));
            }
        }

        [Fact]
        public void RunningProgramNamedOtherwiseStaysAsBackupBesideTheNewOne()
        {
            // When the running file has another name, the new version is installed as
            // InputStitch.exe, and the running file itself stays as the backup, unchanged.
            string program = RunningProgram("InputStitch-1.6.2.exe");
            string folder = Path.GetDirectoryName(program);
            string offered = Path.Combine(folder, "offered.exe");
            using (Serve("1.7.0", offered))
            {
                UpdateManager manager = new UpdateManager(program, new UpdateFiles());
                UpdateInstallReceipt receipt = manager.Install(manager.CheckForUpdate());

                Assert.Equal(Path.Combine(folder, "InputStitch.exe"), receipt.InstalledPath);
                Assert.Equal("program 1.7.0", File.ReadAllText(receipt.InstalledPath));
                Assert.Equal(program, receipt.ExecutableBackup);
                Assert.Equal("program 1.6.2", File.ReadAllText(program));
            }
        }

        [Fact]
        public void DownloadNotMatchingItsHashIsRefusedAndNothingIsReplaced()
        {
            string program = RunningProgram("InputStitch.exe");
            string folder = Path.GetDirectoryName(program);
            string offered = Path.Combine(folder, "offered.exe");
            using (Serve("1.7.0", offered))
            {
                // Changed after the server announced its hash, as a corrupted download would be.
                File.WriteAllText(offered, "tampered 1.7.0");
                UpdateManager manager = new UpdateManager(program, new UpdateFiles());
                UpdateManifest manifest = manager.CheckForUpdate();

                // The refused install must leave the program untouched, create no backup, and
                // remove its download.
                Assert.Throws<InvalidDataException>(() => manager.Install(manifest));
                Assert.Equal("program 1.6.2", File.ReadAllText(program));
                Assert.Equal(new[] { "InputStitch.exe", "offered.exe" }, Names(folder));
                Assert.Empty(Directory.GetFiles(DownloadFolder));
            }
        }

        [Fact]
        public void SameVersionIsCurrentAndNoServerIsAnError()
        {
            string program = RunningProgram("InputStitch.exe");
            // The server offers the version of the code under test. The test expects
            // CheckForUpdate to return null for an equal version.
            using (Serve(AppInfo.Version, program))
            {
                Assert.Null(new UpdateManager(program, new UpdateFiles()).CheckForUpdate());
            }
            // The server is gone, and its address with it.
            Assert.Throws<WebException>(() => new UpdateManager(program, new UpdateFiles()).CheckForUpdate());
        }

        [Fact]
        public void CleanupDownloadsRemovesLeftovers()
        {
            // One leftover download and one partial temp file; CleanupDownloads must remove both.
            Directory.CreateDirectory(DownloadFolder);
            File.WriteAllText(Path.Combine(DownloadFolder, "InputStitch-1.7.0.exe"), "half");
            File.WriteAllText(Path.Combine(DownloadFolder, "InputStitch-1.7.0.exe.tmp-0123"), "half");

            UpdateManager.CleanupDownloads();

            Assert.Empty(Directory.GetFiles(DownloadFolder));
        }

        /// <summary>
        /// A running program of this version under the name, and beside it offered.exe, the
        /// program of version 1.7.0, in a new folder.
        /// </summary>
        private static string RunningProgram(string name)
        {
            string folder = Path.Combine(Path.GetTempPath(), "inputstitch-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), "program 1.6.2");
            File.WriteAllText(Path.Combine(folder, "offered.exe"), "program 1.7.0");
            return Path.Combine(folder, name);
        }

        private static string[] Names(string folder)
        {
            string[] names = Array.ConvertAll(Directory.GetFiles(folder), Path.GetFileName);
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }

        /// <summary>
        /// Starts the stand-in server offering the program file as the version, and points the
        /// update addresses at it until disposed.
        /// </summary>
        private static IDisposable Serve(string version, string program)
        {
            // The server script is copied next to the test assembly.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-server.py");
            Process server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" --version " + version + " --program \"" + program + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the server prints its first line. If the server exits first, null
            // becomes "", and the next assertion fails with a message.
            string line = server.StandardOutput.ReadLine() ?? "";
            Assert.StartsWith("listening ", line);
            // The address after "listening " stays in the variable after the server is stopped, so
            // a later check reaches an address with no server.
            Environment.SetEnvironmentVariable(UpdateManager.ServerVariable, line.Substring("listening ".Length));
            return new Stopper(server);
        }

        private sealed class Stopper : IDisposable
        {
            private readonly Process server;

            internal Stopper(Process server)
            {
                this.server = server;
            }

            public void Dispose()
            {
                // Waiting for exit after Kill makes sure the server is gone before the next test
                // starts its own.
                server.Kill();
                server.WaitForExit();
                server.Dispose();
            }
        }
    }
}
