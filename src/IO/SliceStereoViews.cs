/*
 * Presents StereoViews values stored consecutively in pinned or native memory as a read-only
 * sequence that can be indexed, copied into an array or enumerated. Only an address and a count
 * are held, so the memory stays owned by whoever supplied the GCHandle, IntPtr or NativeArray.
 * Every element is marshaled afresh by the indexer.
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
    public struct SliceStereoViews : IEnumerable<StereoViews>
    {
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        public SliceStereoViews(GCHandle handle, ulong count)
        {
            data = handle.AddrOfPinnedObject();
            len = count;
        }

        public SliceStereoViews(IntPtr handle, ulong count)
        {
            data = handle;
            len = count;
        }

        public unsafe SliceStereoViews(NativeArray<StereoViews> handle)
        {
            // The pointer refers to the NativeArray's own storage, so the slice is valid only
            // while the array is.
            data = (IntPtr) NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            len = (ulong) handle.Length;
        }

        public StereoViews this[int i]
        {
            get
            {
                if (i >= Count)
                {
                    throw new IndexOutOfRangeException();
                }

                var size = Marshal.SizeOf(typeof(StereoViews));
                return Marshal.PtrToStructure<StereoViews>(new IntPtr(data.ToInt64() + i * size));
            }
        }

        public StereoViews[] Copied
        {
            get
            {
                var Copied = new StereoViews[len];
                for (var i = 0; i < (int) len; i++)
                {
                    Copied[i] = this[i];
                }

                return Copied;
            }
        }

        public int Count => (int) len;

        public IEnumerator<StereoViews> GetEnumerator()
        {
            for (var i = 0; i < (int) len; i++)
            {
                // Values are produced lazily through the indexer, one marshaled copy per step.
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
