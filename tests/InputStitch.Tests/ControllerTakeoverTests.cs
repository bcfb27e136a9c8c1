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
        private const string Pad = @"HID\VID_045E&PID_028E&IG_00\7&takeover&0&0000";

        /// <summary>
        /// A coordinator joined as MainForm.2.cs joins it: the router counts as ready while the
        /// virtual pad holds a slot, and the routed sources are the pads the provider saw first.
        /// </summary>
        private static ControlledReplacementCoordinator Coordinator(IDeviceHidingBackend backend, IControlledReplacementJournal journal, XInputInputService xinput, int[] expected)
        {
            Func<bool> sourcesVisible = () => expected.All(xinput.ConnectedDeviceIndices().Contains);
            return new ControlledReplacementCoordinator(backend, () => GamepadOutput.OwnXboxUserIndex >= 0, () => GamepadOutput.OwnXboxUserIndex,
                () => { xinput.Poll(); return sourcesVisible(); }, sourcesVisible, Application.ExecutablePath, journal);
        }

        private static FileControlledReplacementJournal Journal()
        {
            return new FileControlledReplacementJournal(Path.Combine(Path.GetTempPath(), "inputstitch-takeover-" + Guid.NewGuid().ToString("N"), "controlled-replacement-recovery.xml"));
        }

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
                GamepadOutput.EnsureConnected("Xbox360");
                StandIn.Feed("pad 1 connect");
                xinput.Poll();
                ControlledReplacementCoordinator takeover = Coordinator(backend, journal, xinput, new[] { 1 });

                ControlledReplacementResult begun = takeover.Begin(new[] { Pad, Pad.ToLowerInvariant(), " " }, 0);
                Assert.Equal(ControlledReplacementState.Active, begun.State);
                Assert.True(takeover.Active);
                Assert.Equal(new[] { Pad }, backend.ListHiddenDevices());
                Assert.Equal(new[] { Application.ExecutablePath }, backend.ListAllowedApplications());
                Assert.True(backend.ReadCloakState());
                ControlledReplacementJournalRecord pending = journal.Load();
                Assert.Equal(new[] { Pad }, pending.HiddenDevices);
                Assert.True(pending.CloakEnabled);
                Assert.Equal(Application.ExecutablePath, pending.AllowedApplication);
                Assert.True(takeover.ProbeHealth(0).Healthy);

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
                Assert.Equal(ControlledReplacementState.NoSourceDevices, Coordinator(backend, journal, xinput, new[] { 1 }).Begin(new[] { "" }, 0).State);
                Assert.Equal(ControlledReplacementState.SlotAcquisitionFailed, Coordinator(backend, journal, xinput, new[] { 1 }).Begin(new[] { Pad }, 2).State);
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
                ControlledTakeoverPipeline pipeline = new ControlledTakeoverPipeline(slots.Acquire, () => GamepadOutput.OwnXboxUserIndex, () => true, takeover.Begin);
                ControlledReplacementResult refused = pipeline.Begin(new[] { new GamingDeviceDescriptor { DeviceInstancePath = Pad } }, 0);
                Assert.Equal(ControlledReplacementState.BackendUnavailable, refused.State);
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
                ControlledReplacementCoordinator next = Coordinator(backend, journal, xinput, new[] { 1 });
                Assert.Equal(ControlledReplacementState.Failed, next.State);
                Assert.Equal(ControlledReplacementState.Failed, next.Begin(new[] { Pad }, 0).State);
                Assert.Equal(new[] { Pad }, backend.ListHiddenDevices());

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
                ControlledReplacementCoordinator takeover = Coordinator(backend, Journal(), xinput, new[] { 1, 2 });
                Assert.Equal(ControlledReplacementState.Active, takeover.Begin(new[] { Pad }, 0).State);
                List<ControlledReplacementHealthSnapshot> failures = new List<ControlledReplacementHealthSnapshot>();
                ManualResetEventSlim reported = new ManualResetEventSlim();
                monitor = new ControlledReplacementHealthMonitor(() => takeover.Active, () => takeover.ProbeHealth(0),
                    snapshot => { lock (failures) failures.Add(snapshot); takeover.Stop(); reported.Set(); }, 20, 3);
                monitor.Start();
                Assert.True(monitor.Monitoring);
                Thread.Sleep(150);
                Assert.True(monitor.LastSnapshot.Healthy);
                Assert.Equal(0, monitor.ConsecutiveFailures);

                StandIn.Feed("pad 2 disconnect");
                xinput.Poll();
                Assert.True(reported.Wait(5000));
                Thread.Sleep(100);
                lock (failures) Assert.Single(failures);
                Assert.Equal("a routed source controller disappeared", failures[0].Reason);
                Assert.Equal(3, monitor.ConsecutiveFailures);
                Assert.False(takeover.Active);
                AssertDriverUntouched(backend);
                monitor.Stop();
                Assert.False(monitor.Monitoring);
            }
            finally
            {
                if (monitor != null) monitor.Dispose();
                GamepadOutput.Disconnect();
                StandIn.Feed("pad 1 disconnect", "pad 2 disconnect");
                xinput.Dispose();
            }
        }
    }
}
