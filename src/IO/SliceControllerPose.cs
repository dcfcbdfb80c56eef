/*
 * Turns a contiguous native or pinned buffer of ControllerPose values into a read-only, list-like
 * view with indexing, a Copied array and enumeration. Only the start address and count are kept,
 * so the caller keeps ownership and must keep the memory valid and in place. Each element is
 * marshaled on demand and never cached.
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
    public struct SliceControllerPose : IEnumerable<ControllerPose>
    {
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        /// <summary>
        /// The GCHandle must be pinned before this is called, since AddrOfPinnedObject needs a
        /// fixed address.
        /// </summary>
        public SliceControllerPose(GCHandle handle, ulong count)
        {
            data = handle.AddrOfPinnedObject();
            len = count;
        }

        public SliceControllerPose(IntPtr handle, ulong count)
        {
            data = handle;
            len = count;
        }

        public unsafe SliceControllerPose(NativeArray<ControllerPose> handle)
        {
            data = (IntPtr) NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            len = (ulong) handle.Length;
        }

        public ControllerPose this[int i]
        {
            get
            {
                if (i >= Count)
                {
                    throw new IndexOutOfRangeException();
                }

                var size = Marshal.SizeOf(typeof(ControllerPose));
                // The byte offset is i times the marshaled size; with a size of 48, index 2 starts
                // 96 bytes past data.
                return Marshal.PtrToStructure<ControllerPose>(new IntPtr(data.ToInt64() + i * size));
            }
        }

        public ControllerPose[] Copied
        {
            get
            {
                var Copied = new ControllerPose[len];
                for (var i = 0; i < (int) len; i++)
                {
                    Copied[i] = this[i];
                }

                return Copied;
            }
        }

        public int Count => (int) len;

        public IEnumerator<ControllerPose> GetEnumerator()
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
