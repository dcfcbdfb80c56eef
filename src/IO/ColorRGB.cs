using System.Runtime.InteropServices;

namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Represents an RGB color with one byte per channel.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [System.Serializable]
    public struct ColorRGB
    {
        /// <summary>
        /// Pack = 1 keeps the three bytes side by side with no padding.
        /// </summary>
        public byte r, g, b;
    }

} /// namespace Tobii.Ocumen.IO
