/*
 * Gives TimerRtss bounds-checked byte access to the named RTSS shared-memory mapping, with the
 * whole mapping mapped into view. Open returns null when the mapping is absent or cannot be mapped
 * or sized. It throws UnauthorizedAccessException when opening fails with error 5. Every read and
 * write is checked against the region size that VirtualQuery reports. TryAcquire and Release set
 * and clear bit 0 of the int at offset 36 with an interlocked compare-exchange emitted as a
 * dynamic method.
 */
using System;
using System.IO;
using System.Reflection.Emit;
using System.Threading;
using System.Runtime.InteropServices;

namespace InputStitch {
    /// <summary>
    /// RTSS's shared memory as TimerRtss sees it: bounds-checked reads and writes at byte offsets,
    /// and the synchronization bit that guards the entries.
    /// </summary>
    internal interface ITimerRtssMemory:IDisposable {
        long Length{get;}
        int ReadInt32(int offset);
        void WriteInt32(int offset,int value);
        byte[] Read(int offset,int count);
        void Write(int offset,byte[] bytes);
        bool TryAcquire();
        void Release();
    }
    /// <summary>Named mapping view used with the shared RTSS synchronization bit.</summary>
    internal sealed class TimerRtssMemory:ITimerRtssMemory,IDisposable {
        /// <summary>
        /// Takes an address, a new value and a comparand, and returns the value found at the
        /// address.
        /// </summary>
        private delegate int CompareExchange(IntPtr address,int value,int comparand);
        private static readonly CompareExchange Atomic=CreateAtomic();
        private IntPtr mapping,view;
        private long length;
        [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        private static extern IntPtr OpenFileMapping(uint access,bool inherit,string name);
        [DllImport("kernel32.dll",SetLastError=true)]
        private static extern IntPtr MapViewOfFile(IntPtr mapping,uint access,uint high,uint low,UIntPtr length);
        [DllImport("kernel32.dll")]private static extern bool UnmapViewOfFile(IntPtr view);
        [DllImport("kernel32.dll")]private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll")]private static extern UIntPtr VirtualQuery(IntPtr address,out MemoryInfo info,UIntPtr length);
        private struct MemoryInfo {
            internal IntPtr BaseAddress,AllocationBase;
            internal uint AllocationProtect;
            internal UIntPtr RegionSize;
            internal uint State,Protect,Type;
        }
        /// <summary>Uses the process's native atomic operation without P/Invoke marshaling.</summary>
        private static CompareExchange CreateAtomic() {
            // Conv_U turns the IntPtr into an unmanaged pointer passed where
            // Interlocked.CompareExchange expects a ref int, giving an atomic exchange on the
            // shared view.
            var method=new DynamicMethod("TimerRtssCompareExchange",typeof(int),new[]{
                typeof(IntPtr),typeof(int),typeof(int)},typeof(TimerRtssMemory),true);
            var il=method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);il.Emit(OpCodes.Conv_U);
            il.Emit(OpCodes.Ldarg_1);il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Call,typeof(Interlocked).GetMethod("CompareExchange",new[]{
                typeof(int).MakeByRefType(),typeof(int),typeof(int)}));
            il.Emit(OpCodes.Ret);
            return (CompareExchange)method.CreateDelegate(typeof(CompareExchange));
        }
        internal static ITimerRtssMemory Open() {
            var result=new TimerRtssMemory();
            const uint FileMapAllAccess=0xF001F;
            result.mapping=OpenFileMapping(FileMapAllAccess,false,"RTSSSharedMemoryV2");
            if(result.mapping==IntPtr.Zero) {
                // Error 5 is raised as UnauthorizedAccessException; any other open failure returns
                // null.
                if(Marshal.GetLastWin32Error()==5)throw new UnauthorizedAccessException();
                return null;
            }
            // A length of zero maps the whole mapping, starting at offset 0.
            result.view=MapViewOfFile(result.mapping,FileMapAllAccess,0,0,UIntPtr.Zero);
            if(result.view==IntPtr.Zero) {result.Dispose();return null;}
            MemoryInfo info;
            // The region size found here becomes the bound for every access.
            if(VirtualQuery(result.view,out info,(UIntPtr)Marshal.SizeOf(typeof(MemoryInfo)))==UIntPtr.Zero) {
                result.Dispose();return null;
            }
            result.length=(long)((UInt64)info.RegionSize);
            return result;
        }
        public long Length{get{return length;}}
        private void Check(int offset,int count) {
            // Long arithmetic keeps offset+count from overflowing, so offset 2147483647 with count
            // 4 fails the check instead of wrapping negative.
            if(view==IntPtr.Zero||offset<0||count<0||offset+(long)count>length)
                throw new InvalidDataException("Invalid RTSS shared-memory boundary.");
        }
        public int ReadInt32(int offset) {Check(offset,4);return Marshal.ReadInt32(view,offset);}
        public void WriteInt32(int offset,int value) {Check(offset,4);Marshal.WriteInt32(view,offset,value);}
        public byte[] Read(int offset,int count) {
            Check(offset,count);
            var result=new byte[count];
            Marshal.Copy(IntPtr.Add(view,offset),result,0,count);
            return result;
        }
        public void Write(int offset,byte[] bytes) {
            Check(offset,bytes.Length);
            Marshal.Copy(bytes,0,IntPtr.Add(view,offset),bytes.Length);
        }
        /// <summary>Sets RTSS's synchronization bit only when it was clear.</summary>
        public bool TryAcquire() {
            Check(36,4);
            // Makes up to 8 compare-exchange attempts, and returns false at once if the bit is
            // already set.
            for(int attempt=0;attempt<8;attempt++) {
                int current=Marshal.ReadInt32(view,36);
                if((current&1)!=0)return false;
                // Sets bit 0 and keeps the other bits, so 0x10 becomes 0x11; this succeeds only if
                // the value has not changed since the read.
                if(Atomic(IntPtr.Add(view,36),current|1,current)==current)return true;
            }
            return false;
        }
        /// <summary>
        /// Clears bit 0, retrying until the compare-exchange lands, and returns without writing if
        /// the bit is already clear.
        /// </summary>
        public void Release() {
            Check(36,4);
            int current;
            do {
                current=Marshal.ReadInt32(view,36);
                if((current&1)==0)return;
            } while(Atomic(IntPtr.Add(view,36),current&~1,current)!=current);
        }
        /// <summary>
        /// Unmaps the view before closing the handle and then zeroes the fields, so a second
        /// Dispose does nothing and later accesses fail Check.
        /// </summary>
        public void Dispose() {
            if(view!=IntPtr.Zero) {UnmapViewOfFile(view);view=IntPtr.Zero;}
            if(mapping!=IntPtr.Zero) {CloseHandle(mapping);mapping=IntPtr.Zero;}
            length=0;
        }
    }
}
