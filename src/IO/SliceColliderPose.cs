/*
 * Exposes a block of ColliderPose values in unmanaged or pinned memory as a read-only sequence
 * that can be indexed, copied or enumerated. It stores just a start address and an element count,
 * taken from a pinned GCHandle, a raw IntPtr or a NativeArray's buffer. Every access goes through
 * the indexer, which marshals one element at a time, so the source memory must outlive the slice.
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
    public struct SliceColliderPose : IEnumerable<ColliderPose>
    {
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        public SliceColliderPose(GCHandle handle, ulong count)
        {
            // AddrOfPinnedObject only works on a pinned handle, and the slice keeps the bare
            // address, so the handle must not be freed while the slice is used.
            data = handle.AddrOfPinnedObject();
            len = count;
        }

        public SliceColliderPose(IntPtr handle, ulong count)
        {
            data = handle;
            len = count;
        }

        public unsafe SliceColliderPose(NativeArray<ColliderPose> handle)
        {
            data = (IntPtr) NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            len = (ulong) handle.Length;
        }

        public ColliderPose this[int i]
        {
            get
            {
                if (i >= Count)
                {
                    throw new IndexOutOfRangeException();
                }

                var size = Marshal.SizeOf(typeof(ColliderPose));
                return Marshal.PtrToStructure<ColliderPose>(new IntPtr(data.ToInt64() + i * size));
            }
        }

        public ColliderPose[] Copied
        {
            get
            {
                var Copied = new ColliderPose[len];
                for (var i = 0; i < (int) len; i++)
                {
                    Copied[i] = this[i];
                }

                return Copied;
            }
        }

        public int Count => (int) len;

        public IEnumerator<ColliderPose> GetEnumerator()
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
