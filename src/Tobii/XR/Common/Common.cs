/*
 * Defines plain-data types shared with native code: float points, vectors, rays and a 4x4 matrix
 * with conversions to and from Unity types, pointer-plus-length slices over external memory,
 * option structs pairing a value with an is_some byte, a byte-backed Bool, and an exception
 * carrying a native error value. Missing points, vectors and rays are encoded as NaN in every
 * component, and absent options as is_some 0, so the default of an option struct reads as empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Tobii.XR.Common
{
    /// <summary>
    /// Sixteen floats stored column by column: m0 to m3 hold the first column of the Unity matrix,
    /// m4 to m7 the second, and so on.
    /// </summary>
    [Serializable]
    public struct Matrix4f32
    {
        public float m0, m1, m2, m3;
        public float m4, m5, m6, m7;
        public float m8, m9, m10, m11;
        public float m12, m13, m14, m15;

        /// <summary>
        /// Copies each Unity element into its column-major slot, so a matrix translating by (1, 2,
        /// 3) puts those values in m12, m13 and m14, with m15 equal to 1.
        /// </summary>
        public static Matrix4f32 From(Matrix4x4 matrix)
        {
            return new Matrix4f32
            {
                m0 = matrix.m00,
                m1 = matrix.m10,
                m2 = matrix.m20,
                m3 = matrix.m30,
                m4 = matrix.m01,
                m5 = matrix.m11,
                m6 = matrix.m21,
                m7 = matrix.m31,
                m8 = matrix.m02,
                m9 = matrix.m12,
                m10 = matrix.m22,
                m11 = matrix.m32,
                m12 = matrix.m03,
                m13 = matrix.m13,
                m14 = matrix.m23,
                m15 = matrix.m33
            };
        }

        /// <summary>
        /// Builds a pose matrix from position and rotation at unit scale, then reorders it
        /// column-major through the other overload.
        /// </summary>
        public static Matrix4f32 From(Vector3 position, Quaternion rotation)
        {
            // Construct TRS matrix without scaling.
            return From(Matrix4x4.TRS(position, rotation, Vector3.one));
        }
    }

    [Serializable]
    public struct Point2f32
    {
        public float x;
        public float y;

        /// <summary>
        /// NaN in both components marks a missing point; NaN compares unequal to everything,
        /// including itself, so detect it with float.IsNaN rather than ==.
        /// </summary>
        public static readonly Point2f32 Invalid = new Point2f32 { x = float.NaN, y = float.NaN };

        /// <summary>
        /// Component-wise copy; ToUnity below is its inverse.
        /// </summary>
        public static Point2f32 From(Vector2 vector)
        {
            return new Point2f32 { x = vector.x, y = vector.y };
        }

        public Vector2 ToUnity()
        {
            return new Vector2
            {
                x = this.x,
                y = this.y
            };
        }
    }

    [Serializable]
    public struct Point3f32
    {
        public float x;
        public float y;
        public float z;

        public static Point3f32 From(Vector3 vector)
        {
            return new Point3f32 { x = vector.x, y = vector.y, z = vector.z };
        }

        public Vector3 ToUnity()
        {
            return new Vector3
            {
                x = this.x,
                y = this.y,
                z = this.z
            };
        }
    }

    /// <summary>
    /// Sequential layout fixes the field order as origin, then direction, which matters wherever
    /// this struct's memory is read by native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [Serializable]
    public struct Rayf32
    {
        public Point3f32 origin;
        public Vector3f32 direction;

        /// <summary>
        /// Both origin and direction are NaN; this is what From returns for a gaze ray flagged
        /// invalid.
        /// </summary>
        public static readonly Rayf32 Invalid = new Rayf32
        {
            origin = new Point3f32 { x = float.NaN, y = float.NaN, z = float.NaN },
            direction = new Vector3f32 { x = float.NaN, y = float.NaN, z = float.NaN }
        };

        /// <summary>
        /// Only the validity flag decides the result; a valid ray's origin and direction are copied
        /// as they are, with no normalizing of the direction.
        /// </summary>
        public static Rayf32 From(TobiiXR_GazeRay gazeRay)
        {
            if (!gazeRay.IsValid)
            {
                return Invalid;
            }

            return new Rayf32
            {
                origin = Point3f32.From(gazeRay.Origin),
                direction = Vector3f32.From(gazeRay.Direction),
            };
        }
    }

    [Serializable]
    public struct Vector2f32
    {
        public float x;
        public float y;

        /// <summary>
        /// Same NaN convention as Point2f32.Invalid.
        /// </summary>
        public static readonly Vector2f32 Invalid = new Vector2f32 { x = float.NaN, y = float.NaN };

        public static Vector2f32 From(Vector2 vector)
        {
            return new Vector2f32 { x = vector.x, y = vector.y };
        }

        public Vector2 ToUnity()
        {
            return new Vector2
            {
                x = this.x,
                y = this.y
            };
        }
    }


    [Serializable]
    public struct Vector3f32
    {
        public float x;
        public float y;
        public float z;

        /// <summary>
        /// All-NaN vector used for a missing value, as the nullable overload of From shows.
        /// </summary>
        public static readonly Vector3f32 InvalidVector3f32 = new Vector3f32 { x = float.NaN, y = float.NaN, z = float.NaN };

        public static Vector3f32 From(Vector3 vector)
        {
            return new Vector3f32 { x = vector.x, y = vector.y, z = vector.z };
        }

        /// <summary>
        /// A null input maps to InvalidVector3f32, so absence survives as NaN in each component
        /// instead of turning into zero.
        /// </summary>
        public static Vector3f32 From(Vector3? vector)
        {
            if (!vector.HasValue)
            {
                return InvalidVector3f32;
            }

            var v = vector.Value;
            return new Vector3f32 { x = v.x, y = v.y, z = v.z };
        }

        public Vector3 ToUnity()
        {
            return new Vector3
            {
                x = this.x,
                y = this.y,
                z = this.z
            };
        }
    }

    /// <summary>
    /// Read-only view of len consecutive Vector3f32 values starting at data; it owns nothing, so
    /// the memory must stay alive and in place for as long as the slice is used.
    /// </summary>
    [Serializable]
    public struct SliceVector3f32 : IEnumerable<Vector3f32>
    {
        /// <summary>
        /// Unity's job system otherwise rejects raw pointer fields in structs used by jobs; this
        /// attribute allows this one.
        /// </summary>
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        /// <summary>
        /// The handle must be pinned, since the slice keeps its address; count is a number of
        /// elements, not bytes.
        /// </summary>
        public SliceVector3f32(GCHandle handle, ulong count)
        {
            this.data = handle.AddrOfPinnedObject();
            this.len = count;
        }

        public SliceVector3f32(IntPtr handle, ulong count)
        {
            this.data = handle;
            this.len = count;
        }

        /// <summary>
        /// Borrows the array's buffer without copying; the slice becomes invalid once that
        /// NativeArray is disposed.
        /// </summary>
        public unsafe SliceVector3f32(NativeArray<Vector3f32> handle)
        {
            this.data = (IntPtr)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            this.len = (ulong)handle.Length;
        }

        /// <summary>
        /// Compares i with Count, then reads element i through a typed pointer, at data plus i
        /// times the size of Vector3f32.
        /// </summary>
        public unsafe Vector3f32 this[int i]
        {
            get
            {
                if (i >= this.Count) throw new IndexOutOfRangeException();
                var typedPtr = (Vector3f32*)data.ToPointer();
                return typedPtr[i];
            }
        }

        /// <summary>
        /// Narrows the 64-bit length to int.
        /// </summary>
        public int Count => (int)this.len;
        /// <summary>
        /// Yields each element through the indexer, so the bounds test runs on every step; a zero
        /// length yields nothing.
        /// </summary>
        public IEnumerator<Vector3f32> GetEnumerator()
        {
            for (var i = 0; i < (int)this.len; ++i) yield return this[i];
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Same pointer-plus-length view as SliceVector3f32, over 32-bit signed integers.
    /// </summary>
    [Serializable]
    public struct Slicei32 : IEnumerable<int>
    {
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        public Slicei32(GCHandle handle, ulong count)
        {
            this.data = handle.AddrOfPinnedObject();
            this.len = count;
        }

        public Slicei32(IntPtr handle, ulong count)
        {
            this.data = handle;
            this.len = count;
        }

        public unsafe Slicei32(NativeArray<int> handle)
        {
            this.data = (IntPtr)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            this.len = (ulong)handle.Length;
        }

        public unsafe int this[int i]
        {
            get
            {
                if (i >= this.Count) throw new IndexOutOfRangeException();
                var typedPtr = (int*)data.ToPointer();
                return typedPtr[i];
            }
        }

        public int Count => (int)this.len;
        public IEnumerator<int> GetEnumerator()
        {
            for (var i = 0; i < (int)this.len; ++i) yield return this[i];
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Same view over 64-bit signed integers.
    /// </summary>
    [Serializable]
    public struct Slicei64 : IEnumerable<long>
    {
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        public Slicei64(GCHandle handle, ulong count)
        {
            this.data = handle.AddrOfPinnedObject();
            this.len = count;
        }

        public Slicei64(IntPtr handle, ulong count)
        {
            this.data = handle;
            this.len = count;
        }

        public unsafe Slicei64(NativeArray<long> handle)
        {
            this.data = (IntPtr)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            this.len = (ulong)handle.Length;
        }

        public unsafe long this[int i]
        {
            get
            {
                if (i >= this.Count) throw new IndexOutOfRangeException();
                var typedPtr = (long*)data.ToPointer();
                return typedPtr[i];
            }
        }

        public int Count => (int)this.len;
        public IEnumerator<long> GetEnumerator()
        {
            for (var i = 0; i < (int)this.len; ++i) yield return this[i];
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Same view over unsigned 32-bit integers.
    /// </summary>
    [Serializable]
    public struct Sliceu32 : IEnumerable<UInt32>
    {
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        public Sliceu32(GCHandle handle, ulong count)
        {
            this.data = handle.AddrOfPinnedObject();
            this.len = count;
        }

        public Sliceu32(IntPtr handle, ulong count)
        {
            this.data = handle;
            this.len = count;
        }

        public unsafe Sliceu32(NativeArray<UInt32> handle)
        {
            this.data = (IntPtr)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            this.len = (ulong)handle.Length;
        }

        public unsafe UInt32 this[int i]
        {
            get
            {
                if (i >= this.Count) throw new IndexOutOfRangeException();
                var typedPtr = (UInt32*)data.ToPointer();
                return typedPtr[i];
            }
        }

        public int Count => (int)this.len;
        public IEnumerator<UInt32> GetEnumerator()
        {
            for (var i = 0; i < (int)this.len; ++i) yield return this[i];
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Same view over unsigned 64-bit integers.
    /// </summary>
    [Serializable]
    public struct Sliceu64 : IEnumerable<UInt64>
    {
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        public Sliceu64(GCHandle handle, ulong count)
        {
            this.data = handle.AddrOfPinnedObject();
            this.len = count;
        }

        public Sliceu64(IntPtr handle, ulong count)
        {
            this.data = handle;
            this.len = count;
        }

        public unsafe Sliceu64(NativeArray<UInt64> handle)
        {
            this.data = (IntPtr)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            this.len = (ulong)handle.Length;
        }

        public unsafe UInt64 this[int i]
        {
            get
            {
                if (i >= this.Count) throw new IndexOutOfRangeException();
                var typedPtr = (UInt64*)data.ToPointer();
                return typedPtr[i];
            }
        }

        public int Count => (int)this.len;
        public IEnumerator<UInt64> GetEnumerator()
        {
            for (var i = 0; i < (int)this.len; ++i) yield return this[i];
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Same view over bytes; with a length of zero, Count is 0 and enumeration is empty whatever
    /// data points to.
    /// </summary>
    [Serializable]
    public struct Sliceu8 : IEnumerable<byte>
    {
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        public Sliceu8(GCHandle handle, ulong count)
        {
            this.data = handle.AddrOfPinnedObject();
            this.len = count;
        }

        public Sliceu8(IntPtr handle, ulong count)
        {
            this.data = handle;
            this.len = count;
        }

        public unsafe Sliceu8(NativeArray<byte> handle)
        {
            this.data = (IntPtr)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            this.len = (ulong)handle.Length;
        }

        public unsafe byte this[int i]
        {
            get
            {
                if (i >= this.Count) throw new IndexOutOfRangeException();
                var typedPtr = (byte*)data.ToPointer();
                return typedPtr[i];
            }
        }

        public int Count => (int)this.len;
        public IEnumerator<byte> GetEnumerator()
        {
            for (var i = 0; i < (int)this.len; ++i) yield return this[i];
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Writable counterpart of Slicei64: the indexer can also store values, which land directly in
    /// the memory the slice points at, so whoever owns that memory sees them.
    /// </summary>
    [Serializable]
    public struct SliceMuti64 : IEnumerable<long>
    {
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        public SliceMuti64(GCHandle handle, ulong count)
        {
            this.data = handle.AddrOfPinnedObject();
            this.len = count;
        }

        public SliceMuti64(IntPtr handle, ulong count)
        {
            this.data = handle;
            this.len = count;
        }

        public unsafe SliceMuti64(NativeArray<long> handle)
        {
            this.data = (IntPtr)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            this.len = (ulong)handle.Length;
        }

        public unsafe long this[int i]
        {
            get
            {
                if (i >= this.Count) throw new IndexOutOfRangeException();
                var typedPtr = (long*)data.ToPointer();
                return typedPtr[i];
            }
            // Applies the same bounds test as the getter before writing element i in place.
            set
            {
                if (i >= this.Count) throw new IndexOutOfRangeException();
                var typedPtr = (long*)data.ToPointer();
                typedPtr[i] = value;
            }
        }

        public int Count => (int)this.len;
        public IEnumerator<long> GetEnumerator()
        {
            for (var i = 0; i < (int)this.len; ++i) yield return this[i];
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Writable byte view; values stored through the setter change the pinned array or native
    /// buffer the slice was built from.
    /// </summary>
    [Serializable]
    public struct SliceMutu8 : IEnumerable<byte>
    {
        [NativeDisableUnsafePtrRestriction]
        private IntPtr data;
        private ulong len;

        public SliceMutu8(GCHandle handle, ulong count)
        {
            this.data = handle.AddrOfPinnedObject();
            this.len = count;
        }

        public SliceMutu8(IntPtr handle, ulong count)
        {
            this.data = handle;
            this.len = count;
        }

        public unsafe SliceMutu8(NativeArray<byte> handle)
        {
            this.data = (IntPtr)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(handle);
            this.len = (ulong)handle.Length;
        }

        public unsafe byte this[int i]
        {
            get
            {
                if (i >= this.Count) throw new IndexOutOfRangeException();
                var typedPtr = (byte*)data.ToPointer();
                return typedPtr[i];
            }
            set
            {
                if (i >= this.Count) throw new IndexOutOfRangeException();
                var typedPtr = (byte*)data.ToPointer();
                typedPtr[i] = value;
            }
        }

        public int Count => (int)this.len;
        public IEnumerator<byte> GetEnumerator()
        {
            for (var i = 0; i < (int)this.len; ++i) yield return this[i];
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Optional ray in value-then-flag form: a Rayf32 followed by an is_some byte, with t
    /// meaningful only when is_some is 1.
    /// </summary>
    [Serializable]
    public struct OptionRayf32
    {
        private Rayf32 t;
        private byte is_some;

        /// <summary>
        /// Starts from default, so a null input leaves is_some at 0 and t zeroed; a value sets both
        /// fields.
        /// </summary>
        public static OptionRayf32 FromNullable(Rayf32? nullable)
        {
            OptionRayf32 result = default;
            if (nullable.HasValue)
            {
                result.is_some = 1;
                result.t = nullable.Value;
            }
            return result;
        }

        public Rayf32? ToNullable()
        {
            // Any byte other than 1 reads as absent.
            if (this.is_some != 1)
            {
                return null;
            }
            else
            {
                return this.t;
            }
        }
    }

    /// <summary>
    /// Optional float in the same value-then-flag form as OptionRayf32.
    /// </summary>
    [Serializable]
    public struct Optionf32
    {
        private float t;
        private byte is_some;

        public static Optionf32 FromNullable(float? nullable)
        {
            Optionf32 result = default;
            if (nullable.HasValue)
            {
                result.is_some = 1;
                result.t = nullable.Value;
            }
            return result;
        }

        public float? ToNullable()
        {
            if (this.is_some != 1)
            {
                return null;
            }
            else
            {
                return this.t;
            }
        }
    }

    /// <summary>
    /// Optional uint in the same value-then-flag form.
    /// </summary>
    [Serializable]
    public struct Optionu32
    {
        private uint t;
        private byte is_some;

        public static Optionu32 FromNullable(uint? nullable)
        {
            Optionu32 result = default;
            if (nullable.HasValue)
            {
                result.is_some = 1;
                result.t = nullable.Value;
            }
            return result;
        }

        public uint? ToNullable()
        {
            if (this.is_some != 1)
            {
                return null;
            }
            else
            {
                return this.t;
            }
        }
    }

    /// <summary>
    /// One-byte boolean: the constructor stores 1 or 0, and Is is true only for 1, so any other
    /// byte read from native memory counts as false.
    /// </summary>
    [Serializable]
    public struct Bool
    {
        private byte value;
        public Bool(bool b) { this.value = (byte)(b ? 1 : 0); }
        public bool Is { get { return value == 1; } }
        public static readonly Bool True = new Bool { value = 1 };
        public static readonly Bool False = new Bool { value = 0 };
    }

    /// <summary>
    /// Keeps the native error value in Error and puts its text form into the exception message.
    /// </summary>
    public class InteropException<T> : Exception
    {
        public InteropException(T error) : base($"Something went wrong: {error}")
        {
            Error = error;
        }

        public T Error { get; private set; }
    }
}
