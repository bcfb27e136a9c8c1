using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace InputStitch
{
    /// <summary>
    /// A source of controller input: polled on the input tick, it reports presses and releases
    /// of gamepad controls as InputEventInfo with the device index that produced them.
    /// </summary>
    internal interface IGamepadInputProvider : IDisposable
    {
        string ProviderName { get; }
        Action<InputEventInfo> InputDown { get; set; }
        Action<InputEventInfo> InputUp { get; set; }
        /// <summary>Moves whenever a device appears or disappears.</summary>
        long TopologyVersion { get; }
        void Poll();
        int[] ConnectedDeviceIndices();
        bool TryGetState(int deviceIndex, out XInputPadState state);
        /// <summary>Whether the trigger's gamepad control is held right now.</summary>
        bool IsTriggerSatisfied(TriggerSpec trigger);
    }

    /// <summary>
    /// One pad's state in XInput's layout, which every provider maps its devices into.
    /// </summary>
    internal struct XInputPadState
    {
        public bool Connected;
        public ushort Buttons;
        public byte LeftTrigger;
        public byte RightTrigger;
        public short ThumbLX;
        public short ThumbLY;
        public short ThumbRX;
        public short ThumbRY;
    }

    /// <summary>
    /// A controller as device discovery and the device registry describe it.
    /// </summary>
    internal sealed class GamingDeviceDescriptor
    {
        public string ProviderName = "";
        public string ProviderDeviceKey = "";
        public string DeviceInstancePath = "";
        public string Product = "";
        public string Description = "";
        /// <summary>The container that groups the device's functions, from discovery.</summary>
        public string ContainerId = "";
        public bool Present;
        public bool GamingDevice;
    }

    /// <summary>
    /// What a listed device is to the program, as the identity service judges it.
    /// </summary>
    internal enum DeviceInventoryRole
    {
        Unknown,
        /// <summary>A physical controller the program reads through XInput.</summary>
        PhysicalController,
        /// <summary>A controller the program reads through SDL3.</summary>
        SdlController,
        /// <summary>A controller the hiding driver hides that no other source shows.</summary>
        HiddenController,
        /// <summary>The program's own virtual pad.</summary>
        VirtualOutput
    }

    /// <summary>
    /// Reads the four XInput slots. The program's own virtual pad is never read back as input.
    /// Buttons report on each change; triggers press at 80 % and release at 70 %, so a trigger
    /// resting near the line does not flap. Sticks report no edges, as in the SDL3 provider. A pad's first state after it connects is taken
    /// silently, and a pad that goes away releases whatever it held.
    /// </summary>
    internal sealed class XInputInputService : IGamepadInputProvider
    {
        private const int SlotCount = 4;
        private const int ERROR_SUCCESS = 0;
        private const int PressPercent = 80;
        private const int ReleasePercent = 70;

        private static readonly GamepadControl[] AnalogControls = { GamepadControl.LeftTrigger, GamepadControl.RightTrigger };

        [StructLayout(LayoutKind.Sequential)]
        private struct XINPUT_STATE
        {
            public uint dwPacketNumber;
            public ushort wButtons;
            public byte bLeftTrigger;
            public byte bRightTrigger;
            public short sThumbLX;
            public short sThumbLY;
            public short sThumbRX;
            public short sThumbRY;
        }

        [DllImport("xinput1_4.dll")]
        private static extern int XInputGetState(int userIndex, out XINPUT_STATE state);

        private readonly Func<int> ownUserIndex;
        private readonly object sync = new object();
        private readonly XInputPadState[] states = new XInputPadState[SlotCount];
        /// <summary>Which analog controls of each slot are pressed, in AnalogControls order.</summary>
        private readonly bool[,] analogDown = new bool[SlotCount, AnalogControls.Length];
        private long topologyVersion;
        private bool disposed;

        internal XInputInputService(Func<int> ownUserIndex)
        {
            this.ownUserIndex = ownUserIndex;
        }

        public string ProviderName
        {
            get { return "xinput"; }
        }

        public Action<InputEventInfo> InputDown { get; set; }

        public Action<InputEventInfo> InputUp { get; set; }

        public long TopologyVersion
        {
            get { lock (sync) return topologyVersion; }
        }

        public void Poll()
        {
            int own = ownUserIndex == null ? -1 : ownUserIndex();
            List<InputEventInfo> downs = new List<InputEventInfo>();
            List<InputEventInfo> ups = new List<InputEventInfo>();
            lock (sync)
            {
                if (disposed) return;
                for (int slot = 0; slot < SlotCount; slot++)
                {
                    XInputPadState current = new XInputPadState();
                    XINPUT_STATE raw;
                    if (slot != own && XInputGetState(slot, out raw) == ERROR_SUCCESS)
                    {
                        current.Connected = true;
                        current.Buttons = raw.wButtons;
                        current.LeftTrigger = raw.bLeftTrigger;
                        current.RightTrigger = raw.bRightTrigger;
                        current.ThumbLX = raw.sThumbLX;
                        current.ThumbLY = raw.sThumbLY;
                        current.ThumbRX = raw.sThumbRX;
                        current.ThumbRY = raw.sThumbRY;
                    }
                    XInputPadState previous = states[slot];
                    if (current.Connected != previous.Connected) topologyVersion++;
                    if (current.Connected && !previous.Connected)
                    {
                        // The first state after connecting is the baseline, not a press.
                        for (int i = 0; i < AnalogControls.Length; i++) analogDown[slot, i] = AnalogPercent(current, AnalogControls[i]) >= PressPercent;
                    }
                    else
                    {
                        CollectEdges(slot, previous, current, downs, ups);
                    }
                    states[slot] = current;
                }
            }
            Raise(InputDown, downs);
            Raise(InputUp, ups);
        }

        public int[] ConnectedDeviceIndices()
        {
            List<int> indices = new List<int>();
            lock (sync)
            {
                for (int slot = 0; slot < SlotCount; slot++)
                {
                    if (states[slot].Connected) indices.Add(slot);
                }
            }
            return indices.ToArray();
        }

        public bool TryGetState(int deviceIndex, out XInputPadState state)
        {
            lock (sync)
            {
                state = deviceIndex >= 0 && deviceIndex < SlotCount ? states[deviceIndex] : new XInputPadState();
                return state.Connected;
            }
        }

        /// <summary>
        /// A trigger with a user index checks that slot; a negative index matches any pad.
        /// </summary>
        public bool IsTriggerSatisfied(TriggerSpec trigger)
        {
            if (trigger == null || trigger.Kind != InputKind.Gamepad) return false;
            lock (sync)
            {
                for (int slot = 0; slot < SlotCount; slot++)
                {
                    if ((trigger.GamepadUserIndex < 0 || trigger.GamepadUserIndex == slot) && IsDown(slot, trigger.GamepadControl)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Releases everything still held, so no listener is left with a stuck control.
        /// </summary>
        public void Dispose()
        {
            List<InputEventInfo> downs = new List<InputEventInfo>();
            List<InputEventInfo> ups = new List<InputEventInfo>();
            lock (sync)
            {
                if (disposed) return;
                disposed = true;
                for (int slot = 0; slot < SlotCount; slot++)
                {
                    if (states[slot].Connected) topologyVersion++;
                    CollectEdges(slot, states[slot], new XInputPadState(), downs, ups);
                    states[slot] = new XInputPadState();
                }
            }
            Raise(InputUp, ups);
        }

        private bool IsDown(int slot, GamepadControl control)
        {
            if (!states[slot].Connected) return false;
            int analog = Array.IndexOf(AnalogControls, control);
            if (analog >= 0) return analogDown[slot, analog];
            int button = Array.IndexOf(Sdl3InputProvider.EdgeControls, control);
            return button >= 0 && (states[slot].Buttons & Sdl3InputProvider.EdgeMasks[button]) != 0;
        }

        private void CollectEdges(int slot, XInputPadState previous, XInputPadState current, List<InputEventInfo> downs, List<InputEventInfo> ups)
        {
            for (int i = 0; i < Sdl3InputProvider.EdgeMasks.Length; i++)
            {
                bool was = (previous.Buttons & Sdl3InputProvider.EdgeMasks[i]) != 0;
                bool now = (current.Buttons & Sdl3InputProvider.EdgeMasks[i]) != 0;
                if (was != now) (now ? downs : ups).Add(Edge(slot, Sdl3InputProvider.EdgeControls[i]));
            }
            for (int i = 0; i < AnalogControls.Length; i++)
            {
                int percent = AnalogPercent(current, AnalogControls[i]);
                if (!analogDown[slot, i] && percent >= PressPercent)
                {
                    analogDown[slot, i] = true;
                    downs.Add(Edge(slot, AnalogControls[i]));
                }
                else if (analogDown[slot, i] && percent <= ReleasePercent)
                {
                    analogDown[slot, i] = false;
                    ups.Add(Edge(slot, AnalogControls[i]));
                }
            }
        }

        /// <summary>
        /// How far a trigger is pulled, 0 to 100.
        /// </summary>
        private static int AnalogPercent(XInputPadState state, GamepadControl control)
        {
            return (control == GamepadControl.LeftTrigger ? state.LeftTrigger : state.RightTrigger) * 100 / byte.MaxValue;
        }

        private static InputEventInfo Edge(int slot, GamepadControl control)
        {
            InputEventInfo edge = new InputEventInfo();
            edge.Input = new InputSpec { Kind = InputKind.Gamepad, GamepadControl = control };
            edge.DeviceIndex = slot;
            return edge;
        }

        /// <summary>
        /// Handlers run outside the lock, so they may call back into the provider.
        /// </summary>
        private static void Raise(Action<InputEventInfo> handler, List<InputEventInfo> edges)
        {
            if (handler == null) return;
            foreach (InputEventInfo edge in edges) handler(edge);
        }
    }
}
