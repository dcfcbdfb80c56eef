/*
 * Gives read-only, enumerable access to TrackedData values packed consecutively in memory the
 * slice does not own, using a stored pointer and count. Whoever supplied the pinned handle,
 * NativeArray or raw buffer must keep it valid during use. Elements are copied out through the
 * indexer, which the enumerator also drives.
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
    public struct SliceTrackedData : IEnumerable<TrackedData>
    {
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        public SliceTrackedData(GCHandle handle, ulong count)
        {
            data = handle.AddrOfPinnedObject();
            len = count;
        }

        public SliceTrackedData(IntPtr handle, ulong count)
        {
            data = handle;
            len = count;
        }

        public unsafe SliceTrackedData(NativeArray<TrackedData> handle)
        {
            data = (IntPtr) NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            len = (ulong) handle.Length;
        }

        public unsafe TrackedData this[int i]
        {
            get
            {
                if (i >= Count)
                {
                    throw new IndexOutOfRangeException();
                }

                // Direct pointer indexing by sizeof(TrackedData) copies element i without going
                // through Marshal.
                var buffer = (TrackedData*) data.ToPointer();
                return buffer[i];
            }
        }

        /// <summary>
        /// Count narrows len to int, and both the indexer bound and the loops use that value.
        /// </summary>
        public int Count => (int) len;

        public IEnumerator<TrackedData> GetEnumerator()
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
