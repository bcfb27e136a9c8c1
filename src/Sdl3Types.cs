namespace InputStitch
{
    /// <summary>
    /// The SDL3 gamepad calls Sdl3InputProvider makes, so it can run over the native library.
    /// </summary>
    internal interface ISdl3Api
    {
        bool Initialize();
        void Update();
        int[] ListDeviceIds();
        Sdl3DeviceDescriptor Describe(int deviceId);
        bool Open(int deviceId);
        void Close(int deviceId);
        bool TryGetSnapshot(int deviceId, out Sdl3DeviceSnapshot snapshot);
        void Shutdown();
    }

    internal sealed class Sdl3DeviceDescriptor
    {
        public int DeviceId;
        public string Name = "";
        public string Path = "";
        public ushort VendorId;
        public ushort ProductId;
        public string TypeName = "";
    }

    /// <summary>
    /// One read of an open gamepad: bit n of Buttons is SDL button n; axes as SDL reports them.
    /// </summary>
    internal struct Sdl3DeviceSnapshot
    {
        public uint Buttons;
        public short LeftX;
        public short LeftY;
        public short RightX;
        public short RightY;
        public short LeftTrigger;
        public short RightTrigger;
    }

    /// <summary>
    /// SDL_GamepadAxis values.
    /// </summary>
    internal enum Sdl3GamepadAxis
    {
        LeftX = 0,
        LeftY = 1,
        RightX = 2,
        RightY = 3,
        LeftTrigger = 4,
        RightTrigger = 5
    }

    /// <summary>
    /// SDL_GamepadType values.
    /// </summary>
    internal enum Sdl3GamepadType
    {
        Standard = 1,
        Xbox360 = 2,
        XboxOne = 3,
        PS3 = 4,
        PS4 = 5,
        PS5 = 6,
        SwitchPro = 7
    }
}
