/*
 * Blocks network traffic through the Windows Filtering Platform, either for a list of executables
 * or, when the list is empty, for all traffic, and carries commands to an elevated helper process
 * over a named pipe. WfpNetworkSession drives INetworkWfpApi, whose native implementation calls
 * fwpuclnt.dll. In one transaction it adds a sublayer and one filter per layer per executable,
 * then keeps the engine handle open until Dispose. NetworkHelperFactory launches the helper,
 * checks the process that connects to a pipe only the current user and Administrators can open,
 * and exchanges a secret. NetworkPipeConnection then sends each request as length-prefixed frames
 * through NetworkPipeProtocol.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO.Pipes;
using System.Threading;
using System.Collections.Generic;

namespace InputStitch
{
    /// <summary>
    /// WfpNetworkSession calls the engine only through these members, in the order
    /// GetApplicationId, OpenDynamic, Begin, AddSublayer, AddBlock, Commit, and later Close; Abort
    /// and FreeApplicationId are its cleanup paths.
    /// </summary>
    internal interface INetworkWfpApi
    {
        IntPtr OpenDynamic();
        void Begin(IntPtr engine);
        void Commit(IntPtr engine);
        void Abort(IntPtr engine);
        void Close(IntPtr engine);
        void AddSublayer(IntPtr engine, Guid key);
        IntPtr GetApplicationId(string path);
        void FreeApplicationId(ref IntPtr appId);
        void AddBlock(IntPtr engine, Guid layer, Guid sublayer, IntPtr appId);
    }

    internal sealed class NativeNetworkWfpApi : INetworkWfpApi
    {
        private static readonly Guid AppIdCondition = new Guid("d78e1e87-8644-4ea5-9437-d809ecefc971");

        /// <summary>
        /// These structs are marshalled by position into the native filtering structures, so field
        /// order, types and layout must stay exactly as written.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct WfpDisplay
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string name;
            [MarshalAs(UnmanagedType.LPWStr)] public string description;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct WfpSession
        {
            public Guid sessionKey; public WfpDisplay displayData; public uint flags; public uint txnWaitTimeoutInMSec;
            public uint processId; public IntPtr sid; public IntPtr username; public int kernelMode;
        }
        [StructLayout(LayoutKind.Sequential)]
        internal struct WfpSublayer
        {
            public Guid key; public WfpDisplay displayData; public uint flags; public IntPtr provider;
            public WfpBlob providerData; public ushort weight;
        }
        [StructLayout(LayoutKind.Sequential)]
        internal struct WfpBlob { public uint size; public IntPtr data; }
        [StructLayout(LayoutKind.Sequential)]
        internal struct WfpValue { public uint type; public IntPtr pointer; }
        [StructLayout(LayoutKind.Sequential)]
        internal struct WfpCondition { public Guid field; public uint match; public WfpValue value; }
        [StructLayout(LayoutKind.Sequential)]
        internal struct WfpAction { public uint type; public Guid key; }
        /// <summary>
        /// Both fields start at offset 0, so the struct is the size of a Guid and acts as a union
        /// for the native context field.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct WfpContext { [FieldOffset(0)] public Guid key; [FieldOffset(0)] public ulong raw; }
        [StructLayout(LayoutKind.Sequential)]
        internal struct WfpFilter
        {
            public Guid key; public WfpDisplay displayData; public uint flags; public IntPtr provider;
            public WfpBlob providerData; public Guid layer; public Guid sublayer; public WfpValue weight;
            public uint conditionCount; public IntPtr conditions; public WfpAction action; public WfpContext context;
            public IntPtr reserved; public ulong filterId; public WfpValue effectiveWeight;
        }

        [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
        private static extern uint FwpmEngineOpen0(string server, uint authentication, IntPtr identity,
            ref WfpSession session, out IntPtr engine);
        [DllImport("fwpuclnt.dll")] private static extern uint FwpmEngineClose0(IntPtr engine);
        [DllImport("fwpuclnt.dll")] private static extern uint FwpmTransactionBegin0(IntPtr engine, uint flags);
        [DllImport("fwpuclnt.dll")] private static extern uint FwpmTransactionCommit0(IntPtr engine);
        [DllImport("fwpuclnt.dll")] private static extern uint FwpmTransactionAbort0(IntPtr engine);
        [DllImport("fwpuclnt.dll")] private static extern uint FwpmSubLayerAdd0(IntPtr engine, ref WfpSublayer sublayer, IntPtr security);
        [DllImport("fwpuclnt.dll")] private static extern uint FwpmFilterAdd0(IntPtr engine, ref WfpFilter filter, IntPtr security, out ulong filterId);
        [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
        private static extern uint FwpmGetAppIdFromFileName0(string path, out IntPtr appId);
        [DllImport("fwpuclnt.dll")] private static extern void FwpmFreeMemory0(ref IntPtr memory);

        /// <summary>
        /// A nonzero return code becomes a Win32Exception naming the step, e.g. code 5 reads
        /// "Adding temporary network filter failed (0x00000005).".
        /// </summary>
        private static void Check(uint error, string operation)
        {
            if (error != 0)
                throw new Win32Exception((int)error, operation + " failed (0x" + error.ToString("X8", CultureInfo.InvariantCulture) + ").");
        }
        /// <summary>
        /// Session flag 1 asks for a dynamic session, whose sublayer and filters the engine removes
        /// when the handle closes; each call uses a fresh session key, and a transaction waits at
        /// most 5000 ms for the engine lock.
        /// </summary>
        public IntPtr OpenDynamic()
        {
            WfpSession session = new WfpSession();
            session.sessionKey = Guid.NewGuid();
            session.displayData = new WfpDisplay { name = "InputStitch temporary network control" };
            session.flags = 1; session.txnWaitTimeoutInMSec = 5000;
            IntPtr engine;
            // A null server name opens the engine on the local machine.
            Check(FwpmEngineOpen0(null, 10, IntPtr.Zero, ref session, out engine), "Opening temporary network session");
            return engine;
        }
        public void Begin(IntPtr engine) { Check(FwpmTransactionBegin0(engine, 0), "Beginning network change"); }
        public void Commit(IntPtr engine) { Check(FwpmTransactionCommit0(engine), "Committing network change"); }
        public void Abort(IntPtr engine) { Check(FwpmTransactionAbort0(engine), "Reverting incomplete network change"); }
        public void Close(IntPtr engine) { Check(FwpmEngineClose0(engine), "Restoring network"); }
        /// <summary>
        /// The sublayer gets the largest weight a ushort can hold; its key comes from the caller,
        /// which also passes it to every AddBlock.
        /// </summary>
        public void AddSublayer(IntPtr engine, Guid key)
        {
            WfpSublayer sublayer = new WfpSublayer();
            sublayer.key = key; sublayer.displayData = new WfpDisplay { name = "InputStitch temporary network block" };
            sublayer.weight = ushort.MaxValue;
            Check(FwpmSubLayerAdd0(engine, ref sublayer, IntPtr.Zero), "Creating temporary network scope");
        }
        /// <summary>
        /// A zero handle is rejected even on success, because AddBlock reads IntPtr.Zero as "no
        /// condition", which would block every program instead of one.
        /// </summary>
        public IntPtr GetApplicationId(string path)
        {
            IntPtr appId; Check(FwpmGetAppIdFromFileName0(path, out appId), "Resolving executable network identity");
            if (appId == IntPtr.Zero) throw new IOException("Windows returned an empty executable network identity.");
            return appId;
        }
        public void FreeApplicationId(ref IntPtr appId) { FwpmFreeMemory0(ref appId); }
        /// <summary>
        /// Builds one filter on the given layer: with a zero appId it has no conditions and matches
        /// all traffic on that layer, otherwise one condition points at the caller's
        /// application-identity blob, which stays owned by the caller. The returned filter id is
        /// discarded.
        /// </summary>
        public void AddBlock(IntPtr engine, Guid layer, Guid sublayer, IntPtr appId)
        {
            WfpFilter filter = new WfpFilter();
            filter.key = Guid.NewGuid(); filter.displayData = new WfpDisplay { name = "InputStitch temporary network block" };
            filter.layer = layer; filter.sublayer = sublayer; filter.action = new WfpAction { type = 0x1001 };
            IntPtr conditions = IntPtr.Zero;
            try
            {
                if (appId != IntPtr.Zero)
                {
                    WfpCondition condition = new WfpCondition { field = AppIdCondition, match = 0, value = new WfpValue { type = 12, pointer = appId } };
                    // The condition is copied into unmanaged memory that lives only until
                    // FwpmFilterAdd0 returns; the finally block frees it on success and on
                    // failure.
                    conditions = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WfpCondition))); Marshal.StructureToPtr(condition, conditions, false);
                    filter.conditionCount = 1; filter.conditions = conditions;
                }
                ulong id; Check(FwpmFilterAdd0(engine, ref filter, IntPtr.Zero, out id), "Adding temporary network filter");
            }
            finally { if (conditions != IntPtr.Zero) Marshal.FreeHGlobal(conditions); }
        }
    }

    internal sealed class WfpNetworkSession : IDisposable
    {
        /// <summary>
        /// Outbound connects and inbound accepts for both address families, so each executable gets
        /// four filters.
        /// </summary>
        internal static readonly Guid[] Layers = {
            new Guid("c38d57d1-05a7-4c33-904f-7fbceee60e82"), // ALE connect v4
            new Guid("4a72393b-319f-44bc-84c3-ba54dcb3b6b4"), // ALE connect v6
            new Guid("e1cd9fe7-f4b5-4273-96c0-592e487b8650"), // ALE receive/accept v4
            new Guid("a3b42c97-9f04-4672-b87e-cee9c483257f")  // ALE receive/accept v6
        };
        private readonly INetworkWfpApi api;
        private IntPtr engine;
        /// <summary>
        /// Only CreateMany calls this, after Commit succeeds, so every instance owns an engine with
        /// committed filters.
        /// </summary>
        private WfpNetworkSession(INetworkWfpApi api, IntPtr engine) { this.api = api; this.engine = engine; }

        internal static WfpNetworkSession Create(INetworkWfpApi api, NetworkBlockMode mode, string path)
        {
            return CreateMany(api, mode, new[] { path });
        }

        /// <summary>
        /// All filters go in one transaction, so either all are committed or none are. Example: two
        /// paths yield 2 × 4 = 8 filters; an empty array yields 4 filters without conditions that
        /// block all traffic.
        /// </summary>
        internal static WfpNetworkSession CreateMany(INetworkWfpApi api, NetworkBlockMode mode, string[] paths)
        {
            if (api == null) throw new ArgumentNullException("api");
            paths = NetworkPrivilegeHelper.ValidateExecutables(mode, paths);
            // The finally block reads these three to undo whatever step was reached before a
            // failure.
            IntPtr engine = IntPtr.Zero; var appIds = new List<IntPtr>(); bool transactionOpen = false;
            try
            {
                // Identities are resolved before the engine opens; if a later one throws, those
                // already collected are still freed in the finally block.
                foreach (string path in paths) appIds.Add(api.GetApplicationId(path));
                engine = api.OpenDynamic(); if (engine == IntPtr.Zero) throw new IOException("The filtering session could not be opened.");
                // transactionOpen is set right after Begin succeeds, so a failure in AddSublayer
                // or AddBlock makes the finally block call Abort.
                api.Begin(engine); transactionOpen = true; Guid sublayer = Guid.NewGuid(); api.AddSublayer(engine, sublayer);
                if (appIds.Count == 0) foreach (Guid layer in Layers) api.AddBlock(engine, layer, sublayer, IntPtr.Zero);
                else foreach (IntPtr appId in appIds) foreach (Guid layer in Layers) api.AddBlock(engine, layer, sublayer, appId);
                // Clearing the flag after Commit keeps the finally block from aborting a committed
                // transaction.
                api.Commit(engine); transactionOpen = false;
                // Zeroing the local handle hands ownership to the session, so the finally block
                // does not close it; the application ids are still freed on this path.
                var session = new WfpNetworkSession(api, engine); engine = IntPtr.Zero; return session;
            }
            finally
            {
                // The nested finally blocks let Close run even if Abort throws, and free the
                // application ids even if Close throws.
                try { if (engine != IntPtr.Zero && transactionOpen) api.Abort(engine); }
                finally
                {
                    try { if (engine != IntPtr.Zero) api.Close(engine); }
                    finally { foreach (IntPtr appId in appIds) { IntPtr copy = appId; if (copy != IntPtr.Zero) api.FreeApplicationId(ref copy); } }
                }
            }
        }
        /// <summary>
        /// Interlocked.Exchange lets only the first of several or concurrent calls close the
        /// engine; closing the dynamic session removes its filters and lets traffic flow again.
        /// </summary>
        public void Dispose()
        {
            IntPtr current = Interlocked.Exchange(ref engine, IntPtr.Zero);
            if (current != IntPtr.Zero) api.Close(current);
        }
    }

    internal sealed class NetworkHelperFactory : INetworkHelperFactory
    {
        /// <summary>
        /// The pipe name comes from a random prefix, and the secret is two GUIDs in "N" format, 64
        /// hex characters. The helper receives the prefix, the secret, this process's id and its
        /// UTC start-time ticks on its command line. Any failure disposes the pipe and the process
        /// handle, then rethrows.
        /// </summary>
        public INetworkHelperConnection Start()
        {
            string prefix = Guid.NewGuid().ToString("N"), secret = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            // One server instance is allowed, and the access list from CreatePipeSecurity applies
            // on Windows.
            var server = new NamedPipeServerStream(NetworkPrivilegeHelper.PipeName(prefix),
                PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                4096, 4096, CreatePipeSecurity());
            Process process = null;
            try
            {
                // The wait starts before the helper launches, so a helper that connects quickly is
                // not missed.
                IAsyncResult connection = server.BeginWaitForConnection(null, null);
                using (Process current = Process.GetCurrentProcess())
                {
                    var info = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location,
                        NetworkPrivilegeHelper.Argument + " " +
                        current.Id.ToString(CultureInfo.InvariantCulture) + " " +
                        current.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture) + " " +
                        prefix + " " + secret);
                    // The runas verb, which needs UseShellExecute, asks Windows to start the
                    // helper elevated.
                    info.UseShellExecute = true; info.Verb = "runas"; info.WindowStyle = ProcessWindowStyle.Hidden;
                    process = Process.Start(info);
                }
                // With shell execute Process.Start can return null instead of a process.
                if (process == null) throw new IOException("Windows did not start the network helper.");
                using (WaitHandle wait = connection.AsyncWaitHandle)
                {
                    // After 10 seconds the server is disposed to end the pending wait, and
                    // EndWaitForConnection is still called so the aborted wait completes; errors
                    // from that cancelled wait are ignored.
                    if (!wait.WaitOne(10000))
                    {
                        server.Dispose();
                        try { server.EndWaitForConnection(connection); }
                        catch (IOException) { } catch (ObjectDisposedException) { }
                        throw new TimeoutException("The network helper did not connect.");
                    }
                    server.EndWaitForConnection(connection);
                }
                uint clientProcessId;
                // Only the process started above may be the client; any other process id makes the
                // connection fail.
                if (!NetworkPipeNative.GetNamedPipeClientProcessId(server.SafePipeHandle, out clientProcessId) ||
                    (int)clientProcessId != process.Id) throw new UnauthorizedAccessException("An unrelated process connected to the network pipe.");
                // Handshake: the helper must answer "HELLO\n" plus the secret with "READY", and
                // each step has 10 seconds.
                NetworkPipeProtocol.Write(server, "HELLO\n" + secret, 10000);
                NetworkPrivilegeHelper.RequireResponse(NetworkPipeProtocol.Read(server, 10000), "READY");
                return new NetworkPipeConnection(server, process);
            }
            catch
            {
                server.Dispose(); if (process != null) process.Dispose(); throw;
            }
        }

        internal static PipeSecurity CreatePipeSecurity()
        {
            // Outside Windows a pipe is a Unix socket, which carries no access list (Mono refuses
            // one); there the socket file's own permissions keep other users out.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return null;
            // SetAccessRuleProtection(true, false) drops inherited rules, so the current user and
            // Administrators are the only entries.
            var security = new PipeSecurity();
            using (WindowsIdentity current = WindowsIdentity.GetCurrent())
                security.AddAccessRule(new PipeAccessRule(current.User, PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            security.SetAccessRuleProtection(true, false);
            return security;
        }
    }
    /// <summary>
    /// Owns the connected pipe and the helper's Process, and raises Disconnected when the helper
    /// exits.
    /// </summary>
    internal sealed class NetworkPipeConnection : INetworkHelperConnection
    {
        private readonly NamedPipeServerStream pipe; private readonly Process helper;
        private int disposed; private EventHandler disconnected;
        /// <summary>
        /// Add and remove use a compare-exchange loop that retries when another thread changed the
        /// delegate between the read and the swap, so handlers are never lost without a lock.
        /// </summary>
        public event EventHandler Disconnected
        {
            add
            {
                EventHandler current = disconnected;
                EventHandler expected;
                do
                {
                    expected = current;
                    EventHandler requested = (EventHandler)Delegate.Combine(expected, value);
                    current = Interlocked.CompareExchange(ref disconnected, requested, expected);
                } while (!ReferenceEquals(current, expected));
            }
            remove
            {
                EventHandler current = disconnected;
                EventHandler expected;
                do
                {
                    expected = current;
                    EventHandler requested = (EventHandler)Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange(ref disconnected, requested, expected);
                } while (!ReferenceEquals(current, expected));
            }
        }
        /// <summary>
        /// Exited only fires once EnableRaisingEvents is true, and the handler is attached before
        /// that.
        /// </summary>
        internal NetworkPipeConnection(NamedPipeServerStream pipe, Process helper)
        { this.pipe = pipe; this.helper = helper; helper.Exited += OnExited; helper.EnableRaisingEvents = true; }
        /// <summary>
        /// CompareExchange with equal values is an atomic read of the flag; HasExited can throw
        /// InvalidOperationException, and that case counts as not alive.
        /// </summary>
        public bool IsAlive
        {
            get
            {
                try { return Interlocked.CompareExchange(ref disposed, 0, 0) == 0 && !helper.HasExited; }
                catch (InvalidOperationException) { return false; }
            }
        }
        /// <summary>
        /// The delegate is copied to a local, so a concurrent remove cannot leave it null between
        /// the check and the call.
        /// </summary>
        private void OnExited(object sender, EventArgs args) { EventHandler handler = disconnected; if (handler != null) handler(this, EventArgs.Empty); }
        /// <summary>
        /// Each request is one frame written, then one frame read, with 10 seconds for each.
        /// </summary>
        public string Request(string command)
        {
            if (!IsAlive) throw new IOException("The network helper is no longer running.");
            NetworkPipeProtocol.Write(pipe, command, 10000);
            return NetworkPipeProtocol.Read(pipe, 10000);
        }
        /// <summary>
        /// The first call sets the flag and detaches OnExited before disposing, so later calls
        /// return at once.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            helper.Exited -= OnExited; pipe.Dispose(); helper.Dispose();
        }
    }
    /// <summary>
    /// A frame is a 4-byte BitConverter length in machine byte order, then UTF-8 text; "READY"
    /// becomes 5 payload bytes in a 9-byte frame.
    /// </summary>
    internal static class NetworkPipeProtocol
    {
        private const int MaxFrame = 32768;
        internal static void Write(Stream pipe, string text, int timeout)
        {
            byte[] payload = System.Text.Encoding.UTF8.GetBytes(text);
            // The limit applies to the encoded byte count, which Read enforces as well.
            if (payload.Length > MaxFrame) throw new InvalidDataException("Network message is too long.");
            byte[] frame = new byte[4 + payload.Length];
            Array.Copy(BitConverter.GetBytes(payload.Length), frame, 4);
            Array.Copy(payload, 0, frame, 4, payload.Length);
            IAsyncResult write = pipe.BeginWrite(frame, 0, frame.Length, null, null);
            // The wait handle stays with the IAsyncResult: under Mono a call that completes at
            // once hands back a completed task shared by the whole process, whose handle a
            // Dispose here would close for every later call.
            WaitHandle wait = write.AsyncWaitHandle;
            {
                // On timeout the stream is disposed, so after any timeout the connection cannot be
                // used again.
                if (!wait.WaitOne(timeout))
                {
                    pipe.Dispose();
                    try { pipe.EndWrite(write); }
                    catch (IOException) { } catch (ObjectDisposedException) { }
                    throw new TimeoutException("Network helper write timed out.");
                }
                pipe.EndWrite(write);
            }
        }
        internal static string Read(Stream pipe, int timeout)
        {
            // A negative or oversized length is rejected before any buffer is allocated; a length
            // of 0 reads nothing and returns an empty string.
            int length = BitConverter.ToInt32(ReadBytes(pipe, 4, timeout), 0);
            if (length < 0 || length > MaxFrame) throw new InvalidDataException("Invalid network message length.");
            return System.Text.Encoding.UTF8.GetString(ReadBytes(pipe, length, timeout));
        }
        /// <summary>
        /// Reads loop because one read may return fewer bytes than asked. The timeout covers the
        /// whole call, not each read, and -1 means wait forever. Example: with 10000 ms, if the
        /// first partial read takes 7000 ms, the next wait allows 3000 ms.
        /// </summary>
        private static byte[] ReadBytes(Stream pipe, int size, int timeout)
        {
            byte[] bytes = new byte[size]; int read = 0;
            var stopwatch = Stopwatch.StartNew();
            while (read < size)
            {
                IAsyncResult result = pipe.BeginRead(bytes, read, size - read, null, null);
                int remaining = timeout == -1 ? -1 : Math.Max(0, timeout - (int)stopwatch.ElapsedMilliseconds);
                int count;
                // Not disposed, for the reason given in Write.
                WaitHandle wait = result.AsyncWaitHandle;
                {
                    if (!wait.WaitOne(remaining))
                    {
                        pipe.Dispose();
                        try { pipe.EndRead(result); }
                        catch (IOException) { } catch (ObjectDisposedException) { }
                        throw new TimeoutException("Network helper read timed out.");
                    }
                    count = pipe.EndRead(result);
                }
                // A read of zero bytes means the helper closed its end before the frame was
                // complete.
                if (count == 0) throw new EndOfStreamException("Network helper connection closed.");
                read += count;
            }
            return bytes;
        }
    }
}
