/*
 * Declares the interop surface of a native video encoder: an encoding configuration, Cdecl
 * delegates through which native code reports encoded frames and log messages, and structs that
 * carry a Unity context and texture pointer across the boundary.
 */
using System;
using System.Runtime.InteropServices;
using Tobii.XR.Common;
using Unity.Collections.LowLevel.Unsafe;

namespace Tobii.Video.Encoder
{
    [Serializable]
    public struct Configuration
    {
        public uint width;
        public uint height;
        public uint fps;
        public uint bit_rate;
        public uint iframe_interval;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int EncoderCallback(EncodedVideoFrame frame, IntPtr userData);

    /// <summary>
    /// Inside this namespace the name LogCallback resolves to this delegate, not to the identically
    /// shaped one imported from Tobii.XR.Common.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LogCallback(LogMessage message);

    [Serializable]
    public struct RenderMeta
    {
        public long render_time;
        public ulong frame_number;
    }

    [Serializable]
    public struct UnityFeed
    {
        [NativeDisableUnsafePtrRestriction]
        public IntPtr context;
        [NativeDisableUnsafePtrRestriction]
        public IntPtr texture_ptr;
        public RenderMeta render_meta;
    }

    [Serializable]
    public struct UnityInit
    {
        [NativeDisableUnsafePtrRestriction]
        public IntPtr context;
    }

    [Serializable]
    public struct UnityRelease
    {
        [NativeDisableUnsafePtrRestriction]
        public IntPtr context;
    }
}
