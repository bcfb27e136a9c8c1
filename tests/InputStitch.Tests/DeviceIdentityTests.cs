/*
 * Exercises device identity, the device manager dialog, the router's source policy, the
 * device-hiding backend and the idle-gamepad service, all over fed pad events. Pad state reaches
 * the services only through XInputInputService.Poll, so each feed is followed by a Poll before
 * anything is read. Each test writes its registry to a fresh temp file and deletes it in finally.
 * The finally blocks also disconnect fed pads and the virtual pad, because the feed and
 * GamepadOutput are static and a pad left behind would appear in the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace InputStitch.Tests
{
    public class DeviceIdentityTests
    {
        /// <summary>
        /// The identity service over XUSB and HidHide discovery and an XInput provider, built as
        /// MainForm builds it, with a clock the test moves.
        /// </summary>
        private static DeviceIdentityService Identity(string registry, XInputInputService xinput, Func<DateTime> clock)
        {
            // The provider's slots and topology version and GamepadOutput's state are passed as
            // delegates, so each Refresh reads their current values instead of values fixed at
            // construction.
            CompositeGamingDeviceDiscovery discovery = new CompositeGamingDeviceDiscovery(new WindowsXusbGamingDeviceDiscovery(), new HidHideGamingDeviceDiscovery(HidHideStandIn.Backend()));
            // The clock is a delegate as well, so changing the captured time before a Refresh
            // changes the first and last sighting times that Refresh records.
            return new DeviceIdentityService(registry, discovery, xinput.ConnectedDeviceIndices, () => GamepadOutput.OwnXboxUserIndex,
                () => GamepadOutput.IsConnected, () => GamepadOutput.ConnectedType, clock, () => xinput.TopologyVersion, () => null);
        }

        [Fact]
        public void IdentityRefreshListsFedPadsAndKeepsTheirKeysAcrossStarts()
        {
            // A fresh file name keeps registries from earlier runs from supplying keys or
            // first-sighting times.
            string registry = Path.Combine(Path.GetTempPath(), "inputstitch-registry-" + Guid.NewGuid().ToString("N") + ".xml");
            const string hiddenPad = @"HID\VID_054C&PID_09CC&MI_03\8&2F1A&0&0000";
            DateTime now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
            XInputInputService xinput = new XInputInputService(() => GamepadOutput.OwnXboxUserIndex);
            IDeviceHidingBackend hiding = HidHideStandIn.Backend();
            try
            {
                // Pad 0 is fed with ids and a serial, and pad 1 with none. The asserts below show
                // the first yields an instance path and fields built from those values, while the
                // second still gets a distinct key and a container id.
                StandIn.Feed("pad 0 connect 0x045e 0x02ea 3039373132", "pad 1 connect");
                // The path is hidden before the first Refresh, so the inventory must list it with
                // the hidden role.
                Assert.True(hiding.HideDevice(hiddenPad));
                // This Poll must come before Refresh so the connected slots and the topology
                // version include both pads.
                xinput.Poll();
                DeviceIdentityService first = Identity(registry, xinput, () => now);
                DeviceInventorySnapshot snapshot = first.Refresh();

                // Refresh keeps the topology version it read. It counts as current until a later
                // Poll sees a connect or disconnect.
                Assert.True(first.IsTopologyCurrent(xinput.TopologyVersion));
                Assert.True(snapshot.XInputTopologyStable && snapshot.RegistryWritable && snapshot.StableMetadataAvailable);
                DeviceInventoryItem serialPad = snapshot.Items.Single(i => i.XInputSlot == 0);
                DeviceInventoryItem portPad = snapshot.Items.Single(i => i.XInputSlot == 1);
                Assert.Equal(@"USB\VID_045E&PID_02EA\3039373132", serialPad.DeviceInstancePath);
                Assert.Equal(new[] { "045E", "02EA", "3039373132" }, new[] { serialPad.Vid, serialPad.Pid, serialPad.SerialNumber });
                Assert.Equal(DeviceInventoryRole.PhysicalController, portPad.Role);
                Assert.NotEqual(serialPad.DeviceKey, portPad.DeviceKey);
                Assert.NotEmpty(portPad.ContainerId);
                Assert.Equal(DeviceInventoryRole.HiddenController, snapshot.Items.Single(i => i.DeviceInstancePath == hiddenPad).Role);

                // A later start reads the registry back: the same devices keep their keys and first
                // sighting, and one that is gone is still listed, absent.
                now = now.AddHours(5);
                // Disconnecting pad 1 and polling moves the topology version, which is why the
                // first service is no longer current at the end.
                StandIn.Feed("pad 1 disconnect");
                xinput.Poll();
                // A second service over the same file stands for a new start. It has only the file
                // to learn the earlier keys and times from.
                DeviceInventorySnapshot later = Identity(registry, xinput, () => now).Refresh();
                DeviceInventoryItem serialAgain = later.Items.Single(i => i.DeviceKey == serialPad.DeviceKey);
                Assert.Equal(0, serialAgain.XInputSlot);
                // FirstSeenUtc comes from the file written five hours earlier, and LastSeenUtc
                // from this Refresh's clock.
                Assert.Equal(now.AddHours(-5), serialAgain.FirstSeenUtc);
                Assert.Equal(now, serialAgain.LastSeenUtc);
                DeviceInventoryItem gone = later.Items.Single(i => i.DeviceKey == portPad.DeviceKey);
                Assert.False(gone.Present);
                // The absent pad keeps the time it was last seen, which is the first start's
                // clock.
                Assert.Equal(now.AddHours(-5), gone.LastSeenUtc);
                Assert.False(first.IsTopologyCurrent(xinput.TopologyVersion));
            }
            finally
            {
                // Unhiding matters because the hidden list lives in a state file shared by every
                // test in the run.
                hiding.UnhideDevice(hiddenPad);
                StandIn.Feed("pad 0 disconnect", "pad 1 disconnect");
                xinput.Dispose();
                File.Delete(registry);
            }
        }

        [Fact]
        public void DeviceManagerListsFedPadsWithKeyAndSlotAndRereadsOnRefresh()
        {
            string registry = Path.Combine(Path.GetTempPath(), "inputstitch-registry-" + Guid.NewGuid().ToString("N") + ".xml");
            XInputInputService xinput = new XInputInputService(() => GamepadOutput.OwnXboxUserIndex);
            // The service reads the provider through delegates, so it sees pads fed after it is
            // built.
            DeviceIdentityService identity = Identity(registry, xinput, () => DateTime.UtcNow);
            try
            {
                StandIn.Feed("pad 3 connect");
                xinput.Poll();
                // The dialog gets a refresh delegate rather than a snapshot, so its refresh button
                // reads the inventory again.
                using (DeviceManagerDialog dialog = new DeviceManagerDialog(() => identity.Refresh()))
                {
                    dialog.Show();
                    System.Windows.Forms.DataGridView grid = (System.Windows.Forms.DataGridView)dialog.Controls.Find("deviceGrid", true).Single();
                    // Each row is reduced to the cells at indexes 1, 3 and 9. The expected strings
                    // show these hold the key label, the slot shown one-based, and the instance
                    // path: pad 3 shows as 4.
                    Func<string[]> rows = () => grid.Rows.Cast<System.Windows.Forms.DataGridViewRow>().Select(r => r.Cells[1].Value + " " + r.Cells[3].Value + " " + r.Cells[9].Value).ToArray();
                    Assert.Equal(new[] { "pad-1 4 " + @"USB\VID_045E&PID_028E\6&2C4D1E7&0&4" }, rows());
                    StandIn.Feed("pad 3 disconnect");
                    xinput.Poll();
                    ((System.Windows.Forms.Button)dialog.Controls.Find("deviceRefresh", true).Single()).PerformClick();
                    // After the disconnect the same key and path stay listed, but the slot cell
                    // shows a dash.
                    Assert.Equal(new[] { "pad-1 — " + @"USB\VID_045E&PID_028E\6&2C4D1E7&0&4" }, rows());
                }
            }
            finally
            {
                StandIn.Feed("pad 3 disconnect");
                xinput.Dispose();
                File.Delete(registry);
            }
        }

        [Fact]
        public void RouterCopiesPadsToTheVirtualPadAndThePolicyLeavesADeviceOut()
        {
            string registry = Path.Combine(Path.GetTempPath(), "inputstitch-registry-" + Guid.NewGuid().ToString("N") + ".xml");
            XInputInputService xinput = new XInputInputService(() => GamepadOutput.OwnXboxUserIndex);
            OutputOwnershipManager ownership = new OutputOwnershipManager(new DirectOutputBackend());
            DeviceIdentityService identity = Identity(registry, xinput, () => DateTime.UtcNow);
            // The policy starts from a default config. The first Tick below shows that this
            // default routes every physical pad.
            RouterSourcePolicyEvaluator policy = new RouterSourcePolicyEvaluator(identity, new RouterSourcePolicyConfig());
            GamepadRouterService router = new GamepadRouterService(ownership, policy);
            router.Configure(true);
            try
            {
                // The virtual pad is connected first so its slot is known and can be left out when
                // physical slots are picked.
                GamepadOutput.EnsureConnected("Xbox360");
                int own = GamepadOutput.OwnXboxUserIndex;
                // Takes the first two slots that are not the virtual pad's: with the virtual pad
                // at 0 these are 1 and 2.
                int[] physical = Enumerable.Range(0, 4).Where(slot => slot != own).Take(2).ToArray();
                StandIn.Feed("pad " + physical[0] + " connect", "pad " + physical[1] + " connect");
                xinput.Poll();
                // LogFromHere returns a reader of the lines logged after this point, so the
                // asserts see only this test's reports.
                Func<List<string>> log = StandIn.LogFromHere();
                StandIn.Feed("pad " + physical[0] + " button a down", "pad " + physical[0] + " stick left 0 32767", "pad " + physical[1] + " trigger right 255");
                xinput.Poll();
                router.Tick(xinput, own);
                // One report merges both pads on the virtual pad's slot: the first pad's button
                // and stick with the second pad's right trigger (rt=255). Both count as routed.
                Assert.Equal("vigem x360 report slot=" + own + " buttons=0x1000 lt=0 rt=255 lx=0 ly=32767 rx=0 ry=0", log().Last());
                Assert.Equal(2, router.RoutedControllerCount);

                // Selecting only the first pad by its key drops the second's trigger.
                string selected = identity.Refresh().Items.Single(i => i.XInputSlot == physical[0]).DeviceKey;
                // SelectedDevices mode with a single key keeps only that pad. rt falls to 0, while
                // the first pad's button and stick stay.
                policy.Update(new RouterSourcePolicyConfig { Mode = "SelectedDevices", DeviceKeys = { selected } });
                router.Tick(xinput, own);
                Assert.Equal("vigem x360 report slot=" + own + " buttons=0x1000 lt=0 rt=0 lx=0 ly=32767 rx=0 ry=0", log().Last());
                Assert.Equal(1, router.RoutedControllerCount);

                // A new pad makes the inventory stale: nothing is routed until it is read again.
                int third = Enumerable.Range(0, 4).First(slot => slot != own && !physical.Contains(slot));
                StandIn.Feed("pad " + third + " connect");
                xinput.Poll();
                // This Poll moves the topology version past what identity last read. Until Refresh
                // runs, the router sends a neutral report and reports the waiting status.
                router.Tick(xinput, own);
                Assert.Equal("waiting-for-device-identity", router.PolicyStatus);
                Assert.Equal("vigem x360 report slot=" + own + " buttons=0x0000 lt=0 rt=0 lx=0 ly=0 rx=0 ry=0", log().Last());
                identity.Refresh();
                router.Tick(xinput, own);
                // After Refresh the selected pad is routed again; the new pad is not selected, so
                // the report matches the earlier one.
                Assert.Equal("vigem x360 report slot=" + own + " buttons=0x1000 lt=0 rt=0 lx=0 ly=32767 rx=0 ry=0", log().Last());

                router.Stop("test");
                // Stop ends with a neutral report, so nothing stays pressed on the virtual pad.
                Assert.Equal("vigem x360 report slot=" + own + " buttons=0x0000 lt=0 rt=0 lx=0 ly=0 rx=0 ry=0", log().Last());
                StandIn.Feed("pad " + third + " disconnect");
            }
            finally
            {
                router.Dispose();
                GamepadOutput.Disconnect();
                StandIn.Feed("pad 0 disconnect", "pad 1 disconnect", "pad 2 disconnect", "pad 3 disconnect");
                xinput.Dispose();
                File.Delete(registry);
            }
        }

        [Fact]
        public void HidHideBackendRefusesABlankPath()
        {
            IDeviceHidingBackend backend = HidHideStandIn.Backend();
            // A whitespace-only path is refused and leaves a message in LastError.
            Assert.False(backend.HideDevice(" "));
            Assert.NotEmpty(backend.LastError);
        }

        [Fact]
        public void IdleGamepadNudgesAfterTheIdleTimeAndStopsOnActivityMacroRunPanicAndFailure()
        {
            // The service's clock, in milliseconds: IdleSeconds = 30 becomes a nudge due at 30000.
            long now = 0;
            bool nudging = false;
            OutputOwnershipManager ownership = new OutputOwnershipManager(new DirectOutputBackend());
            // Presses and releases go through the ownership manager under the owner name
            // idle-gamepad. The state is mirrored into nudging, which the asserts read.
            IdleGamepadService idle = new IdleGamepadService(() => GamepadOutput.EnsureConnected(),
                (input, down) => { if (down) ownership.SetDown("idle-gamepad", input); else ownership.SetUp("idle-gamepad", input); nudging = down; },
                () => GamepadOutput.OwnXboxUserIndex, () => now, true, true);
            List<Exception> failures = new List<Exception>();
            idle.Failed += failures.Add;
            Func<List<string>> log = StandIn.LogFromHere();
            // Raw input cannot be posted into Mono's windows: each record the stand-in logs is
            // handed to the window procedure as WM_INPUT would carry it.
            Action<bool, Action> input = (inScope, produce) =>
            {
                // Only lines written by produce are read, so records from earlier steps are not
                // replayed.
                Func<List<string>> records = StandIn.LogFromHere();
                produce();
                // A rawinput line's third field is handle=0x followed by hex. That hex becomes the
                // lParam of a 0x00FF message, with inScope passed through as the last argument.
                foreach (string line in records().Where(l => l.StartsWith("rawinput ", StringComparison.Ordinal)))
                    idle.ProcessWindowMessage(0x00FF, IntPtr.Zero, new IntPtr(Convert.ToInt64(line.Split(' ')[2].Substring("handle=0x".Length), 16)), inScope);
            };
            // Sets the clock and ticks in one step, returning whether a nudge is held afterwards.
            Func<long, bool> tickAt = time => { now = time; idle.Tick(); return nudging; };
            using (System.Windows.Forms.Form form = new System.Windows.Forms.Form())
            {
                try
                {
                    // AttachWindow needs a real window handle, hence the form.
                    idle.AttachWindow(form.Handle);
                    idle.Configure(new IdleGamepadOptions { Enabled = true, IdleSeconds = 30 }, false);
                    // With 30 s configured, 29999 is still short and 30000 starts the nudge.
                    Assert.False(tickAt(29999));
                    Assert.True(tickAt(30000));
                    tickAt(30200);
                    tickAt(40000);
                    int slot = GamepadOutput.OwnXboxUserIndex;
                    string report = "vigem x360 report slot=" + slot + " buttons=0x0000 lt=0 rt=0 lx=0 ";
                    string released = report + "ly=0 rx=0 ry=0";
                    // The ticks at 30200 and 40000 add the rest of this log: connect, a positive
                    // push (ly=8191), a release, then a negative push (ly=-8191).
                    Assert.Equal(new[] { "vigem x360 connect slot=" + slot, report + "ly=8191 rx=0 ry=0", released, report + "ly=-8191 rx=0 ry=0" }, log().ToArray());

                    // Activity out of scope and the program's own injected keys change nothing.
                    input(false, () => StandIn.Feed("key down 0x41", "key up 0x41"));
                    // A key the program injects itself is not activity, so the nudge stays on. The
                    // matching key-up is sent outside the handler.
                    input(true, () => InputSender.SendDown(new InputSpec { Kind = InputKind.Keyboard, VirtualKey = 0x42 }));
                    InputSender.SendUp(new InputSpec { Kind = InputKind.Keyboard, VirtualKey = 0x42 });
                    Assert.True(nudging);
                    // Real in-scope key activity at 40000 stops the nudge and restarts the count,
                    // so 69999 is still short and 70000 nudges.
                    input(true, () => StandIn.Feed("key down 0x41", "key up 0x41"));
                    Assert.False(nudging);
                    Assert.Equal(released, log().Last(l => l.StartsWith("vigem", StringComparison.Ordinal)));
                    Assert.False(tickAt(69999));

                    Assert.True(tickAt(70000));
                    input(true, () => StandIn.Feed("mouse down left", "mouse up left"));
                    Assert.False(nudging);
                    // The mouse click at 70000 restarts the count, so the next nudge is at 100000.
                    Assert.True(tickAt(100000));
                    // A run lets go at once and nothing is sent while it lasts; idle time counts from its end.
                    idle.SetBusy(true);
                    Assert.False(nudging);
                    // Nothing is sent while busy, even past thirty seconds. Clearing busy at
                    // 140000 restarts the count: 169999 is short and 170000 nudges.
                    Assert.False(tickAt(140000));
                    idle.SetBusy(false);
                    Assert.False(tickAt(169999));
                    Assert.True(tickAt(170000));
                    // PanicStop releases the stick, and no later tick nudges again even far past
                    // the idle time.
                    idle.PanicStop();
                    Assert.Equal(released, log().Last(l => l.StartsWith("vigem", StringComparison.Ordinal)));
                    Assert.False(tickAt(900000));

                    // Without the bus the virtual pad cannot connect: the service reports it and stays off.
                    GamepadOutput.Disconnect();
                    // Turning the bus variable off makes the connect fail. Configure reports this
                    // once through Failed.
                    Environment.SetEnvironmentVariable("INPUTSTITCH_VIGEM_BUS", "off");
                    idle.Configure(new IdleGamepadOptions { Enabled = true, IdleSeconds = 1 }, true);
                    Assert.IsType<GamepadOutputException>(Assert.Single(failures));
                    // Later ticks raise no second failure.
                    Assert.False(tickAt(2000000));
                    Assert.Single(failures);
                }
                finally
                {
                    // Clears the variable so later tests can connect the virtual pad.
                    Environment.SetEnvironmentVariable("INPUTSTITCH_VIGEM_BUS", null);
                    idle.Dispose();
                    GamepadOutput.Disconnect();
                }
            }
        }
    }
}
