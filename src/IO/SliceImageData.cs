/*
 * Treats a contiguous block of ImageData structs, given by address and length, as a read-only
 * indexable, copyable and enumerable sequence. The address may come from a pinned GCHandle, a raw
 * IntPtr or a NativeArray, and the slice neither owns nor frees it. Each access marshals one
 * element from the buffer, so the buffer must remain valid while the slice is used.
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
    public struct SliceImageData : IEnumerable<ImageData>
    {
        /// <summary>
        /// This Unity attribute allows the raw pointer field when the struct is used inside a job.
        /// </summary>
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        public SliceImageData(GCHandle handle, ulong count)
        {
            data = handle.AddrOfPinnedObject();
            len = count;
        }

        public SliceImageData(IntPtr handle, ulong count)
        {
            data = handle;
            len = count;
        }

        public unsafe SliceImageData(NativeArray<ImageData> handle)
        {
            data = (IntPtr) NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            len = (ulong) handle.Length;
        }

        public ImageData this[int i]
        {
            get
            {
                if (i >= Count)
                {
                    throw new IndexOutOfRangeException();
                }

                var size = Marshal.SizeOf(typeof(ImageData));
                // With a marshaled size of 40 bytes, index 5 is read from data + 200.
                return Marshal.PtrToStructure<ImageData>(new IntPtr(data.ToInt64() + i * size));
            }
        }

        public ImageData[] Copied
        {
            get
            {
                var Copied = new ImageData[len];
                for (var i = 0; i < (int) len; i++)
                {
                    Copied[i] = this[i];
                }

                return Copied;
            }
        }

        public int Count => (int) len;

        public IEnumerator<ImageData> GetEnumerator()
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
