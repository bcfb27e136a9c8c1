using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace InputStitch
{
    /// <summary>
    /// One source of controller descriptions. Discover throws when the source cannot be read.
    /// </summary>
    internal interface IGamingDeviceDiscovery
    {
        string ProviderName { get; }
        List<GamingDeviceDescriptor> Discover();
    }

    /// <summary>
    /// Asks every source in turn; a device two sources know by the same instance path is listed
    /// once, as the first source describes it. A failing source is left out and named in
    /// LastStatus, so one broken source does not hide the others' devices.
    /// </summary>
    internal sealed class CompositeGamingDeviceDiscovery : IGamingDeviceDiscovery
    {
        private readonly IGamingDeviceDiscovery[] sources;
        /// <summary>
        /// Holds "not-run" until the first Discover. It is replaced whole after each run, and
        /// volatile, so a reader on another thread sees the latest summary.
        /// </summary>
        private volatile string lastStatus = "not-run";

        internal CompositeGamingDeviceDiscovery(params IGamingDeviceDiscovery[] sources)
        {
            this.sources = sources;
        }

        public string ProviderName
        {
            get { return "composite"; }
        }

        internal string LastStatus
        {
            get { return lastStatus; }
        }

        public List<GamingDeviceDescriptor> Discover()
        {
            List<GamingDeviceDescriptor> devices = new List<GamingDeviceDescriptor>();
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> status = new List<string>();
            foreach (IGamingDeviceDiscovery source in sources)
            {
                try
                {
                    int count = 0;
                    foreach (GamingDeviceDescriptor device in source.Discover())
                    {
                        // Only non-empty paths are deduplicated; every device without a path is
                        // kept.
                        if (device.DeviceInstancePath.Length > 0 && !paths.Add(device.DeviceInstancePath)) continue;
                        devices.Add(device);
                        count++;
                    }
                    // Counts only the devices this source added. With one duplicate among three,
                    // it reads "hidhide=2".
                    status.Add(source.ProviderName + "=" + count);
                }
                catch (Exception ex)
                {
                    // Devices the source yielded before it threw stay in the list, but no count is
                    // recorded for it.
                    status.Add(source.ProviderName + " failed: " + ex.Message);
                }
            }
            // For example "xusb=2; hidhide failed: <message>".
            lastStatus = string.Join("; ", status);
            return devices;
        }

        /// <summary>
        /// VID, PID and serial number as Windows writes them into an instance path or hardware id:
        /// USB\VID_045E&amp;PID_028E\SERIAL. A last part holding '&amp;' names a port, not a serial.
        /// </summary>
        internal static void ParseHardwareIdentity(string path, out string vid, out string pid, out string serial)
        {
            // For "USB\VID_045E&PID_028E\ABC123" the result is 045E, 028E and ABC123. For
            // "...PID_028E\6&ABC&0&1" the last part holds '&', so the serial is "".
            Match match = Regex.Match(path ?? "", @"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})[^\\]*(?:\\([^\\]*))?", RegexOptions.IgnoreCase);
            // Upper case keeps keys from both sources equal whatever case the path used.
            vid = match.Success ? match.Groups[1].Value.ToUpperInvariant() : "";
            pid = match.Success ? match.Groups[2].Value.ToUpperInvariant() : "";
            serial = match.Success && match.Groups[3].Value.IndexOf('&') < 0 ? match.Groups[3].Value : "";
        }
    }

    /// <summary>
    /// The XUSB (Xbox 360 protocol) controllers Windows has present, through SetupAPI's device
    /// interface class of the XUSB driver.
    /// </summary>
    internal sealed class WindowsXusbGamingDeviceDiscovery : IGamingDeviceDiscovery
    {
        private const uint DIGCF_PRESENT = 0x2;
        private const uint DIGCF_DEVICEINTERFACE = 0x10;
        private const uint SPDRP_DEVICEDESC = 0x0;
        private const uint SPDRP_BASE_CONTAINERID = 0x24;
        private const int ERROR_NO_MORE_ITEMS = 259;
        private static readonly Guid XusbInterface = new Guid("EC87F1E3-C13B-4100-B5F7-8B84D54260CB");
        private static readonly IntPtr InvalidHandle = new IntPtr(-1);

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevsW(ref Guid classGuid, string enumerator, IntPtr parent, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr set, uint index, ref SP_DEVINFO_DATA data);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInstanceIdW(IntPtr set, ref SP_DEVINFO_DATA data, StringBuilder buffer, uint size, out uint required);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr set, ref SP_DEVINFO_DATA data, uint property, out uint type, byte[] buffer, uint size, out uint required);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

        public string ProviderName
        {
            get { return "xusb"; }
        }

        public List<GamingDeviceDescriptor> Discover()
        {
            Guid xusb = XusbInterface;
            IntPtr set = SetupDiGetClassDevsW(ref xusb, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            // INVALID_HANDLE_VALUE, -1, is how SetupDiGetClassDevs reports failure.
            if (set == InvalidHandle) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                List<GamingDeviceDescriptor> devices = new List<GamingDeviceDescriptor>();
                // SetupAPI requires cbSize to be the struct size, 32 bytes in a 64-bit process and
                // 28 in a 32-bit one, or the enumeration fails.
                SP_DEVINFO_DATA data = new SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA)) };
                for (uint index = 0; SetupDiEnumDeviceInfo(set, index, ref data); index++)
                {
                    StringBuilder path = new StringBuilder(512);
                    uint required;
                    // A device whose instance id cannot be read into 512 characters is skipped.
                    if (!SetupDiGetDeviceInstanceIdW(set, ref data, path, (uint)path.Capacity, out required)) continue;
                    string vid, pid, serial;
                    CompositeGamingDeviceDiscovery.ParseHardwareIdentity(path.ToString(), out vid, out pid, out serial);
                    string product = Property(set, ref data, SPDRP_DEVICEDESC);
                    GamingDeviceDescriptor device = new GamingDeviceDescriptor();
                    device.ProviderName = ProviderName;
                    device.DeviceInstancePath = path.ToString();
                    device.Product = product;
                    device.Description = vid.Length == 0 ? product : product + " (VID_" + vid + "&PID_" + pid + ")";
                    // For example "vid:045E|pid:028E|serial:ABC123". The hiding source builds keys
                    // the same way, so the two compare.
                    device.ProviderDeviceKey = vid.Length == 0 ? "" : "vid:" + vid + "|pid:" + pid + (serial.Length == 0 ? "" : "|serial:" + serial);
                    device.ContainerId = Property(set, ref data, SPDRP_BASE_CONTAINERID);
                    // DIGCF_PRESENT limits the set to present devices.
                    device.Present = true;
                    device.GamingDevice = true;
                    devices.Add(device);
                }
                // Read straight after the failed enumeration call that ended the loop.
                // ERROR_NO_MORE_ITEMS is the normal end; any other error discards the list.
                int error = Marshal.GetLastWin32Error();
                if (error != ERROR_NO_MORE_ITEMS && error != 0) throw new Win32Exception(error);
                return devices;
            }
            finally
            {
                // Frees the set on both return and throw.
                SetupDiDestroyDeviceInfoList(set);
            }
        }

        /// <summary>
        /// A string property, or "" when the device has none.
        /// </summary>
        private static string Property(IntPtr set, ref SP_DEVINFO_DATA data, uint property)
        {
            // 1024 bytes hold 512 UTF-16 characters. A longer value makes the call fail, so it
            // reads as "".
            byte[] buffer = new byte[1024];
            uint type, required;
            if (!SetupDiGetDeviceRegistryPropertyW(set, ref data, property, out type, buffer, (uint)buffer.Length, out required)) return "";
            // Math.Min keeps a reported size over the buffer in bounds, and TrimEnd drops the
            // terminator.
            return Encoding.Unicode.GetString(buffer, 0, (int)Math.Min(required, (uint)buffer.Length)).TrimEnd('\0');
        }
    }

    /// <summary>
    /// The devices the hiding backend hides. Other programs no longer see them, so this is how the
    /// program still knows a controller that it hid itself. A missing backend lists nothing.
    /// </summary>
    internal sealed class HidHideGamingDeviceDiscovery : IGamingDeviceDiscovery
    {
        private readonly IDeviceHidingBackend backend;

        internal HidHideGamingDeviceDiscovery(IDeviceHidingBackend backend)
        {
            this.backend = backend;
        }

        public string ProviderName
        {
            get { return "hidhide"; }
        }

        public List<GamingDeviceDescriptor> Discover()
        {
            List<GamingDeviceDescriptor> devices = new List<GamingDeviceDescriptor>();
            // No backend, or one that is not available, gives an empty list rather than an error,
            // so the composite reports "hidhide=0".
            if (backend == null || !backend.IsAvailable) return devices;
            IList<string> hidden = backend.ListHiddenDevices();
            // A null list means the query failed; throwing lets the composite name the backend's
            // error.
            if (hidden == null) throw new InvalidOperationException(backend.LastError);
            foreach (string path in hidden)
            {
                string vid, pid, serial;
                CompositeGamingDeviceDiscovery.ParseHardwareIdentity(path, out vid, out pid, out serial);
                GamingDeviceDescriptor device = new GamingDeviceDescriptor();
                device.ProviderName = ProviderName;
                device.DeviceInstancePath = path;
                // With no VID in the path, the path itself stands as the product.
                device.Product = vid.Length == 0 ? path : "VID_" + vid + "&PID_" + pid;
                device.Description = Localizer.IsEnglish ? "Hidden by HidHide" : "已被 HidHide 隐藏";
                device.ProviderDeviceKey = vid.Length == 0 ? "" : "vid:" + vid + "|pid:" + pid + (serial.Length == 0 ? "" : "|serial:" + serial);
                device.GamingDevice = true;
                devices.Add(device);
            }
            return devices;
        }
    }
}
