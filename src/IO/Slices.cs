/*
 * Presents a raw block of memory as a read-only, indexable and enumerable sequence of Vector3f32,
 * VideoFrame or WellKnownTypedTrack values. Each slice stores only a start pointer and an element
 * count, taken from a pinned GCHandle, a raw pointer or a Unity NativeArray. It never copies or
 * frees that memory, so the source must stay alive and in place for as long as the slice is read.
 * Every element access, including those made by the enumerators, goes through the indexer and its
 * upper-bound check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Tobii.XR.Common;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Tobii.Ocumen.IO
{

    [Serializable]
    public struct SliceVector3f32 : IEnumerable<Vector3f32>
    {
        /// <summary>
        /// NativeDisableUnsafePtrRestriction lets Unity's job safety system accept a struct that
        /// holds this raw pointer to the first element.
        /// </summary>
        [NativeDisableUnsafePtrRestriction]
        IntPtr data;

        /// <summary>
        /// Number of elements, not bytes.
        /// </summary>
        ulong len;

        public SliceVector3f32(GCHandle handle, ulong count)
        {
            // AddrOfPinnedObject requires a pinned handle, and the address stays valid only until
            // that handle is freed.
            data = handle.AddrOfPinnedObject();
            len = count;
        }

        public SliceVector3f32(IntPtr handle, ulong count)
        {
            data = handle;
            len = count;
        }

        public unsafe SliceVector3f32(NativeArray<Vector3f32> handle)
        {
            // Takes the read-only pointer, so no write access is requested; the slice is usable
            // only while the NativeArray is not disposed.
            data = (IntPtr)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            len = (ulong)handle.Length;
        }

        public unsafe Vector3f32 this[int i]
        {
            get
            {
                // Only the upper bound is compared against Count.
                if (i >= Count)
                {
                    throw new IndexOutOfRangeException();
                }

                unsafe {
                    // Pointer indexing scales by element size, so ptr[2] reads at data plus twice
                    // sizeof(Vector3f32).
                    var ptr = (Vector3f32*)data.ToPointer();
                    return ptr[i];
                }
            }
        }

        public int Count
        {
            get
            {
                return (int)len;
            }
        }

        public IEnumerator<Vector3f32> GetEnumerator()
        {
            // Enumeration reads lazily through the indexer, so the memory must stay valid until
            // iteration finishes.
            for (int i = 0; i < (int)len; i++)
            {
                yield return this[i];
            }
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    [Serializable]
    public struct SliceVideoFrame : IEnumerable<VideoFrame>
    {
        [NativeDisableUnsafePtrRestriction]
        IntPtr data;

        ulong len;

        public SliceVideoFrame(GCHandle handle, ulong count)
        {
            data = handle.AddrOfPinnedObject();
            len = count;
        }

        public SliceVideoFrame(IntPtr handle, ulong count)
        {
            data = handle;
            len = count;
        }

        public unsafe SliceVideoFrame(NativeArray<VideoFrame> handle)
        {
            data = (IntPtr)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            len = (ulong)handle.Length;
        }

        public VideoFrame this[int i]
        {
            get
            {
                if (i >= Count)
                {
                    throw new IndexOutOfRangeException();
                }

                // Reads by marshaling instead of a pointer cast, so each access builds a new
                // managed copy; with a marshaled size of 24 bytes, i = 2 reads from data plus 48.
                var s = Marshal.SizeOf(typeof(VideoFrame));
                return Marshal.PtrToStructure<VideoFrame>(new IntPtr(data.ToInt64() + (i * s)));
            }
        }

        public VideoFrame[] Copied
        {
            get
            {
                // Copies every element into a managed array that remains usable after the source
                // memory is released.
                var tmp = new VideoFrame[len];
                for (int i = 0; i < (int)len; i++)
                {
                    tmp[i] = this[i];
                }
                return tmp;
            }
        }

        public int Count
        {
            get
            {
                return (int)len;
            }
        }

        public IEnumerator<VideoFrame> GetEnumerator()
        {
            for (int i = 0; i < (int)len; i++)
            {
                yield return this[i];
            }
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    [Serializable]
    public struct SliceWellKnownTypedTrack : IEnumerable<WellKnownTypedTrack>
    {
        [NativeDisableUnsafePtrRestriction]
        IntPtr data;

        ulong len;

        public SliceWellKnownTypedTrack(GCHandle handle, ulong count)
        {
            data = handle.AddrOfPinnedObject();
            len = count;
        }

        public SliceWellKnownTypedTrack(IntPtr handle, ulong count)
        {
            data = handle;
            len = count;
        }

        public unsafe SliceWellKnownTypedTrack(NativeArray<WellKnownTypedTrack> handle)
        {
            data = (IntPtr)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            len = (ulong)handle.Length;
        }

        public unsafe WellKnownTypedTrack this[int i]
        {
            get
            {
                if (i >= Count)
                {
                    throw new IndexOutOfRangeException();
                }

                unsafe {
                    // Same direct pointer read as the Vector3f32 slice, scaled by
                    // sizeof(WellKnownTypedTrack).
                    var ptr = (WellKnownTypedTrack*)data.ToPointer();
                    return ptr[i];
                }
            }
        }

        public int Count
        {
            get
            {
                return (int)len;
            }
        }

        public IEnumerator<WellKnownTypedTrack> GetEnumerator()
        {
            for (int i = 0; i < (int)len; i++)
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
