using System;
using System.Runtime.InteropServices;
using Original = Tobii.StreamEngine;

namespace Tobii.Ocumen.EyeImages
{
    /// <summary>
    /// Device calls the eye-image streamer needs beyond the SDK's bindings, from the same device
    /// library as its image stream imports.
    /// </summary>
    public static class ExtendedInterop
    {
        [DllImport("tobii_stream_engine", CallingConvention = CallingConvention.Cdecl)]
        public static extern Original.tobii_error_t tobii_internal_stream_supported(IntPtr device, int stream, out bool supported);
    }
}
