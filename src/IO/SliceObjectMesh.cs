/*
 * Provides a read-only, enumerable view of ObjectMesh values laid out back to back in pinned or
 * native memory, tracked by a start pointer and a count. The caller keeps ownership of that memory
 * and must keep it alive while the slice or its enumerator reads it. The indexer copies elements
 * straight out via pointer arithmetic.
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
    public struct SliceObjectMesh : IEnumerable<ObjectMesh>
    {
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        public SliceObjectMesh(GCHandle handle, ulong count)
        {
            data = handle.AddrOfPinnedObject();
            len = count;
        }

        public SliceObjectMesh(IntPtr handle, ulong count)
        {
            data = handle;
            len = count;
        }

        public unsafe SliceObjectMesh(NativeArray<ObjectMesh> handle)
        {
            data = (IntPtr) NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            len = (ulong) handle.Length;
        }

        public unsafe ObjectMesh this[int i]
        {
            get
            {
                if (i >= Count)
                {
                    throw new IndexOutOfRangeException();
                }

                // Pointer indexing steps by sizeof(ObjectMesh), the unmanaged size, so index 2
                // reads at data + 2 * sizeof(ObjectMesh).
                var buffer = (ObjectMesh*) data.ToPointer();
                return buffer[i];
            }
        }

        public int Count => (int) len;

        public IEnumerator<ObjectMesh> GetEnumerator()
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
