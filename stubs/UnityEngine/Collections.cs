// Engine stand-in: NativeArray over unmanaged memory with its allocator enums (Unity.Collections),
// its unsafe-pointer utility and attribute (Unity.Collections.LowLevel.Unsafe), and the AOT
// callback attribute (AOT).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1,
    }

    // Owns unmanaged memory until Dispose; copies of the struct share it, as in the engine.
    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        internal IntPtr m_Buffer;
        private int m_Length;

        /// <summary>
        /// Temp, TempJob and Persistent all act alike here: the memory stays until Dispose, with
        /// none of the engine's end-of-frame release of Temp memory or its reports of arrays left
        /// undisposed.
        /// </summary>
        public unsafe NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            if (allocator <= Allocator.None) throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            if (RuntimeHelpers.IsReferenceOrContainsReferences<T>())
                throw new InvalidOperationException($"{typeof(T)} used in NativeArray<{typeof(T)}> must be unmanaged (contain no managed types).");
            var bytes = (nuint)length * (nuint)Unsafe.SizeOf<T>();
            m_Buffer = (IntPtr)(options == NativeArrayOptions.ClearMemory ? NativeMemory.AllocZeroed(bytes) : NativeMemory.Alloc(bytes));
            m_Length = length;
        }

        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator, NativeArrayOptions.UninitializedMemory) =>
            CopyFrom(array);

        public int Length => m_Length;
        public bool IsCreated => m_Buffer != IntPtr.Zero;

        public unsafe T this[int index]
        {
            get => Unsafe.Read<T>(ElementAt(index));
            set => Unsafe.Write(ElementAt(index), value);
        }

        private unsafe void* ElementAt(int index)
        {
            if (m_Buffer == IntPtr.Zero) throw new ObjectDisposedException("The NativeArray has been deallocated, it is not allowed to access it");
            if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
            return (byte*)m_Buffer + (long)index * Unsafe.SizeOf<T>();
        }

        private unsafe Span<T> AsSpan()
        {
            if (m_Buffer == IntPtr.Zero) throw new ObjectDisposedException("The NativeArray has been deallocated, it is not allowed to access it");
            return new Span<T>((void*)m_Buffer, m_Length);
        }

        public void CopyFrom(T[] array)
        {
            if (array.Length != m_Length) throw new ArgumentException("source and destination length must be the same");
            array.AsSpan().CopyTo(AsSpan());
        }

        public void CopyTo(T[] array)
        {
            if (array.Length != m_Length) throw new ArgumentException("source and destination length must be the same");
            AsSpan().CopyTo(array);
        }

        public T[] ToArray() => AsSpan().ToArray();

        public unsafe void Dispose()
        {
            if (m_Buffer == IntPtr.Zero) throw new ObjectDisposedException("The NativeArray has already been deallocated");
            NativeMemory.Free((void*)m_Buffer);
            // Only this copy is cleared. Other copies of the struct keep the freed pointer and can
            // still read or write through it without any error, whereas the engine's safety checks
            // in the editor make them throw ObjectDisposedException.
            m_Buffer = IntPtr.Zero;
            m_Length = 0;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (var i = 0; i < m_Length; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => m_Buffer == other.m_Buffer && m_Length == other.m_Length;
        public override bool Equals(object other) => other is NativeArray<T> array && Equals(array);
        public override int GetHashCode() => HashCode.Combine(m_Buffer, m_Length);
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class NativeArrayUnsafeUtility
    {
        public static unsafe void* GetUnsafePtr<T>(this NativeArray<T> nativeArray) where T : struct => (void*)nativeArray.m_Buffer;
        public static unsafe void* GetUnsafeReadOnlyPtr<T>(this NativeArray<T> nativeArray) where T : struct => (void*)nativeArray.m_Buffer;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableUnsafePtrRestrictionAttribute : Attribute { }
}

namespace AOT
{
    // Marks a static method handed to native code as a callback (needed by ahead-of-time builds).
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }
}
