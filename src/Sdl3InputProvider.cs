/*
 * Polls an ISdl3Api for gamepads and turns them into XInput-style pad states and press and release
 * events. Each Poll runs under one lock: it initializes the API on first use, compares the listed
 * device ids with the tracked ones to add, suppress or remove devices, then snapshots every
 * tracked device, stores its mapped state and collects edges. Each device keeps one index, from 4
 * upward, that keys its stored state, its trigger flags and its events. Collected events are
 * raised after the lock is released. Dispose raises release events for everything still held and,
 * if initialization succeeded, shuts the API down.
 */
using System;
using System.Collections.Generic;
namespace InputStitch {
 internal sealed class Sdl3InputProvider : IGamepadInputProvider, IDisposable {
 /// <summary>
 /// Indices start here; AllocateIndexLocked picks the lowest unused index at or above it.
 /// </summary>
 internal const int FirstSyntheticIndex=4;
 internal const ushort MicrosoftVendorId=1118;
 /// <summary>A trigger counts as down from 80 % of its travel.</summary>
 private const int TriggerThreshold=byte.MaxValue*80/100;
 /// <summary>
 /// When set, devices whose descriptor reports MicrosoftVendorId are never tracked; the
 /// one-argument constructor sets it.
 /// </summary>
 private readonly ISdl3Api api;private readonly bool suppressXboxFamily;
 /// <summary>
 /// readyStatus caches the text for readyDeviceCount so it is rebuilt only when the count changes;
 /// topologyVersion rises on every add or removal.
 /// </summary>
 private bool initialized;private bool available;private bool disposed;private long topologyVersion;private string readyStatus;
 private readonly object sync=new object();
 /// <summary>
 /// Keys are the tracked device ids; values are their indices, which key stateByIndex and both
 /// trigger maps.
 /// </summary>
 private readonly Dictionary<int,int> indexByDeviceId=new Dictionary<int,int>();
 private readonly Dictionary<int,Sdl3DeviceDescriptor> descriptorByDeviceId=new Dictionary<int,Sdl3DeviceDescriptor>();
 private readonly Dictionary<int,XInputPadState> stateByIndex=new Dictionary<int,XInputPadState>();
 /// <summary>
 /// Per-index trigger flags that carry the hysteresis state from one poll to the next.
 /// </summary>
 private readonly Dictionary<int,bool> leftTriggerDownByIndex=new Dictionary<int,bool>();
 private readonly Dictionary<int,bool> rightTriggerDownByIndex=new Dictionary<int,bool>();
 /// <summary>
 /// Ids whose Open returned true; only these are closed on removal or Dispose.
 /// </summary>
 private readonly HashSet<int> openedDevices=new HashSet<int>();
 /// <summary>
 /// Rebuilt on every Poll from the listed ids.
 /// </summary>
 private readonly HashSet<int> presentDevices=new HashSet<int>();
 /// <summary>
 /// Holds skipped Microsoft ids until they leave the list, so they are not described again on every
 /// poll.
 /// </summary>
 private readonly HashSet<int> suppressedDevices=new HashSet<int>();
 private readonly List<int> removedDevices=new List<int>();
 private string status="not-initialized";
 /// <summary>
 /// -1 never equals a real count, so the first successful poll always builds readyStatus.
 /// </summary>
 private int readyDeviceCount=-1;
 /// <summary>
 /// Parallel with EdgeControls: the mask at position i is the button bit for the control at i, so
 /// 0x1000 is South. CollectEdges and IsControlDown walk both arrays together.
 /// </summary>
 internal static readonly ushort[] EdgeMasks=new ushort[]{1,2,4,8,16,32,64,128,256,512,1024,0x1000,0x2000,0x4000,0x8000};
 internal static readonly GamepadControl[] EdgeControls=new GamepadControl[]{GamepadControl.DPadUp,GamepadControl.DPadDown,GamepadControl.DPadLeft,GamepadControl.DPadRight,GamepadControl.Start,GamepadControl.Back,GamepadControl.LeftThumb,GamepadControl.RightThumb,GamepadControl.LeftShoulder,GamepadControl.RightShoulder,GamepadControl.Guide,GamepadControl.South,GamepadControl.East,GamepadControl.West,GamepadControl.North};
 private static readonly int[] EmptyDeviceIds=new int[0];
 public Sdl3InputProvider(ISdl3Api api,bool suppressXboxFamily){if(api==null)throw new ArgumentNullException("api");this.api=api;this.suppressXboxFamily=suppressXboxFamily;}
 public Sdl3InputProvider(ISdl3Api api):this(api,true){}
 public Action<InputEventInfo> InputDown{get;set;}
 public Action<InputEventInfo> InputUp{get;set;}
 public string ProviderName{get{return Sdl3DeviceIdentity.ProviderName;}}
 public bool Available{get{lock(sync)return available;}}
 public string StatusSummary{get{lock(sync)return status;}}
 public long TopologyVersion{get{lock(sync)return topologyVersion;}}
 public void Poll(){
 List<InputEventInfo> downs=null;List<InputEventInfo> ups=null;
 lock(sync){
 if(disposed)return;
 // Runs once, on the first Poll. A throw counts as unavailable and is not retried, because
 // initialized stays true.
 if(!initialized){initialized=true;try{available=api.Initialize();status=available?"ready":"unavailable";}catch(Exception ex){available=false;status="initialize-failed: "+ex.Message;}}
 if(!available)return;
 // A failed update skips this poll and keeps the failure text as the status until a later poll
 // whose enumeration succeeds.
 try{api.Update();}catch(Exception ex){status="update-failed: "+ex.Message;return;}
 bool enumerationSucceeded=true;int[] deviceIds;
 // On failure the list counts as empty, so every tracked device is removed below and its held
 // inputs are released.
 try{deviceIds=api.ListDeviceIds()??EmptyDeviceIds;}catch(Exception ex){status="enumerate-failed: "+ex.Message;deviceIds=EmptyDeviceIds;enumerationSucceeded=false;}
 presentDevices.Clear();
 foreach(int deviceId in deviceIds){
 // presentDevices.Add returns false for a repeated id, so duplicates are handled once. Known and
 // suppressed ids are only marked present.
 if(!presentDevices.Add(deviceId)||indexByDeviceId.ContainsKey(deviceId)||suppressedDevices.Contains(deviceId))continue;
 // A failed Describe skips the id for this poll; it is neither tracked nor suppressed, so the next
 // poll tries again.
 Sdl3DeviceDescriptor descriptor=DescribeSafely(deviceId);if(descriptor==null)continue;
 if(suppressXboxFamily&&descriptor.VendorId==MicrosoftVendorId){suppressedDevices.Add(deviceId);continue;}
 // The index is allocated before the id is inserted, so the new entry cannot collide with itself.
 // A device that fails to open is still tracked and snapshotted.
 indexByDeviceId[deviceId]=AllocateIndexLocked();descriptorByDeviceId[deviceId]=descriptor;
 bool opened=false;try{opened=api.Open(deviceId);}catch{}
 if(opened)openedDevices.Add(deviceId);
 topologyVersion++;
 }
 removedDevices.Clear();
 // Removals are gathered first because indexByDeviceId cannot be changed while it is being
 // enumerated.
 foreach(KeyValuePair<int,int> pair in indexByDeviceId)if(!presentDevices.Contains(pair.Key))removedDevices.Add(pair.Key);
 foreach(int deviceId in removedDevices){
 int index=indexByDeviceId[deviceId];XInputPadState previous;
 // Comparing the last state with an empty one emits an up for every button still held; a trigger
 // whose flag was down is released the same way.
 if(stateByIndex.TryGetValue(index,out previous))CollectEdges(ref downs,ref ups,index,previous,default(XInputPadState));
 CollectTriggerEdges(ref downs,ref ups,index,default(XInputPadState));
 stateByIndex.Remove(index);leftTriggerDownByIndex.Remove(index);rightTriggerDownByIndex.Remove(index);
 indexByDeviceId.Remove(deviceId);descriptorByDeviceId.Remove(deviceId);
 if(openedDevices.Remove(deviceId))try{api.Close(deviceId);}catch{}
 topologyVersion++;
 }
 removedDevices.Clear();
 // Suppressed ids that have left the list are forgotten, so a reconnect is described and checked
 // again.
 foreach(int deviceId in suppressedDevices)if(!presentDevices.Contains(deviceId))removedDevices.Add(deviceId);
 foreach(int deviceId in removedDevices)suppressedDevices.Remove(deviceId);
 foreach(KeyValuePair<int,int> pair in indexByDeviceId){
 // A failed snapshot keeps the previous stored state and emits no edges for that device this poll.
 Sdl3DeviceSnapshot snapshot;if(!SnapshotSafely(pair.Key,out snapshot))continue;
 XInputPadState current=MapSnapshot(snapshot);current.Connected=true;
 XInputPadState previous;bool hadPrevious=stateByIndex.TryGetValue(pair.Value,out previous);if(!hadPrevious)previous=default(XInputPadState);
 stateByIndex[pair.Value]=current;
 // The first snapshot of a device only seeds the trigger flags, so buttons or triggers already
 // held when it appears produce no down events.
 if(hadPrevious){CollectEdges(ref downs,ref ups,pair.Value,previous,current);CollectTriggerEdges(ref downs,ref ups,pair.Value,current);}
 else{leftTriggerDownByIndex[pair.Value]=current.LeftTrigger>=TriggerThreshold;rightTriggerDownByIndex[pair.Value]=current.RightTrigger>=TriggerThreshold;}
 }
 if(enumerationSucceeded){
 // A successful enumeration restores the ready text, replacing any earlier update or enumerate
 // failure message.
 if(readyDeviceCount!=indexByDeviceId.Count){readyDeviceCount=indexByDeviceId.Count;readyStatus="ready; devices="+readyDeviceCount;}
 status=readyStatus;
 }
 }
 // Handlers run after the lock is released, downs before ups, so handler work does not block other
 // threads calling the provider.
 RaiseAll(InputDown,downs);RaiseAll(InputUp,ups);
 }
 /// <summary>
 /// Returns a sorted copy, so callers cannot alter the provider's maps.
 /// </summary>
 public int[] ConnectedDeviceIndices(){lock(sync){List<int> values=new List<int>(indexByDeviceId.Values);values.Sort();return values.ToArray();}}
 internal List<GamingDeviceDescriptor> CurrentGamingDevices(){
 List<GamingDeviceDescriptor> devices=new List<GamingDeviceDescriptor>();
 lock(sync){
 foreach(Sdl3DeviceDescriptor descriptor in descriptorByDeviceId.Values){
 GamingDeviceDescriptor device=Sdl3DeviceIdentity.ToGamingDevice(descriptor);
 if(device!=null)devices.Add(device);
 }
 }
 return devices;
 }
 public bool TryGetState(int deviceIndex,out XInputPadState state){
 lock(sync){XInputPadState value;if(stateByIndex.TryGetValue(deviceIndex,out value)&&value.Connected){state=value;return true;}state=default(XInputPadState);return false;}
 }
 public bool IsTriggerSatisfied(TriggerSpec trigger){
 if(trigger==null||trigger.Kind!=InputKind.Gamepad)return false;
 lock(sync){
 XInputPadState state;
 // A non-negative GamepadUserIndex is matched against the device index; a negative one accepts any
 // tracked pad.
 if(trigger.GamepadUserIndex>=0)return stateByIndex.TryGetValue(trigger.GamepadUserIndex,out state)&&IsControlDown(state,trigger.GamepadControl);
 foreach(XInputPadState candidate in stateByIndex.Values)if(IsControlDown(candidate,trigger.GamepadControl))return true;return false;
 }
 }
 public void Dispose(){
 List<InputEventInfo> downs=null;List<InputEventInfo> ups=null;
 lock(sync){
 if(disposed)return;disposed=true;
 // Comparing against an empty state can only produce release events, which is why only ups are
 // raised below.
 foreach(KeyValuePair<int,XInputPadState> pair in stateByIndex){CollectEdges(ref downs,ref ups,pair.Key,pair.Value,default(XInputPadState));CollectTriggerEdges(ref downs,ref ups,pair.Key,default(XInputPadState));}
 // Devices are closed and the API shut down only if initialization had succeeded.
 if(available){foreach(int deviceId in new List<int>(openedDevices))try{api.Close(deviceId);}catch{}try{api.Shutdown();}catch{}}
 openedDevices.Clear();
 if(indexByDeviceId.Count>0)topologyVersion++;
 indexByDeviceId.Clear();descriptorByDeviceId.Clear();stateByIndex.Clear();leftTriggerDownByIndex.Clear();rightTriggerDownByIndex.Clear();presentDevices.Clear();suppressedDevices.Clear();removedDevices.Clear();available=false;status="disposed";
 }
 RaiseAll(InputUp,ups);
 }
 internal static XInputPadState MapSnapshot(Sdl3DeviceSnapshot snapshot){
 // Snapshot bit i maps to a fixed mask: bits 0 to 3 to South, East, West and North, 4 to Back, 5
 // to Guide, 6 to Start, 7 and 8 to the thumbs, 9 and 10 to the shoulders, 11 to 14 to the D-pad.
 // Higher bits are dropped.
 XInputPadState state=new XInputPadState();state.Connected=true;uint b=snapshot.Buttons;
 if(Pressed(b,0))state.Buttons|=0x1000;if(Pressed(b,1))state.Buttons|=0x2000;if(Pressed(b,2))state.Buttons|=0x4000;if(Pressed(b,3))state.Buttons|=0x8000;
 if(Pressed(b,4))state.Buttons|=0x20;if(Pressed(b,5))state.Buttons|=0x400;if(Pressed(b,6))state.Buttons|=0x10;if(Pressed(b,7))state.Buttons|=0x40;if(Pressed(b,8))state.Buttons|=0x80;if(Pressed(b,9))state.Buttons|=0x100;if(Pressed(b,10))state.Buttons|=0x200;if(Pressed(b,11))state.Buttons|=0x1;if(Pressed(b,12))state.Buttons|=0x2;if(Pressed(b,13))state.Buttons|=0x4;if(Pressed(b,14))state.Buttons|=0x8;
 state.ThumbLX=snapshot.LeftX;state.ThumbLY=InvertY(snapshot.LeftY);state.ThumbRX=snapshot.RightX;state.ThumbRY=InvertY(snapshot.RightY);
 state.LeftTrigger=ScaleTrigger(snapshot.LeftTrigger);state.RightTrigger=ScaleTrigger(snapshot.RightTrigger);return state;
 }
 /// <summary>
 /// Maps 0..32767 to 0..255 and rounds by adding half the divisor. For example, 16384 gives
 /// (16384*255+16383)/32767 = 128. Negative values clamp to 0.
 /// </summary>
 internal static byte ScaleTrigger(short value){if(value<=0)return 0;if(value>=short.MaxValue)return 255;return (byte)((value*255+16383)/short.MaxValue);}
 private static bool Pressed(uint buttons,int index){return (buttons&(1u<<index))!=0;}
 /// <summary>
 /// Negates Y. short.MinValue has no positive counterpart, so it becomes short.MaxValue instead of
 /// wrapping back to itself.
 /// </summary>
 private static short InvertY(short value){return value==short.MinValue?short.MaxValue:(short)(-value);}
 /// <summary>
 /// Triggers use the raw threshold with no hysteresis. Other controls look up their mask in the
 /// parallel tables, and a control not in the table is never down.
 /// </summary>
 private static bool IsControlDown(XInputPadState state,GamepadControl control){if(!state.Connected)return false;if(control==GamepadControl.LeftTrigger)return state.LeftTrigger>=TriggerThreshold;if(control==GamepadControl.RightTrigger)return state.RightTrigger>=TriggerThreshold;for(int i=0;i<EdgeControls.Length;i++)if(EdgeControls[i]==control)return (state.Buttons&EdgeMasks[i])!=0;return false;}
 /// <summary>
 /// Must be called with sync held. For example, with indices 4 and 6 in use the result is 5.
 /// </summary>
 private int AllocateIndexLocked(){HashSet<int> used=new HashSet<int>(indexByDeviceId.Values);int index=FirstSyntheticIndex;while(used.Contains(index))index++;return index;}
 /// <summary>
 /// Emits one event for each mask whose bit differs between the two states: newly set bits go to
 /// downs, cleared bits to ups.
 /// </summary>
 private void CollectEdges(ref List<InputEventInfo> downs,ref List<InputEventInfo> ups,int index,XInputPadState previous,XInputPadState current){for(int i=0;i<EdgeMasks.Length;i++){bool was=(previous.Buttons&EdgeMasks[i])!=0;bool now=(current.Buttons&EdgeMasks[i])!=0;if(was==now)continue;InputEventInfo edge=new InputEventInfo();edge.Input=new InputSpec();edge.Input.Kind=InputKind.Gamepad;edge.Input.GamepadControl=EdgeControls[i];edge.DeviceIndex=index;if(now)AddEdge(ref downs,edge);else AddEdge(ref ups,edge);}}
 /// <summary>
 /// Trigger bytes become whole percentages, for example 204*100/255 = 80.
 /// </summary>
 private void CollectTriggerEdges(ref List<InputEventInfo> downs,ref List<InputEventInfo> ups,int index,XInputPadState current){UpdateTriggerEdge(ref downs,ref ups,index,GamepadControl.LeftTrigger,current.LeftTrigger*100/byte.MaxValue,leftTriggerDownByIndex);UpdateTriggerEdge(ref downs,ref ups,index,GamepadControl.RightTrigger,current.RightTrigger*100/byte.MaxValue,rightTriggerDownByIndex);}
 /// <summary>
 /// Hysteresis: a trigger goes down at 80 % or more and comes up only at 70 % or less. A byte of
 /// 190 (74 %) leaves the flag unchanged, while 180 (70 %) releases it. A missing flag counts as
 /// up.
 /// </summary>
 private void UpdateTriggerEdge(ref List<InputEventInfo> downs,ref List<InputEventInfo> ups,int index,GamepadControl control,int percent,Dictionary<int,bool> stateMap){bool was;if(!stateMap.TryGetValue(index,out was))was=false;if(!was&&percent>=80){stateMap[index]=true;AddEdge(ref downs,Edge(index,control));}else if(was&&percent<=70){stateMap[index]=false;AddEdge(ref ups,Edge(index,control));}}
 private static InputEventInfo Edge(int index,GamepadControl control){InputEventInfo edge=new InputEventInfo();edge.Input=new InputSpec();edge.Input.Kind=InputKind.Gamepad;edge.Input.GamepadControl=control;edge.DeviceIndex=index;return edge;}
 private static void Raise(Action<InputEventInfo> handler,InputEventInfo edge){if(handler!=null)handler(edge);}
 /// <summary>
 /// The list is created on first use, so a poll with no edges allocates nothing.
 /// </summary>
 private static void AddEdge(ref List<InputEventInfo> edges,InputEventInfo edge){if(edges==null)edges=new List<InputEventInfo>();edges.Add(edge);}
 private static void RaiseAll(Action<InputEventInfo> handler,List<InputEventInfo> edges){if(edges==null)return;foreach(InputEventInfo edge in edges)Raise(handler,edge);}
 /// <summary>
 /// API exceptions become a null descriptor or a false result, so one failing device does not abort
 /// the poll.
 /// </summary>
 private Sdl3DeviceDescriptor DescribeSafely(int deviceId){try{return api.Describe(deviceId);}catch{return null;}}
 private bool SnapshotSafely(int deviceId,out Sdl3DeviceSnapshot snapshot){try{return api.TryGetSnapshot(deviceId,out snapshot);}catch{snapshot=default(Sdl3DeviceSnapshot);return false;}}
}}
