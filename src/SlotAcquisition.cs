using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace InputStitch
{
    /// <summary>
    /// Disables and re-enables device instances. A disabled controller leaves its XInput slot;
    /// when it is enabled again it takes the first free slot, which is how slot acquisition moves
    /// the virtual pad in front of it.
    /// </summary>
    internal interface IPnpDeviceControl
    {
        bool IsElevated { get; }
        void Disable(string deviceInstancePath);
        void Enable(string deviceInstancePath);
    }

    /// <summary>
    /// Device disabling through the configuration manager (cfgmgr32), which needs administrator
    /// rights.
    /// </summary>
    internal sealed class WindowsPnpDeviceControl : IPnpDeviceControl
    {
        private const int CR_SUCCESS = 0;
        private const uint CM_LOCATE_DEVNODE_NORMAL = 0;
        private const uint CM_DISABLE_UI_NOT_OK = 4;

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Disable_DevNode(uint devInst, uint flags);

        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Enable_DevNode(uint devInst, uint flags);

        public bool IsElevated
        {
            get
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }

        public void Disable(string deviceInstancePath)
        {
            Check(CM_Disable_DevNode(Locate(deviceInstancePath), CM_DISABLE_UI_NOT_OK), "disable", deviceInstancePath);
        }

        public void Enable(string deviceInstancePath)
        {
            Check(CM_Enable_DevNode(Locate(deviceInstancePath), 0), "enable", deviceInstancePath);
        }

        private static uint Locate(string deviceInstancePath)
        {
            uint devInst;
            Check(CM_Locate_DevNodeW(out devInst, deviceInstancePath, CM_LOCATE_DEVNODE_NORMAL), "locate", deviceInstancePath);
            return devInst;
        }

        private static void Check(int result, string action, string deviceInstancePath)
        {
            if (result != CR_SUCCESS)
            {
                throw new InvalidOperationException("Could not " + action + " device " + deviceInstancePath + " (CONFIGRET 0x" + result.ToString("X2") + ").");
            }
        }
    }

    /// <summary>
    /// What slot acquisition has disabled and not yet enabled again, kept on disk so the next
    /// start can re-enable it after an abnormal exit.
    /// </summary>
    public sealed class SlotAcquisitionJournalRecord
    {
        public int TargetSlot;
        public DateTime StartedUtc;
        public List<string> DisabledDevices = new List<string>();
    }

    internal interface ISlotAcquisitionJournal : IRecoveryJournal<SlotAcquisitionJournalRecord>
    {
    }

    internal sealed class FileSlotAcquisitionJournal : FileRecoveryJournal<SlotAcquisitionJournalRecord>, ISlotAcquisitionJournal
    {
        internal FileSlotAcquisitionJournal(string path) : base(path)
        {
        }
    }

    internal sealed class SlotAcquisitionResult
    {
        internal bool Succeeded;
        internal ControlledReplacementState State;
        internal string Message;
    }

    /// <summary>
    /// Moves the program's virtual Xbox pad into a chosen XInput slot. XInput gives a newly
    /// arrived pad the first free slot, so the chosen controllers are disabled, the virtual pad is
    /// unplugged and plugged again into the freed slot, and the controllers are enabled again
    /// behind it. Each disabled device is journaled before it is disabled and taken off the journal
    /// once it is enabled again.
    /// </summary>
    internal sealed class XInputSlotAcquisitionCoordinator
    {
        private readonly IDeviceHidingBackend hidingBackend;
        private readonly IPnpDeviceControl pnp;
        private readonly Action disconnectOwnedXbox;
        private readonly Action plugGenericXbox;
        private readonly Func<int> ownSlot;
        private readonly Func<int[]> pollLiveSlots;
        private readonly ISlotAcquisitionJournal journal;

        internal XInputSlotAcquisitionCoordinator(IDeviceHidingBackend hidingBackend, IPnpDeviceControl pnp, Action disconnectOwnedXbox, Action plugGenericXbox, Func<int> ownSlot, Func<int[]> pollLiveSlots, ISlotAcquisitionJournal journal)
        {
            this.hidingBackend = hidingBackend;
            this.pnp = pnp;
            this.disconnectOwnedXbox = disconnectOwnedXbox;
            this.plugGenericXbox = plugGenericXbox;
            this.ownSlot = ownSlot;
            this.pollLiveSlots = pollLiveSlots;
            this.journal = journal;
        }

        internal SlotAcquisitionResult Acquire(IEnumerable<GamingDeviceDescriptor> devices, int targetSlot)
        {
            if (ownSlot() == targetSlot) return Done(true, ControlledReplacementState.Active, "The virtual controller already holds XInput slot " + targetSlot + ".");
            List<string> paths = (devices ?? Enumerable.Empty<GamingDeviceDescriptor>())
                .Where(d => d != null && !string.IsNullOrWhiteSpace(d.DeviceInstancePath))
                .Select(d => d.DeviceInstancePath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (paths.Count == 0) return Done(false, ControlledReplacementState.NoSourceDevices, "No controller device was selected for slot acquisition.");
            if (!hidingBackend.IsAvailable) return Done(false, ControlledReplacementState.BackendUnavailable, "The device hiding driver is unavailable, so no controller was disabled.");
            if (!pnp.IsElevated) return Done(false, ControlledReplacementState.ElevationRequired, "Administrator permission is required to reorder XInput slots.");
            // A record that recovery could not finish is never overwritten by a new one.
            if (journal.Load() != null) return Done(false, ControlledReplacementState.Failed, "Controllers disabled by an earlier slot acquisition are not all enabled again.");
            SlotAcquisitionJournalRecord record = new SlotAcquisitionJournalRecord { TargetSlot = targetSlot, StartedUtc = DateTime.UtcNow };
            string failure = null;
            foreach (string path in paths)
            {
                record.DisabledDevices.Add(path);
                journal.Save(record);
                try
                {
                    pnp.Disable(path);
                }
                catch (Exception ex)
                {
                    failure = ex.Message;
                    break;
                }
            }
            int acquired = -1;
            if (failure == null)
            {
                try
                {
                    disconnectOwnedXbox();
                    // With the chosen controllers and the virtual pad gone, a controller still in
                    // the target slot was not chosen; the virtual pad is plugged back regardless.
                    if (pollLiveSlots().Contains(targetSlot)) failure = "XInput slot " + targetSlot + " is held by a controller that was not chosen.";
                    plugGenericXbox();
                    acquired = ownSlot();
                }
                catch (Exception ex)
                {
                    failure = "The virtual controller could not be plugged again: " + ex.Message;
                }
            }
            // The disabled controllers come back behind the virtual pad, whatever happened above.
            string restoreFailure = EnableAll(pnp, journal, record);
            pollLiveSlots();
            if (restoreFailure.Length > 0) return Done(false, ControlledReplacementState.Failed, (failure == null ? "" : failure + " ") + restoreFailure);
            if (failure != null) return Done(false, ControlledReplacementState.SlotAcquisitionFailed, failure);
            if (acquired != targetSlot)
            {
                return Done(false, ControlledReplacementState.SlotAcquisitionFailed, "The virtual controller came back in XInput slot " + acquired + ", not " + targetSlot + "; another controller still holds that slot.");
            }
            AppLog.Write("XInput slot " + targetSlot + " acquired for the virtual controller; re-enabled " + string.Join(", ", paths));
            return Done(true, ControlledReplacementState.Active, "The virtual controller now holds XInput slot " + targetSlot + ".");
        }

        /// <summary>
        /// Enables every journaled device, taking each off the journal once it is enabled, and
        /// clears the journal when all came back. Returns what could not be enabled, or "".
        /// </summary>
        internal static string EnableAll(IPnpDeviceControl pnp, ISlotAcquisitionJournal journal, SlotAcquisitionJournalRecord record)
        {
            List<string> failures = new List<string>();
            foreach (string path in record.DisabledDevices.ToList())
            {
                try
                {
                    pnp.Enable(path);
                    record.DisabledDevices.Remove(path);
                    journal.Save(record);
                }
                catch (Exception ex)
                {
                    failures.Add(ex.Message);
                }
            }
            if (failures.Count > 0) return "Disabled controllers could not all be enabled again: " + string.Join(" ", failures);
            journal.Clear();
            return "";
        }

        private static SlotAcquisitionResult Done(bool succeeded, ControlledReplacementState state, string message)
        {
            return new SlotAcquisitionResult { Succeeded = succeeded, State = state, Message = message };
        }
    }

    internal static class SlotAcquisitionRecovery
    {
        /// <summary>
        /// Enables again what an interrupted slot acquisition left disabled. Returns "" when no
        /// record was left; otherwise a warning that says what was found and what was restored.
        /// </summary>
        internal static string RestorePending(IPnpDeviceControl pnp, ISlotAcquisitionJournal journal)
        {
            try
            {
                SlotAcquisitionJournalRecord record = journal.Load();
                if (record == null) return "";
                string found = string.Join(", ", record.DisabledDevices);
                string failure = XInputSlotAcquisitionCoordinator.EnableAll(pnp, journal, record);
                return failure.Length == 0
                    ? "Controllers disabled at " + record.StartedUtc.ToString("u") + " were enabled again: " + (found.Length == 0 ? "none" : found) + "."
                    : failure;
            }
            catch (Exception ex)
            {
                return "The slot-acquisition recovery record could not be restored: " + ex.Message;
            }
        }
    }
}
