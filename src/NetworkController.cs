using System;
using System.ComponentModel;
using System.Text;

namespace InputStitch
{
    /// <summary>
    /// Starts the elevated network helper and hands back the connection to it.
    /// </summary>
    internal interface INetworkHelperFactory
    {
        INetworkHelperConnection Start();
    }

    /// <summary>
    /// One running helper: Request sends a command and returns its answer; Disconnected is raised
    /// when the helper process ends.
    /// </summary>
    internal interface INetworkHelperConnection : IDisposable
    {
        event EventHandler Disconnected;
        bool IsAlive { get; }
        string Request(string command);
    }

    /// <summary>
    /// Blocks and restores traffic through the elevated helper, which is started on first use and
    /// kept until disposal, so only the first block asks for administrator approval. Operations
    /// are serialized; StateChanged follows every change of IsBlocked, also when the helper goes
    /// away on its own (its filters end with it).
    /// </summary>
    internal sealed class NetworkController : IDisposable
    {
        /// <summary>
        /// Win32 ERROR_CANCELLED, which starting with the "runas" verb reports when the user
        /// declines the elevation prompt.
        /// </summary>
        private const int ErrorCancelled = 1223;

        private readonly INetworkHelperFactory factory;
        private readonly object gate = new object();
        private INetworkHelperConnection helper;
        private volatile bool blocked;
        private volatile string lastError = "";
        private bool disposed;

        internal event EventHandler StateChanged;

        internal NetworkController()
            : this(new NetworkHelperFactory())
        {
        }

        internal NetworkController(INetworkHelperFactory factory)
        {
            this.factory = factory;
        }

        internal bool IsBlocked
        {
            get { return blocked; }
        }

        /// <summary>
        /// Why the last operation failed or the helper went away; empty after a success.
        /// </summary>
        internal string LastError
        {
            get { return lastError; }
        }

        /// <summary>
        /// Blocks the options' targets; a block already in place is replaced by the new one.
        /// </summary>
        internal bool Block(NetworkControlOptions options)
        {
            return Run(delegate
            {
                if (options == null)
                {
                    throw new ArgumentNullException("options");
                }
                string[] targets = options.Mode == NetworkBlockMode.FullScreen ? FullScreenTarget() : options.Targets();
                StringBuilder command = new StringBuilder("BLOCK\n").Append(options.Mode);
                foreach (string target in targets)
                {
                    command.Append('\n').Append((target ?? "").Trim());
                }
                NetworkPrivilegeHelper.RequireResponse(Helper().Request(command.ToString()), "BLOCKED");
                return true;
            });
        }

        internal bool Restore()
        {
            return Run(delegate
            {
                // Without a running helper nothing is blocked, and none is started just to restore.
                if (helper != null && helper.IsAlive)
                {
                    NetworkPrivilegeHelper.RequireResponse(helper.Request("RESTORE"), "RESTORED");
                }
                return false;
            });
        }

        /// <summary>
        /// One shortcut for both: restores when blocked, blocks otherwise.
        /// </summary>
        internal bool Toggle(NetworkControlOptions options)
        {
            lock (gate)
            {
                return blocked ? Restore() : Block(options);
            }
        }

        /// <summary>
        /// Closing the pipe makes the helper drop every filter and end.
        /// </summary>
        public void Dispose()
        {
            bool changed;
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                changed = blocked;
                Drop();
            }
            if (changed)
            {
                OnStateChanged();
            }
        }

        /// <summary>
        /// Runs one operation, whose result is the blocked state it leaves. A refusal (a plain
        /// InvalidOperationException, as RequireResponse throws for the helper's error answer)
        /// leaves the helper's filters as they were; any other failure leaves the pipe unusable,
        /// so the connection is dropped and the helper removes its filters as its pipe closes.
        /// </summary>
        private bool Run(Func<bool> operation)
        {
            bool ok, changed;
            lock (gate)
            {
                bool before = blocked;
                try
                {
                    if (disposed)
                    {
                        throw new ObjectDisposedException(GetType().Name);
                    }
                    blocked = operation();
                    lastError = "";
                    ok = true;
                }
                catch (Exception exception)
                {
                    Win32Exception win32 = exception as Win32Exception;
                    lastError = win32 != null && win32.NativeErrorCode == ErrorCancelled
                        ? "Administrator approval was cancelled."
                        : exception.Message;
                    AppLog.Write("Network operation failed", exception);
                    if (exception.GetType() != typeof(InvalidOperationException))
                    {
                        Drop();
                    }
                    ok = false;
                }
                changed = before != blocked;
            }
            if (changed)
            {
                OnStateChanged();
            }
            return ok;
        }

        private INetworkHelperConnection Helper()
        {
            if (helper != null && !helper.IsAlive)
            {
                Drop();
            }
            if (helper == null)
            {
                helper = factory.Start();
                helper.Disconnected += OnDisconnected;
            }
            return helper;
        }

        private void Drop()
        {
            INetworkHelperConnection current = helper;
            helper = null;
            blocked = false;
            if (current != null)
            {
                current.Disconnected -= OnDisconnected;
                current.Dispose();
            }
        }

        private void OnDisconnected(object sender, EventArgs e)
        {
            bool changed;
            lock (gate)
            {
                if (!ReferenceEquals(sender, helper))
                {
                    return;
                }
                changed = blocked;
                lastError = "The network helper stopped; its filters are gone.";
                Drop();
            }
            if (changed)
            {
                OnStateChanged();
            }
        }

        private void OnStateChanged()
        {
            EventHandler handler = StateChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The program in front, which a full-screen game is while it is played; never this one.
        /// </summary>
        private static string[] FullScreenTarget()
        {
            IntPtr window = NativeWindowFocus.ForegroundWindow();
            uint processId = 0;
            if (window != IntPtr.Zero && !NativeWindowFocus.IsCurrentProcessWindow(window))
            {
                NativeWindowFocus.GetWindowThreadProcessId(window, out processId);
            }
            string image = TargetWindowIdentity.ProcessImage(processId);
            if (image == null)
            {
                throw new InvalidOperationException("No full-screen program is in front.");
            }
            return new[] { image };
        }
    }
}
