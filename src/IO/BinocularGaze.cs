using System.Runtime.InteropServices;

using Tobii.XR.Common;

using UnityEngine;

namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Represents a single gaze with independent rays per eye in real-world coordinates.
    /// </summary>
    /// <remarks>
    /// User out param structure, memory allocated on Reader level.
    /// Both rays (if available) will originate from the same point.
    /// </remarks>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct BinocularGaze
    {
        /// <summary>
        /// The gaze ray for the left eye.
        /// </summary>
        public Rayf32 left;
        /// <summary>
        /// The gaze ray for the right eye.
        /// </summary>
        public Rayf32 right;
    }
} /// namespace Tobii.Ocumen.IO
