// Stand-in for RivaTuner Statistics Server (RTSS), which no Linux machine runs. Like RTSS it
// creates the shared memory segment "RTSSSharedMemoryV2" that InputStitch's RTSS timer backend
// (src/TimerRtss.cs) opens, and shows what the programs write into its on-screen-display entries:
// each change is printed on standard output as one line,
//   osd <slot> <owner> <text>      or      osd <slot> cleared
// The segment is the file RTSSSharedMemoryV2 in $INPUTSTITCH_SHM_DIR (default /dev/shm), where
// the Windows stand-in's OpenFileMapping looks for named mappings. A line "quit" on standard
// input, or Ctrl+C, removes the segment and ends the program, as RTSS closing does.
// Usage: mono RtssStandIn.exe [--zoom <1..8>]
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace RtssStandIn
{
    internal static class Program
    {
        // The header, as TimerRtss reads it: signature and version, the application table (entry
        // size, offset, count), the OSD table (entry size, offset, count), the OSD frame counter,
        // the busy flag and, at 64, the application entry that holds the screen zoom.
        private const int Signature = 0x52545353;
        private const int Version = 0x00020015;
        private const int HeaderSize = 4096;
        private const int OsdEntrySize = 299520;
        private const int OsdCount = 8;
        private const int AppEntrySize = 328;
        private const int AppCount = 1;
        // Within an OSD entry: the legacy text, the owner, the 4 KB text and the 32 KB text.
        private const int OwnerField = 256;
        private const int TextField = 512;
        private const int ExtendedTextField = 266752;

        private static int Main(string[] args)
        {
            int zoom = 1;
            if (args.Length == 2 && args[0] == "--zoom" && (!int.TryParse(args[1], out zoom) || zoom < 1 || zoom > 8))
            {
                Console.Error.WriteLine("usage: RtssStandIn.exe [--zoom <1..8>]");
                return 2;
            }
            string folder = Environment.GetEnvironmentVariable("INPUTSTITCH_SHM_DIR");
            string path = Path.Combine(string.IsNullOrEmpty(folder) ? "/dev/shm" : folder, "RTSSSharedMemoryV2");
            long osdOffset = HeaderSize, appOffset = osdOffset + (long)OsdEntrySize * OsdCount;
            long length = appOffset + (long)AppEntrySize * AppCount;
            using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                file.SetLength(length);
                using (MemoryMappedFile mapping = MemoryMappedFile.CreateFromFile(file, null, length, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, true))
                using (MemoryMappedViewAccessor view = mapping.CreateViewAccessor(0, length))
                {
                    view.Write(4, Version);
                    view.Write(8, AppEntrySize);
                    view.Write(12, (int)appOffset);
                    view.Write(16, AppCount);
                    view.Write(20, OsdEntrySize);
                    view.Write(24, (int)osdOffset);
                    view.Write(28, OsdCount);
                    view.Write(64, 0);
                    view.Write(appOffset + 324, zoom);
                    // The signature goes last: a reader that sees it sees the whole header.
                    view.Write(0, Signature);
                    view.Flush();
                    Console.WriteLine("rtss ready " + path);
                    Run(view, osdOffset);
                }
            }
            File.Delete(path);
            Console.WriteLine("rtss closed");
            return 0;
        }

        private static void Run(MemoryMappedViewAccessor view, long osdOffset)
        {
            ManualResetEvent quit = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; quit.Set(); };
            Thread input = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    if (line.Trim() == "quit")
                    {
                        quit.Set();
                        return;
                    }
                }
            });
            input.IsBackground = true;
            input.Start();
            string[] shown = new string[OsdCount];
            int seen = 0;
            // Entries are read only while no writer holds the busy flag, and a counter that moved
            // during the read makes the next pass read them again.
            while (!quit.WaitOne(20))
            {
                int counter = view.ReadInt32(32);
                if (counter == seen || (view.ReadInt32(36) & 1) != 0)
                {
                    continue;
                }
                string[] current = new string[OsdCount];
                for (int slot = 0; slot < OsdCount; slot++)
                {
                    long entry = osdOffset + (long)slot * OsdEntrySize;
                    string owner = Read(view, entry + OwnerField, 256);
                    string text = Read(view, entry + ExtendedTextField, 32768);
                    if (text.Length == 0) text = Read(view, entry + TextField, 4096);
                    if (text.Length == 0) text = Read(view, entry, 256);
                    current[slot] = owner.Length == 0 && text.Length == 0 ? null : owner + " " + text;
                }
                if (view.ReadInt32(32) != counter)
                {
                    continue;
                }
                seen = counter;
                for (int slot = 0; slot < OsdCount; slot++)
                {
                    if (current[slot] != shown[slot])
                    {
                        Console.WriteLine("osd " + slot + " " + (current[slot] ?? "cleared"));
                    }
                }
                shown = current;
            }
        }

        /// <summary>
        /// A zero-terminated string in the default code page, as the programs write it.
        /// </summary>
        private static string Read(MemoryMappedViewAccessor view, long offset, int capacity)
        {
            byte[] data = new byte[capacity];
            view.ReadArray(offset, data, 0, capacity);
            int end = Array.IndexOf(data, (byte)0);
            return Encoding.Default.GetString(data, 0, end < 0 ? capacity : end);
        }
    }
}
