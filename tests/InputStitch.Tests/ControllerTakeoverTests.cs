/*
 * Drives the controller takeover components against the HidHideStandIn backend and pad events
 * scripted through StandIn.Feed. GamepadOutput's virtual pad occupies an XInput slot, and
 * XInputInputService reports which slots hold other pads. Each test builds coordinators wired the
 * way the application wires them, starts, stops, fails or recovers a takeover, and checks the
 * states returned. After every stop, refusal or failure, AssertDriverUntouched confirms that
 * nothing stays hidden, no application stays allowed and cloaking is off, and the journal checks
 * confirm the recovery records are cleared. GamepadOutput and StandIn are reached through static
 * members, so each finally block disconnects every pad it connected and disposes the input service
 * before the next test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace InputStitch.Tests
{
    public class ControllerTakeoverTests
    {
        /// <summary>
        /// Device instance path used as the single source to hide. A lowercase copy passed next to
        /// it must collapse into this one entry.
        /// </summary>
        private const string Pad = @"HID\VID_045E&PID_028E&IG_00\7&takeover&0&0000";

        /// <summary>
        /// A coordinator joined as MainForm.Startup.cs joins it: the router counts as ready while the
        /// virtual pad holds a slot, and the routed sources are the pads the provider saw first.
        /// </summary>
        private static ControlledReplacementCoordinator Coordinator(IDeviceHidingBackend backend, IControlledReplacementJournal journal, XInputInputService xinput, int[] expected)
        {
            // True only when every expected slot index is among the connected ones. The same check
            // is handed over twice, once after a fresh Poll and once on the last poll's result.
            // Expecting {1, 3} while only pad 1 exists makes it false.
            Func<bool> sourcesVisible = () => expected.All(xinput.ConnectedDeviceIndices().Contains);
            return new ControlledReplacementCoordinator(backend, () => GamepadOutput.OwnXboxUserIndex >= 0, () => GamepadOutput.OwnXboxUserIndex,
                () => { xinput.Poll(); return sourcesVisible(); }, sourcesVisible, Application.ExecutablePath, journal);
        }

        private static FileControlledReplacementJournal Journal()
        {
            // Each call puts the journal under its own GUID-named directory, so no test inherits
            // another's pending recovery record.
            return new FileControlledReplacementJournal(Path.Combine(Path.GetTempPath(), "inputstitch-takeover-" + Guid.NewGuid().ToString("N"), "controlled-replacement-recovery.xml"));
        }

        /// <summary>
        /// An empty hidden list, an empty allowed-application list and cloaking off together mean
        /// the driver is as it was before any takeover.
        /// </summary>
        private static void AssertDriverUntouched(IDeviceHidingBackend backend)
        {
            Assert.Empty(backend.ListHiddenDevices());
            Assert.Empty(backend.ListAllowedApplications());
            Assert.False(backend.ReadCloakState());
        }

        [Fact]
        public void TakeoverHidesThroughTheJournalAndStopRestores()
        {
            IDeviceHidingBackend backend = HidHideStandIn.Backend();
            FileControlledReplacementJournal journal = Journal();
            XInputInputService xinput = new XInputInputService(() => GamepadOutput.OwnXboxUserIndex);
            try
            {
                // Connecting the virtual pad first gives it a slot, so OwnXboxUserIndex is at
                // least 0 and the coordinator counts the router as ready.
                GamepadOutput.EnsureConnected("Xbox360");
                StandIn.Feed("pad 1 connect");
                xinput.Poll();
                ControlledReplacementCoordinator takeover = Coordinator(backend, journal, xinput, new[] { 1 });

                // The blank entry and the lowercase duplicate are discarded, so only Pad is
                // hidden. The second argument is the slot the virtual pad must hold.
                ControlledReplacementResult begun = takeover.Begin(new[] { Pad, Pad.ToLowerInvariant(), " " }, 0);
                Assert.Equal(ControlledReplacementState.Active, begun.State);
                Assert.True(takeover.Active);
                Assert.Equal(new[] { Pad }, backend.ListHiddenDevices());
                Assert.Equal(new[] { Application.ExecutablePath }, backend.ListAllowedApplications());
                Assert.True(backend.ReadCloakState());
                // While active, the journal holds everything recovery needs to undo the takeover
                // after a crash: hidden devices, the cloak flag and the allowed application.
                ControlledReplacementJournalRecord pending = journal.Load();
                Assert.Equal(new[] { Pad }, pending.HiddenDevices);
                Assert.True(pending.CloakEnabled);
                Assert.Equal(Application.ExecutablePath, pending.AllowedApplication);
                Assert.True(takeover.ProbeHealth(0).Healthy);

                // Stop must undo all three driver changes and delete the journal, which Load then
                // reports as null.
                ControlledReplacementResult stopped = takeover.Stop();
                Assert.Equal(ControlledReplacementState.Idle, stopped.State);
                Assert.False(takeover.Active);
                AssertDriverUntouched(backend);
                Assert.Null(journal.Load());
            }
            finally
            {
                GamepadOutput.Disconnect();
                StandIn.Feed("pad 1 disconnect");
                xinput.Dispose();
            }
        }

        /// <summary>
        /// Slot acquisition joined as MainForm.Startup.cs joins it; the live poll also hands the journal
        /// as it stands while the controllers are disabled to the test.
        /// </summary>
        private static XInputSlotAcquisitionCoordinator Slots(FileSlotAcquisitionJournal journal, XInputInputService xinput, List<SlotAcquisitionJournalRecord> journalDuringMove)
        {
            // Besides the backend and PnP control, the coordinator gets delegates to drop the
            // virtual pad, to reconfigure and reconnect it, and to read its slot. The poll
            // delegate also records the journal as it stands at each poll, which happens while the
            // chosen controller is disabled.
            return new XInputSlotAcquisitionCoordinator(HidHideStandIn.Backend(), new WindowsPnpDeviceControl(), () => { GamepadOutput.NeutralizeAll(); GamepadOutput.Disconnect(); },
                () => { GamepadOutput.Configure("Xbox360"); GamepadOutput.EnsureConnected("Xbox360"); }, () => GamepadOutput.OwnXboxUserIndex,
                () => { journalDuringMove.Add(journal.Load()); xinput.Poll(); return xinput.ConnectedDeviceIndices(); }, journal);
        }

        [Fact]
        public void SlotAcquisitionPutsTheVirtualPadInFrontOfTheChosenControllerThroughItsJournal()
        {
            FileSlotAcquisitionJournal journal = new FileSlotAcquisitionJournal(Path.Combine(Path.GetTempPath(), "inputstitch-slots-" + Guid.NewGuid().ToString("N") + ".xml"));
            XInputInputService xinput = new XInputInputService(() => GamepadOutput.OwnXboxUserIndex);
            List<SlotAcquisitionJournalRecord> duringMove = new List<SlotAcquisitionJournalRecord>();
            try
            {
                // Pads take slots 0 and 1 before the virtual pad connects, so it lands in slot 2.
                // Pad 0's A button stays held throughout.
                StandIn.Feed("pad 0 connect", "pad 1 connect 0x046D 0xC21D", "pad 0 button a down");
                GamepadOutput.EnsureConnected("Xbox360");
                Assert.Equal(2, GamepadOutput.OwnXboxUserIndex);
                // The test relies on discovery listing the slot 0 pad first and the slot 1 pad
                // second.
                List<GamingDeviceDescriptor> pads = new WindowsXusbGamingDeviceDiscovery().Discover();
                // The returned function yields the log lines recorded from this point on.
                Func<List<string>> log = StandIn.LogFromHere();

                // The controller in slot 1 cannot free slot 0: the virtual pad lands in slot 1,
                // the attempt fails and the controller comes back behind it.
                SlotAcquisitionResult blocked = Slots(journal, xinput, duringMove).Acquire(new[] { pads[1] }, 0);
                Assert.False(blocked.Succeeded);
                Assert.Equal(ControlledReplacementState.SlotAcquisitionFailed, blocked.State);
                Assert.Contains("not chosen", blocked.Message);
                // A failed attempt also clears its journal, and the virtual pad ends in slot 1
                // instead of its earlier slot 2.
                Assert.Null(journal.Load());
                Assert.Equal(1, GamepadOutput.OwnXboxUserIndex);
                // Clearing the snapshots makes duringMove[0] belong to the next attempt.
                duringMove.Clear();

                // Disabling pads[0] frees slot 0, the virtual pad reconnects there, and pads[0] is
                // re-enabled into slot 1. The later log assertion checks exactly that order.
                SlotAcquisitionResult acquired = Slots(journal, xinput, duringMove).Acquire(new[] { pads[0] }, 0);
                Assert.True(acquired.Succeeded, acquired.Message);
                Assert.Equal(0, GamepadOutput.OwnXboxUserIndex);
                // The mid-move journal listed the disabled pad, which is what lets a crashed run
                // re-enable it later.
                Assert.Equal(new[] { pads[0].DeviceInstancePath }, duringMove[0].DisabledDevices);
                Assert.Null(journal.Load());
                // The service was built with the virtual pad's slot. The expected {1, 2} leaves
                // out slot 0, where the virtual pad now sits.
                Assert.Equal(new[] { 1, 2 }, xinput.ConnectedDeviceIndices());
                // The controller keeps its instance path and its held button in its new slot.
                Assert.Contains(new WindowsXusbGamingDeviceDiscovery().Discover(), d => d.DeviceInstancePath == pads[0].DeviceInstancePath);
                // The A button held earlier is read as GamepadControl.South on the pad's new slot
                // 1.
                Assert.True(xinput.IsTriggerSatisfied(new TriggerSpec { Kind = InputKind.Gamepad, GamepadControl = GamepadControl.South, GamepadUserIndex = 1 }));
                List<string> lines = log().Where(l => l.StartsWith("device", StringComparison.Ordinal) || l.StartsWith("vigem x360 connect", StringComparison.Ordinal)).ToList();
                // Only the last three matching lines are compared, so any earlier lines from the
                // failed attempt do not matter.
                Assert.Equal(new[] { "device disable " + pads[0].DeviceInstancePath + " slot=0", "vigem x360 connect slot=0", "device enable " + pads[0].DeviceInstancePath + " slot=1" }, lines.Skip(lines.Count - 3));

                // A run that dies with the controller disabled is undone at the next start.
                journal.Save(new SlotAcquisitionJournalRecord { TargetSlot = 0, DisabledDevices = { pads[1].DeviceInstancePath } });
                new WindowsPnpDeviceControl().Disable(pads[1].DeviceInstancePath);
                // While an earlier journal record is pending, Acquire reports Failed instead of
                // starting a new move.
                Assert.Equal(ControlledReplacementState.Failed, Slots(journal, xinput, duringMove).Acquire(new[] { pads[0] }, 1).State);
                // RestorePending re-enables the recorded devices, names them in its warning and
                // clears the journal. A second call with nothing pending returns an empty string.
                string warning = SlotAcquisitionRecovery.RestorePending(new WindowsPnpDeviceControl(), journal);
                Assert.Contains(pads[1].DeviceInstancePath, warning);
                Assert.Null(journal.Load());
                Assert.Equal("", SlotAcquisitionRecovery.RestorePending(new WindowsPnpDeviceControl(), journal));
                xinput.Poll();
                Assert.Equal(new[] { 1, 2 }, xinput.ConnectedDeviceIndices());
            }
            finally
            {
                GamepadOutput.Disconnect();
                // Slot 2 is disconnected too, because the pad moved there during the blocked
                // attempt.
                StandIn.Feed("pad 0 disconnect", "pad 1 disconnect", "pad 2 disconnect");
                xinput.Dispose();
            }
        }

        [Fact]
        public void RefusedOrFailedStartsLeaveTheDriverAsItWas()
        {
            IDeviceHidingBackend backend = HidHideStandIn.Backend();
            FileControlledReplacementJournal journal = Journal();
            XInputInputService xinput = new XInputInputService(() => GamepadOutput.OwnXboxUserIndex);
            try
            {
                StandIn.Feed("pad 1 connect");
                xinput.Poll();
                // No virtual pad: the router cannot take the sources over.
                Assert.Equal(ControlledReplacementState.RouterNotReady, Coordinator(backend, journal, xinput, new[] { 1 }).Begin(new[] { Pad }, 0).State);
                GamepadOutput.EnsureConnected("Xbox360");
                // A source list holding only a blank entry leaves nothing to hide.
                Assert.Equal(ControlledReplacementState.NoSourceDevices, Coordinator(backend, journal, xinput, new[] { 1 }).Begin(new[] { "" }, 0).State);
                // Requiring slot 2 while the virtual pad holds a different slot ends in
                // SlotAcquisitionFailed.
                Assert.Equal(ControlledReplacementState.SlotAcquisitionFailed, Coordinator(backend, journal, xinput, new[] { 1 }).Begin(new[] { Pad }, 2).State);
                // Points at a command-line tool path that does not exist, which the coordinator
                // reports as BackendUnavailable.
                HidHideCliBackend missing = new HidHideCliBackend(Path.Combine(Path.GetTempPath(), "no-such-HidHideCLI"));
                Assert.Equal(ControlledReplacementState.BackendUnavailable, Coordinator(missing, journal, xinput, new[] { 1 }).Begin(new[] { Pad }, 0).State);
                AssertDriverUntouched(backend);

                // A source the program stops seeing once hidden fails the start, which is undone.
                ControlledReplacementCoordinator takeover = Coordinator(backend, journal, xinput, new[] { 1, 3 });
                ControlledReplacementResult failed = takeover.Begin(new[] { Pad }, 0);
                Assert.Equal(ControlledReplacementState.Failed, failed.State);
                Assert.Contains("no longer visible", failed.Message);
                Assert.False(takeover.Active);
                AssertDriverUntouched(backend);
                Assert.Null(journal.Load());

                // Slot acquisition refuses before it disables anything, and the pipeline hands the
                // refusal on without hiding.
                GamepadOutput.Disconnect();
                XInputSlotAcquisitionCoordinator slots = new XInputSlotAcquisitionCoordinator(missing, new WindowsPnpDeviceControl(), GamepadOutput.Disconnect, () => GamepadOutput.EnsureConnected("Xbox360"),
                    () => GamepadOutput.OwnXboxUserIndex, () => { xinput.Poll(); return xinput.ConnectedDeviceIndices(); }, new FileSlotAcquisitionJournal(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml")));
                // The pipeline gets the slot acquisition step, the virtual pad's slot, an
                // always-true check and the takeover start.
                ControlledTakeoverPipeline pipeline = new ControlledTakeoverPipeline(slots.Acquire, () => GamepadOutput.OwnXboxUserIndex, () => true, takeover.Begin);
                ControlledReplacementResult refused = pipeline.Begin(new[] { new GamingDeviceDescriptor { DeviceInstancePath = Pad } }, 0);
                // The acquisition refusal is passed on unchanged, and takeover.Begin never hides
                // anything.
                Assert.Equal(ControlledReplacementState.BackendUnavailable, refused.State);
                // An empty descriptor list is refused before any acquisition.
                Assert.Equal(ControlledReplacementState.NoSourceDevices, pipeline.Begin(new GamingDeviceDescriptor[0], 0).State);
                AssertDriverUntouched(backend);
            }
            finally
            {
                GamepadOutput.Disconnect();
                StandIn.Feed("pad 1 disconnect");
                xinput.Dispose();
            }
        }

        [Fact]
        public void RecoveryUndoesATakeoverLeftByAnAbnormalExit()
        {
            IDeviceHidingBackend backend = HidHideStandIn.Backend();
            FileControlledReplacementJournal journal = Journal();
            XInputInputService xinput = new XInputInputService(() => GamepadOutput.OwnXboxUserIndex);
            try
            {
                GamepadOutput.EnsureConnected("Xbox360");
                StandIn.Feed("pad 1 connect");
                xinput.Poll();
                // The program "dies" with takeover active: nothing stops it, the journal stays.
                Assert.True(Coordinator(backend, journal, xinput, new[] { 1 }).Begin(new[] { Pad }, 0).State == ControlledReplacementState.Active);

                // Recovery that cannot reach the driver keeps the record, and the next coordinator
                // starts from it: no new takeover, but Stop finishes the undo.
                string warning = ControlledReplacementRecovery.RestorePending(new HidHideCliBackend(Path.Combine(Path.GetTempPath(), "no-such-HidHideCLI")), journal);
                Assert.Contains("not fully restored", warning);
                Assert.NotNull(journal.Load());
                // A coordinator created over a pending journal starts in Failed and refuses Begin,
                // and Pad stays hidden until recovery succeeds.
                ControlledReplacementCoordinator next = Coordinator(backend, journal, xinput, new[] { 1 });
                Assert.Equal(ControlledReplacementState.Failed, next.State);
                Assert.Equal(ControlledReplacementState.Failed, next.Begin(new[] { Pad }, 0).State);
                Assert.Equal(new[] { Pad }, backend.ListHiddenDevices());

                // With a working backend, recovery returns an empty string, clears the driver and
                // deletes the journal. Calling it again is a no-op that also returns an empty
                // string.
                Assert.Equal("", ControlledReplacementRecovery.RestorePending(backend, journal));
                AssertDriverUntouched(backend);
                Assert.Null(journal.Load());
                Assert.Equal("", ControlledReplacementRecovery.RestorePending(backend, journal));
            }
            finally
            {
                GamepadOutput.Disconnect();
                StandIn.Feed("pad 1 disconnect");
                xinput.Dispose();
            }
        }

        [Fact]
        public void HealthMonitorStopsTakeoverOnceARoutedSourceHasGoneForItsThreshold()
        {
            IDeviceHidingBackend backend = HidHideStandIn.Backend();
            XInputInputService xinput = new XInputInputService(() => GamepadOutput.OwnXboxUserIndex);
            ControlledReplacementHealthMonitor monitor = null;
            try
            {
                GamepadOutput.EnsureConnected("Xbox360");
                StandIn.Feed("pad 1 connect", "pad 2 connect");
                xinput.Poll();
                // Both pads 1 and 2 must stay visible for the probe to report healthy.
                ControlledReplacementCoordinator takeover = Coordinator(backend, Journal(), xinput, new[] { 1, 2 });
                Assert.Equal(ControlledReplacementState.Active, takeover.Begin(new[] { Pad }, 0).State);
                List<ControlledReplacementHealthSnapshot> failures = new List<ControlledReplacementHealthSnapshot>();
                ManualResetEventSlim reported = new ManualResetEventSlim();
                // The callback runs on the monitor's thread, hence the lock. It stops the
                // takeover, so the active check turns false and no further report follows. The
                // last argument, 3, matches the ConsecutiveFailures count read after the report.
                monitor = new ControlledReplacementHealthMonitor(() => takeover.Active, () => takeover.ProbeHealth(0),
                    snapshot => { lock (failures) failures.Add(snapshot); takeover.Stop(); reported.Set(); }, 20, 3);
                monitor.Start();
                // Lets several probes run while both sources are present, so the snapshot and
                // failure count show a healthy start.
                Thread.Sleep(150);
                Assert.True(monitor.LastSnapshot.Healthy);
                Assert.Equal(0, monitor.ConsecutiveFailures);

                // Once pad 2 is gone and polled, each probe fails until the count reaches the
                // threshold and the callback fires.
                StandIn.Feed("pad 2 disconnect");
                xinput.Poll();
                Assert.True(reported.Wait(5000));
                // The extra wait gives any second report time to arrive, so Assert.Single proves
                // there was exactly one.
                Thread.Sleep(100);
                lock (failures) Assert.Single(failures);
                Assert.Equal("a routed source controller disappeared", failures[0].Reason);
                Assert.Equal(3, monitor.ConsecutiveFailures);
                Assert.False(takeover.Active);
                AssertDriverUntouched(backend);
                monitor.Stop();
            }
            finally
            {
                // The monitor can be null if setup threw before it was built. Disposing it here
                // stops its thread even when an assertion failed.
                if (monitor != null) monitor.Dispose();
                GamepadOutput.Disconnect();
                StandIn.Feed("pad 1 disconnect", "pad 2 disconnect");
                xinput.Dispose();
            }
        }
    }
}
