using System;
using System.Diagnostics;

namespace InputStitch
{
    /// <summary>
    /// Sends gamepad input while the user is away from keyboard and mouse: once they have been
    /// idle for the configured time it nudges the virtual pad's left stick a quarter of the way,
    /// up and down in turn so nothing drifts, for a moment every ten seconds, and lets go the moment physical keyboard or mouse input arrives in
    /// scope, a macro runs or the emergency stop is pressed. Activity is read from raw input on the
    /// attached window, so it is seen while another program is in front; the program's own
    /// injected input comes from no device and does not count. Everything runs on the UI thread:
    /// a window timer drives Tick and Failed is raised there.
    /// </summary>
    internal sealed class IdleGamepadService : IDisposable
    {
        private const int PressMilliseconds = 200;
        private const int IntervalMilliseconds = 10000;
        private const int NudgePercent = 25;
        private const uint RIM_TYPEMOUSE = 0;

        private readonly Action ensureOutput;
        private readonly Action<InputSpec, bool> setOutput;
        private readonly Func<int> ownUserIndex;
        private readonly Func<long> clock;
        private readonly bool watchKeyboard;
        private readonly bool watchMouse;
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private IdleGamepadOptions options = new IdleGamepadOptions();
        private IntPtr window;
        private long lastActivity;
        private long nextPress;
        private long releaseAt;
        private InputSpec pressed;
        private bool nudgeDown;
        private bool sending;
        private volatile bool busy;
        private bool disposed;

        internal event Action<Exception> Failed;

        internal IdleGamepadService(Action ensureOutput, Action<InputSpec, bool> setOutput, Func<int> ownUserIndex, Func<long> clock, bool watchKeyboard, bool watchMouse)
        {
            this.ensureOutput = ensureOutput;
            this.setOutput = setOutput;
            this.ownUserIndex = ownUserIndex;
            this.clock = clock;
            this.watchKeyboard = watchKeyboard;
            this.watchMouse = watchMouse;
            lastActivity = clock();
            timer.Interval = 100;
            timer.Tick += delegate { Tick(); };
        }

        /// <summary>Milliseconds from a clock that never jumps with the wall time.</summary>
        internal static long MonotonicMilliseconds()
        {
            return Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
        }

        /// <summary>
        /// Takes new options and starts counting idle time afresh. With connectNow the virtual pad
        /// is connected at once, so a missing driver is reported while the user is looking at the
        /// setting rather than minutes later.
        /// </summary>
        internal void Configure(IdleGamepadOptions newOptions, bool connectNow)
        {
            if (disposed) return;
            StopSending();
            options = newOptions ?? new IdleGamepadOptions();
            lastActivity = clock();
            timer.Enabled = options.Enabled;
            if (!options.Enabled || !connectNow) return;
            try
            {
                ensureOutput();
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        /// <summary>
        /// Registers the window for keyboard and mouse raw input even while it is in the background.
        /// </summary>
        internal void AttachWindow(IntPtr handle)
        {
            window = handle;
            Register(watchKeyboard, 6, RawKeyboardFallback.RIDEV_INPUTSINK, handle);
            Register(watchMouse, 2, RawKeyboardFallback.RIDEV_INPUTSINK, handle);
        }

        /// <summary>
        /// A physical keyboard or mouse record counts as activity when the caller says such
        /// activity is in scope (the idle target is in front).
        /// </summary>
        internal void ProcessWindowMessage(int message, IntPtr wParam, IntPtr lParam, bool activityInScope)
        {
            if (message != RawKeyboardFallback.WM_INPUT || !activityInScope || window == IntPtr.Zero || !options.Enabled) return;
            RawKeyboardFallback.ReadRecord(lParam, (header, record) =>
            {
                bool watched = (header.dwType == RawKeyboardFallback.RIM_TYPEKEYBOARD && watchKeyboard) || (header.dwType == RIM_TYPEMOUSE && watchMouse);
                if (watched && header.hDevice != IntPtr.Zero) Activity();
            });
        }

        /// <summary>
        /// While a macro runs nothing idle is sent: a nudge in progress is let go now and Tick
        /// sends nothing until the run ends, from when idle time counts again.
        /// </summary>
        internal void SetBusy(bool busy)
        {
            this.busy = busy;
            Activity();
        }

        /// <summary>
        /// Lets go at once and stays off until the next Configure.
        /// </summary>
        internal void PanicStop()
        {
            timer.Enabled = false;
            options = new IdleGamepadOptions();
            try
            {
                StopSending();
            }
            catch (Exception ex)
            {
                AppLog.Write("Idle gamepad release on emergency stop failed", ex);
            }
        }

        /// <summary>
        /// One step of the idle clock: starts idle input once the idle time has passed, nudges the
        /// stick at each interval and lets it go after a moment.
        /// </summary>
        internal void Tick()
        {
            if (disposed || !options.Enabled) return;
            long now = clock();
            try
            {
                if (busy)
                {
                    StopSending();
                    return;
                }
                if (now - lastActivity < Math.Max(1, options.IdleSeconds) * 1000L) return;
                if (!sending)
                {
                    ensureOutput();
                    sending = true;
                    nextPress = now;
                    AppLog.Write("Idle gamepad input started on virtual pad slot " + ownUserIndex());
                }
                if (pressed != null && now >= releaseAt) Release();
                if (pressed == null && now >= nextPress)
                {
                    InputSpec input = new InputSpec { Kind = InputKind.Gamepad, GamepadControl = GamepadControl.LeftStick, GamepadX = 0, GamepadY = nudgeDown ? -NudgePercent : NudgePercent };
                    setOutput(input, true);
                    pressed = input;
                    nudgeDown = !nudgeDown;
                    releaseAt = now + PressMilliseconds;
                    nextPress = now + IntervalMilliseconds;
                }
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            PanicStop();
            disposed = true;
            timer.Dispose();
            // Windows keeps one registration a device type per process, so this also ends the raw
            // keyboard fallback's; the owner disposes both only when it closes.
            if (window == IntPtr.Zero) return;
            Register(watchKeyboard, 6, RawKeyboardFallback.RIDEV_REMOVE, IntPtr.Zero);
            Register(watchMouse, 2, RawKeyboardFallback.RIDEV_REMOVE, IntPtr.Zero);
        }

        /// <summary>
        /// The user is there: idle input lets go and idle time counts again from now.
        /// </summary>
        internal void Activity()
        {
            lastActivity = clock();
            if (!sending) return;
            try
            {
                StopSending();
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        private void StopSending()
        {
            sending = false;
            Release();
        }

        private void Release()
        {
            InputSpec input = pressed;
            pressed = null;
            if (input == null) return;
            setOutput(input, false);
        }

        /// <summary>
        /// Turns idle input off and tells the owner, which decides what the user sees.
        /// </summary>
        private void Fail(Exception ex)
        {
            AppLog.Write("Idle gamepad input failed", ex);
            timer.Enabled = false;
            options = new IdleGamepadOptions();
            try { StopSending(); } catch { }
            Action<Exception> handler = Failed;
            if (handler != null) handler(ex);
        }

        private static void Register(bool watch, ushort usage, uint flags, IntPtr handle)
        {
            if (watch && !RawKeyboardFallback.Register(usage, flags, handle))
                AppLog.Write("Idle gamepad could not register raw input, usage " + usage);
        }
    }
}
