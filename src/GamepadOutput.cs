using System;

namespace InputStitch
{
    public sealed class GamepadOutputException : Exception
    {
        public readonly GamepadFailureKind FailureKind;

        public GamepadOutputException(GamepadFailureKind kind, string message, Exception inner)
            : base(message, inner)
        {
            this.FailureKind = kind;
        }
    }

    // Facade over the active IVirtualGamepadBackend. All access to the backend is serialized
    // through a single lock.
    public static class GamepadOutput
    {
        private static readonly object Sync = new object();
        private static IVirtualGamepadBackend backend = new VigemVirtualGamepadBackend();

        // Replacement used only by tests. It is deliberately internal and scoped by `using`,
        // so the previous backend is restored when the scope ends.
        internal static IDisposable OverrideBackendForTests(IVirtualGamepadBackend replacement)
        {
            if (replacement == null) throw new ArgumentNullException("replacement");
            lock (Sync)
            {
                // Swapping the backend while a device is connected would leave that device
                // unreachable, so it is refused.
                if (backend.IsConnected) throw new InvalidOperationException("Disconnect the virtual gamepad before replacing its backend.");
                IVirtualGamepadBackend previous = backend;
                backend = replacement;
                return new BackendOverride(previous, replacement);
            }
        }

        private sealed class BackendOverride : IDisposable
        {
            private readonly IVirtualGamepadBackend previous;
            private readonly IVirtualGamepadBackend replacement;
            private bool disposed;

            internal BackendOverride(IVirtualGamepadBackend previousBackend, IVirtualGamepadBackend replacementBackend)
            {
                this.previous = previousBackend;
                this.replacement = replacementBackend;
            }

            public void Dispose()
            {
                lock (GamepadOutput.Sync)
                {
                    if (this.disposed) return;
                    this.disposed = true;
                    // If a later override has already replaced this one, this scope leaves the
                    // current backend alone.
                    if (!object.ReferenceEquals(GamepadOutput.backend, this.replacement)) return;
                    // A test must not leave a synthetic Connected backend active if its scope unwinds
                    // through an assertion/exception. Restore the previous backend before releasing.
                    try { this.replacement.Disconnect(); } catch { }
                    GamepadOutput.backend = this.previous;
                }
            }
        }

        public static string PreferredType
        {
            get { lock (Sync) return preferredType; }
        }

        public static string ConnectedType
        {
            get { lock (Sync) return backend.IsConnected ? backend.ConnectedType : ""; }
        }

        public static bool IsConnected
        {
            get { lock (Sync) return backend.IsConnected; }
        }

        public static int OwnXboxUserIndex
        {
            get { lock (Sync) return backend.OwnXboxUserIndex; }
        }

        private static string preferredType = VirtualGamepadTypes.Xbox360;

        public static void Configure(string type)
        {
            string normalized = VirtualGamepadTypes.Normalize(type);
            lock (Sync) { preferredType = normalized; }
        }

        public static void EnsureConnected()
        {
            EnsureConnected(PreferredType);
        }

        /// <summary>
        /// The requested type becomes the preferred type even when connecting fails.
        /// </summary>
        public static void EnsureConnected(string requestedType)
        {
            string normalized = VirtualGamepadTypes.Normalize(requestedType);
            lock (Sync)
            {
                preferredType = normalized;
                if (VirtualGamepadTypes.IsDisabled(normalized))
                {
                    backend.Disconnect();
                    throw new GamepadOutputException(GamepadFailureKind.OutputDisabled,
                        Localizer.IsEnglish ? "Virtual gamepad creation is disabled in Settings." : "设置中已选择“不创建虚拟手柄”。",
                        null);
                }
                // Already connected with the same type, compared without regard to case: nothing
                // is recreated.
                if (backend.IsConnected && string.Equals(backend.ConnectedType, normalized, StringComparison.OrdinalIgnoreCase)) return;
                // Switching to another type disconnects the previous device first so that two
                // virtual controllers never exist at the same time.
                backend.Disconnect();
                // Any failure leaves the backend disconnected and is rethrown as a
                // GamepadOutputException.
                try { backend.Connect(normalized); }
                catch (GamepadOutputException) { backend.Disconnect(); throw; }
                catch (Exception ex) { backend.Disconnect(); throw new GamepadOutputException(GamepadFailureKind.Other, ex.Message, ex); }
            }
        }

        /// <summary>
        /// Non-gamepad inputs are ignored. This can throw from EnsureConnected when output is
        /// disabled or connecting fails.
        /// </summary>
        public static void Send(InputSpec input, bool down)
        {
            if (input == null || input.Kind != InputKind.Gamepad) return;

            lock (Sync)
            {
                // The lock is re-entrant, so calling EnsureConnected here while holding it is
                // allowed.
                if (!backend.IsConnected) EnsureConnected(preferredType);
                try
                {
                    backend.Send(input, down);
                    return;
                }
                catch (Exception ex)
                {
                    GamepadOutputException failure = ex as GamepadOutputException ?? new GamepadOutputException(GamepadFailureKind.Other, ex.Message, ex);
                    AppLog.Write("Virtual gamepad send failed; clearing the connection", failure);
                    // After a failed send the device is dropped, so the next Send reconnects from
                    // scratch.
                    backend.Disconnect();
                    throw failure;
                }
            }
        }

        public static void NeutralizeAll()
        {
            lock (Sync)
            {
                if (!backend.IsConnected) return;
                try { backend.NeutralizeAll(); }
                catch (Exception ex)
                {
                    // A stale controller handle should not keep the virtual controller connected.
                    AppLog.Write("Virtual gamepad neutralize failed; clearing the connection", ex);
                    backend.Disconnect();
                }
            }
        }

        public static void Disconnect()
        {
            lock (Sync) { backend.Disconnect(); }
        }
    }
}
