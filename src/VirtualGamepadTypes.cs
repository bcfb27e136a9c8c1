using System;

namespace InputStitch {
    public static class VirtualGamepadTypes {
        public const string Xbox360 = "Xbox360";
        public const string DualShock4 = "DualShock4";
        public const string None = "None";

        /// <summary>
        /// Case is ignored, so "none" or "DUALSHOCK4" map to the canonical constants; null, empty
        /// or any unrecognized text yields Xbox360.
        /// </summary>
        public static string Normalize(string value) {
            if (string.Equals(value, None, StringComparison.OrdinalIgnoreCase)) {
                return None;
            }
            if (string.Equals(value, DualShock4, StringComparison.OrdinalIgnoreCase)) {
                return DualShock4;
            }
            return Xbox360;
        }

        /// <summary>
        /// Null or unknown input counts as enabled, since it normalizes to Xbox360.
        /// </summary>
        public static bool IsDisabled(string value) {
            return string.Equals(Normalize(value), None, StringComparison.OrdinalIgnoreCase);
        }
    }
}
