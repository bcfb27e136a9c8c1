/*
 * Holds the network-blocking settings and turns blocked/restored state changes into short audio
 * cues. NetworkControlOptions is serialized to XML, cleaned by Normalize and compared by
 * SameTargets. NetworkStateSounds watches a stream of blocked flags and, on each change, builds a
 * NetworkSoundCue from the options and hands it to its callback. NetworkSounds plays cues on the
 * thread pool through one shared player; when the player needs a built-in sound, a generated 16
 * kHz mono WAV is written into a per-process temp folder, which is cleaned up at process exit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace InputStitch
{
 [Serializable]
 public sealed class NetworkControlOptions
 {
  public bool Enabled;
  public NetworkBlockMode Mode = NetworkBlockMode.Executable;
  public string ExecutablePath="";
  /// <summary>
  /// Runtime list of target paths; XML sees it only through SerializedExecutablePaths.
  /// </summary>
  [XmlIgnore]
  public List<string> ExecutablePaths;
  public bool BlockSound=true;
  public bool RestoreSound=true;
  [DefaultValue("")]
  public string BlockSoundPath="";
  [DefaultValue("")]
  public string RestoreSoundPath="";
  [DefaultValue(100)]
  public int BlockSoundVolume=100;
  [DefaultValue(100)]
  public int RestoreSoundVolume=100;
  [XmlElement(IsNullable=true)]
  public TriggerSpec Hotkey;
  [XmlElement(IsNullable=true)]
  public TriggerSpec BlockHotkey;
  [XmlElement(IsNullable=true)]
  public TriggerSpec RestoreHotkey;

  [XmlArray("ExecutablePaths")]
  [XmlArrayItem("Path")]
  public string[] SerializedExecutablePaths
  {
   // Copies in both directions, so the array handed to or taken from XML is never the live list.
   get { return ExecutablePaths==null?null:ExecutablePaths.ToArray(); }
   set { ExecutablePaths=value==null?null:new List<string>(value); }
  }

  /// <summary>
  /// XmlSerializer's ShouldSerialize convention: the ExecutablePaths element is written only when
  /// the list is non-null.
  /// </summary>
  public bool ShouldSerializeSerializedExecutablePaths()
  {
   return ExecutablePaths!=null;
  }

  /// <summary>
  /// Hotkey is the shared fallback unless one dedicated key is set. With only Hotkey set, both
  /// shortcuts return it. With RestoreHotkey set and BlockHotkey null, block gets null rather than
  /// falling back to Hotkey.
  /// </summary>
  internal TriggerSpec BlockShortcut
  {
   get
   {
    TriggerSpec key=BlockHotkey;
    if(key==null&&RestoreHotkey!=null)return null;
    return key==null?Hotkey:key;
   }
  }
  internal TriggerSpec RestoreShortcut
  {
   get
   {
    TriggerSpec key=RestoreHotkey;
    if(key==null&&BlockHotkey!=null)return null;
    return key==null?Hotkey:key;
   }
  }

  /// <summary>
  /// Hotkeys and the path list are copied, so editing them on the copy leaves this instance
  /// untouched.
  /// </summary>
  public NetworkControlOptions Clone()
  {
   NetworkControlOptions copy=(NetworkControlOptions)MemberwiseClone();
   copy.Hotkey=Hotkey==null?null:Hotkey.Clone();
   copy.BlockHotkey=BlockHotkey==null?null:BlockHotkey.Clone();
   copy.RestoreHotkey=RestoreHotkey==null?null:RestoreHotkey.Clone();
   copy.ExecutablePaths=ExecutablePaths==null?null:new List<string>(ExecutablePaths);
   return copy;
  }

  internal void Normalize()
  {
   // Unknown enum values read from XML fall back to Executable. Volumes are clamped to 0–100, so
   // 150 becomes 100 and -5 becomes 0.
   if(!Enum.IsDefined(typeof(NetworkBlockMode),Mode))Mode=NetworkBlockMode.Executable;
   ExecutablePath=ExecutablePath??"";
   // A non-empty list overrides the single-path field with its first entry, keeping the two in
   // step.
   if(ExecutablePaths!=null&&ExecutablePaths.Count>0)ExecutablePath=ExecutablePaths[0]??"";
   BlockSoundPath=BlockSoundPath??"";
   RestoreSoundPath=RestoreSoundPath??"";
   BlockSoundVolume=Math.Max(0,Math.Min(100,BlockSoundVolume));
   RestoreSoundVolume=Math.Max(0,Math.Min(100,RestoreSoundVolume));
   if(!ValidHotkey(Hotkey))Hotkey=null;
   if(!ValidHotkey(BlockHotkey))BlockHotkey=null;
   if(!ValidHotkey(RestoreHotkey))RestoreHotkey=null;
  }

  /// <summary>
  /// A non-null list wins even when empty, so an empty list yields no targets even if
  /// ExecutablePath is set.
  /// </summary>
  internal string[] Targets()
  {
   if(ExecutablePaths!=null)return ExecutablePaths.ToArray();
   if(!string.IsNullOrWhiteSpace(ExecutablePath))return new string[]{ExecutablePath};
   return new string[0];
  }

  /// <summary>
  /// Full-screen mode compares only the mode. Otherwise paths are trimmed, null is treated as "",
  /// and the paths are compared case-insensitively as sets, so order and duplicates don't matter.
  /// </summary>
  internal bool SameTargets(NetworkControlOptions other)
  {
   if(other==null||Mode!=other.Mode)return false;
   if(Mode==NetworkBlockMode.FullScreen)return true;
   HashSet<string> left=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   HashSet<string> right=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   foreach(string path in Targets())left.Add((path??"").Trim());
   foreach(string path in other.Targets())right.Add((path??"").Trim());
   return left.SetEquals(right);
  }

  /// <summary>
  /// Null means unset and passes. Otherwise only non-modifier keyboard triggers with virtual-key
  /// codes 1–254 survive.
  /// </summary>
  private static bool ValidHotkey(TriggerSpec key)
  {
   return key==null||(key.Kind==InputKind.Keyboard&&key.VirtualKey>0&&key.VirtualKey<255&&!ModifierSafetyPolicy.IsModifierVirtualKey(key.VirtualKey));
  }
 }

 /// <summary>A observed active-state edge and its configured audible cue.</summary>
 internal sealed class NetworkSoundCue
 {
  internal readonly NetworkSoundKind Kind;
  internal readonly string Path;
  internal readonly int Volume;

  internal NetworkSoundCue(NetworkSoundKind kind,string path,int volume)
  {
   Kind=kind;
   Path=path??"";
   Volume=Math.Max(0,Math.Min(100,volume));
  }

  /// <summary>
  /// Chooses the block or restore path and volume by kind; the constructor then turns a null path
  /// into "" and clamps the volume again.
  /// </summary>
  internal static NetworkSoundCue From(NetworkSoundKind kind,NetworkControlOptions options)
  {
   return new NetworkSoundCue(kind,kind==NetworkSoundKind.Blocked?options.BlockSoundPath:options.RestoreSoundPath,kind==NetworkSoundKind.Blocked?options.BlockSoundVolume:options.RestoreSoundVolume);
  }
 }

 /// <summary>Playback gate tied to one authoritative active-state edge.</summary>
 internal sealed class NetworkStateSounds
 {
  private readonly Action<NetworkSoundCue> output;
  /// <summary>
  /// Starts false, so a first Observe(false) is silent and a first Observe(true) plays the block
  /// cue.
  /// </summary>
  private bool lastBlocked;
  private readonly object gate=new object();

  internal NetworkStateSounds(Action<NetworkSoundCue> play)
  {
   output=play;
  }

  /// <summary>
  /// Plays only on an edge; a repeated flag returns early. The lock keeps two threads from both
  /// acting on the same edge. A throwing callback is swallowed so it doesn't reach the caller.
  /// </summary>
  internal void Observe(bool blocked,NetworkControlOptions options)
  {
   lock(gate)
   {
    if(lastBlocked==blocked)return;
    lastBlocked=blocked;
    if(options!=null&&(blocked?options.BlockSound:options.RestoreSound)&&output!=null)
    {
     try{output(NetworkSoundCue.From(blocked?NetworkSoundKind.Blocked:NetworkSoundKind.Restored,options));}
     catch(Exception){}
    }
   }
  }
 }

 static class NetworkSounds
 {
  private static readonly NetworkCuePlayer player=new NetworkCuePlayer(new NativeNetworkAudio(),BuiltinPath);
  /// <summary>
  /// The process id in the folder name keeps concurrently running instances from sharing each
  /// other's files.
  /// </summary>
  private static readonly string soundDirectory=Path.Combine(Path.GetTempPath(),"InputStitch-cues-"+Process.GetCurrentProcess().Id);

  static NetworkSounds()
  {
   // Only the two generated files are deleted before the non-recursive folder delete. If anything
   // else is in the folder, the resulting IOException is ignored and the folder stays.
   AppDomain.CurrentDomain.ProcessExit+=delegate
   {
    player.Dispose();
    try
    {
     foreach(NetworkSoundKind kind in new NetworkSoundKind[]{NetworkSoundKind.Blocked,NetworkSoundKind.Restored})
     {
      string path=Path.Combine(soundDirectory,kind+".wav");
      if(File.Exists(path))File.Delete(path);
     }
     if(Directory.Exists(soundDirectory))Directory.Delete(soundDirectory);
    }
    catch(IOException){}
    catch(UnauthorizedAccessException){}
   };
  }

  internal static void Play(NetworkSoundKind kind)
  {
   // Empty path at full volume.
   Play(new NetworkSoundCue(kind,"",100));
  }

  internal static void Play(NetworkSoundCue cue)
  {
   Preview(cue,null);
  }

  /// <summary>
  /// Runs on a thread-pool thread so the caller doesn't wait for playback. completed receives "" on
  /// success or the exception message on failure, and its own exceptions are dropped.
  /// </summary>
  internal static void Preview(NetworkSoundCue cue,Action<string> completed)
  {
   ThreadPool.QueueUserWorkItem(delegate
   {
    string error="";
    try{player.Play(cue);}
    catch(Exception exception){error=exception.Message;}
    if(completed!=null)
    {
     try{completed(error);}
     catch(Exception){}
    }
   });
  }

  private static string BuiltinPath(NetworkSoundKind kind)
  {
   // Writes the file once per process; later calls reuse it while it exists.
   Directory.CreateDirectory(soundDirectory);
   string path=Path.Combine(soundDirectory,kind+".wav");
   if(!File.Exists(path))File.WriteAllBytes(path,Wave(kind));
   return path;
  }

  internal static byte[] Wave(NetworkSoundKind kind)
  {
   // Standard PCM WAV, mono, 16-bit, at 16000 Hz (byte rate 32000, block align 2). 2080 samples
   // make 4160 data bytes, and the RIFF size 4196 is 36 header bytes plus that data.
   using(MemoryStream stream=new MemoryStream(44+4160))
   using(BinaryWriter writer=new BinaryWriter(stream))
   {
    writer.Write(Encoding.ASCII.GetBytes("RIFF"));
    writer.Write(4196);
    writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
    writer.Write(16);
    writer.Write((short)1);
    writer.Write((short)1);
    writer.Write(16000);
    writer.Write(32000);
    writer.Write((short)2);
    writer.Write((short)16);
    writer.Write(Encoding.ASCII.GetBytes("data"));
    writer.Write(4160);
    const int active=960;
    const int gap=160;
    // Two 960-sample tones (60 ms each) with 160 silent samples (10 ms) between: 960+160+960 =
    // 2080.
    const int burst=active*2+gap;
    for(int sample=0;sample<burst;sample++)
    {
     // Samples 960–1119 have down false and local ≥ 960, so they stay silent. From sample 1120,
     // the second tone restarts at local 0.
     bool down=sample>=active+gap;
     int local=down?sample-active-gap:sample;
     double value=0;
     if(local>=0&&local<active)
     {
      // Blocked plays 760 Hz then 450 Hz, a falling pair; Restored plays 450 Hz then 760 Hz, a
      // rising pair.
      double frequency=(kind==NetworkSoundKind.Blocked)!=down?760:450;
      // Linear 80-sample (5 ms) fade at each end of each tone. For example, local 40 gives gain
      // 0.5 against a peak amplitude of 4200.
      double edge=Math.Min(1,Math.Min(local,active-1-local)/80.0);
      value=Math.Sin(2*Math.PI*frequency*local/16000.0)*edge*4200;
     }
     writer.Write((short)value);
    }
    return stream.ToArray();
   }
  }
 }

}
