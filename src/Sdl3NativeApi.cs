/*
 * Loads the SDL3 native library at run time with LoadLibraryW and GetProcAddress, binds its cdecl
 * exports to delegates, and exposes gamepad enumeration, description, open handles and state
 * snapshots through ISdl3Api. ResolveLibraryPath searches for the library first. Failing that, it
 * is extracted from an embedded resource into a per-user cache after a SHA-256 check, and last it
 * is loaded by bare name through the Windows DLL search. Initialize must succeed first; callers
 * then Update, ListDeviceIds, Open a device, read it with TryGetSnapshot and Close it. Shutdown or
 * Dispose closes open handles before the library is unloaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace InputStitch
{
    internal sealed class Sdl3NativeApi : ISdl3Api, IDisposable
    {
        /// <summary>
        /// Gamepad subsystem flag, passed to both SDL_Init and SDL_QuitSubSystem so that the same
        /// subsystem is started and stopped.
        /// </summary>
        internal const uint SdlInitGamepad = 0x00002000;

        /// <summary>
        /// Environment variable that names a library path; ResolveLibraryPath checks it after the
        /// explicit path.
        /// </summary>
        internal const string DllPathEnvironmentVariable = "INPUTSTITCH_SDL3_DLL";
        /// <summary>
        /// Resource names are this prefix plus the architecture and ".dll", with an optional ".gz"
        /// suffix, for example "InputStitch.Sdl3.x64.dll.gz".
        /// </summary>
        internal const string EmbeddedResourcePrefix = "InputStitch.Sdl3.";
        // SHA-256 of the two pinned SDL3.dll binaries. A runtime is only accepted when its
        // bytes match these digests.
        internal const string X64DllSha256 = "1f98969319302a100931f4385e5918a0bd53ab07773040682d22e7edb54858c0";
        internal const string X86DllSha256 = "47d508b4232cf9462096bdb6f613a330d9a94a7eb09c305fad073430c6531920";

        /// <summary>
        /// Buttons 0 through 14 inclusive are read, fifteen in all, each into the bit of Buttons at
        /// the same position.
        /// </summary>
        private const int FirstMappedButton = 0;
        private const int LastMappedButton = 14;

        /// <summary>
        /// One shared zero-length array serves every empty result, so an empty list costs no
        /// allocation.
        /// </summary>
        private static readonly int[] EmptyDeviceIds = new int[0];

        /// <summary>
        /// Every delegate uses Cdecl to match how the SDL exports are called; a mismatched
        /// convention would corrupt the stack on x86.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private delegate bool InitDelegate(uint flags);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void QuitDelegate(uint flags);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SimpleDelegate();

        /// <summary>
        /// SDL_GetGamepads returns a native array of IDs and writes its length to count;
        /// ListDeviceIds releases the array with SDL_free.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GamepadsDelegate(out int count);

        /// <summary>
        /// I1 makes the marshaler read a one-byte bool rather than the default four-byte Win32
        /// BOOL.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private delegate bool ButtonDelegate(IntPtr gamepad, int button);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate short AxisDelegate(IntPtr gamepad, int axis);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr StringForIdDelegate(int deviceId);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate ushort UshortForIdDelegate(int deviceId);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int IntForIdDelegate(int deviceId);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr OpenGamepadDelegate(int deviceId);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void CloseGamepadDelegate(IntPtr gamepad);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void FreeDelegate(IntPtr pointer);

        /// <summary>
        /// Windows loader calls; the handle from LoadLibraryW stays in module until FreeModule
        /// releases it.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string fileName);

        /// <summary>
        /// GetProcAddress takes narrow export names, hence the Ansi charset.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr module);

        /// <summary>
        /// Null or blank means the library is located by the search in ResolveLibraryPath.
        /// </summary>
        private readonly string explicitPath;
        /// <summary>
        /// Open gamepad handles by device ID; an entry is added only for a nonzero handle returned
        /// by SDL.
        /// </summary>
        private readonly Dictionary<int, IntPtr> handles = new Dictionary<int, IntPtr>();

        /// <summary>
        /// Last list built by ListDeviceIds, reused when SDL reports the same IDs.
        /// </summary>
        private int[] deviceIds = EmptyDeviceIds;
        private IntPtr module = IntPtr.Zero;
        /// <summary>
        /// Set on the first Initialize call whatever its outcome, which makes Initialize one-shot.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// True only between a successful Initialize and Shutdown. Most calls check it first and
        /// return an empty or false result when it is false.
        /// </summary>
        private bool available;
        /// <summary>
        /// Readable outcome of the last Initialize or Shutdown step, exposed as StatusSummary.
        /// </summary>
        private string status = "not-initialized";

        /// <summary>
        /// Entry points bound by ResolveRequiredFunctions. Optional ones stay null when their
        /// export is absent and are null-checked at each use.
        /// </summary>
        private InitDelegate sdlInit;
        private QuitDelegate sdlQuitSubSystem;
        private SimpleDelegate sdlUpdateGamepads;
        private SimpleDelegate sdlUpdateJoysticks;
        private GamepadsDelegate sdlGetGamepads;
        private StringForIdDelegate sdlGetGamepadNameForId;
        private StringForIdDelegate sdlGetGamepadPathForId;
        private UshortForIdDelegate sdlGetGamepadVendorForId;
        private UshortForIdDelegate sdlGetGamepadProductForId;
        private IntForIdDelegate sdlGetGamepadTypeForId;
        private OpenGamepadDelegate sdlOpenGamepad;
        private CloseGamepadDelegate sdlCloseGamepad;
        private ButtonDelegate sdlGetGamepadButton;
        private AxisDelegate sdlGetGamepadAxis;
        private FreeDelegate sdlFree;

        public Sdl3NativeApi() : this(null)
        {
        }

        public Sdl3NativeApi(string explicitLibraryPath)
        {
            explicitPath = explicitLibraryPath;
        }

        public bool Available
        {
            get { return available; }
        }

        public string StatusSummary
        {
            get { return status; }
        }

        public bool Initialize()
        {
            if (initialized)
            {
                return available;
            }

            // Set before any work, so a failed load is never retried; later calls just return
            // available.
            initialized = true;
            string resolved = ResolveLibraryPath(explicitPath);
            if (resolved == null)
            {
                // Reached only when no path was found; a failed extraction also returns null.
                resolved = TryExtractEmbeddedRuntime();
            }

            if (resolved == null)
            {
                // A bare name leaves the lookup to the Windows DLL search order.
                resolved = "SDL3.dll";
            }

            try
            {
                module = LoadLibraryW(resolved);
            }
            catch (Exception exception)
            {
                status = "load-failed: " + exception.Message;
                return false;
            }

            // LoadLibraryW reports failure with a null handle rather than an exception.
            if (module == IntPtr.Zero)
            {
                status = "SDL3.dll not found (" + resolved + ")";
                return false;
            }

            // If any of the seven required exports is missing, the library is unloaded again.
            if (!ResolveRequiredFunctions())
            {
                status = "SDL3.dll is missing required entry points";
                FreeModule();
                return false;
            }

            try
            {
                // SDL_Init reports failure by returning false; the library is then unloaded.
                if (!sdlInit(SdlInitGamepad))
                {
                    status = "SDL_Init(SDL_INIT_GAMEPAD) failed";
                    FreeModule();
                    return false;
                }
            }
            catch (Exception exception)
            {
                status = "init-failed: " + exception.Message;
                FreeModule();
                return false;
            }

            available = true;
            status = "ready";
            return true;
        }

        public void Update()
        {
            if (!available)
            {
                return;
            }

            // SDL_UpdateGamepads is preferred and SDL_UpdateJoysticks is the fallback; if neither
            // is exported, nothing is refreshed.
            if (sdlUpdateGamepads != null)
            {
                sdlUpdateGamepads();
            }
            else if (sdlUpdateJoysticks != null)
            {
                sdlUpdateJoysticks();
            }
        }

        public int[] ListDeviceIds()
        {
            // Being unavailable also clears the cached list.
            if (!available || sdlGetGamepads == null)
            {
                deviceIds = EmptyDeviceIds;
                return deviceIds;
            }

            int count = 0;
            IntPtr list = sdlGetGamepads(out count);
            if (list == IntPtr.Zero)
            {
                deviceIds = EmptyDeviceIds;
                return deviceIds;
            }

            try
            {
                // The finally block below still frees the native list on this early return.
                if (count <= 0)
                {
                    deviceIds = EmptyDeviceIds;
                    return deviceIds;
                }

                // The same count with the same IDs in the same order returns the existing array
                // instance, so callers can detect no change by reference. Example: cached [3,7]
                // and SDL reporting 3,7 gives the same array, while 3,8 gives a new one.
                bool unchanged = count == deviceIds.Length;
                for (int index = 0; unchanged && index < count; index++)
                {
                    // Each ID is a 32-bit int read at offset index*4 in the native array.
                    unchanged = deviceIds[index] == Marshal.ReadInt32(list, index * sizeof(int));
                }

                if (unchanged)
                {
                    // The returned array is the cached field itself, not a copy.
                    return deviceIds;
                }

                int[] refreshed = new int[count];
                for (int index = 0; index < count; index++)
                {
                    refreshed[index] = Marshal.ReadInt32(list, index * sizeof(int));
                }

                deviceIds = refreshed;
            }
            finally
            {
                // SDL_free is optional. When it is exported, it releases any non-null list on
                // every path out of the try block.
                if (sdlFree != null)
                {
                    sdlFree(list);
                }
            }

            return deviceIds;
        }

        public Sdl3DeviceDescriptor Describe(int deviceId)
        {
            if (!available)
            {
                return null;
            }

            // Works from a device ID without Open. Getters that are not exported leave their
            // fields at defaults, and Name and Path fall back to empty strings.
            Sdl3DeviceDescriptor descriptor = new Sdl3DeviceDescriptor();
            descriptor.DeviceId = deviceId;
            descriptor.Name = ReadString(sdlGetGamepadNameForId, deviceId);
            descriptor.Path = ReadString(sdlGetGamepadPathForId, deviceId);
            if (sdlGetGamepadVendorForId != null)
            {
                descriptor.VendorId = sdlGetGamepadVendorForId(deviceId);
            }

            if (sdlGetGamepadProductForId != null)
            {
                descriptor.ProductId = sdlGetGamepadProductForId(deviceId);
            }

            if (sdlGetGamepadTypeForId != null)
            {
                // GamepadTypeName turns the numeric SDL type into a lowercase label.
                descriptor.TypeName = GamepadTypeName(sdlGetGamepadTypeForId(deviceId));
            }

            return descriptor;
        }

        public bool Open(int deviceId)
        {
            if (!available || sdlOpenGamepad == null)
            {
                return false;
            }

            // An already open device reports success without opening a second handle.
            if (handles.ContainsKey(deviceId))
            {
                return true;
            }

            IntPtr handle = sdlOpenGamepad(deviceId);
            // A failed open stores nothing, so TryGetSnapshot for this ID keeps returning false.
            if (handle == IntPtr.Zero)
            {
                return false;
            }

            handles[deviceId] = handle;
            return true;
        }

        public void Close(int deviceId)
        {
            IntPtr handle;
            if (!handles.TryGetValue(deviceId, out handle))
            {
                return;
            }

            // The entry is removed before the native close, so it is gone even if the close
            // throws.
            handles.Remove(deviceId);
            if (handle != IntPtr.Zero && sdlCloseGamepad != null)
            {
                sdlCloseGamepad(handle);
            }
        }

        public bool TryGetSnapshot(int deviceId, out Sdl3DeviceSnapshot snapshot)
        {
            // Any false return leaves the caller with a default snapshot.
            snapshot = new Sdl3DeviceSnapshot();
            if (!available)
            {
                return false;
            }

            IntPtr handle;
            // Only devices opened with Open can be read.
            if (!handles.TryGetValue(deviceId, out handle) || handle == IntPtr.Zero)
            {
                return false;
            }

            Sdl3DeviceSnapshot captured = new Sdl3DeviceSnapshot();
            for (int button = FirstMappedButton; button <= LastMappedButton; button++)
            {
                if (sdlGetGamepadButton != null && sdlGetGamepadButton(handle, button))
                {
                    // Button n sets bit n; for example, buttons 0 and 3 held down give 0x9.
                    captured.Buttons |= 1U << button;
                }
            }

            // Axes hold the raw signed 16-bit values SDL returns; ReadAxis gives 0 when the axis
            // getter is missing.
            captured.LeftX = ReadAxis(handle, (int)Sdl3GamepadAxis.LeftX);
            captured.LeftY = ReadAxis(handle, (int)Sdl3GamepadAxis.LeftY);
            captured.RightX = ReadAxis(handle, (int)Sdl3GamepadAxis.RightX);
            captured.RightY = ReadAxis(handle, (int)Sdl3GamepadAxis.RightY);
            captured.LeftTrigger = ReadAxis(handle, (int)Sdl3GamepadAxis.LeftTrigger);
            captured.RightTrigger = ReadAxis(handle, (int)Sdl3GamepadAxis.RightTrigger);
            snapshot = captured;
            return true;
        }

        private short ReadAxis(IntPtr handle, int axis)
        {
            return sdlGetGamepadAxis != null ? sdlGetGamepadAxis(handle, axis) : (short)0;
        }

        public void Shutdown()
        {
            if (!available)
            {
                return;
            }

            try
            {
                // Iterates over a copy because Close removes entries, and changing a Dictionary
                // during its own enumeration throws.
                foreach (KeyValuePair<int, IntPtr> entry in new List<KeyValuePair<int, IntPtr>>(handles))
                {
                    try
                    {
                        Close(entry.Key);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    if (sdlQuitSubSystem != null)
                    {
                        // Stops the gamepad subsystem that Initialize started; the library stays
                        // loaded until Dispose calls FreeModule.
                        sdlQuitSubSystem(SdlInitGamepad);
                    }
                }
                catch
                {
                }
            }
            finally
            {
                // Runs even if a close throws. Because initialized stays true, a later Initialize
                // returns false rather than loading again.
                available = false;
                deviceIds = EmptyDeviceIds;
                status = "shutdown";
            }
        }

        public void Dispose()
        {
            // Shutdown comes first because it calls into SDL, which must still be loaded at that
            // point.
            Shutdown();
            FreeModule();
        }

        private void FreeModule()
        {
            if (module != IntPtr.Zero)
            {
                try
                {
                    FreeLibrary(module);
                }
                catch
                {
                }

                // Zeroed so that a repeat call does nothing.
                module = IntPtr.Zero;
            }
        }

        /// <summary>
        /// The first match wins, in this order: explicit path, environment variable, next to the
        /// executable, per-user cache (only a copy that matches the pinned hash), then the bundled
        /// third-party folder. The explicit and environment paths are returned without an
        /// existence check.
        /// </summary>
        internal static string ResolveLibraryPath(string explicitPath)
        {
            if (!string.IsNullOrWhiteSpace(explicitPath))
            {
                return explicitPath;
            }

            string environmentPath = Environment.GetEnvironmentVariable(DllPathEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(environmentPath))
            {
                return environmentPath;
            }

            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string sideBySide = Path.Combine(baseDirectory, "SDL3.dll");
            if (File.Exists(sideBySide))
            {
                return sideBySide;
            }

            // Process bitness picks the folder, since a DLL of the other bitness cannot be loaded
            // into this process.
            string architecture = Environment.Is64BitProcess ? "x64" : "x86";
            // The cache is LocalApplicationData\InputStitch\runtime\<arch>\SDL3.dll, the same
            // place that TryExtractEmbeddedRuntime writes to.
            string cached = Path.Combine(RuntimeCacheDirectory(architecture), "SDL3.dll");
            if (File.Exists(cached) && MatchesHash(cached, Environment.Is64BitProcess ? X64DllSha256 : X86DllSha256))
            {
                return cached;
            }

            string bundled = Path.Combine(baseDirectory, "third-party", "SDL3", architecture, "SDL3.dll");
            if (File.Exists(bundled))
            {
                return bundled;
            }

            // A null result sends Initialize on to embedded extraction.
            return null;
        }

        // The SDL3.dll binary is embedded in this assembly. Extraction is verified against
        // the expected SHA-256 before the file is ever loaded.
        internal static string TryExtractEmbeddedRuntime()
        {
            return TryExtractEmbeddedRuntimeTo(RuntimeCacheDirectory(Environment.Is64BitProcess ? "x64" : "x86"));
        }

        internal static string TryExtractEmbeddedRuntimeTo(string directory)
        {
            string architecture = Environment.Is64BitProcess ? "x64" : "x86";
            // For example "InputStitch.Sdl3.x64.dll" in a 64-bit process.
            string resourceBase = EmbeddedResourcePrefix + architecture + ".dll";
            string expected = Environment.Is64BitProcess ? X64DllSha256 : X86DllSha256;

            string target = Path.Combine(directory, "SDL3.dll");
            try
            {
                // A cached copy that already matches the hash is reused without being rewritten.
                if (File.Exists(target) && MatchesHash(target, expected))
                {
                    return target;
                }

                Assembly assembly = Assembly.GetExecutingAssembly();
                bool compressed;
                // The gzip resource is preferred; the uncompressed name is tried only when the
                // gzip one is absent.
                Stream source = assembly.GetManifestResourceStream(resourceBase + ".gz");
                if (source != null)
                {
                    compressed = true;
                }
                else
                {
                    compressed = false;
                    source = assembly.GetManifestResourceStream(resourceBase);
                }

                // A using block accepts a null resource, and the null check inside then returns.
                using (source)
                {
                    if (source == null)
                    {
                        return null;
                    }

                    if (compressed)
                    {
                        // Decompressed bytes stream straight into TryWriteVerified; disposing the
                        // GZipStream also closes the resource stream.
                        using (GZipStream inflated = new GZipStream(source, CompressionMode.Decompress))
                        {
                            if (!TryWriteVerified(inflated, target, expected))
                            {
                                return null;
                            }
                        }
                    }
                    else if (!TryWriteVerified(source, target, expected))
                    {
                        return null;
                    }
                }

                return target;
            }
            catch
            {
                // Any I/O or resource error yields null, letting Initialize fall back to the bare
                // library name.
                return null;
            }
        }

        internal static bool TryWriteVerified(Stream source, string targetPath, string expectedSha256)
        {
            if (source == null || string.IsNullOrWhiteSpace(targetPath))
            {
                return false;
            }

            // Another process may have won the race between the caller's existence check and
            // now; if a verified copy is already there, it is exactly what we wanted to place.
            if (File.Exists(targetPath) && MatchesHash(targetPath, expectedSha256))
            {
                return true;
            }

            // The target's directory is created on demand, for example the per-user cache on first
            // run.
            string directory = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // A unique temporary name beside the target keeps concurrent writers from sharing a
            // file, and only bytes that pass the hash check are copied on to the target.
            string temporary = targetPath + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                using (FileStream destination = File.Create(temporary))
                {
                    byte[] buffer = new byte[64 * 1024];
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        destination.Write(buffer, 0, read);
                    }
                }

                // A blank expected hash skips this check and accepts whatever was written.
                if (!string.IsNullOrWhiteSpace(expectedSha256) && !MatchesHash(temporary, expectedSha256))
                {
                    return false;
                }

                // Overwriting is allowed because a stale or mismatched file may already be at the
                // target.
                File.Copy(temporary, targetPath, true);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // The temporary file is deleted on success and on failure alike; errors while
                // deleting are ignored.
                try
                {
                    if (File.Exists(temporary))
                    {
                        File.Delete(temporary);
                    }
                }
                catch
                {
                }
            }
        }

        private static bool MatchesHash(string path, string expectedSha256)
        {
            // An empty expectation means the caller opted out of verification.
            if (string.IsNullOrWhiteSpace(expectedSha256))
            {
                return true;
            }

            try
            {
                // The digest is rendered as lowercase hex and compared with the trimmed expected
                // value, ignoring case.
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(path))
                {
                    byte[] hash = sha.ComputeHash(stream);
                    StringBuilder builder = new StringBuilder(64);
                    foreach (byte value in hash)
                    {
                        builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                    }

                    return string.Equals(builder.ToString(), expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                // A missing or unreadable file counts as a mismatch.
                return false;
            }
        }

        private static string RuntimeCacheDirectory(string architecture)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InputStitch", "runtime", architecture);
        }

        internal static string GamepadTypeName(int type)
        {
            // Any value outside the seven listed types maps to "unknown".
            switch ((Sdl3GamepadType)type)
            {
                case Sdl3GamepadType.Standard:
                    return "standard";
                case Sdl3GamepadType.Xbox360:
                    return "xbox360";
                case Sdl3GamepadType.XboxOne:
                    return "xboxone";
                case Sdl3GamepadType.PS3:
                    return "ps3";
                case Sdl3GamepadType.PS4:
                    return "ps4";
                case Sdl3GamepadType.PS5:
                    return "ps5";
                case Sdl3GamepadType.SwitchPro:
                    return "switchpro";
                default:
                    return "unknown";
            }
        }

        private bool ResolveRequiredFunctions()
        {
            // The seven required exports come first; the rest are optional.
            sdlInit = Resolve<InitDelegate>("SDL_Init");
            sdlGetGamepads = Resolve<GamepadsDelegate>("SDL_GetGamepads");
            sdlOpenGamepad = Resolve<OpenGamepadDelegate>("SDL_OpenGamepad");
            sdlCloseGamepad = Resolve<CloseGamepadDelegate>("SDL_CloseGamepad");
            sdlGetGamepadButton = Resolve<ButtonDelegate>("SDL_GetGamepadButton");
            sdlGetGamepadAxis = Resolve<AxisDelegate>("SDL_GetGamepadAxis");
            sdlGetGamepadNameForId = Resolve<StringForIdDelegate>("SDL_GetGamepadNameForID");

            sdlGetGamepadVendorForId = Resolve<UshortForIdDelegate>("SDL_GetGamepadVendorForID");
            sdlGetGamepadProductForId = Resolve<UshortForIdDelegate>("SDL_GetGamepadProductForID");
            sdlGetGamepadTypeForId = Resolve<IntForIdDelegate>("SDL_GetGamepadTypeForID");
            sdlQuitSubSystem = Resolve<QuitDelegate>("SDL_QuitSubSystem");
            sdlUpdateGamepads = Resolve<SimpleDelegate>("SDL_UpdateGamepads");
            sdlUpdateJoysticks = Resolve<SimpleDelegate>("SDL_UpdateJoysticks");
            sdlGetGamepadPathForId = Resolve<StringForIdDelegate>("SDL_GetGamepadPathForID");
            sdlFree = Resolve<FreeDelegate>("SDL_free");

            // Only these seven decide success; the optional ones may stay null.
            return sdlInit != null && sdlGetGamepads != null && sdlOpenGamepad != null
                && sdlCloseGamepad != null && sdlGetGamepadButton != null && sdlGetGamepadAxis != null
                && sdlGetGamepadNameForId != null;
        }

        private T Resolve<T>(string name) where T : class
        {
            // Returns null when no module is loaded or the export is absent, and callers treat
            // null as not available.
            if (module == IntPtr.Zero)
            {
                return null;
            }

            IntPtr pointer = GetProcAddress(module, name);
            if (pointer == IntPtr.Zero)
            {
                return null;
            }

            return Marshal.GetDelegateForFunctionPointer(pointer, typeof(T)) as T;
        }

        /// <summary>
        /// A missing getter and a null pointer both yield "". The native text, which SDL hands out
        /// as UTF-8, is copied into a managed string.
        /// </summary>
        private static string ReadString(StringForIdDelegate getter, int deviceId)
        {
            if (getter == null)
            {
                return "";
            }

            IntPtr pointer = getter(deviceId);
            if (pointer == IntPtr.Zero)
            {
                return "";
            }

            // The length comes from scanning for the NUL terminator; for example, bytes 50 61 64
            // 00 give length 3 and the string "Pad".
            int length = 0;
            while (Marshal.ReadByte(pointer, length) != 0) length++;
            byte[] bytes = new byte[length];
            Marshal.Copy(pointer, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
