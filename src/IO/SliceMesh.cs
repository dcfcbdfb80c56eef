/*
 * Lets callers index, copy and enumerate a contiguous run of Mesh values stored in memory the
 * slice only points to. Construction records a start address and a count from a pinned GCHandle, a
 * raw IntPtr or a NativeArray, with no data copied. All element access funnels through the
 * indexer, which marshals one Mesh per call.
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
    public struct SliceMesh : IEnumerable<Mesh>
    {
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        /// <summary>
        /// AddrOfPinnedObject throws for a handle that is not pinned, so pin it first and keep it
        /// pinned while the slice is read.
        /// </summary>
        public SliceMesh(GCHandle handle, ulong count)
        {
            data = handle.AddrOfPinnedObject();
            len = count;
        }

        public SliceMesh(IntPtr handle, ulong count)
        {
            data = handle;
            len = count;
        }

        public unsafe SliceMesh(NativeArray<Mesh> handle)
        {
            data = (IntPtr) NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            len = (ulong) handle.Length;
        }

        public Mesh this[int i]
        {
            get
            {
                if (i >= Count)
                {
                    throw new IndexOutOfRangeException();
                }

                var size = Marshal.SizeOf(typeof(Mesh));
                return Marshal.PtrToStructure<Mesh>(new IntPtr(data.ToInt64() + i * size));
            }
        }

        public Mesh[] Copied
        {
            get
            {
                var Copied = new Mesh[len];
                for (var i = 0; i < (int) len; i++)
                {
                    Copied[i] = this[i];
                }

                return Copied;
            }
        }

        public int Count => (int) len;

        public IEnumerator<Mesh> GetEnumerator()
        {
            // Each yielded value is a fresh copy produced by the indexer.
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
