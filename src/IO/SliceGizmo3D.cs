/*
 * Provides read-only access to consecutive Gizmo3D values in memory the slice does not own,
 * described by a start pointer and a count. A pinned GCHandle, a raw IntPtr or a NativeArray can
 * supply the pointer, and none of them is copied at construction. Values are marshaled out one at
 * a time by the indexer, which Copied and the enumerator reuse.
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
    public struct SliceGizmo3D : IEnumerable<Gizmo3D>
    {
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        public SliceGizmo3D(GCHandle handle, ulong count)
        {
            data = handle.AddrOfPinnedObject();
            len = count;
        }

        public SliceGizmo3D(IntPtr handle, ulong count)
        {
            data = handle;
            len = count;
        }

        public unsafe SliceGizmo3D(NativeArray<Gizmo3D> handle)
        {
            data = (IntPtr) NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            len = (ulong) handle.Length;
        }

        public Gizmo3D this[int i]
        {
            get
            {
                if (i >= Count)
                {
                    throw new IndexOutOfRangeException();
                }

                var size = Marshal.SizeOf(typeof(Gizmo3D));
                // Element i is marshaled from data + i * Marshal.SizeOf(Gizmo3D), producing a
                // separate copy on each call.
                return Marshal.PtrToStructure<Gizmo3D>(new IntPtr(data.ToInt64() + i * size));
            }
        }

        public Gizmo3D[] Copied
        {
            get
            {
                // Copied allocates len entries and fills them through the indexer.
                var Copied = new Gizmo3D[len];
                for (var i = 0; i < (int) len; i++)
                {
                    Copied[i] = this[i];
                }

                return Copied;
            }
        }

        public int Count => (int) len;

        public IEnumerator<Gizmo3D> GetEnumerator()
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
