/*
 * Views a contiguous run of EntityLabel records, given as a start address plus an element count,
 * as a read-only sequence. The three constructors differ only in where the address comes from: a
 * pinned GCHandle, a raw IntPtr or a NativeArray buffer. Reading, copying and enumerating all go
 * through the indexer, so nothing is read until asked for.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Tobii.Ocumen.IO
{
    [Serializable]
    public struct SliceEntityLabel : IEnumerable<EntityLabel>
    {
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        public SliceEntityLabel(GCHandle handle, ulong count)
        {
            data = handle.AddrOfPinnedObject();
            len = count;
        }

        public SliceEntityLabel(IntPtr handle, ulong count)
        {
            data = handle;
            len = count;
        }

        public unsafe SliceEntityLabel(NativeArray<EntityLabel> handle)
        {
            // The read-only pointer aliases the NativeArray's storage, so the slice becomes
            // invalid once that array is disposed.
            data = (IntPtr) NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            len = (ulong) handle.Length;
        }

        public EntityLabel this[int i]
        {
            get
            {
                if (i >= Count)
                {
                    throw new IndexOutOfRangeException();
                }

                var size = Marshal.SizeOf(typeof(EntityLabel));
                return Marshal.PtrToStructure<EntityLabel>(new IntPtr(data.ToInt64() + i * size));
            }
        }

        public EntityLabel[] Copied
        {
            get
            {
                var Copied = new EntityLabel[len];
                for (var i = 0; i < (int) len; i++)
                {
                    Copied[i] = this[i];
                }

                return Copied;
            }
        }

        public int Count => (int) len;

        public IEnumerator<EntityLabel> GetEnumerator()
        {
            // Enumeration is lazy: each step calls the indexer, so the memory must stay valid
            // until iteration finishes.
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
