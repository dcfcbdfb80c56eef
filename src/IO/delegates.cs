/*
 * Declares cdecl callback signatures for data, errors and log messages, each marshalled as an
 * unmanaged function pointer that native code can call.
 */
using System.Runtime.InteropServices;
using Tobii.XR.Common;


namespace Tobii.Ocumen.IO
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DataCallback(Sliceu8 data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ErrorCallback(Error error, System.IntPtr error_ctx);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LogCallback(LogMessage message);
} /// namespace Tobii.Ocumen.IO
