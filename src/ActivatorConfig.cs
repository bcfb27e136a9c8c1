using System;
using System.Collections.Generic;

namespace InputStitch
{
    /// <summary>
    /// How a macro's trigger press is turned into a start or stop. Legacy keeps the older
    /// RunMode behaviour; the other modes go through ActivatorRuntimeEngine.
    /// </summary>
    [Serializable]
    public class ActivatorConfig
    {
        public string Mode = ActivatorModes.Legacy;
        /// <summary>A press released within this time counts as a short press.</summary>
        public int ShortPressMaxMs = 250;
        /// <summary>A press held this long counts as a long press.</summary>
        public int LongPressMs = 500;
        /// <summary>The second press of a double tap must come within this time of the first.</summary>
        public int DoubleTapWindowMs = 300;

        public ActivatorConfig Clone()
        {
            return new ActivatorConfig
            {
                Mode = Mode,
                ShortPressMaxMs = ShortPressMaxMs,
                LongPressMs = LongPressMs,
                DoubleTapWindowMs = DoubleTapWindowMs
            };
        }

        public static void Normalize(ActivatorConfig config)
        {
            if (config == null)
            {
                return;
            }
            config.Mode = ActivatorModes.Normalize(config.Mode);
            config.ShortPressMaxMs = Math.Max(50, Math.Min(5000, config.ShortPressMaxMs));
            config.LongPressMs = Math.Max(100, Math.Min(10000, config.LongPressMs));
            config.DoubleTapWindowMs = Math.Max(100, Math.Min(2000, config.DoubleTapWindowMs));
        }
    }

    /// <summary>
    /// The activator mode names as stored in the config.
    /// </summary>
    public static class ActivatorModes
    {
        public const string Legacy = "Legacy";
        public const string ShortPress = "ShortPress";
        public const string LongPress = "LongPress";
        public const string DoubleTap = "DoubleTap";
        public const string WhileHeld = "WhileHeld";

        private static readonly string[] All = { Legacy, ShortPress, LongPress, DoubleTap, WhileHeld };

        /// <summary>
        /// Returns the canonical spelling of a known mode, ignoring case and spaces; anything else
        /// is Legacy.
        /// </summary>
        public static string Normalize(string mode)
        {
            string trimmed = mode == null ? "" : mode.Trim();
            foreach (string known in All)
            {
                if (string.Equals(known, trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    return known;
                }
            }
            return Legacy;
        }

        public static bool UsesAdvancedPolicy(MacroDefinition macro)
        {
            return macro != null
                && macro.Activator != null
                && Normalize(macro.Activator.Mode) != Legacy;
        }

        /// <summary>
        /// True when the macro runs only while its trigger stays down: a legacy Hold macro or a
        /// WhileHeld activator.
        /// </summary>
        public static bool IsHoldLifecycle(MacroDefinition macro)
        {
            if (macro == null)
            {
                return false;
            }
            if (UsesAdvancedPolicy(macro))
            {
                return Normalize(macro.Activator.Mode) == WhileHeld;
            }
            return macro.RunMode == TriggerRunMode.Hold;
        }
    }

    /// <summary>
    /// Extra conditions a macro or a mapping layer needs before it may start: the foreground
    /// program, its window title, the device the trigger came from and an analog zone.
    /// </summary>
    [Serializable]
    public class MacroConditionConfig
    {
        public string ForegroundProcessName = "";
        public string ForegroundTitleContains = "";
        public string DeviceKey = "";
        public AnalogZoneCondition Analog = new AnalogZoneCondition();

        [System.Xml.Serialization.XmlIgnore]
        public bool IsEmpty
        {
            get
            {
                return string.IsNullOrWhiteSpace(ForegroundProcessName)
                    && string.IsNullOrWhiteSpace(ForegroundTitleContains)
                    && string.IsNullOrWhiteSpace(DeviceKey)
                    && (Analog == null || !Analog.Enabled);
            }
        }

        public MacroConditionConfig Clone()
        {
            return new MacroConditionConfig
            {
                ForegroundProcessName = ForegroundProcessName,
                ForegroundTitleContains = ForegroundTitleContains,
                DeviceKey = DeviceKey,
                Analog = Analog == null ? new AnalogZoneCondition() : Analog.Clone()
            };
        }

        public static void Normalize(MacroConditionConfig conditions)
        {
            if (conditions == null)
            {
                return;
            }
            conditions.ForegroundProcessName = (conditions.ForegroundProcessName ?? "").Trim();
            conditions.ForegroundTitleContains = (conditions.ForegroundTitleContains ?? "").Trim();
            conditions.DeviceKey = (conditions.DeviceKey ?? "").Trim();
            if (conditions.Analog == null)
            {
                conditions.Analog = new AnalogZoneCondition();
            }
            AnalogZoneCondition analog = conditions.Analog;
            analog.MinimumPercent = Math.Max(0, Math.Min(100, analog.MinimumPercent));
            analog.MaximumPercent = Math.Max(0, Math.Min(100, analog.MaximumPercent));
            if (analog.MinimumPercent > analog.MaximumPercent)
            {
                int swap = analog.MinimumPercent;
                analog.MinimumPercent = analog.MaximumPercent;
                analog.MaximumPercent = swap;
            }
        }
    }

    /// <summary>
    /// A stick or trigger of the source controller that must lie inside a percent zone.
    /// </summary>
    [Serializable]
    public class AnalogZoneCondition
    {
        public bool Enabled = false;
        public GamepadControl Control = GamepadControl.LeftStick;
        public AnalogConditionDirection Direction = AnalogConditionDirection.Magnitude;
        public int MinimumPercent = 50;
        public int MaximumPercent = 100;

        public AnalogZoneCondition Clone()
        {
            return new AnalogZoneCondition
            {
                Enabled = Enabled,
                Control = Control,
                Direction = Direction,
                MinimumPercent = MinimumPercent,
                MaximumPercent = MaximumPercent
            };
        }

        internal AnalogZoneMatch Match(int percent)
        {
            if (percent < MinimumPercent)
            {
                return AnalogZoneMatch.Below;
            }
            return percent > MaximumPercent ? AnalogZoneMatch.Above : AnalogZoneMatch.Inside;
        }
    }

    /// <summary>
    /// Idle gamepad keeps a virtual pad alive while the user is away.
    /// </summary>
    [Serializable]
    public class IdleGamepadOptions
    {
        public bool Enabled = false;
        /// <summary>How long keyboard and mouse stay idle before the gamepad input starts.</summary>
        public int IdleSeconds = 60;
        /// <summary>
        /// The window whose keyboard and mouse activity counts as use, as the settings dialog takes
        /// it from a recent foreground window; an empty process name means any window.
        /// </summary>
        public string TargetProcessName = "";
        public string TargetWindowTitle = "";
        public string TargetWindowClass = "";

        public IdleGamepadOptions Clone()
        {
            return (IdleGamepadOptions)MemberwiseClone();
        }
    }

    /// <summary>
    /// Which source controllers the gamepad router merges; "AllVisible" takes every one it sees.
    /// </summary>
    [Serializable]
    public class RouterSourcePolicyConfig
    {
        public string Mode = "AllVisible";
        /// <summary>
        /// The device keys (DeviceInventoryItem.DeviceKey) merged when Mode is "SelectedDevices".
        /// </summary>
        public List<string> DeviceKeys = new List<string>();

        public RouterSourcePolicyConfig Clone()
        {
            return new RouterSourcePolicyConfig { Mode = Mode, DeviceKeys = new List<string>(DeviceKeys ?? new List<string>()) };
        }

        public static void Normalize(RouterSourcePolicyConfig policy)
        {
            if (policy != null && string.IsNullOrWhiteSpace(policy.Mode))
            {
                policy.Mode = "AllVisible";
            }
            if (policy != null && policy.DeviceKeys == null)
            {
                policy.DeviceKeys = new List<string>();
            }
        }
    }
}
