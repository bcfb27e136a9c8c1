using System;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Exceptions;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.DualShock4;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace InputStitch
{
    /// <summary>
    /// Why a virtual gamepad could not be used: output switched off in Settings, or anything else
    /// (a missing driver among it), which the driver guidance explains.
    /// </summary>
    public enum GamepadFailureKind
    {
        Other,
        OutputDisabled
    }

    /// <summary>
    /// One virtual controller that gamepad steps are sent to. GamepadOutput serializes every call.
    /// </summary>
    public interface IVirtualGamepadBackend
    {
        bool IsConnected { get; }
        /// <summary>"Xbox360" or "DualShock4" while connected.</summary>
        string ConnectedType { get; }
        /// <summary>The XInput slot the virtual Xbox 360 pad took, or -1, so input never reads it back.</summary>
        int OwnXboxUserIndex { get; }
        void Connect(string type);
        void Disconnect();
        void Send(InputSpec input, bool down);
        void NeutralizeAll();
    }

    /// <summary>
    /// Drives an Xbox 360 or DualShock 4 target through the ViGEm bus. Each Send updates the held
    /// state of one control and submits the whole report.
    /// </summary>
    public sealed class VigemVirtualGamepadBackend : IVirtualGamepadBackend
    {
        private ViGEmClient client;
        private IXbox360Controller xbox;
        private IDualShock4Controller dualShock;
        /// <summary>The DualShock 4 reports the d-pad as one direction, so the held arrows are kept.</summary>
        private bool up, down, left, right;

        public bool IsConnected
        {
            get { return xbox != null || dualShock != null; }
        }

        public string ConnectedType
        {
            get { return xbox != null ? VirtualGamepadTypes.Xbox360 : dualShock != null ? VirtualGamepadTypes.DualShock4 : ""; }
        }

        public int OwnXboxUserIndex
        {
            get { return xbox == null ? -1 : xbox.UserIndex; }
        }

        public void Connect(string type)
        {
            // Disconnect runs first so a repeated Connect releases the previous target and client
            // instead of leaving two virtual pads on the bus.
            Disconnect();
            try
            {
                client = new ViGEmClient();
                if (type == VirtualGamepadTypes.DualShock4)
                {
                    IDualShock4Controller target = client.CreateDualShock4Controller();
                    target.Connect();
                    // The field is assigned only after target.Connect succeeds, so IsConnected
                    // stays false if plugging in throws.
                    dualShock = target;
                }
                else
                {
                    IXbox360Controller target = client.CreateXbox360Controller();
                    target.Connect();
                    xbox = target;
                }
            }
            catch (VigemBusNotFoundException ex)
            {
                // Releases the client created above before wrapping the bus error, so a failed
                // Connect leaves no client behind.
                Disconnect();
                throw new GamepadOutputException(GamepadFailureKind.Other,
                    Localizer.IsEnglish ? "The ViGEmBus driver was not found." : "未检测到 ViGEmBus 驱动。", ex);
            }
            catch
            {
                // Any other failure also drops partial state, then rethrows the original exception
                // unchanged.
                Disconnect();
                throw;
            }
        }

        public void Disconnect()
        {
            try
            {
                if (xbox != null) xbox.Disconnect();
                if (dualShock != null) dualShock.Disconnect();
            }
            finally
            {
                // These resets sit in finally so the fields are cleared and the client disposed
                // even when a target's Disconnect throws; that exception still propagates.
                xbox = null;
                dualShock = null;
                // Cleared so a later DualShock 4 connection does not start from stale arrows.
                up = down = left = right = false;
                if (client != null) client.Dispose();
                client = null;
            }
        }

        public void Send(InputSpec input, bool pressed)
        {
            // Null and non-gamepad inputs are dropped before the connection check, so they never
            // throw even while disconnected.
            if (input == null || input.Kind != InputKind.Gamepad) return;
            if (xbox != null)
            {
                SendXbox(input, pressed);
                xbox.SubmitReport();
            }
            else if (dualShock != null)
            {
                SendDualShock(input, pressed);
                dualShock.SubmitReport();
            }
            else
            {
                // Reached only for a gamepad input with no target connected.
                throw new InvalidOperationException("The virtual gamepad is not connected.");
            }
        }

        public void NeutralizeAll()
        {
            // Clearing the kept arrows keeps the next d-pad press from combining with ones held
            // before the reset.
            up = down = left = right = false;
            if (xbox != null)
            {
                // The reset is submitted at once so the bus sees every control released.
                xbox.ResetReport();
                xbox.SubmitReport();
            }
            if (dualShock != null)
            {
                dualShock.ResetReport();
                dualShock.SubmitReport();
            }
        }

        private void SendXbox(InputSpec input, bool pressed)
        {
            switch (input.GamepadControl)
            {
                case GamepadControl.LeftStick:
                case GamepadControl.RightStick:
                    bool leftStick = input.GamepadControl == GamepadControl.LeftStick;
                    // Both axes are written on press and on release; release returns them to the
                    // centre 0.
                    xbox.SetAxisValue(leftStick ? Xbox360Axis.LeftThumbX : Xbox360Axis.RightThumbX, pressed ? StickAxis(input.GamepadX) : (short)0);
                    xbox.SetAxisValue(leftStick ? Xbox360Axis.LeftThumbY : Xbox360Axis.RightThumbY, pressed ? StickAxis(input.GamepadY) : (short)0);
                    return;
                case GamepadControl.LeftTrigger:
                    xbox.SetSliderValue(Xbox360Slider.LeftTrigger, pressed ? TriggerValue(input.GamepadValue) : (byte)0);
                    return;
                case GamepadControl.RightTrigger:
                    xbox.SetSliderValue(Xbox360Slider.RightTrigger, pressed ? TriggerValue(input.GamepadValue) : (byte)0);
                    return;
            }
            // Every control not handled above is a button; an unmapped one throws in XboxButton
            // before SubmitReport, so nothing is sent.
            xbox.SetButtonState(XboxButton(input.GamepadControl), pressed);
        }

        private static Xbox360Button XboxButton(GamepadControl control)
        {
            switch (control)
            {
                case GamepadControl.South: return Xbox360Button.A;
                case GamepadControl.East: return Xbox360Button.B;
                case GamepadControl.West: return Xbox360Button.X;
                case GamepadControl.North: return Xbox360Button.Y;
                case GamepadControl.DPadUp: return Xbox360Button.Up;
                case GamepadControl.DPadDown: return Xbox360Button.Down;
                case GamepadControl.DPadLeft: return Xbox360Button.Left;
                case GamepadControl.DPadRight: return Xbox360Button.Right;
                case GamepadControl.LeftShoulder: return Xbox360Button.LeftShoulder;
                case GamepadControl.RightShoulder: return Xbox360Button.RightShoulder;
                case GamepadControl.Back: return Xbox360Button.Back;
                case GamepadControl.Start: return Xbox360Button.Start;
                case GamepadControl.LeftThumb: return Xbox360Button.LeftThumb;
                case GamepadControl.RightThumb: return Xbox360Button.RightThumb;
                case GamepadControl.Guide: return Xbox360Button.Guide;
            }
            throw new ArgumentOutOfRangeException("control");
        }

        private void SendDualShock(InputSpec input, bool pressed)
        {
            switch (input.GamepadControl)
            {
                case GamepadControl.LeftStick:
                case GamepadControl.RightStick:
                    bool leftStick = input.GamepadControl == GamepadControl.LeftStick;
                    // The DualShock 4 centres its axes on 128 and grows Y downwards.
                    dualShock.SetAxisValue(leftStick ? DualShock4Axis.LeftThumbX : DualShock4Axis.RightThumbX, pressed ? ByteAxis(input.GamepadX) : (byte)128);
                    // Y is negated for the downward axis: GamepadY 100 gives ByteAxis(-100) = 0,
                    // the top.
                    dualShock.SetAxisValue(leftStick ? DualShock4Axis.LeftThumbY : DualShock4Axis.RightThumbY, pressed ? ByteAxis(-input.GamepadY) : (byte)128);
                    return;
                case GamepadControl.LeftTrigger:
                    dualShock.SetSliderValue(DualShock4Slider.LeftTrigger, pressed ? TriggerValue(input.GamepadValue) : (byte)0);
                    return;
                case GamepadControl.RightTrigger:
                    dualShock.SetSliderValue(DualShock4Slider.RightTrigger, pressed ? TriggerValue(input.GamepadValue) : (byte)0);
                    return;
                case GamepadControl.Guide:
                    dualShock.SetButtonState(DualShock4SpecialButton.Ps, pressed);
                    return;
                // The arrows break out of the switch instead of returning, so the combined
                // direction is recomputed below.
                case GamepadControl.DPadUp: up = pressed; break;
                case GamepadControl.DPadDown: down = pressed; break;
                case GamepadControl.DPadLeft: left = pressed; break;
                case GamepadControl.DPadRight: right = pressed; break;
                default:
                    // D-pad and Guide never reach here; any other control without a DualShock 4
                    // button throws.
                    dualShock.SetButtonState(DualShockButton(input.GamepadControl), pressed);
                    return;
            }
            dualShock.SetDPadDirection(DPadDirection());
        }

        private static DualShock4Button DualShockButton(GamepadControl control)
        {
            switch (control)
            {
                case GamepadControl.South: return DualShock4Button.Cross;
                case GamepadControl.East: return DualShock4Button.Circle;
                case GamepadControl.West: return DualShock4Button.Square;
                case GamepadControl.North: return DualShock4Button.Triangle;
                case GamepadControl.LeftShoulder: return DualShock4Button.ShoulderLeft;
                case GamepadControl.RightShoulder: return DualShock4Button.ShoulderRight;
                case GamepadControl.Back: return DualShock4Button.Share;
                case GamepadControl.Start: return DualShock4Button.Options;
                case GamepadControl.LeftThumb: return DualShock4Button.ThumbLeft;
                case GamepadControl.RightThumb: return DualShock4Button.ThumbRight;
            }
            throw new ArgumentOutOfRangeException("control");
        }

        /// <summary>
        /// Opposite arrows cancel each other; two neighbouring arrows give the diagonal.
        /// </summary>
        private DualShock4DPadDirection DPadDirection()
        {
            // Example: up, down and right held give vertical 0 and horizontal 1, so East.
            int vertical = (up ? 1 : 0) - (down ? 1 : 0);
            int horizontal = (right ? 1 : 0) - (left ? 1 : 0);
            if (vertical > 0) return horizontal > 0 ? DualShock4DPadDirection.NorthEast : horizontal < 0 ? DualShock4DPadDirection.NorthWest : DualShock4DPadDirection.North;
            if (vertical < 0) return horizontal > 0 ? DualShock4DPadDirection.SouthEast : horizontal < 0 ? DualShock4DPadDirection.SouthWest : DualShock4DPadDirection.South;
            return horizontal > 0 ? DualShock4DPadDirection.East : horizontal < 0 ? DualShock4DPadDirection.West : DualShock4DPadDirection.None;
        }

        /// <summary>-100..100 to the XInput range -32767..32767.</summary>
        private static short StickAxis(int percent)
        {
            // The clamp comes first, so out-of-range percents saturate. 100 gives 32767, -100
            // gives -32767 (never -32768), 50 gives 16383 because integer division truncates.
            return (short)(Math.Max(-100, Math.Min(100, percent)) * 32767 / 100);
        }

        /// <summary>-100..100 to 0..255 around the centre 128.</summary>
        private static byte ByteAxis(int percent)
        {
            // 128 + percent * 128 / 100: 50 gives 192, -50 gives 64, -100 gives 0, and 100 gives
            // 256, which the outer clamp holds at 255 before the byte cast.
            return (byte)Math.Max(0, Math.Min(255, 128 + Math.Max(-100, Math.Min(100, percent)) * 128 / 100));
        }

        private static byte TriggerValue(int percent)
        {
            // Negative percents clamp to 0; 50 gives 127 and 100 gives 255.
            return (byte)(Math.Max(0, Math.Min(100, percent)) * 255 / 100);
        }
    }
}
