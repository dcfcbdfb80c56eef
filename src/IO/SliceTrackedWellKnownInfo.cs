/*
 * Exposes a contiguous run of TrackedWellKnownInfo values as a read-only sequence, tracked by a
 * start address and an element count it does not own. The address can come from a pinned GCHandle,
 * a raw IntPtr or a NativeArray. Indexing marshals one value per call, and both Copied and the
 * enumerator read through the indexer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Tobii.Ocumen.IO
{
    [Serializable]
    public struct SliceTrackedWellKnownInfo : IEnumerable<TrackedWellKnownInfo>
    {
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        /// <summary>
        /// AddrOfPinnedObject needs a pinned handle; only the address is stored, so freeing the
        /// handle invalidates the slice.
        /// </summary>
        public SliceTrackedWellKnownInfo(GCHandle handle, ulong count)
        {
            data = handle.AddrOfPinnedObject();
            len = count;
        }

        public SliceTrackedWellKnownInfo(IntPtr handle, ulong count)
        {
            data = handle;
            len = count;
        }

        public unsafe SliceTrackedWellKnownInfo(NativeArray<TrackedWellKnownInfo> handle)
        {
            data = (IntPtr) NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            len = (ulong) handle.Length;
        }

        public TrackedWellKnownInfo this[int i]
        {
            get
            {
                if (i >= Count)
                {
                    throw new IndexOutOfRangeException();
                }

                var size = Marshal.SizeOf(typeof(TrackedWellKnownInfo));
                // The offset is i times the marshaled size; at 24 bytes each, index 4 begins at
                // data + 96.
                return Marshal.PtrToStructure<TrackedWellKnownInfo>(new IntPtr(data.ToInt64() + i * size));
            }
        }

        public TrackedWellKnownInfo[] Copied
        {
            get
            {
                // Copied reads all len elements into a new managed array.
                var Copied = new TrackedWellKnownInfo[len];
                for (var i = 0; i < (int) len; i++)
                {
                    Copied[i] = this[i];
                }

                return Copied;
            }
        }

        public int Count => (int) len;

        public IEnumerator<TrackedWellKnownInfo> GetEnumerator()
        {
            for (var i = 0; i < (int) len; i++)
            {
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
