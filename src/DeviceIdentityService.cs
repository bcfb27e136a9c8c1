using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace InputStitch
{
    /// <summary>
    /// The device registry as it is stored: every controller the program has ever identified,
    /// under the key it was given the first time.
    /// </summary>
    [Serializable]
    public sealed class DeviceRegistryFile
    {
        public List<DeviceRegistryEntry> Devices = new List<DeviceRegistryEntry>();
    }

    [Serializable]
    public sealed class DeviceRegistryEntry
    {
        public string DeviceKey = "";
        /// <summary>What identifies the device across starts: its instance path or provider key.</summary>
        public string IdentityBasis = "";
        public string Provider = "";
        public string DisplayName = "";
        public string Vid = "";
        public string Pid = "";
        public string SerialNumber = "";
        public string DeviceInstancePath = "";
        public string ContainerId = "";
        public DateTime FirstSeenUtc = DateTime.MinValue;
        public DateTime LastSeenUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Joins what discovery, XInput, SDL3 and the virtual pad report into one inventory with keys
    /// that stay the same across starts. XInput does not say which device sits in which slot, so
    /// the present XUSB devices are given the connected slots in order, which holds when both
    /// lists are complete; when their counts differ no slot is guessed and the topology is
    /// reported unstable.
    /// </summary>
    internal sealed class DeviceIdentityService
    {
        private readonly AtomicXmlFileStore<DeviceRegistryFile> store;
        private readonly IGamingDeviceDiscovery discovery;
        private readonly Func<int[]> deviceIndices;
        private readonly Func<int> ownUserIndex;
        private readonly Func<bool> virtualConnected;
        private readonly Func<string> virtualType;
        private readonly Func<DateTime> clock;
        private readonly Func<long> topologyVersion;
        private readonly Func<IList<GamingDeviceDescriptor>> sdl3Devices;
        private readonly object sync = new object();
        private DeviceRegistryFile registry;
        private bool registryReadable = true;
        private string registryStatus = "";
        private volatile DeviceInventorySnapshot current;

        internal DeviceIdentityService(string registryPath, IGamingDeviceDiscovery discovery, Func<int[]> deviceIndices, Func<int> ownUserIndex,
            Func<bool> virtualConnected, Func<string> virtualType, Func<DateTime> clock, Func<long> topologyVersion, Func<IList<GamingDeviceDescriptor>> sdl3Devices)
        {
            store = new AtomicXmlFileStore<DeviceRegistryFile>(registryPath);
            this.discovery = discovery;
            this.deviceIndices = deviceIndices;
            this.ownUserIndex = ownUserIndex;
            this.virtualConnected = virtualConnected;
            this.virtualType = virtualType;
            this.clock = clock;
            this.topologyVersion = topologyVersion;
            this.sdl3Devices = sdl3Devices;
        }

        /// <summary>The inventory of the last refresh, or null before the first.</summary>
        internal DeviceInventorySnapshot Current
        {
            get { return current; }
        }

        /// <summary>
        /// Whether the last refresh saw the input topology at this version.
        /// </summary>
        internal bool IsTopologyCurrent(long version)
        {
            DeviceInventorySnapshot snapshot = current;
            return snapshot != null && snapshot.XInputTopologyVersion == version;
        }

        internal DeviceInventorySnapshot Refresh()
        {
            lock (sync)
            {
                DeviceInventorySnapshot snapshot = new DeviceInventorySnapshot();
                // The version is read before the devices, so a change during the refresh makes the
                // next IsTopologyCurrent false and another refresh follows.
                snapshot.XInputTopologyVersion = topologyVersion();
                snapshot.CapturedUtc = clock();
                LoadRegistry();
                List<GamingDeviceDescriptor> discovered;
                try
                {
                    discovered = discovery.Discover();
                    CompositeGamingDeviceDiscovery composite = discovery as CompositeGamingDeviceDiscovery;
                    snapshot.DiscoveryStatus = composite != null ? composite.LastStatus : "ok";
                }
                catch (Exception ex)
                {
                    discovered = new List<GamingDeviceDescriptor>();
                    snapshot.DiscoveryStatus = "failed: " + ex.Message;
                }

                int own = virtualConnected() ? ownUserIndex() : -1;
                List<int> slots = (deviceIndices() ?? new int[0]).Where(i => i >= 0 && i < 4 && i != own).OrderBy(i => i).ToList();
                List<GamingDeviceDescriptor> xusb = discovered.Where(d => d.Present && d.ProviderName == "xusb").ToList();
                snapshot.XInputTopologyStable = xusb.Count == slots.Count;
                foreach (GamingDeviceDescriptor device in discovered)
                {
                    int slot = snapshot.XInputTopologyStable ? xusb.IndexOf(device) : -1;
                    DeviceInventoryRole role = !device.Present ? DeviceInventoryRole.HiddenController : DeviceInventoryRole.PhysicalController;
                    AddKnown(snapshot, device, role, slot < 0 ? -1 : slots[slot]);
                }
                if (!snapshot.XInputTopologyStable)
                {
                    // A slot no device could be matched to is listed by its number, for this run only.
                    foreach (int slot in slots)
                    {
                        snapshot.Items.Add(new DeviceInventoryItem
                        {
                            DeviceKey = "xinput-slot-" + slot,
                            DisplayName = (Localizer.IsEnglish ? "XInput controller " : "XInput 手柄 ") + (slot + 1),
                            Provider = "xinput",
                            IdentityBasis = "xinput-slot",
                            XInputSlot = slot,
                            Role = DeviceInventoryRole.PhysicalController,
                            Present = true,
                            FirstSeenUtc = snapshot.CapturedUtc,
                            LastSeenUtc = snapshot.CapturedUtc
                        });
                    }
                }
                foreach (GamingDeviceDescriptor device in (sdl3Devices == null ? null : sdl3Devices()) ?? new GamingDeviceDescriptor[0])
                {
                    AddKnown(snapshot, device, DeviceInventoryRole.SdlController, -1);
                }
                if (virtualConnected())
                {
                    snapshot.Items.Add(new DeviceInventoryItem
                    {
                        DeviceKey = "virtual-output",
                        DisplayName = "InputStitch " + (Localizer.IsEnglish ? "virtual " : "虚拟 ") + virtualType(),
                        Provider = "vigem",
                        IdentityBasis = "virtual",
                        XInputSlot = own,
                        Role = DeviceInventoryRole.VirtualOutput,
                        Present = true,
                        VirtualBus = true,
                        FirstSeenUtc = snapshot.CapturedUtc,
                        LastSeenUtc = snapshot.CapturedUtc
                    });
                }
                // Devices known from earlier starts that nothing reports now are listed as absent.
                HashSet<string> listed = new HashSet<string>(snapshot.Items.Select(i => i.DeviceKey));
                foreach (DeviceRegistryEntry entry in registry.Devices)
                {
                    if (!listed.Contains(entry.DeviceKey)) snapshot.Items.Add(ToItem(entry, DeviceInventoryRole.Unknown, -1, false));
                }
                snapshot.StableMetadataAvailable = snapshot.Items.Where(i => i.Present && !i.VirtualBus).All(i => i.Persistent);
                SaveRegistry(snapshot);
                current = snapshot;
                return snapshot;
            }
        }

        internal string DiagnosticsSummary()
        {
            DeviceInventorySnapshot snapshot = current;
            if (snapshot == null) return "not refreshed";
            List<DeviceInventoryItem> present = snapshot.Items.Where(i => i.Present).ToList();
            return "devices=" + snapshot.Items.Count + "; present=" + present.Count
                + "; slots=" + string.Join(",", present.Where(i => i.XInputSlot >= 0).Select(i => i.XInputSlot + ":" + i.DeviceKey))
                + "; topology=" + snapshot.XInputTopologyVersion + (snapshot.XInputTopologyStable ? " stable" : " unmatched")
                + "; discovery=" + snapshot.DiscoveryStatus + "; registry=" + snapshot.RegistryStatus;
        }

        /// <summary>
        /// A device with an instance path or a provider key is kept in the registry under its key;
        /// one with neither is listed for this run only.
        /// </summary>
        private void AddKnown(DeviceInventorySnapshot snapshot, GamingDeviceDescriptor device, DeviceInventoryRole role, int slot)
        {
            string basis = device.DeviceInstancePath.Length > 0 ? "path:" + device.DeviceInstancePath.ToUpperInvariant()
                : device.ProviderDeviceKey.Length > 0 ? device.ProviderName + ":" + device.ProviderDeviceKey : "";
            DeviceRegistryEntry entry = basis.Length == 0 ? null : registry.Devices.FirstOrDefault(e => e.IdentityBasis == basis);
            if (entry == null)
            {
                entry = new DeviceRegistryEntry { DeviceKey = NewKey(), IdentityBasis = basis, FirstSeenUtc = snapshot.CapturedUtc };
                if (basis.Length > 0) registry.Devices.Add(entry);
            }
            string vid, pid, serial;
            CompositeGamingDeviceDiscovery.ParseHardwareIdentity(device.DeviceInstancePath.Length > 0 ? device.DeviceInstancePath : device.Description, out vid, out pid, out serial);
            entry.Provider = device.ProviderName;
            entry.DisplayName = device.Product.Length > 0 ? device.Product : device.Description;
            entry.Vid = vid;
            entry.Pid = pid;
            entry.SerialNumber = serial;
            entry.DeviceInstancePath = device.DeviceInstancePath;
            entry.ContainerId = device.ContainerId;
            if (device.Present) entry.LastSeenUtc = snapshot.CapturedUtc;
            DeviceInventoryItem item = ToItem(entry, role, slot, device.Present);
            item.Persistent = basis.Length > 0;
            item.NativeXusbMetadata = device.ProviderName == "xusb";
            if (item.NativeXusbMetadata) item.XusbDeviceInstancePath = device.DeviceInstancePath;
            snapshot.Items.Add(item);
        }

        private static DeviceInventoryItem ToItem(DeviceRegistryEntry entry, DeviceInventoryRole role, int slot, bool present)
        {
            return new DeviceInventoryItem
            {
                DeviceKey = entry.DeviceKey,
                DisplayName = entry.DisplayName,
                Provider = entry.Provider,
                IdentityBasis = entry.IdentityBasis.StartsWith("path:", StringComparison.Ordinal) ? "instance-path" : "provider-key",
                XInputSlot = slot,
                Role = role,
                Present = present,
                Persistent = true,
                FirstSeenUtc = entry.FirstSeenUtc,
                LastSeenUtc = entry.LastSeenUtc,
                Vid = entry.Vid,
                Pid = entry.Pid,
                SerialNumber = entry.SerialNumber,
                DeviceInstancePath = entry.DeviceInstancePath,
                ContainerId = entry.ContainerId
            };
        }

        /// <summary>Keys run pad-1, pad-2… in the order devices are first seen.</summary>
        private string NewKey()
        {
            int number = registry.Devices.Count + 1;
            while (registry.Devices.Any(e => e.DeviceKey == "pad-" + number.ToString(CultureInfo.InvariantCulture))) number++;
            return "pad-" + number.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Read once. An unreadable registry is kept as it is, not overwritten, and the inventory
        /// goes on with keys for this run only.
        /// </summary>
        private void LoadRegistry()
        {
            if (registry != null) return;
            try
            {
                registry = store.Load() ?? new DeviceRegistryFile();
                registryStatus = "ok";
            }
            catch (Exception ex)
            {
                registry = new DeviceRegistryFile();
                registryReadable = false;
                registryStatus = "unreadable: " + ex.Message;
                AppLog.Write("Device registry could not be read", ex);
            }
        }

        private void SaveRegistry(DeviceInventorySnapshot snapshot)
        {
            snapshot.RegistryStatus = registryStatus;
            if (!registryReadable) return;
            try
            {
                store.Save(registry);
                snapshot.RegistryWritable = true;
                registryStatus = "ok";
            }
            catch (Exception ex)
            {
                registryStatus = "not saved: " + ex.Message;
                AppLog.Write("Device registry could not be saved", ex);
            }
            snapshot.RegistryStatus = registryStatus;
        }
    }
}
