using System.Runtime.InteropServices;
using Tobii.XR.Common;


namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Cdecl is set so native code calls these delegates with the right convention.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DataCallback(Sliceu8 x0);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ErrorCallback(Error x0, System.IntPtr x1);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LogCallback(LogMessage x0);
} /// namespace Tobii.Ocumen.IO
