using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace InputStitch
{
    /// <summary>
    /// Both ends of the elevated network helper: the names and checks the program shares with it,
    /// and the helper process itself, which holds the filtering sessions.
    /// </summary>
    internal static class NetworkPrivilegeHelper
    {
        /// <summary>
        /// The first command-line argument that makes the program run as the helper.
        /// </summary>
        internal const string Argument = "--inputstitch-network-helper";

        internal static string PipeName(string prefix)
        {
            return "InputStitch.Network." + prefix;
        }

        /// <summary>
        /// Throws unless the helper answered as expected; its error answer ("ERROR\n" and the
        /// reason) becomes an InvalidOperationException with that reason.
        /// </summary>
        internal static void RequireResponse(string response, string expected)
        {
            if (string.Equals(response, expected, StringComparison.Ordinal))
            {
                return;
            }
            if (response != null && response.StartsWith("ERROR\n", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(response.Substring(6));
            }
            throw new InvalidDataException("The network helper answered \"" + response + "\" instead of " + expected + ".");
        }

        /// <summary>
        /// The programs to block: none for the whole computer, otherwise at least one, each an
        /// existing file given by its full path; repeats are dropped.
        /// </summary>
        internal static string[] ValidateExecutables(NetworkBlockMode mode, string[] paths)
        {
            if (mode == NetworkBlockMode.Computer)
            {
                return new string[0];
            }
            List<string> result = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string entry in paths ?? new string[0])
            {
                string path = (entry ?? "").Trim();
                if (path.Length == 0 || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathRooted(path) || !File.Exists(path))
                {
                    throw new FileNotFoundException("Application not found: " + path, path);
                }
                if (seen.Add(path))
                {
                    result.Add(path);
                }
            }
            if (result.Count == 0)
            {
                throw new ArgumentException("Choose at least one application.");
            }
            return result.ToArray();
        }

        /// <summary>
        /// The helper process's whole life, for the command line
        /// "--inputstitch-network-helper &lt;parent id&gt; &lt;parent start ticks&gt; &lt;pipe prefix&gt; &lt;secret&gt;"
        /// (args as Main receives it). Connects to the parent's pipe, checks that the parent sent
        /// the secret of this command line, answers READY, then serves BLOCK and RESTORE until the
        /// pipe closes or the parent exits; every filter is dropped on the way out. Returns the
        /// exit code: 1 for a bad command line, a parent that is gone or a pipe that did not prove
        /// the secret, otherwise 0.
        /// </summary>
        internal static int Run(string[] args)
        {
            int parentId;
            long parentTicks;
            if (args == null || args.Length != 5 || args[0] != Argument ||
                !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out parentId) ||
                !long.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out parentTicks) ||
                !ParentAlive(parentId, parentTicks))
            {
                return 1;
            }
            WfpNetworkSession session = null;
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeName(args[3]), PipeDirection.InOut, PipeOptions.Asynchronous))
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                try
                {
                    pipe.Connect(10000);
                    if (!string.Equals(NetworkPipeProtocol.Read(pipe, 10000), "HELLO\n" + args[4], StringComparison.Ordinal))
                    {
                        AppLog.Write("Network helper: the pipe did not prove the secret.");
                        return 1;
                    }
                    NetworkPipeProtocol.Write(pipe, "READY", 10000);
                    // Closing the pipe once the parent is gone ends the wait for its next command.
                    Thread watch = new Thread(delegate ()
                    {
                        while (!done.WaitOne(500))
                        {
                            if (!ParentAlive(parentId, parentTicks))
                            {
                                pipe.Dispose();
                                return;
                            }
                        }
                    });
                    watch.IsBackground = true;
                    watch.Start();
                    for (;;)
                    {
                        string command = NetworkPipeProtocol.Read(pipe, -1), answer;
                        try
                        {
                            answer = Serve(command, ref session);
                        }
                        catch (Exception exception)
                        {
                            AppLog.Write("Network helper: " + command.Split('\n')[0] + " failed", exception);
                            answer = "ERROR\n" + exception.Message;
                        }
                        NetworkPipeProtocol.Write(pipe, answer, 10000);
                    }
                }
                catch (Exception exception)
                {
                    // The pipe closed or the parent went away: the helper's end. Anything else is
                    // worth a line in the log before the filters go.
                    if (!(exception is EndOfStreamException) && !(exception is ObjectDisposedException))
                    {
                        AppLog.Write("Network helper stopped", exception);
                    }
                    return 0;
                }
                finally
                {
                    done.Set();
                    if (session != null)
                    {
                        session.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// "BLOCK\n&lt;mode&gt;\n&lt;path&gt;..." puts the new filters in place before the old ones go, so
        /// changing targets leaves no gap; "RESTORE" drops them.
        /// </summary>
        private static string Serve(string command, ref WfpNetworkSession session)
        {
            string[] lines = command.Split('\n');
            NetworkBlockMode mode;
            if (lines.Length == 1 && lines[0] == "RESTORE")
            {
                if (session != null)
                {
                    session.Dispose();
                    session = null;
                }
                return "RESTORED";
            }
            if (lines.Length < 2 || lines[0] != "BLOCK" || !Enum.TryParse(lines[1], out mode) ||
                !Enum.IsDefined(typeof(NetworkBlockMode), mode))
            {
                throw new InvalidDataException("Unknown network command.");
            }
            string[] paths = new string[lines.Length - 2];
            Array.Copy(lines, 2, paths, 0, paths.Length);
            WfpNetworkSession next = WfpNetworkSession.CreateMany(new NativeNetworkWfpApi(), mode, paths);
            if (session != null)
            {
                session.Dispose();
            }
            session = next;
            return "BLOCKED";
        }

        /// <summary>
        /// Whether the process with this id is still the parent that started at these UTC ticks.
        /// Another process's start time can be read a little apart from the process's own reading
        /// (Mono derives it from clock ticks), so the two are compared within a second.
        /// </summary>
        private static bool ParentAlive(int parentId, long parentTicks)
        {
            try
            {
                using (Process parent = Process.GetProcessById(parentId))
                {
                    return Math.Abs(parent.StartTime.ToUniversalTime().Ticks - parentTicks) < TimeSpan.TicksPerSecond;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }

    internal static class NetworkPipeNative
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);
    }
}
