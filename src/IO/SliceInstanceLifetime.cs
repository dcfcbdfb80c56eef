/*
 * Exposes consecutive InstanceLifetime records in pinned or native memory as a read-only,
 * enumerable sequence addressed by a start pointer and a count. The slice holds no ownership, so
 * the source handle, array or buffer must outlive every read. Enumeration yields elements through
 * the indexer one by one.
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
    public struct SliceInstanceLifetime : IEnumerable<InstanceLifetime>
    {
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        public SliceInstanceLifetime(GCHandle handle, ulong count)
        {
            data = handle.AddrOfPinnedObject();
            len = count;
        }

        public SliceInstanceLifetime(IntPtr handle, ulong count)
        {
            data = handle;
            len = count;
        }

        public unsafe SliceInstanceLifetime(NativeArray<InstanceLifetime> handle)
        {
            data = (IntPtr) NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            len = (ulong) handle.Length;
        }

        public unsafe InstanceLifetime this[int i]
        {
            get
            {
                if (i >= Count)
                {
                    throw new IndexOutOfRangeException();
                }

                // Reads by casting data to an InstanceLifetime pointer and indexing it, which
                // steps by the unmanaged sizeof(InstanceLifetime) and copies the element out.
                var buffer = (InstanceLifetime*) data.ToPointer();
                return buffer[i];
            }
        }

        public int Count => (int) len;

        public IEnumerator<InstanceLifetime> GetEnumerator()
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
