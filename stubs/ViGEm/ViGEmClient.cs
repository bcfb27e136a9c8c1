// Stand-in for the ViGEm client library (Nefarius.ViGEm.Client) and the ViGEmBus driver behind it,
// which NuGet does not serve and which no Linux machine can load. It holds only the namespaces and
// members InputStitch's VigemVirtualGamepadBackend calls. A connected Xbox 360 target takes the
// next free XInput slot of the Windows stand-in (stubs/win32), so XInputGetState sees it as the
// driver's pad would; every report submitted is written to the stand-in's output log. Setting
// INPUTSTITCH_VIGEM_BUS=off switches the bus off: the client then fails as it does without the
// driver installed.
using System;
using System.Runtime.InteropServices;
using Nefarius.ViGEm.Client.Exceptions;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.DualShock4;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace Nefarius.ViGEm.Client
{
    public sealed class ViGEmClient : IDisposable
    {
        public ViGEmClient()
        {
            // The bus counts as missing only when INPUTSTITCH_VIGEM_BUS equals "off" in any letter
            // case; the library instead throws this exception when the driver itself cannot be
            // found.
            if (string.Equals(Environment.GetEnvironmentVariable("INPUTSTITCH_VIGEM_BUS"), "off", StringComparison.OrdinalIgnoreCase))
            {
                throw new VigemBusNotFoundException("The ViGEmBus device was not found.");
            }
        }

        public IXbox360Controller CreateXbox360Controller()
        {
            return new Xbox360Controller();
        }

        public IDualShock4Controller CreateDualShock4Controller()
        {
            return new DualShock4Controller();
        }

        /// <summary>
        /// The body is empty in this stub, whereas the library's Dispose releases the client's
        /// connection to the bus driver.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Calls into the Windows stand-in library, which owns the XInput slots and the output log.
    /// </summary>
    internal static class StandIn
    {
        [DllImport("inputstitch_win32", EntryPoint = "StandIn_PlugVirtualPad")]
        internal static extern int PlugVirtualPad();

        [DllImport("inputstitch_win32", EntryPoint = "StandIn_UnplugVirtualPad")]
        internal static extern void UnplugVirtualPad(int slot);

        [DllImport("inputstitch_win32", EntryPoint = "StandIn_SetVirtualPadState")]
        internal static extern void SetVirtualPadState(int slot, ushort buttons, byte leftTrigger, byte rightTrigger,
            short leftX, short leftY, short rightX, short rightY);

        [DllImport("inputstitch_win32", EntryPoint = "StandIn_Log")]
        internal static extern void Log(string line);
    }

    internal sealed class Xbox360Controller : IXbox360Controller
    {
        private ushort buttons;
        private readonly short[] axes = new short[4];
        private readonly byte[] sliders = new byte[2];
        private int slot = -1;

        public int UserIndex
        {
            get
            {
                if (slot < 0)
                {
                    throw new InvalidOperationException("The target is not connected.");
                }
                return slot;
            }
        }

        public void Connect()
        {
            if (slot >= 0)
            {
                return;
            }
            slot = StandIn.PlugVirtualPad();
            if (slot < 0)
            {
                throw new InvalidOperationException("No free XInput slot for the virtual Xbox 360 controller.");
            }
            StandIn.Log("vigem x360 connect slot=" + slot);
        }

        public void Disconnect()
        {
            if (slot < 0)
            {
                return;
            }
            StandIn.UnplugVirtualPad(slot);
            StandIn.Log("vigem x360 disconnect slot=" + slot);
            slot = -1;
        }

        public void SetButtonState(Xbox360Button button, bool pressed)
        {
            buttons = pressed ? (ushort)(buttons | (ushort)button) : (ushort)(buttons & ~(ushort)button);
        }

        public void SetAxisValue(Xbox360Axis axis, short value)
        {
            axes[(int)axis] = value;
        }

        public void SetSliderValue(Xbox360Slider slider, byte value)
        {
            sliders[(int)slider] = value;
        }

        public void ResetReport()
        {
            buttons = 0;
            Array.Clear(axes, 0, axes.Length);
            Array.Clear(sliders, 0, sliders.Length);
        }

        public void SubmitReport()
        {
            if (slot < 0)
            {
                throw new InvalidOperationException("The target is not connected.");
            }
            StandIn.SetVirtualPadState(slot, buttons, sliders[0], sliders[1], axes[0], axes[1], axes[2], axes[3]);
            StandIn.Log("vigem x360 report slot=" + slot + " buttons=0x" + buttons.ToString("X4")
                + " lt=" + sliders[0] + " rt=" + sliders[1]
                + " lx=" + axes[0] + " ly=" + axes[1] + " rx=" + axes[2] + " ry=" + axes[3]);
        }
    }

    internal sealed class DualShock4Controller : IDualShock4Controller
    {
        private ushort buttons;
        private byte special;
        private DualShock4DPadDirection dpad = DualShock4DPadDirection.None;
        private readonly byte[] axes = { 128, 128, 128, 128 };
        private readonly byte[] sliders = new byte[2];
        private bool connected;

        public void Connect()
        {
            connected = true;
            StandIn.Log("vigem ds4 connect");
        }

        public void Disconnect()
        {
            if (connected)
            {
                connected = false;
                StandIn.Log("vigem ds4 disconnect");
            }
        }

        public void SetButtonState(DualShock4Button button, bool pressed)
        {
            buttons = pressed ? (ushort)(buttons | (ushort)button) : (ushort)(buttons & ~(ushort)button);
        }

        public void SetButtonState(DualShock4SpecialButton button, bool pressed)
        {
            special = pressed ? (byte)(special | (byte)button) : (byte)(special & ~(byte)button);
        }

        public void SetDPadDirection(DualShock4DPadDirection direction)
        {
            dpad = direction;
        }

        public void SetAxisValue(DualShock4Axis axis, byte value)
        {
            axes[(int)axis] = value;
        }

        public void SetSliderValue(DualShock4Slider slider, byte value)
        {
            sliders[(int)slider] = value;
        }

        public void ResetReport()
        {
            buttons = 0;
            special = 0;
            dpad = DualShock4DPadDirection.None;
            for (int i = 0; i < axes.Length; i++)
            {
                axes[i] = 128;
            }
            Array.Clear(sliders, 0, sliders.Length);
        }

        public void SubmitReport()
        {
            if (!connected)
            {
                throw new InvalidOperationException("The target is not connected.");
            }
            // The report is only written to the output log and reaches no device or XInput slot,
            // whereas the library sends each submitted report to the bus driver.
            StandIn.Log("vigem ds4 report buttons=0x" + buttons.ToString("X4") + " special=0x" + special.ToString("X2")
                + " dpad=" + dpad + " l2=" + sliders[0] + " r2=" + sliders[1]
                + " lx=" + axes[0] + " ly=" + axes[1] + " rx=" + axes[2] + " ry=" + axes[3]);
        }
    }
}

namespace Nefarius.ViGEm.Client.Exceptions
{
    public sealed class VigemBusNotFoundException : Exception
    {
        public VigemBusNotFoundException(string message) : base(message)
        {
        }
    }
}

namespace Nefarius.ViGEm.Client.Targets
{
    public interface IXbox360Controller
    {
        /// <summary>The XInput slot the connected target took.</summary>
        int UserIndex { get; }
        void Connect();
        void Disconnect();
        void SetButtonState(Xbox360Button button, bool pressed);
        void SetAxisValue(Xbox360Axis axis, short value);
        void SetSliderValue(Xbox360Slider slider, byte value);
        void ResetReport();
        void SubmitReport();
    }

    public interface IDualShock4Controller
    {
        void Connect();
        void Disconnect();
        void SetButtonState(DualShock4Button button, bool pressed);
        void SetButtonState(DualShock4SpecialButton button, bool pressed);
        void SetDPadDirection(DualShock4DPadDirection direction);
        void SetAxisValue(DualShock4Axis axis, byte value);
        void SetSliderValue(DualShock4Slider slider, byte value);
        void ResetReport();
        void SubmitReport();
    }
}

namespace Nefarius.ViGEm.Client.Targets.Xbox360
{
    /// <summary>Button bits as XInput reports them.</summary>
    public enum Xbox360Button : ushort
    {
        Up = 0x0001,
        Down = 0x0002,
        Left = 0x0004,
        Right = 0x0008,
        Start = 0x0010,
        Back = 0x0020,
        LeftThumb = 0x0040,
        RightThumb = 0x0080,
        LeftShoulder = 0x0100,
        RightShoulder = 0x0200,
        Guide = 0x0400,
        A = 0x1000,
        B = 0x2000,
        X = 0x4000,
        Y = 0x8000
    }

    public enum Xbox360Axis
    {
        LeftThumbX,
        LeftThumbY,
        RightThumbX,
        RightThumbY
    }

    public enum Xbox360Slider
    {
        LeftTrigger,
        RightTrigger
    }
}

namespace Nefarius.ViGEm.Client.Targets.DualShock4
{
    public enum DualShock4Button : ushort
    {
        ThumbRight = 0x8000,
        ThumbLeft = 0x4000,
        Options = 0x2000,
        Share = 0x1000,
        ShoulderRight = 0x0200,
        ShoulderLeft = 0x0100,
        Triangle = 0x0080,
        Circle = 0x0040,
        Cross = 0x0020,
        Square = 0x0010
    }

    public enum DualShock4SpecialButton : byte
    {
        Ps = 0x01
    }

    public enum DualShock4DPadDirection
    {
        None,
        North,
        NorthEast,
        East,
        SouthEast,
        South,
        SouthWest,
        West,
        NorthWest
    }

    public enum DualShock4Axis
    {
        LeftThumbX,
        LeftThumbY,
        RightThumbX,
        RightThumbY
    }

    public enum DualShock4Slider
    {
        LeftTrigger,
        RightTrigger
    }
}
