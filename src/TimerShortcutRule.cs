/*
 * Holds per-state timer commands for one hotkey and repairs them after loading: Clone and
 * Normalize both replace missing steps with defaults, and Normalize resets undefined enum values
 * to Keep.
 */
using System;
using System.Xml.Serialization;

namespace InputStitch {
    public sealed class TimerControlStep {
        public bool Reset;
        public TimerRunCommand Run;
        public TimerVisibilityCommand Visibility;
        /// <summary>
        /// A memberwise copy is complete here because every field is a bool or an enum value.
        /// </summary>
        public TimerControlStep Clone() { return (TimerControlStep)MemberwiseClone(); }
        internal void Normalize() {
            // Any value outside the enum's defined members falls back to Keep.
            if (!Enum.IsDefined(typeof(TimerRunCommand), Run)) Run = TimerRunCommand.Keep;
            if (!Enum.IsDefined(typeof(TimerVisibilityCommand), Visibility)) Visibility = TimerVisibilityCommand.Keep;
        }
    }

    public sealed class TimerShortcutRule {
        /// <summary>
        /// IsNullable makes XmlSerializer write an unset hotkey as a nil element rather than
        /// dropping it.
        /// </summary>
        [XmlElement(IsNullable = true)] public TriggerSpec Hotkey;
        public TimerControlStep Ready = new TimerControlStep();
        public TimerControlStep Running = new TimerControlStep();
        public TimerControlStep Paused = new TimerControlStep();
        public TimerShortcutRule Clone() {
            // Null steps become fresh default steps in the copy, and the hotkey is cloned rather
            // than shared.
            return new TimerShortcutRule { Hotkey = Hotkey == null ? null : Hotkey.Clone(),
                Ready = (Ready ?? new TimerControlStep()).Clone(), Running = (Running ?? new TimerControlStep()).Clone(), Paused = (Paused ?? new TimerControlStep()).Clone() };
        }
        internal void Normalize() {
            if (Ready == null) Ready = new TimerControlStep();
            if (Running == null) Running = new TimerControlStep();
            if (Paused == null) Paused = new TimerControlStep();
            Ready.Normalize(); Running.Normalize(); Paused.Normalize();
        }
    }
}
