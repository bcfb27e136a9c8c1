/*
 * Checks XInputInputService against fed pad events. It covers which changes raise down and up
 * events, how the virtual pad's own slot is skipped, how the topology version moves, and how the
 * composite provider joins it with a real SDL3 library. Events and state change only at Poll, so
 * each feed is followed by a Poll. The finally blocks disconnect fed pads and dispose the service
 * so later tests start with none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace InputStitch.Tests
{
    public class GamepadInputTests
    {
        [Fact]
        public void FedPadRaisesDownsAndUpsForButtonsAndTriggersButNotSticks()
        {
            List<string> events = new List<string>();
            XInputInputService xinput = new XInputInputService(() => GamepadOutput.OwnXboxUserIndex);
            // Each event is recorded as direction, control and slot, the form the expected list
            // uses.
            xinput.InputDown = e => events.Add("down " + e.Input.GamepadControl + " " + e.DeviceIndex);
            xinput.InputUp = e => events.Add("up " + e.Input.GamepadControl + " " + e.DeviceIndex);
            try
            {
                StandIn.Feed("pad 2 connect", "pad 2 button a down");
                xinput.Poll();
                // A button already held when the pad appears is its baseline, not a press.
                Assert.Empty(events);

                StandIn.Feed("pad 2 button a up", "pad 2 button rb down", "pad 2 stick left 0 30000", "pad 2 trigger right 230");
                xinput.Poll();
                // A right trigger value of 230 satisfies the trigger on slot 2 only; slot 1 has no
                // pad.
                Assert.True(xinput.IsTriggerSatisfied(new TriggerSpec { Kind = InputKind.Gamepad, GamepadControl = GamepadControl.RightTrigger, GamepadUserIndex = 2 }));
                Assert.False(xinput.IsTriggerSatisfied(new TriggerSpec { Kind = InputKind.Gamepad, GamepadControl = GamepadControl.RightTrigger, GamepadUserIndex = 1 }));
                // A pushed stick is no press, as in the SDL3 provider.
                Assert.False(xinput.IsTriggerSatisfied(new TriggerSpec { Kind = InputKind.Gamepad, GamepadControl = GamepadControl.LeftStick, GamepadUserIndex = 2 }));
                // Between the release line and the press line nothing changes.
                StandIn.Feed("pad 2 trigger right 190");
                // The RightTrigger up in the expected list therefore comes from the disconnect,
                // not from this value.
                xinput.Poll();
                StandIn.Feed("pad 2 disconnect");
                // The disconnect releases whatever is still held: RightShoulder and RightTrigger.
                xinput.Poll();

                // The fed button a is reported as South, and its release raises an up even though
                // its press was only the baseline.
                Assert.Equal(new[]
                {
                    "down RightShoulder 2", "down RightTrigger 2",
                    "up South 2",
                    "up RightShoulder 2", "up RightTrigger 2"
                }, events.ToArray());
            }
            finally
            {
                StandIn.Feed("pad 2 disconnect");
                xinput.Dispose();
            }
        }

        [Fact]
        public void OwnVirtualPadIsNeverReadAndTopologyMovesOnConnectAndDisconnect()
        {
            List<InputEventInfo> downs = new List<InputEventInfo>();
            XInputInputService xinput = new XInputInputService(() => GamepadOutput.OwnXboxUserIndex);
            xinput.InputDown = downs.Add;
            try
            {
                // A Poll before reading the version, so the start value already reflects the
                // current pads.
                xinput.Poll();
                long start = xinput.TopologyVersion;
                GamepadOutput.EnsureConnected("Xbox360");
                // A button pressed on the virtual pad must not surface as input or as a connected
                // slot, and must not move the topology version.
                GamepadOutput.Send(new InputSpec { Kind = InputKind.Gamepad, GamepadControl = GamepadControl.North }, true);
                xinput.Poll();
                Assert.Empty(downs);
                Assert.Empty(xinput.ConnectedDeviceIndices());
                Assert.Equal(start, xinput.TopologyVersion);

                StandIn.Feed("pad 3 connect");
                xinput.Poll();
                Assert.Equal(new[] { 3 }, xinput.ConnectedDeviceIndices());
                // Each connect or disconnect adds one to the version.
                Assert.Equal(start + 1, xinput.TopologyVersion);
                StandIn.Feed("pad 3 disconnect");
                xinput.Poll();
                Assert.Equal(start + 2, xinput.TopologyVersion);
            }
            finally
            {
                GamepadOutput.Disconnect();
                StandIn.Feed("pad 3 disconnect");
                xinput.Dispose();
            }
        }

        [Fact]
        public void CompositeWithRealSdl3ReportsTheXInputPadAndSdl3Ready()
        {
            // A cached SDL3.dll that is not the pinned build is passed over.
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InputStitch", "runtime", Environment.Is64BitProcess ? "x64" : "x86");
            Directory.CreateDirectory(cache);
            File.WriteAllText(Path.Combine(cache, "SDL3.dll"), "another build");
            // The cached file holds text rather than the expected build, so resolving with no
            // explicit path yields null instead of using it.
            Assert.Null(Sdl3NativeApi.ResolveLibraryPath(null));

            // The build places this machine's libSDL3.so beside the tests.
            Environment.SetEnvironmentVariable(Sdl3NativeApi.DllPathEnvironmentVariable, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libSDL3.so"));
            XInputInputService xinput = new XInputInputService(() => GamepadOutput.OwnXboxUserIndex);
            Sdl3InputProvider sdl3 = new Sdl3InputProvider(new Sdl3NativeApi());
            CompositeInputProvider composite = new CompositeInputProvider(xinput, sdl3);
            try
            {
                StandIn.Feed("pad 1 connect");
                // After one Poll, SDL3 reports ready with no devices, while the pad on slot 1
                // appears through the composite.
                composite.Poll();

                Assert.Equal("ready; devices=0", sdl3.StatusSummary);
                Assert.Empty(sdl3.ConnectedDeviceIndices());
                Assert.Equal(new[] { 1 }, composite.ConnectedDeviceIndices());
                XInputPadState state;
                // The composite answers state queries for a slot that only the XInput provider
                // holds.
                Assert.True(composite.TryGetState(1, out state));
            }
            finally
            {
                StandIn.Feed("pad 1 disconnect");
                composite.Dispose();
                Environment.SetEnvironmentVariable(Sdl3NativeApi.DllPathEnvironmentVariable, null);
            }
        }
    }
}
