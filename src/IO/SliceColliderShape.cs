/*
 * Reads ColliderShape values out of a contiguous buffer identified by a start pointer and a
 * length, without taking ownership of it. Construction accepts a pinned GCHandle, a raw IntPtr or
 * a NativeArray, and all three only record the address and count. Indexing, the Copied array and
 * enumeration each fetch elements on demand through the indexer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Tobii.Ocumen.IO
{
    [Serializable]
    public struct SliceColliderShape : IEnumerable<ColliderShape>
    {
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        public SliceColliderShape(GCHandle handle, ulong count)
        {
            data = handle.AddrOfPinnedObject();
            len = count;
        }

        public SliceColliderShape(IntPtr handle, ulong count)
        {
            data = handle;
            len = count;
        }

        public unsafe SliceColliderShape(NativeArray<ColliderShape> handle)
        {
            // GetUnsafeReadOnlyPtr returns the NativeArray's own buffer, not a copy, so disposing
            // the array leaves the slice pointing at freed memory.
            data = (IntPtr) NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            len = (ulong) handle.Length;
        }

        public ColliderShape this[int i]
        {
            get
            {
                if (i >= Count)
                {
                    throw new IndexOutOfRangeException();
                }

                var size = Marshal.SizeOf(typeof(ColliderShape));
                return Marshal.PtrToStructure<ColliderShape>(new IntPtr(data.ToInt64() + i * size));
            }
        }

        public ColliderShape[] Copied
        {
            get
            {
                // Copied reads every element once into a managed array whose values no longer
                // depend on the source buffer.
                var Copied = new ColliderShape[len];
                for (var i = 0; i < (int) len; i++)
                {
                    Copied[i] = this[i];
                }

                return Copied;
            }
        }

        public int Count => (int) len;

        public IEnumerator<ColliderShape> GetEnumerator()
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
