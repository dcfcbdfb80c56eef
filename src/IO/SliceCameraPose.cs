/*
 * Presents a contiguous run of CameraPose values, known only by a start address and a count, as a
 * read-only indexable and enumerable sequence. The address comes from a pinned GCHandle, a raw
 * IntPtr or a NativeArray, and the slice never owns, copies up front or frees that memory. Both
 * Copied and the enumerator read through the indexer, so the source must stay alive and unmoved
 * while any of them is in use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Tobii.Ocumen.IO
{
    [Serializable]
    public struct SliceCameraPose : IEnumerable<CameraPose>
    {
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        public SliceCameraPose(GCHandle handle, ulong count)
        {
            data = handle.AddrOfPinnedObject();
            len = count;
        }

        public SliceCameraPose(IntPtr handle, ulong count)
        {
            data = handle;
            len = count;
        }

        public unsafe SliceCameraPose(NativeArray<CameraPose> handle)
        {
            data = (IntPtr) NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            len = (ulong) handle.Length;
        }

        public CameraPose this[int i]
        {
            get
            {
                if (i >= Count)
                {
                    throw new IndexOutOfRangeException();
                }

                var size = Marshal.SizeOf(typeof(CameraPose));
                // Each read marshals a new CameraPose from data + i * Marshal.SizeOf; if SizeOf
                // reported 64, index 3 would be read at data + 192.
                return Marshal.PtrToStructure<CameraPose>(new IntPtr(data.ToInt64() + i * size));
            }
        }

        public CameraPose[] Copied
        {
            get
            {
                var Copied = new CameraPose[len];
                for (var i = 0; i < (int) len; i++)
                {
                    Copied[i] = this[i];
                }

                return Copied;
            }
        }

        public int Count => (int) len;

        public IEnumerator<CameraPose> GetEnumerator()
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
