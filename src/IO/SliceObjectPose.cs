/*
 * Wraps a start address and an element count so that a contiguous run of ObjectPose values can be
 * read like a list. The address can be taken from a pinned GCHandle, a raw IntPtr or the buffer of
 * a NativeArray, and ownership stays with the caller. The indexer marshals each element on
 * request, and Copied and the enumerator are built on it.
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
    public struct SliceObjectPose : IEnumerable<ObjectPose>
    {
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        public SliceObjectPose(GCHandle handle, ulong count)
        {
            data = handle.AddrOfPinnedObject();
            len = count;
        }

        public SliceObjectPose(IntPtr handle, ulong count)
        {
            data = handle;
            len = count;
        }

        public unsafe SliceObjectPose(NativeArray<ObjectPose> handle)
        {
            // No copy is made; the slice aliases the NativeArray's storage until that array is
            // disposed.
            data = (IntPtr) NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            len = (ulong) handle.Length;
        }

        public ObjectPose this[int i]
        {
            get
            {
                if (i >= Count)
                {
                    throw new IndexOutOfRangeException();
                }

                var size = Marshal.SizeOf(typeof(ObjectPose));
                // Offsets scale by the marshaled size, e.g. 72 bytes per element puts index 1 at
                // data + 72.
                return Marshal.PtrToStructure<ObjectPose>(new IntPtr(data.ToInt64() + i * size));
            }
        }

        public ObjectPose[] Copied
        {
            get
            {
                var Copied = new ObjectPose[len];
                for (var i = 0; i < (int) len; i++)
                {
                    Copied[i] = this[i];
                }

                return Copied;
            }
        }

        public int Count => (int) len;

        public IEnumerator<ObjectPose> GetEnumerator()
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
