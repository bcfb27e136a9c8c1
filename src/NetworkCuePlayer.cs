using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace InputStitch
{
    /// <summary>
    /// Plays the network block and restore cues: the user's WAV file when one is set, otherwise
    /// the built-in tone, at the cue's volume. One cue plays at a time.
    /// </summary>
    internal sealed class NetworkCuePlayer : IDisposable
    {
        private readonly NativeNetworkAudio audio;
        private readonly Func<NetworkSoundKind, string> builtinPath;
        private readonly object gate = new object();
        private bool disposed;

        internal NetworkCuePlayer(NativeNetworkAudio audio, Func<NetworkSoundKind, string> builtinPath)
        {
            this.audio = audio;
            this.builtinPath = builtinPath;
        }

        /// <summary>
        /// Blocks until the cue has played; a file that cannot be played throws.
        /// </summary>
        internal void Play(NetworkSoundCue cue)
        {
            if (cue == null)
            {
                throw new ArgumentNullException("cue");
            }
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }
                string path = string.IsNullOrEmpty(cue.Path) ? builtinPath(cue.Kind) : cue.Path;
                ValidateFile(path);
                string failure = audio.Open(path);
                if (failure.Length == 0)
                {
                    failure = audio.Play(cue.Volume);
                }
                audio.Close(failure);
            }
        }

        /// <summary>
        /// Accepts an existing RIFF WAVE file whose format chunk is 8 or 16 bit PCM.
        /// </summary>
        internal static void ValidateFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new FileNotFoundException("Sound file not found.", path);
            }
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                Stream stream = reader.BaseStream;
                if (stream.Length < 12 || Tag(reader) != "RIFF")
                {
                    throw new InvalidDataException("Not a RIFF file.");
                }
                reader.ReadInt32();
                if (Tag(reader) != "WAVE")
                {
                    throw new InvalidDataException("Not a WAVE file.");
                }
                while (stream.Length - stream.Position >= 8)
                {
                    string chunk = Tag(reader);
                    long size = reader.ReadUInt32();
                    if (chunk != "fmt ")
                    {
                        // Chunks are padded to an even length.
                        stream.Position = Math.Min(stream.Length, stream.Position + size + (size & 1));
                        continue;
                    }
                    if (size < 16)
                    {
                        break;
                    }
                    short format = reader.ReadInt16();
                    reader.ReadBytes(12);
                    short bits = reader.ReadInt16();
                    if (format != 1 || (bits != 8 && bits != 16))
                    {
                        throw new InvalidDataException("Only 8 or 16 bit PCM WAV is supported.");
                    }
                    return;
                }
            }
            throw new InvalidDataException("The WAV file has no format chunk.");
        }

        private static string Tag(BinaryReader reader)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(4));
        }

        public void Dispose()
        {
            lock (gate)
            {
                disposed = true;
            }
        }
    }

    /// <summary>
    /// One WAV file played through the Windows multimedia command interface (winmm).
    /// </summary>
    internal sealed class NativeNetworkAudio
    {
        private const string Alias = "inputstitch_cue";

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern int mciSendStringW(string command, StringBuilder returnValue, int returnLength, IntPtr callback);

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern bool mciGetErrorStringW(int error, StringBuilder text, int length);

        /// <summary>
        /// Opens the file; returns "" on success, otherwise the reason.
        /// </summary>
        internal string Open(string path)
        {
            return Send("open \"" + path + "\" type waveaudio alias " + Alias);
        }

        /// <summary>
        /// Plays the open file to its end at volume 0..100; returns "" on success.
        /// </summary>
        internal string Play(int volume)
        {
            string failure = Send("setaudio " + Alias + " volume to " + (Math.Max(0, Math.Min(100, volume)) * 10));
            return failure.Length != 0 ? failure : Send("play " + Alias + " wait");
        }

        /// <summary>
        /// Closes the file, then throws when an earlier step reported a failure.
        /// </summary>
        internal void Close(string failure)
        {
            Send("close " + Alias);
            if (!string.IsNullOrEmpty(failure))
            {
                throw new InvalidOperationException(failure);
            }
        }

        private static string Send(string command)
        {
            int error = mciSendStringW(command, null, 0, IntPtr.Zero);
            if (error == 0)
            {
                return "";
            }
            StringBuilder text = new StringBuilder(256);
            return mciGetErrorStringW(error, text, text.Capacity) && text.Length != 0
                ? text.ToString()
                : "MCI error " + error;
        }
    }
}
