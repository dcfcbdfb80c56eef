using System.Runtime.InteropServices;

using Tobii.XR.Common;

using UnityEngine;

namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Represents a single gaze with combined left and right rays in real-world coordinates.
    /// </summary>
    /// <remarks>
    /// User out param structure, memory allocated on Reader level.
    /// The ray origin is on the surface of the eye ball and the hit target has been determined by the cyclop eye
    /// (the point where the left and right eye ray meet).
    /// Gaze convergence distance defines where that point is.
    /// </remarks>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct CombinedGaze
    {
        /// <summary>
        /// The gaze ray.
        /// </summary>
        public Rayf32 gaze;
    }

} /// namespace Tobii.Ocumen.IO
