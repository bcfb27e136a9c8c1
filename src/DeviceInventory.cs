/*
 * Plain data holders with no behavior: each DeviceInventoryItem records one device's identity
 * strings, role, status flags and first and last sighting times, and a DeviceInventorySnapshot
 * groups such items with the time they were captured and several status flags and messages.
 */
using System;
using System.Collections.Generic;

namespace InputStitch
{
    internal sealed class DeviceInventoryItem
    {
        /// <summary>
        /// The string fields start as empty strings rather than null.
        /// </summary>
        public string DeviceKey = "";
        public string DisplayName = "";
        public string Provider = "";
        public string IdentityBasis = "";
        /// <summary>
        /// Starts at -1, not 0, so a new item does not report the same slot number as slot 0.
        /// </summary>
        public int XInputSlot = -1;
        public DeviceInventoryRole Role;
        public bool Present;
        public bool Persistent;
        public bool VirtualBus;
        public bool NativeXusbMetadata;
        /// <summary>
        /// Both sighting times hold DateTime.MinValue until something assigns them.
        /// </summary>
        public DateTime FirstSeenUtc = DateTime.MinValue;
        public DateTime LastSeenUtc = DateTime.MinValue;
        public string Vid = "";
        public string Pid = "";
        public string SerialNumber = "";
        public string DeviceInstancePath = "";
        public string XusbDeviceInstancePath = "";
        public string BaseContainerDeviceInstancePath = "";
        public string ContainerId = "";
    }

    internal sealed class DeviceInventorySnapshot
    {
        public DateTime CapturedUtc = DateTime.MinValue;
        public bool StableMetadataAvailable;
        public bool RegistryWritable;
        public bool XInputTopologyStable;
        public long XInputTopologyVersion;
        public string DiscoveryStatus = "";
        public string RegistryStatus = "";
        /// <summary>
        /// A new snapshot starts with an empty list, not null.
        /// </summary>
        public List<DeviceInventoryItem> Items = new List<DeviceInventoryItem>();
    }
}
