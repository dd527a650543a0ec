using System;
using System.Runtime.InteropServices;

namespace iDetector
{
    /// <summary>
    /// Pins an object for a native call: a byte[] gives the address of its first byte, a boxed
    /// IntPtr the address of its slot, which a native init fills with a handle.
    /// </summary>
    public class MemLock : IDisposable
    {
        private GCHandle mHandle;

        public MemLock(object obj)
        {
            mHandle = GCHandle.Alloc(obj, GCHandleType.Pinned);
        }

        public IntPtr Addr()
        {
            return mHandle.AddrOfPinnedObject();
        }

        /// <summary>
        /// The IntPtr stored at Addr().
        /// </summary>
        public IntPtr TargetAddr
        {
            get { return Marshal.ReadIntPtr(Addr()); }
        }

        public void Dispose()
        {
            if (mHandle.IsAllocated)
            {
                mHandle.Free();
            }
        }
    }
}
