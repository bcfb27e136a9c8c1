using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace InputStitch
{
    /// <summary>
    /// Raw Input for the keyboard, registered on the main window so key edges still arrive when
    /// the low-level hook misses them. The window passes its messages to ProcessWindowMessage,
    /// which turns each WM_INPUT keyboard record into a RawKeyboardEvent.
    /// </summary>
    internal sealed class RawKeyboardFallback : IDisposable
    {
        internal const int WM_INPUT = 0x00FF;
        internal const uint RIDEV_REMOVE = 0x00000001;
        internal const uint RIDEV_INPUTSINK = 0x00000100;
        private const uint RID_INPUT = 0x10000003;
        internal const uint RIM_TYPEKEYBOARD = 1;
        private const ushort RI_KEY_BREAK = 1;
        private const ushort RI_KEY_E0 = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICE
        {
            public ushort usUsagePage;
            public ushort usUsage;
            public uint dwFlags;
            public IntPtr hwndTarget;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct RAWINPUTHEADER
        {
            public uint dwType;
            public uint dwSize;
            public IntPtr hDevice;
            public IntPtr wParam;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWKEYBOARD
        {
            public ushort MakeCode;
            public ushort Flags;
            public ushort Reserved;
            public ushort VKey;
            public uint Message;
            public uint ExtraInformation;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetRawInputData(IntPtr rawInput, uint command, IntPtr data, ref uint size, uint headerSize);

        private long eventCount;

        internal event Action<RawKeyboardEvent> Input;

        internal bool Registered { get; private set; }

        internal long EventCount
        {
            get { return Interlocked.Read(ref eventCount); }
        }

        /// <summary>
        /// Input sink: the window gets keyboard input even while another program is in front.
        /// </summary>
        internal void AttachWindow(IntPtr window)
        {
            Registered = Register(6, RIDEV_INPUTSINK, window);
        }

        internal void ProcessWindowMessage(int message, IntPtr lParam)
        {
            if (message != WM_INPUT || !Registered) return;
            ReadRecord(lParam, (header, record) =>
            {
                if (header.dwType != RIM_TYPEKEYBOARD) return;
                RAWKEYBOARD keyboard = (RAWKEYBOARD)Marshal.PtrToStructure(record + Marshal.SizeOf(typeof(RAWINPUTHEADER)), typeof(RAWKEYBOARD));
                Interlocked.Increment(ref eventCount);
                Action<RawKeyboardEvent> handler = Input;
                if (handler != null)
                {
                    handler(new RawKeyboardEvent
                    {
                        VirtualKey = keyboard.VKey,
                        ScanCode = keyboard.MakeCode,
                        Extended = (keyboard.Flags & RI_KEY_E0) != 0,
                        Down = (keyboard.Flags & RI_KEY_BREAK) == 0
                    });
                }
            });
        }

        /// <summary>
        /// Reads the raw input record a WM_INPUT message names and hands its header and the whole
        /// record to read, while the record is held; a record that cannot be read is skipped.
        /// </summary>
        internal static void ReadRecord(IntPtr rawInput, Action<RAWINPUTHEADER, IntPtr> read)
        {
            uint headerSize = (uint)Marshal.SizeOf(typeof(RAWINPUTHEADER));
            uint size = 0;
            if (GetRawInputData(rawInput, RID_INPUT, IntPtr.Zero, ref size, headerSize) != 0 || size < headerSize) return;
            IntPtr buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                if (GetRawInputData(rawInput, RID_INPUT, buffer, ref size, headerSize) == uint.MaxValue) return;
                read((RAWINPUTHEADER)Marshal.PtrToStructure(buffer, typeof(RAWINPUTHEADER)), buffer);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public void Dispose()
        {
            if (Registered)
            {
                Register(6, RIDEV_REMOVE, IntPtr.Zero);
                Registered = false;
            }
        }

        /// <summary>
        /// Registers, or with RIDEV_REMOVE ends, raw input of one generic desktop usage (usage
        /// page 1) for the window: 6 is the keyboard, 2 the mouse.
        /// </summary>
        internal static bool Register(ushort usage, uint flags, IntPtr window)
        {
            RAWINPUTDEVICE[] devices = { new RAWINPUTDEVICE { usUsagePage = 1, usUsage = usage, dwFlags = flags, hwndTarget = window } };
            return RegisterRawInputDevices(devices, 1, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE)));
        }
    }
}
