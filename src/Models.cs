/*
 * Defines the serializable settings model for macros: inputs, triggers, steps, mapping layers, the
 * whole config and its export packages, each with Clone methods that copy values field by field.
 * ModifierSafetyPolicy turns Ctrl/Shift/Alt/Win into a four-bit mask. It uses that mask to decide
 * whether an input event fires a trigger, whether a held trigger has been released, and whether a
 * step's key would combine with held physical modifiers. InputNames turns these models into
 * display text, localizing labels through Localizer.T and using GamepadVector to show stick
 * positions as angle and strength.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace InputStitch
{
    /// <summary>
    /// One input to send: Kind picks which fields count. VirtualKey, ScanCode and Extended apply to
    /// keys; GamepadControl applies to gamepads, with GamepadX/GamepadY for sticks or GamepadValue
    /// for triggers.
    /// </summary>
    [Serializable]
    public class InputSpec
    {
        public InputKind Kind = InputKind.Keyboard;
        public int VirtualKey = 0x41;
        public int ScanCode = 0;
        public bool Extended = false;

        public GamepadControl GamepadControl = GamepadControl.South;

        // -100~100 （中心 0,0；0 度朝上，向右为 +90 度）
        public int GamepadX = 0;

        /// <summary>
        /// The default X=0, Y=100 is a full push straight up: FromCartesian turns it into angle 0
        /// and strength 100.
        /// </summary>
        public int GamepadY = 100;

        /// <summary>
        /// Shown as a percentage for the left and right triggers when formatted.
        /// </summary>
        public int GamepadValue = 100;

        /// <summary>
        /// Every field is a value type, so the field-by-field copy shares nothing with the
        /// original.
        /// </summary>
        public InputSpec Clone()
        {
            return new InputSpec
            {
                Kind = Kind,
                VirtualKey = VirtualKey,
                ScanCode = ScanCode,
                Extended = Extended,
                GamepadControl = GamepadControl,
                GamepadX = GamepadX,
                GamepadY = GamepadY,
                GamepadValue = GamepadValue
            };
        }
    }

    /// <summary>
    /// Describes what starts a macro: the modifier flags that must be held plus one terminal input.
    /// That input is either a key or mouse input identified by VirtualKey, or a gamepad control.
    /// </summary>
    [Serializable]
    public class TriggerSpec
    {
        public bool Ctrl = false;
        public bool Shift = false;
        public bool Alt = false;
        public bool Win = false;
        public InputKind Kind = InputKind.Keyboard;
        public int VirtualKey = 0x77;
        public bool Extended = false;
        /// <summary>
        /// When false, Extended is ignored during matching, so extended and non-extended events
        /// with the same key both match.
        /// </summary>
        public bool MatchExtended = false;
        public GamepadControl GamepadControl = GamepadControl.South;
        /// <summary>
        /// A negative index accepts the control from any gamepad. A value of 0 or more must equal
        /// the event's DeviceIndex and is shown one-based, e.g. 0 as controller 1.
        /// </summary>
        public int GamepadUserIndex = -1;

        public TriggerSpec Clone()
        {
            return new TriggerSpec
            {
                Ctrl = Ctrl,
                Shift = Shift,
                Alt = Alt,
                Win = Win,
                Kind = Kind,
                VirtualKey = VirtualKey,
                Extended = Extended,
                MatchExtended = MatchExtended,
                GamepadControl = GamepadControl,
                GamepadUserIndex = GamepadUserIndex
            };
        }
    }

    /// <summary>
    /// One step of a macro: an action (tap, hold down, release) on an input, carrying the same
    /// input fields as InputSpec so InputNames can format it through the same path.
    /// </summary>
    [Serializable]
    public class MacroStep
    {
        public MacroAction Action = MacroAction.Tap;
        public InputKind Kind = InputKind.Keyboard;
        public int VirtualKey = 0x41;
        public int ScanCode = 0;
        public bool Extended = false;
        public GamepadControl GamepadControl = GamepadControl.South;
        public int GamepadX = 0;
        public int GamepadY = 100;
        public int GamepadValue = 100;
        /// <summary>
        /// Clone copies the timing values as they are; no range check is made between
        /// RandomDelayMinMs and RandomDelayMaxMs here.
        /// </summary>
        public int HoldMs = 30;
        public int DelayMs = 50;
        public bool RandomDelay = false;
        public int RandomDelayMinMs = 45;
        public int RandomDelayMaxMs = 60;

        public MacroStep Clone()
        {
            return new MacroStep
            {
                Action = Action,
                Kind = Kind,
                VirtualKey = VirtualKey,
                ScanCode = ScanCode,
                Extended = Extended,
                GamepadControl = GamepadControl,
                GamepadX = GamepadX,
                GamepadY = GamepadY,
                GamepadValue = GamepadValue,
                HoldMs = HoldMs,
                DelayMs = DelayMs,
                RandomDelay = RandomDelay,
                RandomDelayMinMs = RandomDelayMinMs,
                RandomDelayMaxMs = RandomDelayMaxMs
            };
        }
    }

    /// <summary>
    /// Names a mapping layer by Id, which MacroDefinition.MappingLayerId refers to; the default
    /// config holds a base layer "base" and one further layer "layer-1".
    /// </summary>
    [Serializable]
    public class MappingLayerDefinition
    {
        public string Id = "base";
        public string Name = "基础层";
        public bool IsBase = true;
        public TriggerSpec SwitchTrigger = null;
        public bool MomentarySwitch = false;
        public MacroConditionConfig ContextCondition = null;
    }

    [Serializable]
    public class MacroDefinition
    {
        public string Name = "新宏";
        public string Description = "";
        public bool Enabled = true;
        public TriggerSpec Trigger = new TriggerSpec();
        /// <summary>
        /// Has no initializer, so a new macro starts with the enum's zero value.
        /// </summary>
        public TriggerRunMode RunMode;
        public int RepeatCount = 1;
        public bool Infinite = false;
        public bool SuppressTrigger = true;
        public ActivatorConfig Activator = new ActivatorConfig();
        public MacroConditionConfig Conditions = new MacroConditionConfig();
        public string MappingLayerId = "base";
        public List<MacroStep> Steps = new List<MacroStep>();

        /// <summary>
        /// Deep-copies the macro for duplication. The name gets a localized suffix, a null Trigger,
        /// Activator or Conditions becomes a fresh default, and a blank layer id falls back to
        /// "base", so the copy is fully populated even when the source is not.
        /// </summary>
        public MacroDefinition Clone()
        {
            MacroDefinition copy = new MacroDefinition();
            copy.Name = Name + Localizer.T(" - 副本");
            copy.Description = Description;
            copy.Enabled = Enabled;
            copy.Trigger = Trigger == null ? new TriggerSpec() : Trigger.Clone();
            copy.RunMode = RunMode;
            copy.Infinite = Infinite;
            copy.RepeatCount = RepeatCount;
            copy.SuppressTrigger = SuppressTrigger;
            copy.Activator = Activator == null ? new ActivatorConfig() : Activator.Clone();
            copy.Conditions = Conditions == null ? new MacroConditionConfig() : Conditions.Clone();
            copy.MappingLayerId = string.IsNullOrWhiteSpace(MappingLayerId) ? "base" : MappingLayerId;
            copy.Steps = new List<MacroStep>();
            // Null Steps become an empty list; each entry is cloned in turn, so entries must be
            // non-null.
            if (Steps != null)
            {
                foreach (MacroStep step in Steps)
                {
                    copy.Steps.Add(step.Clone());
                }
            }
            return copy;
        }
    }

    /// <summary>
    /// Root settings object written with XmlSerializer, as the XmlIgnore/XmlArray attributes show;
    /// fields are public so the serializer can read and set them.
    /// </summary>
    [Serializable]
    public class MacroConfig
    {
        public string FormatVersion = "3";
        public bool ActivateTargetWindowOnUiRun = false;
        public bool KeepWindowTopMost = false;
        public bool AutoSwitchProfiles = false;
        public bool GamepadRouterEnabled = false;
        public bool HasSeenWelcome = false;

        public List<MacroDefinition> Macros = new List<MacroDefinition>();
        /// <summary>
        /// The list itself is hidden from XML and written instead through MappingLayersXml, whose
        /// array the serializer can read and assign.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public List<MappingLayerDefinition> MappingLayers = CreateDefaultMappingLayers();

        [System.Xml.Serialization.XmlArray("MappingLayers")]
        [System.Xml.Serialization.XmlArrayItem("MappingLayerDefinition")]
        public MappingLayerDefinition[] MappingLayersXml
        {
            // Returns a copy as an array: changing an item in place affects the shared
            // definitions, but adding or removing array entries does not change MappingLayers.
            get
            {
                return MappingLayers == null ? new MappingLayerDefinition[0] : MappingLayers.ToArray();
            }
            // Replaces the whole list rather than appending, so the two default layers from the
            // field initializer are not kept alongside loaded ones; a null value leaves an empty
            // list, not the defaults.
            set
            {
                MappingLayers = value == null ? new List<MappingLayerDefinition>() : new List<MappingLayerDefinition>(value);
            }
        }

        private static List<MappingLayerDefinition> CreateDefaultMappingLayers()
        {
            return new List<MappingLayerDefinition>
            {
                new MappingLayerDefinition { Id = "base", Name = "基础层", IsBase = true },
                new MappingLayerDefinition { Id = "layer-1", Name = "映射层 1", IsBase = false }
            };
        }
        public bool UseScanCodeInput = true;
        public int UiRunStartDelayMs = 300;
        public bool PauseMacroInRiskyUi = true;
        /// <summary>
        /// Built fresh for each config, so instances never share one TriggerSpec.
        /// </summary>
        public TriggerSpec PanicTrigger = CreateDefaultPanicTrigger();
        public bool MinimizeToTray = true;
        public string Language = Localizer.Chinese;
        public string UpdateMode = "Automatic";
        public string GamepadDeviceType = VirtualGamepadTypes.Xbox360;
        public bool Sdl3InputEnabled = true;
        public RouterSourcePolicyConfig GamepadRouterSourcePolicy = new RouterSourcePolicyConfig();
        public IdleGamepadOptions IdleGamepad = new IdleGamepadOptions();
        public CrosshairOptions Crosshair = new CrosshairOptions();
        public TimerOptions Timer = new TimerOptions();
        public NetworkControlOptions NetworkControl = new NetworkControlOptions();
        public string LastShownReleaseSummaryVersion = "";

        public string TargetProcessName = "";
        public string TargetWindowTitle = "";
        public string TargetWindowClass = "";

        private static TriggerSpec CreateDefaultPanicTrigger()
        {
            return new TriggerSpec
            {
                Ctrl = true,
                Shift = true,
                Kind = InputKind.Keyboard,
                VirtualKey = 0x7B
            };
        }
    }

    [Serializable]
    public class MacroPackage
    {
        public string FormatVersion = "3";
        public List<MacroDefinition> Macros = new List<MacroDefinition>();
    }

    [Serializable]
    public class ProfilePackage
    {
        public string FormatVersion = "3";
        public string ProfileName = "";
        public string BoundProcessName = "";
        public MacroConfig Config = new MacroConfig();
    }

    /// <summary>
    /// One down or up edge of an input, with a millisecond timestamp.
    /// </summary>
    internal sealed class RecordedInputEvent
    {
        public InputSpec Input;
        public bool IsDown;
        public long TimestampMs;
    }

    /// <summary>
    /// An observed input plus the modifier flags reported with it and its source device.
    /// DeviceIndex -1 means no specific device, which only gamepad triggers with a non-negative
    /// GamepadUserIndex reject.
    /// </summary>
    public class InputEventInfo
    {
        public InputSpec Input;
        public bool Ctrl;
        public bool Shift;
        public bool Alt;
        public bool Win;
        internal bool PointerOverInputStitch;
        public int DeviceIndex = -1;
    }

    public static class ModifierSafetyPolicy
    {
        /// <summary>
        /// Each modifier is one bit, so masks combine with | and compare with &amp;; All sets all
        /// four.
        /// </summary>
        public const int Ctrl = 0x01;
        public const int Shift = 0x02;
        public const int Alt = 0x04;
        public const int Win = 0x08;
        public const int All = 0x0F;

        /// <summary>
        /// Null gives 0, the same result as a trigger with no modifiers.
        /// </summary>
        public static int GetTriggerModifierMask(TriggerSpec trigger)
        {
            if (trigger == null)
            {
                return 0;
            }
            int mask = 0;
            if (trigger.Ctrl) mask |= Ctrl;
            if (trigger.Shift) mask |= Shift;
            if (trigger.Alt) mask |= Alt;
            if (trigger.Win) mask |= Win;
            return mask;
        }

        public static int GetEventModifierMask(InputEventInfo inputEvent)
        {
            if (inputEvent == null)
            {
                return 0;
            }
            int mask = 0;
            if (inputEvent.Ctrl) mask |= Ctrl;
            if (inputEvent.Shift) mask |= Shift;
            if (inputEvent.Alt) mask |= Alt;
            if (inputEvent.Win) mask |= Win;
            return mask;
        }

        /// <summary>
        /// Checks only the terminal input, never modifiers, and the kinds must be equal. Gamepad
        /// triggers compare control and device index; everything else compares VirtualKey through
        /// VirtualKeysMatch, and compares Extended only when MatchExtended is set.
        /// </summary>
        public static bool TriggerTerminalMatches(TriggerSpec trigger, InputEventInfo inputEvent)
        {
            if (trigger == null || inputEvent == null || inputEvent.Input == null)
            {
                return false;
            }
            if (trigger.Kind != inputEvent.Input.Kind)
            {
                return false;
            }
            if (trigger.Kind == InputKind.Gamepad)
            {
                if (trigger.GamepadControl != inputEvent.Input.GamepadControl)
                {
                    return false;
                }
                return trigger.GamepadUserIndex < 0 || trigger.GamepadUserIndex == inputEvent.DeviceIndex;
            }
            return VirtualKeysMatch(trigger.VirtualKey, inputEvent.Input.VirtualKey)
                && (!trigger.MatchExtended || trigger.Extended == inputEvent.Input.Extended);
        }

        /// <summary>
        /// Not symmetric: an expected generic key matches either side, e.g. VK_SHIFT accepts
        /// VK_LSHIFT, but an expected VK_LSHIFT rejects VK_SHIFT. Win has no generic code here, so
        /// LWin and RWin match only themselves.
        /// </summary>
        public static bool VirtualKeysMatch(int expected, int actual)
        {
            return expected == actual
                || (expected == VirtualKeys.VK_SHIFT && (actual == VirtualKeys.VK_LSHIFT || actual == VirtualKeys.VK_RSHIFT))
                || (expected == VirtualKeys.VK_CONTROL && (actual == VirtualKeys.VK_LCONTROL || actual == VirtualKeys.VK_RCONTROL))
                || (expected == VirtualKeys.VK_MENU && (actual == VirtualKeys.VK_LMENU || actual == VirtualKeys.VK_RMENU));
        }

        /// <summary>
        /// Maps any of the eleven modifier codes to its bit and everything else to 0, e.g. VK_RMENU
        /// gives Alt (0x04).
        /// </summary>
        public static int ModifierMaskForKey(int vk)
        {
            switch (vk)
            {
                case VirtualKeys.VK_CONTROL:
                case VirtualKeys.VK_LCONTROL:
                case VirtualKeys.VK_RCONTROL:
                    return Ctrl;
                case VirtualKeys.VK_SHIFT:
                case VirtualKeys.VK_LSHIFT:
                case VirtualKeys.VK_RSHIFT:
                    return Shift;
                case VirtualKeys.VK_MENU:
                case VirtualKeys.VK_LMENU:
                case VirtualKeys.VK_RMENU:
                    return Alt;
                case VirtualKeys.VK_LWIN:
                case VirtualKeys.VK_RWIN:
                    return Win;
            }
            return 0;
        }

        /// <summary>
        /// Drops the bit of the trigger's own key from the event mask. This matters when the event
        /// reports a modifier's flag for that modifier's own press; otherwise a trigger on bare
        /// VK_LSHIFT would see Shift as extra and never match exactly. E.g. trigger Ctrl +
        /// VK_LSHIFT with event flags Ctrl|Shift = 0x03: the terminal bit 0x02 is removed, and the
        /// result 0x01 equals the trigger mask.
        /// </summary>
        private static int EventModifiersForTrigger(TriggerSpec trigger, InputEventInfo inputEvent)
        {
            int terminalModifiers = trigger.Kind == InputKind.Keyboard
                ? ModifierMaskForKey(trigger.VirtualKey)
                : 0;
            return GetEventModifierMask(inputEvent) & ~terminalModifiers;
        }

        /// <summary>
        /// Requires the held modifiers to equal the trigger's set, with nothing extra. E.g. trigger
        /// Ctrl with event Ctrl|Alt (0x05) fails here but passes TriggerRequiredModifiersMatch.
        /// </summary>
        public static bool TriggerMatchesExactly(TriggerSpec trigger, InputEventInfo inputEvent)
        {
            return TriggerTerminalMatches(trigger, inputEvent)
                && GetTriggerModifierMask(trigger) == EventModifiersForTrigger(trigger, inputEvent);
        }

        /// <summary>
        /// Lets extra modifiers through: only the trigger's bits must be present, e.g. (0x05 &amp;
        /// 0x01) == 0x01.
        /// </summary>
        public static bool TriggerRequiredModifiersMatch(TriggerSpec trigger, InputEventInfo inputEvent)
        {
            if (!TriggerTerminalMatches(trigger, inputEvent))
            {
                return false;
            }
            int expected = GetTriggerModifierMask(trigger);
            int actual = EventModifiersForTrigger(trigger, inputEvent);
            return (actual & expected) == expected;
        }

        /// <summary>
        /// Counts the set bits of the modifier mask, 0 to 4, by shifting it right one bit at a
        /// time; a null trigger counts 0.
        /// </summary>
        public static int TriggerSpecificity(TriggerSpec trigger)
        {
            int mask = GetTriggerModifierMask(trigger);
            int count = 0;
            while (mask != 0)
            {
                count += mask & 1;
                mask >>= 1;
            }
            return count;
        }

        /// <summary>
        /// True when the trigger names any modifier, is not a keyboard trigger, or uses a key in
        /// the Keys ranges F1–F24 or NumPad0 through Divide (numpad digits and operator keys).
        /// Other plain keys without modifiers give false, and so does a null trigger.
        /// </summary>
        public static bool SupportsExtraPhysicalModifiers(TriggerSpec trigger)
        {
            if (trigger == null)
            {
                return false;
            }
            if (GetTriggerModifierMask(trigger) != 0)
            {
                return true;
            }
            if (trigger.Kind != InputKind.Keyboard)
            {
                return true;
            }
            Keys key = (Keys)trigger.VirtualKey;
            return key >= Keys.F1 && key <= Keys.F24
                || key >= Keys.NumPad0 && key <= Keys.Divide;
        }

        /// <summary>
        /// Widens the single-argument check for one case: a keyboard trigger with no modifier flags
        /// and a non-modifier key also accepts an event whose only extra modifier is Shift (mask
        /// exactly 0x02). Shift together with any other extra modifier still gives false.
        /// </summary>
        public static bool SupportsExtraPhysicalModifiers(TriggerSpec trigger, InputEventInfo inputEvent)
        {
            if (trigger == null || inputEvent == null)
            {
                return false;
            }
            if (SupportsExtraPhysicalModifiers(trigger))
            {
                return true;
            }
            if (trigger.Kind != InputKind.Keyboard || GetTriggerModifierMask(trigger) != 0)
            {
                return false;
            }
            if (IsModifierVirtualKey(trigger.VirtualKey))
            {
                return false;
            }
            return EventModifiersForTrigger(trigger, inputEvent) == Shift;
        }

        /// <summary>
        /// Ends a held trigger when its terminal input is released, or when a keyboard release
        /// removes a modifier it requires. E.g. trigger Ctrl+Shift, LShift released, event
        /// reporting only Ctrl (0x01): 0x01 &amp; 0x03 ≠ 0x03, so the hold ends. If the event still
        /// reports Shift, the hold continues.
        /// </summary>
        public static bool HoldTriggerReleasedByEvent(TriggerSpec trigger, InputEventInfo releaseEvent)
        {
            if (trigger == null || releaseEvent == null || releaseEvent.Input == null)
            {
                return false;
            }
            if (TriggerTerminalMatches(trigger, releaseEvent))
            {
                return true;
            }
            if (releaseEvent.Input.Kind != InputKind.Keyboard)
            {
                return false;
            }

            int releasedModifier = ModifierMaskForKey(releaseEvent.Input.VirtualKey);
            int triggerModifiers = GetTriggerModifierMask(trigger);
            // Releasing a modifier the trigger does not require, or releasing a non-modifier key,
            // never ends the hold.
            if (releasedModifier == 0 || (triggerModifiers & releasedModifier) == 0)
            {
                return false;
            }
            return (GetEventModifierMask(releaseEvent) & triggerModifiers) != triggerModifiers;
        }

        /// <summary>
        /// True only for a hold-lifecycle macro (per ActivatorModes.IsHoldLifecycle) whose trigger
        /// is a bare Shift key of any side with no modifier flags, and whose steps are all gamepad
        /// steps. A null step, a non-gamepad step or an empty list gives false.
        /// </summary>
        public static bool PreserveNativeShiftForGamepad(MacroDefinition macro)
        {
            if (macro == null
                || !ActivatorModes.IsHoldLifecycle(macro)
                || macro.Trigger == null
                || macro.Trigger.Kind != InputKind.Keyboard
                || GetTriggerModifierMask(macro.Trigger) != 0
                || ModifierMaskForKey(macro.Trigger.VirtualKey) != Shift
                || macro.Steps == null
                || macro.Steps.Count == 0)
            {
                return false;
            }
            foreach (MacroStep step in macro.Steps)
            {
                if (step == null || step.Kind != InputKind.Gamepad)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Gamepad triggers are never suppressed, and macros accepted by
        /// PreserveNativeShiftForGamepad are not suppressed even when SuppressTrigger is set.
        /// </summary>
        public static bool ShouldSuppressTrigger(MacroDefinition macro)
        {
            return macro != null
                && macro.Trigger != null
                && macro.Trigger.Kind != InputKind.Gamepad
                && macro.SuppressTrigger
                && !PreserveNativeShiftForGamepad(macro);
        }

        /// <summary>
        /// Returns the held physical modifiers that would combine with a pressing keyboard step
        /// into one of the listed key combinations. Up, null and non-keyboard steps, and steps on a
        /// modifier key, give 0; held Win counts for every other key. E.g. active Ctrl|Alt (0x05)
        /// and vk 0x1B: the Alt list and the Ctrl check both hit, giving 0x05.
        /// </summary>
        public static int GetDangerousPhysicalModifierMask(MacroStep step, int activePhysicalModifiers)
        {
            if (step == null || step.Action == MacroAction.Up || step.Kind != InputKind.Keyboard)
            {
                return 0;
            }

            int vk = step.VirtualKey;
            if (IsModifierVirtualKey(vk))
            {
                return 0;
            }

            int dangerous = 0;
            if ((activePhysicalModifiers & Alt) != 0
                && (vk == 0x0D || vk == 0x73 || vk == 0x09 || vk == 0x1B || vk == 0x20))
            {
                dangerous |= Alt;
            }
            if ((activePhysicalModifiers & Ctrl) != 0 && vk == 0x1B)
            {
                dangerous |= Ctrl;
            }
            // Both bits are flagged only when Ctrl and Alt are held together.
            if ((activePhysicalModifiers & (Ctrl | Alt)) == (Ctrl | Alt) && vk == 0x2E)
            {
                dangerous |= Ctrl | Alt;
            }
            if ((activePhysicalModifiers & Win) != 0)
            {
                dangerous |= Win;
            }
            return dangerous;
        }

        /// <summary>
        /// Covers the generic and sided codes for Ctrl, Shift and Alt (three each), plus the two
        /// Win codes.
        /// </summary>
        public static bool IsModifierVirtualKey(int vk)
        {
            return vk == VirtualKeys.VK_LCONTROL || vk == VirtualKeys.VK_RCONTROL || vk == VirtualKeys.VK_CONTROL
                || vk == VirtualKeys.VK_LSHIFT || vk == VirtualKeys.VK_RSHIFT || vk == VirtualKeys.VK_SHIFT
                || vk == VirtualKeys.VK_LMENU || vk == VirtualKeys.VK_RMENU || vk == VirtualKeys.VK_MENU
                || vk == VirtualKeys.VK_LWIN || vk == VirtualKeys.VK_RWIN;
        }
    }

    /// <summary>
    /// Builds display text for inputs, triggers and actions; labels pass through Localizer.T,
    /// except the two side-button labels chosen directly by Localizer.IsEnglish.
    /// </summary>
    public static class InputNames
    {
        /// <summary>
        /// Non-keyboard kinds return a fixed label and ignore vk. Keyboard codes go through the
        /// Keys checks below, and anything unmatched falls back to the Keys enum name.
        /// </summary>
        public static string FormatInput(InputKind kind, int vk)
        {
            switch (kind)
            {
                case InputKind.MouseLeft: return Localizer.T("鼠标左键");
                case InputKind.MouseRight: return Localizer.T("鼠标右键");
                case InputKind.MouseMiddle: return Localizer.T("鼠标中键");
                case InputKind.MouseX1: return Localizer.IsEnglish ? "Back side button (X1)" : "鼠标后退侧键 (X1)";
                case InputKind.MouseX2: return Localizer.IsEnglish ? "Forward side button (X2)" : "鼠标前进侧键 (X2)";
                case InputKind.WheelUp: return Localizer.T("滚轮向上");
                case InputKind.WheelDown: return Localizer.T("滚轮向下");
                case InputKind.Gamepad: return Localizer.T("虚拟手柄");
            }
            Keys k = (Keys)vk;
            if (k >= Keys.A && k <= Keys.Z) return k.ToString();
            // Digit keys map to their character, e.g. Keys.D7 gives '0' + 7 = "7"; numpad digits
            // get a "Num" prefix, e.g. "Num3".
            if (k >= Keys.D0 && k <= Keys.D9) return ((char)('0' + (vk - (int)Keys.D0))).ToString();
            if (k >= Keys.F1 && k <= Keys.F24) return k.ToString();
            if (k >= Keys.NumPad0 && k <= Keys.NumPad9) return "Num" + (vk - (int)Keys.NumPad0);
            switch (k)
            {
                case Keys.LControlKey: return "LCtrl";
                case Keys.RControlKey: return "RCtrl";
                case Keys.ControlKey: return "Ctrl";
                case Keys.LShiftKey: return "LShift";
                case Keys.RShiftKey: return "RShift";
                case Keys.ShiftKey: return "Shift";
                case Keys.LMenu: return "LAlt";
                case Keys.RMenu: return "RAlt";
                case Keys.Menu: return "Alt";
                case Keys.LWin: return "LWin";
                case Keys.RWin: return "RWin";
                case Keys.Space: return "Space";
                case Keys.Enter: return "Enter";
                case Keys.Escape: return "Esc";
                case Keys.Tab: return "Tab";
                case Keys.Back: return "Backspace";
                case Keys.Delete: return "Delete";
                case Keys.Insert: return "Insert";
                case Keys.Home: return "Home";
                case Keys.End: return "End";
                case Keys.PageUp: return "PageUp";
                case Keys.PageDown: return "PageDown";
                case Keys.Up: return "↑";
                case Keys.Down: return "↓";
                case Keys.Left: return "←";
                case Keys.Right: return "→";
                case Keys.Capital: return "CapsLock";
                case Keys.NumLock: return "NumLock";
                case Keys.Scroll: return "ScrollLock";
                case Keys.PrintScreen: return "PrintScreen";
                case Keys.Pause: return "Pause";
                case Keys.Oemtilde: return "` / ~";
                case Keys.OemMinus: return "- / _";
                case Keys.Oemplus: return "= / +";
                case Keys.OemOpenBrackets: return "[ / {";
                case Keys.OemCloseBrackets: return "] / }";
                case Keys.OemPipe: return "\\ / |";
                case Keys.OemSemicolon: return "; / :";
                case Keys.OemQuotes: return "' / \"";
                case Keys.Oemcomma: return ", / <";
                case Keys.OemPeriod: return ". / >";
                case Keys.OemQuestion: return "/ / ?";
                case Keys.Add: return "Num +";
                case Keys.Subtract: return "Num -";
                case Keys.Multiply: return "Num *";
                case Keys.Divide: return "Num /";
                case Keys.Decimal: return "Num .";
            }
            return k.ToString();
        }

        /// <summary>
        /// Keyboard code 0x0D with Extended set is labeled "Num Enter", and other non-gamepad input
        /// goes to the kind/code overload. Sticks show angle and strength (e.g. X=100, Y=0 shows
        /// 90° and 100%), triggers show GamepadValue as a percent, and other controls show only
        /// their name.
        /// </summary>
        public static string FormatInput(InputSpec input)
        {
            if (input == null)
            {
                return Localizer.T("未设置");
            }
            if (input.Kind == InputKind.Keyboard
                && input.VirtualKey == 0x0D
                && input.Extended)
            {
                return "Num Enter";
            }
            if (input.Kind != InputKind.Gamepad)
            {
                return FormatInput(input.Kind, input.VirtualKey);
            }
            string name = FormatGamepadControl(input.GamepadControl);
            if (input.GamepadControl == GamepadControl.LeftStick
                || input.GamepadControl == GamepadControl.RightStick)
            {
                int angle, strength;
                GamepadVector.FromCartesian(input.GamepadX, input.GamepadY, out angle, out strength);
                return name + "  " + Localizer.T("方向=") + angle + "°  " + Localizer.T("力度=")
                    + strength + "%";
            }
            if (input.GamepadControl == GamepadControl.LeftTrigger
                || input.GamepadControl == GamepadControl.RightTrigger)
            {
                return name + "  " + input.GamepadValue + "%";
            }
            return name;
        }

        /// <summary>
        /// Copies the step's input fields into a temporary InputSpec so steps and inputs share one
        /// formatting path.
        /// </summary>
        public static string FormatInput(MacroStep step)
        {
            if (step == null)
            {
                return Localizer.T("未设置");
            }
            InputSpec input = new InputSpec
            {
                Kind = step.Kind,
                VirtualKey = step.VirtualKey,
                ScanCode = step.ScanCode,
                Extended = step.Extended,
                GamepadControl = step.GamepadControl,
                GamepadX = step.GamepadX,
                GamepadY = step.GamepadY,
                GamepadValue = step.GamepadValue
            };
            return FormatInput(input);
        }

        /// <summary>
        /// Unknown enum values fall back to their ToString name.
        /// </summary>
        public static string FormatGamepadControl(GamepadControl control)
        {
            switch (control)
            {
                case GamepadControl.South: return Localizer.T("下方按键 (A / ×)");
                case GamepadControl.East: return Localizer.T("右侧按键 (B / ○)");
                case GamepadControl.West: return Localizer.T("左侧按键 (X / □)");
                case GamepadControl.North: return Localizer.T("上方按键 (Y / △)");
                case GamepadControl.DPadUp: return Localizer.T("方向键上");
                case GamepadControl.DPadDown: return Localizer.T("方向键下");
                case GamepadControl.DPadLeft: return Localizer.T("方向键左");
                case GamepadControl.DPadRight: return Localizer.T("方向键右");
                case GamepadControl.LeftShoulder: return Localizer.T("左肩键");
                case GamepadControl.RightShoulder: return Localizer.T("右肩键");
                case GamepadControl.Back: return Localizer.T("返回 / 分享");
                case GamepadControl.Start: return Localizer.T("开始 / 选项");
                case GamepadControl.LeftThumb: return Localizer.T("按下左摇杆");
                case GamepadControl.RightThumb: return Localizer.T("按下右摇杆");
                case GamepadControl.Guide: return Localizer.T("主页键");
                case GamepadControl.LeftStick: return Localizer.T("左摇杆");
                case GamepadControl.RightStick: return Localizer.T("右摇杆");
                case GamepadControl.LeftTrigger: return Localizer.T("左扳机");
                case GamepadControl.RightTrigger: return Localizer.T("右扳机");
            }
            return control.ToString();
        }

        /// <summary>
        /// Gamepad triggers show the device (any controller for a negative index, otherwise a
        /// one-based number) followed by the control. Keyboard and mouse triggers list set
        /// modifiers in the fixed order Ctrl, Shift, Alt, Win joined by " + ", e.g. Ctrl and Alt
        /// with Keys.A give "Ctrl + Alt + A".
        /// </summary>
        public static string FormatTrigger(TriggerSpec t)
        {
            if (t == null)
            {
                return Localizer.T("未设置");
            }
            if (t.Kind == InputKind.Gamepad)
            {
                string device = t.GamepadUserIndex < 0
                    ? Localizer.T("任意 XInput 手柄")
                    : (Localizer.IsEnglish ? "XInput controller " : "XInput 手柄 ") + (t.GamepadUserIndex + 1);
                return device + " · " + FormatGamepadControl(t.GamepadControl);
            }
            List<string> parts = new List<string>();
            if (t.Ctrl) parts.Add("Ctrl");
            if (t.Shift) parts.Add("Shift");
            if (t.Alt) parts.Add("Alt");
            if (t.Win) parts.Add("Win");
            // Num Enter here needs both MatchExtended and Extended, because without MatchExtended
            // the Extended flag does not restrict the trigger.
            parts.Add(t.Kind == InputKind.Keyboard
                && t.VirtualKey == 0x0D
                && t.MatchExtended
                && t.Extended
                ? "Num Enter"
                : FormatInput(t.Kind, t.VirtualKey));
            return string.Join(" + ", parts.ToArray());
        }

        /// <summary>
        /// Only Tap and Down have their own labels; every other value, including Up, gets the
        /// release label.
        /// </summary>
        public static string FormatAction(MacroAction action)
        {
            switch (action)
            {
                case MacroAction.Tap: return Localizer.T("按一下");
                case MacroAction.Down: return Localizer.T("持续按住（直到松开或宏停止）");
            }
            return Localizer.T("松开按键");
        }
    }
}
