/*
 * Reads StereoProjections values from a contiguous buffer described only by its start pointer and
 * element count, without owning that buffer. A pinned GCHandle, a raw IntPtr or a NativeArray can
 * supply the pointer. Individual elements, the Copied array and the enumerator all come from the
 * indexer, which marshals one value per call.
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
    public struct SliceStereoProjections : IEnumerable<StereoProjections>
    {
        /// <summary>
        /// Unity's job safety checks reject raw pointers in job structs, and this attribute permits
        /// this field.
        /// </summary>
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        public SliceStereoProjections(GCHandle handle, ulong count)
        {
            data = handle.AddrOfPinnedObject();
            len = count;
        }

        public SliceStereoProjections(IntPtr handle, ulong count)
        {
            data = handle;
            len = count;
        }

        public unsafe SliceStereoProjections(NativeArray<StereoProjections> handle)
        {
            data = (IntPtr) NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            len = (ulong) handle.Length;
        }

        public StereoProjections this[int i]
        {
            get
            {
                if (i >= Count)
                {
                    throw new IndexOutOfRangeException();
                }

                var size = Marshal.SizeOf(typeof(StereoProjections));
                // Element i lives at data + i * Marshal.SizeOf(StereoProjections); a size of 128
                // puts index 2 at data + 256.
                return Marshal.PtrToStructure<StereoProjections>(new IntPtr(data.ToInt64() + i * size));
            }
        }

        public StereoProjections[] Copied
        {
            get
            {
                // Once filled, the returned array is independent of the source buffer.
                var Copied = new StereoProjections[len];
                for (var i = 0; i < (int) len; i++)
                {
                    Copied[i] = this[i];
                }

                return Copied;
            }
        }

        public int Count => (int) len;

        public IEnumerator<StereoProjections> GetEnumerator()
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
