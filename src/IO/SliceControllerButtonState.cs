/*
 * Wraps a pointer and count as a read-only, enumerable view over consecutive ControllerButtonState
 * values held in pinned or native memory. The slice owns nothing: a GCHandle must already be
 * pinned, and a NativeArray or raw buffer must stay alive while it is read. Elements are copied
 * out one at a time through the indexer, which the enumerator also uses.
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
    public struct SliceControllerButtonState : IEnumerable<ControllerButtonState>
    {
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        public SliceControllerButtonState(GCHandle handle, ulong count)
        {
            data = handle.AddrOfPinnedObject();
            len = count;
        }

        public SliceControllerButtonState(IntPtr handle, ulong count)
        {
            data = handle;
            len = count;
        }

        public unsafe SliceControllerButtonState(NativeArray<ControllerButtonState> handle)
        {
            data = (IntPtr) NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            len = (ulong) handle.Length;
        }

        public unsafe ControllerButtonState this[int i]
        {
            get
            {
                if (i >= Count)
                {
                    throw new IndexOutOfRangeException();
                }

                // Indexing uses C# pointer arithmetic on the unmanaged layout rather than Marshal,
                // so buffer[i] reads at data + i * sizeof(ControllerButtonState) and returns a
                // copy.
                var buffer = (ControllerButtonState*) data.ToPointer();
                return buffer[i];
            }
        }

        public int Count => (int) len;

        public IEnumerator<ControllerButtonState> GetEnumerator()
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
