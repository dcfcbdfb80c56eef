using System.Runtime.InteropServices;
using Tobii.XR.Common;


namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Represents a HMD eye tracker device timestamp.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [System.Serializable]
    public struct EyeTrackerDeviceTimestamp
    {
        /// <summary>
        /// The  eye tracker device timestamp.
        /// </summary>
        public ulong time_stamp;
    }
} /// namespace Tobii.Ocumen.IO
