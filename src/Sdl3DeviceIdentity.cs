/*
 * Turns an SDL3 device description into the shared GamingDeviceDescriptor, tagged with the
 * provider name "sdl3". Returns null when nothing identifies the device.
 */
using System.Globalization;

namespace InputStitch
{
    internal static class Sdl3DeviceIdentity
    {
        internal const string ProviderName = "sdl3";

        internal static GamingDeviceDescriptor ToGamingDevice(Sdl3DeviceDescriptor device)
        {
            if (device == null)
            {
                return null;
            }

            string instancePath = (device.Path ?? "").Trim();
            string product = (device.Name ?? "").Trim();
            // A device with neither a path nor a nonzero vendor or product ID has nothing to
            // identify it and yields null.
            bool hasIdentity = device.VendorId != 0 || device.ProductId != 0;
            if (instancePath.Length == 0 && !hasIdentity)
            {
                return null;
            }

            GamingDeviceDescriptor descriptor = new GamingDeviceDescriptor();
            descriptor.Present = true;
            descriptor.GamingDevice = true;
            descriptor.ProviderName = ProviderName;
            descriptor.Product = product;
            descriptor.Description = BuildDescription(device, product);
            descriptor.DeviceInstancePath = instancePath;
            if (hasIdentity)
            {
                // Key example: vendor 0x1234, product 0x00AB and name "Pad" give
                // "vid:1234|pid:00AB|name:PAD". Names that differ only in case share a key.
                descriptor.ProviderDeviceKey = "vid:" + FormatHex(device.VendorId) + "|pid:" + FormatHex(device.ProductId) + "|name:" + product.ToUpperInvariant();
            }

            return descriptor;
        }

        private static string BuildDescription(Sdl3DeviceDescriptor device, string name)
        {
            string hardware = "VID_" + FormatHex(device.VendorId) + "&PID_" + FormatHex(device.ProductId);
            // Gives "Pad (VID_1234&PID_00AB)", or only the hardware part when the name is empty.
            return name.Length == 0 ? hardware : name + " (" + hardware + ")";
        }

        private static string FormatHex(ushort value)
        {
            return value.ToString("X4", CultureInfo.InvariantCulture);
        }
    }
}
