namespace InputStitch
{
    /// <summary>
    /// What an input, step or trigger refers to: a key, one of the five mouse buttons, a wheel
    /// step or a virtual gamepad control. Stored configs keep the member names, not the numbers.
    /// </summary>
    public enum InputKind
    {
        Keyboard,
        MouseLeft,
        MouseRight,
        MouseMiddle,
        MouseX1,
        MouseX2,
        WheelUp,
        WheelDown,
        Gamepad
    }

    /// <summary>
    /// What a step does with its input: press and release after HoldMs, press only, or release.
    /// </summary>
    public enum MacroAction
    {
        Tap,
        Down,
        Up
    }

    /// <summary>
    /// How a legacy trigger runs its macro: one press starts and the next stops it, or the macro
    /// runs while the trigger is held.
    /// </summary>
    public enum TriggerRunMode
    {
        Toggle,
        Hold
    }

    /// <summary>
    /// Controls of the virtual gamepad. StepEditDialog lists them in this order and casts the
    /// selected index back, so the values must run from 0 without gaps.
    /// </summary>
    public enum GamepadControl
    {
        South,
        East,
        West,
        North,
        DPadUp,
        DPadDown,
        DPadLeft,
        DPadRight,
        LeftShoulder,
        RightShoulder,
        Back,
        Start,
        LeftThumb,
        RightThumb,
        Guide,
        LeftStick,
        RightStick,
        LeftTrigger,
        RightTrigger
    }

    /// <summary>
    /// Windows virtual-key codes the hooks and the physical input state look at by name.
    /// </summary>
    internal static class VirtualKeys
    {
        public const int VK_LBUTTON = 0x01;
        public const int VK_RBUTTON = 0x02;
        public const int VK_MBUTTON = 0x04;
        public const int VK_XBUTTON1 = 0x05;
        public const int VK_XBUTTON2 = 0x06;
        public const int VK_SHIFT = 0x10;
        public const int VK_CONTROL = 0x11;
        public const int VK_MENU = 0x12;
        public const int VK_LWIN = 0x5B;
        public const int VK_RWIN = 0x5C;
        public const int VK_LSHIFT = 0xA0;
        public const int VK_RSHIFT = 0xA1;
        public const int VK_LCONTROL = 0xA2;
        public const int VK_RCONTROL = 0xA3;
        public const int VK_LMENU = 0xA4;
        public const int VK_RMENU = 0xA5;
    }
}
