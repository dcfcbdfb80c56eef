using System.Runtime.InteropServices;

namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Represents Width and Height of the data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    [System.Serializable]
    public struct FrameDimension
    {
        /// <summary>
        ///  Width of the dimension.
        /// </summary>
        public uint width;

        /// <summary>
        /// Height of the dimension.
        /// </summary>
        public uint height;
    }
} /// namespace Tobii.Ocumen.IO
