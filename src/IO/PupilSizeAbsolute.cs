using System.Runtime.InteropServices;
using UnityEngine;


namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Represents the pupil size, in mm.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    [System.Serializable]
    public struct PupilSizeAbsolute
    {
        /// <summary>
        /// Pack = 4: two floats with no padding between them.
        /// </summary>
        public float left_mm;
        public float right_mm;
    }
} /// namespace Tobii.Ocumen.IO
